using System.Windows;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.UI.ViewModels;
using Galnenex.Agent.UI.Views;

namespace Galnenex.Agent.UI.Services;

/// <summary>Opens the progress widget for every execution that starts on this agent.</summary>
public sealed class ProgressWindowService(ExecutionHost host)
{
    /// <summary>The execution whose widget was opened last, so each run gets one widget only.</summary>
    private string? _shown;

    public void Start()
    {
        // The host reports changes from its own threads; the widget is built on the UI thread.
        host.Changed += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(ShowCurrent);
        ShowCurrent();
    }

    private void ShowCurrent()
    {
        if (host.Current is not { } current || current.ExecutionId == _shown)
        {
            return;
        }

        _shown = current.ExecutionId;
        new ExecutionProgressWindow(new ExecutionProgressViewModel(host, current.ExecutionId)).Show();
    }
}
