using System.Drawing;
using Galnenex.Agent.Automation.Desktop;

namespace Galnenex.Agent.Hosting;

/// <summary>Pictures of the screen as the bytes of a picture file, for a capture result.</summary>
public static class PictureFile
{
    /// <summary>The screen area as a PNG file's bytes.</summary>
    public static byte[] CaptureScreenPng(int x, int y, int width, int height)
    {
        var path = Path.Combine(Path.GetTempPath(), "melvedex-capture-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            ScreenCapture.Save(new Rectangle(x, y, width, height), path);
            return File.ReadAllBytes(path);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
