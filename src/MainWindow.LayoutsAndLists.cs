/*
 * Turns the stored settings in _data into settings-window options, each with a callback that
 * writes the setting, saves it and pushes it to the open panels. Docked panels are tiled by
 * ApplyLayout, which rotates the featured panel to the front so it gets the first computed
 * rectangle. ApplyFeatureAudio mutes every other panel while keeping each panel's earlier mute
 * state in _muteBeforeFeature, so that state can be restored later. Group commands such as play,
 * mute, restart and sync loop over _panels. Named lists are captured from the live panels by
 * CaptureCurrent, kept in _data.Lists and rebuilt into panels by OpenList, and each list change is
 * followed by SaveData and RebuildListsNode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CalvaVex;

public partial class MainWindow : Window
{
    /// <summary>
    /// This is an iterator, so the device list and current values are read fresh each time the
    /// sequence is enumerated. The first string of each option is its group: PLAYING, STARTING,
    /// LIBRARY or LOOK.
    /// </summary>
    internal IEnumerable<SettingsWindow.Option> GeneralOptions()
    {
        // PlayNext is checked before Loop, so the option shows "next" if both flags are set. The
        // callback passes at most one true flag, and "stop" passes both as false.
        yield return Choice("PLAYING", "When a video ends", "",
            new (string, string)[] { ("loop", "Play it again (loop)"), ("next", "Play the next video in its folder"), ("stop", "Stop") },
            _data.PlayNext ? "next" : _data.Loop ? "loop" : "stop",
            v => SetEndAction(v == "loop", v == "next"));

        var devices = new List<(string, string)>();
        // Listing devices may throw. The error is logged and the option is still offered, holding
        // at least the current device.
        try
        {
            // An empty Id stands for the system default output and gets a fixed label instead of
            // the device's own name.
            devices.AddRange(AudioDevices.List().Select(d => (d.Id, d.Id == "" ? "Windows default" : d.Name)));
        }
        catch (Exception ex)
        {
            App.Log("Sound devices: " + ex.Message);
        }
        string device = VideoPanel.AudioDeviceId ?? "";
        // A saved device that is not in the list, for example one that was unplugged, is appended
        // so the current value still has a matching entry.
        if (devices.All(d => d.Item1 != device))
            devices.Add((device, device == "" ? "Windows default" : "The device chosen before (not connected)"));
        // The callback looks up the label for the chosen id in this same list, so the confirmation
        // message shows the name the user saw.
        yield return Choice("PLAYING", "Sound output", "", devices.ToArray(), device,
            v => SetAudioDevice(v, devices.First(d => d.Item1 == v).Item2));

        yield return Toggle("PLAYING", "Auto-hide video controls", "The bars on a video show only while the mouse is over it", _data.AutoHideControls, SetAutoHide);
        yield return Toggle("PLAYING", "Mute the others in Feature and Filmstrip", "In those layouts only the main video is heard", _data.FeatureMuteOthers, SetMuteOthers);
        yield return Toggle("STARTING", "Open what was open last time", "", _data.ResumeLastSession, on =>
        {
            _data.ResumeLastSession = on;
            SaveData();
        });
        // ResumePaused is read by OpenList when it restores with resumed set. It makes the
        // restored videos open without starting playback.
        yield return Toggle("STARTING", "…but paused", "The videos wait where you left them until you press play", _data.ResumePaused, on =>
        {
            _data.ResumePaused = on;
            SaveData();
        });
        yield return Toggle("STARTING", "Check for updates once a day", "", _data.UpdateCheck, on =>
        {
            _data.UpdateCheck = on;
            SaveData();
        });

        // Library options save and then redraw the tree so the new sort or filter shows at once. A
        // null stored value falls back to the first choice.
        yield return Choice("LIBRARY", "Sort files by", "",
            new (string, string)[] { ("Name", "Name"), ("Newest", "Newest first"), ("Oldest", "Oldest first"), ("Largest", "Largest first"), ("Smallest", "Smallest first"), ("Type", "Videos, then pictures") },
            _data.LibrarySort ?? "Name", v =>
            {
                _data.LibrarySort = v;
                SaveData();
                RefreshTree();
            });
        yield return Choice("LIBRARY", "Show", "",
            new (string, string)[] { ("All", "Videos and pictures"), ("Videos", "Videos only"), ("Pictures", "Pictures only") },
            _data.LibraryShow ?? "All", v =>
            {
                _data.LibraryShow = v;
                SaveData();
                RefreshTree();
            });
        // The choices are the preset counts plus the current MaxRecent, with duplicates removed
        // and sorted, so a custom count still appears. For example, presets 10, 20, 50 with
        // MaxRecent 15 give 10, 15, 20, 50. The value is the count as text and is parsed back in
        // the callback.
        yield return Choice("LIBRARY", "Recent list", "Right-click Recent in the library to clear it",
            RecentChoices.Append(MaxRecent).Distinct().Order().Select(n => (n.ToString(), $"The last {n}")).ToArray(),
            MaxRecent.ToString(), v => SetRecentCount(int.Parse(v)));

        yield return Choice("LOOK", "Colours", "",
            new (string, string)[] { ("Dark", "Dark"), ("Light", "Light"), ("System", "Same as Windows") },
            _data.Theme, v =>
            {
                _data.Theme = v;
                ApplyTheme(v);
                SaveData();
            });
    }

    private void About_Click(object sender, RoutedEventArgs e) => ShowAbout();

    /// <summary>
    /// Only one About window is shown at a time; if one is already owned by this window, it is
    /// brought forward instead.
    /// </summary>
    internal void ShowAbout()
    {
        var existing = OwnedWindows.OfType<AboutWindow>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }
        new AboutWindow(this).Show();
    }

    /// <summary>
    /// Builds a checkable item for each device and checks the one whose Id equals the current id.
    /// When no device was chosen, the current id is empty, so the default entry is the one checked.
    /// </summary>
    private MenuItem BuildSoundMenu()
    {
        var menu = new MenuItem { Header = "Sound output" };
        try
        {
            string current = VideoPanel.AudioDeviceId ?? "";
            foreach (var device in AudioDevices.List())
            {
                string name = device.Id == "" ? "Windows default" : device.Name;
                var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = device.Id == current };
                // Each handler passes its own device's id together with the label shown in the
                // menu.
                item.Click += (_, _) => SetAudioDevice(device.Id, name);
                menu.Items.Add(item);
            }
        }
        catch (Exception ex)
        {
            // If listing fails, the menu holds one disabled item with the error text instead of
            // throwing.
            menu.Items.Add(new MenuItem { Header = "Couldn't list devices: " + ex.Message, IsEnabled = false });
        }
        return menu;
    }

    private void ToolbarScroller_ScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateToolbarArrows();

    /// <summary>
    /// The one-pixel margins stop the arrows from showing at rounding-level overflow or offsets.
    /// For example, with ScrollableWidth 300, offset 0 shows only the right arrow, and offset 300
    /// shows only the left one.
    /// </summary>
    private void UpdateToolbarArrows()
    {
        bool scrollable = ToolbarScroller.ScrollableWidth > 1;
        ToolbarScrollLeft.Visibility = scrollable && ToolbarScroller.HorizontalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
        ToolbarScrollRight.Visibility = scrollable && ToolbarScroller.HorizontalOffset < ToolbarScroller.ScrollableWidth - 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each click moves 200 units. ScrollViewer clamps the offset, so clicking near either end
    /// stops at that end.
    /// </summary>
    private void ToolbarScrollLeft_Click(object sender, RoutedEventArgs e) =>
        ToolbarScroller.ScrollToHorizontalOffset(ToolbarScroller.HorizontalOffset - 200);

    private void ToolbarScrollRight_Click(object sender, RoutedEventArgs e) =>
        ToolbarScroller.ScrollToHorizontalOffset(ToolbarScroller.HorizontalOffset + 200);

    /// <summary>
    /// Turns the vertical wheel into horizontal scrolling at half speed: one notch up (Delta 120)
    /// moves 60 units left. Marking the event handled keeps the wheel from reaching a parent. When
    /// nothing overflows, the event is left alone.
    /// </summary>
    private void ToolbarScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (ToolbarScroller.ScrollableWidth <= 1) return;
        ToolbarScroller.ScrollToHorizontalOffset(ToolbarScroller.HorizontalOffset - e.Delta / 2.0);
        e.Handled = true;
    }

    /// <summary>
    /// Decides which docked panel takes the main spot before laying out. Layouts without a main
    /// spot skip straight to ApplyLayout.
    /// </summary>
    private void SelectLayout(LayoutKind kind)
    {
        var docked = Docked;
        if (Layouts.HasMain(kind) && docked.Count > 0)
        {
            if (_layout == kind && _featured != null && docked.Contains(_featured))
            {
                // Choosing the same layout again moves the main spot to the next video.
                _featured = docked[(docked.IndexOf(_featured) + 1) % docked.Count];
            }
            else if (!(_layout is LayoutKind previous && Layouts.HasMain(previous) && _featured != null && docked.Contains(_featured)))
            {
                // This runs when coming from a layout without a main spot, or when the featured
                // panel is no longer docked. The active panel is featured unless it is popped out;
                // otherwise the first docked panel is used. If the previous layout had a main spot
                // and its featured panel is still docked, that panel is kept.
                var active = _active;
                _featured = active != null && !active.IsPoppedOut ? active : docked[0];
            }
            Activate(_featured, true);
        }
        ApplyLayout(kind);
    }

    /// <summary>
    /// Stores the layout first, because ApplyFeatureAudio and CaptureCurrent read _layout.
    /// </summary>
    private void ApplyLayout(LayoutKind kind)
    {
        _layout = kind;
        var docked = Docked;
        if (Layouts.HasMain(kind) && docked.Count > 0)
        {
            // Fallback for when no main was chosen. Because this checks membership in docked, a
            // popped-out active panel is never featured here.
            if (_featured == null || !docked.Contains(_featured))
            {
                var active = _active;
                _featured = active != null && docked.Contains(active) ? active : docked[0];
            }
            // Rotates the list so the featured panel comes first. For example, docked [A,B,C,D]
            // with C featured gives start 2 and [C,D,A,B], so C receives the first rectangle.
            int start = docked.IndexOf(_featured);
            docked = docked.Skip(start).Concat(docked.Take(start)).ToList();
        }
        var rects = Layouts.Compute(kind, docked.Count, new Size(VideoCanvas.ActualWidth, VideoCanvas.ActualHeight));
        for (int i = 0; i < rects.Count; i++)
        {
            // Clears any maximized state so the new bounds take effect.
            docked[i].ClearMaximized();
            docked[i].SetBounds(rects[i]);
            // In Cascade, each panel is raised in list order so later ones sit on top, and then
            // the active panel is raised above them all.
            if (kind == LayoutKind.Cascade)
                Panel.SetZIndex(docked[i], ++_zCounter);
        }
        if (kind == LayoutKind.Cascade && _active != null)
            Panel.SetZIndex(_active, ++_zCounter);
        // The featured panel may have changed, so the solo panel is refitted and the feature
        // muting is applied again.
        FitSoloPanel();
        ApplyFeatureAudio();
        UpdateStatus();
    }

    private void SetMuteOthers(bool on)
    {
        _data.FeatureMuteOthers = on;
        SaveData();
        ApplyFeatureAudio();
        // A warning is given because ApplyFeatureAudio changes nothing outside a layout with a
        // main spot.
        if (on && !(_layout is LayoutKind kind && Layouts.HasMain(kind)))
            ShowMessage("Mute others takes effect in the Feature and Filmstrip layouts.");
    }

    private void ApplyFeatureAudio()
    {
        // Forced muting needs the option turned on, a layout with a main spot, and a featured
        // panel.
        bool muteOthers = _data.FeatureMuteOthers && _layout is LayoutKind kind && Layouts.HasMain(kind) && _featured != null;
        if (muteOthers)
        {
            foreach (var panel in _panels)
            {
                // A panel's own state is recorded only the first time, so repeated calls keep the
                // state it had before forcing, not the forced one. Setters run only when the value
                // actually changes.
                if (!_muteBeforeFeature.ContainsKey(panel))
                    _muteBeforeFeature[panel] = panel.IsMuted;
                bool mute = panel != _featured;
                if (panel.IsMuted != mute)
                    panel.IsMuted = mute;
            }
        }
        else if (_muteBeforeFeature.Count > 0)
        {
            // Once forcing ends, the recorded states are restored for panels that are still open,
            // and the record is emptied so the next forcing starts fresh.
            foreach (var (panel, wasMuted) in _muteBeforeFeature)
            {
                if (_panels.Contains(panel) && panel.IsMuted != wasMuted)
                    panel.IsMuted = wasMuted;
            }
            _muteBeforeFeature.Clear();
        }
    }

    private void VideoCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Maximized panels are collected before ApplyLayout, because ApplyLayout clears the
        // maximized state.
        var maximized = Docked.Where(p => p.IsMaximized).ToList();
        if (_layout is LayoutKind kind)
            ApplyLayout(kind);
        var area = new Size(VideoCanvas.ActualWidth, VideoCanvas.ActualHeight);
        // Each panel is maximized again to fill the new area, given its laid-out bounds when a
        // layout is active and null otherwise, and raised. The solo panel is skipped because
        // FitSoloPanel sizes it.
        foreach (var panel in maximized)
        {
            if (panel == _soloPanel) continue;
            panel.FillArea(area, _layout.HasValue ? panel.Bounds : (Rect?)null);
            Panel.SetZIndex(panel, ++_zCounter);
        }
        FitSoloPanel();
    }

    private void PlayAll_Click(object sender, RoutedEventArgs e) => TogglePlayAll();

    /// <summary>
    /// If any panel is playing, this stops all of them; otherwise it starts all of them.
    /// </summary>
    private void TogglePlayAll() => SetAllPlaying(!_panels.Any(p => p.IsPlaying));

    private void UpdatePlayAllButton()
    {
        bool anyPlaying = _panels.Any(p => p.IsPlaying);
        PlayAllIcon.Text = anyPlaying ? "\uE769" : "\uE768";
        PlayAllText.Text = anyPlaying ? "Stop All" : "Play All";
        // The button is disabled when no panels are open.
        PlayAllButton.IsEnabled = _panels.Count > 0;
    }

    private void MuteAll_Click(object sender, RoutedEventArgs e)
    {
        bool mute = MuteAllToggle.IsChecked == true;
        // The recorded pre-feature states are dropped, so a later restore in ApplyFeatureAudio
        // cannot undo this explicit choice.
        _muteBeforeFeature.Clear();
        foreach (var panel in _panels)
            panel.IsMuted = mute;
    }

    private void RestartAll()
    {
        foreach (var panel in _panels)
            panel.Restart();
        UpdatePlayAllButton();
        // The message is shown only when there was something to restart.
        if (_panels.Count > 0)
            ShowMessage("Restarted all videos together.");
    }

    private void SyncToSelected(bool includeSpeed)
    {
        // The active panel is the source. Nothing happens when no panel is selected.
        var source = _active;
        if (source == null) return;
        double position = source.PositionSeconds;
        foreach (var panel in _panels)
        {
            if (panel == source) continue;
            // Speed is copied before seeking, and each other panel then follows the source's play
            // or pause state.
            if (includeSpeed)
                panel.Speed = source.Speed;
            panel.SeekTo(position);
            if (source.IsPlaying) panel.Play();
            else panel.Pause();
        }
        UpdatePlayAllButton();
        // The count is all panels minus the source; for example, 4 open panels give "Synced 3
        // video(s)".
        ShowMessage($"Synced {_panels.Count - 1} video(s) to {Path.GetFileName(source.FilePath)}"
                    + (includeSpeed ? " at " + VideoPanel.FormatSpeed(source.Speed) : ""));
    }

    private void SetLoop(bool on)
    {
        _data.Loop = on;
        SaveData();
        // The flag is stored for future panels and pushed to every open panel.
        foreach (var panel in _panels)
            panel.Loop = on;
    }

    private void SetAutoHide(bool on)
    {
        _data.AutoHideControls = on;
        SaveData();
        foreach (var panel in _panels)
            panel.AutoHideControls = on;
        // Layouts.Chrome becomes 4 when controls auto-hide and 62 otherwise. The current layout is
        // applied again so the tiles are recomputed with the new value.
        Layouts.Chrome = on ? 4 : 62;
        if (_layout is LayoutKind kind)
            ApplyLayout(kind);
    }

    private void SetAudioDevice(string id, string name)
    {
        // An empty id is stored as null on the shared VideoPanel setting. Every open panel then
        // re-applies the device; the name is used only for the message.
        VideoPanel.AudioDeviceId = id == "" ? null : id;
        _data.AudioDeviceId = VideoPanel.AudioDeviceId;
        SaveData();
        foreach (var panel in _panels)
            panel.ApplyAudioDevice();
        ShowMessage("Sound now plays through: " + name);
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

    private void ToggleFullScreen()
    {
        // On entry, the current window state is kept for restoring later, and the toolbar, status
        // bar and side panes are hidden.
        if (!_fullScreen)
        {
            _fullScreen = true;
            _preFullScreenState = WindowState;
            ToolbarBorder.Visibility = Visibility.Collapsed;
            StatusBarBorder.Visibility = Visibility.Collapsed;
            SidePane.Visibility = Visibility.Collapsed;
            OpenPaneTab.Visibility = Visibility.Collapsed;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Re-maximize so the window covers the taskbar once the border is gone.
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;

            // The hint fades in over 200 ms, stays fully shown until 2200 ms, then fades out by
            // 2800 ms.
            var hint = new DoubleAnimationUsingKeyFrames();
            hint.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            hint.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2200))));
            hint.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2800))));
            FullScreenHint.BeginAnimation(OpacityProperty, hint);
        }
        else
        {
            // Leaving full screen ends solo first, then restores the border, resizing and the
            // saved window state. The pane tab is faded only while the library toggle is
            // unchecked.
            EndSolo();
            _fullScreen = false;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = _preFullScreenState;
            ToolbarBorder.Visibility = Visibility.Visible;
            StatusBarBorder.Visibility = Visibility.Visible;
            SidePane.Visibility = LibraryToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (LibraryToggle.IsChecked != true)
                FadeTab(true);
            // Removing the animation with null lets the local Opacity of 0 take effect; otherwise
            // the animated value would override it.
            FullScreenHint.BeginAnimation(OpacityProperty, null);
            FullScreenHint.Opacity = 0;
        }
        // Focus is requested at Input priority so it runs after the window-state and visibility
        // changes have been processed.
        Dispatcher.BeginInvoke(new Func<bool>(() => VideoCanvas.Focus()), DispatcherPriority.Input);
    }

    private void Snapshot_Click(object sender, RoutedEventArgs e)
    {
        if (_active == null)
        {
            ShowMessage("Select a video first, then take a snapshot.");
            return;
        }
        // The result arrives later through OnSnapshotSaved, where a null path means the snapshot
        // failed.
        _active.TakeSnapshot();
    }

    private void OnSnapshotSaved(VideoPanel panel, string path)
    {
        App.Log("Snapshot result: " + (path ?? "FAILED"));
        ShowMessage(path == null ? "Snapshot failed for " + DisplayName(panel.FilePath) : "Snapshot saved: " + path);
    }

    private void OpenSnapshotFolder_Click(object sender, RoutedEventArgs e) => OpenSnapshotFolder();

    private void OpenSnapshotFolder()
    {
        try
        {
            // The folder is created first so the shell can open it even before any snapshot
            // exists. Any error becomes a status message.
            Directory.CreateDirectory(VideoPanel.SnapshotFolder);
            Process.Start(new ProcessStartInfo { FileName = VideoPanel.SnapshotFolder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowMessage("Couldn't open folder: " + ex.Message);
        }
    }

    private void SaveList_Click(object sender, RoutedEventArgs e) => SaveCurrentAsList();

    private void SaveCurrentAsList()
    {
        if (_panels.Count == 0)
        {
            ShowMessage("Open some videos first, then save them as a list.");
            return;
        }
        string name = Prompt.Show(this, "Save List", "Name for this list of videos:", $"List {DateTime.Now:yyyy-MM-dd HH.mm}");
        // A blank or cancelled name aborts without saving.
        if (string.IsNullOrWhiteSpace(name)) return;

        // Names are compared case-insensitively in the current culture. An existing list is
        // replaced only after the user confirms.
        var existing = _data.Lists.FirstOrDefault(l => l.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null)
        {
            if (MessageBox.Show(this, "A list named “" + name + "” already exists. Replace it?", "Save List",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _data.Lists.Remove(existing);
        }
        // The list is added and saved, its playlist file is written, and the tree is rebuilt with
        // the lists node expanded so the new entry is visible.
        var list = CaptureCurrent(name);
        _data.Lists.Add(list);
        SaveData();
        WritePlaylistFile(list);
        RebuildListsNode();
        if (_listsRoot != null)
            _listsRoot.IsExpanded = true;
        ShowMessage($"Saved list “{name}” with {list.Videos.Count} video(s).");
    }

    private SavedList CaptureCurrent(string name)
    {
        var list = new SavedList { Name = name, Saved = DateTime.Now, Layout = _layout };
        // MainIndex is the featured panel's index in _panels, which includes popped-out panels,
        // and -1 when the layout has no main spot.
        list.MainIndex = _featured != null && _layout is LayoutKind kind && Layouts.HasMain(kind)
            ? _panels.IndexOf(_featured)
            : -1;
        // Muted saves the recorded pre-feature state while forced muting is active, so the forcing
        // is not stored in the list. Rotation is kept only for images, and OnTop is false for
        // panels that are not popped out.
        list.Videos = _panels.Select(p =>
        {
            var bounds = p.Bounds;
            return new SavedVideo
            {
                Path = p.FilePath,
                X = bounds.X,
                Y = bounds.Y,
                Width = bounds.Width,
                Height = bounds.Height,
                Volume = p.Volume,
                Muted = _muteBeforeFeature.TryGetValue(p, out bool wasMuted) ? wasMuted : p.IsMuted,
                PositionSeconds = p.PositionSeconds,
                Speed = p.Speed,
                Z = Panel.GetZIndex(p),
                Fill = p.FillFrame,
                Rotation = p.IsImage ? p.Rotation : 0,
                Window = PopRect(p),
                OnTop = p.PopWindow?.Topmost ?? false,
            };
        }).ToList();
        return list;
    }

    private void OpenList(SavedList list, bool replace, bool resumed = false)
    {
        // Replacing closes every panel and clears the layout, so the list's own layout applies
        // afterwards.
        if (replace)
        {
            CloseAll();
            _layout = null;
        }
        int missing = 0;
        var opened = new List<(SavedVideo Video, VideoPanel Panel, int Index)>();
        for (int i = 0; i < list.Videos.Count; i++)
        {
            var video = list.Videos[i];
            if (!IsUrl(video.Path) && !File.Exists(video.Path))
            {
                missing++;
                continue;
            }
            // A saved width of zero or less means no bounds were stored. Speeds of zero or less
            // open at 1.
            Rect? bounds = video.Width > 0 ? new Rect(video.X, video.Y, video.Width, video.Height) : null;
            // The last argument starts playback unless this is a resumed session with ResumePaused
            // set.
            var panel = OpenVideo(video.Path, bounds, video.Volume, video.Muted, video.PositionSeconds, false,
                                  video.Speed > 0f ? video.Speed : 1f, video.Fill, video.Rotation,
                                  !resumed || !_data.ResumePaused);
            if (panel == null) continue;
            opened.Add((video, panel, i));
            var window = video.Window;
            // A pop-out window is restored only when four values are stored and both sizes are
            // over 50.
            if (window != null && window.Length == 4 && window[2] > 50 && window[3] > 50)
                PopOut(panel, new Rect(window[0], window[1], window[2], window[3]), true, video.OnTop);
        }
        // New z values are assigned in saved Z order, above all existing ones, so the saved
        // stacking order is kept.
        foreach (var entry in opened.OrderBy(o => o.Video.Z))
            Panel.SetZIndex(entry.Panel, ++_zCounter);

        // The list's layout is used only when replacing; adding to open panels keeps the current
        // layout.
        var layout = replace ? list.Layout : _layout;
        if (replace && layout is LayoutKind kind && Layouts.HasMain(kind))
        {
            // Index is the position in list.Videos, counting missing files, so it matches
            // MainIndex. For example, MainIndex 2 with video 0 missing still finds the third saved
            // video. If that file is missing, the default tuple has a null Panel and no main is
            // set.
            var main = opened.FirstOrDefault(o => o.Index == list.MainIndex).Panel;
            if (main != null)
            {
                _featured = main;
                Activate(main, true);
            }
        }
        if (layout is LayoutKind apply)
            ApplyLayout(apply);
        else
            UpdateStatus();

        var problems = new List<string>();
        if (missing > 0)
            problems.Add($"{missing} file(s) not found");
        // Missing files are reported after the main message, separated by a dash.
        string message = resumed ? $"Resumed last session ({opened.Count} item(s))" : "Opened “" + list.Name + "”";
        ShowMessage(message + (problems.Count > 0 ? " — " + string.Join(", ", problems) : ""));
    }

    private void OverwriteList(SavedList list)
    {
        if (_panels.Count == 0)
        {
            ShowMessage("No videos open to save.");
            return;
        }
        if (MessageBox.Show(this, $"Replace the contents of “{list.Name}” with the {_panels.Count} open video(s)?", "Update List",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The list object and its name are kept, while its videos, layout, main index and saved
        // time are replaced with a fresh capture.
        var current = CaptureCurrent(list.Name);
        list.Videos = current.Videos;
        list.Layout = current.Layout;
        list.MainIndex = current.MainIndex;
        list.Saved = current.Saved;
        SaveData();
        WritePlaylistFile(list);
        RebuildListsNode();
    }

    private void RenameList(SavedList list)
    {
        string name = Prompt.Show(this, "Rename List", "New name:", list.Name);
        // A blank name, or the same name, leaves the list as it is.
        if (string.IsNullOrWhiteSpace(name) || name == list.Name) return;
        // A clash with another list is refused, ignoring case. Changing only the case of this
        // list's own name is allowed because the list itself is excluded.
        if (_data.Lists.Any(l => l != list && l.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)))
        {
            ShowMessage("A list named “" + name + "” already exists.");
            return;
        }
        // The playlist file is named after the list, so the old one goes and one under the new name is written.
        DeletePlaylistFile(list);
        list.Name = name;
        SaveData();
        WritePlaylistFile(list);
        RebuildListsNode();
    }

    private void DeleteList(SavedList list)
    {
        // Only the saved list and its playlist file are removed, after the user confirms.
        if (MessageBox.Show(this, "Delete the list “" + list.Name + "”? (The video files are not touched.)", "Delete List",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _data.Lists.Remove(list);
        DeletePlaylistFile(list);
        SaveData();
        RebuildListsNode();
    }
}
