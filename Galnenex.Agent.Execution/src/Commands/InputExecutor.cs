using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>input</c> declares a parameter. Values come from the task parameters. If it was not supplied the
/// default applies; if there is no default and the parameter is required, the run fails.
/// <code>
/// input --name:invoice  --type:number
/// input --name:arequipa  --type:text  --default:dev
/// </code>
/// </summary>
public sealed class InputExecutor : ICommandExecutor
{
    public string CommandType => "input";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var name = command.Required("name");
        var type = command.Required("type");

        object? value;
        // The exact-case lookup runs first; the case-insensitive scan is only a fallback and
        // returns the first match if several keys differ only in case.
        if (context.Inputs.TryGetValue(name, out var supplied) || TryGetIgnoringCase(context.Inputs, name, out supplied))
        {
            // A supplied value wins even when it is null.
            value = supplied;
        }
        else if (command.Param("default") is not null)
        {
            value = command.Value(context, "default");
        }
        else if (command.Bool(context, "required", true))
        {
            throw new DslRuntimeException($"Required input '{name}' was not provided");
        }
        else
        {
            value = null;
        }

        // A missing optional input is still converted, so it gets the value its type gives to
        // nothing.
        context.SetVariable(name, ValueConverter.ToType(value, type));

        return Task.CompletedTask;
    }

    /// <summary>Inputs arrive over JSON where the case is usually preserved, but be lenient anyway.</summary>
    private static bool TryGetIgnoringCase(IReadOnlyDictionary<string, object?> inputs, string name, out object? value)
    {
        foreach (var (key, item) in inputs)
        {
            if (key.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = item;
                return true;
            }
        }

        value = null;
        return false;
    }
}
