/*
 * Describes the triggers watched on this machine, parses the key combinations a hotkey trigger
 * waits for, and talks to the server about triggers. A watched trigger carries its server-sent
 * JSON config and reads typed settings from it, giving a fallback when a setting is missing or has
 * the wrong JSON kind. The parser turns text into the modifier bit flags and virtual-key code a
 * global hotkey registration needs. The server client sends fire, credential and problem requests
 * over the agent connection and turns the JSON answers into typed replies or exceptions.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Automation.Web;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Execution;

namespace Galnenex.Agent.Hosting.Triggers;

/// <summary>One trigger watched on this machine, as the server describes it.</summary>
public sealed record WatchedTrigger(int Id, string Type, string Name, System.Text.Json.JsonElement Config)
{
    /// <summary>Changes when the trigger or what it waits for changes.</summary>
    public string Key => $"{Id}:{Type}:{Config.GetRawText()}";

    /// <summary>
    /// Any mismatch gives the fallback: a config that is not an object, a missing property, or a
    /// non-string value such as 5.
    /// </summary>
    public string Text(string name, string fallback = "") =>
        Config.ValueKind == System.Text.Json.JsonValueKind.Object
            && Config.TryGetProperty(name, out var part)
            && part.ValueKind == System.Text.Json.JsonValueKind.String
                ? part.GetString() ?? fallback
                : fallback;

    /// <summary>
    /// True only for a JSON true; the string "true" or the number 1 gives false.
    /// </summary>
    public bool Flag(string name) =>
        Config.ValueKind == System.Text.Json.JsonValueKind.Object
        && Config.TryGetProperty(name, out var part)
        && part.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// A JSON number that does not fit an int, such as 2.5, makes GetInt32 throw rather than return
    /// the fallback.
    /// </summary>
    public int Number(string name, int fallback) =>
        Config.ValueKind == System.Text.Json.JsonValueKind.Object
            && Config.TryGetProperty(name, out var part)
            && part.ValueKind == System.Text.Json.JsonValueKind.Number
                ? part.GetInt32()
                : fallback;
}

/// <summary>
/// A key combination, held as the virtual-key code and modifier flags the
/// operating system's global hotkey call expects.
/// </summary>
public sealed record Hotkey(uint Modifiers, uint VirtualKey, string Text);

/// <summary>Reads a key combination such as "Ctrl+Shift+F9".</summary>
public static class HotkeyParser
{
    /// <summary>
    /// Bit flags that are ORed together, so Ctrl+Shift gives 0x6.
    /// </summary>
    public const uint Alt = 0x1, Control = 0x2, Shift = 0x4, Windows = 0x8;

    private static readonly Dictionary<string, uint> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SPACE"] = 0x20, ["ENTER"] = 0x0D, ["TAB"] = 0x09, ["ESC"] = 0x1B,
        ["INSERT"] = 0x2D, ["DELETE"] = 0x2E, ["HOME"] = 0x24, ["END"] = 0x23,
        ["PAGEUP"] = 0x21, ["PAGEDOWN"] = 0x22, ["UP"] = 0x26, ["DOWN"] = 0x28,
        ["LEFT"] = 0x25, ["RIGHT"] = 0x27, ["PAUSE"] = 0x13, ["PRINTSCREEN"] = 0x2C,
    };

    public static Hotkey? Parse(string text, out string? error)
    {
        error = null;
        // Trimming and dropping empty entries turns "ctrl + f9" into ["ctrl", "f9"]; an input of
        // only spaces and pluses leaves nothing and is rejected.
        var parts = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            error = "No key combination";
            return null;
        }

        uint modifiers = 0;
        // Every part but the last is a modifier; repeating one just sets the same bit again.
        foreach (var part in parts[..^1])
        {
            var flag = part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => Control,
                "alt" => Alt,
                "shift" => Shift,
                "win" or "windows" => Windows,
                _ => 0u,
            };
            if (flag == 0)
            {
                error = $"Unknown modifier '{part}'";
                return null;
            }
            modifiers |= flag;
        }

        // The last part is the key, so "Ctrl+" leaves "CTRL" as the key, and that fails as an
        // unknown key.
        var key = parts[^1].ToUpperInvariant();
        uint virtualKey;
        // After uppercasing, a lone letter or digit is its own code: "a" becomes 'A', which is
        // 0x41.
        if (key.Length == 1 && (char.IsAsciiLetterOrDigit(key[0])))
        {
            virtualKey = key[0];
        }
        else if (key.StartsWith('F') && int.TryParse(key[1..], out var function) && function is >= 1 and <= 24)
        {
            // F1 to F24 are consecutive codes, so F9 gives 0x70 + 8 = 0x78; a bare "F" fails to
            // parse and falls through to the named keys.
            virtualKey = 0x70u + (uint)(function - 1);
        }
        else if (key.StartsWith("NUMPAD", StringComparison.Ordinal) && key.Length == 7 && char.IsDigit(key[6]))
        {
            // NUMPAD0 to NUMPAD9 are consecutive, so NUMPAD5 gives 0x60 + 5 = 0x65.
            virtualKey = 0x60u + (uint)(key[6] - '0');
        }
        else if (!NamedKeys.TryGetValue(key, out virtualKey))
        {
            error = $"Unknown key '{parts[^1]}'";
            return null;
        }

        // The text keeps each part's own case but drops spaces, so "ctrl + f9" is stored as
        // "ctrl+f9".
        return new Hotkey(modifiers, virtualKey, string.Join('+', parts));
    }
}

/// <summary>
/// Asks the server about a trigger over the agent's own connection, and waits
/// for the answer the way any other service does.
/// </summary>
public sealed class ServerTriggerServer : ITriggerServer
{
    public const string FireEvent = "trigger:fire";
    public const string CredentialEvent = "trigger:credential";
    public const string ProblemEvent = "trigger:problem";
    public const string SyncEvent = "triggers:sync";

    private readonly IServiceProvider services;

    public ServerTriggerServer(IServiceProvider services)
    {
        this.services = services;
    }

    /// <summary>
    /// Resolved on every use rather than in the constructor, so the connection is looked up only
    /// when a request is made.
    /// </summary>
    private AgentConnection Connection => services.GetRequiredService<AgentConnection>();

    public async Task<TriggerFireReply?> FireAsync(
        int triggerId, string eventId, Dictionary<string, object?> data, CancellationToken cancellationToken)
    {
        var answer = await Connection.RequestAsync(
            ServerTriggerServer.FireEvent,
            new { triggerId, eventId, data = JsonValues.ToJson(data) }, cancellationToken);
        // No answer gives null, so callers can tell a missing answer apart from a refusal.
        if (answer is null)
        {
            return null;
        }

        // Ok holds only for a JSON true; each text field is null when it is absent or not a
        // string.
        return new TriggerFireReply(
            answer.Value.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True,
            Text(answer.Value, "status"), Text(answer.Value, "executionId"), Text(answer.Value, "reason"));
    }

    public async Task<CredentialSecret> MailCredentialAsync(int triggerId, CancellationToken cancellationToken)
    {
        // Unlike firing, a missing answer here is an error.
        var answer = await Connection.RequestAsync(
            ServerTriggerServer.CredentialEvent, new { triggerId }, cancellationToken)
            ?? throw new InvalidOperationException("The server did not answer the credential request");
        if (answer.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            // GetProperty throws if an ok answer lacks either field.
            return new CredentialSecret(answer.GetProperty("username").GetString() ?? string.Empty,
                answer.GetProperty("password").GetString() ?? string.Empty);
        }

        var why = answer.TryGetProperty("reason", out var reason) ? reason.GetString() : null;
        throw new InvalidOperationException(why ?? "The credential could not be read");
    }

    /// <summary>
    /// The server's answer is awaited but not used.
    /// </summary>
    public async Task ReportProblemAsync(int triggerId, string? message, CancellationToken cancellationToken) =>
        await Connection.RequestAsync(
            ServerTriggerServer.ProblemEvent, new { triggerId, message }, cancellationToken);

    private static string? Text(System.Text.Json.JsonElement answer, string name) =>
        answer.TryGetProperty(name, out var part) && part.ValueKind == System.Text.Json.JsonValueKind.String ? part.GetString() : null;
}

/// <summary>The server's answer to a fired trigger.</summary>
public sealed record TriggerFireReply(bool Ok, string? Status, string? ExecutionId, string? Reason);

/// <summary>One event waiting to reach the server, with where it came from
/// and when it happened.</summary>
internal sealed record PendingEvent(int TriggerId, string EventId, Dictionary<string, object?> Data, DateTimeOffset At);
