/*
 * Carries out the file and folder commands of a task on the local file system. Each ExecuteAsync
 * reads the required --action, lowercases it and runs one matching case. Every path parameter goes
 * through FileSystem.FullPath, so relative paths resolve against the current directory and every
 * path used is absolute. Actions that produce a value store it with SetOutput. Missing inputs and
 * bad values raise DslRuntimeException, while deleting something that is absent is only logged as
 * an error. The folder executor works synchronously and returns a completed task.
 */
using System.Text;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// Shared rules for file and folder commands: paths become absolute, names cannot contain
/// characters that would move a file somewhere else, and text files default to UTF-8
/// WITHOUT a BOM, which is what most tools on the other end of an export expect.
/// </summary>
internal static class FileSystem
{
    /// <summary>
    /// Passing a null fallback makes Text treat the parameter as required, so a missing path throws
    /// before GetFullPath sees it.
    /// </summary>
    public static string FullPath(this CommandNode command, TaskExecutionContext context, string name) =>
        Path.GetFullPath(command.Text(context, name, null));

    public static Encoding Encoding(CommandNode command, TaskExecutionContext context)
    {
        // With no --encoding the name is utf-8, so files are read and written without a byte order
        // mark unless another encoding is named.
        var name = command.Text(context, "encoding", "utf-8");
        try
        {
            // Both spellings of UTF-8 map to an encoder with BOM output turned off; any other name
            // goes to Encoding.GetEncoding, which throws ArgumentException for a name it does not
            // know.
            return name.Equals("utf-8", StringComparison.OrdinalIgnoreCase) || name.Equals("utf8", StringComparison.OrdinalIgnoreCase)
                ? new UTF8Encoding(false) : System.Text.Encoding.GetEncoding(name);
        }
        catch (ArgumentException)
        {
            throw new DslRuntimeException($"Unknown encoding '{name}'");
        }
    }

    /// <summary>
    /// Creates every missing folder above the target; for a root path GetDirectoryName gives no
    /// folder and nothing is created.
    /// </summary>
    public static void EnsureParent(string path)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
    }

    public static string Renamed(string path, CommandNode command, TaskExecutionContext context)
    {
        var name = command.Text(context, "newname");
        // Backslash, slash and colon are refused so the new name cannot point into another folder
        // or onto another drive; the item always stays in its current parent.
        if (name.IndexOfAny(['\\', '/', ':']) >= 0) throw new DslRuntimeException("--newname must be a name, not a path");
        // The null-forgiving operator holds because every path reaching here went through
        // Path.GetFullPath and points at an existing item.
        // A trailing separator is dropped first, so a folder given as "C:\in\" is renamed beside
        // itself, not inside itself.
        return Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path))!, name);
    }
}

