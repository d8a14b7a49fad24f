/*
 * Parses --keys into key tokens and sends them through the desktop session to the window from
 * --window. It passes the --interval in milliseconds between keys (0m given as default),
 * --activate (true given as default) and a timeout.
 */
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>Sends keyboard input to a window.</summary>
public sealed class SendKeysExecutor(IDesktopAutomationFactory factory) : ICommandExecutor
{
    public string CommandType => "sendkeys";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        IReadOnlyList<Galnenex.Agent.Core.Input.KeyToken> tokens;
        // Parsing runs before the session or window is touched, so a malformed sequence fails with
        // the parser's message and sends no input.
        try
        {
            tokens = Galnenex.Agent.Core.Input.KeySequence.Parse(CommandParamExtensions.Text(command, context, "keys"));
        }
        catch (FormatException format)
        {
            throw new DslRuntimeException(format.Message);
        }
        var desktop = DesktopParams.Session(context, factory);
        var window = DesktopParams.Window(command, context);
        // The task is returned, not awaited, so errors from sending surface when the caller awaits
        // it.
        return desktop.SendKeysAsync(
            window, tokens,
            TimeSpan.FromMilliseconds((double)CommandParamExtensions.Number(command, context, "interval", 0m)),
            CommandParamExtensions.Bool(command, context, "activate", true),
            DesktopParams.Timeout(command, context, 10),
            cancellationToken);
    }
}
