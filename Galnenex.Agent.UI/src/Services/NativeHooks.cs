/*
 * Declares the user32 and kernel32 calls and matching structs for low-level hooks. A hook
 * installed with SetWindowsHookEx receives its callbacks only while the installing thread pumps
 * messages with GetMessage, TranslateMessage and DispatchMessage. PostThreadMessage, aimed at an
 * id from GetCurrentThreadId, can reach that loop from another thread.
 */
using System.Runtime.InteropServices;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// The user32 low-level hook calls and structures shared by the watchers that follow the pointer
/// and keys system-wide from a thread of their own.
/// </summary>
internal static class NativeHooks
{
    /// <summary>
    /// The delegate handed to SetWindowsHookEx must stay referenced for as long as the hook is
    /// installed, or the garbage collector may free it while Windows still calls it.
    /// </summary>
    internal delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    internal struct PointStruct
    {
        public int X;
        public int Y;

        public PointStruct(int x, int y) => (X, Y) = (x, y);
    }

    /// <summary>
    /// Mirrors the native MSLLHOOKSTRUCT; field order and sizes must match it exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Msllhookstruct
    {
        public PointStruct pt;
        public int mouseData;
        public int flags;
        public int time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// Mirrors the native MSG, whose trailing point is flattened into X and Y.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    internal static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    internal static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Returns 0 on WM_QUIT and -1 on error, so a loop should run only while the result is
    /// positive.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int GetMessage(out Msg message, nint hwnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    internal static extern bool TranslateMessage(ref Msg message);

    [DllImport("user32.dll")]
    internal static extern nint DispatchMessage(ref Msg message);

    [DllImport("user32.dll")]
    internal static extern bool PostThreadMessage(uint threadId, int message, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    /// <summary>
    /// With null it returns the current process's module, usable as the hMod for a low-level hook.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out PointStruct point);
}
