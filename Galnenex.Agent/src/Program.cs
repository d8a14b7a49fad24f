using Galnenex.Agent;
using Galnenex.Agent.CommandLine;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.Sessions;
using Galnenex.Agent.Updates;

using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.EventLog;

// Only recognised arguments divert to the command-line handler; anything else, including host
// switches such as --settings, falls through to normal hosting.
if (args.Length > 0 && AgentCommandLine.Handles(args))
{
    return AgentCommandLine.Run(args);
}

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "MelvedexAgent");

// An explicit settings file marks a non-installed run: the service, the agent console and the
// portable agent then write to the same places instead of C:\ProgramData\Melvedex.
string? explicitSettings = builder.Configuration["settings"];
IReadOnlyList<string> dataFolderNotes = [];
// Both conditions must hold: a service started with --settings behaves like the console and
// portable runs and uses their file locations.
if (WindowsServiceHelpers.IsWindowsService() && explicitSettings is null)
{
    // The Melvedex folder has the privacy settings, the agent token and its logs, so restrict
    // it to SYSTEM and administrators before logging or reading anything into it.
    builder.Services.Configure<EventLogSettings>(settings => settings.SourceName = "Melvedex Agent");
    // This runs before the host is built, so it cannot log; problems are collected as notes and
    // written once logging exists.
    try { dataFolderNotes = MachineDataFolder.Secure(); }
    // The service keeps working (the data is already protected by inheritance), it logs why.
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
    {
        dataFolderNotes = [$"Could not set the access rules of {MachineDataFolder.Path}: {ex.Message}"];
    }
    // The Windows service runs as SYSTEM, session 0: the options and the file are per user, so it
    // delegates both to a supervisor inside every signed-in session.
    builder.Logging.AddProvider(new FileLoggerProvider(FileLoggerProvider.DefaultFolder));
    // Loaded once here so that a broken settings file surfaces at startup; the unattended flag is
    // reloaded on every query so edits apply without a restart.
    AgentSettingsStore machine = AgentSettingsStore.ForMachine();
    machine.Load();
    // The tray opens on its own in each session; the name lets it close when its agent goes away
    string tray = builder.Configuration["tray"]
        ?? Path.Combine(AppContext.BaseDirectory, "Melvedex.Agent.UI.exe");
    builder.Services.AddSingleton<TimeProvider>(TimeProvider.System);
    builder.Services.AddSingleton<IWindowsSessions, WindowsSessions>();
    builder.Services.AddSingleton<IUserProcessLauncher, UserProcessLauncher>();
    builder.Services.AddSingleton(new SupervisorOptions(Path.GetFullPath(tray),
        () => machine.Load().Unattended));
    builder.Services.AddSingleton<SessionSupervisor>();
    builder.Services.AddHostedService<SupervisorService>();
    // The agent inside a session asks here for its identity (see IdentityPipeServer)
    builder.Services.AddSingleton(machine);
    // The cast assumes the machine store's identity is the protected file variant; any other
    // implementation throws here at startup.
    builder.Services.AddSingleton<ProtectedIdentityFile>((ProtectedIdentityFile)machine.Identity);
    builder.Services.AddHostedService<IdentityPipeServer>();
    // The watchdog: fetch, verify and install published agent updates
    builder.Services.AddHostedService<AgentUpdater>();
}
else
{
    // Without an explicit file the console run shares the machine settings with the service.
    AgentSettingsStore agentSettings = explicitSettings is not null
        ? new AgentSettingsStore(Path.GetFullPath(explicitSettings))
        : AgentSettingsStore.ForMachine();
    builder.Services.AddTask1AgentHost(agentSettings);
    builder.Services.AddHostedService<Worker>();
}

var host = builder.Build();

// Notes about the data folder are logged once the host (and its log file sink) exist.
if (dataFolderNotes.Count > 0)
{
    // Notes go through the host's logger factory so they reach the file sink and the event log,
    // not only the console.
    var logger = host.Services.GetRequiredService<ILoggerFactory>()
        .CreateLogger("Galnenex.Agent.DataFolder");
    foreach (var note in dataFolderNotes)
    {
        logger.LogWarning("{Note}", note);
    }
}

host.Run();
return 0;
