/*
 * Controls a running screen recording from the main window: the status line, pause, snapshot, stop
 * and cancel, a dialog that renames, moves, plays or discards the saved file, global shortcuts,
 * and the recording section and recent-recordings node of the side panel. Everything works off
 * `_recorder`, which is non-null only while a recording runs. `StopRecordingAsync` clears it
 * before anything else, and the other methods check it again after any wait. While a countdown
 * runs, stop and cancel only cancel the countdown. Snapshot folder helpers decide whether
 * recording snapshots share the ordinary snapshot folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace CalvaVex;

public partial class MainWindow
{
    private string RecordingStatus()
    {
        // Returns null when nothing is recording. Otherwise it builds a line such as "● REC 05:03
        // · 50 MB" (52428800 bytes / 1048576 = 50). Hours are added only from one hour on, so 65
        // minutes shows "1:05:00".
        var rec = _recorder;
        if (rec == null) return null;
        long size = 0;
        // The output file may not exist yet or may be locked, so any failure leaves the size at 0
        // rather than breaking the status line.
        try { size = new System.IO.FileInfo(rec.OutputPath).Length; } catch { }
        var t = rec.Elapsed;
        var clock = t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
        return $"{(rec.Paused ? "❚❚ PAUSED" : "● REC")} {clock} · {size / 1048576.0:F0} MB";
    }

    private void PauseRecord_Click(object sender, RoutedEventArgs e) => TogglePauseRecording();

    private void SoundRecord_Click(object sender, RoutedEventArgs e) => ToggleRecordedSound();

    private void SnapRecord_Click(object sender, RoutedEventArgs e) => SnapshotRecording();

    /// <summary>Saves the frame on screen while recording as a PNG in the recording-snapshot
    /// folder (or the snapshot folder when none is set). Returns the file's path.</summary>
    internal string SnapshotRecording()
    {
        var rec = _recorder;
        if (rec == null) return null;
        try
        {
            // Returns null until the recorder has captured a frame, so an early click only shows a
            // message.
            var frame = rec.GrabFrame();
            if (frame == null) { ShowMessage("Nothing captured yet — try again in a moment."); return null; }
            var (px, w, h) = frame.Value;

            // The stride is four bytes per Bgr32 pixel, so a 1920-pixel-wide frame has 7680 bytes
            // per row.
            var bmp = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96,
                System.Windows.Media.PixelFormats.Bgr32, null, px, w * 4);
            var folder = string.IsNullOrWhiteSpace(_data.RecordingSnapshotFolder)
                ? VideoPanel.SnapshotFolder : _data.RecordingSnapshotFolder;
            System.IO.Directory.CreateDirectory(folder);
            // Milliseconds in the name keep two snapshots taken within the same second from
            // overwriting each other.
            var path = System.IO.Path.Combine(folder, "Recording snapshot " + System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff") + ".png");
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = System.IO.File.Create(path)) png.Save(fs);

            ShowMessage($"Snapshot saved: {System.IO.Path.GetFileName(path)} ({w}×{h})");
            // The on-screen feedback runs only after the PNG is written, so a failed save never
            // flashes the area or shows "Saved".
            _regionWindows?.SnapshotTaken();
            _areaOutline?.Flash();
            SectionSnapshotTaken();
            return path;
        }
        catch (Exception ex)
        {
            App.Log("Recording snapshot failed: " + ex);
            ShowMessage("Couldn't take the snapshot: " + ex.Message);
            return null;
        }
    }

    private void MicRecord_Click(object sender, RoutedEventArgs e) => ToggleRecordedMicrophone();

    private void TogglePauseRecording()
    {
        var rec = _recorder;
        if (rec == null) return;
        // Flips the recorder's pause flag and calls `OnRecordingTick` at once, instead of waiting
        // for `_recTimer`. The pause shortcut and both pause buttons all come through here.
        rec.Paused = !rec.Paused;
        OnRecordingTick();
    }

    /// <summary>Stop without keeping the file — asks first if there's more than a few seconds in it.</summary>
    private void CancelRecord_Click(object sender, RoutedEventArgs e) => _ = CancelRecordingAsync();

    private void CancelCountdown()
    {
        _countdown?.Cancel();
    }

    internal async System.Threading.Tasks.Task CancelRecordingAsync(bool confirm = true)
    {
        // During a countdown nothing is recording yet, so cancelling only stops the countdown.
        if (_countdown != null) { CancelCountdown(); return; }

        var rec = _recorder;
        if (rec == null) return;

        // Recordings of 15 seconds or less are thrown away without asking. `confirm: false` skips
        // the question at any length.
        if (confirm && rec.Elapsed.TotalSeconds > 15)
        {
            var paused = rec.Paused;
            // Pauses while the question is shown so the discarded recording doesn't keep growing.
            // Afterwards it resumes only if it was running before.
            if (!paused) rec.Paused = true;
            var yes = MessageBox.Show(this,
                "Throw away this " + FormatDuration(rec.Elapsed) + " recording? Nothing will be saved.",
                "Cancel recording", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
            if (!ReferenceEquals(_recorder, rec)) return;     // something else finished it already
            if (!yes) { if (!paused) rec.Paused = false; return; }
        }
        await StopRecordingAsync(showResult: false, discard: true);
    }

    /// <summary>
    /// Unlike the status clock, minutes have no leading zero: 5 minutes 3 seconds gives "5:03", and
    /// 65 minutes gives "1:05:00".
    /// </summary>
    private static string FormatDuration(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");

    /// <summary>
    /// Ends the recording, then deletes or reports the file. `showResult` opens the save dialog,
    /// `discard` deletes the file, and `keepArea` leaves the region up, idle.
    /// </summary>
    internal async System.Threading.Tasks.Task StopRecordingAsync(bool showResult = true,
                                                                   bool discard = false, bool keepArea = false)
    {
        if (_countdown != null) { CancelCountdown(); return; }
        var rec = _recorder;
        if (rec == null) return;
        // Cleared before the await so a second stop, a shortcut or a cancel arriving meanwhile
        // finds no recorder and returns. `CancelRecordingAsync`'s `ReferenceEquals` check relies
        // on this too.
        _recorder = null;
        _recTimer.Stop();
        StopRecordExtras();
        // Releases the global shortcuts so Ctrl+Shift+R/P/S go back to other apps once nothing is
        // recording.
        UnregisterRecordingHotkeys();
        // keepArea: the recording section's "Stop, keep area" — leave the area up, idle,
        // instead of closing it
        if (keepArea && _regionWindows != null)
            _regionWindows.SetIdle(true);
        else
            CloseIdleRegion();
        SoundRecordButton.Visibility = MicRecordButton.Visibility = Visibility.Collapsed;
        CloseAreaOutline();
        PauseRecordButton.Visibility = Visibility.Collapsed;
        SnapRecordButton.Visibility = Visibility.Collapsed;
        CancelRecordButton.Visibility = Visibility.Collapsed;
        RecordIcon.ClearValue(TextBlock.ForegroundProperty);   // nothing left to warn about
        RecordChevron.Visibility = Visibility.Visible;
        RecordText.Text = "Saving…";
        // The record button stays disabled while the encoder finishes, so a new recording can't
        // start on top of the one being saved.
        RecordButton.IsEnabled = false;
        // Runs with `_recorder` already null, so the section shows its idle panel during saving.
        BuildRecordSection();

        var problem = await rec.StopAsync();

        RecordButton.IsEnabled = true;
        RecordText.Text = "Record";
        RecordButton.ToolTip = "Record the video area or a region of the screen (Ctrl+Shift+R starts / stops)";
        UpdateStatus();

        var path = rec.OutputPath;
        // The file is deleted whether or not `StopAsync` reported a problem.
        if (discard)
        {
            // the encoder may still hold the file for a moment, so retry a few times
            for (int i = 0; i < 10 && System.IO.File.Exists(path); i++)
            {
                try { System.IO.File.Delete(path); }
                catch { await System.Threading.Tasks.Task.Delay(200); }
            }
            ShowMessage(System.IO.File.Exists(path) ? "Recording cancelled, but couldn't delete " + System.IO.Path.GetFileName(path) : "Recording cancelled — nothing saved");
            RefreshTree();
            return;
        }

        // A file that exists but is empty counts as failed, the same as no file.
        bool saved = System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 0;
        RefreshTree();

        if (!saved) { ShowMessage("Recording failed" + (problem == null ? "." : ": " + problem)); return; }
        ShowMessage("Saved " + System.IO.Path.GetFileName(path) + (problem == null ? "" : " (stopped early: " + problem + ")"));
        // `rec.Elapsed` is still read from the stopped recorder, because the local copy outlives
        // the cleared `_recorder` field.
        if (showResult) ShowRecordingSaved(path, rec.Elapsed);
    }

    private static void TryDeleteEmpty(string path)
    {
        // Deletes only files under 4096 bytes. A missing file, a null path or a delete error
        // leaves everything as it was.
        try { if (path != null && System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length < 4096) System.IO.File.Delete(path); }
        catch { }
    }

    /// <summary>"Your recording is ready": name it, play it, move it somewhere else,
    /// show it in its folder, or discard it.</summary>
    internal Window ShowRecordingSaved(string path, TimeSpan length)
    {
        // Throws if the file has gone. `StopRecordingAsync` calls this only after it has checked
        // that the file exists and is non-empty.
        var size = new System.IO.FileInfo(path).Length / 1048576.0;
        var hint = EditJobPanel.Grey;

        // Shown non-modal through `Show`, so the main window stays usable, and the window is
        // returned to the caller.
        var dlg = new Window
        {
            Title = "Save recording", Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(37, 37, 38)), ShowInTaskbar = false
        };
        var stack = new StackPanel { Margin = new Thickness(18, 16, 18, 14), Width = 480 };
        stack.Children.Add(new TextBlock
        {
            Text = $"Recording finished · {FormatDuration(length)} · {size:F0} MB",
            Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold
        });

        stack.Children.Add(new TextBlock { Text = "Name", Foreground = hint, Margin = new Thickness(0, 12, 0, 4) });
        var nameRow = new DockPanel();
        nameRow.Children.Add(new TextBlock
        {
            Text = ".mp4", Foreground = hint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0)
        });
        // The ".mp4" label is docked right before the text box is added. The text box, as the last
        // child of a `DockPanel` that fills with its last child, then takes the remaining width.
        DockPanel.SetDock(nameRow.Children[0], Dock.Right);
        var name = new TextBox
        {
            Text = System.IO.Path.GetFileNameWithoutExtension(path),
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 141, 222)), CaretBrush = Brushes.White,
            Padding = new Thickness(4, 3, 4, 3), FontSize = 13
        };
        nameRow.Children.Add(name);
        stack.Children.Add(nameRow);

        var folder = new TextBlock
        {
            Text = System.IO.Path.GetDirectoryName(path),
            Foreground = hint, Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = System.IO.Path.GetDirectoryName(path)
        };
        stack.Children.Add(folder);

        var error = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107)),
            Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed
        };
        stack.Children.Add(error);
        // `current` is the file's present path. Each action that moves or deletes it reads it, and
        // a successful move updates it.
        var current = path;

        // `LastChildFill` is off so the last right-docked button keeps its own size instead of
        // stretching.
        var actions = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };

        Button Button(string text, string tip, Action click, bool accent = false)
        {
            var b = new Button
            {
                Content = text, ToolTip = tip, Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0), FontSize = 12.5,
                Background = accent ? new SolidColorBrush(Color.FromRgb(58, 141, 222)) : Theme.Button,
                Foreground = accent ? Brushes.White : Theme.Text,
            };
            // Each button runs its own action through this handler. Discard gets an empty action
            // and attaches its real handler separately.
            b.Click += (_, _) => click();
            return b;
        }

        var save = Button("Save", "Save with this name (Enter)", () =>
        {
            var dir = System.IO.Path.GetDirectoryName(current);
            // Renames within the file's current folder. For example, typing "Demo" for
            // "C:\Rec\A.mp4" targets "C:\Rec\Demo.mp4".
            var (res, issue) = MoveRecording(current, System.IO.Path.Combine(dir, name.Text.Trim() + ".mp4"));
            // On a refused name the dialog stays open, shows the reason in red, and selects the
            // name so it can be retyped.
            if (issue != null) { error.Text = issue; error.Visibility = Visibility.Visible; name.Focus(); name.SelectAll(); return; }
            current = res;
            ShowMessage("Saved " + System.IO.Path.GetFileName(current));
            dlg.Close();
        }, accent: true);

        var playAndSave = Button("Save & play", "Save, then play it here",
            () => { save.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); OpenFile(current); });

        var saveAs = Button("Save as…", "Choose another folder (and name)", () =>
        {
            var sf = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save recording as", Filter = "MP4 video|*.mp4", FileName = name.Text.Trim() + ".mp4", AddExtension = true
            };
            // If the start folder can't be set, the error is ignored and the file dialog opens in
            // its default location.
            try { sf.InitialDirectory = System.IO.Path.GetDirectoryName(current); }
            catch { }
            if (sf.ShowDialog(this) != true) return;
            // The file dialog's full path can move the file to another folder. `MoveRecording`
            // creates that folder if it is missing.
            var (res, issue) = MoveRecording(current, sf.FileName);
            if (issue != null) { error.Text = issue; error.Visibility = Visibility.Visible; return; }
            current = res;
            ShowMessage("Saved " + System.IO.Path.GetFileName(current));
            dlg.Close();
        });

        var show = Button("Show in folder", "Open the folder with the file selected", () =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + current + "\"") { UseShellExecute = true }));

        var discard = Button("Discard", "Delete this recording", () => { }, accent: false);
        discard.Click += (_, _) =>
        {
            if (System.Windows.MessageBox.Show(dlg, "Delete this recording? It isn't saved.", "Discard recording",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // A failed delete is ignored; the dialog still reports the recording as discarded and
            // closes.
            try { System.IO.File.Delete(current); }
            catch { }
            current = null;
            ShowMessage("Recording discarded — nothing saved");
            dlg.Close();
        };

        // Discard on the left; Save, Save & play, Save as… and Show in folder on the right, in that order
        discard.Margin = new Thickness(0);
        DockPanel.SetDock(discard, Dock.Left);
        actions.Children.Add(discard);
        // Right-docked children stack inward from the right edge, so they are added in reverse.
        // Show in folder goes first and sits rightmost, and Save goes last, next to the open
        // middle.
        foreach (var b in Enumerable.Reverse(new[] { save, playAndSave, saveAs, show }))
        {
            DockPanel.SetDock(b, Dock.Right);
            actions.Children.Add(b);
        }
        stack.Children.Add(actions);

        dlg.Content = stack;
        dlg.Closed += (_, _) =>
        {
            // Renames and a discard change the Recordings node; a discarded file isn't "saved".
            RefreshTree();
            if (System.IO.File.Exists(current))
                Dispatcher.BeginInvoke(new Action(() => ShowMessage("Saved " + System.IO.Path.GetFileName(current))));
        };
        // Puts the caret after the suggested name instead of selecting it all.
        dlg.Loaded += (_, _) => { name.Focus(); name.SelectionStart = name.Text.Length; };
        // Enter anywhere in the dialog goes through Save's click, so it follows the same
        // validation.
        dlg.KeyDown += (_, key) => { if (key.Key == System.Windows.Input.Key.Return) save.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
        dlg.Show();
        return dlg;
    }

    /// <summary>Renames the file, and moves it somewhere else if the new name says to. Returns
    /// where it ended up, or why it didn't.</summary>
    internal static (string result, string error) MoveRecording(string from, string to)
    {
        var nameOnly = System.IO.Path.GetFileName(to);
        // Checks run in order: blank name, invalid characters, same file, existing target, then
        // the move. Every refusal returns the unchanged `from` with a message, so the caller keeps
        // a valid path.
        if (string.IsNullOrWhiteSpace(System.IO.Path.GetFileNameWithoutExtension(to)))
            return (from, "Please type a name.");
        if (nameOnly.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            return (from, @"A name can't contain any of these: \ / : * ? "" < > |");
        // Comparing full paths without case means re-saving under the same name, even in different
        // case, succeeds with nothing moved.
        if (string.Equals(System.IO.Path.GetFullPath(from), System.IO.Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
            return (from, null);                                  // nothing to do
        // An existing target is never overwritten; the user must pick another name.
        if (System.IO.File.Exists(to))
            return (from, "There's already a file called \"" + nameOnly + "\" there.");
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to));
            System.IO.File.Move(from, to);
            return (to, null);
        }
        catch (Exception ex) { return (from, "Couldn't save it there: " + ex.Message); }
    }

    // ---- the recording shortcuts: work while recording even though CalvaVex isn't focused

    private void RegisterRecordingHotkeys()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // The message hook is added only once per window. The three shortcuts are registered on
        // each call and released again by `UnregisterRecordingHotkeys` when recording stops.
        if (_hotkeySource == null)
        {
            _hotkeySource = HwndSource.FromHwnd(handle);
            _hotkeySource.AddHook(HotkeyHook);
        }
        // MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT = 0x0002|0x0004|0x4000, R = 0x52, P = 0x50, S = 0x53
        if (!RegisterHotKey(handle, StopHotkeyId, 0x0002 | 0x0004 | 0x4000, (uint)'R'))
            App.Log("Ctrl+Shift+R is in use by another app; stop from the toolbar instead.");
        // A failed registration is only logged, and the other shortcuts are still tried, so one
        // taken combination doesn't disable the rest.
        if (!RegisterHotKey(handle, PauseHotkeyId, 0x0002 | 0x0004 | 0x4000, (uint)'P'))
            App.Log("Ctrl+Shift+P is in use by another app; pause from the toolbar instead.");
        if (!RegisterHotKey(handle, SnapHotkeyId, 0x0002 | 0x0004 | 0x4000, (uint)'S'))
            App.Log("Ctrl+Shift+S is in use by another app; use the camera button instead.");
    }

    private void UnregisterRecordingHotkeys()
    {
        var handle = new WindowInteropHelper(this).Handle;
        UnregisterHotKey(handle, StopHotkeyId);
        UnregisterHotKey(handle, PauseHotkeyId);
        UnregisterHotKey(handle, SnapHotkeyId);
    }

    private TreeViewItem BuildRecordingsNode()
    {
        List<System.IO.FileInfo> recent;
        try
        {
            var dir = new System.IO.DirectoryInfo(RecordFolder);
            if (!dir.Exists) return null;
            // The 50 most recently written MP4s, newest first.
            recent = dir.EnumerateFiles("*.mp4").OrderByDescending(f => f.LastWriteTime).Take(50).ToList();
        }
        catch { return null; }
        if (recent.Count == 0) return null;
        var item = MakeItem("\uE7C8", "Recordings", new SectionNode("Recordings"),
            new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x6C)), true);
        item.ToolTip = RecordFolder;
        foreach (var f in recent)
        {
            var child = MakeFileItem(f.FullName, null);
            // A file item without a context menu simply gets no "Show in folder" entry.
            child.ContextMenu?.Items.Add(MenuItem("Show in folder", () =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + f.FullName + "\"") { UseShellExecute = true })));
            item.Items.Add(child);
        }
        var cm = new ContextMenu();
        cm.Items.Add(MenuItem("Open recordings folder", OpenRecordFolder));
        item.ContextMenu = cm;
        return item;
    }

    private void BuildRecordSection()
    {
        // Clearing these makes `UpdateRecordSection` a no-op while the idle panel is shown.
        _secTime = null;
        _secMic = null;
        _secPause = _secSound = null;
        if (_recorder == null && _countdown == null)
        {
            // An idle kept area, left by "Stop, keep area", adds buttons to record it again or
            // close it above the normal record options.
            RecordSectionStatus.Text = _regionWindows is { IsIdle: true } ? "area kept" : "";
            var idle = new StackPanel();
            if (_regionWindows is { IsIdle: true })
            {
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                row.Children.Add(SmallButton("● Record the kept area again", () => RecordInRegionAsync(null)));
                row.Children.Add(SmallButton("Close area", CloseIdleRegion));
                idle.Children.Add(row);
            }
            idle.Children.Add(BuildRecordPanel(inline: true));
            RecordSectionHost.Content = idle;
            return;
        }

        var panel = new StackPanel();
        _secTime = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        };
        panel.Children.Add(_secTime);

        var row2 = new WrapPanel();
        if (_countdown != null)
        {
            row2.Children.Add(SmallButton("Cancel", () => _countdown?.Cancel()));
        }
        else
        {
            _secSnap = SmallButton("📷 Snapshot", () => SnapshotRecording());
            row2.Children.Add(_secSnap);
            _secPause = SmallButton("❚❚ Pause", () => TogglePauseRecording());
            row2.Children.Add(_secPause);
            row2.Children.Add(SmallButton("■ Stop", () => StopRecordingAsync(showResult: true)));
            // "Stop, keep area" is offered only for region recordings, since only they have an
            // area to keep.
            if (_recordingRegion)
                row2.Children.Add(SmallButton("■ Stop, keep area", () => StopRecordingAsync(showResult: true, keepArea: true)));
            row2.Children.Add(SmallButton("✕ Cancel", () => CancelRecordingAsync()));
        }
        panel.Children.Add(row2);

        if (_recorder != null)
        {
            // `Tag` holds the "available" flag set by `SetSectionToggle`. A click toggles unless
            // `Tag` is false, so a source absent from the recording can't be switched.
            _secSound = SmallButton("Sound", () => { if (_secSound?.Tag is not bool b || b) ToggleRecordedSound(); });
            _secMic = SmallButton("Mic", () => { if (_secMic?.Tag is not bool b || b) ToggleRecordedMicrophone(); });
            var toggles = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            toggles.Children.Add(_secSound);
            toggles.Children.Add(_secMic);
            panel.Children.Add(new TextBlock { Text = "Recorded into the video:", Foreground = PanelLabelBrush, Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(toggles);
        }
        RecordSectionHost.Content = panel;
        UpdateRecordSection();
    }

    private void UpdateRecordSection()
    {
        // Returns at once while the section shows its idle panel, where `_secTime` is null.
        if (_secTime == null) return;
        var rec = _recorder;
        if (rec != null)
        {
            var t = rec.Elapsed;
            var clock = t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
            _secTime.Text = (rec.Paused ? "❚❚ " : "● ") + clock + (rec.Paused ? "  paused" : "");
            _secTime.Foreground = rec.Paused ? Brushes.Orange : new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));
            RecordSectionStatus.Text = rec.Paused ? "paused" : "● REC";
            if (_secPause != null) _secPause.Content = rec.Paused ? "▶ Resume" : "❚❚ Pause";
            SetSectionToggle(_secSound, "PC sound", rec.HasSound, !rec.SoundMuted, "No PC / app sound in this recording (Sound: None was chosen before recording)");
            SetSectionToggle(_secMic, "Mic", rec.HasMicrophone, !rec.MicrophoneMuted, "No microphone in this recording — choose one in the Record options before you start");
        }
        else if (_countdown != null)
        {
            // During the countdown the big clock mirrors the record button's own countdown text.
            _secTime.Text = RecordText.Text;       // "Starting in 5…"
            _secTime.Foreground = new SolidColorBrush(Color.FromRgb(255, 208, 0));
            RecordSectionStatus.Text = "starting…";
        }
    }

    private async void SectionSnapshotTaken()
    {
        // Keeps the button being changed, because the section may be rebuilt during the delay.
        var b = _secSnap;
        if (b == null) return;
        b.Content = "✔ Saved";
        b.Background = new SolidColorBrush(Color.FromRgb(46, 125, 50));
        await System.Threading.Tasks.Task.Delay(1600);
        // If the section was rebuilt meanwhile, the old button is left alone and the new one keeps
        // its normal look.
        if (!ReferenceEquals(_secSnap, b)) return;
        b.Content = "📷 Snapshot";
        b.Background = Theme.Button;
    }

    private static void SetSectionToggle(Button b, string text, bool available, bool on, string unavailableTip)
    {
        if (b == null) return;
        // The mic keeps its icon in every state. Sound shows a speaker only when available and on,
        // for example "🔇 PC sound: off" when left out.
        var icon = text == "Mic" ? "🎤" : (available && on ? "🔊" : "🔇");
        b.Content = $"{icon} {text}: {(!available ? "none" : on ? "on" : "off")}";
        // `Tag` is read by the section's click handlers to ignore clicks on a source the recording
        // doesn't have.
        b.Tag = available;
        b.Foreground = available && on ? Brushes.White : (available ? Theme.Text : Theme.SubText);
        b.Background = available && on ? new SolidColorBrush(Color.FromRgb(45, 90, 135)) : Theme.Button;
        b.ToolTip = !available ? unavailableTip : (on ? "Being recorded — click to leave it out" : "Left out — click to record it");
    }

    /// <summary>Where recording snapshots go: the chosen folder, or the snapshot folder
    /// when none has been chosen.</summary>
    private string RecordingSnapshotFolderPath =>
        !string.IsNullOrWhiteSpace(_data.RecordingSnapshotFolder)
            ? _data.RecordingSnapshotFolder : VideoPanel.SnapshotFolder;

    /// <summary>The folders snapshots could be in — one for both kinds by default, two once
    /// a separate recording-snapshot folder has been chosen.</summary>
    private IEnumerable<(string label, string path)> SnapshotSections()
    {
        var shared = VideoPanel.SnapshotFolder;
        var recording = RecordingSnapshotFolderPath;
        // One entry when both paths resolve to the same folder, two when they differ. The shared
        // folder always comes first.
        if (SameFolder(shared, recording))
        {
            yield return ("Snapshots", shared);
        }
        else
        {
            yield return ("Snapshots", shared);
            yield return ("Recording snapshots", recording);
        }
    }

    private static bool SameFolder(string a, string b)
    {
        try
        {
            // Full paths with trailing backslashes trimmed, compared without case, so "C:\Snaps\"
            // and "c:\snaps" match.
            return string.Equals(System.IO.Path.GetFullPath(a).TrimEnd('\\'),
                System.IO.Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Joins each folder pair as "label=path" with "|", for example "A=C:\x|B=C:\y". The string
    /// changes whenever any label, path or their order does.
    /// </summary>
    private string SettingFoldersKey() =>
        string.Join("|", SettingFolders().Select(f => f.Item1 + "=" + f.Item2));
}
