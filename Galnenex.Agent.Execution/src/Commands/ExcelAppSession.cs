using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

// Excel driven by a live Excel application, for the machines where Excel is installed.
//
//   readcell        reads the cell of --row and --col
//   writecell       writes --value to a cell
//   writeformula    writes --formula to a cell
//   find            the used cells holding --value (--match:exact|contains, --col:N)
//   readrow         the used cells of a row
//   writerow        writes --data to a row (a record matched by the header row, or a list)
//   readcolumn      the used cells of a column
//   readrange       --range, or the used data of the sheet: the first row is the header and each following row is a
//                   record (--header:false returns the rows as lists of cells)
//   writerange      writes --data at --range (a table, with a header row unless --header:false, or a list of rows)
//   formatcell      sets the bold, the italic, the font size, the font color, the background and the number format
//                   of --range
//   deleterow       deletes a row
//   insertrow       inserts a row (--data fills it)
//   getrowcount     the last row holding a value
//   getcolumncount  the last column holding a value
//   getsheets       the sheet names
//   createsheet     creates a sheet
//   deletesheet     deletes a sheet
//   activatesheet   activates a sheet
//   save            saves the workbook
//   saveas          saves the workbook as --file (an .xlsx, an .xlsm, an .xlsb, an .xls or a .csv)
//   runmacro        runs a macro of the workbook (--macro, --args) and returns what the macro returns
//   exportpdf       saves the active sheet (--scope:sheet, the default) or the whole workbook (--scope:workbook) as a PDF
//   refreshall      refreshes the external data of the workbook (Power Query, data connections) and waits for it to end
//   autofit         fits the width of the columns of --range or the used range to their contents
//   close           closes the session (--save:true saves the workbook first)
//
// A missing workbook is created only when asked to. Cell values are converted by type in both directions: numbers,
// booleans and dates keep their type, text that is a number becomes the number, and other text that Excel could read
// as a value or a formula is written with a leading apostrophe so it stays text.
public sealed class ExcelAppSession : IDisposable
{
    private const string ProgId = "Excel.Application";
    
    private const int XlFormulas = -4123;
    private const int XlPart = 2;
    private const int XlByRows = 1;
    private const int XlByColumns = 2;
    private const int XlPrevious = 2;
    private const int XlTypePdf = 0;

    // RPC_E_CALL_REJECTED and RPC_E_SERVERCALL_RETRYLATER: Excel answers these while a dialog, an in-cell editor or a
    // recalculation is in progress. The call is retried rather than reported at once.
    private const int RpcCallRejected = unchecked((int)0x80010001);
    private const int RpcServerCallRetryLater = unchecked((int)0x8001010A);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    private object? _app;
    private object? _workbook;

    // The process of the Excel application this run controls, and whether this run started it.
    private readonly int _processId;
    private readonly bool _startedProcess;

    private bool _isNew;
    private bool _disposed;

    private ExcelAppSession(object app, string path, int processId, bool startedProcess)
    {
        _app = app;
        Path = path;
        _processId = processId;
        _startedProcess = startedProcess;
    }

    public static bool IsExcelInstalled => Type.GetTypeFromProgID(ProgId) != null;

    // The workbook this session works with — for example, to open the same workbook through another interface.
    public string Path { get; private set; }

    // The process of the Excel application this run controls, 0 when it cannot be read.
    public int ProcessId => _processId;

    private object App => _app ?? throw new ObjectDisposedException(nameof(ExcelAppSession));
    private object Workbook => _workbook ?? throw new ObjectDisposedException(nameof(ExcelAppSession));

    public object Sheet { get; private set; } = null!;

