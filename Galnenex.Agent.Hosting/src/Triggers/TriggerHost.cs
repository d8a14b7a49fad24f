using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Triggers;

namespace Galnenex.Agent.Hosting.Triggers;

/// <summary>
/// Keeps the server's list of triggers watched: file folders, mailboxes, and
/// key combinations. Every fired event is remembered on disk until the server
/// answers, and folder files are fired once -- the files seen are remembered
/// across restarts.
/// </summary>
public sealed class TriggerHost : IDisposable
{
    /// <summary>
    /// Builds the host but watches nothing until Apply is called; both timers start right away,
    /// though the retry pass does nothing before the first Apply.
    /// </summary>
    public TriggerHost(ITriggerServer server, AgentActivityLog activity, ILogger<TriggerHost> logger,
        IHotkeyRegistry? hotkeys = null, MailCheck? mailCheck = null)
    {
        _server = server;
        _activity = activity;
        _logger = logger;
        _hotkeys = hotkeys;
        // Without an injected check, mailbox triggers use MailTriggerCheck.RunAsync; a caller can
        // pass its own delegate of the same MailCheck shape.
        _mailCheck = mailCheck ?? (MailCheck)MailTriggerCheck.RunAsync;
        // Every 15 seconds, first after 15, queued events are resent; the task is discarded, so
        // the timer never waits for a pass to end.
        _retry = new Timer(_ => _ = SendPendingAsync(), null,
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        // Once a minute every folder that is being watched gets a fresh watermark and a saved file
        // list.
        _marks = new Timer(_ => MarkWatchedFolders(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>How long a file may still be open before this agent stops waiting for it.</summary>
    public TimeSpan FileReadyTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>How often a file trigger whose folder is missing tries again.</summary>
    public TimeSpan FolderRetryInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Creates the watcher for a folder and file filter.</summary>
    public Func<string, string, FileSystemWatcher> CreateFolderWatcher { get; init; } =
        (folder, filter) => new FileSystemWatcher(folder, filter);

    /// <summary>Where pending events and folder watermarks are kept between restarts.</summary>
    public string? StateFolder { get; init; }

    /// <summary>
    /// Callers may pass this as StateFolder; when StateFolder stays null nothing is read from or
    /// written to disk.
    /// </summary>
    public static string DefaultStateFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melvedex", "triggers");

    /// <summary>Events that have not reached the server yet.</summary>
    public int Pending => _pending.Count;

    /// <summary>Sends events waiting for the server.</summary>
    public Task FlushAsync() => SendPendingAsync();

    public IReadOnlyCollection<int> Watched
    {
        // Returns a copy of the trigger ids taken under _gate, so callers can enumerate it while
        // Apply changes the set.
        get { lock (_gate) return [.. _watchers.Keys]; }
    }

    /// <summary>
    /// Makes the watched set match <paramref name="triggers"/>: changes to a
    /// trigger restart it, missing ones are dropped, new ones start.
    /// </summary>
    public void Apply(IReadOnlyList<WatchedTrigger> triggers)
    {
        lock (_gate)
        {
            // Pending events and watermarks come from disk only on the first call, so queued
            // events exist before any watcher can fire.
            LoadState();
            // Duplicate ids make ToDictionary throw an ArgumentException before any watcher is
            // touched.
            var desired = triggers.ToDictionary(trigger => trigger.Id);
            foreach (var (id, entry) in _watchers.ToList())
            {
                var (key, _, watcher) = entry;
                // A trigger is stopped when it left the list or its Key changed; for example, if
                // trigger 7 comes back with a new Key it is disposed here and started again by the
                // loop below.
                if (!desired.TryGetValue(id, out var now) || now.Key != key)
                {
                    watcher.Dispose();
                    _watchers.Remove(id);
                }
            }

            // Watermarks are kept by Key, not by id, so a trigger whose Key changed also loses its
            // old watermark here.
            var keys = triggers.Select(trigger => trigger.Key).ToHashSet();
            foreach (var key in _watermarks.Keys.Where(key => !keys.Contains(key)).ToList())
                _watermarks.TryRemove(key, out _);

            foreach (var trigger in triggers)
            {
                // Triggers still running unchanged are left alone; one that failed to start
                // earlier is not in _watchers, so each Apply tries it again.
                if (_watchers.ContainsKey(trigger.Id)) continue;
                try
                {
                    _watchers[trigger.Id] = (trigger.Key, trigger, Start(trigger));
                    _activity.Add(ExecutionLogLevel.Info, $"Watching trigger '{trigger.Name}' ({trigger.Type})");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Trigger {TriggerId} could not start", trigger.Id);
                    // The failure goes to the activity log and to the server, and the remaining
                    // triggers still start.
                    Problem(trigger, ex.Message);
                }
            }

            // Saved after pruning so the file no longer holds watermarks of dropped triggers.
            SaveWatermarks();
            // Only file triggers keep a folder list on disk; lists of all other ids are deleted.
            DeleteSnapshotsExcept(triggers.Where(trigger => trigger.Type == "file").Select(trigger => trigger.Id).ToHashSet());
        }
        // From now on the retry timer may resend queued events, whose triggers can be found in
        // _watchers.
        _synced = true;
    }

    /// <summary>
    /// A missing or non-array "triggers" yields an empty list; each item needs an Int32 "id" and a
    /// "type", or the JsonElement accessors throw, while "name" falls back to empty and "config" to
    /// a default JsonElement.
    /// </summary>
    public static IReadOnlyList<WatchedTrigger> Parse(JsonElement payload)
    {
        if (!payload.TryGetProperty("triggers", out var items) || items.ValueKind != JsonValueKind.Array)
            return [];
        // Config is cloned so it stays readable after the caller's JsonDocument is disposed.
        return items.EnumerateArray().Select(item => new WatchedTrigger(
            item.GetProperty("id").GetInt32(),
            item.GetProperty("type").GetString() ?? string.Empty,
            item.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
            item.TryGetProperty("config", out var config) ? config.Clone() : default)).ToList();
    }

    /// <summary>
    /// Unknown types throw, and Apply turns the exception into a reported problem.
    /// </summary>
    private IDisposable Start(WatchedTrigger trigger) => trigger.Type switch
    {
        "file" => new FolderWatcher(this, trigger),
        "mail" => new MailboxWatcher(this, trigger),
        "hotkey" => StartHotkey(trigger),
        _ => throw new InvalidOperationException($"This agent does not know '{trigger.Type}' triggers; update it"),
    };

    private IDisposable StartHotkey(WatchedTrigger trigger)
    {
        // The parser returns null and fills problem with the reason, which becomes the exception
        // text.
        var hotkey = HotkeyParser.Parse(trigger.Text("keys", ""), out var problem)
            ?? throw new InvalidOperationException(problem);
        // Checked after parsing, so a badly written combination is reported even on a machine
        // without the tray app.
        if (_hotkeys is null)
            throw new InvalidOperationException("Key combinations need the Melvedex Agent tray app on the machine");

        var registration = _hotkeys.Register(hotkey, () => FireAsync(trigger, new Dictionary<string, object?>
        {
            ["Keys"] = hotkey.Text, ["Machine"] = Environment.MachineName,
            ["UserName"] = Environment.UserName, ["Time"] = DateTime.Now,
        }), out problem);
        // A null registration means the combination was not granted; problem holds the reason
        // given by the registry.
        if (registration is null)
            throw new InvalidOperationException($"Windows did not give the key combination {hotkey.Text} to the agent: {problem}");
        // A null message reports to the server with no activity entry.
        Problem(trigger, null);
        return registration;
    }

    /// <summary>
    /// A failed send is queued with its eventId and first time, so a later resend reuses the same
    /// eventId and the one-hour limit counts from the first firing.
    /// </summary>
    internal async Task FireAsync(WatchedTrigger trigger, Dictionary<string, object?> data,
        DateTimeOffset? at = null, string? eventId = null)
    {
        // Fresh events get a 32-character hex id; resent ones keep the id they had.
        eventId ??= Guid.NewGuid().ToString("N");
        TriggerFireReply? reply;
        try { reply = await _server.FireAsync(trigger.Id, eventId, data, CancellationToken.None); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Trigger {TriggerId} event could not be sent", trigger.Id);
            reply = null;
        }

        // Both a thrown exception and a null reply count as not delivered.
        if (reply is null)
        {
            // At most 500 events wait; each queued event rewrites the whole pending file.
            if (_pending.Count < PendingMax)
            {
                _pending.Enqueue(new PendingEvent(trigger.Id, eventId, data, at ?? DateTimeOffset.Now));
                SavePending();
            }
            else
            {
                _logger.LogWarning("Trigger {TriggerId} event dropped: {PendingMax} events are already waiting for the server",
                    trigger.Id, PendingMax);
            }
            return;
        }

        // Logged as Info only when Ok is true and Status is not "Failed"; for example Ok with
        // Status "Started" and ExecutionId 42 gives "Trigger 'X': started (execution 42)".
        _activity.Add(reply.Ok && reply.Status != "Failed" ? ExecutionLogLevel.Info : ExecutionLogLevel.Warning,
            reply.Ok
                ? $"Trigger '{trigger.Name}': {reply.Status?.ToLowerInvariant()}{(reply.ExecutionId is null ? "" : " (execution " + reply.ExecutionId + ")")}"
                : $"Trigger '{trigger.Name}' did not start: {reply.Reason}");
    }

    /// <summary>
    /// Sends a checked event without keeping it: a mail that could not be sent
    /// now is skipped, so mail from days ago never arrives later all at once.
    /// </summary>
    internal async Task<bool> TryFireAsync(WatchedTrigger trigger, Dictionary<string, object?> data)
    {
        // A mail with Id 123 in folder Inbox gets the event id "mail:Inbox:123"; mail without an
        // Id gets a random one.
        var id = data.TryGetValue("Id", out var mailId) && mailId is not null
            ? $"mail:{data.GetValueOrDefault("Folder")}:{mailId}"
            : Guid.NewGuid().ToString("N");
        // Long ids are hashed: "mail:" plus 64 hex characters of the SHA-256 gives 69 characters.
        if (id.Length > 100) id = "mail:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
        TriggerFireReply? reply;
        try { reply = await _server.FireAsync(trigger.Id, id, data, CancellationToken.None); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Trigger {TriggerId} event could not be sent", trigger.Id);
            return false;
        }
        // Unlike FireAsync, nothing is queued; false lets the caller know the mail was not
        // delivered.
        if (reply is null) return false;
        _activity.Add(reply.Ok ? ExecutionLogLevel.Info : ExecutionLogLevel.Warning, reply.Ok
            ? $"Trigger '{trigger.Name}': {reply.Status?.ToLowerInvariant()}"
            : $"Trigger '{trigger.Name}' did not start: {reply.Reason}");
        return true;
    }

    /// <summary>
    /// Resends queued events one at a time; each failure puts the event back through FireAsync.
    /// </summary>
    private async Task SendPendingAsync()
    {
        // Nothing is sent before the first Apply, since queued events need their trigger from
        // _watchers.
        if (!_synced || _pending.IsEmpty) return;
        // The count is taken first, so events re-queued during this pass are not tried again in
        // the same pass.
        var count = _pending.Count;
        for (var i = 0; i < count && _pending.TryDequeue(out var item); i++)
        {
            WatchedTrigger? trigger;
            // An event whose trigger is no longer watched is dropped.
            lock (_gate) trigger = _watchers.TryGetValue(item.TriggerId, out var entry) ? entry.Trigger : null;
            if (trigger is null) continue;
            // Events older than PendingLimit, one hour, are dropped instead of sent.
            if (DateTimeOffset.Now - item.At > PendingLimit)
            {
                _logger.LogWarning("Trigger {TriggerId} event dropped: the server could not be reached for an hour", item.TriggerId);
                continue;
            }
            await FireAsync(trigger, item.Data, item.At, item.EventId);
        }
        // Saves the queue once more so dropped and delivered events leave the file.
        SavePending();
    }

    private void LoadState()
    {
        // _loaded is set before the StateFolder check, so the load is tried once even when there
        // is no folder.
        if (_loaded) return;
        _loaded = true;
        if (StateFolder is null) return;
        // Take keeps the queue within PendingMax when events were already queued before loading.
        foreach (var item in (Read<List<StoredEvent>>(PendingFile) ?? [])
            .Take(PendingMax - _pending.Count))
        {
            _pending.Enqueue(new PendingEvent(item.TriggerId, item.EventId, JsonValues.RecordFromJson(item.Data), item.At));
        }
        // TryAdd lets values already in memory win over stored ones; stored times came from
        // DateTime.UtcNow, so their Kind is set back to Utc.
        foreach (var (key, value) in Read<Dictionary<string, DateTime>>(WatermarkFile) ?? [])
            _watermarks.TryAdd(key, DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }

    /// <summary>
    /// Each event's data is turned into a JsonElement so the record can be written as plain JSON.
    /// </summary>
    private void SavePending() => Write(PendingFile, _pending.Select(item =>
        new StoredEvent(item.TriggerId, item.EventId, JsonSerializer.SerializeToElement(JsonValues.ToJson(item.Data)), item.At)).ToList());

    private void SaveWatermarks() => Write(WatermarkFile, new Dictionary<string, DateTime>(_watermarks));

    /// <summary>
    /// Trigger 12 uses "folder-12.json", the name DeleteSnapshotsExcept parses back to 12.
    /// </summary>
    private static string SnapshotFile(int triggerId) => $"folder-{triggerId}.json";

    /// <summary>Files the folder watcher saw before; null when there are none.</summary>
    internal Dictionary<string, long>? ReadSnapshot(int triggerId, string key)
    {
        if (StateFolder is null) return null;
        var snapshot = Read<FolderSnapshot>(SnapshotFile(triggerId));
        // A list saved under another Key is ignored, so a changed trigger starts without the old
        // file list; the copy compares names ignoring case.
        return snapshot?.Key == key && snapshot.Files is not null
            ? new Dictionary<string, long>(snapshot.Files, StringComparer.OrdinalIgnoreCase)
            : null;
    }

    internal void WriteSnapshot(int triggerId, string key, Dictionary<string, long> files) =>
        Write(SnapshotFile(triggerId), new FolderSnapshot(key, files));

    /// <summary>Removes the file lists of folder triggers that are no longer watched.</summary>
    private void DeleteSnapshotsExcept(IReadOnlyCollection<int> triggerIds)
    {
        if (StateFolder is null || !Directory.Exists(StateFolder)) return;
        try
        {
            foreach (var path in Directory.EnumerateFiles(StateFolder, "folder-*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                // "folder-12" yields 12; names whose rest is not a number are left alone.
                if (int.TryParse(name["folder-".Length..], out var id) && !triggerIds.Contains(id))
                    File.Delete(path);
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Old folder lists could not be removed"); }
    }

    /// <summary>
    /// Null when the key was never marked or was pruned by Apply.
    /// </summary>
    internal DateTime? Watermark(string key) => _watermarks.TryGetValue(key, out var value) ? value : null;

    /// <summary>Notes that every folder-file up to now was already known.</summary>
    internal void Mark(string key)
    {
        // Each call rewrites the whole watermark file.
        _watermarks[key] = DateTime.UtcNow;
        SaveWatermarks();
    }

    /// <summary>
    /// Marks every watched folder as seen up to now and saves its file list,
    /// so that after a restart each new file fires exactly once.
    /// </summary>
    private void MarkWatchedFolders()
    {
        List<FolderWatcher> folders;
        lock (_gate)
            folders = _watchers.Values.Select(entry => entry.Watcher).OfType<FolderWatcher>().Where(folder => folder.IsWatching).ToList();
        // With no folder watching, neither file is rewritten.
        if (folders.Count == 0) return;
        var now = DateTime.UtcNow;
        // All folders get the same timestamp, taken before their lists are saved.
        foreach (var folder in folders) _watermarks[folder.Key] = now;
        SaveWatermarks();
        foreach (var folder in folders) folder.SaveSnapshot();
    }

    /// <summary>
    /// Returns default when the file is missing or cannot be read or parsed; callers only call it
    /// once StateFolder is set.
    /// </summary>
    private T? Read<T>(string name)
    {
        var path = Path.Combine(StateFolder!, name);
        try
        {
            string text;
            // FileGate is static, so reads and writes of every TriggerHost in the process never
            // overlap.
            lock (FileGate)
            {
                if (!File.Exists(path)) return default;
                text = File.ReadAllText(path);
            }
            // Parsing happens outside the lock, so other file access waits only for the read
            // itself.
            return JsonSerializer.Deserialize<T>(text);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Trigger state {Path} could not be read; it is ignored", path); return default; }
    }

    private void Write<T>(string name, T value)
    {
        // Without StateFolder, state lives only in memory.
        if (StateFolder is null) return;
        var path = Path.Combine(StateFolder, name);
        try
        {
            lock (FileGate)
            {
                Directory.CreateDirectory(StateFolder);
                // The text goes to a temporary file that is then moved over the real one, so a
                // reader never finds a half-written file.
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(value));
                File.Move(temporary, path, overwrite: true);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Trigger state {Path} could not be saved", path); }
    }

    /// <summary>
    /// A null message reports no problem to the server and writes nothing to the activity log.
    /// </summary>
    internal void Problem(WatchedTrigger trigger, string? message)
    {
        if (message is not null) _activity.Add(ExecutionLogLevel.Warning, $"Trigger '{trigger.Name}': {message}");
        // Sent in the background; a failed report is only logged at Debug.
        _ = _server.ReportProblemAsync(trigger.Id, message, CancellationToken.None).ContinueWith(
            task => _logger.LogDebug(task.Exception, "Reporting a trigger problem failed"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    internal Task<CredentialSecret> MailCredentialAsync(WatchedTrigger trigger, CancellationToken cancellationToken) =>
        _server.MailCredentialAsync(trigger.Id, cancellationToken);

    internal MailCheck MailCheck => _mailCheck;
    internal ILogger Logger => _logger;

    /// <summary>
    /// Stops the timers first, then saves folder state while the watchers are still running, then
    /// stops them.
    /// </summary>
    public void Dispose()
    {
        _retry.Dispose();
        _marks.Dispose();
        // Called before the watchers are disposed, because it only saves folders that are still
        // watching.
        MarkWatchedFolders();
        lock (_gate)
        {
            foreach (var (_, _, watcher) in _watchers.Values) watcher.Dispose();
            _watchers.Clear();
        }
        // Only a host that loaded its state saves the queue, so one never applied does not
        // overwrite the stored file with an empty queue.
        if (_loaded) SavePending();
    }

    private readonly ITriggerServer _server;
    private readonly AgentActivityLog _activity;
    private readonly ILogger<TriggerHost> _logger;
    private readonly IHotkeyRegistry? _hotkeys;
    private readonly MailCheck _mailCheck;
    private readonly Timer _retry;
    private readonly Timer _marks;
    private bool _loaded;
    /// <summary>
    /// Written by Apply and read on the retry timer's thread.
    /// </summary>
    private volatile bool _synced;
    private readonly object _gate = new();
    /// <summary>
    /// Key is kept beside each watcher so Apply can tell when a trigger changed.
    /// </summary>
    private readonly Dictionary<int, (string Key, WatchedTrigger Trigger, IDisposable Watcher)> _watchers = [];
    private readonly ConcurrentQueue<PendingEvent> _pending = new();
    /// <summary>
    /// Written from the mark timer and from Mark outside _gate, hence a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _watermarks = new();
    private const int PendingMax = 500;
    private const string PendingFile = "pending-events.json";
    private const string WatermarkFile = "folder-watermarks.json";
    private static readonly TimeSpan PendingLimit = TimeSpan.FromHours(1);
    private static readonly object FileGate = new();

    /// <summary>
    /// The disk form of a pending event, with its data as a JsonElement.
    /// </summary>
    private sealed record StoredEvent(int TriggerId, string EventId, JsonElement Data, DateTimeOffset At);

    /// <summary>File names in a folder the last time it was looked at, between restarts.</summary>
    private sealed record FolderSnapshot(string Key, Dictionary<string, long> Files);
}
