/*
 * Draws a picture inside a paper-shaped frame on a canvas and turns mouse input into framing
 * changes. Show stores the picture, paper aspect, look, centre and zoom, then calls Layout. Layout
 * works out the frame rectangle, places the picture and overlays, and records the screen scale
 * that dragging needs. In Crop, dragging and the wheel change the shared centre and zoom and
 * report them through Framed. Ctrl+wheel only raises Rotate, and place mode reports frame
 * fractions through Pointed. CropRect is static, so callers without a view use the same crop
 * numbers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace CalvaVex;

// Shows the picture at the size it will print, with whatever the margin choice does to it shown in the
// place it will land: whole-with-a-border, or covered-and-cropped.
sealed class FramingView : Border
{
	readonly Canvas _canvas;
	readonly Image _image = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
	readonly Rectangle _paper = new() { Fill = Brushes.White, IsHitTestVisible = false };
	readonly Rectangle[] _shade = Enumerable.Range(0, 4).Select(_ => new Rectangle
	{
		Fill = new SolidColorBrush(Color.FromArgb(180, 16, 16, 16)), IsHitTestVisible = false,
	}).ToArray();
	readonly Rectangle _outline = new() { Stroke = Brushes.White, StrokeThickness = 1.5, IsHitTestVisible = false };
	readonly Path _thirds = new()
	{
		Stroke = new SolidColorBrush(Color.FromArgb(112, 255, 255, 255)), StrokeThickness = 1,
		IsHitTestVisible = false,
	};
	readonly TextBlock _hint = new() { Foreground = new SolidColorBrush(Color.FromRgb(187, 187, 187)), FontSize = 11, IsHitTestVisible = false };

	readonly Path _guideBands = new()
	{
		Fill = new SolidColorBrush(Color.FromArgb(64, 76, 194, 110)), IsHitTestVisible = false,
	};
	readonly Path _guideEyes = new()
	{
		Fill = new SolidColorBrush(Color.FromArgb(64, 58, 155, 245)), IsHitTestVisible = false,
	};
	readonly Path _guideLines = new()
	{
		Stroke = new SolidColorBrush(Color.FromRgb(76, 226, 126)), StrokeThickness = 1.5,
		IsHitTestVisible = false,
	};
	IdGuide? _idGuide;
	public IdGuide? Guide
	{
		get => _idGuide;
		// The setter lays out at once so the bands follow the current frame.
		set { _idGuide = value; Layout(); }
	}
	readonly Image _finished = new() { Stretch = Stretch.Fill, IsHitTestVisible = false, Visibility = Visibility.Hidden };
	/// <summary>
	/// The frame rectangle in canvas coordinates from the last Layout, read by FrameFraction and
	/// SetFinished; it is all zeros until Layout first gets a picture and a large enough canvas.
	/// </summary>
	Rect _frame;

	public event Action<Point, double> Framed;

	// Turns the guide's fractions of the paper into bands, a chin line and head outlines on the frame.
	void DrawGuide(Rect f)
	{
		// Maps a fraction of paper height to a canvas y; with the frame at y 10 and 200 high, 0.25
		// gives 60.
		double Y(double frac) => f.Y + f.Height * frac;
		var g = _idGuide;
		foreach (var p in new[] { _guideBands, _guideEyes, _guideLines })
			p.Visibility = g == null || _bmp == null ? Visibility.Hidden : Visibility.Visible;
		if (g == null) return;
		double cx = f.X + f.Width / 2;
		// The head band spans every top-of-head position from HeadMax to HeadMin above the chin;
		// with Chin 0.8, HeadMax 0.6 and HeadMin 0.5 it runs from 0.2 to 0.3 of the height.
		_guideBands.Data = new RectangleGeometry(new Rect(f.X, Y(g.Chin - g.HeadMax), f.Width, f.Height * (g.HeadMax - g.HeadMin)));
		_guideEyes.Data = new RectangleGeometry(new Rect(f.X, Y(g.EyesTop), f.Width, f.Height * (g.EyesBottom - g.EyesTop)));
		var lines = new GeometryGroup();
		lines.Children.Add(new LineGeometry(new Point(f.X, Y(g.Chin)), new Point(f.Right, Y(g.Chin))));
		foreach (double frac in new[] { g.HeadMin, g.HeadMax })
		{
			// Each outline is as tall as its head fraction and 0.74 times as wide, centred half
			// its height above the chin so its bottom touches the chin line.
			double h = f.Height * frac, w = h * 0.74;
			lines.Children.Add(new EllipseGeometry(new Point(cx, Y(g.Chin) - h / 2), w / 2, h / 2));
		}
		_guideLines.Data = lines;
		_guideLines.StrokeDashArray = new DoubleCollection { 4, 3 };
	}

	public bool PlaceMode { get; set; }

	public event Action<Point> Pointed;
	public void SetFinished(BitmapSource b)
	{
		_finished.Source = b;
		// The print stays hidden while a drag is in progress, so the moving picture is what shows.
		_finished.Visibility = b == null || _dragFrom != null ? Visibility.Hidden : Visibility.Visible;
		Place(_finished, _frame);
	}

	/// <summary>
	/// Gives 0 to 1 inside the frame and values beyond that outside it; Math.Max keeps the
	/// zero-sized frame before the first Layout from dividing by zero.
	/// </summary>
	Point FrameFraction(Point p) => new(
		(p.X - _frame.X) / Math.Max(1, _frame.Width),
		(p.Y - _frame.Y) / Math.Max(1, _frame.Height));
	public event Action<int> Rotate;
	readonly TextBlock _empty = new() { Foreground = Brushes.Gray, Text = "Select a picture in the list to see it here", IsHitTestVisible = false };

	public FramingView()
	{
		_canvas = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
		Background = new SolidColorBrush(Color.FromRgb(26, 26, 26));
		BorderBrush = ToolUi.Line;
		BorderThickness = new Thickness(1);
		Child = _canvas;
		// Children are added in drawing order: paper under the picture, then shading and thirds,
		// the finished print, the guides, and outline, hint and empty text on top.
		_canvas.Children.Add(_paper);
		_canvas.Children.Add(_image);
		foreach (var r in _shade) _canvas.Children.Add(r);
		_canvas.Children.Add(_thirds);
		_canvas.Children.Add(_finished);
		_canvas.Children.Add(_guideBands);
		_canvas.Children.Add(_guideEyes);
		_canvas.Children.Add(_guideLines);
		_canvas.Children.Add(_outline);
		_canvas.Children.Add(_hint);
		_canvas.Children.Add(_empty);
		RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
		_canvas.SizeChanged += (_, _) => Layout();
		_canvas.MouseLeftButtonDown += (_, e) =>
		{
			// In place mode a click puts a piece of text where it was made. Leaving it while dragging around
			// would strand the text wherever the last drag ended, which is not what anyone meant.
			if (PlaceMode && _bmp != null)
			{ _placing = true; _canvas.CaptureMouse(); Pointed?.Invoke(FrameFraction(e.GetPosition(_canvas))); return; }
			// Only Crop has a position to drag; the other looks ignore plain clicks.
			if (_look != FramingView.Look.Crop || _bmp == null) return;
			// Double-click puts it back where it started. Watching for two single clicks would also fire when
			// someone is quickly reselecting, which is worse than a reset they did not want.
			if (e.ClickCount == 2) { _center = new(0.5, 0.5); _zoom = 1; Layout(); Framed?.Invoke(_center, _zoom); return; }
			_dragFrom = e.GetPosition(_canvas);
			// The picture being dragged has to be the thing that moves, so the finished print is hidden meanwhile.
			_finished.Visibility = Visibility.Hidden;
			_canvas.CaptureMouse();
			Cursor = Cursors.SizeAll;
		};
		_canvas.MouseMove += (_, e) =>
		{
			if (_placing) { Pointed?.Invoke(FrameFraction(e.GetPosition(_canvas))); return; }
			// _scale is zero until Layout has run, and dividing by it would send the centre to
			// infinity.
			if (_dragFrom == null || _scale <= 0 || _bmp == null) return;
			var now = e.GetPosition(_canvas);
			// Screen pixels to picture pixels to frame-fraction.
			_center = new Point(_center.X - (now.X - _dragFrom.Value.X) / (_bmp.PixelWidth * _scale),
				_center.Y - (now.Y - _dragFrom.Value.Y) / (_bmp.PixelHeight * _scale));
			// Resetting the start point makes each move count only the distance since the last
			// event.
			_dragFrom = now;
			Layout();
		};
		_canvas.MouseLeftButtonUp += (_, _) => EndDrag();
		_canvas.LostMouseCapture += (_, _) => EndDrag();
		_canvas.MouseWheel += (_, e) =>
		{
			if (_bmp == null) return;
			// Ctrl+wheel rotates. Left unmodified the wheel zooms, because that is what pictures do everywhere else.
			if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{ Rotate?.Invoke(e.Delta > 0 ? 1 : -1); e.Handled = true; return; }
			if (_look != FramingView.Look.Crop) return;
			// One notch of 120 multiplies zoom by 1.12, two notches out divide by about 1.254, and
			// the setter clamps to MinZoom..10 and lays out again.
			Zoom = _zoom * Math.Pow(1.12, e.Delta / 120.0);
			Framed?.Invoke(_center, _zoom);
			e.Handled = true;
		};
		Cursor = Cursors.Arrow;
	}
	void EndDrag()
	{
		// Ending a placement only releases capture; Framed is not raised because the framing did
		// not change.
		if (_placing) { _placing = false; _canvas.ReleaseMouseCapture(); return; }
		if (_dragFrom == null) return;
		_dragFrom = null;
		_canvas.ReleaseMouseCapture();
		Cursor = _look == FramingView.Look.Crop ? Cursors.Hand : Cursors.Arrow;
		Framed?.Invoke(_center, _zoom);
	}

	double _zoom = 1;
	public double Zoom
	{
		get => _zoom;
		set { _zoom = Math.Clamp(value, MinZoom, 10); Layout(); }
	}
	public Point Center => _center;
	/// <summary>
	/// With no picture the picture aspect is taken as 1.
	/// </summary>
	public double MinZoom => MinZoomFor((double?)_bmp?.PixelWidth / _bmp?.PixelHeight ?? 1, _aspect);
	// Zoom 1 is the crop that just covers the frame. Going below that is asking to leave white on all four
	// sides, so the limit is the same crop ratio with the variable flipped.
	public static double MinZoomFor(double pictureAspect, double frameAspect) => pictureAspect > frameAspect
		? frameAspect / pictureAspect
		: pictureAspect / frameAspect;

	double _aspect = 1.5;          // paper width ÷ height
	BitmapSource _bmp;
	double _scale;                 // screen pixels per picture pixel, for dragging
	Look _look = Look.Whole;
	Point _center = new(0.5, 0.5);
	Point? _dragFrom;
	bool _placing;

	public void Show(BitmapSource bmp, double aspect, Look look, Point center, double zoom)
	{
		// A non-positive aspect becomes 1. Picture and aspect are stored before the zoom clamp
		// because MinZoom reads both.
		_bmp = bmp; _aspect = aspect > 0 ? aspect : 1; _look = look; _center = center; _bmp = bmp;
		// The field is set directly rather than through Zoom, so Layout runs once, below.
		_zoom = Math.Clamp(zoom, MinZoom, 10);
		_image.Source = bmp;
		Cursor = look == FramingView.Look.Crop ? Cursors.Hand : Cursors.Arrow;
		Layout();
	}

	// The part of the picture that the paper will actually show, as fractions, and where it could sit to do
	// that. Zoom and center are ignored for the two non-crop looks by the calling code; this is the one place
	// the numbers live so the preview and any non-UI caller cannot disagree.
	public static Rect CropRect(double pictureAspect, double frameAspect, Point center, double zoom, out Point clamped)
	{
		// A picture wider than the frame loses some of its width; a taller one some of its height.
		// Width is fraction of the picture, height separately: do not reduce this to one number.
		double w = 1, h = 1;
		if (pictureAspect > frameAspect) w = frameAspect / pictureAspect; else h = pictureAspect / frameAspect;
		zoom = Math.Max(Math.Min(w, h), zoom);          // never out past white; the smallest zoom that avoids it
		// Picture aspect 2 in a 1.5 frame gives w 0.75, h 1. At zoom 1 the crop is 0.75 wide and
		// full height. At the minimum zoom 0.75 it is 1 wide and 1.33 high, so white shows above
		// and below.
		w /= zoom; h /= zoom;
		// A crop at least as large as the picture has no off-centre position: there is only the centre.
		double cx = w >= 1 ? 0.5 : Math.Clamp(center.X, w / 2, 1 - w / 2);
		double cy = h >= 1 ? 0.5 : Math.Clamp(center.Y, h / 2, 1 - h / 2);
		clamped = new Point(cx, cy);
		// The rectangle is in fractions of the picture and reaches past 0 or 1 when zoomed out
		// below 1.
		return new Rect(cx - w / 2, cy - h / 2, w, h);
	}

	void Layout()
	{
		double W = _canvas.ActualWidth, H = _canvas.ActualHeight;
		_empty.Visibility = _bmp == null ? Visibility.Visible : Visibility.Hidden;
		Canvas.SetLeft(_empty, 12); Canvas.SetTop(_empty, 10);
		foreach (UIElement e in new UIElement[] { _image, _paper, _outline, _thirds, _hint, }.Concat(_shade))
			e.Visibility = _bmp == null ? Visibility.Hidden : Visibility.Visible;
		// On a missing picture or a canvas under 20 pixels the overlays keep their last positions.
		if (_bmp == null || W < 20 || H < 20) return;

		double pw = _bmp.PixelWidth, ph = _bmp.PixelHeight, picA = pw / ph;
		// 'Frame' is the part that will be printed; every look uses the paper's shape.
		double frameA = _look != FramingView.Look.Whole ? _aspect : _aspect;

		double margin = _look == FramingView.Look.Crop ? 34 : 14;   // room to drag readily without running out
		// 14 pixels at the bottom are kept for the hint. An 800 by 600 canvas in Crop with aspect
		// 1.5 gives a 732 by 488 frame at (34, 49).
		double availW = W - 2 * margin, availH = H - 2 * margin - 14;
		double fw = Math.Min(availW, availH * frameA), fh = fw / frameA;
		double fx = (W - fw) / 2, fy = (H - 14 - fh) / 2;          // above the hint line

		var frame = new Rect(fx, fy, fw, fh);
		_frame = frame;
		Place(_finished, frame);
		DrawGuide(frame);
		Place(_outline, frame);
		_paper.Visibility = _look == FramingView.Look.Whole ? Visibility.Hidden : Visibility.Visible;
		Place(_paper, frame);          // only for Crop and Border, and the picture covers it there

		switch (_look)
		{
			case FramingView.Look.Crop:
			{
				// The clamped centre is written back, so dragging past an edge does not build up
				// an offset the user must drag back through.
				var crop = CropRect(picA, frameA, _center, _zoom, out _center);
				// Frame width over crop width in picture pixels; the picture is then shifted so
				// the crop's top-left corner lands on the frame's.
				_scale = fw / (crop.Width * pw);
				Place(_image, new Rect(fx - crop.X * pw * _scale, fy - crop.Y * ph * _scale, pw * _scale, ph * _scale));
				break;
			}
			case FramingView.Look.Border:
				// Scaled to fit inside the frame, centred, with the paper showing all round it.
				_scale = Math.Min(fw / pw, fh / ph);
				Place(_image, new Rect(fx + (fw - pw * _scale) / 2, fy + (fh - ph * _scale) / 2, pw * _scale, ph * _scale));
				break;
			default:        // the whole picture at the frame's size
				// The picture is stretched to the frame exactly; the scale is taken from width
				// alone.
				_scale = fw / pw;
				Place(_image, frame);
				break;
		}

		// Shade what will be cut off. Only meaningful when cropping; for the other looks nothing is cut off
		// beyond what already shows as white around the frame.
		bool cropping = _look == FramingView.Look.Crop;
		// Top and bottom shades span the full width; the side ones only the frame's height, so the
		// four never overlap.
		Place(_shade[0], new Rect(0, 0, W, Math.Max(0, fy)));
		Place(_shade[1], new Rect(0, fy + fh, W, Math.Max(0, H - fy - fh)));
		Place(_shade[2], new Rect(0, fy, Math.Max(0, fx), fh));
		Place(_shade[3], new Rect(fx + fw, fy, Math.Max(0, W - fx - fw), fh));
		foreach (var r in _shade) r.Visibility = cropping ? Visibility.Visible : Visibility.Hidden;

		var thirds = new GeometryGroup();
		// Draws lines at one and two thirds in each direction.
		for (int i = 1; i < 3; i++)
		{
			thirds.Children.Add(new LineGeometry(new Point(fx + fw * i / 3, fy), new Point(fx + fw * i / 3, fy + fh)));
			thirds.Children.Add(new LineGeometry(new Point(fx, fy + fh * i / 3), new Point(fx + fw, fy + fh * i / 3)));
		}
		_thirds.Data = thirds;
		_thirds.Visibility = cropping ? Visibility.Visible : Visibility.Hidden;

		// Place mode's hint wins over the guide's, and the guide's over the look's.
		_hint.Text = PlaceMode ? "Click or drag to place the selected text"
			: _idGuide != null
				? "Move and zoom so the chin is on the green line, the top of the head in the green band, the eyes in the blue band"
				: _look switch
				{
					FramingView.Look.Crop => "Drag to choose what's in the frame · wheel zooms (out for white edges) · Ctrl+wheel rotates · double-click centres",
					FramingView.Look.Border => "The whole picture fits, with white around it",
					_ => "The whole picture, at the new size",
				};
		Canvas.SetLeft(_hint, 8); Canvas.SetTop(_hint, H - 18);
	}

	/// <summary>
	/// Negative sizes, as from a canvas smaller than the margins, become zero because WPF rejects
	/// negative Width and Height.
	/// </summary>
	static void Place(FrameworkElement e, Rect r) { Canvas.SetLeft(e, r.X); Canvas.SetTop(e, r.Y); e.Width = Math.Max(0, r.Width); e.Height = Math.Max(0, r.Height); }

	public enum Look { Crop, Border, Whole }
}
