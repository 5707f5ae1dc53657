/*
 * Builds a wide banner image with the user's words centred over up to eight photos. Each photo is
 * cropped into an equal vertical strip, and the whole image is sized as a row of landscape sheets.
 * Style controls go through Rebuild, which restarts a 250 ms timer; its tick syncs the fit sliders
 * and renders a preview on an STA thread. Per-photo edits from sliders, buttons, dragging and the
 * wheel go through Change, which stores a PhotoFit in _fits and redraws at once. Render is static
 * and works from a Settings snapshot taken on the UI thread, so one code path draws both the 40
 * dpi preview and the 120 dpi file.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using CalvaVex.Editing;

namespace CalvaVex;

/// <summary>A sash for a birthday or party: its own words down the middle with whatever pictures
/// you like behind them, spread across as many landscape-letter pages as it needs.</summary>
internal sealed class BannerWindow : Window
{
    private const double SheetW = 10.5, SheetH = 8; // the usable part of a landscape letter sheet

    private readonly MainWindow _main;
    private readonly AppData _data;
    private readonly TextBox _text, _sheets;
    private readonly ComboBox _font, _textColour, _bg, _outlineColour, _borderColour;
    private readonly CheckBox _bold, _outline, _shadow, _border;
    private readonly Slider _spacing, _photoStrength;
    private readonly MediaList _photos;
    private readonly Image _preview;
    private readonly TextBlock _status;
    /// <summary>
    /// Every Rebuild call restarts this timer, so typing or sliding redraws only once input has
    /// paused for a quarter second.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// PreviewAsync increments this counter, and a finished render is shown only if no later render
    /// has started since, so a slow render can't overwrite a newer preview.
    /// </summary>
    private int _build;

    // How each photo sits in its panel: zoom (log2 slider), level (degrees), drag to move.
    // Kept per photo, not per path.
    private readonly Dictionary<MediaItem, PhotoFit> _fits = [];
    /// <summary>
    /// Width over height per file path, matched case-insensitively, after the probed orientation
    /// but before the fit's own quarter turn. This class never clears it.
    /// </summary>
    private readonly Dictionary<string, double> _aspects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decoded bitmaps shared with the render thread, hence concurrent. Keys combine path,
    /// requested size, turn and flip, and the whole cache is emptied once it holds more than 24
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, BitmapSource> _loaded = new();
    private readonly StackPanel _fitPanel = new();
    private readonly TextBlock _fitName = ToolUi.Label("Selected photo", true),
        _zoomText = new() { Foreground = ToolUi.Grey, Width = 44 },
        _angleText = new() { Foreground = ToolUi.Grey, Width = 44 };
    /// <summary>
    /// The zoom slider works in log2, so 0.2× to 5× sits around 1× at slider value 0. For example,
    /// a value of 1 means 2× and −1 means 0.5×.
    /// </summary>
    private readonly Slider _zoom = ToolUi.Slider(Math.Log2(0.2), Math.Log2(5), 0, 170),
        _angle = ToolUi.Slider(-45, 45, 0, 170);
    /// <summary>
    /// Set while ShowFit writes the sliders, so their ValueChanged handlers don't call Change and
    /// write a rounded copy back into the fit.
    /// </summary>
    private bool _showingFit;
    /// <summary>
    /// Redraw runs one preview at a time; any number of requests made during it collapse into a
    /// single extra pass.
    /// </summary>
    private bool _drawing, _drawAgain;
    /// <summary>
    /// The last pointer position while dragging in the preview, or null when no drag is in
    /// progress.
    /// </summary>
    private Point? _dragFrom;

    public BannerWindow(MainWindow main, AppData data, IEnumerable<string> photos)
    {
        _main = main;
        _data = data;
        ToolUi.SetUp(this, main, "Make a banner", 1180, 880);

        _text = new TextBox { Text = "Happy Birthday!", Width = 330, Padding = new Thickness(4, 3, 4, 3), FontSize = 14 };
        _sheets = ToolUi.Number(5, 44);
        // Only the listed fonts that are installed are offered. If nothing is selected, Read falls
        // back to Arial Black.
        _font = ToolUi.Combo(new[] { "Arial Black", "Impact", "Segoe UI", "Georgia", "Comic Sans MS", "Segoe Script", "Gabriola", "Bahnschrift", "Trebuchet MS", "Times New Roman", "Ink Free" }.Where(f => Fonts.SystemFontFamilies.Any(s => s.Source == f)), 0);
        _textColour = ToolUi.ColourCombo(Color.FromRgb(224, 62, 90));
        _bg = ToolUi.ColourCombo(Colors.White);
        _outlineColour = ToolUi.ColourCombo(Colors.White);
        _borderColour = ToolUi.ColourCombo(Color.FromRgb(212, 175, 55));
        _bold = ToolUi.Check("Bold", true);
        _outline = ToolUi.Check("Outline", true);
        _shadow = ToolUi.Check("Shadow", true);
        _border = ToolUi.Check("Border", true);
        _spacing = ToolUi.Slider(-5, 40, 4, 160);
        _photoStrength = ToolUi.Slider(10, 100, 45, 140);

        // The list may hold more than eight pictures, but only the first eight are ever drawn (see
        // Used).
        _photos = new MediaList(this, MainWindow.IsImageFile, () => main.OpenFilePathsAll.Where(MainWindow.IsImageFile), "pictures", allowFolders: true)
        { Width = 340, Height = 230 };
        _photos.Changed += Rebuild;

        _status = new TextBlock { Foreground = ToolUi.Grey, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        // Scale to fit rather than being cut off.
        _preview = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(0, 8, 0, 0) };
        BuildFitPanel();

        var panel = new StackPanel { Width = 360, Margin = new Thickness(0, 0, 14, 0) };
        panel.Children.Add(ToolUi.Label("Words", true));
        panel.Children.Add(_text);
        panel.Children.Add(ToolUi.Row(ToolUi.Inline("Sheets"), _sheets, ToolUi.Inline("landscape letter / A4 pages (2–16)")));
        panel.Children.Add(ToolUi.Row(ToolUi.Inline("Font"), _font));
        panel.Children.Add(ToolUi.Row(ToolUi.Inline("Letters"), _textColour, ToolUi.Inline("Background"), _bg));
        panel.Children.Add(ToolUi.Row(_bold, _outline, _outlineColour));
        panel.Children.Add(ToolUi.Row(_shadow, _border, _borderColour));
        panel.Children.Add(ToolUi.Row(ToolUi.Inline("Letter spacing"), _spacing));
        panel.Children.Add(ToolUi.Label("Photos behind the words (up to 8)", true));
        panel.Children.Add(_photos);
        panel.Children.Add(ToolUi.Row(ToolUi.Inline("Photo strength"), _photoStrength));
        panel.Children.Add(_fitPanel);

        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Left);
        var buttons = ToolUi.Row(ToolUi.Button("Print…", Print, true), ToolUi.Button("Save as a picture…", SaveAs), ToolUi.Button("Close", Close));
        buttons.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var bottom = new StackPanel();
        bottom.Children.Add(_status);
        bottom.Children.Add(buttons);
        DockPanel.SetDock(bottom, Dock.Bottom);

        var root = new DockPanel { Margin = new Thickness(14) };
        root.Children.Add(bottom);
        root.Children.Add(scroll);
        root.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)), Child = _preview, Padding = new Thickness(10) });
        Content = root;

        // Every style control feeds Rebuild, so a burst of changes produces one preview after the
        // debounce.
        _text.TextChanged += (_, _) => Rebuild();
        _sheets.TextChanged += (_, _) => Rebuild();
        foreach (var c in new[] { _font, _textColour, _bg, _outlineColour, _borderColour })
            c.SelectionChanged += (_, _) => Rebuild();
        foreach (var c in new[] { _bold, _outline, _shadow, _border })
            c.Click += (_, _) => Rebuild();
        foreach (var s in new[] { _spacing, _photoStrength })
            s.ValueChanged += (_, _) => Rebuild();

        // The tick stops the timer so it fires once per pause, then refreshes the fit panel (the
        // list selection may have changed) before drawing.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); ShowFit(); await PreviewAsync(); };
        _photos.AddPaths(photos.Take(8));
        // The first preview waits for Loaded because a constructor can't await PreviewAsync.
        Loaded += async (_, _) => { ShowFit(); await PreviewAsync(); };
    }

    /// <summary>
    /// Whatever is typed is clamped to 2–16, so 40 gives 16 and 0 gives 2.
    /// </summary>
    private int Sheets => (int)Math.Clamp(ToolUi.Read(_sheets, 5), 2, 16);

    /// <summary>
    /// A fresh copy on each call. Its order is the left-to-right order of the panels.
    /// </summary>
    private List<MediaItem> Used => [.. _photos.Items.Take(8)];

    /// <summary>
    /// The selected item counts only if it is among the drawn eight. A selection past the eighth
    /// gives null, which disables the fit panel.
    /// </summary>
    private MediaItem? Chosen => _photos.List.SelectedItem as MediaItem is { } m && Used.Contains(m) ? m : null;
    /// <summary>
    /// Photos never adjusted have no entry and use PhotoFit.Default.
    /// </summary>
    private PhotoFit FitOf(MediaItem i) => _fits.TryGetValue(i, out var f) ? f : PhotoFit.Default;

    private void BuildFitPanel()
    {
        _fitPanel.Children.Add(_fitName);
        _zoom.ToolTip = "Make the photo bigger or smaller (or use the mouse wheel on it)";
        _angle.ToolTip = "Tilt the photo (or Ctrl + mouse wheel on it)";
        TextBlock Wide(string text) { var t = ToolUi.Inline(text); t.Width = 44; return t; }
        _fitPanel.Children.Add(ToolUi.Row(Wide("Zoom"), _zoom, _zoomText,
            EditJobPanel.Small("Fill", () => Change(f => f with { Zoom = 1 })),
            EditJobPanel.Small("Whole", ShowWhole)));
        _fitPanel.Children.Add(ToolUi.Row(Wide("Rotate"), _angle, _angleText,
            EditJobPanel.Small("Level", () => Change(f => f with { Angle = 0 }))));
        _fitPanel.Children.Add(ToolUi.Row(Wide("Turn"),
            EditJobPanel.Small("↺ Left", () => Change(f => f.Turned(false))),
            EditJobPanel.Small("↻ Right", () => Change(f => f.Turned(true))),
            EditJobPanel.Small("⇋ Flip", () => Change(f => f.Flipped()))));
        _fitPanel.Children.Add(ToolUi.Row(Wide("Move"),
            EditJobPanel.Small("◀", () => MoveBy(new Vector(-0.03, 0))),
            EditJobPanel.Small("▶", () => MoveBy(new Vector(0.03, 0))),
            EditJobPanel.Small("▲", () => MoveBy(new Vector(0, -0.03))),
            EditJobPanel.Small("▼", () => MoveBy(new Vector(0, 0.03))),
            EditJobPanel.Small("Centre", () => Change(f => f with { Center = PhotoFit.Default.Center })),
            EditJobPanel.Small("Start over", () => Change(_ => PhotoFit.Default))));
        // Gives each button in the rows built so far a small right gap. The hint label is added
        // afterwards and is not a row.
        foreach (var b in _fitPanel.Children.OfType<StackPanel>().SelectMany(r => r.Children.OfType<Button>()))
            b.Margin = new Thickness(0, 0, 4, 0);
        _fitPanel.Children.Add(ToolUi.Label("Or drag the photo on the banner; the wheel zooms it. If it won't move one way, zoom in.", false));

        // Math.Pow(2, value) undoes the slider's log2, so a value of −1 gives 0.5× zoom. The angle
        // is rounded to a tenth of a degree.
        _zoom.ValueChanged += (_, _) => { if (!_showingFit) Change(f => f with { Zoom = Math.Pow(2, _zoom.Value) }); };
        _angle.ValueChanged += (_, _) => { if (!_showingFit) Change(f => f with { Angle = Math.Round(_angle.Value, 1) }); };

        // Choose selects the panel under the cursor. Capturing the mouse keeps MouseMove events
        // coming even when the pointer leaves the image during a drag.
        _preview.MouseLeftButtonDown += (_, e) =>
        {
            if (!Choose(e.GetPosition(_preview))) return;
            _dragFrom = e.GetPosition(_preview);
            _preview.CaptureMouse();
            e.Handled = true;
        };
        _preview.MouseMove += (_, e) =>
        {
            _preview.Cursor = Used.Count > 0 ? Cursors.SizeAll : null;
            // Moves are incremental: each MouseMove shifts by the distance since the previous
            // event, then resets _dragFrom.
            if (_dragFrom is not { } from || _preview.ActualWidth < 1) return;
            var at = e.GetPosition(_preview);
            _dragFrom = at;
            // Horizontal pixels become fractions of one panel's width. For example, with 4 photos
            // on an 800 px preview, a 20 px drag is 20/800×4 = 0.1 of a panel. Vertical movement
            // is a fraction of the height.
            MoveBy(new((at.X - from.X) / _preview.ActualWidth * Used.Count, (at.Y - from.Y) / _preview.ActualHeight));
        };
        // Releasing capture raises LostMouseCapture, which ends the drag. The same handler also
        // ends it if capture is taken away some other way.
        _preview.MouseLeftButtonUp += (_, _) => _preview.ReleaseMouseCapture();
        _preview.LostMouseCapture += (_, _) => _dragFrom = null;
        _preview.MouseWheel += (_, e) =>
        {
            if (!Choose(e.GetPosition(_preview))) return;
            // Ctrl+wheel tilts by half a degree per event, whatever the delta, clamped to ±45 like
            // the slider. A plain wheel zooms by 1.1 per 120-unit notch, so two notches up give
            // ×1.21, and Change clamps the result.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) Change(f => f with { Angle = Math.Clamp(Math.Round(f.Angle + Math.Sign(e.Delta) * 0.5, 1), -45, 45) });
            else Change(f => f with { Zoom = f.Zoom * Math.Pow(1.1, e.Delta / 120.0) });
            e.Handled = true;
        };
    }

    /// <summary>Pick the panel the cursor is over, which is what the fit sliders then refer to.</summary>
    private bool Choose(Point at)
    {
        // Panels are equal slices of the preview, so x/width×count is the panel index. For
        // example, x=500 of 800 with 3 photos gives 1.875, which is panel 1. The clamp covers x
        // equal to the full width.
        var used = Used;
        if (used.Count == 0 || _preview.ActualWidth < 1) return false;
        var pick = used[Math.Clamp((int)(at.X / _preview.ActualWidth * used.Count), 0, used.Count - 1)];
        // The selection is set only when it differs, so the list isn't scrolled again on every
        // wheel notch or click in the same panel.
        if (!ReferenceEquals(_photos.List.SelectedItem, pick))
        {
            _photos.List.SelectedItem = pick;
            _photos.List.ScrollIntoView(pick);
        }
        return true;
    }

    /// <summary>
    /// The only writer of _fits. It does nothing without a drawable selection. Zoom is clamped to
    /// 0.2–5 after every edit, matching the slider. It then redraws directly rather than through
    /// the debounce, so dragging responds immediately.
    /// </summary>
    private void Change(Func<PhotoFit, PhotoFit> how)
    {
        if (Chosen is not { } i) return;
        var f = how(FitOf(i));
        _fits[i] = f with { Zoom = Math.Clamp(f.Zoom, 0.2, 5) };
        ShowFit();
        Redraw();
    }

    /// <summary>Drag by this much of the preview (the whole row counts as 1,0).</summary>
    private void MoveBy(Vector by) => Change(f => f.Moved(by, Aspect(Chosen!, f), SpaceAspect));

    /// <summary>
    /// Picks a zoom of at most 1 that shows the whole photo, taking zoom 1 as the fill used by the
    /// Fill button. For example, with 5 sheets and 2 photos the space is 3.28; a 1.5 photo gives
    /// 1.5/3.28 ≈ 0.46, and the photo is recentred.
    /// </summary>
    private void ShowWhole()
    {
        Change(f =>
        {
            var a = Aspect(Chosen!, f);
            var space = SpaceAspect;
            return f with { Zoom = a > space ? space / a : a / space, Center = PhotoFit.Default.Center };
        });
    }

    /// <summary>
    /// One panel's width over height in inches. For example, 5 sheets and 4 photos give 5×10.5/4/8
    /// ≈ 1.64. Max(1, …) avoids dividing by zero when there are no photos.
    /// </summary>
    private double SpaceAspect => Sheets * SheetW / Math.Max(1, Used.Count) / SheetH;

    /// <summary>The photo's shape as the editor will use it (width over height, with any
    /// quarter turn), read from the picture's own header rather than by opening it.</summary>
    private double Aspect(MediaItem item, PhotoFit f)
    {
        // When the header can't be probed, 1.5 is assumed and cached like a real value. A probed
        // angle that isn't a multiple of 180 swaps width and height, so a 4000×3000 header at 90
        // gives 0.75, and a fit Turn of 90 then returns 1.33.
        if (!_aspects.TryGetValue(item.Path, out var a))
        {
            a = 1.5;
            try
            {
                var (w, h, angle) = ImageTools.Probe(item.Path);
                a = angle % 180 == 0 ? (double)w / h : (double)h / w;
            }
            catch { }
            _aspects[item.Path] = a;
        }
        return f.Turn % 180 == 0 ? a : 1 / a;
    }

    /// <summary>Move the sliders to the selected photo, without the sliders writing back to it.</summary>
    private void ShowFit()
    {
        // Selects the first list item when nothing is selected, so the fit panel has a photo to
        // act on after photos are added.
        if (_photos.List.SelectedItem is null && _photos.Items.Count > 0) _photos.List.SelectedItem = _photos.Items[0];
        var item = Chosen;
        _fitPanel.IsEnabled = item is not null;
        _fitPanel.Opacity = item is not null ? 1 : 0.5;
        _fitName.Text = item is not null ? "Selected photo: " + item.Name
            : _photos.Items.Count == 0 ? "Selected photo (add one first)"
            : "Selected photo (only the first 8 are used)";
        // With no usable selection the sliders show the defaults, though the panel is disabled.
        var f = item is null ? PhotoFit.Default : FitOf(item);
        _showingFit = true;
        _zoom.Value = Math.Log2(f.Zoom);
        _angle.Value = f.Angle;
        _showingFit = false;
        _zoomText.Text = $"{f.Zoom * 100:0}%";
        _angleText.Text = $"{f.Angle:0.0}°";
    }

    /// <summary>
    /// An async void method because event handlers fire it. A call made during a draw only sets
    /// _drawAgain, and the running loop then draws once more with the latest fits.
    /// </summary>
    private async void Redraw()
    {
        if (_drawing) { _drawAgain = true; return; }
        _drawing = true;
        try { do { _drawAgain = false; await PreviewAsync(); } while (_drawAgain); }
        finally { _drawing = false; }
    }

    private async Task PreviewAsync()
    {
        var build = ++_build;
        var s = Read();
        // The dashed marker is passed only with two or more photos. With one photo the mark is −1,
        // and Render skips it.
        var selected = Chosen is { } i ? Used.IndexOf(i) : -1;
        try
        {
            // Renders at 40 dpi with the shared cache; 5 sheets give 2100 × 320 px.
            var bmp = await ImageTools.RunSta(() => Render(s, 40, _loaded, s.Photos.Count > 1 ? selected : -1));
            // A newer build has started, so this result is dropped along with its status text.
            if (build != _build) return;
            _preview.Source = bmp;
            _status.Text = $"{s.Sheets * SheetW:0.#} × {SheetH:0} in when finished — {s.Sheets} sheets side by side. Trim the white edges and tape them together from the back.";
        }
        catch (Exception ex) { _status.Text = "Can't draw this: " + ex.Message; }
    }

    private void Rebuild() { _debounce.Stop(); _debounce.Start(); }

    /// <summary>
    /// Snapshots the controls on the UI thread into a record, so the render thread never touches
    /// WPF controls. Photo strength 10–100 becomes an opacity of 0.1–1.
    /// </summary>
    private Settings Read() => new(
        _text.Text, Sheets, _font.SelectedItem as string ?? "Arial Black",
        ToolUi.ColourOf(_textColour), ToolUi.ColourOf(_bg),
        _bold.IsChecked == true, _outline.IsChecked == true, ToolUi.ColourOf(_outlineColour),
        _shadow.IsChecked == true, _border.IsChecked == true, ToolUi.ColourOf(_borderColour),
        _spacing.Value, _photoStrength.Value / 100,
        [.. Used.Select(i => (i.Path, FitOf(i)))]);

    private sealed record Settings(
        string Text, int Sheets, string Font, Color Letters, Color Bg, bool Bold,
        bool Outline, Color OutlineColour, bool Shadow, bool Border, Color BorderColour,
        double Spacing, double PhotoStrength, List<(string Path, PhotoFit Fit)> Photos);

    /// <summary>Draw the whole sash: backgrounds, photos (in strips), the words and a border.</summary>
    private static BitmapSource Render(Settings s, double dpi,
        ConcurrentDictionary<string, BitmapSource>? loaded = null, int mark = -1)
    {
        // Canvas size in pixels; at 120 dpi, 5 sheets give 6300 × 960.
        var w = (int)(s.Sheets * SheetW * dpi);
        var h = (int)(SheetH * dpi);
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(s.Bg), null, new Rect(0, 0, w, h));

            if (s.Photos.Count > 0)
            {
                // Part is used as a fraction of the photo. Drawing the image strip/part.Width wide
                // and shifting it by part.X makes that part fill the slot. For example, part width
                // 0.5 draws the photo two strips wide.
                var strip = (double)w / s.Photos.Count; // each photo fills its panel, cropped not stretched
                for (var n = 0; n < s.Photos.Count; n++)
                {
                    var (path, fit) = s.Photos[n];
                    BitmapSource source;
                    Rect part;
                    try
                    {
                        // Swaps width and height when the probed angle plus the fit's turn leaves
                        // the image on its side, so the cropped part matches what Load returns.
                        var (pw, ph, ang) = ImageTools.Probe(path);
                        if ((ang + fit.Turn) % 180 != 0) (pw, ph) = (ph, pw);
                        part = fit.Part((double)pw / ph, strip / h);
                        // Load no bigger than the panel shows it.
                        var growth = Math.Max(strip / part.Width, h / part.Height) *
                            (fit.Angle == 0 ? 1 : ImageTools.StraightenScale(pw, ph, fit.Angle));
                        var want = (int)Math.Min(loaded is null ? 8000 : 2400, Math.Ceiling(growth / 400) * 400);
                        // Size, turn and flip each give a different bitmap, so all three are in
                        // the key. The tilt is applied after the lookup, so it is not in the key.
                        var key = $"{path}|{want}|{fit.Turn}|{fit.Flip}";
                        if (loaded is null || !loaded.TryGetValue(key, out source!))
                        {
                            source = ImageTools.Load(path, want, fit.Turn);
                            if (fit.Flip)
                            {
                                // Frozen so the flipped bitmap can be cached and reused from other
                                // render threads.
                                var flipped = new TransformedBitmap(source, new ScaleTransform(-1, 1));
                                flipped.Freeze();
                                source = flipped;
                            }
                            if (loaded is not null)
                            {
                                if (loaded.Count > 24) loaded.Clear();
                                loaded[key] = source;
                            }
                        }
                        source = ImageTools.Straighten(source, fit.Angle);
                    }
                    catch { continue; }
                    var slot = new Rect(n * strip, 0, strip, h);
                    // The clip keeps a zoomed photo out of neighbouring panels. The two Pops below
                    // undo opacity and then clip, in reverse order of pushing.
                    dc.PushClip(new RectangleGeometry(slot));
                    dc.PushOpacity(s.PhotoStrength);
                    // The picture scaled and shifted so only the chosen part of the photo shows.
                    dc.DrawImage(source, new Rect(slot.X - part.X / part.Width * strip,
                        -part.Y / part.Height * h, strip / part.Width, h / part.Height));
                    dc.Pop();
                    dc.Pop();
                }
            }

            // The border band is 0.6 in at this dpi, or 0 when off, so the text width limit
            // reserves no room for a border that isn't drawn.
            var line = s.Border ? 0.6 * dpi : 0;
            if (s.Border)
            {
                // A thick outer stroke centred half a band in from the edge, then a thin inner
                // line nearly a full band in.
                var border = new Pen(new SolidColorBrush(s.BorderColour), line * 0.35);
                dc.DrawRectangle(null, border, new Rect(line * 0.5, line * 0.5, w - line, h - line));
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(s.BorderColour), line * 0.08),
                    new Rect(line * 0.95, line * 0.95, w - line * 1.9, h - line * 1.9));
            }

            if (!string.IsNullOrWhiteSpace(s.Text))
            {
                var face = new Typeface(new FontFamily(s.Font), FontStyles.Normal,
                    s.Bold ? FontWeights.Black : FontWeights.Normal, FontStretches.Normal);
                // Fit the words into the height with room for the border and letters' own parts.
                var size = h * 0.7;
                var widthLimit = w - 2 * line - h * 0.3;
                double Width(double sz) => s.Text.Sum(ch => Glyph(ch, face, sz).WidthIncludingTrailingWhitespace)
                    + (s.Text.Length - 1) * sz * s.Spacing / 100;
                var width = Width(size);
                if (width > widthLimit) { size *= widthLimit / width; width = Width(size); }

                // Lay the letters out one by one, so the spacing can be set.
                var letters = new GeometryGroup();
                // Centred across the row. The point given to BuildGeometry is the top-left of each
                // letter's line box, so using the line height of 'H' for every letter keeps them
                // on one baseline, centred vertically.
                var x = (w - width) / 2;
                var baseline = (h - Glyph('H', face, size).Height) / 2;
                foreach (var ch in s.Text)
                {
                    var g = Glyph(ch, face, size);
                    letters.Children.Add(g.BuildGeometry(new Point(x, baseline)));
                    x += g.WidthIncludingTrailingWhitespace + size * s.Spacing / 100;
                }
                // The shadow is drawn first, offset 4% right and 5% down of the size, in
                // translucent black.
                if (s.Shadow)
                {
                    dc.PushTransform(new TranslateTransform(size * 0.04, size * 0.05));
                    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(112, 0, 0, 0)), null, letters);
                    dc.Pop();
                }
                // The outline is stroked before the fill, so the fill covers its inner half and
                // about 4% of the size shows outside the letters.
                if (s.Outline) dc.DrawGeometry(null, new Pen(new SolidColorBrush(s.OutlineColour), size * 0.08)
                { LineJoin = PenLineJoin.Round }, letters);
                dc.DrawGeometry(new SolidColorBrush(s.Letters), null, letters);
            }

            // The blue dashed rectangle, inset 3 px, marks the selected panel in the preview only;
            // files are rendered with the default mark of −1.
            if (mark >= 0 && mark < s.Photos.Count)
            {
                var strip = (double)w / s.Photos.Count;
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(58, 141, 222)), 4) { DashStyle = DashStyles.Dash },
                    new Rect(mark * strip + 3, 3, strip - 6, h - 6));
            }
        }
        return ImageTools.Render(visual, w, h, dpi);
    }

    /// <summary>
    /// One letter as formatted text, used only for its geometry and metrics, so the black brush
    /// never shows.
    /// </summary>
    private static FormattedText Glyph(char ch, Typeface face, double size) =>
        new(ch.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size, Brushes.Black, 1);

    /// <summary>
    /// Renders at 120 dpi on an STA thread and writes a PNG to the path. Errors propagate to Print
    /// or SaveAs, which report them.
    /// </summary>
    private async Task<string> RenderFileAsync(string path)
    {
        var s = Read();
        _status.Text = "Drawing the banner…";
        await ImageTools.RunSta(() =>
        {
            ImageTools.Save(Render(s, 120), path, ImageFormat.Png, 92);
            return 0;
        });
        return path;
    }

    private async void Print()
    {
        try
        {
            // A timestamped name in the temp folder, so repeated prints don't overwrite a file the
            // print window may still be using.
            var file = Path.Combine(Path.GetTempPath(), $"calvaVex banner {DateTime.Now:yyyyMMdd-HHmmss}.png");
            await RenderFileAsync(file);
            // One copy per sheet, side by side, so the trimmed sheets tape up into a banner.
            new PrintWindow(this, [new PrintPic(file, 0, 0, null, 1, null, null, null)], null, Sheets).Show();
            _status.Text = $"The banner is in the Print window: {Sheets} sheets across.";
        }
        catch (Exception ex) { _status.Text = "Couldn't print: " + ex.Message; }
    }

    private async void SaveAs()
    {
        // Uses the configured create folder, or the default made-pictures folder when none is set,
        // and creates it if missing. Cancelling the dialog returns before anything is rendered.
        var folder = string.IsNullOrWhiteSpace(_data.CreateFolder) ? Folders.MadePictures : _data.CreateFolder;
        try { Directory.CreateDirectory(folder); } catch { }
        var dlg = new SaveFileDialog
        {
            Title = "Save the banner as…",
            InitialDirectory = folder,
            Filter = "PNG picture|*.png",
            FileName = MainWindow.SafeFileName(string.IsNullOrWhiteSpace(_text.Text) ? "Banner" : _text.Text) + " banner.png"
        };
        if (dlg.ShowDialog(this) != true) return;
        // The saved file is opened only after the render and save have both succeeded.
        try { await RenderFileAsync(dlg.FileName); _status.Text = "Saved " + Path.GetFileName(dlg.FileName); ToolUi.OpenFile(dlg.FileName); }
        catch (Exception ex) { _status.Text = "Couldn't save: " + ex.Message; }
    }
}
