using System.Text.Json;

namespace Galnenex.ServerHost;

/// <summary>
/// Writes rotated JSON-lines log files and prunes old ones: one file per day,
/// fourteen days kept.
/// </summary>
public sealed class ServerLog(ServerLayout layout)
{
    public const int RetentionDays = 14;

    readonly object _gate = new();
    DateOnly _cleanedOn;

    public void Write(string line)
    {
        // Local date, so files roll over at local midnight; the same date names the file and
        // drives the daily cleanup.
        var today = DateOnly.FromDateTime(DateTime.Now);

        // Stdout and stderr events arrive on separate threads; the lock keeps appends and cleanup
        // from interleaving.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(layout.LogDir);
                File.AppendAllText(Path.Combine(layout.LogDir, $"server-{today:yyyyMMdd}.log"), line + Environment.NewLine);

                // Cleanup runs at most once per day per process, on the first write of that day.
                if (_cleanedOn != today)
                {
                    _cleanedOn = today;
                    DeleteOldFiles();
                }
            }
            catch (IOException)
            {
                // Logging must never take the server down with it.
            }
        }
    }

    /// <summary>Writes a line in the same JSON shape the server uses for its own services.</summary>
    public void Host(string message, string level = "info")
    {
        var entry = new
        {
            level,
            timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            @event = "service",
            message,
        };

        Write(JsonSerializer.Serialize(entry));
    }

    void DeleteOldFiles()
    {
        // Ages are taken from last-write time, not the date in the name, so a file written to
        // within 14 days is kept.
        var cutoff = DateTime.Now.AddDays(-RetentionDays);

        foreach (var file in Directory.EnumerateFiles(layout.LogDir, "server-*.log"))
        {
            if (File.GetLastWriteTime(file) < cutoff)
            {
                File.Delete(file);
            }
        }
    }
}
