/*
 * Builds and maintains the main window's sidebar library tree. The tree holds the folders where
 * the app saves its output, snapshot sections with hover previews, and picture menus that show,
 * copy or reveal files. Each snapshot folder gets one FileSystemWatcher, whose events are posted
 * to the UI thread and pass through a 1.5-second one-shot timer before the tree is rebuilt. Update
 * checks run on an hourly tick and once after startup, but a once-a-day gate limits background
 * fetches to one per day. The constructor loads saved settings first, because the theme, folders,
 * pane width, audio device and window placement all read from _data, and only then wires the
 * timers and builds the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalvaVex.Recording;

namespace CalvaVex;

// The big sidebar tree. Built at runtime. Each item keeps what it points at (a folder,
// a video) by marking the item itself.
public partial class MainWindow
{
    private readonly List<(Button Button, EditTool Tool)> _toolButtons = [];
    private readonly Dictionary<LayoutKind, Button> _layoutTiles = [];   // to highlight the current one
    private string _editWindowsShown = "";                               // just redraws when the count changes
    private readonly DispatcherTimer _editSectionTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(500)
    };

    // Recently closed — kept as the exact spots (and frame rates), so 🕘 puts each back where
    // it was instead of starting them all from the top.
    private readonly List<SavedVideo> _closed = [];

    // ---- Screen recording ----
    private readonly LevelMeter _recordMeter = new()
    {
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Ticks every 80 ms, about 12.5 times a second.
    /// </summary>
    private readonly DispatcherTimer _meterTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(80)
    };
    private readonly DispatcherTimer _recTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(500)
    };   // how long it's been going
    /// <summary>
    /// Each tick calls CheckForUpdatesAsync(false), which still skips the fetch unless a day has
    /// passed since the last one. The hour only sets how late a daily check can run.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new()
    {
        Interval = TimeSpan.FromHours(1)
    };   // for users who leave it open
    private readonly List<VideoPanel> _panels = [];
    /// <summary>
    /// The constructor wires its Tick to clear _message, stop itself and redraw the status, so a
    /// message stays up for about four seconds.
    /// </summary>
    private readonly DispatcherTimer _messageTimer = new()
    {
        Interval = TimeSpan.FromSeconds(4)
    };
    private readonly Dictionary<VideoPanel, TreeViewItem> _panelItems = [];   // its open-video node, kept so it can be updated
    // ---- Keeping the tree up to date ----
    // Watch those folders, so anything saved or deleted appears or goes within a second or two,
    // without the user doing anything (and without their screen jumping back to the top).
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Its Tick stops the timer before calling RefreshTree, so each start gives exactly one refresh
    /// rather than one every 1.5 seconds.
    /// </summary>
    private readonly DispatcherTimer _treeRefreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1.5)
    };
    // Each panel's own sound, remembered while the Feature and Filmstrip layouts mute the others.
    private readonly Dictionary<VideoPanel, bool> _muteBeforeFeature = [];
    // The library's search text.
    private string _searchText = "";
    /// <summary>
    /// Its Tick stops the timer and then runs RunSearch(false), so the search runs once, 250 ms
    /// after each start.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    // The folders where the files you make are kept, leaving out those already in the library.
    // Groups that share a folder are shown as one entry with their titles joined.
    private List<(string Title, string? Path)> SettingFolders()
    {
        // The edited-pictures entry is null when the setting is "-" and falls back to
        // Folders.Resized when blank. Both "make" entries fall back to their own default folders
        // when CreateFolder is blank.
        List<(string Title, string? Path)> all =
        [
            ("Split parts", _data.SplitFolder),
            ("Joined videos", _data.JoinFolder),
            ("Edited videos", _data.SoundFolder),
            ("Converted videos", _data.ConvertFolder),
            ("Transcripts and subtitles", _data.TranscriptFolder),
            ("Snapshots", VideoPanel.SnapshotFolder),
            ("Snapshots while recording", RecordingSnapshotFolderPath),
            ("Screen recordings", RecordFolder),
            ("Edited pictures", _data.ImageOutFolder == "-" ? null
                : string.IsNullOrWhiteSpace(_data.ImageOutFolder) ? Folders.Resized : _data.ImageOutFolder),
            ("Things you make", string.IsNullOrWhiteSpace(_data.CreateFolder) ? Folders.MadePictures : _data.CreateFolder),
            ("Videos you make", string.IsNullOrWhiteSpace(_data.CreateFolder) ? Folders.MadeVideos : _data.CreateFolder),
            ("Playlist files", _data.PlaylistFolder)
        ];

        List<(string Title, string? Path)> merged = [];
        foreach (var (title, path) in all)
        {
            // Blank paths and folders the library already lists are skipped, so no folder appears
            // twice in the tree.
            if (string.IsNullOrWhiteSpace(path) || _data.Folders.Any(f => SameFolder(f, path!)))
            {
                continue;
            }
            // Entries that share a folder merge into the first one's line. For example, if the
            // split and join folders are the same, the title becomes "Split parts + joined
            // videos".
            int i = merged.FindIndex(f => SameFolder(f.Path!, path!));
            if (i < 0) { merged.Add((title, path!)); continue; }
            // These two titles merge without changing the name. With one CreateFolder set, the
            // shared line reads just "Things you make" rather than a doubled name.
            if (title != "Snapshots while recording" && title != "Videos you make")
            {
                merged[i] = (merged[i].Title + " + " + char.ToLower(title[0]) + title[1..], merged[i].Path);
            }
        }
        return merged;
    }

    // True when one folder is inside another — itself or a folder below it.
    private static bool IsInside(string folder, string root)
    {
        try
        {
            // Both paths are normalised and given exactly one trailing backslash. So C:\Photos
            // matches C:\Photos\2020 but not C:\Photos2, and the comparison ignores case. A
            // malformed path gives false instead of throwing.
            string f = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
            string r = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            return f.StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private TreeViewItem MakeSettingFolderItem(string title, string path)
    {
        // The "Loading…" placeholder child gives the node an expand arrow before its folder
        // contents have been read.
        TreeViewItem item = MakeItem("\uE8B7", title, new FolderNode(path, true), FolderBrush, false);
        item.ToolTip = path + "\n(from Folder settings)";
        item.Items.Add(MakeNote("Loading…"));
        ContextMenu menu = new();
        menu.Items.Add(MenuItem("Open the folder", () => OpenFolder(path)));
        menu.Items.Add(MenuItem("Change where they're saved… (Folder settings)", ShowSettings));
        item.ContextMenu = menu;
        return item;
    }

    // The snapshots, newest first and capped, under a node for each folder they're saved in.
    private IEnumerable<TreeViewItem> BuildSnapshotNodes()
    {
        // Each entry from SnapshotSections yields a section, even when its folder is missing or
        // can't be listed. The error is logged, the total stays zero and the section shows the
        // "None yet" note.
        foreach (var (title, folder) in SnapshotSections())
        {
            List<FileInfo> files = [];
            int total = 0;
            try
            {
                DirectoryInfo dir = new(folder);
                if (dir.Exists)
                {
                    // All pictures are listed first so the header can show the full count, and
                    // only the newest SnapshotsShown are kept. With 50 pictures and a cap of 20,
                    // the header reads (50) and the note reports 30 older.
                    var all = dir.EnumerateFiles().Where(f => ImageExtensions.Contains(f.Extension)).ToList();
                    total = all.Count;
                    files = all.OrderByDescending(f => f.LastWriteTime).Take(SnapshotsShown).ToList();
                }
            }
            catch (Exception ex)
            {
                App.Log($"Snapshots section {folder}: {ex.Message}");
            }

            TreeViewItem section = MakeItem("\uE91B", total > 0 ? $"{title}  ({total})" : title,
                new SectionNode(title), SnapshotBrush, true);
            section.ToolTip = folder;
            foreach (FileInfo file in files)
            {
                section.Items.Add(MakeImageItem(file));
            }
            if (total > files.Count)
            {
                section.Items.Add(MakeNote($"…and {total - files.Count} older — open the folder to see them all"));
            }
            if (total == 0)
            {
                // The recording hint is chosen by the exact title "Recording snapshots", so it
                // only appears if SnapshotSections uses that title.
                section.Items.Add(MakeNote(title == "Recording snapshots" ? "None yet — 📷 on the recording bar (Ctrl+Shift+S)"
                    : "None yet — press S on a video, or 📷 while recording"));
            }
            ContextMenu sectionMenu = new();
            sectionMenu.Items.Add(MenuItem("Open the folder", () => OpenFolder(folder)));
            sectionMenu.Items.Add(MenuItem("Change where they're saved… (Folder settings)", ShowSettings));
            section.ContextMenu = sectionMenu;
            // Because of yield return, sections are built as the caller enumerates. Folders are
            // read at that point, not when the method is called.
            yield return section;
        }
    }

    private TreeViewItem MakeImageItem(FileInfo file)
    {
        string path = file.FullName;
        TreeViewItem item = MakeItem("\uE91B", Path.GetFileNameWithoutExtension(path), new ImageNode(path),
            SnapshotBrush, false);

        // A picture the size of a snapshot — made the first time the mouse rests here.
        ToolTip tip = new();
        item.ToolTip = tip;
        // The preview is built on the first opening and kept in tip.Content, so later hovers reuse
        // it without reading the file again.
        tip.Opened += (_, _) =>
        {
            if (tip.Content != null)
            {
                return;
            }
            StackPanel stack = new();
            try
            {
                using FileStream stream = File.OpenRead(path);
                BitmapImage picture = new();
                picture.BeginInit();
                // OnLoad decodes the whole picture during EndInit, so the image survives when the
                // using closes the stream and the file is not held open. DecodePixelWidth 280
                // decodes at display size to keep memory small, and Freeze makes the bitmap
                // read-only.
                picture.CacheOption = BitmapCacheOption.OnLoad;
                picture.DecodePixelWidth = 280;
                picture.StreamSource = stream;
                picture.EndInit();
                picture.Freeze();
                stack.Children.Add(new System.Windows.Controls.Image
                {
                    Source = picture,
                    Width = 280,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }
            catch { }   // a file it can't read still gets its line underneath
            stack.Children.Add(new TextBlock
            {
                Text = $"{Path.GetFileName(path)}\n{file.LastWriteTime:g}  ·  {file.Length / 1024} KB\nDouble-click to show it here"
            });
            tip.Content = stack;
        };

        // There's no double-clicking a video to play it (one click is how a list is used), so a
        // picture — which gets shown properly, not a player — is one double-click to Show here.
        item.MouseDoubleClick += (_, e) =>
        {
            if (!item.IsSelected)
            {
                return;   // double-clicking the row's arrow expands it instead
            }
            OpenVideo(path);
            e.Handled = true;
        };
        // Enter gives keyboard users the same "Show here" action as a double-click.
        item.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                OpenVideo(path);
                e.Handled = true;
            }
        };

        ContextMenu menu = new();
        menu.Items.Add(MenuItem("Show here", () => OpenVideo(path)));
        menu.Items.Add(MenuItem("Open in Windows' picture viewer", () => OpenInViewer(path)));
        menu.Items.Add(MenuItem("Show in folder", () => ShowInFolder(path)));
        menu.Items.Add(MenuItem("Copy the picture", () => CopyPicture(path)));
        AddFileManagementItems(menu, path, library: true);
        item.ContextMenu = menu;
        return item;
    }

    // Open the folder in Explorer, with this file selected in it.
    internal void ShowInFolder(string path)
    {
        try
        {
            // The /select, switch opens the parent folder with the file highlighted. The quotes
            // keep paths that contain spaces in one piece.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", "/select,\"" + path + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowMessage("Couldn't open the folder: " + ex.Message);
        }
    }

    private void CopyPicture(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            // OnLoad decodes the picture fully before the using closes the stream, so the
            // clipboard receives the pixels rather than a closed stream.
            Clipboard.SetImage(BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            ShowMessage("Picture copied");
        }
        catch (Exception ex)
        {
            ShowMessage("Couldn't copy: " + ex.Message);
        }
    }

    private void OpenInViewer(string path)
    {
        try
        {
            // Shell-executing the file path opens it in whatever app Windows associates with its
            // extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowMessage("Couldn't open the picture: " + ex.Message);
        }
    }

    private void OpenFolder(string folder)
    {
        try
        {
            // Creating the folder first lets the menu open a save location before anything has
            // been saved there. CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowMessage("Couldn't open the folder: " + ex.Message);
        }
    }

    // Watch each snapshot folder that exists, so pictures saved, deleted or renamed there
    // show up in the tree. One watcher per folder.
    private void WatchSnapshotFolders()
    {
        foreach (var (title, folder) in SnapshotSections())
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }
            try
            {
                // Only the folder itself is watched, and only for name changes. That covers
                // pictures being created, deleted and renamed, but not edits to existing pictures.
                FileSystemWatcher watcher = new(folder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName
                };
                FileSystemEventHandler changed = (_, e) =>
                {
                    // A rename counts if either the old or the new name is a picture, so renaming
                    // x.png to x.txt still removes it from the tree.
                    if (!IsImageFile(e.FullPath) && (e is not RenamedEventArgs r || !IsImageFile(r.OldFullPath)))
                    {
                        return;   // not a picture, before or after
                    }
                    // Watcher events arrive on a thread-pool thread, so the refresh is posted to
                    // the window's dispatcher.
                    Dispatcher.BeginInvoke(new Action(ScheduleTreeRefresh));
                };
                watcher.Created += changed;
                watcher.Deleted += changed;
                // Renamed uses its own delegate type, so it is adapted here to the shared handler.
                // RenamedEventArgs derives from FileSystemEventArgs, so the handler can accept it.
                watcher.Renamed += (s, e) => changed(s, e);
                watcher.EnableRaisingEvents = true;
                // The watcher is kept in _watchers so it stays referenced after this method
                // returns.
                _watchers.Add(watcher);
            }
            catch (Exception ex)
            {
                App.Log($"Can't watch {folder}: {ex.Message}");
            }
        }
    }

    // Check for updates once a day while running, and once shortly after startup if it's been
    // more than a day (so leaving it running around the clock still checks daily).
    private void StartUpdateChecks()
    {
        // The discard lets the async check start from a timer tick without being awaited; fetch
        // failures are caught inside the check.
        _updateTimer.Tick += (_, _) => _ = CheckForUpdatesAsync(false);
        _updateTimer.Start();
        // The first check waits for Loaded plus eight seconds. It is still skipped if the last
        // check was less than a day ago.
        Loaded += async (_, _) =>
        {
            // Let the app come onto the screen first.
            await Task.Delay(8000);
            await CheckForUpdatesAsync(false);
        };
    }

    // asked = the person clicked "Check for updates", so report the outcome; otherwise this
    // is the background check (which only runs once a day, and never while recording).
    private async Task CheckForUpdatesAsync(bool asked)
    {
        if (!asked)
        {
            // Background checks respect the UpdateCheck setting and never run while recording.
            if (!_data.UpdateCheck || IsRecording)
            {
                return;
            }
            // A negative gap, from a clock moved backwards or a saved time in the future, does not
            // block the check. Last checked 20 hours ago returns here; 25 hours ago or −3 hours
            // goes ahead.
            if (_data.UpdateLastCheck is { } last && DateTime.UtcNow - last is var gap
                && gap >= TimeSpan.Zero && gap < TimeSpan.FromDays(1))
            {
                return;
            }
        }
        try
        {
            string text = await UpdateCheck.FetchAsync();
            if (_closingApp)
            {
                return;   // don't save after closing
            }
            // The raw fetched text is stored, and it is evaluated against the running version both
            // here and when the menu is built. So a known update is offered again after a restart
            // without fetching.
            _data.UpdateInfo = text;
            _data.UpdateLastCheck = DateTime.UtcNow;
            SaveData();
        }
        catch (Exception ex)
        {
            App.Log($"Update check: {ex.Message}");
            if (asked)
            {
                MessageBox.Show(this, "Couldn't check for updates. Try again later.", "calvaVex",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }

        // When no newer version is found, only a check the user started reports that.
        if (UpdateCheck.Evaluate(_data.UpdateInfo, UpdateCheck.Current) is not { } found)
        {
            if (asked)
            {
                MessageBox.Show(this, "You have the latest calvaVex (" + UpdateCheck.Current.ToString(3) + ").",
                    "calvaVex", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }
        if (asked)
        {
            ShowUpdate(found);
        }
        // An update found in the background is announced once; after that it waits in the Options menu.
        else if (_data.UpdateAnnounced != found.Name)
        {
            // The stored name means each version is announced only once, while a later, different
            // version is announced again.
            _data.UpdateAnnounced = found.Name;
            SaveData();
            ShowMessage("calvaVex " + found.Name + " is available — see the Options menu.");
        }
    }

    private void AddUpdateItems(ContextMenu menu)
    {
        menu.Items.Add(new Separator());
        // The saved update text is evaluated each time the menu is built, and a known update
        // replaces the "Check for updates" item.
        if (UpdateCheck.Evaluate(_data.UpdateInfo, UpdateCheck.Current) is { } found)
        {
            menu.Items.Add(ActionItem(
                found.NewMajor ? "★ calvaVex " + found.Name + " is out — upgrade…"
                               : "★ Update to calvaVex " + found.Name + " (free)…",
                () => ShowUpdate(found), highlighted: true));
        }
        else
        {
            menu.Items.Add(ActionItem("Check for updates", () => _ = CheckForUpdatesAsync(true), highlighted: true));
        }
    }

    private void ShowUpdate(UpdateCheck.Found found)
    {
        // A price is shown only for a new major version, and only when the price text is not
        // empty.
        string price = found.NewMajor && found.Price.Length > 0 ? " for " + found.Price : "";
        // ToString(3) shows the running version to three components.
        string message = (found.NewMajor
            ? $"calvaVex {found.Name} is a new major version. You can upgrade{price}, or keep using {UpdateCheck.Current.ToString(3)}."
            : $"calvaVex {found.Name} is available. You have {UpdateCheck.Current.ToString(3)}; this update is free.")
            + (found.Notes.Length > 0 ? "\n\n" + found.Notes : "")
            + "\n\nOpen the web page?";
        if (MessageBox.Show(this, message, "calvaVex", MessageBoxButton.YesNo, MessageBoxImage.Information)
            != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // The URL comes from the evaluated update text and is opened with the shell's default
            // handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(found.Url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            App.Log("Update page: " + ex.Message);
            ShowMessage("Couldn't open " + found.Url);
        }
    }

    // ---- Formats ----

    public static bool IsImageFile(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path));

    public static bool IsVideoFile(string path) =>
        VideoExtensions.Contains(Path.GetExtension(path));

    // Either kind — what File ▸ Open offers as one thing.
    public static bool IsMediaFile(string path) => IsVideoFile(path) || IsImageFile(path);

    // Loading a big folder into these boxes at once can freeze the machine.
    private bool OkToOpen(int count) =>
        count <= ManyFiles || MessageBox.Show(this,
            $"Open all {count} files? That many at once can make the PC slow or run out of memory.",
            "Open files", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    internal AppData Data => _data;

    public MainWindow()
    {
        InitializeComponent();
        // Settings load before anything else, because the theme, folders, pane width, audio device
        // and window placement below all read _data.
        _data = AppData.Load();
        ApplyTheme(_data.Theme);
        StartCastDiscoverySoon();
        // Default folders are created only once, which is recorded in FoldersMade, and are skipped
        // on test runs.
        if (!_data.FoldersMade && !IsTestRun)
        {
            Folders.CreateDefaults();
            _data.FoldersMade = true;
        }
        // An empty library starts with the user's Videos folder, if that folder exists.
        if (_data.Folders.Count == 0)
        {
            string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            if (Directory.Exists(videos))
            {
                _data.Folders.Add(videos);
            }
        }
        // The saved pane width is clamped to 200–700, so a saved 900 becomes 700 and a saved 50
        // becomes 200.
        _paneWidth = Math.Clamp(_data.PaneWidth, 200d, 700d);
        SidePane.Width = _paneWidth;
        _messageTimer.Tick += (_, _) =>
        {
            _message = null;
            _messageTimer.Stop();
            UpdateStatus();
        };
        // Expanded is a routed event, so one handler on the tree catches expansion of any item,
        // including items built later.
        Tree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(TreeItem_Expanded));
        BuildTree();
        UpdateStatus();
        UpdatePlayAllButton();

        // A saved audio device that is no longer present is cleared from both the panels and the
        // settings. If listing the devices fails, only the panels fall back, and the saved choice
        // is kept.
        VideoPanel.AudioDeviceId = _data.AudioDeviceId;
        if (!string.IsNullOrEmpty(VideoPanel.AudioDeviceId))
        {
            try
            {
                if (!AudioDevices.List().Any(d => d.Id == VideoPanel.AudioDeviceId))
                {
                    VideoPanel.AudioDeviceId = null;
                    _data.AudioDeviceId = null;
                }
            }
            catch
            {
                VideoPanel.AudioDeviceId = null;
            }
        }
        Layouts.Chrome = _data.AutoHideControls ? 4d : 62d;
        VideoPanel.CustomSnapshotFolder = _data.SnapshotFolder;
        double seconds = _data.SlideshowSeconds;
        // Out-of-range slideshow timings fall back to 5 seconds, so both 0.5 and 900 become 5.
        VideoPanel.SlideshowSeconds = seconds >= 1 && seconds <= 600 ? _data.SlideshowSeconds : 5;
        VideoPanel.SlideshowTimingChosen = SetSlideshowSeconds;
        VideoPanel.PlayNextWhenDone = _data.PlayNext;

        // Folder settings changed elsewhere: watch and show the new folders.
        Activated += (_, _) =>
        {
            // Comparing the folder key on each activation catches folder settings changed in
            // another window. Nothing happens while no key has been recorded.
            if (_shownSettingFolders != null && _shownSettingFolders != SettingFoldersKey())
            {
                UpdateWatchers();
                RefreshTree();
            }
        };
        // Stopping before refreshing makes the timer one-shot.
        _treeRefreshTimer.Tick += (_, _) =>
        {
            _treeRefreshTimer.Stop();
            RefreshTree();
        };
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            RunSearch(false);
        };
        UpdateWatchers();
        // Placement is set in the constructor, before the window is shown, so the manual location
        // and size take effect when it first appears.
        RestoreWindowPlacement();
        if (!_data.PaneOpen)
        {
            LibraryToggle.IsChecked = false;
        }
        ToolbarScroller.SizeChanged += (_, _) => UpdateToolbarArrows();
        BuildLayoutTiles();
        BuildRecordSection();
        BuildEditSection();

        // Every pane section except Library starts closed on each launch, whatever was saved. The
        // one-time bump to layout version 2 is saved at once.
        _data.LayoutPanelOpen = _data.RecordPanelOpen = _data.EditPanelOpen = false;
        _data.LibraryPanelOpen = true;
        if (_data.PaneLayoutVersion < 2)
        {
            _data.PaneLayoutVersion = 2;
            SaveData();
        }
        ApplyPaneSections();

        StartUpdateChecks();
        StartLicensing();

        // The last session reopens only when the setting is on and the session holds at least one
        // video. It opens after Loaded at Background priority, so the window draws first.
        if (_data.ResumeLastSession && _data.LastSession is { Videos: { Count: > 0 } } last)
        {
            Loaded += (_, _) =>
            {
                Dispatcher.BeginInvoke(new Action(() => OpenList(last, true, true)), DispatcherPriority.Background);
            };
        }
    }

    // Put the window back where it was, as long as enough of it would be on a screen.
    private void RestoreWindowPlacement()
    {
        // All four saved values must exist; otherwise the default placement is used.
        if (_data.WindowWidth is not { } width || _data.WindowHeight is not { } height
            || _data.WindowLeft is not { } left || _data.WindowTop is not { } top)
        {
            return;
        }
        Rect screen = new(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // The size is at least the window's minimum, and the placement is used only if 200×150 or
        // more of the window lands on the virtual screen spanning all monitors. A window saved at
        // x=5000 on a desktop 3840 wide gets the default placement.
        Rect wanted = new(left, top, Math.Max(width, MinWidth), Math.Max(height, MinHeight));
        Rect visible = Rect.Intersect(screen, wanted);
        if (visible.IsEmpty || visible.Width < 200 || visible.Height < 150)
        {
            return;
        }
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = wanted.X;
        Top = wanted.Y;
        Width = wanted.Width;
        Height = wanted.Height;
        // Maximizing is applied after the normal bounds are set, so un-maximizing returns to the
        // saved size.
        if (_data.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void SaveWindowPlacement()
    {
        // In the normal state the live bounds are used. When the window is maximized, minimized or
        // in full screen, RestoreBounds gives the size it would return to.
        Rect bounds = WindowState == WindowState.Normal && !_fullScreen
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        // Empty or zero-width bounds are not saved, which keeps the last good placement.
        if (bounds.IsEmpty || bounds.Width <= 0)
        {
            return;
        }
        _data.WindowLeft = bounds.X;
        _data.WindowTop = bounds.Y;
        _data.WindowWidth = bounds.Width;
        _data.WindowHeight = bounds.Height;
        // In full screen, the state from before full screen is saved, so a window that was
        // maximized before going full screen reopens maximized.
        _data.WindowMaximized = _fullScreen
            ? _preFullScreenState == WindowState.Maximized
            : WindowState == WindowState.Maximized;
        _data.PaneOpen = LibraryToggle.IsChecked == true;
    }
}
