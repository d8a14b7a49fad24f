namespace Galnenex.Agent.Hosting;

/// <summary>One element on the way from the foreign window down to the hit: its control type and, for a browser's
/// document, the page's address.</summary>
public sealed record BrowserUiNode(string ControlType, string? Url = null);

/// <summary>
/// The policy on what a recording may pass over or into. Kept platform-neutral: the rule is who the window belongs
/// to and what the thing being touched is.
/// </summary>
public static class BrowserUiRules
{
    /// <summary>Process names of the browsers recognised by default.</summary>
    public static readonly IReadOnlyList<string> BrowserProcesses =
        ["chrome", "msedge", "firefox", "opera", "brave", "vivaldi"];

    private static readonly string[] InternalSchemes =
    [
        "chrome:", "chrome-extension:", "edge:", "extension:", "brave:", "vivaldi:",
        "opera:", "moz-extension:", "chrome-untrusted:", "devtools:"
    ];

    public static bool IsBrowserProcess(string? processName, IEnumerable<string> browsers)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? processName[..^4]
            : processName;

        return browsers.Any(browser => browser.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every WM_NCHITTEST result above <c>HTCLIENT</c>(1) is a non-client area — border, resize handle,
    /// caption or system menu.</summary>
    public static bool IsNonClientHit(int hitTest) => hitTest >= 2;

    /// <summary>
    /// Whether a click is a browser's own interface rather than content on its page. Only the hit's ancestors are
    /// passed in, innermost first.
    /// </summary>
    public static bool IsBrowserUi(IEnumerable<BrowserUiNode> chain)
    {
        // An empty chain is not browser interface, since nothing was recognised.
        var recognised = false;

        // Innermost first, so the nearest title bar, tab or document decides and outer elements
        // are never reached.
        foreach (var (controlType, url) in chain)
        {
            recognised = true;

            switch (controlType)
            {
                // A title bar, a tab strip and its tabs are recorded on their own.
                case "TitleBar" or "Tab" or "TabItem":
                    return false;

                // A document on an internal scheme is the browser's own page, never a web page.
                case "Document":
                    return IsInternalPage(url);
            }
        }

        // A chain with no tab, title bar or document is the browser's own chrome, such as a
        // toolbar.
        return recognised;
    }

    /// <summary>Whether a document's address is the browser's own page rather than something it rendered.</summary>
    public static bool IsInternalPage(string? url)
    {
        return !string.IsNullOrWhiteSpace(url)
               && InternalSchemes.Any(scheme => url.TrimStart().StartsWith(scheme, StringComparison.OrdinalIgnoreCase));
    }
}
