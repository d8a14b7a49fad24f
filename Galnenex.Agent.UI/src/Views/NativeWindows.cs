using System.Runtime.InteropServices;

namespace Galnenex.Agent.UI.Views;

/// <summary>
/// Window styles the agent's overlays need and WPF does not offer: never activated, clicks
/// passing through, and left out of screen captures so they never show in what is recorded.
/// </summary>
internal static class NativeWindows
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;
    private const uint WdaExcludeFromCapture = 0x00000011;

    /// <summary>Keeps focus where it is when the window is clicked, and out of the task switcher.</summary>
    public static void MakeNoActivate(nint handle) => AddExStyle(handle, WsExNoActivate | WsExToolWindow);

    /// <summary>Lets every click fall through to the window underneath, and never activates.</summary>
    public static void MakeClickThrough(nint handle) => AddExStyle(handle, WsExTransparent | WsExNoActivate | WsExToolWindow);

    /// <summary>
    /// Leaves the window out of screenshots and recordings; before Windows 10 2004 the call fails
    /// and the window stays visible in them, which only costs a cleaner picture.
    /// </summary>
    public static void ExcludeFromCapture(nint handle) => SetWindowDisplayAffinity(handle, WdaExcludeFromCapture);

    private static void AddExStyle(nint handle, int style) =>
        SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | style);

    [StructLayout(LayoutKind.Sequential)]
    public struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int index, int newLong);

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);

    /// <summary>The window's rectangle in physical screen pixels.</summary>
    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hWnd, out NativeRect rect);
}
