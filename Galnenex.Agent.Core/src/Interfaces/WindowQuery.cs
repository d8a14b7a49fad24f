using System.Linq;

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>The shape an agent hands over to attach to one workflow window.</summary>
/// <param name="Path">The workflow path identifier the window is reported under, when known.</param>
/// <param name="Title">The expected window title, when known.</param>
/// <param name="Handle">The native window handle, when known.</param>
public sealed record WindowQuery(string? Path, string? Title, long? Handle = null)
{
    /// <summary>A concise human-readable description of whatever matching input is present.</summary>
    public override string ToString()
    {
        // Title comes before path, and absent parts are dropped, so with neither set the result is
        // an empty string rather than stray spaces.
        var describable = string.Join(" ", new[]
        {
            Title is null ? null : $"title '{Title}'",
            Path is null ? null : $"path '{Path}'"
        }.Where(part => part is not null));

        if (Handle is null)
        {
            return describable;
        }

        // A handle with no title or path still reads as "window (handle 42)".
        return $"{(describable.Length > 0 ? describable : "window")} (handle {Handle})";
    }
}
