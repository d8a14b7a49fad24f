// Stand-in for WPF-UI (not served here): the library's window draws its own frame and backdrop;
// this one is a plain WPF window with the standard frame.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>A window in the library's look: here a standard window on a light surface.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        Background = new SolidColorBrush(Color.FromRgb(243, 243, 243));
    }
}
