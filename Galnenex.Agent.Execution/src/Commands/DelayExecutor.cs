/*
 * Waits without holding a thread, so other work can run meanwhile. The engine awaits the returned
 * timer, which finishes when the time is up or the token is cancelled, whichever comes first.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>delay</c> waits without blocking the agent.
/// <code>
/// delay --seconds:5
/// delay --milliseconds:500
/// </code>
/// </summary>
public sealed class DelayExecutor : ICommandExecutor
{
    public string CommandType => "delay";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // When both are given, --milliseconds wins; --seconds:1.5 becomes 1500 milliseconds.
        var milliseconds = command.Param("milliseconds") is not null
            ? command.Number(context, "milliseconds")
            : command.Number(context, "seconds") * 1000;

        if (milliseconds < 0)
        {
            throw new DslRuntimeException("Delay cannot be negative");
        }

        return Task.Delay(TimeSpan.FromMilliseconds((double)milliseconds), cancellationToken);
    }
}
