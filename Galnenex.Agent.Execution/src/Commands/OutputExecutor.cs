using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>output</c> declares a value the task returns to whoever started it, with the declared type.
/// An output that has not been set yet takes the value its type gives to nothing.
/// <code>
/// output --name:invoice  --type:number
/// output --name:approver  --type:mail
/// </code>
/// </summary>
public sealed class OutputExecutor : ICommandExecutor
{
    public string CommandType => "output";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var name = command.Required("name");
        // Recorded even when the variable already exists, so a value set before the declaration is
        // still returned.
        context.DeclaredOutputs.Add(name);

        // An existing value is kept and not converted to the declared type.
        if (!context.HasVariable(name))
        {
            context.SetVariable(name, ValueConverter.ToType(null, command.Required("type")));
        }

        return Task.CompletedTask;
    }
}
