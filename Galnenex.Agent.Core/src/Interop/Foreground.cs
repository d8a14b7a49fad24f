using System.Runtime.InteropServices;

namespace Galnenex.Agent.Core.Interop;

/// <summary>
/// The Win32 foreground window: which window the user is in before the agent takes the screen over
/// (a capture, a picker, a file dialog), and bringing a window to the front when UI Automation alone
/// is refused. Windows gives the foreground only to the process that already has it or that the
/// user last used, so <see cref="Bring"/> goes round that rule.
/// </summary>
/// <remarks>Off Windows there is no Win32 foreground: <see cref="Current"/> is 0 and the rest does nothing.</remarks>
public static class Foreground
{
    private const int SwRestore = 9;

    /// <summary>The window the user works in right now; 0 when there is none (or off Windows).</summary>
    public static nint Current() => OperatingSystem.IsWindows() ? GetForegroundWindow() : 0;

    /// <summary>
    /// Raises the window for an action on it: restored if minimized, then asked for the foreground
    /// once. A window already in front is left as it is, so repeated actions cost nothing.
    /// </summary>
    public static void Activate(nint window)
    {
        if (!Usable(window) || GetForegroundWindow() == window) return;
        if (IsIconic(window)) ShowWindow(window, SwRestore);
        SetForegroundWindow(window);
    }

    /// <summary>
    /// Forces the window to the front, also from a process Windows would refuse it to: while the
    /// input of the current foreground thread is attached to ours, the foreground lock does not apply.
    /// A zero or closed window is ignored, so callers can hand back whatever they saved.
    /// </summary>
    public static void Bring(nint window)
    {
        if (!Usable(window)) return;
        if (IsIconic(window)) ShowWindow(window, SwRestore);
        if (SetForegroundWindow(window) && GetForegroundWindow() == window) return;

        var foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var ownThread = GetCurrentThreadId();
        // Attaching a thread to itself fails; then there is no lock to go round either.
        var attached = foregroundThread != 0 && foregroundThread != ownThread
            && AttachThreadInput(ownThread, foregroundThread, true);
        try
        {
            BringWindowToTop(window);
            SetForegroundWindow(window);
        }
        finally
        {
            if (attached) AttachThreadInput(ownThread, foregroundThread, false);
        }
    }

    private static bool Usable(nint window) => window != 0 && OperatingSystem.IsWindows() && IsWindow(window);

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool BringWindowToTop(nint window);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool AttachThreadInput(uint attach, uint attachTo, [MarshalAs(UnmanagedType.Bool)] bool doAttach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
