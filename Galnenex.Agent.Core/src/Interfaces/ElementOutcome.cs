namespace Galnenex.Agent.Core.Interfaces;

/// <summary>How a single element found or failed to be found — feeds the element-health report.</summary>
public enum ElementOutcome
{
    /// <summary>Found on the first lookup of the declared locator.</summary>
    Found,

    /// <summary>The declared locator missed; an alternate locator found it.</summary>
    Fallback,

    /// <summary>Lookup missed everything; self-healing rediscovered the element.</summary>
    Healed,

    /// <summary>
    /// Every lookup and detection missed; the element was not found.
    /// </summary>
    Failed
}
