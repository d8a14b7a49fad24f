// Stand-in for WPF-UI (not served here): the library's button looks.
namespace Wpf.Ui.Controls;

/// <summary>How a <see cref="Button"/> is painted.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
}
