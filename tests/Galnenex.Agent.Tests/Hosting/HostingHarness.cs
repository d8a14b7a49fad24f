/*
 * StandInServer runs a node script: each line on its standard output is a JSON event, and its
 * standard error gives notes and the port it listens on. EmitAsync writes emit requests to its
 * standard input and polls the events for the matching ack. AgentUnderTest builds the host with
 * AddTask1AgentHost from a settings file in a temp folder, using GivenIdentity for the token and a
 * trigger state folder of its own. It then starts the connection, and WaitUntilAsync polls until a
 * condition holds. Disposal stops the connection, then the host, then deletes the folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.Hosting.Triggers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galnenex.Agent.Tests.Hosting;

/// <summary>The stand-in server (stubs/server) on 127.0.0.1, with every event the agent sent.</summary>
internal sealed class StandInServer : IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Every event the agent sent, in arrival order; tests read this queue and never clear it.
    /// </summary>
    private readonly ConcurrentQueue<(string Event, JsonElement Data)> _events = new();
    /// <summary>
    /// Completed by the first standard error line that holds the address. Continuations run
    /// asynchronously, so StartAsync does not resume on the error reader's thread.
    /// </summary>
    private readonly TaskCompletionSource<int> _port = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentQueue<string> _notes = new();
    /// <summary>
    /// 0 until disposed and 1 after; set atomically in DisposeAsync.
    /// </summary>
    private int _disposed;

    private StandInServer(Process process) => _process = process;

    public int Port { get; private set; }

    public string Url => $"http://127.0.0.1:{Port}";

    public IEnumerable<string> Notes => _notes;

    public static string Root { get; } = FindRoot();

    /// <summary>Starts the stand-in with these arguments (a --port 0 is added when none is given).</summary>
    public static async Task<StandInServer> StartAsync(params string[] arguments)
    {
        // Redirecting the streams requires UseShellExecute false.
        var start = new ProcessStartInfo("node") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(Root, "stubs", "server", "server.js"));
        // Port 0 leaves the choice to the system, so the real port must be read from the server's
        // output.
        if (!arguments.Contains("--port")) { start.ArgumentList.Add("--port"); start.ArgumentList.Add("0"); }
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var server = new StandInServer(Process.Start(start)!);
        // Data is cloned because the JsonDocument it belongs to is disposed when the handler
        // returns.
        server._process.OutputDataReceived += (_, line) =>
        {
            if (string.IsNullOrWhiteSpace(line.Data)) return;
            using var json = JsonDocument.Parse(line.Data);
            server._events.Enqueue((json.RootElement.GetProperty("event").GetString()!, json.RootElement.GetProperty("data").Clone()));
        };
        server._process.ErrorDataReceived += (_, line) =>
        {
            if (line.Data is null) return;
            server._notes.Enqueue(line.Data);
            var at = line.Data.IndexOf("127.0.0.1:", StringComparison.Ordinal);
            if (at >= 0 && int.TryParse(new string(line.Data[(at + 10)..].TakeWhile(char.IsDigit).ToArray()), out var port))
                server._port.TrySetResult(port);
        };
        // Reading starts only after both handlers are attached, so no line is missed.
        server._process.BeginOutputReadLine();
        server._process.BeginErrorReadLine();
        // Throws TimeoutException if the port doesn't appear within 20 s.
        server.Port = await server._port.Task.WaitAsync(TimeSpan.FromSeconds(20));
        return server;
    }

    /// <summary>Has the stand-in send this event to the agent; the agent's ack comes back as "ack:EVENT".</summary>
    public async Task<JsonElement> EmitAsync(string name, object data, int seconds = 30)
    {
        // Acks are counted before sending, so an earlier ack for the same event isn't taken as
        // this one's answer; index 'acks' is then the first new ack.
        var acks = Events("ack:" + name).Count;
        await _process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { emit = name, data }));
        await _process.StandardInput.FlushAsync();
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (Events("ack:" + name).Count == acks)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"The agent did not answer {name}");
            await Task.Delay(50);
        }
        return Events("ack:" + name)[acks];
    }

    /// <summary>
    /// A snapshot copy, so callers can index it while events keep arriving.
    /// </summary>
    public IReadOnlyList<JsonElement> Events(string name) => [.. _events.Where(e => e.Event == name).Select(e => e.Data)];

    /// <summary>The first event of that name (matching <paramref name="match"/>) the agent sent.</summary>
    public async Task<JsonElement> WaitForAsync(string name, Func<JsonElement, bool>? match = null, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // Scans from the start each time, so it returns the earliest match, including events
            // sent before the call.
            foreach (var (eventName, data) in _events)
                if (eventName == name && (match is null || match(data))) return data;
            await Task.Delay(50);
        }
        throw new TimeoutException($"The agent sent no {name} within {seconds} s; it sent: {string.Join(", ", _events.Select(e => e.Event))}");
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose finds 1 and returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // The process is killed, then awaited so it has exited before Dispose.
        if (!_process.HasExited) _process.Kill();
        await _process.WaitForExitAsync();
        _process.Dispose();
    }

    private static string FindRoot()
    {
        // Walks up from the test binaries to the first folder that holds the server script.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "server", "server.js"))) return folder.FullName;
        throw new InvalidOperationException("The repository root (stubs/server/server.js) was not found");
    }
}

/// <summary>The identity the settings store reads (a token needs DPAPI in the plain file, which Linux has not).</summary>
internal sealed class GivenIdentity(string token) : IAgentIdentityStore
{
    public string Secret { get; private set; } = string.Empty;

    /// <summary>
    /// The machine key is "TEST" plus the token, which is why the server's note shows "machineKey
    /// TESTright-token".
    /// </summary>
    public AgentIdentity Load() => new("TEST" + token, token, Secret);

    public void StoreSecret(string secret) => Secret = secret;
}

/// <summary>The agent as the programs build it (AddTask1AgentHost), in a folder of its own.</summary>
internal sealed class AgentUnderTest : IAsyncDisposable
{
    private readonly IHost _host;

    private AgentUnderTest(IHost host, string folder) { _host = host; Folder = folder; }

    public string Folder { get; }

    public IServiceProvider Services => _host.Services;

    public AgentConnection Connection => Services.GetRequiredService<AgentConnection>();

    /// <summary>
    /// With connect false the host runs but the connection is left for the test to start.
    /// </summary>
    public static async Task<AgentUnderTest> StartAsync(string serverUrl, string token = "token", Action<IServiceCollection>? configure = null, bool connect = true)
    {
        var folder = Directory.CreateTempSubdirectory("agent-host").FullName;
        var settings = Path.Combine(folder, "agent.json");
        // Only the server URL and the name "test-agent" are written; the identity comes from
        // GivenIdentity.
        File.WriteAllText(settings, JsonSerializer.Serialize(new { ServerUrl = serverUrl, AgentName = "test-agent" }));
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddTask1AgentHost(new AgentSettingsStore(settings, DataProtectionScope.CurrentUser, new GivenIdentity(token)));
        // The trigger state goes to the test's folder instead of the user's profile.
        builder.Services.AddSingleton(provider => new TriggerHost(
            provider.GetRequiredService<ITriggerServer>(), provider.GetRequiredService<AgentActivityLog>(),
            provider.GetRequiredService<ILogger<TriggerHost>>(), provider.GetService<IHotkeyRegistry>())
        {
            StateFolder = Path.Combine(folder, "triggers"),
        });
        // Runs after the host's own registrations, so for a single-service lookup the test's
        // registration is resolved, like the TriggerHost above.
        configure?.Invoke(builder.Services);
        var host = builder.Build();
        await host.StartAsync();
        var agent = new AgentUnderTest(host, folder);
        // The connection starts only after the host is running.
        if (connect) await agent.Connection.StartAsync();
        return agent;
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 20, string? what = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before any delay, so one that already holds returns at once.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Waited in vain for " + (what ?? "the agent"));
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The connection stops before the host that owns it, and the folder is deleted last; if it
        // can't be removed, it is left behind rather than failing the test.
        await Connection.StopAsync();
        await _host.StopAsync();
        _host.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
