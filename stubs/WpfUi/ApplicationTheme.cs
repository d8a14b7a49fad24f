// Stand-in for WPF-UI (not served here): the theme names the library's appearance calls take.
namespace Wpf.Ui.Appearance;

/// <summary>The look the accent colours are worked out for.</summary>
public enum ApplicationTheme
{
    Light,
}
