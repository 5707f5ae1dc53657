/*
 * Builds the picture-editing window and drives both its live preview and its batch saving. Each
 * MediaItem in the list carries its own turn, straighten angle, crop, framing, look and
 * decoration. The controls edit whichever item is shown. A 60 ms debounce re-renders the preview
 * through UpdateFraming, and a 500 ms timer folds each pause into one undo step that is also
 * stored per file. The size controls are read through PlanFor into a Plan (pixel size, how it
 * fits, DPI). Process turns a file, that plan and the item's edits into the finished file.
 * RunAsync and ReplaceAsync copy every value first, and _cts lets only one save run at a time.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalvaVex.Editing;

namespace CalvaVex;

/// <summary>Edit pictures: resize, fit to a print size, shrink below a file-size
/// limit, convert format, and crop to any shape by dragging in the preview.</summary>
internal sealed class ImageToolWindow : Window
{
    readonly AppData _data;
    readonly MainWindow _main;
    readonly MediaList _list;

    /// <summary>
    /// The entries are in the same order as the Mode enum, and the selected index is cast to Mode
    /// throughout, so adding or reordering entries has to keep the two in step.
    /// </summary>
    readonly ComboBox _mode = ToolUi.Combo(["Keep the size", "Width × height (pixels)", "Longest side",
                              "Percent", "Print size", "Web and social", "Aim for a file size"], 1);
    readonly WrapPanel _modePanel = new();
    readonly TextBox _w = ToolUi.Number(1920, 64), _h = ToolUi.Number(1080, 64);
    readonly ComboBox _pixFit = ToolUi.Combo(["Fit inside (keep the shape)", "Fill exactly (crop the edges)",
                                      "Stretch to exactly this"],
                                      0);
    readonly CheckBox _noEnlarge = ToolUi.Check("Never make pictures bigger", true);
    readonly TextBox _longest = ToolUi.Number(1920, 64), _percent = ToolUi.Number(50, 64), _kb = ToolUi.Number(500, 64);
    readonly ComboBox _print = ToolUi.Combo(PrintSizes.Select(p => p.Name), 0);
    /// <summary>
    /// Width and height are in inches; metric entries are stored already converted (10 cm is 3.937
    /// in). A width of 0 marks the custom entry: ShowModePanel reveals the custom row for it, and
    /// the print-size handler leaves the typed numbers alone. The saved choice and the IdGuide
    /// lookup both go by the Name text, so renaming an entry loses a saved selection.
    /// </summary>
    internal static readonly (string Name, double W, double H)[] PrintSizes =
    [
        ("4 × 6 in", 4, 6), ("5 × 7 in", 5, 7), ("8 × 10 in", 8, 10), ("3.5 × 5 in", 3.5, 5),
        ("Wallet 2.5 × 3.5 in", 2.5, 3.5), ("4 × 4 in (square)", 4, 4), ("5 × 5 in (square)", 5, 5),
        ("10 × 15 cm", 3.937007874015748, 5.905511811023622), ("13 × 18 cm", 5.118110236220472, 7.086614173228346),
        ("3 × 5 in", 3.0, 5.0), ("6 × 8 in", 6.0, 8.0), ("8 × 12 in", 8.0, 12.0), ("9 × 13 cm", 3.543307086614173, 5.118110236220472),
        ("Passport (US) 2 × 2 in", 2.0, 2.0), ("Passport / ID (EU, UK, AU) 35 × 45 mm", 1.3779527559055118, 1.7716535433070868),
        ("Passport (Canada) 50 × 70 mm", 1.968503937007874, 2.7559055118110236),
        ("Visa (China) 33 × 48 mm", 1.299212598425197, 1.8897637795275593),
        ("Letter 8.5 × 11 in", 8.5, 11), ("A4 210 × 297 mm", 8.267716535433072, 11.692913385826772),
        ("11 × 14 in", 11, 14), ("12 × 18 in", 12, 18), ("16 × 20 in", 16, 20), ("18 × 24 in", 18, 24), ("24 × 36 in", 24, 36),
        ("A3 297 × 420 mm", 11.692913385826772, 16.535433070866144), ("A2 420 × 594 mm", 16.535433070866144, 23.385826771653544),
        ("A1 594 × 841 mm", 23.385826771653544, 33.110236220472444),
        ("Custom size", 0, 0)];
    /// <summary>
    /// _pw and _ph are in the unit picked in _unit; PlanFor converts them to inches with a per-unit
    /// factor before multiplying by the DPI.
    /// </summary>
    readonly TextBox _pw = ToolUi.Number(4, 64), _ph = ToolUi.Number(6, 64), _dpi = ToolUi.Number(300, 64);
    readonly ComboBox _unit = ToolUi.Combo(["inches", "cm", "mm"], 0);
    readonly ComboBox _printFit = ToolUi.Combo(["Fill the print (crop the edges)", "Fit the whole photo (white border)"], 0);
    readonly CheckBox _autoTurn = ToolUi.Check("Turn the print to match each photo (landscape / portrait)", true);
    readonly ComboBox _web = ToolUi.Combo(WebSizes.Select(w => w.Name), 0);
    /// <summary>
    /// An H of 0 means only the longest side is set: PlanFor scales the longer side to W and never
    /// enlarges. Entries with both sides crop to that exact shape and show the keeping row.
    /// </summary>
    static readonly (string Name, int W, int H)[] WebSizes =
    [
        ("Instagram square 1080 × 1080", 1080, 1080), ("Instagram portrait 1080 × 1350", 1080, 1350),
        ("Story / Reels 1080 × 1920", 1080, 1920), ("Facebook post 1200 × 630", 1200, 630),
        ("Facebook cover 1640 × 624", 1640, 624), ("Facebook photo (2048 longest side)", 2048, 0),
        ("X / Twitter 1600 × 900", 1600, 900), ("LinkedIn 1200 × 627", 1200, 627),
        ("YouTube thumbnail 1280 × 720", 1280, 720), ("Email (1600 longest side)", 1600, 0),
        ("Web page (1920 longest side)", 1920, 0), ("Web, large (2048 longest side)", 2048, 0),
        ("Desktop 1920 × 1080", 1920, 1080), ("4K desktop 3840 × 2160", 3840, 2160)];
    /// <summary>
    /// Its index picks the Anchor point used when a crop-kind plan hasn't been framed by hand, in
    /// the preview and in every save.
    /// </summary>
    readonly ComboBox _keep = ToolUi.Combo(["the middle", "the top", "the bottom", "the left", "the right"], 0);
    readonly StackPanel _customRow;
    readonly ComboBox _format = ToolUi.Combo(["Same as the original", "JPEG", "PNG", "BMP", "TIFF", "GIF"], 0);
    readonly Slider _quality = ToolUi.Slider(40, 100, 90, 160);
    readonly TextBlock _qualityText = ToolUi.Inline("90");
    readonly TextBlock _preview = new() { Foreground = ToolUi.Grey, TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0) };
    readonly Button _go;
    string? _folder;
    readonly TextBlock _folderText = new()
    {
        Foreground = ToolUi.Text, TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0), MaxWidth = 225
    };
    /// <summary>
    /// Index 0 makes a free numbered name, 1 overwrites and 2 skips; RunAsync tests these numbers
    /// directly, so the order matters.
    /// </summary>
    readonly ComboBox _exists = ToolUi.Combo(["Add a number", "Replace it", "Skip it"], 0);
    readonly ProgressBar _bar = ToolUi.Progress();
    readonly TextBlock _status = new() { Foreground = ToolUi.Grey, Margin = new(0, 4, 0, 0) };
    /// <summary>
    /// Non-null only while a save or replace is running. It blocks a second run, disables the save
    /// buttons' use, and makes Close and the window's close button cancel instead of closing.
    /// </summary>
    CancellationTokenSource? _cts;
    readonly FramingView _framing = new();
    readonly CropView _cropView = new() { Visibility = Visibility.Collapsed };
    readonly ComboBox _cropShape = ToolUi.Combo(CropShapes.Select(s => s.Name), 0);
    /// <summary>
    /// Value is width : height. 0 means any shape (CropRatio returns null), and −1 means the
    /// picture's own shape, taken as long side over short.
    /// </summary>
    static readonly (string Name, double Value)[] CropShapes =
    [
        ("Any shape", 0), ("Same shape as the picture", -1), ("Square", 1), ("5 : 4  (8 × 10)", 1.25),
        ("4 : 3", 4.0 / 3), ("7 : 5  (5 × 7)", 7.0 / 5), ("3 : 2  (4 × 6)", 3.0 / 2), ("16 : 9  (widescreen)", 16.0 / 9),
        ("2 : 1", 2), ("3 : 1  (panorama)", 3)];
    /// <summary>
    /// _cropping says whether the Crop and rotate tab is showing, as it does at start. _cropFlipped
    /// swaps the chosen shape between wide and tall, and it is cleared whenever a new shape is
    /// picked.
    /// </summary>
    bool _cropping = true, _cropFlipped;
    readonly Slider _zoom = ToolUi.Slider(.3, 5, 1, 180);
    readonly TextBlock _frameInfo = new() { Foreground = ToolUi.Grey, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    readonly Slider _cropZoom = ToolUi.Slider(0, Math.Log2(10), 0, 180); // powers of two of the crop box's size
    readonly Slider _picZoom = ToolUi.Slider(0, Math.Log2(8), 0, 180);   // powers of two of the picture zoom on its own
    readonly TextBlock _picZoomText = new() { Text = "100%", Foreground = ToolUi.Grey, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _cropZoomText = new() { Foreground = ToolUi.Grey, VerticalAlignment = VerticalAlignment.Center };
    readonly Slider _angle = ToolUi.Slider(-45, 45, 0, 220);
    readonly ComboBox _look = ToolUi.Combo(LookSettings.Names, 0);
    readonly Slider _strength = ToolUi.Slider(0, 100, 100, 90);
    readonly Slider _bright = ToolUi.Slider(-100, 100, 0, 90);
    readonly Slider _contrast = ToolUi.Slider(-100, 100, 0, 90);
    readonly DecorEditor _decor = new();
    double _framingAspect = 1.5;                       // the chosen mode's picture shape (width : height)
    FramingView.Look _framingLook = FramingView.Look.Whole;
    readonly TextBlock _angleText = new() { Foreground = ToolUi.Grey, VerticalAlignment = VerticalAlignment.Center, Width = 48 };
    /// <summary>
    /// Angle, look, decoration and framing changes restart this timer, so the costly straighten and
    /// redraw in UpdateFraming runs once the control pauses rather than on every slider tick.
    /// </summary>
    readonly DispatcherTimer _angleDebounce = new() { Interval = TimeSpan.FromMilliseconds(60) };
    readonly EditHistory _history = new();
    readonly HashSet<MediaItem> _tracked = [];
    /// <summary>
    /// Restarted by Touched on every edit; once 500 ms pass without one, FlushHistory records a
    /// single undo step for the whole burst.
    /// </summary>
    readonly DispatcherTimer _historyTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    readonly WrapPanel _frameTools;
    ToggleButton _fitTab, _cropTab;
    /// <summary>
    /// _shown is the item the controls edit. _viewFor is the item the crop view's zoom and pan were
    /// last reset for. _decorFor is the item whose decoration the DecorEditor holds, and setting it
    /// to null forces the editor to reload on the next UpdateFraming.
    /// </summary>
    MediaItem? _viewFor, _shown, _decorFor;
    readonly Button _saveOne, _replace, _undoBtn, _redoBtn;
    /// <summary>
    /// Preview cache: _bmpKey is path|turn|side of _bmpRaw, the file loaded turned at preview size.
    /// _bmpFull is that straightened and given its look, and _bmp is _bmpFull with the crop cut
    /// out. _bmpAngle and _bmpLook record what _bmpFull was made with; NaN in _bmpAngle forces a
    /// remake.
    /// </summary>
    string? _bmpKey;
    BitmapSource? _bmp, _bmpFull, _bmpRaw;
    double _bmpAngle;
    LookSettings? _bmpLook;
    /// <summary>
    /// Raised while code sets controls from an item, so their change handlers neither write the
    /// values back nor start another refresh. _settingZoom also covers the angle slider.
    /// </summary>
    bool _settingLook, _settingZoom;

    /// <summary>
    /// Builds the whole layout in code and wires every control to the shown item. It then restores
    /// the saved print size, shows the mode panel, and adds the starting files last, so the list's
    /// Changed event finds every control in place.
    /// </summary>
    public ImageToolWindow(MainWindow main, AppData data, IEnumerable<string> files)
    {
        _data = data;
        _main = main;
        // An empty setting means the default folder, and the stored "-" means next to each
        // original (a null _folder). SaveFolder writes the same marker back.
        _folder = string.IsNullOrWhiteSpace(data.ImageOutFolder) ? DefaultFolder
                : data.ImageOutFolder == "-" ? null : data.ImageOutFolder;
        ToolUi.SetUp(this, main, "Edit pictures", 1300, 900);
        var root = new DockPanel { Margin = new(14) };

        _list = new MediaList(this, MainWindow.IsImageFile,
            () => main.OpenFilePathsAll.Where(MainWindow.IsImageFile), "pictures", canOrganize: true)
        { MinHeight = 150 };
        _list.Changed += TrackItems;               // any change to the list — including Organize moving a file
        // Subscribed after TrackItems, so stored edits are restored onto new items before the
        // preview reads them.
        _list.Changed += UpdatePreview;
        _list.List.SelectionChanged += (_, _) => UpdatePreview();

        var bottom = new StackPanel { Margin = new(0, 8, 0, 0) };
        bottom.Children.Add(ToolUi.Wrap(ToolUi.Inline("Save to:"),
            _folderText,
            ToolUi.Button("Change…", () =>
            {
                var dlg = new Microsoft.Win32.OpenFolderDialog
                { Title = "Save the pictures in…", InitialDirectory = _folder ?? DefaultFolder };
                // ShowDialog returns a nullable bool; only an explicit true changes and saves the
                // folder.
                if (dlg.ShowDialog(this) == true) { _folder = dlg.FolderName; SaveFolder(); }
            }),
            ToolUi.Button("Next to the originals", () => { _folder = null; SaveFolder(); }),
            ToolUi.Inline("  If it's there:"),
            _exists));
        bottom.Children.Add(_bar);
        _bar.Visibility = Visibility.Collapsed;

        _status.TextWrapping = TextWrapping.Wrap;
        _go = ToolUi.Button("Save", () => Run(), true);
        _go.ToolTip = "Save as a new file; the original stays as it is";
        var replace = ToolUi.Button("Replace the original…",
            () => { if (_shown is { } cur) ReplaceOriginal(cur); });
        replace.ToolTip = "Save over the picture shown in the preview (the original goes to the Recycle Bin)";
        // The discard keeps the call fire-and-forget; RunAsync itself returns at once if a save is
        // already running.
        var only = ToolUi.Button("Save this one", () => { if (_shown is { } cur) _ = RunAsync([cur]); });
        only.ToolTip = "Save just the picture shown in the preview";
        _saveOne = only; _replace = replace;
        var print = ToolUi.Button("Print…", OpenPrint);
        print.ToolTip = "Print these pictures, framed and rotated as set here";
        var buttons = ToolUi.Row(print, replace, only, _go, ToolUi.Button("Open the folder", () =>
        {
            // With no folder chosen it opens the first list item's folder; an empty list passes an
            // empty path to ToolUi.OpenFile.
            string target = _folder ?? Path.GetDirectoryName(_list.Items.FirstOrDefault()?.Path ?? "") ?? "";
            ToolUi.OpenFile(target);
        }), ToolUi.Button("Close", () => { if (_cts != null) _cts.Cancel(); else Close(); }));
        var actions = new DockPanel { Margin = new(0, 8, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Right);
        actions.Children.Add(buttons);
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.Margin = new(0, 0, 12, 0);
        actions.Children.Add(_status);
        bottom.Children.Add(actions);
        _customRow = ToolUi.Row(_pw, ToolUi.Inline("×"), _ph, _unit);

        var format = ToolUi.Row(ToolUi.Inline("Picture type"),
            _format,
            ToolUi.Inline("Quality"),
            _quality, _qualityText);
        _quality.Width = 80;
        _quality.ToolTip = "How good a JPEG is: higher looks better and makes a bigger file";
        _format.ToolTip = "WebP and HEIC can be read but Windows can't write them; they're saved as JPEG.";
        format.Margin = new(12, 2, 0, 2);
        var pane = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        pane.Children.Add(ToolUi.Row(ToolUi.Inline("Size"), _mode));
        pane.Children.Add(_modePanel);
        pane.Children.Add(format);

        _zoom.Width = 150;
        _frameTools = ToolUi.Wrap(ToolUi.Inline("Zoom"), _zoom,
            ToolUi.Button("Centre", () => SetFraming(new Point(.5, .5), 1)),
            ToolUi.Button("Same framing for all", CopyFramingToAll));
        ((Button)_frameTools.Children[^1]).ToolTip = "Use this picture's position and zoom for every picture in the list";
        _frameTools.Margin = new(0, 6, 0, 0);

        _angle.SmallChange = .1; _angle.LargeChange = 1;
        _angle.ToolTip = "Turn the picture by any amount, e.g. to level a sloping horizon (Ctrl + mouse wheel on the preview for fine steps)";
        _angle.Width = 110;
        // Left is passed as a 270° turn to the right, so TurnBy only ever adds and the turn wraps
        // at 360.
        var left90 = ToolUi.Button("↺ 90°", () => TurnBy(270));
        left90.ToolTip = "Turn left (every picture selected in the list)";
        var right90 = ToolUi.Button("↻ 90°", () => TurnBy(90));
        right90.ToolTip = "Turn right (every picture selected in the list)";
        var turnRow = ToolUi.Wrap(ToolUi.Inline("Turn"), left90, right90);
        var straightenRow = ToolUi.Wrap(ToolUi.Inline("Straighten"), _angle, _angleText,
            EditJobPanel.Small("−0.5°", () => _angle.Value -= .5),
            EditJobPanel.Small("+0.5°", () => _angle.Value += .5),
            EditJobPanel.Small("Level", () => _angle.Value = 0));

        _look.Width = 150;
        var looks = new StackPanel();
        foreach (var (label, control) in new (string, FrameworkElement)[]
                 { ("Look", _look), ("Strength", _strength), ("Brightness", _bright), ("Contrast", _contrast) })
        {
            var name = ToolUi.Inline(label); name.Width = 70;
            if (control is Slider s) s.Width = 220;
            var line = ToolUi.Row(name, control); line.Margin = new(0, 4, 0, 4);
            looks.Children.Add(line);
        }
        var looksRow = ToolUi.Wrap(
            ToolUi.Button("Use this look on all", () =>
            {
                if (_shown is not { } cur) return;
                foreach (var i in _list.Items) i.Look = cur.Look;
                Touched(); _status.Text = "Every picture now has this look.";
            }),
            ToolUi.Button("No look", () => { if (_shown is { } cur) { cur.Look = LookSettings.None; ShowLook(cur); UpdateFraming(cur); } }));
        _look.SelectionChanged += (_, _) => LookChanged();
        foreach (var s in new[] { _strength, _bright, _contrast }) s.ValueChanged += (_, _) => LookChanged();

        _angle.ValueChanged += (_, _) =>
        {
            _angleText.Text = $"{_angle.Value:0.0}°";
            // The item gets the angle rounded to 0.1°, and the redraw waits for the debounce.
            // While _settingZoom is up the value is being shown from the item, so nothing is
            // written back.
            if (!_settingZoom && _shown is { } cur) { cur.Angle = Math.Round(_angle.Value, 1); _angleDebounce.Stop(); _angleDebounce.Start(); }
        };
        _angleText.Text = "0.0°";
        // Stopping first makes a single tick fire per pause.
        _angleDebounce.Tick += (_, _) => { _angleDebounce.Stop(); UpdateFraming(_shown); };
        // Each wheel step turns 0.2°, rounded to 0.1° and held within ±45°. Setting the slider
        // then runs its ValueChanged handler, which stores the angle on the item.
        _cropView.Rotate += steps => _angle.Value = Math.Clamp(Math.Round(_angle.Value + steps * 0.2, 1), -45, 45);
        _cropView.Cropped += box =>
        {
            if (_shown is not { } cur) return;
            // The box arrives in the shown orientation and is stored turned back by −Turn, into
            // the file's own way up. From may give null, which stores no crop.
            cur.Crop = CropBox.From(box)?.Turned(-cur.Turn);
            ShowCropZoom(cur); ShowSizes(cur); UpdateFrameInfo(); Touched();
        };
        _cropShape.Width = 190;
        // A new shape starts un-flipped, then the current crop is reshaped to it.
        _cropShape.SelectionChanged += (_, _) => { _cropFlipped = false; ReshapeCrop(); };

        // The same straighten control as the crop view, so straightening works while
        // Fit to shape is showing too.
        _framing.Rotate += steps => _angle.Value = Math.Clamp(Math.Round(_angle.Value + steps * 0.2, 1), -45, 45);

        // Zoom the crop box on its own (in the same shape) — a slider beside the
        // picture zoom, since "zoom" on its own always means zooming the picture.
        _cropZoom.ToolTip = "Make the crop box smaller or bigger, in the same shape";
        // The slider holds log2 of the zoom, so its range 0..log2(10) means a crop-box zoom from
        // 1× to 10×. ZoomCrop replaces the crop, which refreshes the preview.
        _cropZoom.ValueChanged += (_, _) => { if (!_settingZoom) ZoomCrop(Math.Pow(2, _cropZoom.Value)); };
        _picZoom.ToolTip = "Zoom the picture while the crop box stays where it is (or use the mouse wheel on it); right-drag moves the picture";
        _picZoom.ValueChanged += (_, _) => { if (!_settingZoom) _cropView.ZoomPicture(Math.Pow(2, _picZoom.Value)); };
        // Each wheel step multiplies the current view by 1.12, so four steps zoom about 1.57×.
        _cropView.Zoom += steps => _cropView.ZoomPicture(_cropView.View * Math.Pow(1.12, steps));
        _cropView.ViewChanged += ShowPicZoom;                          // capped / reset by the mouse: keep the slider's readout in step
        var fitTab = new StackPanel();
        fitTab.Children.Add(_frameTools);
        fitTab.Children.Add(ToolUi.Label("This size has its own shape, so some of the picture may be left out. " +
                                         "Drag the picture to choose what's in the frame; the wheel zooms.", false));
        var lookTab = new StackPanel();
        lookTab.Children.Add(looks); lookTab.Children.Add(looksRow);

        var flip = ToolUi.Button("Tall / wide", () => { _cropFlipped = !_cropFlipped; ReshapeCrop(); });
        flip.ToolTip = "Swap the shape between tall and wide";
        var whole = ToolUi.Button("Whole picture", () =>
        {
            // Picking Any shape fires the shape handler, which with no ratio only refreshes;
            // SetCrop(null) then removes the crop.
            _cropShape.SelectedIndex = 0; _cropView.ResetView(); SetCrop(null);
        });
        whole.ToolTip = "No crop";
        var everyone = ToolUi.Button("Same crop for all", () =>
        {
            if (_shown is not { } cur) return;
            // The stored box is in the file's own orientation, so pictures with a different Turn
            // get the same region of their file, not of the view.
            foreach (var i in _list.Items) i.Crop = cur.Crop;
            UpdatePreview(); _status.Text = "Every picture now has this crop (you can still change any of them).";
        });
        var cropTab = new StackPanel();
        foreach (var (label, slider, text) in new (string, Slider, TextBlock)[]
                 { ("Zoom picture", _picZoom, _picZoomText), ("Zoom crop box", _cropZoom, _cropZoomText) })
        {
            var name = ToolUi.Inline(label); name.Width = 90;
            cropTab.Children.Add(ToolUi.Row(name, slider, text));
        }
        cropTab.Children.Add(ToolUi.Wrap(ToolUi.Inline("Shape"), _cropShape, flip));
        cropTab.Children.Add(ToolUi.Wrap(whole, everyone));
        cropTab.Children.Add(turnRow);
        cropTab.Children.Add(straightenRow);

        // Exactly one panel is showing at a time; the buttons work as a radio group.
        var host = new ContentControl { Margin = new(0, 4, 4, 0), Focusable = false };
        var tabs = new WrapPanel { Margin = new(0, 8, 0, 0) };
        var toggles = new List<ToggleButton>();
        foreach (var (name, panel) in new (string, UIElement)[]
                 { ("Crop and rotate", cropTab), ("Fit to shape", fitTab), ("Look", lookTab),
                   ("Border", _decor.BorderPanel), ("Shape", _decor.ShapePanel), ("Text", _decor.TextPanel) })
        {
            var tab = new ToggleButton { Content = name, Style = (Style)Application.Current.FindResource("ToolToggle"),
                Padding = new Thickness(9, 4, 9, 4), Margin = new(0, 0, 3, 0) };
            // Clicking a tab checks only that one and swaps its panel in. Only Crop and rotate
            // shows the crop view; the others show the framing view, and the Text tab lets a click
            // place text. UpdateFraming then redraws in the new view.
            tab.Click += (_, _) =>
            {
                foreach (var t in toggles) t.IsChecked = t == tab;
                host.Content = panel;
                _framing.PlaceMode = name == "Text";
                _cropping = name == "Crop and rotate";
                _cropView.Visibility = _cropping ? Visibility.Visible : Visibility.Collapsed;
                _framing.Visibility = _cropping ? Visibility.Collapsed : Visibility.Visible;
                UpdateFraming(_shown);
            };
            toggles.Add(tab); tabs.Children.Add(tab);
        }
        // Fit to shape stays hidden until UpdateFraming finds a plan that crops to a fixed shape.
        toggles[0].IsChecked = true; _cropTab = toggles[0]; _fitTab = toggles[1];
        _fitTab.Visibility = Visibility.Collapsed;

        // Undo / redo / reset. The keys work whenever a picture is selected; they step
        // aside while a text box has the keyboard, so Ctrl+Z still undoes typing there.
        _undoBtn = ToolUi.Button("↶", () => UndoRedo(false));
        _undoBtn.ToolTip = "Undo the last change to the pictures (Ctrl+Z)";
        _redoBtn = ToolUi.Button("↷", () => UndoRedo(true));
        _redoBtn.ToolTip = "Redo (Ctrl+Y)";
        var startOver = ToolUi.Button("Reset", StartOver);
        startOver.ToolTip = "Clear this picture's crop, turn, framing, rotation, look, border, shape and text (you can undo it)";
        _undoBtn.IsEnabled = _redoBtn.IsEnabled = false;
        _undoBtn.MinWidth = _redoBtn.MinWidth = 36;
        _historyTimer.Tick += (_, _) => FlushHistory();
        PreviewKeyDown += (_, e) =>
        {
            if (Keyboard.FocusedElement is TextBox) return;
            var key = Keyboard.Modifiers;
            // The modifiers must be exactly Ctrl for undo; Ctrl+Y or Ctrl+Shift+Z redo.
            if (key == ModifierKeys.Control && e.Key == Key.Z) { UndoRedo(false); e.Handled = true; }
            else if (key == ModifierKeys.Control && e.Key == Key.Y ||
                     key == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.Z)
            { UndoRedo(true); e.Handled = true; }
        };
        host.Content = cropTab;
        _cropView.Visibility = Visibility.Visible;
        _framing.Visibility = Visibility.Collapsed;
        // Decoration edits only restart the debounce; the redraw then comes through UpdateFraming.
        _decor.Changed += () => { _angleDebounce.Stop(); _angleDebounce.Start(); };
        _decor.ApplyToAll += copy =>
        {
            if (_shown is not { } cur) return;
            foreach (var i in _list.Items)
                if (!ReferenceEquals(i, cur)) i.Decor = copy(cur.Decor, i.Decor);
            Touched(); _status.Text = "Done — every picture has it now (you can still change any of them).";
        };
        _framing.Pointed += at => _decor.PlaceSelectedText(at);
        // The framing view reports a drag or wheel. The shown item keeps the new centre and zoom,
        // the zoom slider follows without feeding back, and the redraw waits for the debounce.
        _framing.Framed += (center, z) =>
        {
            if (_shown is { } cur) { cur.FrameCenter = center; cur.FrameZoom = z; }
            ShowZoom(z); UpdateFrameInfo();
            _angleDebounce.Stop(); _angleDebounce.Start();
        };
        _zoom.ValueChanged += (_, _) =>
        {
            if (_settingZoom || _shown is not { } cur) return;
            _framing.Zoom = _zoom.Value;
            cur.FrameCenter = _framing.Center; cur.FrameZoom = _framing.Zoom;
            UpdateFrameInfo(); Touched();
        };
        var undoBar = ToolUi.Row(_undoBtn, _redoBtn, startOver);
        undoBar.VerticalAlignment = VerticalAlignment.Top;
        undoBar.Margin = new(12, 0, 0, 0);
        DockPanel.SetDock(undoBar, Dock.Right);
        var menu = new DockPanel();
        _exists.MinWidth = 125;
        menu.Children.Add(undoBar);
        menu.Children.Add(pane);
        var info = new StackPanel { Margin = new(0, 8, 0, 0) };
        info.Children.Add(menu);
        info.Children.Add(_preview);
        info.Children.Add(_frameInfo);
        info.Children.Add(bottom);
        DockPanel.SetDock(info, Dock.Bottom);
        var right = new DockPanel();
        right.Children.Add(info);
        // The list and the tools take a fixed width on the left; the picture fills the rest.
        var left = new Grid { Width = 420, Margin = new(0, 0, 14, 0) };
        left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.97, GridUnitType.Star) });
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.03, GridUnitType.Star) });
        var tabsScroll = new ScrollViewer { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        Grid.SetRow(tabs, 1); Grid.SetRow(tabsScroll, 2);
        left.Children.Add(_list);
        left.Children.Add(tabs);
        left.Children.Add(tabsScroll);
        DockPanel.SetDock(left, Dock.Left);
        var preview = new Grid();
        preview.Children.Add(_framing);
        preview.Children.Add(_cropView);
        right.Children.Add(preview);
        root.Children.Add(left);
        root.Children.Add(right);
        Content = root;

        // Any size choice can change which controls belong in the panel, so each one rebuilds it
        // before the preview text is redone.
        foreach (var box in new ComboBox[] { _mode, _pixFit, _print, _unit, _printFit, _web, _keep, _format })
            box.SelectionChanged += (_, _) => { ShowModePanel(); UpdatePreview(); };
        foreach (var box in new TextBox[] { _w, _h, _longest, _percent, _kb, _pw, _ph, _dpi })
            box.TextChanged += (_, _) => UpdatePreview();
        foreach (var check in new[] { _noEnlarge, _autoTurn })
            check.Click += (_, _) => UpdatePreview();
        _quality.ValueChanged += (_, _) => _qualityText.Text = $"{_quality.Value:0}";
        // Picking a named size fills in its dimensions in inches so they're right there
        // to see and adjust.
        _print.SelectionChanged += (_, _) =>
        {
            // Only named sizes fill the boxes, always in inches; choosing Custom size keeps
            // whatever was typed. Math.Max turns the −1 of an empty selection into the first
            // entry.
            var p = PrintSizes[Math.Max(0, _print.SelectedIndex)];
            if (p.W > 0) { _unit.SelectedIndex = 0; _pw.Text = $"{p.W:0.##}"; _ph.Text = $"{p.H:0.##}"; }
        };
        // Restoring by name selects the saved size and, through the handler above, fills in its
        // numbers. The saving handler is added afterwards, so the restore doesn't write the
        // setting.
        int saved = Array.FindIndex(PrintSizes, p => p.Name == data.ImageToolPrintSize);
        if (saved >= 0) _print.SelectedIndex = saved;
        _print.SelectionChanged += (_, _) => data.ImageToolPrintSize = PrintSizes[Math.Max(0, _print.SelectedIndex)].Name;
        _mode.SelectedIndex = 0;
        ShowModePanel();
        SaveFolder(false);
        // Adding files last fires the list's Changed event, which tracks the items and draws the
        // first preview with every control already in place.
        _list.AddPaths(files);

        // A running save blocks closing and is told to stop. Otherwise any edits still waiting for
        // the history timer are recorded and stored before the window goes.
        Closing += (_, e) => { if (_cts != null) { _cts.Cancel(); e.Cancel = true; } else FlushHistory(); };
    }

    /// <summary>
    /// Adds files and selects one. A non-zero turn or a crop replaces that picture's own, matched
    /// by path ignoring case; without either, any restored edits stay as they are.
    /// </summary>
    internal void AddAndShow(List<string> files, string show, int turn = 0, CropBox? crop = null)
    {
        _list.AddPaths(files);
        _list.Select(show);
        // Apply the requested turn and crop to the picture shown too.
        if ((turn != 0 || crop != null) && _list.Items.FirstOrDefault(i => string.Equals(i.Path, show, StringComparison.OrdinalIgnoreCase)) is { } item)
        {
            if (turn != 0) item.Turn = turn;
            if (crop != null) item.Crop = crop;
            UpdatePreview();
        }
    }

    // --- Replacing the original ----------------------------------------------------

    /// <summary>Formats this build writes back over themselves. The rest are decoded with WIC,
    /// which can't write WebP or HEIC.</summary>
    static bool CanReplace(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpe" or ".jpeg" or ".jfif" or ".png" or ".bmp" or ".tif" or ".tiff" => true, _ => false
    };

    /// <summary>
    /// async void because it runs from a button. It checks the format and builds the plan only to
    /// show its size in the question; the real work goes to ReplaceAsync after a Yes.
    /// </summary>
    async void ReplaceOriginal(MediaItem item)
    {
        if (!CanReplace(item.Path))
        {
            _status.Text = "This kind of picture (" + Path.GetExtension(item.Path) + ") can't be replaced. Use Save to make a new file."; return;
        }
        // CurrentPlan is null for an unreadable file, which ends here with no message.
        if (CurrentPlan(item, out _, out _) is not { } plan) return;
        if (MessageBox.Show(this,
                $"Replace “{item.Name}” with this edited version ({plan.W} × {plan.H} pixels)?\n\n" +
                "The original goes to the Recycle Bin. Details stored in the photo, like the camera and date taken, aren't kept in the new one.",
                "Replace the original", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await ReplaceAsync(item);
    }

    /// <summary>
    /// Writes the edited picture to a temporary name beside the original, moves the original to the
    /// Recycle Bin, then renames the new file into its place. Everything the save needs is copied
    /// from the item and controls before the await.
    /// </summary>
    async Task ReplaceAsync(MediaItem item)
    {
        if (_cts != null || CurrentPlan(item, out _, out _) is not { } plan) return;
        string path = item.Path, ext = Path.GetExtension(path);
        // The temporary name adds the first six characters of a new GUID in brackets and keeps the
        // extension, so photo.jpg is written as a sibling like "photo (xxxxxx).jpg" in the same
        // format.
        string temp = Path.Combine(Path.GetDirectoryName(path)!,
            $"{Path.GetFileNameWithoutExtension(path)} ({Guid.NewGuid().ToString("N")[..6]}){ext}");
        var mode = (Mode)Math.Max(0, _mode.SelectedIndex);
        // Pictures not framed by hand use the Anchor at zoom 1, the same rule the preview and
        // RunAsync use.
        var center = item.FrameCenter ?? Anchor;
        double zoom = item.FrameCenter == null ? 1 : item.FrameZoom, angle = item.Angle;
        int quality = (int)_quality.Value, turn = item.Turn;
        // A size limit applies only in Aim for a file size mode and only when the original is
        // JPEG, since the replacement keeps the original's format. Process treats 0 as no limit.
        long maxBytes = mode == Mode.FileSize && ImageTools.FormatOf(ext) == ImageFormat.Jpeg
            ? (long)(ToolUi.Read(_kb, 500) * 1024) : 0;
        var look = item.Look; var decor = item.Decor; var crop = item.Crop;
        _cts = new();
        _go.IsEnabled = _saveOne.IsEnabled = _replace.IsEnabled = false;
        _status.Text = "Saving " + item.Name + "…";
        bool binned = false;                                    // true once the original is safely in the Recycle Bin
        try
        {
            // Process writes the temp file in the original's own format, so the file that takes
            // the original's name matches its extension.
            await ImageTools.RunSta(() => Process(path, temp, plan, ImageTools.FormatOf(ext),
                quality, turn, angle, center, zoom, maxBytes, look, decor, crop));
            // Bin the original only after the new file is complete, then give the new file
            // its place: a crash in between leaves both files, never neither.
            if (!RecycleBin.Send(path, new System.Windows.Interop.WindowInteropHelper(this).Handle))
                throw new IOException("the original couldn't be moved to the Recycle Bin.");
            binned = true;
            // The rename happens only after binning, once the original's name is free.
            File.Move(temp, path);
        }
        catch (Exception ex)
        {
            // Before the bin step the original is untouched, so the half-written temp file is
            // removed. After it, the temp file is the only copy and is kept.
            if (!binned) try { File.Delete(temp); } catch { }   // nothing else to explain: the original is untouched
            _status.Text = binned
                ? $"The original is in the Recycle Bin, but the new one couldn't take its name; it's saved as {Path.GetFileName(temp)}. ({ex.Message})"
                : "Not replaced: " + ex.Message; return;
        }
        finally { _cts = null; _go.IsEnabled = _saveOne.IsEnabled = _replace.IsEnabled = true; }
        // The new file already carries the edits: clear them so they aren't applied a
        // second time, and start its history afresh.
        PictureEdit.Plain.ApplyTo(item);
        _historyTimer.Stop(); _history.Restart(item);           // and its edits leave the old file's history
        PictureEditStore.Set(path, PictureEdit.Plain); PictureEditStore.Save();
        // Clearing _bmpKey forces the preview to reload from the rewritten file instead of the
        // cached bitmap, and clearing _decorFor reloads the now-plain decoration.
        UpdateUndoButtons(); _bmpKey = null; _decorFor = null;
        // Refresh that picture's preview from the new file and its size.
        try { item.Thumb = await Task.Run(() => ImageTools.Load(path, 96)); item.Info = $"{plan.W} × {plan.H}  ·  {new FileInfo(path).Length/1024.0/1024:0.#} MB"; }
        catch { }
        item.Status = "✔ replaced";
        UpdatePreview();
        _main.PictureReplaced(path);
        _status.Text = "Replaced " + item.Name + ". The original is in the Recycle Bin.";
    }

    // --- Output destination ---------------------------------------------------------

    static string DefaultFolder => Folders.Resized;

    /// <remarks>Shows the chosen folder and, when asked, remembers it.</remarks>
    void SaveFolder(bool save = true)
    {
        // A null folder means saving next to each original, shown as text instead of a path.
        _folderText.Text = _folder ?? "Next to each original (with “(edited)” added to the name)";
        _folderText.ToolTip = _folderText.Text;
        if (save) _data.ImageOutFolder = _folder ?? "-";
    }

    /// <remarks>Rebuilds the options panel when the size method changes.</remarks>
    void ShowModePanel()
    {
        // Every option control is reused, and a WPF element can have only one parent panel, so
        // each is first detached from wherever the last mode put it.
        _modePanel.Children.Clear();
        // Step back from whatever container a control currently belongs to.
        foreach (var control in new UIElement[] { _w, _h, _pixFit, _noEnlarge, _longest, _percent, _kb, _print,
                                                  _pw, _ph, _unit, _dpi, _printFit, _autoTurn, _web, _keep, _customRow })
            if (control is FrameworkElement f && f.Parent is Panel p) p.Children.Remove(control);

        // A missing selection (−1) is read as the first mode.
        var mode = (Mode)Math.Max(0, _mode.SelectedIndex);
        bool keepRow = false;                              // "keeping the middle" only applies to fits that can crop
        switch (mode)
        {
            case Mode.Pixels:
                Show(ToolUi.Row(_w, ToolUi.Inline("×"), _h, ToolUi.Inline("pixels")), _pixFit, _noEnlarge);
                // The keeping row appears only for Fill exactly, the one pixel fit that crops.
                keepRow = _pixFit.SelectedIndex == 1;
                break;
            case Mode.Longest: Show(ToolUi.Row(ToolUi.Inline("Longest side"), _longest, ToolUi.Inline("pixels")), _noEnlarge); break;
            case Mode.Percent: Show(ToolUi.Row(_percent, ToolUi.Inline("% of the original size"))); break;
            case Mode.Print:
                Show(_print);
                // "Custom size" reveals its own width / height / unit row (a named size
                // is just those numbers).
                if (PrintSizes[Math.Max(0, _print.SelectedIndex)].W == 0)
                {
                    // The detach loop also pulled _pw, _ph and _unit out of this row, so it is
                    // refilled before being shown.
                    _customRow.Children.Clear();
                    foreach (var c in new UIElement[] { _pw, ToolUi.Inline("×"), _ph, _unit }) _customRow.Children.Add(c);
                    Show(_customRow);
                }
                Show(ToolUi.Row(_dpi, ToolUi.Inline("DPI")), _printFit, _autoTurn);
                keepRow = _printFit.SelectedIndex == 0;
                break;
            case Mode.Web:
                Show(_web);
                // Sizes with both sides crop to their shape, so only they get the keeping row.
                keepRow = WebSizes[Math.Max(0, _web.SelectedIndex)].H > 0;
                break;
            case Mode.FileSize: Show(ToolUi.Row(ToolUi.Inline("At most"), _kb, ToolUi.Inline("KB per picture"))); break;
        }
        if (keepRow) Show(ToolUi.Row(ToolUi.Inline("keeping"), _keep));
        // Each child gets at least 6 px on the left and 2 px above and below.
        foreach (FrameworkElement c in _modePanel.Children) c.Margin = new(Math.Max(6, c.Margin.Left), 2, c.Margin.Right, 2);
        void Show(params UIElement[] e) { foreach (var c in e) _modePanel.Children.Add(c); }
        _mode.ToolTip = mode switch
        {
            Mode.Keep => "The picture keeps its pixels (less anything you crop)",
            Mode.Print => "300 DPI is photo quality",
            Mode.FileSize => "Saved as JPEG: the best quality that fits, made smaller only if it has to be",
            Mode.Web => "Sizes with both sides fill that shape exactly; “longest side” ones keep the picture's shape",
            _ => null
        };
    }

    // --- Working ---------------------------------------------------------------------

    sealed record Plan(int W, int H, Kind Kind, double Dpi, string Note);

    /// <summary>
    /// Same order as the _mode list, whose index is cast straight to this enum.
    /// </summary>
    enum Mode { Keep, Pixels, Longest, Percent, Print, Web, FileSize }
    /// <summary>
    /// Scale keeps the shape at Plan's size; Crop fills the exact size and cuts the edges; Pad fits
    /// inside and fills the rest with white; Stretch forces the exact size whatever the shape.
    /// </summary>
    enum Kind { Scale, Crop, Pad, Stretch }

    /// <summary>What each size setting means for a picture of this exact size.</summary>
    Plan PlanFor(int w, int h)
    {
        // w and h are the picture's size after turning and cropping, as SizeOf gives them.
        var mode = (Mode)Math.Max(0, _mode.SelectedIndex);
        bool noBigger = _noEnlarge.IsChecked == true;
        // Rounds both sides and keeps at least 1 pixel; scaled plans always carry 96 DPI.
        Plan Scale(double s, string note = "")
            => new(Math.Max(1, (int)Math.Round(w * s)), Math.Max(1, (int)Math.Round(h * s)), Kind.Scale, 96.0, note);
        switch (mode)
        {
            case Mode.Pixels:
            {
                // Both target sides are held at 1 or more. Fit inside example: 4000 × 3000 into
                // 1920 × 1080 takes min(0.48, 0.36) = 0.36, giving 1440 × 1080; with Never make
                // bigger, an 800 × 600 picture stays at scale 1.
                int tw = (int)Math.Max(1, ToolUi.Read(_w, 1920)), th = (int)Math.Max(1, ToolUi.Read(_h, 1080));
                return ((Mode.Pixels, 0) switch
                {
                    _ when _pixFit.SelectedIndex == 1 => new Plan(tw, th, Kind.Crop, 96.0, ""),
                    _ when _pixFit.SelectedIndex == 2 => new Plan(tw, th, Kind.Stretch, 96.0, ""),
                    _ => Scale(Math.Min(noBigger ? 1.0 : double.MaxValue, Math.Min(tw / (double)w, th / (double)h)))
                });
            }
            // Example: 1920 over a 4000 × 3000 picture is 0.48, giving 1920 × 1440.
            case Mode.Longest: return Scale(Math.Min(noBigger ? 1.0 : double.MaxValue, ToolUi.Read(_longest, 1920) / Math.Max(w, h)));
            // Clamped to 1..1000 %, so the scale runs from 0.01 to 10.
            case Mode.Percent: return Scale(Math.Clamp(ToolUi.Read(_percent, 100), 1, 1000) / 100.0);
            case Mode.Print:
            {
                double per = _unit.SelectedIndex switch { 1 => 0.39370078740157477, 2 => 0.03937007874015748, _ => 1.0 }; // inches per unit: in, cm, mm
                // The print DPI is held to 30..1200.
                double tw = ToolUi.Read(_pw, 4) * per, th = ToolUi.Read(_ph, 6) * per, dpi = Math.Clamp(ToolUi.Read(_dpi, 300), 30, 1200);
                if (_autoTurn.IsChecked == true && (w > h) != (tw > th) && Math.Abs(tw - th) > .001)
                    (tw, th) = (th, tw);                                         // match the photo's landscape/portrait so little is cropped
                // Example: 4 × 6 in at 300 DPI is 1200 × 1800; for a 6000 × 4000 landscape photo
                // with auto-turn on, it becomes 6 × 4 in, so 1800 × 1200.
                int tpw = (int)Math.Round(tw * dpi), tph = (int)Math.Round(th * dpi);
                // Fill takes the larger ratio so the print is covered; Fit takes the smaller so
                // the whole photo shows. In the 6000 × 4000 example both ratios are 0.3.
                double scale = _printFit.SelectedIndex == 0 ? Math.Max(tpw / (double)w, tph / (double)h)
                                                            : Math.Min(tpw / (double)w, tph / (double)h);
                // Above 1.05 the photo has to be enlarged: a 1200 × 800 photo for 6 × 4 in at 300
                // DPI needs scale 1.5, so the note reports 300 / 1.5 = 200 DPI.
                string note = $"{tw:0.##} × {th:0.##} in at {dpi:0} DPI" + (scale > 1.05 ? $" — the photo is only {dpi / scale:0} DPI at this size, so it may print soft" : "");
                return new Plan(tpw, tph, _printFit.SelectedIndex == 0 ? Kind.Crop : Kind.Pad, dpi, note);
            }
            case Mode.Web:
            {
                var sz = WebSizes[Math.Max(0, _web.SelectedIndex)];
                return sz.H <= 0 ? Scale(Math.Min(1, sz.W / (double)Math.Max(w, h)))
                                 : new Plan(sz.W, sz.H, Kind.Crop, 96.0, "");
            }
            // Keep the size and Aim for a file size both keep every pixel at this stage.
            default: return Scale(1);
        }
    }

    /// <summary>Where the crop window sits when "keeping the middle" and not framed by hand.</summary>
    Point Anchor => _keep.SelectedIndex switch
    {
        1 => new(.5, 0), 2 => new(.5, 1), 3 => new(0, .5), 4 => new(1, .5), _ => new(.5, .5)
    };

    /// <summary>Turns every picture selected in the list (just the shown one if it isn't
    /// selected) a quarter turn, keeping whatever part of the picture is in the frame — the
    /// centre's coordinates are swapped and flipped to match the new shape, and the preview
    /// follows.</summary>
    void TurnBy(int degrees)
    {
        if (_shown is not { } cur) return;
        // If the shown picture is part of the selection the whole selection turns; otherwise only
        // the shown one does.
        var targets = _list.Selected.Contains(cur) ? _list.Selected : [cur];
        foreach (var item in targets)
        {
            item.Turn = (item.Turn + degrees) % 360;
            if (item.FrameCenter is { } c)       // point (x, y) of a (u, v) turned clockwise becomes (1 − v, u)
                item.FrameCenter = degrees == 90 ? new(1 - c.Y, c.X) : new(c.Y, 1 - c.X);
        }
        UpdatePreview();
    }

    void UpdatePreview()
    {
        // The picture shown is the first selection, or the first row when nothing is selected.
        var cur = _list.Selected.FirstOrDefault() ?? _list.Items.FirstOrDefault();
        UpdateFraming(cur);
        if (cur is null) { _preview.Text = ""; _go.Content = "Save"; return; }
        // The main button names the count when there are several pictures, and Save this one hides
        // when the list holds just one. UpdateFraming runs even with nothing to show, so both
        // views are cleared.
        _go.Content = _list.Items.Count == 1 ? "Save" : $"Save all {_list.Items.Count}";
        _saveOne.Visibility = _list.Items.Count == 1 ? Visibility.Collapsed : Visibility.Visible;
        ShowSizes(cur);
    }

    /// <summary>The picture's size the way up it's shown, and the size of its crop.</summary>
    static (int W, int H, int CropW, int CropH) SizeOf(MediaItem item)
    {
        int turn = item.Turn;
        // Probe gives the stored size and the file's own rotation. With the extra Turn, an odd
        // number of quarter turns swaps the sides: stored 4000 × 3000 with rotation 90 and turn 0
        // shows 3000 × 4000.
        var (w, h, rotation) = ImageTools.Probe(item.Path);
        if ((rotation + turn) % 180 != 0) (w, h) = (h, w);
        // The crop is kept in the file's own way up, so it is turned by Turn before being measured
        // against the shown size.
        var (cw, ch) = item.Crop is { } c ? c.Turned(turn).Pixels(w, h) : (w, h);
        return (w, h, cw, ch);
    }

    /// <remarks>Describes the shown picture's file size, crop, and the resulting dimensions.</remarks>
    void ShowSizes(MediaItem item)
    {
        // Any failure to read or measure the file puts the error in the text instead of throwing.
        try
        {
            var (sw, sh, cw, ch) = SizeOf(item);
            var plan = PlanFor(cw, ch);
            string extra = (Mode)_mode.SelectedIndex == Mode.FileSize ? $" (at most {ToolUi.Read(_kb, 500):0} KB)" : "";
            _preview.Text = $"{item.Name}:  {sw} × {sh}{(item.Crop == null ? "" : $"  →  cropped to {cw} × {ch}")}  →  {plan.W} × {plan.H} pixels{extra}" +
                            (plan.Note.Length > 0 ? "\n" + plan.Note : "") +
                            (plan.Kind == Kind.Crop ? "\nThe edges are cropped to fit the shape." : plan.Kind == Kind.Pad ? "\nWhite borders fill the rest." : "");
        }
        catch (Exception e) { _preview.Text = item.Name + ": can't read it (" + e.Message + ")"; }
    }

    /// <summary>
    /// async void wrapper so the button's action can start the whole-list save.
    /// </summary>
    async void Run() => await RunAsync(null);

    async Task RunAsync(IReadOnlyList<MediaItem>? only)
    {
        // Only one save at a time: a second click while _cts is set does nothing.
        if (_cts != null) return;
        // null means every item. The list is copied, so changes to the list during the run don't
        // affect it.
        var items = (only ?? _list.Items).ToList();
        if (items.Count == 0) { _status.Text = "Add some pictures first."; return; }

        var mode = (Mode)Math.Max(0, _mode.SelectedIndex);
        // Aim for a file size forces JPEG; otherwise the format list's index is cast straight to
        // ImageFormat, so its entries must follow that enum's order.
        var format = (ImageFormat)(mode == Mode.FileSize ? (int)ImageFormat.Jpeg : Math.Max(0, _format.SelectedIndex));
        int quality = (int)_quality.Value, exists = _exists.SelectedIndex;
        long maxBytes = (long)(ToolUi.Read(_kb, 500) * 1024);
        var anchor = Anchor;                    // chosen crop position when not framed by hand
        string? folder = _folder;
        // One frozen plan per picture, measured up front on the UI thread; the background
        // save then reads only these, never a control.
        // Keyed by path ignoring case. A picture whose size can't be read has no entry and is
        // counted as failed in the loop.
        var snapshot = new Dictionary<string, Plan>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            try { var (_, _, w, h) = SizeOf(item); snapshot[item.Path] = PlanFor(w, h); }
            catch { /* A picture that can't be read is skipped and reported below. */ }
            // Results from an earlier run are cleared before this one starts.
            item.Status = "";
        }

        // The chosen folder is created if needed, before the run starts; saves next to the
        // originals need no new folder.
        if (folder != null)
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) { _status.Text = "Can't use the save folder: " + ex.Message; return; }

        _cts = new();
        var ct = _cts.Token;
        _go.IsEnabled = _saveOne.IsEnabled = _replace.IsEnabled = false;
        // The bar shows only for more than one picture; its value is the fraction of the list
        // finished.
        _bar.Value = 0; _bar.Visibility = items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        int done = 0, failed = 0, skipped = 0;

        foreach (var item in items)
        {
            // Cancelling is checked only between pictures, so the one being saved always finishes.
            if (ct.IsCancellationRequested) break;
            _status.Text = $"Working on {item.Name} ({done + failed + skipped + 1} of {items.Count})…";
            if (!snapshot.TryGetValue(item.Path, out var plan)) { item.Status = "✕ can't read it"; failed++; continue; }

            // The extension always follows the output format (a JPEG can't be named .png).
            string ext = ImageTools.Extension(format, item.Path);
            string dir = folder ?? Path.GetDirectoryName(item.Path)!;
            // " (edited)" is added when saving next to the original or into the original's own
            // folder, so a.jpg saved next to itself as PNG becomes "a (edited).png".
            string baseName = Path.GetFileNameWithoutExtension(item.Path) + (folder == null || SameDir(dir, item.Path) ? " (edited)" : "");
            string target = Path.Combine(dir, baseName + ext);

            if (File.Exists(target))
            {
                if (exists == 2) { item.Status = "skipped (already there)"; skipped++; continue; }
                // Add a number asks FreeName for an unused name with that base and extension;
                // Replace it leaves the target as it is.
                if (exists == 0) target = ImageTools.FreeName(dir, baseName, ext);
                // "Replace it" overwrites.
            }
            if (string.Equals(target, item.Path, StringComparison.OrdinalIgnoreCase))
                target = ImageTools.FreeName(dir, baseName + " (2)", ext);   // never on top of the original

            try
            {
                // Values are copied to locals, so the work passed to RunSta reads fixed values
                // even if the item is edited meanwhile.
                var center = item.FrameCenter ?? anchor;
                double zoom = item.FrameCenter == null ? 1 : item.FrameZoom, angle = item.Angle;
                var look = item.Look; var decor = item.Decor; var crop = item.Crop;
                int turn = item.Turn;
                long written = await ImageTools.RunSta(() => Process(item.Path, target, plan,
                    format, quality, turn, angle, center, zoom, mode == Mode.FileSize ? maxBytes : 0, look, decor, crop));
                item.Output = target;                       // double-click the line to open it
                item.Status = $"✔ {plan.W} × {plan.H}  ·  {written/1024.0:0} KB  →  {Path.GetFileName(target)}"; done++;
            }
            catch (Exception ex) { item.Status = "✕ " + ex.Message; failed++; }

            _bar.Value = (double)(done + failed + skipped) / items.Count;
        }

        _status.Text = (ct.IsCancellationRequested ? "Stopped. " : "Finished. ")
            + $"{done} saved" + (failed > 0 ? $", {failed} failed" : "") + (skipped > 0 ? $", {skipped} skipped" : "")
            + (done > 0 ? " — double-click one to open it." : "");
        _bar.Visibility = Visibility.Collapsed;
        _cts = null; _go.IsEnabled = _saveOne.IsEnabled = _replace.IsEnabled = true;
        // Removing before adding keeps exactly one handler however many runs there have been.
        _list.List.MouseDoubleClick -= OpenOutput; _list.List.MouseDoubleClick += OpenOutput;
    }

    void OpenOutput(object s, MouseButtonEventArgs e)
    {
        // Only an item saved in this window whose file still exists is opened.
        if (_list.List.SelectedItem is MediaItem { Output: { } f } && File.Exists(f)) ToolUi.OpenFile(f);
    }

    /// <summary>
    /// Both sides become full paths and lose a trailing backslash before a case-insensitive
    /// compare, so a folder given with or without one matches.
    /// </summary>
    static bool SameDir(string dir, string file) => string.Equals(
        Path.GetFullPath(dir).TrimEnd('\\'), Path.GetDirectoryName(Path.GetFullPath(file))!.TrimEnd('\\'),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>Makes one finished picture and saves it: loaded only as large as the plan
    /// needs, turned, straightened, cropped, sized, given its look and decoration, and —
    /// with a file-size limit — saved as the best JPEG that fits, made smaller if none does.</summary>
    /// <returns>The size of the saved file in bytes.</returns>
    static long Process(string path, string target, Plan plan, ImageFormat format, int quality, int turn, double angle,
                        Point center, double zoom, long maxBytes, LookSettings? look = null, Decor? decor = null, CropBox? crop = null)
    {
        // rotation is the file's own and turn the user's; their total decides both the load
        // orientation and which stored side is the shown width.
        var (fileW, fileH, rotation) = ImageTools.Probe(path);
        int total = rotation + turn;
        // Loads the file at the given scale, never above full size, turned by the total. It then
        // straightens it and cuts the crop out; each branch below calls it once with the scale it
        // needs.
        BitmapSource Source(double scale)
        {
            var straight = ImageTools.Straighten(ImageTools.LoadScaled(path, Math.Min(1, scale), total), angle);
            return crop != null ? crop.Cut(straight) : straight;
        }
        int w = total % 180 == 0 ? fileW : fileH, h = total % 180 == 0 ? fileH : fileW;
        // From here the crop is in the shown orientation, matching w, h and the loaded bitmap.
        crop = crop?.Turned(turn);
        var (cw, ch) = crop is { } c ? c.Pixels(w, h) : (w, h);

        BitmapSource result;
        if (plan.Kind == Kind.Crop)
        {
            // CropRect gives the window at the plan's shape around center at zoom, as fractions of
            // the cropped picture, and scale makes that window's pixels reach the plan size. If
            // the window were 0.5 × 1 of a 3000 × 2000 crop for a 1080 × 1080 plan, scale would be
            // max(1080 / 1500, 1080 / 2000) = 0.72.
            var rect = FramingView.CropRect((double)cw / ch, (double)plan.W / plan.H, center, zoom, out _);
            double scale = Math.Max(plan.W / (cw * rect.Width), plan.H / (ch * rect.Height));
            // A straightened picture loads at a scale adjusted by StraightenScale for that angle,
            // the same factor UpdateFrameInfo divides by.
            if (angle != 0) scale *= ImageTools.StraightenScale(w, h, angle);
            result = ImageTools.Resize(ImageTools.CropOrPad(Source(scale), rect, Colors.White), plan.W, plan.H, plan.Dpi);
        }
        else
        {
            // Pad fits inside with the smaller ratio; Scale and Stretch cover with the larger.
            // Example: 4000 × 3000 padded to 1800 × 1200 uses min(0.45, 0.4) = 0.4.
            double scale = plan.Kind == Kind.Pad ? Math.Min((double)plan.W / cw, (double)plan.H / ch)
                                                 : Math.Max((double)plan.W / cw, (double)plan.H / ch);
            if (angle != 0) scale *= ImageTools.StraightenScale(w, h, angle);
            var src = Source(scale);
            // Pad centres the picture on white at the plan size; the others resize straight to it.
            result = plan.Kind == Kind.Pad
                ? ImageTools.Fit(src, plan.W, plan.H, false, new Point(.5, .5), Colors.White, plan.Dpi)
                : ImageTools.Resize(src, plan.W, plan.H, plan.Dpi);
        }
        // The look is applied before the decoration, so borders and text aren't changed by the
        // look.
        if (look != null && !look.IsPlain) result = PhotoLooks.Apply(result, look);
        if (decor != null && !decor.IsPlain) result = DecorRenderer.Apply(result, decor);

        // Without a limit the result is saved once, in the asked format and quality.
        if (maxBytes <= 0) return ImageTools.Save(result, target, format, quality);
        // The best JPEG quality that fits; failing that, a smaller picture and try again.
        for (int round = 0; round < 10; round++)
        {
            // Binary search over JPEG quality 35..95 for the highest that fits: 65 first, then 80
            // or 49, and so on, about six trial encodes per round.
            int low = 35, high = 95, best = -1;
            while (low <= high)
            {
                int q = (low + high) / 2;
                if (ImageTools.Encode(result, ImageFormat.Jpeg, q).Length <= maxBytes) { best = q; low = q + 1; }
                else high = q - 1;
            }
            if (best >= 0) return ImageTools.Save(result, target, ImageFormat.Jpeg, best);
            // Nothing fit, so both sides shrink to 85% (at least 16 px) and the search repeats;
            // after ten rounds the picture is about 20% of its starting width.
            result = ImageTools.Resize(result, Math.Max(16, (int)(result.PixelWidth * .85)),
                                       Math.Max(16, (int)(result.PixelHeight * .85)), plan.Dpi);
        }
        // If even the tenth size doesn't fit, it is saved at the lowest quality tried, whatever
        // its size.
        return ImageTools.Save(result, target, ImageFormat.Jpeg, 35);
    }

    /// <summary>The picture's plan at its current turn and crop, with the size it's cut to,
    /// or null if the file can't be read.</summary>
    Plan? CurrentPlan(MediaItem item, out int w, out int h)
    {
        // Returns the cropped size through w and h for callers that need it; both stay 0 on
        // failure.
        w = h = 0;
        try { var (_, _, cw, ch) = SizeOf(item); w = cw; h = ch; return PlanFor(cw, ch); }
        catch { return null; }
    }

    /// <summary>Shows <paramref name="item"/> in the preview: in the crop view, or fitted into
    /// the chosen size's shape, since a fixed print or web size rarely matches the picture's.</summary>
    async void UpdateFraming(MediaItem? item)
    {
        // Every call sets the shown item and restarts the history timer, so any change that
        // redraws also becomes part of an undo step.
        _shown = item;
        Touched();
        _saveOne.IsEnabled = _replace.IsEnabled = item != null && _cts == null;    // not while a Save is running
        // With nothing to show or an unreadable file, both views are cleared and the framing tools
        // disabled.
        if (item == null || CurrentPlan(item, out _, out _) is not { } plan)
        { _framing.Show(null, 1.5, FramingView.Look.Whole, default, 1); _cropView.Show(null, CropMath.Whole); _frameTools.IsEnabled = false; _frameInfo.Text = ""; return; }

        var look = plan.Kind switch
        {
            Kind.Crop => FramingView.Look.Crop,        // choose what's cut out by hand
            Kind.Pad => FramingView.Look.Border,       // show what the white borders replace
            _ => FramingView.Look.Whole                // nothing is cut: just zoom
        };
        _frameTools.IsEnabled = look == FramingView.Look.Crop;
        _fitTab.Visibility = look == FramingView.Look.Crop ? Visibility.Visible : Visibility.Collapsed;   // Crop sizes only
        if (look != FramingView.Look.Crop && _fitTab.IsChecked == true)
        { _cropTab.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); return; }   // switch back before leaving Crop sizes

        // The image under the interaction: the file scaled down to what the preview needs;
        // outside the crop view a crop is enlarged so its part still has enough pixels.
        int side = !_cropping && item.Crop is { } part ? (int)Math.Min(4000, 1600.0 / Math.Max(part.W, part.H)) : 1600;
        // The key includes the load size, so moving in or out of the crop view with a crop
        // reloads. Example: with a crop whose larger side is 0.5, the load is 1600 / 0.5 = 3200,
        // capped at 4000.
        string key = item.Path + "|" + item.Turn + "|" + side;
        if (_bmpKey != key)
        {
            _bmpKey = key; _bmpFull = _bmp = null;          // blank until loaded
            int turn = item.Turn; string path = item.Path;
            // NaN never equals an angle, so the straightened copy is always remade after a new
            // load.
            _bmpRaw = null; _bmpAngle = double.NaN;
            try { _bmpRaw = await Task.Run(() => ImageTools.Load(path, side, turn)); } catch { }
            if (_bmpKey != key) return;                     // changed since: its load carries the current one
        }
        // The straightened copy, with its look, is made when the angle or look changes,
        // not on every frame, on its own thread so the window isn't frozen meanwhile.
        if (_bmpRaw is { } raw && (_bmpAngle != item.Angle || _bmpLook != item.Look))
        {
            // The angle and look are recorded before the await, so a later call with the same
            // values doesn't start the same work again.
            double angle = item.Angle; var newLook = item.Look; _bmpAngle = angle; _bmpLook = newLook;
            BitmapSource full;
            try
            {
                var turned = angle == 0 ? raw : await ImageTools.RunSta(() => ImageTools.Straighten(raw, angle));
                full = newLook.IsPlain ? turned : await Task.Run(() => PhotoLooks.Apply(turned, newLook));
            }
            catch { full = raw; }
            if (_bmpKey != key || !ReferenceEquals(_shown, item)) return;     // changed since: that later angle carries on from here
            _bmpFull = full;
        }
        // Cut the crop out of the straightened picture.
        var c = item.Crop?.Turned(item.Turn);
        // The crop is cut from the straightened picture, so it matches what the crop view shows.
        _bmp = _bmpFull is { } f && c != null ? c.Cut(f) : _bmpFull;
        ShowLook(item);
        // _settingZoom keeps the angle handler from writing the value back to the item and
        // restarting the debounce.
        _settingZoom = true; _angle.Value = item.Angle; _settingZoom = false;
        // Chooses which parts of the picture, rather than filling the frame: the crop
        // window is dragged inside the full picture at the frame's shape. Whatever sits
        // outside it is cropped off (the picture keeps its own proportions).
        var center = item.FrameCenter ?? Anchor;
        double zoom = item.FrameCenter == null ? 1 : item.FrameZoom;
        _framingAspect = (double)plan.W / plan.H; _framingLook = look;
        // The guide is looked up by the print size's name, and only when that size crops.
        _framing.Guide = (Mode)_mode.SelectedIndex == Mode.Print && look == FramingView.Look.Crop
            ? IdGuide.For(PrintSizes[Math.Max(0, _print.SelectedIndex)].Name) : null;
        _framing.Show(_bmp, _framingAspect, look, center, zoom);
        // The decoration editor loads only when the shown item changes, not on every redraw;
        // setting _decorFor to null forces a reload.
        if (!ReferenceEquals(_decorFor, item)) { _decorFor = item; _decor.Load(item); }
        if (_cropping)
        {
            _cropView.Ratio = CropRatio();
            // Zoom and pan reset for a new item or when there's no crop; otherwise they stay while
            // the crop changes.
            if (!ReferenceEquals(_viewFor, item) || c == null) { _viewFor = item; _cropView.ResetView(); }
            _cropView.Show(_bmpFull, c?.ToRect() ?? CropMath.Whole);
            ShowCropZoom(item);
        }
        else RenderFinished(item, plan, look);
        ShowZoom(zoom); UpdateFrameInfo();
    }

    /// <summary>The finished preview: the picture fitted to this size with the border / text
    /// over it, made on a worker thread each time, with only the newest job allowed to show.</summary>
    int _finishBuild;                                      // the newest finished-preview job; older ones don't show
    async void RenderFinished(MediaItem item, Plan plan, FramingView.Look look)
    {
        // Each call takes a new number; a result shows only if no later call has started and the
        // same item is still shown.
        int build = ++_finishBuild;
        if (item.Decor.IsPlain) { _framing.SetFinished(null); return; }   // nothing added: the plain view is the picture as it'll be
        var src = _bmp;
        if (src == null) { _framing.SetFinished(null); return; }
        var decor = item.Decor;
        var center = _framing.Center;
        double zoom = _framing.Zoom;
        double aspect = (double)plan.W / plan.H;
        // The preview's longer side is 900 px: a 3 : 2 plan gives 900 × 600 and a 4 : 5 plan 720 ×
        // 900.
        int pw = aspect >= 1 ? 900 : (int)(900 * aspect), ph = aspect >= 1 ? (int)(900 / aspect) : 900;
        try
        {
            var result = await ImageTools.RunSta(() =>
            {
                // The three branches follow Process: crop to the plan's shape, fit inside white
                // borders, or plain resize.
                var flat = look == FramingView.Look.Crop
                    ? ImageTools.Resize(ImageTools.CropOrPad(src, FramingView.CropRect(
                        (double)src.PixelWidth / src.PixelHeight, aspect, center, zoom, out _), Colors.White), pw, ph)
                    : look == FramingView.Look.Border
                        ? ImageTools.Fit(src, pw, ph, false, new Point(.5, .5), Colors.White)
                        : ImageTools.Resize(src, pw, ph);
                return DecorRenderer.Apply(flat, decor);
            });
            if (build == _finishBuild && ReferenceEquals(_shown, item)) _framing.SetFinished(result);
        }
        catch (Exception e) { App.Log("Decor preview: " + e.Message); }
    }

    /// <summary>Look / Strength / Brightness / Contrast changed: keep the item's settings
    /// in step, and re-cook the preview (same trigger as the angle box).</summary>
    void LookChanged()
    {
        // _settingLook is up while ShowLook fills the four controls; without it each would write a
        // half-updated LookSettings back to the item.
        if (_settingLook || _shown is not { } cur) return;
        // The sliders show whole percentages and the item stores them divided by 100, so a
        // strength of 100 is stored as 1.
        cur.Look = new LookSettings((PhotoLook)Math.Max(0, _look.SelectedIndex),
            _strength.Value / 100, _bright.Value / 100, _contrast.Value / 100);
        _angleDebounce.Stop(); _angleDebounce.Start();
    }

    void ShowLook(MediaItem item)
    {
        _settingLook = true;
        _look.SelectedIndex = (int)item.Look.Look;
        _strength.Value = item.Look.Strength * 100;
        _bright.Value = item.Look.Brightness * 100;
        _contrast.Value = item.Look.Contrast * 100;
        _settingLook = false;
    }

    /// <summary>
    /// The slider is capped at its maximum; a larger framing zoom stays on the item unchanged.
    /// </summary>
    void ShowZoom(double z) { _settingZoom = true; _zoom.Value = Math.Min(z, _zoom.Maximum); _settingZoom = false; }
    void ShowInfo(string text) { _frameInfo.Text = text; _frameInfo.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; }

    /// <summary>Quality & framing under the preview: an estimate of how sharp the
    /// flat print will be (at the shown zoom) and how much was zoomed to fill it.</summary>
    void UpdateFrameInfo()
    {
        // w and h come back as the cropped size, the same size the plan was made for.
        if (_shown is not { } cur || CurrentPlan(cur, out int w, out int h) is not { } plan) { _frameInfo.Text = ""; return; }
        var msg = "";
        if (_cropping) { ShowInfo(""); return; }      // nothing to add in the crop view
        if (plan.Kind == Kind.Crop)
        {
            var winRect = FramingView.CropRect((double)w / h, (double)plan.W / plan.H, _framing.Center, _framing.Zoom, out _);
            // Original pixels across the finished print, less what straightening trims off.
            double usedW = w * winRect.Width / ImageTools.StraightenScale(w / (cur.Crop?.Turned(cur.Turn).W ?? 1.0),
                                                                        h / (cur.Crop?.Turned(cur.Turn).H ?? 1.0), cur.Angle);
            // For print sizes it reports original pixels per printed inch: 1200 px used across an
            // 1800 px plan at 300 DPI (6 in) gives 200 DPI, which is OK; 250 and up is Good, under
            // 150 Poor.
            if (plan.Dpi > 96)
            { double printIn = usedW / (plan.W / plan.Dpi);
              msg += "  ·  print quality: " + (printIn >= 250 ? $"Good ({printIn:0} DPI)" : printIn >= 150 ? $"OK ({printIn:0} DPI)" : $"Poor ({printIn:0} DPI) — low resolution: it may print blurry; zoom out or pick a smaller size"); }
            else if (usedW < plan.W * .9) msg += $"  ·  enlarged {plan.W / usedW:0.#}× — zoom out for a sharper result";
            if (cur.FrameCenter != null) msg += "  ·  framed by hand";
        }
        if (_framing.Guide is { } guide)     // the official shapes this size must print at, with their limits
            msg += "\n" + guide.Rules + " Check the official rules before you print.";
        // Separators and a line break left at the start are trimmed, and an empty message hides
        // the line.
        ShowInfo(msg.TrimStart(' ', '·', '\n'));
    }

    /// <summary>Opens the Print window with what's in this window's list — the same
    /// pictures, turned, angled, framed and with borders and text as set here.</summary>
    void OpenPrint()
    {
        // Each item goes over as a PrintPic with the saving rule for unframed pictures: the
        // Anchor and zoom 1.
        if (_list.Items.Count == 0) return;
        var items = _list.Items.Select(i => new PrintPic(i.Path, i.Turn, i.Angle, i.FrameCenter ?? Anchor,
            i.FrameCenter == null ? 1 : i.FrameZoom, i.Look, i.Decor, i.Crop)).ToList();
        // In print-size mode the Print window opens at that size.
        (double w, double h)? start = null;
        // In Print size mode the first picture's plan gives the page in inches, e.g. 1800 × 1200
        // at 300 DPI is 6 × 4.
        if ((Mode)_mode.SelectedIndex == Mode.Print && CurrentPlan(_list.Items[0], out _, out _) is { Dpi: > 0 } plan)
            start = (plan.W / plan.Dpi, plan.H / plan.Dpi);
        new PrintWindow(this, items, start).Show();
    }

    // --- Crop by dragging ---------------------------------------------------------

    /// <summary>Sets the picture's crop and shows it: <c>null</c> means the whole picture.</summary>
    /// <remarks>Given in the preview's label, so stored turned back to the file's own way up.</remarks>
    void SetCrop(Rect? box)
    {
        if (_shown is not { } cur) return;
        cur.Crop = box is { } b ? CropBox.From(b)?.Turned(-cur.Turn) : null;
        // The size text and preview are redone, and UpdateFraming also records the change for
        // undo.
        ShowSizes(cur); UpdateFraming(cur);
    }

    /// <summary>Zooms the crop box about its centre, keeping its shape.</summary>
    void ZoomCrop(double zoom)
    {
        if (_shown is not { } cur) return;
        // With no crop, the whole picture is the starting box.
        SetCrop(CropMath.Zoomed(cur.Crop?.Turned(cur.Turn).ToRect() ?? CropMath.Whole, zoom));
    }

    /// <summary>Moves the picture-zoom slider's puck to match the view (when the mouse
    /// or a button changed it, or it was capped at either end).</summary>
    void ShowPicZoom()
    {
        // The previous flag is put back rather than cleared, since this may run while a caller
        // already has it raised.
        bool was = _settingZoom; _settingZoom = true;
        _picZoom.Value = Math.Log2(_cropView.View);
        _settingZoom = was;
        _picZoomText.Text = $"{_cropView.View * 100:0}%";
    }

    /// <summary>Moves the zoom slider's puck and readout to the shown crop's size against
    /// the original picture (100% when there's no crop).</summary>
    void ShowCropZoom(MediaItem item)
    {
        // The slider holds log2 of the crop's zoom, so a 4× crop sits at 2 and no crop at 0.
        double zoom = item.Crop is { } c ? CropMath.ZoomOf(c.ToRect()) : 1;
        _settingZoom = true; _cropZoom.Value = Math.Log2(zoom); _settingZoom = false;   // moves the slider; its handler ignores this
        _cropZoomText.Text = $"{zoom * 100:0}%";
    }

    /// <summary>Crop shape as a width : height ratio measured against the picture's own shape
    /// (1 keeps it), or <c>null</c> for any shape: a named shape, or the picture's own, turned
    /// to match its landscape / portrait way.</summary>
    double? CropRatio()
    {
        var ratio = CropShapes[Math.Max(0, _cropShape.SelectedIndex)].Value;
        // A picture that can't be measured also gives no ratio.
        if (ratio == 0 || _shown is not { } item) return null;
        double r;
        try { var (w, h, _, _) = SizeOf(item); r = w / (double)h; }
        catch { return null; }
        // Same shape as the picture uses long side over short; the portrait test below turns it
        // back.
        if (ratio < 0) ratio = Math.Max(r, 1 / r);
        // Example: a 6000 × 4000 picture (r = 1.5) with Square gives 1 / 1.5 ≈ 0.67, against the
        // picture's own shape, so the box is square in pixels. A 4000 × 6000 portrait with 4 : 3
        // flips to 0.75 and gives 0.75 / 0.67 = 1.125.
        return (r < 1 != _cropFlipped ? 1 / ratio : ratio) / r;
    }

    /// <summary>Reshapes the crop to the chosen ratio, keeping the most of the current crop that fits.</summary>
    void ReshapeCrop()
    {
        if (_shown is not { } cur) return;
        // Any shape has no ratio to keep, so it only redraws.
        if (CropRatio() is not { } ratio) { UpdateFraming(cur); return; }
        SetCrop(CropMath.Reshape(cur.Crop?.Turned(cur.Turn).ToRect() ?? CropMath.Whole, ratio));
    }

    /// <summary>Stores a frame centre and zoom and re-crops the preview.</summary>
    void SetFraming(Point center, double zoom)
    {
        if (_shown is not { } cur) return;
        // Setting a centre marks the picture as framed by hand, so saving and printing use this
        // zoom instead of 1.
        cur.FrameCenter = center; cur.FrameZoom = zoom;
        UpdateFraming(cur);
    }

    /// <summary>Uses the current picture's framing for every picture in the list.</summary>
    void CopyFramingToAll()
    {
        if (_shown == null) return;
        // The centre and zoom are read from the framing view, not from the item.
        foreach (var item in _list.Items) { item.FrameCenter = _framing.Center; item.FrameZoom = _framing.Zoom; }
        Touched(); _status.Text = "Every picture now uses this framing (you can still change any of them).";
    }

    // --- Undo & reset ---------------------------------------------------------------

    void Touched() { _historyTimer.Stop(); _historyTimer.Start(); }

    /// <summary>Saves one history step and persists what it shows; called when drags and
    /// settings pause, and when the window closes.</summary>
    void FlushHistory()
    {
        _historyTimer.Stop();
        // Checkpoint returns the items changed since the last step; only those are written to the
        // edit store.
        Remember(_history.Checkpoint()); UpdateUndoButtons();
    }

    static void Remember(IReadOnlyCollection<MediaItem> items)
    {
        // Nothing changed means nothing is written.
        if (items.Count == 0) return;
        foreach (var item in items) PictureEditStore.Set(item.Path, PictureEdit.Of(item));
        PictureEditStore.Save();
    }

    void UpdateUndoButtons()
    {
        _undoBtn.IsEnabled = _history.CanUndo;
        _redoBtn.IsEnabled = _history.CanRedo;
    }

    /// <summary>Undoes / redoes the last step and shows the result (on the shown picture,
    /// or the first selected one when the shown one isn't in that step).</summary>
    void UndoRedo(bool redo)
    {
        _historyTimer.Stop();
        var changed = redo ? _history.Redo() : _history.Undo();
        if (changed.Count == 0) { UpdateUndoButtons(); return; }
        // Restored settings are written to the store at once, as a flush would write them.
        Remember(changed); UpdateUndoButtons();
        _decorFor = null;                                  // reload the text boxes from the restored settings
        // If the shown picture wasn't part of the step, the first changed one is selected so the
        // result is visible.
        if (_shown == null || !changed.Contains(_shown))
            _list.List.SelectedItem = changed[0];
        UpdateFraming(_list.Selected.FirstOrDefault() ?? _shown ?? changed[0]);
        _status.Text = (redo ? "Redone" : "Undone") + (changed.Count > 1 ? $" ({changed.Count} pictures)." : ": " + changed[0].Name + ".");
    }

    /// <summary>Clears one picture's edits — crop, turn, framing, angle, look, border,
    /// shape and text — as one undoable step.</summary>
    void StartOver()
    {
        if (_shown is not { } item) return;
        // The reset reaches UpdateFraming, whose Touched call makes it a single undoable step.
        PictureEdit.Plain.ApplyTo(item);
        _decorFor = null;
        UpdateFraming(item);
        _status.Text = item.Name + " is back to how it was (Undo brings your changes back).";
    }

    /// <summary>Starts tracking the list and brings back any edits the pictures were
    /// last given, so opening them isn't a fresh start.</summary>
    void TrackItems()
    {
        int restored = 0;
        foreach (var item in _list.Items)
        {
            // Add returns false for an item already tracked, so each item is set up only once.
            if (!_tracked.Add(item)) continue;
            // Stored edits come back only to a picture with no edits of its own, so edits already
            // on the item aren't overwritten.
            if (PictureEdit.Of(item).IsPlain && PictureEditStore.Find(item.Path) is { } edit)
            { edit.ApplyTo(item); restored++; }
            _history.Track(item);
        }
        // Items gone from the list are dropped from tracking and from the history; ToList copies
        // first because the set changes inside the loop.
        foreach (var gone in _tracked.Where(t => !_list.Items.Contains(t)).ToList())
        { _tracked.Remove(gone); _history.Forget(gone); }
        // After a restore the decoration editor reloads on the next redraw.
        if (restored > 0) { _decorFor = null; _status.Text = restored == 1
            ? "Your earlier edits to this picture are back (Reset clears them)."
            : $"Your earlier edits to {restored} pictures are back (Reset clears one)."; }
    }
}
