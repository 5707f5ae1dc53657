/*
 * Routes the main window's file, print and edit commands to the right place. Dropped paths go by
 * extension and kind to the collage window, the video creator or new panels, and folders are
 * expanded first. Printing opens a print window with either pictures or a frame saved from a
 * video. Editing tools are kept to one window each: an existing window is brought forward and
 * given the new files instead of opening a second copy. Splits and joins run one at a time through
 * RunEditAsync, which owns `_editCts` and the progress text until the work ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CalvaVex.Editing;

namespace CalvaVex;

public partial class MainWindow
{
    /// <summary>Open the printing options window with the given pictures (it has a proof
    /// to flip through).</summary>
    internal void OpenPrint(IEnumerable<PrintPic> pics)
    {
        // The pictures are collected into a list once, so the count check and the print window see
        // the same pictures even when `pics` is a lazy query over the panels.
        List<PrintPic> all = pics.ToList();
        // The "nothing to print" message comes before the licence check, so with nothing open the
        // user is never asked about the licence.
        if (all.Count == 0)
        {
            ShowMessage("Open some pictures first, then print them.");
            return;
        }
        if (!Licensed("Printing")) { return; }
        new PrintWindow(this, all).Show();
    }

    /// <summary>Print what's loaded (the right-hand button and Ctrl+P): whatever is shown
    /// in the selected panel, otherwise all the open pictures.</summary>
    private void PrintShortcut()
    {
        // The selected panel wins over the set of open pictures. The task is discarded so the
        // click handler stays synchronous; PrintPanelAsync shows its own messages.
        if (_active is { } panel)
        {
            _ = PrintPanelAsync(panel);
            return;
        }
        // OpenPicturePanels is a lazy filter over `_panels`, so each call reads the current panels
        // in their layout order.
        if (OpenPicturePanels().Any())
        { OpenPrint(OpenPicturePanels().Select(PicOf)); return; }
        ShowMessage("Click a picture or a video first, then print it.");
    }
    private void Print_Click(object sender, RoutedEventArgs e) => PrintShortcut();

    /// <summary>Print what the panel is showing right now: the picture, or the frame
    /// being watched for a video.</summary>
    private async Task PrintPanelAsync(VideoPanel panel)
    {
        // A picture goes straight to OpenPrint, which checks the licence itself. Only the video
        // branch checks it here, before the slower frame grab.
        if (panel.IsImage)
        { OpenPrint(new[] { PicOf(panel) }); return; }
        // `_preparingPrint` ignores a second print request while a frame is still being saved. The
        // finally block clears it, so a failed save never leaves printing blocked.
        if (_preparingPrint || !Licensed("Printing")) { return; }
        _preparingPrint = true;
        try
        {
            string? frame = await panel.SaveFrameForPrintingAsync();
            if (frame != null)
            { OpenPrint(new[] { new PrintPic(frame, 0) }); return; }
            ShowMessage("Couldn't get a picture from that video to print.");
        }
        finally { _preparingPrint = false; }
    }
    /// <summary>The pictures open, in the order they're laid out.</summary>
    private IEnumerable<VideoPanel> OpenPicturePanels() => _panels.Where(p => p.IsImage);
    /// <summary>
    /// Pairs the path with the panel's current rotation, so the print proof shows the picture
    /// turned the way it is viewed.
    /// </summary>
    private static PrintPic PicOf(VideoPanel p) => new(p.FilePath, p.Rotation);

    /// <summary>The given picture plus the other open pictures (duplicates removed, the
    /// given one first), so the pictures-only tools start with both in the list.</summary>
    private List<string> OpenPicturesWith(string path)
        => new[] { path }.Concat(OpenFilePathsAll.Where(IsImageFile))
           .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Open files (or whole folders): saved collages open in the collage window,
    /// projects open in the video creator, everything else as video panels.
    /// A dropped folder asks first when it has a lot of files in it.</summary>
    internal void OpenFiles(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            // Both extension tests also require File.Exists. That means a folder whose name ends
            // in ".mscollage" falls through to the folder branch, and a path that is neither a
            // file nor a folder is skipped without a message.
            if (File.Exists(path) && path.EndsWith(".mscollage", StringComparison.OrdinalIgnoreCase))
            {
                FreeCollageWindow.Open(this, _data, path);
            }
            else if (File.Exists(path) && path.EndsWith(".msvideo", StringComparison.OrdinalIgnoreCase))
            {
                OpenCreator(path);
            }
            else if (File.Exists(path))
            {
                OpenVideo(path);
            }
            else if (Directory.Exists(path))
            {
                // Only files directly in the folder are taken, not subfolders. They are kept if
                // they are videos or pictures and sorted by path ignoring case, so "B.jpg" opens
                // after "a.mp4".
                List<string> files = Directory.EnumerateFiles(path)
                    .Where(f => IsVideoFile(f) || IsImageFile(f))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                // When the user declines, only this folder is skipped and the loop carries on with
                // the remaining paths.
                if (!OkToOpen(files.Count)) { continue; }
                foreach (string f in files)
                { OpenVideo(f); }
            }
        }
    }

    /// <summary>True when the app is being driven by its automated tests (they set
    /// MVP_DATADIR).</summary>
    private static bool IsTestRun => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MVP_DATADIR"));

    /// <summary>A video just made (converted, changed, joined…) — record it as a recent if
    /// it's a video worth keeping in the list.</summary>
    internal void NoteMadeFile(string path)
    {
        // Pictures and other non-video results are not added to the recent list.
        if (IsVideoFile(path)) { AddRecent(path); }
    }

    /// <summary>
    /// Each character Windows forbids in file names becomes '_', so "a:b?" gives "a_b_". A name
    /// longer than 80 characters keeps only its first 80.
    /// </summary>
    internal static string SafeFileName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
        { name = name.Replace(c, '_'); }
        return name.Length <= 80 ? name : name[..80];
    }

    /// <summary>An already-open window of this type (a tool opens once and then just
    /// collects more files), or null.</summary>
    private T? OpenWindowOf<T>() where T : Window
        => Application.Current.Windows.OfType<T>().FirstOrDefault();

    /// <summary>
    /// True from the moment RunEditAsync creates the token source until its finally block clears
    /// it. The split and join entry points refuse to start while it is true.
    /// </summary>
    private bool IsEditing => _editCts is not null;

    /// <summary>Open a video for editing on a given section, once per video — bringing an
    /// already-open one forward (on the section asked) rather than opening a second copy.</summary>
    private EditVideoWindow? OpenVideoEditor(string path, TimeSpan at, EditTab tab, string what)
    {
        // The licence is checked before looking for an open editor, so even bringing an existing
        // one forward needs it.
        if (!Licensed(what)) { return null; }
        // Editors are matched by path, ignoring case, which keeps one editor per file. An existing
        // editor is switched to the requested section, but `at` is not applied to it.
        EditVideoWindow? open = Application.Current.Windows.OfType<EditVideoWindow>()
            .FirstOrDefault(w => string.Equals(w.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (open is not null) { open.Show(tab); BringUp(open); return open; }
        // Panels playing the same path are paused, so playback does not continue behind the
        // editor.
        foreach (VideoPanel panel in _panels.Where(p => p.FilePath == path))
        { panel.Pause(); }
        try
        {
            // The section is chosen before the window is shown. If choosing it throws, the
            // half-made window is closed and the exception goes on to the outer catch, which logs
            // it, tells the user and returns null.
            var editor = new EditVideoWindow(this, _data, path, at);
            try { editor.Show(tab); }
            catch { editor.Close(); throw; }
            editor.Show();
            return editor;
        }
        catch (Exception ex)
        {
            App.Log("Edit video: " + ex);
            ShowMessage("Can't open this video for editing: " + ex.Message);
            return null;
        }
    }

    /// <summary>The single video editor, on the trimming section, from the menus.</summary>
    internal EditVideoWindow? OpenVideoEditor(string path, TimeSpan at)
        => OpenVideoEditor(path, at, EditTab.Trim, "Editing a video");

    /// <summary>
    /// The null-conditional turns a refused licence or a failed open into a null page for the
    /// caller.
    /// </summary>
    internal SplitPage? OpenSplitEditor(string path, TimeSpan at)
        => OpenVideoEditor(path, at, EditTab.Split, "Splitting a video")?.Split;

    internal TranscriptPage? OpenTranscriber(string path, TimeSpan at)
        => OpenVideoEditor(path, at, EditTab.Transcript, "Transcribing")?.Transcript;

    /// <summary>
    /// Same pattern as the other page openers, on the sound section.
    /// </summary>
    internal SoundPage? OpenSoundEditor(string path, TimeSpan at)
        => OpenVideoEditor(path, at, EditTab.Sound, "Changing a video's sound")?.Sound;

    /// <summary>Where edited copies should go: the folder chosen for that kind, or — when
    /// there isn't one — next to the original.</summary>
    internal string EditFolder(EditKind kind, string source)
    {
        // Any kind other than Split, Join or Sound uses the transcript folder.
        string? folder = kind switch
        {
            EditKind.Split => _data.SplitFolder,
            EditKind.Join => _data.JoinFolder,
            EditKind.Sound => _data.SoundFolder,
            _ => _data.TranscriptFolder
        };
        // A blank folder setting falls back to the source's own folder. GetFullPath first resolves
        // a relative source against the current directory, so "clip.mp4" gives the current
        // directory.
        return string.IsNullOrWhiteSpace(folder) ? Path.GetDirectoryName(Path.GetFullPath(source))! : folder;
    }

    /// <summary>The tabbed settings window (Help › Settings…).</summary>
    internal void ShowSettings() => OpenSettings(folders: true);
    /// <summary>Same window on its Options tab (Help › Options…).</summary>
    internal void ShowOptions() => OpenSettings(folders: false);

    private void OpenSettings(bool folders)
    {
        // Only a true result from ShowDialog means the user saved; cancelling changes nothing
        // here.
        var win = new SettingsWindow(this, _data, folders);
        if (win.ShowDialog() != true) { return; }
        // The snapshot folder is copied into VideoPanel's static setting before saving, so every
        // panel's next snapshot uses it.
        VideoPanel.CustomSnapshotFolder = _data.SnapshotFolder;
        SaveData();
        BuildRecordSection();
        UpdateWatchers();
        RefreshTree();
        // The question is asked only when the playlist folder changed, is now set, and at least
        // one list exists. Answering Yes writes every list, and each failure shows its own
        // message.
        if (win.PlaylistFolderChanged && !string.IsNullOrWhiteSpace(_data.PlaylistFolder)
            && _data.Lists.Count > 0
            && MessageBox.Show(this, $"Also write your {_data.Lists.Count} saved list(s) there as playlist files now?",
                "Settings", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            foreach (SavedList l in _data.Lists) { WritePlaylistFile(l); }
        }
        ShowMessage("Settings saved");
    }

    /// <summary>Write a saved list as an .m3u8 file (in the chosen playlist folder) that
    /// media players can open. Paths are saved as-is (they're already backslash paths).</summary>
    internal void WritePlaylistFile(SavedList list)
    {
        // With no playlist folder set, nothing is written and no message is shown.
        if (string.IsNullOrWhiteSpace(_data.PlaylistFolder)) { return; }
        try
        {
            Directory.CreateDirectory(_data.PlaylistFolder);
            // Each video adds two lines: "#EXTINF:-1," with its file name (no extension) as the
            // title, then its path. For "C:\v\a.mp4" that gives "#EXTINF:-1,a" and "C:\v\a.mp4".
            // An empty list writes only the header.
            var sb = new System.Text.StringBuilder("#EXTM3U\n");
            foreach (SavedVideo v in list.Videos)
            {
                sb.Append("#EXTINF:-1,").Append(Path.GetFileNameWithoutExtension(v.Path)).Append('\n')
                  .Append(v.Path).Append('\n');
            }
            // Lines end in a bare "\n". UTF8Encoding(false) writes no byte-order mark, and any
            // existing file at that path is replaced.
            File.WriteAllText(PlaylistPath(list), sb.ToString(), new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            App.Log("Playlist file: " + ex.Message);
            ShowMessage("Couldn't write the playlist file: " + ex.Message);
        }
    }

    /// <summary>Remove a list's playlist file (when the list or all lists are deleted).</summary>
    internal void DeletePlaylistFile(SavedList list)
    {
        if (string.IsNullOrWhiteSpace(_data.PlaylistFolder)) { return; }
        // Errors are ignored, so deleting a list still finishes even if its playlist file can't be
        // removed.
        try { if (File.Exists(PlaylistPath(list))) { File.Delete(PlaylistPath(list)); } }
        catch { }
    }

    private string PlaylistPath(SavedList list)
    {
        // Characters not allowed in file names become '_', then spaces at the ends are trimmed, so
        // "A/B " gives "A_B.m3u8". A name that ends up empty becomes "List.m3u8". The `!` on the
        // folder relies on callers having already checked it is set.
        string n = string.Concat(list.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        return Path.Combine(_data.PlaylistFolder!, (n.Length > 0 ? n : "List") + ".m3u8");
    }

    /// <summary>
    /// Evaluated each time it is read, from the application's open windows, so it lists only the
    /// tool windows open right now.
    /// </summary>
    internal static IEnumerable<Window> EditWindows =>
        Application.Current.Windows.OfType<Window>().Where(w => w is EditVideoWindow or JoinEditorWindow
            or ConvertWindow or ImageToolWindow or SheetWindowBase
            or FreeCollageWindow or BannerWindow or SlideshowWindow or PrintWindow);

    /// <summary>Bring a window to the front and then leave it alone.</summary>
    private static void BringUp(Window w)
    {
        // A minimized window is restored first so that activating it actually shows it.
        if (w.WindowState == WindowState.Minimized) { w.WindowState = WindowState.Normal; }
        w.Activate();
    }

    /// <summary>The one convert window for all the converting done there this session;
    /// new files just get added to what's showing (and converted with the current rules).</summary>
    internal ConvertWindow? OpenConverter(IEnumerable<string> files)
    {
        if (!Licensed("Converting videos")) { return null; }
        // Only one converter exists: new files join the existing one. A new window gets the chosen
        // convert folder, or null when none is set.
        ConvertWindow? open = Application.Current.Windows.OfType<ConvertWindow>().FirstOrDefault();
        if (open is not null) { open.Add(files); BringUp(open); return open; }
        var win = new ConvertWindow(this, files, string.IsNullOrWhiteSpace(_data.ConvertFolder) ? null : _data.ConvertFolder);
        win.Show();
        return win;
    }

    /// <summary>The open videos' file paths, in order, without repeats.</summary>
    internal IReadOnlyList<string> OpenFilePaths => _panels
        .Where(p => !p.IsImage && !p.IsUrl).Select(p => p.FilePath)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>One join editor for the whole session, like the converter.</summary>
    internal JoinEditorWindow? OpenJoinEditor(IEnumerable<string> files)
    {
        if (!Licensed("Joining videos")) { return null; }
        // Same single-window pattern as the converter, for joining.
        JoinEditorWindow? open = Application.Current.Windows.OfType<JoinEditorWindow>().FirstOrDefault();
        if (open is not null) { open.Add(files); BringUp(open); return open; }
        var win = new JoinEditorWindow(this, files);
        win.Show();
        return win;
    }
    /// <summary>
    /// Brings the main window forward after adding the panel.
    /// </summary>
    internal void OpenFile(string path) { OpenVideo(path); Activate(); }

    /// <summary>
    /// Under an hour this shows minutes, seconds and tenths: 75.25 s gives "1:15.2". From one hour
    /// up the hours are added, as in "1:02:03.4". The tenths digit is cut off, not rounded.
    /// </summary>
    private static string FormatTime(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss\.f") : t.ToString(@"m\:ss\.f");

    /// <summary>“works (part 1).mp4”, “works (part 1 2).mp4”… — never overwrites.</summary>
    private static string FreeName(string folder, string baseName, string suffix)
    {
        // Tries n = 1, 2, … until no file has that name. For "works" and "part 1" this gives
        // "works (part 1).mp4", then "works (part 1 2).mp4". The result always ends in .mp4,
        // whatever the source type.
        for (int n = 1; ; n++)
        {
            string name = $"{baseName} ({suffix}{(n == 1 ? "" : " " + n)}).mp4";
            string path = Path.Combine(folder, name);
            if (!File.Exists(path)) { return path; }
        }
    }

    /// <summary>Cut one video in two at a moment (new files next to it); null when busy or failed.</summary>
    internal async Task<string[]?> SplitVideoAsync(string path, TimeSpan at, bool showResult = true)
    {
        // Only one split or join runs at a time. A failed probe ends here with a message.
        if (IsEditing) { ShowMessage("Already working on another split / join."); return null; }
        VideoEditor.Info info;
        try { info = VideoEditor.Probe(path); }
        catch (Exception ex) { ShowMessage("Can't split this video: " + ex.Message); return null; }
        // The cut must be at least half a second from each end. For a 10 s video, only 0.5–9.5 s
        // is accepted.
        if (at < TimeSpan.FromSeconds(0.5) || at > info.Duration - TimeSpan.FromSeconds(0.5))
        { ShowMessage("Move to the point where you want to cut (not the very start or end), then split."); return null; }
        // The parts are written next to the source, not in the chosen split folder. Both names are
        // picked before any work starts, and their suffixes differ, so they never collide.
        string folder = Path.GetDirectoryName(path)!;
        string baseName = Path.GetFileNameWithoutExtension(path);
        string first = FreeName(folder, baseName, "part 1");
        string second = FreeName(folder, baseName, "part 2");
        // RunEditAsync has already told the user about a cancel or failure, so null is returned
        // without another message.
        if (!await RunEditAsync("Splitting", (p, ct) => VideoEditor.SplitAsync(path, at, first, second, p, ct)))
        { return null; }
        // With showResult false the caller skips the dialog but still gets both paths.
        if (showResult) { ShowEditDone("Split at " + FormatTime(at), new[] { first, second }); }
        return new[] { first, second };
    }

    /// <summary>Join videos into one file.</summary>
    internal async Task<bool> JoinVideosAsync(IReadOnlyList<string> files, string output, bool showResult = true)
    {
        if (IsEditing) { ShowMessage("Already working on another split / join."); return false; }
        // The output path comes from the caller as is; it is not checked here for an existing
        // file.
        if (!await RunEditAsync("Joining", (p, ct) => VideoEditor.JoinAsync(files, output, p, ct)))
        { return false; }
        // The title counts the input files, e.g. "Joined 3 videos".
        if (showResult) { ShowEditDone($"Joined {files.Count} videos", new[] { output }); }
        return true;
    }

    private async Task<bool> RunEditAsync(string verb, Func<IProgress<double>, CancellationToken, Task> work)
    {
        // Setting `_editCts` first makes IsEditing true for the whole run, and the work receives
        // its token. Progress<double> is created here on the UI thread, so its callback can update
        // controls directly.
        var cts = _editCts = new CancellationTokenSource();
        var progress = new Progress<double>(p =>
        {
            // The work reports a fraction: 0.4 shows "Splitting… 40%" in the status and "40%" on
            // the Edit button.
            _editProgress = $"{verb}… {p * 100:F0}%";
            EditButtonText.Text = $"{p * 100:F0}%";
            UpdateStatus();
        });
        _editProgress = verb + "…";
        EditButtonText.Text = "0%";
        UpdateStatus();
        // The log keeps one decimal of the elapsed time, while the message rounds to whole
        // seconds.
        var sw = Stopwatch.StartNew();
        try
        {
            await work(progress, cts.Token);
            App.Log($"{verb} done in {sw.Elapsed.TotalSeconds:F1}s");
            ShowMessage($"{verb} finished ({sw.Elapsed.TotalSeconds:F0} s)");
            return true;
        }
        catch (OperationCanceledException) { ShowMessage(verb + " cancelled"); return false; }
        catch (Exception ex) { App.Log($"{verb} failed: {ex}"); ShowMessage(verb + " failed: " + ex.Message); return false; }
        finally
        {
            // On every outcome the token source and progress text are cleared, the button goes
            // back to "Edit", and the tree is refreshed so new files show up.
            _editCts = null;
            _editProgress = null;
            EditButtonText.Text = "Edit";
            UpdateStatus();
            RefreshTree();
        }
    }

    /// <summary>The dialog that follows a split/join: “Open it / Open them” is the
    /// obvious choice, “Show in folder” picks the files out, Close is a clear last.</summary>
    private void ShowEditDone(string title, IReadOnlyList<string> files)
    {
        // A modeless window owned by the main window, so the user can keep working while it is
        // open. It needs at least one file, because the folder line and "Show in folder" use
        // `files[0]`.
        var dlg = new Window
        {
            Title = title, Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0x25, 0x26)),
            ShowInTaskbar = false
        };
        var body = new StackPanel { Margin = new Thickness(18, 16, 18, 14), MinWidth = 360, MaxWidth = 560 };
        body.Children.Add(new TextBlock
        {
            Text = title, Foreground = System.Windows.Media.Brushes.White,
            FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8)
        });
        foreach (string f in files)
        {
            string len = "";
            // Each file is probed for its length. If that fails, the line shows just the file
            // name.
            try { len = " · " + FormatDuration(VideoEditor.Probe(f).Duration); } catch { }
            body.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(f) + len, Foreground = EditJobPanel.TextBrush,
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = f
            });
        }
        // Only the first file's folder is shown; split parts always share one folder.
        body.Children.Add(new TextBlock
        {
            Text = Path.GetDirectoryName(files[0]), Foreground = EditJobPanel.Grey,
            Margin = new Thickness(0, 6, 0, 14), TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Every button closes the dialog before running its action, which is why Close is given an
        // empty action.
        Button Btn(string text, Action run)
        {
            var b = new Button
            {
                Content = text, MinWidth = 110, Height = 30, Margin = new Thickness(0, 0, 8, 0),
                Foreground = System.Windows.Media.Brushes.White,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0E, 0x63, 0x9C)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3F, 0x3F, 0x46))
            };
            b.Click += (_, _) => { dlg.Close(); run(); };
            return b;
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // The results reopen through OpenFiles, so they become panels like any dropped file.
        buttons.Children.Add(Btn(files.Count > 1 ? "Open them" : "Open it", () => OpenFiles(files.ToArray())));
        // Explorer's /select switch opens the folder with the first file highlighted; the path is
        // quoted so spaces survive.
        buttons.Children.Add(Btn("Show in folder", () => Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + files[0] + "\"") { UseShellExecute = true })));
        buttons.Children.Add(Btn("Close", () => { }));
        body.Children.Add(buttons);
        dlg.Content = body;
        dlg.Show();
    }

    /// <summary>A list cell showing a file's name, with the full path as its tooltip.</summary>
    private static FrameworkElementFactory NameTemplate()
    {
        // The text binding has no path, so it takes the whole item, the full path, through the
        // converter. The tooltip binds to the same item unconverted.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding { Converter = new FileNameConverter() });
        text.SetBinding(FrameworkElement.ToolTipProperty, new Binding());
        text.SetValue(TextBlock.PaddingProperty, new Thickness(2));
        return text;
    }

    /// <summary>The tools offered on the Edit button, by group, made once.</summary>
    private EditTool[] EditTools => _editTools ??= new EditTool[]
    {
        new EditTool(ForVideos, "▣", "Edit video…",
            "Cut parts out, crop, turn, change the speed and colours, add text, fades and sound; all saved together as a new video.",
            Needs.Video, t => OpenVideoEditor(t.Path, t.At), ""),
        new EditTool(ForVideos, "✂", "Split…",
            "Opens the split editor: click the filmstrip to add split markers (3 markers make 4 parts); zoom in for an exact spot. The original is kept.",
            Needs.Video, t => OpenSplitEditor(t.Path, t.At), ""),
        new EditTool(ForVideos, "♫", "Add or replace sound…",
            "Add a sound file (can loop), replace the sound, or record commentary while it plays.",
            Needs.Video, t => OpenSoundEditor(t.Path, t.At), ""),
        new EditTool(ForVideos, "✎", "Transcribe…",
            "Turn the video's speech into text, with times; save as text or subtitles.",
            Needs.Video, t => OpenTranscriber(t.Path, t.At), ""),
        new EditTool(ForVideos, "⇄", "Convert…",
            "Change format or quality, e.g. fix sound that won't play on other devices.",
            Needs.VideoOrNone, t => OpenConverter(t is null ? Array.Empty<string>() : new[] { t.Path }), ""),
        new EditTool(ForPictures, "⤡", "Edit picture…",
            "Crop, rotate, change the look, add a border or text; resize to pixel, print (4×6, passport…) or web sizes, a file size, or another picture type.",
            Needs.Picture, t => OpenImageTool(t is null || !t.Alone ? PicturesFor(t) : new List<string> { t.Path },
                t?.Path, t?.Panel?.Rotation ?? 0), ""),
        new EditTool(ForAny, "⎙", "Print…",
            "Print the selected picture, or the selected video's frame.",
            Needs.Printable, t =>
            {
                // A picture target with no panel prints just that file, unrotated.
                if (t is not null && t.Panel is null && t.Picture)
                { OpenPrint(new[] { new PrintPic(t.Path, 0) }); return; }
                // A panel's own menu prints that panel; otherwise the normal print path runs: the
                // selected panel first, then all open pictures.
                if (t?.Panel is { } panel) { _ = PrintPanelAsync(panel); return; }
                PrintShortcut();
            }, "Ctrl+P"),
        new EditTool(ForAny, "⧉", "Join videos…",
            "Make several videos (and pictures) into one. Starts with the open videos; add, remove and reorder there.",
            Needs.Nothing, t => OpenJoinEditor(t is null || t.IsUrl
                ? OpenFilePaths
                : new[] { t.Path }.Concat(t.Alone ? Array.Empty<string>() : OpenFilePaths)
                    .Distinct(StringComparer.OrdinalIgnoreCase)), ""),
        new EditTool(ForAny, "⇄", "Convert several videos…",
            "Starts with the open videos; add files or whole folders there.",
            Needs.Nothing, _ => OpenConverter(OpenFilePaths), ""),
        new EditTool(FromVideo, "▶", "Video creator…",
            "Put videos, pictures, words and music on a timeline: picture in picture, transitions, blending, fades, green screen and moving titles. Saved projects open there too.",
            Needs.Nothing, t => OpenCreator(null, t is not null && !t.IsUrl ? new[] { t.Path } : null), ""),
        new EditTool(FromVideo, "◌", "GIF…",
            "Turn part of the video (the A–B loop, if one is set) into an animated GIF.",
            Needs.VideoOrNone, OpenGifMakerFor, ""),
        new EditTool(FromVideo, "▤", "Thumbnail sheet…",
            "A sheet of frames from through the video, with their times.",
            Needs.VideoOrNone, t => OpenThumbSheets(t is null ? Array.Empty<string>() : new[] { t.Path }), ""),
        new EditTool(FromPictures, "▦", "Collage…",
            "Put several pictures together in one: a grid, one big with small ones, a strip, a mosaic, or anywhere you like. Saved collages open there too.",
            Needs.Picture, t => OpenCollage(PicturesFor(t)), ""),
        new EditTool(FromPictures, "⚑", "Banner…",
            "Big words across several sheets of paper, with pictures behind them.",
            Needs.Picture, t => OpenBanner(PicturesFor(t)), ""),
        new EditTool(FromPictures, "▶", "Video from pictures…",
            "Pick pictures, choose how long each shows and the transitions between them, add a title and music.",
            Needs.Picture, t => OpenSlideshowMaker(PicturesFor(t)), ""),
        new EditTool(FromPictures, "▤", "Contact sheet…",
            "Small copies of the pictures on one sheet, with their names.",
            Needs.Picture, t => OpenThumbSheets(PicturesFor(t)), "")
    };

    /// <summary>The pictures a pictures tool starts with: the target picture plus the other
    /// open ones, or just the open pictures.</summary>
    private List<string> PicturesFor(EditTarget? t)
        => t is null || !t.Picture ? OpenFilePathsAll.Where(IsImageFile).ToList() : OpenPicturesWith(t.Path);

    /// <summary>What the selected panel shows, as a target for the edit tools, or null.</summary>
    private EditTarget? SelectedTarget
        => _active is { } a ? new EditTarget(a.FilePath, a.IsImage, a.IsUrl, a, false) : null;
}
