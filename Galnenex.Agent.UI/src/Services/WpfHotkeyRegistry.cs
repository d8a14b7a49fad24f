using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Galnenex.Agent.Hosting.Triggers;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// System-wide hotkeys for the hotkey triggers. Windows delivers WM_HOTKEY to the window that
/// registered the key, so a hidden message-only window on the UI thread holds them all.
/// </summary>
public sealed class WpfHotkeyRegistry : IHotkeyRegistry
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private const int ErrorHotkeyAlreadyRegistered = 1409;
    private static readonly nint MessageOnly = -3;

    private readonly Dictionary<int, Action> _pressed = [];
    private HwndSource? _window;
    private int _lastId;

    /// <summary>Callable from any thread; the key is registered on the UI thread, which receives it.</summary>
    public IDisposable? Register(Hotkey hotkey, Action pressed, out string? error)
    {
        if (System.Windows.Application.Current?.Dispatcher is not { HasShutdownStarted: false } dispatcher)
        {
            error = "The agent is shutting down";
            return null;
        }

        string? failure = null;
        var registration = dispatcher.Invoke(() => RegisterOnUi(hotkey, pressed, out failure));
        error = failure;
        return registration;
    }

    private IDisposable? RegisterOnUi(Hotkey hotkey, Action pressed, out string? error)
    {
        if (_window is null)
        {
            _window = new HwndSource(new HwndSourceParameters("Melvedex hotkeys") { ParentWindow = MessageOnly, WindowStyle = 0 });
            _window.AddHook(OnMessage);
        }

        var id = ++_lastId;
        // NOREPEAT: holding the keys down fires the trigger once, not at the keyboard's repeat rate.
        if (!RegisterHotKey(_window.Handle, id, hotkey.Modifiers | ModNoRepeat, hotkey.VirtualKey))
        {
            var code = Marshal.GetLastWin32Error();
            error = code == ErrorHotkeyAlreadyRegistered
                ? $"{hotkey.Text} is already used by another program"
                : $"{hotkey.Text} could not be registered: {new Win32Exception(code).Message}";
            return null;
        }

        error = null;
        _pressed[id] = pressed;
        return new Registration(this, id);
    }

    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotkey && _pressed.TryGetValue((int)wParam, out var pressed))
        {
            handled = true;
            pressed();
        }

        return 0;
    }

    private void Unregister(int id)
    {
        // At shutdown Windows drops the keys with the window, so there is nothing left to release.
        if (System.Windows.Application.Current?.Dispatcher is not { HasShutdownStarted: false } dispatcher)
        {
            return;
        }

        dispatcher.Invoke(() =>
        {
            if (_pressed.Remove(id) && _window is not null)
            {
                UnregisterHotKey(_window.Handle, id);
            }
        });
    }

    private sealed class Registration(WpfHotkeyRegistry owner, int id) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Unregister(id);
            }
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
