// Stand-in for WPF-UI (not served here): a plain WPF button that paints a Primary appearance in
// the accent colour.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>A button with an <see cref="Appearance"/>.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (owner, e) => ((Button)owner).Paint((ControlAppearance)e.NewValue)));

    public Button()
    {
        Padding = new Thickness(12, 4, 12, 4);
        MinWidth = 80;
    }

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    /// <summary>Only Primary differs from a standard button: accent background, white text.</summary>
    private void Paint(ControlAppearance appearance)
    {
        if (appearance == ControlAppearance.Primary)
        {
            Background = new SolidColorBrush(ApplicationAccentColorManager.PrimaryAccent);
            Foreground = Brushes.White;
        }
        else
        {
            ClearValue(BackgroundProperty);
            ClearValue(ForegroundProperty);
        }
    }
}
