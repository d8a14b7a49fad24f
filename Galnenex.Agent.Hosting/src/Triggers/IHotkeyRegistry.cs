namespace Galnenex.Agent.Hosting.Triggers;

/// <summary>
/// Registers a system-wide key combination; disposing the registration releases it.
/// </summary>
public interface IHotkeyRegistry
{
    /// <summary>
    /// Returns null with error set on failure; otherwise hold the result.
    /// </summary>
    IDisposable? Register(Hotkey hotkey, Action pressed, out string? error);
}
