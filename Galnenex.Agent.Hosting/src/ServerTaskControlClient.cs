using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Start/stop/kill other tasks remotely: the request goes over the agent's existing connection to
/// the server, which issues a command that reaches the agent where the tasks actually run.
/// </summary>
public sealed class ServerTaskControlClient : ITaskControlClient
{
    private readonly IServiceProvider services;

    public ServerTaskControlClient(IServiceProvider services) => this.services = services;

    public async Task<int> ControlAsync(TaskControlAction action, string task, string? message, CancellationToken cancellationToken)
    {
        var executionId = ExecutionScope.ExecutionId
                          ?? throw new InvalidOperationException("Other tasks can only be controlled while the agent runs a task from the server");

        var connection = services.GetRequiredService<AgentConnection>();
        // The action travels in lower case, so for example Kill becomes "kill".
        var reply = await connection.RequestAsync(AgentEvents.Control,
            new { executionId, action = action.ToString().ToLowerInvariant(), task, message }, cancellationToken)
            ?? throw new InvalidOperationException("The server did not answer (it may be an older version)");

        if (reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return reply.TryGetProperty("count", out var count) && count.ValueKind == JsonValueKind.Number ? count.GetInt32() : 0;

        // A "reason" that is JSON null gives the generic message; a reason of any other non-string
        // type throws in GetString.
        throw new InvalidOperationException(reply.TryGetProperty("reason", out var r) ? r.GetString() ?? "The request failed" : "The request failed");
    }
}
