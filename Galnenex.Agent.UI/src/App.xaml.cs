/*
 * Starts the WPF tray agent: it reads the mode from the command-line arguments and applies the
 * language and accent, then either opens a standalone settings editor or claims a named mutex so
 * that only one such instance runs. A second launch sets a named auto-reset event, which the first
 * instance waits on in a background thread and answers by showing the dashboard. Once the generic
 * host has started, the tray, progress, capture and connection services are resolved from it in
 * turn, and the settings window opens if the settings are incomplete. ExitAsync tears this down
 * and ends with Shutdown, even when a step throws.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.Hosting.Triggers;
using Galnenex.Agent.UI.Services;
using Galnenex.Agent.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Wpf.Ui.Appearance;

namespace Galnenex.Agent.UI;

public partial class App : Application
{
    /// <summary>
    /// Per-user name; it is also the base for the name of the ".Show" event.
    /// </summary>
    private const string SingleInstanceName = "Galnenex.Agent.UI.SingleInstance";

    /// <summary>
    /// Held for the life of the process and released in ExitAsync.
    /// </summary>
    private Mutex? _singleInstance;
    private EventWaitHandle? _showSignal;
    private IHost? _host;

    /// <summary>Application-wide service container.</summary>
    public static IServiceProvider Services => ((App)Current)._host!.Services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // hostArgs receives the arguments that are handed on to the host builder in BuildHost.
        var mode = AgentUiMode.FromArgs(e.Args, out var hostArgs);
        UseLanguage();
        ApplicationAccentColorManager.Apply(System.Windows.Media.Color.FromRgb(79, 70, 229), Wpf.Ui.Appearance.ApplicationTheme.Light);

        // "Edit settings" – the agent's own settings editor. It runs next to a working agent,
        // so it needs no single-instance guard and touches neither the tray nor the connection.
        if (mode.EditSettings)
        {
            ShowSettingsEditor(mode, hostArgs);
            return;
        }

        // A plain user launch is per-user. The machine agent uses its own name in the Global namespace.
        var instanceName = mode.Machine ? @"Global\Galnenex.Agent.UI.SingleInstance.Machine" : SingleInstanceName;

        // When false, another process already holds the name, so this one only signals the other
        // one and exits.
        if (!TryBecomeSingleInstance(instanceName))
        {
            // Already running - wake the existing instance instead of starting a second tray icon.
            if (EventWaitHandle.TryOpenExisting(instanceName + ".Show", out var signal))
                signal.Set();
            Shutdown();
            return;
        }

        // The host must be started before Services is used, which includes the exception handler
        // below.
        _host = BuildHost(mode, hostArgs);
        await _host.StartAsync();

        // Logs UI exceptions to the activity log and marks them handled, so the application keeps
        // running instead of terminating.
        DispatcherUnhandledException += (_, args) =>
        {
            Services.GetRequiredService<AgentActivityLog>().Add(Core.Models.ExecutionLogLevel.Error, $"UI error: {args.Exception.Message}");
            args.Handled = true;
        };

        Services.GetRequiredService<TrayIconService>().Create();
        Services.GetRequiredService<ProgressWindowService>().Start();
        Services.GetRequiredService<WebCaptureBridge>().Start();
        ListenForShowRequests(instanceName);

        var connection = Services.GetRequiredService<AgentConnection>();
        // The machine agent never starts through the Run key.
        AutoStart.Apply(!mode.Machine && connection.Settings.StartWithWindows);

        if (mode.Machine)
        {
            RobotSession.Apply(connection.Settings.Unattended);
            Services.GetRequiredService<SettingsFileWatcher>().Start();
            Services.GetRequiredService<ExecutionBusySignal>().Start();
        }

        await connection.StartAsync();

        // On first run, or with settings that are incomplete, the user is taken straight to the
        // settings window.
        if (!connection.Settings.IsComplete)
            Services.GetRequiredService<WindowService>().ShowSettings();
    }

    /// <summary>Shows the settings editor and shuts down once it is closed.</summary>
    private void ShowSettingsEditor(AgentUiMode mode, string[] hostArgs)
    {
        _host = BuildHost(mode, hostArgs);

        var window = _host.Services.GetRequiredService<SettingsWindow>();
        // The host is disposed before shutdown, and the finally clause ends the application even
        // if disposal throws.
        window.Closed += async (_, _) =>
        {
            try { await ((IAsyncDisposable)_host).DisposeAsync(); }
            finally { Shutdown(); }
        };
        window.Show();
        window.Activate();
    }

    internal static void UseLanguage()
    {
        Galnenex.Agent.UI.Localization.Loc.Use(Galnenex.Agent.UI.Localization.LanguagePreference.ForCurrentUser().Load(), null, null);
        // Makes the framework elements use the chosen language instead of the default one.
        var language = XmlLanguage.GetLanguage(Galnenex.Agent.UI.Localization.Loc.Culture.IetfLanguageTag);
        // WPF throws if metadata for the same type is overridden twice, so this can run only once
        // per process, before elements pick up their default.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(language));
    }

    private static IHost BuildHost(AgentUiMode mode, string[] hostArgs)
    {
        var builder = Host.CreateApplicationBuilder(hostArgs);
        // Read from the host configuration, which includes command-line arguments such as
        // "--settings=agent.json". A relative path is made absolute against the current directory,
        // and machine mode ignores the value.
        var settingsPath = builder.Configuration["settings"];
        var store = mode.Machine
            ? AgentSettingsStore.ForMachine()
            : settingsPath is null ? AgentSettingsStore.ForCurrentUser() : new AgentSettingsStore(Path.GetFullPath(settingsPath));

        builder.Services.AddSingleton<IHotkeyRegistry, WpfHotkeyRegistry>();
        builder.Services.AddTask1AgentHost(store);
        builder.Services.AddSingleton(mode);
        builder.Services.AddSingleton<Galnenex.Agent.Core.Interfaces.IUserPrompt, WpfUserPrompt>();
        builder.Services.AddSingleton<IDesktopElementPicker, DesktopPicker>();
        builder.Services.AddSingleton<ICaptureCancelConfirmation, CaptureCancelPrompt>();
        builder.Services.AddSingleton<IPathPicker, WpfPathPicker>();
        builder.Services.AddSingleton<IDesktopRecorder, DesktopRecorder>();
        builder.Services.AddSingleton<Galnenex.Agent.Core.Interfaces.IScreenHighlighter, WpfScreenHighlighter>();
        builder.Services.AddSingleton<WindowService>();
        builder.Services.AddSingleton<TrayIconService>();
        builder.Services.AddSingleton<ProgressWindowService>();
        builder.Services.AddSingleton<SettingsFileWatcher>();
        builder.Services.AddSingleton<ExecutionBusySignal>();
        builder.Services.AddSingleton<ViewModels.DashboardViewModel>();
        builder.Services.AddTransient<ViewModels.SettingsViewModel>();
        builder.Services.AddTransient<DashboardWindow>();
        builder.Services.AddTransient<SettingsWindow>();
        return builder.Build();
    }

    /// <summary>Claims the single-instance mutex; false when another instance already owns it.</summary>
    private bool TryBecomeSingleInstance(string name)
    {
        try
        {
            // initiallyOwned is true, and created reports whether this call made the mutex; if the
            // name already existed, ownership is not taken and the method returns false.
            _singleInstance = new Mutex(true, name, out var created);
            return created;
        }
        catch (UnauthorizedAccessException)
        {
            // The name exists and belongs to another account - another instance is running.
            return false;
        }
    }

    private void ListenForShowRequests(string instanceName)
    {
        // Auto-reset, so each Set wakes one wait and the event resets for the next request.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName + ".Show");
        new Thread(() =>
        {
            // The thread is a background thread, so it does not keep the process alive.
            // Dispatcher.Invoke moves the call to the UI thread, which owns the windows.
            while (_showSignal.WaitOne())
                Dispatcher.Invoke(() => Services.GetRequiredService<WindowService>().ShowDashboard(false));
        })
        { IsBackground = true, Name = "Show requests" }.Start();
    }

    public async Task ExitAsync()
    {
        try
        {
            if (_host is not null)
            {
                // The connection is stopped first, then the tray icon removed, then the host given
                // up to five seconds to stop before disposal.
                await Services.GetRequiredService<AgentConnection>().StopAsync();
                Services.GetRequiredService<TrayIconService>().Dispose();
                await _host.StopAsync(TimeSpan.FromSeconds(5));
                await ((IAsyncDisposable)_host).DisposeAsync();
            }

            _showSignal?.Dispose();
            _singleInstance?.ReleaseMutex();
            _singleInstance?.Dispose();
        }
        finally
        {
            // Runs even when a teardown step throws, so the application always exits.
            Shutdown();
        }
    }
}