    public static ExcelAppSession Open(string path, string? sheetName, bool create, bool visible)
    {
        Type type = Type.GetTypeFromProgID(ProgId)
                    ?? throw new DslRuntimeException("Microsoft Excel is not installed on this agent machine. Install Excel, or open the workbook with --engine:file (reads and writes .xlsx files without Excel)");

        bool exists = File.Exists(path);
        if (!exists && !create)
        {
            throw new DslRuntimeException($"Excel file not found: {path}. Use --create:true to create it");
        }

        // The Excel processes already running, so the one this run starts is told apart from a shared one.
        HashSet<int> existing = ExcelProcessIds();

        object? app;
        try
        {
            app = Activator.CreateInstance(type) ?? throw new DslRuntimeException("Microsoft Excel could not be started");
        }
        catch (COMException exception)
        {
            throw new DslRuntimeException($"Microsoft Excel could not be started: {exception.Message}");
        }

        int processId = ProcessIdOf(app);
        // A process id of 0 (the window handle could not be read) never counts as started here, so
        // Dispose will not end any process for this session.
        ExcelAppSession session = new(app, path, processId, processId != 0 && !existing.Contains(processId));

        try
        {
            // DisplayAlerts and AskToUpdateLinks are turned off before the workbook opens, so no
            // prompt blocks the automation.
            Retry(() =>
            {
                dynamic application = app;
                application.DisplayAlerts = false;
                application.AskToUpdateLinks = false;
                application.Visible = visible;
            });

            dynamic excelApplication = app;
            dynamic workbooks = excelApplication.Workbooks;

            if (exists)
            {
                // The second argument, 0, is UpdateLinks and the third is ReadOnly: links are not
                // updated and the file is opened for writing.
                session._workbook = Retry(() => workbooks.Open(path, 0, false)); // no update of links
            }
            else
            {
                session._workbook = Retry(() => workbooks.Add());
                session._isNew = true;
                if (sheetName != null)
                {
                    ((dynamic)session._workbook).Worksheets[1].Name = sheetName;
                }
            }

            session.Sheet = sheetName != null
                ? session.FindSheet(sheetName)
                : ((dynamic)session._workbook).ActiveSheet;

            ((dynamic)session.Sheet).Activate();
            return session;
        }
        catch (Exception exception)
        {
            // Dispose closes the workbook and quits an Excel process this run started, so a failed
            // open leaves no hidden Excel behind.
            session.Dispose();
            // An exception that already carries a message for the script passes through unchanged;
            // any other is wrapped with the path.
            throw exception is DslRuntimeException ? exception : new DslRuntimeException($"Excel could not open {path}: {Message(exception)}");
        }
    }

    public async Task ExecuteAsync(string action, CommandNode command, TaskExecutionContext context, string? name, CancellationToken cancellationToken)
    {
        try
        {
            // refreshall is the only action that awaits, so it cannot run inside the synchronous
            // Retry; it retries its own calls.
            if (action == "refreshall")
            {
                await RefreshAllAsync(cancellationToken);
                return;
            }

            // The whole action is retried while Excel is busy; a retried action may rerun the
            // calls that came before the refused one.
            Retry(() => Execute(action, command, context, name));
        }
        catch (Exception exception) when (exception is COMException or System.Reflection.TargetInvocationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            throw new DslRuntimeException($"Excel: {Message(exception)}");
        }
    }