/// <summary>
/// Files and folders on the machine the task runs on.
/// 
/// What a bank export usually needs: find the newest file in the Downloads folder, see
/// when it was written, wait for the download to finish, move it where the next step
/// expects it, and put small breadcrumbs back on the disk.
/// </summary>
public sealed class FileExecutor : ICommandExecutor
{
    public string CommandType => "file";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Required throws when --action is absent, and lowercasing makes the action names
        // case-insensitive.
        switch (command.Required("action").ToLowerInvariant())
        {
            case "copy" or "move":
                {
                    var source = FileSystem.FullPath(command, context, "source");
                    var destination = FileSystem.FullPath(command, context, "destination");
                    if (!File.Exists(source)) throw new DslRuntimeException($"File not found: {source}");
                    // An existing folder as destination keeps the source's file name inside it:
                    // source C:\dl\a.csv with destination C:\in gives C:\in\a.csv.
                    if (Directory.Exists(destination)) destination = Path.Combine(destination, Path.GetFileName(source));

                    var overwrite = command.Bool(context, "overwrite", false);
                    // Without --overwrite:true an existing target stops the command before any
                    // folder is created or any byte is copied.
                    if (!overwrite && File.Exists(destination))
                        throw new DslRuntimeException($"File already exists: {destination}. Use --overwrite:true");

                    FileSystem.EnsureParent(destination);
                    // Param("action") cannot be null here because Required already succeeded; the
                    // case-insensitive compare agrees with the lowercased switch.
                    if (command.Param("action")!.Equals("copy", StringComparison.OrdinalIgnoreCase)) File.Copy(source, destination, overwrite);
                    else File.Move(source, destination, overwrite);
                    break;
                }
            case "rename":
                // The source must exist; Renamed then keeps it in the same folder under the
                // --newname value.
                var from = ExistingFile(command, context);
                File.Move(from, FileSystem.Renamed(from, command, context));
                break;
            case "delete":
                {
                    var path = FileSystem.FullPath(command, context, "path");
                    // A missing file is logged at error level instead of thrown, so the task goes
                    // on.
                    if (File.Exists(path)) File.Delete(path);
                    else context.Log(ExecutionLogLevel.Error, "File to delete does not exist: " + path);
                    break;
                }
            case "exists":
                // Outputs a bool; the path need not exist.
                command.SetOutput(context, File.Exists(FileSystem.FullPath(command, context, "path")));
                break;
            case "getinfo":
                command.SetOutput(context, ExecutionEngine.FileRecord(new FileInfo(ExistingFile(command, context))));
                break;
            case "read":
                command.SetOutput(context, await File.ReadAllTextAsync(ExistingFile(command, context), FileSystem.Encoding(command, context), cancellationToken));
                break;
            case "append" or "write":
                {
                    var path = FileSystem.FullPath(command, context, "path");
                    var content = ValueConverter.ToText(command.Value(context, "content"));
                    // Text is appended either for the append action or for write with
                    // --mode:append; any other mode value overwrites the file.
                    var append = command.Param("action")!.Equals("append", StringComparison.OrdinalIgnoreCase)
                        || command.Text(context, "mode", "overwrite").Equals("append", StringComparison.OrdinalIgnoreCase);

                    FileSystem.EnsureParent(path);
                    // Both calls create the file when it is absent, after EnsureParent has made
                    // its folder.
                    if (append) await File.AppendAllTextAsync(path, content, FileSystem.Encoding(command, context), cancellationToken);
                    else await File.WriteAllTextAsync(path, content, FileSystem.Encoding(command, context), cancellationToken);
                    break;
                }
            case "tobase64":
                command.SetOutput(context, Convert.ToBase64String(await File.ReadAllBytesAsync(ExistingFile(command, context), cancellationToken)));
                break;
            case "frombase64":
                {
                    var path = FileSystem.FullPath(command, context, "path");
                    var content = ValueConverter.ToText(command.Value(context, "content"));

                    // Decoding comes before any folder is created, so invalid text leaves the disk
                    // untouched.
                    var bytes = FromBase64(content);
                    FileSystem.EnsureParent(path);
                    await File.WriteAllBytesAsync(path, bytes, cancellationToken);
                    context.Log(ExecutionLogLevel.Info, $"{bytes.Length} bytes written to {path}");
                    break;
                }
            case "wait":
                // --timeout is in seconds and defaults to 60.
                await WaitForFileAsync(FileSystem.FullPath(command, context, "path"), TimeSpan.FromSeconds((double)command.Number(context, "timeout", 60)), cancellationToken);
                break;
            default: throw new DslRuntimeException($"Unknown file action '{command.Param("action")}'");
        }
    }

    /// <summary>
    /// Decodes Base64 in any of the shapes it arrives in: a plain or Base64URL string,
    /// the same string without padding, lines wrapped by echo or Excel, or a data: URI.
    /// Convert.FromBase64String alone rejects most of these.
    /// </summary>
    internal static byte[] FromBase64(string text)
    {
        // Surrounding whitespace is trimmed first so the data: prefix is found even after a
        // leading line break.
        var value = text.Trim();
        if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var comma = value.IndexOf(',');
            // For a data URI everything up to and including the first comma is dropped; with no
            // comma the value is left whole.
            if (comma > 0) value = value[(comma + 1)..];
        }

        // The extra capacity covers the three padding characters the loop below can add at most.
        var normalized = new StringBuilder(value.Length + 3);
        foreach (var c in value)
            if (!char.IsWhiteSpace(c))
                normalized.Append(c is '-' ? '+' : c is '_' ? '/' : c);
        while (normalized.Length % 4 != 0) normalized.Append('=');

        try
        {
            return Convert.FromBase64String(normalized.ToString());
        }
        catch (FormatException)
        {
            throw new DslRuntimeException("--content is not valid Base64 text");
        }
    }

    private static string ExistingFile(CommandNode command, TaskExecutionContext context)
    {
        var path = FileSystem.FullPath(command, context, "path");
        // Shared by rename, getinfo, read and tobase64, which all need the file to be there
        // already.
        if (!File.Exists(path)) throw new DslRuntimeException($"File not found: {path}");
        return path;
    }

    /// <summary>Waits until the file exists and can be opened for reading, i.e. the download has finished.</summary>
    private static async Task WaitForFileAsync(string path, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (File.Exists(path))
            {
                try
                {
                    // Opening with FileShare.None succeeds only when no other handle is open on
                    // the file; on success the stream is disposed and the loop ends.
                    using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) break;
                }
                catch (IOException)
                {
                    // Still being written: browsers hold the file exclusively until the end.
                }
            }

            // The deadline is checked after each attempt, so a zero timeout still tries once, and
            // running out throws instead of returning quietly.
            if (DateTime.UtcNow >= deadline)
                throw new DslRuntimeException($"File did not become available within {timeout.TotalSeconds:0.##}s: {path}");
            // Polls every 250 ms; cancelling the token ends the delay with an exception.
            await Task.Delay(250, cancellationToken);
        }
    }
}

/// <summary>
/// Folders are where exports land. A pattern name (*, ?) plus the date modified is how a
/// run finds "the statement from today" without knowing the exact file name.
/// </summary>
public sealed class FolderExecutor : ICommandExecutor
{
    public string CommandType => "folder";

