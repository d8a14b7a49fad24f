using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.UI.Views;

namespace Galnenex.Agent.UI.Services;

/// <summary>
/// Frames a screen area while a run watches it or acts in it. The frame never takes focus or a
/// click and stays out of screen captures, so the robot's own screenshots do not show it.
/// </summary>
public sealed class WpfScreenHighlighter : IScreenHighlighter
{
    /// <summary>Drawn just outside the area, so the frame covers none of what it marks.</summary>
    private const double Pad = 3;

    private static readonly Brush Watch = Frozen(Color.FromRgb(37, 99, 235));
    private static readonly Brush Action = Frozen(Color.FromRgb(220, 38, 38));

    /// <summary>Callable from any thread; disposing the result takes the frame down.</summary>
    public IDisposable Show(ScreenArea screenArea, HighlightStyle style = HighlightStyle.Watch)
    {
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        var frame = dispatcher.Invoke(() => Open(screenArea, style));
        return new Frame(frame);
    }

    private static Window Open(ScreenArea area, HighlightStyle style)
    {
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            IsHitTestVisible = false,
            Content = new Border
            {
                BorderBrush = style == HighlightStyle.Action ? Action : Watch,
                BorderThickness = new Thickness(style == HighlightStyle.Action ? 3 : 2),
                CornerRadius = new CornerRadius(3),
            },
        };

        // The area is in physical pixels and WPF places windows in device-independent units, so the
        // frame is placed once its handle knows the screen's scale.
        window.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            NativeWindows.MakeClickThrough(handle);
            NativeWindows.ExcludeFromCapture(handle);
            var toUnits = HwndSource.FromHwnd(handle).CompositionTarget.TransformFromDevice;
            var topLeft = toUnits.Transform(new Point(area.X, area.Y));
            var bottomRight = toUnits.Transform(new Point(area.X + area.Width, area.Y + area.Height));
            window.Left = topLeft.X - Pad;
            window.Top = topLeft.Y - Pad;
            window.Width = bottomRight.X - topLeft.X + 2 * Pad;
            window.Height = bottomRight.Y - topLeft.Y + 2 * Pad;
        };
        window.Show();
        return window;
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private sealed class Frame(Window window) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0 && !window.Dispatcher.HasShutdownStarted)
            {
                window.Dispatcher.BeginInvoke(window.Close);
            }
        }
    }
}
