/*
 * Carries out the "variable" command: it reads the variable named by --name, applies the operation
 * picked by --action, and stores the result under --output or, when that is absent, back under
 * --name. Local functions read and convert the source value only when the chosen action asks for
 * it, so actions such as "now" or "assign" need no --name. The static helpers below build new
 * lists and dictionaries rather than changing the source, and tables are copied through Copy
 * before they are edited. Failures are reported as DslRuntimeException, with messages that refer
 * to the variable as $name$.
 */
using System.Text.RegularExpressions;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Expressions;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Handles every action of the "variable" command in one switch, with the static helpers below
/// doing the list, text, dictionary and table work.
/// </summary>
public sealed class VariableExecutor : ICommandExecutor
{
    public string CommandType => "variable";

    /// <summary>
    /// The work is done synchronously and a completed task is returned.
    /// </summary>
    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Lower-casing the action lets "Trim", "TRIM" and "trim" pick the same arm.
        var action = command.Required("action").ToLowerInvariant();
        // Can be null; the error for a missing --name comes only when an action actually reads the
        // source.
        var name = command.Param("name");

        // Reads the variable again on each call, so arms that call Source() several times each do
        // a fresh lookup.
        object? Source() => context.GetVariable(name ?? throw new DslRuntimeException("Missing required parameter --name"));
        string Text() => ValueConverter.ToText(Source());
        // The "$name$" label is passed to the converter so that conversion errors name the
        // variable the user wrote.
        decimal Number() => ValueConverter.ToNumber(Source(), $"${name}$");
        DateTime When() => ValueConverter.ToDateTime(Source(), null, $"${name}$");
        // Only an actual List<object?> qualifies; any other collection type gets the "is not a
        // list" error.
        List<object?> List() => Source() as List<object?> ?? throw new DslRuntimeException($"${name}$ is not a list");
        Dictionary<string, object?> Dictionary() => Source() as Dictionary<string, object?>
                                                    ?? throw new DslRuntimeException($"${name}$ is not a dictionary");

        // Accepts a real table or a list of records and turns the list into a table on the fly.
        DataTableValue Table()
        {
            if (Source() is DataTableValue table)
            {
                return table;
            }

            // All is true for an empty list, so an empty list becomes an empty table instead of an
            // error.
            if (Source() is List<object?> rows && rows.All(row => row is IDictionary<string, object?>))
            {
                return DataTableValue.From(rows!);
            }

            throw new DslRuntimeException($"${name}$ is not a data table");
        }

        // Resolves --column against the table's columns without regard to case. With mustExist the
        // table's own spelling is returned, e.g. "price" gives "Price". Without it (adding a
        // column) a match is an error and the trimmed raw name is returned.
        string? Column(DataTableValue table, bool mustExist)
        {
            var raw = command.Text(context, "column")!.Trim();
            var matching = table.Columns.FirstOrDefault(candidate =>
                candidate.Equals(raw, StringComparison.OrdinalIgnoreCase));
            if (matching is not null)
            {
                if (!mustExist)
                {
                    // Adding a column whose name differs from an existing one only in case is
                    // refused here.
                    throw new DslRuntimeException($"${name}$ already has a column '{matching}'");
                }

                return matching;
            }

            // The error lists the available columns so the user can see the correct spelling.
            if (mustExist)
            {
                throw new DslRuntimeException(
                    $"${name}$ has no column '{raw}' (columns: {string.Join(", ", table.Columns)})");
            }

            return raw;
        }

        // Value gives the typed parameter, while RawValue gives it as text, which is what the
        // string comparisons and Insert need.
        object? Value() => command.Value(context, "value");
        string RawValue() => command.Text(context, "value")!;
        decimal NumberValue() => command.Number(context, "value");
        // The decimal is cast to int, which drops the fraction (2.9 becomes 2) and throws
        // OverflowException when the value is outside the int range.
        int Index(string param = "index") => (int)command.Number(context, param);