    private void Execute(string action, CommandNode command, TaskExecutionContext context, string? name)
    {
        switch (action)
        {
            case "readcell":
                Web.SetOutput(command, context, FromExcel((object?)((dynamic)Cell(command, context)).Value));
                return;
            
            case "writecell":
                ((dynamic)Cell(command, context)).Value = ToExcel(CommandParamExtensions.Value(command, context, "value"));
                return;
            
            case "writeformula":
                string formula = CommandParamExtensions.Text(command, context, "formula").Trim();
                if (formula.Length == 0)
                {
                    throw new DslRuntimeException("--formula is empty");
                }

                ((dynamic)Cell(command, context)).Formula = "=" + formula.TrimStart('=');
                return;
            
            case "find":
                Web.SetOutput(command, context, Find(command, context));
                return;
            
            case "readrow":
                int row = Row(command, context);
                int lastColumn = LastColumn();
                // With an empty sheet LastColumn is 0, and a range ending at column 0 cannot be
                // built, so an empty list comes back.
                Web.SetOutput(command, context, lastColumn == 0 ? new() : Values(Range(row, 1, row, lastColumn))[0]);
                return;
            
            case "writerow":
                WriteRow(Row(command, context), CommandParamExtensions.Value(command, context, "data"));
                return;
            
            case "readcolumn":
                int column = Excel.Column(command, context);
                int lastRow = LastRow();
                // The column is read from row 1 to the last row of the whole sheet, not of that
                // column, so the blank cells at its end come back as nulls.
                Web.SetOutput(command, context, lastRow == 0 ? new() : Values(Range(1, column, lastRow, column)).Select(row => row[0]).ToList());
                return;
            
            case "readrange":
                Web.SetOutput(command, context, ReadRange(command, context), true);
                return;
            
            case "writerange":
                WriteRange(CommandParamExtensions.Text(command, context, "range"), CommandParamExtensions.Value(command, context, "data"),
                    CommandParamExtensions.Bool(command, context, "header", true));
                return;
            
            case "formatcell":
                Format(command, context, (object)((dynamic)Sheet).Range[CommandParamExtensions.Text(command, context, "range")]);
                return;
            
            case "deleterow":
                ((dynamic)Sheet).Rows[Row(command, context)].Delete();
                return;
            
            case "insertrow":
                int insert = Row(command, context);
                ((dynamic)Sheet).Rows[insert].Insert();
                if (command.Param("data") != null)
                {
                    WriteRow(insert, CommandParamExtensions.Value(command, context, "data"));
                }
                return;
            
            case "getrowcount":
                Web.SetOutput(command, context, (decimal)LastRow());
                return;
            
            case "getcolumncount":
                Web.SetOutput(command, context, (decimal)LastColumn());
                return;
            
            case "getsheets":
                Web.SetOutput(command, context, SheetNames().Select(sheet => (object)sheet).ToList());
                return;
            
            case "createsheet":
                string created = CommandParamExtensions.Text(command, context, "sheet");
                if (SheetNames().Contains(created, StringComparer.OrdinalIgnoreCase))
                {
                    throw new DslRuntimeException($"Sheet '{created}' already exists");
                }
                object worksheets = ((dynamic)Workbook).Worksheets;
                ((dynamic)worksheets).Add(After: ((dynamic)worksheets)[((dynamic)worksheets).Count]).Name = created;
                ((dynamic)Sheet).Activate();
                return;
            
            case "deletesheet":
                object deleted = FindSheet(CommandParamExtensions.Text(command, context, "sheet"));
                // Excel refuses to delete the only worksheet, so the case is reported before
                // Delete.
                if ((int)((dynamic)((dynamic)Workbook).Worksheets).Count == 1)
                {
                    throw new DslRuntimeException("A workbook must keep at least one sheet");
                }

                string deletedName = (string)((dynamic)deleted).Name;
                bool wasActive = deletedName.Equals((string)((dynamic)Sheet).Name, StringComparison.OrdinalIgnoreCase);

                ((dynamic)deleted).Delete();
                if (wasActive)
                {
                    // Worksheets is numbered from 1; after the active sheet is deleted the first
                    // sheet becomes the current one.
                    Sheet = ((dynamic)Workbook).Worksheets[1];
                    ((dynamic)Sheet).Activate();
                }
                return;
            
            case "activatesheet":
                Sheet = FindSheet(CommandParamExtensions.Text(command, context, "sheet"));
                ((dynamic)Sheet).Activate();
                return;
            
            case "save":
                Save();
                return;
            
            case "saveas":
                // The path is made absolute because Excel resolves a relative path against its own
                // current folder, not the agent's.
                SaveAs(System.IO.Path.GetFullPath(CommandParamExtensions.Text(command, context, "file")));
                return;
            
            case "close":
                if (CommandParamExtensions.Bool(command, context, "save"))
                {
                    Save();
                }
                context.CloseSession("excel", name);
                return;
            
            case "runmacro":
                Web.SetOutput(command, context,
                    RunMacro(CommandParamExtensions.Text(command, context, "macro"), command.Param("args") == null ? null : CommandParamExtensions.Value(command, context, "args")));
                return;
            
            case "exportpdf":
                ExportPdf(System.IO.Path.GetFullPath(CommandParamExtensions.Text(command, context, "file")), CommandParamExtensions.Text(command, context, "scope", "sheet"));
                return;
            
            case "autofit":
                // The used range of Excel may hold formatted cells with no value, so autofit
                // without --range can fit columns beyond the data.
                object cells = command.Param("range") == null
                    ? ((dynamic)Sheet).UsedRange
                    : ((dynamic)Sheet).Range[CommandParamExtensions.Text(command, context, "range")];
                ((dynamic)((dynamic)cells).Columns).AutoFit();
                return;
            
            default:
                throw new DslRuntimeException($"Unknown excel action '{command.Param("action")}'");
        }
    }
   
    // The cell of --row and --col.
    private object Cell(CommandNode command, TaskExecutionContext context) => ((dynamic)Sheet).Cells[Row(command, context), Excel.Column(command, context)];

    // The range from one cell to another.
    private object Range(int fromRow, int fromColumn, int toRow, int toColumn) =>
        ((dynamic)Sheet).Range[((dynamic)Sheet).Cells[fromRow, fromColumn], ((dynamic)Sheet).Cells[toRow, toColumn]];

    // The row of --row: a whole number from 1.
    private static int Row(CommandNode command, TaskExecutionContext context)
    {
        decimal row = CommandParamExtensions.Number(command, context, "row");
        // A row such as 2.5 or 0 is refused rather than rounded.
        if (row < 1 || row != Math.Floor(row))
        {
            throw new DslRuntimeException($"--row must be a whole number from 1, got {row}");
        }
        return (int)row;
    }

