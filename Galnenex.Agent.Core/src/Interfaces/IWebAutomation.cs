using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>
/// Chooses the mouse gesture for ClickAsync; Single is the first member, so it is the default value
/// of the type.
/// </summary>
public enum WebClickKind
{
    Single,
    Double,
    Right,
}

/// <summary>
/// Drives a browser: open/navigate, screenshot, read URL/title, run script,
/// and interact with the DOM (click, type, clear, select, scroll into view, wait for selectors).
/// </summary>
public interface IWebAutomation : IAsyncDisposable
{
    /// <summary>Opens the browser at <paramref name="url"/>, making it the current page. <paramref name="browser"/> picks the engine.</summary>
    Task<string> OpenAsync(string? url, BrowserKind browser, bool headless, CancellationToken cancellationToken);

    /// <summary>Makes the session with the given id current.</summary>
    void Use(string sessionId);

    /// <summary>Re-activates an already-open browser window whose title matches <paramref name="titlePattern"/>.</summary>
    Task UseByTitleAsync(string titlePattern, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Resolves <see cref="BrowserKind"/> to a concrete browser.</summary>
    BrowserKind Resolve(BrowserKind kind);

    /// <summary>Closes the current session (browser).</summary>
    Task CloseAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Each selector-based call takes its own timeout and token; the timeout bounds the wait for
    /// the page or element, while the token cancels the whole call.
    /// </summary>
    Task NavigateAsync(string url, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Refresh, back and forward act on the current session and take no timeout of their own.
    /// </summary>
    Task RefreshAsync(CancellationToken cancellationToken);
    Task BackAsync(CancellationToken cancellationToken);
    Task ForwardAsync(CancellationToken cancellationToken);

    /// <summary>Captures the current page to <paramref name="path"/>.</summary>
    Task ScreenshotAsync(string path, CancellationToken cancellationToken);

    /// <summary>
    /// Reads from the current session, so the result follows the last Use, UseByTitleAsync,
    /// SwitchTabAsync or NewTabAsync call.
    /// </summary>
    Task<string> GetUrlAsync(CancellationToken cancellationToken);
    Task<string> GetTitleAsync(CancellationToken cancellationToken);

    /// <summary>Evaluates a JavaScript expression/function in the page and returns its result as a string.</summary>
    Task<string> ExecuteScriptAsync(string script, CancellationToken cancellationToken);

    /// <summary>
    /// Selector-based actions run inside the frame chosen by UseFrame, if any, rather than the
    /// top-level page.
    /// </summary>
    Task ClickAsync(string selector, WebClickKind kind, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Callers that need to replace a field's content can call ClearAsync first; the contract does
    /// not say whether typing appends.
    /// </summary>
    Task TypeAsync(string selector, string text, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Takes the same selector and timeout rules as the other element actions.
    /// </summary>
    Task ClearAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Selects an option in a &lt;select&gt;.</summary>
    Task SelectAsync(string selector, string option, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Selects an option in a <c>&lt;select&gt;</c> by its <paramref name="index"/>.</summary>
    Task SelectIndexAsync(string selector, int index, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Checks (<paramref name="isChecked"/>) or unchecks a checkbox/radio.</summary>
    Task SetCheckedAsync(string selector, bool isChecked, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Moves the mouse over the element.</summary>
    Task HoverAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Gives the element keyboard focus.</summary>
    Task FocusAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Submits the form of the element.</summary>
    Task SubmitAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>
    /// Useful before a click or an element screenshot when the target may sit outside the visible
    /// area.
    /// </summary>
    Task ScrollIntoViewAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Waits until an element matching <paramref name="selector"/> appears, else times out.</summary>
    Task WaitForElementAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Waits until the element is no longer visible.</summary>
    Task WaitForElementHiddenAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>True when an element currently matches the selector.</summary>
    Task<bool> ExistsAsync(string selector, CancellationToken cancellationToken);

    /// <summary>Lists the elements matching <paramref name="tag"/>.</summary>
    Task<IReadOnlyList<ElementCandidate>> FindCandidatesAsync(string tag, CancellationToken cancellationToken);

    /// <summary>A read-only report of the element's properties.</summary>
    Task<IReadOnlyDictionary<string, string>> ReadPropertiesAsync(string selector, CancellationToken cancellationToken);

    /// <summary>An element matching <paramref name="selector"/> at the given <paramref name="position"/> relative to <paramref name="anchorSelector"/>.</summary>
    Task<string> ResolveNearAsync(string selector, string anchorSelector, AnchorPosition position, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the element's text as a string; the timeout bounds the wait for the element to
    /// match.
    /// </summary>
    Task<string> GetTextAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Scrolls the page or the element given by <paramref name="selector"/> by <paramref name="notches"/>.</summary>
    Task WheelAsync(string? selector, double notches, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Presses/types keys on the page or on the element.</summary>
    Task SendKeysAsync(string? selector, IReadOnlyList<Galnenex.Agent.Core.Input.KeyToken> keys, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Reads an HTML &lt;table&gt; into a header row plus data rows.</summary>
    Task<WebTable> GetTableAsync(string selector, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Performs the extraction described by <paramref name="request"/>.</summary>
    Task<WebExtraction> ExtractAsync(WebExtractRequest request, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Reads a property/attribute of the element.</summary>
    Task<string?> GetPropertyAsync(string selector, string property, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Sets a property of the element to <paramref name="value"/>.</summary>
    Task SetPropertyAsync(string selector, string property, string value, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Captures the element to <paramref name="path"/>.</summary>
    Task ElementScreenshotAsync(string selector, string path, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Confines action selectors to an iframe.</summary>
    void UseFrame(string? frameSelector);

    /// <summary>Focuses the tab whose title/url matches the patterns.</summary>
    Task SwitchTabAsync(string? titlePattern, string? urlPattern, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Opens a new tab at <paramref name="url"/>.</summary>
    Task NewTabAsync(string? url, CancellationToken cancellationToken);

    /// <summary>
    /// Acts on the currently focused tab; GetTabsAsync lists the tabs that remain.
    /// </summary>
    Task CloseTabAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Lists every open tab of the current session, which SwitchTabAsync can then match by title or
    /// url.
    /// </summary>
    Task<IReadOnlyList<WebTab>> GetTabsAsync(CancellationToken cancellationToken);

    /// <summary>Sets files on a <c>&lt;input type=file&gt;</c> element.</summary>
    Task UploadAsync(string selector, IReadOnlyList<string> files, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Waits for a download and saves it to <paramref name="path"/>.</summary>
    Task<string> DownloadAsync(string selector, string path, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Decides whether the next dialog (alert/confirm/prompt) is accepted, and with what prompt text.</summary>
    void SetDialogAnswer(bool accept, string? promptText);

    /// <summary>Message of the most recently handled dialog.</summary>
    string? LastDialogMessage { get; }

    /// <summary>
    /// Cookies belong to the current session, so ClearCookiesAsync and SetCookieAsync change what
    /// later requests in it send.
    /// </summary>
    Task<IReadOnlyList<WebCookie>> GetCookiesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Domain and path scope the cookie, and it then applies only to matching requests.
    /// </summary>
    Task SetCookieAsync(string name, string value, string? domain, string? path, CancellationToken cancellationToken);

    /// <summary>Clears the session's cookies.</summary>
    Task ClearCookiesAsync(CancellationToken cancellationToken);

    /// <summary>Waits until the page has loaded.</summary>
    Task WaitForPageLoadAsync(TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>Waits until the current URL matches the pattern.</summary>
    Task WaitForUrlAsync(string pattern, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>Creates a fresh web-automation instance.</summary>
public interface IWebAutomationFactory
{
    /// <summary>
    /// Each call gives a separate instance; the caller owns it and disposes it through
    /// IAsyncDisposable.
    /// </summary>
    IWebAutomation Create();
}
