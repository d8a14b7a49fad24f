/*
 * Runs the script's ai command. ExecuteAsync checks the action and its field or category list
 * first, then collects input text and at most one picture from --input and --file. It sends one
 * request through the IAiClient with a timeout and stores the answer as the command's output. The
 * field list is parsed before any file is read, so a bad --fields spec fails without touching the
 * disk. For extract, TypedRecord reshapes the model's JSON object into a record with the declared
 * names, parsing date strings and turning table fields into DataTableValue rows through
 * TypedTable.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// `ai` — asks the configured AI provider and hands a shaped answer back to the
/// script. Three modes:
/// <list type="bullet">
/// <item><c>--action:ask</c> — free text or JSON (<c>--instructions</c> for
/// <c>--json</c>)</item>
/// <item><c>--action:extract</c> — asks for exactly <c>--fields:<em>Name</em>:<em>type</em></c>;
/// `text` (default), `number`, `date` (`yyyy-MM-dd`), `boolean`, `list`, and
/// `table(<em>Column</em>, <em>Column:number</em>, …)` for repeated rows (an
/// invoice document's line items: <c>Lines:table(Item, Quantity:number,
/// Price:number, Total:number)</c>); the answer is a record
/// (<c>$Itm.<em>Name</em>$</c>); each table field is a `DataTable`
/// (<c>$Dt$</c>) ready for <c>each</c>/<c>if</c></item>
/// <item><c>--action:classify</c> — <c>--categories:A,B,…</c>; the answer is a
/// record with <c>$Itm.Label$</c> and <c>$Itm.Confidence$</c></item>
/// </list>
/// `--file` reads PDFs (text layer only — scanned PDFs have none, that is stated
/// rather than guessed), text files, and pictures (PNG/JPEG/GIF/WEBP, sent as
/// image parts); `--input` is the document text itself. The server holds the
/// keys: this executor only needs the connection the agent already has.
/// </summary>
public sealed partial class AiExecutor(IAiClient? ai = null) : ICommandExecutor
{
    /// <summary>
    /// Longer input is not an error: ReadInput logs a warning and sends only the first 200,000
    /// characters.
    /// </summary>
    public const int MaxInputChars = 200_000;
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes; a larger picture is refused. The error message divides by
    /// 1048576 with integers, so a 5.5 MB file is reported as 5 MB.
    /// </summary>
    public const int MaxPictureBytes = 5 * 1024 * 1024;

    /// <summary>
    /// A name must start with a letter or underscore: InvoiceNo passes, while 2ndLine and "Unit
    /// Price" fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex FieldName();
    /// <summary>
    /// Scalar types for top-level fields; table columns accept only four of them (list is
    /// excluded), and table(...) is matched separately.
    /// </summary>
    private static readonly string[] FieldTypes = ["text", "number", "date", "boolean", "list"];

    /// <summary>
    /// Maps an extension to the media type of the image part; the lookup ignores case, so .PNG
    /// counts too.
    /// </summary>
    private static readonly Dictionary<string, string> PictureTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp"
    };

    /// <summary>
    /// These extensions are read whole as plain text; an extension found in neither this set,
    /// PictureTypes nor .pdf is rejected.
    /// </summary>
    private static readonly HashSet<string> TextFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".json", ".xml", ".html", ".htm", ".eml", ".md", ".log"
    };

    public string CommandType => "ai";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Without a client the command cannot run at all; this check comes before any parameter is
        // read.
        if (ai is null)
        {
            throw new CommandNotSupportedException("The ai command needs a connection to the Melvedex server, which this agent does not have");
        }

        // Each mode reads only its own parameter and leaves the other two null or empty, so
        // --fields is ignored under ask.
        var action = command.Required("action").ToLowerInvariant();
        var prompt = action == "ask" ? command.Text(context, "prompt") : null;
        var fields = action == "extract" ? ParseFields(command.Text(context, "fields")) : [];
        var categories = action == "classify" ? ParseCategories(command.Text(context, "categories")) : [];
        // This check comes after the lines above, which skip all parsing for an unknown action, so
        // the script gets this error whatever its other parameters hold.
        if (action is not ("ask" or "extract" or "classify"))
        {
            throw new DslRuntimeException($"Unknown --action '{action}'. Use ask, extract or classify");
        }

        var (input, picture, source) = ReadInput(command, context);
        // ask may run on its prompt alone; extract and classify need text or a picture to read.
        if (action != "ask" && string.IsNullOrWhiteSpace(input) && picture is null)
        {
            throw new DslRuntimeException($"ai --action:{action} needs --input or --file with something to read");
        }
        // --instructions is evaluated only when it is present, so a missing parameter stays null.
        var instructions = command.Param("instructions") is null ? null : command.Text(context, "instructions");
        // The value is in seconds and defaults to 120; --timeout:30 gives the client a 30-second
        // budget.
        var timeout = TimeSpan.FromSeconds((double)command.Number(context, "timeout", 120));

        var answer = await AskAsync(ai, new AiRequest(action, prompt, instructions, fields, categories, input, source, picture), timeout, cancellationToken);
        // Only extract answers are reshaped; ask and classify answers are stored as the client
        // returned them.
        var value = action == "extract" ? TypedRecord(answer.Value, fields) : answer.Value;
        context.Log(ExecutionLogLevel.Info, $"AI {action} answered by {answer.Model}{Describe(action, value)}");
        Web.SetOutput(command, context, value);
    }

    /// <summary>
    /// An InvalidOperationException from the client becomes a script error prefixed "AI: ". Every
    /// other exception, cancellation included, passes through unchanged.
    /// </summary>
    internal static async Task<AiAnswer> AskAsync(IAiClient ai, AiRequest request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            return await ai.AskAsync(request, timeout, cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            throw new DslRuntimeException("AI: " + ex.Message);
        }
    }

    /// <summary>`Number:number, Date:date, Items:list` → the checked field contract.</summary>
    internal static List<AiField> ParseFields(string text)
    {
        // For example, "No, Date:date, Lines:table(Item, Qty:number)" gives three pieces, because
        // the comma inside the parentheses does not split; No defaults to text.
        var fields = new List<AiField>();
        foreach (var piece in SplitTopLevel(text))
        {
            // The split happens at the first colon only, so the type part of Lines:table(Item,
            // Qty:number) keeps its inner colons.
            var pair = piece.Split(':', 2, StringSplitOptions.TrimEntries);
            var name = pair[0];
            var type = pair.Length > 1 ? pair[1] : "text";
            if (!FieldName().IsMatch(name))
            {
                throw new DslRuntimeException($"--fields: '{name}' is not a valid field name (letters, digits and _; e.g. InvoiceNo)");
            }
            // Duplicates are found ignoring case, so "Total, total" is refused.
            if (fields.Any(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DslRuntimeException($"--fields: {name} is listed twice");
            }
            // The match runs on the type before lower-casing, but the regex ignores case, so
            // TABLE(...) also works. Group 1 holds everything between the first "(" and the final
            // ")".
            if (TableType().Match(type) is { Success: true } table)
            {
                var columns = new List<AiField>();
                foreach (var column in SplitTopLevel(table.Groups[1].Value))
                {
                    var pieces = column.Split(':', 2, StringSplitOptions.TrimEntries);
                    // A column without ":type" is text; the type is lower-cased before it is
                    // checked.
                    var columnType = pieces.Length > 1 ? pieces[1].ToLowerInvariant() : "text";
                    if (!FieldName().IsMatch(pieces[0]))
                    {
                        throw new DslRuntimeException($"--fields: {name}: '{pieces[0]}' is not a valid column name");
                    }
                    if (columnType is not ("text" or "number" or "date" or "boolean"))
                    {
                        throw new DslRuntimeException($"--fields: {name}: unknown column type '{columnType}'. Use text, number, date or boolean");
                    }
                    if (columns.Any(c => c.Name.Equals(pieces[0], StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new DslRuntimeException($"--fields: {name}: column {pieces[0]} is listed twice");
                    }
                    columns.Add(new AiField(pieces[0], columnType));
                }
                // table() and table( , ) produce no columns and are refused.
                if (columns.Count == 0)
                {
                    throw new DslRuntimeException($"--fields: {name}: a table needs columns, e.g. {name}:table(Description, Amount:number)");
                }
                fields.Add(new AiField(name, "table", columns));
            }
            else
            {
                type = type.ToLowerInvariant();
                // A bare "table" without parentheses does not match TableType and ends up here.
                if (type == "table")
                {
                    throw new DslRuntimeException($"--fields: {name}: a table needs columns, e.g. {name}:table(Description, Amount:number)");
                }
                if (!FieldTypes.Contains(type))
                {
                    throw new DslRuntimeException($"--fields: unknown type '{type}' for {name}. Use text, number, date, boolean, list or table(...)");
                }
                fields.Add(new AiField(name, type));
            }
        }
        // Empty or comma-only --fields text yields no pieces and is refused.
        if (fields.Count == 0)
        {
            throw new DslRuntimeException("--fields lists no field");
        }
        return fields;
    }

    /// <summary>`Lines:table(Item, Quantity:number)` — a field whose value IS a table, never split at the table's own commas.</summary>
    [GeneratedRegex(@"^table\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TableType();

    /// <summary>Splits on commas that are not inside parentheses — a table field's column list stays together.</summary>
    private static IEnumerable<string> SplitTopLevel(string text)
    {
        // A stray ")" is clamped at depth 0, so it cannot make later commas count as nested.
        int depth = 0;
        var current = new System.Text.StringBuilder();
        foreach (var character in text)
        {
            if (character == '(') depth++;
            if (character == ')') depth = Math.Max(0, depth - 1);
            // "A, B:table(X, Y), C" yields A, B:table(X, Y) and C; the empty piece between two
            // commas in ",," is dropped.
            if (character == ',' && depth == 0)
            {
                var piece = current.ToString().Trim();
                if (piece.Length > 0) yield return piece;
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }
        var rest = current.ToString().Trim();
        if (rest.Length > 0) yield return rest;
    }

    internal static List<string> ParseCategories(string text)
    {
        // Empty entries are dropped and duplicates are removed ignoring case, keeping the first
        // spelling: "A, a, B" gives A and B.
        var categories = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Categories are counted after de-duplication, so "Yes, yes" fails.
        if (categories.Count < 2)
        {
            throw new DslRuntimeException("--categories needs at least two categories, e.g. Invoice, Complaint, Other");
        }
        return categories;
    }

    /// <summary>The prompt body: `--input` text first, then `--file` — a text file's contents, a PDF's text layer, or a picture to look at.</summary>
    private static (string? Input, AiPicture? Picture, string? Source) ReadInput(CommandNode command, TaskExecutionContext context)
    {
        var parts = new List<string>();
        if (command.Param("input") is not null)
        {
            var typed = ValueConverter.ToText(command.Value(context, "input"));
            // Whitespace-only --input text adds nothing.
            if (!string.IsNullOrWhiteSpace(typed))
            {
                parts.Add(typed);
            }
        }
        AiPicture? picture = null;
        string? source = null;
        if (command.Param("file") is not null)
        {
            var filePath = command.FullPath(context, "file");
            if (!File.Exists(filePath))
            {
                throw new DslRuntimeException($"File not found: {filePath}");
            }
            // The file name without its folder goes with the request as the source and appears in
            // error messages.
            source = Path.GetFileName(filePath);
            var extension = Path.GetExtension(filePath);
            // The extension decides how the file is read. A picture is sent as bytes and adds
            // nothing to the text parts.
            if (PictureTypes.TryGetValue(extension, out var mediaType))
            {
                var bytes = File.ReadAllBytes(filePath);
                if (bytes.Length > MaxPictureBytes)
                {
                    throw new DslRuntimeException($"{source} is {bytes.Length / 1048576} MB; pictures up to 5 MB can be sent (resize it or use a JPEG)");
                }
                picture = new AiPicture(mediaType, bytes);
            }
            else if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(PdfText(filePath, source));
            }
            else if (TextFiles.Contains(extension))
            {
                parts.Add(File.ReadAllText(filePath));
            }
            else
            {
                throw new DslRuntimeException($"--file: {extension} files cannot be read by the model. Use a PDF, a text file (.txt, .csv, .json, .xml, .html, .eml) or a picture (.png, .jpg, .gif, .webp)");
            }
        }
        // The text parts, --input first and the file text second, are joined with a blank line.
        // With no parts the input is null, not an empty string.
        var input = parts.Count == 0 ? null : string.Join(Environment.NewLine + Environment.NewLine, parts);
        if (input is not null && input.Length > MaxInputChars)
        {
            context.Log(ExecutionLogLevel.Warning, $"AI: the input has {input.Length:N0} characters; only the first {MaxInputChars:N0} are sent");
            // The cut is made by character count after joining, so the file text is trimmed first
            // when the total is too long.
            input = input[..MaxInputChars];
        }
        return (input, picture, source);
    }

    private static string PdfText(string path, string source)
    {
        using var document = PdfExecutor.Open(path, null);
        var text = new System.Text.StringBuilder();
        // Each page's text is taken in content order, with a blank line between pages; pages
        // without text are skipped.
        foreach (var page in document.GetPages())
        {
            var words = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page).Trim();
            if (words.Length > 0)
            {
                text.AppendLine(words).AppendLine();
            }
        }
        // If every page is blank, the document is treated as having no text layer.
        if (text.Length <= 0)
        {
            throw new DslRuntimeException($"{source} has no text layer (a scanned document): save the pages as pictures for the model, or read them with ocr first");
        }
        return text.ToString().Trim();
    }


    /// <summary>Model JSON → record with the declared field names; dates are parsed as dates (yyyy-MM-dd), tables become DataTables, everything else stays as the model answered it.</summary>
    internal static Dictionary<string, object?> TypedRecord(object? answer, IReadOnlyList<AiField> fields)
    {
        // An answer that is not a JSON object leaves json null, so every declared field comes out
        // null.
        var json = answer as IDictionary<string, object?>;
        var record = ValueConverter.NewRecord();
        foreach (var field in fields)
        {
            // A field the model left out is stored as null under its declared name.
            var value = json is not null && json.TryGetValue(field.Name, out var found) ? found : null;
            // Only a string in exact yyyy-MM-dd form becomes a DateTime; any other string, or a
            // non-string, is kept as it was.
            if (field.Type == "date" && value is string rawDate && DateTime.TryParseExact(rawDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
            {
                value = date;
            }
            // A table field is always replaced by a DataTableValue, even when the model sent
            // nothing for it.
            if (field.Type == "table")
            {
                value = TypedTable(value, field.Columns ?? []);
            }
            record[field.Name] = value;
        }
        return record;
    }

    /// <summary>Model rows (objects) → DataTable with the declared columns, dates parsed like top-level date fields.</summary>
    private static DataTableValue TypedTable(object? value, IReadOnlyList<AiField> columns)
    {
        // The columns come from the declared names, not from the keys in the model's rows.
        var table = new DataTableValue(columns.Select(column => column.Name));
        if (value is not System.Collections.IList rows)
        {
            return table; // an empty table is a valid answer — no line items
        }
        foreach (var row in rows)
        {
            // Rows that are not objects are skipped without an error.
            if (row is not IDictionary<string, object?>)
            {
                continue;
            }
            // Each row runs through TypedRecord with the columns as its fields. Extra keys are
            // dropped, missing ones become null, and date columns are parsed.
            table.AddRow(TypedRecord(row, columns));
        }
        return table;
    }

    /// <summary>
    /// This builds the log suffix. classify gives ": " plus the label; extract counts non-null
    /// fields, for example ": 3 of 4 fields found"; ask adds nothing.
    /// </summary>
    private static string Describe(string action, object? value) => action switch
    {
        "classify" when value is IDictionary<string, object?> record => ": " + ValueConverter.ToText(record.TryGetValue("Label", out var label) ? label : null),
        "extract" when value is IDictionary<string, object?> record => $": {record.Count(entry => entry.Value is not null)} of {record.Count} fields found",
        _ => string.Empty
    };
}
