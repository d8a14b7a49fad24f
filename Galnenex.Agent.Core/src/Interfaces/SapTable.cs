/*
 * Immutable table of column names plus rows, each row a list of string cells.
 */
namespace Galnenex.Agent.Core.Interfaces;

public sealed record SapTable(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows);
