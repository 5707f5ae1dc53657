/*
 * Runs the main window's keyboard control, status bar, shutdown, single-video full screen,
 * recent-files history and library file-name search. A key press goes from Window_PreviewKeyDown
 * through the user's bindings in KeyCommands.Translate into HandleKey, and HandleKeyCore offers it
 * to each handler in turn: library keys, app-wide shortcuts, the tree, panel cycling, then picture
 * or video controls. Those handlers share _active, _panels, _layout and the settings in _data.
 * Search keeps a snapshot of the tree's expanded nodes and scroll offset, and one background walk
 * of the folders that later searches reuse. EndSearch drops that walk and puts the tree back as it
 * was.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalvaVex.Recording;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace CalvaVex;

public partial class MainWindow : Window
{
    /// Save the library (and settings), surfacing a failure instead of losing the change in silence.
    void SaveData() { try { _data.Save(); } catch (Exception ex) { ShowMessage("Couldn't save library: " + ex.Message); } }

    /// <summary>
    /// Runs as a preview event, so it sees the key before the focused control does, except when a
    /// text box has focus.
    /// </summary>
    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys the transport uses live in the library search box too (Space, arrows); there the box wins and
        // the player doesn't see them. The search box's own keys (Enter, Escape, Down) are on its handler.
        if (Keyboard.FocusedElement is TextBox)
            return;

        // Alt+Left / Alt+Right arrive as Key.System; everything else uses Key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var bindings = _data.KeyBindings;

        // User-set bindings translate the key press for the kind of panel that is selected.
        var where = _active is { IsImage: true }
            ? KeyCommands.Where.Picture
            : KeyCommands.Where.Video;
        // Translate returns the gesture the handler acts on: a command's default gesture when the
        // press is on that command's custom key, and otherwise the press itself. From here on that
        // gesture is used, not the physical key.
        var hit = KeyCommands.Translate(key, Keyboard.Modifiers, where, bindings);
        // It returns null only when the key's default command was moved to another key. Such a
        // freed key is marked handled and goes nowhere, except the six Shift, Ctrl and Alt keys,
        // which fall between LeftShift and RightAlt in the Key enum and are let through.
        if (hit is not (var command, var modifiers)) {
            e.Handled = key is not (>= Key.LeftShift and <= Key.RightAlt);   // modifier keys alone pass through
            return;
        }

        if (HandleKey(command, modifiers))
            e.Handled = true; // unhandled keys keep their normal focus navigation in the menu and panel
    }

    internal void SaveSettings() => SaveData();

    /// <summary>
    /// The tree's selection brushes are overridden through the SystemColors keys on the tree only.
    /// This lets the selected item follow the theme both while the tree has focus and after it
    /// loses focus. The unfocused selection keeps the ordinary text color.
    /// </summary>
    internal void ApplyTheme(string mode)
    {
        Theme.Apply(this, mode);
        Tree.Resources[SystemColors.HighlightBrushKey] = Theme.Fresh(Theme.Selected);
        Tree.Resources[SystemColors.HighlightTextBrushKey] = Theme.Fresh(Theme.SelectedText);
        Tree.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Theme.Fresh(Theme.SelectedInactive);
        Tree.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Theme.Fresh(Theme.Text);
    }

    /// <summary>Show the keys window, or bring the open one to the front.</summary>
    internal void ShowKeys()
    {
        // Searches every window in the application, so this method never opens a second keys
        // window.
        var open = Application.Current.Windows.OfType<KeysWindow>().FirstOrDefault();
        if (open != null)
        {
            open.Activate();
            return;
        }
        new KeysWindow(this, _data) { Owner = this }.Show();
    }

    /// <summary>
    /// Run one translated key press; true when the player used it.
    /// </summary>
    bool
    HandleKey(Key key, ModifierKeys mods)
    {
        // KeyResult carries the key and a Handled flag in the style of KeyEventArgs. Whatever
        // HandleKeyCore leaves in the flag becomes the return value.
        var e = new KeyResult(key);
        HandleKeyCore(e, mods);
        return e.Handled;
    }

    /// <summary>
    /// Order matters here: the first stage that sets Handled and returns keeps the key from every
    /// later stage. The order is library keys, global keys, Ctrl shortcuts, the focused tree, Enter
    /// and Tab, then the active panel.
    /// </summary>
    void HandleKeyCore(KeyResult e, ModifierKeys mods)
    {
        if (HandleLibraryKey(e.Key, mods)) { e.Handled = true; return; }

        if (e.Key == Key.OemQuestion && mods == ModifierKeys.Shift) { ShowKeys(); e.Handled = true; return; }
        if (e.Key == Key.F11)         { ToggleFullScreen();   e.Handled = true; return; }
        if (e.Key == Key.F1)         { ShowAbout();         e.Handled = true; return; }
        // Ctrl+Shift+R starts recording an area, or stops the recording that is running.

        if (e.Key == Key.R && mods == (ModifierKeys.Control | ModifierKeys.Shift)) {
            // Neither call is awaited, so the key handler returns at once while recording starts
            // or stops.
            if (IsRecording) StopRecordingAsync(); else StartAreaRecordingAsync();
            e.Handled = true;
            return;
        }
        // Esc in fullscreen exits fullscreen.
        if (e.Key == Key.Escape && _fullScreen) { ToggleFullScreen(); e.Handled = true; return; }

        if (e.Key == Key.T && mods == (ModifierKeys.Control | ModifierKeys.Shift)) { ReopenClosed(); e.Handled = true; return; }
        // App-wide shortcuts work whatever panel has focus.
        if (mods == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.O: ShowOpenFileDialog(); e.Handled = true; return;
                case Key.U: OpenUrlPrompt(); e.Handled = true; return;
                case Key.P: PrintShortcut(); e.Handled = true; return;
                case Key.S: SaveCurrentAsList(); e.Handled = true; return;
                // A checked state of null counts as unchecked here, so the toggle then becomes
                // checked.
                case Key.L: LibraryToggle.IsChecked = LibraryToggle.IsChecked != true; e.Handled = true; return;
                case Key.Space: TogglePlayAll(); e.Handled = true; return;
                // Ctrl+W and Ctrl+D are marked handled even when no panel is selected, so they
                // still go no further.
                case Key.W: if (_active != null) CloseVideo(_active); e.Handled = true; return;
                case Key.D: if (_active != null) ToggleFavorite(_active.FilePath); e.Handled = true; return;
                // On a video panel the guard fails, so Ctrl+C drops out of the switch and moves on
                // to the later stages.
                case Key.C when _active is { IsImage: true }: CopyPicture(_active.FilePath); e.Handled = true; return;
                case Key.R: RestartAll(); e.Handled = true; return;
                // The library pane is shown first, so focus lands on a search box that is visible.
                case Key.F:
                    if (LibraryToggle.IsChecked != true) LibraryToggle.IsChecked = true;
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                    e.Handled = true;
                    return;
            }
        }

        // Keep arrows etc. in the library tree while it has focus; Enter opens the selected item.
        if (Tree.IsKeyboardFocusWithin)
        {
            // Every other key returns here unhandled, so the tree keeps its own arrow-key and
            // paging navigation.
            if (e.Key == Key.Enter) { OpenTreeItem(Tree.SelectedItem as TreeViewItem); e.Handled = true; }
            return;
        }

        // Enter puts the selected video on full screen by itself; Enter again on it toggles the app's full screen.
        if (e.Key == Key.Enter && _active != null && mods == ModifierKeys.None) { ToggleVideoFullScreen(_active); e.Handled = true; return; }

        // Tab/Shift+Tab: move the selection to the next/previous panel.
        if (e.Key == Key.Tab && _panels.Count > 0)
        {
            // The double modulo is there because C# % keeps the sign of the dividend. For example,
            // with 3 panels and index 0 active, Shift+Tab gives ((0 - 1) % 3 + 3) % 3 = 2, the
            // last panel. With no panel selected, Tab gives 0.
            var i = _active == null ? -1 : _panels.IndexOf(_active);
            var step = mods.HasFlag(ModifierKeys.Shift) ? -1 : 1;
            Activate(_panels[((i + step) % _panels.Count + _panels.Count) % _panels.Count], true);
            e.Handled = true;
            return;
        }

        if (_active == null)
            return;

        // Picture panels only ever use HandlePictureKey; the video switch below never sees their
        // keys.
        if (_active.IsImage)
        {
            if (HandlePictureKey(_active, e.Key, mods))
                e.Handled = true;
            return;
        }

        // Extra video keys are tried before the switch, so a key taken there overrides the same
        // key's case below.
        if (HandleVideoExtraKey(_active, e.Key, mods)) { e.Handled = true; return; }

        // Shift widens a Left or Right seek from 5 to 30.
        var seek = mods.HasFlag(ModifierKeys.Shift) ? 30 : 5;
        switch (e.Key)
        {
            case Key.Space: _active.TogglePlay(); break;
            case Key.Up: _active.ChangeVolume(0.05); break;
            case Key.Down: _active.ChangeVolume(-0.05); break;
            case Key.OemOpenBrackets: _active.StepSpeed(-1); break;
            case Key.OemCloseBrackets: _active.StepSpeed(1); break;
            case Key.OemPlus: _active.ResetSpeed(); break;
            case Key.OemComma: _active.StepFrame(-1); break;
            case Key.OemPeriod: _active.StepFrame(1); break;
            case Key.Left: _active.SeekBy(-seek); break;
            case Key.Right: _active.SeekBy(seek); break;
            case Key.M: _active.IsMuted = !_active.IsMuted; break;
            case Key.S: _active.TakeSnapshot(); break;
            case Key.Delete: CloseVideo(_active); break;
            case Key.N: RotateMain(); break;
            case Key.F: _active.ToggleFill(); break;
            // Unlisted keys return without Handled, so HandleKey reports false and the window's
            // normal key handling goes on.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Stopping and then starting the timer restarts its interval. A newer message therefore gets
    /// its full time instead of whatever was left of the old one's.
    /// </summary>
    internal void ShowMessage(string text)
    {
        _message = text;
        _messageTimer.Stop();
        _messageTimer.Start();
        UpdateStatus();
    }

    void UpdateStatus()
    {
        EmptyHint.Visibility = _panels.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The parts end up as edit progress, recording, open count, layout, selected file,
        // message. The two Insert(0) calls put edit progress ahead of recording.
        var parts = new List<string> { OpenCountText() };
        var recording = RecordingStatus();
        if (recording != null) parts.Insert(0, recording);
        if (_editProgress != null) parts.Insert(0, _editProgress);
        if (_layout is { } kind) parts.Add("Layout: " + Layouts.DisplayName(kind));
        if (_active != null) parts.Add("Selected: " + DisplayName(_active.FilePath));
        if (_message != null) parts.Add(_message);
        StatusText.Text = string.Join("   |   ", parts);

        // The hint text the window starts with is the video one; keep it for when a video is selected again.
        _videoKeyHint ??= KeyHintText.Text;
        KeyHintText.Text = _active is { IsImage: true }
            ? "←/→ previous/next picture · Space slideshow · wheel or +/− zoom, drag to move · 0 whole picture · R rotate · F fit/fill · Enter full screen · Ctrl+C copy · ? all keys"
            : _videoKeyHint;

        LayoutButtonText.Text = _layout is { } current ? Layouts.DisplayName(current) : "Layout";
        UpdateLayoutTiles();
        // The button needs a layout that has a main slot and at least two panels, because rotating
        // the main slot with one panel would change nothing.
        NextMainButton.Visibility = _layout is { } k && Layouts.HasMain(k) && _panels.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Stop whatever is still running before the session is saved.
        CloseRecordPanel();
        _editCts?.Cancel();
        _countdown?.Cancel();
        CancelSchedule();
        CastDevices.Stop();
        HideWebcam();
        // With no recording, the region windows close here. When a recording is running they close
        // inside the block below, after _recorder is cleared.
        if (_recorder == null) { _regionWindows?.Close(); _regionWindows = null; }

        // A recording still running is saved before the app goes.
        if (_recorder is { } saver)
        {
            _recorder = null; // so nothing else tries to stop it
            _regionWindows?.Close();
            CloseAreaOutline();
            // The mouse hook and the global shortcuts go before the UI thread blocks below.
            StopRecordExtras();
            UnregisterRecordingHotkeys();
            // Wait blocks the UI thread for at most ten seconds. Any exception is swallowed, so
            // closing goes on whether or not the save finished.
            try { saver.StopAsync().Wait(TimeSpan.FromSeconds(10)); } catch { } // save what's there
        }
        // Solo mode ends before the session is captured, so the panel is back at its layout or
        // saved bounds at that point.
        EndSolo();

        _closingApp = true; // what's left of the closing business runs as the app really shuts down
        _data.PaneWidth = _paneWidth;
        SaveWindowPlacement();
        foreach (var w in _watchers) w.Dispose();

        // With no panels open, null replaces any earlier session rather than keeping it.
        _data.LastSession = _panels.Count > 0 ? CaptureCurrent("Last session") : null;
        SaveData();
        // Panels are shut down only after SaveData, so the session above was captured while they
        // were still alive.
        foreach (var panel in _panels)
        {
            ClosePopWindow(panel);
            panel.Shutdown();
        }
    }

    /// <summary>
    /// There are three cases. A popped-out panel toggles full screen in its own window. A panel
    /// that is already solo toggles the app's full screen. Any other panel becomes the solo panel,
    /// after any earlier solo panel is ended.
    /// </summary>
    void ToggleVideoFullScreen(VideoPanel panel)
    {
        if (panel.IsPoppedOut)
        {
            TogglePopFull(panel); // a popped-out video goes full screen in its own window
            return;
        }
        if (_soloPanel == panel)
        {
            ToggleFullScreen(); // a second press toggles the app's full screen
            return;
        }
        EndSolo();
        // The app goes full screen only if it is not already, so pressing Enter on another panel
        // while full screen does not leave full screen.
        if (!_fullScreen) ToggleFullScreen();

        _soloPanel = panel;
        // These bounds are restored by EndSolo when no layout is active.
        _soloRestore = panel.Bounds;
        panel.ClearMaximized(); // the video fills the whole canvas on its own
        panel.AutoHideControls = true;
        Activate(panel, true);
        FitSoloPanel();
    }

    void FitSoloPanel()
    {
        // A canvas narrower than 1 has not been laid out yet. Sizing from it would give the panel
        // zero size.
        if (_soloPanel is not { } panel || VideoCanvas.ActualWidth < 1)
            return;
        panel.SetBounds(new Rect(0, 0, VideoCanvas.ActualWidth, VideoCanvas.ActualHeight));
        // Raising _zCounter each time puts the solo panel above every panel stacked before it.
        Panel.SetZIndex(panel, ++_zCounter);
    }

    void EndSolo()
    {
        if (_soloPanel is not { } panel)
            return;
        // The field is cleared first, so later calls see no solo panel even if this method returns
        // early.
        _soloPanel = null;
        // Auto-hide goes back to the user's setting; solo mode forced it on.
        panel.AutoHideControls = _data.AutoHideControls;
        if (!_panels.Contains(panel))
            return; // it was closed while soloing
        // With a layout active, the whole layout is reapplied. Otherwise only this panel returns
        // to the bounds saved when it went solo.
        if (_layout is { } kind)
            ApplyLayout(kind);
        else if (_soloRestore is { } rect)
            panel.SetBounds(rect);
    }

    /// <summary>How many played videos Recent remembers.</summary>
    int MaxRecent => Math.Clamp(_data.RecentCount, 1, 100);

    /// <summary>File played: top of Recent, older hits dropped.</summary>
    void AddRecent(string path)
    {
        // The comparison ignores case, so a path differing only in case is dropped and the file
        // appears once, at the top.
        _data.Recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _data.Recent.Insert(0, path);
        TrimRecent();
        RebuildRecentNode();
    }

    void TrimRecent()
    {
        // MaxRecent clamps the setting to 1 through 100. For example, a setting of 250 keeps 100
        // entries, and 0 keeps 1.
        if (_data.Recent.Count > MaxRecent)
            _data.Recent.RemoveRange(MaxRecent, _data.Recent.Count - MaxRecent);
    }

    void SetRecentCount(int n)
    {
        // The chosen count is stored as given; only the trimming goes through the clamped
        // MaxRecent.
        _data.RecentCount = n;
        TrimRecent();
        SaveData();
        RebuildRecentNode();
        ShowMessage($"Remembering the last {n} videos played");
    }

    void ClearRecent()
    {
        _data.Recent.Clear();
        SaveData();
        RebuildRecentNode();
    }

    /// <summary>The Recent options: how many videos to remember, and clearing the list.</summary>
    IEnumerable<object> RecentOptionItems()
    {
        foreach (var c in RecentChoices)
            yield return CheckItem($"Remember the last {c}" + (c == 5 ? "  (default)" : ""), _data.RecentCount == c, _ => SetRecentCount(c));
        yield return new Separator();
        yield return ActionItem("Clear the recent list", ClearRecent, null, _data.Recent.Count > 0);
    }

    /// <summary>
    /// The "Recent" group in the library; its context menu is built fresh each time it opens.
    /// </summary>
    TreeViewItem BuildRecentNode()
    {
        // _recentRoot is kept so that RebuildRecentNode can refill its children whenever the
        // history changes.
        _recentRoot = MakeItem("\uE81C", "Recent", new SectionNode("Recent"),
            new SolidColorBrush(Color.FromRgb(0xC8, 0xA2, 0xE8)), true);
        _recentRoot.IsExpanded = true;

        var menu = new ContextMenu();
        // Rebuilding the items each time the menu opens keeps the check marks and the Clear item's
        // enabled state in step with the current history.
        menu.Opened += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var item in RecentOptionItems())
                menu.Items.Add(item);
        };
        menu.Items.Add(new MenuItem { Header = "…" }); // a placeholder so the menu can open; rebuilt on opening
        _recentRoot.ContextMenu = menu;
        // Fills the children now, so the node is complete when it is returned.
        RebuildRecentNode();
        return _recentRoot;
    }

    void RebuildRecentNode()
    {
        // Returns while BuildRecentNode has not yet run, so history changes before then only
        // update _data.
        if (_recentRoot == null) return;
        _recentRoot.Items.Clear();
        // Trims again in case the remembered count was lowered since the last rebuild.
        TrimRecent();
        foreach (var path in _data.Recent)
        {
            var item = MakeFileItem(path);
            // Missing files stay in the list but are dimmed, with the path and a note in the
            // tooltip.
            if (!File.Exists(path)) { item.Opacity = 0.45; item.ToolTip = path + "\n(missing)"; }
            // The remove item is added only when MakeFileItem gave the node a context menu. It
            // matches paths without regard to case, as AddRecent does.
            item.ContextMenu?.Items.Add(MenuItem("Remove from recent", () =>
            {
                _data.Recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                SaveData();
                RebuildRecentNode();
            }));
            _recentRoot.Items.Add(item);
        }
        // An empty history says how it fills in.
        if (_data.Recent.Count == 0)
            _recentRoot.Items.Add(MakeNote("Videos you play show up here"));
    }

    /// <summary>The menu bar's File ▸ Recent menu: same history, simpler menu items.</summary>
    MenuItem BuildRecentMenu()
    {
        // The menu is built once from the history as it is at call time, and does not update
        // afterwards.
        var recent = new MenuItem { Header = "Recent videos" };
        foreach (var path in _data.Recent)
        {
            var exists = File.Exists(path);
            // A missing file is listed but disabled, so it cannot be opened from here.
            var item = new MenuItem
            {
                Header = new TextBlock { Text = Path.GetFileName(path) + (exists ? "" : "  (missing)") },
                ToolTip = path,
                IsEnabled = exists,
            };
            item.Click += (_, _) => OpenVideo(path);
            recent.Items.Add(item);
        }
        if (_data.Recent.Count == 0)
            recent.Items.Add(new MenuItem { Header = "(none yet)", IsEnabled = false });
        else
        {
            recent.Items.Add(new Separator());
            recent.Items.Add(ActionItem("Clear this list", ClearRecent, null, true));
        }

        return recent;
    }

    void SetSnapshotFolder(string folder)
    {
        // The setting and VideoPanel's static folder are set together. The message reads
        // VideoPanel.SnapshotFolder, the folder VideoPanel resolves, so it names the folder
        // actually used.
        _data.SnapshotFolder = folder; // "" goes back to the default
        VideoPanel.CustomSnapshotFolder = folder;
        SaveData();
        ShowMessage("Snapshots will be saved to " + VideoPanel.SnapshotFolder);
        // The folder watchers and the tree follow the new folder.
        UpdateWatchers();
        RefreshTree();
    }

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder follows the raw text, but the search follows the trimmed text. Typing
        // only spaces therefore hides the placeholder and still ends the search.
        var cleared = SearchBox.Text.Length == 0;
        SearchPlaceholder.Visibility = cleared ? Visibility.Visible : Visibility.Collapsed;
        SearchClear.Visibility = cleared ? Visibility.Collapsed : Visibility.Visible;

        var query = SearchBox.Text.Trim();
        if (query.Length == 0) { EndSearch(); return; }
        // The tree's expanded nodes and scroll offset are saved only on the first change of a
        // search. Later keystrokes leave that snapshot alone until EndSearch restores and clears
        // it.
        if (_expandedBeforeSearch == null)
        {
            _expandedBeforeSearch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectExpanded(Tree.Items, _expandedBeforeSearch, true);
            _scrollBeforeSearch = FindDescendant<ScrollViewer>(Tree)?.VerticalOffset ?? 0;
        }
        _searchText = query;
        // Restarting the timer on each change means it fires only once the text has stopped
        // changing for its interval.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                // Clearing the box sends the text through TextChanged, which ends the search.
                if (SearchBox.Text.Length > 0) SearchBox.Clear();
                else VideoCanvas.Focus(); // The second Esc leaves the box
                e.Handled = true;
                break;
            case Key.Down:
                // Selects the first item under the first top-level group in the tree and moves
                // focus to it.
                var section = Tree.Items.OfType<TreeViewItem>().FirstOrDefault();
                var first = section?.Items.OfType<TreeViewItem>().FirstOrDefault();
                if (first != null) { first.IsSelected = true; first.Focus(); e.Handled = true; }
                break;
            case Key.Enter:
                // The pending timer is stopped so the search does not run a second time once Enter
                // has run it.
                _searchTimer.Stop();
                RunSearch(openFirst: true);
                e.Handled = true;
                break;
        }
    }

    void SearchClear_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    void EndSearch()
    {
        _searchTimer.Stop();
        _indexCts?.Cancel();
        _indexCts = null;
        // The index is dropped every time, even when no search was showing.
        _searchIndex = null; // the next search walks the folders again, so it shows what's there now
        // If there is no search and no snapshot, the tree needs no rebuild.
        if (_searchText.Length == 0 && _expandedBeforeSearch == null)
            return;
        _searchText = "";
        var expanded = _expandedBeforeSearch ?? new HashSet<string>();
        _expandedBeforeSearch = null;
        BuildTree();
        RestoreExpanded(Tree.Items, expanded, top: true);
        var offset = _scrollBeforeSearch;
        // The scroll is queued at Loaded priority, so it runs after the rebuilt tree is laid out
        // and has its full height.
        if (FindDescendant<ScrollViewer>(Tree) is { } sv)
            Dispatcher.BeginInvoke(() => sv.ScrollToVerticalOffset(offset), DispatcherPriority.Loaded);
    }

    /// <summary>Search file names under the library folders; the first search walks them and later ones reuse that list.</summary>
    async void RunSearch(bool openFirst = false)
    {
        // The query is copied, so the check after the await can tell whether the box has changed
        // since.
        var query = _searchText;
        if (query.Length == 0)
            return;

        if (_searchIndex == null)
        {
            _indexCts?.Cancel();
            _indexCts = new CancellationTokenSource();
            var folders = _data.Folders.Concat(SettingFolders().Where(f => f.Path != null).Select(f => f.Path!)).ToList();
            var ct = _indexCts.Token;
            // The walk is stored as a task, so a search started while it runs awaits the same walk
            // instead of starting a new one.
            _searchIndex = Task.Run(() => IndexLibrary(folders, ct), ct);
        }

        var index = _searchIndex;
        // While the walk is still running, results are first shown for the query alone.
        if (!index.IsCompleted)
            ShowSearchResults(query);

        List<string> all;
        try { all = await index; }
        catch (OperationCanceledException) { return; }
        // A canceled or replaced walk, or an edited query, makes these results out of date, so
        // they are dropped.
        if (query != _searchText || index != _searchIndex)
            return; // another Enter, or the box changed, while the walk ran

        // Every term must appear in the file name, in any order and any case. For example, "cat
        // 2019" matches "2019_cat.mp4". Matches are sorted by file name and at most 501 are kept.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var paths = all
            .Where(p => terms.All(t => Path.GetFileName(p).Contains(t, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(p => Path.GetFileName(p), StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxSearchResults + 1)
            .ToList();

        ShowSearchResults(query, paths);
        if (openFirst && paths.Count > 0)
            OpenVideo(paths[0]);
    }

    /// <summary>
    /// Runs on a thread-pool thread through Task.Run. Hidden and system files are skipped, and
    /// folders that cannot be read are skipped quietly.
    /// </summary>
    static List<string> IndexLibrary(List<string> folders, CancellationToken ct)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };
        // Files are deduplicated without regard to case, so overlapping library folders, such as a
        // folder and its subfolder, list each file once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder))
                continue;
            try
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", options))
                {
                    // Cancellation is checked once per file and rethrown, so the awaiting
                    // RunSearch returns quietly. Any other error is logged, and the files already
                    // found in that folder are kept.
                    ct.ThrowIfCancellationRequested();
                    if (IsMediaFile(file) && seen.Add(file))
                        result.Add(file);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { App.Log($"Search: can't read {folder}: {ex.Message}"); }
        }
        return result;
    }
}
