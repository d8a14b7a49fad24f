using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Desktop;

/// <summary>
/// Screen pixels through GDI: the whole virtual screen across all monitors, or a part of it, in
/// memory for comparisons and OCR or saved as a picture file.
/// </summary>
public static class ScreenCapture
{
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    /// <summary>The rectangle spanning every monitor; its origin is negative where a monitor lies left of or above the main one.</summary>
    public static Rectangle VirtualScreen() => new(
        GetSystemMetrics(SmXVirtualScreen),
        GetSystemMetrics(SmYVirtualScreen),
        GetSystemMetrics(SmCxVirtualScreen),
        GetSystemMetrics(SmCyVirtualScreen));

    /// <summary>
    /// The pixels of the area as 32-bit ARGB values, row after row with no padding, which is how
    /// <see cref="ScreenSnapshot"/> compares them and <c>WindowsOcr.ReadAsync</c> reads them back.
    /// An empty area gives an empty snapshot.
    /// </summary>
    public static ScreenSnapshot Capture(Rectangle area)
    {
        if (area.Width <= 0 || area.Height <= 0) return new ScreenSnapshot(0, 0, []);

        using var bitmap = Grab(area);
        var pixels = new int[area.Width * area.Height];
        var data = bitmap.LockBits(new Rectangle(Point.Empty, area.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Row by row, because a bitmap row may be longer (Stride) than the pixels it holds.
            for (var row = 0; row < area.Height; row++)
                Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * area.Width, area.Width);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return new ScreenSnapshot(area.Width, area.Height, pixels);
    }

    /// <summary>Saves the area as a picture whose format the file's extension names (png, jpg/jpeg, bmp, gif, tif/tiff).</summary>
    /// <exception cref="ArgumentException">The area is empty (outside the window it is relative to) or the extension names no picture format.</exception>
    public static void Save(Rectangle area, string path)
    {
        var format = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => ImageFormat.Png,
            ".jpg" or ".jpeg" => ImageFormat.Jpeg,
            ".bmp" => ImageFormat.Bmp,
            ".gif" => ImageFormat.Gif,
            ".tif" or ".tiff" => ImageFormat.Tiff,
            var other => throw new ArgumentException($"'{other}' is no picture format a screenshot can be saved as (use .png, .jpg, .bmp, .gif or .tif)"),
        };
        if (area.Width <= 0 || area.Height <= 0)
            throw new ArgumentException("The screenshot area is empty: it lies outside the window or has no size");

        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } folder) Directory.CreateDirectory(folder);
        using var bitmap = Grab(area);
        bitmap.Save(path, format);
    }

    internal static Bitmap Grab(Rectangle area)
    {
        var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(area.Location, Point.Empty, area.Size, CopyPixelOperation.SourceCopy);
        return bitmap;
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
