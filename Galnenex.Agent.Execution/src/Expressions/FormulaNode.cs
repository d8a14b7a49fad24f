/*
 * Immutable records form a formula's syntax tree: literal, reference, unary, binary and call
 * nodes. Each node passes its Start and End integers to the abstract base.
 */
using System.Collections.Generic;

namespace Galnenex.Agent.Execution.Expressions;

internal abstract record FormulaNode(int Start, int End);
internal sealed record NumberNode(decimal Value, int Start, int End) : FormulaNode(Start, End);
internal sealed record TextNode(string Value, int Start, int End) : FormulaNode(Start, End);
internal sealed record BooleanNode(bool Value, int Start, int End) : FormulaNode(Start, End);
internal sealed record NullNode(int Start, int End) : FormulaNode(Start, End);
internal sealed record ReferenceNode(string Text, int Start, int End) : FormulaNode(Start, End);
internal sealed record UnaryNode(string Operator, FormulaNode Operand, int Start, int End) : FormulaNode(Start, End);
/// <summary>
/// Left and Right are child nodes, so nested expressions build a recursive tree.
/// </summary>
internal sealed record BinaryNode(string Operator, FormulaNode Left, FormulaNode Right, int Start, int End) : FormulaNode(Start, End);
/// <summary>
/// Record equality compares Args through the list's own Equals, not element by element.
/// </summary>
internal sealed record CallNode(string Name, IReadOnlyList<FormulaNode> Args, int Start, int End) : FormulaNode(Start, End);
