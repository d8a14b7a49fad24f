namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Consumes self-healing detections (see <see cref="HealingEntry"/>).</summary>
public interface IHealingSink
{
    /// <summary>
    /// Receives one entry for each element that self-healing found.
    /// </summary>
    void Write(HealingEntry entry);
}
