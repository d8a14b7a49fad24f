using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// One command of the task language. The engine keys executors by <see cref="CommandType"/>, so a host
/// adds a command by registering another implementation.
/// </summary>
public interface ICommandExecutor
{
    /// <summary>The command name as written in the task, matched ignoring case.</summary>
    string CommandType { get; }

    /// <summary>Runs the command; a failure the task should see is raised as a <c>DslRuntimeException</c>.</summary>
    Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken);
}
