// Stand-in for WPF-UI (not served here): publishes the accent colour as application resources,
// under the keys the library uses, so styles that look them up find the app's colour.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>Sets the application's accent colour.</summary>
public static class ApplicationAccentColorManager
{
    /// <summary>The accent colour last applied; the stand-in's controls paint with it.</summary>
    public static Color PrimaryAccent { get; private set; } = Color.FromRgb(0, 120, 212);

    /// <summary>
    /// Stores the colour and its brush in the application's resources; without a running
    /// application only <see cref="PrimaryAccent"/> changes.
    /// </summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light)
    {
        PrimaryAccent = systemAccent;
        if (Application.Current?.Resources is not { } resources)
        {
            return;
        }

        var brush = new SolidColorBrush(systemAccent);
        brush.Freeze();
        resources["SystemAccentColor"] = systemAccent;
        resources["SystemAccentColorPrimary"] = systemAccent;
        resources["SystemAccentColorPrimaryBrush"] = brush;
        resources["AccentFillColorDefaultBrush"] = brush;
        // A dark theme reads white text on dark surfaces; the light one the reverse.
        resources["TextFillColorPrimaryBrush"] = applicationTheme == ApplicationTheme.Dark ? Brushes.White : Brushes.Black;
    }
}
