/*
 * Handles the main window's secondary jobs: it moves a VideoPanel between the canvas and a
 * PopOutWindow of its own, sizes the collapsible sections of the tools column, keeps the edit
 * section in step with the selection, opens web addresses and reopens closed videos. PopOut and
 * PutBack move a panel out and back. The window's Closing handler cancels a user's close and
 * schedules PutBack, while PutBack and ClosePopWindow clear panel.PopWindow first so that the
 * handler lets their own close go through. Each move or resize of a window is saved to
 * _data.LastPopRect, and RememberClosed stores the same PopRect so ReopenClosed can pop a video
 * out again where it was. Section toggles and grip drags change _data, ApplyPaneSections lays the
 * rows out from it, and SaveData persists it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;

namespace CalvaVex;

public partial class MainWindow : Window
{
    /// <summary>Asks for a subtitle file and adds it to the video.</summary>
    private void AddSubtitleFile(VideoPanel panel)
    {
        // The dialog starts in the video's own folder, and the chosen file reaches the panel only
        // when the user confirms.
        var dialog = new OpenFileDialog
        {
            Title = "Add a subtitle file",
            Filter = "Subtitles (*.srt;*.vtt;*.ass;*.ssa;*.sub)|*.srt;*.vtt;*.ass;*.ssa;*.sub|All files|*.*",
            InitialDirectory = Path.GetDirectoryName(panel.FilePath),
        };
        if (dialog.ShowDialog(this) == true)
            panel.AddSubtitleFile(dialog.FileName);
    }

    // ----- videos in their own windows ------------------------------------

    /// <summary>Moves a video out of the canvas into a window of its own.</summary>
    internal void PopOut(VideoPanel panel, Rect? where = null, bool quiet = false, bool onTop = false)
    {
        // A panel that is already in a window, or no longer in _panels, is left alone, so a
        // repeated call can't make a second window. If this panel is the solo one, solo mode is
        // ended first.
        if (panel.IsPoppedOut || !_panels.Contains(panel)) return;
        if (_soloPanel == panel) EndSolo();

        // The canvas bounds are kept in DockedBounds before the panel leaves, so PutBack can
        // return it to the same spot.
        var docked = panel.Bounds;
        panel.DockedBounds = docked;

        // The asked-for spot, else where the last pop-out window was, else just off the video itself.
        Rect rect;
        // lastRect stays empty unless the second branch's condition runs and assigns the saved
        // rectangle.
        var lastRect = default(Rect);
        // A requested rectangle is used only if OnSomeScreen finds at least 100 by 60 of it on the
        // desktop. A spot on a monitor that is no longer attached falls through to the next
        // choice.
        if (where is { } asked && OnSomeScreen(asked))
        {
            rect = asked;
        }
        else if (_data.LastPopRect is { Length: 4 } last && OnSomeScreen(lastRect = new Rect(last[0], last[1], last[2], last[3])))
        {
            // Step down and right past windows already sitting at that spot.
            var stacked = _panels.Count(p => p.PopWindow is { } w && Math.Abs(w.Left - lastRect.X) < 40 && Math.Abs(w.Top - lastRect.Y) < 40);
            // Example: with two windows whose corners lie within 40 of the saved corner, the new
            // window opens 72 right and 72 down from it and keeps the saved size.
            rect = new Rect(lastRect.X + stacked * 36, lastRect.Y + stacked * 36, lastRect.Width, lastRect.Height);
        }
        else
        {
            // This corner is the fallback when the canvas can't be mapped to the screen: 60 in
            // from the main window's top-left.
            var corner = new Point(Left + 60, Top + 60);
            var target = PresentationSource.FromVisual(VideoCanvas)?.CompositionTarget;
            // PointToScreen needs the canvas attached to a presentation source, so the mapping is
            // tried only when there is one and the canvas is visible.
            if (target != null && VideoCanvas.IsVisible)
                corner = target.TransformFromDevice.Transform(VideoCanvas.PointToScreen(new Point(Math.Max(0, docked.X), Math.Max(0, docked.Y))));
            // The window opens 30 right and down from that corner and is at least 360 by 240. A
            // 200 by 150 video opens at 360 by 240, while a 640 by 480 one keeps its size.
            rect = new Rect(corner.X + 30, corner.Y + 30, Math.Max(360, docked.Width), Math.Max(240, docked.Height));
        }

        // A panel leaving the canvas stops being the featured or maximized one there.
        if (_featured == panel) _featured = null;
        panel.ClearMaximized();
        VideoCanvas.Children.Remove(panel);
        // NaN width and height drop the fixed canvas size, so the panel stretches to fill its new
        // window.
        panel.Width = double.NaN;
        panel.Height = double.NaN;

        var win = new PopOutWindow(panel, Icon)
        {
            Left = rect.X, Top = rect.Y, Width = rect.Width, Height = rect.Height, Topmost = onTop,
        };
        // Each move or resize records the window's place, and the next PopOut without a requested
        // spot starts from it.
        win.LocationChanged += (_, _) =>
        {
            if (PopRect(panel) is { } r) _data.LastPopRect = r;
        };
        win.SizeChanged += (_, _) =>
        {
            if (PopRect(panel) is { } r) _data.LastPopRect = r;
        };
        // Controls auto-hide in a maximized window whatever the user's setting is; in a normal
        // window the setting applies.
        win.Loaded += (_, _) => panel.AutoHideControls = win.WindowState == WindowState.Maximized || _data.AutoHideControls;
        // PopWindow is set before Closing is hooked. The handler compares it with this window to
        // tell a user's close from one started by PutBack or ClosePopWindow, which clear it first.
        panel.PopWindow = win;
        win.Closing += (_, e) =>
        {
            if (panel.PopWindow != win) return;
            // Closed by the user — the video goes back once the window is done closing.
            e.Cancel = true;
            Dispatcher.BeginInvoke(() => PutBack(panel));
        };
        win.PreviewKeyDown += (_, e) => PopWindowKey(panel, win, e);
        win.Activated += (_, _) => Activate(panel, false);
        win.Show();

        // The panel's list entry, any chosen layout and the status line are refreshed to match the
        // move.
        UpdatePanelItem(panel);
        if (_layout is { } layout) ApplyLayout(layout);
        UpdateStatus();
        if (!quiet)
            ShowMessage("“" + Path.GetFileName(panel.FilePath) + "” is in its own window — drag it anywhere, even another screen. Closing that window puts it back.");
    }

    /// <summary>Closes a video's own window and puts the video back on the canvas.</summary>
    internal void PutBack(VideoPanel panel)
    {
        var win = panel.PopWindow;
        if (win is null) return;
        // Whether the window was full is read before it closes.
        var wasFull = win.WindowState == WindowState.Maximized;
        // With PopWindow cleared before Close, the Closing handler returns without cancelling, so
        // this close completes instead of scheduling another PutBack.
        panel.PopWindow = null;
        // Detaching the content leaves the panel without a parent, which it must not have when it
        // is added to the canvas below.
        win.Content = null;
        win.Close();
        // Full screen had forced auto-hide on, so the user's own setting comes back.
        if (wasFull) panel.AutoHideControls = _data.AutoHideControls;
        // A panel dropped from _panels while it was in its window only loses the window and is not
        // put back on the canvas.
        if (!_panels.Contains(panel)) return;

        var rect = panel.DockedBounds;
        // DockedBounds narrower than 50, or with a NaN X, can't be used, so the panel takes the
        // next spawn spot instead. Either way the rectangle is clamped into the canvas.
        if (rect.Width < 50 || double.IsNaN(rect.X)) rect = NextSpawnRect();
        panel.SetBounds(ClampToCanvas(rect));
        VideoCanvas.Children.Add(panel);
        UpdatePanelItem(panel);
        if (_layout is { } layout) ApplyLayout(layout);
        // The first call is the panel overload; base.Activate then brings the main window itself
        // forward.
        Activate(panel, true);
        base.Activate();
        UpdateStatus();
    }

    /// <summary>Closes a video's own window without putting the video back.</summary>
    private void ClosePopWindow(VideoPanel panel)
    {
        // Teardown is the same as in PutBack: PopWindow is cleared first so the Closing handler
        // lets the close go through, and the panel is detached. The panel then stays off the
        // canvas.
        var win = panel.PopWindow;
        if (win is null) return;
        panel.PopWindow = null;
        win.Content = null;
        win.Close();
    }

    /// <summary>Switches a video's own window between full screen and normal.</summary>
    private void TogglePopFull(VideoPanel panel)
    {
        var win = panel.PopWindow;
        if (win is null) return;
        // full is the state to switch to: any state other than Maximized becomes maximized, and a
        // maximized window returns to Normal.
        var full = win.WindowState != WindowState.Maximized;
        win.WindowState = full ? WindowState.Maximized : WindowState.Normal;
        // Auto-hide is forced on while full; leaving full restores the user's choice.
        panel.AutoHideControls = full || _data.AutoHideControls;
    }

    /// <summary>Keys pressed in a video's own window — F11 and Esc handle full screen, the rest act as in the main window.</summary>
    private void PopWindowKey(VideoPanel panel, Window win, KeyEventArgs e)
    {
        // The pattern binds as (Escape or F11) && the second test. F11 toggles in any state, while
        // Esc only leaves full screen; Esc in a normal window falls through to the main window's
        // keys.
        if (e.Key is Key.Escape or Key.F11 && (e.Key == Key.F11 || win.WindowState == WindowState.Maximized))
        {
            TogglePopFull(panel);
            e.Handled = true;
            return;
        }

        // Other keys first make this panel the active one, then go through the main window's key
        // handler so shortcuts act on it.
        Activate(panel, false);
        Window_PreviewKeyDown(win, e);
    }

    /// <summary>The place and size of a video's own window, or null when it has none.</summary>
    private static double[] PopRect(VideoPanel p)
    {
        var win = p.PopWindow;
        if (win is null) return null;
        // Outside the Normal state, Left, Top and the actual size describe the maximized or
        // minimized window, so RestoreBounds supplies the normal rectangle.
        var b = win.WindowState == WindowState.Normal ? new Rect(win.Left, win.Top, win.ActualWidth, win.ActualHeight) : win.RestoreBounds;
        // An empty Rect gives null, and the move and resize handlers then keep the previous
        // LastPopRect.
        return b.IsEmpty ? null : new[] { b.X, b.Y, b.Width, b.Height };
    }

    /// <summary>Whether enough of the rectangle lies on the screens to grab it.</summary>
    private static bool OnSomeScreen(Rect r)
    {
        // The virtual screen spans all monitors together. Example: a window that reaches only 80
        // wide onto the desktop fails the 100 test, even if all of its height is on screen.
        var visible = Rect.Intersect(new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight), r);
        return !visible.IsEmpty && visible.Width >= 100 && visible.Height >= 60;
    }

    /// <summary>Opens or closes each collapsible section of the right-hand tools column and sizes its row.</summary>
    private void ApplyPaneSections()
    {
        // The library takes the leftover height when open; otherwise the last open section does.
        // The others are fixed — Auto when closed, or their saved height when open.
        var sections = new (RowDefinition Row, FrameworkElement Body, TextBlock Chevron, Thumb Grip, bool Open, double Height)[]
        {
            (LayoutRow, LayoutSectionBody, LayoutSectionChevron, LayoutGrip, _data.LayoutPanelOpen, _data.LayoutPanelHeight),
            (RecordRow, RecordSectionBody, RecordSectionChevron, RecordGrip, _data.RecordPanelOpen, _data.RecordPanelHeight),
            (EditRow, EditSectionBody, EditSectionChevron, EditGrip, _data.EditPanelOpen, _data.EditPanelHeight),
        };
        var libraryOpen = _data.LibraryPanelOpen;
        // stretch is -1 when the library is open, so no section row gets the star height.
        // Otherwise the last open section gets it, and with every section closed it is -1 as well.
        var stretch = libraryOpen ? -1 : Array.FindLastIndex(sections, s => s.Open);
        for (var i = 0; i < sections.Length; i++)
        {
            var (row, body, chevron, grip, open, height) = sections[i];
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = open ? "\xE70D" : "\xE76C";     // Chevron Down / Chevron Right
            // While the library has the leftover height, every open section keeps its saved size.
            row.Height = !open ? GridLength.Auto : i == stretch ? new GridLength(1, GridUnitType.Star) : new GridLength(Math.Max(SectionMin, height));
            // An open section shows its grip unless it is the one taking the leftover height.
            grip.Visibility = open && i != stretch ? Visibility.Visible : Visibility.Collapsed;
        }

        LibrarySectionBody.Visibility = libraryOpen ? Visibility.Visible : Visibility.Collapsed;
        LibrarySectionChevron.Text = libraryOpen ? "\xE70D" : "\xE76C";
        // Open, the library's star row takes whatever the fixed section rows leave; closed, it
        // shrinks to its header.
        LibraryRow.Height = libraryOpen ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
    }

    private void LayoutSectionToggle_Click(object sender, RoutedEventArgs e)
    {
        // Each toggle flips one flag in _data, lays the column out again and saves at once, so the
        // open sections are kept across restarts.
        _data.LayoutPanelOpen = !_data.LayoutPanelOpen;
        ApplyPaneSections();
        SaveData();
    }

    private void RecordSectionToggle_Click(object sender, RoutedEventArgs e)
    {
        _data.RecordPanelOpen = !_data.RecordPanelOpen;
        ApplyPaneSections();
        SaveData();
    }

    private void EditSectionToggle_Click(object sender, RoutedEventArgs e)
    {
        _data.EditPanelOpen = !_data.EditPanelOpen;
        ApplyPaneSections();
        SaveData();
    }

    private void LibrarySectionToggle_Click(object sender, RoutedEventArgs e)
    {
        _data.LibraryPanelOpen = !_data.LibraryPanelOpen;
        ApplyPaneSections();
        SaveData();
    }

    // Dragging a grip resizes its section, within what the rest of the pane leaves free.
    private void SectionGrip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // The section the dragged grip belongs to.
        var row = (Thumb)sender switch
        {
            { Tag: "Layout" } => LayoutRow,
            { Tag: "Record" } => RecordRow,
            _ => EditRow,
        };

        // The height the library and all the other sections take up, that this divider can't use.
        var restOfPane = PaneSections.RowDefinitions.Where(r => r != row && r != LibraryRow).Sum(r => r.ActualHeight) + (_data.LibraryPanelOpen ? 150 : 34);
        // The height changes opposite to the drag, so dragging up by 20 makes a 200-high section
        // 220. restOfPane adds the other section rows to a fixed 150 when the library is open or
        // 34 when it is closed. The upper bound is held at SectionMin or more, so Clamp never gets
        // a maximum below its minimum.
        var height = Math.Clamp(row.ActualHeight - e.VerticalChange, SectionMin, Math.Max(SectionMin, PaneSections.ActualHeight - restOfPane));
        row.Height = new GridLength(height);
        // The height goes into _data on every drag step, but SaveData writes it only when the drag
        // completes.
        switch ((Thumb)sender)
        {
            case { Tag: "Layout" }:                     _data.LayoutPanelHeight = height; break;
            case { Tag: "Record" }:                     _data.RecordPanelHeight = height; break;
            default:                                    _data.EditPanelHeight   = height; break;
        }
    }

    private void SectionGrip_DragCompleted(object sender, DragCompletedEventArgs e) => SaveData();

    /// <summary>
    /// Builds the edit section once. After that, UpdateEditSection refreshes it on every tick of
    /// _editSectionTimer.
    /// </summary>
    private void BuildEditSection()
    {
        var root = new StackPanel();

        // Names what the tools below will work on — the picture or video that is selected.
        var header = new DockPanel(){Margin = new Thickness(0, 0, 0, 4)};
        header.Children.Add(new TextBlock{Text = "Selected:  ", Foreground = PanelLabelBrush, VerticalAlignment = VerticalAlignment.Center});
        _selectionInfo = new TextBlock{Foreground = PanelTextBrush, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center};
        header.Children.Add(_selectionInfo);
        root.Children.Add(header);

        // Group adds a heading to the panel it is given and returns that same panel, so each
        // group's tool rows come straight after their heading in root.
        StackPanel Group(Panel root, string title)
        {
            root.Children.Add(new TextBlock {Text = title, Foreground = PanelLabelBrush, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 4)});
            return (StackPanel)root;
        }

        // GroupBy keeps groups in the order their first tools appear, with the tools inside each
        // group in listed order.
        foreach (var group in EditTools.GroupBy(t => t.Group))
        {
            var stack = Group(root, group.Key);
            foreach (var tool in group)
                AddToolButton(stack, tool);
        }
        // UpdateEditSection fills _editRunning with the list of open edit windows.
        _editRunning = new StackPanel{Margin = new Thickness(0, 12, 0, 0)};
        root.Children.Add(_editRunning);
        EditSectionHost.Content = root;

        // Keep the target, the tools and the open windows up to date.
        _editSectionTimer.Tick += (_, _) => UpdateEditSection();
        // The timer runs whether or not the section is open; UpdateEditSection skips the body
        // while it is closed.
        _editSectionTimer.Start();
        UpdateEditSection();
    }

    /// <summary>Shows what the tools would work on, which of them can, and which edit windows are up.</summary>
    private void UpdateEditSection()
    {
        // Until BuildEditSection has made the header and the list, a tick does nothing.
        if (_selectionInfo == null || _editRunning == null) return;

        // The open edit windows; the ones with a percentage in their title are busy.
        var runs = EditWindows.ToList();
        var busy = runs.Where(w => w.Title.Contains('%')).ToList();
        // The status text is set even while the section is closed. A single busy window shows the
        // first word of its title, and two or more show a count such as "3 running".
        EditSectionStatus.Text = busy.Count switch
        {
            0 => "",
            1 => busy[0].Title.Split(' ')[0],         // "Smoothing — 92%" -> "Smoothing"
            var n => $"{n} running",
        };

        // The rest of the body only exists while the section is open.
        if (!_data.EditPanelOpen) return;

        // Names the clip the tools will run on, or asks for one.
        var target = SelectedTarget;
        // A web target gets a fixed label rather than its address; a file shows its name and
        // whether it is a picture or a video.
        _selectionInfo.Text = target is null ? "nothing — click a video or picture"
            : target.IsUrl ? "a web video"
            : Path.GetFileName(target.Path) + (target.IsImage ? "  (picture)" : "  (video)");
        _selectionInfo.FontStyle = _active is null ? FontStyles.Italic : FontStyles.Normal;       // nothing chosen yet — the asking state
        _selectionInfo.ToolTip = _active?.FilePath;

        // Enable the tools that can work on the target; the others say why not in their tooltip.
        foreach (var (button, tool) in _toolButtons)
        {
            // WhyNot gives the reason a tool can't run on the target, or null when it can, and
            // that reason replaces the tool's own tip.
            var blocker = WhyNot(tool, target);
            button.IsEnabled = blocker is null;
            // An unchanged tooltip is not set again on every tick.
            if (!Equals(button.ToolTip, blocker ?? tool.Tip))
                button.ToolTip = blocker ?? tool.Tip;
        }

        // Any edit window's title bar names the tool and carries its amount — show the whole
        // set, so a second tool doesn't look forgotten while the first one is being tuned.
        var shown = string.Join("\n", runs.Select(w => w.Title));
        // The list is rebuilt only when the titles change or the child count no longer matches one
        // heading plus one line per window; two windows, for example, mean 3 children. A title
        // whose percentage moves counts as a change.
        if (shown == _editWindowsShown && _editRunning.Children.Count == (runs.Count == 0 ? 0 : runs.Count + 1)) return;
        _editWindowsShown = shown;
        _editRunning.Children.Clear();
        // With no windows open, the list stays empty, heading included.
        if (runs.Count == 0) return;

        _editRunning.Children.Add(new TextBlock{Text = "Open windows", Foreground = PanelLabelBrush, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 2)});
        foreach (var window in runs)
        {
            // Tapping a line brings that window up — on another screen after a second monitor
            // came or went, or hidden behind the others.
            var line = SmallButton(window.Title, () => BringUp(window));
            line.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            line.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            line.Margin = new Thickness(0, 0, 0, 3);
            line.ToolTip = "Show this window";
            _editRunning.Children.Add(line);
        }
    }

    /// <summary>Whether the path is a web address VLC should play rather than a local file.</summary>
    internal static bool IsUrl(string path) =>
        Uri.TryCreate(path, UriKind.Absolute, out var uri) &&
        uri.Scheme is "http" or "https" or "rtsp" or "rtmp" or "mms" or "udp" or "rtp" or "ftp";

    /// <summary>Asks for an address, then opens the video it points at — through yt-dlp for YouTube and other video pages.</summary>
    private async void OpenUrlPrompt()
    {
        var seed = "";
        // Offer the clipboard when it already holds a link — the usual way to get one here
        // (the window is editable if a different pick is wanted).
        try
        {
            // The clipboard text becomes the seed only when its trimmed form parses as a supported
            // address.
            if (Clipboard.ContainsText() && IsUrl(Clipboard.GetText().Trim())) seed = Clipboard.GetText().Trim();
        }
        catch
        {
            // The clipboard can be busy or hold something unreadable.
        }

        var url = Prompt.Show(this, "Open a web address",
            "Address of a video page or stream — YouTube and most video sites, or http, https, rtsp…\nPaid / copy-protected streaming services (Netflix, YouTube TV…) won't play.", seed);
        // An empty or blank answer opens nothing.
        if (string.IsNullOrWhiteSpace(url)) return;
        url = url.Trim();
        if (!IsUrl(url))
        {
            ShowMessage("That isn't a web address (it should start with http://, https://, rtsp://…).");
            return;
        }

        // Video pages (YouTube…) are resolved into their stream first — ask for the tool, once.
        if (WebVideo.NeedsLookup(url) && WebVideo.Tool is null && !await GetYtDlpAsync()) return;

        // This point is reached only once any helper the address needs is in place. The arguments
        // are OpenVideo's defaults: no rectangle, volume, mute or position, with speed 1 and
        // rotation 0.
        OpenVideo(url, null, null, null, null, true, 1f, false, 0, true);
    }

    /// <summary>Asks to get yt-dlp on first need; downloads it to the app's own folder when agreed.</summary>
    private async Task<bool> GetYtDlpAsync()
    {
        // Returns true only after a finished download. Declining, or any exception while
        // downloading, returns false, and OpenUrlPrompt then stops.
        var go = MessageBox.Show(this,
            "To play videos from web pages like YouTube, calvaVex uses yt-dlp, a free open-source tool that finds the video on the page.\n\nDownload it now? (about 18 MB, from github.com/yt-dlp — kept in calvaVex's own folder, and updated by itself when a site changes)",
            "Play videos from web pages", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (go != MessageBoxResult.Yes) return false;
        try
        {
            ShowMessage("Downloading yt-dlp…");
            // The Progress created here on the UI thread posts each report back to it, and the
            // fraction is shown as a whole percentage.
            await WebVideo.DownloadAsync(new Progress<double>(f => ShowMessage($"Downloading yt-dlp… {f:P0}")));
            ShowMessage("yt-dlp is ready.");
            return true;
        }
        catch (Exception ex)
        {
            ShowMessage("Couldn't download yt-dlp: " + ex.Message);
            return false;
        }
    }

    // ----- reopening what was closed -------------------------------------

    /// <summary>Remember a video's place, size, sound and in-video spot before it goes away.</summary>
    private void RememberClosed(VideoPanel p)
    {
        var b = p.Bounds;
        // A value stored for this panel in _muteBeforeFeature wins over its current IsMuted. Rotation
        // is kept only for pictures, and Window is null for a video on the canvas.
        _closed.Add(new SavedVideo
        {
            Path = p.FilePath,
            X = b.X, Y = b.Y, Width = b.Width, Height = b.Height,
            Volume = p.Volume,
            Muted = _muteBeforeFeature.TryGetValue(p, out var m) ? m : p.IsMuted,
            PositionSeconds = p.PositionSeconds,
            Speed = p.Speed, Fill = p.FillFrame, Rotation = p.IsImage ? p.Rotation : 0,
            Window = PopRect(p),
            OnTop = p.PopWindow?.Topmost == true,
        });
        // Only the latest 30 are kept: adding a 31st drops the oldest, at index 0.
        if (_closed.Count > 30) _closed.RemoveAt(0);
    }

    /// <summary>Brings back the most recently closed video, where it was and as far in as it had got.</summary>
    private void ReopenClosed()
    {
        if (_closed.Count == 0) { ShowMessage("Nothing closed to bring back."); return; }
        // The newest entry is taken and removed, so repeated calls walk back through earlier
        // closes.
        var v = _closed[^1];
        _closed.RemoveAt(_closed.Count - 1);
        // The saved rectangle is passed only when no layout is chosen and a width was saved;
        // otherwise the rectangle is null.
        var rect = _layout is null && v.Width > 0 ? new Rect(v.X, v.Y, v.Width, v.Height) : (Rect?)null;
        // A saved speed of 0 or less opens at speed 1.
        var panel = OpenVideo(v.Path, rect, v.Volume, v.Muted, v.PositionSeconds, true,
            v.Speed > 0 ? v.Speed : 1, v.Fill, v.Rotation, true);
        // When OpenVideo returns null, the entry is already gone from _closed and nothing more
        // happens.
        if (panel is null) return;
        // A video that was in its own window pops out again at its saved spot and topmost state,
        // without the usual message.
        if (v.Window is { Length: 4 })
            PopOut(panel, new Rect(v.Window[0], v.Window[1], v.Window[2], v.Window[3]),
                quiet: true, onTop: v.OnTop);
        // The count tells how many more Ctrl+Shift+T presses can still bring something back.
        ShowMessage("Reopened " + DisplayName(v.Path) + (_closed.Count > 0 ? $" — {_closed.Count} more to bring back (Ctrl+Shift+T)" : ""));
    }

    /// <summary>The bit of a path that's worth showing — a web address whole, a file by its name.</summary>
    internal static string DisplayName(string path) => IsUrl(path) ? path : Path.GetFileName(path);

    // ----- end of a video -------------------------------------------------

    /// <summary>Picks whether a video loops or moves on to the next one when it ends.</summary>
    private MenuItem BuildEndMenu()
    {
        var root = new MenuItem{Header = "When a video ends"};
        // PlayNext wins over Loop, so "loop" is checked only while PlayNext is off, and "Stop"
        // only while both are off.
        RadioChoices(root,
            ("Play it again (loop)",    _data.Loop && !_data.PlayNext, () => SetEndAction(true, false)),
            ("Play the next video in its folder", _data.PlayNext, () => SetEndAction(false, true)),
            ("Stop", !_data.Loop && !_data.PlayNext, () => SetEndAction(false, false)));
        return root;
    }

    private void SetEndAction(bool loop, bool next)
    {
        // VideoPanel.PlayNextWhenDone is static, one setting shared by all panels, and _data keeps
        // it for the next start.
        _data.PlayNext = next;
        VideoPanel.PlayNextWhenDone = next;
        SetLoop(loop);
        ShowMessage(next ? "Videos now move on to the next one in their folder (new videos; restart open ones to apply)."
            : loop ? "Videos now loop." : "Videos now stop at the end.");
    }

    /// <summary>Opens the shared adjust window — one is all calvaVex ever has.</summary>
    private void ShowAdjustWindow(VideoPanel panel)
    {
        // Only one adjust window is ever open, because a second request retargets the existing one
        // instead of making another.
        var existing = OwnedWindows.OfType<AdjustWindow>().FirstOrDefault();
        if (existing != null)
        {
            // Already open — hand it this panel rather than opening a second.
            existing.Target = panel;
            existing.Activate();
            return;
        }

        new AdjustWindow(this, panel).Show();
    }

    /// <summary>The playback entries a video of either kind gets on its right-click menu.</summary>
    private void AddVideoPlaybackItems(ItemsControl menu, VideoPanel panel)
    {
        // The label follows the loop's state: with a full range it offers to stop, with only A set
        // it asks for B, and otherwise it asks for A. CycleAbLoop runs in every case.
        var abText = panel.HasLoopRange ? "Stop repeating " + panel.AbLoopText
            : panel.HasLoopA ? "Set the loop's end here (B)"
            : "Repeat a part: set the start here (A)";
        AddActionItems(menu,
            (abText, true, panel.CycleAbLoop, "A"));

        // The video's own chapter marks, when it has any.
        var chapters = new MenuItem{Header = "Chapters"};
        // The Chapters submenu is added only when FillChapterMenu returns true.
        if (panel.FillChapterMenu(chapters)) menu.Items.Add(chapters);

        // Folder navigation is offered only for files. StepFile moves this panel on to the next
        // or previous video in its folder.
        if (!panel.IsUrl)
            AddActionItems(menu,
                ("Next video in this folder", true, () => panel.StepFile(1), "PgDn"),
                ("Previous video in this folder", true, () => panel.StepFile(-1), "PgUp"));
    }
}
