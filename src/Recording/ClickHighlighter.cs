/*
 * Installs a system-wide low-level mouse hook and turns each pointer move and left or right press
 * into drawing calls on an IHighlightHost. One host places a glow and fading rings in an existing
 * overlay canvas; the other moves its own small topmost window under the cursor. The hook callback
 * only reads the event and queues the drawing onto the application dispatcher, so hosts touch WPF
 * elements on the UI thread. ClickHighlighter owns both the hook and the host, and Dispose unhooks
 * before closing the host. Ring and Halo build the visuals that both hosts share.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CalvaVex.Recording;

/// <summary>
/// The cursor highlight itself: a system-wide low-level mouse hook that hands
/// pointer moves and button presses to an <see cref="IHighlightHost"/>, which draws them.
/// </summary>
internal sealed class ClickHighlighter : IDisposable
{
    // A low-level hook, so clicks and moves are seen system-wide, not only over
    // this application's own windows.
    private const int WH_MOUSE_LL = 14;
    private const int WM_MOUSEMOVE = 0x200;
    private const int WM_LBUTTONDOWN = 0x201;
    private const int WM_RBUTTONDOWN = 0x204;

    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public int X, Y; public uint MouseData, Flags, Time; public nint Extra; }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc proc, nint hMod, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint h);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint h, int code, nint w, nint l);
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandle(string? name);

    private readonly HookProc _proc;              // kept alive: the GC must not collect the delegate the OS holds
    private readonly nint _hook;
    private readonly IHighlightHost _host;        // where the pointer and its ring are drawn
    private readonly bool _clicks;
    private readonly bool _halo;

    /// <param name="host">Where the highlight is drawn.</param>
    /// <param name="clicks">Flash a ring at each press, left and right apart.</param>
    /// <param name="halo">Paint a soft spotlight around the pointer.</param>
    public ClickHighlighter(IHighlightHost host, bool clicks, bool halo)
    {
        _host = host;
        _clicks = clicks;
        _halo = halo;
        _proc = Hook;
        // Thread 0 with the process's module handle makes the hook global. The call returns 0 on
        // failure.
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
        // A failure is only logged. The object still works as a host but receives no events, and
        // Dispose checks _hook before unhooking.
        if (_hook == 0) App.Log("Click highlight: hook failed " + Marshal.GetLastWin32Error());

        // ...and draw it where it is NOW - otherwise the first movement shows it
        // jumping from where it was left.
        var p = CaptureInterop.CursorPosition();
        // Called directly rather than through the dispatcher, so the constructor must run on the
        // thread that owns the host's elements.
        _host.Pointer(new Point(p.X, p.Y), _halo);
    }

    private nint Hook(int code, nint w, nint l)
    {
        // A negative code means the event must be passed on without being processed.
        if (code >= 0)
        {
            // lParam is valid only during this call, so the struct is copied now and the queued
            // lambdas capture the copied point.
            var m = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(l);
            var at = new Point(m.X, m.Y);
            var msg = (int)w;
            if (msg == WM_MOUSEMOVE)
            {
                // BeginInvoke returns at once, keeping the hook callback short; moves are dropped
                // entirely when the halo is off.
                if (_halo) Application.Current.Dispatcher.BeginInvoke(() => _host.Pointer(at, true), DispatcherPriority.Render);
            }
            else if (_clicks && (msg is WM_LBUTTONDOWN or WM_RBUTTONDOWN))
                Application.Current.Dispatcher.BeginInvoke(() => _host.Click(at, right: msg == WM_RBUTTONDOWN));
        }
        // Every event is always passed on, so clicks still reach the applications underneath.
        return CallNextHookEx(_hook, code, w, l);
    }

    public void Dispose()
    {
        // Unhooking first stops new events from being queued against a host that is about to
        // close.
        if (_hook != 0) UnhookWindowsHookEx(_hook);
        _host.Close();
    }

    /// <summary>
    /// One expanding, fading ring centred at <paramref name="size"/>/2,<paramref name="size"/>/2.
    /// Shared by both hosts - same look either way.
    /// </summary>
    internal static UIElement Ring(bool right, double size)
    {
        // With size 70, the ring starts at scale 0.3 (21 across) around its centre and grows to
        // the full 70.
        var ring = new Ellipse
        {
            Width = size, Height = size,
            StrokeThickness = 3,
            IsHitTestVisible = false,
            Stroke = new SolidColorBrush(right
                ? Color.FromRgb(0x3A, 0x8D, 0xDE)    // right: blue
                : Color.FromRgb(0xFF, 0xC8, 0x00)),  // left: yellow
            Fill = new SolidColorBrush(right
                ? Color.FromArgb(0x40, 0x3A, 0x8D, 0xDE)
                : Color.FromArgb(0x40, 0xFF, 0xC8, 0x00)),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(0.3, 0.3),
        };
        // One animation drives both axes, so the ring stays circular while it grows for 450 ms,
        // easing out.
        var grow = new DoubleAnimation(0.3, 1, TimeSpan.FromMilliseconds(450)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        ring.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        ring.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        // The fade starts at 150 ms and ends at 750 ms, so the hosts' 800 ms removal timers fire
        // only once the ring is invisible.
        ring.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(600)) { BeginTime = TimeSpan.FromMilliseconds(150) });
        return ring;
    }

    /// <summary>The spotlight glow painted around the pointer, centred at its middle.</summary>
    internal static Ellipse Halo(double size) => new()
    {
        Width = size, Height = size, IsHitTestVisible = false,
        Fill = new RadialGradientBrush(Color.FromArgb(0x70, 0xFF, 0xE0, 0x40), Color.FromArgb(0, 0xFF, 0xE0, 0x40)),
    };
}

/// <summary>
/// Where a highlight is drawn. The hook and the animation are the same for every
/// host; hosts differ only in where the ring and halo are placed.
/// </summary>
internal interface IHighlightHost
{
    /// <summary>Draw the pointer's halo at a screen pixel.</summary>
    void Pointer(Point screenPixel, bool halo);
    void Click(Point screenPixel, bool right);
    void Close();
}

/// <summary>
/// The highlight drawn into an existing overlay canvas.
/// </summary>
internal sealed class CanvasHighlightHost : IHighlightHost
{
    private readonly Canvas _layer;
    /// <summary>
    /// The halo is 64 DIPs across, added once and then only moved and shown or hidden.
    /// </summary>
    private readonly Ellipse _halo = ClickHighlighter.Halo(64);

    public CanvasHighlightHost(Canvas layer)
    {
        _layer = layer;
        _halo.Visibility = Visibility.Collapsed;
        _layer.Children.Add(_halo);
    }

    /// <summary>
    /// Converts screen pixels to canvas DIPs, which accounts for the DPI scale and for where the
    /// canvas sits.
    /// </summary>
    private Point Local(Point px) => _layer.PointFromScreen(px);

    // The Visibility checks: PointFromScreen needs a presentation source, and is
    // pointless anyway while the overlay is hidden.
    public void Pointer(Point px, bool halo)
    {
        if (!_layer.IsVisible) return;
        var p = Local(px);
        // When the pointer is outside the canvas, the halo is collapsed but still repositioned.
        var onScreen = p.X >= 0 && p.Y >= 0 && p.X <= _layer.ActualWidth && p.Y <= _layer.ActualHeight;
        _halo.Visibility = halo && onScreen ? Visibility.Visible : Visibility.Collapsed;
        // Centres the halo on the pointer; for example, p = (200,100) gives left 168 and top 68.
        Canvas.SetLeft(_halo, p.X - _halo.Width / 2);
        Canvas.SetTop(_halo, p.Y - _halo.Height / 2);
    }

    public void Click(Point px, bool right)
    {
        if (!_layer.IsVisible) return;
        var p = Local(px);
        // Clicks outside the canvas draw nothing.
        if (p.X < 0 || p.Y < 0 || p.X > _layer.ActualWidth || p.Y > _layer.ActualHeight) return;
        const double size = 70;
        var ring = ClickHighlighter.Ring(right, size);
        Canvas.SetLeft(ring, p.X - size / 2);
        Canvas.SetTop(ring, p.Y - size / 2);
        _layer.Children.Add(ring);

        // Remove once faded - they are not reused, and a played ellipse must not
        // sit in the overlay canvas for the rest of the recording.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // Each ring has its own timer, which stops on its first tick so it removes that ring
        // exactly once.
        t.Tick += delegate { t.Stop(); _layer.Children.Remove(ring); };
        t.Start();
    }

    /// <summary>
    /// Only the halo is removed here; rings still fading go when their timers fire.
    /// </summary>
    public void Close() => _layer.Children.Remove(_halo);
}

/// <summary>
/// The highlight drawn in its OWN small click-through, topmost window, moved
/// under the pointer.
/// </summary>
internal sealed class ScreenHighlightHost : IHighlightHost
{

    // The window's side, in device pixels.
    private const int Size = 120;
    private readonly Window _window;
    private nint _hwnd;
    private readonly Canvas _canvas = new();
    private readonly Ellipse _halo = ClickHighlighter.Halo(66);

    public ScreenHighlightHost()
    {
        // Starts 10×10 and far off-screen, so nothing is visible until the first Place moves it
        // under the pointer.
        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            Content = _canvas,
            Focusable = false,
            Width = 10,
            Height = 10,
            Left = -10000,
            Top = -10000,
        };
        _halo.Visibility = Visibility.Collapsed;
        _canvas.Children.Add(_halo);

        // The native handle exists only from here on. The extended styles make the window
        // click-through, keep it out of the taskbar and Alt+Tab, and stop it from ever being
        // activated.
        _window.SourceInitialized += delegate
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
            NativeWindow.AddExStyle(_hwnd, NativeWindow.WS_EX_NOACTIVATE | NativeWindow.WS_EX_TOOLWINDOW | NativeWindow.WS_EX_TRANSPARENT);
        };
        _window.Show();
    }

    // Centres the window on the pointer. Its size is given in device pixels, so
    // the canvas and window are sized in DIPs from the current DPI scale.
    private void Place(Point px)
    {
        // Until the handle is set, the window cannot be placed and stays where it was.
        if (_hwnd == 0) return;
        var dpi = VisualTreeHelper.GetDpi(_window);
        // At 150 % scaling, 120 device pixels become 80 DIPs, so the canvas exactly fills the
        // window.
        _canvas.Width = _canvas.Height = Size / dpi.DpiScaleX;
        _window.Width = _window.Height = Size / dpi.DpiScaleX;
        // The top-left corner is the pointer minus 60 on each axis; for example, a pointer at
        // (500,300) puts the 120-pixel window at (440,240), centred on the pointer.
        NativeWindow.PlacePixels(_window, (int)px.X - Size / 2, (int)px.Y - Size / 2, Size, Size, false);
    }

    public void Pointer(Point px, bool halo)
    {
        Place(px);
        _halo.Visibility = halo ? Visibility.Visible : Visibility.Collapsed;
        var d = _canvas.Width;
        // The halo is 55 % of the side, centred; an 80-DIP canvas gives a 44-DIP halo offset by
        // 18.
        var s = d * 0.55;
        _halo.Width = _halo.Height = s;
        Canvas.SetLeft(_halo, (d - s) / 2);
        Canvas.SetTop(_halo, (d - s) / 2);
    }

    public void Click(Point px, bool right)
    {
        Place(px);
        // Before any successful Place, the canvas Width is NaN, which is not greater than 0, so
        // the side falls back to Size.
        var d = _canvas.Width = _canvas.Height = _canvas.Width > 0 ? _canvas.Width : Size;
        // The ring is 90 % of the side with a 5 % margin all round; for example, d = 80 gives a
        // 72-DIP ring at offset 4.
        var ring = ClickHighlighter.Ring(right, d * 0.9);
        Canvas.SetLeft(ring, d * 0.05);
        Canvas.SetTop(ring, d * 0.05);
        _canvas.Children.Add(ring);

        // Remove once faded - they are not reused, and a played ellipse must not
        // sit in the window for the rest of the run.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        t.Tick += delegate { t.Stop(); _canvas.Children.Remove(ring); };
        t.Start();
    }

    /// <summary>
    /// Closing the window discards the halo and any rings still in it.
    /// </summary>
    public void Close() => _window.Close();
}
