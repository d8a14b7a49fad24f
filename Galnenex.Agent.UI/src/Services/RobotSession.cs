using System.Runtime.InteropServices;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// Keeps an unattended robot's session usable: while set, Windows neither sleeps nor turns the
/// display off, so the desktop the robot works on stays there.
/// </summary>
public static class RobotSession
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    /// <summary>
    /// The request belongs to the calling thread and lasts until that thread changes it, so it is
    /// made on the UI thread, which lives as long as the app.
    /// </summary>
    public static void Apply(bool unattended) =>
        SetThreadExecutionState(unattended ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
