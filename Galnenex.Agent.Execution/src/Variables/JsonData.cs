using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Variables;

/// <summary>
/// JSON in the shapes the language works with: an object becomes a record, an array a list, a
/// number a decimal, so a parsed document can be walked with <c>$a.b[0]$</c> like any other value.
/// </summary>
public static class JsonData
{
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Non-ASCII letters stay readable in logs and files instead of turning into \u escapes.</summary>
    private static readonly JsonWriterOptions WriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The value a JSON text holds; text that is not JSON is a script error naming the problem.</summary>
    public static object? Parse(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text, ReadOptions);
            return FromElement(document.RootElement);
        }
        catch (JsonException exception)
        {
            throw new DslRuntimeException("The text is not valid JSON: " + exception.Message);
        }
    }

    /// <summary>Like <see cref="Parse"/>, but nothing instead of an error, for answers that may or may not be JSON.</summary>
    public static object? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        try
        {
            return Parse(text);
        }
        catch (DslRuntimeException)
        {
            return null;
        }
    }

    /// <summary>One JSON value as a task value; the agent's host reads the server's JSON with it too.</summary>
    public static object? FromElement(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var record = ValueConverter.NewRecord();
                foreach (var property in element.EnumerateObject())
                    record[property.Name] = FromElement(property.Value);
                return record;
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(FromElement).ToList();
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                // A number beyond decimal's range keeps its double value rather than failing the parse.
                return element.TryGetDecimal(out var number) ? number : element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    /// <summary>The value as JSON text: dates in the language's own format, anything unknown as its text.</summary>
    internal static string ToJson(object? value)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, WriteOptions))
        {
            Write(writer, value);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Write(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case string text:
                writer.WriteStringValue(text);
                break;
            case bool flag:
                writer.WriteBooleanValue(flag);
                break;
            case decimal number:
                writer.WriteNumberValue(number);
                break;
            case byte or sbyte or short or ushort or int or uint or long or ulong:
                writer.WriteNumberValue(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
                break;
            case double or float when double.IsFinite(Convert.ToDouble(value, CultureInfo.InvariantCulture)):
                writer.WriteNumberValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                break;
            case IDictionary<string, object?> record:
                writer.WriteStartObject();
                foreach (var (key, item) in record)
                {
                    writer.WritePropertyName(key);
                    Write(writer, item);
                }
                writer.WriteEndObject();
                break;
            case IDictionary dictionary:
                writer.WriteStartObject();
                foreach (DictionaryEntry entry in dictionary)
                {
                    writer.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? string.Empty);
                    Write(writer, entry.Value);
                }
                writer.WriteEndObject();
                break;
            case IEnumerable items and not byte[]:
                writer.WriteStartArray();
                foreach (var item in items)
                    Write(writer, item);
                writer.WriteEndArray();
                break;
            default:
                writer.WriteStringValue(ValueConverter.ToText(value));
                break;
        }
    }

    /// <summary>A few words saying what a value is, for error messages: "the text 'abc'", "a list of 3 items".</summary>
    public static string Describe(object? value)
    {
        static string Short(string text) => text.Length > 60 ? text[..60] + "…" : text;
        return value switch
        {
            null => "nothing",
            string { Length: 0 } => "empty text",
            string text => $"the text '{Short(text)}'",
            bool flag => flag ? "true" : "false",
            DateTime => "the date " + ValueConverter.ToText(value),
            DataTableValue table => $"a data table of {table.Count} row{(table.Count == 1 ? string.Empty : "s")}",
            IDictionary<string, object?> record => record.Count == 0
                ? "an empty record"
                : $"a record ({Short(string.Join(", ", record.Keys))})",
            ICollection list => $"a list of {list.Count} item{(list.Count == 1 ? string.Empty : "s")}",
            _ when ValueConverter.TryToNumber(value, out _) => "the number " + ValueConverter.ToText(value),
            _ => "a " + value.GetType().Name
        };
    }
}
