/*
 * Handles the comment command by doing nothing, so comment lines in a script run as no-ops.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;

namespace Galnenex.Agent.Execution.Commands;

public sealed class CommentExecutor : ICommandExecutor
{
    public string CommandType => "comment";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken) => Task.CompletedTask;
}
