namespace Galnenex.Agent.Hosting;

/// <summary>One entry of a folder listing: a drive, a folder or a file.</summary>
public sealed record FileBrowserEntry(string Name, string Path, string Kind, long? Size, DateTime? Modified);

/// <summary>A folder's entries; a null path is the list of drives.</summary>
public sealed record FileBrowserListing(string? Path, string? Parent, bool Truncated, IReadOnlyList<FileBrowserEntry> Entries);

/// <summary>
/// Lists what is on this machine for the editor's path fields: folders first, then files, by
/// name; hidden and system entries are left out, and so is what cannot be read.
/// </summary>
public static class FileBrowser
{
    /// <summary>No listing sends more entries than this; a larger folder is cut off and says so.</summary>
    public const int MaxEntries = 2000;

    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
    };

    /// <summary>The entries of <paramref name="path"/> (only its folders when <paramref name="foldersOnly"/>); no path lists the drives.</summary>
    public static FileBrowserListing List(string? path, bool foldersOnly)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            var drives = DriveInfo.GetDrives()
                .Where(drive => drive.IsReady)
                .Select(drive => new FileBrowserEntry(drive.Name, drive.RootDirectory.FullName, "drive", null, null))
                .ToList();
            return new FileBrowserListing(null, null, false, drives);
        }

        var folder = new DirectoryInfo(System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim())));
        if (!folder.Exists) throw new DirectoryNotFoundException("No such folder: " + folder.FullName);
        var comparer = StringComparer.CurrentCultureIgnoreCase;
        IEnumerable<FileBrowserEntry> entries = folder.EnumerateDirectories("*", Options)
            .OrderBy(child => child.Name, comparer)
            .Select(child => new FileBrowserEntry(child.Name, child.FullName, "folder", null, child.LastWriteTime));
        if (!foldersOnly)
            entries = entries.Concat(folder.EnumerateFiles("*", Options)
                .OrderBy(child => child.Name, comparer)
                .Select(child => new FileBrowserEntry(child.Name, child.FullName, "file", child.Length, child.LastWriteTime)));
        var listed = entries.Take(MaxEntries + 1).ToList();
        var truncated = listed.Count > MaxEntries;
        if (truncated) listed.RemoveAt(MaxEntries);
        return new FileBrowserListing(folder.FullName, folder.Parent?.FullName, truncated, listed);
    }
}
