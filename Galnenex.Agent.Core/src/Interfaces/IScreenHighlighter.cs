namespace Galnenex.Agent.Core.Interfaces;

/// <summary>A frame around a screen area. Dispose it to remove the frame.</summary>
public interface IScreenHighlighter
{
    /// <summary>
    /// Dispose the returned handle to take the frame off the screen.
    /// </summary>
    IDisposable Show(ScreenArea screenArea, HighlightStyle style = HighlightStyle.Watch);
}
