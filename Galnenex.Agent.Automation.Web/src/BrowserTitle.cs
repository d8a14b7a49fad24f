using System.Text.RegularExpressions;

namespace Galnenex.Agent.Automation.Web;

/// <summary>
/// Matches Playwright titles against window titles, with candidates that remove a browser
/// name and Edge profile or page count wrapped around page title.
/// </summary>
public static partial class BrowserTitle
{
    /// <summary>
    /// Builds case-insensitive wildcard expressions from a candidate title.
    /// </summary>
    public static IReadOnlyList<Regex> Patterns(string titlePattern)
    {
        // Index 0 is always the trimmed title itself, so a title with no browser suffix yields
        // just one pattern.
        var candidates = new List<string> { titlePattern.Trim() };
        var withoutName = BrowserName().Replace(candidates[0], string.Empty);

        if (withoutName != candidates[0])
        {
            candidates.Add(withoutName);

            // Drops the last dash-separated segment, the Edge profile name when present; it may
            // also cut a real part of the page title, so the unstripped candidate is kept too.
            var profileRemoved = EdgeProfile().Replace(withoutName, string.Empty);
            candidates.Add(EdgeMorePages().Replace(profileRemoved, string.Empty));
            candidates.Add(EdgeMorePages().Replace(withoutName, string.Empty));
        }

        // Candidates that are empty after removal would match only an empty title, so they are
        // dropped; Distinct avoids building the same expression twice.
        return candidates
            .Where(candidate => candidate.Trim().Length > 0)
            .Distinct()
            .Select(Wildcard)
            .ToList();
    }

    /// <summary>
    /// Only * and ? are wildcards; every other character matches literally. For "Inbox*", the
    /// result is ^Inbox.*$.
    /// </summary>
    internal static Regex Wildcard(string pattern) => new(
        '^' + Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + '$',
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    [GeneratedRegex(@"\s+[-–—]\s+(Google Chrome|Chromium|Microsoft​?\s?Edge|Mozilla Firefox|Firefox)\*?$", RegexOptions.IgnoreCase)]
    private static partial Regex BrowserName();

    [GeneratedRegex(@"\s+[-–—]\s+[^-–—]+$")]
    private static partial Regex EdgeProfile();

    [GeneratedRegex(@"\s+and \d+ more pages?$", RegexOptions.IgnoreCase)]
    private static partial Regex EdgeMorePages();
}
