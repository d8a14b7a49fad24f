/*
 * Shows a transparent window over the whole virtual desktop and outlines the UI element under the
 * cursor until the user picks it or cancels. A background worker polls the cursor roughly every 60
 * ms, reads the element there with the inspector and posts highlight updates to the UI thread.
 * Low-level mouse and keyboard hooks catch the picking click, the right button and Esc. The click
 * position goes to the worker through a lock-guarded field. Every outcome goes through Finish,
 * which unhooks, closes the window and raises Finished once.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Exceptions;
using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.UI.Views;

/// <summary>Full-screen overlay that highlights the element under the cursor and lets the user pick it.</summary>
public partial class PickerOverlayWindow : System.Windows.Window
{
    private const int WhMouseLl = 14;
    private const int WhKeyboardLl = 13;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonDown = 0x0204;
    private const int WmRButtonUp = 0x0205;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int VkEscape = 0x1B;
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    /// <summary>
    /// The hook delegates are kept in fields so they stay alive while native code holds them; a
    /// delegate passed only as an argument could be garbage-collected while the hook is still
    /// installed.
    /// </summary>
    private readonly HookProc _mouseProc;
    private readonly HookProc _keyboardProc;
    private nint _mouseHook;
    private nint _keyboardHook;
    private Thread? _worker;
    private volatile bool _running;
    /// <summary>
    /// Set on the button-down of the pick so that the matching button-up is also blocked.
    /// </summary>
    private volatile bool _swallowButtonUp;
    private readonly object _pickGate = new();
    /// <summary>
    /// Written by the mouse hook and read by the worker, always under _pickGate; non-null means a
    /// pick was requested.
    /// </summary>
    private Point? _pickAt;
    /// <summary>
    /// 0 until Finish runs, then 1; Interlocked.Exchange on it makes Finish run only once.
    /// </summary>
    private int _finished;
    private readonly DesktopTechnology _technology;

    public PickerOverlayWindow(DesktopTechnology technology = DesktopTechnology.Auto)
    {
        _technology = technology;
        InitializeComponent();
        _mouseProc = OnMouse;
        _keyboardProc = OnKeyboard;
        SourceInitialized += (_, _) => MakeClickThrough();
    }

    public event Action<DesktopPickResult>? Finished;

    public void Start()
    {
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Show();
        // The banner is centred on the display the human is looking at (the primary monitor).
        Banner.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The canvas origin is the virtual-screen corner, so primary-screen coordinates are
        // shifted by it: with the virtual screen starting at -1920, a 1920-wide primary and a
        // 400-wide banner, Left = 1920 + 760 = 2680.
        Canvas.SetLeft(Banner, -SystemParameters.VirtualScreenLeft
                               + (SystemParameters.PrimaryScreenWidth - Banner.DesiredSize.Width) / 2);
        Canvas.SetTop(Banner, -SystemParameters.VirtualScreenTop + 16);

        // Global low-level hooks (thread id 0) are given the module handle of this process's main
        // module.
        var module = GetModuleHandle(System.Diagnostics.Process.GetCurrentProcess().MainModule?.ModuleName);
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
        _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
        _running = true;
        _worker = new Thread(InspectLoop) { IsBackground = true, Name = "Desktop picker" };
        _worker.SetApartmentState(ApartmentState.MTA); // FlaUI/UIA is fastest on MTA.
        _worker.Start();
    }

    public void Cancel(string message) =>
        Finish(DesktopPickResult.Cancelled(message));

    private void Finish(DesktopPickResult result)
    {
        // Right-click, Esc confirmation and the worker's pick result can all reach Finish; only
        // the first caller gets past this line.
        if (Interlocked.Exchange(ref _finished, 1) == 1) return;
        _running = false;
        if (_mouseHook != nint.Zero) UnhookWindowsHookEx(_mouseHook);
        if (_keyboardHook != nint.Zero) UnhookWindowsHookEx(_keyboardHook);
        _mouseHook = _keyboardHook = nint.Zero;
        // Closes a pending Esc prompt so it does not outlive the overlay.
        _confirming?.Cancel();
        Close();
        Finished?.Invoke(result);
    }

    private CancellationTokenSource? _confirming;

    /// <summary>Esc never cancels outright — it asks first.</summary>
    private async void ConfirmCancel()
    {
        if (_finished == 1 || _confirming is not null) return;
        var cts = new CancellationTokenSource();
        _confirming = cts;
        // While _confirming is set, both hooks let input pass, so the prompt can be used with the
        // mouse and keyboard.
        var discard = await Services.CaptureCancelPrompt.AskAsync(cts.Token);
        _confirming = null;
        if (discard) Cancel("Cancelled on the agent");
    }

    private void InspectLoop()
    {
        using var inspector = new DesktopElementInspector(_technology);
        AutomationElement? lastGood = null;
        // int.MinValue never matches a real cursor position, so the first pass always inspects.
        var last = new POINT { X = int.MinValue };
        while (_running)
        {
            Point? pickAt;
            lock (_pickGate) pickAt = _pickAt;
            if (pickAt is { } wanted)
            {
                // The button-down already landed AT the point: pick the element beneath it.
                var element = inspector.ElementAt((int)wanted.X, (int)wanted.Y) ?? lastGood;
                DesktopPickResult result;
                try
                {
                    result = element is null
                        ? new DesktopPickResult("failed", null, "No element could be read at that point (elevated apps cannot be inspected)")
                        : Services.DesktopPickResults.Captured(inspector.Inspect(element));
                }
                catch (Exception ex) when (ex is COMException or ElementNotAvailableException)
                {
                    // The element went away or changed while it was read: the pick fails, and
                    // Finish still runs below.
                    result = new DesktopPickResult("failed", null, "The element changed while it was read; pick it again");
                }
                // Finish touches the window and must run on the UI thread. The worker returns
                // right away, so it sends only one result.
                Dispatcher.BeginInvoke(() => Finish(result));
                return;
            }

            // The element is looked up only when the cursor has moved since the last pass.
            if (GetCursorPos(out var cursor) && (cursor.X != last.X || cursor.Y != last.Y))
            {
                last = cursor;
                var element = inspector.ElementAt(cursor.X, cursor.Y);
                if (element is not null)
                {
                    lastGood = element;
                    try
                    {
                        var (bounds, label) = DesktopElementInspector.Preview(element);
                        Dispatcher.BeginInvoke(() => ShowHighlight(bounds, label));
                    }
                    catch (System.Runtime.InteropServices.COMException) { }
                }
            }
            Thread.Sleep(60);   // ~16Hz keeps UIA lookups from starving the message pump
        }
    }

    private void ShowHighlight(System.Drawing.Rectangle bounds, string label)
    {
        if (_finished == 1 || bounds.IsEmpty) return;
        // UIA bounds are in screen pixels; PointFromScreen converts them to this window's own
        // units.
        var topLeft = PointFromScreen(new Point(bounds.Left, bounds.Top));
        var bottomRight = PointFromScreen(new Point(bounds.Right, bounds.Bottom));

        Canvas.SetLeft(Highlight, topLeft.X - 2);
        Canvas.SetTop(Highlight, topLeft.Y - 2);
        // The frame extends 2 units past every edge, which adds 4 to each side length, and it
        // never shrinks below 4×4.
        Highlight.Width = Math.Max(4, bottomRight.X - topLeft.X + 4);
        Highlight.Height = Math.Max(4, bottomRight.Y - topLeft.Y + 4);
        Highlight.Visibility = Visibility.Visible;

        LabelText.Text = label;
        LabelBox.Visibility = Visibility.Visible;
        LabelBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(LabelBox, topLeft.X);
        // The label goes above the element when there is room for it. For an element whose top is
        // at y = 20, it goes 6 units below the bottom edge instead.
        Canvas.SetTop(LabelBox, topLeft.Y > 34
            ? topLeft.Y - LabelBox.DesiredSize.Height - 6
            : bottomRight.Y + 6);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        // A negative code must be passed on untouched. Returning 1 from a hook blocks the message
        // from reaching other applications.
        if (code >= 0 && _running && _confirming is null)
        {
            var notification = message.ToInt32();
            if (notification == WmLButtonDown)
            {
                // Reading the element at the click's own coordinates on this thread would block the
                // hook, so the point is handed to the worker thread and this hook returns at once,
                // swallowing both halves of the click.
                var hook = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(data);
                // ??= keeps only the first click if another button-down arrives before the worker
                // picks it up.
                lock (_pickGate) _pickAt ??= new Point(hook.pt.X, hook.pt.Y);
                _swallowButtonUp = true;
                return 1;
            }
            if (notification == WmLButtonUp && _swallowButtonUp)
                return 1;
            if (notification is WmRButtonDown or WmRButtonUp)
            {
                if (notification == WmRButtonDown)
                    Dispatcher.BeginInvoke(() => Cancel("Cancelled on the agent")); // block the right-button-up too, lest the app gets a context menu
                return 1;
            }
        }
        return CallNextHookEx(nint.Zero, code, message, data);
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        // Marshal.ReadInt32(data) reads the first field of the keyboard hook structure, the
        // virtual-key code. Esc is blocked and opens the confirmation instead of reaching the
        // focused app.
        if (code >= 0 && _running && _confirming is null
            && message.ToInt32() is WmKeyDown or WmSysKeyDown
            && Marshal.ReadInt32(data) == VkEscape)
        {
            Dispatcher.BeginInvoke(ConfirmCancel);
            return 1;
        }
        return CallNextHookEx(nint.Zero, code, message, data);
    }

    private void MakeClickThrough()
    {
        // Fallback if the low-level hook were ever refused: at least the overlay never steals focus.
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var style = GetWindowLong(handle, GwlExStyle);
        // The existing extended style is ORed in so other bits survive. The added bits let mouse
        // input pass through, keep the window off the taskbar and Alt+Tab, and stop it from being
        // activated.
        SetWindowLong(handle, GwlExStyle, style | WsExTransparent | WsExToolWindow | WsExNoActivate);
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public int mouseData;
        public int flags;
        public int time;
        public nint dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string lpModuleName);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int index, int newLong);
}
