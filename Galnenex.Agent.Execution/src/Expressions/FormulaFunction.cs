namespace Galnenex.Agent.Execution.Expressions;

/// <summary>
/// A function the formula DSL knows: how many values it can be given.
/// </summary>
internal sealed record FormulaFunction(string Name, int MinArgs, int MaxArgs);