    // The last row or column holding a value — by searching the cells backwards, which counts a formula that
    // evaluates to nothing too.
    private int LastUsed(int searchOrder)
    {
        // Searching "*" backwards from A1 with SearchOrder by rows wraps to the last cell of the
        // sheet and stops at the last row holding anything; by columns it stops at the last
        // column. LookIn formulas counts a cell whose formula returns "" as used.
        object? last = ((dynamic)((dynamic)Sheet).Cells).Find(What: "*", LookIn: XlFormulas, LookAt: XlPart, SearchOrder: searchOrder, SearchDirection: XlPrevious);
        if (last == null)
        {
            return 0;
        }

        return searchOrder == XlByRows ? (int)((dynamic)last).Row : (int)((dynamic)last).Column;
    }

    // The last row or column holding a value.
    public int LastRow() => LastUsed(XlByRows);

    public int LastColumn() => LastUsed(XlByColumns);

    // The values of a range, one list of cells per row.
    private static List<List<object?>> Values(object rangeObject)
    {
        dynamic range = rangeObject;
        object? value = range.Value;

        // A multi-cell Value is an object[,] numbered from 1 in both dimensions, so the bounds are
        // read rather than assumed to start at 0.
        if (value is not object?[,] cells)
        {
            // A range of one cell is one cell, not an area of one — Value is the value itself.
            return [[FromExcel(value)]];
        }

        List<List<object?>> rows = [];
        for (int row = cells.GetLowerBound(0); row <= cells.GetUpperBound(0); row++)
        {
            List<object?> line = [];
            for (int column = cells.GetLowerBound(1); column <= cells.GetUpperBound(1); column++)
            {
                line.Add(FromExcel(cells[row, column]));
            }
            rows.Add(line);
        }
        return rows;
    }

    private List<string> SheetNames()
    {
        object worksheets = ((dynamic)Workbook).Worksheets;
        List<string> names = [];
        for (int position = 1; position <= (int)((dynamic)worksheets).Count; position++)
        {
            names.Add((string)((dynamic)((dynamic)worksheets)[position]).Name);
        }
        return names;
    }

    // The sheet of a name, letter case ignored.
    private object FindSheet(string name)
    {
        List<string> names = SheetNames();
        int position = names.FindIndex(sheet => sheet.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (position < 0)
        {
            throw new DslRuntimeException($"Sheet '{name}' not found. Sheets: {string.Join(", ", names)}");
        }
        // Worksheets is numbered from 1, the list from 0.
        return ((dynamic)Workbook).Worksheets[position + 1];
    }

    // The cells from A1 to the last row and column holding a value, one list of cells per row.
    private List<List<object?>> UsedValues()
    {
        int last = LastRow();
        int lastColumn = LastColumn();
        // A sheet with no value yields no rows rather than one blank cell A1.
        return last == 0 || lastColumn == 0 ? [] : Values(Range(1, 1, last, lastColumn));
    }

    // --range or the used range, read as a table: the first row names the columns and every following row is a
    // record; --header:false keeps every row as a list of cells.
    private object? ReadRange(CommandNode command, TaskExecutionContext context)
    {
        List<List<object?>> values = command.Param("range") != null
            ? Values((object)((dynamic)Sheet).Range[CommandParamExtensions.Text(command, context, "range")])
            : TrimmedUsedValues();

        if (!CommandParamExtensions.Bool(command, context, "header", true))
        {
            // Without a header every row, blank ones too, comes back as a list.
            return values.Select(row => (object)row).ToList();
        }

        if (values.Count == 0)
        {
            return new DataTableValue();
        }

        List<string> headers = Excel.Headers(values[0]);
        // Row 1 of the values names the columns, so the records start at row 2.
        return new DataTableValue(headers, values.Skip(1).Select(row => (object)Excel.ToRecord(headers, row)));
    }

    // The used cells with the blank rows above and the blank columns left of the data left out.
    private List<List<object?>> TrimmedUsedValues()
    {
        List<List<object?>> rows = UsedValues();
        while (rows.Count > 0 && rows[0].All(value => value == null))
        {
            rows.RemoveAt(0);
        }

        if (rows.Count == 0)
        {
            return rows;
        }

        // Counts the leading columns that are blank in every row: with data starting at C3 the
        // first 2 rows and 2 columns are dropped.
        int skip = Enumerable.Range(0, rows[0].Count).TakeWhile(column => rows.All(row => row[column] == null)).Count();
        return skip == 0 ? rows : rows.Select(row => row.Skip(skip).ToList()).ToList();
    }

