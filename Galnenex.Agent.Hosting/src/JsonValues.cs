using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Task values to and from the JSON the server speaks: records are objects, lists and data
/// tables are arrays, numbers are decimals, as the task language holds them.
/// </summary>
public static class JsonValues
{
    /// <summary>A JSON object as a record (names match without regard to case); anything else is an empty record.</summary>
    public static Dictionary<string, object?> RecordFromJson(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object ? (Dictionary<string, object?>)JsonData.FromElement(element)! : ValueConverter.NewRecord();

    /// <summary>One JSON value as a task value.</summary>
    public static object? FromJson(JsonElement element) => JsonData.FromElement(element);

    /// <summary>
    /// A task value as JSON for the server. Something that is no value of the task language (a
    /// session object left in a variable) goes as its text rather than failing the message.
    /// </summary>
    public static JsonNode? ToJson(object? value) => value switch
    {
        null => null,
        JsonNode node => node.DeepClone(),
        JsonElement element => JsonNode.Parse(element.GetRawText()),
        string text => JsonValue.Create(text),
        bool flag => JsonValue.Create(flag),
        decimal number => JsonValue.Create(number),
        double number => double.IsFinite(number) ? JsonValue.Create(number) : JsonValue.Create(number.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        float number => ToJson((double)number),
        int or long or short or byte or uint or ulong or ushort or sbyte => JsonValue.Create(Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture)),
        DateTime time => JsonValue.Create(time),
        DateTimeOffset time => JsonValue.Create(time),
        TimeSpan span => JsonValue.Create(span.ToString("c", System.Globalization.CultureInfo.InvariantCulture)),
        Guid id => JsonValue.Create(id.ToString()),
        byte[] bytes => JsonValue.Create(Convert.ToBase64String(bytes)),
        // A password never goes out in a value: only the user name of a credential does.
        CredentialSecret secret => new JsonObject { ["Username"] = secret.Username },
        IDictionary<string, object?> record => Object(record.Select(entry => (entry.Key, entry.Value))),
        IReadOnlyDictionary<string, object?> record => Object(record.Select(entry => (entry.Key, entry.Value))),
        IDictionary dictionary => Object(dictionary.Cast<DictionaryEntry>().Select(entry => (Convert.ToString(entry.Key, System.Globalization.CultureInfo.InvariantCulture) ?? "", entry.Value))),
        IEnumerable list => new JsonArray([.. list.Cast<object?>().Select(ToJson)]),
        _ => Fallback(value),
    };

    private static JsonObject Object(IEnumerable<(string Key, object? Value)> entries)
    {
        var json = new JsonObject();
        foreach (var (key, value) in entries) json[key] = ToJson(value);
        return json;
    }

    private static JsonNode? Fallback(object value)
    {
        try { return JsonSerializer.SerializeToNode(value, value.GetType()); }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or JsonException or ArgumentException)
        {
            return JsonValue.Create(value.ToString());
        }
    }
}
