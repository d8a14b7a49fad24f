/*
 * Forwards a running server task's AI request to the server over the agent's connection and turns
 * the JSON reply into an answer. AskAsync takes the execution id from ExecutionScope, builds the
 * payload (fields mapped recursively, pictures as base64), sends it as a request event and waits
 * for the request's own timeout plus a margin. A reply without ok true, or without an answer
 * object, becomes an InvalidOperationException carrying the server's reason or error when one is
 * given.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// Asks the AI model the server is set up with: the server holds the model's keys and limits,
/// the agent only sends the request of the run and waits for the answer.
/// </summary>
public sealed class ServerAiClient(IServiceProvider services) : IAiClient
{
    public const string RequestEvent = "ai:request";

    // The server answers within the request's own timeout; the message still has to come back.
    private static readonly TimeSpan ReplyMargin = TimeSpan.FromSeconds(15);

    public async Task<AiAnswer> AskAsync(AiRequest request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Outside a server task there is no id, so this throws before any connection is looked up.
        var executionId = ExecutionScope.ExecutionId
            ?? throw new InvalidOperationException("The AI can only be asked while the agent runs a task from the server");
        // timeoutSeconds rounds up, e.g. 2.1 s is sent as 3.
        var payload = new
        {
            executionId,
            action = request.Action,
            prompt = request.Prompt,
            instructions = request.Instructions,
            fields = request.Fields.Select(Field).ToList(),
            categories = request.Categories,
            text = request.Text,
            source = request.Source,
            picture = Picture(request.Picture),
            morePictures = request.MorePictures.Select(Picture).ToList(),
            timeoutSeconds = (int)Math.Ceiling(timeout.TotalSeconds),
        };
        var connection = services.GetRequiredService<AgentConnection>();
        // With a 30 s timeout the agent waits up to 45 s; a null reply means nothing came back in
        // that time.
        var reply = await connection.RequestAsync(RequestEvent, payload, cancellationToken, timeout + ReplyMargin)
            ?? throw new InvalidOperationException($"The server did not answer within {timeout.TotalSeconds:0} s");
        // Only a JSON true passes: a missing ok or the string "true" fails.
        if (!(reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
            throw new InvalidOperationException(AgentConnection.ReadString(reply, "reason") ?? AgentConnection.ReadString(reply, "error") ?? "The AI request failed");
        if (!reply.TryGetProperty("answer", out var answer) || answer.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("The server's AI answer holds no answer");
        // A missing value, or one FromJson turns into null, gives an empty string.
        return new AiAnswer(AgentConnection.ReadString(answer, "model") ?? "unknown model",
            answer.TryGetProperty("value", out var value) ? JsonValues.FromJson(value) ?? string.Empty : string.Empty);
    }

    /// <summary>
    /// Table columns are mapped by this same method, so nested columns keep their shape.
    /// </summary>
    private static object Field(AiField field) => field.Columns is { } columns
        ? new { name = field.Name, type = field.Type, columns = columns.Select(Field).ToList() }
        : new { name = field.Name, type = field.Type };

    private static object? Picture(AiPicture? picture) =>
        picture is null ? null : new { contentType = picture.ContentType, data = Convert.ToBase64String(picture.Data) };
}
