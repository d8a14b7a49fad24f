namespace Galnenex.Agent.Hosting;

/// <summary>
/// A native file or folder dialog for the editor's path fields.
/// </summary>
public interface IPathPicker
{
    /// <summary>The chosen path, or empty when the user cancels the dialog.</summary>
    Task<string?> PickAsync(PathPickRequest request, CancellationToken cancellationToken);
}
