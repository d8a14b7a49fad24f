using Microsoft.Extensions.Logging;

namespace Galnenex.Agent.Tests.Agent;

public sealed class FileLoggerProviderTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("agent-logs").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Writes_one_file_a_day_without_debug_lines_and_prunes_files_older_than_two_weeks()
    {
        var folder = Path.Combine(_root, "logs");
        Directory.CreateDirectory(folder);
        var old = Path.Combine(folder, "agent-service-20000101.log");
        var recent = Path.Combine(folder, "agent-service-20000102.log");
        var other = Path.Combine(folder, "agent-update-1.2.3.log");
        File.WriteAllText(old, "x");
        File.WriteAllText(recent, "x");
        File.WriteAllText(other, "x");
        // Pruning goes by last write time and by name. An agent-service log 15 days old is
        // removed, one 13 days old is kept, and the update log survives at 30 days because its
        // name is not an agent-service one.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-13));
        File.SetLastWriteTime(other, DateTime.Now.AddDays(-30));

        // The minimum level lets Debug through, so the missing Debug line is the provider's own
        // filter.
        using (var factory = LoggerFactory.Create(logging => logging
            .SetMinimumLevel(LogLevel.Trace)
            .AddProvider(new FileLoggerProvider(folder))))
        {
            var logger = factory.CreateLogger("Galnenex.Agent.Updates.AgentUpdater");
            logger.LogDebug("not kept");
            logger.LogInformation("Updating the agent from {Current} to {Version}", "1.2.0", "1.2.1");
            logger.LogError(new InvalidDataException("bad package"), "Update failed");
        }

        // Each line holds a millisecond timestamp, a three-letter level and the category cut down
        // to its last segment. The exception text follows the message line.
        var lines = File.ReadAllLines(Path.Combine(folder, $"agent-service-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[INF\] AgentUpdater: Updating the agent from 1.2.0 to 1.2.1$", lines[0]);
        Assert.EndsWith("[ERR] AgentUpdater: Update failed", lines[1]);
        Assert.Contains(lines, line => line.Contains("InvalidDataException: bad package"));
        Assert.DoesNotContain(lines, line => line.Contains("not kept"));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.True(File.Exists(other));
    }
}
