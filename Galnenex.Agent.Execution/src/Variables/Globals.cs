namespace Galnenex.Agent.Execution.Variables;

using Galnenex.Agent.Execution.Engine;

/// <summary>One declared robot global: a name, the type it holds, and its default.</summary>
public sealed record GlobalValue(string Name, string Type, string Value);

/// <summary>The robot's global values, seeded into the DSL runtime as the reserved <c>$Global</c>
/// object. Values are defaults; a bad value falls back to its text.</summary>
public static class GlobalValues
{
    public const string Name = "Global";

    /// <summary>The variables for <c>$Global</c>, one per declaration (later declarations win); the
    /// record is empty when there are none.</summary>
    public static Dictionary<string, object?> Build(IEnumerable<GlobalValue> values, Action<string>? warn = null)
    {
        var built = ValueConverter.NewRecord();
        foreach (GlobalValue value in values)
        {
            try
            {
                // Assigning by name means a later declaration with the same name replaces the
                // earlier one.
                built[value.Name] = ValueConverter.ToType(value.Value, value.Type);
            }
            catch (Exception error) when (error is DslRuntimeException or FormatException or InvalidCastException
                                               or OverflowException)
            {
                // A default that does not parse as its declared type cannot be converted; keep the
                // declared text so the value is still defined.
                built[value.Name] = value.Value;
                // The warning is optional; with no callback the fallback to text happens silently.
                warn?.Invoke(
                    $"Global value '{value.Name}' is not a valid {value.Type}; it is used as text: {error.Message}");
            }
        }
        return built;
    }
}
