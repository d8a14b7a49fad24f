/*
 * Runs "zip" commands: compress builds an archive from one or more files or folders, extract
 * unpacks an archive into a folder, and list outputs entry names. Compress writes to a temporary
 * file beside the destination and moves it into place only after the archive is closed, so the
 * destination is replaced only by a finished archive. A failed or cancelled run deletes the
 * temporary file. Folder sources keep their own folder name as the top-level directory inside the
 * archive.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using System.IO.Compression;

namespace Galnenex.Agent.Execution.Commands;

public sealed class ZipExecutor : ICommandExecutor
{
    public string CommandType => "zip";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var action = command.Required("action").ToLowerInvariant();
        switch (action)
        {
            case "compress":
                Compress(Sources(command, context), FileSystem.FullPath(command, context, "destination"), cancellationToken);
                break;
            case "extract":
                var archive = ExistingArchive(command, context);
                var destination = FileSystem.FullPath(command, context, "destination");
                // The destination folder is created first so extraction has somewhere to write.
                Directory.CreateDirectory(destination);
                // Overwrite defaults to true. IO errors other than not-found errors are rewrapped
                // with the archive path, while not-found errors propagate unchanged.
                try { ZipFile.ExtractToDirectory(archive, destination, command.Bool(context, "overwrite", true)); }
                catch (IOException exception) when (exception is not FileNotFoundException && exception is not DirectoryNotFoundException)
                { throw new DslRuntimeException("Could not extract " + archive + ": " + exception.Message); }
                catch (InvalidDataException) { throw new DslRuntimeException("Not a readable zip file: " + archive); }
                break;
            case "list":
                var listed = ExistingArchive(command, context);
                try
                {
                    // Disposing the archive at the end of the block releases the file handle once
                    // the names have been read.
                    using var zip = ZipFile.OpenRead(listed);
                    Web.SetOutput(command, context, zip.Entries.Select(entry => (object?)entry.FullName).ToList());
                }
                catch (InvalidDataException) { throw new DslRuntimeException("Not a readable zip file: " + listed); }
                break;
            default:
                throw new DslRuntimeException("Unknown zip action '" + command.Param("action") + "'");
        }
        return Task.CompletedTask;
    }

    private static string ExistingArchive(CommandNode command, TaskExecutionContext context)
    {
        var file = FileSystem.FullPath(command, context, "file");
        if (!File.Exists(file)) throw new DslRuntimeException("Zip file not found: " + file);
        return file;
    }

    private static List<string> Sources(CommandNode command, TaskExecutionContext context)
    {
        // --source may be a delimited string, which is split into a list, or a collection whose
        // empty items are dropped, or any other value converted to text. Every entry is made
        // absolute, and all of them must exist before anything is written.
        var source = command.Value(context, "source");
        var sources = (source switch
        {
            string text => Credentials.SplitList(text),
            System.Collections.IEnumerable enumerable => enumerable.Cast<object?>().Select(Variables.ValueConverter.ToText).Where(item => item.Length > 0),
            _ => [Variables.ValueConverter.ToText(source!)],
        }).Select(Path.GetFullPath).ToList();
        if (sources.Count == 0) throw new DslRuntimeException("--source is empty: nothing to compress");
        foreach (var path in sources)
            if (!File.Exists(path) && !Directory.Exists(path))
                throw new DslRuntimeException("File or folder not found: " + path);
        return sources;
    }

    private static void Compress(List<string> sources, string destination, CancellationToken cancellationToken)
    {
        FileSystem.EnsureParent(destination);
        // Placing the temporary file beside the destination, for example "out.zip.tmp-" plus 32
        // hex digits, keeps the final move within one folder. The move replaces any existing
        // destination.
        var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                foreach (var source in sources)
                {
                    // A single file is stored under its bare file name, with no folder.
                    if (File.Exists(source)) { Add(archive, source, Path.GetFileName(source), destination, temporary); continue; }
                    // Trimming a trailing separator makes "C:\work\logs\" give the parent
                    // "C:\work". As a result, "C:\work\logs\a\b.txt" is stored as "logs/a/b.txt".
                    // For a drive root, where no parent exists, the source itself is used.
                    var parent = Path.GetDirectoryName(source.TrimEnd('\\', '/')) ?? source;
                    var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToList();
                    // An empty folder is still recorded as a directory entry, such as "logs/".
                    if (files.Count == 0) archive.CreateEntry(Path.GetRelativePath(parent, source).Replace('\\', '/') + "/");
                    foreach (var file in files)
                    {
                        // Cancellation is checked once per file. The exception leaves cleanup of
                        // the temporary file to the finally block.
                        cancellationToken.ThrowIfCancellationRequested();
                        Add(archive, file, Path.GetRelativePath(parent, file), destination, temporary);
                    }
                }
            }
            // The move happens only after the using block has disposed the archive and completed
            // the file.
            File.Move(temporary, destination, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void Add(ZipArchive archive, string file, string entryName, string destination, string temporary)
    {
        // Skipping the destination and the temporary file stops a folder that contains the output
        // from archiving itself. Paths are compared ignoring case.
        if (file.Equals(destination, StringComparison.OrdinalIgnoreCase) || file.Equals(temporary, StringComparison.OrdinalIgnoreCase)) return;
        archive.CreateEntryFromFile(file, entryName.Replace('\\', '/'), CompressionLevel.Optimal);
    }
}
