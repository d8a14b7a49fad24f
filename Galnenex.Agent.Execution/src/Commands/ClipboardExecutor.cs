/*
 * Dispatches a clipboard command on its lower-cased --action: settext writes the evaluated --text
 * value as text, gettext passes the current clipboard text to Web.SetOutput, and clear empties the
 * clipboard, while any other action raises DslRuntimeException. The work runs synchronously, so a
 * completed task is returned and the cancellation token is never consulted.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>Reads and writes the Windows clipboard.</summary>
public sealed class ClipboardExecutor : ICommandExecutor
{
    public string CommandType => "clipboard";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Lower-casing makes the action match case-insensitively, so "SetText" reaches the settext
        // case.
        switch (CommandParamExtensions.Required(command, "action").ToLowerInvariant())
        {
            case "settext":
                // A null result from the lookup counts as a missing --text.
                var value = CommandParamExtensions.Value(command, context, "text") ?? throw new DslRuntimeException("Missing required parameter --text");
                NativeClipboard.SetText(ValueConverter.ToText(value));
                break;

            case "gettext":
                Web.SetOutput(command, context, NativeClipboard.GetText());
                break;

            case "clear":
                NativeClipboard.Clear();
                break;

            default:
                throw new DslRuntimeException($"Unknown clipboard action '{command.Param("action")}'");
        }

        return Task.CompletedTask;
    }
}
