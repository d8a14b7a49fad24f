using System.Runtime.InteropServices;
using Galnenex.Agent.Execution.Engine;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// The Windows clipboard as Unicode text, through user32 directly: the agent has no window or STA
/// thread of its own, which the WPF and WinForms clipboards need.
/// </summary>
internal static class NativeClipboard
{
    private const uint UnicodeText = 13; // CF_UNICODETEXT
    private const uint Moveable = 0x0002; // GMEM_MOVEABLE

    /// <summary>Another program may hold the clipboard for a moment; it is asked again this many times.</summary>
    private const int OpenAttempts = 10;

    public static void SetText(string text)
    {
        RequireWindows();
        using var open = Open();
        if (!EmptyClipboard()) throw Failure("empty");

        var bytes = (text.Length + 1) * sizeof(char);
        var memory = GlobalAlloc(Moveable, (nuint)bytes);
        if (memory == 0) throw Failure("allocate memory for");
        try
        {
            var target = GlobalLock(memory);
            if (target == 0) throw Failure("lock memory for");
            try
            {
                Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
                Marshal.WriteInt16(target, text.Length * sizeof(char), 0);
            }
            finally
            {
                GlobalUnlock(memory);
            }
            if (SetClipboardData(UnicodeText, memory) == 0) throw Failure("write");
            // The clipboard owns the memory once SetClipboardData succeeded.
            memory = 0;
        }
        finally
        {
            if (memory != 0) GlobalFree(memory);
        }
    }

    /// <summary>The clipboard's text, or empty text when it holds none.</summary>
    public static string GetText()
    {
        RequireWindows();
        using var open = Open();
        var handle = GetClipboardData(UnicodeText);
        if (handle == 0) return string.Empty;
        var source = GlobalLock(handle);
        if (source == 0) throw Failure("read");
        try
        {
            return Marshal.PtrToStringUni(source) ?? string.Empty;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    public static void Clear()
    {
        RequireWindows();
        using var open = Open();
        if (!EmptyClipboard()) throw Failure("empty");
    }

    /// <summary>Elsewhere user32 is not there to load: the command says so instead of failing to bind.</summary>
    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new CommandNotSupportedException("The clipboard command needs Windows");
    }

    private static Opened Open()
    {
        for (var attempt = 1; ; attempt++)
        {
            if (OpenClipboard(0)) return new Opened();
            if (attempt == OpenAttempts) throw Failure("open");
            Thread.Sleep(50);
        }
    }

    private static DslRuntimeException Failure(string what) =>
        new($"Could not {what} the clipboard (Windows error {Marshal.GetLastPInvokeError()})");

    /// <summary>Closes the clipboard when the operation ends, however it ends.</summary>
    private readonly struct Opened : IDisposable
    {
        public void Dispose() => CloseClipboard();
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint memory);
}
