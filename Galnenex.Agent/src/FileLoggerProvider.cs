using Galnenex.Agent.Hosting;

namespace Galnenex.Agent;

/// <summary>
/// Writes the Windows service log to one file per day under the data folder, and keeps two
/// weeks of them. Identical lines are not collapsed: every event is its own line.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private static readonly TimeSpan Retention = TimeSpan.FromDays(14);

    private readonly string _folder;
    private readonly object _gate = new();
    private string? _currentDay;

    public FileLoggerProvider(string folder)
    {
        _folder = folder;
        // The folder is compared after full-path resolution and without regard to case, because
        // Windows paths are not case-sensitive; only the shared default folder gets the protected
        // ACL.
        if (string.Equals(Path.GetFullPath(folder), Path.GetFullPath(DefaultFolder), StringComparison.OrdinalIgnoreCase))
        {
            // Logging must continue even when this process has no rights to adjust the ACL.
            try
            {
                MachineDataFolder.CreateProtected(folder);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
        // Reached for custom folders, or when protecting the default one failed; creating an
        // existing folder does nothing.
        Directory.CreateDirectory(folder);
    }

    /// <summary>C:\ProgramData\Melvedex\logs: the same folder for the service and the agent console.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melvedex", "logs");

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        // Local time sets both the timestamp and the file name, so a day boundary is local
        // midnight.
        var now = DateTime.Now;
        // Only the last segment of the category is kept, for example
        // "Galnenex.Agent.Updates.AgentUpdater" becomes "AgentUpdater".
        var text = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{Short(level)}] {category.Split('.')[^1]}: {message}";
        if (exception is not null)
        {
            text += Environment.NewLine + exception;
        }

        lock (_gate)
        {
            try
            {
                var day = now.ToString("yyyyMMdd");
                // Old files are pruned once per day change, and on the first write after startup,
                // not on every line.
                if (day != _currentDay)
                {
                    _currentDay = day;
                    DeleteOldFiles(now);
                }

                // Appending inside the lock keeps lines from concurrent loggers whole and in
                // order.
                File.AppendAllText(Path.Combine(_folder, $"agent-service-{day}.log"), text + Environment.NewLine);
            }
            catch (IOException)
            {
                // Losing a log line is better than crashing the service over a full disk.
            }
        }
    }

    private void DeleteOldFiles(DateTime now)
    {
        foreach (var file in Directory.EnumerateFiles(_folder, "agent-service-*.log"))
        {
            // Age is measured by last write time, so a file untouched for more than 14 days is
            // removed, for example one last written 15 days ago.
            if (now - File.GetLastWriteTime(file) > Retention)
            {
                File.Delete(file);
            }
        }
    }

    private static string Short(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        _ => "CRT",
    };

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace are dropped, so mirrored Debug activity never reaches the file.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                provider.Write(logLevel, category, formatter(state, exception), exception);
            }
        }
    }
}
