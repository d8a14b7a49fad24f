using Galnenex.Agent.Core.Input;
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Core.Interfaces;

public static class DesktopTechnologies
{
    public static bool TryParse(string? text, out DesktopTechnology technology)
    {
        technology = DesktopTechnology.Auto;
        // Surrounding whitespace and case are ignored. Null, empty or blank text means Auto.
        switch (text?.Trim().ToLowerInvariant())
        {
            case null or "" or "auto":
                return true;
            case "uia3":
                technology = DesktopTechnology.Uia3;
                return true;
            case "uia2":
                technology = DesktopTechnology.Uia2;
                return true;
            // Unknown text returns false and leaves technology as Auto.
            default:
                return false;
        }
    }

    /// <summary>
    /// Any value other than Uia3 or Uia2 maps to "auto", so TryParse accepts every string this
    /// returns.
    /// </summary>
    public static string ToText(DesktopTechnology technology) => technology switch
    {
        DesktopTechnology.Uia3 => "uia3",
        DesktopTechnology.Uia2 => "uia2",
        _ => "auto"
    };
}

public sealed record ElementQuery(
    WindowQuery Window,
    ElementLocator By,
    string Target)
{
    public DesktopTechnology Technology { get; init; }
}

/// <summary>Backend for the Desktop agent — drives any app through Microsoft UI Automation (FlaUI).</summary>
public interface IDesktopAutomation : IWindowProbe, IDisposable
{
    /// <summary>
    /// Blocks until a window matching the query appears or the timeout runs out.
    /// </summary>
    Task<WindowInfo> WaitForWindowAsync(WindowQuery window, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Starts the program at path and waits for its window; title narrows which window counts.
    /// </summary>
    Task<WindowInfo> LaunchAsync(string path, string? arguments, string? title, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Each window operation looks the window up again with its own timeout.
    /// </summary>
    Task WindowActionAsync(WindowQuery window, WindowAction action, TimeSpan timeout, CancellationToken cancellationToken);
    Task ResizeWindowAsync(WindowQuery window, int width, int height, TimeSpan timeout, CancellationToken cancellationToken);
    Task MoveWindowAsync(WindowQuery window, int x, int y, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>Lists every open top-level window in the session.</summary>
    Task<IReadOnlyList<WindowInfo>> ListWindowsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Value is used only by actions that need one, such as typing or selecting.
    /// </summary>
    Task ElementActionAsync(ElementQuery element, ElementAction action, string? value, TimeSpan timeout, CancellationToken cancellationToken);
    Task<string?> GetElementPropertyAsync(ElementQuery element, string property, TimeSpan timeout, CancellationToken cancellationToken);
    Task SetElementPropertyAsync(ElementQuery element, string property, string value, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Answers false once the timeout passes instead of throwing.
    /// </summary>
    Task<bool> ElementExistsAsync(ElementQuery element, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>Looks for an element relative to a known anchor element — the self-healing detection pass.</summary>
    Task<ElementQuery?> ResolveNearAsync(ElementQuery element, ElementQuery anchor, AnchorPosition position, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>Every element of the given UI Automation type in the window.</summary>
    Task<IReadOnlyList<ElementCandidate>> FindCandidatesAsync(WindowQuery window, string controlType, DesktopTechnology technology, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>A live element's identifying attributes; null while the element is not there.</summary>
    Task<IReadOnlyDictionary<string, string>?> ReadElementPropertiesAsync(ElementQuery element, CancellationToken cancellationToken);
    /// <summary>The element's children — lets a discovery pass expand one level at a time.</summary>
    Task<IReadOnlyList<ElementInfo>> GetChildrenAsync(ElementQuery element, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Interval is the pause between keys; activate brings the window forward before sending.
    /// </summary>
    Task SendKeysAsync(WindowQuery window, IReadOnlyList<KeyToken> keys, TimeSpan interval, bool activate, TimeSpan timeout, CancellationToken cancellationToken);
    Task MouseAsync(WindowQuery window, MouseRequest request, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>Current mouse cursor position (screen coordinates).</summary>
    Task<(int X, int Y)> GetMousePositionAsync(WindowQuery window, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the pixels in memory, while SaveScreenshotAsync writes them to a file.
    /// </summary>
    Task<ScreenSnapshot> CaptureScreenAsync(WindowQuery window, ScreenArea area, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>Resolves a captureArea element to a concrete ScreenArea.</summary>
    Task<ScreenArea> ResolveScreenAreaAsync(WindowQuery window, ScreenArea area, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Takes the same window and area arguments as CaptureScreenAsync but writes to path.
    /// </summary>
    Task SaveScreenshotAsync(WindowQuery window, ScreenArea area, string path, TimeSpan timeout, CancellationToken cancellationToken);
}
