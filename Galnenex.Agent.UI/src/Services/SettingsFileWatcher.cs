using System.IO;
using System.Text.Json;
using System.Windows;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// Follows the machine-wide settings file, which the elevated settings editor, an administrator or
/// the agent's command line may change while this tray runs, and applies what changed.
/// </summary>
public sealed class SettingsFileWatcher(AgentSettingsStore store, AgentConnection connection, AgentActivityLog activity) : IDisposable
{
    /// <summary>Editors write a file in several steps; it is read once it has been quiet this long.</summary>
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);

    private FileSystemWatcher? _watcher;
    private Timer? _reload;

    public void Start()
    {
        var folder = Path.GetDirectoryName(store.FilePath)!;
        // Without the folder there is no installation to follow; the service creates it.
        if (!Directory.Exists(folder))
        {
            return;
        }

        _reload = new Timer(_ => _ = ReloadAsync(), null, Timeout.Infinite, Timeout.Infinite);
        _watcher = new FileSystemWatcher(folder, Path.GetFileName(store.FilePath))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
        };
        _watcher.Changed += (_, _) => Schedule();
        _watcher.Created += (_, _) => Schedule();
        _watcher.Renamed += (_, _) => Schedule();
        _watcher.EnableRaisingEvents = true;
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _reload?.Dispose();
    }

    private void Schedule() => _reload?.Change(Quiet, Timeout.InfiniteTimeSpan);

    private async Task ReloadAsync()
    {
        try
        {
            // The unattended flag is the one display setting this tray acts on; it belongs to the UI
            // thread, where RobotSession made its request at startup.
            if (await connection.ReloadSettingsAsync() && System.Windows.Application.Current?.Dispatcher is { } dispatcher)
            {
                await dispatcher.InvokeAsync(() => RobotSession.Apply(connection.Settings.Unattended));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            activity.Add(ExecutionLogLevel.Warning, "The changed settings could not be read: " + exception.Message);
        }
    }
}
