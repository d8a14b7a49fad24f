using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// When a recorded element is no longer where it was, the command asks the element's
/// own dialect for a handful of candidates of the same kind and picks the one whose
/// properties overlap the captured set the most. It only ever suggests —
/// the editor writes the replacement locator back, never the agent.
/// </summary>
internal static partial class ElementHealing
{
    /// <summary>
    /// Actions that press the element. When a healed element's label reads as an irreversible
    /// step, such an action is held back: a delete button that moved under its label is
    /// exactly what "delete" looks like.
    /// </summary>
    private static readonly HashSet<string> ClickActions = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "click", "doubleclick", "submit"
    };

    /// <summary>Labels that read as an irreversible step.</summary>
    [GeneratedRegex(@"(?<!\p{L})(delete|remove|send|submit|approve|confirm|pay|transfer|purchase|buy|sign|publish|sil|kald[ıi]r|g[öo]nder|onayla|[öo]de|sat[ıi]n al|imzala|yay[ıi]nla)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RiskyLabel();

    /// <summary>
    /// Outcome of healing. <c>Score</c> is kept on a miss too once a candidate was scored, so
    /// the log can say how close the best candidate came.
    /// </summary>
    /// <param name="Problem">
    /// Why no locator was returned, ready to be used as the command's own error. <c>null</c>
    /// when <see cref="Locator"/> is set.
    /// </param>
    public sealed record Outcome<TLocator>(TLocator? Locator, string? Problem, double? Score = null)
        where TLocator : class;

    /// <summary>
    /// The healing step for <paramref name="command"/>, or <c>null</c> when healing is off or the
    /// command carries no captured properties. Recordings carry them; hand-written and older
    /// commands do not, and then there is nothing to compare with.
    /// </summary>
    public static System.Func<System.Threading.Tasks.Task<Outcome<TLocator>>>? For<TLocator>(
        CommandNode command,
        TaskExecutionContext context,
        string kind,
        string action,
        string original,
        string originalLocator,
        System.Func<string, System.Threading.Tasks.Task<IReadOnlyList<ElementCandidate>>> candidates,
        System.Func<string, TLocator> toLocator)
        where TLocator : class
    {
        if (!context.Healing.Enabled)
        {
            return null;
        }

        // Parsed once, outside the returned step, so a command with nothing to compare with gets
        // no step at all.
        var captured = ElementSimilarity.ParseCaptured(command.Param("properties"));
        if (captured.Count == 0)
        {
            return null;
        }

        return async () =>
        {
            IReadOnlyList<ElementCandidate> found;
            try
            {
                found = await candidates(captured.GetValueOrDefault(ElementSimilarity.GateProperty(kind)));
            }
            catch (System.Exception exception) when (exception is not System.OperationCanceledException)
            {
                // Only the first line of the message is kept, since it becomes the command's own
                // one-line error. Cancellation is not caught, so a stopped run stops here too.
                return new Outcome<TLocator>(default, "Self-healing could not look for similar elements: "
                    + exception.Message.Split('\n')[0]);
            }

            // The gate property of the captured set narrows the candidate search, so only elements
            // of the same tag or control type are asked for; a capture without one passes null.
            var (candidate, score, tied) = ElementSimilarity.Best(kind, captured, found);
            var threshold = context.Healing.Threshold;
            if (candidate is null)
            {
                return new Outcome<TLocator>(default, $"Self-healing found no element like it ({found.Count} checked)");
            }
            // The threshold is checked before the tie, so a weak tie reports how far off it is
            // rather than that several matched.
            if (score < threshold)
            {
                return new Outcome<TLocator>(default,
                    $"Self-healing: the most similar element, {Describe(kind, candidate)}, is {Percent(score)}"
                    + $" similar; {Percent(threshold)} is needed", score);
            }
            if (tied)
            {
                return new Outcome<TLocator>(default,
                    $"Self-healing: several elements are {Percent(score)} similar, so none can be chosen;"
                    + " capture the element again", score);
            }

            // Only pressing actions are held back; typing into a field labelled "Send" does
            // nothing irreversible. Both the captured and the live labels are checked, so a risky
            // word on either side blocks it.
            var risky = context.Healing.ProtectRiskyClicks && ClickActions.Contains(action)
                ? RiskyWord(captured, candidate.Properties)
                : null;
            // Repair needs both the policy and no risky word; the entry is written either way, so
            // the editor gets the suggestion even when it was used.
            var repair = context.Healing.Mode == HealingMode.Auto && risky is null;
            context.HealingSink?.Write(new HealingEntry(
                command.Id, command.Line, kind, originalLocator, candidate.Locator, score,
                candidate.Properties, repair));

            if (!repair)
            {
                // The risky word takes precedence in the reason, because it applies even when the
                // policy would have repaired.
                var reason = risky is { } word
                    ? $"a click on \"{word}\" cannot be undone, so it was not used"
                    : "this task's self-healing policy only suggests";
                return new Outcome<TLocator>(default,
                    $"Self-healing found {Describe(kind, candidate)} ({Percent(score)} similar), but"
                    + $" {reason}: check and apply the suggestion in the editor", score);
            }

            context.Log(ExecutionLogLevel.Warning,
                $"Not found: {original}. Self-healed: used {Describe(kind, candidate)} instead ({Percent(score)} similar);"
                + " apply the suggestion in the editor so the task stays reliable");
            return new Outcome<TLocator>(toLocator(candidate.Locator), null, score);
        };
    }

    /// <summary>A score as a whole percentage, rounded down.</summary>
    internal static string Percent(double score) => System.Math.Floor(score * 100).ToString(CultureInfo.InvariantCulture) + " %";

    internal static string? RiskyWord(params IReadOnlyDictionary<string, string>[] elements)
    {
        foreach (var element in elements)
        {
            foreach (var key in new[] { "text", "aria-label", "value", "title", "name" })
            {
                // Empty labels and labels over 60 characters are skipped, so a paragraph of body
                // text that happens to contain "send" is not taken for a button.
                if (element.GetValueOrDefault(key) is not { Length: > 0 and <= 60 } text)
                {
                    continue;
                }
                if (RiskyLabel().IsMatch(text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    private static string Describe(string kind, ElementCandidate candidate)
    {
        var properties = candidate.Properties;
        var tag = properties.GetValueOrDefault(ElementSimilarity.GateProperty(kind)) ?? "element";
        // Desktop elements are labelled by name or automation id; web ones try visible text first,
        // then aria-label, placeholder, id and name.
        var label = kind == "desktop"
            ? properties.GetValueOrDefault("name") ?? properties.GetValueOrDefault("automationid")
            : properties.GetValueOrDefault("text") ?? properties.GetValueOrDefault("aria-label")
                ?? properties.GetValueOrDefault("placeholder") ?? properties.GetValueOrDefault("id")
                ?? properties.GetValueOrDefault("name");
        if (string.IsNullOrWhiteSpace(label))
        {
            return tag;
        }
        // Labels over 40 characters are cut to 39 plus an ellipsis, so the shown label stays at 40
        // characters.
        var shown = label.Length > 40 ? label[..39] + "…" : label;
        return $"{tag} \"{shown}\"";
    }
}