    public Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        switch (command.Required("action").ToLowerInvariant())
        {
            case "create":
                // CreateDirectory also succeeds when the folder already exists, and makes any
                // missing parents.
                Directory.CreateDirectory(FileSystem.FullPath(command, context, "path"));
                break;
            case "empty":
                {
                    var folder = new DirectoryInfo(ExistingFolder(command, context, "path"));
                    // Only the contents go; the folder itself remains, and each subfolder is
                    // deleted with everything in it.
                    foreach (var file in folder.EnumerateFiles()) file.Delete();
                    foreach (var subfolder in folder.EnumerateDirectories()) subfolder.Delete(true);
                    break;
                }
            case "copy":
                {
                    var source = ExistingFolder(command, context, "source");
                    var destination = FileSystem.FullPath(command, context, "destination");
                    // A destination equal to or under the source is refused. Appending a separator
                    // to both sides keeps prefixes honest: with source C:\data, C:\data\out is
                    // refused but C:\data2 is allowed, since "C:\data2\" does not start with
                    // "C:\data\".
                    if (IsInside(destination, source)) throw new DslRuntimeException("Cannot copy a folder into itself");
                    // The destination may already exist: files of the same name are overwritten
                    // and its other files remain.
                    CopyFolder(source, destination, cancellationToken);
                    break;
                }
            case "move":
                {
                    var source = ExistingFolder(command, context, "source");
                    var destination = FileSystem.FullPath(command, context, "destination");
                    // Unlike copy, move needs a destination that does not exist yet; only its
                    // parent is created first.
                    if (Directory.Exists(destination)) throw new DslRuntimeException($"Destination folder already exists: {destination}");
                    FileSystem.EnsureParent(destination);

                    // A single rename only works on one drive; across drives copy then delete.
                    if (string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase))
                        Directory.Move(source, destination);
                    else
                    {
                        // The source is deleted only after the whole copy has finished, so a
                        // failure or cancellation while copying leaves the source in place.
                        CopyFolder(source, destination, cancellationToken);
                        Directory.Delete(source, true);
                    }
                    break;
                }
            case "rename":
                {
                    var source = ExistingFolder(command, context, "path");
                    Directory.Move(source, FileSystem.Renamed(source, command, context));
                    break;
                }
            case "delete":
                {
                    var path = FileSystem.FullPath(command, context, "path");
                    // A missing folder is logged, not thrown, as with file delete.
                    if (!Directory.Exists(path)) context.Log(ExecutionLogLevel.Error, "Folder to delete does not exist: " + path);
                    else
                    {
                        var force = command.Bool(context, "force", false);
                        // Without --force any file or subfolder stops the command; with it, the
                        // force value also makes Directory.Delete recursive.
                        if (!force && Directory.EnumerateFileSystemEntries(path).Any())
                            throw new DslRuntimeException($"Folder is not empty: {path}. Use --force:true to delete its contents too");
                        Directory.Delete(path, force);
                    }
                    break;
                }
            case "exists":
                command.SetOutput(context, Directory.Exists(FileSystem.FullPath(command, context, "path")));
                break;
            case "getinfo":
                command.SetOutput(context, ExecutionEngine.FolderRecord(new DirectoryInfo(ExistingFolder(command, context, "path"))));
                break;
            case "listfiles" or "listfolders":
                {
                    var path = ExistingFolder(command, context, "path");
                    // --subfolder:true searches the whole tree instead of the top level only.
                    var option = command.Bool(context, "subfolder", false) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    // --filter applies only to files and defaults to *.*; folders are always
                    // matched with *.
                    IEnumerable<string> entries = command.Param("action")!.Equals("listfiles", StringComparison.OrdinalIgnoreCase)
                        ? Directory.EnumerateFiles(path, command.Text(context, "filter", "*.*"), option)
                        : Directory.EnumerateDirectories(path, "*", option);
                    // Entries are sorted case-insensitively so the order is stable between runs,
                    // and each is boxed to object? so the output is a list of general values.
                    command.SetOutput(context, entries.Order(StringComparer.OrdinalIgnoreCase).Select(entry => (object?)entry).ToList());
                    break;
                }
            default: throw new DslRuntimeException($"Unknown folder action '{command.Param("action")}'");
        }
        return Task.CompletedTask;
    }

    private static string ExistingFolder(CommandNode command, TaskExecutionContext context, string name)
    {
        var path = FileSystem.FullPath(command, context, name);
        if (!Directory.Exists(path)) throw new DslRuntimeException($"Folder not found: {path}");
        return path;
    }

    /// <summary>Both paths come from Path.GetFullPath, so they use this system's separator.</summary>
    private static bool IsInside(string path, string folder) =>
        (Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar).StartsWith(
            Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static void CopyFolder(string source, string destination, CancellationToken cancellationToken)
    {
        // Copies this level's files with overwrite, then recurses into each subfolder;
        // cancellation is checked before every file.
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        }
        foreach (var folder in Directory.EnumerateDirectories(source))
            CopyFolder(folder, Path.Combine(destination, Path.GetFileName(folder)), cancellationToken);
    }
}
