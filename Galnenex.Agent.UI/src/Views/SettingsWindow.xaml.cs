/*
 * Shows the settings window with SettingsViewModel as its data context, and the view model closes
 * it through CloseRequested. Save copies the typed token into the view model before running the
 * save command.
 */
using System.Windows;
using Galnenex.Agent.UI.Services;
using Galnenex.Agent.UI.ViewModels;

namespace Galnenex.Agent.UI.Views;

/// <summary>Operator settings. Logic lives in SettingsViewModel.</summary>
public partial class SettingsWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly SettingsViewModel _viewModel;

    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Icon = StatusIcons.WindowIcon;
        viewModel.CloseRequested += Close;
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be data-bound, so the token is copied in by hand here.
        _viewModel.NewToken = TokenBox.Password;
        await _viewModel.SaveCommand.ExecuteAsync(null);
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
