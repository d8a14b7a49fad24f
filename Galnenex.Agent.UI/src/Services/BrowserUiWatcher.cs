/*
 * Intercepts left clicks on a browser's own interface with a low-level mouse hook on a dedicated
 * thread, while an MTA work thread does all UI Automation reads; the two threads share only the
 * `_work` queue and a few volatile flags. On a button down, the hook reuses a recent decision for
 * the same pixel or queues a Check and waits briefly. For browser interface it queues a Capture
 * and swallows both the down and the up. Between clicks the work thread polls a resting cursor,
 * classifies it and shows or hides the hover overlay through the dispatcher. RunAsync awaits one
 * outcome, then StopAsync tears everything down exactly once.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core.Exceptions;
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.UI.Views;
using static Galnenex.Agent.UI.Services.NativeHooks;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// Watches for a left click on a browser's own interface, as judged by the browser UI rules.
/// Such a click is swallowed, down and up, and the element under it is captured. While the
/// pointer rests over such an element, the overlay highlights it.
/// The accessibility tree is read on a work thread; the mouse hook only waits a short,
/// bounded time for a decision.
/// </summary>
internal sealed class BrowserUiWatcher
{
    private const int WhMouseLl = 14;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int WmQuit = 0x0012;
    private const int WmNcHitTest = 0x0084;
    private const uint SmtoBlock = 0x0001;
    private const uint SmtoAbortIfHung = 0x0002;
    private const uint GaRoot = 2;

    /// <summary>
    /// Upper bound on how long the hook callback blocks waiting for a Check; past it the click
    /// passes through untouched.
    /// </summary>
    private static readonly TimeSpan DecisionBudget = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// How old a cached decision for the exact clicked pixel may be for the hook to reuse it
    /// without a round trip to the work thread.
    /// </summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// A resting cursor on the same pixel is reclassified at most this often.
    /// </summary>
    private static readonly TimeSpan Recheck = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// The cursor must stay on one pixel this long before the work loop classifies it, so a moving
    /// pointer costs no tree reads.
    /// </summary>
    private static readonly TimeSpan Rest = TimeSpan.FromMilliseconds(60);

    private readonly IReadOnlyCollection<string> _browsers;
    private readonly Dispatcher _dispatcher;
    private readonly BlockingCollection<Work> _work = new();
    /// <summary>
    /// Kept in a field so the delegate stays reachable for as long as native code holds the hook
    /// pointer.
    /// </summary>
    private readonly HookProc _mouseProc;
    /// <summary>
    /// Completed by whichever comes first, a successful capture or cancellation; later TrySetResult
    /// calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<DesktopPickResult> _outcome = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ManualResetEventSlim _hookReady = new();
    private readonly int _ownProcessId = Environment.ProcessId;

    /// <summary>
    /// Cleared while a capture is being inspected and on stop, so further button downs pass
    /// straight through.
    /// </summary>
    private volatile bool _active = true;
    /// <summary>
    /// Written by the work thread and read by the hook callback.
    /// </summary>
    private volatile Decision? _latest;
    /// <summary>
    /// Set when a button down was swallowed, so that the matching button up is swallowed too.
    /// </summary>
    private volatile bool _swallowUp;
    /// <summary>
    /// Set once the overlay has been asked to show; until then, hiding and closing skip the
    /// dispatcher entirely.
    /// </summary>
    private volatile bool _overlayUsed;
    private uint _hookThreadId;
    /// <summary>
    /// 0 while running, switched to 1 exactly once by StopAsync.
    /// </summary>
    private int _stopped;
    private RecorderOverlayWindow? _overlay;

    private BrowserUiWatcher(IReadOnlyCollection<string> browsers, Dispatcher dispatcher)
    {
        _browsers = browsers;
        _dispatcher = dispatcher;
        _mouseProc = OnMouse;
    }

    public static Task<DesktopPickResult> WatchAsync(IReadOnlyCollection<string> browsers, Dispatcher dispatcher, CancellationToken cancellationToken) =>
        new BrowserUiWatcher(browsers, dispatcher).RunAsync(cancellationToken);

    private async Task<DesktopPickResult> RunAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return DesktopPickResult.Cancelled("Cancelled");
        }

        new Thread(HookLoop) { IsBackground = true, Name = "Browser UI watcher hook" }.Start();
        // Waits at most 2 s; the hook thread signals even when installing the hook fails, so the
        // wait is normally short.
        _hookReady.Wait(TimeSpan.FromSeconds(2));

        var thread = new Thread(WorkLoop) { IsBackground = true, Name = "Browser UI watcher" };
        // All UI Automation work, including the inspector, lives on this thread.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();

        DesktopPickResult result;
        // Cancellation completes the same outcome that a capture would, so the first of the two
        // wins.
        using (cancellationToken.Register(() =>
            _outcome.TrySetResult(DesktopPickResult.Cancelled("Cancelled"))))
        {
            try
            {
                result = await _outcome.Task.ConfigureAwait(false);
            }
            finally
            {
                // Teardown runs before any screenshot is taken, so the hook and overlay are
                // already gone by then.
                await StopAsync().ConfigureAwait(false);
            }
        }

        return result.Status is "captured"
            ? await DesktopPickResults.WithScreenshotAsync(result).ConfigureAwait(false)
            : result;
    }

    private async Task StopAsync()
    {
        if (Interlocked.Exchange(ref _stopped, 1) == 1)
        {
            return;
        }

        _active = false;
        // Waits up to 25 × 20 ms = 500 ms for the up of a swallowed click, keeping the hook alive
        // long enough to eat it.
        for (var waited = 0; waited < 25 && _swallowUp; waited++)
        {
            await Task.Delay(20).ConfigureAwait(false);
        }

        if (_hookThreadId != 0)
        {
            // WM_QUIT makes GetMessage return 0, which ends the hook loop and unhooks on that
            // thread.
            PostThreadMessage(_hookThreadId, WmQuit, 0, 0);
        }

        // Ends WorkLoop once the queue is drained; later TryAdd calls throw
        // InvalidOperationException, which Decide and TryCapture catch.
        _work.CompleteAdding();
        if (!_overlayUsed || _dispatcher.HasShutdownStarted)
        {
            return;
        }

        try
        {
            // The overlay was created on the dispatcher thread, so it is closed there; the wait is
            // capped at 2 s.
            await _dispatcher.InvokeAsync(() =>
            {
                _overlay?.Close();
                _overlay = null;
            }).Task.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is TimeoutException or TaskCanceledException or InvalidOperationException)
        {
        }
    }

    private void HookLoop()
    {
        // Recorded before signalling readiness, so StopAsync has a thread to post WM_QUIT to.
        _hookThreadId = GetCurrentThreadId();
        var module = GetModuleHandle(System.Diagnostics.Process.GetCurrentProcess().MainModule?.ModuleName);
        // Thread id 0 installs a global low-level hook; its callback runs on this thread, which is
        // why the message loop below must keep pumping.
        var hook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
        _hookReady.Set();
        if (hook == 0)
        {
            return;
        }

        try
        {
            // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop and unhook.
            while (GetMessage(out var message, 0, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }
        finally
        {
            UnhookWindowsHookEx(hook);
        }
    }

    /// <summary>
    /// Runs on the hook thread's message loop. Uses a fresh cached decision or waits briefly
    /// for the work thread, never reads the accessibility tree here, and hands the capture
    /// itself to the work thread.
    /// </summary>
    private nint OnMouse(int code, nint message, nint data)
    {
        // Negative codes must be passed on without processing.
        if (code >= 0)
        {
            var action = message.ToInt32();
            // Checked before `_active`, so the up of a swallowed click is still eaten after
            // watching has paused or stopped.
            if (action == WmLButtonUp && _swallowUp)
            {
                _swallowUp = false;
                // A nonzero return keeps the event from reaching the window and later hooks.
                return 1;
            }

            if (action == WmLButtonDown && _active && _stopped == 0)
            {
                var hook = Marshal.PtrToStructure<Msllhookstruct>(data);
                var decision = Decide(hook.pt.X, hook.pt.Y);
                // If the Capture cannot be queued because the queue is closed, the click is let
                // through.
                if (decision?.Capture == true && TryCapture(decision))
                {
                    _swallowUp = true;
                    return 1;
                }
            }
        }

        return CallNextHookEx(0, code, message, data);
    }

    private Decision? Decide(int x, int y)
    {
        var cached = _latest;
        // Exact-pixel match only: a decision made at rest 100 ms earlier at (400, 80) is reused
        // for a click at (400, 80), but a click at (401, 80) queues a new Check.
        if (cached is not null && cached.X == x && cached.Y == y && Stopwatch.GetElapsedTime(cached.At) < Fresh)
        {
            return cached;
        }

        var check = new Check(x, y);
        try
        {
            if (!_work.TryAdd(check))
            {
                return null;
            }
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        // On timeout the click passes through, but the work thread still finishes the Check later
        // and stores it in `_latest`.
        return check.Done.Wait(DecisionBudget) ? check.Result : null;
    }

    private bool TryCapture(Decision decision)
    {
        // Cleared before queueing, so a second click during inspection is not swallowed; WorkLoop
        // re-enables watching if inspection fails.
        _active = false;
        try
        {
            if (_work.TryAdd(new Capture(decision)))
            {
                return true;
            }
        }
        catch (InvalidOperationException)
        {
        }

        return false;
    }

    private void WorkLoop()
    {
        // The inspector and the process-name cache are used only by this thread.
        using var inspector = new DesktopElementInspector(DesktopTechnology.Uia3);
        var processNames = new Dictionary<int, string>();
        // An impossible x makes the first cursor poll count as movement.
        var lastPoint = new PointStruct(int.MinValue, 0);
        var stillSince = Stopwatch.GetTimestamp();
        var showed = false;

        while (!_work.IsCompleted)
        {
            Work? work;
            try
            {
                // The 40 ms timeout lets an idle queue double as the cursor polling interval.
                if (!_work.TryTake(out work, 40))
                {
                    work = null;
                }
            }
            catch (InvalidOperationException)
            {
                return;
            }

            if (work is Check check)
            {
                // The result is cached before Done is released, so the hook's next click on the
                // same pixel can skip the queue.
                _latest = check.Result = Classify(check.X, check.Y, inspector, processNames);
                check.Done.Set();
                continue;
            }

            if (work is Capture capture)
            {
                // The hover is cleared before inspecting, so the highlight is not left over the
                // clicked element.
                if (showed)
                {
                    Highlight(null);
                }

                showed = false;
                if (TryInspect(capture.Decision, inspector) is { } result)
                {
                    _outcome.TrySetResult(result);
                    return;
                }

                // A failed inspection drops the cache and resumes watching; the click itself was
                // already swallowed.
                _latest = null;
                _active = true;
                continue;
            }

            // After stop, the loop only drains the queue until it completes.
            if (_stopped != 0 || !GetCursorPos(out var point))
            {
                continue;
            }

            // Any movement restarts the rest timer.
            if (point.X != lastPoint.X || point.Y != lastPoint.Y)
            {
                lastPoint = point;
                stillSince = Stopwatch.GetTimestamp();
                continue;
            }

            if (Stopwatch.GetElapsedTime(stillSince) < Rest)
            {
                continue;
            }

            var cached = _latest;
            if (cached is not null && cached.X == point.X && cached.Y == point.Y &&
                Stopwatch.GetElapsedTime(cached.At) < Recheck)
            {
                continue;
            }

            var decision = Classify(point.X, point.Y, inspector, processNames);
            _latest = decision;
            // The overlay is contacted only to show a capturable element or to hide once after
            // one; moving from a browser tab to page content hides it, and further non-capturable
            // points send nothing.
            if (decision.Capture || showed)
            {
                showed = decision.Capture;
                Highlight(decision.Capture ? decision.Element : null);
            }
        }
    }

    private DesktopPickResult? TryInspect(Decision decision, DesktopElementInspector inspector)
    {
        var element = decision.Element;
        // A decision without an element yields no result, so watching resumes.
        if (element is null)
        {
            return null;
        }

        try
        {
            return DesktopPickResults.Captured(inspector.Inspect(element));
        }
        catch (Exception exception) when (IsUiaFailure(exception))
        {
            return null;
        }
    }

    private Decision Classify(int x, int y, DesktopElementInspector inspector, Dictionary<int, string> processNames)
    {
        // The no-capture decision is stamped with the current point and time, and every early exit
        // returns it.
        var nothing = new Decision(x, y, Stopwatch.GetTimestamp(), false, null);
        try
        {
            // Resolves the top-level window under the point.
            var window = GetAncestor(WindowFromPoint(new PointStruct(x, y)), GaRoot);
            if (window == 0)
            {
                return nothing;
            }

            GetWindowThreadProcessId(window, out var windowProcess);
            // This process's own windows, such as the overlay and prompts, are never captured.
            if (windowProcess == _ownProcessId || !BrowserUiRules.IsBrowserProcess(ProcessName(windowProcess, processNames), _browsers))
            {
                return nothing;
            }

            // If the window answers WM_NCHITTEST within 50 ms with a non-client area by the rules,
            // the click is left alone; a failed or timed-out send falls through to the element
            // test.
            if (SendMessageTimeout(window, WmNcHitTest, 0, MakePoint(x, y), SmtoAbortIfHung | SmtoBlock, 50, out var hit) != 0 &&
                BrowserUiRules.IsNonClientHit((int)hit))
            {
                return nothing;
            }

            var element = inspector.ElementAt(x, y);
            if (element is null)
            {
                return nothing;
            }

            // Checked again on the element itself, whose process can differ from that of the
            // top-level window.
            if (!BrowserUiRules.IsBrowserProcess(ProcessName(element.Properties.ProcessId.ValueOrDefault, processNames), _browsers))
            {
                return nothing;
            }

            // `with` keeps the point and timestamp of the no-capture decision.
            return BrowserUiRules.IsBrowserUi(Chain(element)) ? nothing with { Capture = true, Element = element } : nothing;
        }
        catch (Exception exception) when (IsUiaFailure(exception))
        {
            return nothing;
        }
    }

    private static IEnumerable<BrowserUiNode> Chain(AutomationElement element)
    {
        // Walks the control view from the element up to, but not including, the desktop, element
        // first; Document nodes carry their Value pattern text, or null when it is unsupported.
        var walker = element.Automation.TreeWalkerFactory.GetControlViewWalker();
        var desktop = element.Automation.GetDesktop();
        for (var current = element; current is not null && !current.Equals(desktop); current = walker.GetParent(current))
        {
            var type = current.Properties.ControlType.ValueOrDefault;
            yield return type == ControlType.Document
                ? new BrowserUiNode(type.ToString(), current.Patterns.Value.PatternOrDefault?.Value.ValueOrDefault)
                : new BrowserUiNode(type.ToString(), null);
        }
    }

    private static string ProcessName(int processId, Dictionary<int, string> names)
    {
        // Names are cached per id for the life of the work loop, including the empty name stored
        // when the lookup fails.
        if (names.TryGetValue(processId, out var cached))
        {
            return cached;
        }

        string name;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            name = process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            name = string.Empty;
        }

        names[processId] = name;
        return name;
    }

    /// <summary>
    /// These exceptions mean the element is gone or unreachable and map to "no capture"; any other
    /// exception propagates.
    /// </summary>
    private static bool IsUiaFailure(Exception exception) =>
        exception is COMException or TimeoutException or UnauthorizedAccessException or
            InvalidOperationException or NotSupportedException or ElementNotAvailableException or PropertyNotSupportedException;

    private void Highlight(AutomationElement? element)
    {
        // Bounds and label are read here on the work thread; only those plain values cross to the
        // dispatcher.
        var bounds = default(Rectangle);
        var label = string.Empty;
        if (element is not null)
        {
            try
            {
                (bounds, label) = DesktopElementInspector.Preview(element);
            }
            catch (Exception exception) when (IsUiaFailure(exception))
            {
                // A preview failure leaves the overlay as it is.
                return;
            }
        }

        if (element is not null)
        {
            _overlayUsed = true;
        }
        else if (!_overlayUsed)
        {
            return;
        }

        _dispatcher.BeginInvoke(() =>
        {
            // Rechecked on the dispatcher, since stop may have begun after this was queued.
            if (_stopped != 0)
            {
                return;
            }

            if (element is null)
            {
                _overlay?.HideHover();
                return;
            }

            if (_overlay is null)
            {
                // The overlay is created lazily on the first highlight.
                _overlay = new RecorderOverlayWindow();
                _overlay.ShowOnScreen();
            }

            _overlay.ShowHover(bounds, label);
        });
    }

    /// <summary>
    /// Packs the point as a message parameter, x in the low word and y in the high word, masking to
    /// 16 bits: x = -10, y = 20 gives 0x0014FFF6.
    /// </summary>
    private static nint MakePoint(int x, int y) => ((y & 0xFFFF) << 16) | (x & 0xFFFF);

    /// <summary>What was decided for one screen point, and when.</summary>
    private sealed record Decision(int X, int Y, long At, bool Capture, AutomationElement? Element);

    /// <summary>Work for the work thread.</summary>
    private abstract class Work;

    /// <summary>
    /// Created and waited on by the hook thread; the work thread fills Result and then sets Done.
    /// </summary>
    private sealed class Check(int x, int y) : Work
    {
        public int X { get; } = x;

        public int Y { get; } = y;

        public Decision? Result { get; set; }

        public ManualResetEventSlim Done { get; } = new();
    }

    /// <summary>
    /// Carries the decision whose element the work thread inspects.
    /// </summary>
    private sealed class Capture(Decision decision) : Work
    {
        public Decision Decision { get; } = decision;
    }

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(PointStruct point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out int processId);

    /// <summary>
    /// Returns 0 when the send fails or times out.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint window, int message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
}
