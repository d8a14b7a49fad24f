namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Consumes performance measurements (see <see cref="PerformanceEntry"/>).</summary>
public interface IPerformanceSink
{
    /// <summary>
    /// Receives one timing entry for each operation measured.
    /// </summary>
    void Write(PerformanceEntry entry);
}
