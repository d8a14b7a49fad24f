/*
 * Runs window commands through the desktop session in three groups. list outputs one record per
 * window. open launches --path with optional --arguments and --title, and attach waits for a
 * window matching --title and/or --path; both output the window's record and log it. Every other
 * action first resolves a window query from the command, then makes one session call with a
 * timeout whose fallback is 30 seconds for wait and ActionTimeoutSeconds for the rest.
 */
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>Opens, attaches to, and manages application windows.</summary>
public sealed class WindowExecutor(IDesktopAutomationFactory factory) : ICommandExecutor
{
    /// <summary>
    /// Fallback timeout in seconds for the window actions other than wait, open and attach, which
    /// use 30.
    /// </summary>
    private const double ActionTimeoutSeconds = 5;

    public string CommandType => "window";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var desktop = DesktopParams.Session(context, factory);
        var action = CommandParamExtensions.Required(command, "action").ToLowerInvariant();

        if (action == "list")
        {
            var windows = await desktop.ListWindowsAsync(cancellationToken);
            // Each window is cast to object so the output is a plain list of records.
            Web.SetOutput(command, context, windows.Select(window => (object)DesktopParams.ToRecord(window)).ToList());
            return;
        }

        if (action is "open" or "attach")
        {
            // Optional parameters are checked for presence and passed as null when absent.
            var found = action == "open"
                ? await desktop.LaunchAsync(
                    CommandParamExtensions.Text(command, context, "path"),
                    command.Param("arguments") is null ? null : CommandParamExtensions.Text(command, context, "arguments"),
                    command.Param("title") is null ? null : CommandParamExtensions.Text(command, context, "title"),
                    DesktopParams.Timeout(command, context, 30),
                    cancellationToken)
                : await desktop.WaitForWindowAsync(AttachQuery(command, context), DesktopParams.Timeout(command, context, 30), cancellationToken);
            Web.SetOutput(command, context, DesktopParams.ToRecord(found));
            // The log line uses the title of the window actually found, which may differ from the
            // --title given.
            context.Log(ExecutionLogLevel.Info, $"Window '{found.Title}' {(action == "open" ? "opened" : "attached")}");
            return;
        }

        var query = DesktopParams.Window(command, context);
        // For example, wait without --timeout falls back to 30 seconds, and close to 5.
        var timeout = DesktopParams.Timeout(command, context, action == "wait" ? 30 : ActionTimeoutSeconds);
        switch (action)
        {
            case "activate":
                await desktop.WindowActionAsync(query, WindowAction.Activate, timeout, cancellationToken);
                break;

            case "close":
                await desktop.WindowActionAsync(query, WindowAction.Close, timeout, cancellationToken);
                break;

            case "maximize":
                await desktop.WindowActionAsync(query, WindowAction.Maximize, timeout, cancellationToken);
                break;

            case "minimize":
                await desktop.WindowActionAsync(query, WindowAction.Minimize, timeout, cancellationToken);
                break;

            case "restore":
                await desktop.WindowActionAsync(query, WindowAction.Restore, timeout, cancellationToken);
                break;

            case "resize":
                await desktop.ResizeWindowAsync(
                    query,
                    (int)CommandParamExtensions.Number(command, context, "width"),
                    (int)CommandParamExtensions.Number(command, context, "height"),
                    timeout,
                    cancellationToken);
                break;

            case "move":
                await desktop.MoveWindowAsync(
                    query,
                    (int)CommandParamExtensions.Number(command, context, "x"),
                    (int)CommandParamExtensions.Number(command, context, "y"),
                    timeout,
                    cancellationToken);
                break;

            case "wait":
                await desktop.WaitForWindowAsync(query, timeout, cancellationToken);
                break;

            case "exists":
                // exists casts the session to IWindowProbe and asks once, with zero wait, whether
                // the window is present, then outputs the answer.
                Web.SetOutput(command, context, await ((IWindowProbe)desktop).WaitForWindowStateAsync(query, true, TimeSpan.Zero, cancellationToken));
                break;

            case "getproperty":
                // Reads the window's full record, then looks up --property by key; an unknown name
                // fails with a message that lists every key the record holds.
                var properties = DesktopParams.ToRecord(await desktop.WaitForWindowAsync(query, timeout, cancellationToken));
                var property = CommandParamExtensions.Text(command, context, "property");
                Web.SetOutput(
                    command,
                    context,
                    properties.TryGetValue(property, out var value)
                        ? value
                        : throw new DslRuntimeException(
                            $"Unknown window property '{property
                            }'. Use one of: {string.Join(", ", properties.Keys)}"));
                break;

            default:
                throw new DslRuntimeException($"Unknown window action '{command.Param("action")}'");
        }
    }

    /// <summary>The `attach` selector: a title and/or a process path.</summary>
    private static WindowQuery AttachQuery(CommandNode command, TaskExecutionContext context)
    {
        var title = command.Param("title") is null ? null : CommandParamExtensions.Text(command, context, "title");
        var processPath = command.Param("path") is null ? null : CommandParamExtensions.Text(command, context, "path");
        // The check treats whitespace-only values as missing, so at least one of title or path
        // must contain text; values that pass are used as given.
        return string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(processPath)
            ? throw new DslRuntimeException("window --action:attach needs --title or --path")
            : new WindowQuery(processPath, title, null);
    }
}
