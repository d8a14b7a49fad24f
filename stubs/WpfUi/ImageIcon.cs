// Stand-in for WPF-UI (not served here): the library's icon element that shows a picture, here a
// plain WPF image.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>An icon drawn from an <see cref="System.Windows.Media.ImageSource"/>.</summary>
public class ImageIcon : Image;
