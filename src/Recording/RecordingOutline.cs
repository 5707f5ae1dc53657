/*
 * Draws a colored border around or inside a device-pixel area in a borderless, transparent window
 * that never takes focus. Show sizes and places the window with a native call. It skips the call
 * when the computed rectangle hasn't changed, and Hide clears that cache. When draggable, the
 * border takes mouse input, captures the mouse on press, and reports the cursor's total offset
 * since the press through DragStarted, Dragging and DragEnded. Moving the area in response is left
 * to the subscriber. Flash animates the shared brush, so the whole border changes color at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CalvaVex.Recording;

/// <summary>
/// The yellow border around the area being recorded — a click-through overlay window. It has no
/// backdrop, so page content keeps rendering normally, and it is kept out of the capture with
/// <see cref="CaptureInterop.ExcludeFromCapture"/>.
/// </summary>
internal sealed class RecordingOutline
{
    private readonly SolidColorBrush _brush =
        new(Color.FromRgb(0xFF, 0xD0, 0x00)); // gold/yellow
    /// <summary>
    /// The border thickness in logical units: 5 when draggable so it is easier to grab, 3
    /// otherwise. Show scales it by the horizontal DPI to get the outward expansion.
    /// </summary>
    private readonly double _thickness;
    private readonly Window _w;
    private readonly bool _topmost;
    private readonly bool _inside; // draw the border inside the area instead of around it
    /// <summary>
    /// Holds the last device-pixel window rectangle set by Show.
    /// </summary>
    private (int X, int Y, int W, int H)? _last; // skip the re-layout pass when nothing moved
    /// <summary>
    /// The screen cursor position at button-down. Each Dragging call reports the offset from this
    /// point, so the values add up over the whole drag instead of being per-move steps.
    /// </summary>
    private CaptureInterop.POINT _dragFrom;

    /// <summary>
    /// <paramref name="owner"/> keeps the outline above its owner window instead of topmost. The
    /// outline draws around the area, expanded outward by its own width so none of the captured
    /// frame is overdrawn; with <paramref name="inside"/> it lies within the area. With
    /// <paramref name="draggable"/> the border is live and the user can move the region by
    /// dragging it (drag events fire in device pixels) — the whole outline captures the mouse then
    /// so dragging off the border doesn't lose the drag.
    /// </summary>
    public RecordingOutline(Window? owner, bool inside, bool draggable = false)
    {
        // Without an owner the outline is topmost. With an owner it keeps its place relative to
        // that owner, so Show passes SWP_NOZORDER.
        _topmost = owner is null;
        _inside = inside;
        _thickness = draggable ? 5 : 3;
        var border = new Border
        {
            BorderBrush = _brush,
            BorderThickness = new Thickness(_thickness),
            IsHitTestVisible = draggable,
            Cursor = draggable ? Cursors.SizeAll : null,
            ToolTip = draggable ? "Drag the yellow border to move the recording area" : null
        };

        _w = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent, // never a backdrop — page content renders through
            Topmost = _topmost,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            Focusable = false,
            Content = border,
            Title = "Recording area"
        };
        if (owner is not null)
            _w.Owner = owner;

        // WS_EX_TRANSPARENT is left off when draggable; otherwise mouse input would pass through
        // and the border could never be grabbed.
        _w.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(_w).Handle;
            // Click-through (except while draggable) and click-safe (never activates), toolwindow = no alt+tab entry.
            NativeWindow.AddExStyle(h, (draggable ? 0 : NativeWindow.WS_EX_TRANSPARENT)
                | NativeWindow.WS_EX_NOACTIVATE | NativeWindow.WS_EX_TOOLWINDOW);
            CaptureInterop.ExcludeFromCapture(h);
        };

        // A non-draggable outline also has IsHitTestVisible false, so it gets no mouse handlers at
        // all.
        if (!draggable) return;
        // Capture the mouse for the whole drag so dragging off the narrow border keeps working;
        // delta comes from screen cursor positions.
        border.MouseLeftButtonDown += (_, e) =>
        {
            // A screen position is used, so the offsets stay valid even if the outline window is
            // moved during the drag.
            _dragFrom = CaptureInterop.CursorPosition();
            border.CaptureMouse();
            DragStarted?.Invoke();
            // Marking the event handled stops the press from bubbling on to other handlers.
            e.Handled = true;
        };
        border.MouseMove += (_, _) =>
        {
            // Moves without capture, such as plain hovering, raise nothing.
            if (!border.IsMouseCaptured) return;
            var now = CaptureInterop.CursorPosition();
            Dragging?.Invoke(now.X - _dragFrom.X, now.Y - _dragFrom.Y);
        };
        border.MouseLeftButtonUp += (_, _) =>
        {
            // A release that did not follow a press on the border does not end a drag.
            if (!border.IsMouseCaptured) return;
            border.ReleaseMouseCapture();
            DragEnded?.Invoke();
        };
    }

    /// <summary>Fires while dragging, with the accumulated (dx, dy) offset in device pixels.</summary>
    public event Action<int, int>? Dragging;
    /// <summary>Fires once when a drag begins (left button down on the border).</summary>
    public event Action? DragStarted;
    /// <summary>Fires once when the drag ends (button released).</summary>
    public event Action? DragEnded;

    /// <summary>Moves/resizes the border to outline the given device-pixel area and shows it.</summary>
    public void Show(CaptureInterop.RECT area)
    {
        if (!_w.IsVisible) _w.Show();
        // Ceiling keeps the border fully outside the area. At 125%, 3 × 1.25 = 3.75 rounds up to
        // 4, so an 800×600 area at (100,100) gives a window at (96,96) sized 808×608. The
        // horizontal scale is used for both axes.
        var expand = _inside ? 0 : (int)Math.Ceiling(_thickness * VisualTreeHelper.GetDpi(_w).DpiScaleX);
        var x = area.Left - expand;
        var y = area.Top - expand;
        var w = area.Width + 2 * expand;
        var h = area.Height + 2 * expand;
        // Skip the re-layout pass when the area hasn't moved.
        if (_last is var l && l.HasValue && l.Value == (x, y, w, h)) return;
        _last = (x, y, w, h);
        // For an owned outline the zero insert-after handle is ignored because of SWP_NOZORDER.
        NativeWindow.SetWindowPos(new WindowInteropHelper(_w).Handle, _topmost ? NativeWindow.HWND_TOPMOST : IntPtr.Zero,
            x, y, w, h, NativeWindow.SWP_NOACTIVATE | 0x40 | (_topmost ? 0 : NativeWindow.SWP_NOZORDER));
    }

    /// <summary>Snapshot flash: the border flashes white a couple of times.</summary>
    public void Flash()
    {
        var gold = Color.FromRgb(0xFF, 0xD0, 0x00);
        var anim = new ColorAnimationUsingKeyFrames();
        // Times in milliseconds. Each color change has a partner frame 1 ms away, so the discrete
        // frames give white 0–150, gold 151–280, white 281–430, then gold again from 431. That
        // makes two white pulses ending on gold.
        var keys = new[] { 0, 150, 151, 280, 281, 430, 431 };
        var states = new[] { true, true, false, false, true, true, false };
        for (var i = 0; i < keys.Length; i++)
            anim.KeyFrames.Add(new DiscreteColorKeyFrame(states[i] ? Colors.White : gold,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(keys[i]))));
        // Calling Flash again replaces any running flash animation on the brush color.
        _brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
    }

    /// <summary>
    /// Clearing the cached rectangle forces the next Show to reposition the window, even for the
    /// same area.
    /// </summary>
    public void Hide() { _last = null; _w.Hide(); }
    public void Close() => _w.Close();
}
