/*
 * Serves pages from a lookup function over HttpListener on loopback. The constructor binds a
 * TcpListener to port 0 so the system picks a free port, releases it, and starts the HttpListener
 * on that port with an unawaited serving loop. Each request's URL goes to the lookup, and a null
 * reply becomes a plain-text 404. Dispose closes the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Galnenex.Agent.Tests.Web;

/// <summary>Serves a test's pages from 127.0.0.1 on a free port.</summary>
internal sealed class WebTestSite : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<Uri, Reply?> _pages;
    private readonly int _port;

    public WebTestSite(Func<Uri, Reply?> pages)
    {
        _pages = pages;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _listener.Start();
        // The loop is not awaited; it serves one request at a time until Dispose closes the
        // listener.
        _ = ServeAsync();
    }

    public string Url(string path) => $"http://127.0.0.1:{_port}{path}";

    public static Reply Html(string html) => new("text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            var reply = _pages(context.Request.Url!) ?? new Reply("text/plain", "not here"u8.ToArray(), 404);
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.Type;
            if (reply.Disposition is not null)
            {
                context.Response.AddHeader("Content-Disposition", reply.Disposition);
            }

            await context.Response.OutputStream.WriteAsync(reply.Body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Status defaults to 200; a non-null Disposition is sent as a Content-Disposition header.
    /// </summary>
    public sealed record Reply(string Type, byte[] Body, int Status = 200, string? Disposition = null);
}