    // A table (with a header row above the data unless --header is false) or a list of rows, written as a range
    // beginning at the cell that the range names.
    private void WriteRange(string start, object? data, bool header)
    {
        List<List<object?>> lines = ExcelData.Lines(data, header);
        if (lines.Count == 0)
        {
            return;
        }

        // Rows may be of different lengths; the widest sets the width of the written block, and
        // shorter rows are padded with empty cells.
        int width = lines.Max(line => line.Count);
        if (width == 0)
        {
            return;
        }

        // One array is assigned to the whole range in one call, far fewer COM calls than one per
        // cell.
        object?[,] cells = new object?[lines.Count, width];
        for (int row = 0; row < lines.Count; row++)
        {
            for (int column = 0; column < width; column++)
            {
                cells[row, column] = column < lines[row].Count ? ToExcel(lines[row][column]) : null;
            }
        }

        // Only the top-left cell of --range is used; the block extends to fit the data whatever
        // size the range names.
        object cell = ((dynamic)Sheet).Range[start];
        int firstRow = (int)((dynamic)cell).Row;
        int firstColumn = (int)((dynamic)cell).Column;
        ((dynamic)Range(firstRow, firstColumn, firstRow + lines.Count - 1, firstColumn + width - 1)).Value = cells;
    }

    // --data written to a row: a record is matched to the columns by the header row in row 1 (letter case ignored),
    // a list is written from the first column.
    private void WriteRow(int row, object? data)
    {
        switch (data)
        {
            case IDictionary<string, object?> record:
                int last = LastColumn();
                // The header row is row 1 as far as the last used column of the whole sheet.
                List<string> headers = Excel.Headers(last == 0 ? [] : Values(Range(1, 1, 1, last))[0]);
                foreach ((string key, object? value) in record)
                {
                    int column = headers.FindIndex(header => header.Equals(key, StringComparison.OrdinalIgnoreCase));
                    if (column < 0)
                    {
                        // Keys are written in order, so the columns before an unknown key are
                        // already written when it throws.
                        throw new DslRuntimeException($"Column '{key}' not found in the header row");
                    }
                    ((dynamic)Sheet).Cells[row, column + 1].Value = ToExcel(value);
                }
                break;
            
            case IList list:
                if (list.Count == 0)
                {
                    return;
                }
                object?[,] cells = new object?[1, list.Count];
                for (int column = 0; column < list.Count; column++)
                {
                    cells[0, column] = ToExcel(list[column]);
                }
                ((dynamic)Range(row, 1, row, list.Count)).Value = cells;
                break;
            
            default:
                throw new DslRuntimeException("--data must be a list or a record");
        }
    }

    // The cells of the used range holding --value: --match is exact (the default) or contains, letter case ignored, and
    // --col limits the search to one column. Each comes back as its cell reference and row and column numbers, with its
    // value, row by row, left to right.
    private List<object> Find(CommandNode command, TaskExecutionContext context)
    {
        string value = CommandParamExtensions.Text(command, context, "value");
        string match = CommandParamExtensions.Text(command, context, "match", "exact").ToLowerInvariant();
        if (match != "exact" && match != "contains")
        {
            throw new DslRuntimeException($"Unknown --match '{match}'. Use exact or contains");
        }

        int? column = command.Param("col") == null ? null : Excel.Column(command, context);

        List<object> found = [];
        List<List<object?>> used = UsedValues();
        for (int row = 0; row < used.Count; row++)
        {
            for (int position = 0; position < used[row].Count; position++)
            {
                object? cell = used[row][position];
                // Positions count from column A, because UsedValues always starts at A1, so
                // position + 1 is the column number and row + 1 the row number.
                if (cell == null || (column.HasValue && position + 1 != column.Value))
                {
                    continue;
                }

                // Comparison is on the converted text of the value, not its display format: a cell
                // showing 1,000.00 holds 1000.
                string text = ValueConverter.ToText(cell);
                bool matches = match == "exact" ? text.Equals(value, StringComparison.OrdinalIgnoreCase) : text.Contains(value, StringComparison.OrdinalIgnoreCase);
                if (!matches)
                {
                    continue;
                }

                string letter = ClosedXML.Excel.XLHelper.GetColumnLetterFromNumber(position + 1);
                Dictionary<string, object?> record = ValueConverter.NewRecord();
                record["Row"] = (decimal)(row + 1);
                record["Column"] = (decimal)(position + 1);
                record["ColumnLetter"] = letter;
                record["Address"] = $"{letter}{row + 1}";
                record["Value"] = cell;
                found.Add(record);
            }
        }
        return found;
    }

