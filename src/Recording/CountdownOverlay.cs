/*
 * Shows a round countdown badge over the recording area: a translucent dark disc with a yellow
 * ring and the current number centered on it. Each Show call sets the number and shows the window
 * on first use. It then converts the fixed logical size to device pixels using the window's DPI
 * and centers the window on the given device-pixel area with a native call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalvaVex.Recording;

/// <summary>
/// Big number overlay at the center of the selected region while the countdown runs; non-interactive.
/// </summary>
internal sealed class CountdownOverlay
{
    /// <summary>
    /// The size is in WPF device-independent units, and Show scales it by DPI before positioning.
    /// </summary>
    private const double Size = 140;
    private readonly Window _w;
    private readonly TextBlock _number = new()
    {
        Foreground = Brushes.White,
        FontSize = 72,
        FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    public CountdownOverlay()
    {
        var grid = new Grid();
        grid.Children.Add(new Ellipse
        {
            Fill = new SolidColorBrush(Color.FromArgb(0xC0, 0x20, 0x20, 0x20)),
            Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xD0, 0x00)),
            StrokeThickness = 4
        });
        grid.Children.Add(_number);

        _w = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            Focusable = false,
            Width = Size,
            Height = Size,
            Content = grid,
            Title = "Recording starts in"
        };
        // The native handle exists only once SourceInitialized fires, so the extended styles and
        // the capture exclusion are applied here, during the first Show.
        _w.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(_w).Handle;
            NativeWindow.AddExStyle(h, NativeWindow.WS_EX_TRANSPARENT | NativeWindow.WS_EX_NOACTIVATE | NativeWindow.WS_EX_TOOLWINDOW);
            CaptureInterop.ExcludeFromCapture(h);
        };
    }

    /// <summary>Shows the number and keeps the overlay centered over the selected area.</summary>
    public void Show(CaptureInterop.RECT area, int n)
    {
        _number.Text = n.ToString();
        // The window is shown first so the native handle used by SetWindowPos below exists.
        if (!_w.IsVisible) _w.Show();
        var dpi = VisualTreeHelper.GetDpi(_w);
        // At 150% scaling, 140 × 1.5 gives a window 210 device pixels square.
        var w = (int)Math.Round(Size * dpi.DpiScaleX);
        var h = (int)Math.Round(Size * dpi.DpiScaleY);
        // Integer centering: for an area at Left 0 that is 1920 wide and a 210-pixel badge, x = 0
        // + (1920 - 210) / 2 = 855.
        NativeWindow.SetWindowPos(new WindowInteropHelper(_w).Handle, NativeWindow.HWND_TOPMOST,
            area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h,
            NativeWindow.SWP_NOACTIVATE | 0x40);
    }

    public void Close() => _w.Close();
}
