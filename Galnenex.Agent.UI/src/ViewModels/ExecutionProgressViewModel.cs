/*
 * Mirrors one execution's live state from the host into bindable properties, polling the host's
 * current progress on a 200 ms dispatcher timer. While that progress record carries this
 * execution's id, each tick copies its text, percentage, pause state and elapsed time. Once it no
 * longer does, the run is looked up among the host's recent results, the timer stops, the final
 * status is shown and Finished fires. Pause and resume act on the host, not on one id, and refresh
 * at once; Stop cancels by id; Dispose only stops the timer.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.UI.Localization;

namespace Galnenex.Agent.UI.ViewModels;

/// <summary>
/// Drives the progress window for one execution: updates five times a second
/// while it runs, exposes pause / resume / stop, and stops itself once the run
/// has finished.
/// </summary>
public sealed partial class ExecutionProgressViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Frozen brushes are read-only, so these static instances can be shared by every view model
    /// and window.
    /// </summary>
    private static readonly Brush Running = Frozen(79, 70, 229);
    private static readonly Brush Paused = Frozen(217, 119, 6);
    private static readonly Brush Success = Frozen(22, 163, 74);
    private static readonly Brush Failure = Frozen(220, 38, 38);

    private readonly ExecutionHost _host;
    private readonly DispatcherTimer _timer;
    private readonly string _executionId;

    /// <summary>
    /// Starts at construction time but is replaced by the host's StartedAt on every matching
    /// refresh.
    /// </summary>
    private DateTimeOffset _startedAt;

    [ObservableProperty] private string _taskName = string.Empty;
    [ObservableProperty] private string _command = Loc.T("Starting…");
    [ObservableProperty] private string _lineText = string.Empty;
    [ObservableProperty] private double _percent;
    [ObservableProperty] private string _elapsed = Format(TimeSpan.Zero);
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PauseLabel))]
    private bool _isPaused;
    [ObservableProperty] private string _pauseMessage = string.Empty;
    [ObservableProperty] private bool _isFinished;
    [ObservableProperty] private string _statusText = Loc.T("Running");
    [ObservableProperty] private Brush? _statusBrush = Running;

    public ExecutionProgressViewModel(ExecutionHost host, string executionId)
    {
        _host = host;
        _executionId = executionId;
        _startedAt = DateTimeOffset.Now;

        // The timer runs on the constructing thread's dispatcher, so the view model must be built
        // on the UI thread for Refresh and Finished to run there.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background,
            (_, _) => Refresh(),
            System.Windows.Threading.Dispatcher.CurrentDispatcher);

        Refresh();
        // A run that had already ended is summed up by the Refresh above: nothing is left to poll.
        if (!IsFinished) _timer.Start();
    }

    /// <summary>Raised on the UI thread once the run has ended.</summary>
    public event Action? Finished;

    public string PauseLabel => IsPaused ? Loc.T("Run") : Loc.T("Pause");

    [RelayCommand]
    private void TogglePause()
    {
        // Resume and Pause take no execution id, so they act on whatever the host is running.
        if (IsPaused) _host.Resume();
        else _host.Pause();

        // Refreshing here updates the status and PauseLabel without waiting up to 200 ms for the
        // next tick.
        Refresh();
    }

    [RelayCommand]
    private void Stop() => _host.Cancel(_executionId);

    public void Dispose() => _timer.Stop();

    private void Refresh()
    {
        if (_host.Progress is { } progress && progress.ExecutionId == _executionId)
        {
            _startedAt = progress.StartedAt;
            TaskName = progress.TaskName;
            Command = progress.Command;
            LineText = progress.Line > 0
                ? Loc.T("Line {line} of {total}", ("line", progress.Line), ("total", progress.TotalLines))
                : Loc.T("{total} lines", ("total", progress.TotalLines));
            // A zero total yields 0 instead of dividing by zero, and the clamp keeps a line past
            // the total at 100.
            Percent = progress.TotalLines > 0
                ? Math.Clamp(100.0 * progress.Line / progress.TotalLines, 0, 100)
                : 0;

            IsPaused = progress.IsPaused;
            PauseMessage = progress.IsPaused ? progress.PauseMessage ?? string.Empty : string.Empty;
            StatusText = IsPaused ? Loc.T("Paused") : Loc.T("Running");
            StatusBrush = IsPaused ? Paused : Running;

            Elapsed = Format(DateTimeOffset.Now - _startedAt);
            return;
        }

        // The run is no longer in progress – it has either just finished or was never ours.
        var result = _host.Recent.FirstOrDefault(run => run.ExecutionId == _executionId);
        // With no recent result yet, the timer keeps polling; the IsFinished check makes the block
        // below run once, so Finished is raised once.
        if (result is null || IsFinished) return;

        _timer.Stop();
        IsFinished = true;
        IsPaused = false;
        PauseMessage = string.Empty;
        TaskName = result.TaskName;
        Elapsed = Format(result.Duration);

        (StatusText, StatusBrush) = result.Status switch
        {
            ExecutionStatus.Completed => (Loc.T("Completed"), Success),
            ExecutionStatus.Cancelled => (Loc.T("Stopped"), Paused),
            _ => (Loc.T("Failed"), Failure),
        };

        // Other outcomes keep the last polled percentage.
        if (result.Status == ExecutionStatus.Completed) Percent = 100;
        // An error message wins; without one, any status but Completed shows the stopped text.
        Command = result.Error
            ?? (result.Status == ExecutionStatus.Completed ? Loc.T("All commands finished") : Loc.T("The task was stopped"));

        Finished?.Invoke();
    }

    /// <summary>
    /// 42.35 s shows "42.4 s"; 125 s gives minutes 2 and seconds "05", so "2:05 min".
    /// </summary>
    private static string Format(TimeSpan duration) => duration.TotalSeconds < 60
        ? Loc.T("{seconds} s", ("seconds", duration.TotalSeconds.ToString("0.0", Loc.Culture)))
        : Loc.T("{minutes}:{seconds} min", ("minutes", (int)duration.TotalMinutes), ("seconds", duration.Seconds.ToString("00", Loc.Culture)));

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
