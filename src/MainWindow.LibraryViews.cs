/*
 * Builds the layout picker popup, the library sort and filter menu, the file detail tooltips and
 * the rating and tag editors, all working on the shared settings object `_data`. Each rating, tag
 * or library view choice is written to `_data`, then `SaveData` and `RefreshTree` run, so the tree
 * is redrawn from the stored values. The layout popup is built from scratch on every open, and
 * `_layoutPopupClosedAt` ties closing and reopening together so one click can't do both. Tooltips
 * fill in their details lazily, on first open only.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CalvaVex.Editing;

namespace CalvaVex;

public partial class MainWindow
{
    // ----- the layouts tile menu --------------------------------------
    // A popup with one tile per layout, opened from the LAYOUT button.

    private void ShowLayoutPanel()
    {
        // the click that closed the popup lands on the LAYOUT button
        // too — it mustn't immediately reopen what it closed
        if ((DateTime.Now - _layoutPopupClosedAt).TotalMilliseconds < 250) return;

        // The content is built anew on each open, so the rotate button and the checkbox always
        // start from the current layout and settings.
        var pop = new StackPanel { Width = 290 };
        pop.Children.Add(new TextBlock { Text = "Layout", Foreground = Theme.Text, FontSize = 15,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        var grid = new WrapPanel();
        // Picking a layout without a main video closes the popup; picking one with a main video
        // keeps it open and rebuilds it, so the rotate button follows the new layout.
        foreach (var kind in LayoutOrder)
            grid.Children.Add(MakeLayoutTile(kind, () => { if (!Layouts.HasMain(kind)) CloseLayoutPanel(); else RefreshLayoutPopup(); }));
        pop.Children.Add(grid);

        var rotate = SmallButton("Next main video (N)", RotateMain);
        rotate.Margin = new Thickness(0, 6, 0, 0);
        rotate.HorizontalAlignment = HorizontalAlignment.Left;
        // only layouts with a main video have one to rotate
        rotate.IsEnabled = _layout is { } k && Layouts.HasMain(k) && _panels.Count > 1;
        pop.Children.Add(rotate);
        var mute = new CheckBox { Content = "Mute others in Feature / Filmstrip",
            IsChecked = _data.FeatureMuteOthers, Foreground = PanelTextBrush,
            Margin = new Thickness(0, 10, 0, 0), Focusable = false };
        // The checkbox goes through `SetMuteOthers`, the same path as the toolbar's
        // `LayoutMuteOthers`, so both act on `_data.FeatureMuteOthers`.
        mute.Click += (_, _) => SetMuteOthers(mute.IsChecked == true);
        pop.Children.Add(mute);

        pop.Children.Add(new TextBlock
        {
            Text = "Feature and Filmstrip: click the tile again (or N) to bring the next video to the main spot.",
            Foreground = PanelLabelBrush, FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap
        });

        // StaysOpen false closes the popup on any outside click, including a click on the LAYOUT
        // button, which is why the 250 ms guard exists; AllowsTransparency lets the rounded
        // corners and the shadow show.
        _layoutPopup = PanelPopup(LayoutMenuButton, pop);
        // Every close stamps the time, whether it came from an outside click, a tile pick or
        // `CloseLayoutPanel`, and that stamp feeds the reopen guard at the top of
        // `ShowLayoutPanel`.
        _layoutPopup.Closed += (_, _) => _layoutPopupClosedAt = DateTime.Now;
        _layoutPopup.IsOpen = true;
    }

    /// <summary>A drop-down panel under a toolbar button, in the look of the layout panel.</summary>
    private static Popup PanelPopup(FrameworkElement button, UIElement content)
    {
        return new Popup
        {
            PlacementTarget = button,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 4,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            Child = new Border
            {
                Background = Theme.Bar,
                BorderBrush = Theme.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 10, 10),   // the shadow's margin, so it isn't clipped
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { BlurRadius = 12, ShadowDepth = 3, Opacity = 0.5 },
                Child = content
            }
        };
    }

    private void CloseLayoutPanel()
    {
        // Does nothing when the popup was never built.
        if (_layoutPopup is not null) _layoutPopup.IsOpen = false;   // Closed stamps the time
    }

    /// <summary>Rebuilds the open popup so its tiles and button show
    /// the new state.</summary>
    private void RefreshLayoutPopup()
    {
        // A tile action after the popup has already closed rebuilds nothing.
        if (_layoutPopup is not { IsOpen: true }) return;
        _layoutPopup.IsOpen = false;                                 // Closed stamps the time
        // Closing just set the stamp to now, so without this reset `ShowLayoutPanel` would see
        // less than 250 ms and return, leaving the popup closed.
        _layoutPopupClosedAt = default;                              // a tile click isn't the opening toggle
        ShowLayoutPanel();
    }

    /// <summary>The button's picture: a miniature of the actual layout
    /// geometry, so the menu reads as pictures, not plain words. The
    /// chrome margin is zeroed for the thumbnail — the real gap would
    /// vanish at 1/10 scale.</summary>
    private static FrameworkElement LayoutPicture(LayoutKind kind)
    {
        // `Layouts.Chrome` is shared static state, so it is put back right after `Compute` and
        // real layouts keep their gap.
        double savedChrome = Layouts.Chrome;
        Layouts.Chrome = 0;
        // Five panels on 640×360 is ten times the 64×36 canvas, so dividing by 10 maps them. For
        // example, a 320×360 rect at X 320 becomes a 31×35 cell at left 32.
        var rects = Layouts.Compute(kind, 5, new Size(640, 360));
        Layouts.Chrome = savedChrome;
        var canvas = new Canvas { Width = 64, Height = 36, ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center };
        canvas.Children.Add(new System.Windows.Shapes.Rectangle { Width = 64, Height = 36, Fill = Theme.Sunken });
        // Canvas draws later children above earlier ones, so walking backwards puts index 0 on
        // top; in Cascade the cells overlap and the 1 px stroke keeps them apart.
        for (int i = rects.Count - 1; i >= 0; i--)        // first drawn on top
        {
            var r = rects[i];
            // Subtracting 1 leaves a pixel gap between neighbouring cells, and the minimum of 2
            // keeps very small cells visible.
            var cell = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(2, r.Width / 10 - 1), Height = Math.Max(2, r.Height / 10 - 1),
                Fill = new SolidColorBrush(i == 0 && Layouts.HasMain(kind)
                    ? Color.FromRgb(0x6F, 0xA8, 0xE8)          // the big one
                    : Color.FromRgb(0x8A, 0x8A, 0x8A)),
                Stroke = Theme.Sunken,
                StrokeThickness = kind == LayoutKind.Cascade ? 1 : 0
            };
            Canvas.SetLeft(cell, r.X / 10); Canvas.SetTop(cell, r.Y / 10);
            canvas.Children.Add(cell);
        }
        return canvas;
    }

    private void UpdateLayoutTiles()
    {
        // Highlights only the tile whose kind matches the active `_layout`; with no layout, every
        // tile shows off.
        foreach (var (kind, tile) in _layoutTiles)
            tile.Background = _layout == kind ? TileOn : TileOff;
        // Keeps the toolbar checkbox in step with the saved flag, whichever control changed it.
        LayoutMuteOthers.IsChecked = _data.FeatureMuteOthers;
    }

    private void LayoutMuteOthers_Click(object sender, RoutedEventArgs e)
        => SetMuteOthers(LayoutMuteOthers.IsChecked == true);

    private void ExitApp_Click(object sender, RoutedEventArgs e) => Close();

    // ----- the LIBRARY view: sort and filter, saved with the settings --
    private IEnumerable<FileInfo> SortAndFilter(IEnumerable<FileInfo> files)
    {
        // A null or unknown `LibraryShow` keeps every media file, and a null or unknown
        // `LibrarySort` sorts by name, case-insensitive.
        files = _data.LibraryShow switch
        {
            "Videos" => files.Where(f => IsVideoFile(f.FullName)),
            "Pictures" => files.Where(f => IsImageFile(f.FullName)),
            _ => files.Where(f => IsMediaFile(f.FullName))
        };
        // In "Type", ordering by a bool puts false first, so non-image files come before pictures,
        // and `ThenBy` sorts by name inside each group.
        return _data.LibrarySort switch
        {
            "Newest" => files.OrderByDescending(f => f.LastWriteTime),
            "Oldest" => files.OrderBy(f => f.LastWriteTime),
            "Largest" => files.OrderByDescending(f => f.Length),
            "Smallest" => files.OrderBy(f => f.Length),
            // videos, then pictures; A-Z within each half
            "Type" => files.OrderBy(f => IsImageFile(f.FullName)).ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => files.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
        };
    }

    /// <summary>Checkable items, so the ✓ follows the saved
    /// choice.</summary>
    private MenuItem BuildLibraryViewMenu()
    {
        // A setting that was never saved counts as its fallback, so fresh settings tick "Name" and
        // "Videos and pictures".
        bool Checked(string? own, string key, string fallback) => (own ?? fallback) == key;
        void Pick(string settingKey, string key)
        {
            // Any key other than "LibrarySort" writes `LibraryShow`.
            if (settingKey == "LibrarySort") _data.LibrarySort = key;
            else _data.LibraryShow = key;
            SaveData();
            // The tree is redrawn right after saving, so the new choice shows at once.
            RefreshTree();
        }
        var menu = new MenuItem { Header = "Library view" };

        var sort = new MenuItem { Header = "Sort files by" };
        foreach (var (key, label) in new[] { ("Name", "Name"), ("Newest", "Newest first"), ("Oldest", "Oldest first"),
            ("Largest", "Largest first"), ("Smallest", "Smallest first"), ("Type", "Videos, then pictures") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true,
                IsChecked = Checked(_data.LibrarySort, key, "Name") };
            item.Click += (_, _) => Pick("LibrarySort", key);
            sort.Items.Add(item);
        }
        menu.Items.Add(sort);

        var show = new MenuItem { Header = "Show" };
        foreach (var (key, label) in new[] { ("All", "Videos and pictures"), ("Videos", "Videos only"), ("Pictures", "Pictures only") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true,
                IsChecked = Checked(_data.LibraryShow, key, "All") };
            item.Click += (_, _) => Pick("LibraryShow", key);
            show.Items.Add(item);
        }
        menu.Items.Add(show);
        return menu;
    }

    // ----- tooltips: thumbnail + full details -------------------------
    // Wherever a file sits (tree, directory card, rated list), its
    // tooltip grows up — size, dimensions, length, date, rating,
    // tags, camera — built when it opens: one shell-thumbnail read
    // plus a probe of the local file (links don't get one).
    private ToolTip FileDetailsTip(string path)
    {
        // Until Opened fires, the tip shows just the path.
        var tip = new ToolTip { Content = path };
        // Details are built once per tooltip, and later openings reuse them, so they reflect the
        // moment it first opened.
        bool filled = false;
        tip.Opened += (_, _) =>
        {
            if (filled) return;
            filled = true;
            var stack = new System.Windows.Controls.StackPanel { MaxWidth = 320 };
            // URLs and missing files get no thumbnail; `DetailsText` still describes them.
            if (!IsUrl(path) && File.Exists(path))
            {
                try
                {
                    // Asks for a 256 px shell thumbnail and shows it at most 300×200, aspect kept.
                    if (VideoBrowserWindow.ShellThumbnail(path, 256) is { } thumb)
                        stack.Children.Add(new System.Windows.Controls.Image
                        {
                            Source = thumb, MaxWidth = 300, MaxHeight = 200,
                            Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0, 0, 0, 6)
                        });
                }
                catch { /* the details go on without it */ }
            }
            stack.Children.Add(new TextBlock { Text = DetailsText(path), TextWrapping = TextWrapping.Wrap });
            tip.Content = stack;
        };
        return tip;
    }

    private string DetailsText(string path)
    {
        // A URL returns after "Web address", so it gets no rating, tags or path line.
        var lines = new List<string> { DisplayName(path) };
        if (IsUrl(path)) { lines.Add("Web address"); return string.Join("\n", lines); }
        try
        {
            var info = new FileInfo(path);
            // A missing file also returns early, skipping rating, tags and path.
            if (!info.Exists) { lines.Add("File not found"); return string.Join("\n", lines); }
            // Examples: 1,610,612,736 bytes gives "1.50 GB", 5,242,880 gives "5.0 MB", and 500
            // bytes gives "1 KB", because integer division gives 0 and the minimum lifts it.
            string size = info.Length >= 1024L * 1024 * 1024 ? $"{info.Length / (1024.0 * 1024 * 1024):F2} GB"
                : info.Length >= 1024L * 1024 ? $"{info.Length / (1024.0 * 1024):F1} MB"
                : $"{Math.Max(1L, info.Length / 1024)} KB";
            if (IsVideoFile(path))
            {
                try
                {
                    var v = VideoEditor.Probe(path);
                    // 3725 s shows as "1:02:05" and 95 s as "1:35"; an fps of 29.97 prints "29.97"
                    // and 30 prints "30".
                    lines.Add($"{(v.Duration.TotalHours >= 1 ? v.Duration.ToString(@"h\:mm\:ss") : v.Duration.ToString(@"m\:ss"))}"
                        + $"  ·  {v.Width}×{v.Height}  ·  {v.Fps:0.##} fps{(v.HasAudio ? "" : "  ·  no sound")}");
                }
                catch { lines.Add("(Windows can't read its details — it may still play)"); }
            }
            else if (IsImageFile(path))
            {
                var photo = PhotoDetails.Read(path);
                // A width of 0 means no dimensions were read, so the line is skipped.
                if (photo.Width > 0)
                    lines.Add($"{photo.Width}×{photo.Height}"
                        + (photo.Taken is { } taken ? "  ·  taken " + taken.ToString("g") : ""));
                if (photo.Camera is { } camera) lines.Add(camera);
            }
            lines.Add($"{size}  ·  modified {info.LastWriteTime:g}");
        }
        catch (Exception ex) { lines.Add(ex.Message); }
        int rating = RatingOf(path);
        // A rating of 3 prints "★★★☆☆".
        if (rating > 0) lines.Add(new string('★', rating) + new string('☆', 5 - rating));
        var tags = TagsOf(path);
        if (tags != null && tags.Count > 0) lines.Add("Tags: " + string.Join(", ", tags));
        lines.Add(path);
        return string.Join("\n", lines);
    }

    // ----- ratings & tags (shared by tree, card and rated list) --------
    private int RatingOf(string path) => _data.Ratings.GetValueOrDefault(path);

    /// <summary>
    /// A path with no tags gets a new empty list that is not stored in `_data.Tags`.
    /// </summary>
    private List<string> TagsOf(string path) => _data.Tags.GetValueOrDefault(path, []);

    /// <summary>Rating 0 (or less) clears it.</summary>
    private void SetRating(string path, int stars)
    {
        // Values above 5 are stored as 5; for example, 7 is saved as 5.
        if (stars <= 0) _data.Ratings.Remove(path);
        else _data.Ratings[path] = Math.Min(5, stars);
        SaveData();
        RefreshTree();
        ShowMessage(stars <= 0 ? "Rating removed: " + DisplayName(path)
            : "Rated " + new string('★', stars) + ": " + DisplayName(path));
    }

    /// <summary>Comma separated tags, pre-filled with the current
    /// ones; blank clears.</summary>
    private void EditTags(string path)
    {
        // Every tag in use, deduplicated case-insensitively and sorted; at most 20 are listed in
        // the prompt as hints.
        var pool = _data.Tags.Values.SelectMany(t => t).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(t => t).ToList();
        var input = Prompt.Show(this, "Tags",
            "Tags for " + DisplayName(path) + ", separated by commas" + (pool.Count > 0 ? "\nIn use: " + string.Join(", ", pool.Take(20)) : ""),
            string.Join(", ", TagsOf(path)));
        // A null reply leaves the tags untouched.
        if (input == null) return;
        // For example, "beach, Beach, , sunset" gives ["beach", "sunset"]: empty parts drop out
        // and the first spelling of a duplicate is kept.
        var tags = input.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        // An empty result removes the entry, so `_data.Tags` never holds an empty list.
        if (tags.Count == 0) _data.Tags.Remove(path);
        else _data.Tags[path] = tags;
        SaveData();
        RefreshTree();
    }

    private MenuItem BuildRatingMenu(string path)
    {
        var menu = new MenuItem { Header = "Rating" };
        int current = RatingOf(path);
        // Highest rating first; InputGestureText only shows the digit beside each item.
        for (int stars = 5; stars >= 1; stars--)
        {
            var item = new MenuItem
            {
                Header = new string('★', stars) + new string('☆', 5 - stars),
                IsCheckable = true, IsChecked = current == stars, InputGestureText = stars.ToString()
            };
            // A `for` loop has a single `stars` variable for all iterations, so each handler needs
            // its own copy; otherwise every item would see the final value.
            int n = stars;
            item.Click += (_, _) => SetRating(path, n);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // 0 goes through `SetRating`'s clearing branch.
        menu.Items.Add(MenuItem("No rating", () => SetRating(path, 0)));
        return menu;
    }

    /// <summary>Rated clips, grouped by stars, for the library tree —
    /// built on demand, null when nothing is rated. Entries whose file
    /// is gone stay listed, dimmed.</summary>
    private TreeViewItem? BuildRatedNode()
    {
        // Only positive ratings count; they are ordered by stars descending, then by file name.
        var rated = _data.Ratings.Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value).ThenBy(kv => Path.GetFileName(kv.Key)).ToList();
        // Null tells the caller to leave out the Rated section.
        if (rated.Count == 0) return null;
        var root = MakeItem("\uE735", $"Rated  ({rated.Count})", new SectionNode("Rated"), RatedBrush, true);
        // already sorted by stars, so each run of equal Values is a
        // group, highest stars first
        foreach (var group in rated.GroupBy(kv => kv.Value))
        {
            // For example, ratings {a:5, b:5, c:3} give "Rated (3)" with shelves "★★★★★ (2)" and
            // "★★★ (1)", keyed "Rated5" and "Rated3".
            var shelf = MakeItem("", new string('★', group.Key) + $"  ({group.Count()})",
                new SectionNode("Rated" + group.Key), RatedBrush, false);
            foreach (var kv in group)
            {
                var item = MakeFileItem(kv.Key);
                // Missing local files are dimmed to 0.45; URLs are never dimmed.
                if (!IsUrl(kv.Key) && !File.Exists(kv.Key)) item.Opacity = 0.45;
                shelf.Items.Add(item);
            }
            root.Items.Add(shelf);
        }
        return root;
    }
}
