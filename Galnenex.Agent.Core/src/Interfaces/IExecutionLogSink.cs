namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Consumes per-operation execution log entries (see <see cref="Galnenex.Agent.Core.Models.ExecutionLogEntry"/>).</summary>
public interface IExecutionLogSink
{
    /// <summary>
    /// Receives one entry per operation that was run.
    /// </summary>
    void Write(Galnenex.Agent.Core.Models.ExecutionLogEntry entry);
}
