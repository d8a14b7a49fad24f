using System.Collections.Generic;

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>The healing settings carried into every controller run.</summary>
/// <param name="Mode">How healing is applied.</param>
/// <param name="Threshold">The minimum confidence a healed element must reach to be accepted.</param>
/// <param name="ProtectRiskyClicks">
/// <c>true</c> to refuse healing a click on a control whose click can change state. <c>false</c> heals risky clicks too.
/// </param>
public sealed record HealingOptions(HealingMode Mode, double Threshold, bool ProtectRiskyClicks = true)
{
    /// <summary>The default: heal automatically at a 90% confidence threshold, protecting risky clicks.</summary>
    public static HealingOptions Default { get; } = new(HealingMode.Auto, 0.9);

    /// <summary>Whether any healing may happen — <c>false</c> only when healing is switched off.</summary>
    public bool Enabled => Mode != HealingMode.Off;
}

/// <summary>
/// One candidate a healing pass considered for a moved element: a locator that plausibly still points at
/// it, plus the properties it exposes.
/// </summary>
/// <param name="Locator">The locator expression of the candidate.</param>
/// <param name="Properties">The candidate's exposed properties.</param>
public sealed record ElementCandidate(string Locator, IReadOnlyDictionary<string, string> Properties);

/// <summary>
/// One healing decision — a locator re-pointed by a confident candidate, or a candidate that was not used.
/// </summary>
/// <param name="CommandId">The identifier of the command.</param>
/// <param name="Line">The workflow line the command was recorded from, when known.</param>
/// <param name="Kind">The command kind.</param>
/// <param name="Original">The locator the workflow authored.</param>
/// <param name="Healed">The locator the controller healed to.</param>
/// <param name="Score">The winning candidate's confidence.</param>
/// <param name="Properties">The candidate's exposed properties.</param>
/// <param name="Used"><c>true</c> when the healed locator ran; <c>false</c> when it was not used.</param>
public sealed record HealingEntry(
    string CommandId,
    int? Line,
    string Kind,
    string Original,
    string Healed,
    double Score,
    IReadOnlyDictionary<string, string> Properties,
    bool Used = true);

/// <summary>
/// One element's per-run outcome — what the run learned about a locator the workflow authored.
/// </summary>
/// <param name="CommandId">The identifier of the command.</param>
/// <param name="Line">The workflow line the command was recorded from, when known.</param>
/// <param name="Kind">The command kind.</param>
/// <param name="Outcome">The outcome of the element in this run.</param>
/// <param name="Score">The healed candidate's confidence, when there is one.</param>
/// <param name="Uses">The number of uses the run made of the element.</param>
public sealed record ElementHealthEntry(
    string CommandId,
    int? Line,
    string Kind,
    ElementOutcome Outcome,
    double? Score,
    int Uses);
