namespace Galnenex.Agent.Hosting;

/// <summary>A rectangle on the screen, in screen pixels.</summary>
public sealed record ScreenRect(int X, int Y, int Width, int Height);

/// <summary>The window a picked area or element sits in.</summary>
public sealed record PickedWindow(string Title, string? Path, string ProcessName, ScreenRect Bounds);

/// <summary>
/// What the desktop element picker hands back: "captured" with the element's description for
/// the editor, or "cancelled" / "failed" with a message.
/// </summary>
public sealed record DesktopPickResult(string Status, object? Element, string? Message)
{
    /// <summary>The element's window and the element itself on the screen, for its screenshot; not sent.</summary>
    public (ScreenRect Window, ScreenRect Element)? Bounds { get; set; }

    public static DesktopPickResult Cancelled(string message) => new("cancelled", null, message);
}

/// <summary>What the area picker hands back: the marked area and the window under it, or why there is none.</summary>
public sealed record RegionPickResult(string Status, ScreenRect? Area, PickedWindow? Window, string? Message)
{
    public static RegionPickResult Cancelled(string message) => new("cancelled", null, null, message);
}

/// <summary>What the editor's path field asks the file dialog for.</summary>
/// <param name="Folder">A folder rather than a file.</param>
/// <param name="NewFile">A file that may not exist yet (a save dialog).</param>
/// <param name="InitialPath">Where the dialog opens.</param>
public sealed record PathPickRequest(bool Folder, bool NewFile, string? InitialPath);

/// <summary>
/// One step the desktop recorder saw: what was done (click, double click, right click, type,
/// keys), in which window, on which element (described as the desktop picker describes one), with
/// the text typed or the keys pressed and a screenshot of the moment.
/// </summary>
public sealed record DesktopRecordedStep(
    string Action,
    RecordedWindow Window,
    IReadOnlyDictionary<string, object?>? Element = null,
    string? Text = null,
    string? Screenshot = null)
{
    /// <summary>The step as the editor's step mode reads it, beside the browser's steps; empty parts are left out.</summary>
    public Dictionary<string, object?> ToPayload()
    {
        var payload = new Dictionary<string, object?>
        {
            ["source"] = "desktop",
            ["action"] = Action,
            ["window"] = new { title = Window.Title, path = Window.Path, processName = Window.ProcessName },
        };
        if (Element is not null) payload["element"] = Element;
        if (Text is not null) payload["text"] = Text;
        if (Screenshot is not null) payload["screenshot"] = Screenshot;
        return payload;
    }
}