    private static void Format(CommandNode command, TaskExecutionContext context, object rangeObject)
    {
        dynamic range = rangeObject;

        if (command.Param("bold") != null)
        {
            range.Font.Bold = CommandParamExtensions.Bool(command, context, "bold");
        }

        if (command.Param("italic") != null)
        {
            range.Font.Italic = CommandParamExtensions.Bool(command, context, "italic");
        }

        if (command.Param("fontsize") != null)
        {
            range.Font.Size = (double)CommandParamExtensions.Number(command, context, "fontsize");
        }

        // Excel colors are BGR: red is the low byte.
        if (command.Param("fontcolor") != null)
        {
            range.Font.Color = Bgr(CommandParamExtensions.Text(command, context, "fontcolor"));
        }

        if (command.Param("backcolor") != null)
        {
            range.Interior.Color = Bgr(CommandParamExtensions.Text(command, context, "backcolor"));
        }

        if (command.Param("numberformat") != null)
        {
            range.NumberFormat = CommandParamExtensions.Text(command, context, "numberformat");
        }
    }

    private static int Bgr(string text)
    {
        System.Drawing.Color color = Excel.Color(text).Color;
        // For example #FF8000 (R 255, G 128, B 0) gives 0x0080FF, 33023.
        return color.R | (color.G << 8) | (color.B << 16);
    }
    
    private void Save()
    {
        if (_isNew)
        {
            // A created workbook has no file yet; Save on it would write a default name in Excel's
            // folder, so it is saved as Path.
            SaveAs(Path);
            return;
        }

        // A workbook another program holds open is opened read-only, and Save would fail or
        // prompt.
        if ((bool)((dynamic)Workbook).ReadOnly)
        {
            throw new DslRuntimeException($"{Path} is open read-only (another program may be using it); use saveas to write another file");
        }

        ((dynamic)Workbook).Save();
    }

    private void SaveAs(string path)
    {
        string directory = System.IO.Path.GetDirectoryName(path) ?? "";
        
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The numbers are Excel file formats: 52 .xlsm, 50 .xlsb, 56 .xls, 6 .csv, and 51 .xlsx
        // for any other extension.
        int format = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".xlsm" => 52,   
            ".xlsb" => 50,
            ".xls" => 56,
            ".csv" => 6,
            _ => 51,
        };

        ((dynamic)Workbook).SaveAs(path, format);
        // Later saves go to the new file.
        Path = path;
        _isNew = false;
    }

    // A macro of the workbook — its name is qualified with the workbook ('book.xlsm'!Macro), with --args passed in order. Its
    // return value comes back, converted like a cell value.
    private object? RunMacro(string macro, object? args)
    {
        string name = macro.Trim();
        if (name.Length == 0)
        {
            throw new DslRuntimeException("--macro is empty");
        }

        // A name holding "!" is taken as already qualified; otherwise the workbook name is quoted,
        // with its apostrophes doubled, so a macro of the same name in another open workbook is
        // not run.
        string qualified = name.Contains('!') ? name : "'" + ((string)((dynamic)Workbook).Name).Replace("'", "''") + "'!" + name;

        List<object?> values = args switch
        {
            null => [],
            IList list => list.Cast<object?>().ToList(),
            _ => ValueConverter.ToText(args).Split(',').Select(arg => (object?)arg.Trim()).ToList(),
        };
        // Application.Run takes the macro and at most 30 arguments.
        if (values.Count > 30)
        {
            throw new DslRuntimeException("A macro takes at most 30 values in --args");
        }

        object application = App;
        try
        {
            // Invoked by reflection so the argument count can vary; a COM failure inside the macro
            // arrives wrapped in TargetInvocationException.
            return FromExcel(application.GetType().InvokeMember("Run", System.Reflection.BindingFlags.InvokeMethod, null, application, [qualified, .. values.Select(ToExcel)],
                System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (System.Reflection.TargetInvocationException exception) when (exception.InnerException is COMException inner)
        {
            throw new DslRuntimeException($"The macro {name} failed: {inner.Message}");
        }
    }

    // All the external data of the workbook — Power Query, data connections: refreshed, and waited on until Excel has
    // finished, or the readings that follow would read numbers not yet fetched. A workbook of static data returns at once.
    private async Task RefreshAllAsync(CancellationToken cancellationToken)
    {
        Retry(() => ((dynamic)Workbook).RefreshAll());
        // Waits for the asynchronous queries Excel runs itself; the loop below covers the OLE DB
        // and ODBC connections that still report Refreshing.
        Retry(() => ((dynamic)App).CalculateUntilAsyncQueriesDone());

        // RefreshAll returns at once; the end of the refresh is read from its queries until they are done.
        DateTime deadline = DateTime.UtcNow.AddMinutes(30);
        while (IsRefreshing())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new DslRuntimeException("The data of the workbook was still refreshing after 30 minutes");
            }

            // Cancellation ends the wait but not the refresh inside Excel.
            await Task.Delay(500, cancellationToken);
        }
    }

