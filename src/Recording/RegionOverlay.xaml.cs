/*
 * Shows a full-screen, click-catching window on one monitor where the user picks the area to
 * record, and reports the result through the shared finish callback: a RegionSelection on Record,
 * null on Cancel or Esc. Mouse presses, moves and releases drive a small drag state machine (new,
 * move, resize) that edits the selection rectangle in DIPs. Keyboard nudges and the full-screen
 * command edit the same rectangle. Every change ends in Redraw, which lays out the dim, outline,
 * grips, size badge and buttons from that rectangle. The overlays of all monitors share one list,
 * so starting a selection on one screen clears the others. Record stays disabled until the ready
 * task completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace CalvaVex.Recording;

// A transparent window covering one monitor: the user drags out the area to record
// (or presses F / clicks the Full screen button for the whole screen).
// Contents — the dim, the outline, the pixel-size badge and the Record / Cancel
// buttons — are all plain canvas coordinates.
internal sealed class RegionOverlay : Window
{
    /// <summary>
    /// The monitor this window covers; its Bounds, in screen pixels, place the window and clamp the
    /// final region.
    /// </summary>
    private readonly CaptureInterop.Monitor _monitor;
    /// <summary>
    /// Every overlay in the session, this one included; used to clear the other screens'
    /// selections.
    /// </summary>
    private readonly List<RegionOverlay> _all;
    /// <summary>
    /// Called once with the picked region, or with null to cancel; what happens to the windows
    /// afterwards is left to the callback.
    /// </summary>
    private readonly Action<RegionSelection?> _finish;

    /// <summary>
    /// Children added later are drawn on top, so the order runs: dim, outline, label, grips, then
    /// buttons.
    /// </summary>
    private readonly Canvas _canvas = new();            // device-independent coordinates
    private readonly Path _dim;
    private readonly Rectangle _box;                    // outline + transparent centre
    private readonly Border _label;                     // "W × H", above the outline
    private readonly TextBlock _labelText;
    private readonly StackPanel _buttons;
    /// <summary>
    /// Index i of this array matches HandleEdges[i], which Redraw uses to place each grip.
    /// </summary>
    private readonly Rectangle[] _handles;              // the 8 resize grips around the outline

    private const double HandleSize = 10;
    private const double Grab = 10;                     // how close to an edge a drag still resizes
    private readonly Task _ready;                       // the capture started on the background
    private readonly Button _record;
    private static readonly Brush DimBrush = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x3A, 0x8D, 0xDE));
    private static readonly string[] HandleEdges = ["TL", "T", "TR", "R", "BR", "B", "BL", "L"];

    // What the pointer grabbed when the drag started.
    private enum Drag { None, New, Move, Resize }

    private Rect? _sel;                                 // selection in DIPs (null = nothing yet)
    private Drag _drag = Drag.None;
    /// <summary>
    /// Pointer position at the press, clamped to nothing; PointerMove measures move and resize
    /// deltas from it.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Snapshot of the selection when a move or resize drag began, so each move is applied to the
    /// original and errors don't accumulate.
    /// </summary>
    private Rect _selStart;
    /// <summary>
    /// Selection that was there before a new drag, restored if the new one ends up under 16 DIPs.
    /// </summary>
    private Rect? _selBeforeNew;
    private string _edges = "";                         // sides a Resize drag moves: e.g. "TL", "B"

    public RegionOverlay(CaptureInterop.Monitor monitor, List<RegionOverlay> all,
                         Action<RegionSelection?> finish, Task ready)
    {
        _monitor = monitor;
        _all = all;
        _finish = finish;
        _ready = ready;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // Near-invisible rather than transparent, so the whole screen still takes the mouse.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Cursor = Cursors.Cross;
        Title = "Choose an area to record";

        // Not hit-testable, so presses on the dimmed area reach the window's mouse handlers.
        _dim = new Path { Fill = DimBrush, IsHitTestVisible = false };
        _box = new Rectangle
        {
            Stroke = Accent, StrokeThickness = 2,
            // Near-invisible fill purely so clicks inside the box hit it (move drag works
            // inside the selection, not only on its border); transparent areas pass through.
            Fill = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255)),
            Visibility = Visibility.Collapsed
        };
        _label = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x20, 0x20, 0x20)),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 2, 6, 2),
            Visibility = Visibility.Collapsed, IsHitTestVisible = false
        };
        _labelText = new TextBlock { Foreground = Brushes.White, FontSize = 12 };
        _label.Child = _labelText;

        _record = new Button
        {
            Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 6, 0),
            Background = Accent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
            Cursor = Cursors.Arrow
        };
        var cancel = new Button
        {
            Content = "Cancel", Padding = new Thickness(14, 5, 14, 5),
            Background = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C)), Foreground = Brushes.White,
            BorderThickness = new Thickness(0), Cursor = Cursors.Arrow
        };
        _record.Click += (_, _) => Confirm();
        cancel.Click += (_, _) => _finish(null);
        _buttons = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        _buttons.Children.Add(_record);
        _buttons.Children.Add(cancel);

        _canvas.Children.Add(_dim);
        _canvas.Children.Add(_box);
        _canvas.Children.Add(_label);
        // Grips are not hit-testable; grabbing a grip or edge is detected geometrically by EdgesAt
        // instead.
        _handles = HandleEdges.Select(_ => new Rectangle
        {
            Width = HandleSize, Height = HandleSize, Fill = Brushes.White,
            Stroke = Accent, StrokeThickness = 1.5, IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        }).ToArray();
        foreach (Shape h in _handles) _canvas.Children.Add(h);
        _canvas.Children.Add(_buttons);

        var grid = new Grid();
        grid.Children.Add(_canvas);
        // Two floating controls at the top: the help hint, then "full screen" underneath.
        var fullscreen = new Button
        {
            Content = "⛶  Full screen", ToolTip = "Record this whole screen (F)",
            Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 8, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C)), Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)), Cursor = Cursors.Arrow,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        fullscreen.Click += (_, _) => SelectFullScreen();
        var hintRow = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x20, 0x20, 0x20)),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8, 14, 8),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Foreground = Brushes.White, FontSize = 14, TextAlignment = TextAlignment.Center,
                Text = "Drag to draw the area · drag inside it to move · drag the handles or edges to resize\n" +
                       "Arrow keys nudge it (Shift+arrows resize, Ctrl for bigger steps) · F for the full screen · " +
                       "Enter or double-click to record · Esc to cancel"
            }
        };
        var topBar = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 30, 0, 0)
        };
        topBar.Children.Add(hintRow);
        topBar.Children.Add(fullscreen);
        grid.Children.Add(topBar);
        Content = grid;

        // Redraw needs the canvas's ActualWidth and ActualHeight, which are only known after
        // layout.
        Loaded += (_, _) => { Redraw(); ShowWhenReady(); };

        // Placing the window in pixels after Show changes its size, so the dim and controls must
        // be laid out again.
        SizeChanged += (_, _) => Redraw();
        // Custom mouse handling rather than native Thumbs.
        MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 1) PointerDown(e.GetPosition(_canvas)); };
        MouseMove += (_, e) => PointerMove(e.GetPosition(_canvas));
        MouseLeftButtonUp += (_, _) => PointerUp();
        MouseDoubleClick += (_, e) =>
        {
            if (_sel is Rect r && r.Contains(e.GetPosition(_canvas))) Confirm();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Escape) { _finish(null); return; }
            if (e.Key == Key.Enter) { Confirm(); return; }
            if (e.Key is Key.F) { SelectFullScreen(); return; }
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down && _sel is not null)
            {
                // One step is one device pixel, or 10 with Ctrl; Nudge converts it to DIPs.
                int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 10 : 1;
                double dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
                double dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
                // Handled stops the arrow keys from moving focus between the buttons.
                Nudge(dx, dy, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                e.Handled = true;
            }
        };
    }

    /// <summary>Shows the Record button as "Initializing…" (with the elapsed seconds after a while)
    /// until the capture setup has finished; the area can be set meanwhile.</summary>
    private async void ShowWhenReady()
    {
        // Polls every half second, or sooner when the task completes; e.g. after 4.2 s the button
        // reads "Initializing… 4s".
        var since = DateTime.UtcNow;
        while (!_ready.IsCompleted)
        {
            int s = (int)(DateTime.UtcNow - since).TotalSeconds;
            _record.Content = s < 3 ? "Initializing…" : $"Initializing… {s}s";
            _record.ToolTip = "Getting the sound devices ready. You can set the area meanwhile.";
            _record.Opacity = 0.6;
            // The label text changes the button's width, so the button row is re-placed.
            Redraw();
            await Task.WhenAny(_ready, Task.Delay(500));
        }
        _record.Content = "⏺  Record";
        _record.ToolTip = null;
        _record.Opacity = 1;
        Redraw();
    }

    /// <summary>Puts the window exactly on its monitor, in raw pixels rather than DIPs.</summary>
    public void ShowOnMonitor()
    {
        // Bounds are in raw screen pixels; the window is shown first and then moved and sized by
        // NativeWindow.PlacePixels.
        var r = _monitor.Bounds;
        Show();
        NativeWindow.PlacePixels(this, r.Left, r.Top, r.Width, r.Height, overlapped: false);
    }

    /// <summary>A screen-pixel point is inside this monitor (boundary included on the left/top).</summary>
    public bool Contains(CaptureInterop.POINT p)
        => p.X >= _monitor.Bounds.Left && p.X < _monitor.Bounds.Right &&
           p.Y >= _monitor.Bounds.Top  && p.Y < _monitor.Bounds.Bottom;

    /// <summary>
    /// At 150% scaling one pixel is 1/1.5 ≈ 0.67 DIP. Moving keeps the box fully on screen;
    /// resizing keeps the top-left fixed and clamps the size between 16 DIPs and the space left to
    /// the right and below.
    /// </summary>
    private void Nudge(double dxPx, double dyPx, bool resize)
    {
        if (_sel is not Rect r) return;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double dx = dxPx / dpi.DpiScaleX, dy = dyPx / dpi.DpiScaleY;     // device px → DIP
        double w = _canvas.ActualWidth, h = _canvas.ActualHeight;
        _sel = resize
            ? new Rect(r.X, r.Y, Math.Clamp(r.Width + dx, 16, w - r.X), Math.Clamp(r.Height + dy, 16, h - r.Y))
            : new Rect(Math.Clamp(r.X + dx, 0, w - r.Width), Math.Clamp(r.Y + dy, 0, h - r.Height), r.Width, r.Height);
        Redraw();
    }

    private void PointerDown(Point p)
    {
        // Clearing other overlays happens on every press, even one that only moves or resizes this
        // screen's selection.
        _dragStart = p;
        // A selection isn't per-monitor state: whichever screen you start a new
        // drag on takes over, so two never linger.
        foreach (var o in _all) if (!ReferenceEquals(o, this)) o.ClearSelection();
        if (_sel is Rect r)
        {
            // Edges win over the interior: a press within Grab of the outline resizes even when it
            // is inside the box.
            _edges = EdgesAt(r, p);
            if (_edges.Length > 0) { _drag = Drag.Resize; _selStart = r; CaptureMouse(); return; }
            if (r.Contains(p))     { _drag = Drag.Move;   _selStart = r; CaptureMouse(); return; }
        }
        _drag = Drag.New;
        _selBeforeNew = _sel;
        // A zero-size rectangle at the press point; PointerMove stretches it from _dragStart to
        // the pointer.
        _sel = new Rect(p, p);
        // Capture keeps move and release events coming when the pointer leaves the window.
        CaptureMouse();
        Redraw();
    }

    /// <summary>Selects the part of <paramref name="r"/> (screen pixels) that lies on this screen,
    /// if that part is big enough.</summary>
    public void Preselect(CaptureInterop.RECT r)
    {
        // PointFromScreen turns screen pixels into DIPs relative to the canvas, so the window has
        // to be shown on its monitor first.
        Point a = _canvas.PointFromScreen(new Point(r.Left, r.Top));
        Point b = _canvas.PointFromScreen(new Point(r.Right, r.Bottom));
        // Rect.Intersect yields Rect.Empty when the area lies wholly on another monitor.
        Rect vis = Rect.Intersect(new Rect(a, b), new Rect(0, 0, _canvas.ActualWidth, _canvas.ActualHeight));
        if (vis.IsEmpty || vis.Width < 16 || vis.Height < 16) return;   // not on this screen
        _sel = vis;
        Redraw();
    }

    /// <summary>Selects this whole screen — the button/hint for "I don't want to draw an area".</summary>
    private void SelectFullScreen()
    {
        foreach (var o in _all) if (!ReferenceEquals(o, this)) o.ClearSelection();
        _drag = Drag.None;
        // Covers the whole canvas; PixelRegion then clamps it to exactly the monitor bounds.
        _sel = new Rect(0, 0, _canvas.ActualWidth, _canvas.ActualHeight);
        // Takes keyboard focus so Enter or the arrow keys act on this screen right away.
        Activate();
        Redraw();
    }

    private void PointerUp()
    {
        if (_drag == Drag.None) return;
        _drag = Drag.None;
        ReleaseMouseCapture();
        // Too small to be an intentional pick: clicking without dragging shouldn't
        // blow the previous selection away.
        if (_sel is Rect r && (r.Width < 16 || r.Height < 16)) _sel = _selBeforeNew;
        _selBeforeNew = null;
        Redraw();
    }

    private void PointerMove(Point p)
    {
        if (_drag is Drag.None)
        {
            // Shape the cursor to what a drag here would do.
            Cursor = _sel is Rect r ? EdgesAt(r, p) switch
            {
                "L" or "R" => Cursors.SizeWE,
                "T" or "B" => Cursors.SizeNS,
                "TL" or "BR" => Cursors.SizeNWSE,
                "TR" or "BL" => Cursors.SizeNESW,
                _ => r.Contains(p) ? Cursors.SizeAll : Cursors.Cross
            } : Cursors.Cross;
            return;
        }
        double w = _canvas.ActualWidth, h = _canvas.ActualHeight;
        // Under mouse capture the pointer can be reported outside the canvas, so it is clamped to
        // it first.
        p = new Point(Math.Clamp(p.X, 0, w), Math.Clamp(p.Y, 0, h));

        switch (_drag)
        {
            case Drag.New:
                // The Rect(Point, Point) constructor normalises the corners, so dragging up or to
                // the left also gives a positive width and height.
                _sel = new Rect(_dragStart, p);
                break;
            case Drag.Move:
            {
                Vector d = p - _dragStart;
                // The range is [0, w - width], so a full-screen selection cannot move at all.
                double x = Math.Clamp(_selStart.X + d.X, 0, w - _selStart.Width);
                double y = Math.Clamp(_selStart.Y + d.Y, 0, h - _selStart.Height);
                _sel = new Rect(x, y, _selStart.Width, _selStart.Height);
                break;
            }
            case Drag.Resize:
            {
                double l = _selStart.Left, t = _selStart.Top, right = _selStart.Right, b = _selStart.Bottom;
                Vector d = p - _dragStart;
                // Each moved side stops 16 DIPs short of the opposite one; e.g. Left 100 and Right
                // 300 dragged left-edge by +250 stops at 284.
                if (_edges.Contains('L')) l = Math.Clamp(l + d.X, 0, right - 16);
                if (_edges.Contains('R')) right = Math.Clamp(right + d.X, l + 16, w);
                if (_edges.Contains('T')) t = Math.Clamp(t + d.Y, 0, b - 16);
                if (_edges.Contains('B')) b = Math.Clamp(b + d.Y, t + 16, h);
                _sel = new Rect(new Point(l, t), new Point(right, b));
                break;
            }
        }
        Redraw();
    }

    /// <summary>Which side(s) of the outline a press at <paramref name="p"/> grabbed, "" if none close enough.</summary>
    private static string EdgesAt(Rect r, Point p)
    {
        // Anything farther than Grab outside the outline grabs nothing.
        if (p.X < r.Left - Grab || p.X > r.Right + Grab ||
            p.Y < r.Top - Grab || p.Y > r.Bottom + Grab) return "";
        string edges = "";
        // Top/bottom is tested before left/right, so the result is always in "TL", "TR", "BL" or
        // "BR" order; e.g. outline 100,100 to 300,250 and a press at (105,95) gives "T" then "L",
        // so "TL". When the box is thinner than 2×Grab, top and left win.
        if (Math.Abs(p.Y - r.Top) <= Grab) edges += "T";
        else if (Math.Abs(p.Y - r.Bottom) <= Grab) edges += "B";
        if (Math.Abs(p.X - r.Left) <= Grab) edges += "L";
        else if (Math.Abs(p.X - r.Right) <= Grab) edges += "R";
        return edges;
    }

    /// <summary>
    /// Also used by other overlays through the shared list when a selection starts elsewhere.
    /// </summary>
    public void ClearSelection()
    {
        _sel = null;
        Redraw();
    }

    private void Redraw()
    {
        double w = _canvas.ActualWidth, h = _canvas.ActualHeight;
        // Before layout the size is 0, so at least 1×1 keeps the dim geometry valid.
        var whole = new RectangleGeometry(new Rect(0, 0, Math.Max(w, 1), Math.Max(h, 1)));

        // Below 2 DIPs, e.g. right at the start of a new drag, the whole screen stays dimmed and
        // no controls show.
        if (_sel is not Rect r || r.Width < 2 || r.Height < 2)
        {
            _dim.Data = whole;
            _box.Visibility = _label.Visibility = _buttons.Visibility = Visibility.Collapsed;
            foreach (Shape hd in _handles) hd.Visibility = Visibility.Collapsed;
            return;
        }

        // Dims everything except the selection, which shows the screen undimmed.
        _dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude, whole, new RectangleGeometry(r));

        _box.Visibility = Visibility.Visible;
        _box.Width = r.Width;
        _box.Height = r.Height;
        Canvas.SetLeft(_box, r.X);
        Canvas.SetTop(_box, r.Y);

        {
            // Grips without a side letter on an axis sit at that axis's midpoint; "T" goes at (mx,
            // top) and "R" at (right, my).
            double mx = r.X + r.Width / 2, my = r.Y + r.Height / 2;
            for (int i = 0; i < _handles.Length; i++)
            {
                string e = HandleEdges[i];
                double hx = e.Contains('L') ? r.Left : e.Contains('R') ? r.Right : mx;
                double hy = e.Contains('T') ? r.Top : e.Contains('B') ? r.Bottom : my;
                Canvas.SetLeft(_handles[i], hx - HandleSize / 2);
                Canvas.SetTop(_handles[i], hy - HandleSize / 2);
                _handles[i].Visibility = Visibility.Visible;
            }
        }

        // The badge shows the exact pixel size that would be recorded, after PixelRegion's
        // clamping and rounding to even.
        var px = PixelRegion(r);

        _labelText.Text = $"{px.Width} × {px.Height}";
        _label.Visibility = Visibility.Visible;
        // Measuring with infinite space gives DesiredSize now, before the layout pass, so the
        // label can be placed above the outline.
        _label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(_label, r.X + 10);
        // Sits 8 DIPs above the outline when there is room, otherwise just inside its top edge.
        Canvas.SetTop(_label, r.Y >= _label.DesiredSize.Height + 8
            ? r.Y - _label.DesiredSize.Height - 8
            : r.Y + 8);

        // Hidden while dragging and for boxes under 24 DIPs, so the buttons don't get in the way.
        _buttons.Visibility = (r.Width >= 24 && r.Height >= 24 && _drag == Drag.None)
            ? Visibility.Visible : Visibility.Collapsed;
        _buttons.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double bw = _buttons.DesiredSize.Width, bh = _buttons.DesiredSize.Height;
        // Right-aligned with the outline but kept on screen horizontally.
        double left = Math.Clamp(r.Right - bw, 0, Math.Max(0, w - bw));
        // Below the outline if it fits, else above it, else inside its bottom edge.
        double top = (r.Bottom + 8 + bh <= h) ? r.Bottom + 8
                   : (r.Top - bh - 8 >= 0) ? r.Top - bh - 8
                   : r.Bottom - bh - 8;
        Canvas.SetLeft(_buttons, left);
        Canvas.SetTop(_buttons, top);
    }

    /// <summary>DIPs (relative to this window) → exact screen pixels of this monitor.</summary>
    private CaptureInterop.RECT PixelRegion(Rect r)
    {
        // PointToScreen returns screen pixels, which already accounts for the monitor's DPI
        // scaling.
        Point topLeft = PointToScreen(r.TopLeft);
        Point bottomRight = PointToScreen(r.BottomRight);
        int l = (int)Math.Round(topLeft.X), t = (int)Math.Round(topLeft.Y);
        int right = (int)Math.Round(bottomRight.X), b = (int)Math.Round(bottomRight.Y);

        var m = _monitor.Bounds;
        // Left and top stay at least 2 pixels inside the right and bottom, so the region is never
        // narrower than 2 pixels.
        l = Math.Clamp(l, m.Left, m.Right - 2);
        t = Math.Clamp(t, m.Top, m.Bottom - 2);
        right = Math.Clamp(right, l + 2, m.Right);
        b = Math.Clamp(b, t + 2, m.Bottom);
        // Keep the width and height even.
        right -= (right - l) % 2;
        b -= (b - t) % 2;

        return new CaptureInterop.RECT { Left = l, Top = t, Right = right, Bottom = b };
    }

    private void Confirm()
    {
        // The same 16-DIP minimum as drags; Enter, a double-click or Record does nothing until the
        // ready task completes.
        if (!_ready.IsCompleted || _sel is not Rect r || r.Width < 16 || r.Height < 16) return;
        _finish(new RegionSelection(_monitor, PixelRegion(r)));
    }
}
