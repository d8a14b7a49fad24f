/*
 * Polls the local server's setup-status endpoint about once a second for up to 90 seconds, then
 * opens the root page with the shell's default handler. The page opens even if the server never
 * answered, because only a success status ends the loop early.
 */
using System.Diagnostics;
using System.Net.Http;

namespace Galnenex.ServerHost;

/// <summary>
/// Opens the page in the current user's browser once the server answers.
/// </summary>
public static class BrowserLauncher
{
    static readonly TimeSpan WaitAtMost = TimeSpan.FromSeconds(90);

    public static async Task OpenWhenReadyAsync(int port)
    {
        var url = $"http://localhost:{port}/";

        using var probe = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(3),
        };

        var deadline = DateTime.UtcNow + WaitAtMost;

        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var response = await probe.GetAsync(url + "api/setup/status");
                if (response.IsSuccessStatusCode)
                {
                    break;
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                // The server has not bound its port yet.
            }

            await Task.Delay(TimeSpan.FromSeconds(1));
        }

        var startInfo = new ProcessStartInfo(url)
        {
            UseShellExecute = true,
        };

        // With shell execution, Start can return null when an already running program handles the
        // URL, so only a returned handle is disposed.
        Process.Start(startInfo)?.Dispose();
    }
}
