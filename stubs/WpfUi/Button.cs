// Stand-in for WPF-UI (not served here): a plain WPF button that paints a Primary appearance in
// the accent colour.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>A button with an <see cref="Appearance"/>.</summary>
public class Button : System.Windows.Controls.Button
{
    private ControlAppearance _appearance = ControlAppearance.Secondary;

    public Button()
    {
        Padding = new Thickness(12, 4, 12, 4);
        MinWidth = 80;
    }

    /// <summary>Only Primary differs from a standard button: accent background, white text. The tray app's XAML sets it once.</summary>
    public ControlAppearance Appearance
    {
        get => _appearance;
        set
        {
            _appearance = value;
            if (value != ControlAppearance.Primary) return;
            Background = new SolidColorBrush(ApplicationAccentColorManager.PrimaryAccent);
            Foreground = Brushes.White;
        }
    }
}
