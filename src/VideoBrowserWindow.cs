/*
 * Shows a modal picker over the file system and returns either chosen file paths in Chosen or one
 * folder in ChosenFolder, with DialogResult set true. Every way of moving (tree selection, the
 * address bar, back, forward, up, refresh and double-click) goes through Navigate, which updates
 * history and then calls Load to refill the item collection. Load lists the folder synchronously,
 * then starts a background STA thread that fetches shell thumbnails and probes videos, sending
 * each result back to the UI thread onto bindable Item objects. One filtered, sortable collection
 * view feeds a ListView whose layout SetView swaps between list, grid and tile templates. Size,
 * view and folder are read from AppData in the constructor and written back when the window
 * closes.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVex;

// A file dialog that looks like Explorer: folder tree and known folders on the
// left, an address bar with forward/back/up, and List / Details / Thumbnails
// views. Files show a type glyph until Explorer's own thumbnail
// (IShellItemImageFactory) arrives; thumbnails fill in behind the list as
// they become available.
internal sealed class VideoBrowserWindow : Window
{
    /// <summary>
    /// Filled just before DialogResult is set true; it stays empty on cancel and when a whole
    /// folder is chosen instead.
    /// </summary>
    public List<string> Chosen { get; } = new();
    /// <summary>
    /// Set only by the "Open all videos here" button, in which case Chosen stays empty.
    /// </summary>
    public string? ChosenFolder { get; private set; }

    private readonly AppData _data;
    private readonly TreeView _tree = new()
    {
        Background = Dark, BorderThickness = new Thickness(0), Foreground = EditJobPanel.TextBrush,
    };
    /// <summary>
    /// Created after _view because its ItemsSource is the view; SetView, UpdateCount and
    /// OpenSelected all need it assigned before the first Navigate.
    /// </summary>
    private readonly ListView _list;
    /// <summary>
    /// Raw contents of the current folder, replaced on every Load; the list only ever sees it
    /// through _view.
    /// </summary>
    private readonly ObservableCollection<Item> _items = new();
    /// <summary>
    /// Default collection view over _items carrying the checkbox and name filter and the column
    /// sort; its Count is what the status bar reports.
    /// </summary>
    private readonly ListCollectionView _view;
    private readonly TextBox _address;
    private readonly TextBox _filter;
    private readonly CheckBox _videosOnly = new()
    {
        Content = "Videos and pictures only", IsChecked = true,
        Foreground = EditJobPanel.TextBrush, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 8, 0),
    };
    private readonly TextBlock _count = new()
    {
        Foreground = EditJobPanel.Grey, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Button _open;
    private readonly Button _back, _forward, _up;
    private readonly Dictionary<ViewKind, Button> _viewButtons = new();
    /// <summary>
    /// Navigate pushes the old folder onto the back stack and clears the forward stack; GoBack and
    /// GoForward move the current folder between the two stacks.
    /// </summary>
    private readonly Stack<string> _backStack = new(), _forwardStack = new();
    /// <summary>
    /// Empty only until the first Navigate succeeds, which lets Navigate avoid pushing a blank
    /// entry onto the back stack.
    /// </summary>
    private string _folder = "";
    private ViewKind _kind;
    /// <summary>
    /// Property name of the last column sort, so a repeat click on the same header can flip its
    /// direction.
    /// </summary>
    private string? _sortBy;
    /// <summary>
    /// One source per Load; cancelling it makes the previous folder's background thread stop at its
    /// next item.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// Default WPF XAML namespace declaration, spliced into the style strings given to XamlReader
    /// so their element names resolve.
    /// </summary>
    private const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'";

    // Thumbnails already fetched this session, by file path, so revisiting a
    // folder shows them at once.
    private static readonly Dictionary<string, BitmapSource> ThumbCache = new(StringComparer.OrdinalIgnoreCase);

    private static readonly Brush Dark = new SolidColorBrush(Color.FromRgb(30, 30, 30));
    private static readonly Brush LineBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60));

    private enum ViewKind { List, Details, Thumbnails }

    public VideoBrowserWindow(Window? owner, AppData data, IEnumerable<string> libraryFolders)
    {
        _data = data;
        Title = "Open videos and pictures";
        Owner = owner;
        // Size, view and folder are remembered in AppData when the dialog closes.
        Width = Math.Max(900, data.BrowserWidth);
        Height = Math.Max(560, data.BrowserHeight);
        MinWidth = 700;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(37, 37, 38));
        ShowInTaskbar = false;
        // The view is stored as an int; clamping keeps an out-of-range saved value a valid
        // ViewKind.
        _kind = (ViewKind)Math.Clamp(_data.BrowserView, 0, 2);

        var root = new DockPanel { Margin = new Thickness(10) };

        // Top bar: navigation, view switcher, address bar.
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

        var nav = new StackPanel { Orientation = Orientation.Horizontal };
        // Enabled state of back, forward and up is recomputed by every Navigate from the history
        // stacks and whether the folder has a parent.
        _back = IconButton("\uE72B", "Back (Alt+Left)", () => GoBack());
        _forward = IconButton("\uE72A", "Forward (Alt+Right)", () => GoForward());
        _up = IconButton("\uE74A", "Up a folder (Backspace)", GoUp);
        nav.Children.Add(_back);
        nav.Children.Add(_forward);
        nav.Children.Add(_up);
        // Reloads the same folder with record false, so history is left as it is.
        nav.Children.Add(IconButton("\uE72C", "Refresh (F5)", () => Navigate(_folder, record: false)));
        DockPanel.SetDock(nav, Dock.Left);
        top.Children.Add(nav);

        var viewPanel = new StackPanel { Orientation = Orientation.Horizontal };
        viewPanel.Children.Add(_videosOnly);
        // The filter reads the checkbox directly, so refreshing the view is enough; Load keeps
        // every file, so nothing needs reloading.
        _videosOnly.Click += (_, _) => _view.Refresh();
        _filter = Box();
        _filter.Width = 170;
        _filter.ToolTip = "Filter by name";
        viewPanel.Children.Add(new TextBlock { Text = "\uE721", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Foreground = EditJobPanel.Grey, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0) });
        viewPanel.Children.Add(_filter);
        // Re-running the filter changes how many items are visible, so the status text is
        // refreshed as well.
        _filter.TextChanged += (_, _) => { _view.Refresh(); UpdateCount(); };
        viewPanel.Children.Add(new Border { Width = 10 });

        foreach (var (k, glyph, label) in new[]
        {
            (ViewKind.List, "\uE8FD", "List"), (ViewKind.Details, "\uE8EF", "Details"),
            (ViewKind.Thumbnails, "\uE8B9", "Thumbnails"),
        })
        {
            // The lambda captures this iteration's k, so each button calls SetView with its own
            // kind.
            var b = IconButton(glyph, label, () => SetView(k));
            _viewButtons[k] = b;
            viewPanel.Children.Add(b);
        }
        top.Children.Add(viewPanel);
        DockPanel.SetDock(viewPanel, Dock.Right);
        _address = Box();
        _address.Margin = new Thickness(6, 0, 10, 0);
        _address.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Full path, or anything Windows expands: %USERPROFILE%\…
            var path = Environment.ExpandEnvironmentVariables(_address.Text.Trim().Trim('"'));
            // A folder is opened; an existing file becomes the single choice and closes the
            // dialog; anything else puts the current folder back in the box. Surrounding spaces
            // and quotes are trimmed first, so a pasted quoted path still resolves.
            if (Directory.Exists(path)) Navigate(path);
            else if (File.Exists(path)) { Chosen.Add(path); DialogResult = true; }
            else _address.Text = _folder;
            e.Handled = true;
        };
        top.Children.Add(_address);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // Status bar.
        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        _open = new Button { Content = "Open", Style = (Style)Application.Current.FindResource("DialogButton"),
            Background = ToolUi.Accent, Padding = new Thickness(18, 6, 18, 6), IsDefault = true };
        _open.Click += (_, _) => OpenSelected();
        var folderBtn = new Button
        {
            Content = "Open all videos here",
            Style = (Style)Application.Current.FindResource("DialogButton"),
            Padding = new Thickness(12, 6, 12, 6),
            ToolTip = "Opens every video in this folder (and adds it to the library)",
        };
        // Closes with Chosen empty; the caller reads ChosenFolder instead.
        folderBtn.Click += (_, _) => { ChosenFolder = _folder; DialogResult = true; };
        var cancel = new Button { Content = "Cancel", Style = (Style)Application.Current.FindResource("DialogButton"),
            Padding = new Thickness(16, 6, 16, 6), IsCancel = true };
        actions.Children.Add(folderBtn);
        actions.Children.Add(_open);
        actions.Children.Add(cancel);
        DockPanel.SetDock(actions, Dock.Right);
        bottom.Children.Add(actions);
        // Added last and undocked, so the count text fills whatever width the action buttons
        // leave.
        bottom.Children.Add(_count);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // Folder tree.
        var treeBorder = new Border { Child = _tree, BorderBrush = LineBrush, BorderThickness = new Thickness(1), Width = 240, Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(treeBorder, Dock.Left);
        root.Children.Add(treeBorder);

        BuildTree(libraryFolders);

        // Media list.
        _view = (ListCollectionView)CollectionViewSource.GetDefaultView(_items);
        // Folders always pass the checkbox test; a file passes it only when the box is unchecked
        // or the file is media. The name filter then applies to everything, folders included.
        // Example: with "cat" typed and the box checked, a folder "Cats" stays, "cat.mp4" stays,
        // "cat.txt" is hidden.
        _view.Filter = o => o is Item i && (!i.IsFolder && _videosOnly.IsChecked == true ? i.IsMedia : true)
                            && (_filter.Text.Length == 0 || i.Name.Contains(_filter.Text, StringComparison.CurrentCultureIgnoreCase));

        _list = new ListView { ItemsSource = _view, SelectionMode = SelectionMode.Extended, Background = Dark,
            Foreground = EditJobPanel.TextBrush, BorderBrush = LineBrush };

        // Reopen the last folder, or Videos the first time (or when it has gone).
        var start = data.BrowserFolder;
        // Runs before the first Navigate so the saved view's templates and the highlighted view
        // button are in place when items arrive.
        SetView(_kind);
        // _folder is still empty here, so this first Navigate records nothing in history.
        Navigate(start != null && Directory.Exists(start) ? start : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        _list.MouseDoubleClick += (_, e) =>
        {
            // Double-clicks on empty space or a column header have no Item as DataContext and are
            // ignored.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is not Item i) return;
            if (i.IsFolder) Navigate(i.Path);
            else OpenSelected();
        };
        _list.SelectionChanged += (_, _) => UpdateCount();
        // Backspace is handled only here, not window-wide, so it still deletes text in the address
        // and filter boxes.
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Only a single selected folder is entered; any other selection goes to
                // OpenSelected, which drops folders.
                if (_list.SelectedItems.Count == 1 && _list.SelectedItem is Item i && i.IsFolder) Navigate(i.Path);
                else OpenSelected();
                e.Handled = true;
            }
            else if (e.Key == Key.Back) { GoUp(); e.Handled = true; }
        };
        // Column headers are ButtonBase controls, so their Click bubbles up to the list and this
        // one handler covers every column.
        _list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Header_Click));
        root.Children.Add(_list);

        Content = root;
        // The preview event fires before the focused control handles the key, so these shortcuts
        // work even while typing. Alt combinations arrive as Key.System, which is why the arrows
        // are tested through SystemKey.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F5) { Navigate(_folder, record: false); e.Handled = true; }
            else if (e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt) { GoBack(); e.Handled = true; }
            else if (e.SystemKey == Key.Right && Keyboard.Modifiers == ModifierKeys.Alt) { GoForward(); e.Handled = true; }
            else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { _filter.Focus(); e.Handled = true; }
        };

        // Cancelling stops the background thread from working on a closed window; ActualWidth and
        // ActualHeight still hold the final size at this point.
        Closed += (_, _) =>
        {
            _loadCts?.Cancel();
            _data.BrowserFolder = _folder;
            _data.BrowserView = (int)_kind;
            _data.BrowserWidth = ActualWidth;
            _data.BrowserHeight = ActualHeight;
        };
        // Focusing the list on load lets Enter, Backspace and arrow keys act on items straight
        // away.
        Loaded += (_, _) => _list.Focus();
    }

    // --- Data model ---------------------------------------------------------

    public sealed class Item : INotifyPropertyChanged
    {
        /// <summary>
        /// Path also keys ThumbCache. Everything set with init is fixed when Load creates the item;
        /// only the duration, resolution and thumbnail change later.
        /// </summary>
        public string Path { get; init; } = "";
        public string Name { get; init; } = "";
        public bool IsFolder { get; init; }
        public bool IsVideo { get; init; }
        public bool IsImage { get; init; }
        /// <summary>
        /// Load never sets both flags: a video extension wins and IsImage is then false.
        /// </summary>
        public bool IsMedia => IsVideo || IsImage;
        public long Bytes { get; init; }
        public DateTime Modified { get; init; }
        public string Type { get; init; } = "";
        // MDL2 glyph for the item's kind, shown until (or instead of) a thumbnail.
        public string Glyph => IsFolder ? "\uE8B7" : IsVideo ? "\uE714" : IsImage ? "\uEB9F" : "\uE7C3";
        /// <summary>
        /// Folders show nothing; files under 1 MiB show whole KB with a minimum of 1, so 500 bytes
        /// gives "1 KB". 5,000,000 bytes gives "4.8 MB" and 3,000,000,000 gives "2.8 GB".
        /// </summary>
        public string Size => IsFolder ? "" : Bytes < 1024L * 1024 * 1024
            ? Bytes < 1024 * 1024 ? $"{Math.Max(1, Bytes / 1024)} KB" : $"{Bytes / 1048576.0:F1} MB"
            : $"{Bytes / 1073741824.0:F1} GB";
        /// <summary>
        /// "g" is the current culture's short date plus short time.
        /// </summary>
        public string ModifiedText => Modified.ToString("g");
        /// <summary>
        /// Starts as "" rather than null, so the columns show blank until the background pass fills
        /// them in.
        /// </summary>
        private string? _length = "";
        // Formatted duration; raises PropertyChanged because the background
        // pass fills it in after the item is already on screen.
        public string? Length { get => _length; set { _length = value; Changed(nameof(Length)); } }
        // Duration in seconds behind Length, so the Length column sorts by time.
        public double Seconds { get; set; }
        // Pixel dimensions ("1920×1080"), same background pass as the length.
        private string? _resolution = "";
        /// <summary>
        /// Stays "" for pictures and for videos that fail to probe.
        /// </summary>
        public string? Resolution { get => _resolution; set { _resolution = value; Changed(nameof(Resolution)); } }
        private BitmapSource? _thumb;
        // Explorer's cached thumbnail (frame grab for videos); bound as soon as
        // it is fetched off-thread, falls back to the type glyph above.
        public BitmapSource? Thumb { get => _thumb; set { _thumb = value; Changed(nameof(Thumb)); Changed(nameof(HasThumb)); } }
        /// <summary>
        /// Lets the background thread skip items already filled from ThumbCache.
        /// </summary>
        public bool HasThumb => _thumb != null;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // --- Folder tree --------------------------------------------------------

    private void BuildTree(IEnumerable<string> libraryFolders)
    {
        // Three top-level groups: known user folders, the caller's library folders when any exist,
        // and every drive.
        var quick = Header("Quick access", "\uE728");
        quick.IsExpanded = true;
        foreach (var (name, folder, glyph) in new[]
        {
            ("Videos", Environment.SpecialFolder.MyVideos, "\uE714"),
            ("Desktop", Environment.SpecialFolder.Desktop, "\uE7F4"),
            ("Documents", Environment.SpecialFolder.MyDocuments, "\uE8A5"),
            ("Pictures", Environment.SpecialFolder.MyPictures, "\uEB9F"),
        })
        {
            var path = Environment.GetFolderPath(folder);
            // GetFolderPath yields an empty path when a special folder is missing, and
            // Directory.Exists rejects that, so such entries are left out.
            if (Directory.Exists(path)) quick.Items.Add(FolderNode(path, name, glyph));
        }
        // Downloads has no SpecialFolder value, so its path is built under the user profile.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads)) quick.Items.Add(FolderNode(downloads, "Downloads", "\uE896"));
        _tree.Items.Add(quick);

        // Library folders that no longer exist are dropped, and the whole group is left out when
        // none remain.
        var libraries = libraryFolders.Where(Directory.Exists).ToList();
        if (libraries.Count > 0)
        {
            var libs = Header("Library folders", "\uE8F1");
            libs.IsExpanded = true;
            // The label is the last path segment; a drive root such as "D:\" trims to "D:", whose
            // file name is empty, so the full path is shown instead.
            foreach (var f in libraries) libs.Items.Add(FolderNode(f, Path.GetFileName(f.TrimEnd('\\')) is { Length: > 0 } n ? n : f, "\uE8B7"));
            _tree.Items.Add(libs);
        }

        var pc = Header("This PC", "\uE7F8");
        pc.IsExpanded = true;
        foreach (var drive in DriveInfo.GetDrives())
        {
            string label;
            // VolumeLabel can throw for a drive that is not ready, so IsReady is checked first and
            // any failure falls back to the bare drive name. A ready drive without a label gets a
            // type name, e.g. "Local disk (C:)".
            try { label = drive.IsReady && drive.VolumeLabel.Length > 0 ? $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})" : $"{DriveName(drive)} ({drive.Name.TrimEnd('\\')})"; }
            catch { label = drive.Name; }
            // Drive roots are ordinary folder nodes, so they expand lazily and navigate when
            // selected like any other.
            pc.Items.Add(FolderNode(drive.Name, label, drive.DriveType switch
            {
                DriveType.Removable => "\uE88E", DriveType.Network => "\uE8CE", DriveType.CDRom => "\uE958", _ => "\uEDA2",
            }));
        }
        _tree.Items.Add(pc);
    }

    private static string DriveName(DriveInfo d) => d.DriveType switch
    {
        DriveType.Removable => "USB drive", DriveType.Network => "Network drive",
        DriveType.CDRom => "DVD drive", _ => "Local disk",
    };

    /// <summary>
    /// Group headers carry no Tag and no handlers and cannot take focus, so selecting one never
    /// navigates.
    /// </summary>
    private TreeViewItem Header(string text, string glyph) => new()
    {
        Header = HeaderContent(text, glyph, bold: true), Foreground = EditJobPanel.TextBrush, Focusable = false,
    };

    // Folder nodes load their subfolders lazily on first expansion.
    private TreeViewItem FolderNode(string path, string text, string glyph)
    {
        // Tag and ToolTip both hold the full path.
        var node = new TreeViewItem { Header = HeaderContent(text, glyph, bold: false), Tag = path, Foreground = EditJobPanel.TextBrush, ToolTip = path };
        node.Items.Add("…");  // placeholder until expanded
        node.Expanded += (_, e) =>
        {
            // Expanded bubbles up from child nodes, so only this node's own event counts, and only
            // while the placeholder string is still the sole item; later expansions reuse the
            // children already loaded.
            if (!ReferenceEquals(e.OriginalSource, node) || node.Items.Count != 1 || node.Items[0] is not string) return;
            node.Items.Clear();
            try
            {
                // Hidden and system directories are skipped, as Load does; if listing fails, the
                // node keeps no children and no expander.
                foreach (var d in new DirectoryInfo(path).EnumerateDirectories()
                             .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                             .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                    node.Items.Add(FolderNode(d.FullName, d.Name, "\uE8B7"));
            }
            catch { /* access denied — leave empty */ }
        };
        // Selected bubbles too, so only the node actually selected navigates; marking the event
        // handled stops ancestor nodes from seeing it.
        node.Selected += (_, e) => { if (ReferenceEquals(e.OriginalSource, node)) Navigate(path); e.Handled = true; };
        return node;
    }

    /// <summary>
    /// Glyph plus label; bold is used for group headers and normal weight for folders.
    /// </summary>
    private static StackPanel HeaderContent(string text, string glyph, bool bold)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        p.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xC0, 0x4A)), Margin = new Thickness(0, 1, 6, 0) });
        p.Children.Add(new TextBlock { Text = text, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal });
        return p;
    }

    // --- Navigation ---------------------------------------------------------

    private void Navigate(string folder, bool record = true)
    {
        // A missing folder is ignored outright, leaving the current folder, history and list
        // unchanged.
        if (!Directory.Exists(folder)) return;
        // History is recorded only when there is a current folder and the target differs from it
        // case-insensitively, so refreshing or re-selecting the same folder adds nothing. Any new
        // navigation clears the forward stack.
        if (record && _folder.Length > 0 && !string.Equals(folder, _folder, StringComparison.OrdinalIgnoreCase))
        {
            _backStack.Push(_folder);
            _forwardStack.Clear();
        }
        _folder = folder;
        _address.Text = folder;
        _back.IsEnabled = _backStack.Count > 0;
        _forward.IsEnabled = _forwardStack.Count > 0;
        // GetParent returns null at a drive root, which disables Up.
        _up.IsEnabled = Directory.GetParent(folder) != null;
        Load();
    }

    /// <summary>
    /// The current folder moves to the opposite stack and the popped one is opened with record
    /// false so it isn't pushed again; GoForward mirrors this.
    /// </summary>
    private void GoBack() { if (_backStack.Count == 0) return; var cur = _folder; _forwardStack.Push(_folder); _folder = ""; Navigate(_backStack.Pop(), record: false); if (_folder.Length == 0) { _folder = cur; _forwardStack.Pop(); } }
    private void GoForward() { if (_forwardStack.Count == 0) return; var cur = _folder; _backStack.Push(_folder); _folder = ""; Navigate(_forwardStack.Pop(), record: false); if (_folder.Length == 0) { _folder = cur; _backStack.Pop(); } }
    /// <summary>
    /// Nothing happens at a root; otherwise this is a recorded navigation, so Back returns to the
    /// child folder.
    /// </summary>
    private void GoUp() { var parent = Directory.GetParent(_folder)?.FullName; if (parent != null) Navigate(parent); }

    // Folders first, then videos and pictures — every file in the folder, so
    // the filter checkbox can flip back without reloading.
    private void Load()
    {
        // Cancelling the previous token ends the old thread at its next item; the new token is
        // captured by value for this load's thread.
        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();
        var ct = cts.Token;

        // Items from the previous folder are dropped before listing, so a failure below leaves
        // only what was added before it.
        _items.Clear();
        try
        {
            var dir = new DirectoryInfo(_folder);
            // Folders come first, sorted by name; the view's sort can reorder them later but
            // always keeps folders on top.
            foreach (var d in dir.EnumerateDirectories()
                         .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                         .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                _items.Add(new Item { Path = d.FullName, Name = d.Name, IsFolder = true, Modified = d.LastWriteTime, Type = "Folder" });
            // Files drop only hidden entries, while folders also drop system ones.
            foreach (var f in dir.EnumerateFiles().Where(f => (f.Attributes & FileAttributes.Hidden) == 0)
                         .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Type combines the extension with a kind word, e.g. ".mp4" becomes "MP4 video"
                // and ".txt" becomes "TXT file".
                var video = MainWindow.VideoExtensions.Contains(f.Extension);
                var image = !video && MainWindow.ImageExtensions.Contains(f.Extension);
                _items.Add(new Item { Path = f.FullName, Name = f.Name, IsVideo = video, IsImage = image,
                    Bytes = f.Length, Modified = f.LastWriteTime,
                    Type = f.Extension.TrimStart('.').ToUpperInvariant() + (video ? " video" : image ? " picture" : " file") });
            }
        }
        catch (Exception ex) { _count.Text = "Can't open this folder: " + ex.Message; return; }
        // Reached only when listing succeeded; on failure the error text replaces the count and no
        // background pass starts.
        UpdateCount();

        // Fill in thumbnails and durations off-thread; the list shows without them.
        var media = _items.Where(i => i.IsMedia).ToList();

        // Thumbnails fetched on an earlier visit first, no thread needed.
        foreach (var v in media)
            if (ThumbCache.TryGetValue(v.Path, out var cached))
                v.Thumb = cached;

        // Works through media items in listing order and hands every result to the UI thread
        // through Dispatcher.BeginInvoke, because the Item properties are bound to controls.
        var bg = new Thread(() =>
        {
            foreach (var v in media)
            {
                // Checked once per item, so after cancellation at most the item in progress
                // finishes.
                if (ct.IsCancellationRequested) return;
                // Items already showing a cached thumbnail skip the shell call; 256 is the
                // requested square size.
                var thumb = v.HasThumb ? null : ShellThumbnail(v.Path, 256);
                var len = "";
                var res = "";
                double secs = 0;
                if (v.IsImage)
                {
                    // Still image: the thumbnail is all there is, no duration.
                    Dispatcher.BeginInvoke(() =>
                    {
                        // ThumbCache is only ever read or written on the UI thread, here and in
                        // the pre-fill above.
                        if (thumb != null) { ThumbCache[v.Path] = thumb; v.Thumb = thumb; }
                    });
                }
                else
                {
                    try
                    {
                        // Any probe failure leaves the length and resolution empty and Seconds at
                        // 0, so such videos sort first by length.
                        var info = CalvaVex.Editing.VideoEditor.Probe(v.Path);
                        secs = info.Duration.TotalSeconds;
                        len = MiniPlayer.Fmt(secs).Split('.')[0];  // drop the fraction of a second
                        res = $"{info.Width}×{info.Height}";
                    }
                    catch { }
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (thumb != null) { ThumbCache[v.Path] = thumb; v.Thumb = thumb; }
                        v.Length = len;
                        v.Seconds = secs;
                        v.Resolution = res;
                    });
                }
            }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
        // Shell COM objects used by ShellThumbnail need a single-threaded apartment; the thread is
        // a background one, so it never keeps the process alive.
        bg.SetApartmentState(ApartmentState.STA);
        bg.Start();
    }

    private void UpdateCount()
    {
        // Counts come from the filtered view, so "12 items" means twelve visible, not twelve in
        // the folder.
        var shown = _view?.Count ?? 0;
        var sel = _list?.SelectedItems.Count ?? 0;
        // Only selected media count toward the button label and its enabled state.
        var media = _list == null ? 0 : _list.SelectedItems.OfType<Item>().Count(i => i.IsMedia);
        _count.Text = sel > 0 ? $"{sel} selected" : $"{shown} items";
        // Example: three videos and one folder selected gives "4 selected" and "Open 3 files".
        _open.Content = media > 1 ? $"Open {media} files" : "Open";
        // Open is enabled for any selected media, or for exactly one selected folder, which
        // OpenSelected will enter.
        _open.IsEnabled = media > 0 || (sel == 1 && _list!.SelectedItem is Item i && i.IsFolder);
    }

    private void OpenSelected()
    {
        var sel = _list.SelectedItems.OfType<Item>().ToList();
        // A lone selected folder is entered rather than returned.
        if (sel.Count == 1 && sel[0].IsFolder) { Navigate(sel[0].Path); return; }
        // Selected files are returned in their load order in _items rather than in click order;
        // every selected file counts, media or not.
        var paths = _items.Where(i => sel.Contains(i) && !i.IsFolder).Select(i => i.Path).ToList();
        // A selection of only folders does nothing and keeps the dialog open.
        if (paths.Count == 0) return;
        Chosen.AddRange(paths);
        DialogResult = true;
    }

    // --- Views --------------------------------------------------------------

    private void SetView(ViewKind kind)
    {
        // Recorded so the Closed handler saves the current kind; the chosen button is tinted, the
        // others reset.
        _kind = kind;
        foreach (var (k, b) in _viewButtons)
            b.Background = new SolidColorBrush(k == kind ? Color.FromRgb(45, 90, 135) : Color.FromRgb(51, 51, 51));

        if (kind == ViewKind.List)
        {
            // Clearing View removes any GridView left from the Details layout so ItemTemplate
            // applies again.
            _list.View = null;
            _list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            // Reuses the name cell's visual tree at height 32, giving a glyph or thumbnail box
            // with the name beside it.
            _list.ItemTemplate = new DataTemplate { VisualTree = NameCell(32).VisualTree };
            _list.ItemContainerStyle = ItemStyle(grid: false);
            // Disabling horizontal scrolling keeps items within the list's width.
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        }
        else if (kind is ViewKind.Details)
        {
            _list.ItemTemplate = null;
            _list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            // The grid style's template contains a GridViewRowPresenter; without it a replaced
            // item template would show no cells.
            _list.ItemContainerStyle = ItemStyle(grid: true);
            // A fresh GridView is built on every switch, so column widths reset each time Details
            // is chosen.
            var grid = new GridView { ColumnHeaderContainerStyle = HeaderStyle(), ColumnHeaderToolTip = "Click to sort" };
            grid.Columns.Add(new GridViewColumn { Header = "Name", Width = 340, CellTemplate = NameCell(24) });
            grid.Columns.Add(Col("Length", nameof(Item.Length), 70));
            grid.Columns.Add(Col("Resolution", nameof(Item.Resolution), 90));
            grid.Columns.Add(Col("Size", nameof(Item.Size), 80));
            grid.Columns.Add(Col("Modified", nameof(Item.ModifiedText), 140));
            grid.Columns.Add(Col("Type", nameof(Item.Type), 90));
            _list.View = grid;
            // Wide details columns may exceed the list width, so horizontal scrolling is allowed
            // here only.
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
        }
        else
        {
            _list.View = null;
            var wrap = new FrameworkElementFactory(typeof(WrapPanel));
            // A WrapPanel lays tiles out in rows; disabling horizontal scrolling below gives it a
            // finite width to wrap at.
            _list.ItemsPanel = new ItemsPanelTemplate(wrap);
            _list.ItemTemplate = TileTemplate();
            _list.ItemContainerStyle = ItemStyle(grid: false);
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        }
    }

    /// <summary>
    /// Parses a XAML string into a Style; the strings below supply their own namespace through Ns.
    /// </summary>
    private static Style ParseStyle(string xaml) => (Style)XamlReader.Parse(xaml);

    /// <summary>
    /// One template for all views: a rounded border with hover and selection colours, holding
    /// either a GridViewRowPresenter for Details or a plain ContentPresenter for the other views.
    /// </summary>
    private static Style ItemStyle(bool grid) => ParseStyle($@"
<Style {Ns} TargetType='ListViewItem'>
  <Setter Property='Foreground' Value='#E6E6E6'/>
  <Setter Property='Margin' Value='{(grid ? "0" : "1")}'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ListViewItem'>
        <Border x:Name='Bd' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='Transparent' BorderBrush='Transparent' BorderThickness='1' Padding='{(grid ? "2,2" : "3")}' CornerRadius='3'>
          {(grid ? "<GridViewRowPresenter Columns='{TemplateBinding GridView.ColumnCollection}' VerticalAlignment='Center'/>" : "<ContentPresenter/>")}
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='Background' Value='#2E2E2E'/></Trigger>
          <Trigger Property='IsSelected' Value='True'><Setter TargetName='Bd' Property='Background' Value='#2D5A87'/><Setter TargetName='Bd' Property='BorderBrush' Value='#3A8DDE'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");

    /// <summary>
    /// The doubled braces in this interpolated string emit a literal TemplateBinding for the header
    /// text.
    /// </summary>
    private static Style HeaderStyle() => ParseStyle($@"
<Style {Ns} TargetType='GridViewColumnHeader'>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='GridViewColumnHeader'>
        <Border Background='#2A2A2A' BorderBrush='#3C3C3C' BorderThickness='0,0,1,1' Padding='8,4'>
          <TextBlock Text='{{TemplateBinding Content}}' Foreground='#BBBBBB' HorizontalAlignment='Left'/>
        </Border>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
  <Setter Property='Cursor' Value='Hand'/>
</Style>");

    /// <summary>
    /// A plain text column bound by property name; Length and Resolution cells update when the
    /// background pass sets them.
    /// </summary>
    private static GridViewColumn Col(string header, string path, double width) => new()
    {
        Header = header, Width = width, DisplayMemberBinding = new System.Windows.Data.Binding(path),
    };

    // Name cell for the Details and List views: a 16:9 thumbnail box with the
    // type glyph behind it, then the file name.
    private static DataTemplate NameCell(double size)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
        var grid = new FrameworkElementFactory(typeof(Grid));
        // A 16:9 box: height 24 gives about 42.7 by 24, height 32 about 56.9 by 32.
        grid.SetValue(FrameworkElement.WidthProperty, size * 16 / 9);
        grid.SetValue(FrameworkElement.HeightProperty, size);
        grid.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        // The glyph is added before the image, so a loaded thumbnail draws over it and an empty
        // Thumb leaves the glyph showing.
        grid.AppendChild(GlyphFactory(size * 0.7));
        var img = new FrameworkElementFactory(typeof(Image));
        img.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Thumb"));
        // UniformToFill fills the whole box and crops any overflow.
        img.SetValue(Image.StretchProperty, Stretch.UniformToFill);
        grid.AppendChild(img);
        panel.AppendChild(grid);
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(label);
        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>
    /// Shared glyph element bound to Item.Glyph, centred in its cell; callers pass the font size.
    /// </summary>
    private static FrameworkElementFactory GlyphFactory(double size)
    {
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Glyph"));
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, size);
        glyph.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xE8, 0xC0, 0x4A)));
        glyph.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        return glyph;
    }

    // Thumbnails-view tile: thumbnail over the type glyph, the length in the
    // bottom-right corner, and the name trimmed underneath.
    private static DataTemplate TileTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        // Tile image area is 176 by 99, which is 16:9 since 176 × 9 / 16 = 99.
        panel.SetValue(FrameworkElement.WidthProperty, 176.0);
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(4));

        var imgGrid = new FrameworkElementFactory(typeof(Grid));
        imgGrid.SetValue(FrameworkElement.HeightProperty, 99.0);
        imgGrid.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromRgb(20, 20, 20)));
        imgGrid.AppendChild(GlyphFactory(40));
        var img = new FrameworkElementFactory(typeof(Image));
        img.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Thumb"));
        // Uniform shows the whole thumbnail, letterboxed on the dark background.
        img.SetValue(Image.StretchProperty, Stretch.Uniform);
        imgGrid.AppendChild(img);
        var length = new FrameworkElementFactory(typeof(TextBlock));
        // Overlays the formatted duration on the image's bottom-right corner.
        length.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Length"));
        length.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        length.SetValue(TextBlock.BackgroundProperty, new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)));
        length.SetValue(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0));
        length.SetValue(TextBlock.FontSizeProperty, 11.0);
        length.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        length.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
        length.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 3, 3));
        imgGrid.AppendChild(length);
        panel.AppendChild(imgGrid);

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
        label.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("Name"));
        // Long names end in an ellipsis, and the tooltip holds the full name.
        label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        label.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 0));
        panel.AppendChild(label);

        return new DataTemplate { VisualTree = panel };
    }
    // Column sort: folders always above files, then the clicked column; a
    // second click on the same column flips the direction.
    private void Header_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from any header without a Column are ignored.
        if ((e.OriginalSource as GridViewColumnHeader)?.Column is not GridViewColumn col) return;
        // Header text selects the sort property; Length sorts by Seconds and Size by Bytes, so
        // numbers order correctly, while Name and anything unknown sort by Name.
        var prop = (col.Header as string) switch
        {
            "Length" => nameof(Item.Seconds), "Size" => nameof(Item.Bytes),
            "Modified" => nameof(Item.Modified), "Type" => nameof(Item.Type),
            "Resolution" => nameof(Item.Resolution), _ => nameof(Item.Name),
        };
        // A repeat click on the column currently sorted ascending flips it to descending; every
        // other click sorts ascending. Example: Size, Size, Size gives ascending, descending,
        // ascending; clicking Type next gives ascending.
        var direction = _sortBy == prop
            && _view.SortDescriptions.FirstOrDefault(s => s.PropertyName == prop).Direction == ListSortDirection.Ascending
                ? ListSortDirection.Descending : ListSortDirection.Ascending;
        _sortBy = prop;
        _view.SortDescriptions.Clear();
        // IsFolder descending puts true before false, so folders stay above files whatever column
        // is sorted.
        _view.SortDescriptions.Add(new SortDescription(nameof(Item.IsFolder), ListSortDirection.Descending));
        _view.SortDescriptions.Add(new SortDescription(prop, direction));
    }

    /// <summary>
    /// Shared dark styling for the address and filter boxes.
    /// </summary>
    private static TextBox Box() => new()
    {
        Padding = new Thickness(4, 3, 4, 3), Background = Dark, Foreground = Brushes.White,
        CaretBrush = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(74, 74, 74)),
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    private static Button IconButton(string glyph, string tip, Action click)
    {
        // The button comes from EditJobPanel.Small; only its font, tooltip and padding are set
        // here.
        var b = EditJobPanel.Small(glyph, click);
        b.FontFamily = new FontFamily("Segoe MDL2 Assets");
        b.ToolTip = tip;
        b.Padding = new Thickness(9, 6, 9, 6);
        return b;
    }

    // --- Shell thumbnails -----------------------------------------------------

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so a file without a thumbnail is
        /// handled by checking the result.
        /// </summary>
        [PreserveSig]
        int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    /// <summary>
    /// Laid out like the native SIZE: two ints, width then height.
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] private struct SIZE { public int cx, cy; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr h);

    // Explorer's thumbnail for a file (a frame grab for videos; the shell's
    // disk cache makes repeat visits instant). Thumbnails only: a file without
    // one gets null and keeps its type glyph.
    internal static BitmapSource? ShellThumbnail(string path, int size)
    {
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            // Any failing HRESULT or a missing factory yields null rather than an exception.
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory) != 0 || factory is null) return null;
            try
            {
                // A square size is requested; the returned HBITMAP belongs to the caller and is
                // deleted in the finally block.
                if (factory.GetImage(new SIZE { cx = size, cy = size }, 0x9 /* SIIGBF_BIGGERSIZEOK | SIIGBF_THUMBNAILONLY */, out var hbmp) != 0) return null;
                try
                {
                    // The bitmap source is created from the handle before DeleteObject runs in the
                    // finally block.
                    var src = Imaging.CreateBitmapSourceFromHBitmap(hbmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing lets the bitmap made on the background thread be used by the UI
                    // thread.
                    src.Freeze();
                    return src;
                }
                finally { DeleteObject(hbmp); }
            }
            finally { Marshal.ReleaseComObject(factory); }
        }
        catch { return null; }
    }
}
