/*
 * Mirrors three event sources (the agent connection, the execution host and the activity log) into
 * bindable properties and collections for the agent's window. Their events arrive off the UI
 * thread and are posted through OnUi before RefreshConnection, RefreshExecutions or AddLog touch
 * any bound state. Two one-second DispatcherTimers keep time-dependent text current without
 * events: one re-renders the retry countdown while a reconnect is scheduled, the other updates
 * elapsed time while a task runs. The constructor seeds the log and renders both panels once, so
 * the window is correct before any event fires.
 */
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.UI.Localization;
using Galnenex.Agent.UI.Services;

namespace Galnenex.Agent.UI.ViewModels;

/// <summary>One log line in the dashboard's connection log.</summary>
public sealed record LogItem(string Time, string Level, string Message, Brush Brush);

/// <summary>
/// The agent's window: connection status, the machine this agent runs on, the task being
/// executed right now (if any), and the recent history.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Each brush is built once per process and frozen, so every binding in every instance shares
    /// the same objects.
    /// </summary>
    private static readonly Brush Success = Frozen(22, 163, 74);
    private static readonly Brush Warning = Frozen(217, 119, 6);
    private static readonly Brush Danger = Frozen(220, 38, 38);
    private static readonly Brush Muted = Frozen(156, 163, 175);
    private static readonly Brush Text = Frozen(55, 65, 81);

    /// <summary>How many lines the log keeps - enough to read what happened without the window
    /// ever holding a session's worth.</summary>
    private const int MaxLogItems = 1000;

    private readonly AgentConnection _connection;
    private readonly ExecutionHost _host;
    private readonly WindowService _windows;
    /// <summary>
    /// Started and stopped only by RefreshExecutions, so it ticks only while a task is current.
    /// </summary>
    private readonly DispatcherTimer _elapsedTimer;
    /// <summary>
    /// Started and stopped only by RefreshConnection, so it ticks only while the connection reports
    /// a scheduled retry.
    /// </summary>
    private readonly DispatcherTimer _retryTimer;

    public ObservableCollection<RecentExecutionItem> Recent { get; } = [];
    public ObservableCollection<LogItem> Logs { get; } = [];

    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string? _statusDetail;
    [ObservableProperty] private Brush _statusBrush = Muted;
    [ObservableProperty] private string _agentName = string.Empty;
    [ObservableProperty] private string _serverUrl = string.Empty;
    [ObservableProperty] private string? _currentTask;
    [ObservableProperty] private string _currentElapsed = string.Empty;

    public DashboardViewModel(
        AgentConnection connection,
        ExecutionHost host,
        AgentActivityLog activity,
        WindowService windows)
    {
        _connection = connection;
        _host = host;
        _windows = windows;
        MachineName = Environment.MachineName;
        OsVersion = Environment.OSVersion.VersionString;
        AgentVersion = AgentConnection.AgentVersion;
        IpAddress = FindIpAddress();

        // TakeLast applies the same cap AddLog enforces, so an activity history longer than
        // MaxLogItems opens already trimmed to its newest entries.
        foreach (var entry in activity.Entries.TakeLast(MaxLogItems)) Logs.Add(ToItem(entry));

        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick += (_, _) => UpdateElapsed();

        _retryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // A tick changes nothing on the connection; it re-runs RefreshConnection purely to
        // recompute the "retrying in N s" text.
        _retryTimer.Tick += (_, _) => RefreshConnection();

        // Each handler posts to the dispatcher instead of running inline, because these sources
        // raise events on other threads.
        connection.Changed += () => OnUi(RefreshConnection);
        host.Changed += () => OnUi(RefreshExecutions);
        activity.Added += entry => OnUi(() => AddLog(entry));

        // Initial render, since no Changed event may fire until the state next changes.
        RefreshConnection();
        RefreshExecutions();
    }

    /// <summary>Fixed for the session: this window describes the machine it runs on.</summary>
    public string MachineName { get; }
    public string OsVersion { get; }
    public string AgentVersion { get; }
    public string IpAddress { get; }

    /// <summary>True while a task is executing - the dashboard doubles as the "stop" surface.</summary>
    public bool IsRunning => CurrentTask is not null;
    public bool HasRecent => Recent.Count > 0;

    /// <summary>
    /// IsRunning is computed from CurrentTask, so its change notification has to be forwarded here
    /// or bindings on it would never refresh.
    /// </summary>
    partial void OnCurrentTaskChanged(string? value) => OnPropertyChanged(nameof(IsRunning));

    [RelayCommand]
    private Task Reconnect() => Task.Run(_connection.StartAsync);

    [RelayCommand]
    private void OpenSettings() => _windows.ShowSettings();

    /// <summary>
    /// Cancels whatever is running. The task ends as Cancelled, which is what an operator
    /// stopping a long workflow should see in history - it is not a failure.
    /// </summary>
    [RelayCommand]
    private void StopCurrent()
    {
        var current = _host.Current;
        // With nothing running the command does nothing.
        if (current is not null) _host.Cancel(current.ExecutionId);
    }

    [RelayCommand]
    private void CopyLogs() =>
        Clipboard.SetText(string.Join(Environment.NewLine,
            Logs.Select(log => $"{log.Time}  {log.Level,-7}  {log.Message}")));

    [RelayCommand]
    private void ClearLogs() => Logs.Clear();

    private void RefreshConnection()
    {
        var settings = _connection.Settings;
        AgentName = settings.AgentName;
        ServerUrl = settings.ServerUrl;

        // The guarded Connecting arm must stay before the plain one or it would never match;
        // FailedAttempts 2 shows "attempt 3", the one now in progress.
        var state = _connection.State;
        // Computed once so the status line and the detail show the same countdown.
        var retry = RetryText(_connection.NextRetryAt);
        (StatusText, StatusBrush) = state switch
        {
            ConnectionState.Connected => (Loc.T("Connected"), Success),
            ConnectionState.AwaitingApproval => (Loc.T("Waiting for approval"), Warning),
            // A connection that has already failed shows that it is trying again.
            ConnectionState.Connecting when _connection.FailedAttempts > 0 =>
                (Loc.T("Reconnecting… (attempt {attempt})", ("attempt", _connection.FailedAttempts + 1)), Warning),
            ConnectionState.Connecting => (Loc.T("Connecting…"), Warning),
            ConnectionState.Disconnected => (retry is null ? Loc.T("Disconnected") : Loc.T("Disconnected · retrying {when}", ("when", retry)), Danger),
            ConnectionState.Refused => (Loc.T("Refused by the server"), Danger),
            _ => (Loc.T("Not configured"), Muted),
        };

        // Only a refusal with an error gets the combined text: the raw reason, localized advice
        // chosen from it, then the retry time if one is scheduled. Connected and AwaitingApproval
        // ignore LastError; every other state shows the localized error or nothing.
        StatusDetail = state switch
        {
            ConnectionState.Connected => Loc.T("Ready to run tasks from {server}", ("server", settings.ServerUrl)),
            ConnectionState.AwaitingApproval => Loc.T("Connected to {server}, but an administrator has to approve this agent (Administration → Agents in the web app) before it runs tasks.", ("server", settings.ServerUrl)),
            ConnectionState.Refused when _connection.LastError is { } refusal =>
                refusal + ". " + Loc.T(ReconnectPolicy.AdviceFor(refusal)) + (retry is null ? string.Empty : " " + Loc.T("Trying again {when}.", ("when", retry))),
            _ => _connection.LastError is { } error ? Loc.T(error) : null,
        };

        // Re-evaluated on every refresh, including timer ticks, so the timer stops itself once
        // NextRetryAt is cleared.
        if (_connection.NextRetryAt is not null) _retryTimer.Start();
        else _retryTimer.Stop();
    }

    /// <summary>"in 4 s", "now" - the countdown to the next reconnect, or null when none is scheduled.</summary>
    private static string? RetryText(DateTimeOffset? at)
    {
        if (at is not { } retryAt) return null;
        // Rounding up means 0.2 s remaining still shows "in 1 s"; only at or after the scheduled
        // time does the text become "now".
        var seconds = (int)Math.Ceiling((retryAt - DateTimeOffset.Now).TotalSeconds);
        return seconds > 0 ? Loc.T("in {seconds} s", ("seconds", seconds)) : Loc.T("now");
    }

    private void RefreshExecutions()
    {
        CurrentTask = _host.Current?.TaskName;
        UpdateElapsed();
        if (IsRunning) _elapsedTimer.Start();
        else _elapsedTimer.Stop();

        // The list is rebuilt wholesale on every host change, in the order _host.Recent yields.
        Recent.Clear();
        foreach (var finished in _host.Recent)
        {
            // Any status other than Completed or Cancelled is coloured as a failure.
            var brush = finished.Status switch
            {
                ExecutionStatus.Completed => Success,
                ExecutionStatus.Cancelled => Warning,
                _ => Danger,
            };
            Recent.Add(new RecentExecutionItem(
                finished.TaskName,
                finished.StartedAt.ToString("HH:mm:ss", Loc.Culture),
                FormatDuration(finished.Duration),
                finished.Status.ToString(),
                brush,
                finished.Error));
        }
        // HasRecent is computed from Recent.Count, so its notification is raised by hand after the
        // rebuild.
        OnPropertyChanged(nameof(HasRecent));
    }

    private void UpdateElapsed()
    {
        var current = _host.Current;
        // Called both on host changes and on each timer tick, so the display advances once a
        // second during a run.
        CurrentElapsed = current is null ? string.Empty : FormatDuration(DateTimeOffset.Now - current.StartedAt);
    }

    private void AddLog(AgentActivity entry)
    {
        // Trims from the front, dropping the oldest lines once the cap is exceeded.
        Logs.Add(ToItem(entry));
        while (Logs.Count > MaxLogItems) Logs.RemoveAt(0);
    }

    private static LogItem ToItem(AgentActivity entry)
    {
        // Levels other than Error, Warning and Debug fall through to the neutral text colour.
        var brush = entry.Level switch
        {
            ExecutionLogLevel.Error => Danger,
            ExecutionLogLevel.Warning => Warning,
            ExecutionLogLevel.Debug => Muted,
            _ => Text,
        };
        return new LogItem(entry.Timestamp.ToString("HH:mm:ss", Loc.Culture), entry.Level.ToString(), entry.Message, brush);
    }

    /// <summary>
    /// Under a minute shows tenths, e.g. 42.34 s gives "42.3 s"; otherwise whole minutes and
    /// leftover seconds, so 125 s gives "2 min 5 s" and 3725 s gives "62 min 5 s", since hours are
    /// folded into minutes.
    /// </summary>
    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalSeconds < 60
            ? Loc.T("{seconds} s", ("seconds", duration.TotalSeconds.ToString("0.0", Loc.Culture)))
            : Loc.T("{minutes} min {seconds} s", ("minutes", (int)duration.TotalMinutes), ("seconds", duration.Seconds));

    /// <summary>
    /// Takes the first IPv4 address of the first up, non-loopback interface in enumeration order,
    /// or "–" when none has one; it is read once at construction.
    /// </summary>
    private static string FindIpAddress() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                          && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "–";

    /// <summary>The connection and process deliver events off WPF's thread.</summary>
    private static void OnUi(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

    /// <summary>Status colours shared by the brushes above, frozen so WPF may reuse them.</summary>
    private static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // A frozen brush is immutable and can be used from any thread.
        brush.Freeze();
        return brush;
    }
}
