using System.Collections.Concurrent;
using System.Text.Json;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.Hosting.Triggers;
using Galnenex.Agent.Tests.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galnenex.Agent.Tests.Agent;

public sealed class WorkerTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("agent-worker").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>The console lines of the Worker, as the console run prints them.</summary>
    sealed class Lines : ILoggerProvider, ILogger
    {
        public ConcurrentQueue<string> All { get; } = new();
        /// <summary>
        /// Only the Worker's category is recorded. Every other category goes to NullLogger, so the
        /// queue holds just the lines the console run shows for the Worker.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => categoryName == typeof(Worker).FullName ? this : Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            All.Enqueue($"{logLevel}: {formatter(state, exception)}");
        public void Dispose() { }
    }

    /// <summary>The console run as Program.cs builds it, stopped (as by Ctrl+C) once <paramref name="until"/> is printed.</summary>
    async Task<Lines> RunAsync(AgentSettingsStore store, string until)
    {
        var lines = new Lines();
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders().AddProvider(lines);
        builder.Services.AddTask1AgentHost(store);
        // TriggerHost is registered after AddTask1AgentHost so that this registration wins when it
        // is resolved. Its state then stays under the temporary root, which Dispose deletes.
        builder.Services.AddSingleton(provider => new TriggerHost(
            provider.GetRequiredService<ITriggerServer>(), provider.GetRequiredService<AgentActivityLog>(),
            provider.GetRequiredService<ILogger<TriggerHost>>(), provider.GetService<IHotkeyRegistry>())
        {
            StateFolder = Path.Combine(_root, "triggers"),
        });
        builder.Services.AddHostedService<Worker>();
        using var host = builder.Build();
        await host.StartAsync();
        await AgentUnderTest.WaitUntilAsync(() => lines.All.Any(line => line.Contains(until)), 30, until);
        // Stopping is bounded to 20 seconds, so a shutdown that hangs fails the test instead of
        // blocking it.
        await host.StopAsync().WaitAsync(TimeSpan.FromSeconds(20));
        // A stopped host must leave the connection Stopped, not just quiet.
        Assert.Equal(ConnectionState.Stopped, host.Services.GetRequiredService<AgentConnection>().State);
        return lines;
    }

    [Fact]
    public async Task Console_run_reports_incomplete_settings_with_their_file_and_prints_a_run_and_its_result()
    {
        await using var server = await StandInServer.StartAsync("--task", Path.Combine(StandInServer.Root, "Galnenex.Agent", "hello-task.json"));
        var file = Path.Combine(_root, "agent.json");
        File.WriteAllText(file, JsonSerializer.Serialize(new { ServerUrl = server.Url, AgentName = "worker-test" }));

        // The file has no registration token, so the run only reports incomplete settings and
        // names the file to edit.
        var incomplete = await RunAsync(new AgentSettingsStore(file), "incomplete");
        Assert.Contains($"Error: Agent settings are incomplete (Enter the server URL, agent name and registration token in Settings). Edit {file}", incomplete.All);

        // The token goes in as the README's start does it: through the command line into the file.
        Assert.Equal(0, Galnenex.Agent.CommandLine.AgentCommandLine.Run(["configure", "--settings", file, "--token", "token"]));
        var run = await RunAsync(new AgentSettingsStore(file), "completed");
        Assert.Contains($"Information: Connected to {server.Url} as 'worker-test'", run.All);
        Assert.Contains(run.All, line => line.StartsWith("Information: Running 'hello' (execution "));
        Assert.Contains("Information: Hello, Ada Lovelace", run.All);
        Assert.Contains("Information: 'hello' completed", run.All);
        // The server side must also record the run as Completed, not only the agent's log.
        var complete = await server.WaitForAsync("task:complete");
        Assert.Equal("Completed", complete.GetProperty("status").GetString());
    }
}
