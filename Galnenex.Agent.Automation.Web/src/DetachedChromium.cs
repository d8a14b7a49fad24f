using System.Diagnostics;

using Microsoft.Playwright;

using Galnenex.Agent.Core.Interfaces;

using Registry = Microsoft.Win32.Registry;

namespace Galnenex.Agent.Automation.Web;

/// <summary>
/// Chromium started outside Playwright, controlled over the Chrome DevTools protocol.
/// </summary>
internal static class DetachedChromium
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Where every profile lives until its browser goes away, kept with the rest of the agent's data.
    /// </summary>
    private static string ProfilesRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Melvedex", "browser-profiles");

    /// <summary>
    /// Starts the windowed browser and attaches Playwright to it.
    /// </summary>
    /// <param name="playwright">The engine that will drive the browser once attached.</param>
    /// <param name="kind">Which of the two chromium browsers to run.</param>
    /// <param name="cancellationToken">Stop the wait for the browser to come up.</param>
    /// <exception cref="InvalidOperationException">The browser is not installed or will not start.</exception>
    public static async Task<IBrowser> LaunchAsync(
        IPlaywright playwright,
        BrowserKind kind,
        CancellationToken cancellationToken)
    {
        var path = ExecutablePath(kind);

        if (path is null)
        {
            throw new InvalidOperationException($"{kind} is not installed on this agent");
        }

        // Runs before the new profile is made, and skips anything younger than five minutes, so a
        // profile being set up concurrently is not removed.
        DeleteUnusedProfiles();

        // A fresh profile rather than the user's own one: a browser cannot share a profile,
        // and this one starts with nothing of theirs in it.
        var profile = Directory.CreateDirectory(Path.Combine(ProfilesRoot, Guid.NewGuid().ToString("N"))).FullName;

        var startInfo = new ProcessStartInfo(path) { UseShellExecute = false };

        // Port 0 lets the browser pick a free port and write it to DevToolsActivePort in the
        // profile, which is how the port is found.
        foreach (var argument in new[]
                 {
                     "--remote-debugging-port=0",
                     $"--user-data-dir={profile}",
                     "--no-first-run",
                     "--no-default-browser-check",
                     "about:blank"
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Disposing the Process only frees the handle; the browser keeps running after this method
        // returns.
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Could not start {kind}");
        int port;

        try
        {
            port = await WaitForPortAsync(profile, process, cancellationToken);
            return await playwright.Chromium.ConnectOverCDPAsync($"http://127.0.0.1:{port}");
        }
        catch
        {
            // A browser that was started but could not be attached is closed again, so failed
            // launches leave nothing running.
            process.Kill(entireProcessTree: true);
            throw;
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// Closes the browser, which Playwright then finds gone rather than merely detached.
    /// </summary>
    public static async Task CloseAsync(IBrowser browser)
    {
        try
        {
            var session = await browser.NewBrowserCDPSessionAsync();
            await session.SendAsync("Browser.close");
        }
        catch (PlaywrightException)
        {
            // Already gone, which is exactly what was wanted.
        }
    }

    /// <summary>
    /// The ports of chromium windows that were started for this purpose and are still running.
    /// </summary>
    public static IReadOnlyList<int> RunningPorts()
    {
        if (!Directory.Exists(ProfilesRoot))
        {
            return [];
        }

        var ports = new List<int>();

        foreach (var profile in Directory.EnumerateDirectories(ProfilesRoot))
        {
            try
            {
                // A port file left in a profile whose browser has exited would name a stale port,
                // so it is read only while the profile is locked.
                if (!IsInUse(profile))
                {
                    continue;
                }

                // Only the first line is read; it holds the port number.
                var port = File.ReadLines(Path.Combine(profile, "DevToolsActivePort")).FirstOrDefault();

                if (int.TryParse(port, out var number) && number > 0)
                {
                    ports.Add(number);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Still being written, already gone, or not one of ours; not running, either way.
            }
        }

        return ports;
    }

    /// <remarks>
    /// The file may exist before it names a port, so only a positive number in it is the answer.
    /// </remarks>
    private static async Task<int> WaitForPortAsync(
        string profile,
        Process process,
        CancellationToken cancellationToken)
    {
        var portFile = Path.Combine(profile, "DevToolsActivePort");
        var deadline = DateTime.UtcNow + StartTimeout;

        // Both the deadline and the process exit are checked each round, so a browser that dies
        // early fails within about 100 ms rather than after 30 seconds.
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(portFile))
            {
                try
                {
                    var port = File.ReadLines(portFile).FirstOrDefault();

                    if (int.TryParse(port, out var number) && number > 0)
                    {
                        return number;
                    }
                }
                catch (IOException)
                {
                    // Half-written; try again shortly.
                }
            }

            // An exit code of 0 does not throw, so the wait goes on until the deadline or until
            // the port file appears.
            if (process.HasExited && process.ExitCode != 0)
            {
                throw new InvalidOperationException($"The browser exited during start-up (code {process.ExitCode})");
            }

            // Cancellation surfaces here as OperationCanceledException rather than
            // InvalidOperationException.
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
        }

        throw new InvalidOperationException("The browser did not open its automation port in time");
    }

    /// <remarks>
    /// Profiles older than five minutes whose browser has gone are removed, so repeated
    /// launches do not grow the folder without limit.
    /// </remarks>
    private static void DeleteUnusedProfiles()
    {
        if (!Directory.Exists(ProfilesRoot))
        {
            return;
        }

        foreach (var profile in Directory.EnumerateDirectories(ProfilesRoot))
        {
            try
            {
                // A creation time within the last five minutes skips the profile even if its
                // browser is gone, leaving room for one still starting.
                if (Directory.GetCreationTimeUtc(profile) > DateTime.UtcNow.AddMinutes(-5) || IsInUse(profile))
                {
                    continue;
                }

                Directory.Delete(profile, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The browser closed between looking and deleting, or a file is still held.
            }
        }
    }

    private static bool IsInUse(string profile)
    {
        // Outside Windows Chromium holds no lockfile: its SingletonLock link names the host and the
        // process id of the browser that owns the profile, as "host-1234".
        if (!OperatingSystem.IsWindows())
        {
            return OwnerIsRunning(Path.Combine(profile, "SingletonLock"));
        }

        var lockfile = Path.Combine(profile, "lockfile");

        // No lockfile means the profile was never opened or its browser has gone.
        if (!File.Exists(lockfile))
        {
            return false;
        }

        try
        {
            // Opening with FileShare.None fails while Chromium holds the file, so success means no
            // browser owns this profile.
            using (File.Open(lockfile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                return false;
            }
        }
        catch (IOException)
        {
            // Chromium holds it exclusively for as long as the profile is its own.
            return true;
        }
    }

    /// <remarks>
    /// A link left behind by a browser that has exited names a process that is gone.
    /// </remarks>
    private static bool OwnerIsRunning(string singletonLock)
    {
        var owner = new FileInfo(singletonLock).LinkTarget;
        if (owner is null || !int.TryParse(owner[(owner.LastIndexOf('-') + 1)..], out var id))
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(id);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <remarks>
    /// The App Paths registrations are asked first; the well-known install folders are the fallback.
    /// </remarks>
    private static string? ExecutablePath(BrowserKind kind)
    {
        var (folders, exe) = kind == BrowserKind.Chrome
            ? (new[] { @"Google\Chrome\Application" }, "chrome.exe")
            : (new[] { @"Microsoft\Edge\Application" }, "msedge.exe");

        // The current user's registration wins over the machine-wide one. Only Windows has a
        // registry; elsewhere the folders below are asked alone.
        foreach (var hive in OperatingSystem.IsWindows() ? new[] { Registry.CurrentUser, Registry.LocalMachine } : [])
        {
            using var key = hive.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\App Paths\{exe}");

            // The registered value may be wrapped in quotes, so they are removed before checking
            // that the file exists.
            if (key?.GetValue(null) is string registered && File.Exists(registered.Trim('"')))
            {
                return registered.Trim('"');
            }
        }

        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };

        return roots
            .SelectMany(root => folders.Select(folder => Path.Combine(root, folder, exe)))
            .FirstOrDefault(File.Exists);
    }
}
