/*
 * Implements the `excel` command, which keeps workbooks open as named sessions between commands.
 * ExecuteAsync handles "open" by building either a ClosedXML-backed ExcelSession (Open) or an
 * ExcelAppSession that drives Microsoft Excel (OpenInExcel), and registers both under the same
 * session kind. Every other action first looks the session up by name: an ExcelAppSession gets the
 * whole command, and an ExcelSession is worked on through its current Sheet. The Excel helpers
 * convert between cell values and DSL values (decimal numbers, text, dates, booleans, records),
 * and ExcelData flattens `--data` into lines for writerange. For file sessions, edits reach disk
 * only through save, saveas or close with --save:true, each of which calls SaveAs on the session's
 * Path.
 */
using System.Collections;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Turns `--data` into lines of cells: a `datatable` gives its columns and rows,
/// a list of records gives the record keys as header and the values as cells,
/// a list of lists gives one line per inner list, and any other entry a single cell.
/// </summary>
internal static class ExcelData
{
    /// <summary>
    /// The header flag only decides whether a first line of names is emitted. A table with columns
    /// Name and Age and one row (Ann, 30) gives [[Name, Age], [Ann, 30]] with a header, or just
    /// [[Ann, 30]] without one.
    /// </summary>
    public static List<List<object?>> Lines(object? data, bool header)
    {
        if (data is DataTableValue table)
        {
            var columns = table.Columns;
            var lines = new List<List<object?>>();
            if (header && columns.Count > 0)
            {
                lines.Add(columns.Select(column => (object?)column).ToList());
            }

            // Each row is read in column order, so every data line has exactly as many cells as
            // the header, with whatever DataTableOperations.Cell returns for a missing value.
            lines.AddRange(table.Select(row => columns.Select(column => DataTableOperations.Cell(row, column)).ToList()));
            return lines;
        }

        // A bare scalar or a record on its own is rejected here, because only lists and tables are
        // accepted.
        if (data is not IList rows || data is string)
        {
            throw new DslRuntimeException("--data must be a data table or a list (of records, lists or values)");
        }

        // A list of records is laid out as a data table: every record's keys make the header, and
        // each value lands under its own key, whatever order the record holds them in.
        if (rows.Count > 0 && rows.Cast<object?>().All(entry => entry is IDictionary<string, object?>))
        {
            // Recursing with the built table reuses the table branch above, so header handling for
            // records is identical to that for tables.
            return Lines(new DataTableValue([], rows.Cast<object?>()), header);
        }

        var result = new List<List<object?>>();
        // In a mixed list the header comes from the first record's keys only.
        if (header && rows.Count > 0 && rows[0] is IDictionary<string, object?> first)
        {
            result.Add(first.Keys.Select(key => (object?)key).ToList());
        }

        foreach (var entry in rows)
        {
            // Each entry becomes one line. A record gives its values in its own key order, not
            // aligned to the header. An inner list gives its elements, and anything else a single
            // cell. For example, [[1, 2], "x"] gives the lines [1, 2] and ["x"].
            result.Add(entry switch
            {
                IDictionary<string, object?> record => record.Values.ToList(),
                IList cells when entry is not string => cells.Cast<object?>().ToList(),
                _ => [(object?)entry]
            });
        }

        return result;
    }
}

/// <summary>Holds an Excel workbook between `excel` commands, with its save target.</summary>
public sealed class ExcelSession(XLWorkbook workbook, string path, IXLWorksheet sheet, Stream? source) : IDisposable
{
    /// <summary>
    /// Both file and Excel-application sessions are registered under this one kind, so a session
    /// name refers to one workbook whichever engine opened it.
    /// </summary>
    public const string Kind = "excel";

    public XLWorkbook Workbook { get; } = workbook;
    /// <summary>
    /// Path changes on saveas, and later saves then go to the new file. Sheet is the target of
    /// every cell action and changes on activatesheet or deletesheet.
    /// </summary>
    public string Path { get; set; } = path;
    public IXLWorksheet Sheet { get; set; } = sheet;

    /// <summary>
    /// Writes only to Path. The workbook was loaded from an in-memory copy, so the file on disk is
    /// not held open and can be overwritten.
    /// </summary>
    public void Save() => Workbook.SaveAs(Path);

    public void Dispose()
    {
        Workbook.Dispose();
        // The workbook is disposed before the stream it was loaded from. source is null for
        // workbooks created with --create.
        source?.Dispose();
    }
}

