/*
 * Captures the screen, or the window from --window, limited to the area from the command, into the
 * full path resolved from --file, then outputs that path. An ArgumentException from the capture is
 * rethrown as DslRuntimeException with its message.
 */
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>Captures the screen, a window, or a region and saves it to a file.</summary>
public sealed class ScreenshotExecutor(IDesktopAutomationFactory factory) : ICommandExecutor
{
    public string CommandType => "screenshot";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // The path is resolved once, so the same value is used for saving and for the output.
        var file = FileSystem.FullPath(command, context, "file");
        // The window is resolved only when --window is present; otherwise null is passed to the
        // capture.
        var window = command.Param("window") is null ? null : DesktopParams.Window(command, context);
        try
        {
            await DesktopParams.Session(context, factory).SaveScreenshotAsync(
                window,
                DesktopParams.Area(command, context),
                file,
                DesktopParams.Timeout(command, context, 5),
                cancellationToken);
        }
        catch (ArgumentException argument)
        {
            throw new DslRuntimeException(argument.Message);
        }

        Web.SetOutput(command, context, file, false);
    }
}
