/*
 * Captures the on-screen part of a requested area as a JPEG data URL and reports where a target
 * element falls inside that image. Take clips the area to the virtual screen and passes it to
 * Jpeg, which grabs and encodes it, shrinking it by one factor when it is wider than the limit.
 * Take then maps the element's rectangle through the same offset and factor.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Automation.Desktop;

public sealed record ElementScreenshotImage(string DataUrl, int Width, int Height, Rectangle Highlight);

public static class ElementScreenshot
{
    private const int MaxWidth = 1600;
    private const long JpegQuality = 75;

    public static ElementScreenshotImage? Take(Rectangle area, Rectangle element, int maxWidth = MaxWidth, long quality = JpegQuality)
    {
        // Off-screen areas give an empty intersection, so null is returned rather than grabbing
        // nothing.
        var visible = Rectangle.Intersect(area, ScreenCapture.VirtualScreen());
        if (visible.Width <= 0 || visible.Height <= 0)
        {
            return null;
        }

        var (picture, scale) = Jpeg(visible, maxWidth, quality);
        // An element wholly outside the captured region yields an empty Highlight.
        var clipped = Rectangle.Intersect(element, visible);
        // Example: visible X=100, scale 0.5, element X=300 width 200 gives highlight X=100, width
        // 100.
        var highlight = clipped.IsEmpty
            ? Rectangle.Empty
            : new Rectangle(
                (int)Math.Round((clipped.X - visible.X) * scale),
                (int)Math.Round((clipped.Y - visible.Y) * scale),
                (int)Math.Round(clipped.Width * scale),
                (int)Math.Round(clipped.Height * scale));

        return new ElementScreenshotImage($"data:image/jpeg;base64,{Convert.ToBase64String(picture.Jpeg)}", picture.Width, picture.Height, highlight);
    }

    internal static (ScreenPicture Picture, double Scale) Jpeg(Rectangle visible, int maxWidth = MaxWidth, long quality = JpegQuality)
    {
        using var raw = ScreenCapture.Grab(visible);

        // Scale never exceeds 1, so narrow captures keep native size; a 3200-wide capture with
        // limit 1600 gets 0.5.
        var scale = Math.Min(1d, (double)maxWidth / visible.Width);
        // Max(1, …) keeps each dimension at least one pixel when scaling is extreme.
        var width = Math.Max(1, (int)Math.Round(visible.Width * scale));
        var height = Math.Max(1, (int)Math.Round(visible.Height * scale));
        using var resized = scale < 1d ? Resize(raw, width, height) : null;
        using var stream = new MemoryStream();
        // First throws if no JPEG encoder is registered.
        var codec = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
        using var parameters = new EncoderParameters(1)
        {
            Param =
            {
                [0] = new EncoderParameter(Encoder.Quality, quality)
            }
        };

        (resized ?? raw).Save(stream, codec, parameters);
        return (new ScreenPicture(stream.ToArray(), width, height), scale);
    }

    private static Bitmap Resize(Bitmap source, int width, int height)
    {
        var target = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(target);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, 0, 0, width, height);
        return target;
    }
}
