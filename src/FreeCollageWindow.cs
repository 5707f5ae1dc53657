/*
 * Runs the collage editor window. It builds its whole interface in code, keeps one FreeCollage
 * model in _collage, and draws that model onto a canvas at the collage's real pixel size, which a
 * Viewbox then scales to fit the window. Pointer, wheel, keyboard and toolbar actions change the
 * model's pieces directly. Each action then calls Place or Rebuild to redraw and Commit to record
 * the change. Undo and redo keep whole JSON snapshots of the model, so restoring one replaces _collage
 * with a new object. Saving writes the model itself, while exporting and printing render a JSON
 * copy of it.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalvaVex.Editing;

namespace CalvaVex;

/// Make a collage, resize + tilt + rearrange it, save it (and print it).
/// A collage is saved as the project it is — paths and settings — so it can be changed later.
internal sealed class FreeCollageWindow : Window
{
    private readonly MainWindow _main;
    private readonly AppData _data;

    /// <summary>
    /// The model being edited. Undo, redo and loading replace it with a new instance, so pieces
    /// held elsewhere (_sel, _els keys) must be looked up again or rebuilt afterwards.
    /// </summary>
    private FreeCollage _collage = new();
    private string? _file;                 // the .mscollage this came from, if any
    /// <summary>
    /// Set by every recorded change and by undo or redo, and cleared only by a successful save. The
    /// closing prompt reads it.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Move shifts the frame, Pan shifts the picture inside its frame, Resize pulls one corner, and
    /// Rotate turns the frame about its centre.
    /// </summary>
    private enum Drag { None, Move, Pan, Resize, Rotate }

    private readonly Canvas _canvas = new() { ClipToBounds = true };   // the picture being made
    private readonly Viewbox _view;                                     // fits it into the window
    /// <summary>
    /// Holds the selection box and handles above the photos. It ignores hit testing so that clicks
    /// on a handle still reach the canvas handlers, which find handles by distance.
    /// </summary>
    private readonly Canvas _overlay = new() { IsHitTestVisible = false };
    private readonly System.Windows.Shapes.Rectangle _selBox = new()
    { Stroke = new SolidColorBrush(Color.FromRgb(58, 155, 245)), StrokeDashArray = new DoubleCollection { 4, 3 } };
    private readonly System.Windows.Shapes.Ellipse _rotHandle = new()
    { Fill = new SolidColorBrush(Color.FromRgb(58, 155, 245)), Stroke = Brushes.White };
    /// <summary>
    /// Corner handles, in the same order CornerPoints returns: top-left, top-right, bottom-right,
    /// bottom-left, before turning.
    /// </summary>
    private readonly System.Windows.Shapes.Rectangle[] _corners = Enumerable.Range(0, 4).Select(_ => new System.Windows.Shapes.Rectangle
    { Fill = Brushes.White, Stroke = new SolidColorBrush(Color.FromRgb(58, 155, 245)) }).ToArray();
    /// <summary>
    /// Maps each piece, by reference, to its frame, image and clipping canvas. Only Rebuild fills
    /// it, and Place skips any piece missing from it.
    /// </summary>
    private readonly Dictionary<FreePiece, (Border el, Image img, Canvas clip)> _els = new();
    /// <summary>
    /// Decoded pictures by path, ignoring case. A picture that failed to load is cached as null, so
    /// it is not retried on every redraw.
    /// </summary>
    private readonly Dictionary<string, BitmapSource?> _thumbs = new(StringComparer.OrdinalIgnoreCase);

    private readonly ComboBox _layout = ToolUi.Combo(LayoutChoices.Select(l => l.Label));
    private readonly Slider _spacing = ToolUi.Slider(0, 5, 1);
    private readonly Slider _margin = ToolUi.Slider(0, 8, 2);
    private readonly TextBox _title = new()
    {
        Width = 190, Background = ToolUi.Field, Foreground = ToolUi.Text,
        BorderBrush = ToolUi.Line, CaretBrush = ToolUi.Text,
    };
    private readonly TextBlock _hint = ToolUi.Label("", grey: false);
    /// <summary>
    /// Buttons that make sense only in freeform; ShowMode turns them on or off.
    /// </summary>
    private readonly List<Button> _freeOnly = new();
    private readonly ComboBox _size = ToolUi.Combo(Sizes.Select(s => s.Label));
    private readonly CheckBox _upright = ToolUi.Check("Upright");
    private readonly ComboBox _background = ToolUi.ColourCombo(Colors.White);
    private readonly Slider _border = ToolUi.Slider(0, 10, 4);
    private readonly Slider _round = ToolUi.Slider(0, 20, 0);
    private readonly CheckBox _shadow = ToolUi.Check("Shadows", on: true);
    private readonly TextBlock _status = new() { Foreground = ToolUi.Grey, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button _undoBtn;
    private readonly Button _redoBtn;
    private readonly Button _swapBtn;
    /// <summary>
    /// True while LoadControls pushes model values into the controls. Every control handler returns
    /// early while it is set, so loading never rearranges or records a change.
    /// </summary>
    private bool _loading;
    private FreePiece? _sel;
    private bool _swapping;
    private Drag _drag = Drag.None;
    private Point _start;
    /// <summary>
    /// Copy of the selected piece taken when a drag starts. Every drag step is measured from this
    /// copy and _start, not from the previous step, so rounding never builds up.
    /// </summary>
    private FreePiece? _before;
    /// <summary>
    /// Which corner is being pulled during a resize, as an index into CornerPoints.
    /// </summary>
    private int _corner;
    /// <summary>
    /// Undo and redo hold JSON snapshots of earlier model states. Undo keeps at most 100 of them.
    /// </summary>
    private readonly List<string> _undo = new();
    private readonly List<string> _redo = new();
    /// <summary>
    /// JSON of the state last recorded. Commit compares against it so that a no-op change adds no
    /// step.
    /// </summary>
    private string _lastState = "";

    // nudging a slider changes it every few pixels — seeing every one of them
    // before stopping would mean dozens of steps to step through
    private readonly System.Windows.Threading.DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Ensures the timer's Tick handler is attached only once, the first time a settling commit
    /// happens.
    /// </summary>
    private bool _settleHooked;

    // the sizes you print, listed as printers and shops name them — and as
    // screens do, since the same collage can go to the web instead of to paper
    private static readonly (string Label, int W, int H, double Dpi)[] Sizes =
    {
        ("Large 3000 × 2000", 3000, 2000, 96),
        ("Screen 1920 × 1080", 1920, 1080, 96),
        ("Print 6 × 4 in", 1800, 1200, 300),
        ("Print 7 × 5 in", 2100, 1500, 300),
        ("Print 10 × 8 in", 3000, 2400, 300),
        ("Print 11 × 8.5 in (letter)", 3300, 2550, 300),
        ("A4 (300 DPI)", 3508, 2480, 300),
        ("Square 2048", 2048, 2048, 96),
        ("Instagram 1080 × 1350", 1080, 1350, 96),
        ("Poster 18 × 12 in", 5400, 3600, 300),
    };

    /// <summary>
    /// Label is what the combo shows. Key is what the model stores in Layout and what LoadControls
    /// matches to pick the combo entry back.
    /// </summary>
    private static readonly (string Label, string Key)[] LayoutChoices =
    {
        ("Freeform — put them anywhere", "Free"),
        ("Even grid", "Grid"),
        ("One big on top", "BigTop"),
        ("One big at the side", "BigLeft"),
        ("In a row", "Row"),
        ("In a column", "Column"),
        ("Mosaic (2s and 3s)", "Mosaic"),
    };

    public FreeCollageWindow(MainWindow main, AppData data, IEnumerable<string> pictures,
        FreeCollage? start = null, string? file = null)
    {
        // Sets up the window shell and builds every control in code. It then either adopts the
        // collage passed in or starts a new gridded one, and records the starting state as the
        // base for undo.
        _main = main; _data = data;
        ToolUi.SetUp(this, main, "Collage", 1240, 860);

        // the picture itself — fits the work area however big the window is
        _view = new Viewbox { Stretch = Stretch.Uniform, Child = new Grid { Children = { _canvas, _overlay } } };

        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };

        // Adds one toolbar button. Those marked freeOnly are remembered so ShowMode can disable
        // them while a preset layout is active.
        void Tool(string text, Action act, string? tip = null, bool freeOnly = false)
        {
            var button = ToolUi.Button(text, act, false);
            button.ToolTip = tip;
            button.Margin = new Thickness(0, 0, 6, 4);
            tools.Children.Add(button);
            if (freeOnly) _freeOnly.Add(button);
        }

        Tool("Add pictures…", () => AddPicturesDialog());
        Tool("Add the open ones", () => AddMissing(_main.OpenFilePathsAll.Where(MainWindow.IsImageFile)),
            "Add the pictures that are open in calvaVex");
        Tool("Remove", () => RemoveSelected(), "Take the selected photo off (Delete)", freeOnly: false);
        Tool("▲ To front", () => Restack(front: true), "Put the selected photo on top of the others", freeOnly: true);
        Tool("▼ To back", () => Restack(front: false), "Put the selected photo under the others", freeOnly: true);
        _swapBtn = ToolUi.Button("⇄ Swap…", () => StartSwap(), false);
        _swapBtn.ToolTip = "Then click another photo: the two change places";
        _swapBtn.Margin = new Thickness(0, 0, 6, 4);
        tools.Children.Add(_swapBtn);
        Tool("Straighten", () => Change(p => p.Angle = 0), "Turn the selected photo back to level", freeOnly: true);
        Tool("Photo shape", () => FitToPhoto(), "Make the frame the same shape as the photo (nothing cut off)", freeOnly: true);
        // Tidy and Scatter first switch to freeform, so their arrangement is not immediately
        // redone by a preset.
        Tool("Tidy grid", () => { GoFree(); _collage.ArrangeGrid(); Rebuild(); Commit(); });
        // The tick count seeds the scatter, so each click gives a different arrangement.
        Tool("Scatter", () => { GoFree(); _collage.ArrangeScatter(Environment.TickCount); Rebuild(); Commit(); },
            "Like prints dropped on a table — click again for another try");
        _undoBtn = ToolUi.Button("↶ Undo", () => Undo(), false);
        _undoBtn.Margin = new Thickness(12, 0, 4, 4);
        _undoBtn.ToolTip = "Ctrl+Z";
        _redoBtn = ToolUi.Button("↷ Redo", () => Redo(), false);
        _redoBtn.Margin = new Thickness(0, 0, 6, 4);
        _redoBtn.ToolTip = "Ctrl+Y";
        tools.Children.Add(_undoBtn);
        tools.Children.Add(_redoBtn);

        _layout.Width = 200;
        var first = ToolUi.Row(ToolUi.Inline("Layout"), _layout, ToolUi.Inline("Size"), _size,
            _upright, ToolUi.Inline("Background"), _background, ToolUi.Inline("Title"), _title);
        var second = ToolUi.Row(ToolUi.Inline("Space between"), _spacing, ToolUi.Inline("Around"), _margin,
            ToolUi.Inline("Photo border"), _border, ToolUi.Inline("Round corners"), _round, _shadow);

        var footer = ToolUi.Row(
            ToolUi.Button("Open a collage…", () => OpenDialog(), false),
            ToolUi.Button("Save collage…", () => SaveCollage(false), false),
            ToolUi.Button("Print…", () => Print(), false),
            ToolUi.Button("Save as a picture…", () => SavePicture(), true),
            ToolUi.Button("Close", () => Close(), false));
        footer.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(footer, Dock.Right);
        bottom.Children.Add(footer);
        bottom.Children.Add(_status);

        var body = new DockPanel { Margin = new Thickness(14) };
        // the tools sit on top, the settings and buttons at the bottom; the
        // preview is what is being worked on and takes everything left over
        DockPanel.SetDock(tools, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        var settings = new StackPanel();
        settings.Children.Add(first);
        settings.Children.Add(second);
        settings.Children.Add(_hint);
        DockPanel.SetDock(settings, Dock.Bottom);
        body.Children.Add(tools);
        body.Children.Add(bottom);
        body.Children.Add(settings);
        // The dark border around the Viewbox is the drop target, so pictures can be dropped
        // anywhere in the work area, not just on the canvas.
        body.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)), Padding = new Thickness(16), Child = _view, AllowDrop = true });
        Content = body;

        // handles and selection marks live on top, above every photo
        foreach (var u in new UIElement[] { _selBox, _rotHandle }.Concat(_corners)) _overlay.Children.Add(u);
        _canvas.MouseLeftButtonDown += Canvas_Down;
        _canvas.MouseMove += Canvas_Move;
        _canvas.MouseLeftButtonUp += Canvas_Up;
        _canvas.MouseWheel += Canvas_Wheel;
        _canvas.Background = Brushes.White;
        // The drop panel is the last child added to the body, which is the Border just created.
        var dropPanel = (Border)body.Children[^1];
        dropPanel.Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                AddPictures(files.Where(MainWindow.IsImageFile), e.GetPosition(_canvas));
        };
        // Handle sizes depend on the on-screen scale, so they are remeasured whenever the view
        // changes size.
        _view.SizeChanged += (_, _) => ShowSelection();
        PreviewKeyDown += Keys;
        // Asks only when there are unsaved changes and at least one photo. Choosing Cancel, or a
        // save that is cancelled or fails, keeps the window open.
        Closing += (_, e) =>
        {
            if (!_dirty || _collage.Pieces.Count == 0) return;
            var ask = MessageBox.Show(this, "Save this collage so you can change it later?", "Collage",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (ask == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            // If the collage came from a file, it is saved there without a dialog; otherwise the
            // save dialog opens.
            if (ask == MessageBoxResult.Yes && !SaveCollage(sameFile: _file is not null)) e.Cancel = true;
        };

        _size.SelectionChanged += (_, _) => { if (!_loading) Resize(); };
        _upright.Click += (_, _) => { if (!_loading) Resize(); };
        _background.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // Stored as the colour's string form.
            _collage.Background = ToolUi.ColourOf(_background).ToString();
            Rebuild(); Commit();
        };
        _layout.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // Math.Max guards against no selection (-1), falling back to the first layout.
            _collage.Layout = LayoutChoices[Math.Max(0, _layout.SelectedIndex)].Key;
            _collage.ArrangePreset();
            ShowMode();
            Rebuild(); Commit();
        };
        // Sliders show hundredths: Space between runs 0–5, giving a model spacing of 0 to 0.05.
        // Fast slider changes commit with settle, so one drag becomes one undo step.
        _spacing.ValueChanged += (_, _) => { if (_loading) return; _collage.Spacing = _spacing.Value / 100; _collage.ArrangePreset(); Rebuild(); Commit(settle: true); };
        _margin.ValueChanged += (_, _) => { if (_loading) return; _collage.Margin = _margin.Value / 100; _collage.ArrangePreset(); Rebuild(); Commit(settle: true); };
        _title.TextChanged += (_, _) => { if (_loading) return; _collage.Title = string.IsNullOrWhiteSpace(_title.Text) ? null : _title.Text; _collage.ArrangePreset(); Rebuild(); Commit(settle: true); };
        // Border and rounding do not move anything, so no rearrangement is needed, only a redraw.
        _border.ValueChanged += (_, _) => { if (_loading) return; _collage.Border = _border.Value / 100; Rebuild(); Commit(settle: true); };
        _round.ValueChanged += (_, _) => { if (_loading) return; _collage.Corners = _round.Value / 100; Rebuild(); Commit(settle: true); };
        _shadow.Click += (_, _) => { if (_loading) return; _collage.Shadow = _shadow.IsChecked == true; Rebuild(); Commit(); };

        // An opened collage keeps its own size, layout and settings; the pictures list is ignored
        // in that case.
        if (start is not null) { _collage = start; _file = file; }
        else
        {
            // a fresh collage starts from something tidy that can then be changed
            SetSize(0, false);
            _collage.Layout = "Grid";
            _collage.Border = 0; _collage.Shadow = false;
            _collage.Pieces.AddRange(pictures.Take(100).Select(p => new FreePiece { Path = p }));
            _collage.ArrangePreset();
        }
        // Controls must reflect the model before the first Rebuild. _lastState must then match the
        // model, so the first real change becomes the first undo step.
        LoadControls();
        Rebuild();
        _lastState = _collage.ToJson();
        UpdateButtons();
        Title = "Collage" + (_file is null ? "" : " — " + Path.GetFileNameWithoutExtension(_file));
    }

    private void SetSize(int index, bool upright)
    {
        // Out-of-range indexes, including -1, are clamped to a valid entry. With Upright on, a
        // landscape size is swapped to portrait: 3000 × 2000 becomes 2000 × 3000.
        var s = Sizes[Math.Clamp(index, 0, Sizes.Length - 1)];
        int w = s.W, h = s.H;
        if (upright && w > h) (w, h) = (h, w);
        _collage.Width = w; _collage.Height = h; _collage.Dpi = s.Dpi;
    }

    private void Resize()
    {
        // The old size is kept so freeform pieces can be mapped into the new one.
        var oldW = _collage.Width; var oldH = _collage.Height;
        SetSize(_size.SelectedIndex, _upright.IsChecked == true);
        // With a preset, the model simply re-lays everything out for the new size.
        if (_collage.Preset is not null) { _collage.ArrangePreset(); Rebuild(); Commit(); return; }
        // free photos keep their place, scaled to fit the new size
        double scale = Math.Min((double)_collage.Width / oldW, (double)_collage.Height / oldH);
        foreach (var p in _collage.Pieces)
        {
            var centre = p.Centre;
            p.W *= scale; p.H *= scale;
            p.X = centre.X / oldW * _collage.Width - p.W / 2;
            p.Y = centre.Y / oldH * _collage.Height - p.H / 2;
        }
        Rebuild(); Commit();
    }

    private void LoadControls()
    {
        // Everything between here and clearing the flag sets controls without triggering their
        // handlers.
        _loading = true;
        // A size matches in either orientation. An unknown size falls back to the first entry for
        // display, but the model's own size is left unchanged.
        var pick = Array.FindIndex(Sizes, s => (s.W == _collage.Width && s.H == _collage.Height) || (s.W == _collage.Height && s.H == _collage.Width));
        _size.SelectedIndex = Math.Max(0, pick);
        _upright.IsChecked = _collage.Height > _collage.Width;
        ToolUi.SelectColour(_background, _collage.BackgroundColour);
        _border.Value = _collage.Border * 100;
        _round.Value = _collage.Corners * 100;
        _shadow.IsChecked = _collage.Shadow;
        _layout.SelectedIndex = Math.Max(0, Array.FindIndex(LayoutChoices, l => l.Key == _collage.Layout));
        _spacing.Value = _collage.Spacing * 100;
        _margin.Value = _collage.Margin * 100;
        // The title box is rewritten only when the text really differs, ignoring surrounding
        // spaces. This avoids resetting the caret while the user is typing.
        if (_title.Text.Trim() != (_collage.Title ?? "").Trim()) _title.Text = _collage.Title ?? "";
        _loading = false;
        ShowMode();
    }

    private void ShowMode()
    {
        // A null Preset means freeform. Spacing is disabled there because only preset layouts use
        // it.
        bool free = _collage.Preset is null;
        foreach (var button in _freeOnly) button.IsEnabled = free;
        _spacing.IsEnabled = !free;
        _hint.Text = free
            ? "Drag a photo to move it · drag a corner to resize (Shift keeps its shape) · round handle turns it (Shift: 15° steps) · wheel zooms inside the photo, Ctrl+drag moves the photo inside its frame · Delete removes · drag pictures in from Explorer"
            : "Drag a photo onto another to swap them (the first gets the big spot) · wheel zooms inside a photo, Ctrl+drag moves it inside its frame · Delete removes · drag pictures in from Explorer · choose Freeform above to move, resize and turn them yourself";
    }

    /// Switching to Freeform keeps the arrangement, and from there everything is hands-on.
    private void GoFree()
    {
        // Already freeform: nothing to do. Otherwise setting Layout to Free keeps every piece
        // where the preset put it. LoadControls then moves the combo to Freeform without its
        // handler rearranging anything.
        if (_collage.Preset is null) return;
        _collage.Layout = "Free";
        LoadControls();
    }

    /// <summary>
    /// True while the collage has never been saved or opened from a file.
    /// </summary>
    internal bool IsNew => _file is null;

    /// Adds only the pictures that are not in the collage yet.
    internal void AddMissing(IEnumerable<string> paths)
        => AddPictures(paths.Where(p => !_collage.Pieces.Any(x => string.Equals(x.Path, p, StringComparison.OrdinalIgnoreCase))), null);

    private BitmapSource? Thumb(string path)
    {
        if (_thumbs.TryGetValue(path, out var hit)) return hit;
        // A load failure is swallowed, so the frame is still drawn, just without a picture.
        try { hit = ImageTools.Load(path, 1000); }
        catch { hit = null; }
        return _thumbs[path] = hit;
    }

    /// Draw the whole thing at its real size.
    private void Rebuild()
    {
        // Every element is thrown away and recreated from the model. This is what makes it safe
        // after _collage has been replaced or pieces added, removed or reordered.
        _canvas.Children.Clear();
        _els.Clear();
        _canvas.Width = _collage.Width; _canvas.Height = _collage.Height;
        _overlay.Width = _collage.Width; _overlay.Height = _collage.Height;
        _canvas.Background = new SolidColorBrush(_collage.BackgroundColour);

        // An empty TitleBox means there is no title to draw.
        var titleBox = _collage.TitleBox;
        if (!titleBox.IsEmpty)
        {
            var title = new TextBlock
            {
                Text = _collage.Title!.Trim(), FontFamily = new FontFamily("Segoe UI"),
                FontSize = titleBox.Height * 0.55, FontWeight = FontWeights.SemiBold,
                Foreground = Sheets.Ink(_collage.BackgroundColour), Width = titleBox.Width,
                TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(title, titleBox.X); Canvas.SetTop(title, titleBox.Y + titleBox.Height * 0.12);
            _canvas.Children.Add(title);
        }

        // Pieces are added in list order, so later ones draw on top; Restack and PieceAt rely on
        // this.
        foreach (var p in _collage.Pieces)
        {
            var image = new Image { Source = Thumb(p.Path), Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var clip = new Canvas { ClipToBounds = true, Children = { image } };
            var frame = new Border { Child = clip, Background = Brushes.White };
            if (_collage.Shadow) frame.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 18, ShadowDepth = 6, Opacity = 0.45, Direction = 315,
            };
            _canvas.Children.Add(frame);
            _els[p] = (frame, image, clip);
            Place(p);
        }

        // A selected piece that was removed, or that belongs to a replaced model, is dropped.
        if (_sel is not null && !_collage.Pieces.Contains(_sel)) _sel = null;
        ShowSelection();
        // Inches are shown only for print sizes: 1800 × 1200 at 300 DPI reads as 6 × 4 in.
        _status.Text = $"{_collage.Pieces.Count} photo{(_collage.Pieces.Count == 1 ? "" : "s")} · {_collage.Width} × {_collage.Height} pixels" +
            (_collage.Dpi > 96 ? $" ({(double)_collage.Width / _collage.Dpi:0.#} × {(double)_collage.Height / _collage.Dpi:0.#} in)" : "") +
            (_file is null ? "" : " · " + Path.GetFileName(_file));
    }

    /// One photo inside its place — sizes, the border around it, rounding and tilt.
    private void Place(FreePiece p)
    {
        // Lays out one piece's elements from its numbers. Drags call it on each pointer move
        // instead of doing a full Rebuild.
        if (!_els.TryGetValue(p, out var v)) return;
        // Border and rounding are fractions of the shorter side. For a 400 × 300 frame with Border
        // 0.04 and Corners 0.1, that gives a 12 px border and 30 px corner radius.
        double shorterSide = Math.Min(p.W, p.H);
        double border = _collage.Border * shorterSide, round = _collage.Corners * shorterSide;
        // At least 2 px, so a degenerate piece still has a size.
        v.el.Width = Math.Max(2, p.W); v.el.Height = Math.Max(2, p.H);
        v.el.Padding = new Thickness(border);
        v.el.Background = border > 0 ? Brushes.White : Brushes.Transparent;
        v.el.CornerRadius = new CornerRadius(round);
        Canvas.SetLeft(v.el, p.X); Canvas.SetTop(v.el, p.Y);
        // Turns the frame about its own centre, matching the geometry in CornerPoints and Hits.
        v.el.RenderTransform = new RotateTransform(p.Angle, p.W / 2, p.H / 2);
        // The picture area is the frame minus the border on both sides: 400 × 300 with 12 px
        // becomes 376 × 276, never below 1 px.
        double iw = Math.Max(1, p.W - 2 * border), ih = Math.Max(1, p.H - 2 * border);
        v.clip.Width = iw; v.clip.Height = ih;
        // The inner rounding is smaller than the outer by 60% of the border so it follows the
        // frame's curve: 30 − 7.2 = 22.8 px.
        double clipRound = Math.Max(0, round - border * 0.6);
        v.clip.Clip = clipRound > 0 ? new System.Windows.Media.RectangleGeometry(new Rect(0, 0, iw, ih), clipRound, clipRound) : null;

        if (v.img.Source is BitmapSource bmp)
        {
            // The crop rectangle is used as fractions of the picture. The whole image is sized so
            // the crop fills the clip. A crop 0.5 wide makes the image twice the clip's width,
            // shifted left by crop.X of that width.
            var crop = FramingView.CropRect((double)bmp.PixelWidth / bmp.PixelHeight, iw / ih,
                new Point(p.CX, p.CY), p.Zoom, out _);
            double sc = iw / crop.Width, sh = ih / crop.Height;
            v.img.Width = sc; v.img.Height = sh;
            Canvas.SetLeft(v.img, -crop.X * sc);
            Canvas.SetTop(v.img, -crop.Y * sh);
        }
    }

    /// <summary>
    /// Screen pixels per collage pixel. Before the layout has run it falls back to 0.3, so handle
    /// sizes are still finite.
    /// </summary>
    private double Scale => _canvas.ActualWidth > 0 && _view.ActualWidth > 0
        ? Math.Min(_view.ActualWidth / _collage.Width, _view.ActualHeight / _collage.Height)
        : 0.3;

    /// Handles and the selection mark are measured in real pixels, so they stay the
    /// same size on screen however far back the photo is shown.
    private void ShowSelection()
    {
        bool any = _sel is not null;
        // In a preset layout only the dashed box shows, because handles do nothing there. With no
        // selection, every mark is hidden.
        foreach (var s in _overlay.Children.OfType<System.Windows.Shapes.Shape>())
            s.Visibility = any && (_collage.Preset is null || s == _selBox) ? Visibility.Visible : Visibility.Collapsed;
        if (_sel is not { } p) return;
        // One screen pixel measured in collage pixels. If a 3000-wide collage is shown 1000 wide,
        // px is 3, so a stroke of 2 × px looks 2 px thick.
        double px = 1 / Math.Max(0.01, Scale);
        _selBox.Width = p.W; _selBox.Height = p.H;
        _selBox.StrokeThickness = 2 * px;
        _selBox.StrokeDashArray = new DoubleCollection { 4, 3 };
        Canvas.SetLeft(_selBox, p.X); Canvas.SetTop(_selBox, p.Y);
        _selBox.RenderTransform = new RotateTransform(p.Angle, p.W / 2, p.H / 2);

        // Handles are 12 screen pixels across. The rotation handle sits 28 screen pixels beyond
        // the top edge, along the photo's turned axis.
        double grab = 12 * px;
        var corners = CornerPoints(p);
        for (int i = 0; i < 4; i++)
        {
            _corners[i].Width = _corners[i].Height = grab;
            _corners[i].StrokeThickness = 1.5 * px;
            Canvas.SetLeft(_corners[i], corners[i].X - grab / 2);
            Canvas.SetTop(_corners[i], corners[i].Y - grab / 2);
        }
        var rot = RotHandlePoint(p, px);
        _rotHandle.Width = _rotHandle.Height = grab * 1.2;
        _rotHandle.StrokeThickness = 1.5 * px;
        Canvas.SetLeft(_rotHandle, rot.X - grab * 0.6);
        Canvas.SetTop(_rotHandle, rot.Y - grab * 0.6);
    }

    // a point turned about the origin, the way a photo's corners turn with it
    private static Point Turn(Point v, double degrees)
    {
        // Standard rotation with positive angles turning clockwise on screen, where y grows
        // downward, matching RotateTransform.
        double rad = degrees * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
        return new(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }

    private static Point[] CornerPoints(FreePiece p)
    {
        var c = p.Centre;
        // Unit offsets for the four corners, in the order top-left, top-right, bottom-right,
        // bottom-left. DragTo's corner maths depends on this order.
        return new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }.Select(k =>
        {
            var v = Turn(new Point(k.Item1 * p.W / 2, k.Item2 * p.H / 2), p.Angle);
            return new Point(c.X + v.X, c.Y + v.Y);
        }).ToArray();
    }

    private static Point RotHandlePoint(FreePiece p, double px)
    {
        // Straight above the centre before turning, so it follows the photo's tilt.
        var v = Turn(new Point(0, -p.H / 2 - 28 * px), p.Angle);
        return new(p.Centre.X + v.X, p.Centre.Y + v.Y);
    }

    private static bool Hits(FreePiece p, Point at)
    {
        // back into the photo's own frame of reference, then a simple box test
        var local = Turn(new Point(at.X - p.Centre.X, at.Y - p.Centre.Y), -p.Angle);
        return Math.Abs(local.X) <= p.W / 2 && Math.Abs(local.Y) <= p.H / 2;
    }

    /// <summary>
    /// Several pieces can overlap a point; the last one in the list is drawn on top, so it wins.
    /// </summary>
    private FreePiece? PieceAt(Point at) => _collage.Pieces.LastOrDefault(p => Hits(p, at));   // last one is on top

    // ---- pointer ----

    private void Canvas_Down(object sender, MouseButtonEventArgs e)
    {
        var at = e.GetPosition(_canvas);
        // The grab radius is 10 screen pixels, a bit larger than the drawn handles, and the
        // round handle gets 1.2 times that.
        double px = 1 / Math.Max(0.01, Scale);
        double grab = 10 * px;
        // Takes keyboard focus from any text box, so arrow keys and Delete reach Keys afterwards.
        Focus();
        var selected = _sel;
        // The selected photo's handles are checked before any photo. A handle lying over another
        // photo therefore still grabs the handle.
        if (selected is not null && !_swapping)
        {           // handles of the photo already chosen (freeform only)
            if (_collage.Preset is null)
            {
                if ((at - RotHandlePoint(selected, px)).Length <= grab * 1.2) { BeginDrag(Drag.Rotate, at); return; }
                var corners = CornerPoints(selected);
                for (int i = 0; i < 4; i++)
                    if ((at - corners[i]).Length <= grab) { _corner = i; BeginDrag(Drag.Resize, at); return; }
            }
        }
        var p = PieceAt(at);
        // In swap mode the next click always ends the mode. It swaps only if it lands on a
        // different photo than the selected one.
        if (_swapping) { EndSwap(); if (p is not null && _sel is { } first && !ReferenceEquals(p, first)) Swap(first, p); return; }
        _sel = p;
        ShowSelection();
        if (p is null) return;
        // Ctrl at press time picks panning the picture instead of moving the frame.
        bool panning = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        BeginDrag(panning ? Drag.Pan : Drag.Move, at);
        // A double click resets the framing to centred and unzoomed, and ends the drag that the
        // first click of the pair started.
        if (e.ClickCount == 2) { Change(q => { q.CX = 0.5; q.CY = 0.5; q.Zoom = 1; }); _drag = Drag.None; _canvas.ReleaseMouseCapture(); }
    }

    private void BeginDrag(Drag kind, Point at)
    {
        _drag = kind; _start = at;
        // The snapshot is taken of _sel, which the caller has already set to the piece being
        // dragged.
        _before = _sel?.Copy();
        // In a preset layout the dragged photo is raised above its neighbours while it moves. The
        // next Rebuild recreates the elements at the normal stacking.
        if (_collage.Preset is not null && _sel is { } p && _els.TryGetValue(p, out var v))
            Panel.SetZIndex(v.el, 1);
        // Capturing keeps move and up events coming even when the pointer leaves the canvas
        // mid-drag.
        _canvas.CaptureMouse();
    }

    private void Canvas_Move(object sender, MouseEventArgs e)
    {
        var at = e.GetPosition(_canvas);
        // Without an active drag the move only updates the cursor.
        if (_drag == Drag.None || _sel is not { } p || _before is not { } b) { UpdateCursor(at); return; }
        DragTo(p, b, at, shift: Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        Place(p);
        ShowSelection();
    }

    private void DragTo(FreePiece p, FreePiece b, Point at, bool shift)
    {
        // Total offset from where the drag began; each case applies it to the starting copy b.
        var drag = at - _start;
        switch (_drag)
        {
            case Drag.Move:
                p.X = b.X + drag.X; p.Y = b.Y + drag.Y;
                break;
            case Drag.Pan:
                // dragging the photo within its frame: pull it one way, the image comes the other
                var v = Turn(new Point(drag.X, drag.Y), -p.Angle);
                // The visible share of the picture is 1/Zoom, with zoom floored at 0.05. At zoom
                // 2, dragging 100 px right on a 400 px-wide frame moves CX left by 100/400 × 0.5 =
                // 0.125, clamped to 0–1.
                double crop = 1 / Math.Max(0.05, p.Zoom);
                p.CX = Math.Clamp(b.CX - v.X / p.W * crop, 0, 1);
                p.CY = Math.Clamp(b.CY - v.Y / p.H * crop, 0, 1);
                break;
            case Drag.Resize:
                // dragging corner i pulls it further out: anchor its opposite corner,
                // measure how much further out the cursor is, and rebuild the frame
                int dx = _corner is 1 or 2 ? 1 : -1, dy = _corner >= 2 ? 1 : -1;
                var local = Turn(new Point(drag.X, drag.Y), -b.Angle);     // into the photo's own frame
                // Neither side can shrink below 3% of the collage's shorter side, which is 60 px
                // on a 3000 × 2000 collage.
                double minPx = Math.Min(_collage.Width, _collage.Height) * 0.03;
                double w = Math.Max(minPx, b.W + dx * local.X), h = Math.Max(minPx, b.H + dy * local.Y);
                // how far each way the opposite corner sits from the picture's straight centre
                var anchor = Turn(new Point(-dx * b.W / 2, -dy * b.H / 2), b.Angle);
                var opposite = new Point(b.Centre.X + anchor.X, b.Centre.Y + anchor.Y);
                // Shift scales both sides by the larger of the two stretch factors. Pulling 200 ×
                // 100 out to 250 × 120 gives 1.25, so the result is 250 × 125.
                if (shift)                                                   // keep the photo's shape
                {
                    double s = Math.Max(w / b.W, h / b.H);
                    w = b.W * s; h = b.H * s;
                }
                // The new centre lies halfway from the fixed corner along the turned diagonal, and
                // X, Y are recovered from it. Unturned, pulling corner 2 of a 200 × 100 frame at
                // (100, 100) by (50, 20) keeps X, Y at (100, 100) with size 250 × 120.
                var offset = Turn(new Point(dx * w / 2, dy * h / 2), b.Angle);
                p.W = w; p.H = h;
                p.X = opposite.X + offset.X - w / 2;
                p.Y = opposite.Y + offset.Y - h / 2;
                break;
            case Drag.Rotate:
                var centre = b.Centre;
                // Adding 90° makes a pointer straight above the centre read 0°, matching the
                // handle's position: atan2(−d, 0) is −90°.
                double angle = Math.Atan2(at.Y - centre.Y, at.X - centre.X) * 180 / Math.PI + 90;
                // The angle is wrapped into −180 to 180.
                angle = Math.IEEERemainder(angle, 360);
                if (shift) angle = Math.Round(angle / 15) * 15;
                else if (Math.Abs(Math.IEEERemainder(angle, 90)) < 3) angle = Math.Round(angle / 90) * 90;   // level or square
                p.Angle = Math.Round(angle, 1);
                break;
        }
    }

    private void UpdateCursor(Point at)
    {
        double px = 1 / Math.Max(0.01, Scale);
        double grab = 10 * px;
        // A null cursor lets the canvas fall back to its inherited cursor.
        Cursor? c = null;
        if (_swapping) c = Cursors.Hand;
        else
        {
            if (_collage.Preset is null && _sel is { } s)
            {
                // Checked in the same order as Canvas_Down, so the cursor shows what a press would
                // grab.
                if ((at - RotHandlePoint(s, px)).Length <= grab * 1.2) c = Cursors.Hand;
                else if (CornerPoints(s).Any(pt => (at - pt).Length <= grab)) c = Cursors.SizeAll;
            }
            if (c is null && PieceAt(at) is not null)
                c = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? Cursors.ScrollAll : Cursors.SizeAll;
        }
        _canvas.Cursor = c;
    }

    private void Canvas_Up(object sender, MouseButtonEventArgs e)
    {
        // A press that did not start a drag (empty space, handled double click, swap click) has
        // nothing to finish.
        if (_drag == Drag.None) return;
        var was = _drag;
        _drag = Drag.None;
        _canvas.ReleaseMouseCapture();
        // Only a move can end on another photo, which matters for presets. The Commit that follows
        // records the whole drag as one undo step.
        if (was == Drag.Move) DropInPlace(e.GetPosition(_canvas));
        Commit();
    }

    /// With a preset layout, dropping one photo onto another swaps them — the two
    /// just trade places (their sizes follow the layout, never the photo), and
    /// everything re-arranges so nothing else overlaps.
    private void DropInPlace(Point at)
    {
        // In freeform a drop just leaves the photo where it was dragged.
        if (_collage.Preset is null || _sel is not { } moving) return;
        // Looks for the topmost other photo under the release point, before ArrangePreset moves
        // anything.
        var under = _collage.Pieces.LastOrDefault(p => !ReferenceEquals(p, moving) && Hits(p, at));
        _collage.ArrangePreset();     // cell order first, so the photo you dropped it on is correct
        // Dropped on nothing: the dragged photo just snaps back into its own cell.
        if (under is null) { Rebuild(); return; }
        // The selection follows the dropped picture into the photo it landed on, since Swap trades
        // pictures, not frames.
        _sel = under;
        Swap(moving, under);
    }

    /// Mouse wheel: zooms the photo in on itself (cropping what is cut off),
    /// Ctrl+wheel tilts in freeform. No photo under the mouse — the wheel does nothing.
    private void Canvas_Wheel(object sender, MouseWheelEventArgs e)
    {
        var at = e.GetPosition(_canvas);
        FreePiece? p;
        // The selected photo wins where it overlaps others, so zooming it is not captured by a
        // photo stacked above it.
        if (_sel is not null && Hits(_sel, at)) p = _sel;
        else p = PieceAt(at);
        if (p is null) return;
        // Marking it handled stops the wheel from also scrolling anything around the canvas.
        e.Handled = true;
        _sel = p;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && _collage.Preset is null)
        {
            // Ctrl in freeform turns by 1° per notch, in the wheel's direction.
            p.Angle = Math.Round(p.Angle + Math.Sign(e.Delta), 1);
        }
        else
        {
            // Each notch zooms by 10%, kept between 1 (whole crop) and 8.
            p.Zoom = Math.Clamp(p.Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 1, 8);
        }
        Place(p);
        ShowSelection();
        // Wheel notches come in quick runs, so they are recorded once they settle.
        Commit(settle: true);
    }

    private void Keys(object sender, KeyEventArgs e)
    {
        // While typing in the title box, keys are left to the text box, including Ctrl+Z.
        if (Keyboard.FocusedElement is TextBox) return;
        var mods = Keyboard.Modifiers;
        if (mods == ModifierKeys.Control && e.Key == Key.Z) { Undo(); e.Handled = true; return; }
        if ((mods == ModifierKeys.Control && e.Key == Key.Y) ||
            (mods == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.Z)) { Redo(); e.Handled = true; return; }
        if (e.Key == Key.Escape && _swapping) { EndSwap(); e.Handled = true; return; }
        if (_sel is not { } p) return;
        // with a preset layout only Delete works on the chosen photo
        if (_collage.Preset is not null && e.Key != Key.Delete) return;
        // Arrows nudge 5 collage pixels, or 50 with Shift.
        double step = mods.HasFlag(ModifierKeys.Shift) ? 50 : 5;
        switch (e.Key)
        {
            case Key.Left: p.X -= step; break;
            case Key.Right: p.X += step; break;
            case Key.Up: p.Y -= step; break;
            case Key.Down: p.Y += step; break;
            case Key.Delete: RemoveSelected(); break;
            case Key.PageUp: Restack(front: true); break;
            case Key.PageDown: Restack(front: false); break;
            default: return;
        }
        e.Handled = true;
        // Delete and the restack keys already redraw and commit through their own methods; arrows
        // still need it.
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            Place(p);
            ShowSelection();
            Commit(settle: true);
        }
    }

    // ---- controls ----

    private void Change(Action<FreePiece> change)
    {
        // Applies one edit to the selected piece and records it at once; without a selection it
        // only tells the user.
        if (_sel is not { } p) { _status.Text = "Click a photo first."; return; }
        change(p);
        Place(p);
        ShowSelection();
        Commit();
    }

    private void RemoveSelected()
    {
        if (_sel is not { } p) return;
        _collage.Pieces.Remove(p); _sel = null;
        // Re-running a preset closes the gap left by the removed photo; in freeform this has no
        // visible effect on the rest.
        _collage.ArrangePreset(); Rebuild(); Commit();
    }

    private void Restack(bool front)
    {
        if (_sel is not { } p) { _status.Text = "Click a photo first."; return; }
        _collage.Pieces.Remove(p);
        // The list is the stacking order, so reordering it is all restacking needs.
        if (front) _collage.Pieces.Add(p);        // list is drawn in order, so last is on top
        else _collage.Pieces.Insert(0, p);        // ...and first is under everything else
        Rebuild(); Commit();
    }

    private void StartSwap()
    {
        if (_sel is null) { _status.Text = "Click a photo first, then Swap, then the photo to swap it with."; return; }
        // The next click on the canvas ends the mode, as does Esc in Keys.
        _swapping = true;
        _swapBtn.Content = "Click the other photo… (Esc)";
    }

    private void EndSwap()
    {
        _swapping = false;
        _swapBtn.Content = "⇄ Swap…";
    }

    /// Two photos trade their pictures and framing — each frame keeps its size,
    /// turn and place, and the rest of the collage stays exactly where it is.
    private void Swap(FreePiece a, FreePiece b)
    {
        (a.Path, b.Path) = (b.Path, a.Path);
        (a.CX, b.CX) = (b.CX, a.CX);
        (a.CY, b.CY) = (b.CY, a.CY);
        (a.Zoom, b.Zoom) = (b.Zoom, a.Zoom);
        // Frame size, place and angle stay with each slot, so the layout is untouched.
        Rebuild(); Commit(); _status.Text = "Swapped.";
    }

    /// Makes the frame the photo's own shape, keeping its centre, its turn and
    /// its area. The crop is centred and zoom reset, since the old framing no
    /// longer fits the new box.
    private void FitToPhoto()
    {
        if (_sel is not { } p) { _status.Text = "Click a photo first."; return; }
        // BoxFor gives the picture's proportions. The scale then restores the old area: a 400 ×
        // 300 frame (120000) for a 1000 × 500 shape gives √0.24 ≈ 0.49, so about 490 × 245.
        var shape = FreeCollage.BoxFor(p.Path, 1000);
        double keep = p.W * p.H;
        double scale = Math.Sqrt(keep / (shape.Width * shape.Height));
        var c = p.Centre;
        // Going through Change redraws and records it as one undo step.
        Change(q =>
        {
            q.W = shape.Width * scale; q.H = shape.Height * scale;
            q.X = c.X - q.W / 2; q.Y = c.Y - q.H / 2;
            q.CX = 0.5; q.CY = 0.5; q.Zoom = 1;
        });
    }

    private void AddPicturesDialog()
    {
        var dialog = new OpenFileDialog { Title = "Add pictures", Multiselect = true,
            Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic|All files|*.*" };
        if (dialog.ShowDialog(this) == true)
            AddPictures(dialog.FileNames.Where(MainWindow.IsImageFile), null);
    }

    private void AddPictures(IEnumerable<string> paths, Point? at)
    {
        // Materialised once, because the sequence may be a lazy filter over the model's own
        // pieces.
        var added = paths.ToList();
        if (added.Count == 0) return;
        var rnd = new Random();
        // New photos are sized within 40% of the shorter side: 800 px on a 3000 × 2000 collage.
        double spread = Math.Min(_collage.Width, _collage.Height) * 0.4;
        foreach (var (path, i) in added.Select((p, i) => (p, i)))
        {
            var size = FreeCollage.BoxFor(path, spread);
            // Without a drop point each picture lands near the middle, within 30% of each
            // dimension.
            var drop = at ?? new Point(_collage.Width / 2 + (rnd.NextDouble() - 0.5) * _collage.Width * 0.3,
                                        _collage.Height / 2 + (rnd.NextDouble() - 0.5) * _collage.Height * 0.3);
            var piece = new FreePiece
            {
                Path = path, W = size.Width, H = size.Height,
                X = drop.X - size.Width / 2 + i * spread * 0.08,
                Y = drop.Y - size.Height / 2 + i * spread * 0.08,
            };
            _collage.Pieces.Add(piece);
            // The last picture added ends up selected.
            _sel = piece;
        }
        // In a preset layout the new photos are then laid out into cells, overriding the positions
        // just chosen.
        _collage.ArrangePreset();
        Rebuild(); Commit();
    }

    /// Remembers the state so Undo steps back one real change. A change marked
    /// "settle" is only recorded once it has stopped changing for a moment, so
    /// dragging a slider becomes one step instead of dozens.
    private void Commit(bool settle = false)
    {
        if (settle)
        {
            // Each settling call restarts the 500 ms wait, so only a pause in the changes fires
            // the tick, which records once.
            if (!_settleHooked) { _settle.Tick += (_, _) => { _settle.Stop(); Commit(); }; _settleHooked = true; }
            _settle.Stop();
            _settle.Start();
            return;
        }
        // A direct commit stops any pending settle, as it records that change too.
        _settle.Stop();
        var now = _collage.ToJson();
        // Compares whole JSON snapshots, so changes that leave the model as it was add no step.
        if (now == _lastState) return;
        _undo.Add(_lastState);
        // When the cap of 100 is passed, the oldest step is dropped.
        if (_undo.Count > 100) _undo.RemoveAt(0);
        // A new change makes the redo history meaningless, so it is cleared.
        _redo.Clear();
        _lastState = now;
        _dirty = true;
        UpdateButtons();
    }

    /// <summary>
    /// Undo and redo are the same move in opposite directions between the two lists.
    /// </summary>
    private void Undo() => Step(_undo, _redo);
    private void Redo() => Step(_redo, _undo);

    private void Step(List<string> from, List<string> to)
    {
        // Records a change still waiting on the settle timer first, so undo steps back from what
        // is on screen.
        Commit();          // a change still waiting to be recorded goes first
        if (from.Count == 0) return;
        to.Add(_lastState);
        _lastState = from[^1]; from.RemoveAt(from.Count - 1);
        // The model object is replaced below, so the selection is carried over by its position in
        // the list, and dropped if that position no longer exists.
        int selected = _sel is null ? -1 : _collage.Pieces.IndexOf(_sel);
        _collage = FreeCollage.FromJson(_lastState);
        _sel = selected >= 0 && selected < _collage.Pieces.Count ? _collage.Pieces[selected] : null;
        // LoadControls sets its guard flag, so updating the controls to the restored values does
        // not commit again.
        LoadControls(); Rebuild();
        _dirty = true;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        _undoBtn.IsEnabled = _undo.Count > 0;
        _redoBtn.IsEnabled = _redo.Count > 0;
    }

    // ---- saving, opening ----

    private string Folder => !string.IsNullOrWhiteSpace(_data.CreateFolder) ? _data.CreateFolder! : Folders.MadePictures;

    private bool SaveCollage(bool sameFile)
    {
        // Records any settling change, though saving writes _collage directly either way.
        Commit(settle: false);
        // sameFile asks to overwrite the known file; a new collage still opens the dialog.
        var path = sameFile ? _file : null;
        if (path is null)
        {
            try { Directory.CreateDirectory(Folder); } catch { }
            var dialog = new SaveFileDialog
            {
                Title = "Save the collage (to change it later)",
                Filter = "calvaVex collage|*.mscollage",
                InitialDirectory = Folder,
                FileName = _file is null ? $"Collage {DateTime.Now:yyyy-MM-dd}" : Path.GetFileNameWithoutExtension(_file),
                DefaultExt = ".mscollage",
            };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            _collage.SaveTo(path);
            _file = path; _dirty = false;
            Title = "Collage — " + Path.GetFileNameWithoutExtension(path);
            _status.Text = "Saved " + Path.GetFileName(path) + " — open it again with “Open a collage…”. It refers to your photos where they are now.";
            return true;
        }
        catch (Exception ex)
        {
            // Failure is only reported in the status line; the false return lets the closing
            // prompt keep the window open.
            _status.Text = "Couldn't save: " + ex.Message;
            return false;
        }
    }

    private void OpenDialog()
    {
        var dialog = new OpenFileDialog { Title = "Open a collage", Filter = "calvaVex collage|*.mscollage", InitialDirectory = Folder };
        if (dialog.ShowDialog(this) != true) return;
        // Opens the file in a new window. This window is closed only when that succeeds and this
        // one has no photos.
        if (Open(_main, _data, dialog.FileName, owner: this) is not null && _collage.Pieces.Count == 0)
            Close();
    }

    public static FreeCollageWindow? Open(MainWindow main, AppData data, string path, Window? owner = null)
    {
        // Opening needs the licence check to pass; without it nothing is opened and null is
        // returned.
        if (!main.Licensed("Making a collage")) return null;
        try
        {
            var collage = FreeCollage.Load(path);
            // Counted before the window is built; paths are only checked for existence.
            int missing = collage.Pieces.Count(p => !File.Exists(p.Path));
            var window = new FreeCollageWindow(main, data, Array.Empty<string>(), collage, path);
            window.Show();
            // Set after the window is shown, replacing the status text Rebuild wrote in the
            // constructor.
            if (missing > 0)
                window._status.Text = $"{missing} photo{(missing == 1 ? " was" : "s were")} moved or deleted since — shown grey. Remove or swap them.";
            return window;
        }
        catch (Exception ex)
        {
            // Load errors are shown over the calling window when one was given, else over the main
            // window.
            MessageBox.Show(owner ?? (Window)main, "Couldn't open that collage: " + ex.Message, "Collage");
            return null;
        }
    }

    private async void SavePicture()
    {
        if (_collage.Pieces.Count == 0) { _status.Text = "Add some photos first."; return; }
        try { Directory.CreateDirectory(Folder); } catch { }
        var dialog = new SaveFileDialog
        {
            Title = "Save the collage as a picture",
            Filter = "JPEG picture|*.jpg|PNG picture|*.png",
            InitialDirectory = Folder, DefaultExt = ".jpg",
            FileName = _file is null ? $"Collage {DateTime.Now:yyyy-MM-dd}" : Path.GetFileNameWithoutExtension(_file),
        };
        if (dialog.ShowDialog(this) != true) return;
        // The chosen folder is remembered as the default for later saves and exports.
        _data.CreateFolder = Path.GetDirectoryName(dialog.FileName);
        await RenderTo(dialog.FileName);
        // RenderTo reports its own errors in the status, so the size message depends only on the
        // file now existing.
        if (File.Exists(dialog.FileName))
            _status.Text = $"Saved {Path.GetFileName(dialog.FileName)} ({new FileInfo(dialog.FileName).Length / 1024.0:0} KB).";
    }

    /// Draws a copy of the collage on an STA thread and saves it, so later
    /// changes in the window cannot reach the picture being saved.
    private async Task RenderTo(string path)
    {
        // A JSON round trip gives an independent copy, so edits made while rendering cannot reach
        // it.
        var copy = FreeCollage.FromJson(_collage.ToJson());
        _status.Text = "Drawing the collage…";
        try
        {
            await ImageTools.RunSta(() =>
            {
                // Rendered at scale 1.0, and saved in the format picked from the file's extension,
                // with 92 as quality.
                ImageTools.Save(copy.Render(1.0), path, ImageTools.FormatOf(Path.GetExtension(path)), 92);
                return 0;
            });
        }
        catch (Exception ex) { _status.Text = "Couldn't save it: " + ex.Message; }
    }

    private async void Print()
    {
        if (_collage.Pieces.Count == 0) { _status.Text = "Add some photos first."; return; }
        // A timestamped name in the temp folder, so repeated prints do not overwrite each other.
        var temp = Path.Combine(Path.GetTempPath(), $"calvaVex collage {DateTime.Now:yyyyMMdd-HHmmss}.png");
        await RenderTo(temp);
        // The print window opens only if rendering produced the file.
        if (File.Exists(temp))
            new PrintWindow(this, new[] { new PrintPic(temp) }).Show();
    }
}
