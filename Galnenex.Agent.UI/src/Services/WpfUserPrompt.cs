using System.IO;
using System.Windows;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.UI.Localization;
using Galnenex.Agent.UI.Views;
using Microsoft.Win32;

namespace Galnenex.Agent.UI.Services;

/// <summary>The messagebox and prompt commands' dialogs, shown on the desktop the robot runs on.</summary>
public sealed class WpfUserPrompt : IUserPrompt
{
    private const string Ok = "Ok";
    private const string Yes = "Yes";
    private const string No = "No";
    private const string Cancel = "Cancel";

    /// <summary>
    /// Answers the value of the button pressed (Ok, Yes, No or Cancel). A box that closes on its
    /// own answers its first button; one closed without a button answers the last, the one that
    /// says no.
    /// </summary>
    public Task<string> ShowMessageAsync(string title, string message, MessageButtons buttons, TimeSpan? autoClose, CancellationToken cancellationToken)
    {
        (string Label, string Value)[] choices = buttons switch
        {
            MessageButtons.YesNo => [(Loc.T("Yes"), Yes), (Loc.T("No"), No)],
            MessageButtons.OkCancel => [(Loc.T("OK"), Ok), (Loc.T("Cancel"), Cancel)],
            MessageButtons.YesNoCancel => [(Loc.T("Yes"), Yes), (Loc.T("No"), No), (Loc.T("Cancel"), Cancel)],
            _ => [(Loc.T("OK"), Ok)],
        };

        return OnUi(() =>
        {
            var window = new MessagePromptWindow(title, message, choices, choices[0].Value);
            var closedByTimer = false;
            if (autoClose is { } after)
            {
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = after };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    closedByTimer = true;
                    window.Close();
                };
                window.Closed += (_, _) => timer.Stop();
                timer.Start();
            }

            return Show(window, cancellationToken, () => window.Choice ?? (closedByTimer ? choices[0].Value : choices[^1].Value));
        });
    }

    /// <summary>The value entered, a file or folder chosen, or null when the user cancels.</summary>
    public Task<string> AskAsync(PromptRequest request, CancellationToken cancellationToken) => OnUi(() =>
    {
        if (request.Kind is PromptKind.File or PromptKind.Folder)
        {
            return Task.FromResult(PickPath(request)!);
        }

        var window = new MessagePromptWindow(request.Title, request.Message, [(Loc.T("OK"), Ok), (Loc.T("Cancel"), Cancel)], Ok, request);
        return Show(window, cancellationToken, () => window.Choice == Ok ? window.Answer! : null!);
    });

    private static string? PickPath(PromptRequest request)
    {
        var start = string.IsNullOrWhiteSpace(request.Default) ? string.Empty
            : Directory.Exists(request.Default) ? request.Default : Path.GetDirectoryName(request.Default) ?? string.Empty;
        if (request.Kind == PromptKind.Folder)
        {
            var folder = new OpenFolderDialog { Title = request.Message, InitialDirectory = start };
            return folder.ShowDialog() == true ? folder.FolderName : null;
        }

        var file = new OpenFileDialog { Title = request.Message, InitialDirectory = start, CheckFileExists = true };
        return file.ShowDialog() == true ? file.FileName : null;
    }

    /// <summary>
    /// Shows the window and completes with its answer once it closes; cancelling the run closes it
    /// and cancels the task.
    /// </summary>
    private static Task<string> Show(MessagePromptWindow window, CancellationToken cancellationToken, Func<string> answer)
    {
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = cancellationToken.Register(() => window.Dispatcher.BeginInvoke(window.Close));
        window.Closed += (_, _) =>
        {
            registration.Dispose();
            if (cancellationToken.IsCancellationRequested)
            {
                result.TrySetCanceled(cancellationToken);
            }
            else
            {
                result.TrySetResult(answer());
            }
        };
        window.Show();
        window.Activate();
        return result.Task;
    }

    private static Task<string> OnUi(Func<Task<string>> show) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(show).Task.Unwrap();
}