    private bool IsRefreshing()
    {
        try
        {
            dynamic connections = ((dynamic)Workbook).Connections;
            for (int position = 1; position <= (int)connections.Count; position++)
            {
                dynamic connection = connections[position];
                int type = (int)connection.Type;

                // xlConnectionTypeOLEDB or xlConnectionTypeODBC — the types that hold a query.
                if (type == 1 && (bool)connection.OLEDBConnection.Refreshing)
                {
                    return true;
                }
                if (type == 2 && (bool)connection.ODBCConnection.Refreshing)
                {
                    return true;
                }
            }
        }
        catch (Exception exception) when (exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // The connections could not be read: the refresh is taken as finished.
        }
        return false;
    }

    // The active sheet, or the whole workbook with --scope:workbook, saved as a PDF file.
    private void ExportPdf(string file, string scope)
    {
        string directory = System.IO.Path.GetDirectoryName(file) ?? "";
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        switch (scope.Trim().ToLowerInvariant())
        {
            case "sheet":
                ((dynamic)Sheet).ExportAsFixedFormat(XlTypePdf, file);
                return;
            
            case "workbook":
                ((dynamic)Workbook).ExportAsFixedFormat(XlTypePdf, file);
                return;
            
            default:
                throw new DslRuntimeException($"Unknown --scope '{scope}'. Use sheet or workbook");
        }
    }

    // The non-blank rows of a sheet: records keyed by the header row when header is set, else lists of cells. The
    // current sheet is kept.
    public IEnumerable<object> Rows(string? sheetName, bool header)
    {
        // Sheet is restored in finally, so a missing or unreadable sheet leaves the current one in
        // place.
        object? previous = Sheet;
        if (sheetName != null)
        {
            Sheet = FindSheet(sheetName);
        }

        List<List<object?>> rows;
        try
        {
            rows = UsedValues();
        }
        finally
        {
            Sheet = previous;
        }

        List<string>? headers = header && rows.Count > 0 ? Excel.Headers(rows[0]) : null;
        // With a header the rows from the second are records, each with RowNumber the row on the
        // sheet counted from A1 (first data row gives 2); blank rows are skipped but still
        // counted.
        for (int row = header ? 1 : 0; row < rows.Count; row++)
        {
            if (rows[row].All(value => value == null))
            {
                continue;
            }
            if (headers == null)
            {
                yield return rows[row];
                continue;
            }
            Dictionary<string, object?> record = Excel.ToRecord(headers, rows[row]);

            // A column named RowNumber keeps its own value.
            _ = record.TryAdd("RowNumber", (decimal)(row + 1));
            yield return record;
        }
    }

    // Excel values to script values: a double becomes a decimal (its text when out of range), an int is a cell error,
    // and booleans, dates and text stay. Others are turned to text.
    internal static object? FromExcel(object? value) => value switch
    {
        null => null,
        double number when double.IsFinite(number) && Math.Abs(number) < 7.9e28 => (decimal)number,
        double number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        decimal number => number,
        int number => ErrorText(number), // an error value of a cell
        bool or DateTime or string => value,
        _ => ValueConverter.ToText(value),
    };

    // The text of an Excel error value: #DIV/0!, #N/A, #NAME?, #NULL!, #NUM!, #REF! and #VALUE!; anything else as its code.
    private static string ErrorText(int code) =>
        code switch
        {
            unchecked((int)0x800A07D7) => "#DIV/0!",
            unchecked((int)0x800A07FA) => "#N/A",
            unchecked((int)0x800A07ED) => "#NAME?",
            unchecked((int)0x800A07D0) => "#NULL!",
            unchecked((int)0x800A07F4) => "#NUM!",
            unchecked((int)0x800A07E7) => "#REF!",
            unchecked((int)0x800A07DF) => "#VALUE!",
            _ => code.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

    // Script values to Excel values: booleans and dates stay, numbers become doubles, and text is written as text
    // unless it is a number.
    internal static object? ToExcel(object? value) => value switch
    {
        null => null,
        bool or DateTime => value,
        decimal number => (double)number,
        int or long or double or float => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture),
        string text => ToExcelText(text),
        _ => ValueConverter.ToText(value),
    };

