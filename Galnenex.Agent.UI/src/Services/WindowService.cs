using System.Windows;
using Galnenex.Agent.UI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// Opens the dashboard and the settings window, one of each: asking again brings the open one to
/// the front. Takes the service provider because the dashboard's view model needs this service.
/// </summary>
public sealed class WindowService(IServiceProvider services)
{
    private DashboardWindow? _dashboard;
    private SettingsWindow? _settings;

    public void ShowSettings()
    {
        if (_settings is null)
        {
            _settings = services.GetRequiredService<SettingsWindow>();
            _settings.Closed += (_, _) => _settings = null;
        }

        Bring(_settings);
    }

    /// <summary>With logs set, the dashboard opens on its Logs tab.</summary>
    public void ShowDashboard(bool logs)
    {
        if (_dashboard is null)
        {
            _dashboard = services.GetRequiredService<DashboardWindow>();
            _dashboard.Closed += (_, _) => _dashboard = null;
        }

        if (logs)
        {
            _dashboard.ShowLogs();
        }

        Bring(_dashboard);
    }

    private static void Bring(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }
}
