namespace Galnenex.Agent.Execution.Expressions;

/// <summary>The kinds of token the formula tokenizer emits; the parser decides by kind before looking at the text.</summary>
internal enum FormulaTokenKind
{
    Number,
    Text,
    Reference,
    Name,
    Paren,
    Separator,
    Operator,
}
