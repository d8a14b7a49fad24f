/*
 * A full-screen window over the virtual screen that lets the operator drag out a rectangle, or
 * with point set, click a single point, and reports the result in physical screen pixels. The
 * caller subscribes to Finished and then calls Start, which sizes and shows the window and
 * installs a low-level keyboard hook. Every exit, whether a selection, a right-click, a confirmed
 * Escape prompt, or closing the window, passes through Finish. Finish runs only once: it removes
 * the hook, closes the window and raises Finished. While the cancel prompt is open, _confirming
 * blocks mouse input, right-click and further Escape handling.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galnenex.Agent.UI.Views;

/// <summary>Interactive screen-region marker used to record sandbox captures. Escape is
/// intercepted before it reaches the sandbox app and asks whether to cancel the marker.</summary>
public partial class RegionPickerWindow : Window
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int VkEscape = 0x1B;
    /// <summary>
    /// A drag smaller than 4 units in either direction is discarded rather than accepted.
    /// </summary>
    private const double MinSize = 4;

    /// <summary>
    /// The delegate is kept in a field so the garbage collector cannot reclaim it while the native
    /// hook still points to it.
    /// </summary>
    private readonly HookProc _keyboardProc;
    private readonly bool _point;
    private IntPtr _keyboardHook;
    private Point? _start;
    /// <summary>
    /// This is 0 until the first Finish and 1 afterwards; Interlocked.Exchange switches it.
    /// </summary>
    private int _finished;
    private CancellationTokenSource? _confirming;
    /// <summary>Set once the window has closed, so Finish does not close it a second time.</summary>
    private bool _closed;

    public RegionPickerWindow(bool point = false)
    {
        InitializeComponent();
        _point = point;
        if (point) InstructionText.Text = UI.Localization.Loc.T("Melvedex: click the point for the mouse action");
        _keyboardProc = OnKeyboard;
        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
        // A right-click cancels at once, unless the cancel prompt is currently showing.
        MouseRightButtonDown += (_, _) => { if (_confirming == null) Cancel("Cancelled on the agent"); };
        // Closed by Alt+F4 or any other way than Finish: the hook is removed and the caller told.
        Closed += (_, _) => { _closed = true; Cancel("Cancelled on the agent"); };
    }

    /// <summary>
    /// On cancel, area is null and a message is given. On success, area is set and the message is
    /// null. The event is raised at most once.
    /// </summary>
    public event Action<Agent.Hosting.ScreenRect?, string?>? Finished;

    public void Start()
    {
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        // The mask starts covering the entire window with an empty hole; Update then sets the hole
        // to the current selection.
        MaskScreen.Rect = new System.Windows.Rect(0, 0, Width, Height);
        MaskHole.Rect = System.Windows.Rect.Empty;
        Show();
        Activate();
        Banner.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // Canvas 0 is the virtual screen's left edge, so this centres the banner on the primary
        // screen. With a left of -1920, a width of 1920 and a 400-wide banner, it lands at 1920 +
        // 760 = 2680.
        Canvas.SetLeft(Banner, -SystemParameters.VirtualScreenLeft + (SystemParameters.PrimaryScreenWidth - Banner.DesiredSize.Width) / 2);
        Canvas.SetTop(Banner, -SystemParameters.VirtualScreenTop + 16);
        var module = GetModuleHandle(System.Diagnostics.Process.GetCurrentProcess().MainModule?.ModuleName);
        // A thread id of 0 makes the low-level hook global, so Escape is caught before other
        // applications see it.
        _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
    }

    public void Cancel(string message) => Finish(null, message);

    private void Finish(Agent.Hosting.ScreenRect? area, string? message)
    {
        // The Closed handler calls back into Finish when Close runs below, and this guard turns
        // that second call into a no-op.
        if (Interlocked.Exchange(ref _finished, 1) == 1) return;
        if (_keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(_keyboardHook);
        _keyboardHook = IntPtr.Zero;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // Cancelling the token ends an open prompt. Since _finished is already 1, ConfirmCancel
        // then neither reactivates nor cancels again.
        _confirming?.Cancel();
        if (!_closed) Close();
        Finished?.Invoke(area, message);
    }

    private async void ConfirmCancel()
    {
        // Any drag in progress is dropped and its visuals are cleared before the prompt is shown.
        if (_finished == 1 || _confirming != null) return;
        _start = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        Selection.Visibility = SizeBox.Visibility = Visibility.Collapsed;
        MaskHole.Rect = System.Windows.Rect.Empty;
        var cts = new CancellationTokenSource();
        _confirming = cts;
        var confirmed = await Services.CaptureCancelPrompt.AskAsync(cts.Token);
        _confirming = null;
        // If the prompt is declined and nothing finished in the meantime, the window is
        // reactivated so it takes input again.
        if (confirmed) Cancel("Cancelled on the agent");
        else if (_finished == 0) Activate();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_confirming != null) return;
        if (_point)
        {
            // In point mode, one click finishes at once with a 1×1 rectangle at the rounded screen
            // position.
            var screenPoint = PointToScreen(e.GetPosition(Surface));
            Finish(new Agent.Hosting.ScreenRect((int)Math.Round(screenPoint.X), (int)Math.Round(screenPoint.Y), 1, 1), null);
            return;
        }
        _start = e.GetPosition(Surface);
        // Capturing the mouse ensures the button-up reaches this window, which ends the drag.
        CaptureMouse();
        Update(_start.Value);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_start is not null) Update(e.GetPosition(Surface));
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A button-up without a started drag, for example after a prompt, is ignored.
        if (_start is not { } origin) return;
        _start = null;
        ReleaseMouseCapture();
        // Building the Rect from two points normalises it, so a drag in any direction gives a
        // positive width and height.
        var rect = new System.Windows.Rect(origin, e.GetPosition(Surface));
        // A tiny drag, such as a plain click, clears the selection and waits for a new drag
        // instead of finishing.
        if (rect.Width < MinSize || rect.Height < MinSize)
        {
            Selection.Visibility = SizeBox.Visibility = Visibility.Collapsed;
            MaskHole.Rect = System.Windows.Rect.Empty;
            return;
        }
        Finish(ToScreen(rect), null);
    }

    private void Update(Point current)
    {
        // _start is set whenever this runs, because both callers check it or have just assigned
        // it.
        var rect = new System.Windows.Rect(_start!.Value, current);
        MaskHole.Rect = rect;
        Canvas.SetLeft(Selection, rect.X);
        Canvas.SetTop(Selection, rect.Y);
        Selection.Width = rect.Width;
        Selection.Height = rect.Height;
        Selection.Visibility = Visibility.Visible;

        var screen = ToScreen(rect);
        // The size label shows physical pixels, which can differ from window units under DPI
        // scaling.
        SizeText.Text = $"{screen.Width} × {screen.Height}";
        SizeBox.Visibility = Visibility.Visible;
        SizeBox.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(SizeBox, rect.X);
        // The size box goes above the selection when there is room for it plus 8 units, and
        // otherwise below it.
        Canvas.SetTop(SizeBox, rect.Y > SizeBox.DesiredSize.Height + 8
            ? rect.Y - SizeBox.DesiredSize.Height - 6
            : rect.Bottom + 6);
    }

    /// <summary>Window coordinates become physical screen coordinates (the process is
    /// per-monitor DPI-aware; the window is positioned in physical pixels)</summary>
    private Agent.Hosting.ScreenRect ToScreen(System.Windows.Rect rect)
    {
        // Corners are rounded separately, while the size comes from the rounded difference. For
        // example, (10.4,20.6)–(110.5,70.2) gives X 10, Y 21, width 100 and height 50.
        var topLeft = PointToScreen(rect.TopLeft);
        var bottomRight = PointToScreen(rect.BottomRight);
        return new Agent.Hosting.ScreenRect(
            (int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y),
            (int)Math.Round(bottomRight.X - topLeft.X), (int)Math.Round(bottomRight.Y - topLeft.Y));
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        // A negative code must be passed on untouched. The first int of the hook's data is the
        // virtual-key code, and system key-down also covers Escape pressed with Alt held.
        if (code >= 0 && _finished == 0 && _confirming == null
            && (message.ToInt32() == WmKeyDown || message.ToInt32() == WmSysKeyDown)
            && Marshal.ReadInt32(data) == VkEscape)
        {
            // The prompt is queued to the UI thread so the hook returns quickly, and returning 1
            // swallows the key so no other application receives it.
            Dispatcher.BeginInvoke(new Action(ConfirmCancel));
            return 1;
        }
        // Every other key, and Escape while a prompt is open or after finishing, is passed to the
        // next hook.
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);
}
