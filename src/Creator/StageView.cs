/*
 * Shows the composed frame letterboxed in the control and lets the user edit the selected box's
 * pose with mouse gestures. Show supplies the pixels and the box list, and PoseSource supplies
 * each box's starting pose. On mouse down a drag kind is chosen and the box and pose are
 * snapshotted. Each mouse move rebuilds the pose from that snapshot plus the total mouse offset,
 * draws the box at its new spot and raises Posed. Every Posed event from one press carries the
 * same key. The rest is left to the host, and a press in colour mode samples one pixel instead.
 */
namespace CalvaVex.Creator;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

// draws the composed frame and does screen-space editing of the selected box: move, resize and
// turn. edits are emitted rather than applied, tagged with one key per drag gesture.
internal sealed class StageView : FrameworkElement
{
    private static readonly Pen BoxPen = Pen(Color.FromRgb(58, 141, 222), 1.5);
    private static readonly Pen GuidePen = Pen(Color.FromArgb(192, 255, 64, 160), 1);
    private static readonly Pen Hover = Pen(Color.FromArgb(112, 255, 255, 255), 1);
    private static readonly Brush HandleFill = Brushes.White;

    /// <summary>
    /// The gesture under way, chosen on mouse down and reset to None on mouse up, or when no pose
    /// is available.
    /// </summary>
    private DragKind _drag;
    /// <summary>
    /// The box and pose as they were at mouse down; every move works from these, so changes never
    /// build up from one move to the next.
    /// </summary>
    private Box _start;
    private Pose _startPose;
    private Point _down;
    // snap guides, drawn while a move is within a few pixels of the centre
    private bool _guideX, _guideY;
    private string _hoverId;
    private Func<string, Pose> _poseOf;
    /// <summary>
    /// Boxes are in stage pixels. Show replaces the list only while no drag is running; during a
    /// drag it holds the live preview.
    /// </summary>
    private IReadOnlyList<Box> _boxes = Array.Empty<Box>();
    private WriteableBitmap _bmp;
    /// <summary>
    /// These start at 1 so Scale and the pixel clamps stay defined before the first frame arrives.
    /// </summary>
    private int _pw = 1, _ph = 1;
    private double _aspect = 16.0 / 9.0;
    /// <summary>
    /// Set in OnRender and reused for hit testing, so the mouse maps against the last drawn layout.
    /// </summary>
    private Rect _shown;
    private string _key = "";

    public string SelectedId { get; set; }
    public event Action<string> Picked;
    /// <summary>
    /// Sends the box id, its new pose and the gesture key.
    /// </summary>
    public event Action<string, Pose, string> Posed;
    public event Action<Color> ColourPicked;
    public bool PickingColour { get; set; }

    private static Pen Pen(Color c, double w) { var p = new Pen(new SolidColorBrush(c), w); p.Freeze(); return p; }

    public StageView()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    // the on-screen area the stage occupies, letterboxed to the project aspect
    public (int W, int H) PixelSize(double aspect)
    {
        // Stored here so OnRender letterboxes to the same aspect. For example, at 16:9 a fit width
        // of 1000 at dpi 1.5 gives 1500, which is capped to 1280 by 720. At aspect 1 the height of
        // 1280 goes over 720, so the result becomes 720 by 720.
        _aspect = aspect;
        var r = Fit(aspect);
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var w = Math.Min(r.Width * dpi, 1280);
        var h = w / aspect;
        if (h > 720) { h = 720; w = h * aspect; }
        return ((int)Math.Max(32, w), (int)Math.Max(32, h));
    }

