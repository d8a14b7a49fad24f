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