    private static object? ToExcelText(string text)
    {
        // Text that is a number, written the way the number prints, becomes that number.
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal number)
            && number.ToString(System.Globalization.CultureInfo.InvariantCulture) == text)
        {
            return (double)number;
        }

        // Text starting with a digit or with = + - @ . ' ( or # could be read by Excel as a
        // formula, number, date or error, so it is prefixed; an apostrophe is not stored in the
        // cell value.
        if (text.Length > 0 && (char.IsDigit(text[0]) || "=+-@.'(#".Contains(text[0])))
        {
            // A leading apostrophe keeps text that Excel could read as a value or a formula as text.
            return "'" + text;
        }

        return text;
    }

    // Runs a call again while Excel refuses it because it is busy — a dialog, an in-cell editor or a recalculation —
    // for up to 30 seconds. Other failures are not retried.
    private static T Retry<T>(Func<T> call)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                return call();
            }
            catch (COMException exception) when ((exception.HResult == RpcCallRejected || exception.HResult == RpcServerCallRetryLater)
                                                 && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
        }
    }

    private static void Retry(Action call) => Retry<bool>(() =>
    {
        call();
        return true;
    });

    private static string Message(Exception exception) => exception is System.Reflection.TargetInvocationException && exception.InnerException != null
        ? exception.InnerException.Message
        : exception.Message;

    // The process of an Excel application object, 0 when it cannot be read.
    private static int ProcessIdOf(object application)
    {
        try
        {
            dynamic excel = application;
            // Hwnd is the main window of the Excel application; the process id is read from the
            // thread owning that window.
            GetWindowThreadProcessId(new IntPtr((int)excel.Hwnd), out uint id);
            return (int)id;
        }
        catch (Exception exception) when (exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return 0;
        }
    }

    private static HashSet<int> ExcelProcessIds()
    {
        // EXCEL is the process name without the .exe, as Process names it; each Process is
        // disposed because only the ids are kept.
        Process[] processes = Process.GetProcessesByName("EXCEL");
        try
        {
            return processes.Select(process => process.Id).ToHashSet();
        }
        finally
        {
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }

    public void Dispose()
    {
        // Dispose can be reached twice (a failed Open disposes the session before it is returned,
        // and the session's owner may dispose it too), so the second call returns at once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        try
        {
            // Closed without saving: changes not saved by save, saveas or close --save:true are
            // dropped.
            if (_workbook != null)
            {
                ((dynamic)Workbook).Close(false);
            }
        }
        catch (Exception exception) when (exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidComObjectException)
        {
            // Closing failed; releasing the references below still ends what the run started.
        }

        try
        {
            if (_app != null)
            {
                ((dynamic)App).Quit();
            }
        }
        catch (Exception exception) when (exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidComObjectException)
        {
            // Quit failed: the process is ended further below.
        }

        // The COM references are released and collected, so Excel can end once it has quit.
        Release(Sheet);
        Release(_workbook);
        Release(_app);
        Sheet = null!;
        _workbook = null;
        _app = null;
        // Collected twice with the finalizers run in between: runtime wrappers held by dynamic
        // call sites are released only by their finalizers, and those can free further wrappers.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // Runs last, after the references are released and collected, because Excel often stays
        // alive until every reference to it is gone; the process gets 5 seconds to exit on its own
        // before it is killed.
        EndProcessIfStillRunning();
    }

    private static void Release(object? comObject)
    {
        try
        {
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.FinalReleaseComObject(comObject);
            }
        }
        catch (ArgumentException)
        {
            // The reference was not a COM object.
        }
    }

    // Ends the Excel process this run started, if it is still running after the references were released; a process
    // this run did not start is left alone.
    private void EndProcessIfStillRunning()
    {
        if (!_startedProcess || _processId == 0)
        {
            return;
        }

        try
        {
            using Process process = Process.GetProcessById(_processId);
            // The id may have been reused by another program after Excel exited, so only a process
            // still named EXCEL is waited on or killed.
            if (!process.ProcessName.Equals("EXCEL", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!process.WaitForExit(5000))
            {
                process.Kill();
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The process had already ended.
        }
    }
}
