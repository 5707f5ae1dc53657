/*
 * The video creator's window. It hosts the media list on the left, the picture (StageView fed by
 * a PreviewRenderer) in the middle, the Inspector on the right and the TimelineView underneath,
 * and keeps the one Project they all show. Every edit from any of them comes in through Apply,
 * which keeps an undo stack where changes carrying the same key merge into one step. Files
 * dropped on a lane become clips (probed in the background), the keys split, delete, undo and
 * play, playing runs a ProjectPlayer whose clock moves the playhead, projects are saved and
 * opened as .msvideo files, and the export renders through VideoEditor with progress and Stop.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalvaVex.Editing;
using Microsoft.Win32;

namespace CalvaVex.Creator;

/// <summary>Makes a video from clips laid on tracks: pictures, videos, sounds, words and colours.</summary>
internal sealed class CreatorWindow : Window
{
    /// <summary>The sound files a sound track takes, as the sound page offers them.</summary>
    static readonly HashSet<string> SoundExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".m4a", ".aac", ".wma", ".flac", ".ogg" };
    /// <summary>How long a picture stands on the timeline when it is dropped.</summary>
    const double PictureSeconds = 5;

    readonly MainWindow _main;
    readonly AppData _data;
    readonly TimelineView _timeline = new();
    readonly StageView _stage = new();
    readonly Inspector _inspector;
    readonly PreviewRenderer _preview;
    readonly ListBox _media = new() { SelectionMode = SelectionMode.Extended, AllowDrop = true,
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), BorderBrush = ToolUi.Line, Foreground = ToolUi.Text };
    readonly ScrollBar _scroll = new() { Orientation = Orientation.Horizontal, Height = 14 };
    readonly TextBlock _status = new() { Foreground = ToolUi.Grey, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    readonly ProgressBar _bar = ToolUi.Progress();
    readonly ComboBox _exportSize = ToolUi.Combo(["As the project", "720 high", "480 high"], 0);
    readonly Button _play, _export;
    readonly ColumnDefinition _mediaColumn, _settingsColumn;
    readonly RowDefinition _timelineRow;
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>Earlier projects, newest on top, and the key of the step on top.</summary>
    readonly Stack<Project> _undo = new();
    string? _lastKey;
    Project _project;
    /// <summary>The file the project was opened from or last saved to; null for a new one.</summary>
    string? _path;
    bool _dirty;
    ProjectPlayer? _player;
    CancellationTokenSource? _cts;
    Point _dragFrom;

    public CreatorWindow(MainWindow main, AppData data, string? projectPath, IEnumerable<string>? media)
    {
        _main = main;
        _data = data;
        // A project that can't be read throws here, before anything is shown.
        _project = projectPath is null ? Project.New() : Project.Load(projectPath);
        _path = projectPath;
        ToolUi.SetUp(this, main, "Video creator", 1400, 900);
        _inspector = new Inspector(() => _project, () => _timeline.Playhead);
        _preview = new PreviewRenderer(Dispatcher);

        // Top: file and edit buttons, the export choice and the status.
        _play = ToolUi.Button("▶ Play", TogglePlay);
        _export = ToolUi.Button("Make the video…", Export, true);
        _bar.Width = 160;
        _bar.Visibility = Visibility.Collapsed;
        var top = ToolUi.Row(ToolUi.Button("Open…", OpenProject), ToolUi.Button("Save", () => Save(false)),
            ToolUi.Button("Save as…", () => Save(true)), ToolUi.Button("Undo", Undo), ToolUi.Button("Split", Split),
            _play, _exportSize, _export, _bar, _status);
        top.Margin = new Thickness(8);
        DockPanel.SetDock(top, Dock.Top);

        // Left: the project's media, dragged from here onto the tracks.
        var bin = new DockPanel { Margin = new Thickness(8, 0, 0, 0) };
        var add = ToolUi.Button("Add media…", ChooseMedia);
        DockPanel.SetDock(add, Dock.Top);
        bin.Children.Add(add);
        bin.Children.Add(_media);
        _media.PreviewMouseLeftButtonDown += (_, e) => _dragFrom = e.GetPosition(_media);
        _media.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || (e.GetPosition(_media) - _dragFrom).Length < 6) return;
            var files = _media.SelectedItems.OfType<ListBoxItem>().Select(i => (string)i.Tag).ToArray();
            if (files.Length > 0) DragDrop.DoDragDrop(_media, new DataObject(DataFormats.FileDrop, files), DragDropEffects.Copy);
        };
        _media.Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] files) AddMediaFiles(files); };

        // The middle and right, over the timeline; the sizes come back as they were left.
        var grid = new Grid();
        _mediaColumn = new ColumnDefinition { Width = new GridLength(data.CreatorMediaWidth > 0 ? data.CreatorMediaWidth : 240) };
        _settingsColumn = new ColumnDefinition { Width = new GridLength(data.CreatorSettingsWidth > 0 ? data.CreatorSettingsWidth : 320) };
        _timelineRow = new RowDefinition { Height = new GridLength(data.CreatorTimelineHeight > 0 ? data.CreatorTimelineHeight : 300) };
        foreach (var c in new[] { _mediaColumn, new() { Width = GridLength.Auto }, new(), new() { Width = GridLength.Auto }, _settingsColumn })
            grid.ColumnDefinitions.Add(c);
        foreach (var r in new[] { new RowDefinition(), new() { Height = GridLength.Auto }, _timelineRow })
            grid.RowDefinitions.Add(r);
        Place(grid, bin, 0, 0);
        Place(grid, new GridSplitter { Width = 5, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch }, 0, 1);
        Place(grid, _stage, 0, 2);
        Place(grid, new GridSplitter { Width = 5, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch }, 0, 3);
        Place(grid, _inspector, 0, 4);
        var split = new GridSplitter { Height = 5, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch };
        Place(grid, split, 1, 0);
        Grid.SetColumnSpan(split, 5);
        var lanes = new DockPanel();
        DockPanel.SetDock(_scroll, Dock.Bottom);
        lanes.Children.Add(_scroll);
        lanes.Children.Add(new ScrollViewer { Content = _timeline, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Place(grid, lanes, 2, 0);
        Grid.SetColumnSpan(lanes, 5);
        var root = new DockPanel();
        root.Children.Add(top);
        root.Children.Add(grid);
        Content = root;

        Wire();
        PreviewKeyDown += Keys;
        Closing += OnClosing;
        Closed += (_, _) => { StopPlaying(); _preview.Dispose(); };
        ShowAll();
        _inspector.ShowClip(null, 0);
        if (media != null) AddMediaFiles(media);
        _dirty = false;
        Title = Caption;
    }

    static void Place(Grid g, UIElement e, int row, int column)
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, column);
        g.Children.Add(e);
    }

    /// <summary>True for the sound files that go on a sound track.</summary>
    public static bool IsSoundFile(string path) => SoundExtensions.Contains(Path.GetExtension(path));

    /// <summary>Puts files in the media list, to be dragged onto the tracks.</summary>
    public void AddMediaFiles(IEnumerable<string> paths)
    {
        var add = paths.Where(p => File.Exists(p) && (IsSoundFile(p) || MainWindow.IsMediaFile(p)))
            .Where(p => !_project.Media.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
        if (add.Count > 0) Apply(_project with { Media = _project.Media.Concat(add).ToList() }, null);
    }

    /// <summary>Hands the events of the parts to the project.</summary>
    void Wire()
    {
        _timeline.Changed += Apply;
        _timeline.Seek += t => { SeekTo(t); if (_player != null) { StopPlaying(); TogglePlay(); } };
        _timeline.SelectionChanged += ShowSelection;
        _timeline.ViewChanged += ShowScroll;
        _timeline.FilesDropped += Dropped;
        _timeline.ClipMenu += (c, p) => Menu(_timeline,
            ("Split at the playhead", Split), ("Remove", Remove),
            ("Remove and close the gap", () => Apply(_project.WithoutAndClosed(_timeline.Selected.ToHashSet()), null)));
        _timeline.TrackMenu += (t, p) => Menu(_timeline,
            ("Add words here", () => AddClip(t, new Clip { Kind = ClipKind.Text, Name = "Words", Length = PictureSeconds,
                Text = new TextLayer("Your words", "Segoe UI", 8, Colors.White) })),
            ("Add a colour here", () => AddClip(t, new Clip { Kind = ClipKind.Colour, Name = "Colour", Length = PictureSeconds })));
        _scroll.Scroll += (_, _) => _timeline.ScrollTo(_scroll.Value);
        _stage.SizeChanged += (_, _) => Request();
        _stage.PoseSource(id => _project.Find(id)?.PoseAt(_timeline.Playhead)!);
        _stage.Picked += id =>
        {
            _timeline.Selected.Clear();
            if (id != null) _timeline.Selected.Add(id);
            _timeline.InvalidateVisual();
            ShowSelection();
        };
        _stage.Posed += (id, pose, key) => { if (_project.Find(id) is { } c) Apply(_project.With(c.Posed(pose, _timeline.Playhead)), key); };
        _stage.ColourPicked += colour =>
        {
            if (Single() is { } c) Apply(_project.With(c with { Key = colour }), null);
        };
        _preview.Ready += (px, w, h, boxes, _) => _stage.Show(px, w, h, boxes);
        _inspector.ClipChanged += (c, key) => Apply(_project.With(c), key);
        _inspector.ProjectChanged += Apply;
        _inspector.PickColour += () => { _stage.PickingColour = true; _stage.Cursor = Cursors.Cross; };
        _tick.Tick += (_, _) =>
        {
            if (_player == null) return;
            double now = _player.Now;
            if (now >= _project.Length) { StopPlaying(); now = _project.Length; }
            SeekTo(now, true);
        };
    }

    string Caption => "Video creator — " + (_path is null ? "new video" : Path.GetFileNameWithoutExtension(_path)) + (_dirty ? " *" : "");

    /// <summary>
    /// Takes a changed project. A change with the same key as the last one joins its undo step
    /// (one drag, one run of typing); any other starts a new step.
    /// </summary>
    void Apply(Project p, string? key)
    {
        if (key == null || key != _lastKey) _undo.Push(_project);
        _lastKey = key;
        _project = p;
        _dirty = true;
        ShowAll();
    }

    /// <summary>Shows the project everywhere after a change or an undo.</summary>
    void ShowAll()
    {
        int selected = _timeline.Selected.Count;
        // Clips gone from the project leave the selection, and the panel then shows what is left.
        _timeline.Show(_project);
        if (_timeline.Selected.Count != selected) ShowSelection();
        var names = _project.Media.ToList();
        if (!_media.Items.OfType<ListBoxItem>().Select(i => (string)i.Tag).SequenceEqual(names))
        {
            _media.Items.Clear();
            foreach (var m in names) _media.Items.Add(new ListBoxItem { Content = Path.GetFileName(m), Tag = m, ToolTip = m });
        }
        if (Single() is { } c) _inspector.Sync(c);
        Title = Caption;
        ShowScroll();
        Request();
    }

    void ShowScroll()
    {
        _scroll.Maximum = Math.Max(0, _timeline.Extent - _timeline.ViewSeconds * 0.5);
        _scroll.ViewportSize = _timeline.ViewSeconds;
        _scroll.LargeChange = _timeline.ViewSeconds * 0.8;
        _scroll.SmallChange = _timeline.ViewSeconds * 0.1;
        _scroll.Value = _timeline.ScrollTime;
    }

    /// <summary>The one selected clip, or null for none or several.</summary>
    Clip? Single() => _timeline.Selected.Count == 1 ? _project.Find(_timeline.Selected.First()) : null;

    void ShowSelection()
    {
        var c = Single();
        _stage.SelectedId = c?.Id!;
        _inspector.ShowClip(c, _timeline.Selected.Count);
        Request();
    }

    void SeekTo(double t, bool follow = false)
    {
        _timeline.SetPlayhead(t, follow);
        if (Single() is { } c) _inspector.Sync(c);
        Request();
    }

    /// <summary>Asks for the picture at the playhead, at the size the stage shows it.</summary>
    void Request()
    {
        if (_stage.ActualWidth < 2 || _stage.ActualHeight < 2) return;
        var (w, h) = _stage.PixelSize((double)_project.Width / _project.Height);
        _preview.Request(_project, _timeline.Playhead, w, h);
    }

    void Keys(object sender, KeyEventArgs e)
    {
        // Keys typed into a box are words, not commands.
        if (Keyboard.FocusedElement is TextBox) return;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (ctrl && e.Key == Key.Z) Undo();
        else if (ctrl && e.Key == Key.S) Save(false);
        else if (!ctrl && e.Key == Key.S) Split();
        else if (e.Key == Key.Delete) Remove();
        else if (e.Key == Key.Space) TogglePlay();
        else return;
        e.Handled = true;
    }

    void Undo()
    {
        if (_undo.Count == 0) return;
        _project = _undo.Pop();
        _lastKey = null;
        _dirty = true;
        ShowAll();
        ShowSelection();
    }

    void Remove()
    {
        if (_timeline.Selected.Count > 0) Apply(_project.Without(_timeline.Selected.ToHashSet()), null);
    }

    /// <summary>
    /// Cuts each selected clip in two at the playhead, or the clips under it when none is
    /// selected. The second half plays on from the same source second and keeps its motion.
    /// </summary>
    void Split()
    {
        double t = _timeline.Playhead;
        var p = _project;
        var cut = p.Clips.Where(c => (_timeline.Selected.Count == 0 || _timeline.Selected.Contains(c.Id))
            && t > c.Start + 0.05 && t < c.End - 0.05).ToList();
        foreach (var c in cut)
        {
            double at = t - c.Start;
            var first = c with { Length = at, FadeOut = 0, SoundFadeOut = 0, ExitTransition = ClipTransition.None,
                Motions = c.Motions.Where(m => m.At < at).ToList() };
            var second = c with { Id = Guid.NewGuid().ToString("N"), Start = t, Length = c.Length - at,
                In = c.Kind is ClipKind.Video or ClipKind.Sound ? c.SourceAt(t) : c.In,
                FadeIn = 0, SoundFadeIn = 0, Transition = ClipTransition.None,
                Motions = c.Motions.Where(m => m.At > at).Select(m => m with { At = m.At - at }).ToList() };
            if (c.Motions.Count > 0)
            {
                first = first.WithMotion(at, c.PoseAt(t));
                second = second.WithMotion(0, c.PoseAt(t));
            }
            p = p.With(first).Add(p.TrackOf(c.Id)!.Id, second);
        }
        if (cut.Count > 0) Apply(p, null);
    }

    /// <summary>Adds a made clip at the playhead on a track, or the first track that takes it.</summary>
    void AddClip(Track t, Clip c)
    {
        var track = t.Takes(c) ? t : _project.Tracks.FirstOrDefault(x => x.Takes(c));
        if (track != null) Apply(_project.Add(track.Id, c with { Start = _timeline.Playhead }), null);
    }

    /// <summary>Files dropped on a lane become clips there, one after another, once probed.</summary>
    async void Dropped(string[] files, string trackId, double at)
    {
        AddMediaFiles(files);
        _status.Text = "Reading…";
        foreach (var file in files.Where(f => File.Exists(f) && (IsSoundFile(f) || MainWindow.IsMediaFile(f))))
        {
            try
            {
                var clip = await Task.Run(() => ClipFor(file));
                var track = _project.Tracks.FirstOrDefault(x => x.Id == trackId && x.Takes(clip))
                    ?? _project.Tracks.FirstOrDefault(x => x.Takes(clip));
                if (track == null) continue;
                var p = _project.Add(track.Id, clip with { Start = at });
                Apply(p, null);
                at = p.Find(clip.Id)!.End;
            }
            catch (Exception ex) { App.Log("Creator: " + file + ": " + ex.Message); _status.Text = $"Can't use {Path.GetFileName(file)}: {ex.Message}"; return; }
        }
        _status.Text = "";
    }

    /// <summary>A new clip of a whole file: sounds and videos as long as they are, pictures the default length.</summary>
    static Clip ClipFor(string path)
    {
        var clip = new Clip { Path = path, Name = Path.GetFileName(path) };
        if (IsSoundFile(path))
        {
            double s = VideoEditor.SoundDuration(path).TotalSeconds;
            return clip with { Kind = ClipKind.Sound, Length = s, SourceLength = s, HasSound = true };
        }
        if (MainWindow.IsImageFile(path)) return clip with { Kind = ClipKind.Picture, Length = PictureSeconds };
        var info = VideoEditor.Probe(path);
        double length = info.Duration.TotalSeconds;
        if (length <= 0) throw new InvalidDataException("It has no length.");
        return clip with { Kind = ClipKind.Video, Length = length, SourceLength = length, HasSound = info.HasAudio };
    }

    void Menu(FrameworkElement over, params (string Text, Action Do)[] items)
    {
        var menu = new ContextMenu { PlacementTarget = over };
        foreach (var (text, act) in items)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    void TogglePlay()
    {
        if (_player != null) { StopPlaying(); return; }
        if (_project.Length <= 0) return;
        double from = _timeline.Playhead >= _project.Length - 0.05 ? 0 : _timeline.Playhead;
        try { _player = new ProjectPlayer(_project, from, 1); }
        catch (Exception ex) { _status.Text = "Can't play: " + ex.Message; return; }
        _play.Content = "❚❚ Pause";
        _tick.Start();
    }

    void StopPlaying()
    {
        _tick.Stop();
        _player?.Dispose();
        _player = null;
        _play.Content = "▶ Play";
    }

    void ChooseMedia()
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Add media",
            Filter = "Videos, pictures and sounds|" + string.Join(";", MainWindow.VideoExtensions
                .Concat(MainWindow.ImageExtensions).Concat(SoundExtensions).Select(x => "*" + x)) + "|All files|*.*" };
        if (dialog.ShowDialog(this) == true) AddMediaFiles(dialog.FileNames);
    }

    string ProjectFolder => string.IsNullOrWhiteSpace(_data.CreatorFolder) ? Folders.MadeVideos : _data.CreatorFolder;

    void OpenProject()
    {
        if (!AskToSave()) return;
        var dialog = new OpenFileDialog { Title = "Open a video project", InitialDirectory = ProjectFolder,
            Filter = $"Video projects|*{Project.Extension}" };
        if (dialog.ShowDialog(this) != true) return;
        try { _project = Project.Load(dialog.FileName); }
        catch (Exception ex) { MessageBox.Show(this, "Can't open it: " + ex.Message, Title); return; }
        StopPlaying();
        _path = dialog.FileName;
        _data.CreatorFolder = Path.GetDirectoryName(_path);
        _undo.Clear();
        _lastKey = null;
        _dirty = false;
        _timeline.Selected.Clear();
        SeekTo(0);
        ShowAll();
        ShowSelection();
    }

    /// <summary>Saves to the project's file, or asks where first. False when nothing was saved.</summary>
    bool Save(bool ask)
    {
        if (ask || _path is null)
        {
            Directory.CreateDirectory(ProjectFolder);
            var dialog = new SaveFileDialog { Title = "Save the video project", InitialDirectory = ProjectFolder,
                Filter = $"Video projects|*{Project.Extension}", DefaultExt = Project.Extension, AddExtension = true,
                FileName = _path is null ? "Video " + DateTime.Now.ToString("yyyy-MM-dd") : Path.GetFileName(_path) };
            if (dialog.ShowDialog(this) != true) return false;
            _path = dialog.FileName;
            _data.CreatorFolder = Path.GetDirectoryName(_path);
        }
        try { _project.SaveTo(_path); }
        catch (Exception ex) { MessageBox.Show(this, "Can't save it: " + ex.Message, Title); return false; }
        _dirty = false;
        _status.Text = "Saved.";
        Title = Caption;
        return true;
    }

    /// <summary>Offers to save unsaved changes. False when the user cancels.</summary>
    bool AskToSave()
    {
        if (!_dirty) return true;
        var ask = MessageBox.Show(this, "Save the changes to this video project?", "Video creator",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return ask == MessageBoxResult.No || ask == MessageBoxResult.Yes && Save(false);
    }

    async void Export()
    {
        if (_cts != null) { _cts.Cancel(); return; }
        if (_project.Length <= 0) { _status.Text = "There's nothing on the timeline yet."; return; }
        StopPlaying();
        var folder = string.IsNullOrWhiteSpace(_data.CreateFolder) ? Folders.MadeVideos : _data.CreateFolder;
        try { Directory.CreateDirectory(folder); } catch { }
        string name = _path is null ? "Video " + DateTime.Now.ToString("yyyy-MM-dd") : Path.GetFileNameWithoutExtension(_path);
        var dialog = new SaveFileDialog { Title = "Save the video as", Filter = "MP4 video|*.mp4", DefaultExt = ".mp4",
            AddExtension = true, InitialDirectory = folder, FileName = Path.GetFileName(ImageTools.FreeName(folder, name, ".mp4")) };
        if (dialog.ShowDialog(this) != true) return;
        _data.CreateFolder = Path.GetDirectoryName(dialog.FileName);
        int height = _exportSize.SelectedIndex switch { 1 => 720, 2 => 480, _ => _project.Height };
        _cts = new CancellationTokenSource();
        _export.Content = "Stop";
        _bar.Value = 0;
        _bar.Visibility = Visibility.Visible;
        _status.Text = "Making the video…";
        try
        {
            await VideoEditor.RenderProjectAsync(_project, dialog.FileName, height, 0.14,
                new Progress<double>(v => { _bar.Value = v; _status.Text = $"Making the video… {v:P0}"; }), _cts.Token);
            _status.Text = "Done: " + Path.GetFileName(dialog.FileName);
            _main.NoteMadeFile(dialog.FileName);
        }
        catch (OperationCanceledException) { _status.Text = "Stopped — nothing was saved."; }
        catch (Exception ex) { _status.Text = "Couldn't make the video: " + ex.Message; App.Log("Creator export failed: " + ex); }
        finally
        {
            _cts = null;
            _export.Content = "Make the video…";
            _bar.Visibility = Visibility.Collapsed;
        }
    }

    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A running export is stopped first; the window closes when asked again.
        if (_cts != null) { _cts.Cancel(); e.Cancel = true; return; }
        if (!AskToSave()) { e.Cancel = true; return; }
        _data.CreatorMediaWidth = _mediaColumn.ActualWidth;
        _data.CreatorSettingsWidth = _settingsColumn.ActualWidth;
        _data.CreatorTimelineHeight = _timelineRow.ActualHeight;
    }
}
