/*
 * Lets the editor pick a desktop element or a screen region by showing an overlay window on the
 * WPF UI thread and returning the outcome as a task. Both pick methods post the overlay's creation
 * to the application dispatcher, link the caller's cancellation token to the overlay's Cancel, and
 * complete a TaskCompletionSource when the overlay raises Finished. Element results pass through
 * DesktopPickResults.WithScreenshotAsync, which waits briefly and then attaches a screenshot of
 * the element's window with the element outlined. Region results are paired with the window under
 * the region's centre, looked up on a pool thread.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.UI.Views;
using Drawing = System.Drawing;

namespace Galnenex.Agent.UI.Services;

/// <summary>Shows the capture overlay (and the editor's Pick point button) and resolves once the user picks something or cancels.</summary>
public sealed class DesktopPicker : IDesktopElementPicker
{
    public Task<DesktopPickResult> PickAsync(CancellationToken cancellationToken, DesktopTechnology technology = DesktopTechnology.Auto)
    {
        // RunContinuationsAsynchronously stops the caller's await continuation from running inline
        // on whichever thread calls TrySetResult, which here is a pool thread.
        var outcome = new TaskCompletionSource<DesktopPickResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dispatcher = Application.Current.Dispatcher;

        // Overlay windows have to be created on the UI thread, and BeginInvoke returns at once, so
        // the caller gets the pending task without blocking the dispatcher.
        dispatcher.BeginInvoke(() =>
        {
            var overlay = new PickerOverlayWindow(technology);
            // The token can fire on any thread, so Cancel is posted back to the dispatcher rather
            // than called on the overlay directly.
            var registration = cancellationToken.Register(() => dispatcher.BeginInvoke(() => overlay.Cancel("Cancelled in the editor")));

            overlay.Finished += result =>
            {
                // Disposing the registration once the overlay has finished means a later
                // cancellation no longer calls Cancel on an overlay that is already done.
                registration.Dispose();
                // The screenshot step includes a delay and a screen capture, so it runs on the
                // thread pool to keep the UI thread free.
                _ = Task.Run(async () => outcome.TrySetResult(await DesktopPickResults.WithScreenshotAsync(result)));
            };

            overlay.Start();
        });

        return outcome.Task;
    }

    public Task<DesktopPickResult> WatchBrowserUiAsync(IReadOnlyCollection<string> browserProcesses, CancellationToken cancellationToken)
    {
        var dispatcher = Application.Current.Dispatcher;
        // Hands the watcher the same application dispatcher the pick methods use and returns its
        // task as is, with no overlay or TaskCompletionSource of its own.
        return BrowserUiWatcher.WatchAsync(browserProcesses, dispatcher, cancellationToken);
    }

    public Task<RegionPickResult> PickRegionAsync(CancellationToken cancellationToken, bool point = false)
    {
        var outcome = new TaskCompletionSource<RegionPickResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dispatcher = Application.Current.Dispatcher;

        dispatcher.BeginInvoke(() =>
        {
            var overlay = new RegionPickerWindow(point);
            var registration = cancellationToken.Register(() => dispatcher.BeginInvoke(() => overlay.Cancel("Cancelled in the editor")));

            overlay.Finished += (area, message) =>
            {
                registration.Dispose();

                // A null area means nothing was chosen. A missing message falls back to
                // "Cancelled".
                if (area is null)
                {
                    outcome.TrySetResult(RegionPickResult.Cancelled(message ?? "Cancelled"));
                    return;
                }

                // Stash the window the chosen area sits in along with the area.
                _ = Task.Run(() =>
                {
                    PickedWindow? window = null;
                    try
                    {
                        using var inspector = new DesktopElementInspector(DesktopTechnology.Auto);
                        // The probe point is the area's centre, computed with integer division.
                        // For example, X=100, Y=200, Width=50 and Height=30 give (125, 215).
                        if (inspector.WindowAt(area.X + (area.Width / 2), area.Y + (area.Height / 2)) is { } found)
                        {
                            var (host, bounds) = found;
                            window = new PickedWindow(host.Title, host.Path, host.ProcessName, new ScreenRect(bounds.X, bounds.Y, bounds.Width, bounds.Height));
                        }
                    }
                    catch (Exception)
                    {
                        // best effort - the rect is still correct in absolute coordinates
                    }

                    // This line is reached whether the lookup found a window, found none or threw,
                    // so window may be null.
                    outcome.TrySetResult(new RegionPickResult("captured", area, window, null));
                });
            };

            overlay.Start();
        });

        return outcome.Task;
    }
}

/// <summary>Builds the result sent back to the editor.</summary>
internal static class DesktopPickResults
{
    /// <summary>A captured element, with the bounding rectangles of its window and of the element itself.</summary>
    public static DesktopPickResult Captured(InspectedElement element)
    {
        var result = new DesktopPickResult("captured", new Dictionary<string, object?>
        {
            ["by"] = element.By,
            ["target"] = element.Target,
            ["automationId"] = element.AutomationId,
            ["name"] = element.Name,
            ["className"] = element.ClassName,
            ["controlType"] = element.ControlType,
            ["window"] = new { title = element.Window.Title, path = element.Window.Path, processName = element.Window.ProcessName },
            ["candidates"] = element.Candidates.Select(candidate => new { by = candidate.By, target = candidate.Target, unique = candidate.Unique }).ToList(),
            ["properties"] = element.Properties.Select(property => new { name = property.Name, value = property.Value, use = property.Use }).ToList(),
            ["technology"] = element.Technology
        }, null);

        // The window rectangle goes first and the element rectangle second, because
        // WithScreenshotAsync reads them back as Item1 and Item2 in that order.
        result.Bounds = (ToRect(element.WindowBounds), ToRect(element.Bounds));

        return result;
    }

    /// <summary>Attaches a best-effort screenshot to a captured element after a brief pause so the capture overlay's own repaint has time to make it to the screen.</summary>
    public static async Task<DesktopPickResult> WithScreenshotAsync(DesktopPickResult result)
    {
        // Results without a dictionary element or without Bounds are returned unchanged, with no
        // delay or capture.
        if (result.Element is not Dictionary<string, object?> element || result.Bounds is not { } bounds)
        {
            return result;
        }

        // ConfigureAwait(false) lets the capture continue on a pool thread instead of returning to
        // a synchronization context.
        await Task.Delay(RepaintDelay).ConfigureAwait(false);
        AddScreenshot(element, bounds.Item1, bounds.Item2);
        return result;
    }

    /// <summary>Builds the element's <c>screenshot</c>: the window it sits in plus the element's own outline.</summary>
    private static void AddScreenshot(Dictionary<string, object?> element, ScreenRect window, ScreenRect picked)
    {
        try
        {
            // If Take returns null, the method returns early and the element gets no "screenshot"
            // key.
            if (ElementScreenshot.Take(new Drawing.Rectangle(window.X, window.Y, window.Width, window.Height), new Drawing.Rectangle(picked.X, picked.Y, picked.Width, picked.Height), 1600, 75L) is not { } shot)
            {
                return;
            }

            element["screenshot"] = new
            {
                dataUrl = shot.DataUrl,
                width = shot.Width,
                height = shot.Height,
                highlight = new { x = shot.Highlight.X, y = shot.Highlight.Y, width = shot.Highlight.Width, height = shot.Highlight.Height }
            };
        }
        catch (Exception e) when (e is Win32Exception or ExternalException or ArgumentException)
        {
            // best effort - the screenshot is nice to have, the captured element is what propagates
        }
    }

    private static ScreenRect ToRect(Drawing.Rectangle rectangle) => new(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

    private static readonly TimeSpan RepaintDelay = TimeSpan.FromMilliseconds(150);
}
