/*
 * Shows a bitmap on a canvas under a crop band kept as a rectangle in fractions of the picture,
 * dims everything outside it, and draws a thirds grid and eight handles. A left-button press
 * chooses a move, new-band or resize drag from where it lands. Each pointer move rebuilds the band
 * through CropMath from the press values and raises Cropped. Capture loss ends the drag.
 * Right-drag pans by shifting band and view together, while the wheel only raises Zoom or Rotate.
 * Draw recomputes the picture's screen rectangle from zoom and _lookAt and places every overlay
 * from it and the band, so it must follow any change to either.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVex;

// Cropper. Drag the rubber band: corner drags resize (the opposite corner and side stay
// put), an edge drag moves that side alone, dragging the picture inside moves the band,
// dragging outside it draws a new one. The chosen aspect holds through every change.
// No apply button: the band is the choice, reported as it changes (Cropped).
internal sealed class CropView : Border
{
    // Corners and side midpoints, each bearing a grab handle of its own.
    private static readonly string[] HandleEdges = ["TL", "T", "TR", "R", "BR", "B", "BL", "L"];

    /// <summary>
    /// HandleSize is the side of each handle square in canvas pixels; Grab is how close, in canvas
    /// pixels, the pointer must be to a side for EdgesAt to report it.
    /// </summary>
    private const double HandleSize = 11, Grab = 12;

    // How far the picture may be zoomed in.
    public const double MaxView = 8.0;

    private readonly Canvas _canvas;
    private readonly Image _image;
    private readonly System.Windows.Shapes.Path _dim, _thirds;
    private readonly System.Windows.Shapes.Rectangle _outline;
    private readonly System.Windows.Shapes.Rectangle[] _handles;
    private readonly TextBlock _hint;

    /// <summary>
    /// In canvas pixels; when zoomed it can reach past the canvas, which clips it.
    /// </summary>
    private Rect _img;            // where the picture sits on the canvas
    private Rect _box;            // the chosen area, normalized
    /// <summary>
    /// Band and pointer fraction at the press; every move is computed from these rather than from
    /// the previous move.
    /// </summary>
    private Rect _start;
    private Point _from;
    /// <summary>
    /// A handle string is the edge letters from EdgesAt, such as "T" or "BR".
    /// </summary>
    private string? _drag;        // null, "move", "new", or the handles being pulled
    private double _view = 1;     // picture zoom; 1 shows it whole
    /// <summary>
    /// At _view 1 only (0.5, 0.5) keeps the whole picture centred; ResetView and ZoomPicture
    /// restore it.
    /// </summary>
    private Point _lookAt = new(0.5, 0.5);   // normalized picture point shown at the canvas centre
    private Point? _panFrom;      // right-drag pan: last pointer position on the canvas

    public string Hint { set => _hint.Text = value; }
    public double? Ratio { get; set; }    // width/height the band holds to; null = free
    public int Turn { get; set; }         // the frame's turn, applied to what's shown
    public bool Flip { get; set; }
    public double? Aspect { get; set; }   // true width/height of what's shown, beyond the pixels

    public event Action<Rect>? Cropped;
    public event Action<int>? Zoom;       // wheel: picture zoom, ticks either way
    public event Action<int>? Rotate;     // ctrl+wheel: quarter turns, ticks either way

    public CropView()
    {
        _canvas = new()
        {
            ClipToBounds = true,
            Background = Brushes.Transparent,    // without a brush the canvas is not hit-testable
        };
        _image = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
        _dim = new()
        {
            Fill = new SolidColorBrush(Color.FromArgb(168, 0, 0, 0)),
            IsHitTestVisible = false,
        };
        _thirds = new()
        {
            Stroke = new SolidColorBrush(Color.FromArgb(112, 255, 255, 255)),
            StrokeThickness = 1,
            IsHitTestVisible = false,
        };
        _outline = new()
        {
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            IsHitTestVisible = false,
        };
        // One handle per HandleEdges entry, in the same order; Draw pairs them by index.
        _handles = [.. HandleEdges.Select(_ => new System.Windows.Shapes.Rectangle
        {
            Width = HandleSize, Height = HandleSize,
            Fill = Brushes.White,
            Stroke = Brushes.Black,
            StrokeThickness = 1,
            IsHitTestVisible = false,
        })];
        _hint = new()
        {
            Text = "Drag the corners or sides · drag inside to move · drag outside for a new box"
                 + " · wheel zooms the picture · right-drag moves the picture · Ctrl+wheel rotates",
            Foreground = new SolidColorBrush(Color.FromRgb(0xBB, 0xBB, 0xBB)),
            FontSize = 11,
            IsHitTestVisible = false,
        };
        _box = CropMath.Whole;

        Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));
        BorderBrush = ToolUi.Line;
        BorderThickness = new(1);
        Child = _canvas;

        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        // Child order is drawing order: picture at the bottom, then dim, grid, outline, handles,
        // and the hint on top.
        foreach (var element in new UIElement[] { _image, _dim, _thirds, _outline }
                                      .Concat(_handles).Append(_hint))
            _canvas.Children.Add(element);

        _canvas.SizeChanged += (_, _) => Draw();
        // Clicks count only while a picture is shown.
        _canvas.MouseLeftButtonDown += (_, e) =>
        {
            if (_image.Source is null) return;
            var at = e.GetPosition(_canvas);
            // EdgesAt works in canvas pixels, while the drag itself is kept in picture fractions.
            PointerDown(Fraction(at), EdgesAt(at));
            // Capture keeps moves and the release arriving when the pointer leaves the canvas.
            _canvas.CaptureMouse();
        };
        _canvas.MouseMove += (_, e) =>
        {
            var at = e.GetPosition(_canvas);
            // A pan takes precedence over hover and drag, and receives only the step since the
            // previous move event.
            if (_panFrom is { } from) { _panFrom = at; Pan(at - from); }
            else if (_drag is null) Cursor = CursorFor(at);
            else PointerMove(Fraction(at));
        };
        _canvas.MouseLeftButtonUp += (_, _) => _canvas.ReleaseMouseCapture();
        // Capture loss ends both a pan and a left drag, whether it follows a button release or
        // capture is taken away.
        _canvas.LostMouseCapture += (_, _) => { _panFrom = null; PointerUp(); };

        _canvas.MouseRightButtonDown += (_, e) =>
        {
            // Panning needs a picture zoomed beyond whole (with a small tolerance) and no left
            // drag in progress.
            if (_image.Source is null || _drag is not null || _view <= 1.001) return;
            _panFrom = e.GetPosition(_canvas);
            _canvas.CaptureMouse();
        };
        _canvas.MouseRightButtonUp += (_, _) =>
        {
            if (_panFrom is not null) _canvas.ReleaseMouseCapture();
        };

        _canvas.MouseWheel += (_, e) =>
        {
            if (_image.Source is null) return;
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                Zoom?.Invoke(e.Delta > 0 ? +1 : -1);
                e.Handled = Zoom is not null;   // unhandled leaves the wheel to the parent
            }
            else
            {
                Rotate?.Invoke(e.Delta > 0 ? +1 : -1);
                e.Handled = true;
            }
        };
    }

    public void Show(BitmapSource bmp, Rect box)
    {
        _image.Source = bmp;
        // During a drag the band under the pointer wins over the incoming box; only the picture is
        // replaced.
        if (_drag is null) _box = box;
        Draw();
    }

    public double View => _view;

    public event Action? ViewChanged;

    // Returns the picture to whole, centred.
    public void ResetView()
    {
        // Already whole means no redraw and no ViewChanged.
        if (_view != 1.0)
        {
            _view = 1.0;
            _lookAt = new(0.5, 0.5);
            Draw();
            ViewChanged?.Invoke();
        }
    }

    /// <summary>
    /// Zooms the picture about the band's centre, scaling the band with it so that
    /// what it holds stays on screen.
    /// </summary>
    public void ZoomPicture(double zoom)
    {
        // step is the zoom ratio; sized is the factor by which the band shrinks in picture
        // fractions so its screen size stays the same. It is capped so the band never grows past
        // the whole picture. Example: box 0.5×0.4, zoom 1 to 2 gives step 2 and sized min(0.5, 2,
        // 2.5) = 0.5, so 0.25×0.2. Box 0.8×0.6, zoom 2 to 1 gives sized min(2, 1.25, 1.67) = 1.25,
        // so 1.0×0.75.
        zoom = Math.Clamp(zoom, 1, MaxView);
        var step = zoom / _view;
        var sized = Math.Min(1 / step, Math.Min(1 / _box.Width, 1 / _box.Height));

        // Refusals still report (with nothing changed), so the VM sees which way we stopped.
        if (_image.Source is null || Math.Abs(step - 1) < 0.0005 || step > 1
            && Math.Min(_box.Width, _box.Height) * sized < CropMath.Min)
        {
            ViewChanged?.Invoke();
            return;
        }

        var old = Centre(_box);
        // The band is scaled about its old centre: the corner is the centre minus half the scaled
        // size.
        _box = CropMath.Move(new(old.X - _box.Width * sized / 2, old.Y - _box.Height * sized / 2,
            _box.Width * sized, _box.Height * sized), default);
        var now = Centre(_box);
        // Keeps the band's centre at the same screen spot. Its offset from _lookAt, in picture
        // fractions, shrinks by step because the picture grows by step. At zoom 1 the view
        // recentres instead.
        _lookAt = zoom <= 1.001
            ? new(0.5, 0.5)
            : new(now.X - (old.X - _lookAt.X) / step, now.Y - (old.Y - _lookAt.Y) / step);

        _view = zoom;
        Draw();
        Cropped?.Invoke(_box);
        ViewChanged?.Invoke();
    }

    private void Pan(Vector d)
    {
        var before = _box;

        // The band moves against the drag, in fractions of the picture, and the view follows it.
        _box = CropMath.Move(_box, new(-d.X / Math.Max(1, _img.Width), -d.Y / Math.Max(1, _img.Height)));
        // The view shifts by however far the band actually moved, so band and view stay locked
        // together.
        _lookAt += _box.TopLeft - before.TopLeft;
        Draw();
        Cropped?.Invoke(_box);
    }

    private static Point Centre(Rect r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>
    /// Canvas point to picture fractions; points off the picture give values below 0 or above 1.
    /// </summary>
    private Point Fraction(Point p) => new((p.X - _img.X) / Math.Max(1, _img.Width),
                                           (p.Y - _img.Y) / Math.Max(1, _img.Height));

    private Rect OnScreen => new(_img.X + _box.X * _img.Width, _img.Y + _box.Y * _img.Height,
                                 _box.Width * _img.Width, _box.Height * _img.Height);

    // Which sides the cursor is near, if it is near the band at all; empty means the
    // interior or beyond the band.
    private string EdgesAt(Point p)
    {
        var r = OnScreen;
        // More than Grab beyond the band's rectangle on any side counts as no side at all.
        if (p.X < r.Left - Grab || p.X > r.Right + Grab
            || p.Y < r.Top - Grab || p.Y > r.Bottom + Grab) return "";
        var dt = Math.Abs(p.Y - r.Top);
        var db = Math.Abs(p.Y - r.Bottom);
        var dl = Math.Abs(p.X - r.Left);
        var dr = Math.Abs(p.X - r.Right);
        // The nearer of top and bottom, and of left and right, wins, which decides a band narrower
        // than 2×Grab. Vertical comes first, so 5px from the top and 3px from the right gives
        // "TR", spelled as in HandleEdges.
        var v = Math.Min(dt, db) > Grab ? "" : dt < db ? "T" : "B";
        var h = Math.Min(dl, dr) > Grab ? "" : dl < dr ? "L" : "R";
        return v + h;
    }

    /// <summary>
    /// A band counts as whole when CropBox.From yields null for it.
    /// </summary>
    private static bool IsWhole(Rect r) => CropBox.From(r) is null;

    // A resize cursor over the band's sides, a move cursor inside it, a cross elsewhere.
    private Cursor CursorFor(Point p)
    {
        if (_image.Source is null) return Cursors.Arrow;
        return EdgesAt(p) switch
        {
            "L" or "R" => Cursors.SizeWE,
            "B" or "T" => Cursors.SizeNS,
            "TL" or "BR" => Cursors.SizeNWSE,
            "TR" or "BL" => Cursors.SizeNESW,
            _ => IsWhole(_box) || !OnScreen.Contains(p) ? Cursors.Cross : Cursors.SizeAll,
        };
    }

    private void PointerDown(Point at, string edges)
    {
        _from = at;
        _start = _box;
        // Sides come first. A press inside a band that isn't whole moves it. Anything else,
        // including any press on a whole band, starts a new one.
        _drag = edges.Length > 0 ? edges : !IsWhole(_box) && _box.Contains(at) ? "move" : "new";
    }

    private void PointerMove(Point at)
    {
        if (_drag is null) return;
        _box = _drag switch
        {
            "move" => CropMath.Move(_start, at - _from),
            "new" => CropMath.Draw(_from, at, Ratio) is { Width: >= CropMath.Min, Height: >= CropMath.Min } r
                ? r : _start,
            _ => CropMath.Resize(_start, _drag, at - _from, Ratio),
        };
        Draw();
        Cropped?.Invoke(_box);
    }

    private void PointerUp()
    {
        if (_drag is null) return;
        // Cleared before the final report, so Show may replace the band again.
        _drag = null;
        Cropped?.Invoke(_box);
    }

    private void Draw()
    {
        double w = _canvas.ActualWidth, h = _canvas.ActualHeight;
        // Every overlay follows the picture: all hidden when there is none.
        foreach (UIElement element in _canvas.Children)
            element.Visibility = _image.Source is null ? Visibility.Collapsed : Visibility.Visible;
        // A canvas under 60 pixels either way leaves the overlays where they were.
        if (_image.Source is not BitmapSource bmp || w < 60 || h < 60) return;

        // The picture fills the canvas with breathing room, so the handles sit clear of
        // the edge. The strip reserves the foot for the hint.
        const double inset = 28, strip = 14;

        // The picture is drawn turned, so its pixel shape is used rotated, then widened
        // by the declared aspect where there is one.
        double wx = Turn % 180 == 0 ? bmp.PixelWidth : bmp.PixelHeight;
        double wy = Turn % 180 == 0 ? bmp.PixelHeight : bmp.PixelWidth;
        // A declared aspect replaces the width, derived from the height.
        if (Aspect is { } a) wx = wy * a;
        // Example: canvas 800×600, bitmap 1920×1080, no turn, view 1: min(772/1920, 558/1080) ≈
        // 0.402, so the picture is drawn 772×434.
        double s = Math.Min((w - inset) / wx, (h - inset - strip) / wy) * _view;
        double iw = wx * s, ih = wy * s;
        // Puts the _lookAt point at the horizontal centre and at the middle of the area above the
        // strip.
        _img = new(w / 2 - _lookAt.X * iw, (h - strip) / 2 - _lookAt.Y * ih, iw, ih);

        Place(_image, _img);
        // Also called when a layout transform is still set, so returning to no turn and no flip
        // still passes through Turned.
        if (Turn != 0 || Flip || _image.LayoutTransform != Transform.Identity)
            VideoStage.Turned(_image, Turn, Flip, _img.Width, _img.Height);

        var r = OnScreen;
        // Exclude leaves the picture area minus the band, so only the outside is darkened.
        _dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(_img), new RectangleGeometry(r));
        Place(_outline, r);

        var grid = new GeometryGroup();
        // i = 1 and 2 give the two vertical and two horizontal lines at thirds.
        for (int i = 1; i < 3; i++)
        {
            grid.Children.Add(new LineGeometry(new(r.X + r.Width * i / 3, r.Y), new(r.X + r.Width * i / 3, r.Bottom)));
            grid.Children.Add(new LineGeometry(new(r.X, r.Y + r.Height * i / 3), new(r.Right, r.Y + r.Height * i / 3)));
        }
        _thirds.Data = grid;

        for (int i = 0; i < _handles.Length; i++)
        {
            var e = HandleEdges[i];
            // A letter places the handle on that side; without one it sits at the midpoint, so "T"
            // is centred horizontally on the top edge.
            Canvas.SetLeft(_handles[i], (e.Contains('L') ? r.Left : e.Contains('R') ? r.Right : r.X + r.Width / 2) - HandleSize / 2);
            Canvas.SetTop(_handles[i], (e.Contains('T') ? r.Top : e.Contains('B') ? r.Bottom : r.Y + r.Height / 2) - HandleSize / 2);
        }

        Canvas.SetLeft(_hint, 8);
        // Places the hint in the strip kept clear at the foot.
        Canvas.SetTop(_hint, h - 18);
    }

    private static void Place(FrameworkElement e, Rect r)
    {
        // Sizes and places an element exactly on a canvas rectangle.
        Canvas.SetLeft(e, r.X);
        Canvas.SetTop(e, r.Y);
        e.Width = r.Width;
        e.Height = r.Height;
    }
}
