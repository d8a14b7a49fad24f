using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Scores live elements against the properties captured when a task was recorded, so a moved
/// or re-rendered element can still be told apart from its neighbours. Both sides are the
/// name→value maps a command already carries, which is why one scorer serves every dialect.
/// </summary>
public static class ElementSimilarity
{
    /// <summary>
    /// How far the best candidate has to be clear of the runner-up before it is chosen. Two
    /// look-alike elements are both plausible, and "score always highest, however little cover"
    /// was exactly the silent mis-click self-healing is here to prevent.
    /// </summary>
    public const double AmbiguityMargin = 0.02;

    /// <summary>
    /// The captured name→value pairs carried in a healable command, or an empty set when there
    /// are none or they are not valid JSON.
    /// </summary>
    /// <remarks>
    /// The editor writes an <c>"ops"</c> object naming each property's match operator, beside
    /// <c>"match"</c> and <c>"other"</c> objects holding the values.
    /// </remarks>
    public static IReadOnlyDictionary<string, string> ParseCaptured(string? json)
    {
        var properties = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
        {
            return properties;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var operators = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (document.RootElement.TryGetProperty("ops", out var ops) && ops.ValueKind == JsonValueKind.Object)
            {
                foreach (var op in ops.EnumerateObject())
                {
                    if (op.Value.ValueKind == JsonValueKind.String)
                    {
                        operators[op.Name] = op.Value.GetString()!;
                    }
                }
            }

            foreach (var key in new[] { "match", "other" })
            {
                if (!document.RootElement.TryGetProperty(key, out var section)
                    || section.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                foreach (var property in section.EnumerateObject())
                {
                    var captured = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString()
                        : property.Value.ToString();
                    if (string.IsNullOrEmpty(captured))
                    {
                        continue;
                    }

                    // The operator recorded for the property decides how its value is matched:
                    // a negated one asserts nothing, a partial one becomes a wildcard.
                    string? matchOperator = operators.TryGetValue(property.Name, out var op) ? op : null;
                    // A "notequal" property is dropped, because it only says what the element is
                    // not. For example, contains "Save" becomes "*Save*", which Similarity then
                    // matches as a wildcard.
                    captured = matchOperator switch
                    {
                        "notequal" => null,
                        "contains" => "*" + captured + "*",
                        "startswith" => captured + "*",
                        "endswith" => "*" + captured,
                        _ => captured,
                    };

                    if (captured is not null)
                    {
                        // TryAdd keeps the first value, so when a name appears in both, "match"
                        // wins over "other".
                        properties.TryAdd(property.Name, captured);
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Invalid JSON anywhere discards everything already read, so a half-parsed set never
            // drives a heal.
            properties.Clear();
        }

        return properties;
    }

    /// <summary>Weight of each web property by how hard it is for someone to have changed.</summary>
    private static readonly IReadOnlyDictionary<string, double> WebWeights = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["id"] = 3,
        ["name"] = 3,
        ["data-testid"] = 3,
        ["data-test"] = 3,
        ["data-test-id"] = 3,
        ["data-qa"] = 3,
        ["data-cy"] = 3,
        ["text"] = 2.5,
        ["aria-label"] = 2,
        ["placeholder"] = 2,
        ["title"] = 1.5,
        ["alt"] = 1.5,
        ["href"] = 1.5,
        ["type"] = 1,
        ["role"] = 1,
        ["for"] = 1,
        ["src"] = 1,
        ["class"] = 1,
        ["value"] = 0.5,
    };

    /// <summary>
    /// Desktop elements carry far less environment than a page: positions are not an identity
    /// and a value the user typed says nothing about the element, so they are left out rather
    /// than weighted near zero.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> DesktopWeights = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["automationid"] = 3,
        ["name"] = 3,
        ["classname"] = 1,
        ["helptext"] = 1,
    };

    /// <summary>
    /// Properties whose value is really its text: a button that reads "Save" became one that
    /// reads "Save and exit", and rejecting it would reject the best candidate there is.
    /// </summary>
    private static readonly HashSet<string> Wordy = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "text", "aria-label", "placeholder", "title", "alt", "name", "helptext",
    };

    /// <summary>Where in the document the element sits, which says nothing about which element it is.</summary>
    private static readonly HashSet<string> Positional = new(System.StringComparer.OrdinalIgnoreCase) { "path", "index" };

    /// <summary>What a value was typed into: it says something about the field, not about which field.</summary>
    private static readonly HashSet<string> DataProperties = new(System.StringComparer.OrdinalIgnoreCase) { "text", "value" };

    /// <summary>The property that decides the kind of element: a button is never a heading.</summary>
    public static string GateProperty(string kind) => kind == "desktop" ? "controltype" : "tag";

    /// <summary>
    /// How closely the <paramref name="candidate"/> element matches the captured set, 0 to 1.
    /// A tag or control type mismatch is a different kind of element outright and scores zero:
    /// "similar" means this is the same thing, moved or re-rendered, never something similar.
    /// </summary>
    public static double Score(string kind, IReadOnlyDictionary<string, string> captured, IReadOnlyDictionary<string, string> candidate) =>
        Score(kind, captured, candidate, null);

    /// <summary>
    /// How much of a live element is still the one a task was recorded on, 1 for identical and
    /// 0 for nothing alike. On the web, typed data (text and value) is left out, so a task that
    /// types on every run still reads as unchanged; with nothing left to compare, the element
    /// counts as unchanged.
    /// </summary>
    public static double Drift(string kind, IReadOnlyDictionary<string, string> captured, IReadOnlyDictionary<string, string> live) =>
        Score(kind, captured, live, kind == "desktop" ? [] : DataProperties);

    private static double Score(
        string kind,
        IReadOnlyDictionary<string, string> captured,
        IReadOnlyDictionary<string, string> candidate,
        HashSet<string>? ignore)
    {
        var gate = GateProperty(kind);
        // When the gate is captured, it must match exactly, wildcards aside. A near-miss such as
        // "button" against "buttons" still scores zero.
        if (captured.TryGetValue(gate, out var gateWant)
            && (!Lookup(candidate, gate, out var gateHave) || Similarity(gate, gateWant, gateHave) < 1))
        {
            return 0;
        }

        var weights = kind == "desktop" ? DesktopWeights : WebWeights;
        var weighted = 0.0;
        var matched = 0.0;
        foreach (var (name, capturedValue) in captured)
        {
            if (name.Equals(gate, System.StringComparison.OrdinalIgnoreCase)
                || Positional.Contains(name)
                || ignore?.Contains(name) == true)
            {
                continue;
            }

            // On the web a property nobody weighed still counts at the base weight; on the
            // desktop it is left out.
            var weight = weights.TryGetValue(name, out var known) ? known : kind == "desktop" ? 0 : 1;
            // Zero weight only comes from an unknown desktop property; it is left out of the
            // denominator, not counted as a miss.
            if (weight <= 0)
            {
                continue;
            }

            weighted += weight;
            if (Lookup(candidate, name, out var actual))
            {
                // A property missing from the candidate still adds its weight to the denominator,
                // so it lowers the score. For example, id (3) matched and text (2.5) missing gives
                // 3/5.5, about 0.55.
                matched += weight * Similarity(name, capturedValue, actual);
            }
        }

        // With nothing weighted, Score returns 0, so no candidate can be chosen. Drift returns 1,
        // treating an element with nothing comparable as unchanged.
        return weighted == 0 ? ignore is null ? 0 : 1 : matched / weighted;
    }

    /// <summary>
    /// The candidate closest to the captured set, its score, and whether the runner-up came
    /// within <see cref="AmbiguityMargin"/> of it. A toolbar repeats the same button down its
    /// whole height — identical text, identical class — so without the runner-up the first
    /// such button would always be taken.
    /// </summary>
    public static (ElementCandidate? Best, double Score, bool Ambiguous) Best(
        string kind,
        IReadOnlyDictionary<string, string> captured,
        IEnumerable<ElementCandidate> candidates)
    {
        ElementCandidate? best = null;
        var bestScore = 0.0;
        var nextScore = 0.0;
        foreach (var candidate in candidates)
        {
            var score = Score(kind, captured, candidate.Properties);
            // Only a strictly higher score takes the lead, so among equal scores the first
            // candidate stays best and the later one becomes runner-up.
            if (score > bestScore)
            {
                (nextScore, bestScore, best) = (bestScore, score, candidate);
            }
            else if (score > nextScore)
            {
                nextScore = score;
            }
        }

        // A margin under 0.02 counts as a tie; for example, 0.91 against 0.90 is ambiguous. A lone
        // candidate competes against 0, so it is only ambiguous when it scores below 0.02.
        return (best, bestScore, best is not null && bestScore - nextScore < AmbiguityMargin);
    }

    private static bool Lookup(IReadOnlyDictionary<string, string> properties, string name, out string value)
    {
        // The exact key is tried first, then a case-insensitive scan, since the live map may use
        // an ordinal comparer. Empty values count as absent.
        if (properties.TryGetValue(name, out value!) && value.Length > 0)
        {
            return true;
        }

        foreach (var (other, text) in properties)
        {
            if (other.Equals(name, System.StringComparison.OrdinalIgnoreCase) && text.Length > 0)
            {
                value = text;
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    internal static double Similarity(string name, string captured, string actual)
    {
        var wanted = Normalize(captured);
        var have = Normalize(actual);
        if (wanted == have)
        {
            return 1;
        }
        // The wildcard applies only to the captured side; every other regex character is escaped,
        // so only "*" is special.
        if (wanted.Contains('*') && Regex.IsMatch(have, "^" + Regex.Escape(wanted).Replace("\\*", ".*") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return 1;
        }

        // Class is compared as a set of tokens, so reordering classes costs nothing. "btn primary"
        // against "btn primary active" scores 2/3.
        if (name.Equals("class", System.StringComparison.OrdinalIgnoreCase))
        {
            return Jaccard(wanted, have);
        }

        var edit = EditSimilarity(wanted, have);
        // For wordy properties the better of the two measures wins, so an extended label still
        // scores well. "save" against "save and exit" gives an edit score of 4/13 but a token
        // score of 1/3.
        return Wordy.Contains(name) ? System.Math.Max(edit, Jaccard(wanted, have)) : edit;
    }

    private static string Normalize(string value) => Regex.Replace(value.Trim(), @"\s+", " ").ToLowerInvariant();

    private static double Jaccard(string a, string b)
    {
        var left = a.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var right = b.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        if (left.Count == 0 && right.Count == 0)
        {
            return 1;
        }

        var union = left.Union(right).Count();
        return union == 0 ? 0 : left.Intersect(right).Count() / (double)union;
    }

    private static double EditSimilarity(string a, string b)
    {
        // Any empty side scores 0, even though two empty strings would already have matched as
        // equal above.
        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }

        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = System.Math.Min(System.Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // This is a Levenshtein distance over two rolling rows, scaled by the longer length.
        // "save" against "saves" has distance 1, giving 1 - 1/5 = 0.8.
        return 1 - previous[b.Length] / (double)System.Math.Max(a.Length, b.Length);
    }
}
