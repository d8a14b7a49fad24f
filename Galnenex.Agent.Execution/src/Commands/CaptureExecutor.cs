/*
 * Runs one web element command: it gets the automation target, reads the selector, action,
 * fallbacks and optional anchor, then picks a path by action. "exists" only probes the selector
 * and fallbacks for a boolean, and "extract" builds a paged table from a JSON column list. Every
 * other action goes through ElementLocating.WithFallbackAsync, where each candidate is resolved
 * near the anchor, wrapped in the element check and handed to ActAsync. Results go to the
 * command's output through Web.SetOutput, and Checked turns InvalidOperationException from the
 * automation into DslRuntimeException.
 */
using System.Text;
using System.Text.Json;
using Galnenex.Agent.Core.Input;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Acts on or reads a web element: clicks, typing, selection, uploads and downloads, an element's text,
/// a property, a table, or items extracted across pages.
/// </summary>
public sealed class CaptureExecutor : ICommandExecutor
{
    private readonly IWebAutomationFactory _factory;

    public CaptureExecutor(IWebAutomationFactory factory)
    {
        _factory = factory;
    }

    public string CommandType => "capture";

    public async Task ExecuteAsync(
        CommandNode command,
        TaskExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The IWebAutomation returned here is shared by all the local functions below and by
        // ActAsync and ExtractAsync.
        var web = await Web.TargetAsync(command, context, _factory, cancellationToken).ConfigureAwait(false);
        var selector = command.Text(context, "dompath")!;
        var timeout = Web.Timeout(command, context);
        var ct = cancellationToken;
        // The action is lowercased so that "Click" or "CLICK" match the lowercase case labels in
        // ActAsync.
        var action = command.Required("action").ToLowerInvariant();
        var fallbacks = ElementLocating.Fallbacks(command, context);
        // A missing anchor gives null, and a blank one trims to empty, which the next line also
        // turns into null, so a whitespace-only anchor means no anchor.
        var anchor = command.Param("anchor") is null ? null : command.Text(context, "anchor")!.Trim();
        if (string.IsNullOrEmpty(anchor)) anchor = null;
        var position = ElementLocating.Position(command, context);

        // The locator is only a starting point; the anchor is resolved at the point of use.
        async Task<string> Resolve(string candidate) => anchor is null
            ? candidate
            : await Checked(web.ResolveNearAsync(candidate, anchor, position, timeout, ct)).ConfigureAwait(false);

        // This probe serves both the "exists" action and WithFallbackAsync's test of which
        // candidate is present.
        Task<bool> Exists(string candidate) => web.ExistsAsync(candidate, ct);

        // "exists" checks the selector first and tries fallbacks only if it is absent; it never
        // applies the anchor or waits on the timeout, and it outputs a bool.
        if (action == "exists")
        {
            var found = await web.ExistsAsync(selector, ct).ConfigureAwait(false)
                        || await ElementLocating.FirstExistingAsync(fallbacks, Exists).ConfigureAwait(false) is not null;
            Web.SetOutput(command, context, found);
            return;
        }
        // Extraction skips fallbacks, anchor resolution and the element check; ExtractAsync works
        // from the raw selector.
        if (action == "extract")
        {
            await ExtractAsync(web, selector, command, context, timeout, ct).ConfigureAwait(false);
            return;
        }

        // The same check is passed to AroundAsync for each candidate and to WithFallbackAsync
        // itself.
        var check = ElementCheck.For(command, context, "web");

        await ElementLocating.WithFallbackAsync(
            selector,
            fallbacks,
            async candidate =>
            {
                // The anchor is resolved per candidate, so each fallback is also narrowed to the
                // element nearest the anchor before the action runs.
                var resolved = await Resolve(candidate).ConfigureAwait(false);
                await ElementCheck.AroundAsync(
                    check,
                    () => web.ReadPropertiesAsync(resolved, ct),
                    () => ActAsync(action, resolved, web, command, context, timeout, ct)).ConfigureAwait(false);
            },
            Exists,
            candidate => $"web element '{candidate}'",
            context: context,
            healing: ElementHealing.For(command, context, "web", action, $"web element '{selector}'", selector,
                tag => web.FindCandidatesAsync(tag, ct), locator => locator),
            check).ConfigureAwait(false);
    }

