using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Hosting;

/// <summary>
/// The native desktop element capture: resolves the element under the cursor and returns it,
/// or empty on cancellation.
/// </summary>
public interface IDesktopElementPicker
{
    /// <summary>
    /// The technology is optional so it follows the token; callers that omit it pick with UIA.
    /// Check for an empty result before use.
    /// </summary>
    Task<DesktopPickResult> PickAsync(CancellationToken cancellationToken, DesktopTechnology technology = DesktopTechnology.Auto);

    /// <summary>
    /// Picks a screen region, or a single point when <paramref name="point"/> is set.
    /// </summary>
    Task<RegionPickResult> PickRegionAsync(CancellationToken cancellationToken, bool point = false);

    /// <summary>
    /// Watches the browser's own user interface for the given browser processes until cancelled.
    /// </summary>
    Task<DesktopPickResult> WatchBrowserUiAsync(IReadOnlyCollection<string> browserProcesses, CancellationToken cancellationToken);
}
