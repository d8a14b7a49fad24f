/*
 * Tests the server host outside a service. ServerLayout names a node command, an entry script and
 * folders under a temporary root. ServerLog writes daily JSON-lines logs and prunes old ones.
 * NodeServerService runs the entry script and restarts it with a growing delay each time it exits.
 */
using System.Text.Json;
using Galnenex.ServerHost;

namespace Galnenex.Agent.Tests.ServerHost;

public sealed class ServerHostTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("serverhost").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    ServerLayout Layout(string entryScript = "index.js") =>
        new("node", Path.Combine(_root, entryScript), Path.Combine(_root, "web"), Path.Combine(_root, "data"), 3999);

    [Fact]
    public void ServerLog_writes_daily_json_lines_and_prunes_files_older_than_fourteen_days()
    {
        var layout = Layout();
        Directory.CreateDirectory(layout.LogDir);
        var old = Path.Combine(layout.LogDir, "server-20000101.log");
        var recent = Path.Combine(layout.LogDir, "server-20000102.log");
        File.WriteAllText(old, "x");
        File.WriteAllText(recent, "x");
        // Ages of 15 and 13 days fall on either side of the 14-day limit, so only the older file
        // is pruned by the write below.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-13));

        new ServerLog(layout).Host("hello", "warn");

        // The daily file name is "server-" followed by today's local date in yyyyMMdd form.
        var today = Path.Combine(layout.LogDir, $"server-{DateTime.Now:yyyyMMdd}.log");
        // Single proves that the call wrote exactly one line to a new daily file.
        using var line = JsonDocument.Parse(File.ReadAllLines(today).Single());
        Assert.Equal("warn", line.RootElement.GetProperty("level").GetString());
        Assert.Equal("service", line.RootElement.GetProperty("event").GetString());
        Assert.Equal("hello", line.RootElement.GetProperty("message").GetString());
        Assert.True(line.RootElement.GetProperty("timestamp").GetInt64() > 0);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public async Task NodeServerService_restarts_a_server_that_exits_and_logs_the_backoff()
    {
        var layout = Layout();
        // The script exits at once with code 3, so every start is followed by a restart.
        File.WriteAllText(layout.EntryScript, "process.exit(3);");
        var service = new NodeServerService(layout, new ServerLog(layout));

        await service.StartAsync(CancellationToken.None);
        var log = Path.Combine(layout.LogDir, $"server-{DateTime.Now:yyyyMMdd}.log");
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // Polls the log for up to 20 seconds until the second backoff message appears.
        while (DateTime.UtcNow < deadline && !(File.Exists(log) && File.ReadAllText(log).Contains("restarting in 5 s")))
        {
            await Task.Delay(100);
        }
        await service.StopAsync(CancellationToken.None);

        var text = File.ReadAllText(log);
        // The first restart waits 2 s and the next one 5 s, so the delay grows between restarts.
        Assert.Contains("The server stopped unexpectedly (exit code 3); restarting in 2 s", text);
        Assert.Contains("restarting in 5 s", text);
        // Splitting on "Server started" gives at least three parts when the text holds two or more
        // starts.
        Assert.True(text.Split("Server started").Length >= 3);
    }
}
