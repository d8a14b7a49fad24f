/*
 * Writes one line of text to a file on disk, optionally prefixed with the local time. It picks the
 * encoding, creates the missing folders, then appends the line or replaces the file with it,
 * always ending with a newline.
 */
using System.Text;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>logtofile</c> appends text to a plain text file.
/// <code>
/// logtofile --file:logs\bot.log --text:$human$  --timestamp  --append:true
///           --timestampformat:yyyy-MM-dd HH:mm:ss --encoding:utf-8
/// </code>
/// Only text files: this is not a “write to an Excel spreadsheet” command.
/// </summary>
public sealed class LogToFileExecutor : ICommandExecutor
{
    public string CommandType => "logtofile";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var file = command.Text(context, "file");
        var text = command.Text(context, "text");

        if (command.Bool(context, "timestamp"))
        {
            var format = command.Text(context, "timestampformat", "yyyy-MM-dd HH:mm:ss");
            // The stamp uses the machine's local time and is joined to the text by a single space.
            text = DateTime.Now.ToString(format) + " " + text;
        }

        var encodingName = command.Text(context, "encoding", "utf-8");
        // Any casing of utf8 or utf-8 gets a UTF-8 encoder without a byte order mark. Other names
        // go to Encoding.GetEncoding, which throws for a name it does not know.
        var encoding = encodingName.Replace("-", string.Empty).Equals("utf8", StringComparison.OrdinalIgnoreCase)
            ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            : Encoding.GetEncoding(encodingName);

        var path = Path.GetFullPath(file);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var content = text + Environment.NewLine;
        // Append defaults to true, so repeated runs add lines; --append:false replaces the whole
        // file with this one line.
        if (command.Bool(context, "append", true))
        {
            await File.AppendAllTextAsync(path, content, encoding, cancellationToken);
        }
        else
        {
            await File.WriteAllTextAsync(path, content, encoding, cancellationToken);
        }
    }
}
