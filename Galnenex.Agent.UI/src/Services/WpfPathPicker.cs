using System.IO;
using System.Windows;
using Galnenex.Agent.Hosting;
using Microsoft.Win32;

namespace Galnenex.Agent.UI.Services;

/// <summary>The Windows file and folder dialogs for the editor's path fields.</summary>
public sealed class WpfPathPicker : IPathPicker
{
    public Task<string?> PickAsync(PathPickRequest request, CancellationToken cancellationToken) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() => Pick(request), System.Windows.Threading.DispatcherPriority.Normal, cancellationToken).Task;

    private static string? Pick(PathPickRequest request)
    {
        var (folder, file) = Start(request.InitialPath);
        // The tray has no window of its own; a topmost owner keeps the dialog in front of the
        // browser the request came from.
        var owner = new Window
        {
            Width = 0,
            Height = 0,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            Topmost = true,
            Left = SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2,
            Top = SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 3,
        };
        owner.Show();
        owner.Activate();
        try
        {
            if (request.Folder)
            {
                var dialog = new OpenFolderDialog { InitialDirectory = folder ?? string.Empty };
                return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
            }

            FileDialog fileDialog = request.NewFile
                ? new SaveFileDialog { OverwritePrompt = false }
                : new OpenFileDialog { CheckFileExists = true };
            fileDialog.InitialDirectory = folder ?? string.Empty;
            fileDialog.FileName = file ?? string.Empty;
            return fileDialog.ShowDialog(owner) == true ? fileDialog.FileName : null;
        }
        finally
        {
            owner.Close();
        }
    }

    /// <summary>Where the dialog opens: a folder as it is, a file's folder with the file chosen.</summary>
    private static (string? Folder, string? File) Start(string? initialPath)
    {
        if (string.IsNullOrWhiteSpace(initialPath))
        {
            return (null, null);
        }

        return Directory.Exists(initialPath)
            ? (initialPath, null)
            : (Path.GetDirectoryName(initialPath), Path.GetFileName(initialPath));
    }
}
