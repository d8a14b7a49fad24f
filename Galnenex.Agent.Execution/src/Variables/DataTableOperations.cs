using System.Globalization;
using System.Text.RegularExpressions;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Variables;

/// <summary>
/// Operations over a DataTableValue: join, distinct, group-by with aggregates and lookup. A table is a list of
/// records under an ordered column list, and each operation walks it and builds a new table or value.
/// </summary>
public static partial class DataTableOperations
{
    /// <summary>
    /// Resolves a column to the table's own spelling, ignoring case. A misspelt column is reported by its own
    /// name together with the columns the table does have.
    /// </summary>
    public static string ColumnOf(DataTableValue table, string column, string tableName)
    {
        var wanted = column.Trim();
        var existing = table.Columns.FirstOrDefault(other => other.Equals(wanted, StringComparison.OrdinalIgnoreCase));
        return existing ?? throw new DslRuntimeException($"{tableName} has no column '{wanted}' (columns: {(table.Columns.Count == 0 ? "none" : string.Join(", ", table.Columns))})");
    }

    /// <summary>A comma-separated column list, each column resolved against the table.</summary>
    public static List<string> ColumnsOf(DataTableValue table, string text, string tableName) =>
        text.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0).Select(part => ColumnOf(table, part, tableName)).ToList();

    /// <summary>
    /// A row's value under an exact column name, or null when the row has no such column.
    /// </summary>
    public static object? Cell(object? row, string column) =>
        row is IDictionary<string, object?> record && record.TryGetValue(column, out var value) ? value : null;

    /// <summary>
    /// A comparison key that does not depend on how the value arrived: a number that arrived as text compares
    /// with the number it is written as, and a date compares by instant rather than by the text it was printed
    /// in. Anything else compares by its trimmed text, ignoring case; blank text has no key.
    /// </summary>
    public static string? Key(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case bool flag:
                return flag ? "b:true" : "b:false";
            case DateTime moment:
                return "d:" + moment.ToString("O", CultureInfo.InvariantCulture);
            // Every numeric type goes through the same decimal normalization, so an int 5, a
            // double 5.0 and a decimal 5.00m all give the key "n:5".
            case decimal or int or long or double or float:
                return "n:" + Normalize(ValueConverter.ToNumber(value, "value"));
        }
        var text = ValueConverter.ToText(value).Trim();
        if (text.Length == 0)
        {
            return null;
        }
        // Text that reads as a number gets the same key as that number, so "42" in one table
        // matches 42 in another. Other text is upper-cased, so "abc" and "ABC" share the key
        // "t:ABC". The letter prefixes keep numbers, dates, booleans and text from ever sharing a
        // key.
        return ValueConverter.InferLiteral(text) is decimal number ? "n:" + Normalize(number) : "t:" + text.ToUpperInvariant();
    }

    /// <summary>
    /// G29 drops trailing zeros and keeps every significant digit, so 2.500m gives "2.5" and 1.10m
    /// gives "1.1".
    /// </summary>
    private static string Normalize(decimal number) => number.ToString("G29", CultureInfo.InvariantCulture);

    /// <summary>A row's comparison key over a fixed column list, or null when any of the columns holds nothing to match on.</summary>
    private static string? RowKey(object? row, IReadOnlyList<string> columns)
    {
        var parts = new List<string>(columns.Count);
        foreach (var column in columns)
        {
            var key = Key(Cell(row, column));
            if (key == null)
            {
                // One blank key column makes the whole row unmatchable. The join leaves such a
                // right row out of the index and treats such a left row as unmatched.
                return null;
            }
            parts.Add(key);
        }
        // The unit separator between the parts keeps ("A", "BC") and ("AB", "C") apart, since the
        // text parts never end with that character after trimming.
        return string.Join("\u001F", parts);
    }

    /// <summary>A row's comparison key over a fixed column list in which a blank cell is a value of its own, so blank rows group together.</summary>
    private static string GroupKey(object? row, IReadOnlyList<string> columns) =>
        string.Join("\u001F", columns.Select(column => Key(Cell(row, column)) ?? "\0"));

    /// <summary>
    /// Joins two tables on the <paramref name="on"/> columns, each written as Column or LeftColumn=RightColumn.
    /// The right table's columns follow the left ones; a right column whose name the left table already has gets
    /// a numeric suffix, and a right key column named like its left partner is left out. <paramref name="type"/>
    /// "inner" keeps matched rows only, "left" also keeps unmatched left rows with empty right columns, and "full"
    /// also adds the unmatched right rows.
    /// </summary>
    public static DataTableValue Join(DataTableValue left, DataTableValue right, string on, string type, string leftName, string rightName)
    {
        var joinType = type.Trim().ToLowerInvariant();
        if (joinType is not ("inner" or "left" or "full"))
        {
            throw new DslRuntimeException("Unknown join --type '" + type + "'. Use inner, left or full");
        }
        var pairs = on.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0).ToList();
        if (pairs.Count == 0)
        {
            throw new DslRuntimeException("--on is empty: name the column both tables share, e.g. CustomerId, or Id=CustomerId");
        }

        var leftColumns = new List<string>();
        var rightColumns = new List<string>();
        foreach (var pair in pairs)
        {
            var sides = pair.Split('=').Select(side => side.Trim()).ToArray();
            if (sides.Length > 2 || sides.Any(side => side.Length == 0))
            {
                throw new DslRuntimeException("--on: '" + pair + "' is not Column or LeftColumn=RightColumn");
            }
            // A single name means both tables hold that column; otherwise each side names its own.
            leftColumns.Add(ColumnOf(left, sides[0], leftName));
            // A single name resolves the same column name against each table, each in that table's
            // own spelling.
            rightColumns.Add(ColumnOf(right, sides.Length == 2 ? sides[1] : sides[0], rightName));
        }

        var result = new List<string>(left.Columns);
        var taken = new HashSet<string>(result, StringComparer.OrdinalIgnoreCase);
        // A pair like Id=CustomerId names two different columns, so the right CustomerId becomes a column of its
        // own. A pair whose two columns share a name differs at most in casing: the right column is not repeated
        // in the result, and the left key column stands for both.
        var mergedKeyColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < leftColumns.Count; i++)
        {
            // Only pairs naming the same column on both sides are recorded here. A pair like
            // Id=CustomerId leaves the right column to be copied as a column of its own.
            if (leftColumns[i].Equals(rightColumns[i], StringComparison.OrdinalIgnoreCase))
            {
                mergedKeyColumns[rightColumns[i]] = leftColumns[i];
            }
        }
        var fromRight = new List<(string Source, string Output)>();
        foreach (var column in right.Columns)
        {
            if (mergedKeyColumns.ContainsKey(column))
            {
                continue;
            }
            var output = column;
            var suffix = 2;
            // Taken holds the left columns and every right column added so far. If the left table
            // has Id and Id_2, a right Id becomes Id_3.
            while (!taken.Add(output))
            {
                output = $"{column}_{suffix}";
                suffix++;
            }
            result.Add(output);
            fromRight.Add((column, output));
        }

        // The index of the right rows by key, built once so the join is left rows + right rows rather than the
        // product of the two.
        var index = new Dictionary<string, List<int>>();
        for (var i = 0; i < right.Count; i++)
        {
            var key = RowKey(right[i], rightColumns);
            if (key == null)
            {
                continue;
            }
            if (!index.TryGetValue(key, out var rows))
            {
                index[key] = rows = new List<int>();
            }
            rows.Add(i);
        }

        var joined = new DataTableValue(result);
        // This tracks which right rows any left row used, so that a full join can append only the
        // ones never matched.
        var matchedRight = new bool[right.Count];
        foreach (var leftRow in left)
        {
            var key = RowKey(leftRow, leftColumns);
            // A left row that matches several right rows yields one output row per match, in
            // right-table order.
            if (key != null && index.TryGetValue(key, out var rows))
            {
                foreach (var row in rows)
                {
                    matchedRight[row] = true;
                    joined.Add(Combine(joined, leftRow, right[row], fromRight));
                }
            }
            else if (joinType != "inner")
            {
                // An unmatched left row keeps its own values, and every column from the right
                // table stays null.
                joined.Add(Combine(joined, leftRow, null, fromRight));
            }
        }
        if (joinType == "full")
        {
            for (var i = 0; i < right.Count; i++)
            {
                if (!matchedRight[i])
                {
                    var row = Combine(joined, null, right[i], fromRight);
                    // A right-only row still carries its key values, under the left key column's name.
                    foreach (var (source, output) in mergedKeyColumns)
                    {
                        // Without this step, a right-only row would have null in the left key
                        // column, because the matching right key column was left out of the
                        // result.
                        row[output] = Cell(right[i], source);
                    }
                    joined.Add(row);
                }
            }
        }
        return joined;
    }

    private static Dictionary<string, object?> Combine(DataTableValue result, object? leftRow, object? rightRow, List<(string Source, string Output)> rightColumns)
    {
        var row = ValueConverter.NewRecord();
        // Each output row starts with every result column set to null, so rows from all three
        // paths carry the same columns.
        foreach (var column in result.Columns)
        {
            row[column] = null;
        }
        if (leftRow is IDictionary<string, object?> left)
        {
            // The left row is copied under its own keys, which are the left table's column names
            // and therefore the first part of the result's columns.
            foreach (var (key, value) in left)
            {
                row[key] = value;
            }
        }
        if (rightRow != null)
        {
            foreach (var (source, output) in rightColumns)
            {
                row[output] = Cell(rightRow, source);
            }
        }
        return row;
    }

    /// <summary>
    /// The first occurrence of each distinct combination of <paramref name="columns"/>' values, or of a whole
    /// row's values when none are named; every later row repeating an earlier key is dropped and the survivors
    /// keep their order.
    /// </summary>
    public static DataTableValue Distinct(DataTableValue table, IReadOnlyList<string> columns)
    {
        // With no columns named, two rows count as duplicates only when every column's key agrees.
        var compared = columns.Count > 0 ? columns : table.Columns;
        var seen = new HashSet<string>();
        // HashSet.Add returns false for a key already seen, which drops every later row with that
        // key. Blank cells count as equal here because GroupKey gives them a key of their own.
        return table.Copy(table.Where(row => seen.Add(GroupKey(row, compared))));
    }

    /// <summary>
    /// The groups are the optional name before "=", then the function as letters only, then a
    /// column that holds no parentheses and may be empty, as in count().
    /// </summary>
    [GeneratedRegex(@"^(?:([^=(),]+?)\s*=\s*)?([A-Za-z]+)\s*\(\s*([^()]*?)\s*\)$")]
    private static partial Regex AggregatePattern();

    /// <summary>
    /// <paramref name="text"/> split into one aggregate per comma-separated <c>Name=function(Column)</c>, in the
    /// order written. A count() takes no column, and a calculation with no name is named after its function and
    /// column.
    /// </summary>
    public static List<Aggregate> ParseAggregates(string text)
    {
        var aggregates = new List<Aggregate>();
        foreach (var item in text.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0))
        {
            var match = AggregatePattern().Match(item);
            if (!match.Success)
            {
                throw new DslRuntimeException("--aggregates: '" + item + "' is not Name=function(Column), e.g. Total=sum(Amount) or Orders=count()");
            }
            // "average" is accepted as another spelling of avg and stored as "avg", which is the
            // only form Functions lists.
            var function = match.Groups[2].Value.ToLowerInvariant() == "average" ? "avg" : match.Groups[2].Value.ToLowerInvariant();
            if (!Functions.Contains(function))
            {
                throw new DslRuntimeException($"--aggregates: unknown function '{match.Groups[2].Value}' in '{item}'. Use {string.Join(", ", Functions)}");
            }
            var column = match.Groups[3].Value.Trim();
            if (column.Length == 0 && function != "count")
            {
                throw new DslRuntimeException($"--aggregates: {function}() in '{item}' needs a column, e.g. {function}(Amount)");
            }
            // A name that is missing or blank, as in "=sum(Amount)", falls back to the default
            // name.
            var name = match.Groups[1].Success && match.Groups[1].Value.Trim().Length > 0
                ? match.Groups[1].Value.Trim()
                : DefaultName(function, column);
            // The names become result columns, which are matched ignoring case, so Total and total
            // would clash.
            if (aggregates.Any(other => other.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DslRuntimeException("--aggregates: two calculations are named '" + name + "'");
            }
            aggregates.Add(new Aggregate(name, function, column));
        }
        return aggregates;
    }

    /// <summary>
    /// This capitalizes the function and joins the column with its runs of non-letter, non-digit
    /// characters turned into "_". For example, sum and "Unit Price" give "Sum_Unit_Price", and
    /// count with no column gives "Count".
    /// </summary>
    private static string DefaultName(string function, string column) =>
        char.ToUpperInvariant(function[0]) + function[1..] + (column.Length == 0 ? string.Empty : "_" + Regex.Replace(column, @"[^\p{L}\p{N}_]+", "_"));

    /// <summary>
    /// One row per distinct combination of <paramref name="groupColumns"/>' values, carrying those columns and
    /// every requested calculation over the group's rows in table order; groups appear in the order they are
    /// first met, and each key column takes the group's first row's value.
    /// </summary>
    public static DataTableValue GroupBy(DataTableValue table, IReadOnlyList<string> groupColumns, IReadOnlyList<Aggregate> aggregates, string tableName)
    {
        if (groupColumns.Count == 0)
        {
            throw new DslRuntimeException("--columns is empty: name the columns that form a group, e.g. Department");
        }
        // Each aggregate's column is resolved to the table's own spelling here, so an unknown
        // column fails before any row is read. The empty column of count() is left as it is.
        var calculations = aggregates.Select(aggregate => aggregate with { Column = aggregate.Column.Length == 0 ? string.Empty : ColumnOf(table, aggregate.Column, tableName) }).ToList();
        foreach (var aggregate in calculations)
        {
            // A calculation with a group column's name would overwrite that column's value in the
            // output row.
            if (groupColumns.Any(column => column.Equals(aggregate.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DslRuntimeException("--aggregates: '" + aggregate.Name + "' is also a group column; choose another name");
            }
        }

        // Grouping walks the table once keeping each group's rows in order, so an aggregate that needs table
        // order — first, last — and one that does not both see what the source order was.
        var groups = new List<List<object>>();
        var index = new Dictionary<string, List<object>>();
        foreach (var row in table)
        {
            // GroupKey never returns null. Blank cells get "\0", so rows with a blank Department
            // form one group instead of being dropped.
            var key = GroupKey(row, groupColumns);
            if (!index.TryGetValue(key, out var rows))
            {
                index[key] = rows = new List<object>();
                groups.Add(rows);
            }
            rows.Add(row);
        }

        var result = new List<string>();
        result.AddRange(groupColumns);
        result.AddRange(calculations.Select(aggregate => aggregate.Name));
        var grouped = new DataTableValue(result);
        foreach (var rows in groups)
        {
            var row = ValueConverter.NewRecord();
            foreach (var column in groupColumns)
            {
                // Keys compare ignoring case and number format, so the first row's value stands
                // for the whole group. For example, "Sales" is kept even if later rows hold
                // "SALES".
                row[column] = Cell(rows[0], column);
            }
            foreach (var aggregate in calculations)
            {
                row[aggregate.Name] = Calculate(aggregate.Function, rows, aggregate.Column, aggregate.Function + "(" + aggregate.Column + ")");
            }
            grouped.Add(row);
        }
        return grouped;
    }

    /// <summary>
    /// One aggregate over the rows' values of <paramref name="column"/>, in the order given. Blank values are
    /// skipped, and count() without a column counts the rows; min/max compare dates as dates, numbers as numbers
    /// and anything else as text; first/last are the first and last non-blank value; sum and avg need numbers.
    /// </summary>
    public static object? Calculate(string function, IReadOnlyList<object?> rows, string column, string what)
    {
        var name = function.Trim().ToLowerInvariant() == "average" ? "avg" : function.Trim().ToLowerInvariant();
        if (name == "count" && column.Length == 0)
        {
            // count() with no column counts every row, including rows whose cells are blank.
            return (decimal)rows.Count;
        }
        if (!Functions.Contains(name))
        {
            throw new DslRuntimeException("Unknown --function '" + function + "'. Use " + string.Join(", ", Functions));
        }
        if (column.Length == 0)
        {
            throw new DslRuntimeException(name + " needs --column");
        }
        // Null values and strings that are empty after trimming are dropped before any function
        // runs. This also applies to count(Column), which counts only non-blank values.
        var values = rows.Select((row, index) => (Value: Cell(row, column), Index: index)).Where(item => item.Value != null && (item.Value is not string text || text.Trim().Length != 0)).ToList();
        switch (name)
        {
            case "count":
                return (decimal)values.Count;
            case "first":
                return values.Count == 0 ? null : values[0].Value;
            case "last":
                return values.Count == 0 ? null : values[^1].Value;
            case "min" or "max":
                if (values.Count == 0)
                {
                    return null;
                }
                var extreme = values[0].Value;
                foreach (var candidate in values.Skip(1).Select(item => item.Value))
                {
                    // A strict comparison means a tie keeps the earlier value, so min and max
                    // return the first of equal extremes.
                    var ordering = Compare(candidate, extreme);
                    if (name == "min" ? ordering < 0 : ordering > 0)
                    {
                        extreme = candidate;
                    }
                }
                return extreme;
        }
        // A single value that cannot be read as a number fails the whole sum or avg, and the
        // message names the calculation through what.
        var numbers = values.Select(item => ValueConverter.TryToNumber(item.Value, out var number)
            ? number
            : throw new DslRuntimeException(what + ": '" + ValueConverter.ToText(item.Value) + "' is not a number")).ToList();
        if (name == "sum")
        {
            // The sum of no values is 0, while avg below returns null so that it never divides by
            // zero.
            return numbers.Sum();
        }
        return numbers.Count == 0 ? null : numbers.Sum() / numbers.Count;
    }

    private static int Compare(object? a, object? b)
    {
        if (a is DateTime first && b is DateTime second)
        {
            return first.CompareTo(second);
        }
        // Booleans are kept out of the numeric comparison, so true and false fall back to
        // comparing as text.
        if (a is not bool && b is not bool && ValueConverter.TryToNumber(a, out var x) && ValueConverter.TryToNumber(b, out var y))
        {
            return x.CompareTo(y);
        }
        // Mixed kinds, such as a date against text, compare by their text ignoring case.
        return string.Compare(ValueConverter.ToText(a), ValueConverter.ToText(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// <paramref name="returnColumn"/>'s value on the first row whose <paramref name="column"/> holds
    /// <paramref name="value"/>, or <paramref name="fallback"/> when none of them does; with no
    /// <paramref name="returnColumn"/> the matching row itself is returned.
    /// </summary>
    public static object? Lookup(DataTableValue table, string column, object? value, string? returnColumn, object? fallback)
    {
        var wanted = Key(value);
        foreach (var row in table)
        {
            // Matching uses Key, so "42" finds 42 and "abc" finds "ABC".
            if (Key(Cell(row, column)) == wanted)
            {
                // The row is returned as a new dictionary keyed ignoring case, so the caller can
                // read its fields in any casing.
                return returnColumn == null ? new Dictionary<string, object?>((IDictionary<string, object?>)row, StringComparer.OrdinalIgnoreCase) : Cell(row, returnColumn);
            }
        }
        return fallback;
    }

    /// <summary>The supported aggregate functions, in the order error messages list them.</summary>
    public static readonly IReadOnlyList<string> Functions = ["sum", "count", "avg", "min", "max", "first", "last"];

    /// <summary>One calculation asked of a group's rows: <paramref name="Name"/> is the column it becomes in the result.</summary>
    public sealed record Aggregate(string Name, string Function, string Column);
}
