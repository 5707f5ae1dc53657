/*
 * Casting panels to TVs and opening the editing and creating tools from the main window. The Cast
 * menus merge two device searches, CastDevices (LibVLC renderers) and DlnaDevices, by device name.
 * While a menu is open, their Changed events rebuild it on the UI thread. Before a panel is cast,
 * any other panel on the same TV is stopped, and the toolbar button's colour and tooltip are then
 * recomputed from the same device lists. Each tool opener first checks the licence, then either
 * adds the files to a window that is already open and brings it up, or creates a new window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using CalvaVex.Creator;
using CalvaVex.Recording;
using Microsoft.Win32;

namespace CalvaVex;

public partial class MainWindow : Window
{
    private bool _preparingPrint;

    CancellationTokenSource? _editCts;
    string? _editProgress;

    const string ForVideos = "Edit a video";
    const string ForPictures = "Edit a picture";
    const string ForAny = "More";
    const string FromVideo = "Create from a video";
    const string FromPictures = "Create from pictures";

    /// <summary>
    /// Declared non-null with null! so the compiler accepts the field before it is assigned;
    /// reading it before assignment still yields null.
    /// </summary>
    EditTool[] _editTools = null!;

    private TreeViewItem? _favoritesRoot;
    private Popup? _layoutPopup;
    private DateTime _layoutPopupClosedAt;
    private License.Key? _license;
    private bool _closingApp;
    private const double SectionMin = 70;
    private TextBlock? _selectionInfo;
    private StackPanel? _editRunning;
    private TreeViewItem? _dropHighlight;
    private ClickHighlighter? _highlighter;
    private bool _extrasHooked;
    private WindowState? _stateBeforeRecording;
    private Scheduled _schedule;
    private WebcamFeed? _webcam;
    private WebcamView? _webcamView;
    private Window? _webcamWindow;
    private bool _webcamInArea;
    private Point _webcamGrab;
    private ScreenRecorder? _recorder;
    private bool _recordingRegion;
    private RegionRecordingWindows? _regionWindows;
    private RecordingOutline? _areaOutline;
    private bool _recTimerHooked;
    private CancellationTokenSource? _countdown;
    private CaptureInterop.Monitor _regionMonitor;
    /// <summary>
    /// 1073741824 bytes is 1 GiB.
    /// </summary>
    private const long MinFreeBytes = 1073741824L;
    private Popup? _recordPanel;
    private DateTime _recordPanelClosedAt;
    private bool _startingRecording;
    private bool _pickingScreen;
    private string? _microphoneNote;
    private const int StopHotkeyId = 21059;
    private const int PauseHotkeyId = 21072;
    private const int SnapHotkeyId = 21075;
    private HwndSource? _hotkeySource;
    private TextBlock? _secTime;
    private Button? _secPause;
    private Button? _secSound;
    private Button? _secMic;
    private Button? _secSnap;
    private const int SnapshotsShown = 200;
    private string? _shownSettingFolders;
    private const double DefaultVolume = 0.8;
    private const int ManyFiles = 40;

    private readonly AppData _data;
    private VideoPanel? _active;
    private VideoPanel? _featured;
    private LayoutKind? _layout;
    private int _zCounter;
    private string? _message;

    private TreeViewItem? _listsRoot;
    private TreeViewItem? _nowPlayingRoot;
    private Point _treeDragStart;
    private double _paneWidth;
    private int _paneAnimVersion;
    private bool _fullScreen;
    private WindowState _preFullScreenState;
    private string? _videoKeyHint;
    private VideoPanel? _soloPanel;
    private Rect? _soloRestore;
    private TreeViewItem? _recentRoot;
    private Task<List<string>>? _searchIndex;
    private CancellationTokenSource? _indexCts;
    private HashSet<string>? _expandedBeforeSearch;
    private double _scrollBeforeSearch;
    private const int MaxSearchResults = 500;

    // СИГНАТУРА ИМПОРТА Win32 API
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    /// <summary>
    /// Releases a hotkey registered through RegisterHotKey for the same window handle and id; both
    /// calls return false when they fail.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    // ---- casting videos to a TV (Chromecast / Google TV, DLNA renderers) ---------
    //
    // The panel's Cast submenu and the toolbar's Cast button both fill their menu
    // live: the devices found so far, refreshed while the search turns up more.

    private MenuItem CastMenu(VideoPanel panel)
    {
        // The header names the TV this panel is already on, so the submenu shows the panel's cast
        // state before it is opened.
        var sub = new MenuItem() { Header = panel.CastingTo != null
            ? $"Cast (on {panel.CastingTo})"
            : "Cast to a TV" };
        // The entries are made as the submenu opens, so a menu that is built and never opened
        // keeps no device subscription; the placeholder lets it open as a submenu.
        sub.Items.Add(new MenuItem() { Header = "Looking for TVs…", IsEnabled = false });
        sub.SubmenuOpened += (_, e) => { if (e.OriginalSource == sub) LiveCastItems(sub, panel); };
        return sub;
    }

    /// <summary>
    /// Fills a "Cast to a TV" menu (the panel submenu or the toolbar button's menu
    /// alike) LIVE: the items are built straight away from the devices already
    /// found, and rebuilt whenever the search adds or updates a device, until the
    /// menu closes.
    /// </summary>
    private void LiveCastItems(ItemsControl target, VideoPanel? panel)
    {
        CastDevices.Start();                              // idempotent
        // A new search starts only when no video-capable renderer is known yet, so opening the
        // menu doesn't restart a search that has already found devices.
        if (!CastDevices.Found.Any(r => r.CanRenderVideo)) CastDevices.SearchAgain(clear: false);
        if (DlnaDevices.Found.Count == 0) DlnaDevices.Search(clear: false);

        void Fill() => FillCastItems(target, panel);
        // Changed is handled through Dispatcher.BeginInvoke, so Fill always touches the menu items
        // on the window's dispatcher thread.
        Action changed = () => Dispatcher.BeginInvoke(Fill);
        // The same delegate instance is added to both events and kept in a local, so the -= calls
        // in HookMenu remove exactly this subscription and no other menu's.
        CastDevices.Changed += changed;
        DlnaDevices.Changed += changed;

        // stop refreshing once the menu is closed
        void HookMenu(ContextMenu menu) => menu.Closed += (_, _) => {
            CastDevices.Changed -= changed;
            DlnaDevices.Changed -= changed;
        };

        // A ContextMenu can hook its own Closed event; a submenu MenuItem must first find the
        // ContextMenu that contains it.
        if (target is ContextMenu ctx) {
            HookMenu(ctx);
        } else {
            // a submenu, filled as it opens: the context menu it sits in is there to hook
            DependencyObject? up = target;
            while (up != null && up is not System.Windows.Controls.ContextMenu) up = LogicalTreeHelperParent(up);
            if (up is ContextMenu menu) HookMenu(menu);
        }
        // Fills once right away, so the menu opens with the devices already known instead of
        // staying empty until the next Changed event.
        Fill();
    }

    /// <summary>Builds the menu's entries from what's known right now: Play here while
    /// something plays; the DLNA TVs and the video renderers, named after whatever is
    /// using them; the search and conversion options below.</summary>
    private void FillCastItems(ItemsControl target, VideoPanel? panel)
    {
        // Fill runs again on every Changed event, so the old entries are cleared each time and the
        // menu is rebuilt from scratch.
        target.Items.Clear();
        if (panel == null) {
            target.Items.Add(new MenuItem() {
                Header = "Click a video first, then choose a TV to play it on",
                IsEnabled = false });
        }
        else {
            target.Items.Add(new MenuItem() {
                Header = $"Cast \"{panel.TitleText.Text}\" to:",
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold });
        }
        // What this particular panel is casting — so you can jump back (Play here)
        // or hand it on to another TV without leaving the menu.
        var casting = panel?.CastingTo;
        // Play here appears only when this panel is casting; with no panel, casting is null and
        // the entry is skipped.
        if (casting != null) {
            var playHere = new MenuItem() { Header = $"Play here (stop casting to {casting})" };
            playHere.Click += (_, _) => {
                panel!.StopCasting(back: true);
                UpdateCastButton();
            };
            target.Items.Add(playHere);
            target.Items.Add(new Separator());
        }
        var image = panel?.IsImage == true;
        // Videos, unless it's a picture (then only DLNA TVs can show those, below).
        var problem = image ? null : panel?.CastProblem();
        // For a picture the renderer list stays empty and problem stays null, so only DLNA devices
        // are offered and no conversion entry appears.
        var devices = image
            ? new List<RendererItem>()
            : CastDevices.Found.Where(r => r.CanRenderVideo).ToList();
        // A DLNA TV whose name matches a renderer is dropped, so a TV found by both searches is
        // listed once. For example, renderer "Den" plus DLNA "Den" and "Hall" give the DLNA item
        // "Hall" and the renderer item "Den".
        var dlna = DlnaDevices.Found.Where(d =>
            !devices.Any(r => r.Name == d.Name)).ToList();     // merge LibVLC + DLNA TVs

        foreach (var device in dlna) {
            // Another panel already on this device, named in the header so the user knows that
            // choosing it takes the TV away from that video.
            var busy = _panels.FirstOrDefault(p => p != panel && p.CastingTo == device.Name);
            var item = new MenuItem() {
                Header = $"📺  {device.Name}"
                         + (busy != null ? $"   — switch from \"{busy.TitleText.Text}\" to this" : ""),
                IsEnabled = panel != null && device.Name != panel.CastingTo,
                ToolTip = "DLNA TV — it plays the file from this PC" };
            item.Click += (_, _) => { if (panel != null) CastToDlna(panel, device); };
            target.Items.Add(item);
        }
        foreach (var device in devices) {
            var busy = _panels.FirstOrDefault(p => p != panel && p.CastingTo == device.Name);
            var item = new MenuItem() {
                Header = $"📺  {device.Name}"
                         + (busy != null ? $"   — switch from \"{busy.TitleText.Text}\" to this video" : ""),
                // greyed for the one playing THIS video, so picking again is a no-op
                IsEnabled = panel != null && device.Name != panel.CastingTo };
            // Renderer devices go through CastOrExplain, which can refuse and offer conversion
            // instead; DLNA items call CastToDlna directly.
            item.Click += (_, _) => { if (panel != null) CastOrExplain(panel, device); UpdateCastButton(); };
            target.Items.Add(item);
        }
        // The placeholder shows only while both lists are empty; it disappears on the next Fill
        // once a device turns up.
        if (devices.Count == 0 && dlna.Count == 0)
            target.Items.Add(new MenuItem() {
                Header = image
                    ? "Looking for TVs that can show pictures (DLNA)… (make sure the TV is on)"
                    : "Looking for TVs… (make sure the TV is on)",
                IsEnabled = false });
        var search = new MenuItem() { Header = "Search again" };
        // Both searches restart; anything they find arrives through Changed and rebuilds this menu
        // while it is still open.
        search.Click += (_, _) => { CastDevices.SearchAgain(clear: true); DlnaDevices.Search(clear: true); };
        target.Items.Add(search);
        // If nothing can play this file as-is, say WHY and offer the conversion
        // instead of a silent nothing.
        if (problem != null && panel != null) {
            target.Items.Add(new Separator());
            target.Items.Add(new MenuItem() {
                Header = $"This file needs converting first: {problem}",
                IsEnabled = false });
            var fix = new MenuItem() { Header = "Convert it to MP4 for casting…" };
            fix.Click += (_, _) => OpenConverter([panel.FilePath]);
            target.Items.Add(fix);
        }
        target.Items.Add(new Separator());
        target.Items.Add(new MenuItem() {
            Header = image
                ? "Pictures go to DLNA TVs (Samsung, LG, Sony…); Chromecast can't show them from here. Same network needed."
                : "Chromecast / Google TV and DLNA TVs (Samsung, LG, Sony…) on the same network. Others: Win+K mirrors the screen.",
            IsEnabled = false });
    }

    /// <summary>The toolbar's own Cast to a TV button and what it does: Cast to a TV.</summary>
    private void CastButton_Click(object sender, RoutedEventArgs e)
    {
        // With no active panel, the first panel that is casting is used, so Play here stays
        // reachable from the toolbar even when nothing is selected.
        var panel = _active ?? _panels.FirstOrDefault(p => p.CastingTo != null);
        // A fresh menu every click, always filled live: a menu built once would
        // serve a stale cast list whenever another TV showed up since.
        var menu = new ContextMenu { PlacementTarget = CastButton, Placement = PlacementMode.Bottom };
        LiveCastItems(menu, panel);
        menu.IsOpen = true;
    }

    /// <summary>The toolbar button's look: green while a video is on a TV, blue when
    /// TVs are around to pick from, greyed otherwise — and a tooltip saying which.</summary>
    private void UpdateCastButton()
    {
        // Returns while CastButton is still null, so Changed events reaching here early cause no
        // null access.
        if (CastButton == null) return;
        // Names from both searches, deduplicated. Renderer "A" with DLNA "A" and "B" gives count 2
        // and the tooltip "one of 2 TVs"; a single name appears in the tooltip itself.
        var targets = CastDevices.Found.Where(r => r.CanRenderVideo).Select(r => r.Name)
            .Concat(DlnaDevices.Found.Select(d => d.Name)).Distinct().ToList();
        var count = targets.Count;
        var playing = _panels.FirstOrDefault(p => p.CastingTo != null);
        CastIcon.Foreground = playing != null
            ? new SolidColorBrush(Color.FromRgb(0x4C, 0xC2, 0x6E))          // casting: green
            : count > 0 ? new SolidColorBrush(Color.FromRgb(0x3A, 0x9B, 0xF5))
                        : (Brush)FindResource("SubText");
        // Dimmed to 0.55 only when nothing is casting and no TV is known.
        CastIcon.Opacity = playing != null || count > 0 ? 1 : 0.55;
        CastButton.ToolTip = playing != null
            ? $"Playing on {playing.CastingTo} — click to bring it back or pick another TV"
            : count > 0
                ? $"Cast the selected video or picture to {(count == 1 ? targets[0] : $"one of {count} TVs")}"
                : "Cast to a TV — none found yet (Chromecast / Google TV or a DLNA TV on the same network)";
    }

    // the logical parent when there is one, else the FrameworkElement's parent
    private static DependencyObject? LogicalTreeHelperParent(DependencyObject d)
        => System.Windows.LogicalTreeHelper.GetParent(d) ?? (d as FrameworkElement)?.Parent;

    /// <summary>
    /// Playing it on a TV: stops showing it here and sends it. But not all TVs play
    /// all formats/codecs, so we first say WHY a file won't play and offer the
    /// conversion, instead of silently casting nothing.
    /// </summary>
    private void CastOrExplain(VideoPanel panel, RendererItem device)
    {
        // A null problem means the file can be sent as it is; otherwise the text says why it
        // can't.
        var problem = panel.CastProblem();
        if (problem != null) {
            App.Log($"Cast: needs converting ({problem})");
            if (MessageBox.Show(this,
                    $"{device.Name} can't play this file as it is: {problem}.\n\nConvert it to an MP4 that TVs can play? (The Convert window opens; cast the new file when it's done.)",
                    "Cast to a TV", MessageBoxButton.YesNo, MessageBoxImage.Information)
                == MessageBoxResult.Yes)
                OpenConverter([panel.FilePath]);
            // Returns without casting even when the user agrees to convert; the converted file has
            // to be cast on its own later.
            return;
        }
        // a TV shows one video at a time: any other panel on it stops casting
        foreach (var other in _panels.Where(p => p != panel && p.CastingTo == device.Name).ToList()) {
            App.Log($"Cast: switching {device.Name} to another video");
            other.StopCasting(back: false);
        }
        // CastTo runs only after other panels have let go of this device name, so at most one
        // panel reports it in CastingTo.
        panel.CastTo(device);
        UpdateCastButton();
    }

    /// <summary>Same hand-off for a DLNA TV.</summary>
    private async void CastToDlna(VideoPanel panel, DlnaDevice device)
    {
        // The matches are collected with ToList before any of them is stopped, so changing their
        // CastingTo doesn't disturb the enumeration.
        foreach (var other in _panels.Where(p => p != panel && p.CastingTo == device.Name).ToList())
            other.StopCasting(back: false);
        await panel.CastToDlna(device);
        // Runs after the awaited hand-off, so the button reflects the state once the DLNA cast
        // call has returned.
        UpdateCastButton();
    }

    /// <summary>A bit after start, so discovery never blocks the window opening.</summary>
    private void StartCastDiscoverySoon()
    {
        // A one-shot timer: Tick stops it first, so discovery starts exactly once, 4 seconds after
        // this call.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Each discovery has its own try, so a failure in one is logged and the other search still
        // starts.
        timer.Tick += (_, _) => { timer.Stop(); try { CastDevices.Start(); }
            catch (Exception ex) { App.Log($"Cast discovery: {ex.Message}"); }
            try { DlnaDevices.Search(clear: false); }
            catch (Exception ex) { App.Log($"DLNA discovery: {ex.Message}"); } };
        // These subscriptions last as long as the window; BeginInvoke moves each button update
        // onto the UI thread.
        CastDevices.Changed += () => Dispatcher.BeginInvoke(UpdateCastButton);
        DlnaDevices.Changed += () => Dispatcher.BeginInvoke(UpdateCastButton);
        // Sets the button's greyed look on load, before either search has reported anything.
        Loaded += (_, _) => UpdateCastButton();
        timer.Start();
    }

    /// <summary>The file of every open panel that isn't a URL, in panel order,
    /// distinct.</summary>
    internal IReadOnlyList<string> OpenFilePathsAll =>
        _panels.Where(p => !p.IsUrl).Select(p => p.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // ---- the tools on open videos/pictures -------------------------------------

    internal void OpenImageTool(IEnumerable<string> files, string? select = null, int turn = 0, CropBox? crop = null)
    {
        // Licensed gets the feature's name; when it returns false, no window is opened or changed.
        if (!Licensed("Editing pictures")) return;
        var list = files.ToList();
        var open = this.OpenWindowOf<ImageToolWindow>();
        if (open != null) {
            // When select is given, only that one file is added and shown rather than the whole
            // list, with turn and crop applied to it.
            open.AddAndShow(select != null ? new List<string> { select } : list,
                select ?? list.FirstOrDefault(), turn, crop);
            BringUp(open);
            return;
        }
        var tool = new ImageToolWindow(this, _data, list);
        // A new window gets the list through its constructor; select, if given, is then shown with
        // an empty add list so that its turn and crop apply.
        if (select != null) tool.AddAndShow(new List<string>(), select, turn, crop);
        tool.Show();
    }

    /// <summary>A picture's file was written again: shows it afresh wherever it's open.</summary>
    internal void PictureReplaced(string path)
    {
        // Paths are compared case-insensitively; each matching picture panel has its rotation set
        // back to 0 and reloads the rewritten file.
        foreach (var panel in _panels.Where(p => p.IsImage
                     && string.Equals(p.FilePath, path, StringComparison.OrdinalIgnoreCase))) {
            panel.Rotation = 0;
            panel.Reload();
        }
        RefreshTree();
    }

    internal void OpenSlideshowMaker(IEnumerable<string> pictures)
    {
        if (!Licensed("Making a video")) return;
        // An existing slideshow window takes the pictures in addition to its own, rather than a
        // second window opening.
        var open = this.OpenWindowOf<SlideshowWindow>();
        if (open != null) {
            open.AddPictures(pictures);
            BringUp(open);
            return;
        }
        new SlideshowWindow(this, _data, pictures).Show();
    }

    internal void OpenCreator(string? project = null, IEnumerable<string>? media = null)
    {
        if (!Licensed("Making a video")) return;
        // An open creator is reused only when no project is asked for; OpenCreator("x") always
        // builds a new window, even if one is already open.
        var open = Application.Current.Windows.OfType<CreatorWindow>().FirstOrDefault();
        if (open != null && project == null) {
            if (media != null) open.AddMediaFiles(media);
            BringUp(open);
            return;
        }
        // A constructor failure is logged in full and shown as a message, so a broken project
        // doesn't throw out of the caller.
        try {
            new CreatorWindow(this, _data, project, media).Show();
        }
        catch (Exception ex) {
            App.Log($"Video creator: {ex}");
            ShowMessage($"Can't open the video creator: {ex.Message}");
        }
    }

    internal void OpenCollage(IEnumerable<string> pictures)
    {
        if (!Licensed("Making a collage")) return;
        // Only a collage window whose IsNew is true takes the pictures; when every open collage is
        // not new, a fresh window opens.
        var open = Application.Current.Windows.OfType<FreeCollageWindow>().FirstOrDefault(w => w.IsNew);
        if (open != null) {
            open.AddMissing(pictures);
            BringUp(open);
            return;
        }
        new FreeCollageWindow(this, _data, pictures, null, null).Show();
    }

    internal void OpenBanner(IEnumerable<string> pictures)
    {
        if (!Licensed("Making a banner")) return;
        // Banners never reuse a window; each call opens another one with its own copy of the list.
        new BannerWindow(this, _data, pictures.ToList()).Show();
    }

    internal void OpenThumbSheets(IEnumerable<string> files)
    {
        if (!Licensed("Making a thumbnail sheet")) return;
        // The sequence is materialised once, so the same list goes to either the open window or a
        // new one.
        var list = files.ToList();
        var open = this.OpenWindowOf<ThumbSheetWindow>();
        if (open != null) {
            open.AddAndShow(list);
            BringUp(open);
            return;
        }
        new ThumbSheetWindow(this, _data, list).Show();
    }

    /// <summary>Opens the video's editor on its GIF tab, set to the given part; asks
    /// for a video first when none is given.</summary>
    internal GifPage? OpenGifMaker(string? video, TimeSpan from, TimeSpan? to)
    {
        if (!Licensed("Making a GIF")) return null;
        if (video == null) {
            var dialog = new OpenFileDialog {
                Title = "Make a GIF from",
                Filter = "Videos|" + string.Join(";", VideoExtensions.Select(x => "*" + x)) + "|All files|*.*" };
            // A cancelled dialog returns null before any editor opens.
            if (dialog.ShowDialog(this) != true) return null;
            video = dialog.FileName;
        }
        // If the editor doesn't open, the ?. chain yields null, SetPart is skipped and null is
        // returned.
        var gif = OpenVideoEditor(video, from, EditTab.Gif, "Making a GIF")?.Gif;
        // The range is set after the editor is open; a null to is passed through unchanged to
        // SetPart.
        gif?.SetPart(from, to);
        return gif;
    }
}
