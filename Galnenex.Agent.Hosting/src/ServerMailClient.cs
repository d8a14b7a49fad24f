using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Sends the current run's mail through the Melvedex server, which holds the mail settings (SMTP
/// connectors under Integrations). Works only while the agent runs a task from the server — the task
/// uses the connector(s) assigned to it, falling back to the server's application settings.
/// </summary>
public sealed class ServerMailClient : IServerMail
{
    public const string SendEvent = "mail:send";

    private readonly IServiceProvider services;

    public ServerMailClient(IServiceProvider services) => this.services = services;

    public async Task<string> SendAsync(ServerMailMessage message, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The run check happens before the connection is resolved, so nothing is sent outside a
        // server run.
        var executionId = ExecutionScope.ExecutionId
                          ?? throw new InvalidOperationException("Sending mail with the server's mail settings works only while the agent runs a task from the server; give --smtp to send directly");

        var connection = services.GetRequiredService<AgentConnection>();
        var payload = new Dictionary<string, object?>
        {
            ["executionId"] = executionId,
            ["from"] = string.IsNullOrWhiteSpace(message.From) ? null : message.From,
            ["to"] = message.To,
            ["cc"] = message.Cc.Count == 0 ? null : message.Cc,
            ["bcc"] = message.Bcc.Count == 0 ? null : message.Bcc,
            ["replyTo"] = message.ReplyTo.Count == 0 ? null : message.ReplyTo,
            ["subject"] = message.Subject,
            ["body"] = message.Body,
            ["html"] = message.Html,
            ["priority"] = message.Priority,
            ["attachments"] = message.Attachments.Count == 0 ? null
                : message.Attachments.Select(file => new { name = file.Name, data = Convert.ToBase64String(file.Data) }).ToList(),
        };
        // Nulls are stripped after the dictionary is built, so empty lists and an empty sender
        // never reach the server. ToList copies the keys first, because removing entries while
        // enumerating the dictionary would throw.
        foreach (var key in payload.Where(entry => entry.Value is null).Select(entry => entry.Key).ToList()) payload.Remove(key);

        // The answer is the server's verdict on the SMTP relay (or its rule denial);
        // anything but an ok is a failure the task can catch.
        var reply = await connection.RequestAsync(SendEvent, payload, cancellationToken, timeout: timeout)
                    ?? throw new InvalidOperationException($"The Melvedex server did not confirm the mail within {timeout.TotalSeconds:0} s (or could not be reached)");

        if (!(reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
        {
            var reason = reply.TryGetProperty("reason", out var r) ? r.GetString() : null;
            throw new InvalidOperationException(reason ?? "The mail could not be sent");
        }

        // A missing or null "server" value falls back to a generic label; a non-string value
        // throws in GetString.
        return reply.TryGetProperty("server", out var relay) ? relay.GetString() ?? "the Melvedex server" : "the Melvedex server"; // "OPS-PC via mail.example.com:587"
    }
}
