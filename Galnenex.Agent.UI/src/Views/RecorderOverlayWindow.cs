/*
 * A transparent, topmost, borderless window that is stretched over the whole virtual screen by
 * ShowOnScreen and draws two marked frames on one canvas. ShowHover moves a dashed red frame and
 * its label to follow the recorder's target. Flash shows a green frame with a check-marked label
 * that a one-shot timer hides again. Both go through Place, which converts screen-pixel bounds
 * into window coordinates. For that reason the window has to be shown before either method is
 * called.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Galnenex.Agent.UI.Views;

/// <summary>Full-screen, click-through overlay showing which button the recorder is
/// currently hovering (red frame) and confirming the captured one (green, briefly).
/// It never takes focus, and is excluded from screenshots, so it cannot pollute captures.</summary>
internal sealed class RecorderOverlayWindow : Window
{
    /// <summary>
    /// Frozen brushes are read-only, which lets these static instances be shared by every overlay.
    /// </summary>
    private static readonly Brush Red = Frozen(Color.FromRgb(220, 38, 38));
    private static readonly Brush Green = Frozen(Color.FromRgb(22, 163, 74));

    private readonly Canvas _surface;
    private readonly Rectangle _hover;
    private readonly Border _hoverLabel;
    private readonly Rectangle _flash;
    private readonly Border _flashLabel;
    private readonly System.Windows.Threading.DispatcherTimer _flashTimer;

    public RecorderOverlayWindow()
    {
        _surface = new Canvas { IsHitTestVisible = false };

        _hover = new Rectangle
        {
            Stroke = Red,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 3,
            RadiusY = 3,
            Fill = Frozen(Color.FromArgb(16, 220, 38, 38)),
            Visibility = Visibility.Collapsed
        };
        // The hover label uses a dark, mostly opaque background with a monospace font stack, while
        // the flash label reuses the green brush.
        _hoverLabel = Label(Frozen(Color.FromArgb(224, 17, 24, 39)), "Cascadia Code, Consolas");

        _flash = new Rectangle
        {
            Stroke = Green,
            StrokeThickness = 3,
            RadiusX = 4,
            RadiusY = 4,
            Fill = Frozen(Color.FromArgb(46, 22, 163, 74)),
            Visibility = Visibility.Collapsed
        };
        _flashLabel = Label(Green, "Segoe UI");
        // The Tick handler stops the timer itself, so each Flash hides the green frame once, 1100
        // ms later.
        _flashTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1100) };
        _flashTimer.Tick += (_, _) =>
        {
            _flashTimer.Stop();
            _flash.Visibility = _flashLabel.Visibility = Visibility.Collapsed;
        };

        Title = "Melvedex Recording";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // Showing the window does not activate it, so the focus stays on the application being
        // recorded.
        ShowActivated = false;

        _surface.Children.Add(_hover);
        _surface.Children.Add(_hoverLabel);
        _surface.Children.Add(_flash);
        _surface.Children.Add(_flashLabel);
        Content = _surface;

        // The native window handle only exists from SourceInitialized on, so the window styles are
        // applied here rather than in the constructor.
        SourceInitialized += (_, _) =>
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            NativeWindows.MakeClickThrough(handle);
            NativeWindows.ExcludeFromCapture(handle);
        };
    }

    public void ShowOnScreen()
    {
        // The virtual screen spans all monitors, so Left and Top can be negative when a monitor
        // lies left of or above the primary one.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Show();
    }

    public void ShowHover(System.Drawing.Rectangle bounds, string label)
    {
        // An empty rectangle means there is no current target, so the frame is hidden instead of
        // drawn at zero size.
        if (bounds.IsEmpty) { HideHover(); return; }
        Place(_hover, _hoverLabel, bounds, label, pad: 2);
    }

    public void HideHover() => _hover.Visibility = _hoverLabel.Visibility = Visibility.Collapsed;

    public void Flash(System.Drawing.Rectangle bounds, string label)
    {
        // Empty bounds are ignored here, which leaves any flash already showing untouched.
        if (bounds.IsEmpty) return;
        Place(_flash, _flashLabel, bounds, $"✓ {label}", pad: 3);
        // Stop followed by Start restarts the countdown, so a second flash within 1100 ms still
        // stays visible for the full interval.
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    private void Place(Rectangle frame, Border labelBox, System.Drawing.Rectangle bounds, string label, double pad)
    {
        // PointFromScreen turns physical screen pixels into this window's device-independent
        // units, and WPF throws if the window has no presentation source yet.
        var topLeft = PointFromScreen(new System.Windows.Point(bounds.Left, bounds.Top));
        var bottomRight = PointFromScreen(new System.Windows.Point(bounds.Right, bounds.Bottom));
        // The frame is enlarged by pad on every side. At a 1:1 scale, bounds of 100×40 at (50,60)
        // with pad 2 give a 104×44 frame at (48,58).
        Canvas.SetLeft(frame, topLeft.X - pad);
        Canvas.SetTop(frame, topLeft.Y - pad);
        // The frame never shrinks below 4 units, so very thin targets stay visible.
        frame.Width = Math.Max(4, bottomRight.X - topLeft.X + pad * 2);
        frame.Height = Math.Max(4, bottomRight.Y - topLeft.Y + pad * 2);
        frame.Visibility = Visibility.Visible;

        ((TextBlock)labelBox.Child).Text = label;
        labelBox.Visibility = Visibility.Visible;
        // Measuring with unlimited space fills DesiredSize right away, which the placement just
        // below needs before any layout pass has run.
        labelBox.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(labelBox, topLeft.X);
        // The label sits 5 units above the frame when the target's top is more than 30 units from
        // the window top, and otherwise 5 units below the frame. For example, a top of 10 puts it
        // at bottomRight.Y + 5.
        Canvas.SetTop(labelBox, topLeft.Y > 30 ? topLeft.Y - labelBox.DesiredSize.Height - 5 : bottomRight.Y + 5);
    }

    /// <summary>
    /// Place casts Child to TextBlock, so every label box must keep this shape. MaxWidth 460
    /// together with ellipsis trimming cuts long labels short.
    /// </summary>
    private static Border Label(Brush background, string font) => new()
    {
        Background = background,
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(7, 2, 7, 2),
        Visibility = Visibility.Collapsed,
        MaxWidth = 460,
        Child = new TextBlock
        {
            Foreground = Brushes.White,
            FontFamily = new FontFamily(font),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        }
    };

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
