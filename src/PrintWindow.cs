/*
 * Builds a print preview window in which every change to the side panel restarts a short timer,
 * and the timer then starts one build. A build reads the controls on the UI thread and runs Plan
 * off that thread to turn the pictures into pages of cells. It then prepares each cell's bitmap
 * and places it on fixed pages shown in the document viewer. Plan picks the paper orientation and
 * lays out whole pages, photo-size boxes, a grid, packed package sizes, or poster sheets, and Pack
 * and TryPlace fill sheets by splitting free rectangles. A build counter drops stale results,
 * Print sends the last finished document, and choices, recent sizes and favourites are saved on
 * the shared app data.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalvaVex.Editing;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace CalvaVex;

/// <summary>
/// Prints pictures with a preview of the exact pages: one per page, several per page in photo
/// sizes or a grid, mixed sizes packed onto as few sheets as possible, or a poster cut into
/// several pages.
/// </summary>
internal sealed class PrintWindow : Window
{
    /// <summary>
    /// The order must match the items of the layout combo box, because Kind casts its SelectedIndex
    /// straight to this enum.
    /// </summary>
    private enum Layout { FitPage, FillPage, PhotoSize, Grid, Poster, Package }

    /// <summary>Prints are built at 300 pixels per inch — sharp enough for real photos.</summary>
    private const double Dpi = 96, PrintDpi = 300;

    /// <summary>
    /// Holds only the pictures whose file existed when the window opened, and the list stays fixed
    /// for the window's lifetime.
    /// </summary>
    private readonly List<PrintPic> _pics;
    /// <summary>
    /// The dialog keeps the chosen queue and PrintTicket: ReadPaper takes the paper size from it,
    /// and DoPrint prints through it.
    /// </summary>
    private readonly System.Windows.Controls.PrintDialog _dialog = new();
    private readonly TextBlock _printer = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Item order matches the Layout enum: FitPage, FillPage, PhotoSize, Grid, Poster, Package.
    /// </summary>
    private readonly ComboBox _layout = ToolUi.Combo(new[] {
        "One per page — whole photo", "One per page — fill the page (crops edges)",
        "Photo sizes (several per page)", "Grid — several per page", "Poster across several pages",
        "Mixed sizes (e.g. one 5×7 and four wallets)" });

    /// <summary>The photo sizes of the custom package; each row is how many of that size go
    /// on every photo.</summary>
    private readonly List<(int size, int count)> _package = [];
    /// <summary>
    /// Refilled by ShowPackageRows with one row per entry of _package.
    /// </summary>
    private readonly StackPanel _packageRows = new();
    /// <summary>
    /// Index 0 is a prompt, so preset n sits at index n + 1 and the handler subtracts one.
    /// </summary>
    private readonly ComboBox _packagePreset = ToolUi.Combo(
        new[] { "Ready-made mixes…" }.Concat(Packages.Select(p => p.Name)));
    private readonly ComboBox _orient = ToolUi.Combo(new[] { "Turn the paper automatically", "Portrait", "Landscape" });
    /// <summary>
    /// Lists Sizes in order; the last entry is the custom size, whose W and H are 0.
    /// </summary>
    private readonly ComboBox _size = ToolUi.Combo(Sizes.Select(s => s.Name));
    /// <summary>
    /// Custom width and height in inches, read by Plan as cw and ch; the size handler overwrites
    /// them with the chosen standard size.
    /// </summary>
    private readonly TextBox _cw = ToolUi.Number(4, 50), _ch = ToolUi.Number(6, 50);
    /// <summary>
    /// Index 0 means fill (crop), which Plan reads as fill = true; index 1 fits the whole picture.
    /// </summary>
    private readonly ComboBox _cellFit = ToolUi.Combo(new[] { "Fill (crop the edges)", "Whole photo (white edges)" });
    private readonly CheckBox _cellTurn = ToolUi.Check("Turn photos to suit (landscape / portrait)", true);
    /// <summary>
    /// Plan clamps these to 1–12 columns and 1–16 rows.
    /// </summary>
    private readonly TextBox _cols = ToolUi.Number(2, 44), _rows = ToolUi.Number(3, 44);
    private readonly CheckBox _names = ToolUi.Check("Print the file names", false);
    private readonly CheckBox _numbers = ToolUi.Check("Number the photos", false);
    /// <summary>
    /// Used only by the PhotoSize layout.
    /// </summary>
    private readonly CheckBox _fillSheet = ToolUi.Check("Fill the sheet (repeat each photo to use every space)", false);
    /// <summary>
    /// Index into PosterSizes; index 0 means the size comes from the pages-across count.
    /// </summary>
    private readonly ComboBox _posterSize = ToolUi.Combo(PosterSizes.Select(p => p.Name));
    private readonly CheckBox _howTo = ToolUi.Check("Add a how-to page with a map of the sheets", true);
    /// <summary>
    /// All are in inches except across; Plan clamps across to 1–8 and overlap, margin and gap to
    /// 0–2 inches.
    /// </summary>
    private readonly TextBox _across = ToolUi.Number(2, 44), _overlap = ToolUi.Number(0.25, 50), _margin = ToolUi.Number(0.25, 50), _gap = ToolUi.Number(0.10, 50);
    /// <summary>
    /// Plan clamps this to 1–100 and repeats each picture that many times before any layout.
    /// </summary>
    private readonly TextBox _copies = ToolUi.Number(1, 44);
    private readonly CheckBox _cutLines = ToolUi.Check("Cutting guides", true);
    /// <summary>
    /// Holds only the controls of the current layout and is refilled by ShowLayoutPanel.
    /// </summary>
    private readonly StackPanel _layoutPanel = new();
    /// <summary>
    /// Holds the favourite-toggle button and the buttons for favourite and recent sizes, built by
    /// ShowQuickSizes.
    /// </summary>
    private readonly WrapPanel _quickSizes = new() { Margin = new Thickness(0, 2, 0, 2) };
    private readonly DocumentViewer _viewer = new();
    private readonly TextBlock _status = new() { Foreground = ToolUi.Grey, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button _print;
    /// <summary>
    /// Each change restarts this timer, so a build starts 350 ms after the last change rather than
    /// on every keystroke.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Prepared bitmaps keyed by picture, pixel size, fill aspect and turn; Prepare empties it once
    /// it holds more than 60 entries.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _cache = [];
    /// <summary>
    /// The last finished document, which is null until the first build completes; DoPrint prints
    /// this one.
    /// </summary>
    private FixedDocument? _doc;
    /// <summary>
    /// Paper size in page units, always stored with the short side as the width; 816 × 1056 is 8.5
    /// × 11 inches.
    /// </summary>
    private double _paperW = 816, _paperH = 1056;
    /// <summary>
    /// Each BuildAsync takes the next number; a build that later finds a different number stops, so
    /// only the newest one reaches the viewer.
    /// </summary>
    private int _build;
    /// <summary>
    /// Set by Plan and read afterwards by BuildAsync and DoPrint.
    /// </summary>
    private bool _landscape;
    /// <summary>
    /// Null when the main window is not a MainWindow; then nothing is remembered and no quick-size
    /// buttons appear.
    /// </summary>
    private readonly AppData? _data = (Application.Current.MainWindow as MainWindow)?.Data;
    /// <summary>
    /// True when a caller asked for a poster with pages across; choices are then never saved, so
    /// that setup does not replace the remembered one.
    /// </summary>
    private readonly bool _banner;

    /// <summary>
    /// Handlers are wired only after the remembered and requested values are set, so setting them
    /// does not start builds; the first build runs on Loaded.
    /// </summary>
    public PrintWindow(Window owner, IEnumerable<PrintPic> pics, (double W, double H)? photoSize = null,
        int? posterAcross = null)
    {
        // Missing files are dropped here, so the count shown and every layout work only from files
        // that exist.
        _pics = pics.Where(p => File.Exists(p.Path)).ToList();
        ToolUi.SetUp(this, owner, "Print pictures", 1180, 860);

        StackPanel right = new() { Width = 330, Margin = new Thickness(0, 0, 14, 0) };
        right.Children.Add(ToolUi.Label("Printer", heading: true));
        right.Children.Add(_printer);
        right.Children.Add(ToolUi.Row(ToolUi.Button("Choose printer and paper…", ChoosePrinter)));
        right.Children.Add(_orient);

        right.Children.Add(ToolUi.Label("Layout", heading: true));
        right.Children.Add(_layout);
        right.Children.Add(_layoutPanel);

        right.Children.Add(ToolUi.Label("Page", heading: true));
        right.Children.Add(ToolUi.Row(ToolUi.Inline("Margin"), _margin, ToolUi.Inline("in   Space between"), _gap, ToolUi.Inline("in")));
        right.Children.Add(ToolUi.Row(ToolUi.Inline("Copies of each picture"), _copies));
        right.Children.Add(_cutLines);

        right.Children.Add(ToolUi.Label(
            $"{_pics.Count} picture{(_pics.Count == 1 ? "" : "s")}. Pages are shown on the right — scroll through them before printing."));

        // The side panel scrolls on its own, because the page and layout rows can be taller than
        // the window.
        var side = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(side, Dock.Left);
        _print = ToolUi.Button("Print", DoPrint, primary: true);
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttonRow = ToolUi.Row(_print, ToolUi.Button("Close", Close));
        DockPanel.SetDock(buttonRow, Dock.Right);
        bottom.Children.Add(buttonRow);
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);

        // A DockPanel gives the remaining space to its last child, so the bottom bar and the side
        // panel are added first and the viewer's border last.
        DockPanel dockPanel = new() { Margin = new Thickness(14) };
        dockPanel.Children.Add(bottom);
        dockPanel.Children.Add(side);

        Border border = new();
        border.Child = _viewer;
        border.BorderBrush = ToolUi.Line;
        border.BorderThickness = new Thickness(1);
        dockPanel.Children.Add(border);

        Content = dockPanel;
        _banner = posterAcross.HasValue;

        // Restore fills every control; the branches below then override the layout and any values
        // the caller asked for.
        PrintChoices? last = _data?.PrintChoices;
        // Remembered settings are brought back; a photo size or poster asked for by the
        // caller wins over them.
        if (last != null) Restore(last);
        if (photoSize is { } ps)
        {
            // Matches a standard size whatever its orientation, within 0.02 inch: a requested 6 ×
            // 4 matches a 4 × 6 entry.
            int i = Array.FindIndex(Sizes, s => Math.Abs(Math.Min(s.W, s.H) - Math.Min(ps.W, ps.H)) < 0.02
                                                && Math.Abs(Math.Max(s.W, s.H) - Math.Max(ps.W, ps.H)) < 0.02);
            _size.SelectedIndex = i >= 0 ? i : Sizes.Length - 1;      // "Custom size…" if it isn't a standard one
            // The custom fields always hold the short side first and the long side second.
            _cw.Text = $"{Math.Min(ps.W, ps.H):0.##}";
            _ch.Text = $"{Math.Max(ps.W, ps.H):0.##}";
            _layout.SelectedIndex = (int)Layout.PhotoSize;
        }
        else if (posterAcross is { } across)
        {
            // A poster from the caller is set up as landscape with no overlap and no how-to page.
            _across.Text = across.ToString();
            _overlap.Text = "0";
            _howTo.IsChecked = false;
            _orient.SelectedIndex = 2;                                 // Landscape
            _layout.SelectedIndex = (int)Layout.Poster;
        }
        else if (last != null) _layout.SelectedIndex = Math.Clamp(last.Layout, 0, (int)Layout.Package);
        else _layout.SelectedIndex = (int)(_pics.Count > 4 ? Layout.Grid : Layout.FitPage);  // many pictures suit a grid

        // Picking a standard size copies it into the custom fields so they stay in step; the
        // custom entry (W 0) leaves them unchanged; the panel is redrawn to show or hide the
        // custom row.
        _size.SelectionChanged += (_, _) =>
        {
            var s = Sizes[Math.Max(0, _size.SelectedIndex)];
            if (s.W > 0) { _cw.Text = $"{s.W:0.##}"; _ch.Text = $"{s.H:0.##}"; }
            ShowLayoutPanel();
        };
        // The panel must be rebuilt before the pages, so the controls of the new layout are shown.
        _layout.SelectionChanged += (_, _) => { ShowLayoutPanel(); Rebuild(); };
        // _size is also in this list, so changing the size both updates the fields above and
        // starts a rebuild.
        foreach (var c in new ComboBox[] { _orient, _size, _cellFit, _posterSize })
            c.SelectionChanged += (_, _) => Rebuild();
        // Choosing a poster size shows or hides the pages-across row.
        _posterSize.SelectionChanged += (_, _) => ShowLayoutPanel();
        foreach (var t in new TextBox[] { _cw, _ch, _cols, _rows, _across, _overlap, _margin, _gap, _copies })
            t.TextChanged += (_, _) => Rebuild();
        // Check boxes use Click, which fires for user changes only, not when Restore sets
        // IsChecked.
        foreach (var c in new CheckBox[] { _cellTurn, _names, _cutLines, _numbers, _fillSheet, _howTo })
            c.Click += (_, _) => Rebuild();
        // The timer is stopped first, so one burst of changes gives exactly one build.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await BuildAsync(); };
        Closing += (_, _) => RememberChoices();
        // Used when nothing was remembered: the first preset becomes the starting package.
        if (_package.Count == 0) UsePackage(Packages[0].Sizes);
        _packagePreset.SelectionChanged += (_, _) =>
        {
            // Selecting the prompt, or the reset on the line below, does nothing.
            if (_packagePreset.SelectedIndex <= 0) return;
            UsePackage(Packages[_packagePreset.SelectedIndex - 1].Sizes);
            // Resetting to the prompt lets the same preset be chosen again later.
            _packagePreset.SelectedIndex = 0;
            ShowPackageRows(); Rebuild();
        };
        UseDefaultPrinter();
        ShowLayoutPanel();
        // The template is applied early, so its find toolbar part can be looked up and hidden
        // before the first build runs.
        Loaded += async (_, _) =>
        {
            _viewer.ApplyTemplate();
            if (_viewer.Template?.FindName("PART_FindToolBarHost", _viewer) is FrameworkElement find) find.Visibility = Visibility.Collapsed;
            await BuildAsync();
        };
    }

    /// <summary>
    /// A selection of -1 maps to FitPage.
    /// </summary>
    private Layout Kind => (Layout)Math.Max(0, _layout.SelectedIndex);

    // ---------- layout ----------

    private void ShowLayoutPanel()
    {
        // The shared controls such as _cw or _cols sit inside row panels, and a WPF element can
        // have only one parent, so the rows are emptied to free those controls before they are
        // added again.
        foreach (Panel p in _layoutPanel.Children.OfType<Panel>()) p.Children.Clear();
        _layoutPanel.Children.Clear();
        switch (Kind)
        {
            case Layout.PhotoSize:
                Add(_size);
                ShowQuickSizes();
                Add(_quickSizes);
                // The custom width and height row appears only when the custom entry (W 0) is
                // chosen.
                if (Sizes[Math.Max(0, _size.SelectedIndex)].W == 0)
                    Add(ToolUi.Row(_cw, ToolUi.Inline("×"), _ch, ToolUi.Inline("inches")));
                Add(_cellFit);
                Add(_cellTurn);
                Add(_fillSheet);
                Add(ToolUi.Label("As many as fit go on each page; the rest go on more pages."));
                break;
            case Layout.Grid:
                Add(ToolUi.Row(ToolUi.Inline("Across"), _cols, ToolUi.Inline("Down"), _rows));
                Add(_cellFit); Add(_names); Add(_numbers);
                break;
            case Layout.Package:
                Add(ToolUi.Label("Each photo is printed in every size below; they're packed onto as few sheets as possible."));
                Add(_packagePreset);
                ShowPackageRows();
                Add(_packageRows);
                Add(ToolUi.Row(ToolUi.Button("+ Add a size", () =>
                {
                    // A new row starts as one copy of the first size whose name begins with
                    // "Wallet", or of Sizes[0] if there is none.
                    _package.Add((Math.Max(0, Array.FindIndex(Sizes, s => s.Name.StartsWith("Wallet"))), 1));
                    ShowPackageRows(); Rebuild();
                })));
                Add(_cellFit);
                break;
            case Layout.Poster:
                Add(ToolUi.Row(ToolUi.Inline("Size"), _posterSize));
                // The pages-across row matters only for "By number of pages across".
                if (_posterSize.SelectedIndex <= 0) Add(ToolUi.Row(ToolUi.Inline("Pages across"), _across, ToolUi.Inline("(down follows the photo's shape)")));
                Add(_howTo);
                Add(ToolUi.Row(ToolUi.Inline("Overlap for gluing"), _overlap, ToolUi.Inline("in")));
                Add(ToolUi.Label("Each page is labelled with its row and column; trim along the guides and line them up."));
                break;
        }
    }

    private void Add(UIElement element) => _layoutPanel.Children.Add(element);

    /// <summary>Lays the pages out again shortly after the last change.</summary>
    private void Rebuild() { _debounce.Stop(); _debounce.Start(); }

    /// <summary>Replaces the package rows with a preset.</summary>
    private void UsePackage((string Name, int Count)[] items)
    {
        _package.Clear();
        foreach (var (name, count) in items)
        {
            // Presets and remembered text name sizes by name; names not in Sizes, and the custom
            // entry, are dropped, and counts are clamped to 1–50.
            int i = Array.FindIndex(Sizes, s => s.Name == name);
            if (i >= 0 && Sizes[i].W > 0) _package.Add((i, Math.Clamp(count, 1, 50)));
        }
        // An empty result is replaced by the first preset, so the package is never left without a
        // size.
        if (_package.Count == 0) UsePackage(Packages[0].Sizes);
    }

    /// <summary>The package as "size:count;…", for remembering.</summary>
    private string PackageText => string.Join(";", _package.Select(p => $"{Sizes[p.size].Name}:{p.count}"));

    /// <summary>
    /// Each row edits _package in place through its own index, and removing a row redraws every row
    /// so those indexes stay correct.
    /// </summary>
    private void ShowPackageRows()
    {
        foreach (Panel p in _packageRows.Children.OfType<Panel>()) p.Children.Clear();
        _packageRows.Children.Clear();
        // Only standard sizes are offered, because a package box needs a real width and height.
        var names = Sizes.Where(s => s.W > 0).Select(s => s.Name).ToList();
        for (int r = 0; r < _package.Count; r++)
        {
            // The loop variable is copied so each row's handlers capture their own index and not
            // the final value of r.
            int row = r;
            ComboBox size = ToolUi.Combo(names);
            size.Width = 190;
            size.SelectedItem = Sizes[_package[r].size].Name;
            TextBox count = ToolUi.Number(_package[r].count, 40);
            size.SelectionChanged += (_, _) =>
            {
                // The chosen name is mapped back to its index in Sizes, which is what _package
                // stores.
                int i = Array.FindIndex(Sizes, s => s.Name == (string?)size.SelectedItem);
                if (i >= 0 && row < _package.Count) { _package[row] = (i, _package[row].count); Rebuild(); }
            };
            count.TextChanged += (_, _) =>
            {
                // A count that cannot be read, or is out of range, is clamped to 1–50.
                if (row < _package.Count) { _package[row] = (_package[row].size, (int)Math.Clamp(ToolUi.Read(count, 1), 1, 50)); Rebuild(); }
            };
            Button remove = ToolUi.Button("✕", () =>
            {
                // The last remaining size cannot be removed, so a package always has at least one
                // size.
                if (_package.Count <= 1) return;
                _package.RemoveAt(row);
                ShowPackageRows(); Rebuild();
            });
            remove.ToolTip = "Take this size out";
            remove.IsEnabled = _package.Count > 1;
            _packageRows.Children.Add(ToolUi.Row(count, ToolUi.Inline("×"), size, remove));
        }
    }

    /// <summary>Boxes of the given sizes (points), turned where that helps, packed onto as
    /// few pages as possible; what is on each page is centred in the area.</summary>
    internal static List<List<(int Index, Rect Location)>> Pack(
        IReadOnlyList<Size> boxes, Rect area, double gap)
    {
        // Tried with each way of turning and each rule for choosing a free space.
        List<List<(int, Rect)>>? best = null;
        // Twelve packings are tried (three turn orders times four free-space rules), and the one
        // with the fewest pages wins.
        for (int turn = 0; turn < 3; turn++)
            for (int mode = 0; mode < 4; mode++)
            {
                var pages = Pack(boxes, area, gap, turn, mode);
                // Fewer pages win; on a tie, more on the first page.
                if (best == null || pages.Count < best.Count
                    || (pages.Count == best.Count && pages[0].Count > best[0].Count)) best = pages;
            }
        // best is never null here, because the loops always run at least once.
        return best!;
    }

    /// <summary>
    /// Boxes go in largest area first, ties by index; each box tries the open pages in order, and a
    /// new page is opened only when none has room.
    /// </summary>
    private static List<List<(int Index, Rect Location)>> Pack(
        IReadOnlyList<Size> boxes, Rect area, double gap, int turn, int rule)
    {
        List<(List<Rect> Free, List<(int Index, Rect Location)> Placed)> pages = [];
        foreach (int i in Enumerable.Range(0, boxes.Count)
                              .OrderByDescending(i => boxes[i].Width * boxes[i].Height)
                              .ThenBy(i => i))
        {
            // Each box is padded by one gap and the page area grows by one gap, so boxes with the
            // gap between them fit edge to edge. With an area 720 wide and gap 9.6, two boxes
            // 355.2 wide each become 364.8, and 729.6 equals 720 + 9.6.
            double w = boxes[i].Width + gap, h = boxes[i].Height + gap;
            bool placed = false;
            foreach (var page in pages)
                if (TryPlace(page.Free, page.Placed, i, w, h, gap, turn, rule)) { placed = true; break; }
            if (!placed)
            {
                // A fresh page starts as one free rectangle, the padded area at the origin.
                var page = (new List<Rect> { new(0, 0, area.Width + gap, area.Height + gap) }, new List<(int, Rect)>());
                // Turn order 0 compares both orientations at once, so any box that fits a blank
                // page either way is placed.
                if (!TryPlace(page.Item1, page.Item2, i, w, h, gap, 0, rule))
                {
                    // A box bigger than the whole page goes in anyway, shrunk to fit, on a page of its own.
                    page.Item2.Add((i, new Rect(0, 0, boxes[i].Width * Math.Min(area.Width / boxes[i].Width, area.Height / boxes[i].Height),
                                                      boxes[i].Height * Math.Min(area.Width / boxes[i].Width, area.Height / boxes[i].Height))));
                    // Emptying the free list keeps anything else off this page.
                    page.Item1.Clear();
                }
                pages.Add(page);
            }
        }
        // Each page's boxes are shifted so that their shared bounding box is centred in the area,
        // then sorted by index so pictures keep their input order.
        return pages.Select(p =>
        {
            Rect used = p.Item2.Select(x => x.Location).Aggregate(Rect.Empty, Rect.Union);
            // For example, an area at X 24 and 720 wide, with used boxes at X 0 and 600 wide,
            // gives dx = 24 + 60 − 0 = 84.
            double dx = area.X + (area.Width - used.Width) / 2 - used.X, dy = area.Y + (area.Height - used.Height) / 2 - used.Y;
            return p.Item2.OrderBy(x => x.Index).Select(x => (x.Index, Rect.Offset(x.Location, dx, dy))).ToList();
        }).ToList();
    }

    /// <summary>Puts the box in the free space the rule likes best and splits the free
    /// spaces around it; false if it fits nowhere.</summary>
    private static bool TryPlace(List<Rect> free, List<(int, Rect)> placed, int index, double w, double h, double gap, int turn, int rule)
    {
        // best stays empty until some orientation fits some free rectangle.
        Rect best = Rect.Empty;
        double bestWaste = double.MaxValue, bestLeft = double.MaxValue;
        // The order the two ways round are tried in.
        (double W, double H)[] tries = turn switch
        {
            1 => new[] { (w, h), (h, w) },
            2 => new[] { (h, w), (w, h) },
            _ => new[] { (w, h), (h, w) },
        };
        // Turn order 0 scores both orientations together in every free rectangle; orders 1 and 2
        // try one orientation over all free rectangles and the other only if the first fits
        // nowhere.
        int count = turn != 0 ? 2 : 1;   // when turning, the second way only if the first fits nowhere
        for (int t = 0; t < count && best.IsEmpty; t++)
            foreach (Rect f in free)
                foreach (var (bw, bh) in turn != 0 ? new[] { tries[t] } : tries)
                {
                    // The 1e-6 tolerance lets a box exactly as big as a free rectangle fit despite
                    // rounding.
                    if (bw > f.Width + 1e-6 || bh > f.Height + 1e-6) continue;
                    // w1 is the shorter leftover side and w2 the longer, after the box is put in
                    // the top-left corner of f.
                    double w1 = Math.Min(f.Width - bw, f.Height - bh), w2 = Math.Max(f.Width - bw, f.Height - bh);
                    // Rule 0 keeps the smallest short leftover, rule 1 the smallest long leftover,
                    // rule 2 the smallest wasted area, and rule 3 the topmost free rectangle; left
                    // breaks ties.
                    double waste = rule switch { 1 => w2, 2 => f.Width * f.Height - bw * bh, 3 => f.Y, _ => w1 };
                    double left = rule switch { 1 => w1, 2 => w1, 3 => f.X, _ => w2 };
                    // A score within 1e-6 of the best counts as equal, so the tie-break decides.
                    if (waste < bestWaste || (Math.Abs(waste - bestWaste) < 1e-6 && left < bestLeft))
                    { best = new Rect(f.X, f.Y, bw, bh); bestWaste = waste; bestLeft = left; }
                }
        if (best.IsEmpty) return false;

        // Every free rectangle the placed box overlaps is replaced by up to four strips to the
        // box's left, right, top and bottom, each as large as possible, so the strips can overlap.
        List<Rect> next = [];
        foreach (Rect f in free)
        {
            // Rectangles that only touch the box along an edge count as not overlapping and are
            // kept unchanged.
            if (!f.IntersectsWith(best) || f.Right <= best.X + 1e-6 || best.Right <= f.X + 1e-6
                || f.Bottom <= best.Y + 1e-6 || best.Bottom <= f.Y + 1e-6) { next.Add(f); continue; }
            // For example, free (0,0,100,100) with the box at (0,0,40,30) gives the right strip
            // (40,0,60,100) and the bottom strip (0,30,100,70).
            if (best.X > f.X) next.Add(new Rect(f.X, f.Y, best.X - f.X, f.Height));
            if (best.Right < f.Right) next.Add(new Rect(best.Right, f.Y, f.Right - best.Right, f.Height));
            if (best.Y > f.Y) next.Add(new Rect(f.X, f.Y, f.Width, best.Y - f.Y));
            if (best.Bottom < f.Bottom) next.Add(new Rect(f.X, best.Bottom, f.Width, f.Bottom - best.Bottom));
        }
        free.Clear();
        // A rectangle inside another is dropped; of exact duplicates, only the first is kept,
        // because of the b < a test.
        for (int a = 0; a < next.Count; a++)
        {
            bool inside = false;
            for (int b = 0; b < next.Count && !inside; b++) if (a != b && next[b].Contains(next[a]) && (next[b] != next[a] || b < a)) inside = true;
            if (!inside) free.Add(next[a]);
        }
        // The stored rectangle leaves out the gap padding, so it is the real picture space.
        placed.Add((index, new Rect(best.X, best.Y, best.Width - gap, best.Height - gap)));
        return true;
    }

    private string SizeName => Sizes[Math.Max(0, _size.SelectedIndex)].Name;

    // ---------- remembering ----------

    private void Restore(PrintChoices c)
    {
        // Indices are clamped to valid ranges; text fields are restored as saved and parsed later
        // when read.
        _orient.SelectedIndex = Math.Clamp(c.Orientation, 0, 2);
        int i = Array.FindIndex(Sizes, s => s.Name == c.Size);
        // A remembered size name no longer in Sizes leaves the selection as it was.
        if (i >= 0) _size.SelectedIndex = i;
        _cw.Text = c.CustomW; _ch.Text = c.CustomH;
        _cellFit.SelectedIndex = Math.Clamp(c.CellFit, 0, 1);
        _cellTurn.IsChecked = c.CellTurn;
        _cols.Text = c.Cols; _rows.Text = c.Rows;
        _names.IsChecked = c.Names; _numbers.IsChecked = c.Numbers; _fillSheet.IsChecked = c.FillSheet;
        _posterSize.SelectedIndex = Math.Clamp(c.PosterSize, 0, PosterSizes.Length - 1);
        _howTo.IsChecked = c.HowTo;
        _across.Text = c.Across; _overlap.Text = c.Overlap; _margin.Text = c.Margin; _gap.Text = c.Gap;
        _cutLines.IsChecked = c.CutLines;
        // Text is split into "name:count" pairs; pairs without a whole-number count are skipped,
        // and UsePackage drops unknown names.
        if (!string.IsNullOrWhiteSpace(c.Package))
            UsePackage(c.Package.Split(';')
                .Select(x => x.Split(':')).Where(x => x.Length == 2 && int.TryParse(x[1], out _))
                .Select(x => (x[0], int.Parse(x[1]))).ToArray());
    }

    private void RememberChoices()
    {
        // Nothing is saved without app data, or for a caller-set poster, so that setup never
        // replaces the user's own choices.
        if (_data == null || _banner) return;
        _data.PrintChoices = new PrintChoices
        {
            Layout = _layout.SelectedIndex,
            Orientation = _orient.SelectedIndex,
            Size = SizeName, CustomW = _cw.Text, CustomH = _ch.Text,
            CellFit = _cellFit.SelectedIndex,
            CellTurn = _cellTurn.IsChecked == true,
            Cols = _cols.Text, Rows = _rows.Text,
            Names = _names.IsChecked == true, Numbers = _numbers.IsChecked == true,
            FillSheet = _fillSheet.IsChecked == true,
            PosterSize = _posterSize.SelectedIndex,
            HowTo = _howTo.IsChecked == true,
            Across = _across.Text, Overlap = _overlap.Text,
            Margin = _margin.Text, Gap = _gap.Text,
            CutLines = _cutLines.IsChecked == true,
            Package = PackageText,
        };
        // A failed save is only logged; closing and printing go on as normal.
        try { _data.Save(); } catch (Exception ex) { App.Log("Print choices not saved: " + ex.Message); }
    }

    /// <summary>Puts the photo size just printed first among the recent ones (six at most).</summary>
    private void AddRecentSize()
    {
        // Only a standard size used in the photo-size layout counts as recent; custom sizes are
        // never recorded.
        if (_data == null || Kind != Layout.PhotoSize || Sizes[Math.Max(0, _size.SelectedIndex)].W == 0) return;
        // Removing before inserting moves an existing entry to the front rather than listing it
        // twice.
        _data.RecentPrintSizes.Remove(SizeName);
        _data.RecentPrintSizes.Insert(0, SizeName);
        // Anything after the sixth entry is cut off.
        if (_data.RecentPrintSizes.Count > 6) _data.RecentPrintSizes.RemoveRange(6, _data.RecentPrintSizes.Count - 6);
    }

    /// <summary>Buttons for the favourite sizes — and for the ones printed recently —
    /// above the size list.</summary>
    private void ShowQuickSizes()
    {
        // The buttons are rebuilt from scratch each time, and none are shown without app data.
        _quickSizes.Children.Clear();
        if (_data == null) return;
        // The favourite button is offered only for a standard size, never for the custom entry.
        var s = Sizes[Math.Max(0, _size.SelectedIndex)];
        if (s.W > 0)
        {
            Button fav = ToolUi.Button(_data.FavouritePrintSizes.Contains(s.Name) ? "★ Favourite" : "☆ Add to favourites", () =>
            {
                // Remove returns false when the size was not a favourite, so one click adds it and
                // the next click takes it out.
                if (!_data.FavouritePrintSizes.Remove(s.Name)) _data.FavouritePrintSizes.Add(s.Name);
                ShowQuickSizes();
            });
            fav.Margin = new Thickness(0, 0, 6, 4);
            _quickSizes.Children.Add(fav);
        }
        // Favourites come first, then up to four recent sizes that are not already favourites.
        var shown = _data.FavouritePrintSizes.Select(n => (Name: n, Fav: true))
            .Concat(_data.RecentPrintSizes.Where(n => !_data.FavouritePrintSizes.Contains(n))
                .Take(4).Select(n => (Name: n, Fav: false)));
        foreach (var (name, fav) in shown)
        {
            int i = Array.FindIndex(Sizes, x => x.Name == name);
            // Names that no longer match a size, and the size already chosen, get no button.
            if (i < 0 || i == _size.SelectedIndex) continue;
            // Clicking sets the selection, which fires the size handler and so redraws these
            // buttons and rebuilds.
            Button b = ToolUi.Button((fav ? "★ " : "") + name, () => _size.SelectedIndex = i);
            b.ToolTip = fav ? "A favourite size" : "Used lately";
            b.Margin = new Thickness(0, 0, 6, 4);
            _quickSizes.Children.Add(b);
        }
    }

    // ---------- printer ----------

    private void UseDefaultPrinter()
    {
        // With no default printer, the paper stays at the starting 816 × 1056 and only a note is
        // shown.
        try { _dialog.PrintQueue = System.Printing.LocalPrintServer.GetDefaultPrintQueue(); ReadPaper(); }
        catch (Exception ex) { App.Log("Print: no default printer: " + ex.Message); _printer.Text = "No printer found — pages are shown for Letter paper."; }
    }

    private void ChoosePrinter()
    {
        // A cancelled dialog changes nothing; a confirmed one rereads the paper and rebuilds.
        try { if (_dialog.ShowDialog() == true) { ReadPaper(); Rebuild(); } }
        catch (Exception ex) { _status.Text = "Couldn't open the printer settings: " + ex.Message; }
    }

    private void ReadPaper()
    {
        // PrintTicket sizes are in 1/96 inch, the same units as the pages; the printable area is
        // used when no media size is given.
        double pw = _dialog.PrintTicket?.PageMediaSize?.Width ?? _dialog.PrintableAreaWidth;
        double ph = _dialog.PrintTicket?.PageMediaSize?.Height ?? _dialog.PrintableAreaHeight;
        // Sizes under 50 units (about half an inch) are treated as unknown and replaced by 8.5 ×
        // 11 inches.
        if (pw < 50 || ph < 50) { pw = 816; ph = 1056; }
        // The paper is kept upright; the orientation used on the page is chosen separately by
        // Plan.
        _paperW = Math.Min(pw, ph); _paperH = Math.Max(pw, ph);
        _printer.Text = $"{_dialog.PrintQueue?.FullName ?? "Printer"}  ·  paper {_paperW / Dpi:0.##} × {_paperH / Dpi:0.##} in";
    }

    // ---------- building the pages ----------

    private async Task BuildAsync()
    {
        // Taking a new number makes any build still running stop at its next check.
        int build = ++_build;
        // Print stays disabled until this build finishes, so only a complete document can be sent.
        _print.IsEnabled = false;
        if (_pics.Count == 0)
        {
            _status.Text = "Nothing to print.";
            return;
        }
        _status.Text = "Laying out the pages…";
        List<List<Cell>> pages;
        // Plan runs on a worker thread; any exception from it, such as the poster limit, becomes
        // the status message.
        try { pages = await Task.Run(Plan); }
        catch (Exception ex) { _status.Text = "Can't lay this out: " + ex.Message; return; }
        // A newer change started another build while this one was planning, so this result is
        // thrown away.
        if (build != _build) return;

        // The page size follows the orientation Plan just set.
        double pw = _landscape ? _paperH : _paperW, ph = _landscape ? _paperW : _paperH;
        FixedDocument doc = new() { DocumentPaginator = { PageSize = new Size(pw, ph) } };
        int done = 0;
        // File names of low-resolution pictures, ignoring case so the same file is listed once.
        HashSet<string> soft = new(StringComparer.OrdinalIgnoreCase);
        foreach (List<Cell> cells in pages)
        {
            FixedPage page = new() { Width = pw, Height = ph, Background = Brushes.White };
            foreach (Cell c in cells)
            {
                if (build != _build) return;
                _status.Text = $"Preparing picture {++done} of {pages.Sum(p => p.Count)}…";
                BitmapSource? bmp = null;
                // A failure leaves bmp null, and Place then prints a "Can't read" note in the box.
                try { bmp = await Prepare(c); }
                catch (Exception ex) { App.Log("Print: " + ex.Message); }
                // A picture without enough pixels for the size it is printed at prints fuzzy.
                if (bmp != null && c.HowTo == null)
                {
                    // Inches the bitmap's width spans: the whole poster width for a poster sheet
                    // (box width over its part fraction), or the box width (Prepare has already
                    // turned a turned picture to lie in the box).
                    double across = c.PosterPart is { } part ? c.Box.Width / part.Width / Dpi
                        : c.Box.Width / Dpi;
                    // Below 150 pixels per inch (90 for posters) the file is flagged: 600 pixels
                    // across 6 inches is 100 and is flagged.
                    if (bmp.PixelWidth / Math.Max(0.1, across) < (c.PosterPart == null ? 150 : 90))
                        soft.Add(Path.GetFileName(c.Pic.Path));
                }
                // The check is repeated after the await, because a newer build may have started
                // meanwhile.
                if (build != _build) return;
                Place(page, c, bmp);
                bmp = null;
            }
            // Guides are drawn after the pictures so they sit on top.
            if (_cutLines.IsChecked == true) AddGuides(page, cells);
            PageContent content = new();
            content.Child = page;
            doc.Pages.Add(content);
        }
        _doc = doc;
        _viewer.Document = doc;
        // Fitting waits until Loaded priority, so the viewer has laid out the new document first;
        // two pages across when there are several.
        Dispatcher.BeginInvoke(() => _viewer.FitToMaxPagesAcross(pages.Count > 1 ? 2 : 1),
            System.Windows.Threading.DispatcherPriority.Loaded);
        _print.IsEnabled = true;
        _status.Text = $"{pages.Count} page{(pages.Count == 1 ? "" : "s")} ({(_landscape ? "landscape" : "portrait")})."
            + (soft.Count == 0 ? "  Print quality: good."
                : "  Low resolution — may print blurry: " + string.Join(", ", soft.Take(4))
                    + (soft.Count > 4 ? $" and {soft.Count - 4} more" : "") + ". Try a smaller size.");
    }

    /// <summary>
    /// Box is in page units, Fill crops to the box, Turned means the picture lies on its side,
    /// PosterPart is the sheet's share of the poster in fractions, and HowTo holds the map's sheet
    /// counts and poster size.
    /// </summary>
    private sealed record Cell(PrintPic Pic, Rect Box, bool Fill, bool Turned, string? Caption,
        Rect? PosterPart = null, string? PageLabel = null, (int W, int H, double PaperW, double PaperH)? HowTo = null);

    private List<List<Cell>> Plan()
    {
        // Plan runs off the UI thread, so every control and _package is read through
        // Dispatcher.Invoke; sizes stay in inches here.
        var package = Dispatcher.Invoke(() => _package.Select(p => (Sw: Sizes[p.size].W, Sh: Sizes[p.size].H, p.count)).ToList());
        var kind = Dispatcher.Invoke(() => Kind);
        // Margin and gap are clamped to 0–2 inches and converted to page units.
        double margin = Math.Clamp(Dispatcher.Invoke(() => ToolUi.Read(_margin, 0.25)), 0, 2) * Dpi;
        double gap = Math.Clamp(Dispatcher.Invoke(() => ToolUi.Read(_gap, 0.1)), 0, 2) * Dpi;
        int copies = (int)Math.Clamp(Dispatcher.Invoke(() => ToolUi.Read(_copies, 1)), 1, 100);
        int orient = Dispatcher.Invoke(() => _orient.SelectedIndex);
        bool fill = Dispatcher.Invoke(() => _cellFit.SelectedIndex == 0);
        bool turn = Dispatcher.Invoke(() => _cellTurn.IsChecked == true);
        bool names = Dispatcher.Invoke(() => _names.IsChecked == true);
        bool numbers = Dispatcher.Invoke(() => _numbers.IsChecked == true);
        bool fillSheet = Dispatcher.Invoke(() => _fillSheet.IsChecked == true);
        bool howTo = Dispatcher.Invoke(() => _howTo.IsChecked == true);
        double posterLong = Dispatcher.Invoke(() => PosterSizes[Math.Max(0, _posterSize.SelectedIndex)].LongSide);
        double cw = Dispatcher.Invoke(() => ToolUi.Read(_cw, 4)), ch = Dispatcher.Invoke(() => ToolUi.Read(_ch, 6));
        int cols = (int)Math.Clamp(Dispatcher.Invoke(() => ToolUi.Read(_cols, 2)), 1, 12);
        int rows = (int)Math.Clamp(Dispatcher.Invoke(() => ToolUi.Read(_rows, 3)), 1, 16);
        int across = (int)Math.Clamp(Dispatcher.Invoke(() => ToolUi.Read(_across, 2)), 1, 8);
        // Overlap stays in inches here and is converted in the poster branch.
        double overlap = Math.Clamp(Dispatcher.Invoke(() => ToolUi.Read(_overlap, 0.25)), 0, 2);

        // Copies sit next to each other: with two copies, pictures A and B become A, A, B, B.
        List<PrintPic> list = _pics.SelectMany(p => Enumerable.Repeat(p, copies)).ToList();
        // Aspects take the picture's turn and crop into account, so they match what will be
        // printed.
        List<double> aspects = list.Select(Aspect).ToList();
        // The paper is landscape only when more than half of the pictures are wider than tall.
        bool mostlyWide = aspects.Count(a => a > 1) * 2 > aspects.Count;
        // Orientation index 1 forces portrait, 2 forces landscape, and 0 lets the layout decide
        // below.
        _landscape = orient switch
        {
            1 => false,
            2 => true,
            _ => kind switch
            {
                Layout.FitPage or Layout.FillPage or Layout.Poster => mostlyWide,
                // Photo sizes turn the paper if more fit that way; packages if they need fewer pages.
                Layout.PhotoSize => FitCount(cw, ch, true, margin, gap) > FitCount(cw, ch, false, margin, gap),
                Layout.Package => PackagePages(list.Count, package, true, margin, gap)
                    < PackagePages(list.Count, package, false, margin, gap),
                _ => false,
            },
        };
        double pw = _landscape ? _paperH : _paperW, ph = _landscape ? _paperW : _paperH;
        // The area never drops below 10 units, even when the margins take up the whole paper.
        Rect area = new(margin, margin, Math.Max(10, pw - 2 * margin), Math.Max(10, ph - 2 * margin));
        List<List<Cell>> pages = [];

        switch (kind)
        {
            case Layout.FitPage:
            case Layout.FillPage:
                // Each picture gets a page of its own, with the whole area as its box.
                foreach (PrintPic p in list) pages.Add([new Cell(p, area, kind == Layout.FillPage, false, null)]);
                break;

            case Layout.PhotoSize:
            case Layout.Grid:
            {
                // The boxes that hold one picture each — the grid's, or, for photo sizes, as
                // many spaces of that size as fit, turned whichever way fits more.
                List<Rect> boxes;
                if (kind == Layout.PhotoSize)
                {
                    // Sides below half an inch are raised to half an inch.
                    double iw = Math.Max(0.5, cw) * Dpi, ih = Math.Max(0.5, ch) * Dpi;
                    // The count across is (area + gap) / (box + gap) because n boxes need only n −
                    // 1 gaps.
                    int acrossN = Math.Max(1, (int)((area.Width + gap) / (iw + gap)));
                    int downN = Math.Max(1, (int)((area.Height + gap) / (ih + gap)));
                    int acrossR = Math.Max(1, (int)((area.Width + gap) / (ih + gap)));
                    int downR = Math.Max(1, (int)((area.Height + gap) / (iw + gap)));
                    // A turned grid is used when it holds more and the turned box fits. For
                    // example, 4 × 6 inches in a 720 × 960 area with a 9.6 gap gives 1 × 1 upright
                    // but 1 × 2 turned, so two per page.
                    if (acrossR * downR > acrossN * downN && ih <= area.Width && iw <= area.Height)
                        (acrossN, downN, iw, ih) = (acrossR, downR, ih, iw);
                    // The block of boxes is centred in the area.
                    double x0 = area.X + (area.Width - (acrossN * iw + (acrossN - 1) * gap)) / 2;
                    double y0 = area.Y + (area.Height - (downN * ih + (downN - 1) * gap)) / 2;
                    boxes = [];
                    for (int r = 0; r < downN; r++)
                        for (int c = 0; c < acrossN; c++)
                            boxes.Add(new Rect(x0 + c * (iw + gap), y0 + r * (ih + gap), Math.Min(iw, area.Width), Math.Min(ih, area.Height)));
                }
                else
                {
                    // Grid boxes share the area evenly once the cols − 1 gaps are taken off.
                    double bw = (area.Width - (cols - 1) * gap) / cols;
                    double bh = (area.Height - (rows - 1) * gap) / rows;
                    boxes = [];
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                            boxes.Add(new Rect(area.X + c * (bw + gap), area.Y + r * (bh + gap), bw, bh));
                }
                // Fill the sheet: each picture is repeated once for every space on a sheet.
                if (kind == Layout.PhotoSize && fillSheet)
                {
                    // Each picture is repeated once for every box, so every picture fills a whole
                    // sheet of its own.
                    var filled = list.SelectMany(p => Enumerable.Repeat(p, boxes.Count)).ToList();
                    aspects = filled.Select(Aspect).ToList();
                    list = filled;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    // A new page starts each time the boxes of the previous one are used up.
                    if (i % boxes.Count == 0) pages.Add([]);
                    Rect box = boxes[i % boxes.Count];
                    // Numbers count the cells, copies included, so a caption reads like "3.
                    // name.jpg", or just the number or the name.
                    string? caption = ((numbers ? $"{i + 1}" : "") + (numbers && names ? ".  " : "")
                                       + (names ? Path.GetFileName(list[i].Path) : "")) is { Length: > 0 } c ? c : null;
                    // 16 units are taken off the bottom of the box, and Place prints the caption
                    // in that space.
                    if (caption != null) box = new Rect(box.X, box.Y, box.Width, Math.Max(10, box.Height - 16));
                    // A 2% margin keeps near-square boxes from counting as wide or tall.
                    bool landBox = box.Width > box.Height * 1.02, portBox = box.Height > box.Width * 1.02;
                    // Pictures are turned only in the photo-size layout with the option on, when
                    // the picture's shape is the opposite of the box's.
                    bool rotate = turn && kind == Layout.PhotoSize
                                  && ((landBox && aspects[i] < 0.98) || (portBox && aspects[i] > 1.02));
                    pages[^1].Add(new Cell(list[i], box, fill, rotate, caption));
                }
                break;
            }

            case Layout.Package:
            {
                // One photo in every size of the package, packed together on the fewest sheets.
                var items = new List<(PrintPic Pic, double Aspect)>();
                // items and boxes are parallel lists, so the Index that Pack returns points into
                // both.
                var boxes = new List<Size>();
                for (int i = 0; i < list.Count; i++)
                    foreach (var p in package)
                        for (int k = 0; k < p.count; k++)
                        {
                            items.Add((list[i], aspects[i]));
                            boxes.Add(new Size(p.Sw * Dpi, p.Sh * Dpi));
                        }
                foreach (var page in Pack(boxes, area, gap))
                    pages.Add(page.Select(x =>
                    {
                        var it = items[x.Index];
                        // Turn a picture whose shape doesn't match its space.
                        bool land = x.Location.Width > x.Location.Height * 1.02, port = x.Location.Height > x.Location.Width * 1.02;
                        bool rotate = (land && it.Aspect < 0.98) || (port && it.Aspect > 1.02);
                        return new Cell(it.Pic, x.Location, fill, rotate, null);
                    }).ToList());
                break;
            }

            case Layout.Poster:
            {
                double overlapPx = overlap * Dpi;
                foreach (var (p, pi) in list.Select((p, i) => (p, i)))
                {
                    double pagesW, pagesH;
                    // A positive LongSide is in inches, a negative one is a multiple of the area's
                    // long side, and zero means the size comes from the pages across.
                    if (posterLong != 0)
                    {
                        double longSide = (posterLong > 0 ? posterLong * Dpi : -posterLong * Math.Max(area.Width, area.Height));
                        // The long side becomes the width of a wide picture; otherwise it becomes
                        // the height, so the width is the long side times the aspect.
                        pagesW = aspects[pi] >= 1 ? longSide : longSide * aspects[pi];
                        pagesH = pagesW / aspects[pi];
                    }
                    else { pagesW = across * area.Width - (across - 1) * overlapPx; pagesH = pagesW / aspects[pi]; }
                    // Each extra sheet adds one area less the overlap: (1992 − 24) / (1008 − 24) =
                    // 2 across. The small subtraction keeps rounding from adding a sheet.
                    int n = Math.Max(1, (int)Math.Ceiling((pagesW - overlapPx) / (area.Width - overlapPx) - 1e-6));
                    int down = Math.Max(1, (int)Math.Ceiling((pagesH - overlapPx) / (area.Height - overlapPx) - 1e-6));
                    // More than 100 sheets stops the plan, and BuildAsync shows this message.
                    if (n * down > 100) throw new InvalidOperationException($"That poster would take {n * down} sheets — choose a smaller size (100 at most).");
                    // The how-to page comes just before that picture's own sheets.
                    if (howTo) pages.Add([new Cell(p, area, false, false, null, HowTo: (n, down, pagesW, pagesH))]);
                    for (int r = 0; r < down; r++)
                        for (int c = 0; c < n; c++)
                        {
                            double x0 = c * (area.Width - overlapPx), y0 = r * (area.Height - overlapPx);
                            // PosterPart is the sheet's window on the poster in fractions; in the
                            // last column or row it can reach past 1, and that part of the sheet
                            // stays blank.
                            Rect part = new(x0 / pagesW, y0 / pagesH, area.Width / pagesW, area.Height / pagesH);
                            pages.Add([new Cell(p, area, false, false, null, part,
                                $"{SheetName(c, r)}  ·  row {r + 1} of {down}, column {c + 1} of {n}  ·  {Path.GetFileName(p.Path)}")]);
                        }
                }
                break;
            }
        }
        return pages;
    }

    /// <summary>A sheet is named by its column as a letter first and then by its row —
    /// A1, A2, B1 (and AA1 after Z1).</summary>
    private static string SheetName(int x, int y)
        => (x < 26 ? ((char)('A' + x)).ToString() : $"{(char)('A' + x / 26 - 1)}{(char)('A' + x % 26)}") + (y + 1);

    /// <summary>How many photos of this size fit on a page of the printer's paper, turned
    /// the given way.</summary>
    private int FitCount(double cw, double ch, bool landscape, double margin, double gap)
    {
        // The space is the paper less its margins, turned the given way.
        double aw = (landscape ? _paperH : _paperW) - 2 * margin, ah = (landscape ? _paperW : _paperH) - 2 * margin;
        int Count(double w, double h)
            => w > aw || h > ah ? 0 : (int)((aw + gap) / (w + gap)) * (int)((ah + gap) / (h + gap));
        double iw = Math.Max(0.5, cw) * Dpi, ih = Math.Max(0.5, ch) * Dpi;
        // The better of upright and turned is used, as in Plan's photo-size grid.
        return Math.Max(Count(iw, ih), Count(ih, iw));   // turning the picture too
    }

    private int PackagePages(int photos, List<(double Sw, double Sh, int count)> package, bool landscape, double margin, double gap)
    {
        double pw = landscape ? _paperH : _paperW, ph = landscape ? _paperW : _paperH;
        // At most six photos' worth of boxes are packed, just enough to compare the two
        // orientations.
        return Pack(Enumerable.Repeat(0, Math.Min(photos, 6)).SelectMany(_ => package.SelectMany(p => Enumerable.Repeat(new Size(p.Sw * Dpi, p.Sh * Dpi), p.count))).ToList(),
            new Rect(margin, margin, pw - 2 * margin, ph - 2 * margin), gap).Count;
    }

    /// <summary>The picture's shape, letting for turning it first.</summary>
    private double Aspect(PrintPic p)
    {
        try
        {
            // Probe gives the pixel size and a native rotation, which is added to the picture's
            // own turn.
            var (w, h, native) = ImageTools.Probe(p.Path);
            // A total turn that is not a multiple of 180 degrees swaps width and height.
            if ((native + p.Turn) % 180 != 0) (w, h) = (h, w);
            CropBox? crop = p.Crop?.Turned(p.Turn);
            // The crop is turned the same way first, so its pixel size matches the turned picture.
            if (crop != null) (w, h) = crop.Pixels(w, h);
            return (double)w / h;
        }
        catch { return 3d / 2; }
    }

    /// <summary>One picture, prepared for the printer: turned, squared up, filtered — and
    /// in the aspect of the box it goes into when it is to fill that box.</summary>
    private Task<BitmapSource?> Prepare(Cell c)
    {
        // The box in inches; a turned picture lies on its side, so the sides are swapped.
        double boxW = c.Box.Width / Dpi, boxH = c.Box.Height / Dpi;
        if (c.Turned) (boxW, boxH) = (boxH, boxW);   // the picture goes in on its side
        // The inches the bitmap's longest side must cover: the whole poster for a poster sheet, 3
        // inches for the how-to map, otherwise the box's longer side.
        double across = c.PosterPart is { } part ? Math.Max(boxW / part.Width, boxH / part.Height)
            : c.HowTo != null ? 3 : Math.Max(boxW, boxH);
        // At 300 pixels per inch, times any zoom-in, clamped to 200–9000; a 6-inch box gives 1800.
        int maxSide = (int)Math.Clamp(across * PrintDpi * (c.Pic.Zoom > 1 ? c.Pic.Zoom : 1), 200, 9000);
        // The picture may have been cut down, so make enough of what's left.
        if (c.Pic.Crop is { } box0) maxSide = (int)Math.Min(9000, maxSide * 1.5 / Math.Max(box0.W, box0.H));
        // The key changes with the picture, the pixel size, the box shape when filling, and the
        // turn, so each distinct result is cached separately.
        string key = $"{c.Pic}|{maxSide}|{(c.Fill ? $"{boxW / boxH:0.000}" : "fit")}|{c.Turned}";
        if (_cache.TryGetValue(key, out BitmapSource? hit)) return Task.FromResult<BitmapSource?>(hit);

        // Copied into locals so the background work uses these values and not the cell.
        PrintPic p = c.Pic;
        bool fill = c.Fill, turned = c.Turned;
        double boxAspect = boxW / boxH;
        return ImageTools.RunSta(() =>
        {
            // The steps run in order: load, straighten, crop, fit to the box shape, look,
            // decoration, and finally a quarter turn.
            BitmapSource bmp = ImageTools.Load(p.Path, maxSide, p.Turn);
            bmp = ImageTools.Straighten(bmp, p.Angle);
            if (p.Crop?.Turned(p.Turn) is { } box) bmp = box.Cut(bmp);
            if (fill)
            {
                // Picks the part of the picture with the box's shape, around the picture's centre
                // and zoom; CropOrPad fills any part outside the picture with white.
                Rect r = FramingView.CropRect((double)bmp.PixelWidth / bmp.PixelHeight, boxAspect,
                    p.Center ?? new Point(0.5, 0.5), p.Zoom, out _);
                bmp = ImageTools.CropOrPad(bmp, r, Colors.White);
            }
            if (p.Look is { IsPlain: false } look) bmp = PhotoLooks.Apply(bmp, look);
            if (p.Decor is { IsPlain: false } decor) bmp = DecorRenderer.Apply(bmp, decor);
            if (turned) bmp = ImageTools.Rotate(bmp, 90);
            // Freezing lets the bitmap made on this worker be used on the UI thread.
            if (!bmp.IsFrozen) bmp.Freeze();
            return bmp;
        }).ContinueWith(t =>
        {
            // The whole cache is cleared once it holds more than 60 bitmaps, and the continuation
            // runs on the UI context.
            if (_cache.Count > 60) _cache.Clear();
            return _cache[key] = t.Result;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private static void Place(FixedPage page, Cell c, BitmapSource? bmp)
    {
        // A picture that could not be prepared gets its file name in grey instead.
        if (bmp == null)
        {
            TextBlock missing = new()
            {
                Text = "Can't read " + Path.GetFileName(c.Pic.Path),
                Foreground = Brushes.Gray, Width = c.Box.Width, TextWrapping = TextWrapping.Wrap,
            };
            FixedPage.SetLeft(missing, c.Box.X);
            FixedPage.SetTop(missing, c.Box.Y);
            page.Children.Add(missing);
            return;
        }
        if (c.HowTo != null) { PlaceHowTo(page, c, bmp, c.HowTo.Value); return; }
        // The image is drawn at the full poster size and shifted so this sheet's part lands at the
        // top left, and the canvas clips the rest away.
        if (c.PosterPart is { } part)
        {
            // A page of a poster: just the part of the picture this page holds.
            double sx = c.Box.Width / part.Width, sy = c.Box.Height / part.Height;
            Image img = new() { Source = bmp, Width = sx, Height = sy, Stretch = Stretch.Fill };
            Canvas cut = new() { Width = c.Box.Width, Height = c.Box.Height, ClipToBounds = true };
            Canvas.SetLeft(img, -part.X * sx);
            Canvas.SetTop(img, -part.Y * sy);
            cut.Children.Add(img);
            FixedPage.SetLeft(cut, c.Box.X);
            FixedPage.SetTop(cut, c.Box.Y);
            page.Children.Add(cut);
            TextBlock where = new() { Text = c.PageLabel, FontSize = 8, Foreground = Brushes.Gray };
            FixedPage.SetLeft(where, c.Box.X);
            // The label sits 13 units above the area, in the margin, and never closer than 2 units
            // to the page top.
            FixedPage.SetTop(where, Math.Max(2, c.Box.Y - 13));
            page.Children.Add(where);
            return;
        }
        // In fit mode the bitmap is scaled down to fit inside the box; in fill mode it is
        // stretched to the box, since Prepare already gave it the box's shape.
        double scale = Math.Min(c.Box.Width / bmp.PixelWidth, c.Box.Height / bmp.PixelHeight);
        double w = c.Fill ? c.Box.Width : bmp.PixelWidth * scale, h = c.Fill ? c.Box.Height : bmp.PixelHeight * scale;
        Image image = new() { Source = bmp, Width = w, Height = h, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        // The picture is centred in its box either way.
        FixedPage.SetLeft(image, c.Box.X + (c.Box.Width - w) / 2);
        FixedPage.SetTop(image, c.Box.Y + (c.Box.Height - h) / 2);
        page.Children.Add(image);
        if (c.Caption is { } caption)
        {
            TextBlock t = new() { Text = caption, FontSize = 9, Foreground = Brushes.Black,
                Width = c.Box.Width, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            FixedPage.SetLeft(t, c.Box.X);
            // The caption uses the 16 units that Plan kept free below the box.
            FixedPage.SetTop(t, c.Box.Bottom + 2);
            page.Children.Add(t);
        }
    }

    /// <summary>
    /// The title goes at the top, the steps 32 units below it, and the map from 150 units down to
    /// the bottom of the area.
    /// </summary>
    private static void PlaceHowTo(FixedPage page, Cell c, BitmapSource bmp, (int W, int H, double PaperW, double PaperH) map)
    {
        TextBlock title = new()
        {
            Text = "Poster: " + Path.GetFileName(c.Pic.Path), FontSize = 18, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.Black,
        };
        FixedPage.SetLeft(title, c.Box.X);
        FixedPage.SetTop(title, c.Box.Y);
        page.Children.Add(title);

        TextBlock how = new()
        {
            Text = $"{map.PaperW / Dpi:0.#} × {map.PaperH / Dpi:0.#} in when finished  ·  {map.W * map.H} sheets ({map.W} across, {map.H} down)\n\n" +
                   "1. Trim each sheet along its guide marks (keep the overlap on the right and bottom edges).\n" +
                   "2. Lay them out as in the map below: A1 at the top left, letters go across, numbers go down.\n" +
                   "3. Line up the pictures where they overlap and tape or glue them from the back.",
            FontSize = 11, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap, Width = c.Box.Width,
        };
        FixedPage.SetLeft(how, c.Box.X);
        FixedPage.SetTop(how, c.Box.Y + 32);
        page.Children.Add(how);

        double top = c.Box.Y + 150, availW = c.Box.Width, availH = c.Box.Bottom - top;
        // The map keeps the poster's shape and is as large as the space left allows.
        double scale = Math.Min(availW / map.PaperW, availH / map.PaperH);
        double w = map.PaperW * scale, h = map.PaperH * scale;
        double left = c.Box.X + (availW - w) / 2;
        Image small = new() { Source = bmp, Width = w, Height = h, Stretch = Stretch.Fill, Opacity = 0.75 };
        FixedPage.SetLeft(small, left);
        FixedPage.SetTop(small, top);
        page.Children.Add(small);
        // The map gets one cell per sheet, labelled with the same names as the sheets' own labels.
        double cellW = w / map.W, cellH = h / map.H;
        for (int y = 0; y < map.H; y++)
            for (int x = 0; x < map.W; x++)
            {
                Border border = new() { Width = cellW, Height = cellH, BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.75) };
                border.Child = new TextBlock
                {
                    Text = SheetName(x, y), FontSize = Math.Clamp(cellH / 4, 8, 22), FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { ShadowDepth = 0, BlurRadius = 4, Color = Colors.Black, Opacity = 0.9 },
                };
                FixedPage.SetLeft(border, left + x * cellW);
                FixedPage.SetTop(border, top + y * cellH);
                page.Children.Add(border);
            }
    }

    private static void AddGuides(FixedPage page, List<Cell> cells)
    {
        // A thin grey pen; it is frozen before use, and the path takes its brush and thickness.
        Pen pen = new(new SolidColorBrush(Color.FromRgb(153, 153, 153)), 0.6);
        pen.Freeze();
        GeometryGroup group = new();
        foreach (Cell c in cells)
        {
            Rect r = c.Box;
            if (!c.Fill && c.PosterPart == null) continue;   // only where the picture was cut
            // At each corner of a cut box, two short marks point outward from 3 to 12 units,
            // leaving the corner itself clear.
            foreach (var (x, y, ox, oy) in new[] { (r.Left, r.Top, -1, -1), (r.Right, r.Top, 1, -1), (r.Left, r.Bottom, -1, 1), (r.Right, r.Bottom, 1, 1) })
            {
                group.Children.Add(new LineGeometry(new Point(x + ox * 3, y), new Point(x + ox * 12, y)));
                group.Children.Add(new LineGeometry(new Point(x, y + oy * 3), new Point(x, y + oy * 12)));
            }
        }
        // Pages with no cut boxes get no guide path.
        if (group.Children.Count == 0) return;
        // All marks go into one path, so each page gets a single extra element.
        page.Children.Add(new System.Windows.Shapes.Path { Data = group, Stroke = pen.Brush, StrokeThickness = pen.Thickness, IsHitTestVisible = false });
    }

    private void DoPrint()
    {
        // Nothing is printed until a build has finished.
        if (_doc == null) return;
        try
        {
            // With no printer chosen, the dialog is shown first, and cancelling it prints nothing.
            if (_dialog.PrintQueue == null)
            {
                if (_dialog.ShowDialog() != true) return;
                ReadPaper();
            }
            // The ticket is given the orientation used in the preview, so the printer lays the
            // pages out the same way.
            _dialog.PrintTicket!.PageOrientation = _landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
            _dialog.PrintDocument(_doc.DocumentPaginator, "calvaVex pictures");
            _status.Text = $"Sent {_doc.Pages.Count} page{(_doc.Pages.Count == 1 ? "" : "s")} to {_dialog.PrintQueue?.Name}.";
            // Recent sizes are recorded and choices saved only after a successful send.
            AddRecentSize();
            RememberChoices();
        }
        catch (Exception ex) { _status.Text = "Printing failed: " + ex.Message; }
    }

    // ---------- sizes ----------

    private static readonly (string Name, (string Name, int Count)[] Sizes)[] Packages =
    [
        ("1 × 5×7 + 4 wallets", [("5 × 7 in", 1), ("Wallet 2.5 × 3.5 in", 4)]),
        ("1 × 5×7 + 2 × 3.5×5", [("5 × 7 in", 1), ("3.5 × 5 in", 2)]),
        ("1 × 4×6 + 2 × 3.5×5 + 2 wallets", [("4 × 6 in", 1), ("3.5 × 5 in", 2), ("Wallet 2.5 × 3.5 in", 2)]),
        ("2 × 4×6 + 4 wallets", [("4 × 6 in", 2), ("Wallet 2.5 × 3.5 in", 4)]),
        ("8 wallets", [("Wallet 2.5 × 3.5 in", 8)]),
        ("1 × 8×10", [("8 × 10 in", 1)]),
    ];

    /// <summary>
    /// Keeps the sizes that fit on paper up to 8.3 × 11 inches and leaves out the Letter and A4
    /// entries; the zero-size entry becomes the custom size.
    /// </summary>
    private static readonly (string Name, double W, double H)[] Sizes =
        ImageToolWindow.PrintSizes
            .Where(s => s.W == 0 || (Math.Min(s.W, s.H) <= 8.3 && Math.Max(s.W, s.H) <= 11
                && !s.Name.StartsWith("Letter") && !s.Name.StartsWith("A4")))
            .Select(s => s.W == 0 ? ("Custom size (inches)", 0.0, 0.0) : s).ToArray();

    /// <summary>How big a poster is printed: by the number of pages across, by a named size
    /// (its long side in inches), or as a multiple of the paper (negative).</summary>
    private static readonly (string Name, double LongSide)[] PosterSizes =
    [
        ("By number of pages across", 0),
        ("11 × 14 in", 14), ("12 × 18 in", 18), ("16 × 20 in", 20), ("18 × 24 in", 24), ("24 × 36 in", 36),
        ("A3", 297 / 25.4), ("A2", 420 / 25.4), ("A1", 594 / 25.4),
        ("1.5× the paper", -1.5), ("2× the paper", -2), ("3× the paper", -3), ("4× the paper", -4),
    ];
}
