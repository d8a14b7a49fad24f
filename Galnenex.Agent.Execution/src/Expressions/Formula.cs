using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Expressions;

/// <summary>The <c>=</c> prefix that turns an attribute value into a formula it then evaluates.</summary>
/// <remarks>
/// A plain attribute is text. A formula keeps its value's own shape — a number, a flag, a whole record or an entry
/// of a collection — so it can feed back into the task and take part in a condition.
/// </remarks>
public static partial class Formula
{
    /// <summary>Whether an attribute value is a formula rather than a literal.</summary>
    public static bool IsFormula(string? raw) => raw is not null && raw.StartsWith('=');

    public static object? Evaluate(string formula, TaskExecutionContext context)
    {
        try
        {
            return new FormulaEvaluator(context).Evaluate(FormulaParser.Parse(formula));
        }
        catch (FormulaError error)
        {
            // 1-based, the position a person counts on the page rather than the one the parser indexes from zero.
            throw new DslRuntimeException($"{formula}: {error.Message} (position {error.Start + 1})");
        }
    }

    /// <summary>The syntax error in a formula, or null when it parses.</summary>
    public static string? SyntaxError(string formula)
    {
        try
        {
            FormulaParser.Parse(formula);
            return null;
        }
        catch (FormulaError error)
        {
            // Uses the same message format as Evaluate, so a check done ahead of time reads like
            // the runtime error.
            return $"{formula}: {error.Message} (position {error.Start + 1})";
        }
    }

    // A whole reference, `$name$`, the name optionally followed by `.member` and `[n]` parts before the closing $.

    [GeneratedRegex(@"\G\$[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*|\[\d+\])*\$")]
    internal static partial Regex Reference();

    // The open form reads to the end of the name rather than to the closing $, e.g. `$Planet[0].Name`.

    [GeneratedRegex(@"\G\$[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*|\[\d+\])*")]
    internal static partial Regex OpenReference();

    /// <summary>
    /// Only unsigned decimals with an optional fraction are matched, such as "12" or "3.5"; neither
    /// a sign nor an exponent is accepted.
    /// </summary>
    [GeneratedRegex(@"\G[0-9]+(?:\.[0-9]+)?")]
    internal static partial Regex Number();

    [GeneratedRegex(@"\G[A-Za-z_][A-Za-z0-9_]*")]
    internal static partial Regex Name();
}

[SuppressMessage("Design", "CA1032:Implement standard exception constructors", Justification = "A parse error is only ever raised here, and it carries the position to report with it.")]
internal sealed class FormulaError(string message, int start, int end) : Exception(message)
{
    /// <summary>
    /// Start is zero-based within the formula text.
    /// </summary>
    public int Start { get; } = start;
    public int End { get; } = end;
}
