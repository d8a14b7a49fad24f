using Microsoft.Extensions.Logging;
using SocketIOClient;
using SocketIOClient.Common;
using SocketIOClient.Common.Messages;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Interop;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Hosting.Triggers;

namespace Galnenex.Agent.Hosting;

// Maintains the Socket.IO connection to the Melvedex server: connect, register, then serve
// task:execute / task:cancel and send heartbeats.
public sealed partial class AgentConnection : IAgentChannel, IAsyncDisposable
{
    // The version this agent copy reports to the server.
    public static string AgentVersion { get; } =
        typeof(AgentConnection).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(30);
    private readonly AgentSettingsStore _store;
    private readonly ExecutionHost _host;
    private readonly TriggerHost? _triggers;
    private readonly ISapGui? _sap;
    private readonly WebCaptureBridge _webCapture;
    private readonly IDesktopElementPicker? _desktopPicker;
    private readonly IDesktopRecorder? _desktopRecorder;
    private readonly IWebExplorerFactory? _explorers;
    // The web explorer in a session on this agent (start → act → end); at most one session at a time.
    private readonly SemaphoreSlim _explorationGate = new(1, 1);
    private (string SessionId, IWebExplorer Explorer)? _exploration;
    private readonly IPathPicker? _pathPicker;
    private readonly object _recordingGate = new();
    private RecordingSession? _recording;
    private sealed class RecordingSession
    {
        public RecordingSession(string captureId, nint editorWindow) { CaptureId = captureId; EditorWindow = editorWindow; }
        public string CaptureId { get; }
        public nint EditorWindow { get; }
        // The desktop recorder (null when there is no desktop, or the recorder could not start).
        public IDesktopRecording? Desktop { get; set; }
        // True while the browser extension is sending us what it sees in Chrome.
        public volatile bool Web;
        // A recording stops once on its own (left the site, Chrome closed) and again on purpose (Stop
        // pressed / a new session replaces this one); the recorded steps must be delivered only once.
        private int _ended;
        public bool TryEnd() => Interlocked.Exchange(ref _ended, 1) == 0;
    }
    private readonly object _pickGate = new();
    private DesktopPick? _desktopPick;
    // The web editor's own window while a web capture is running, so it comes back to front with the result.
    private nint _webEditorWindow;
    // One file dialog may be open at a time (0 free, 1 a dialog is open on the agent machine).
    private int _pathPickOpen;
    private readonly IDesktopAutomationFactory? _desktop;
    // While a web capture may begin on the desktop, the pointer is watched for an element inside a
    // browser window; one watch at a time.
    private readonly object _browserUiGate = new();
    private (string CaptureId, CancellationTokenSource Cancel)? _browserUiWatch;
    private readonly AgentActivityLog _activity;
    private readonly ILogger<AgentConnection> _logger;
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private CancellationTokenSource? _stop;
    private Task _loop = Task.CompletedTask;
    private SocketIOClient.SocketIO? _client;
    private volatile string? _approval;
    // The state the connection log talks about last; approving does not reconnect, so log it here.
    private readonly object _approvalGate = new();
    private string? _announcedApproval;
    public AgentConnection(AgentSettingsStore store, ExecutionHost host, WebCaptureBridge webCapture,
        AgentActivityLog activity, ILogger<AgentConnection> logger, IDesktopElementPicker? desktopPicker = null,
        Galnenex.Agent.Core.Interfaces.IDesktopAutomationFactory? desktop = null, IPathPicker? pathPicker = null,
        IDesktopRecorder? desktopRecorder = null, IWebExplorerFactory? explorers = null, TriggerHost? triggers = null,
        ISapGui? sap = null)
    {
        _sap = sap;
        _triggers = triggers;
        _explorers = explorers;
        _desktopRecorder = desktopRecorder;
        _pathPicker = pathPicker;
        _desktop = desktop;
        _store = store;
        _host = host;
        _webCapture = webCapture;
        _desktopPicker = desktopPicker;
        _activity = activity;
        _logger = logger;
        Settings = store.Load();
        // The captured page is in front in the user's Chrome; bring the window that captured to the
        // front too, so the picked element is visible in context (title from the capturing tab).
        webCapture.TabFocused += (_, title) => _ = BringWindowToFrontAsync(
            new Galnenex.Agent.Core.Interfaces.WindowQuery(null, title + "*", null));
        webCapture.CaptureFinished += result =>
        {
            // A click-to-record session ends the same way a step capture does, but its result is a
            // list of steps for step mode to fill in rather than one element for a target.
            var session = CurrentRecording(result.CaptureId);
            if (session is not null)
            {
                OnBrowserRecordingEnded(session, result);
                return;
            }
            StopBrowserUiWatch(result.CaptureId);
            if (result.Status is "captured" or "cancelled")
                Galnenex.Agent.Core.Interop.Foreground.Bring(Interlocked.Exchange(ref _webEditorWindow, 0));
            // A capture that started on the desktop (the browser is no target of the node): its
            // result is a desktop element, like the ones the desktop capture mode produces.
            var element = result.DesktopElement;
            object payload = element is null
                ? new { captureId = result.CaptureId, status = result.Status, element = result.Element, steps = result.Steps, message = result.Message }
                : new { captureId = result.CaptureId, status = result.Status, element, message = result.Message };
            _ = EmitAsync(AgentEvents.CaptureWebResult, payload, CancellationToken.None);
        };
    }
    public event Action? Changed;
    public AgentSettings Settings { get; private set; }
    public ConnectionState State { get; private set; }
    public string? LastError { get; private set; }
    public DateTimeOffset? NextRetryAt { get; private set; }
    public int FailedAttempts { get; private set; }
    public async Task StartAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            await StopCoreAsync();
            if (!Settings.IsComplete)
            {
                SetState(ConnectionState.Stopped, Settings.IdentityError ?? "Enter the server URL, agent name and registration token in Settings");
                return;
            }
            _stop = new CancellationTokenSource();
            _loop = Task.Run(() => RunAsync(_stop.Token));
        }
        finally { _lifecycle.Release(); }
    }
    // Saves new settings and restarts the connection with them (used by the settings window).
    public async Task ApplySettingsAsync(AgentSettings settings)
    {
        _store.Save(settings);
        Settings = settings.Clone();
        _activity.Add(ExecutionLogLevel.Info, "Settings saved");
        await StartAsync();
    }

    // Re-reads the saved settings (someone edited the file by hand, or the local CLI changed them).
    // When the connection details changed, the connection is restarted with them, as for a save from
    // the window. Returns whether the display-only settings changed: the tray window must follow.
    public async Task<bool> ReloadSettingsAsync()
    {
        var saved = _store.Load();
        var connectionChanged = !saved.SameConnectionAs(Settings);
        var displayChanged = connectionChanged || saved.Unattended != Settings.Unattended || saved.StartWithWindows != Settings.StartWithWindows;
        Settings = saved;
        if (connectionChanged)
        {
            _activity.Add(ExecutionLogLevel.Info, "Settings were changed; reconnecting");
            await StartAsync();
        }
        return displayChanged;
    }
    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            await StopCoreAsync();
            SetState(ConnectionState.Stopped, null);
        }
        finally { _lifecycle.Release(); }
    }
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        await EndExplorationAsync(null);
        _lifecycle.Dispose();
    }

    // The agent's half of exploration: start a fresh session or apply one action to the session
    // the server is holding.
    private async Task<object> ExploreAsync(JsonElement request, bool start)
    {
        var sessionId = request.TryGetProperty("sessionId", out var sid) ? sid.GetString() : null;
        if (sessionId is null) return new { ok = false, error = "No exploration id" };
        if (_explorers is null || _desktopPicker is null)
            return new { ok = false, error = "Exploring needs the Melvedex Agent tray app (the Windows service has no desktop)" };
        await _explorationGate.WaitAsync();
        try
        {
            string observation;
            if (start)
            {
                if (_host.Current is not null)
                    return new { ok = false, error = "The agent is running a task; try again when it is done" };
                if (_exploration is { } previous) await previous.Explorer.DisposeAsync();
                var explorer = _explorers.Create();
                _exploration = (sessionId, explorer);
                _activity.Add(ExecutionLogLevel.Info, "The AI task generator is exploring a web page in a browser here");
                var screenshot = request.TryGetProperty("screenshot", out var sc) && sc.ValueKind == JsonValueKind.True;
                observation = await explorer.StartAsync(request.GetProperty("url").GetString() ?? "about:blank", screenshot, CancellationToken.None);
            }
            else
            {
                if (_exploration is not { } current || current.SessionId != sessionId)
                    return new { ok = false, error = "This exploration has ended on the agent" };
                observation = await current.Explorer.ActAsync(request.GetProperty("action").GetRawText(), CancellationToken.None);
            }
            return new { ok = true, value = JsonDocument.Parse(observation).RootElement };
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Exploration step failed");
            return new { ok = false, error = e.Message.Split('\n')[0] };
        }
        finally { _explorationGate.Release(); }
    }
    private async Task EndExplorationAsync(string? sessionId)
    {
        await _explorationGate.WaitAsync();
        try
        {
            if (_exploration is not { } current || (sessionId is not null && current.SessionId != sessionId)) return;
            _exploration = null;
            try { await current.Explorer.DisposeAsync(); } catch (Exception e) { _logger.LogWarning(e, "Closing the exploration browser failed"); }
        }
        finally { _explorationGate.Release(); }
    }
    // Emits an event that the server acknowledges with one value; returns that value, or
    // null when there is no connection or the server did not answer in time.
    public async Task<JsonElement?> RequestAsync(string eventName, object payload, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        var socket = _client;
        if (socket is null || !socket.Connected) return null;
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await socket.EmitAsync(eventName, new[] { payload }, ack =>
            {
                reply.TrySetResult(ack.GetValue<JsonElement>(0));
                return Task.CompletedTask;
            }, cancellationToken);
            return await reply.Task.WaitAsync(timeout ?? AckTimeout, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(e, "Request {Event} failed", eventName);
            return null;
        }
    }
    public async Task<bool> EmitAsync(string eventName, object payload, CancellationToken cancellationToken)
    {
        var socket = _client;
        if (socket is null || !socket.Connected) return false;
        // Fire-and-forget with a delivery acknowledgement so the agent knows the event reached the server.
        var acknowledged = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await socket.EmitAsync(eventName, new[] { payload }, ack =>
            {
                acknowledged.TrySetResult(true);
                return Task.CompletedTask;
            }, cancellationToken);
            return await acknowledged.Task.WaitAsync(AckTimeout, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(e, "Could not send {Event}", eventName);
            return false;
        }
    }
    private async Task StopCoreAsync()
    {
        if (_stop is null) return;
        await _stop.CancelAsync();
        try { await _loop; }
        catch (OperationCanceledException) { /* expected */ }
        _stop.Dispose();
        _stop = null;
    }
    private async Task RunAsync(CancellationToken stop)
    {
        var failures = 0;
        string? reportedRefusal = null;
        while (!stop.IsCancellationRequested)
        {
            var connected = false;
            try
            {
                connected = await ConnectAndServeAsync(stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Connection attempt failed");
                SetState(ConnectionState.Disconnected, LastError ?? e.Message);
            }
            // A successful connection resets the failure count; otherwise back off.
            failures = connected ? 1 : failures + 1;
            // A server that refuses this agent will keep refusing: say so once, and settle into the
            // refusal pace instead.
            var refused = !connected && ReconnectPolicy.IsPermanentRefusal(LastError);
            var delay = refused
                ? ReconnectPolicy.RefusedDelay
                : ReconnectPolicy.DelayFor(failures) + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 500));
            if (refused && LastError != reportedRefusal)
            {
                reportedRefusal = LastError;
                _activity.Add(ExecutionLogLevel.Error, "The server refused this agent: " + LastError + ". " + ReconnectPolicy.AdviceFor(LastError));
            }
            else if (!refused)
            {
                reportedRefusal = null;
                _activity.Add(ExecutionLogLevel.Debug, $"Reconnecting in {delay.TotalSeconds:0} s (attempt {failures + 1})");
            }
            SetState(refused ? ConnectionState.Refused : ConnectionState.Disconnected, LastError, failures, DateTimeOffset.Now + delay);
            await Task.Delay(delay, stop);
        }
    }
    public static Dictionary<string, object?> HandshakeAuth(AgentSettings settings, bool canExplore)
    {
        var auth = new Dictionary<string, object?>
        {
            ["machineKey"] = settings.MachineKey,
            ["name"] = settings.AgentName,
            ["machineName"] = Environment.MachineName,
            ["osVersion"] = Environment.OSVersion.VersionString,
            ["agentVersion"] = AgentVersion,
            // The one vocabulary both ends share (AgentCapabilities): the service checks it before it
            // lets a task choose this machine. Exploring is added only where there is a desktop.
            ["capabilities"] = canExplore
                ? [.. AgentCapabilities.Always, "explore"]
                : AgentCapabilities.Always,
            // Every network this agent is on and the address that reaches it, for Wake-on-LAN.
            ["wake"] = WakeOnLan.LocalTargets().Select(target => new { mac = target.Mac, broadcast = target.Broadcast }).ToArray(),
            // Whether this machine is set up to run unattended.
            ["unattended"] = settings.Unattended,
        };
        if (settings.RegistrationToken.Length > 0) auth["token"] = settings.RegistrationToken;
        if (settings.AgentSecret.Length > 0) auth["agentSecret"] = settings.AgentSecret;
        return auth;
    }
    // agent:secret {secret}: the server's secret for this machine, kept where the identity is kept;
    // the ack says whether it was kept.
    private async Task SaveAgentSecretAsync(IEventContext context)
    {
        var payload = context.GetValue<JsonElement>(0);
        var secret = payload.ValueKind == JsonValueKind.Object ? ReadNonEmpty(payload, "secret") : null;
        var saved = false;
        if (secret is not null)
        {
            try
            {
                _store.SaveSecret(secret);
                var settings = Settings.Clone();
                settings.AgentSecret = secret;
                Settings = settings;
                saved = true;
                _activity.Add(ExecutionLogLevel.Info, "The server gave this agent its own secret; it is kept and used from now on");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                          or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
            {
                _logger.LogError(e, "The agent secret could not be kept");
                _activity.Add(ExecutionLogLevel.Warning, "The agent secret the server sent could not be kept: " + e.Message);
            }
        }
        await context.SendAckDataAsync([new { ok = saved }]);
    }

    private async Task<bool> ConnectAndServeAsync(CancellationToken stop)
    {
        SetState(ConnectionState.Connecting, null);
        var settings = Settings;
        var uri = new Uri(settings.ServerUrl.TrimEnd('/') + "/agents");
        var client = new SocketIO(uri, new SocketIOOptions
        {
            // Reconnection is handled by RunAsync so the backoff and state reporting stay in one place.
            Reconnection = false,
            Transport = SocketIOClient.Common.TransportProtocol.WebSocket,
            ConnectionTimeout = TimeSpan.FromSeconds(15),
            Auth = HandshakeAuth(settings, _explorers is not null && _desktopPicker is not null),
        });
        try
        {
            var closed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            string? refusal = null;
            _approval = null;
            client.On(AgentEvents.Approval, context =>
            {
                var element = context.GetValue<JsonElement>(0);
                _approval = element.GetProperty("status").GetString();
                if (client.Connected) ApplyApproval();
                return Task.CompletedTask;
            });
            // The server gave this machine a secret (it announced none): keep it and present it from
            // every connection from now on, so the address alone can no longer take the agent's place.
            client.On(AgentEvents.Secret, SaveAgentSecretAsync);
            client.OnDisconnected += (_, reason) => closed.TrySetResult(reason);
            client.OnError += (_, message) =>
            {
                refusal = message;
                closed.TrySetResult(message);
            };
            client.On(AgentEvents.Execute, async context =>
            {
                _host.AgentName = Settings.AgentName;
                var started = _host.TryStart(context.GetValue<JsonElement>(0), this);
                await context.SendAckDataAsync([new { ok = started }]);
            });
            client.On(AgentEvents.Wake, async context =>
            {
                var targets = new List<WakeTarget>();
                if (context.GetValue<JsonElement>(0).TryGetProperty("targets", out var given) && given.ValueKind == JsonValueKind.Array)
                    foreach (var target in given.EnumerateArray())
                        if (target.TryGetProperty("mac", out var mac) && target.TryGetProperty("broadcast", out var broadcast))
                            targets.Add(new WakeTarget(mac.GetString() ?? "", broadcast.GetString() ?? ""));
                var woken = await WakeOnLan.SendAsync(targets.Take(64), CancellationToken.None);
                if (woken > 0) _activity.Add(ExecutionLogLevel.Info, $"Woke {woken} machine(s) of this network for the server (Wake-on-LAN)");
            });
            client.On(AgentEvents.Cancel, async context =>
            {
                var executionId = context.GetValue<JsonElement>(0).GetProperty("executionId").GetString() ?? "";
                var cancelled = _host.Cancel(executionId);
                if (cancelled) _activity.Add(ExecutionLogLevel.Warning, "Cancel requested for execution " + executionId);
                await context.SendAckDataAsync([new { ok = cancelled }]);
            });
            // The server sends the whole set of triggers whenever it changes.
            client.On(ServerTriggerServer.SyncEvent, async context =>
            {
                var applied = _triggers is not null;
                _triggers?.Apply(TriggerHost.Parse(context.GetValue<JsonElement>(0)));
                await context.SendAckDataAsync([new { ok = applied }]);
                _triggers?.FlushAsync();
            });
            client.On(AgentEvents.Pause, async context =>
            {
                var paused = _host.SetPausedFromServer(context.GetValue<JsonElement>(0), true);
                await context.SendAckDataAsync([new { ok = paused }]);
            });
            client.On(AgentEvents.Resume, async context =>
            {
                var resumed = _host.SetPausedFromServer(context.GetValue<JsonElement>(0), false);
                await context.SendAckDataAsync([new { ok = resumed }]);
            });
            client.On(AgentEvents.Debug, async context =>
            {
                var request = context.GetValue<JsonElement>(0);
                if (request.TryGetProperty("run", out _))
                {
                    var result = await _host.RunWhilePausedAsync(request);
                    await context.SendAckDataAsync([new { ok = result.Ok, changedStep = result.Ok, error = result.Error, commands = result.Commands }]);
                    return;
                }
                var accepted = _host.Debug(request);
                await context.SendAckDataAsync([new { ok = accepted }]);
            });
            client.On(AgentEvents.CaptureWebStart, async context =>
            {
                var payload = context.GetValue<JsonElement>(0);
                var captureId = payload.GetProperty("captureId").GetString() ?? "";
                // The editor clicked "Capture in browser" on this very window: give the capture result back to it afterwards.
                _webEditorWindow = Galnenex.Agent.Core.Interop.Foreground.Current();
                // If the capture names a window, that window is brought to the front before the
                // click is listened for.
                await BringCaptureWindowToFrontAsync(payload);
                string? error =
                    !_webCapture.IsRunning ? "Web capture needs the Melvedex Agent tray app on the computer where Chrome runs" :
                    !_webCapture.IsExtensionConnected && !_webCapture.HasRobotBrowsers ? "The Melvedex Chrome extension is not connected to this agent. Install it and keep Chrome open, or open the page with a browser command first" : null;
                var targetsBrowser = CaptureWindowQuery(payload) is null;
                var browserUrl = payload.TryGetProperty("browserUrl", out var bu) && bu.ValueKind == JsonValueKind.String ? bu.GetString() : null;
                var recording = payload.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String && m.GetString() == "record";
                // A capture without a browser target may begin on the desktop: sitting over a
                // browser window, the page underneath is picked. A capture aimed at a window or a
                // URL prefix keeps its meaning: the browser it names is the target.
                var startOnDesktop = !recording && payload.TryGetProperty("technology", out var tech)
                    && tech.ValueKind == JsonValueKind.String && tech.GetString() == "auto";
                StopBrowserUiWatch(null);
                if (recording)
                {
                    // A recording watches both places at once: the browser (through the extension,
                    // which starts when the first page loads) and the rest of the desktop. Either
                    // alone can record — without a browser it is the desktop, and vice versa.
                    error = await StartRecordingAsync(captureId, browserUrl);
                }
                else if (error is null)
                {
                    var started = await _webCapture.StartCaptureAsync(captureId, targetsBrowser, browserUrl, false);
                    if (!started) error = "Could not reach the Chrome extension";
                }
                if (startOnDesktop && error is null && _host.Current is null) StartBrowserUiWatch(captureId);
                await context.SendAckDataAsync([new { started = error is null, error }]);
            });
            client.On(AgentEvents.CaptureRecordFinish, async context =>
            {
                var captureId = context.GetValue<JsonElement>(0).GetProperty("captureId").GetString() ?? "";
                // Passes on what Chrome has seen so far; the result carries the whole step list and
                // is sent when the page reports it, or by the result timeout if it never does.
                await FinishRecordingAsync(captureId);
            });
            client.On(AgentEvents.CaptureDesktopStart, async context =>
            {
                var request = context.GetValue<JsonElement>(0);
                var captureId = request.GetProperty("captureId").GetString() ?? "";
                var editorWindow = Galnenex.Agent.Core.Interop.Foreground.Current();
                // If the capture names a window, it is brought to the front before the picker begins.
                if (_desktopPicker is not null && _host.Current is null)
                    await BringCaptureWindowToFrontAsync(request);
                var technologyText = request.TryGetProperty("technology", out var requested)
                    && requested.ValueKind == JsonValueKind.String ? requested.GetString() : null;
                var technology = DesktopTechnologies.TryParse(technologyText, out var parsed) ? parsed : DesktopTechnology.Auto;
                var error = StartDesktopPick(captureId, editorWindow, technology);
                await context.SendAckDataAsync([new { started = error is null, error }]);
            });
            // Area pick: the same rubber band, but it returns the screen pixels instead of a control.
            client.On(AgentEvents.CaptureRegionStart, async context =>
            {
                var request = context.GetValue<JsonElement>(0);
                var captureId = request.GetProperty("captureId").GetString() ?? "";
                var editorWindow = Galnenex.Agent.Core.Interop.Foreground.Current();
                // If the area concerns a named window, that window is brought to the front first.
                if (_desktopPicker is not null && _host.Current is null)
                    await BringCaptureWindowToFrontAsync(request);
                var error = StartRegionPick(captureId, editorWindow, request);
                await context.SendAckDataAsync([new { started = error is null, error }]);
            });
            client.On(AgentEvents.CaptureDesktopCancel, context => CancelPicker(context));
            client.On(AgentEvents.CaptureRegionCancel, context => CancelPicker(context));
            // One exploration session: open a page in a browser on this machine and report what its
            // elements are called, or act on one element of it.
            client.On(AgentEvents.ExploreStart, async context =>
            {
                var reply = await ExploreAsync(context.GetValue<JsonElement>(0), start: true);
                await context.SendAckDataAsync([reply]);
            });
            client.On(AgentEvents.ExploreAct, async context =>
            {
                var reply = await ExploreAsync(context.GetValue<JsonElement>(0), start: false);
                await context.SendAckDataAsync([reply]);
            });
            client.On(AgentEvents.ExploreEnd, async context =>
            {
                var sessionId = context.GetValue<JsonElement>(0).TryGetProperty("sessionId", out var sid) ? sid.GetString() : null;
                await EndExplorationAsync(sessionId);
                await context.SendAckDataAsync([new { ok = true }]);
            });
            // The visible windows of this machine, for the picker's window choices.
            client.On(AgentEvents.WindowsList, async context =>
            {
                object reply;
                if (_desktopPicker is null || _desktop is null)
                {
                    reply = new { error = "Listing windows needs the Melvedex Agent tray app (the Windows service has no desktop)" };
                }
                else
                {
                    using var desktop = _desktop.Create();
                    var ownProcess = System.Environment.ProcessId;
                    // Only the top windows a person would still recognise: named ones, one entry per
                    // title and path, in an order that stays the same from call to call.
                    var windows = (await desktop.ListWindowsAsync(CancellationToken.None))
                        .Where(window => window.ProcessId != ownProcess && !string.IsNullOrWhiteSpace(window.Title))
                        .Select(window => new
                        {
                            title = window.Title,
                            path = window.Path is { } path && !path.EndsWith(@"ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase) ? path : null,
                            processName = window.Path is null ? "" : Path.GetFileNameWithoutExtension(window.Path),
                        })
                        .DistinctBy(window => (window.title, window.path))
                        .OrderBy(window => window.title, StringComparer.CurrentCultureIgnoreCase)
                        .ToList();
                    reply = new { windows };
                }
                await context.SendAckDataAsync([reply]);
            });
            // The files and folders of one folder on this machine, for browsing a path.
            client.On(AgentEvents.FilesList, async context =>
            {
                var request = context.GetValue<JsonElement>(0);
                var path = request.TryGetProperty("path", out var p) ? p.GetString() : null;
                var folder = request.TryGetProperty("type", out var t) && t.GetString() == "folder";
                object reply;
                try
                {
                    var listing = FileBrowser.List(path, folder);
                    reply = new
                    {
                        path = listing.Path, parent = listing.Parent, truncated = listing.Truncated,
                        entries = listing.Entries.Select(entry => new { name = entry.Name, path = entry.Path, kind = entry.Kind, size = entry.Size, modified = entry.Modified }),
                    };
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
                {
                    reply = new { error = e is UnauthorizedAccessException ? "Access denied: " + path : e.Message };
                }
                await context.SendAckDataAsync([reply]);
            });
            // The Windows file dialog on this machine, for a 'file path' input of a task: one dialog
            // at a time, and a dialog that cannot be shown says why.
            client.On(AgentEvents.PathPick, async context =>
            {
                var request = context.GetValue<JsonElement>(0);
                object reply;
                if (_pathPicker is null)
                {
                    reply = new { error = "The Windows file dialog needs the Melvedex Agent tray app (the Windows service has no desktop)" };
                }
                else if (Interlocked.CompareExchange(ref _pathPickOpen, 1, 0) != 0)
                {
                    reply = new { error = "A file dialog is already open on the agent machine" };
                }
                else
                {
                    var editorWindow = Galnenex.Agent.Core.Interop.Foreground.Current();
                    try
                    {
                        var dialogRequest = new PathPickRequest(
                            request.TryGetProperty("type", out var ty) && ty.GetString() == "folder",
                            request.TryGetProperty("newFile", out var nf) && nf.ValueKind == JsonValueKind.True,
                            request.TryGetProperty("initialPath", out var ip) && ip.ValueKind == JsonValueKind.String ? ip.GetString() : null);
                        reply = new { path = await _pathPicker.PickAsync(dialogRequest, stop) };
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        _logger.LogWarning(e, "The file dialog failed");
                        reply = new { error = "The file dialog could not be shown: " + e.Message };
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _pathPickOpen, 0);
                        Galnenex.Agent.Core.Interop.Foreground.Bring(editorWindow);
                    }
                }
                await context.SendAckDataAsync([reply]);
            });
            // The item selector of an extract, read from the page and sent back with one value per
            // declared column. It runs in the tray process, where the browser is.
            client.On(AgentEvents.CaptureWebPreview, async context =>
            {
                var request = context.GetValue<JsonElement>(0);
                object reply;
                if (!_webCapture.IsRunning)
                {
                    reply = new { error = "The live preview needs the Melvedex Agent tray app on the computer where Chrome runs" };
                }
                else
                {
                    var columns = request.TryGetProperty("columns", out var colls) && colls.ValueKind == JsonValueKind.Array
                        ? colls.EnumerateArray()
                            .Select(column => new Galnenex.Agent.Core.Interfaces.WebExtractColumn(
                                ReadString(column, "name") ?? "",
                                ReadString(column, "path") ?? ".",
                                ReadString(column, "read") ?? "text"))
                            .ToList()
                        : [];
                    var maxRows = request.TryGetProperty("maxRows", out var mr) && mr.TryGetInt32(out var rows) ? rows : 5;
                    var item = ReadString(request, "item");
                    reply = string.IsNullOrWhiteSpace(item)
                        ? new { error = "No item selector to check" }
                        : await _webCapture.PreviewExtractAsync(ReadString(request, "url"), item, columns, maxRows);
                }
                await context.SendAckDataAsync([reply]);
            });
            client.On(AgentEvents.CaptureWebCancel, async context =>
            {
                var captureId = context.GetValue<JsonElement>(0).GetProperty("captureId").GetString() ?? "";
                // A recording that is cancelled in the editor is ended without handing in its steps.
                var session = CurrentRecording(captureId);
                if (session is not null && session.TryEnd())
                    await EndRecordingAsync(session);
                StopBrowserUiWatch(captureId);
                await _webCapture.CancelCaptureAsync(captureId);
            });
            // The server may hand over a task as soon as the connection stands, before ConnectAsync
            // returns: the run's events and requests need the client from that moment on.
            _client = client;
            try
            {
                await client.ConnectAsync(stop);
            }
            catch (Exception e) when (e is not OperationCanceledException || !stop.IsCancellationRequested)
            {
                _client = null;
                SetState(ConnectionState.Disconnected, Describe(refusal ?? e.Message, settings));
                _activity.Add(ExecutionLogLevel.Warning, "Cannot connect to " + settings.ServerUrl + ": " + LastError);
                return false;
            }
            catch (OperationCanceledException)
            {
                _client = null;
                throw;
            }
            if (!client.Connected)
            {
                _client = null;
                SetState(ConnectionState.Disconnected, Describe(refusal ?? "The server refused the connection", settings));
                return false;
            }
            _activity.Add(ExecutionLogLevel.Info, $"Connected to {settings.ServerUrl} as '{settings.AgentName}'");
            ApplyApproval();
            using var heartbeatStop = CancellationTokenSource.CreateLinkedTokenSource(stop);
            var heartbeats = HeartbeatAsync(heartbeatStop.Token);
            try
            {
                var reason = await closed.Task.WaitAsync(stop);
                SetState(ConnectionState.Disconnected, "Connection lost (" + reason + ")");
                _activity.Add(ExecutionLogLevel.Warning, "Disconnected from server: " + reason);
            }
            finally
            {
                await _host.CancelAllAsync("the connection to the server was lost");
                _client = null;
                StopBrowserUiWatch(null);
                await heartbeatStop.CancelAsync();
                await heartbeats;
                if (client.Connected) await client.DisconnectAsync(CancellationToken.None);
            }
            return true;
        }
        finally
        {
            client.Dispose();
        }
    }

    // A capture that targets an item inside a window is about that window: bring it in front
    // before the picker begins, so the window the user is asked to pick has a front again.
    private async Task BringCaptureWindowToFrontAsync(JsonElement request)
    {
        var query = CaptureWindowQuery(request);
        if (query is null) return;
        await BringWindowToFrontAsync(query);
    }

    // Brings the window that matches the query to the front; a failure is only logged.
    private async Task BringWindowToFrontAsync(Galnenex.Agent.Core.Interfaces.WindowQuery query)
    {
        if (_desktop is null) return;
        try
        {
            using var desktop = _desktop.Create();
            await desktop.WindowActionAsync(query, WindowAction.Activate, TimeSpan.FromSeconds(2), CancellationToken.None);
        }
        catch (Exception e) { _activity.Add(ExecutionLogLevel.Warning, $"Could not bring {query} to the front: {e.Message}"); }
    }

    // A string property of the element, or null when it is missing or not a string.
    internal static string? ReadString(JsonElement source, string name) =>
        source.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    // A string property of the element, or null when it is missing, not a string or empty.
    internal static string? ReadNonEmpty(JsonElement element, string name) =>
        element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String && p.GetString() is { Length: > 0 } value ? value : null;

    // The window a capture refers to, when its spec has one: the editor sends a 'window' block
    // with the capture whenever the target step has one.
    private static Galnenex.Agent.Core.Interfaces.WindowQuery? CaptureWindowQuery(JsonElement request)
    {
        if (!request.TryGetProperty("window", out var window) || window.ValueKind != JsonValueKind.Object) return null;
        var query = new Galnenex.Agent.Core.Interfaces.WindowQuery(ReadNonEmpty(window, "path"), ReadNonEmpty(window, "title"), null);
        return query.Path is null && query.Title is null ? null : query;
    }

    private string? StartDesktopPick(string captureId, nint editorWindow, DesktopTechnology technology) =>
        StartPick(captureId, editorWindow, "Desktop element", AgentEvents.CaptureDesktopResult,
            async cancellationToken =>
            {
                var outcome = await _desktopPicker!.PickAsync(cancellationToken, technology);
                return new PickOutcome(outcome.Status, "element", outcome.Element, outcome.Message);
            });

    // Area pick: rubber band with the rectangle capture's own picker; the result is a rectangle
    // relative to the window it was picked in (or to the screen when there is none).
    private string? StartRegionPick(string captureId, nint editorWindow, JsonElement request) =>
        StartPick(captureId, editorWindow, "Screen area", AgentEvents.CaptureRegionResult,
            async cancellationToken =>
            {
                var pointOnly = request.TryGetProperty("point", out var pointProbe) && pointProbe.ValueKind == JsonValueKind.True;
                var outcome = await _desktopPicker!.PickRegionAsync(cancellationToken, pointOnly);
                if (outcome.Status != "captured" || outcome.Area is not { } area)
                    return new PickOutcome(outcome.Status, string.Empty, null, outcome.Message);
                var window = outcome.Window;
                var windowSource = outcome.Window is null ? null : "detected";
                // --window on the request: the rectangle is measured from that window's top-left
                // corner, and a window that is not open yet is waited for briefly.
                var query = CaptureWindowQuery(request);
                if (query is not null && _desktop is not null)
                {
                    using var desktop = _desktop.Create();
                    WindowInfo found;
                    try { found = await desktop.WaitForWindowAsync(query, TimeSpan.FromSeconds(2), cancellationToken); }
                    catch (TimeoutException) { return new PickOutcome("failed", string.Empty, null, $"The window of --window ({query}) is not open. Open it, then mark the area again"); }
                    window = new PickedWindow(found.Title, found.Path, found.Path is null ? "" : Path.GetFileNameWithoutExtension(found.Path), new ScreenRect(found.X, found.Y, found.Width, found.Height));
                    windowSource = "command";
                }
                // The rectangle to use is the overlap of the marked area with the window.
                var region = window is null ? area : Intersect(area, window.Bounds);
                if (region is null)
                    return new PickOutcome("failed", string.Empty, null, $"The area is outside the window '{window!.Title}'");
                string? picture = null;
                if (request.TryGetProperty("picture", out var pictureProbe) && pictureProbe.ValueKind == JsonValueKind.True)
                {
                    if (region.Width < 4 || region.Height < 4)
                        return new PickOutcome("failed", string.Empty, null, "Mark a larger area: the picture needs at least 4×4 pixels");
                    // Let the picker window's rectangle disappear, then take the picture; PNG of
                    // the region, base64 in the result.
                    await Task.Delay(200, cancellationToken);
                    picture = "data:image/png;base64," + Convert.ToBase64String(PictureFile.CaptureScreenPng(region.X, region.Y, region.Width, region.Height));
                }
                object? sap = null;
                if (request.TryGetProperty("sap", out var sapProbe) && sapProbe.ValueKind == JsonValueKind.True)
                {
                    // The SAP GUI element at the marked position — the same object a SAP click
                    // would use at run time.
                    if (_sap is null)
                        return new PickOutcome("failed", string.Empty, null, "This agent cannot reach SAP GUI");
                    SapElement? element;
                    try { element = await Task.Run(() => _sap.ElementAt(area.X, area.Y), cancellationToken); }
                    catch (InvalidOperationException e) { return new PickOutcome("failed", string.Empty, null, e.Message); }
                    if (element is null)
                        return new PickOutcome("failed", string.Empty, null, "No SAP GUI component there: click a field, button or table in an open SAP window (SAP GUI scripting must be on)");
                    sap = new { id = element.Id, type = element.Type, text = element.Text };
                }
                return new PickOutcome("captured", "region", new
                {
                    picture,
                    sap,
                    x = window is null ? region.X : region.X - window.Bounds.X,
                    y = window is null ? region.Y : region.Y - window.Bounds.Y,
                    width = region.Width, height = region.Height,
                    screen = new { x = area.X, y = area.Y, width = area.Width, height = area.Height },
                    window = window is null ? null : new { title = window.Title, path = window.Path, processName = window.ProcessName },
                    source = windowSource,
                }, null);
            });

    // The overlap of two rectangles; null when there is none.
    private static ScreenRect? Intersect(ScreenRect area, ScreenRect bounds)
    {
        var left = Math.Max(area.X, bounds.X);
        var top = Math.Max(area.Y, bounds.Y);
        var right = Math.Min(area.X + area.Width, bounds.X + bounds.Width);
        var bottom = Math.Min(area.Y + area.Height, bounds.Y + bounds.Height);
        return right <= left || bottom <= top ? null : new ScreenRect(left, top, right - left, bottom - top);
    }

    // The capture flow shared by every picker: one pick at a time on this machine; a new pick
    // replaces the running one, which ends as cancelled. The result always comes to the caller,
    // whatever the outcome; the editor's own window is brought back to front.
    private string? StartPick(string captureId, nint editorWindow, string what, string resultEvent,
        Func<System.Threading.CancellationToken, Task<PickOutcome>> run)
    {
        if (_desktopPicker is null)
            return "Desktop capture needs the Melvedex Agent tray app (the Windows service has no desktop)";
        if (_host.Current is not null)
            return "The agent is running a task; try again when it has finished";
        var cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(3));
        var pick = new DesktopPick(captureId, cancel);
        lock (_pickGate)
        {
            if (_desktopPick is { } previous)
            {
                previous.Replaced = true;
                previous.Cancel.Cancel();
            }
            _desktopPick = pick;
        }
        _activity.Add(Galnenex.Agent.Core.Models.ExecutionLogLevel.Info, what + " capture started");
        _ = Task.Run(async () =>
        {
            PickOutcome outcome;
            try { outcome = await run(cancel.Token); }
            catch (OperationCanceledException) { outcome = new PickOutcome("cancelled", string.Empty, null, pick.Replaced ? "A new capture was started" : "Cancelled in the editor"); }
            catch (Exception e)
            {
                _logger.LogError(e, "{What} picker failed", what);
                outcome = new PickOutcome("failed", string.Empty, null, e.Message);
            }
            finally
            {
                lock (_pickGate)
                    if (_desktopPick == pick) _desktopPick = null;
                cancel.Dispose();
            }
            if (pick.Replaced) outcome = new PickOutcome("cancelled", string.Empty, null, "A new capture was started");
            else Galnenex.Agent.Core.Interop.Foreground.Bring(editorWindow);
            _activity.Add(Galnenex.Agent.Core.Models.ExecutionLogLevel.Info, what + " capture " + outcome.Status);
            var payload = new Dictionary<string, object?> { ["captureId"] = captureId, ["status"] = outcome.Status, ["message"] = outcome.Message };
            if (outcome.Field.Length > 0) payload[outcome.Field] = outcome.Value;
            await EmitAsync(resultEvent, payload, System.Threading.CancellationToken.None);
        });
        return null;
    }

    // Cancels the open pick; an id that is not the open capture is stale (the capture was
    // replaced by a new one) and is ignored.
    private Task CancelPicker(IEventContext context)
    {
        var captureId = context.GetValue<JsonElement>(0).GetProperty("captureId").GetString();
        lock (_pickGate)
        {
            if (_desktopPick is { } pick && pick.CaptureId == captureId)
                pick.Cancel.Cancel();
        }
        return Task.CompletedTask;
    }

    // While a web capture may begin on the desktop, the pointer is watched for an element inside
    // a browser window; an element found there finishes the capture as a desktop element.
    private void StartBrowserUiWatch(string captureId)
    {
        if (_desktopPicker is not { } picker) return;
        var cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(10));
        lock (_browserUiGate)
        {
            _browserUiWatch?.Cancel.Cancel();
            _browserUiWatch = (captureId, cancel);
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var outcome = await picker.WatchBrowserUiAsync(BrowserUiRules.BrowserProcesses.ToList(), cancel.Token);
                if (outcome.Status == "captured" && outcome.Element is { } overWeb && !cancel.IsCancellationRequested)
                    await _webCapture.FinishWithDesktopElementAsync(captureId, overWeb);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogWarning(e, "Watching the browser's own UI for web capture {CaptureId} failed", captureId);
            }
            catch (OperationCanceledException) { }
            finally
            {
                lock (_browserUiGate)
                    if (_browserUiWatch?.Cancel == cancel) _browserUiWatch = null;
                cancel.Dispose();
            }
        });
    }

    private void StopBrowserUiWatch(string? captureId)
    {
        lock (_browserUiGate)
        {
            if (_browserUiWatch is not { } watch)
                return;
            if (captureId is not null && watch.CaptureId != captureId)
                return;
            _browserUiWatch = null;
            try { watch.Cancel.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    // Every click and shortcut in the browser and on the desktop, for as long as
    // capture:record:finish is not sent.
    private async Task<string?> StartRecordingAsync(string captureId, string? url)
    {
        var desktop = _desktopRecorder is not null && _host.Current is null;
        var web = _webCapture.IsRunning && _webCapture.IsExtensionConnected;
        if (!desktop && !web)
            return _desktopRecorder is null
                ? "Recording needs the Melvedex Agent tray app on this computer (the Windows service has no desktop)"
                : "The agent is running a task; try again when it has finished";
        var session = new RecordingSession(captureId, _webEditorWindow);
        RecordingSession? replaced;
        lock (_recordingGate)
        {
            replaced = _recording;
            _recording = session;
        }
        // A new recording replaces the old one: its steps are not handed in.
        if (replaced is not null && replaced.TryEnd())
        {
            _ = await EndRecordingAsync(replaced, "A new recording was started");
        }
        if (web)
        {
            web = await _webCapture.StartCaptureAsync(captureId, false, url, true);
        }
        if (desktop)
        {
            try
            {
                var recording = _desktopRecorder!.Start(_webCapture.RecordsIn, session.EditorWindow);
                // The recorder's own stop request ends the recording the same way as Stop in the editor.
                recording.StopRequested += () => _ = FinishRecordingAsync(captureId);
                session.Desktop = recording;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "The desktop recorder could not start");
                _activity.Add(ExecutionLogLevel.Warning, "Desktop recording is unavailable: " + e.Message);
            }
        }
        session.Web = web;
        if (!web && session.Desktop is null)
        {
            // Neither part could start: nothing is captured, so the recording is over before it began.
            lock (_recordingGate)
                if (_recording == session) _recording = null;
            return "Could not start the recording";
        }
        var where = web && session.Desktop is not null ? "in the browser and on the desktop" : web ? "in the browser" : "on the desktop";
        _activity.Add(ExecutionLogLevel.Info, $"Recording started {where}: do the steps, then click Stop");
        return null;
    }

    private async Task FinishRecordingAsync(string captureId)
    {
        var session = CurrentRecording(captureId);
        if (session is null) return;
        if (!session.Web)
        {
            await CompleteRecordingAsync(session, null);
            return;
        }
        await _webCapture.FinishRecordingAsync(captureId);
        // A page that does not answer (a discarded tab) never reports the result: the desktop
        // steps recorded so far are handed in then, so the recording card can still be filled in.
        _ = Task.Delay(BrowserStepsTimeout).ContinueWith(_ => CompleteRecordingAsync(session, null), TaskScheduler.Default);
    }

    private void OnBrowserRecordingEnded(RecordingSession session, WebCaptureResult result)
    {
        if (result.Status == "recorded")
        {
            _ = CompleteRecordingAsync(session, result.Steps);
            return;
        }
        // The browser part ended without steps (the user closed the page, clicked outside any page,
        // pressed Escape): the desktop part of a combined recording goes on being recorded.
        if (result.Status == "failed" && session.Desktop is not null)
        {
            session.Web = false;
            _activity.Add(ExecutionLogLevel.Warning, "The browser part of the recording ended" + (result.Message is null ? "" : ": " + result.Message) + "; the desktop recording goes on");
            return;
        }
        if (session.TryEnd())
            _ = Task.Run(async () =>
            {
                await EndRecordingAsync(session);
                await EmitAsync(AgentEvents.CaptureWebResult, new { captureId = session.CaptureId, status = result.Status, message = result.Message }, CancellationToken.None);
            });
    }

    private async Task CompleteRecordingAsync(RecordingSession session, JsonElement? browserSteps)
    {
        if (!session.TryEnd()) return;
        var desktopSteps = await EndRecordingAsync(session);
        // The browser's steps come first, then the desktop's.
        var steps = new List<object>();
        if (browserSteps is { ValueKind: JsonValueKind.Array } array)
            steps.AddRange(array.EnumerateArray().Select(step => (object)step.Clone()));
        steps.AddRange(desktopSteps.Select(step => step.ToPayload()));
        if (steps.Count > MaxRecordedSteps)
        {
            _activity.Add(ExecutionLogLevel.Warning, $"The recording has {steps.Count} steps; the first {MaxRecordedSteps} are kept");
            steps = [.. steps.Take(MaxRecordedSteps)];
        }
        var pictureFit = WithoutPicturesToFit(steps, MaxRecordingBytes);
        if (pictureFit > 0)
            _activity.Add(ExecutionLogLevel.Warning, $"The recording is large; {pictureFit} steps are sent without their screenshot");
        Galnenex.Agent.Core.Interop.Foreground.Bring(session.EditorWindow);
        _activity.Add(ExecutionLogLevel.Info, $"Recording finished ({steps.Count} steps)");
        await EmitAsync(AgentEvents.CaptureWebResult, new { captureId = session.CaptureId, status = "recorded", steps }, CancellationToken.None);
    }

    // How long the browser's steps are waited for after Stop before the recording is handed in
    // without them.
    private static readonly TimeSpan BrowserStepsTimeout = TimeSpan.FromSeconds(5);
    // The largest recording sent in one message; beyond it steps go without their screenshots.
    public const int MaxRecordingBytes = 15 * 1024 * 1024;
    // No recording should hold more steps than this; a runaway one (nobody presses Stop) is cut off
    // rather than sent as a message the server could not accept.
    private const int MaxRecordedSteps = 2000;

    // Drops screenshots, from the last recorded first, until the serialised steps fit the budget;
    // returns how many steps went without theirs. Caller-owned steps are edited in place.
    public static int WithoutPicturesToFit(List<object> steps, int maxBytes = MaxRecordingBytes)
    {
        // One serialisation per step; the total is adjusted after each removal instead of
        // serialising everything again.
        var sizes = steps.Select(step => (long)JsonSerializer.SerializeToUtf8Bytes(step).Length).ToList();
        var total = sizes.Sum();
        var removed = 0;
        // The last steps are the newest pictures, and one screenshot makes up most of a step.
        for (var i = steps.Count - 1; i >= 0 && total > maxBytes; i--)
        {
            object? stripped = steps[i] switch
            {
                Dictionary<string, object?> step when step.ContainsKey("screenshot")
                    => step.Where(entry => entry.Key != "screenshot").ToDictionary(e => e.Key, e => e.Value),
                JsonElement { ValueKind: JsonValueKind.Object } step when step.TryGetProperty("screenshot", out _)
                    => JsonSerializer.SerializeToElement(
                        step.EnumerateObject().Where(property => property.Name != "screenshot").ToDictionary(p => p.Name, p => p.Value)),
                _ => null
            };
            if (stripped is null) continue;
            var size = JsonSerializer.SerializeToUtf8Bytes(stripped).Length;
            total -= sizes[i] - size;
            steps[i] = stripped;
            removed++;
        }
        return removed;
    }

    private RecordingSession? CurrentRecording(string captureId)
    {
        lock (_recordingGate)
            return _recording is { CaptureId: var id } current && id == captureId ? current : null;
    }

    // Ends the recording session and returns its desktop steps (none without a desktop recorder);
    // with a reason, the browser part is cancelled too.
    private async Task<IReadOnlyList<DesktopRecordedStep>> EndRecordingAsync(RecordingSession session, string? reason = null)
    {
        lock (_recordingGate)
            if (_recording == session) _recording = null;
        if (reason is not null) await _webCapture.CancelCaptureAsync(session.CaptureId);
        if (session.Desktop is not { } recording) return [];
        IReadOnlyList<DesktopRecordedStep> desktopSteps;
        try
        {
            try
            {
                // Stops and finishes the last step (its screenshot comes after the stop).
                desktopSteps = await recording.StopAsync();
            }
            catch (Exception e)
            {
                // A failed stop must not leak the recorder's window and hooks; log it and hand in nothing.
                _logger.LogError(e, "The desktop recording could not be stopped cleanly");
                desktopSteps = [];
            }
        }
        finally
        {
            await recording.DisposeAsync();
        }
        return desktopSteps;
    }

    private async Task HeartbeatAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(HeartbeatInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
                await EmitAsync(AgentEvents.Heartbeat, new { running = _host.Current is not null ? 1 : 0 }, cancellationToken);
        }
        catch (OperationCanceledException) { }
    }

    // A refused socket means the server is not there at all: say so in plain words.
    private static string Describe(string message, AgentSettings settings) =>
        message.Contains("actively refused", StringComparison.OrdinalIgnoreCase) || message.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase)
            ? "The server at " + settings.ServerUrl + " is not reachable"
            : message;

    private void ApplyApproval()
    {
        var approval = _approval;
        SetState(approval == "Pending" ? ConnectionState.AwaitingApproval : ConnectionState.Connected, null);
        lock (_approvalGate)
        {
            if (approval is null || approval == _announcedApproval) return;
            var first = _announcedApproval is null;
            _announcedApproval = approval;
            if (approval == "Pending")
                _activity.Add(ExecutionLogLevel.Warning, "Waiting for an administrator to approve this agent (Administration → Agents). No task runs until then.");
            else if (approval == "Approved" && !first)
                _activity.Add(ExecutionLogLevel.Info, "An administrator approved this agent: it now runs tasks");
        }
    }

    private void SetState(ConnectionState state, string? error) =>
        SetState(state, error, state is ConnectionState.Connected or ConnectionState.AwaitingApproval ? 0 : FailedAttempts, null);

    private void SetState(ConnectionState state, string? error, int failedAttempts, DateTimeOffset? nextRetryAt)
    {
        if (State == state && LastError == error && FailedAttempts == failedAttempts && NextRetryAt == nextRetryAt) return;
        State = state;
        LastError = error;
        FailedAttempts = failedAttempts;
        NextRetryAt = nextRetryAt;
        Changed?.Invoke();
    }

    // One desktop capture waiting for its picker to finish; a new one ends the old one as cancelled.
    private sealed class DesktopPick
    {
        public DesktopPick(string captureId, CancellationTokenSource cancel) { CaptureId = captureId; Cancel = cancel; }
        public string CaptureId { get; }
        public CancellationTokenSource Cancel { get; }
        public bool Replaced { get; set; }
    }

    // What a picker hands back: the status, the payload field its value goes in (empty for none) and a message.
    private sealed record PickOutcome(string Status, string Field, object? Value, string? Message);
}