    private static async Task ActAsync(
        string action, string selector, IWebAutomation web, CommandNode command,
        TaskExecutionContext context, TimeSpan timeout, CancellationToken ct)
    {
        switch (action)
        {
            case "click":
                await web.ClickAsync(selector, WebClickKind.Single, timeout, ct).ConfigureAwait(false);
                break;
            case "doubleclick":
                await web.ClickAsync(selector, WebClickKind.Double, timeout, ct).ConfigureAwait(false);
                break;
            case "rightclick":
                await web.ClickAsync(selector, WebClickKind.Right, timeout, ct).ConfigureAwait(false);
                break;
            case "settext":
            case "type":
                await web.TypeAsync(selector, command.Text(context, "value")!, timeout, ct).ConfigureAwait(false);
                break;
            case "appendtext":
            {
                // A null current value counts as empty, and the typed text is the old value
                // followed by the new one: with "abc" present and --value "def", "abcdef" is
                // typed.
                var current = await web.GetPropertyAsync(selector, "value", timeout, ct).ConfigureAwait(false) ?? string.Empty;
                await web.TypeAsync(selector, current + command.Text(context, "value")!, timeout, ct).ConfigureAwait(false);
                break;
            }
            case "clear":
                await web.ClearAsync(selector, timeout, ct).ConfigureAwait(false);
                break;
            case "sendkeys":
            {
                IReadOnlyList<KeyToken> strokes;
                // A FormatException from parsing the key sequence is rethrown as
                // DslRuntimeException with the same message.
                try { strokes = KeySequence.Parse(command.Text(context, "keys")!); }
                catch (FormatException ex) { throw new DslRuntimeException(ex.Message); }
                await web.SendKeysAsync(selector, strokes, timeout, ct).ConfigureAwait(false);
                break;
            }
            case "select":
                await web.SelectAsync(selector, command.Text(context, "value")!, timeout, ct).ConfigureAwait(false);
                break;
            case "selectindex":
            {
                var index = command.Number(context, "index");
                // The index is 1-based and must be whole: 0 and 2.5 are rejected (Truncate(2.5) is
                // 2), while 3 passes and casts to int 3.
                if (index < 1 || index != decimal.Truncate(index))
                    throw new DslRuntimeException($"--index must be a whole number from 1, not {index}");
                // SelectIndexAsync returns a Task<bool> only so that Checked, which takes Task<T>,
                // can translate its InvalidOperationException.
                await Checked(SelectIndexAsync(web, selector, (int)index, timeout, ct)).ConfigureAwait(false);
                break;
            }
            case "check":
                await web.SetCheckedAsync(selector, true, timeout, ct).ConfigureAwait(false);
                break;
            case "uncheck":
                await web.SetCheckedAsync(selector, false, timeout, ct).ConfigureAwait(false);
                break;
            case "hover":
                await web.HoverAsync(selector, timeout, ct).ConfigureAwait(false);
                break;
            case "focus":
                await web.FocusAsync(selector, timeout, ct).ConfigureAwait(false);
                break;
            case "submit":
                await web.SubmitAsync(selector, timeout, ct).ConfigureAwait(false);
                break;
            case "scrollto":
                await web.ScrollIntoViewAsync(selector, timeout, ct).ConfigureAwait(false);
                break;
            case "scroll":
                await web.WheelAsync(selector, (double)command.Number(context, "amount"), timeout, ct)
                        .ConfigureAwait(false);
                break;
            case "waitfor":
                await web.WaitForElementAsync(selector, timeout, ct).ConfigureAwait(false);
                break;
            case "screenshot":
                await web.ElementScreenshotAsync(selector, command.Text(context, "path")!, timeout, ct)
                        .ConfigureAwait(false);
                break;
            case "upload":
            {
                // Each listed file is made absolute against the current directory, and all are
                // checked for existence before any upload, so one missing file fails the whole
                // command.
                var files = Credentials.SplitList(command.Text(context, "file")).Select(Path.GetFullPath).ToList();
                if (files.Count == 0) throw new DslRuntimeException("--file is empty: nothing to upload");
                foreach (var file in files)
                    if (!File.Exists(file)) throw new DslRuntimeException($"File not found: {file}");
                await web.UploadAsync(selector, files, timeout, ct).ConfigureAwait(false);
                break;
            }
            case "download":
            {
                // The returned saved path, not the requested one, is logged and set as output.
                var saved = await web.DownloadAsync(selector, Path.GetFullPath(command.Text(context, "path")!),
                    timeout, ct).ConfigureAwait(false);
                context.Log(ExecutionLogLevel.Info, $"Downloaded {saved}");
                Web.SetOutput(command, context, saved);
                break;
            }
            case "gettext":
                Web.SetOutput(command, context, await web.GetTextAsync(selector, timeout, ct).ConfigureAwait(false));
                break;
            case "gettable":
            {
                // With --header true (the default) and head rows present, HeadRows - 1 rows are
                // skipped so only the last head row leads: with 2 head rows, row 1 is dropped and
                // row 2 becomes the header. Otherwise every row, head rows included, is kept.
                var table = await Checked(web.GetTableAsync(selector, timeout, ct)).ConfigureAwait(false);
                var header = command.Bool(context, "header", true);
                var rows = header && table.HeadRows > 0
        ? table.Rows.Skip(table.HeadRows - 1).Select(row => row.ToList()).ToList()
        : table.Rows.Select(row => row.ToList()).ToList();
                var value = CsvText.ToTable(rows, header);
                context.Log(ExecutionLogLevel.Debug, $"Read a table of {value.Count} row(s) and {value.Columns.Count} column(s)");
                Web.SetOutput(command, context, value);
                break;
            }
            // Both action names read through GetPropertyAsync.
            case "getproperty":
            case "getattribute":
                Web.SetOutput(command, context,
                    await Checked(web.GetPropertyAsync(selector, command.Text(context, "property")!, timeout, ct)).ConfigureAwait(false));
                break;
            case "setproperty":
                await web.SetPropertyAsync(selector, command.Text(context, "property")!,
                    command.Text(context, "value")!, timeout, ct).ConfigureAwait(false);
                break;
            default:
                // The message shows the action parameter as written, before lowercasing.
                throw new DslRuntimeException($"Unknown capture action '{command.Param("action")}'");
        }
    }

