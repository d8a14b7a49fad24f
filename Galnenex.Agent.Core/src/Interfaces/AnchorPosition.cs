namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Where a known element sits relative to the element being healed — the detection strategy.</summary>
public enum AnchorPosition
{
    /// <summary>No positional rule: the candidate just has to be near the anchor.</summary>
    Near,
    /// <summary>
    /// Directional values restrict candidates to that side of the anchor.
    /// </summary>
    Right,
    Left,
    Below,
    Above
}