        // Each arm evaluates only the parameters it reads. "add", "remove", "insert", "contains"
        // and "indexof" act on the item when the source is a list and on text otherwise. "random"
        // adds 1 to --max so that max is included: min 1 and max 6 give 1 to 6. "round" treats
        // negative --decimals as 0 and rounds halves away from zero, so 2.5 gives 3. "join"
        // performs a table join when --with is given, and otherwise joins the list's text with ",
        // ". Counts and lengths come back as decimal.
        object? result = action switch
        {
            // ---------------------------- common + text ----------------------------
            "assign" => Value(),
            "substring" => Substring(Text(), Index("start"), command.Param("length") is null ? null : Index("length")),
            "replace" => Text().Replace(command.Text(context, "old")!, command.Text(context, "new")!,
                StringComparison.Ordinal),
            "trim" => Text().Trim(),
            "trimleft" => Text().TrimStart(),
            "trimright" => Text().TrimEnd(),
            "uppercase" => Text().ToUpperInvariant(),
            "lowercase" => Text().ToLowerInvariant(),
            "length" => (decimal)Text().Length,
            "startswith" => Text().StartsWith(RawValue(), StringComparison.Ordinal),
            "endswith" => Text().EndsWith(RawValue(), StringComparison.Ordinal),
            "split" => Text().Split(command.Text(context, "separator")!).Cast<object?>().ToList(),
            "concat" => Text() + RawValue(),
            "padleft" => Text().PadLeft(Index("totalwidth"), PaddingChar(command, context)),
            "padright" => Text().PadRight(Index("totalwidth"), PaddingChar(command, context)),
            "format" => Source() is DateTime date
                ? date.ToString(command.Text(context, "format")!, System.Globalization.CultureInfo.InvariantCulture)
                : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    command.Text(context, "format")!, FormatArgs(command, context, Source()!)),
            "regex" => Regex
                .Matches(Text(), command.Text(context, "pattern")!, RegexOptions.None, RegexTimeout)
                .Select(match => (object?)match.Value)
                .ToList(),
            "regexreplace" => Regex.Replace(Text(), command.Text(context, "pattern")!,
                command.Text(context, "replacement", string.Empty)!, RegexOptions.None, RegexTimeout),
            "regexmatch" =>
                Regex.IsMatch(Text(), command.Text(context, "pattern")!, RegexOptions.None, RegexTimeout),
            "tostring" => Text(),
            "titlecase" => System.Globalization.CultureInfo.InvariantCulture.TextInfo
                .ToTitleCase(Text().ToLowerInvariant()),
            "isempty" => Source() switch
            {
                null => true,
                System.Collections.ICollection collection => collection.Count == 0,
                _ => ValueConverter.ToText(Source()).Trim().Length == 0
            },
            "isnumber" => Source() is not bool && ValueConverter.TryToNumber(Source(), out _),
            "lastindexof" => (decimal)Text().LastIndexOf(RawValue(), StringComparison.Ordinal),
            "repeat" => Index("count") is >= 0 and var count
                ? string.Concat(Enumerable.Repeat(Text(), count))
                : throw new DslRuntimeException("--count cannot be negative"),
            "between" => Between(Text(), command.Text(context, "start", string.Empty)!,
                command.Text(context, "end", string.Empty)!),
            "base64encode" => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Text())),
            "base64decode" => FromBase64(Text()),
            "urlencode" => Uri.EscapeDataString(Text()),
            "urldecode" => Uri.UnescapeDataString(Text().Replace('+', ' ')),
            "hash" => Hash(Text(), command.Text(context, "algorithm", "sha256")!),
            "tonumber" => ValueConverter.ToNumber(Source(), $"${name}$"),
            "toboolean" => ValueConverter.ToBoolean(Source(), $"${name}$"),
            "todatetime" => ValueConverter.ToDateTime(Source(),
                command.Param("format") is null ? null : command.Text(context, "format"), $"${name}$"),
            // ------------------------- collections --------------------
            "contains" => Source() switch
            {
                List<object?> list => list.Any(item => Same(item, Value())),
                Dictionary<string, object?> dictionary => dictionary.ContainsKey(RawValue()),
                _ => ValueConverter.ToText(Source()).Contains(RawValue(), StringComparison.Ordinal)
            },
            "remove" => Source() is List<object?> removing
                ? RemoveItem(removing, Value())
                : Remove(Text(), Index("start"), command.Param("length") is null ? null : Index("length")),
            "insert" => Source() is List<object?> inserting
                ? InsertItem(inserting, Index("index"), Value())
                : Text().Insert(Index("index"), RawValue()),
            "add" => Source() is List<object?> adding ? AddItem(adding, Value()) : Number() + NumberValue(),
            "count" => Source() is System.Collections.ICollection collection
                ? (decimal)collection.Count
                : (decimal)ValueConverter.ToText(Source()).Length,
            "clear" => Source() switch
            {
                DataTableValue table => table.Copy([]),
                List<object?> => new List<object?>(),
                Dictionary<string, object?> => ValueConverter.NewRecord(),
                _ => string.Empty
            },
            "increment" => Number() + command.Number(context, "by", 1m),
            "decrement" => Number() - command.Number(context, "by", 1m),
            "subtract" => Number() - NumberValue(),
            "multiply" => Number() * NumberValue(),
            "divide" => NumberValue() == 0m
                ? throw new DslRuntimeException("Division by zero")
                : Number() / NumberValue(),
            "modulo" => NumberValue() == 0m
                ? throw new DslRuntimeException("Division by zero")
                : Number() % NumberValue(),
            "round" => Math.Round(Number(), Math.Max(0, (int)command.Number(context, "decimals", 0m)),
                MidpointRounding.AwayFromZero),
            "abs" => Math.Abs(Number()),
            "floor" => Math.Floor(Number()),
            "ceiling" => Math.Ceiling(Number()),
            "truncate" => Math.Truncate(Number()),
            "sqrt" => Number() < 0
                ? throw new DslRuntimeException($"Cannot take the square root of a negative number ({Number()})")
                : (decimal)Math.Sqrt((double)Number()),
            "power" => (decimal)Math.Pow((double)Number(), (double)NumberValue()),
            "min" => Math.Min(Number(), NumberValue()),
            "max" => Math.Max(Number(), NumberValue()),
            "random" => (decimal)Random.Shared.Next((int)command.Number(context, "min"),
                (int)command.Number(context, "max") + 1),
            "removeat" => RemoveAt(List(), Index()),
            "indexof" => Source() is List<object?> indexing
                ? (decimal)indexing.FindIndex(item => Same(item, Value()))
                : (decimal)Text().IndexOf(RawValue(), StringComparison.Ordinal),
            "sort" => Source() switch
            {
                DataTableValue table =>
                    table.Copy(Sort(table, command.Param("column") is null ? null : command.Text(context, "column"),
                        command.Bool(context, "ascending", true))),
                List<object?> plain => Sort(plain, command.Param("column") is null
                    ? null
                    : command.Text(context, "column"), command.Bool(context, "ascending", true)),
                _ => throw new DslRuntimeException($"${name}$ is not a list or data table")
            },
            "reverse" => Source() switch
            {
                DataTableValue table => table.Copy(table.AsEnumerable().Reverse()),
                List<object?> list => (object?)list.AsEnumerable().Reverse().ToList(),
                _ => (object?)new string(ValueConverter.ToText(Source()).Reverse().ToArray())
            },
            "join" => command.Param("with") is not null
                ? DataTableOperations.Join(Table(), OtherTable(command.Value(context, "with"), command.Required("with")),
                    command.Text(context, "on"), command.Text(context, "type", "inner")!, $"${name}$",
                    command.Required("with"))
                : string.Join(command.Text(context, "separator", ", ")!, List().Select(ValueConverter.ToText)),
            "getat" => At(List(), Index()),
            "setat" => SetAt(List(), Index(), Value()),
            "addkey" => With(Dictionary(), dictionary =>
                dictionary[command.Text(context, "key")!] = Value()),
            "removekey" => With(Dictionary(), dictionary =>
                dictionary.Remove(command.Text(context, "key")!)),
            "getvalue" => Dictionary().TryGetValue(command.Text(context, "key")!, out var found)
                ? found
                : throw new DslRuntimeException(
                    $"Key '{command.Text(context, "key")}' not found in ${name}$"),
            "containskey" => Dictionary().ContainsKey(command.Text(context, "key")!),
            "keys" => Dictionary().Keys.Cast<object?>().ToList(),
            "values" => Dictionary().Values.ToList(),
            // ------------------------------ dates --------------------
            "now" => DateTime.Now,
            "adddays" => When().AddDays((double)NumberValue()),
            "addhours" => When().AddHours((double)NumberValue()),
            "addminutes" => When().AddMinutes((double)NumberValue()),
            "addseconds" => When().AddSeconds((double)NumberValue()),
            "addmonths" => When().AddMonths((int)NumberValue()),
            "addyears" => When().AddYears((int)NumberValue()),
            "datediff" => (decimal)(When() - ValueConverter.ToDateTime(Value(), null, "--value")).TotalDays,
            "parse" => ValueConverter.ToDateTime(Value(),
                command.Param("format") is null ? null : command.Text(context, "format"), "--value"),
            "getpart" => GetPart(When(), command.Required("part")),
            // ------------------------------ logic --------------------
            "toggle" => !ValueConverter.ToBoolean(Source(), $"${name}$"),
            "and" => ValueConverter.ToBoolean(Source(), $"${name}$") &&
                     ValueConverter.ToBoolean(Value(), "--value"),
            "or" => ValueConverter.ToBoolean(Source(), $"${name}$") ||
                    ValueConverter.ToBoolean(Value(), "--value"),
            "not" => !ValueConverter.ToBoolean(Source(), $"${name}$"),
            // ----------------------- data tables ---------------------
            "addrow" => With(Table(), table => table.AddRow(RowValue(Value()))),
            "removerow" => Table().Copy(RemoveAt(Table(), Index())),
            "getrow" => At(Table(), Index()) is IDictionary<string, object?> found
                ? new Dictionary<string, object?>(found, StringComparer.OrdinalIgnoreCase)
                : null,
            "rowcount" => (decimal)Table().Count,
            "columncount" => (decimal)Table().Columns.Count,
            "columns" => Table().Columns.Select(column => (object?)column).ToList(),
            "addcolumn" => AddColumn(Table(), Column(Table(), false)!, command, context),
            "distinct" => DataTableOperations.Distinct(Table(),
                DataTableOperations.ColumnsOf(Table(), command.Text(context, "columns", string.Empty), $"${name}$")),
            "groupby" => DataTableOperations.GroupBy(Table(),
                DataTableOperations.ColumnsOf(Table(), command.Text(context, "columns"), $"${name}$"),
                DataTableOperations.ParseAggregates(command.Text(context, "aggregates", string.Empty)!), $"${name}$"),
            "lookup" => DataTableOperations.Lookup(
                Table(), Column(Table(), true)!, Value(),
                command.Text(context, "return", string.Empty)!.Trim() is { Length: > 0 } ret
                    ? DataTableOperations.ColumnOf(Table(), ret, $"${name}$")
                    : null,
                command.Value(context, "default")),
            "aggregate" => DataTableOperations.Calculate(command.Text(context, "function")!, Table(),
                command.Text(context, "column", string.Empty)!.Trim() is { Length: > 0 } agg
                    ? DataTableOperations.ColumnOf(Table(), agg, $"${name}$")
                    : string.Empty,
                $"{command.Text(context, "function")} of {command.Text(context, "column", "rows")}"),
            "removecolumn" => RemoveColumn(Table(), Column(Table(), true)!),
            "getcolumn" => Table().Select(row => Cell(row, Column(Table(), true)!)).ToList(),
            "getcell" => Cell(At(Table(), Index()), Column(Table(), true)!),
            "setcell" => SetCell(Table(), Index(), Column(Table(), true)!, Value()),
            "filter" => Filter(Table(), Column(Table(), true)!, command.Required("operator"), Value()),
            _ => throw new DslRuntimeException($"Unknown variable action '{action}'")
        };

        // Without --output the result replaces the source variable. An error is raised only when
        // neither --output nor --name is present.
        var output = command.Param("output") ?? name ?? throw new DslRuntimeException("Missing --output");
        // Null results are stored as well, e.g. from "getrow" when the row is not a record.
        context.SetVariable(output, result);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the text between the first occurrence of start and the next occurrence of end after
    /// it. For "a[b]c" with "[" and "]": from = 1 + 1 = 2, to = 3, which yields "b".
    /// </summary>
    private static string Between(string text, string start, string end)
    {
        // An empty start means the beginning of the text, and adding its length of 0 below keeps
        // from at 0.
        var from = start.Length == 0 ? 0 : text.IndexOf(start, StringComparison.Ordinal);
        // If start is missing, the result is empty text rather than an error.
        if (from < 0)
        {
            return string.Empty;
        }

        from += start.Length;
        // The search for end begins after start, so an end marker that is part of start or comes
        // before it is ignored. An empty end means the rest of the text.
        var to = end.Length == 0 ? text.Length : text.IndexOf(end, from, StringComparison.Ordinal);
        return to < 0 ? string.Empty : text[from..to];
    }

    // ---- text and number helpers ----

    private static string FromBase64(string text)
    {
        try
        {
            // Surrounding whitespace is trimmed so that copied Base64 with newlines at the ends
            // still decodes; the bytes are read as UTF-8.
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim()));
        }
        catch (FormatException)
        {
            // The framework's FormatException is turned into the DSL's own error type.
            throw new DslRuntimeException("The text is not valid Base64");
        }
    }

    private static string Hash(string text, string algorithm)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // The name is lower-cased and hyphens are removed, so "SHA-256", "sha256" and "Sha-256"
        // all select SHA-256.
        byte[] hash = algorithm.ToLowerInvariant().Replace("-", string.Empty) switch
        {
            "md5" => System.Security.Cryptography.MD5.HashData(bytes),
            "sha1" => System.Security.Cryptography.SHA1.HashData(bytes),
            "sha256" => System.Security.Cryptography.SHA256.HashData(bytes),
            "sha512" => System.Security.Cryptography.SHA512.HashData(bytes),
            _ => throw new DslRuntimeException(
                $"Unknown --algorithm '{algorithm}'. Use md5, sha1, sha256 or sha512")
        };
        // The hash is returned as lowercase hex, two characters per byte, so SHA-256 gives 64
        // characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static char PaddingChar(CommandNode command, TaskExecutionContext context)
    {
        // Without --paddingchar, padding uses a space.
        var text = command.Text(context, "paddingchar", " ")!;
        // The padding must be exactly one character; empty text or several characters are
        // rejected.
        if (text.Length != 1)
        {
            throw new DslRuntimeException("--paddingchar must be a single character");
        }

        return text[0];
    }

    /// <summary>
    /// Builds the string.Format arguments. The variable's value is {0}, and the comma-separated
    /// --args follow as {1}, {2} and so on. For example, value 3.5 with format "{0:F2} {1}" and
    /// args "kg" gives "3.50 kg".
    /// </summary>
    private static object?[] FormatArgs(CommandNode command, TaskExecutionContext context, object target)
    {
        // Each comma starts a new argument, and each argument is trimmed and passed as text, so
        // numeric format specifiers have no numeric effect on {1} onward.
        var args = command.Param("args") is not null
            ? command.Text(context, "args")!.Split(',').Select(arg => (object?)arg.Trim())
            : [];
        // A decimal stays numeric so that specifiers such as F2 or N0 apply to it; any other value
        // is converted to text first.
        var values = new List<object?> { target is decimal number ? number : ValueConverter.ToText(target) };
        values.AddRange(args);
        return values.ToArray();
    }

    private static string Substring(string text, int start, int? length)
    {
        // A start equal to the length is allowed and yields empty text.
        if (start < 0 || start > text.Length)
        {
            throw new DslRuntimeException($"--start {start} is outside the text (length {text.Length})");
        }

        // The length is clamped to what remains: "hello" with start 3 and length 10 gives "lo".
        // Without a length the text runs to the end.
        return length.HasValue
            ? text.Substring(start, Math.Min(length.Value, text.Length - start))
            : text[start..];
    }

    private static string Remove(string text, int start, int? length)
    {
        // The same bounds as Substring apply: start may be anything from 0 up to the text length.
        if (start < 0 || start > text.Length)
        {
            throw new DslRuntimeException($"--start {start} is outside the text (length {text.Length})");
        }

        // The length is clamped as in Substring: "hello" with start 1 and length 2 gives "hlo".
        // Without a length everything from start is removed.
        return length.HasValue ? text.Remove(start, Math.Min(length.Value, text.Length - start)) : text.Remove(start);
    }

    /// <summary>Compares numbers as numbers and everything else as text.</summary>
    private static bool Same(object? a, object? b) =>
        ValueConverter.TryToNumber(a, out var left) && ValueConverter.TryToNumber(b, out var right) &&
        a is not string && b is not string
            ? left == right
            : ValueConverter.ToText(a) == ValueConverter.ToText(b);

    /// <summary>
    /// Sort comparer: two values that both convert to numbers are ordered numerically, and anything
    /// else by its text, ignoring case. Unlike Same, strings are not excluded from the numeric
    /// comparison.
    /// </summary>
    private static int CompareItems(object? a, object? b)
    {
        return ValueConverter.TryToNumber(a, out var left) && ValueConverter.TryToNumber(b, out var right)
            ? left.CompareTo(right)
            : string.Compare(ValueConverter.ToText(a), ValueConverter.ToText(b), StringComparison.OrdinalIgnoreCase);
    }

    // Lists are copied, never changed in place: `remove` on a copy of a variable
    // would otherwise change the original as well, which surprises everyone.

    private static List<object?> AddItem(List<object?> list, object? item)
    {
        // Copies the list and appends the item at the end.
        return new List<object?>(list) { item };
    }

    /// <summary>
    /// Removes only the first item that is Same as the given one. If nothing matches, an unchanged
    /// copy is returned.
    /// </summary>
    private static List<object?> RemoveItem(List<object?> list, object? item)
    {
        var result = list.ToList();
        var index = result.FindIndex(existing => Same(existing, item));
        if (index >= 0)
        {
            result.RemoveAt(index);
        }

        return result;
    }

    private static List<object?> InsertItem(List<object?> list, int index, object? item)
    {
        // An index equal to Count is allowed and appends the item.
        if (index < 0 || index > list.Count)
        {
            throw new DslRuntimeException($"--index {index} is out of range (count {list.Count})");
        }

        var result = list.ToList();
        result.Insert(index, item);
        return result;
    }

    private static List<object?> RemoveAt(List<object?> list, int index)
    {
        // Called for its bounds check, so that a bad index gives the DSL error instead of
        // ArgumentOutOfRangeException.
        At(list, index);
        var result = list.ToList();
        result.RemoveAt(index);
        return result;
    }

    // Position is only meaningful within bounds.

    private static object? At(List<object?> list, int index)
    {
        // Valid positions run from 0 to Count - 1. SetCell and the getrow, getcell and removerow
        // actions pass tables here as well, so rows follow the same bounds.
        if (index < 0 || index >= list.Count)
        {
            throw new DslRuntimeException($"--index {index} is out of range (count {list.Count})");
        }

        return list[index];
    }

    private static List<object?> SetAt(List<object?> list, int index, object? value)
    {
        // Checks the bounds before copying, in the same way as RemoveAt.
        At(list, index);
        var result = list.ToList();
        result[index] = value;
        return result;
    }

    // Dictionaries are copied too (the list rules). Lookups ignore case, matching
    // substitution and filters, and adding an existing key changes its value in
    // place rather than appending a duplicate: the shape of a record is its keys.

    private static Dictionary<string, object?> With(Dictionary<string, object?> dictionary,
        Action<Dictionary<string, object?>> change)
    {
        // The copy uses a case-insensitive comparer whatever comparer the source used, so "addkey"
        // with "Name" overwrites an existing "name".
        var result = new Dictionary<string, object?>(dictionary, StringComparer.OrdinalIgnoreCase);
        change(result);
        return result;
    }

    // Data tables are copied too (the list rules): a row added to a copy of the
    // variable must not change the original. Row objects are shared; a table is
    // built fresh by every operation here, so nobody edits their rows in place.

    private static DataTableValue With(DataTableValue table, Action<DataTableValue> change)
    {
        // Copy(null) keeps the rows; SetCell relies on this by indexing into the result, and
        // "clear" passes [] instead to empty the table.
        var result = table.Copy(null);
        change(result);
        return result;
    }

    /// <summary>
    /// Accepts the --with value as a table or a list of records. raw is the parameter text, used
    /// only in the error message.
    /// </summary>
    private static DataTableValue OtherTable(object? value, string raw) => value switch
    {
        DataTableValue table => table,
        List<object?> list when list.All(row => row is IDictionary<string, object?>) => DataTableValue.From(list),
        _ => throw new DslRuntimeException("--with: " + raw + " is not a data table")
    };

    private static DataTableValue AddColumn(DataTableValue table, string column, CommandNode command,
        TaskExecutionContext context)
    {
        // The column is added to a copy, and every row is first given a null cell so the column
        // exists even when no --value is given.
        var result = table.Copy(null);
        result.AddColumn(column);
        // Each row is cast to a dictionary so the new cell can be set by name.
        foreach (IDictionary<string, object?> row in System.Linq.Enumerable.Cast<IDictionary<string, object?>>(result))
        {
            row[column] = null;
        }

        var raw = command.Param("value");
        // Without --value the new column is left holding nulls.
        if (raw is null)
        {
            return result;
        }

        // Whether --value is a formula is decided once and then applies to every row.
        var formula = command.IsFormula("value");
        for (var index = 0; index < result.Count; index++)
        {
            var rowObject = (IDictionary<string, object?>)result[index];
            // The expression sees a case-insensitive copy of the row without the new column, so
            // its own placeholder null is not visible to it.
            var visible = new Dictionary<string, object?>(rowObject, StringComparer.OrdinalIgnoreCase);
            visible.Remove(column);
            try
            {
                // Evaluates --value with the variable "row" set to that copy and stores the result
                // in the real row.
                rowObject[column] = context.WithVariable("row", visible,
                    () => formula ? context.EvaluateFormula(raw) : context.EvaluateTyped(raw));
            }
            catch (DslRuntimeException problem)
            {
                // The message adds the column and the zero-based row index, so a failure on the
                // third row reports row 2.
                throw new DslRuntimeException($"Column '{column}', row {index}: {problem.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// A value destined for a table row: as given, or parsed from JSON when it
    /// is a record. A text beginning "{" is taken to be JSON.
    /// </summary>
    internal static object? RowValue(object? value)
    {
        // Only text whose first non-blank character is "{" is parsed as JSON. Anything else,
        // including a dictionary, is used as given.
        return value is string text && text.TrimStart().StartsWith('{') ? JsonData.Parse(text) : value;
    }

    private static object? Cell(object? row, string column)
    {
        // A row that is not a record and a missing column both give null, the same as a cell that
        // holds null.
        return row is IDictionary<string, object?> dictionary && dictionary.TryGetValue(column, out var value)
            ? value
            : null;
    }

    private static DataTableValue SetCell(DataTableValue table, int index, string column, object? value)
    {
        // Checks the row index before copying.
        At(table, index);
        var result = table.Copy(null);
        ((IDictionary<string, object?>)result[index])[column] = value;
        return result;
    }

    /// <summary>
    /// Rebuilds every row as a case-insensitive copy without the column, then builds a new table
    /// from the remaining columns.
    /// </summary>
    private static DataTableValue RemoveColumn(DataTableValue table, string column)
    {
        var rows = table.Cast<IDictionary<string, object?>>().Select(row =>
        {
            var copy = new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase);
            copy.Remove(column);
            return (object?)copy;
        });
        // The column names are matched exactly here, which works because callers pass the table's
        // own spelling from Column.
        return new DataTableValue(table.Columns.Where(existing => existing != column), rows);
    }

    private static DataTableValue Filter(DataTableValue table, string column, string op, object? value)
    {
        // Keeps the rows for which the cell compares true against value under the given operator.
        // A missing cell is compared as null.
        return table.Copy(table.Where(row => ConditionEvaluator.CompareValues(Cell(row, column), op, value)));
    }

    private static List<object?> Sort(List<object?> items, string? column, bool ascending)
    {
        // With a column, items are compared by that cell, so a plain list of non-records compares
        // all null cells and keeps its order.
        var comparer = Comparer<object?>.Create(column is null
            ? CompareItems
            : (a, b) => CompareItems(Cell(a, column), Cell(b, column)));
        // OrderBy and OrderByDescending are stable, so equal items keep their original relative
        // order in both directions.
        return ascending ? items.OrderBy(item => item, comparer).ToList() : items.OrderByDescending(item => item, comparer).ToList();
    }

    /// <summary>
    /// Part names are case-insensitive, and "dayofweek" follows the DayOfWeek numbering, with
    /// Sunday as 0 and Saturday as 6.
    /// </summary>
    private static decimal GetPart(DateTime date, string part) => part.ToLowerInvariant() switch
    {
        "year" => date.Year,
        "month" => date.Month,
        "day" => date.Day,
        "hour" => date.Hour,
        "minute" => date.Minute,
        "second" => date.Second,
        "millisecond" => date.Millisecond,
        "dayofweek" => (int)date.DayOfWeek,
        "dayofyear" => date.DayOfYear,
        _ => throw new DslRuntimeException("Unknown date part '" + part + "'")
    };

    /// <summary>
    /// Limits each regex call to two seconds; longer matching ends the call with
    /// RegexMatchTimeoutException.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);
}
