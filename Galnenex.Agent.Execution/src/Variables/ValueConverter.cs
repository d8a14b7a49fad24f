using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Variables;

/// <summary>
/// The one place the task language turns values into one another. Every number is a decimal, text
/// and numbers use the invariant culture so a task behaves the same on every machine, and a record
/// or list prints as JSON so it can be logged, written to a file or sent on as it is.
/// </summary>
public static partial class ValueConverter
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>How a date prints: sortable, without the "T" of ISO, and the same in every culture.</summary>
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>Only plain JSON-shaped numbers are inferred, so "007", "1e5" or "+3" stay text (codes, not numbers).</summary>
    [GeneratedRegex(@"^-?(0|[1-9][0-9]*)(\.[0-9]+)?$")]
    private static partial Regex Literal();

    /// <summary>A record as the language builds it: field names match ignoring case, like variable names.</summary>
    public static Dictionary<string, object?> NewRecord() => new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The text form of any value: nothing is empty text, a date prints as <see cref="DateFormat"/>, records and lists as JSON.</summary>
    public static string ToText(this object? value) => value switch
    {
        null => string.Empty,
        string text => text,
        bool flag => flag ? "true" : "false",
        DateTime date => date.ToString(DateFormat, Invariant),
        DateTimeOffset date => date.LocalDateTime.ToString(DateFormat, Invariant),
        IEnumerable and not byte[] => JsonData.ToJson(value),
        IFormattable formattable => formattable.ToString(null, Invariant),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// A number from a value: numbers of any .NET type, text written with a dot for decimals, and
    /// flags as 1 and 0; false for anything else, including blank text.
    /// </summary>
    public static bool TryToNumber(object? value, out decimal number)
    {
        number = 0m;
        try
        {
            switch (value)
            {
                case decimal exact:
                    number = exact;
                    return true;
                case bool flag:
                    number = flag ? 1m : 0m;
                    return true;
                case double or float when !double.IsFinite(Convert.ToDouble(value, Invariant)):
                    return false;
                case byte or sbyte or short or ushort or int or uint or long or ulong or double or float:
                    number = Convert.ToDecimal(value, Invariant);
                    return true;
                case string text:
                    return decimal.TryParse(text.Trim(), NumberStyles.Float, Invariant, out number);
                default:
                    return false;
            }
        }
        catch (OverflowException)
        {
            // A double beyond decimal's range is not a number the language can hold.
            return false;
        }
    }

    /// <param name="what">Names the value in the error, e.g. <c>--count</c> or <c>$total$</c>.</param>
    public static decimal ToNumber(this object? value, string what) =>
        TryToNumber(value, out var number)
            ? number
            : throw new DslRuntimeException($"{what} must be a number, got {JsonData.Describe(value)}");

    /// <summary>
    /// A flag from a value: true/false, yes/no, on/off and 1/0 in any case, numbers by being non-zero;
    /// nothing and blank text are false.
    /// </summary>
    public static bool ToBoolean(this object? value, string what)
    {
        switch (value)
        {
            case null:
                return false;
            case bool flag:
                return flag;
            case string text:
                switch (text.Trim().ToLowerInvariant())
                {
                    case "" or "false" or "no" or "off" or "0":
                        return false;
                    case "true" or "yes" or "on" or "1":
                        return true;
                }
                break;
            default:
                if (TryToNumber(value, out var number)) return number != 0m;
                break;
        }
        throw new DslRuntimeException($"{what} must be true or false, got {JsonData.Describe(value)}");
    }

    /// <summary>
    /// A date from a value: a date as it is, text in <paramref name="format"/> when one is given,
    /// else any invariant form such as <c>2026-01-31</c> or <c>2026-01-31 14:05</c>.
    /// </summary>
    public static DateTime ToDateTime(this object? value, string? format, string what)
    {
        switch (value)
        {
            case DateTime date:
                return date;
            case DateTimeOffset offset:
                return offset.LocalDateTime;
            case string text when format is not null:
                if (DateTime.TryParseExact(text.Trim(), format, Invariant, DateTimeStyles.AllowWhiteSpaces, out var exact))
                    return exact;
                throw new DslRuntimeException($"{what} must be a date in the format '{format}', got {JsonData.Describe(value)}");
            case string text when DateTime.TryParse(text.Trim(), Invariant, DateTimeStyles.AllowWhiteSpaces, out var parsed):
                return parsed;
        }
        throw new DslRuntimeException($"{what} must be a date, got {JsonData.Describe(value)}");
    }

    /// <summary>
    /// The value as a declared type (<c>input</c>, <c>output</c>, <c>set --type</c>, globals). Nothing
    /// becomes the type's empty value: empty text, 0, false, an empty list, record or table; a date stays
    /// unset. Kinds that hold a record made elsewhere (window, credential, browser, queue) keep the value.
    /// </summary>
    public static object? ToType(object? value, string typeName)
    {
        var empty = value is null || value is string { Length: 0 };
        switch (typeName.Trim().ToLowerInvariant())
        {
            case "text" or "string" or "password" or "mail" or "email" or "file" or "folder" or "path" or "url" or "choice":
                return ToText(value);
            case "number" or "decimal" or "integer" or "int":
                return empty ? 0m : ToNumber(value, "The value");
            case "boolean" or "bool":
                return ToBoolean(value, "The value");
            case "date" or "datetime":
                return empty ? null : ToDateTime(value, null, "The value");
            case "list" or "array":
                return value switch
                {
                    _ when empty => new List<object?>(),
                    string text when JsonData.Parse(text) is List<object?> parsed => parsed,
                    IList list => list.Cast<object?>().ToList(),
                    _ => throw new DslRuntimeException($"The value must be a list, got {JsonData.Describe(value)}")
                };
            case "record" or "object" or "dictionary" or "json":
                return value switch
                {
                    _ when empty => NewRecord(),
                    string text when JsonData.Parse(text) is Dictionary<string, object?> parsed => parsed,
                    IDictionary<string, object?> record => new Dictionary<string, object?>(record, StringComparer.OrdinalIgnoreCase),
                    _ => throw new DslRuntimeException($"The value must be a record, got {JsonData.Describe(value)}")
                };
            case "datatable" or "table":
                return DataTableValue.From(value);
            case "window" or "credential" or "browser" or "queue" or "any":
                return value;
            default:
                throw new DslRuntimeException($"Unknown type '{typeName}'. Use text, number, boolean, date, list, record or datatable");
        }
    }

    /// <summary>
    /// The typed value literal text stands for: a plain number becomes a number and true/false a flag;
    /// anything else stays the text it is.
    /// </summary>
    public static object? InferLiteral(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        return Literal().IsMatch(trimmed) && decimal.TryParse(trimmed, NumberStyles.Float, Invariant, out var number)
            ? number
            : text;
    }

    /// <summary>
    /// Whether a condition takes a value as met: nothing, false, zero, blank text, the text "false" or "0"
    /// and empty collections are not; everything else is.
    /// </summary>
    public static bool IsTruthy(object? value) => value switch
    {
        null => false,
        bool flag => flag,
        string text => text.Trim() is { Length: > 0 } trimmed
                       && !trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) && trimmed != "0",
        ICollection collection => collection.Count > 0,
        _ when TryToNumber(value, out var number) => number != 0m,
        _ => true
    };
}
