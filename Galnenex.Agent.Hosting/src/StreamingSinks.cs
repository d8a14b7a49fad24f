using System.Threading.Channels;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Sends what a run reports to the server as it happens, one event after another in the order
/// written. The engine writes without waiting; <see cref="CompleteAsync"/> waits until all of it
/// is sent (or could not be), so the run's end is reported last.
/// </summary>
public abstract class StreamingReporter
{
    private readonly Channel<object> _pending = Channel.CreateUnbounded<object>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _sending;

    protected StreamingReporter(IAgentChannel channel, string eventName)
    {
        _sending = Task.Run(async () =>
        {
            await foreach (var payload in _pending.Reader.ReadAllAsync())
                await channel.EmitAsync(eventName, payload, CancellationToken.None);
        });
    }

    protected void Send(object payload) => _pending.Writer.TryWrite(payload);

    /// <summary>Sends what is still waiting; nothing written afterwards is sent.</summary>
    public Task CompleteAsync()
    {
        _pending.Writer.TryComplete();
        return _sending;
    }
}

/// <summary>The run's log: <c>task:log</c> for the server, and the agent's own activity list.</summary>
public sealed class StreamingLogSink(IAgentChannel channel, string executionId, AgentActivityLog activity)
    : StreamingReporter(channel, AgentEvents.Log), IExecutionLogSink
{
    public void Write(ExecutionLogEntry entry)
    {
        activity.Add(entry.Level, entry.Message);
        Send(new
        {
            executionId,
            timestamp = entry.Timestamp,
            level = entry.Level.ToString(),
            message = entry.Message,
            line = entry.Line,
            commandType = entry.CommandType,
        });
    }
}

/// <summary>The run's timings (<c>task:performance</c>).</summary>
public sealed class StreamingPerformanceSink(IAgentChannel channel, string executionId)
    : StreamingReporter(channel, AgentEvents.Performance), IPerformanceSink
{
    public void Write(PerformanceEntry entry) => Send(new
    {
        executionId,
        line = entry.Line,
        startedAt = entry.StartedAt,
        completedAt = entry.CompletedAt,
        unitCount = entry.UnitCount,
        humanSeconds = entry.HumanSeconds,
        businessUnit = entry.BusinessUnit,
        succeeded = entry.Succeeded,
    });
}

/// <summary>Each element self-healing found in place of a lost one (<c>task:healing</c>).</summary>
public sealed class HealingReporter(IAgentChannel channel, string executionId)
    : StreamingReporter(channel, AgentEvents.Healing), IHealingSink
{
    public void Write(HealingEntry entry) => Send(new
    {
        executionId,
        commandId = entry.CommandId,
        line = entry.Line,
        kind = entry.Kind,
        original = entry.Original,
        healed = entry.Healed,
        score = entry.Score,
        properties = entry.Properties,
        used = entry.Used,
    });
}

/// <summary>How each element of the run was found (<c>task:elements</c>), for the element-health report.</summary>
public sealed class ElementHealthReporter(IAgentChannel channel, string executionId)
    : StreamingReporter(channel, AgentEvents.Elements), IElementHealthSink
{
    public void Write(ElementHealthEntry entry) => Send(new
    {
        executionId,
        commandId = entry.CommandId,
        line = entry.Line,
        kind = entry.Kind,
        outcome = entry.Outcome.ToString(),
        score = entry.Score,
        uses = entry.Uses,
    });
}

/// <summary>Where a debugged run stopped and when it goes on (<c>task:debug:state</c>), for the IDE.</summary>
public sealed class DebugStateReporter(IAgentChannel channel, string executionId)
    : StreamingReporter(channel, AgentEvents.DebugState)
{
    public void Paused(DebugPause pause) => Send(new
    {
        executionId,
        paused = true,
        reason = pause.Reason,
        commandId = pause.Command.Id,
        line = pause.Command.Line,
        commandType = pause.Command.Type,
        error = pause.Error,
        variables = JsonValues.ToJson(pause.Variables),
    });

    public void Resumed() => Send(new { executionId, paused = false });
}
