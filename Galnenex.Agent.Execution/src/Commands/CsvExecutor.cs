using System.Text;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// csv — reads a comma-delimited file into a data table variable, or writes a data
/// table variable out as one. Nothing heavyweight: double-quoted cells (embedded
/// delimiters, quotes and newlines), a quote inside a quoted cell escaped as two
/// quotes, single-line headers, no type conversion (values stay Text and a DSL
/// If/Calculate can convert them with ToNumber/ToDate).
/// </summary>
/// <remarks>
/// Reading: <c>--file</c> is required, <c>--header</c> (default true — the first
/// row names the columns; false gives Column1, Column2…), <c>--delimiter</c>
/// (comma, semicolon, tab, pipe or a single character, auto-detected when
/// absent) and <c>--encoding</c> (utf-8, utf-16, ascii, or any code page name such
/// as windows-1252/iso-8859-1; a leading Byte order mark decides UTF-8/UTF-16/UTF-32
/// when no encoding is named). Missing cells
/// become Empty, extra cells are kept. Blank lines are skipped.
/// Writing: <c>--file</c> and <c>--data</c> (a data table) are required;
/// <c>--header</c> (default true) writes the column row first; <c>--delimiter</c>
/// defaults to a comma; <c>--encoding</c> defaults to UTF-8; <c>--append</c>
/// (default false) adds rows after the last row already in the file (no column
/// row) — the first write of a file written with a header
/// then has to keep <c>--header</c> true so that the column row is in place. Other
/// values are written through their text form (JSON form for records and lists).
/// </remarks>
public sealed class CsvExecutor : ICommandExecutor
{
    public string CommandType => "csv";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var file = FileSystem.FullPath(command, context, "file");
        var encoding = FileSystem.Encoding(command, context);
        var header = command.Bool(context, "header", true);
        var action = command.Required("action").ToLowerInvariant();

        switch (action)
        {
            case "read":
                if (!File.Exists(file))
                {
                    throw new DslRuntimeException("CSV file not found: " + file);
                }
                var text = await File.ReadAllTextAsync(file, encoding, cancellationToken);
                var delimiter = Delimiter(command.Text(context, "delimiter", "auto")!) ?? CsvText.DetectDelimiter(text);
                Web.SetOutput(command, context, CsvText.ToTable(CsvText.Parse(text, delimiter), header));
                break;

            case "write":
                var data = command.Value(context, "data")
                    ?? throw new DslRuntimeException("Missing required parameter --data");
                var table = DataTableValue.From(data);
                var outDelimiter = Delimiter(command.Text(context, "delimiter", ",")!) ?? ',';
                var append = command.Bool(context, "append") && File.Exists(file) && new FileInfo(file).Length > 0;
                var csv = CsvText.Write(table, outDelimiter, header && !append);
                FileSystem.EnsureParent(file);
                if (append)
                {
                    await File.AppendAllTextAsync(file, csv, encoding, cancellationToken);
                }
                else
                {
                    await File.WriteAllTextAsync(file, csv, encoding, cancellationToken);
                }
                break;

            default:
                throw new DslRuntimeException("Unknown csv action '" + command.Param("action") + "'");
        }
    }

    /// <summary>A named delimiter (null = auto), or a single character used as-is.</summary>
    private static char? Delimiter(string value) => value.Trim().ToLowerInvariant() switch
    {
        "auto" => null,
        "comma" => ',',
        "semicolon" => ';',
        "tab" or "\\t" => '\t',
        "pipe" => '|',
        _ when value.Length == 1 => value[0],
        _ => throw new DslRuntimeException("Invalid --delimiter '" + value + "'. Use one character, or auto, comma, semicolon, tab or pipe")
    };
}
