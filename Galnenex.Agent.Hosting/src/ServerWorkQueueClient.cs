using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Connects the robot code's "queue" helper to the Melvedex server's queue
/// workbench, so robot code uses the same API whether it runs on a developer machine or in production.
/// </summary>
/// <remarks>
/// The request goes over the agent's existing outbound connection (a `queue:request` event);
/// no listening port.
/// </remarks>
public sealed class ServerWorkQueueClient : IWorkQueueClient
{
    public const string RequestEvent = "queue:request";

    private readonly IServiceProvider services;

    public ServerWorkQueueClient(IServiceProvider services) => this.services = services;

    public async Task<(string? Id, bool Added)> AddAsync(string queue, object? data, string? reference, int priority, DateTimeOffset? due, CancellationToken cancellationToken)
    {
        // The due time is sent with a fixed invariant format that includes the offset, for example
        // "2024-05-01T09:30:00.000+02:00", so the machine's culture cannot change how it is
        // written.
        var dueWire = DueWire(due);
        // Every operation carries the run's execution id next to its own fields.
        var reply = await RequestAsync(new { operation = "add", executionId = ExecutionId(), queue, data = JsonValues.ToJson(data), reference, priority, dueAt = dueWire }, cancellationToken);
        // A missing "id" throws. "added" is true only when the server says so, and any other value
        // reads as false.
        return (reply.GetProperty("id").GetString() ?? string.Empty,
                reply.TryGetProperty("added", out var added) && added.ValueKind == JsonValueKind.True);
    }

    public async Task<WorkItem?> NextAsync(string queue, CancellationToken cancellationToken)
    {
        var reply = await RequestAsync(new { operation = "next", executionId = ExecutionId(), queue }, cancellationToken);
        // A missing item, or any non-object such as null, means the queue had nothing to hand out.
        if (!(reply.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.Object))
            return null; // empty queue: normal, no exception (can be done in a while cycle)

        var itemId = item.GetProperty("id").GetString() ?? string.Empty;
        var reference = item.TryGetProperty("reference", out var referenceElement) && referenceElement.ValueKind == JsonValueKind.String ? referenceElement.GetString() : null;
        var data = item.TryGetProperty("data", out var dataElement) ? JsonValues.FromJson(dataElement) : null;
        // Without a numeric attempt the item is treated as its first attempt, 1; without a numeric
        // priority it gets 0.
        var attempt = item.TryGetProperty("attempt", out var attemptElement) && attemptElement.ValueKind == JsonValueKind.Number ? attemptElement.GetInt32() : 1;
        var priority = item.TryGetProperty("priority", out var priorityElement) && priorityElement.ValueKind == JsonValueKind.Number ? priorityElement.GetInt32() : 0;
        // GetString throws if "status" is present but is neither a string nor null.
        var status = item.TryGetProperty("status", out var statusElement) ? statusElement.GetString() ?? "InProgress" : "InProgress";
        // dueAt comes back from the server as a date-time string; it is converted to local time.
        DateTime? dueAt = item.TryGetProperty("dueAt", out var dueAtElement) && dueAtElement.ValueKind == JsonValueKind.String
                          && DateTimeOffset.TryParse(dueAtElement.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
            ? when.LocalDateTime : null;
        return new WorkItem(itemId, reference, data, attempt, priority, status, dueAt);
    }

    /// <summary>
    /// The reply is discarded; only a failure, raised as an exception, reaches the caller.
    /// </summary>
    public Task CompleteAsync(string itemId, object? result = null, DateTimeOffset? due = null, CancellationToken cancellationToken = default)
        => RequestAsync(new { operation = "complete", executionId = ExecutionId(), itemId, result = JsonValues.ToJson(result), dueAt = DueWire(due) }, cancellationToken);

    public async Task<bool> FailAsync(string itemId, string reason, bool allowRetry, DateTimeOffset? due = null, CancellationToken cancellationToken = default)
    {
        var reply = await RequestAsync(new { operation = "fail", executionId = ExecutionId(), itemId, reason, allowRetry, dueAt = DueWire(due) }, cancellationToken);
        // True only when the server confirms that the item went back for another attempt.
        return reply.TryGetProperty("retried", out var retried) && retried.ValueKind == JsonValueKind.True;
    }

    public async Task<int> CountAsync(string queue, string? status, CancellationToken cancellationToken)
    {
        var reply = await RequestAsync(new { operation = "count", executionId = ExecutionId(), queue, status }, cancellationToken);
        // A missing or non-numeric count throws, unlike the other optional members, which fall
        // back to defaults.
        return reply.GetProperty("count").GetInt32();
    }

    private static string? DueWire(DateTimeOffset? due) => due?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    private static string ExecutionId()
        => ExecutionScope.ExecutionId ?? throw new InvalidOperationException("Work queues can only be used while the agent runs a task from the server");

    /// <summary>
    /// One request/response round trip over the agent's connection. Throws if the server gave no
    /// answer or the operation failed server-side.
    /// </summary>
    private async Task<JsonElement> RequestAsync(object payload, CancellationToken cancellationToken)
    {
        var connection = services.GetRequiredService<AgentConnection>();
        var reply = await connection.RequestAsync(RequestEvent, payload, cancellationToken)
                    ?? throw new InvalidOperationException("The queue operation got no answer from the server");

        if (!(reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
        {
            var reason = reply.TryGetProperty("reason", out var r) ? r.GetString() : null;
            throw new InvalidOperationException(reason ?? "The queue operation failed");
        }

        return reply;
    }
}
