/*
 * Pairs a token kind and its text with start and end positions.
 */
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Expressions;

internal readonly record struct FormulaToken(FormulaTokenKind Kind, string Text, int Start, int End);