    private Rect Fit(double aspect)
    {
        // An 8 px margin on every side. In a 1000x500 control the room is 984x484, and 984/484 is
        // wider than 16:9, so the width becomes 484*16/9 ≈ 860. The frame is then centred at left
        // ≈ 70.
        var avail = new Rect(8, 8, Math.Max(1, ActualWidth - 16), Math.Max(1, ActualHeight - 16));
        var w = avail.Width; var h = avail.Height;
        if (w / h > aspect) w = h * aspect; else h = w / aspect;
        return new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h);
    }

    public void Show(byte[] px, int w, int h, IReadOnlyList<Box> boxes)
    {
        // The bitmap is reused while the size holds. px must hold w*h*4 bytes, since the stride is
        // w*4 for Bgr32.
        if (_bmp == null || _bmp.PixelWidth != w || _bmp.PixelHeight != h)
            _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
        _bmp.WritePixels(new Int32Rect(0, 0, w, h), px, w * 4, 0);
        _pw = w; _ph = h;
        // Keeps the preview box in place during a drag, so frames that arrive mid-drag don't pull
        // the outline back.
        if (_drag == DragKind.None) _boxes = boxes;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(22, 22, 22)), null,
            new Rect(0, 0, ActualWidth, ActualHeight));
        _shown = Fit(_aspect);
        if (_bmp != null)
        {
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            dc.DrawImage(_bmp, _shown);
        }
        // The selected box gets no hover outline, because its own outline is drawn below.
        if (_hoverId is { } hid && hid != SelectedId && _boxes.FirstOrDefault(b => b.Id == hid) is { } hb)
            dc.DrawGeometry(null, Hover, Outline(hb));
        if (SelectedId is { } id && _boxes.FirstOrDefault(b => b.Id == id) is { } b)
        {
            dc.DrawGeometry(null, BoxPen, Outline(b));
            foreach (var h in Handles(b)) dc.DrawEllipse(HandleFill, BoxPen, h, 5, 5);
            // a handle above the top edge for turning
            var (tmid, tip) = TurnHandle(b);
            dc.DrawLine(BoxPen, tmid, tip);
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(58, 141, 222)),
                new Pen(Brushes.White, 1.5), tip, 6, 6);
        }
        if (_guideX) dc.DrawLine(GuidePen, new Point(_shown.Left + _shown.Width / 2, _shown.Top),
            new Point(_shown.Left + _shown.Width / 2, _shown.Bottom));
        if (_guideY) dc.DrawLine(GuidePen, new Point(_shown.Left, _shown.Top + _shown.Height / 2),
            new Point(_shown.Right, _shown.Top + _shown.Height / 2));
    }

    // the stage maps to _shown uniformly, so one pixel scale does both axes
    private double Scale => _shown.Width / Math.Max(1, _pw);
    private Point ToScreen(Point p) => new(_shown.Left + p.X * Scale, _shown.Top + p.Y * Scale);

    // a box's corners on screen, rotated about its middle
    private Point[] Corners(Box b)
    {
        // Each corner offset is turned by the angle about Middle in stage pixels and then mapped
        // to screen.
        var a = b.Angle * Math.PI / 180;
        var c = Math.Cos(a); var s = Math.Sin(a);
        Point P(double x, double y) => ToScreen(new Point(
            b.Middle.X + x * c - y * s, b.Middle.Y + x * s + y * c));
        var hw = b.Width / 2; var hh = b.Height / 2;
        // Unrotated order is top-left, top-right, bottom-right, bottom-left. TurnHandle relies on
        // the first two being the top edge.
        return new[] { P(-hw, -hh), P(hw, -hh), P(hw, hh), P(-hw, hh) };
    }

    private Geometry Outline(Box b)
    {
        var c = Corners(b);
        var g = new StreamGeometry();
        using (var x = g.Open()) { x.BeginFigure(c[0], false, true); x.LineTo(c[1], true, false);
            x.LineTo(c[2], true, false); x.LineTo(c[3], true, false); }
        g.Freeze();
        return g;
    }

    private Point[] Handles(Box b) => Corners(b);

    // the rotate handle sits off the top edge middle, pushed outward from the box middle
    private (Point mid, Point tip) TurnHandle(Box b)
    {
        var c = Corners(b);
        var mid = new Point((c[0].X + c[1].X) / 2, (c[0].Y + c[1].Y) / 2);
        var center = ToScreen(b.Middle);
        var d = mid - center;
        // A box too small to give a direction falls back to straight up, so Normalize never
        // divides by zero.
        if (d.Length < 1) d = new Vector(0, -1);
        d.Normalize();
        return (mid, mid + d * 24);
    }

    // whether a screen point lies inside the box (through the rotation)
    private bool Inside(Box b, Point p)
    {
        var m = ToScreen(b.Middle);
        // Turns the point back by the box angle into the box's own axes, then checks it against
        // half the box size at screen scale.
        var a = -b.Angle * Math.PI / 180;
        double dx = p.X - m.X, dy = p.Y - m.Y;
        double lx = dx * Math.Cos(a) - dy * Math.Sin(a);
        double ly = dx * Math.Sin(a) + dy * Math.Cos(a);
        return Math.Abs(lx) <= b.Width * Scale / 2 && Math.Abs(ly) <= b.Height * Scale / 2;
    }

    /// <summary>
    /// Must be set before dragging works; without it every press drops back to no drag.
    /// </summary>
    public void PoseSource(Func<string, Pose> poseOf) => _poseOf = poseOf;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        // Colour mode lasts for one click, whether or not the click lands on the frame.
        if (PickingColour)
        {
            PickingColour = false;
            Cursor = null;
            // sample the composed frame itself, so what drops in is what's on screen
            if (_bmp != null && _shown.Contains(p))
            {
                // Screen to stage pixel: with left 100 and Scale 0.5, a click at x 300 gives pixel
                // 400. The result is clamped to the bitmap.
                int x = (int)Math.Clamp((p.X - _shown.Left) / Scale, 0, _pw - 1);
                int y = (int)Math.Clamp((p.Y - _shown.Top) / Scale, 0, _ph - 1);
                var px = new byte[4];
                // Bgr32 stores blue, green, red and an unused byte, so colour is rebuilt from
                // bytes 2, 1 and 0.
                _bmp.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);   // BGRx
                ColourPicked?.Invoke(Color.FromRgb(px[2], px[1], px[0]));
            }
            e.Handled = true;
            return;
        }
        _down = p;
        // A fresh key per press, so a host can treat all Posed events of one drag as a single
        // edit.
        _key = "stage " + Guid.NewGuid().ToString("N");
        var sel = SelectedId is { } sid ? _boxes.FirstOrDefault(b => b.Id == sid) : null;

        // turn handle first, then resize handles, then the box itself
        if (sel != null && (TurnHandle(sel).tip - p).Length <= 9) _drag = DragKind.Turn;
        else if (sel != null && Handles(sel).Any(h => (h - p).Length <= 8)) _drag = DragKind.Size;
        else
        {
            // The selected box keeps priority even under others. Otherwise the last box in the
            // list that contains the point wins, as it is treated as topmost.
            var pick = sel != null && Inside(sel, p)
                ? sel
                : _boxes.Reverse().FirstOrDefault(b => Inside(b, p));
            // Picked fires only on a change, including null when empty space is clicked.
            if (pick?.Id != SelectedId) { SelectedId = pick?.Id; Picked?.Invoke(pick?.Id); }
            sel = pick;
            _drag = pick != null ? DragKind.Move : DragKind.None;
        }
        if (_drag != DragKind.None && sel is { } chosen)
        {
            var pose = _poseOf?.Invoke(chosen.Id);
            // Capturing the mouse keeps moves and the release arriving even outside the control.
            if (pose != null) { _start = chosen; _startPose = pose; CaptureMouse(); }
            else _drag = DragKind.None;
        }
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // With no drag, only hover and cursor are updated.
        if (_drag == DragKind.None || _start == null || _startPose == null)
        {
            var under = _boxes.Reverse().FirstOrDefault(b => Inside(b, p))?.Id;
            if (under != _hoverId) { _hoverId = under; InvalidateVisual(); }
            // cursor shows what a drag would do
            var sel = SelectedId is { } sid ? _boxes.FirstOrDefault(b => b.Id == sid) : null;
            Cursor = PickingColour ? Cursors.Cross
                : sel != null && ((TurnHandle(sel).tip - p).Length <= 9 || Handles(sel).Any(h => (h - p).Length <= 8)) ? Cursors.Hand
                : sel != null && Inside(sel, p) ? Cursors.SizeAll
                : null;
            return;
        }
        var c = ToScreen(_start.Middle);
        var next = _startPose;
        _guideX = _guideY = false;
        switch (_drag)
        {
            case DragKind.Move:
            {
                // Pose X and Y are fractions of the frame. Dragging 96 px across a 960 px wide
                // frame adds 0.1.
                double x = _startPose.X + (p.X - _down.X) / _shown.Width;
                double y = _startPose.Y + (p.Y - _down.Y) / _shown.Height;
                // snap to the centre lines when near, unless alt's held
                if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                {
                    // Snaps within 6 screen px: on a 960 px frame, 0.505 is 4.8 px off centre, so
                    // it becomes 0.5.
                    if (Math.Abs(x - 0.5) * _shown.Width < 6) { x = 0.5; _guideX = true; }
                    if (Math.Abs(y - 0.5) * _shown.Height < 6) { y = 0.5; _guideY = true; }
                }
                next = _startPose with { X = x, Y = y };
                break;
            }
            case DragKind.Size:
            {
                // Scale follows the change in distance from the middle. Pressing 100 px out and
                // moving to 150 px multiplies the scale by 1.5, clamped to 0.02..10. The floor of
                // 1 avoids dividing by zero.
                double before = Math.Max(1, (_down - c).Length);
                double now = (p - c).Length;
                double s = Math.Clamp(_startPose.Scale * now / before, 0.02, 10);
                // a hairline to 100% makes snapping back exact
                if (Math.Abs(s - 1) < 0.03 && (Keyboard.Modifiers & ModifierKeys.Alt) == 0) s = 1;
                next = _startPose with { Scale = s };
                break;
            }
            case DragKind.Turn:
            {
                // The change in angle of the mouse about the box middle, taken between press and
                // now.
                double a0 = Math.Atan2(_down.Y - c.Y, _down.X - c.X);
                double a1 = Math.Atan2(p.Y - c.Y, p.X - c.X);
                double deg = _startPose.Angle + (a1 - a0) * 180 / Math.PI;
                // Wraps into -180..180: 190 becomes -170, and -190 becomes 170.
                deg = (deg % 360 + 540) % 360 - 180;
                // snap to 15 degree steps with shift, to zero when nearly there
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) deg = Math.Round(deg / 15) * 15;
                else if (Math.Abs(deg) < 3) deg = 0;
                next = _startPose with { Angle = deg };
                break;
            }
        }
        // drag visual: everything else from the overlay, own box as if already there
        double ratio = next.Scale / Math.Max(1e-6, _startPose.Scale);
        _boxes = _boxes.Select(b => b.Id != _start.Id ? b : b with
        {
            Middle = new Point(_start.Middle.X + (next.X - _startPose.X) * _pw,
                _start.Middle.Y + (next.Y - _startPose.Y) * _ph),
            Width = _start.Width * ratio, Height = _start.Height * ratio, Angle = next.Angle,
        }).ToList();
        InvalidateVisual();
        Posed?.Invoke(_start.Id, next, _key);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Ending a drag raises no event; the last Posed already carried the final pose.
        if (_drag == DragKind.None) return;
        _drag = DragKind.None;
        _guideX = _guideY = false;
        ReleaseMouseCapture();
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Leaving the control clears any hover outline.
        if (_hoverId == null) return;
        _hoverId = null;
        InvalidateVisual();
    }

    private enum DragKind { None, Move, Size, Turn }
}
