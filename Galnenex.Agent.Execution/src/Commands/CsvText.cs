/*
 * Turns delimited text into rows of cells and a column-keyed table, and turns a table back into
 * text. DetectDelimiter picks a separator from the first line. Parse splits the whole text into
 * rows while honouring quotes. ToTable names columns from the first row, or Column1, Column2…
 * without a header, and builds one record per remaining row. Write renders a table, quoting cells
 * where needed. The methods share no state; ToTable expects the row lists that Parse returns.
 */
using System.Text;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>A minimal RFC 4180 reader/writer: quoted cells, newlines and delimiters.</summary>
internal static class CsvText
{
    /// <summary>The candidates are checked in this order, so a tie prefers comma → semicolon → tab → pipe.</summary>
    private static readonly char[] Candidates = [',', ';', '\t', '|'];

    /// <summary>
    /// Counts each candidate outside quotes on the first line only, so the data rows cannot sway
    /// the choice. For example, "a;b;c,d" counts one comma and two semicolons, giving ';'.
    /// </summary>
    public static char DetectDelimiter(string text)
    {
        var counts = new int[Candidates.Length];
        var inQuotes = false;
        foreach (var ch in text)
        {
            // Quote toggling keeps a line break inside a quoted header cell from ending the scan.
            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (!inQuotes && (ch == '\r' || ch == '\n'))
            {
                break;
            }
            else if (!inQuotes)
            {
                var index = Array.IndexOf(Candidates, ch);
                if (index >= 0)
                {
                    counts[index]++;
                }
            }
        }
        var best = 0;
        for (var i = 1; i < counts.Length; i++)
        {
            // The strict comparison keeps the earlier candidate on a tie; a line with no candidate
            // at all leaves every count at zero and returns a comma.
            if (counts[i] > counts[best])
            {
                best = i;
            }
        }
        return Candidates[best];
    }

    /// <summary>
    /// A character-by-character state machine: inQuotes says whether the reader is inside a quoted
    /// section, and cellWasQuoted stops a second opening quote in the same cell.
    /// </summary>
    public static List<List<string>> Parse(string text, char delimiter)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var inQuotes = false;
        var cellWasQuoted = false;

        void EndCell()
        {
            row.Add(cell.ToString());
            cell.Clear();
            cellWasQuoted = false;
        }
        void EndRow()
        {
            EndCell();
            // A row whose only cell is empty is dropped, which skips blank lines; a line holding
            // just "" is dropped too.
            if (row.Count > 1 || row[0].Length > 0)
            {
                rows.Add(row);
            }
            // A fresh list is needed because the finished one now belongs to rows.
            row = [];
        }

        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (inQuotes)
            {
                if (ch != '"')
                {
                    cell.Append(ch);
                }
                else if (index + 1 < text.Length && text[index + 1] == '"')
                {
                    // Inside quotes, a doubled quote becomes one literal quote and the second one
                    // is skipped.
                    cell.Append('"');
                    index++;
                }
                else
                {
                    // A lone quote closes the quoted section; any text after it up to the
                    // delimiter is appended as plain text, so "ab"c gives abc.
                    inQuotes = false;
                }
                continue;
            }
            // A quote opens quoting only at the very start of a cell; elsewhere it is literal, so
            // a"b stays a"b.
            if (ch == '"' && cell.Length == 0 && !cellWasQuoted)
            {
                inQuotes = true;
                cellWasQuoted = true;
                continue;
            }
            if (ch == delimiter)
            {
                EndCell();
                continue;
            }
            if (ch == '\r' || ch == '\n')
            {
                // CRLF counts as one break; a lone CR or LF also ends a row.
                if (ch == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                {
                    index++;
                }
                EndRow();
                continue;
            }
            cell.Append(ch);
        }
        // An unterminated quote fails here instead of returning a truncated last cell.
        if (inQuotes)
        {
            throw new DslRuntimeException("The CSV file ends inside a quoted cell (a closing \" is missing)");
        }
        // Flushes a last line that has no trailing newline; text that ends in a newline leaves
        // nothing pending and so adds no extra row.
        if (cell.Length > 0 || row.Count > 0 || cellWasQuoted)
        {
            EndRow();
        }
        return rows;
    }

    public static DataTableValue ToTable(List<List<string>> rows, bool header)
    {
        // The width is that of the longest row, so extra cells in any row still get a column.
        var width = rows.Count == 0 ? 0 : rows.Max(static row => row.Count);
        var columns = new List<string>(width);
        for (var index = 0; index < width; index++)
        {
            // Header names are trimmed; a blank or missing header cell becomes ColumnN, with N
            // counted from 1.
            var name = header && index < rows[0].Count ? rows[0][index].Trim() : string.Empty;
            if (name.Length == 0)
            {
                name = "Column" + (index + 1);
            }
            // A repeated name gets _2, _3… appended.
            var unique = name;
            var suffix = 2;
            // The uniqueness check ignores case: Name, name, NAME become Name, name_2, NAME_3.
            while (columns.Contains(unique, StringComparer.OrdinalIgnoreCase))
            {
                unique = name + "_" + suffix;
                suffix++;
            }
            columns.Add(unique);
        }
        var table = new DataTableValue(columns);
        // With a header, the first row is used only for names; if rows is empty the width is 0 and
        // the table has no records.
        foreach (var row in header ? rows.Skip(1) : rows)
        {
            var record = ValueConverter.NewRecord();
            for (var index = 0; index < width; index++)
            {
                // Short rows are padded with empty strings, so every record has every column.
                record[columns[index]] = index < row.Count ? row[index] : string.Empty;
            }
            table.Add(record);
        }
        return table;
    }

    /// <summary>
    /// Writes the column line (when asked) and then one line per record, each ending in CRLF.
    /// </summary>
    public static string Write(DataTableValue table, char delimiter, bool header)
    {
        var text = new StringBuilder();
        if (header)
        {
            void WriteLine(IEnumerable<string> cells) => text.Append(string.Join(delimiter, cells.Select(cell => Quote(cell, delimiter)))).Append("\r\n");

            WriteLine(table.Columns);
        }
        foreach (var row in table)
        {
            if (row is not IDictionary<string, object?> record)
            {
                throw new DslRuntimeException("A data table row must be a record, got " + JsonData.Describe(row));
            }
            void WriteLine(IEnumerable<string> cells) => text.Append(string.Join(delimiter, cells.Select(cell => Quote(cell, delimiter)))).Append("\r\n");

            // A column missing from a record is written as an empty cell; other values go through
            // ValueConverter.ToText.
            WriteLine(table.Columns.Select(column => record.TryGetValue(column, out var value) ? ValueConverter.ToText(value) : string.Empty));
        }
        return text.ToString();
    }

    /// <summary>
    /// A cell is quoted when it holds the delimiter, a quote, CR or LF, or has a leading or
    /// trailing space; inner quotes are doubled, so say "hi" becomes "say ""hi""".
    /// </summary>
    private static string Quote(string cell, char delimiter)
        => cell.IndexOfAny([delimiter, '"', '\r', '\n']) < 0 && !cell.StartsWith(' ') && !cell.EndsWith(' ')
            ? cell
            : "\"" + cell.Replace("\"", "\"\"") + "\"";
}
