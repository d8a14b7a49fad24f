/*
 * Shows a dialog through the injected user prompt and waits for the answer. The buttons and the
 * optional auto-close time are checked before anything is shown. The answer is logged and, when
 * --output is given, stored in that variable. Without a prompt the command fails as unsupported
 * before reading any parameter.
 */
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>messagebox</c> shows a native dialog in front of the user and waits for the answer.
/// <code>
/// messagebox --title:"Order copier" --message:"Copy order $id$  ?" --buttons:yesno
///            --output:$answer$
/// messagebox --message:Done  --autoclose:5
/// </code>
/// <c>--output</c> receives the answer of the dialog.
/// </summary>
public sealed class MessageBoxExecutor(IUserPrompt? prompt = null) : ICommandExecutor
{
    public string CommandType => "messagebox";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        if (prompt is null)
        {
            throw new CommandNotSupportedException(
                "messagebox needs the Melvedex Agent tray app; the Windows service has no desktop to show dialogs on");
        }

        // Button names ignore case and default to ok; any other name stops the command before a
        // dialog appears.
        var buttons = command.Text(context, "buttons", "ok").ToLowerInvariant() switch
        {
            "ok" => MessageButtons.Ok,
            "yesno" => MessageButtons.YesNo,
            "okcancel" => MessageButtons.OkCancel,
            "yesnocancel" => MessageButtons.YesNoCancel,
            var unknown => throw new DslRuntimeException(
                $"Unknown --buttons '{unknown}'. Use ok, yesno, okcancel or yesnocancel")
        };

        TimeSpan? autoClose = null;
        if (command.Param("autoclose") is not null)
        {
            var seconds = command.Number(context, "autoclose");
            // Zero or a negative number is rejected; --autoclose:2.5 closes the dialog after 2.5
            // seconds. Without the parameter, autoClose stays null and the dialog waits for the
            // user.
            if (seconds <= 0)
            {
                throw new DslRuntimeException("--autoclose must be a number of seconds greater than 0");
            }

            autoClose = TimeSpan.FromSeconds((double)seconds);
        }

        var title = Title(command, context);
        var message = command.Text(context, "message");

        var response = await prompt.ShowMessageAsync(title, message, buttons, autoClose, cancellationToken);

        context.Log(ExecutionLogLevel.Info, $"Message box answered: {response}");

        var output = command.Param("output");
        // --output is used as written, and the variable receives the answer exactly as the prompt
        // returned it.
        if (output is not null)
        {
            context.SetVariable(output, response);
        }
    }

    /// <summary>The dialog title, which is never empty.</summary>
    private static string Title(CommandNode command, TaskExecutionContext context)
    {
        var title = command.Text(context, "title", string.Empty).Trim();
        // A blank or whitespace-only title falls back to the fixed caption, so the dialog always
        // has one.
        return title.Length > 0 ? title : "Message Box";
    }
}
