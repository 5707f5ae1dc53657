/*
 * One tile on the main window's canvas, or the content of a PopOutWindow: a video played by LibVLC
 * (VideoPanel.Video.cs) or a picture (VideoPanel.Picture.cs). This part builds the tile: a title
 * badge on top, the picture area in the middle and a control row below. With AutoHideControls the
 * badge and the row float over the picture and hide a moment after the mouse stops, which is why
 * Layouts.Chrome is 62 (24 + 34 + the 2-wide border) with them and 4 without. Both kinds draw into
 * one Image: FitImage sizes it to the area (whole, filled, or at a forced shape) and the zoom
 * scales and moves it. Bounds are the panel's normal place on the canvas; a maximized panel fills
 * the canvas and goes back to them. Clicks, menus, full screen, closing and state changes reach
 * the main window through events, which MainWindow.OpenVideo wires.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CalvaVex;

/// <summary>One video or picture on the canvas, or in a window of its own.</summary>
internal sealed partial class VideoPanel : Border
{
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly Brush BarBrush = new SolidColorBrush(Color.FromArgb(0xE6, 0x25, 0x25, 0x26));
    private static readonly Brush StarBrush = new SolidColorBrush(Color.FromRgb(0xF5, 0xC5, 0x18));
    private static readonly Brush CastBrush = new SolidColorBrush(Color.FromRgb(0x4C, 0xC2, 0x6E));

    private readonly Grid _screen = new() { Background = Brushes.Black, ClipToBounds = true };
    private readonly Image _image = new()
    {
        Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Point(0.5, 0.5),
    };
    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _pan = new();
    private readonly DockPanel _title = new() { Height = 24, Background = BarBrush, LastChildFill = true };
    private readonly DockPanel _controls = new() { Height = 34, Background = BarBrush, LastChildFill = true };
    private readonly TextBlock _star = Glyph("\uE735", StarBrush), _castBadge = Glyph("\uE7F4", CastBrush);
    private readonly TextBlock _osd = Overlay(VerticalAlignment.Top), _details = Overlay(VerticalAlignment.Bottom);
    private readonly DispatcherTimer _osdTimer = new(), _hideTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };

    /// <summary>The place on the canvas the panel keeps while maximized, and returns to.</summary>
    private Rect _normal;
    private double _zoom = 1;
    private bool _autoHide, _fillFrame, _panning;
    private double? _forcedAspect;
    private Point _panFrom;

    /// <summary>
    /// Opens the file, picture or web address. A picture gets its rotation; a video starts at
    /// startAt (seconds) and plays at once only when playNow is set.
    /// </summary>
    public VideoPanel(string path, double volume, bool muted, double startAt, float speed, bool fill, int rotation,
        bool loop, bool autoHide, bool playNow)
    {
        FilePath = path;
        IsUrl = MainWindow.IsUrl(path);
        IsImage = !IsUrl && MainWindow.IsImageFile(path);
        _volume = Math.Clamp(volume, 0, 1);
        _muted = muted;
        _speed = speed > 0 ? Math.Clamp(speed, Speeds[0], Speeds[^1]) : 1;
        _fillFrame = fill;
        _loop = loop;
        _rotation = IsImage ? Quarter(rotation) : 0;

        Background = Brushes.Black;
        BorderThickness = new Thickness(2);
        BorderBrush = ToolUi.Line;
        _image.RenderTransform = new TransformGroup { Children = { _scale, _pan } };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        _screen.Children.Add(_image);
        _screen.Children.Add(_details);
        _screen.Children.Add(_osd);
        _screen.SizeChanged += (_, _) => { FitImage(); ClampPan(); };
        _screen.MouseLeftButtonDown += Screen_LeftDown;
        _screen.MouseMove += Screen_Move;
        _screen.MouseLeftButtonUp += (_, _) => { _panning = false; _screen.ReleaseMouseCapture(); };
        _screen.MouseRightButtonUp += (_, e) => { MenuRequested?.Invoke(this); e.Handled = true; };
        _screen.MouseWheel += Screen_Wheel;

        // The title badge: close on the right, then the cast and favourite marks, the name filling the rest.
        TitleText.Text = IsUrl ? path : Path.GetFileName(path);
        TitleText.Foreground = ToolUi.Text;
        TitleText.TextTrimming = TextTrimming.CharacterEllipsis;
        TitleText.VerticalAlignment = VerticalAlignment.Center;
        TitleText.Margin = new Thickness(8, 0, 4, 0);
        TitleText.ToolTip = path;
        var close = IconButton("\uE711", "Close (Delete)", () => CloseRequested?.Invoke());
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(_castBadge, Dock.Right);
        DockPanel.SetDock(_star, Dock.Right);
        _title.Children.Add(close);
        _title.Children.Add(_castBadge);
        _title.Children.Add(_star);
        _title.Children.Add(TitleText);
        _title.MouseLeftButtonDown += (_, e) => { Clicked?.Invoke(); if (e.ClickCount == 2) FullScreenRequested?.Invoke(); };
        _title.MouseRightButtonUp += (_, e) => { MenuRequested?.Invoke(this); e.Handled = true; };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_controls, 2);
        root.Children.Add(_screen);
        root.Children.Add(_title);
        root.Children.Add(_controls);
        Child = root;

        _osdTimer.Tick += (_, _) => { _osdTimer.Stop(); _osd.Visibility = Visibility.Collapsed; };
        _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); if (_autoHide && !_controls.IsMouseOver) ShowChrome(false); };
        MouseMove += (_, _) => { if (_autoHide) { ShowChrome(true); _hideTimer.Stop(); _hideTimer.Start(); } };
        MouseLeave += (_, _) => { if (_autoHide) ShowChrome(false); };
        AutoHideControls = autoHide;

        if (IsImage)
        {
            BuildPictureControls();
            LoadPicture();
        }
        else
        {
            BuildVideoControls();
            StartVideo(startAt, playNow);
        }
    }

    // ── events, wired by MainWindow.OpenVideo ───────────────────────────────

    /// <summary>A snapshot was written (its path), or failed (null).</summary>
    public event Action<string?>? SnapshotSaved;
    /// <summary>The panel's menu was asked for over the given element.</summary>
    public event Action<FrameworkElement>? MenuRequested;
    /// <summary>Asks for the panel alone on the whole screen, or back.</summary>
    public event Action? FullScreenRequested;
    /// <summary>Asks the main window to pick a subtitle file.</summary>
    public event Action? SubtitleRequested;
    /// <summary>Asks for the adjust window.</summary>
    public event Action? AdjustRequested;
    /// <summary>The panel was clicked, so it becomes the selected one.</summary>
    public event Action? Clicked;
    /// <summary>The panel's close button was pressed.</summary>
    public event Action? CloseRequested;
    /// <summary>Playing, sound, speed, slideshow or casting changed.</summary>
    public event Action? StateChanged;
    /// <summary>The panel moved on to another file of its folder.</summary>
    public event Action? FileChanged;

    // ── identity ──────────────────────────────────────────────────────────

    /// <summary>The file shown, or the web address played.</summary>
    public string FilePath { get; private set; }
    public bool IsImage { get; }
    public bool IsUrl { get; }
    /// <summary>The name in the title badge.</summary>
    public TextBlock TitleText { get; } = new();

    /// <summary>The selected panel has an accent border.</summary>
    public bool IsSelected { set => BorderBrush = value ? ToolUi.Accent : ToolUi.Line; }

    // ── placement ─────────────────────────────────────────────────────────

    /// <summary>The panel's normal place on the canvas (kept while maximized).</summary>
    public Rect Bounds => _normal;

    /// <summary>Sets the normal place; a maximized panel moves there when it's restored.</summary>
    public void SetBounds(Rect r)
    {
        _normal = r;
        if (!IsMaximized) Place(r);
    }

    /// <summary>Where the panel was on the canvas before it went into a window of its own.</summary>
    public Rect DockedBounds { get; set; } = new(double.NaN, double.NaN, 0, 0);
    public bool IsMaximized { get; private set; }

    public void ClearMaximized()
    {
        if (!IsMaximized) return;
        IsMaximized = false;
        Place(_normal);
    }

    /// <summary>Fills the canvas, or goes back to the normal place; a maximized panel comes to the front.</summary>
    public void ToggleMaximize()
    {
        if (IsMaximized) { ClearMaximized(); return; }
        if (Parent is not Canvas canvas) return;
        FillArea(new Size(canvas.ActualWidth, canvas.ActualHeight), null);
        Panel.SetZIndex(this, canvas.Children.OfType<UIElement>().Max(Panel.GetZIndex) + 1);
    }

    /// <summary>Maximizes over the whole area; restore, when given, becomes the normal place.</summary>
    public void FillArea(Size area, Rect? restore)
    {
        if (restore is { } r) _normal = r;
        IsMaximized = true;
        Place(new Rect(area));
    }

    private void Place(Rect r)
    {
        Canvas.SetLeft(this, r.X);
        Canvas.SetTop(this, r.Y);
        Width = Math.Max(0, r.Width);
        Height = Math.Max(0, r.Height);
    }

    /// <summary>Badge and control row float over the picture and hide until the mouse moves.</summary>
    public bool AutoHideControls
    {
        get => _autoHide;
        set
        {
            _autoHide = value;
            Grid.SetRow(_screen, value ? 0 : 1);
            Grid.SetRowSpan(_screen, value ? 3 : 1);
            ShowChrome(!value);
        }
    }

    private void ShowChrome(bool on)
    {
        _title.Visibility = _controls.Visibility = on ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>The window the panel is in when it's out of the canvas.</summary>
    public PopOutWindow? PopWindow { get; set; }
    public bool IsPoppedOut => PopWindow != null;

    // ── look ──────────────────────────────────────────────────────────────

    /// <summary>The shapes a video can be shown at; null is its own.</summary>
    public static (string Name, double? Ratio)[] AspectChoices { get; } =
    [
        ("As recorded", null), ("16:9 (wide)", 16.0 / 9), ("4:3 (old TV)", 4.0 / 3), ("21:9 (cinema)", 21.0 / 9),
        ("1:1 (square)", 1), ("9:16 (phone, upright)", 9.0 / 16),
    ];

    /// <summary>The shape the picture is stretched to, or null for its own.</summary>
    public double? ForcedAspect
    {
        get => _forcedAspect;
        set { _forcedAspect = value; FitImage(); ClampPan(); }
    }

    /// <summary>Fill the area and crop the edges, rather than show the whole picture.</summary>
    public bool FillFrame
    {
        get => _fillFrame;
        set { _fillFrame = value; FitImage(); ClampPan(); }
    }

    public void ToggleFill()
    {
        FillFrame = !FillFrame;
        Flash(FillFrame ? "Filling the panel" : "Whole picture");
    }

    public bool IsZoomed => _zoom > 1.001;

    /// <summary>Zooms in (over 1) or out, about the centre of what's shown.</summary>
    public void ZoomBy(double factor) => ZoomAt(factor, null);

    public void ResetZoom()
    {
        _zoom = 1;
        _scale.ScaleX = _scale.ScaleY = 1;
        _pan.X = _pan.Y = 0;
        ClampPan();
    }

    /// <summary>The part of the picture in view, as fractions of its width and height in the
    /// picture's own frame, before the turn it is shown at (the frame the picture editor keeps
    /// crops in).</summary>
    public Rect VisiblePart
    {
        get
        {
            if (_image.ActualWidth < 1 || _image.ActualHeight < 1) return new Rect(0, 0, 1, 1);
            var seen = _screen.TransformToDescendant(_image).TransformBounds(new Rect(_screen.RenderSize));
            seen.Intersect(new Rect(_image.RenderSize));
            return seen.IsEmpty ? new Rect(0, 0, 1, 1)
                : new CropBox(seen.X / _image.ActualWidth, seen.Y / _image.ActualHeight, seen.Width / _image.ActualWidth,
                    seen.Height / _image.ActualHeight).Turned(-ShownRotation).ToRect();
        }
    }

    /// <summary>Zooms by factor, keeping the point under the mouse (image coordinates) where it is.</summary>
    private void ZoomAt(double factor, Point? at)
    {
        double zoom = Math.Clamp(_zoom * factor, 1, 10);
        if (at is { } u)
        {
            // With the scale about the centre c, the point u sits at c + zoom·(u − c) + pan.
            _pan.X += (_zoom - zoom) * (u.X - _image.ActualWidth / 2);
            _pan.Y += (_zoom - zoom) * (u.Y - _image.ActualHeight / 2);
        }
        else
        {
            // The point at the area's centre stays there: the pan grows with the zoom.
            _pan.X *= zoom / _zoom;
            _pan.Y *= zoom / _zoom;
        }
        _zoom = zoom;
        _scale.ScaleX = _scale.ScaleY = zoom;
        ClampPan();
        Flash(IsZoomed ? $"Zoom {zoom:0.##}×" : "Whole picture");
    }

    /// <summary>Keeps the picture covering the area: it moves only as far as it overhangs.</summary>
    private void ClampPan()
    {
        double x = Math.Max(0, (_image.Width * _zoom - _screen.ActualWidth) / 2);
        double y = Math.Max(0, (_image.Height * _zoom - _screen.ActualHeight) / 2);
        _pan.X = double.IsNaN(x) ? 0 : Math.Clamp(_pan.X, -x, x);
        _pan.Y = double.IsNaN(y) ? 0 : Math.Clamp(_pan.Y, -y, y);
    }

    /// <summary>
    /// Sizes the image to the area at its shape: the largest box inside it, or with FillFrame the
    /// smallest that covers it. A 16:9 frame in an 800 × 600 area is 800 × 450, or 1067 × 600 filled.
    /// </summary>
    private void FitImage()
    {
        double aw = _screen.ActualWidth, ah = _screen.ActualHeight;
        if (_image.Source is not { } src || aw < 1 || ah < 1 || src.Height <= 0) return;
        double ratio = _forcedAspect ?? _sourceAspect ?? src.Width / src.Height;
        bool byWidth = ratio > aw / ah != _fillFrame;
        _image.Width = byWidth ? aw : ah * ratio;
        _image.Height = byWidth ? aw / ratio : ah;
    }

    // ── mouse ─────────────────────────────────────────────────────────────

    private void Screen_LeftDown(object sender, MouseButtonEventArgs e)
    {
        Clicked?.Invoke();
        e.Handled = true;
        if (e.ClickCount == 2) { FullScreenRequested?.Invoke(); return; }
        // A picture larger than the area is dragged about.
        if (_image.Width * _zoom > _screen.ActualWidth + 1 || _image.Height * _zoom > _screen.ActualHeight + 1)
        {
            _panning = true;
            _panFrom = e.GetPosition(_screen);
            _screen.CaptureMouse();
        }
    }

    private void Screen_Move(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var p = e.GetPosition(_screen);
        _pan.X += p.X - _panFrom.X;
        _pan.Y += p.Y - _panFrom.Y;
        _panFrom = p;
        ClampPan();
    }

    /// <summary>The wheel zooms a picture, or a video with Ctrl held; otherwise it turns a video's sound up or down.</summary>
    private void Screen_Wheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;
        if (IsImage || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            ZoomAt(e.Delta > 0 ? 1.25 : 0.8, e.GetPosition(_image));
        else
            ChangeVolume(e.Delta > 0 ? 0.05 : -0.05);
    }

    // ── small pieces ──────────────────────────────────────────────────────

    /// <summary>Shows a short message over the picture for a moment.</summary>
    private void Flash(string text, double seconds = 1.5)
    {
        _osd.Text = text;
        _osd.Visibility = Visibility.Visible;
        _osdTimer.Stop();
        _osdTimer.Interval = TimeSpan.FromSeconds(seconds);
        _osdTimer.Start();
    }

    /// <summary>A flat icon button; pressing it also selects the panel.</summary>
    private Button IconButton(string glyph, string tip, Action click)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14 },
            ToolTip = tip, MinWidth = 30, Padding = new Thickness(6, 2, 6, 2), Focusable = false,
            Foreground = ToolUi.Text, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        b.SetResourceReference(StyleProperty, "ToolButton");
        b.Click += (_, _) => { Clicked?.Invoke(); click(); };
        return b;
    }

    private static void SetGlyph(Button b, string glyph) => ((TextBlock)b.Content).Text = glyph;

    private static TextBlock Glyph(string glyph, Brush brush) => new()
    {
        Text = glyph, FontFamily = IconFont, FontSize = 13, Foreground = brush, Margin = new Thickness(4, 0, 4, 0),
        VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
    };

    private static TextBlock Overlay(VerticalAlignment where) => new()
    {
        Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)),
        Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = where == VerticalAlignment.Top ? HorizontalAlignment.Center : HorizontalAlignment.Left,
        VerticalAlignment = where, IsHitTestVisible = false, Visibility = Visibility.Collapsed,
    };

    /// <summary>Shows the favourite star in the title badge.</summary>
    public void SetFavorite(bool on) => _star.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The file names of the folder that are of the given kind, by name.</summary>
    private List<string> Siblings(Func<string, bool> kind)
    {
        var dir = Path.GetDirectoryName(FilePath);
        if (IsUrl || dir is null || !Directory.Exists(dir)) return [];
        return Directory.EnumerateFiles(dir).Where(kind).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The file step places on from this one among its kind, or null when there is no other. With
    /// wrap the last is followed by the first; without, there is nothing past either end.
    /// </summary>
    private string? Sibling(int step, Func<string, bool> kind, bool wrap)
    {
        var files = Siblings(kind);
        int i = files.FindIndex(f => string.Equals(f, FilePath, StringComparison.OrdinalIgnoreCase));
        if (i < 0) i = step > 0 ? -1 : files.Count;
        int n = i + step;
        if (wrap && files.Count > 0) n = (n % files.Count + files.Count) % files.Count;
        return n >= 0 && n < files.Count && n != i ? files[n] : null;
    }

    /// <summary>The new name, title and tooltip after moving on to another file.</summary>
    private void Rename(string path)
    {
        FilePath = path;
        TitleText.Text = Path.GetFileName(path);
        TitleText.ToolTip = path;
    }

    /// <summary>Stops everything the panel runs; the player is let go of off the UI thread.</summary>
    public void Shutdown()
    {
        _osdTimer.Stop();
        _hideTimer.Stop();
        StopPicture();
        StopVideo();
    }
}
