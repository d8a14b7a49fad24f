using Microsoft.Extensions.Logging;

namespace Galnenex.Agent.Hosting.Triggers;

/// <summary>
/// A file trigger: fires once for every file that appears in its folder (config <c>folder</c>,
/// <c>filter</c>, default all files, and <c>subfolders</c>), when the file is no longer being
/// written. Files that came while the agent was not running fire when it starts again: what was
/// there before is known from the saved file list and the folder's watermark. A folder that is
/// not there is looked for again every <see cref="TriggerHost.FolderRetryInterval"/>.
/// </summary>
internal sealed class FolderWatcher : IDisposable
{
    private readonly TriggerHost _host;
    private readonly WatchedTrigger _trigger;
    private readonly string _folder;
    private readonly string _filter;
    private readonly bool _subfolders;
    private readonly object _gate = new();
    // Every file known in the folder, by full path, with its last write time (UTC ticks).
    private readonly Dictionary<string, long> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _waiting = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _stop = new();
    private FileSystemWatcher? _watcher;
    private Timer? _retry;

    public FolderWatcher(TriggerHost host, WatchedTrigger trigger)
    {
        _host = host;
        _trigger = trigger;
        _folder = Environment.ExpandEnvironmentVariables(trigger.Text("folder").Trim());
        _filter = trigger.Text("filter", "*") is { Length: > 0 } filter ? filter.Trim() : "*";
        _subfolders = trigger.Flag("subfolders");
        if (_folder.Length == 0) throw new InvalidOperationException("The file trigger names no folder");
        if (!TryStart())
        {
            host.Problem(trigger, $"The folder {_folder} is not there; the agent looks for it again every {host.FolderRetryInterval.TotalSeconds:0} s");
            _retry = new Timer(_ => Retry(), null, host.FolderRetryInterval, host.FolderRetryInterval);
        }
    }

    /// <summary>The watermark and file list are kept under the trigger's key: a changed folder or filter starts afresh.</summary>
    public string Key => _trigger.Key;

    public bool IsWatching => Volatile.Read(ref _watcher) is not null;

    /// <summary>Keeps the files known now, so a restart does not fire them again.</summary>
    public void SaveSnapshot()
    {
        Dictionary<string, long> files;
        lock (_gate) files = new Dictionary<string, long>(_known, StringComparer.OrdinalIgnoreCase);
        _host.WriteSnapshot(_trigger.Id, Key, files);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _retry?.Dispose();
        Interlocked.Exchange(ref _watcher, null)?.Dispose();
    }

    private void Retry()
    {
        if (_stop.IsCancellationRequested || IsWatching || !TryStart()) return;
        _retry?.Dispose();
        _host.Problem(_trigger, null);
    }

    private bool TryStart()
    {
        lock (_gate)
        {
            if (_stop.IsCancellationRequested || _watcher is not null) return _watcher is not null;
            if (!Directory.Exists(_folder)) return false;
            var watcher = _host.CreateFolderWatcher(_folder, _filter);
            watcher.IncludeSubdirectories = _subfolders;
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
            watcher.Created += (_, e) => Seen(e.FullPath);
            watcher.Renamed += (_, e) => Seen(e.FullPath);
            watcher.Changed += (_, e) => Seen(e.FullPath);
            watcher.Error += (_, e) => _host.Logger.LogWarning(e.GetException(), "Watching {Folder} missed changes", _folder);
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        CatchUp();
        return true;
    }

    // Files that are there now: those the saved list or the watermark already knew are not new;
    // the very first start only learns what is there.
    private void CatchUp()
    {
        var saved = _host.ReadSnapshot(_trigger.Id, Key);
        var watermark = _host.Watermark(Key);
        var current = Files();
        lock (_gate)
            foreach (var (path, written) in current)
            {
                var known = saved is not null ? saved.ContainsKey(path) : watermark is null || new DateTime(written, DateTimeKind.Utc) <= watermark;
                if (known) _known[path] = written;
            }
        if (saved is null && watermark is null) _host.Mark(Key);
        foreach (var path in current.Keys) Seen(path);
    }

    private Dictionary<string, long> Files()
    {
        var files = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = _subfolders };
            foreach (var file in new DirectoryInfo(_folder).EnumerateFiles(_filter, options))
                files[file.FullName] = file.LastWriteTimeUtc.Ticks;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _host.Logger.LogWarning(e, "The folder {Folder} could not be read", _folder);
        }
        return files;
    }

    // A file turned up (or changed while it is being written): once it can be opened it fires,
    // unless it was known already.
    private void Seen(string path)
    {
        lock (_gate)
        {
            if (_known.ContainsKey(path) || !_waiting.Add(path)) return;
        }
        _ = Task.Run(() => FireWhenReadyAsync(path));
    }

    private async Task FireWhenReadyAsync(string path)
    {
        try
        {
            var file = await WaitUntilReadyAsync(path);
            if (file is null) return;
            lock (_gate)
            {
                // Created and renamed both report the same file: it fires once.
                if (!_known.TryAdd(path, file.LastWriteTimeUtc.Ticks)) return;
            }
            await _host.FireAsync(_trigger, new Dictionary<string, object?>
            {
                ["Path"] = file.FullName, ["Name"] = file.Name, ["Folder"] = file.DirectoryName,
                ["Size"] = file.Length, ["Modified"] = file.LastWriteTime,
                ["Machine"] = Environment.MachineName, ["Time"] = DateTime.Now,
            });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _host.Logger.LogWarning(e, "The file {Path} of trigger {TriggerId} could not be handed on", path, _trigger.Id);
        }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_gate) _waiting.Remove(path);
        }
    }

    // The file once nobody writes it any more (it opens for reading without sharing write), or null
    // when it went away or is still open after FileReadyTimeout.
    private async Task<FileInfo?> WaitUntilReadyAsync(string path)
    {
        var giveUp = DateTime.UtcNow + _host.FileReadyTimeout;
        while (true)
        {
            _stop.Token.ThrowIfCancellationRequested();
            if (!File.Exists(path)) return null;
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                return new FileInfo(path);
            }
            catch (IOException) when (DateTime.UtcNow < giveUp) { }
            catch (IOException)
            {
                _host.Problem(_trigger, $"{Path.GetFileName(path)} was still being written after {_host.FileReadyTimeout.TotalMinutes:0.#} min; it is skipped");
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                _host.Problem(_trigger, $"The agent may not read {path}; it is skipped");
                return null;
            }
            await Task.Delay(500, _stop.Token);
        }
    }
}
