/*
 * Builds and maintains the library's side tree: BuildTree lays out the top-level sections in a
 * fixed order, and each item's Tag (FolderNode, FileNode, ListNode, PanelNode, SectionNode)
 * decides how it is keyed, opened and loaded. RefreshTree records expanded items by the keys
 * NodeKey gives, rebuilds everything, then reopens those items and restores the scroll offset.
 * Folder items start with a placeholder child and are filled once, on first expand, by LoadFolder.
 * FileSystemWatchers made by UpdateWatchers report changes through OnLibraryChanged into
 * ScheduleTreeRefresh, which restarts _treeRefreshTimer so a burst of events becomes one refresh.
 * _panelItems maps each open panel to its Now Playing item so UpdatePanelItem can restyle it in
 * place.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;

namespace CalvaVex;

public partial class MainWindow
{
    // The library tree on the left: a "Now Playing" node for every open player,
    // favorites, and the folders the user browses through (lazily loaded).

    void BuildTree()
    {
        // Clearing drops every item, so the section fields are reassigned below before the Rebuild
        // helpers that read them run.
        Tree.Items.Clear();

        _nowPlayingRoot = MakeItem("\uE714", "Now Playing", null, NowPlayingBrush, bold: true);
        _nowPlayingRoot.IsExpanded = true;
        var nowMenu = new ContextMenu();
        nowMenu.Items.Add(MenuItem("Start all", () => SetAllPlaying(true)));
        nowMenu.Items.Add(MenuItem("Stop all", () => SetAllPlaying(false)));
        nowMenu.Items.Add(new Separator());
        nowMenu.Items.Add(MenuItem("Save as list…", SaveCurrentAsList));
        nowMenu.Items.Add(MenuItem("Open snapshots folder", OpenSnapshotFolder));
        nowMenu.Items.Add(MenuItem("Close all", CloseAll));
        _nowPlayingRoot.ContextMenu = nowMenu;
        Tree.Items.Add(_nowPlayingRoot);
        // Runs only after the field is set, because RebuildNowPlaying returns early while
        // _nowPlayingRoot is null.
        RebuildNowPlaying();

        _favoritesRoot = MakeItem("\uE735", "Favorites", null, FavoriteBrush, bold: true);
        _favoritesRoot.IsExpanded = true;
        var favMenu = new ContextMenu();
        favMenu.Items.Add(MenuItem("Open all favorites", OpenAllFavorites));
        _favoritesRoot.ContextMenu = favMenu;
        RebuildFavorites();
        Tree.Items.Add(_favoritesRoot);

        Tree.Items.Add(BuildRecentNode());

        // Rated and Tags are optional sections; when their builder returns null, the section is
        // left out and every later top-level item moves up one position.
        var ratedNode = BuildRatedNode();
        if (ratedNode is not null) Tree.Items.Add(ratedNode);

        var tagsNode = BuildTagsNode();
        if (tagsNode is not null) Tree.Items.Add(tagsNode);

        var foldersRoot = MakeItem("\uE8B7", "Folders", null, FolderBrush, bold: true);
        foldersRoot.IsExpanded = true;
        // Library folders are roots: they show their full path and get a "Remove from library"
        // menu.
        foreach (var folder in _data.Folders)
            foldersRoot.Items.Add(MakeFolderItem(folder, isLibraryRoot: true));
        if (_data.Folders.Count == 0)
            foldersRoot.Items.Add(MakeNote("Use “Add Folder” to browse your videos"));
        // The folders from the settings, after the library's own.
        foreach (var (name, dir) in SettingFolders())
            foldersRoot.Items.Add(MakeSettingFolderItem(name, dir));
        // Records which setting folders this tree was built with.
        _shownSettingFolders = SettingFoldersKey();
        // A named tag gives Folders the key "S:Folders" instead of a positional one. If the Rated
        // node vanishes, Folders moves from index 5 to 4, but its key is unchanged.
        foldersRoot.Tag = new SectionNode("Folders");
        var foldersMenu = new ContextMenu();
        foldersMenu.Items.Add(MenuItem("Add a folder…", AddFolderToLibrary));
        // Entry 0, "Add a folder…", is permanent; everything after it is rebuilt on each opening.
        foldersMenu.Opened += (_, _) =>
        {
            // The library view items are added each time the menu opens, so
            // clear the previous ones first or they pile up.
            while (foldersMenu.Items.Count > 1)
                foldersMenu.Items.RemoveAt(1);
            // Copied to a list first, because moving items while enumerating the source collection
            // would change it mid-loop.
            var viewItems = BuildLibraryViewMenu().Items.OfType<System.Windows.Controls.MenuItem>().ToList();
            foreach (var item in viewItems)
            {
                ((ItemsControl)item.Parent!).Items.Remove(item);
                foldersMenu.Items.Add(item);
            }
        };
        foldersRoot.ContextMenu = foldersMenu;
        Tree.Items.Add(foldersRoot);

        _listsRoot = MakeItem("\uE728", "Saved Lists", null, ListBrush, bold: true);
        _listsRoot.IsExpanded = true;
        _listsRoot.ToolTip = "Drag videos or pictures onto a list to add them, or onto this heading to start a new playlist";
        RebuildListsNode();
        Tree.Items.Add(_listsRoot);

        // Recordings is optional and can also be absent.
        var recordingsRoot = BuildRecordingsNode();
        if (recordingsRoot is not null) Tree.Items.Add(recordingsRoot);

        // Snapshots may contribute several top-level nodes.
        foreach (var node in BuildSnapshotNodes())
            Tree.Items.Add(node);
    }

    // Rebuilds the tree, keeping what was expanded and the scroll position.  A
    // rebuild destroys every item under the pointer, so while the left button is
    // held over the tree it waits for the timer instead.
    void RefreshTree()
    {
        if (_searchText.Length > 0)
        {
            // While searching, the results are redone instead of the tree.
            _searchIndex = null;
            RunSearch(openFirst: false);
            return;
        }
        if (Mouse.LeftButton == MouseButtonState.Pressed && Tree.IsMouseOver)
        {
            _treeRefreshTimer.Start();
            return;
        }

        // IDs rather than references: BuildTree() recreates every element, so
        // element-keyed sets would never match between rebuilds.
        var expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With top set, untagged top-level items get positional "R:n" keys; untagged nested items
        // get no key.
        CollectExpanded(Tree.Items, expanded, top: true);

        // The ScrollViewer comes from the TreeView's template; if none is found, the offset is 0
        // and nothing is restored.
        var scroller = FindDescendant<ScrollViewer>(Tree);
        double offset = scroller?.VerticalOffset ?? 0;

        BuildTree();
        // Items that were not expanded keep their defaults, except top-level ones, which
        // RestoreExpanded collapses.
        RestoreExpanded(Tree.Items, expanded, top: true);

        // The scroll position is put back once the rebuilt tree is laid out.
        if (scroller is not null)
            Dispatcher.BeginInvoke(() => scroller.ScrollToVerticalOffset(offset),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // The key a tree item's expanded state is remembered by across a rebuild:
    // folders by path, lists and sections by name, other top-level items by
    // position.
    static string? NodeKey(TreeViewItem item, int rootIndex) => item.Tag switch
    {
        FolderNode f => (f.Setting ? "FS:" : "F:") + f.Path,
        ListNode l => "L:" + l.List.Name,
        SectionNode s => "S:" + s.Name,
        _ => rootIndex >= 0 ? "R:" + rootIndex : null
    };

    /// <summary>
    /// Descends only into expanded items, so subfolders open under a collapsed folder are not
    /// remembered. An expanded item with no key is still searched for expanded children.
    /// </summary>
    static void CollectExpanded(ItemCollection items, HashSet<string> keys, bool top)
    {
        int index = 0;
        foreach (var o in items)
        {
            if (o is TreeViewItem ti && ti.IsExpanded)
            {
                var key = NodeKey(ti, top ? index : -1);
                if (key is not null) keys.Add(key);
                CollectExpanded(ti.Items, keys, false);
            }
            index++;
        }
    }

    /// <summary>
    /// Walks the new tree with the same keys. An item without a key is skipped along with its whole
    /// subtree.
    /// </summary>
    void RestoreExpanded(ItemCollection items, HashSet<string> keys, bool top)
    {
        var tis = items.OfType<TreeViewItem>().ToList();
        for (int i = 0; i < tis.Count; i++)
        {
            var ti = tis[i];
            var key = NodeKey(ti, top ? i : -1);
            if (key is null) continue;
            if (keys.Contains(key))
            {
                // A folder reopens with its contents, not an empty "Loading…".
                if (ti.Tag is FolderNode) LoadFolder(ti);
                // Loading before expanding lets the recursion below find the children. The
                // Expanded event this raises then reaches LoadFolder, which returns at once
                // because Loaded is already set.
                ti.IsExpanded = true;
                RestoreExpanded(ti.Items, keys, false);
            }
            else if (top)
                // A top-level item that was collapsed stays collapsed.
                ti.IsExpanded = false;
        }
    }

    // One watcher per folder the tree shows, so a file arriving in it redraws
    // the tree.
    void UpdateWatchers()
    {
        // The old watchers are disposed first so a folder is never watched twice.
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();

        // A setting folder is skipped when IsInside reports it lies in a library folder, because
        // that folder's watcher already includes subdirectories.
        foreach (string folder in _data.Folders.Concat(
                     SettingFolders().Where(f => f.Path != null).Select(f => f.Path!)
                                     .Where(f => !_data.Folders.Any(root => IsInside(f, root)))))
        {
            // Missing folders are skipped, since FileSystemWatcher cannot watch a directory that
            // does not exist.
            if (!Directory.Exists(folder)) continue;
            try
            {
                var watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                };
                watcher.Created += OnLibraryChanged;
                watcher.Deleted += OnLibraryChanged;
                watcher.Renamed += OnLibraryChanged;
                // Watcher events arrive on worker threads, so the refresh goes through the
                // Dispatcher. An error can mean events were lost, so it refreshes without checking
                // a path.
                watcher.Error += (_, _) => Dispatcher.BeginInvoke(ScheduleTreeRefresh);
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception ex)
            {
                App.Log($"Can't watch {folder}: {ex.Message}");
            }
        }
        WatchSnapshotFolders();
    }

    // Only changes to files the library shows redraw the tree.
    void OnLibraryChanged(object sender, FileSystemEventArgs e)
    {
        // For a rename, either name counts, so a file renamed into or out of a shown type still
        // redraws the tree.
        if (!IsOpenablePath(e.FullPath)
            && !(e is RenamedEventArgs r && IsOpenablePath(r.OldFullPath))) return;
        Dispatcher.BeginInvoke(ScheduleTreeRefresh);
    }

    void ScheduleTreeRefresh()
    {
        // Stopping before starting restarts the interval, so a burst of events yields a single
        // refresh once they stop arriving.
        _treeRefreshTimer.Stop();
        _treeRefreshTimer.Start();
    }

    // ---- Saved lists ----

    void RebuildListsNode()
    {
        // Null until BuildTree has created the section.
        if (_listsRoot is null) return;
        _listsRoot.Items.Clear();
        // Sorted only for display; the order of _data.Lists itself is unchanged.
        foreach (var list in _data.Lists.OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase))
            _listsRoot.Items.Add(MakeListItem(list));

        if (_data.Lists.Count == 0)
            _listsRoot.Items.Add(MakeNote("Save what’s open with “Save List”, or drag a video here"));
    }

    // ---- Now Playing and Favorites ----

    void RebuildNowPlaying()
    {
        if (_nowPlayingRoot is null) return;
        _nowPlayingRoot.Items.Clear();
        // Cleared together with the items so the map never points at removed tree items.
        _panelItems.Clear();
        foreach (var panel in _panels)
        {
            var item = MakePanelItem(panel);
            _panelItems[panel] = item;
            _nowPlayingRoot.Items.Add(item);
            // Called after the map entry exists, because UpdatePanelItem looks the item up there.
            UpdatePanelItem(panel);
        }
        if (_panels.Count == 0)
            _nowPlayingRoot.Items.Add(MakeNote("Nothing open"));

        // The heading shows how many are open.
        if ((((StackPanel)_nowPlayingRoot.Header).Children[1]) is TextBlock heading)
            heading.Text = _panels.Count == 0 ? "Now Playing" : $"Now Playing ({OpenCountText(true)})";
    }

    /// <summary>
    /// The glyph and text blocks are kept in the PanelNode, so UpdatePanelItem can restyle the item
    /// without rebuilding it. The glyph is empty until that first update.
    /// </summary>
    TreeViewItem MakePanelItem(VideoPanel panel)
    {
        var glyph = new TextBlock
        {
            FontFamily = IconFont,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var text = new TextBlock
        {
            Text = DisplayName(panel.FilePath),
            VerticalAlignment = VerticalAlignment.Center
        };
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        header.Children.Add(glyph);
        header.Children.Add(text);

        var item = new TreeViewItem
        {
            Header = header,
            Tag = new PanelNode(panel, glyph, text),
            ToolTip = panel.FilePath
        };
        item.ContextMenu = BuildPanelMenu(panel);
        // The menu is rebuilt on every opening so its entries match the panel's state at that
        // moment.
        item.ContextMenuOpening += (_, _) => item.ContextMenu = BuildPanelMenu(panel);
        return item;
    }

    void UpdatePanelItem(VideoPanel panel)
    {
        if (!_panelItems.TryGetValue(panel, out var item) || item.Tag is not PanelNode node) return;
        // Picks one glyph for pictures and one of two for videos, depending on whether they are
        // playing.
        node.Icon.Text = panel.IsImage ? "\uEB9F" : panel.IsPlaying ? "\uE768" : "\uE769";
        node.Icon.Foreground = panel.IsImage ? (panel.SlideshowOn ? PlayingBrush : SnapshotBrush)
            : panel.IsPlaying ? PlayingBrush : DimBrush;   // blue pictures, matching Snapshots
        // Only the active panel is bold.
        node.Text.FontWeight = panel == _active ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        // Example: a muted video at speed 1.5 in its own window reads "name  (muted)  (own window)
        // " followed by FormatSpeed's text for 1.5.
        node.Text.Text = DisplayName(panel.FilePath)
            + (!panel.IsImage && panel.IsMuted ? "  (muted)" : "")
            + (panel.IsPoppedOut ? "  (own window)" : "")
            + (panel.SlideshowOn ? "  (slideshow)" : "")
            + (panel.Speed != 1f ? "  " + VideoPanel.FormatSpeed(panel.Speed) : "");
    }

    /// <summary>
    /// The header is a horizontal StackPanel holding the glyph first and the label second.
    /// </summary>
    static TreeViewItem MakeItem(string glyph, string text, object? tag, Brush iconBrush, bool bold = false)
    {
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        header.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            Foreground = iconBrush,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal
        });
        return new TreeViewItem { Header = header, Tag = tag };
    }

    /// <summary>
    /// Notes are not focusable, so the right-press handler will not select them and they do not
    /// take keyboard focus.
    /// </summary>
    static TreeViewItem MakeNote(string text) =>
        new()
        {
            Header = new TextBlock { Text = text, FontStyle = FontStyles.Italic, Foreground = DimBrush },
            Focusable = false
        };

    TreeViewItem MakeFolderItem(string path, bool isLibraryRoot)
    {
        // Library roots show the full path and subfolders only their name.
        string name = isLibraryRoot ? path : System.IO.Path.GetFileName(path);
        if (string.IsNullOrEmpty(name)) name = path; // drive root "C:\"

        var item = MakeItem("\uE8B7", name, new FolderNode(path, false), FolderBrush);
        item.ToolTip = path;
        // LoadFolder replaces this placeholder on the first expand.
        item.Items.Add(MakeNote("Loading…")); // placeholder so the folder shows an expander

        if (isLibraryRoot)
        {
            item.ContextMenu = new ContextMenu();
            item.ContextMenu.Items.Add(MenuItem("Remove from library", () =>
            {
                // The change is saved, then the tree is rebuilt, then the watchers are remade so
                // the removed folder stops being watched.
                _data.Folders.Remove(path);
                SaveData();
                RefreshTree();
                UpdateWatchers();
            }));
        }

        return item;
    }

    TreeViewItem MakeFileItem(string path, string? label = null)
    {
        int rating = RatingOf(path);
        // Ratings of zero or less add nothing. Rating 3 turns "clip.mp4" into "clip.mp4  ★★★".
        if (rating > 0) label = (label ?? System.IO.Path.GetFileName(path)) + "  " + new string('★', rating);
        var item = IsImageFile(path)
            ? MakeItem("\uEB9F", label ?? System.IO.Path.GetFileName(path), new FileNode(path), SnapshotBrush)
            : MakeItem("\uE714", label ?? System.IO.Path.GetFileName(path), new FileNode(path), VideoBrush);
        item.ToolTip = FileDetailsTip(path);

        bool image = IsImageFile(path);
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem(image ? "Show" : "Play", () => OpenVideo(path)));
        menu.Items.Add(MenuItem("Open in its own window", () =>
        {
            var panel = OpenVideo(path);
            if (panel is not null) PopOut(panel);
        }));
        menu.Items.Add(MenuItem("Show in folder", () => ShowInFolder(path)));
        var fav = MenuItem("Add to favorites", () => ToggleFavorite(path));
        menu.Items.Add(fav);
        // Renamed when the menu opens, or the entry names the opposite action.
        menu.Opened += (_, _) =>
            fav.Header = IsFavorite(path) ? "Remove from favorites" : "Add to favorites";
        menu.Items.Add(AddToPlaylistMenu(new[] { path }));
        AddFileManagementItems(menu, path, true);

        item.ContextMenu = menu;
        return item;
    }

    TreeViewItem MakeListItem(SavedList list)
    {
        // The label includes the entry count, for example "Trips  (4)".
        var item = MakeItem("\uE8FD", $"{list.Name}  ({list.Videos.Count})", new ListNode(list), ListBrush);
        item.ToolTip = $"Saved {list.Saved:g} — double-click to open";

        foreach (var saved in list.Videos)
        {
            var child = MakeFileItem(saved.Path);
            // Missing files are still listed, but shown dimmed.
            if (!File.Exists(saved.Path)) child.Opacity = 0.45;
            // Each entry also offers removing it from this list.
            var cm = child.ContextMenu;
            if (cm is not null)
            {
                var path = saved.Path;
                // Both entries are inserted at index 0, so the separator goes in first and the
                // remove entry ends up above it, ahead of the usual file entries.
                cm.Items.Insert(0, new Separator());
                cm.Items.Insert(0, MenuItem("Remove from “" + list.Name + "”", () => RemoveFromPlaylist(list, path)));
            }
            item.Items.Add(child);
        }

        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Open (replace current videos)", () => OpenList(list, replace: true)));
        menu.Items.Add(MenuItem("Add to current videos", () => OpenList(list, replace: false)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Update with current videos", () => OverwriteList(list)));
        menu.Items.Add(MenuItem("Rename…", () => RenameList(list)));
        menu.Items.Add(MenuItem("Delete", () => DeleteList(list)));
        item.ContextMenu = menu;
        return item;
    }

    /// <summary>
    /// Wraps an action as a click handler. The helper shares its name with the WPF type, which is
    /// why that type is always written out in full.
    /// </summary>
    static System.Windows.Controls.MenuItem MenuItem(string header, Action action)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    // ---- Expanding folders loads them lazily ----

    void TreeItem_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded is a routed event that bubbles, so ancestors see it too; OriginalSource is the
        // item actually expanded. LoadFolder ignores items that are not folders.
        if (e.OriginalSource is TreeViewItem ti)
        {
            LoadFolder(ti);
        }
    }

    void LoadFolder(TreeViewItem item)
    {
        if (item.Tag is not FolderNode node) return;
        // Loaded is set before reading, so a folder that failed shows its note and is not retried
        // until a rebuild makes a new item. The clear removes the placeholder.
        if (node.Loaded) return; // already filled in
        node.Loaded = true;
        item.Items.Clear();

        try
        {
            var dir = new DirectoryInfo(node.Path);
            // Only setting folders get this note. A missing library folder makes the enumeration
            // throw, and the catch below shows "Can't open:".
            if (node.Setting && !dir.Exists)
            {
                // A setting folder that doesn't exist yet.
                item.Items.Add(MakeNote("(nothing saved here yet)"));
                return;
            }
            // Hidden and system subfolders are skipped, but files are skipped only when hidden;
            // SortAndFilter decides which files appear and in what order.
            foreach (var sub in dir.EnumerateDirectories()
                                   .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                                   .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                item.Items.Add(MakeFolderItem(sub.FullName, isLibraryRoot: false));
            }

            foreach (var file in SortAndFilter(dir.EnumerateFiles().Where(f => (f.Attributes & FileAttributes.Hidden) == 0)))
            {
                item.Items.Add(MakeFileItem(file.FullName));
            }

            if (item.Items.Count == 0)
                item.Items.Add(MakeNote("(no videos or pictures)"));
        }
        catch (Exception ex)
        {
            item.Items.Add(MakeNote("Can't open: " + ex.Message));
        }
    }

    // ---- Opening from the tree ----

    // Double-click opens the item under the pointer when it is the selected one.
    void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // FindAncestor returns the innermost item under the pointer. The code acts only if that
        // item is also the selected one and is a file, list or panel. Folders fall through
        // unhandled and keep their normal double-click behaviour.
        var container = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (container is not null && container == Tree.SelectedItem &&
            container.Tag is FileNode or ListNode or PanelNode)
        {
            OpenTreeItem(container);
            e.Handled = true;
        }
    }

    void OpenTreeItem(TreeViewItem item)
    {
        // A null item falls through every case and does nothing.
        switch (item?.Tag)
        {
            case FileNode file:
                OpenVideo(file.Path);
                break;
            // A snapshot in the tree: Enter reaches here, not the item's own KeyDown.
            case ImageNode image:
                OpenVideo(image.Path);
                break;
            case ListNode list:
                OpenList(list.List, replace: true);
                break;
            case PanelNode panel:
                Activate(panel.Panel, true);
                break;
        }
    }

    // Where the last left-press in the tree was.
    void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        _treeDragStart = e.GetPosition(Tree);

    // A right-press selects the item under the pointer, so its menu acts on it.
    void Tree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var container = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        // The Focusable check skips notes. Focusing and selecting the item means the context menu
        // that follows acts on it.
        if (container is not null && container.Focusable)
        {
            container.Focus();
            container.IsSelected = true;
        }
    }
}
