using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;

using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.Updates;

/// <summary>
/// Every half hour, and a bit after starting, asks
/// the server whether a newer installer is published, and when there is one and auto-update is
/// on, downloads it, checks it (name, SHA-256, size, signature) and puts it to work with msiexec:
/// installing over the running agent replaces the files and restarts the service, so the
/// watchdog role is the same Windows service and its installer.
/// </summary>
public sealed class AgentUpdater : BackgroundService
{
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan WhileBusy = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>The version compiled into this build.</summary>
    public static Version CurrentVersion { get; } = Version.TryParse(
        typeof(AgentUpdater).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split(['+', '-'])[0], out var version)
        ? version
        : new Version(0, 0, 0);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly AgentSettingsStore _store;
    private readonly ILogger<AgentUpdater> _logger;
    /// <summary>
    /// Remembers the last version tried and when, so the policy can hold back repeated attempts at
    /// a failing installer.
    /// </summary>
    private (Version Version, DateTimeOffset When)? _lastAttempt;
    /// <summary>
    /// Holds the open read handle of the installer that was started, keeping the file from being
    /// replaced while msiexec reads it.
    /// </summary>
    private FileStream? _installerLock;

    public AgentUpdater(AgentSettingsStore store, ILogger<AgentUpdater> logger)
    {
        _store = store;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var delay = FirstCheck;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay sits inside the try, so cancellation during the wait exits the loop
                // cleanly.
                await Task.Delay(delay, stoppingToken);
                var decision = await CheckAsync(stoppingToken);
                // A task was running: come back soon, so the update does not wait for the next regular check
                delay = decision == UpdateDecision.WaitUntilIdle ? WhileBusy : Interval;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }
            // Not connected, a proxy in the way, a half-downloaded file: no update this time.
            catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException
                or TaskCanceledException or UnauthorizedAccessException or InvalidDataException)
            {
                _logger.LogWarning("Update check failed: {Error}", ex.Message);
                delay = Interval;
            }
        }
    }

    private async Task<UpdateDecision> CheckAsync(CancellationToken cancellationToken)
    {
        var settings = _store.Load();
        if (!settings.IsComplete)
        {
            return UpdateDecision.None;
        }

        var server = new Uri(settings.ServerUrl.TrimEnd('/') + "/");
        var info = await _http.GetFromJsonAsync<AgentUpdateInfo>(new Uri(server, "api/agents/update"),
            Json, cancellationToken);

        // The policy is assumed to return Install or WaitUntilIdle only for a non-null answer,
        // which the null-forgiving uses below rely on.
        var decision = UpdatePolicy.Decide(CurrentVersion, info, ExecutionBusySignal.IsBusy(), _lastAttempt,
            DateTimeOffset.UtcNow);
        if (decision == UpdateDecision.WaitUntilIdle)
        {
            // A task is running: the update comes when it finishes (and this check runs again soon)
            _logger.LogInformation("Version {Version} is available; updating once the running task has finished",
                info!.Installer.Version);
        }
        if (decision != UpdateDecision.Install)
        {
            return decision;
        }

        if (server.Scheme == Uri.UriSchemeHttp)
        {
            // The download is checked (SHA-256, size), but both depend on the server, which is
            // unauthenticated over plain http: it may replace the package entirely. Running it with
            // the service's administrator rights means installing bytes nobody signed, so plain http
            // waits for an administrator's explicit opt-in; https keeps working by default.
            if (!settings.AllowHttpUpdates)
            {
                _logger.LogWarning("Version {Version} is available, but updates over http are turned off for this agent (UPDATEOVERHTTP=0); use an https server address",
                    info!.Installer.Version);
                return UpdateDecision.None;
            }
            _logger.LogWarning("Updating over plain http from {Server}: use an https server address so the package cannot be replaced on the way", server);
        }

        var installer = info!.Installer;
        // Any attempt counts against the next checks, success or not
        _lastAttempt = (Version.Parse(installer.Version), DateTimeOffset.UtcNow);

        // Never follow an address the server did not offer for itself: a forged answer would
        // otherwise point the download at any host over plain http
        var url = new Uri(server, installer.Url.TrimStart('/'));
        // Scheme, host and port must match the configured server; the url is resolved against the
        // server, so a relative path can never leave it.
        if (Uri.Compare(url, server, UriComponents.SchemeAndServer, UriFormat.Unescaped,
            StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new InvalidDataException("The server offered the update from another address (" +
                url.GetLeftPart(UriPartial.Authority) + ")");
        }

        _logger.LogInformation("Updating the agent from {Current} to {Version}", CurrentVersion, installer.Version);
        // An earlier installer that left this service running is done with: its lock is let go, so
        // the updates folder can be renewed for this download.
        _installerLock?.Dispose();
        _installerLock = null;
        // The returned stream is still open, so the file cannot be swapped between hashing and
        // installing.
        var (msi, sha256) = await DownloadAsync(url, installer, cancellationToken);
        // The MSI path goes on the msiexec command line: accept only the exact, sequential update
        // package (Melvedex-Agent-x.y.z.msi). A tampered or malformed API response must not be able
        // to become an arbitrary msiexec argument.
        try
        {
            // The update package is signed at publish time (see UpdatePackageSignature): the
            // name, the announced version and the .sig are checked against the downloaded
            // SHA-256 and size. A forged successor fails here.
            var signatureProblem = UpdatePackageCheck.Problem(installer, sha256, msi.Length);
            if (signatureProblem is not null)
            {
                throw new InvalidDataException(signatureProblem);
            }
            // Publishing also signs the installer's own file (UpdateSignature, over this very
            // path): what is on disk must be the file the build made, before it gets the chance
            // to run with administrator rights.
            var fileProblem = UpdateSignature.Check(Environment.ProcessPath, msi.Name);
            if (fileProblem is not null)
            {
                throw new InvalidDataException(fileProblem);
            }
            StartInstaller(msi, installer.Version);
        }
        catch
        {
            await msi.DisposeAsync();
            throw;
        }
        return decision;
    }

    /// <summary>
    /// Downloads into the protected updates folder, checks the SHA-256 and size the server
    /// announced, and returns the file locked against deletion while msiexec is running on it.
    /// </summary>
    private async Task<(FileStream File, string Sha256)> DownloadAsync(Uri url, AgentInstaller installer,
        CancellationToken cancellationToken)
    {
        var folder = CreateProtectedFolder(Path.Combine(DataDir, "updates"));
        var path = Path.Combine(folder, "Melvedex-Agent-" + installer.Version + ".msi");

        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            // CreateNew fails if the file already exists, so a download never writes into a file
            // left in place.
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await response.Content.CopyToAsync(output, cancellationToken);
        }

        // FileShare.Read lets msiexec open the file while writes and deletions are blocked.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            if (!string.Equals(actual, installer.Sha256, StringComparison.OrdinalIgnoreCase)
                || stream.Length != installer.SizeBytes)
            {
                throw new InvalidDataException($"The downloaded {installer.FileName} does not match what the server announced (SHA-256 or size)");
            }
            return (stream, actual);
        }
        catch
        {
            await stream.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// A data folder another local user could have taken over: with its loosened rights it would
    /// not be empty, so it is deleted outright and then created with the same protected rights
    /// as the Melvedex folder.
    /// </summary>
    internal static string CreateProtectedFolder(string path)
    {
        // Everything here is disposable: downloads, logs and msiexec's copy. Another local
        // administrator may own or squat the path. This higher-privilege service must not set its
        // own ACL on another account's object; remove the object first, then let CreateDirectory
        // create a fresh object that becomes SYSTEM-owned and protected before exposure.
        if (Directory.Exists(path))
        {
            // The whole folder is removed each time, including earlier downloads and any files
            // placed there by someone else.
            Directory.Delete(path, recursive: true);
        }
        if (Directory.Exists(path))
        {
            throw new IOException(path + " could not be removed");
        }

        // Created directly with the final ACL: every written file inherits it, with no window
        // in which another local user could see or keep what is written here.
        new DirectoryInfo(path).Create(MachineDataFolder.FolderSecurity(contained: false));
        var folder = new DirectoryInfo(path);
        var security = folder.GetAccessControl();
        // Checked after creation, because another user could have created the path between the
        // delete and the create.
        if (!MachineDataFolder.IsTrustedOwner(path) || !security.AreAccessRulesProtected)
        {
            throw new UnauthorizedAccessException(path + " was created by someone else meanwhile; the update is not installed");
        }
        return path;
    }

    private void StartInstaller(FileStream msi, string version)
    {
        var logsPath = MachineDataFolder.CreateProtected(Path.Combine(DataDir, "logs")).FullName;
        var log = Path.Combine(logsPath, "agent-update-" + version + ".log");
        var msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        // /qn /norestart: one MSI Upgrade, silent. The service restarts with the new files
        // and checks the server again later, so finishing right away takes nothing from it.
        var start = new ProcessStartInfo(msiexec)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each item separately, so a path with spaces stays one argument.
        foreach (var argument in new[] { "/i", msi.Name, "/qn", "/norestart", "/l*v", log })
        {
            start.ArgumentList.Add(argument);
        }
        // The process is not awaited: the install stops and replaces this service.
        using var process = Process.Start(start);
        // Kept locked until the next download or this service's end (MSIs are re-read during an
        // upgrade): the service stops when its installation is removed, so the file goes away
        // with it.
        _installerLock?.Dispose();
        _installerLock = msi;
        _logger.LogInformation("Started the installer for {Version} (log: {Log})", version, log);
    }

    // The same folder as the machine configuration.
    private static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melvedex");

    public override void Dispose()
    {
        _installerLock?.Dispose();
        _http.Dispose();
        base.Dispose();
    }
}
