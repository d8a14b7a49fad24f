using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using Galnenex.Agent.UI.Localization;
using Galnenex.Agent.UI.ViewModels;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// The notification-area icon: its tooltip follows the connection status the dashboard shows, a
/// click opens the dashboard, and its menu is the only way to end the app.
/// </summary>
public sealed class TrayIconService(WindowService windows, DashboardViewModel dashboard) : IDisposable
{
    /// <summary>Windows refuses a notification icon text longer than this.</summary>
    private const int MaxText = 127;

    private NotifyIcon? _icon;

    public void Create()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(Loc.T("Open"), null, (_, _) => windows.ShowDashboard(false));
        menu.Items.Add(Loc.T("Logs"), null, (_, _) => windows.ShowDashboard(true));
        menu.Items.Add(Loc.T("Settings"), null, (_, _) => windows.ShowSettings());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T("Exit"), null, async (_, _) => await ((App)System.Windows.Application.Current).ExitAsync());

        _icon = new NotifyIcon { Icon = StatusIcons.TrayIcon, ContextMenuStrip = menu, Visible = true };
        // The right button opens the menu by itself; only the left one opens the dashboard.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                windows.ShowDashboard(false);
            }
        };

        dashboard.PropertyChanged += OnDashboardChanged;
        ShowStatus();
    }

    public void Dispose()
    {
        dashboard.PropertyChanged -= OnDashboardChanged;
        if (_icon is null)
        {
            return;
        }

        // Hidden first, or the icon lingers in the notification area until the mouse passes over it.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _icon = null;
    }

    private void OnDashboardChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DashboardViewModel.StatusText) or nameof(DashboardViewModel.CurrentTask))
        {
            ShowStatus();
        }
    }

    private void ShowStatus()
    {
        if (_icon is null)
        {
            return;
        }

        var text = "Melvedex Agent · " + dashboard.StatusText
            + (dashboard.CurrentTask is { } task ? " · " + task : string.Empty);
        _icon.Text = text.Length > MaxText ? text[..(MaxText - 1)] + "…" : text;
    }
}
