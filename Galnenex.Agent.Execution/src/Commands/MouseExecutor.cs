/*
 * Turns a mouse command into one call on the desktop session, scoped to the window from --window
 * when that parameter is present. getposition reads the pointer position and outputs a record with
 * X and Y. Every other action is mapped to a MouseRequest built by Point from --x and --y, with
 * drag adding a target point and scroll an amount, and the request is passed to MouseAsync.
 */
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>Runs mouse actions, against a window when --window is given.</summary>
public sealed class MouseExecutor(IDesktopAutomationFactory factory) : ICommandExecutor
{
    public string CommandType => "mouse";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var desktop = DesktopParams.Session(context, factory);
        // The window is resolved only when --window is present; otherwise null is passed on.
        var window = command.Param("window") is null ? null : DesktopParams.Window(command, context);
        var timeout = DesktopParams.Timeout(command, context, 5);

        var action = CommandParamExtensions.Required(command, "action").ToLowerInvariant();
        if (action == "getposition")
        {
            var (xLocation, yLocation) = await desktop.GetMousePositionAsync(window, timeout, cancellationToken);
            var location = ValueConverter.NewRecord();
            // Stored as decimal, the type CommandParamExtensions.Number yields elsewhere in these
            // executors.
            location["X"] = (decimal)xLocation;
            location["Y"] = (decimal)yLocation;
            Web.SetOutput(command, context, location);
            return;
        }

        // Click-style actions and scroll may omit coordinates, while move and drag require them;
        // drag and scroll copy the base request with a with expression, changing only ToX/ToY or
        // Amount.
        var request = action switch
        {
            "click" => Point(MouseAction.Click, command, context, required: false),
            "doubleclick" => Point(MouseAction.DoubleClick, command, context, required: false),
            "rightclick" => Point(MouseAction.RightClick, command, context, required: false),
            "middleclick" => Point(MouseAction.MiddleClick, command, context, required: false),
            "move" => Point(MouseAction.Move, command, context, required: true),
            "drag" => Point(MouseAction.Drag, command, context, required: true) with
            {
                ToX = (int)CommandParamExtensions.Number(command, context, "tox"),
                ToY = (int)CommandParamExtensions.Number(command, context, "toy"),
            },
            "scroll" => Point(MouseAction.Scroll, command, context, required: false) with
            {
                Amount = (double)CommandParamExtensions.Number(command, context, "amount"),
            },
            _ => throw new DslRuntimeException($"Unknown mouse action '{command.Param("action")}'"),
        };

        await desktop.MouseAsync(window, request, timeout, cancellationToken);
    }

    /// <summary>Builds the request from --x / --y: both given or neither.</summary>
    private static MouseRequest Point(MouseAction action, CommandNode command, TaskExecutionContext context, bool required)
    {
        var hasX = command.Param("x") is not null;
        var hasY = command.Param("y") is not null;
        // Exactly one coordinate is an error: --x 100 alone fails here before required is checked.
        if (hasX != hasY)
        {
            throw new DslRuntimeException("--x and --y must be given together");
        }

        if (!hasX)
        {
            // With neither coordinate given, required actions fail and the others get null
            // coordinates and a zero amount.
            return required
                ? throw new DslRuntimeException("Missing required parameter --x")
                : new MouseRequest(action, null, null, null, null, 0d);
        }

        return new MouseRequest(
            action,
            (int)CommandParamExtensions.Number(command, context, "x"),
            (int)CommandParamExtensions.Number(command, context, "y"),
            null,
            null,
            0d);
    }
}
