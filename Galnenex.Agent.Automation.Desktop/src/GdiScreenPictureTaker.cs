/*
 * Captures the whole virtual screen as a JPEG through the shared capture path, returning null when
 * the screen area is empty.
 */
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Automation.Desktop;

public sealed class GdiScreenPictureTaker : IScreenPictureTaker
{
    public ScreenPicture? TakeScreen()
    {
        var area = ScreenCapture.VirtualScreen();
        return area.Width <= 0 || area.Height <= 0 ? null : ElementScreenshot.Jpeg(area).Picture;
    }
}
