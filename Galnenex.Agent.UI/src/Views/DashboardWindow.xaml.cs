/*
 * Code-behind that binds the dashboard to its view model and keeps the log list scrolled to the
 * newest entry, both when the window loads and each time an entry is added to Logs. The view model
 * is a host singleton while the window is transient, so the collection handler is removed on
 * close.
 */
using System.Collections.Specialized;
using System.Windows;
using Galnenex.Agent.UI.Services;
using Galnenex.Agent.UI.ViewModels;
using Wpf.Ui.Controls;

namespace Galnenex.Agent.UI.Views;

public partial class DashboardWindow : FluentWindow
{
    public DashboardWindow(DashboardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Icon = StatusIcons.WindowIcon;
        TitleBar.Icon = new ImageIcon { Source = StatusIcons.WindowIcon, Width = 16, Height = 16 };
        viewModel.Logs.CollectionChanged += OnLogsChanged;

        Closed += (_, _) => viewModel.Logs.CollectionChanged -= OnLogsChanged;
        Loaded += (_, _) => ScrollLogsToEnd();
    }

    /// <summary>Selects the Logs tab.</summary>
    public void ShowLogs() => Tabs.SelectedItem = LogsTab;

    private void OnLogsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
            ScrollLogsToEnd();
    }

    private void ScrollLogsToEnd()
    {
        // Guards the empty list; Items[^1] is the last entry.
        if (LogList.Items.Count > 0)
            LogList.ScrollIntoView(LogList.Items[^1]);
    }
}
