/*
 * Maps a level name to a log level and writes the message through the execution context, so it
 * appears in the execution log at that level.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>log</c> writes a line to the execution log viewer.
/// <code>
/// log --message:$humans$  --level:info|debug|warning|error
/// </code>
/// </summary>
public sealed class LogExecutor : ICommandExecutor
{
    public string CommandType => "log";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Matching ignores case, and any other name, such as 'verbose', falls back to Info instead
        // of failing the command.
        var level = command.Text(context, "level", "info").ToLowerInvariant() switch
        {
            "debug" => ExecutionLogLevel.Debug,
            "warning" => ExecutionLogLevel.Warning,
            "error" => ExecutionLogLevel.Error,
            _ => ExecutionLogLevel.Info
        };

        context.Log(level, command.Text(context, "message"));

        return Task.CompletedTask;
    }
}
