// Stand-in for WPF-UI (not served here): keeps the accent colour for the stand-in's controls,
// which paint with it.
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>Sets the application's accent colour.</summary>
public static class ApplicationAccentColorManager
{
    /// <summary>The accent colour last applied; the stand-in's controls paint with it.</summary>
    public static Color PrimaryAccent { get; private set; } = Color.FromRgb(0, 120, 212);

    /// <summary>The theme matters only to the library's own styles, which the stand-in does not have.</summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme) => PrimaryAccent = systemAccent;
}
