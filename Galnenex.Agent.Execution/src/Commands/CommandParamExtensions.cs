using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Typed access to command parameters. Commands never handle the raw string:
/// a missing value is an error, a number is a number, and converting from a number
/// works on values coming from Excel.
/// </summary>
public static class CommandParamExtensions
{
    public static string Required(this CommandNode command, string name) =>
        command.Param(name) ?? throw new DslRuntimeException($"Missing required parameter --{name}");

    /// <summary>
    /// An unquoted value is one formula (sum(...), upper(Order.Ref)); a quoted parameter
    /// still resolves its inline {{Project.Path}} references.
    /// </summary>
    public static object? Evaluated(this CommandNode command, TaskExecutionContext context, string name, string raw) =>
        command.IsFormula(name) ? context.EvaluateFormula(raw) : context.Evaluate(raw);

    public static object? Value(this CommandNode command, TaskExecutionContext context, string name, object? fallback = null)
    {
        var raw = command.Param(name);
        // The fallback is returned as it is and is never evaluated.
        return raw is null ? fallback : command.Evaluated(context, name, raw);
    }

    public static string Text(this CommandNode command, TaskExecutionContext context, string name, string? fallback = null)
    {
        var raw = command.Param(name);
        // A fallback of null makes the parameter required. An empty string is still a valid
        // fallback.
        return raw is null ? fallback ?? throw new DslRuntimeException($"Missing required parameter --{name}")
            : ValueConverter.ToText(command.Evaluated(context, name, raw));
    }

    public static decimal Number(this CommandNode command, TaskExecutionContext context, string name, decimal? fallback = null)
    {
        var raw = command.Param(name);
        return raw is null ? fallback ?? throw new DslRuntimeException($"Missing required parameter --{name}")
            : ValueConverter.ToNumber(command.Evaluated(context, name, raw), $"--{name}");
    }

    public static bool Bool(this CommandNode command, TaskExecutionContext context, string name, bool fallback = false)
    {
        var raw = command.Param(name);
        // A missing parameter always uses the fallback; an existing one is converted and may
        // throw.
        return raw is null ? fallback : ValueConverter.ToBoolean(command.Evaluated(context, name, raw), $"--{name}");
    }
}
