/*
 * Sends human-task create, get and cancel requests over the agent's server connection and turns
 * each answer into a HumanTaskState. Every payload carries the current execution id, which
 * ExecutionId reads from ExecutionScope, so calls only work inside a server-run task. RequestAsync
 * sends on one event name and throws unless the reply has ok set to true, using the server's
 * reason when one is given. Parse then reads the reply's task object and fills defaults for
 * missing parts.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Makes human tasks server-hosted: creating one goes to the server, and the server shows it to the
/// assignees in the dashboard; the task then lives on the Melvedex server until somebody acts on it,
/// and the answer comes back over the agent's existing connection.
/// </summary>
public sealed class ServerHumanTaskClient : IHumanTaskClient
{
    /// <summary>
    /// All three actions share this event; the payload's action key tells them apart.
    /// </summary>
    public const string RequestEvent = "humantask:request";

    /// <summary>
    /// AgentConnection is looked up from this provider on each request, not at construction.
    /// </summary>
    private readonly IServiceProvider services;

    public ServerHumanTaskClient(IServiceProvider services) => this.services = services;

    public async Task<HumanTaskState> CreateAsync(HumanTaskRequest request, CancellationToken cancellationToken)
    {
        // These keys are added even when their values are null.
        var payload = new Dictionary<string, object?>
        {
            ["action"] = "create",
            ["executionId"] = ExecutionId(),
            ["title"] = request.Title,
            ["fields"] = request.Fields,
            ["outcomes"] = request.Outcomes,
            ["assignees"] = request.Assignees,
            ["cancelWithRun"] = request.CancelWithRun,
        };
        // Optional keys are added only when set, so the server sees them as absent rather than
        // null.
        if (request.Description is not null) payload["description"] = request.Description;
        if (request.Required is not null) payload["required"] = request.Required;
        if (request.ReadOnly is not null) payload["readonly"] = request.ReadOnly;
        if (request.Values is not null) payload["values"] = JsonValues.ToJson(request.Values);
        // A zero or negative timeout leaves the key out entirely, e.g. 0 sends no timeoutMinutes.
        if (request.TimeoutMinutes > 0) payload["timeoutMinutes"] = request.TimeoutMinutes;
        // The file bytes travel as base64 text, e.g. 3 bytes become 4 characters.
        if (request.File is { } file) payload["attachment"] = new { name = file.Name, contentType = file.ContentType, data = Convert.ToBase64String(file.Data) };

        var reply = await RequestAsync(payload, cancellationToken);
        return Parse(reply);
    }

    public async Task<HumanTaskState> GetAsync(int id, CancellationToken cancellationToken)
    {
        var reply = await RequestAsync(new { action = "get", executionId = ExecutionId(), id }, cancellationToken);
        return Parse(reply);
    }

    public async Task<HumanTaskState> CancelAsync(int id, CancellationToken cancellationToken)
    {
        var reply = await RequestAsync(new { action = "cancel", executionId = ExecutionId(), id }, cancellationToken);
        return Parse(reply);
    }

    private static string ExecutionId()
        => ExecutionScope.ExecutionId
           ?? throw new InvalidOperationException("Human tasks can only be used while the agent runs a task from the server");

    private async Task<JsonElement> RequestAsync(object payload, CancellationToken cancellationToken)
    {
        var connection = services.GetRequiredService<AgentConnection>();
        var reply = await connection.RequestAsync(RequestEvent, payload, cancellationToken)
                    ?? throw new InvalidOperationException("The human task request got no answer from the server (it may be an older version)");

        // A missing ok, ok set to false, or ok as the string "true" all count as failure.
        if (!(reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
        {
            var reason = reply.TryGetProperty("reason", out var r) ? r.GetString() : null;
            throw new InvalidOperationException(reason ?? "The human task request failed");
        }

        return reply; // {"ok":true,"task":{…}}
    }

    public static HumanTaskState Parse(JsonElement reply)
    {
        // GetProperty throws if the reply has no task object.
        var task = reply.GetProperty("task");

        // A missing or non-array fields value gives an empty list; an entry whose type is JSON
        // null gets "text".
        var fields = task.TryGetProperty("fields", out var f) && f.ValueKind == JsonValueKind.Array
            ? f.EnumerateArray().Select(field => new HumanTaskFieldInfo(
                field.GetProperty("name").GetString() ?? string.Empty,
                field.GetProperty("type").GetString() ?? "text")).ToList()
            : new List<HumanTaskFieldInfo>();

        Dictionary<string, object?>? result = null;
        if (task.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.Object)
        {
            // Keys compare case-insensitively, so "Approved" and "approved" name the same entry
            // and a later one overwrites an earlier one.
            result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in r.EnumerateObject()) result[prop.Name] = JsonValues.FromJson(prop.Value);
        }

        var completedAtText = Str("completedAt");
        // An unparseable or missing completedAt becomes null instead of throwing; parsing uses the
        // current culture.
        DateTimeOffset? completedAt = completedAtText is not null && DateTimeOffset.TryParse(completedAtText, out var at) ? at : null;

        // Status defaults to "Open" and title to empty when absent or not strings.
        return new HumanTaskState(
            task.GetProperty("id").GetInt32(),
            Str("title") ?? string.Empty,
            Str("status") ?? "Open",
            Str("outcome"),
            Str("completedBy"),
            completedAt,
            fields,
            result);

        // Only string-valued properties count; a number or null gives null.
        string? Str(string name) => task.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }
}