    /// <summary>
    /// The columns one item carries. Each has a name, a path and a reading:
    /// <code>{"name":"Title","path":".//h3","read":"text"}</code>. The names are the output's columns;
    /// the path is relative to the wrapper, '.' being the wrapper itself.
    /// </summary>
    internal static IReadOnlyList<WebExtractColumn> ExtractColumns(CommandNode command, TaskExecutionContext context)
    {
        // The raw parameter is parsed as JSON; interpolation is applied later to each string
        // field, not to the whole text.
        var raw = command.Param("columns")
                  ?? throw new DslRuntimeException("Missing required parameter --columns");
        JsonElement entries;
        try
        {
            entries = JsonSerializer.Deserialize<JsonElement>(raw);
        }
        catch (JsonException)
        {
            throw new DslRuntimeException(
                "--columns must be a JSON list of columns, e.g. [{\"name\":\"Title\",\"path\":\".//h3\",\"read\":\"text\"}]");
        }
        if (entries.ValueKind != JsonValueKind.Array)
            throw new DslRuntimeException("--columns must be a JSON list of columns");

        // A field is used only when it is present and a JSON string, interpolated and trimmed; a
        // number, null or missing field yields the fallback.
        string Field(JsonElement entry, string name, string fallback)
            => entry.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.String
                ? context.Interpolate(field.GetString() ?? string.Empty).Trim()
                : fallback;

        var columns = new List<WebExtractColumn>();
        foreach (var entry in entries.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
                throw new DslRuntimeException($"--columns: column {columns.Count + 1} must be an object with name, path and read");
            var name = Field(entry, "name", string.Empty);
            if (name.Length == 0) throw new DslRuntimeException($"--columns: column {columns.Count + 1} has no name");
            // Names must be unique ignoring case, so "Title" and "title" are rejected together.
            if (columns.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new DslRuntimeException($"--columns: there are two columns named '{name}'");
            var path = Field(entry, "path", ".");
            var read = Field(entry, "read", "text");
            // A string field that trims to empty is returned as "", so blank path and read are
            // replaced here with "." and "text".
            columns.Add(new WebExtractColumn(name, path.Length == 0 ? "." : path, read.Length == 0 ? "text" : read));
        }
        // An empty JSON array passes the loop, so it is rejected here.
        if (columns.Count == 0) throw new DslRuntimeException("--columns: add at least one column");
        return columns;
    }

    private static async Task ExtractAsync(
        IWebAutomation web, string selector, CommandNode command, TaskExecutionContext context,
        TimeSpan timeout, CancellationToken ct)
    {
        var columns = ExtractColumns(command, context);
        // A missing or blank --next becomes null in the request.
        var next = command.Param("next") is null ? null : command.Text(context, "next")!.Trim();
        // Pages default to 10 and rows to 0, meaning no row limit. The casts truncate before
        // validation, so --maxpages 0.5 becomes 0 and is rejected.
        var maxPages = (int)command.Number(context, "maxpages", 10m);
        var maxRows = (int)command.Number(context, "maxrows", 0m);
        if (maxPages < 1) throw new DslRuntimeException($"--maxpages must be 1 or more, not {maxPages}");
        if (maxRows < 0) throw new DslRuntimeException($"--maxrows must be 0 (all) or more, not {maxRows}");

        var extraction = await Checked(web.ExtractAsync(
            new WebExtractRequest(selector, columns, string.IsNullOrEmpty(next) ? null : next, maxPages, maxRows),
            timeout, ct)).ConfigureAwait(false);

        // The first row holds the column names, so ToTable with header: true takes them as the
        // table's columns.
        var rows = new List<List<string>> { columns.Select(column => column.Name).ToList() };
        rows.AddRange(extraction.Rows.Select(row => row.ToList()));
        var value = CsvText.ToTable(rows, header: true);
        // Zero rows is logged as a warning with the stop reason, but the empty table is still set
        // as output.
        context.Log(extraction.Rows.Count == 0 ? ExecutionLogLevel.Warning : ExecutionLogLevel.Info,
            extraction.Rows.Count == 0
                ? $"Extract data: no items found for {selector} ({extraction.StopReason}); the table is empty"
                : $"Extracted {value.Count} row(s) from {extraction.Pages} page(s); stopped because {extraction.StopReason}");
        Web.SetOutput(command, context, value);
    }

    private static async Task<bool> SelectIndexAsync(IWebAutomation web, string selector, int index,
        TimeSpan timeout, CancellationToken ct)
    {
        await web.SelectIndexAsync(selector, index, timeout, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// An InvalidOperationException from the automation carries the reason a well-formed request failed;
    /// it is passed on as a DslRuntimeException with the same message.
    /// </summary>
    private static async Task<T> Checked<T>(Task<T> task)
    {
        // Only InvalidOperationException is translated; cancellation and any other exception pass
        // through unchanged.
        try { return await task.ConfigureAwait(false); }
        catch (InvalidOperationException ex) { throw new DslRuntimeException(ex.Message); }
    }
}
