/*
 * Shows a modal-style confirmation on the WPF dispatcher and resolves to true only when the user
 * explicitly chooses to cancel the capture. The prompt is forced to the foreground, and choosing
 * to keep capturing restores the window that was active before.
 */
using System.Windows;
using System.Windows.Interop;
using Galnenex.Agent.Core.Interop;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.UI.Localization;
using Galnenex.Agent.UI.Views;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// Asks before a capture is cancelled while nothing has been captured yet.
/// The prompt is brought to the foreground; when the user keeps capturing, the
/// previously active window is brought back.
/// </summary>
public sealed class CaptureCancelPrompt : ICaptureCancelConfirmation
{
    private const string CancelChoice = "cancel";
    private const string ContinueChoice = "continue";

    /// <summary>
    /// The window must be created on the UI thread; Unwrap flattens the task returned by the
    /// dispatcher into the answer task.
    /// </summary>
    public Task<bool> ConfirmAsync(CancellationToken cancellationToken) =>
        Application.Current.Dispatcher.InvokeAsync(() => AskAsync(cancellationToken)).Task.Unwrap();

    public static Task<bool> AskAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(false);
        }

        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var previous = Foreground.Current();
        var window = new MessagePromptWindow(
            Loc.T("Cancel the capture?"),
            Loc.T("Nothing has been captured yet. Are you sure you want to cancel the capture?"),
            [(Loc.T("Cancel capture"), CancelChoice), (Loc.T("Keep capturing"), ContinueChoice)],
            ContinueChoice);

        // Cancellation closes the window on its own dispatcher, which runs the Closed handler and
        // so still completes the answer.
        var registration = cancellationToken.Register(() => window.Dispatcher.BeginInvoke(window.Close));
        window.Closed += (_, _) =>
        {
            registration.Dispose();
            if (window.Choice == ContinueChoice && previous != 0)
            {
                Foreground.Bring(previous);
            }

            // Closing through the token or the window frame gives false, so only an explicit
            // cancel choice made before cancellation returns true.
            answer.TrySetResult(window.Choice == CancelChoice && !cancellationToken.IsCancellationRequested);
        };
        window.Show();
        Foreground.Bring(new WindowInteropHelper(window).Handle);
        window.Activate();
        return answer.Task;
    }
}