/// <summary>
/// Executes the `excel` command. All its work is synchronous apart from actions handed to an
/// Excel-application session.
/// </summary>
public sealed class ExcelExecutor : ICommandExecutor
{
    public string CommandType => "excel";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // The action name is compared lower-cased, so ReadCell and readcell are the same action.
        var action = command.Required("action").ToLowerInvariant();
        var session = command.Text(context, "session");

        if (action == "open")
        {
            // Without --engine the file engine is used, which reads and writes the workbook
            // through ClosedXML.
            var engine = command.Text(context, "engine", "file").Trim().ToLowerInvariant();
            switch (engine)
            {
                case "file":
                    Open(command, context, session);
                    break;
                case "excel":
                    OpenInExcel(command, context, session);
                    break;
                default:
                    throw new DslRuntimeException($"Unknown --engine '{engine}'. Use file (no Excel needed) or excel (Microsoft Excel)");
            }
            return Task.CompletedTask;
        }

        // The lookup is typed as object because a session of this kind can be either an
        // ExcelSession or an ExcelAppSession. An application session receives every non-open
        // action, including those rejected below.
        var opened = context.GetSession<object>(ExcelSession.Kind, session);
        if (opened is ExcelAppSession live)
        {
            return live.ExecuteAsync(action, command, context, session, cancellationToken);
        }

        // Anything registered under this kind that is not an application session is taken to be a
        // file session.
        var xlsx = (ExcelSession)opened!;
        var sheet = xlsx.Sheet;

