using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// The app's icons. No icon file ships with the app, so the windows show a blank placeholder and
/// the tray Windows' own application icon, which at least can be seen and clicked.
/// </summary>
public static class StatusIcons
{
    private const int Size = 16;

    /// <summary>A transparent 16×16 picture, frozen so every window may share it.</summary>
    public static ImageSource WindowIcon { get; } = Blank();

    public static System.Drawing.Icon TrayIcon => System.Drawing.SystemIcons.Application;

    private static BitmapSource Blank()
    {
        var picture = BitmapSource.Create(Size, Size, 96, 96, PixelFormats.Bgra32, null, new byte[Size * Size * 4], Size * 4);
        picture.Freeze();
        return picture;
    }
}
