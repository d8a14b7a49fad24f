/*
 * Collects secret strings and replaces each occurrence in text with the mask, longest secret
 * first. RedactValue applies the same replacement to the text inside nested records and lists.
 */
namespace Galnenex.Agent.Execution.Context;

/// <summary>
/// Keeps secret values such as passwords so they never appear in logs or command
/// results.
/// </summary>
public sealed class SecretRegistry
{
    /// <summary>
    /// Values shorter than four characters, empty or null are ignored by Add.
    /// </summary>
    private const int MinimumLength = 4;
    public const string Mask = "***";

    private readonly object _gate = new();
    private readonly List<string> _secrets = new();

    public void Add(string? secret)
    {
        if (string.IsNullOrEmpty(secret) || secret.Length < MinimumLength)
            return;

        lock (_gate)
        {
            if (_secrets.Contains(secret))
                return;

            _secrets.Add(secret);
            // Longest first: with "abcdef" and "abcd" both kept, replacing "abcd" first would turn
            // "abcdef" into "***ef".
            _secrets.Sort((a, b) => b.Length.CompareTo(a.Length));
        }
    }

    public string Redact(string text)
    {
        lock (_gate)
        {
            foreach (var secret in _secrets)
            {
                if (text.Contains(secret, StringComparison.Ordinal))
                    text = text.Replace(secret, Mask, StringComparison.Ordinal);
            }
        }

        return text;
    }

    /// <summary>Masks secrets anywhere inside a value: text, records and lists.</summary>
    public object? RedactValue(object? value)
    {
        // Records and lists come back as new copies, with record keys compared ignoring case.
        // Other values pass through as they are.
        return value switch
        {
            string text => Redact(text),
            IDictionary<string, object?> record => record.ToDictionary(pair => pair.Key, pair => RedactValue(pair.Value), StringComparer.OrdinalIgnoreCase),
            System.Collections.IList list => list.Cast<object?>().Select(RedactValue).ToList(),
            _ => value
        };
    }
}
