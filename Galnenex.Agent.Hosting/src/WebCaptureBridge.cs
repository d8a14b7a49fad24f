using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// The agent's side of web capture in the user's own browser. The Melvedex browser extension
/// connects to a WebSocket on 127.0.0.1:<see cref="Port"/>, says who it is (paired through
/// <see cref="ExtensionPairings"/>, let in by <see cref="IBridgePeers"/>) and then picks
/// elements and records steps when asked. Without the extension, a capture goes to the pages the
/// robot opened (<see cref="IRobotBrowserPicker"/>). Messages are JSON objects with a "type".
/// </summary>
public sealed class WebCaptureBridge(IRobotBrowserPicker robotBrowsers, IBridgePeers peers, ExtensionPairings pairings,
    AgentActivityLog activity, ILogger<WebCaptureBridge> logger, ICaptureCancelConfirmation? confirmation = null) : IAsyncDisposable
{
    /// <summary>The port the extension looks for the agent on.</summary>
    public const int Port = 47615;

    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _replies = new();
    private TcpListener? _listener;
    private WebSocket? _extension;
    private IReadOnlyList<string> _extensionBrowsers = BrowserUiRules.BrowserProcesses;
    // The capture the robot's own pages are picking for, if any.
    private string? _robotCapture;

    /// <summary>The capturing page came to the front in the browser; its title.</summary>
    public event EventHandler<string>? TabFocused;

    /// <summary>A capture or recording ended: picked, recorded, cancelled or failed.</summary>
    public event Action<WebCaptureResult>? CaptureFinished;

    /// <summary>Whether the bridge listens, i.e. web capture can happen on this computer.</summary>
    public bool IsRunning => _listener is not null;

    public bool IsExtensionConnected => Volatile.Read(ref _extension) is { State: WebSocketState.Open };

    /// <summary>Whether a page the robot opened is there to capture in.</summary>
    public bool HasRobotBrowsers => robotBrowsers.HasOpenBrowsers;

    /// <summary>Starts listening for the extension; a second call does nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_listener is not null || _stop.IsCancellationRequested) return;
            var listener = new TcpListener(IPAddress.Loopback, Port);
            try { listener.Start(); }
            catch (SocketException e)
            {
                // Another agent of this computer (another signed-in user's tray) has the port.
                logger.LogWarning(e, "The browser bridge cannot listen on 127.0.0.1:{Port}", Port);
                activity.Add(ExecutionLogLevel.Warning, $"Web capture in the browser is unavailable: port {Port} is in use");
                return;
            }
            _listener = listener;
        }
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>Whether the desktop recorder should leave this process to the browser recording.</summary>
    public bool RecordsIn(string process) =>
        IsExtensionConnected && BrowserUiRules.IsBrowserProcess(process, _extensionBrowsers);

    /// <summary>
    /// Asks the extension (or else the robot's pages) to pick an element, or with
    /// <paramref name="record"/> to record steps; <paramref name="focus"/> brings the page to the
    /// front first. False when nothing could be asked.
    /// </summary>
    public async Task<bool> StartCaptureAsync(string captureId, bool focus, string? url, bool record)
    {
        if (IsExtensionConnected)
            return await SendAsync(new { type = "capture:start", captureId, focus, url, record });
        if (record || !robotBrowsers.HasOpenBrowsers) return false;
        Volatile.Write(ref _robotCapture, captureId);
        var started = await robotBrowsers.StartAsync(url, focus, focusAny: url is null,
            pick => Finish(new WebCaptureResult(captureId, pick.Status, pick.Element, pick.Message ?? string.Empty)), _stop.Token);
        if (started.Armed && started.FocusedTitle is { } title) TabFocused?.Invoke(this, title);
        return started.Armed;
    }

    /// <summary>Asks the browser for the steps recorded so far; they come back as the capture's result.</summary>
    public Task FinishRecordingAsync(string captureId) => SendAsync(new { type = "record:finish", captureId });

    public async Task CancelCaptureAsync(string captureId)
    {
        if (Interlocked.CompareExchange(ref _robotCapture, null, captureId) == captureId)
            await robotBrowsers.StopAsync();
        await SendAsync(new { type = "capture:cancel", captureId });
    }

    /// <summary>
    /// The capture ended on the desktop, over the browser's own window: it is finished with that
    /// element, and the browser stops picking.
    /// </summary>
    public async Task FinishWithDesktopElementAsync(string captureId, object element)
    {
        await CancelCaptureAsync(captureId);
        Finish(new WebCaptureResult(captureId, "captured", null, string.Empty, null, element));
    }

    /// <summary>The rows an extract would read from the open page, for the editor's live preview.</summary>
    public async Task<object> PreviewExtractAsync(string? url, string itemSelector, IReadOnlyList<WebExtractColumn> columns, int maxRows)
    {
        if (robotBrowsers.HasOpenBrowsers)
        {
            using var timeout = new CancellationTokenSource(ReplyTimeout);
            var preview = await robotBrowsers.PreviewExtractAsync(url, itemSelector, columns, maxRows, timeout.Token);
            if (preview is not null)
                return new { count = preview.Count, rows = preview.Rows, url = preview.Url, title = preview.Title };
        }
        if (!IsExtensionConnected)
            return new { error = "Open the page in Chrome with the Melvedex extension, or with a browser command, to preview the extract" };
        var reply = await RequestAsync(requestId => new
        {
            type = "extract:preview", requestId, url, item = itemSelector,
            columns = columns.Select(column => new { name = column.Name, path = column.Path, read = column.Read }), maxRows,
        });
        return reply is { } answer ? answer : new { error = "The browser did not answer the preview" };
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        lock (_gate)
        {
            _listener?.Stop();
            _listener = null;
        }
        if (Interlocked.Exchange(ref _extension, null) is { } socket) socket.Abort();
    }

    private void Finish(WebCaptureResult result)
    {
        Interlocked.CompareExchange(ref _robotCapture, null, result.CaptureId);
        CaptureFinished?.Invoke(result);
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested && _listener is { } listener)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var refusal = peers.Refusal((IPEndPoint)client.Client.RemoteEndPoint!, (IPEndPoint)client.Client.LocalEndPoint!);
            var stream = client.GetStream();
            var key = await ReadUpgradeAsync(stream);
            if (refusal is not null || key is null)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
                if (refusal is not null) logger.LogWarning("Browser bridge refused a connection: {Refusal}", refusal);
                return;
            }
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            using var socket = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, TimeSpan.FromSeconds(20));
            await ReceiveAsync(socket);
        }
        catch (Exception e) when (e is IOException or WebSocketException or SocketException or OperationCanceledException or JsonException)
        {
            logger.LogDebug(e, "Browser bridge connection ended");
        }
    }

    // The HTTP request of the WebSocket handshake; its Sec-WebSocket-Key, or null for anything else.
    private static async Task<string?> ReadUpgradeAsync(NetworkStream stream)
    {
        var header = new StringBuilder();
        var buffer = new byte[1];
        while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (header.Length > 16 * 1024 || await stream.ReadAsync(buffer) == 0) return null;
            header.Append((char)buffer[0]);
        }
        string? key = null;
        var upgrade = false;
        foreach (var line in header.ToString().Split("\r\n"))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = value;
            if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase) && value.Equals("websocket", StringComparison.OrdinalIgnoreCase)) upgrade = true;
        }
        return upgrade ? key : null;
    }

    private async Task ReceiveAsync(WebSocket socket)
    {
        var admitted = false;
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open && !_stop.IsCancellationRequested)
            {
                var received = await socket.ReceiveAsync(buffer, _stop.Token);
                if (received.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                using var document = JsonDocument.Parse(message.ToArray());
                message.SetLength(0);
                var body = document.RootElement;
                var type = AgentConnection.ReadString(body, "type");
                if (!admitted)
                {
                    // The first message must be the extension's hello.
                    if (type != "hello" || !Admit(socket, body)) return;
                    admitted = true;
                    continue;
                }
                await HandleAsync(type, body);
            }
        }
        finally
        {
            if (admitted && Interlocked.CompareExchange(ref _extension, null, socket) == socket)
                activity.Add(ExecutionLogLevel.Info, "The browser extension disconnected");
        }
    }

    private bool Admit(WebSocket socket, JsonElement hello)
    {
        var refusal = pairings.Admit(AgentConnection.ReadString(hello, "extensionId") ?? string.Empty,
            AgentConnection.ReadString(hello, "key") ?? string.Empty, out var paired);
        if (refusal is not null)
        {
            logger.LogWarning("Browser extension refused: {Refusal}", refusal);
            activity.Add(ExecutionLogLevel.Warning, "A browser extension was refused: " + refusal);
            return false;
        }
        if (AgentConnection.ReadString(hello, "browser") is { Length: > 0 } browser)
            _extensionBrowsers = [browser];
        // One extension at a time: the newest connection replaces an older one.
        Interlocked.Exchange(ref _extension, socket)?.Abort();
        activity.Add(ExecutionLogLevel.Info, paired ? "Paired with the browser extension" : "The browser extension connected");
        return true;
    }

    private async Task HandleAsync(string? type, JsonElement body)
    {
        switch (type)
        {
            case "tab:focused":
                TabFocused?.Invoke(this, AgentConnection.ReadString(body, "title") ?? string.Empty);
                break;
            case "capture:result":
                Finish(new WebCaptureResult(
                    AgentConnection.ReadString(body, "captureId") ?? string.Empty,
                    AgentConnection.ReadString(body, "status") ?? "failed",
                    body.TryGetProperty("element", out var element) && element.ValueKind == JsonValueKind.Object ? element.Clone() : null,
                    AgentConnection.ReadString(body, "message") ?? string.Empty,
                    body.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array ? steps.Clone() : null));
                break;
            case "capture:confirm-cancel":
                // A recording error, or a recording cancelled in the page: the person decides
                // whether the recording really ends.
                var confirmed = confirmation is null || await confirmation.ConfirmAsync(_stop.Token);
                await SendAsync(new { type = "capture:confirm-cancel:result", requestId = AgentConnection.ReadString(body, "requestId"), confirmed });
                break;
            case "reply":
                if (AgentConnection.ReadString(body, "requestId") is { } id && _replies.TryRemove(id, out var reply))
                    reply.TrySetResult(body.TryGetProperty("value", out var value) ? value.Clone() : default);
                break;
        }
    }

    private async Task<JsonElement?> RequestAsync(Func<string, object> request)
    {
        var id = Guid.NewGuid().ToString("N");
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _replies[id] = reply;
        try
        {
            if (!await SendAsync(request(id))) return null;
            return await reply.Task.WaitAsync(ReplyTimeout, _stop.Token);
        }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException) { return null; }
        finally { _replies.TryRemove(id, out _); }
    }

    private async Task<bool> SendAsync(object message)
    {
        if (Volatile.Read(ref _extension) is not { State: WebSocketState.Open } socket) return false;
        await _sendGate.WaitAsync();
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, _stop.Token);
            return true;
        }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            logger.LogDebug(e, "Could not reach the browser extension");
            return false;
        }
        finally { _sendGate.Release(); }
    }
}
