/*
 * Builds the editing window for one video: it probes the file once, builds the timeline from the
 * result, and lays out grouped tab buttons, a page area, and a row of undo, summary, Save and
 * Cancel controls. Every change to the VideoEdit goes through Change, Undo or SetCaptionLines into
 * Set, which hands the new edit to the timeline and to every page created so far, then refreshes
 * the buttons and the summary. Pages are created the first time a tab is shown or asked for, and
 * they are kept after that. Show puts the chosen page either in the scrolling host or in the
 * filling host. Unsaved compares the current edit with the one last passed to Saved, plus a flag
 * for sound changes, and Closing asks before those are thrown away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using CalvaVex.Editing;
using Brushes = System.Windows.Media.Brushes;
using File = System.IO.File;
using Path = System.IO.Path;

namespace CalvaVex;
/// <summary>
/// Edits a video: tabs for cutting, the picture, text, sound and saving on the left, and the
/// timeline with its preview on the right.
/// </summary>
sealed class EditVideoWindow : Window {
    private readonly MainWindow _main;
    private readonly AppData _data;
    /// <summary>
    /// Holds only the pages created so far, through Page. Set, UpdatePrimary and Cancel look only
    /// at these pages.
    /// </summary>
    private readonly Dictionary<EditTab, EditPage> _pages = new();
    /// <summary>
    /// Holds sub-tab buttons only for groups with more than one tab. Single-tab groups have no
    /// entry here, just their group button.
    /// </summary>
    private readonly Dictionary<EditTab, ToggleButton> _tabs = new();
    private readonly List<TabGroup> _groups = new();
    private readonly ContentControl _pageHost = new() { Focusable = false };
    private readonly ScrollViewer _pageScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    private readonly Grid _grid = new() { Margin = new Thickness(14, 12, 14, 12) };
    private readonly ContentControl _fillHost = new() { Focusable = false };
    /// <summary>
    /// The page now shown. It stays null until the first Show, and until then UpdatePrimary and
    /// ModeChanged treat the window as having no page.
    /// </summary>
    private EditPage? _page;

    /// <summary>The tabs' width when it's never been changed, or after double-clicking the divider.</summary>
    private const double UsualPaneWidth = 400;
    /// <summary>
    /// Its width is stored in data.EditVideoPaneWidth when the window closes and read again in the
    /// constructor.
    /// </summary>
    private readonly ColumnDefinition _leftColumn;
    private readonly ContentControl _toolsHost = new() { Focusable = false, Margin = new Thickness(0, 0, 0, 6) };
    private readonly Button _undoButton;
    private readonly Button _redoButton;
    private readonly Button _primary;
    private readonly Button _cancel;
    private readonly TextBlock _summary = new() {
        Foreground = EditJobPanel.Grey,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 10, 0),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    /// <summary>
    /// Earlier edits, with the newest at the end. Redo moves them between this list and _redo.
    /// </summary>
    private readonly List<VideoEdit> _undo = new();
    private readonly List<VideoEdit> _redo = new();
    /// <summary>
    /// The edit last passed to Saved. It starts as the plain edit the window opens with, so a fresh
    /// window counts as saved.
    /// </summary>
    private VideoEdit? _savedEdit;
    /// <summary>
    /// Set by SoundChanged and cleared by Saved, because sound settings live on the Sound page
    /// rather than in Edit.
    /// </summary>
    private bool _soundChanged;
    /// <summary>
    /// The kind and time of the last Change. Change uses them to merge quick changes of one kind
    /// into a single undo step.
    /// </summary>
    private string? _lastKind;
    private DateTime _lastChange;

    public string FilePath { get; }
    public string BaseTitle { get; }
    public EditTimeline Timeline { get; }
    public int SourceWidth { get; }
    public int SourceHeight { get; }
    public bool SourceHasSound { get; }

    public EditVideoWindow(MainWindow main, AppData data, string path, TimeSpan start) {
        _main = main;
        _data = data;
        FilePath = path;
        // The file is probed once. The timeline, the source size and SourceHasSound all come from
        // this one result.
        VideoEditor.Info probe = VideoEditor.Probe(path);
        Timeline = new EditTimeline(path, probe, start.TotalSeconds);
        SourceWidth = probe.ShownWidth;
        SourceHeight = probe.ShownHeight;
        SourceHasSound = probe.HasAudio;
        Title = BaseTitle = $"Edit video — {Path.GetFileName(path)}";

        // As big as the work area allows, up to a limit.
        const double Widest = 1400, Narrowest = 900;
        Rect area = SystemParameters.WorkArea;
        // The width is the work area minus 20, kept between 900 and 1400. For example, a 1200-wide
        // area gives min(1400, max(900, 1180)) = 1180, while a 700-wide area still gives 900.
        // Height follows the same rule with 640 and 940.
        Width = Math.Min(Widest, Math.Max(Narrowest, area.Width - 20));
        const double Tallest = 940, Shortest = 640;
        area = SystemParameters.WorkArea;
        Height = Math.Min(Tallest, Math.Max(Shortest, area.Height - 20));
        MinWidth = 780;
        MinHeight = 620;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Centres the window over the main window, but never left of the virtual screen's left
        // edge or above 0.
        Left = Math.Max(SystemParameters.VirtualScreenLeft, main.Left + (main.ActualWidth - Width) / 2);
        Top = Math.Max(0, main.Top + (main.ActualHeight - Height) / 2);
        Background = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x26));
        Icon = main.Icon;
        TaskbarItemInfo = new TaskbarItemInfo();

        StackPanel tabs = new() { Margin = new Thickness(0, 0, 0, 2) };
        List<FrameworkElement> groupButtons = new();
        List<FrameworkElement> groupHalves = new();
        // Each entry is a group button's label and tip, plus its tabs. Single-tab groups leave the
        // tab name and tip empty because they get no sub-tab button.
        foreach ((string label, string tooltip, (EditTab Tab, string Name, string Tip)[] group) in new (string, string, (EditTab, string, string)[])[] {
            ("✂  Cut", "Trim, cut parts out, change the speed, or split it up",
                new[] {
                    (EditTab.Trim, "Trim and speed", "Cut parts out, change the speed, freeze the picture, fade in and out"),
                    (EditTab.Split, "Split into parts", "Make several videos out of it"),
                }),
            ("▣  Picture", "Crop, turn, flip, and change the colours",
                new[] { (EditTab.Picture, "", "") }),
            ("T  Text", "Titles, captions and the transcript",
                new[] {
                    (EditTab.Text, "Titles", "Titles and other words on the picture"),
                    (EditTab.Transcript, "Captions and transcript", "Turn the speech into text, subtitles or captions"),
                }),
            ("♫  Sound", "Add or replace the sound, or record commentary",
                new[] { (EditTab.Sound, "", "") }),
            ("💾  Save", "Save it all as a new video, or make a GIF",
                new[] {
                    (EditTab.Save, "New video", "Size, quality and folder for the new video"),
                    (EditTab.Gif, "GIF", "Turn part of it into an animated GIF"),
                }),
        }) {
            ToggleButton button = ToolButton(label, tooltip);
            // Last starts as the group's first tab. Show updates it, so clicking a group button
            // reopens the tab last used in that group.
            TabGroup entry = new(button, group.Select(t => t.Tab).ToArray()) { Last = group[0].Tab };
            button.Click += (_, _) => Show(entry.Last);
            groupButtons.Add(button);
            // Only groups with more than one tab get a row of sub-tab buttons (Halves). Show makes
            // just the picked group's row visible.
            if (group.Length > 1) {
                FrameworkElement[] halfButtons = group.Select(t => {
                    ToggleButton tabButton = ToolButton(t.Name, t.Tip);
                    tabButton.Click += (_, _) => Show(t.Tab);
                    _tabs[t.Tab] = tabButton;
                    return (FrameworkElement)tabButton;
                }).ToArray();
                entry.Halves = Pane.Buttons(halfButtons);
                groupHalves.Add(entry.Halves);
            }
            _groups.Add(entry);
        }
        // The row of group buttons comes first, then every group's sub-tab row stacked below it,
        // then a divider line.
        tabs.Children.Add(Pane.Buttons(groupButtons.ToArray()));
        foreach (FrameworkElement halves in groupHalves) {
            tabs.Children.Add(halves);
        }
        tabs.Children.Add(new Border {
            Height = 1,
            Background = ToolUi.Line,
            Margin = new Thickness(0, 4, 0, 0),
        });

        // Both buttons start disabled. Set enables each one only when its list has entries.
        _undoButton = ToolUi.Button("↶", () => Undo(false));
        _undoButton.ToolTip = "Undo (Ctrl+Z)";
        _redoButton = ToolUi.Button("↷", () => Undo(true));
        _redoButton.ToolTip = "Redo (Ctrl+Y)";
        foreach (Button button in new[] { _undoButton, _redoButton }) {
            button.MinWidth = 36;
            button.IsEnabled = false;
            button.Focusable = false;
        }

        DockPanel left = new();
        DockPanel.SetDock(tabs, Dock.Top);
        DockPanel.SetDock(_toolsHost, Dock.Top);
        left.Children.Add(tabs);
        left.Children.Add(_toolsHost);
        _pageScroll.Content = _pageHost;
        // Full-size pages take the area itself; the rest scroll inside it.
        Grid content = new();
        content.Children.Add(_pageScroll);
        content.Children.Add(_fillHost);
        left.Children.Add(content);

        // A stored width of 0 or less means the usual width.
        _leftColumn = new ColumnDefinition {
            Width = new GridLength(data.EditVideoPaneWidth > 0 ? data.EditVideoPaneWidth : UsualPaneWidth),
            MinWidth = 300,
        };
        Grid body = new();
        body.ColumnDefinitions.Add(_leftColumn);
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(13) });
        body.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 380 });
        // Resizes the tab column and the timeline column on either side of it. Each column keeps
        // its MinWidth of 300 and 380.
        GridSplitter splitter = new() {
            Width = 13,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            Background = Brushes.Transparent,
            Focusable = false,
            BorderBrush = ToolUi.Line,
            BorderThickness = new Thickness(0),
            ToolTip = "Drag to make the tabs wider or narrower (double-click: the usual width)",
        };
        splitter.MouseDoubleClick += (_, _) => _leftColumn.Width = new GridLength(UsualPaneWidth);
        // The visible divider is a 1-pixel line under the splitter. It ignores hit testing, so
        // drags reach the splitter.
        Border line = new() { Width = 1, Background = ToolUi.Line, HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
        foreach (UIElement element in new UIElement[] { line, splitter }) {
            Grid.SetColumn(element, 1);
            body.Children.Add(element);
        }
        Grid.SetColumn(Timeline, 2);
        body.Children.Add(left);
        body.Children.Add(Timeline);
        // Keeps at least 460 pixels for the rest of the window, but never less than the column's
        // 300 minimum. A 1000-wide window caps the tabs at 540.
        SizeChanged += (_, _) => _leftColumn.MaxWidth = Math.Max(300, ActualWidth - 460);

        // Runs the current page's own primary action. It does nothing before a page has been
        // shown.
        _primary = ToolUi.Button("Save video", () => _page?.Primary(), primary: true);
        // While any page is busy, Cancel stops the first busy page it finds. Only when nothing is
        // busy does it close the window, and closing still goes through the unsaved prompt.
        _cancel = ToolUi.Button("Cancel", () => {
            EditPage? page = _pages.Values.FirstOrDefault(p => p.Busy);
            if (page != null) {
                page.CancelWork();
            } else {
                Close();
            }
        });
        _primary.Padding = _cancel.Padding = new Thickness(18, 7, 18, 7);
        _primary.Focusable = _cancel.Focusable = false;
        // Save and Cancel dock right and undo and redo dock left. The summary, added last, fills
        // the space between them.
        DockPanel actions = new() { Margin = new Thickness(0, 10, 0, 0) };
        // The undo controls are for the edit, not for the saved file, so they're on their own —
        // over on the left, away from Save and Cancel.
        UIElement save = ToolUi.Row(_primary, _cancel);
        UIElement edits = ToolUi.Row(_undoButton, _redoButton);
        DockPanel.SetDock(save, Dock.Right);
        DockPanel.SetDock(edits, Dock.Left);
        actions.Children.Add(save);
        actions.Children.Add(edits);
        actions.Children.Add(_summary);

        _grid.RowDefinitions.Add(new RowDefinition());
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(actions, 1);
        _grid.Children.Add(body);
        _grid.Children.Add(actions);
        Content = _grid;
        // Keys typed into text boxes and combo boxes are left alone. Ctrl+Z undoes and Ctrl+Y
        // redoes only when Control is the only modifier. Other Control combinations pass through.
        // Any other key goes to the current page first, then to the timeline.
        PreviewKeyDown += (_, e) => {
            if (e.OriginalSource is TextBox or ComboBox or ComboBoxItem) {
                return;
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Z or Key.Y) {
                Undo(e.Key == Key.Y);
                e.Handled = true;
            } else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                return;
            } else if (_page?.OnKey(e) == true || Timeline.HandleKey(e.Key)) {
                e.Handled = true;
            }
        };
        Closing += (_, e) => {
            // If something else has already cancelled the close, no prompt is shown. Any answer
            // but Yes keeps the window open.
            if (!e.Cancel && Unsaved && MessageBox.Show(
                    this,
                    "Close without saving your edits?",
                    BaseTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes) {
                e.Cancel = true;
            }
        };
        Closed += (_, _) => {
            Timeline.Dispose();
            // A width within 1 pixel of the usual width is stored as 0, so the next window opens
            // at UsualPaneWidth.
            data.EditVideoPaneWidth = _leftColumn.ActualWidth > 0 && Math.Abs(_leftColumn.ActualWidth - UsualPaneWidth) > 1
                ? _leftColumn.ActualWidth : 0;
            main.SaveSettings();
        };
        // Points placed on the preview stage go to whichever page is current.
        Timeline.Stage.Placed += at => _page?.Placed(at);
        // The starting edit carries only the length. It also becomes the saved baseline, so
        // Unsaved starts out false.
        Edit = new VideoEdit { Length = Timeline.Length };
        _savedEdit = Edit;
    }

    public VideoEdit Edit { get; private set; }
    /// <summary>
    /// This is null when the Sound page has never been created, has no settings, or its settings
    /// are plain. The cast holds because Page always makes a SoundPage for EditTab.Sound.
    /// </summary>
    public SoundSettings? SoundSettings
        => _pages.TryGetValue(EditTab.Sound, out EditPage? p)
            && ((SoundPage)p).Settings is SoundSettings s
            && !s.IsPlain
            ? s : null;

    /// <summary>
    /// Changes the edit so the steps can be undone. Changes of the same kind made close together
    /// (dragging a slider) are one step.
    /// </summary>
    public void Change(Func<VideoEdit, VideoEdit> how, string? kind = null) {
        // A change that returns an equal edit is dropped. No undo step is added and redo is kept.
        VideoEdit next = how(Edit);
        if (next == Edit) {
            return;
        }
        // A new undo step is pushed unless the kind is the same non-null kind as before and less
        // than 1.2 s has passed. The time is refreshed on every change. For example, slider moves
        // of one kind at 0.0, 0.5 and 1.5 s make a single step, which restores the edit from
        // before 0.0.
        if (kind == null || kind != _lastKind || DateTime.UtcNow - _lastChange >= TimeSpan.FromSeconds(1.2)) {
            _undo.Add(Edit);
        }
        // Any real change empties redo, even one that was merged into the last step.
        _redo.Clear();
        (_lastKind, _lastChange) = (kind, DateTime.UtcNow);
        Set(next);
    }

    private void Undo(bool redo) {
        List<VideoEdit> from = redo ? _redo : _undo;
        List<VideoEdit> to = redo ? _undo : _redo;
        if (from.Count == 0) {
            return;
        }
        // The current edit goes onto the opposite list, so undo and redo can swap the same states
        // back and forth.
        to.Add(Edit);
        VideoEdit previous = from[^1];
        from.RemoveAt(from.Count - 1);
        // Clearing the kind makes the next Change start its own step, instead of merging into the
        // step that was just undone.
        _lastKind = null;
        // The captions are not part of the steps, so they stay as they are.
        Set(previous with { CaptionLines = Edit.CaptionLines });
    }

    /// <summary>Writes the edit's captions — and the rest of it is left as it is.</summary>
    public void SetCaptionLines(IReadOnlyList<CaptionLine> lines) {
        // Counts are never negative, so this skips the work only when both the old and the new
        // captions are empty. No undo step is recorded either way.
        if (lines.Count + Edit.CaptionLines.Count <= 0) {
            return;
        }
        Set(Edit with { CaptionLines = lines });
    }

    /// <summary>
    /// The timeline gets the edit before the pages are told, and the buttons and summary are
    /// refreshed last, once both lists are final.
    /// </summary>
    private void Set(VideoEdit e) {
        Edit = e;
        Timeline.Edit = e;
        foreach (EditPage page in _pages.Values) {
            page.EditChanged();
        }
        _undoButton.IsEnabled = _undo.Count > 0;
        _redoButton.IsEnabled = _redo.Count > 0;
        UpdatePrimary();
    }

    /// <summary>
    /// True when the edit isn't plain or the sound settings aren't plain. Saved state plays no part
    /// here, unlike Unsaved.
    /// </summary>
    public bool HasEdits => !Edit.IsPlain || SoundSettings != null;

    public void UpdatePrimary() {
        if (_page == null) {
            return;
        }
        // Work on any page, not just the current one, disables the primary button and switches
        // Cancel's tip to stopping.
        bool busy = _pages.Values.Any(p => p.Busy);
        _primary.Content = _page.PrimaryText;
        _primary.IsEnabled = !busy && _page.PrimaryOn;
        _cancel.ToolTip = busy ? "Stop what's being saved" : "Close without saving";

        List<string> parts = Edit.Describe();
        if (SoundSettings is SoundSettings sound) {
            parts.AddRange(sound.Describe());
        }
        // Joins the edit's parts and the sound's parts, for example "Trimmed  ·  Louder". The
        // tooltip repeats the text, which may be cut short with an ellipsis.
        _summary.Text = parts.Count == 0 ? "No edits yet" : string.Join("  ·  ", parts);
        _summary.ToolTip = parts.Count == 0 ? null : _summary.Text;
    }

    /// <summary>"Save video…" from another window: go to the Save tab, and save it.</summary>
    public async Task SaveVideoAsync() {
        // Show creates the Save page if it doesn't exist yet, so SaveAsync always finds it.
        Show(EditTab.Save);
        await SaveAsync();
    }

    public void SoundChanged() {
        _soundChanged = true;
        // Only the Save page is told, since the sound doesn't live in Edit and the other pages
        // don't react to it.
        if (_pages.TryGetValue(EditTab.Save, out EditPage? p)) {
            p.EditChanged();
        }
        UpdatePrimary();
    }

    /// <summary>
    /// A plain edit never counts as unsaved, even when it differs from the saved one. Undoing every
    /// step back to plain needs no prompt. Sound counts only when it has changed since the last
    /// save and isn't plain.
    /// </summary>
    private bool Unsaved => (!Edit.IsPlain && Edit != _savedEdit) || (_soundChanged && SoundSettings != null);

    /// <summary>
    /// Sets the baseline that Unsaved compares with.
    /// </summary>
    public void Saved(VideoEdit edit) {
        _savedEdit = edit;
        _soundChanged = false;
    }

    /// <summary>
    /// Saves the timeline to a new file and returns the saved files, or null when it didn't run or
    /// was cancelled.
    /// </summary>
    internal Task<IReadOnlyList<string>> SaveAsync() => ((SavePage)Page(EditTab.Save)).SaveAsync();

    /// <summary>
    /// When the picture is plain, no range is given and there is sound to add, only the sound is
    /// rebuilt onto the source picture. The track is disposed after the resound when it is
    /// IDisposable. If no track comes back, options.Sound is turned off. Any other case goes to a
    /// full render that honours from and to.
    /// </summary>
    internal async Task RenderAsync(VideoEdit edit, SoundSettings? sound, string output,
        EditOptions options, IProgress<double> progress, CancellationToken ct,
        double? from = null, double? to = null) {
        // Only the sound is changed: keep the picture and give it the new sound.
        if (edit.IsPlain && from == null && to == null && sound != null) {
            using IDisposable? track = SoundSettings.Build(FilePath, SourceHasSound, edit, new(edit), sound) as IDisposable;
            await VideoEditor.ResoundAsync(FilePath, output, progress, ct,
                options with { Track = track as IAudioTrack, Sound = options.Sound && track != null });
        } else {
            await VideoEditor.RenderEditedAsync(FilePath, edit, sound, output, progress, ct, options, from, to);
        }
    }

    /// <summary>
    /// With no page shown, both cropping and placing are turned off on the stage.
    /// </summary>
    public void ModeChanged() {
        Timeline.Stage.Cropping = _page?.Cropping == true;
        Timeline.Stage.Placing = _page?.Placing == true;
    }

    public EditTab Tab { get; private set; }

    /// <summary>
    /// Checks only the chosen sub-tab and group buttons, records the tab as the group's Last, and
    /// shows only that group's sub-tab row.
    /// </summary>
    public void Show(EditTab tab) {
        foreach ((EditTab t, ToggleButton b) in _tabs) {
            b.IsChecked = t == tab;
        }
        foreach (TabGroup group in _groups) {
            bool here = group.Tabs.Contains(tab);
            group.Button.IsChecked = here;
            if (here) {
                group.Last = tab;
            }
            if (group.Halves is FrameworkElement halves) {
                halves.Visibility = here ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        // Pages that fill the area take it themselves; the rest scroll inside it.
        EditPage page = Page(tab);
        // Tab is updated even when the page doesn't change. The early return then skips Hidden,
        // Shown and the other swap steps for a page that is already shown.
        Tab = tab;
        if (ReferenceEquals(page, _page)) {
            return;
        }
        _page?.Hidden();
        _page = page;
        _pageHost.Content = page.Fills ? null : page;
        _fillHost.Content = page.Fills ? page : null;
        _pageScroll.Visibility = page.Fills ? Visibility.Collapsed : Visibility.Visible;
        Timeline.Mode = page.Mode;
        // Each tool's top margin becomes 0, its bottom 4, and its right margin at least 4. The
        // left margin is kept as it was.
        foreach (FrameworkElement element in page.Tools.Children) {
            element.Margin = new Thickness(
                element.Margin.Left,
                0,
                Math.Max(4, element.Margin.Right),
                4);
        }
        // An empty tool row is removed and collapsed, so it leaves no gap above the page.
        _toolsHost.Content = page.Tools.Children.Count > 0 ? page.Tools : null;
        _toolsHost.Visibility = page.Tools.Children.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Stage modes, then the page's Shown, then the buttons, so the page can rely on the stage
        // being set up when it is shown.
        ModeChanged();
        page.Shown();
        UpdatePrimary();
    }

    /// <summary>
    /// Creates each page once and caches it. Any tab not listed, EditTab.Gif included, gets a
    /// GifPage.
    /// </summary>
    private EditPage Page(EditTab tab) => _pages.TryGetValue(tab, out EditPage? page) ? page : _pages[tab] = tab switch {
        EditTab.Trim => new TrimPage(this),
        EditTab.Picture => new PicturePage(this),
        EditTab.Text => new TextPage(this),
        EditTab.Save => new SavePage(this, _main),
        EditTab.Split => new SplitPage(this, _main),
        EditTab.Sound => new SoundPage(this, _main),
        EditTab.Transcript => new TranscriptPage(this, _main),
        _ => new GifPage(this, _main, _data),
    };

    /// <summary>
    /// Reading any of these creates the page if it doesn't exist yet, and that page then takes part
    /// in Set and UpdatePrimary.
    /// </summary>
    public SplitPage Split => (SplitPage)Page(EditTab.Split);
    public SoundPage Sound => (SoundPage)Page(EditTab.Sound);
    public TranscriptPage Transcript => (TranscriptPage)Page(EditTab.Transcript);
    public GifPage Gif => (GifPage)Page(EditTab.Gif);

    /// <summary>
    /// The style comes from the application resource "ToolToggle". WPF's FindResource throws when
    /// that resource is missing.
    /// </summary>
    internal static ToggleButton ToolButton(string name, string tip) {
        ToggleButton button = new() { Content = name, ToolTip = tip, Focusable = false };
        button.Style = (Style)Application.Current.FindResource("ToolToggle");
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.BorderThickness = new Thickness(0);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        return button;
    }

    /// <summary>
    /// A few tabs that belong together: one button for the group, and, when there's more than
    /// one tab in it, a row of buttons for its own tabs that shows while the group is picked.
    /// </summary>
    private sealed record TabGroup(ToggleButton Button, EditTab[] Tabs) {
        /// <summary>
        /// The row of sub-tab buttons. It is null for single-tab groups.
        /// </summary>
        public FrameworkElement? Halves { get; set; }
        /// <summary>
        /// The tab the group button opens. It starts as the group's first tab and Show updates it.
        /// </summary>
        public EditTab Last { get; set; }
    }
}
