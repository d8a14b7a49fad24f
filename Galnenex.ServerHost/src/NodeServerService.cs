/*
 * Keeps a Node server child process running for the life of the host. ExecuteAsync loops over
 * RunOnceAsync, which starts node with the entry script and environment taken from the layout,
 * writes each stdout and stderr line to the log, and waits for the process to exit. After an
 * unexpected exit, the loop waits a growing delay before restarting. When the stopping token
 * fires, StopAsync closes the child's stdin and waits up to 20 seconds before killing its process
 * tree.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Hosting;

namespace Galnenex.ServerHost;

/// <summary>
/// Runs the managed Node process as a boot-time Windows service: starts it at startup,
/// respawns it if it exits, and ends it when the service stops.
/// </summary>
public sealed class NodeServerService(ServerLayout layout, ServerLog log) : BackgroundService
{
    static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(20);

    static readonly TimeSpan[] RestartDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
    ];

    static readonly TimeSpan StableAfter = TimeSpan.FromMinutes(2);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var failures = 0;

        while (!stoppingToken.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;

            int exitCode;
            try
            {
                exitCode = await RunOnceAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                log.Host($"Could not start the server: {exception.Message}", "error");
                // A process that fails to start counts as a failure with exit code -1, so it backs
                // off the same way a crash does.
                exitCode = -1;
            }

            // A cancelled run returns 0 after StopAsync, and checking the token here keeps a
            // shutdown from being logged as a crash and delayed.
            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            // A run that lasted some minutes resets the count rather than backing off forever.
            failures = DateTime.UtcNow - started > StableAfter ? 1 : failures + 1;
            // The first failure waits 2 s, the second 5 s, and the fifth or later 1 min, because
            // the index is clamped to the last entry. A run longer than 2 minutes sets failures
            // back to 1, so the next delay is 2 s again.
            var delay = RestartDelays[Math.Min(failures, RestartDelays.Length) - 1];

            log.Host($"The server stopped unexpectedly (exit code {exitCode}); restarting in {delay.TotalSeconds:0} s", "error");

            try
            {
                await Task.Delay(delay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    async Task<int> RunOnceAsync(CancellationToken stoppingToken)
    {
        var startInfo = new ProcessStartInfo(layout.NodeExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(layout.EntryScript)!,
        };

        startInfo.ArgumentList.Add(layout.EntryScript);
        startInfo.Environment["NODE_ENV"] = "production";
        startInfo.Environment["PORT"] = layout.Port.ToString(CultureInfo.InvariantCulture);
        startInfo.Environment["WEB_ROOT"] = layout.WebRoot;
        startInfo.Environment["GALNENEX_STDIN_SHUTDOWN"] = "1";
        startInfo.Environment["GALNENEX_CONFIG"] = Path.Combine(layout.DataDir, "server.json");

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not start " + layout.NodeExe);

        log.Host($"Server started (process {process.Id}, port {layout.Port})");

        process.OutputDataReceived += (_, line) =>
        {
            if (line.Data is not null)
            {
                log.Write(line.Data);
            }
        };

        process.ErrorDataReceived += (_, line) =>
        {
            if (line.Data is not null)
            {
                log.Write(line.Data);
            }
        };

        // Reading starts only after both handlers are attached. Without these asynchronous reads,
        // the redirected pipes could fill up and block the child.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(stoppingToken);
            return process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            // Cancelling the wait means the service is stopping, so the child is shut down before
            // the using statement disposes the process handle.
            await StopAsync(process);
            return 0;
        }
    }

    async Task StopAsync(Process process)
    {
        log.Host("Service stopping: asking the server to shut down");

        try
        {
            // Closing stdin is the shutdown signal the server is told to listen for.
            process.StandardInput.Close();

            using var timeout = new CancellationTokenSource(StopTimeout);
            await process.WaitForExitAsync(timeout.Token);
            log.Host("Server stopped");
        }
        catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException or IOException)
        {
            // This is reached on the timeout or when stdin cannot be closed. Killing the whole
            // tree also ends any processes that node started.
            log.Host($"The server did not stop within {StopTimeout.TotalSeconds:0} s; ending it", "warn");
            process.Kill(entireProcessTree: true);
        }
    }
}
