// Stand-in for WPF-UI (not served here): the library's password box is a text box that masks its
// text; this one wraps WPF's own (sealed) PasswordBox and adds the placeholder text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>A masked entry with a placeholder shown while it is empty.</summary>
public class PasswordBox : ContentControl
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(PasswordBox),
        new PropertyMetadata(string.Empty, (owner, e) => ((PasswordBox)owner)._placeholder.Text = (string?)e.NewValue ?? string.Empty));

    private readonly System.Windows.Controls.PasswordBox _box = new() { Padding = new Thickness(6, 4, 6, 4) };
    private readonly TextBlock _placeholder = new()
    {
        Foreground = Brushes.Gray,
        Margin = new Thickness(9, 5, 9, 5),
        IsHitTestVisible = false,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public PasswordBox()
    {
        _box.PasswordChanged += (_, _) => ShowPlaceholder();
        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_placeholder);
        Content = grid;
        Focusable = false;
    }

    /// <summary>Not a dependency property, as in WPF: the secret is never held by a binding.</summary>
    public string Password => _box.Password;

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    private void ShowPlaceholder() =>
        _placeholder.Visibility = _box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
}
