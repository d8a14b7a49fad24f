using Microsoft.Win32;

using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Web;

/// <summary>
/// The browser Windows opens for web addresses.
/// </summary>
public static class DefaultBrowser
{
    private const string UserChoiceKey =
        @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";

    /// <summary>
    /// The supported browser named by the current user's choice, or null when that is not one of them.
    /// </summary>
    public static BrowserKind? Detect()
    {
        // Missing key or value reaches FromProgId as null, which gives null rather than an
        // exception.
        using var choice = Registry.CurrentUser.OpenSubKey(UserChoiceKey);

        return FromProgId(choice?.GetValue("ProgId") as string);
    }

    /// <summary>
    /// The browser behind a program identifier, or null for one agent cannot drive.
    /// </summary>
    public static BrowserKind? FromProgId(string? progId)
    {
        // Matched by prefix because program identifiers can carry a suffix after the browser name.
        return progId switch
        {
            null => null,
            _ when progId.StartsWith("ChromeHTML", StringComparison.OrdinalIgnoreCase) => BrowserKind.Chrome,
            _ when progId.StartsWith("MSEdge", StringComparison.OrdinalIgnoreCase) => BrowserKind.Edge,
            _ when progId.StartsWith("Firefox", StringComparison.OrdinalIgnoreCase) => BrowserKind.Firefox,
            _ => null
        };
    }
}
