/*
 * Code-behind for the execution widget: it binds to its view model, closes when the view model
 * raises Finished, and disposes the view model once closed. When its handle exists, extended
 * window styles are added so that clicking it does not activate it and it stays out of the task
 * switcher. Once loaded it is placed in the bottom-right corner of the work area, and after each
 * size change it is pushed up if its bottom edge would leave the work area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Galnenex.Agent.UI.ViewModels;
using Galnenex.Agent.UI.Services;

namespace Galnenex.Agent.UI.Views;

/// <summary>
/// The widget shown while an execution runs. It is never activated, can be dragged by its header
/// and is kept on screen by code.
/// </summary>
public partial class ExecutionProgressWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;

    private readonly ExecutionProgressViewModel _viewModel;

    public ExecutionProgressWindow(ExecutionProgressViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.Finished += Close;

        Header.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };

        // SourceInitialized is the first point at which the window handle exists, before the
        // window is shown.
        SourceInitialized += (_, _) => MakeNonActivating();
        Loaded += (_, _) => PlaceInCorner();
        SizeChanged += (_, _) => KeepOnScreen();
        Closed += (_, _) => viewModel.Dispose();
    }

    private void PlaceInCorner()
    {
        var area = SystemParameters.WorkArea;
        // Leaves a 4-pixel margin; with a work area right edge of 1920 and a width of 300, Left
        // becomes 1616.
        Left = area.Right - ActualWidth - 4;
        Top = area.Bottom - ActualHeight - 4;
    }

    private void KeepOnScreen()
    {
        var area = SystemParameters.WorkArea;
        // Only the bottom edge is checked. With Bottom at 1040, Top at 800 and a height of 300,
        // 1100 exceeds 1040, so Top becomes 736, or area.Top if that is larger.
        if (Top + ActualHeight > area.Bottom)
            Top = Math.Max(area.Top, area.Bottom - ActualHeight - 4);
    }

    // Keeps the window from being activated and out of the task switcher.
    private void MakeNonActivating()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var style = GetWindowLong(handle, GwlExStyle);
        SetWindowLong(handle, GwlExStyle, style | WsExNoActivate | WsExToolWindow);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);

    /// <summary>
    /// Close raises Closed, which disposes the view model.
    /// </summary>
    private void OnHide(object sender, RoutedEventArgs e) => Close();
}
