/*
 * Adds video-look menus and extra keys to the main window, lets media files be added to saved
 * playlists from menus or by dropping them on the playlist tree, and runs the extras around a
 * recording: a level meter, click and pointer highlights, a webcam view, auto-stop, minimizing and
 * a scheduled start. The settings object `_data` is the shared state: nearly every toggle writes
 * to it and then calls `SaveData`. During a recording, `_recorder` feeds the meter timer. The
 * webcam lives in `_webcam`, `_webcamView`, `_webcamWindow` and `_webcamInArea`, which
 * `PlaceWebcam`, `RemoveWebcamView` and `HideWebcam` keep in step. `StartRecordExtras` and
 * `StopRecordExtras` are meant to be called as a pair around each recording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalvaVex.Recording;

namespace CalvaVex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Check marks and labels reflect the panel's state at the moment the menu is built. Each click
    /// writes straight to the panel.
    /// </summary>
    private void AddVideoLookItems(ItemsControl menu, VideoPanel panel)
    {
        // Shape. An old 4:3 recording squeezed into a 16:9 video can be asked to be its own shape again.
        MenuItem shape = new() { Header = "Shape (aspect ratio)" };
        // A null ratio is ticked only when the panel's `ForcedAspect` is also null.
        foreach ((string name, double? ratio) in VideoPanel.AspectChoices)
        {
            MenuItem item = new() { Header = name, IsCheckable = true,
                                    IsChecked = panel.ForcedAspect == ratio };
            item.Click += (_, _) => panel.ForcedAspect = ratio;
            shape.Items.Add(item);
        }
        menu.Items.Add(shape);

        // Interlaced video has comb lines across fast movement. Deinterlacing smooths those over.
        MenuItem deint = new() { Header = "Deinterlace (comb lines)" };
        // "Off" carries a null mode, so it is ticked when the panel's `Deinterlace` is null.
        foreach ((string name, string mode) in new[]
                 {
                     ("Off", null),
                     ("Smooth (yadif)", "yadif"),
                     ("Double rate (yadif 2x)", "yadif2x"),
                     ("Blend", "blend"),
                     ("Bob", "bob"),
                 })
        {
            MenuItem item = new() { Header = name, IsCheckable = true, IsChecked = panel.Deinterlace == mode };
            item.Click += (_, _) => panel.Deinterlace = mode;
            deint.Items.Add(item);
        }
        menu.Items.Add(deint);

        // The label and shortcut are fixed when the menu is built, but the action re-reads
        // `IsZoomed` when clicked. So it still does the right thing if the zoom changed in
        // between. The menu zoom step is 1.5, larger than the keyboard step of 1.25.
        menu.Items.Add(ActionItem(panel.IsZoomed ? "Zoomed in — back to the whole picture"
                                                 : "Zoom in (Ctrl+wheel)",
                                  () =>
                                  {
                                      if (panel.IsZoomed) panel.ResetZoom();
                                      else panel.ZoomBy(1.5);
                                  }, panel.IsZoomed ? "Ctrl+0" : "Ctrl++", keepOpen: true));
    }

    /// <summary>The extras that only play here — zoom, subtitles, A↔B, file step.</summary>
    private bool HandleVideoExtraKey(VideoPanel p, System.Windows.Input.Key key, ModifierKeys mods)
    {
        // The modifier must be exactly Ctrl. Ctrl+Shift fails this test and also the `None` test
        // below, so it is left to other handlers. Returning true means the key was used.
        if (mods == ModifierKeys.Control)
        {
            switch (key)
            {
                case Key.OemPlus or Key.Add: p.ZoomBy(1.25); return true;
                // 1/1.25 is 0.8, so one Ctrl+minus exactly undoes one Ctrl+plus (1.25 × 0.8 = 1).
                case Key.OemMinus or Key.Subtract: p.ZoomBy(1 / 1.25); return true;
                case Key.D0 or Key.NumPad0: p.ResetZoom(); return true;
            }
            return false;
        }
        // Only keys with no modifier at all reach the plain-key switch.
        if (mods != ModifierKeys.None) return false;
        switch (key)
        {
            case Key.A: p.CycleAbLoop(); return true;
            case Key.V: p.CycleSubtitles(); return true;
            case Key.PageDown: p.StepFile(1); return true;
            case Key.PageUp: p.StepFile(-1); return true;
        }
        return false;
    }

    /// <summary>Add the right-clicked file(s) to a playlist; the submenu lists the playlists that exist.</summary>
    private MenuItem AddToPlaylistMenu(IReadOnlyList<string> paths)
    {
        MenuItem sub = new() { Header = "Add to playlist" };
        // The lists are sorted, ticked when they already hold the files, and end in "New playlist…".
        var lists = new PlaylistMenu { sub = sub, owner = this, paths = paths };
        lists.Fill();
        // Refilled on every opening, so playlists created after the menu was built still appear.
        sub.SubmenuOpened += lists.OnSubmenuOpened;
        return sub;
    }

    /// <summary>
    /// Ordinal and case-insensitive, so "C:\A.mp4" matches "c:\a.MP4". Paths are not normalized, so
    /// a relative and a full path to the same file count as different.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void AddToNewPlaylist(IReadOnlyList<string> paths)
    {
        // The suggested name is the file name without its extension for one file ("talk.mkv" gives
        // "talk"), otherwise a dated name. An empty or blank answer cancels.
        string name = Prompt.Show(this, "New playlist",
                                  "Name for the playlist:", paths.Count == 1
                                      ? Path.GetFileNameWithoutExtension(paths[0])
                                      : $"Playlist {DateTime.Now:yyyy-MM-dd}");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Trimmed so " Trip " reuses an existing "Trip" list instead of making a second one.
        AddToPlaylist(FindOrMakeList(name.Trim()), paths);
    }

    private SavedList FindOrMakeList(string name)
    {
        // Names are matched with current-culture, case-insensitive comparison, unlike paths, which
        // use ordinal comparison.
        SavedList list = _data.Lists.FirstOrDefault(l =>
            l.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
        if (list != null) return list;
        // The new list is only added to memory here; the caller's `AddToPlaylist` saves it.
        list = new SavedList { Name = name, Saved = DateTime.Now };
        _data.Lists.Add(list);
        return list;
    }

    private void AddToPlaylist(SavedList list, IReadOnlyList<string> paths)
    {
        int added = 0;
        // Each path is checked against the list as it grows. So a path given twice in `paths` is
        // added once: the second check finds the first copy.
        foreach (string p in paths)
            if (!list.Videos.Any(v => SamePath(v.Path, p)))
            {
                list.Videos.Add(new SavedVideo { Path = p });
                added++;
            }
        // The timestamp, save, playlist file and tree rebuild happen even when nothing was added.
        list.Saved = DateTime.Now;
        SaveData();
        WritePlaylistFile(list);
        RebuildListsNode();
        // One addition is named by file, several are counted, and the list's new total is
        // appended.
        ShowMessage(added != 0
            ? $"Added {(added == 1 ? "“" + Path.GetFileName(paths[0]) + "”" : $"{added} items")} to “{list.Name}” ({list.Videos.Count} now)."
            : $"Already in “{list.Name}”.");
    }

    private void RemoveFromPlaylist(SavedList list, string path)
    {
        // Entries taken out before the main one move it up by as many places.
        int before = list.Videos.Take(Math.Max(0, list.MainIndex)).Count(v => SamePath(v.Path, path));
        // Every entry with a matching path is removed. If none matched, nothing is saved and no
        // message shows.
        if (list.Videos.RemoveAll(v => SamePath(v.Path, path)) == 0) return;
        list.MainIndex -= before;
        // A main index that no longer points inside the list is reset to -1.
        if (list.MainIndex >= list.Videos.Count) list.MainIndex = -1;
        SaveData();
        WritePlaylistFile(list);
        RebuildListsNode();
        ShowMessage($"Took “{Path.GetFileName(path)}” out of “{list.Name}” (the file is not touched).");
    }

    // --- Dropping ----------------------------------------------------------------------------

    /// <summary>Where a drag is pointing: the playlist it is over, or <c>onRoot</c> when it is over
    /// the playlists root itself, which offers a NEW playlist.</summary>
    private (SavedList list, bool onRoot, TreeViewItem item)
        PlaylistAt(System.Windows.DragEventArgs e) => PlaylistAt(e.OriginalSource as DependencyObject);

    /// <summary>
    /// Walks upward through the tree containers from the nearest item above the source. The first
    /// playlist node found wins, so dropping on a child row counts as its playlist. Reaching the
    /// root yields `onRoot`, and anything outside the tree yields all-empty.
    /// </summary>
    private (SavedList list, bool onRoot, TreeViewItem item) PlaylistAt(DependencyObject source)
    {
        for (TreeViewItem item = FindAncestor<TreeViewItem>(source);
             item != null;
             item = ItemsControl.ItemsControlFromItemContainer(item) as TreeViewItem)
        {
            if (item.Tag is ListNode node) return (node.List, false, item);
            if (item == _listsRoot) return (null, true, item);
        }
        return (null, false, null);
    }

    /// <summary>
    /// A drag that carries no files gives null here, which `MediaOnly` turns into an empty list.
    /// </summary>
    private static List<string> DroppedMedia(System.Windows.DragEventArgs e) =>
        MediaOnly(e.Data.GetData(DataFormats.FileDrop) as string[]);

    /// <summary>
    /// A null array gives an empty list. Folders drop out because `File.Exists` is false for
    /// directories, and only files that `IsMediaFile` accepts remain.
    /// </summary>
    private static List<string> MediaOnly(string[] paths) =>
        paths?.Where(p => File.Exists(p) && IsMediaFile(p)).ToList() ?? new();

    private void Tree_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        (SavedList list, bool onRoot, TreeViewItem item) = PlaylistAt(e);
        // A drop is offered only over a playlist or the root, and only when at least one media
        // file is being dragged.
        bool ok = (list != null || onRoot) && DroppedMedia(e).Count > 0;
        e.Effects = ok ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        // Marked handled so other handlers don't replace the chosen effect.
        e.Handled = true;
        Highlight(ok ? item : null);
    }

    private void Tree_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        Highlight(null);
    }

    private void Tree_Drop(object sender, System.Windows.DragEventArgs e)
    {
        Highlight(null);
        // The event is marked handled only when the drop was used.
        if (DropOnto(e.OriginalSource as DependencyObject, e.Data.GetData(DataFormats.FileDrop) as string[]))
            e.Handled = true;
    }

    /// <summary>Add dropped media to the playlist under <paramref name="target"/>, or make a new playlist
    /// when it is the playlists root.</summary>
    private bool DropOnto(DependencyObject target, string[] paths)
    {
        (SavedList list, bool onRoot, _) = PlaylistAt(target);
        List<string> files = MediaOnly(paths);
        // Non-media drops, and drops outside any playlist or the root, are refused.
        if (files.Count == 0 || (list == null && !onRoot)) return false;
        if (list != null)
            AddToPlaylist(list, files);
        else
            Dispatcher.BeginInvoke(() => AddToNewPlaylist(files));
        return true;
    }

    /// <summary>
    /// Does nothing when the same item is passed again. `ClearValue` removes the local background,
    /// so the previous item's styled background returns.
    /// </summary>
    private void Highlight(TreeViewItem item)
    {
        if (item == _dropHighlight) return;
        if (_dropHighlight != null) _dropHighlight.ClearValue(BackgroundProperty);
        _dropHighlight = item;
        if (item != null)
            item.Background = new System.Windows.Media.SolidColorBrush(
                                  System.Windows.Media.Color.FromArgb(0x60, 0x3a, 0x9b, 0xf5));
    }

    private void HookRecordExtras()
    {
        // Runs once only. Inserting `_recordMeter` a second time would fail because it already has
        // a parent, and the Tick handler would be attached twice.
        if (_extrasHooked) return;
        _extrasHooked = true;
        // The meter sits just after the recording text.
        if (RecordText.Parent is Panel strip)
            strip.Children.Insert(strip.Children.IndexOf(RecordText) + 1, _recordMeter);
        _meterTimer.Tick += (_, _) =>
        {
            // The timer stops itself once no recorder is left.
            if (_recorder is not { } rec) { _meterTimer.Stop(); return; }
            float left, right;
            if (rec.Paused) { left = -1f; right = -1f; }   // nothing is being recorded — read as a gap
            else (left, right) = rec.TakeLevels();
            _recordMeter.Set(left, right);
            // The same levels go to the region windows when they exist.
            _regionWindows?.SetLevels(left, right);
        };
    }

    /// <summary>
    /// `region` is true for a screen-region recording and false for a video-area recording. It
    /// decides which highlight host is used and which webcam hint is shown.
    /// </summary>
    private void StartRecordExtras(bool region)
    {
        HookRecordExtras();
        _recordMeter.Visibility = Visibility.Visible;
        _meterTimer.Start();
        if (_data.RecordClicks || _data.RecordHalo)
        {
            try
            {
                // If creating the highlighter fails, the error is logged and the recording goes on
                // without highlights.
                IHighlightHost host = region ? new ScreenHighlightHost() : new CanvasHighlightHost(OverlayCanvas);
                _highlighter = new ClickHighlighter(host, _data.RecordClicks, _data.RecordHalo);
            }
            catch (Exception ex) { App.Log("Highlight failed: " + ex.Message); }
        }
        // The webcam shows the whole region recording; on a video-area recording it is only in the
        // recording if it is in the video area itself.
        if (_webcam != null && _webcamInArea == region)
            ShowMessage(region
                ? "The webcam is inside the main window — to record it in a region, right-click it and untick “In the video area”, then drag it onto the region."
                : "The floating webcam isn't part of a video-area recording — right-click it and tick “In the video area”.");
    }

    /// <summary>
    /// The Tick hook and the meter's place in the strip stay, because `HookRecordExtras` attaches
    /// them only once.
    /// </summary>
    private void StopRecordExtras()
    {
        _meterTimer.Stop();
        _recordMeter.Visibility = Visibility.Collapsed;
        _highlighter?.Dispose();
        _highlighter = null;
    }

    /// <summary>Stops the recording once it has been running for as long as it was asked to, so nobody
    /// has to be at it.</summary>
    private void CheckStopAfter(ScreenRecorder rec)
    {
        // The setting is in minutes. 0 gives a limit of 0 and returns, meaning never stop. 90
        // gives 5400 s, so the first call at 5400 s or later stops the recording.
        double limit = _data.RecordStopAfter * 60;
        if (limit <= 0 || rec.Elapsed.TotalSeconds < limit) return;
        StopRecordingAsync(true, false, false);
        // 1 reads "1 minute" and 90 reads "90 minutes".
        ShowMessage($"Recording stopped after {_data.RecordStopAfter} minute{(_data.RecordStopAfter == 1 ? "" : "s")}, as set.");
    }

    private void AddRecordExtrasMenu(ContextMenu menu)
    {
        menu.Items.Add(new Separator());
        // In these lambdas `on` is the new checked value, stored and saved at once.
        menu.Items.Add(CheckItem("Show clicks (rings where you click)", _data.RecordClicks,
                                 on => { _data.RecordClicks = on; SaveData(); }));
        menu.Items.Add(CheckItem("Highlight the mouse pointer", _data.RecordHalo,
                                 on => { _data.RecordHalo = on; SaveData(); }));
        menu.Items.Add(CheckItem("Minimize calvaVex while recording a region", _data.RecordMinimize,
                                 on => { _data.RecordMinimize = on; SaveData(); }));
        menu.Items.Add(WebcamMenu());
        // 0 reads as "Don't…", values of 60 or more use whole hours by integer division (120 gives
        // "2 hours"), and anything lower shows minutes.
        menu.Items.Add(ChoiceMenu("Stop automatically after", StopAfterChoices.Select(m => (m,
            m == 0 ? "Don't — I'll stop it" : m >= 60 ? $"{m / 60} hour{(m == 60 ? "" : "s")}"
            : $"{m} minute{(m == 1 ? "" : "s")}")).ToArray(), _data.RecordStopAfter,
            value => _data.RecordStopAfter = value));
        // While a start is scheduled, the menu offers to cancel it and shows its time instead of
        // offering a new one.
        menu.Items.Add(_schedule != null
            ? ActionItem($"Cancel the recording set for {_schedule.At:HH:mm}", CancelSchedule, keepOpen: true)
            : ActionItem("Start a recording at a set time…", ScheduleRecording, keepOpen: true));
    }

    /// <summary>Get the window out of the way while recording, when that is asked for.</summary>
    private void MinimizeForRecording()
    {
        // Skipped when the option is off or the window is already minimized. `??=` keeps the first
        // saved state until `RestoreAfterRecording` clears it.
        if (!_data.RecordMinimize || WindowState == WindowState.Minimized) return;
        _stateBeforeRecording ??= WindowState;
        WindowState = WindowState.Minimized;
        App.Log("Recording: minimized");
    }

    private void RestoreAfterRecording()
    {
        // Does nothing unless `MinimizeForRecording` saved a state. Clearing it first makes a
        // second call a no-op. A window the user restored meanwhile is left in its state, but it
        // is still activated.
        if (_stateBeforeRecording is not { } before) return;
        _stateBeforeRecording = null;
        if (WindowState == WindowState.Minimized) WindowState = before;
        Activate();
        App.Log("Recording: restored");
    }

    private void CancelSchedule()
    {
        // The timer is stopped before the schedule is dropped, so the start can no longer fire.
        _schedule?.Timer.Stop();
        _schedule = null;
        UpdateStatus();
    }

    /// <summary>
    /// Check states are read when the submenu is built; a fresh copy is built for each context
    /// menu.
    /// </summary>
    private MenuItem WebcamMenu()
    {
        MenuItem sub = new() { Header = "Webcam" };
        sub.Items.Add(CheckItem("Show my webcam", _webcam != null, on =>
        {
            if (on) ShowWebcamAsync();
            else HideWebcam();
        }));
        sub.Items.Add(new Separator());
        sub.Items.Add(CheckItem("In the video area (for video-area recordings)", _data.WebcamInArea,
                                on => { _data.WebcamInArea = on; SaveData(); if (_webcam != null) PlaceWebcam(); }));
        sub.Items.Add(CheckItem("Round", _data.WebcamRound, on =>
        { _data.WebcamRound = on; SaveData(); if (_webcamView is not null) _webcamView.Round = on; }));
        sub.Items.Add(CheckItem("Mirror (like a mirror)", _data.WebcamMirror, on =>
        { _data.WebcamMirror = on; SaveData(); if (_webcamView is not null) _webcamView.Mirror = on; }));
        MenuItem cams = new() { Header = "Camera" };
        cams.Items.Add(new MenuItem { Header = "Looking…", IsEnabled = false });
        // Cameras are looked up only when the submenu opens, and on every opening. "Looking…"
        // shows until the search returns.
        cams.SubmenuOpened += async (_, _) =>
        {
            var found = await WebcamFeed.CamerasAsync();
            cams.Items.Clear();
            if (found.Count == 0) cams.Items.Add(new MenuItem { Header = "No camera found", IsEnabled = false });
            foreach ((string id, string name) in found)
            {
                // When no camera has been chosen, the first one found is shown as ticked.
                cams.Items.Add(CheckItem(name, id == _data.WebcamId || (_data.WebcamId == null && found[0].Item1 == id), picked =>
                {
                    _data.WebcamId = id;
                    SaveData();
                    // A new choice while the webcam is showing restarts the feed with the new
                    // camera.
                    if (_webcam != null) { HideWebcam(); ShowWebcamAsync(); }
                }));
            }
        };
        sub.Items.Add(cams);
        sub.Items.Add(new MenuItem { Header = "Drag it to move it; the mouse wheel changes its size.", IsEnabled = false });
        return sub;
    }

    /// <summary>Show the webcam — floating on top of other windows, or inside the video area when that
    /// is chosen, where it can be part of a video-area recording — and start its feed.</summary>
    internal async Task ShowWebcamAsync()
    {
        // Only one feed at a time; a second call while one exists does nothing.
        if (_webcam != null) return;
        _webcamView = new() { Round = _data.WebcamRound, Mirror = _data.WebcamMirror };
        _webcamView.MouseRightButtonUp += (_, e) =>
        {
            // The settings menu's items are moved into a context menu of their own.
            MenuItem sub = WebcamMenu();
            ContextMenu m = new();
            // Each item is taken out of `sub` before being added to `m`, since an item can have
            // only one parent. `ToList` snapshots the items so removing them doesn't break the
            // loop.
            foreach (object i in sub.Items.Cast<object>().ToList())
            {
                sub.Items.Remove(i);
                m.Items.Add(i);
            }
            m.Items.Add(new Separator());
            m.Items.Add(ActionItem("Hide the webcam", HideWebcam, keepOpen: true));
            m.IsOpen = true;
            e.Handled = true;
        };
        _webcam = new WebcamFeed();
        // `?.` because `HideWebcam` can null the view while frames are still arriving.
        _webcam.NewBitmap += bitmap => _webcamView?.Show(bitmap);
        // The view is placed before the feed starts, so a start failure can be shown inside it.
        PlaceWebcam();
        try { await _webcam.StartAsync(_data.WebcamId); }
        catch (Exception ex)
        {
            App.Log("Webcam: " + ex);
            _webcamView?.Message(ex.Message);
            ShowMessage("Webcam: " + ex.Message);
        }
    }

    internal void HideWebcam()
    {
        // The feed is disposed before the view is removed, so no new frame reaches a view on its
        // way out.
        _webcam?.Dispose();
        _webcam = null;
        RemoveWebcamView();
        _webcamView = null;
    }

    /// <summary>Take the feed's panel out of whichever window holds it.</summary>
    private void RemoveWebcamView()
    {
        if (_webcamView is null) return;
        (_webcamView.Parent as Panel)?.Children.Remove(_webcamView);
        if (_webcamWindow is not null)
        {
            _webcamWindow.Content = null;
            _webcamWindow.Close();
            _webcamWindow = null;
        }
    }

    private void PlaceWebcam()
    {
        if (_webcamView is null) return;
        // The view is detached first, because it can't be added to a new parent while still held
        // by the old one.
        RemoveWebcamView();
        // A view placed before still has that place's handlers; only this place's are added back.
        _webcamView.MouseLeftButtonDown -= AreaWebcam_Down;
        _webcamView.MouseLeftButtonDown -= FloatingWebcam_Down;
        _webcamView.MouseWheel -= Webcam_Wheel;
        // The size is kept between 100 and 700. For example, 80 becomes 100, and a 400 view is
        // 400×400 when round or 400×300 otherwise.
        double s = Math.Clamp(_data.WebcamSize, 100, 700);
        _webcamView.Width = s;
        _webcamView.Height = _data.WebcamRound ? s : s * 3 / 4;   // 4:3
        _webcamInArea = _data.WebcamInArea;
        if (_webcamInArea)
        {
            OverlayCanvas.Children.Add(_webcamView);
            // The spot is a fraction of the free room, defaulting to near the bottom right. A
            // 1000×600 canvas with a 400×300 view gives left 600×0.97 = 582 and top 300×0.95 =
            // 285. `Max(0)` keeps a view larger than the canvas at its edge.
            double[] areaSpot = _data.WebcamAreaSpot ?? new[] { 0.97, 0.95 };
            void Place()
            {
                Canvas.SetLeft(_webcamView, Math.Max(0, (OverlayCanvas.ActualWidth - _webcamView.Width) * areaSpot[0]));
                Canvas.SetTop(_webcamView, Math.Max(0, (OverlayCanvas.ActualHeight - _webcamView.Height) * areaSpot[1]));
            }
            Place();
            _webcamView.MouseLeftButtonDown += AreaWebcam_Down;
            _webcamView.MouseWheel += Webcam_Wheel;
            return;
        }
        // A borderless, transparent, always-on-top window that doesn't take focus or show in the
        // taskbar, sized to fit the view.
        _webcamWindow = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = _webcamView,
            Title = "Webcam",
            ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        System.Windows.Rect work = SystemParameters.WorkArea;
        double[] spot = _data.WebcamWindowSpot;
        // A saved spot is used only when both values are present and above -5000. Otherwise the
        // view sits 30 px inside the work area's bottom right: right edge 1920 with width 400
        // gives 1490.
        _webcamWindow.Left = spot is { Length: 2 } && spot[0] > -5000 ? spot[0] : work.Right - _webcamView.Width - 30;
        _webcamWindow.Top = spot is { Length: 2 } && spot[1] > -5000 ? spot[1] : work.Bottom - _webcamView.Height - 30;
        // Dragging the view moves the whole floating window.
        _webcamView.MouseLeftButtonDown += FloatingWebcam_Down;
        _webcamView.MouseWheel += Webcam_Wheel;
        // Remember where the floating window was left, and forget a window that has gone.
        var window = _webcamWindow;
        window.Closed += (_, _) =>
        {
            _data.WebcamWindowSpot = new[] { window.Left, window.Top };
            if (_webcamWindow == window) _webcamWindow = null;
        };
        _webcamWindow.Show();
    }

    /// <summary>Dragging the floating camera moves its window.</summary>
    private void FloatingWebcam_Down(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws when the button is already up again.
        try { _webcamWindow?.DragMove(); } catch (InvalidOperationException) { }
        e.Handled = true;
    }

    /// <summary>Dragging the camera INSIDE the video area — only the feed itself, so everything else
    /// still receives its own clicks.</summary>
    private void AreaWebcam_Down(object sender, MouseButtonEventArgs e)
    {
        // Only an in-area view, placed on a Canvas, is dragged this way.
        if (_webcamView is not { Parent: Canvas parent }) return;
        // The grab offset keeps the same point of the view under the pointer throughout the drag.
        _webcamGrab = e.GetPosition(_webcamView);
        // Mouse capture keeps moves arriving even when the pointer outruns the view.
        _webcamView.CaptureMouse();
        void Move(object s, MouseEventArgs me)
        {
            Point p = me.GetPosition(parent);
            // Kept inside the video area, so the camera can't be dragged out of the recording.
            double left = Math.Clamp(p.X - _webcamGrab.X, 0, Math.Max(0, parent.ActualWidth - _webcamView.ActualWidth));
            double top = Math.Clamp(p.Y - _webcamGrab.Y, 0, Math.Max(0, parent.ActualHeight - _webcamView.ActualHeight));
            Canvas.SetLeft(_webcamView, left);
            Canvas.SetTop(_webcamView, top);
            // Stored as a fraction of the free room so the spot survives resizing. `Max(1)` avoids
            // dividing by zero when the view fills the canvas. A 1000-wide canvas with a 400 view
            // gives roomX 600, so left 300 is stored as 0.5.
            double roomX = Math.Max(1, parent.ActualWidth - _webcamView.ActualWidth);
            double roomY = Math.Max(1, parent.ActualHeight - _webcamView.ActualHeight);
            _data.WebcamAreaSpot = new[] { left / roomX, top / roomY };
        }
        void Up(object s, MouseButtonEventArgs me)
        {
            // Both local handlers are removed so they don't pile up across drags, and the settings
            // are saved once on release rather than on every move.
            _webcamView.MouseMove -= Move;
            _webcamView.MouseLeftButtonUp -= Up;
            _webcamView.ReleaseMouseCapture();
            SaveData();
        }
        _webcamView.MouseMove += Move;
        _webcamView.MouseLeftButtonUp += Up;
        e.Handled = true;
    }

    /// <summary>Wheel up makes the camera bigger; the other way smaller.</summary>
    private void Webcam_Wheel(object sender, MouseWheelEventArgs e)
    {
        // Each notch scales by 10%: 200 becomes 220 or 180, always kept between 100 and 700.
        _data.WebcamSize = Math.Clamp(_data.WebcamSize * (e.Delta > 0 ? 1.1 : 0.9), 100, 700);
        if (_webcamView is not null)
        {
            _webcamView.Width = _data.WebcamSize;
            _webcamView.Height = _data.WebcamRound ? _data.WebcamSize : _data.WebcamSize * 3 / 4;
        }
        e.Handled = true;
    }

    /// <summary>Keep an area camera at the same relative spot when the video area grows or shrinks.</summary>
    private void OverlayCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => KeepWebcamInArea();

    private void KeepWebcamInArea()
    {
        // Only an in-area view still on this canvas is moved. It uses the same formula as
        // `PlaceWebcam`, with the set `Width` and `Height`.
        if (_webcamView is null || !_webcamInArea || !ReferenceEquals(_webcamView.Parent, OverlayCanvas)) return;
        double[] spot = _data.WebcamAreaSpot ?? new[] { 0.97, 0.95 };
        Canvas.SetLeft(_webcamView, Math.Max(0, (OverlayCanvas.ActualWidth - _webcamView.Width) * spot[0]));
        Canvas.SetTop(_webcamView, Math.Max(0, (OverlayCanvas.ActualHeight - _webcamView.Height) * spot[1]));
    }

    /// <summary>Something is being recorded.</summary>
    public bool IsRecording => _recorder != null;

    /// <summary>
    /// `Folders.Recordings` is used when no folder of the user's own is set.
    /// </summary>
    internal static string DefaultRecordFolder => Folders.Recordings;

    /// <summary>The current folder when it exists; otherwise the first older one that does, so earlier
    /// recordings are not left behind; otherwise the current one.</summary>
    internal static string KeepOldName(string current, params string[] older)
    {
        // If `current` is missing but the older names `a` and `b` are given and only `b` exists,
        // `b` is returned. When none exist, `current` is returned.
        if (Directory.Exists(current)) return current;
        return older.FirstOrDefault(Directory.Exists) ?? current;
    }

    /// <summary>Where recordings are saved: the user's chosen folder, or the default recordings folder
    /// when none is set.</summary>
    private string RecordFolder => !string.IsNullOrWhiteSpace(_data.RecordFolder) ? _data.RecordFolder : DefaultRecordFolder;

}