        switch (action)
        {
            // These actions need the running Excel application, so a file session rejects them and
            // tells the user how to reopen with the excel engine.
            case "runmacro" or "refreshall" or "exportpdf" or "autofit":
                throw new DslRuntimeException($"excel --action:{action} needs Microsoft Excel: open the workbook with excel --action:open --engine:excel (session '{session}' was opened with the file engine)");
            case "readcell":
                Web.SetOutput(command, context, Excel.Read(sheet.Cell(Row(command, context), Excel.Column(command, context))));
                break;
            case "writecell":
                Excel.Write(sheet.Cell(Row(command, context), Excel.Column(command, context)), command.Value(context, "value"));
                break;
            case "writeformula":
                var formula = command.Text(context, "formula").Trim();
                if (formula.Length == 0)
                {
                    throw new DslRuntimeException("--formula is empty");
                }
                // Leading '=' characters are stripped before the formula is stored, so
                // "=SUM(A1:A3)" and "SUM(A1:A3)" store the same formula.
                sheet.Cell(Row(command, context), Excel.Column(command, context)).FormulaA1 = formula.TrimStart('=');
                break;
            case "find":
                Web.SetOutput(command, context, Find(command, context, sheet));
                break;
            case "readrow":
                var row = Row(command, context);
                // Reads from column 1 to the sheet's last used column rather than the row's own,
                // so every row read has the same width. Blanks come back as null, and an empty
                // sheet gives an empty list.
                Web.SetOutput(command, context, Enumerable.Range(1, Excel.LastColumn(sheet)).Select(col => Excel.Read(sheet.Cell(row, col))).ToList());
                break;
            case "writerow":
                Excel.WriteRow(sheet, Row(command, context), command.Value(context, "data"));
                break;
            case "readcolumn":
                var column = Excel.Column(command, context);
                // Reads from row 1 to the sheet's last used row. Blank cells come back as null.
                Web.SetOutput(command, context, Enumerable.Range(1, Excel.LastRow(sheet)).Select(r => Excel.Read(sheet.Cell(r, column))).ToList());
                break;
            case "readrange":
                Web.SetOutput(command, context, ReadRange(command, context, sheet));
                break;
            case "writerange":
                // --range names the start cell, and the lines extend right and down from it as far
                // as the data reaches. --header defaults to true.
                WriteRange(sheet.Cell(command.Text(context, "range")), command.Value(context, "data"), command.Bool(context, "header", true));
                break;
            case "formatcell":
                // The style is applied to every cell in the range. Only the options given on the
                // command are changed.
                Format(command, context, sheet.Range(command.Text(context, "range")).Style);
                break;
            case "deleterow":
                // Deleting a row shifts the rows below it up by one.
                sheet.Row(Row(command, context)).Delete();
                break;
            case "insertrow":
                var rowNumber = Row(command, context);
                // The blank row is inserted above rowNumber, so the old row moves down and the new
                // row takes its number. Any --data is then written into it.
                sheet.Row(rowNumber).InsertRowsAbove(1);
                if (command.Param("data") != null)
                {
                    Excel.WriteRow(sheet, rowNumber, command.Value(context, "data"));
                }
                break;
            case "getrowcount":
                // These counts are the last used row and column measured from 1, so leading blank
                // rows or columns are included. An empty sheet gives 0. They are cast to decimal
                // to match the numbers that Read returns.
                Web.SetOutput(command, context, (decimal)Excel.LastRow(sheet));
                break;
            case "getcolumncount":
                Web.SetOutput(command, context, (decimal)Excel.LastColumn(sheet));
                break;
            case "getsheets":
                Web.SetOutput(command, context, xlsx.Workbook.Worksheets.Select(ws => (object?)ws.Name).ToList());
                break;
            case "createsheet":
                var name = command.Text(context, "sheet");
                if (xlsx.Workbook.Worksheets.Contains(name))
                {
                    throw new DslRuntimeException($"Sheet '{name}' already exists");
                }
                xlsx.Workbook.Worksheets.Add(name);
                break;
            case "deletesheet":
                var target = Excel.Sheet(xlsx.Workbook, command.Text(context, "sheet"));
                // The target is resolved first, so an unknown sheet name reports "not found"
                // before the one-sheet rule is checked.
                if (xlsx.Workbook.Worksheets.Count == 1)
                {
                    throw new DslRuntimeException("A workbook must keep at least one sheet");
                }
                // Whether the deleted sheet was the current one must be captured before Delete. If
                // it was, the session falls back to the first remaining sheet.
                var current = ReferenceEquals(target, xlsx.Sheet);
                target.Delete();
                if (current)
                {
                    xlsx.Sheet = xlsx.Workbook.Worksheet(1);
                }
                break;
            case "activatesheet":
                xlsx.Sheet = Excel.Sheet(xlsx.Workbook, command.Text(context, "sheet"));
                // Marking the tab active makes a later open without --sheet start on this sheet,
                // since Open prefers the tab-active sheet.
                xlsx.Sheet.SetTabActive();
                break;
            case "save":
                xlsx.Save();
                break;
            case "saveas":
                // The new path stays on the session, so later plain saves also go to this file.
                xlsx.Path = Path.GetFullPath(command.Text(context, "file"));
                xlsx.Save();
                break;
            case "close":
                // Without --save:true, any unsaved edits are discarded when the session closes.
                if (command.Bool(context, "save", false))
                {
                    xlsx.Save();
                }
                context.CloseSession(ExcelSession.Kind, session);
                break;
            default:
                // The message quotes the action exactly as given, not its lower-cased form.
                throw new DslRuntimeException($"Unknown excel action '{command.Param("action")}'");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// excel --action:open --engine:excel: opens the workbook in Microsoft Excel itself.
    /// </summary>
    private static void OpenInExcel(CommandNode command, TaskExecutionContext context, string? name)
    {
        var path = Path.GetFullPath(command.Text(context, "file"));
        // When --sheet is absent, null is passed and the choice of sheet is left to
        // ExcelAppSession.Open.
        var sheet = command.Param("sheet") == null ? null : command.Text(context, "sheet");
        var session = ExcelAppSession.Open(path, sheet,
            command.Bool(context, "create", false), command.Bool(context, "visible", true));
        try
        {
            context.OpenSession(ExcelSession.Kind, name, session);
        }
        catch
        {
            // If the session cannot be registered, the Excel session just opened is disposed
            // rather than left running.
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Loads an existing file, or creates a new workbook with --create:true, picks the current
    /// sheet and registers the session. Anything that fails after loading disposes what was
    /// created.
    /// </summary>
    private static void Open(CommandNode command, TaskExecutionContext context, string? name)
    {
        var path = Path.GetFullPath(command.Text(context, "file"));
        var sheet = command.Param("sheet") == null ? null : command.Text(context, "sheet");
        XLWorkbook workbook;
        MemoryStream? source = null;

        if (File.Exists(path))
        {
            // Read into memory and release the file immediately, so the workbook can
            // be re-saved while a session is open.
            source = new MemoryStream();
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.CopyTo(source);
            }
            source.Position = 0;
            try
            {
                workbook = new XLWorkbook(source);
            }
            catch
            {
                // A file that ClosedXML cannot parse still releases the memory copy before the
                // error propagates.
                source.Dispose();
                throw;
            }
        }
        else if (command.Bool(context, "create", false))
        {
            workbook = new XLWorkbook();
            // A new workbook gets one sheet, named by --sheet or Sheet1, so the session has a
            // current sheet. The file itself appears only when the workbook is saved.
            workbook.Worksheets.Add(sheet ?? "Sheet1");
        }
        else
        {
            throw new DslRuntimeException($"Excel file not found: {path}. Use --create:true to create it");
        }

        try
        {
            // The current sheet is the one named by --sheet, otherwise the tab-active sheet,
            // otherwise the first sheet.
            var current = sheet != null
                ? Excel.Sheet(workbook, sheet)
                : workbook.Worksheets.FirstOrDefault(ws => ws.TabActive) ?? workbook.Worksheet(1);
            context.OpenSession(ExcelSession.Kind, name, new ExcelSession(workbook, path, current, source));
        }
        catch
        {
            // This also covers an unknown --sheet name and a failure to register the session.
            workbook.Dispose();
            source?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Scans the used cells row by row and returns a record (Row, Column, ColumnLetter, Address,
    /// Value) for each cell whose text form matches --value, ignoring case. For example, contains
    /// with "ab" matches a cell holding "CAB".
    /// </summary>
    private static List<object?> Find(CommandNode command, TaskExecutionContext context, IXLWorksheet sheet)
    {
        var value = command.Text(context, "value");
        var match = command.Text(context, "match", "exact").ToLowerInvariant();
        if (match is not ("exact" or "contains"))
        {
            throw new DslRuntimeException($"Unknown --match '{match}'. Use exact or contains");
        }
        // --col limits the search to one column, given as a letter or a number as in Excel.Column.
        int? onlyColumn = command.Param("col") != null ? Excel.Column(command, context) : null;
        var result = new List<object?>();

        // The explicit ordering puts the results in reading order: top to bottom, then left to
        // right within a row.
        foreach (var cell in ((IXLRangeBase)sheet).CellsUsed().OrderBy(cell => cell.Address.RowNumber).ThenBy(cell => cell.Address.ColumnNumber))
        {
            if (onlyColumn.HasValue && cell.Address.ColumnNumber != onlyColumn.Value)
            {
                continue;
            }
            var cellValue = Excel.Read(cell);
            // Each cell is compared through its text form, so numbers, dates and booleans match
            // against their ValueConverter text.
            var text = ValueConverter.ToText(cellValue);
            var hit = match == "exact"
                ? text.Equals(value, StringComparison.OrdinalIgnoreCase)
                : text.Contains(value, StringComparison.OrdinalIgnoreCase);
            if (hit)
            {
                var record = ValueConverter.NewRecord();
                record["Row"] = (decimal)cell.Address.RowNumber;
                record["Column"] = (decimal)cell.Address.ColumnNumber;
                record["ColumnLetter"] = cell.Address.ColumnLetter;
                record["Address"] = cell.Address.ToString();
                record["Value"] = cellValue;
                result.Add(record);
            }
        }
        return result;
    }

    /// <summary>
    /// Rejects zero, negative and fractional row numbers. For example, 3.0 gives 3, while 2.5 and 0
    /// raise an error.
    /// </summary>
    private static int Row(CommandNode command, TaskExecutionContext context)
    {
        var number = command.Number(context, "row");
        if (number < 1 || number != Math.Floor(number))
        {
            throw new DslRuntimeException($"--row must be a whole number from 1, got {number}");
        }
        return (int)number;
    }

    private static List<object?> ReadRange(CommandNode command, TaskExecutionContext context, IXLWorksheet sheet)
    {
        var header = command.Bool(context, "header", true);
        // Without --range, the sheet's used range is read. It is null when the sheet is empty.
        var selected = command.Param("range") != null
            ? sheet.Range(command.Text(context, "range"))
            : (IXLRange?)sheet.RangeUsed();
        if (selected == null)
        {
            // The empty result keeps the shape of the header mode: an empty table with a header,
            // or an empty list without one.
            return header ? new DataTableValue() : [];
        }

        // Each row is read cell by cell across the full range width, so blanks inside the range
        // appear as null.
        var rows = selected.Rows().Select(row => ((IXLRangeBase)row).Cells().Select(Excel.Read).ToList()).ToList();
        if (!header)
        {
            return rows.Select(row => (object?)row).ToList();
        }

        if (rows.Count == 0)
        {
            return new DataTableValue();
        }
        // The first row becomes unique column names and every later row a record. For example,
        // rows [Name, Age] and [Ann, 30] give a table with the single record {Name: Ann, Age: 30}.
        var headers = Excel.Headers(rows[0]);
        return new DataTableValue(headers, rows.Skip(1).Select(row => (object?)Excel.ToRecord(headers, row)));
    }

    /// <summary>
    /// Writes each line from ExcelData.Lines on consecutive rows from the start cell, going back to
    /// the start column for each line. Starting at B2, the lines [[a, b], [c]] fill B2, C2 and B3.
    /// </summary>
    private static void WriteRange(IXLCell start, object? data, bool header)
    {
        var rowNumber = start.Address.RowNumber;
        var sheet = start.Worksheet;
        foreach (var line in ExcelData.Lines(data, header))
        {
            var column = start.Address.ColumnNumber;
            foreach (var cell in line)
            {
                Excel.Write(sheet.Cell(rowNumber, column++), cell);
            }
            rowNumber++;
        }
    }

    private static void Format(CommandNode command, TaskExecutionContext context, IXLStyle style)
    {
        if (command.Param("bold") != null)
        {
            style.Font.Bold = command.Bool(context, "bold", false);
        }
        if (command.Param("italic") != null)
        {
            style.Font.Italic = command.Bool(context, "italic", false);
        }
        if (command.Param("fontsize") != null)
        {
            // The font size is converted from the DSL's decimal to the double that ClosedXML
            // expects.
            style.Font.FontSize = (double)command.Number(context, "fontsize");
        }
        if (command.Param("fontcolor") != null)
        {
            style.Font.FontColor = Excel.Color(command.Text(context, "fontcolor"));
        }
        if (command.Param("backcolor") != null)
        {
            style.Fill.BackgroundColor = Excel.Color(command.Text(context, "backcolor"));
        }
        if (command.Param("numberformat") != null)
        {
            style.NumberFormat.Format = command.Text(context, "numberformat");
        }
    }
}

/// <summary>Reading and writing cells: numbers, text, dates and booleans.</summary>
public static class Excel
{
    /// <summary>
    /// An unknown name raises an error that lists the sheets that do exist, to help correct the
    /// name.
    /// </summary>
    public static IXLWorksheet Sheet(XLWorkbook workbook, string name)
    {
        if (!workbook.Worksheets.TryGetWorksheet(name, out var sheet))
        {
            throw new DslRuntimeException($"Sheet '{name}' not found. Sheets: {string.Join(", ", workbook.Worksheets.Select(ws => ws.Name))}");
        }
        return sheet;
    }

    /// <summary>
    /// Gives 0 for an empty sheet, so loops running from 1 to this value do nothing.
    /// </summary>
    public static int LastRow(IXLWorksheet sheet) => sheet.LastRowUsed()?.RowNumber() ?? 0;

    public static int LastColumn(IXLWorksheet sheet) => sheet.LastColumnUsed()?.ColumnNumber() ?? 0;

    /// <summary>Column by letter (A, AB) or by number (1..).</summary>
    public static int Column(CommandNode command, TaskExecutionContext context)
    {
        // Numbers are tried first, so "3" gives column 3. "0" fails that test and then fails the
        // letter test too, so it raises an error. Letters are upper-cased, so "ab" gives 28.
        var text = ValueConverter.ToText(command.Value(context, "col")).Trim();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number >= 1)
        {
            return number;
        }
        // The Excel grid tops out at column XFD.
        if (text.Length is < 1 or > 3 || !text.All(char.IsAsciiLetter))
        {
            throw new DslRuntimeException($"--col must be a column letter (A, AB) or a number from 1, got '{text}'");
        }
        return XLHelper.GetColumnNumberFromLetter(text.ToUpperInvariant());
    }

    /// <summary>
    /// Numbers come back as decimal and blank cells as null. Any other type, such as an error
    /// value, is returned as the cell's formatted text.
    /// </summary>
    public static object? Read(IXLCell cell)
    {
        var value = cell.Value;
        return value.Type switch
        {
            XLDataType.Blank => null,
            XLDataType.Number => (decimal)value.GetNumber(),
            XLDataType.Boolean => value.GetBoolean(),
            XLDataType.DateTime => value.GetDateTime(),
            XLDataType.Text => value.GetText(),
            _ => cell.GetFormattedString()
        };
    }

    public static void Write(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null:
                // Only the contents are cleared, so the cell keeps its formatting.
                cell.Clear(XLClearOptions.Contents);
                break;
            case bool flag:
                cell.Value = flag;
                break;
            case DateTime date:
                cell.Value = date;
                break;
            case string text:
                // "42" reads better back as a number, but "0042" or "1E10" must stay text.
                if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    && number.ToString(CultureInfo.InvariantCulture) == text)
                {
                    cell.Value = (double)number;
                }
                else
                {
                    cell.Value = text;
                }
                break;
            default:
                // Any other value is stored as a number when ValueConverter can convert it, and
                // otherwise as its text.
                cell.Value = ValueConverter.TryToNumber(value, out var numeric) ? (double)numeric : ValueConverter.ToText(value);
                break;
        }
    }

    /// <summary>
    /// A record is written by name under the matching header in row 1, ignoring case. A list is
    /// written from column 1 in order.
    /// </summary>
    public static void WriteRow(IXLWorksheet sheet, int row, object? data)
    {
        switch (data)
        {
            case IDictionary<string, object?> record:
                // Header names pass through Headers, so a record key must use a suffixed name such
                // as Name_2 to reach a repeated column. An unmatched key stops the write, but the
                // keys before it have already been written.
                var headers = Headers(Enumerable.Range(1, LastColumn(sheet)).Select(col => Read(sheet.Cell(1, col))).ToList());
                foreach (var (key, value) in record)
                {
                    var column = headers.FindIndex(header => header.Equals(key, StringComparison.OrdinalIgnoreCase));
                    if (column < 0)
                    {
                        throw new DslRuntimeException($"Column '{key}' not found in the header row");
                    }
                    Write(sheet.Cell(row, column + 1), value);
                }
                break;
            case IList list when data is not string:
                for (var i = 0; i < list.Count; i++)
                {
                    Write(sheet.Cell(row, i + 1), list[i]);
                }
                break;
            default:
                throw new DslRuntimeException("--data must be a list or a record");
        }
    }

    /// <summary>First row as the header: a missing, empty or duplicate name takes its own.</summary>
    public static List<string> Headers(IReadOnlyList<object?> headerRow)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return headerRow.Select((cell, index) =>
        {
            var name = ValueConverter.ToText(cell).Trim();
            if (name.Length == 0)
            {
                name = $"Column{index + 1}";
            }
            var unique = name;
            var number = 2;
            while (!seen.Add(unique))
            {
                unique = $"{name}_{number++}";
            }
            return unique;
        }).ToList();
    }

    /// <summary>
    /// A header with no matching value gets null, and values beyond the last header are dropped.
    /// </summary>
    public static Dictionary<string, object?> ToRecord(IReadOnlyList<string> headers, IReadOnlyList<object?> values)
    {
        var record = ValueConverter.NewRecord();
        for (var i = 0; i < headers.Count; i++)
        {
            record[headers[i]] = i < values.Count ? values[i] : null;
        }
        return record;
    }

    /// <summary>
    /// Enumerates the sheet's rows one at a time, skipping empty ones; with a header
    /// each row becomes a record that also carries its RowNumber.
    /// </summary>
    public static IEnumerable<object?> Rows(IXLWorksheet sheet, bool header)
    {
        var lastRow = LastRow(sheet);
        var columns = LastColumn(sheet);
        // When a header is requested but the sheet is empty, headers stays null and the loop below
        // never runs, because lastRow is 0.
        var headers = header && lastRow > 0
            ? Headers(Enumerable.Range(1, columns).Select(col => Read(sheet.Cell(1, col))).ToList())
            : null;

        for (var row = header ? 2 : 1; row <= lastRow; row++)
        {
            var values = Enumerable.Range(1, columns).Select(col => Read(sheet.Cell(row, col))).ToList();
            if (values.All(value => value == null))
            {
                continue;
            }
            if (headers == null)
            {
                yield return values;
                continue;
            }
            var record = ToRecord(headers, values);
            // TryAdd keeps any real column named RowNumber instead of overwriting it with the row
            // index.
            record.TryAdd("RowNumber", (decimal)row);
            yield return record;
        }
    }

    public static XLColor Color(string hex)
    {
        try
        {
            // The '#' is optional, so "FF0000" and "#FF0000" give the same color.
            return XLColor.FromHtml(hex.StartsWith('#') ? hex : $"#{hex}");
        }
        catch (Exception error) when (error is FormatException or ArgumentException)
        {
            throw new DslRuntimeException($"'{hex}' is not a hex color such as #FF0000");
        }
    }
}
