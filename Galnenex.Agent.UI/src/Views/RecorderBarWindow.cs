/*
 * Builds, in code, a red rounded bar with a pulsing dot, a "Recording" label, a step count, the
 * latest step text and a Stop button that raises StopClicked. Once the native handle exists, the
 * window is made non-activating and excluded from screen capture. Because the window sizes to its
 * content, every text change that resizes it triggers PlaceAtBottom. PlaceAtBottom re-centres the
 * bar above the bottom of the work area and records its native rectangle in ScreenBounds. Moves
 * refresh ScreenBounds the same way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Galnenex.Agent.UI.Views;

/// <summary>
/// An always-on-top bar showing that the agent is recording, with a Stop button.
/// </summary>
internal sealed class RecorderBarWindow : Window
{
    private static readonly Color BarRed = Color.FromRgb(0xB9, 0x1C, 0x1C);
    private readonly TextBlock _count;
    private readonly TextBlock _last;

    public RecorderBarWindow()
    {
        _count = new TextBlock { Foreground = Brushes.White, Opacity = 0.90, FontSize = 13, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Long step descriptions are cut off with an ellipsis at 420 units so the bar stays a
        // bounded width.
        _last = new TextBlock
        {
            Foreground = Brushes.White,
            Opacity = 0.95,
            FontSize = 13,
            Margin = new Thickness(8, 0, 0, 0),
            MaxWidth = 420,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        Title = "Melvedex Recording";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;

        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Opacity fades from 1 to 0.25 in 600 ms and back again, a 1.2-second cycle repeated
        // forever.
        var pulse = new DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(600))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        dot.BeginAnimation(OpacityProperty, pulse);

        var label = new TextBlock
        {
            Text = Localization.Loc.T("Recording"),
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var stopText = new TextBlock
        {
            Text = Localization.Loc.T("Stop"),
            Foreground = new SolidColorBrush(BarRed),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12
        };
        var stop = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(12, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = stopText,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        stop.MouseLeftButtonUp += (_, _) => StopClicked?.Invoke();

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(label);
        row.Children.Add(_count);
        row.Children.Add(_last);
        row.Children.Add(stop);

        // The 12-unit outer margin leaves room inside the transparent window for the drop shadow
        // around the pill.
        Content = new Border
        {
            CornerRadius = new CornerRadius(20),
            Background = new SolidColorBrush(BarRed),
            Padding = new Thickness(16, 7, 8, 7),
            Margin = new Thickness(12),
            Child = row,
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = .35, Color = BarRed }
        };

        // Excluded from the recording, and never activated — otherwise clicking "Stop" would first
        // activate this window and the click would record as a click on the recorder's own UI.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            NativeWindows.MakeNoActivate(handle);
            NativeWindows.ExcludeFromCapture(handle);
        };
        // SizeToContent resizes the window when the count or step text changes, and each resize
        // re-centres it.
        SizeChanged += (_, _) => PlaceAtBottom();
    }

    /// <summary>The bar's own rectangle in screen pixels.</summary>
    public System.Drawing.Rectangle ScreenBounds { get; private set; }

    public event Action? StopClicked;

    /// <summary>
    /// A count of 0 clears the count text, 1 shows "· 1 step" and 3 shows "· 3 steps", each through
    /// localization. A null last keeps the previous step text.
    /// </summary>
    public void Update(int count, string? last)
    {
        _count.Text = count > 0
            ? "· " + (count == 1 ? Localization.Loc.T("1 step") : Localization.Loc.T("{count} steps", ("count", count)))
            : string.Empty;
        if (last is not null) _last.Text = "· " + last;
    }

    private void PlaceAtBottom()
    {
        var area = SystemParameters.WorkArea;
        // The bar is centred horizontally and sits 8 units above the work area's bottom: with a
        // 1920-wide work area and a 600-wide bar, Left = 660.
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Bottom - ActualHeight - 8;
        // The bounds come from the real window rectangle, in device pixels.
        var handle = new WindowInteropHelper(this).Handle;
        // The handle is zero until the source is initialised, so an early SizeChanged leaves
        // ScreenBounds unchanged. GetWindowRect gives device pixels, which can differ from the WPF
        // units used for Left and Top.
        if (handle != System.IntPtr.Zero && NativeWindows.GetWindowRect(handle, out var raw))
            ScreenBounds = System.Drawing.Rectangle.FromLTRB(raw.Left, raw.Top, raw.Right, raw.Bottom);
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        // If the window moves, the recorded bounds follow.
        base.OnLocationChanged(e);
        var handle = new WindowInteropHelper(this).Handle;
        // Same device-pixel refresh as in PlaceAtBottom, here after any move of the window.
        if (handle != System.IntPtr.Zero && NativeWindows.GetWindowRect(handle, out var raw))
            ScreenBounds = System.Drawing.Rectangle.FromLTRB(raw.Left, raw.Top, raw.Right, raw.Bottom);
    }
}
