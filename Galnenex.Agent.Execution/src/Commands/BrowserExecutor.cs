/*
 * Runs the browser command: it lowercases --action, so action names match regardless of case,
 * picks the page to act on, and makes one IWebAutomation call per action. Only open uses the
 * task's shared session directly. Every other action goes through Web.Target, which may first
 * switch to a page named by --browser and then apply --frame. Open writes a record whose Kind and
 * SessionId fields are exactly what Web.Target checks, which is how later commands find that page
 * again. Results go to --output through Web.SetOutput, and Checked rewraps
 * InvalidOperationException from tab and cookie calls as a DSL error.
 */
using System.Collections.Generic;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands
{
    /// <summary>
    /// Web automation: open / navigate / back / js / tabs / dialogs / cookies / screenshots.
    /// action:open starts a browser session; other actions reuse that
    /// session, or connect to `--browser`: a page from `browser --action:open --output:…`.
    /// </summary>
    public sealed class BrowserExecutor : ICommandExecutor
    {
        private readonly IWebAutomationFactory factory;

        public BrowserExecutor(IWebAutomationFactory factory)
        {
            this.factory = factory;
        }

        public string CommandType => "browser";

        public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
        {
            string action = command.Required("action").ToLowerInvariant();
            // Open skips Target, so it neither reads --browser nor applies --frame; it works on
            // the task session as found.
            IWebAutomation web = action == "open" ? Web.Session(context, factory) : Web.Target(command, context, factory);

            switch (action)
            {
                case "open":
                {
                    // An absent --url is passed on as null rather than resolved, and the log line
                    // below then leaves out the "at" part.
                    string? url = command.Param("url") == null ? null : command.Text(context, "url");
                    string browserName = command.Text(context, "browser", "default");
                    // Parsing ignores case, so --browser:FIREFOX and --browser:firefox both match.
                    if (!Enum.TryParse(browserName, true, out BrowserKind browser))
                        throw new DslRuntimeException("Unknown browser '" + browserName + "'. Use default, chrome, edge or firefox.");
                    if (browser == BrowserKind.Firefox)
                        context.Log(ExecutionLogLevel.Info, "Opening Firefox (the first run on an agent downloads its automation build)");
                    string session = await web.OpenAsync(url, browser, command.Bool(context, "headless", false), cancellationToken);
                    // These Kind and SessionId fields are the shape Web.Target accepts for
                    // --browser, so a later command given this variable reconnects to this
                    // session.
                    var summary = ValueConverter.NewRecord();
                    summary["Kind"] = "browser";
                    summary["SessionId"] = session;
                    // Records what Resolve returns for the requested kind, lowercased, rather than
                    // the name the user passed.
                    summary["Browser"] = web.Resolve(browser).ToString().ToLowerInvariant();
                    summary["Url"] = await web.GetUrlAsync(cancellationToken);
                    // Output is optional here: without --output the summary is dropped after the
                    // session is opened.
                    Web.SetOutput(command, context, summary);
                    context.Log(ExecutionLogLevel.Info, "Browser opened" + (url == null ? string.Empty : " at " + url));
                    return;
                }

                case "close":
                    await web.CloseAsync(cancellationToken);
                    return;

                case "navigate":
                    await web.NavigateAsync(command.Text(context, "url"), Web.Timeout(command, context), cancellationToken);
                    return;

                case "refresh":
                    await web.RefreshAsync(cancellationToken);
                    return;

                case "scroll":
                    // A null element is passed, so the wheel scrolls by --amount without an
                    // element target, and the timeout comes from --timeout, 30 seconds if absent.
                    await web.WheelAsync(null, (double)command.Number(context, "amount")!, Web.Timeout(command, context), cancellationToken);
                    return;

                case "back":
                    await web.BackAsync(cancellationToken);
                    return;

                case "forward":
                    await web.ForwardAsync(cancellationToken);
                    return;

                case "screenshot":
                    await web.ScreenshotAsync(command.Text(context, "screenshot"), cancellationToken);
                    return;

                case "getcurrenturl":
                    // required: true makes a missing --output an error, since reading the URL has
                    // no other effect.
                    Web.SetOutput(command, context, await web.GetUrlAsync(cancellationToken), required: true);
                    return;

                case "gettitle":
                    Web.SetOutput(command, context, await web.GetTitleAsync(cancellationToken), required: true);
                    return;

                case "executejs":
                {
                    object? result = await web.ExecuteScriptAsync(command.Text(context, "script"), cancellationToken);
                    Web.SetOutput(command, context, result);
                    return;
                }

                case "newtab":
                    // Checked turns an InvalidOperationException from the tab call into a
                    // DslRuntimeException with the same message.
                    await Checked(web.NewTabAsync(command.Param("url") == null ? null : command.Text(context, "url"), cancellationToken));
                    return;

                case "switchtab":
                {
                    string? title = command.Param("title") == null ? null : command.Text(context, "title");
                    string? url = command.Param("url") == null ? null : command.Text(context, "url");
                    // Blank or whitespace-only values count as missing, and the call below
                    // receives them as null.
                    if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(url))
                        throw new DslRuntimeException("browser --action:switchtab needs --title or --url");
                    await Checked(web.SwitchTabAsync(string.IsNullOrWhiteSpace(title) ? null : title, string.IsNullOrWhiteSpace(url) ? null : url, Web.Timeout(command, context), cancellationToken));
                    return;
                }

                case "closetab":
                    await Checked(web.CloseTabAsync(cancellationToken));
                    return;

                case "gettabs":
                {
                    // Tabs are mapped to records of Title, Url and IsCurrent, so the variable
                    // holds plain records rather than WebTab objects.
                    IReadOnlyList<WebTab> tabs = await Checked(web.GetTabsAsync(cancellationToken));
                    Web.SetOutput(command, context, tabs.Select(tab =>
                    {
                        var entry = ValueConverter.NewRecord();
                        entry["Title"] = tab.Title;
                        entry["Url"] = tab.Url;
                        entry["IsCurrent"] = tab.IsCurrent;
                        return entry;
                    }).ToList(), required: true);
                    return;
                }

                case "ondialog":
                    // Only stores the answer on the session and awaits nothing; accept defaults to
                    // true and an absent --text stays null.
                    web.SetDialogAnswer(command.Bool(context, "accept", true), command.Param("text") == null ? null : command.Text(context, "text"));
                    return;

                case "getlastdialog":
                    // An empty string stands for no recorded dialog, so the output variable is
                    // never null.
                    Web.SetOutput(command, context, web.LastDialogMessage ?? string.Empty, required: true);
                    return;

                case "getcookies":
                {
                    IReadOnlyList<WebCookie> cookies = await web.GetCookiesAsync(cancellationToken);
                    // Cookies become records of Name, Value, Domain, Path and Expires in the same
                    // way as tabs above.
                    Web.SetOutput(command, context, cookies.Select(cookie =>
                    {
                        var entry = ValueConverter.NewRecord();
                        entry["Name"] = cookie.Name;
                        entry["Value"] = cookie.Value;
                        entry["Domain"] = cookie.Domain;
                        entry["Path"] = cookie.Path;
                        entry["Expires"] = cookie.Expires;
                        return entry;
                    }).ToList(), required: true);
                    return;
                }

                case "setcookie":
                    await Checked(web.SetCookieAsync(
                        command.Text(context, "name"),
                        command.Text(context, "value"),
                        command.Param("domain") == null ? null : command.Text(context, "domain"),
                        command.Param("path") == null ? null : command.Text(context, "path"),
                        cancellationToken));
                    return;

                case "clearcookies":
                    await web.ClearCookiesAsync(cancellationToken);
                    return;
            }

            // Reached only when no case returned; the message quotes the raw --action text, not
            // the lowercased one.
            throw new DslRuntimeException("Unknown browser action '" + command.Param("action") + "'");
        }

        /// <summary>
        /// Awaits the task and rewraps only InvalidOperationException, keeping its message; other
        /// exceptions pass through unchanged.
        /// </summary>
        private static async Task Checked(Task action)
        {
            try
            {
                await action;
            }
            catch (InvalidOperationException error)
            {
                throw new DslRuntimeException(error.Message);
            }
        }

        private static async Task<T> Checked<T>(Task<T> action)
        {
            // The first await surfaces any fault through the rewrapping above; by the second await
            // the task has completed, so it only yields the result.
            await Checked((Task)action);
            return await action;
        }
    }
}
