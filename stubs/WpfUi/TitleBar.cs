// Stand-in for WPF-UI (not served here): the library's title bar replaces the window's caption;
// this one shows the icon and title inside the window, under the standard caption.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>The icon and title shown at the top of a <see cref="FluentWindow"/>.</summary>
public class TitleBar : Border
{
    private readonly ContentControl _icon = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _title = new() { VerticalAlignment = VerticalAlignment.Center };

    public TitleBar()
    {
        Padding = new Thickness(12, 8, 12, 8);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_icon);
        row.Children.Add(_title);
        Child = row;
    }

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    /// <summary>Drawn left of the title, for example an <see cref="ImageIcon"/>.</summary>
    public UIElement? Icon
    {
        get => (UIElement?)_icon.Content;
        set => _icon.Content = value;
    }
}
