namespace Galnenex.Agent.Execution.Variables;

using System.Collections;
using Galnenex.Agent.Execution.Engine;

/// <summary>A small in-memory table: named columns and rows of record values. Iterating a data
/// table yields its rows.</summary>
public sealed class DataTableValue : List<object?>
{
    private readonly List<string> _columns = [];

    public DataTableValue()
    {
    }

    public DataTableValue(IEnumerable<string> columns, IEnumerable<object?>? rows = null)
    {
        foreach (var column in columns)
            AddColumn(column);
        foreach (var row in rows ?? [])
            AddRow(row);
    }

    /// <summary>The columns, in the order they were declared or first written.</summary>
    public IReadOnlyList<string> Columns => _columns;

    /// <summary>Adds another column, ignoring columns that already exist (case-insensitively).</summary>
    public void AddColumn(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DslRuntimeException("A data table column needs a name");
        if (!_columns.Contains(name, StringComparer.OrdinalIgnoreCase))
            _columns.Add(name);
    }

    /// <summary>Adds a row whose cells are handed to the columns; cells the record does not name are
    /// null, and columns the record adds are appended on the fly.</summary>
    public void AddRow(object? row)
    {
        // Only records can be rows; lists or scalars have no column names to map cells onto.
        if (row is not IDictionary<string, object?> record)
            throw new DslRuntimeException("A data table row must be a record, got " + JsonData.Describe(row));

        foreach (string key in record.Keys)
            AddColumn(key);
        // Columns are added first so that Complete lays the row over every column, including ones
        // this record introduced.
        Add(Complete(record));
    }

    /// <summary>A new table with the same columns, holding the given rows or else this table's rows.</summary>
    public DataTableValue Copy(IEnumerable<object?>? rows = null) => new(_columns, rows ?? this);

    /// <summary>This row laid out over all columns; cells the record does not name are null, and a
    /// name the record holds differently cased is taken from it.</summary>
    public Dictionary<string, object?> Complete(IDictionary<string, object?> record)
    {
        var result = ValueConverter.NewRecord();
        foreach (var column in _columns)
            result[column] = record.TryGetValue(column, out object? value) ? value : Lookup(record, column);
        return result;
    }

    /// <summary>
    /// Used only after the exact-case lookup misses, so a record key "name" still fills column
    /// "Name"; if no key matches, the default pair gives null.
    /// </summary>
    private static object? Lookup(IDictionary<string, object?> record, string column) =>
        record.FirstOrDefault(pair => pair.Key.Equals(column, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Coerces a DSL value to a table: a table is copied, null is an empty table, a record
    /// is a one-row table, a list is a set of row records, and text is parsed as the JSON shape.</summary>
    public static DataTableValue From(object? value)
    {
        return value switch
        {
            DataTableValue table => table.Copy(),
            null => new DataTableValue(),
            // Blank text is an empty table.
            string text when text.Trim().Length == 0 => new DataTableValue(),
            string text => Parse(text),
            IDictionary<string, object?> record => new DataTableValue([], new[] { record }),
            IList list => new DataTableValue([], list.Cast<object?>()),
            _ => throw new DslRuntimeException("Expected a data table, got " + JsonData.Describe(value))
        };
    }

    /// <summary>Builds a table from its JSON shape: `{"columns":["A","B"],"rows":[[1,"x"],...]}` or an
    /// array of row records.</summary>
    public static DataTableValue Parse(string text)
    {
        object? parsed = JsonData.Parse(text);
        switch (parsed)
        {
            case IDictionary<string, object?> record when TryGet(record, "columns") is IList names:
            {
                List<string> columns = [.. names.Cast<object?>().Select(column =>
                    column as string ?? throw new DslRuntimeException("Data table column names must be text"))];
                // Column names are compared case-insensitively everywhere, so "Id" and "ID" would
                // address the same cell and are rejected here rather than merged.
                if (columns.Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Count)
                    throw new DslRuntimeException("Data table column names must be unique");
                var table = new DataTableValue(columns);
                // A missing or non-array "rows" yields a table with columns and no rows.
                if (TryGet(record, "rows") is IList rows)
                    foreach (object? row in rows)
                    {
                        if (row is not IList cells)
                            throw new DslRuntimeException("Each data table row must be an array of cell values");
                        // Short rows are padded with null below, but extra cells have no column to
                        // land in, so they are an error instead of being dropped.
                        if (cells.Count > columns.Count)
                            throw new DslRuntimeException(
                                $"A data table row has {cells.Count} cells but there are only {columns.Count} columns");
                        var cellRecord = ValueConverter.NewRecord();
                        for (int i = 0; i < columns.Count; i++)
                            cellRecord[columns[i]] = i < cells.Count ? cells[i] : null;
                        // Rows go in with Add rather than AddRow because the record already holds
                        // exactly the declared columns; no new columns can appear.
                        table.Add(cellRecord);
                    }
                return table;
            }

            // A plain array is a set of row records: its columns are their fields.
            case IList rows:
                return new DataTableValue([], rows.Cast<object?>());
            default:
                throw new DslRuntimeException(
                    "A data table is written as {\"columns\": [...], \"rows\": [[...], ...]} or as an array of objects");
        }
    }

    /// <summary>
    /// Case-insensitive key lookup, so "Columns" or "ROWS" are accepted; a missing key gives null,
    /// which fails the IList checks.
    /// </summary>
    private static object? TryGet(IDictionary<string, object?> record, string key) =>
        record.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
}
