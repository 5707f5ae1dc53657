/*
 * Collects picture paths in a list and builds a SlideComposer from them plus the form's settings,
 * rebuilding it whenever a picture, a per-picture length or an option changes. The preview renders
 * that composer at a reduced size for the moment given by the scrub slider. A play timer moves the
 * slider from the wall clock, and a second timer redraws once scrubbing settles. Making the file
 * reads the settings again at full size, asks for a path, and hands the slides to VideoEditor's
 * MP4 or GIF renderer with progress and cancellation. While that runs, _cts is non-null, which
 * disables Make, turns Close into Stop and keeps the window open.
 */
using CalvaVex.Editing;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalvaVex;

/// <summary>Turns a set of pictures into a video: each one stands on screen for a few
/// seconds (or a length of its own), the pictures move slowly as they do, and they
/// flow into one another with a chosen transition.
///
/// The preview runs the very same composition the file is made from — scrub it, or press
/// Play and let the strip run through.</summary>
internal sealed class SlideshowWindow : Window
{
    /// <summary>
    /// Settings picks the row at the size box's selected index, so the combo built from these
    /// labels and this array share one order.
    /// </summary>
    static readonly (string label, int w, int h)[] Sizes =
    [
        ("Full HD 1920 × 1080 (16:9)", 1920, 1080),
        ("HD 1280 × 720", 1280, 720),
        ("4K 3840 × 2160", 3840, 2160),
        ("Square 1080 × 1080 (Instagram)", 1080, 1080),
        ("Upright 1080 × 1920 (phones, Reels, Shorts)", 1080, 1920),
        ("4:3  1440 × 1080", 1440, 1080),
    ];

    /// <summary>
    /// Settings casts the selected index straight to SlideTransition, so this order must match that
    /// enum's member order.
    /// </summary>
    static readonly string[] TransitionNames =
        ["None (straight cut)", "Crossfade", "Fade through black", "Slide in from the right",
         "Slide up", "Push", "Wipe", "Zoom through", "A random mix"];

    readonly MainWindow _main;
    readonly AppData _data;
    readonly MediaList _list;

    readonly Image _preview = new() { Stretch = Stretch.Uniform };
    readonly Slider _scrub = new() { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _time = ToolUi.Inline("0:00 / 0:00");
    readonly Button _play;

    readonly ComboBox _size = ToolUi.Combo(Sizes.Select(s => s.label), 0);
    readonly ComboBox _fps = ToolUi.Combo(["24", "30", "60"], 1);
    readonly TextBox _seconds = ToolUi.Number(4, 50);
    readonly TextBox _transitionSeconds = ToolUi.Number(1, 50);
    readonly TextBox _itemSeconds = ToolUi.Number(6, 50);
    readonly ComboBox _transition = ToolUi.Combo(TransitionNames, 1);
    readonly ComboBox _motion = ToolUi.Combo(["Still", "Slow zoom in", "Slow zoom and drift (Ken Burns)"], 2);
    readonly ComboBox _fit = ToolUi.Combo(["Fill the frame (crop the edges)", "Whole picture on a blurred copy", "Whole picture on a plain colour"], 1);
    readonly ComboBox _background = ToolUi.ColourCombo(Colors.Black);
    readonly TextBox _title = new() { Width = 300, HorizontalAlignment = HorizontalAlignment.Left, Background = ToolUi.Field, Foreground = ToolUi.Text,
        BorderBrush = ToolUi.Line, CaretBrush = ToolUi.Text, Padding = new Thickness(3, 2, 3, 2) };
    readonly TextBlock _musicText = new() { Foreground = ToolUi.Text, TextTrimming = TextTrimming.CharacterEllipsis,
        MaxWidth = 260, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    readonly Slider _musicVol = ToolUi.Slider(0, 1, 0.8, 110);
    readonly CheckBox _fadeMusic = ToolUi.Check("Fade out at the end", true);

    /// <summary>
    /// Settings maps these three entries to 0.22, 0.14 and 0.08 for the renderer.
    /// </summary>
    readonly ComboBox _quality = ToolUi.Combo(["Best", "Good", "Smaller file"], 1);
    readonly TextBlock _length = new() { Foreground = ToolUi.Text, Margin = new Thickness(0, 10, 0, 0) };
    readonly ProgressBar _bar = ToolUi.Progress();
    readonly TextBlock _status = new() { Foreground = ToolUi.Grey, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    readonly Button _make;

    // Playback advances the strip in real time; scrubbing redraws a moment after the slider stops.
    readonly DispatcherTimer _playTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Started by each slider change while not playing; its tick stops it and draws once, so
    /// dragging does not render every intermediate value.
    /// </summary>
    readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(120) };

    /// <summary>
    /// Null means no music; set only by the Choose and None buttons.
    /// </summary>
    string? _music;
    SlideComposer? _composer;
    /// <summary>
    /// Playback position is _playFrom plus the wall-clock time since _playStart, both set when Play
    /// is pressed.
    /// </summary>
    DateTime _playStart;
    double _playFrom;
    /// <summary>
    /// True while the mouse is held on the slider, so PlayTick leaves the value alone.
    /// </summary>
    bool _scrubbing;
    /// <summary>
    /// Non-null exactly while a render runs; Make, Close, the Closing handler and Rebuild all test
    /// it.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Set only after a render completes, for the Play it here and Show in folder buttons.
    /// </summary>
    string? _lastOutput;

    public SlideshowWindow(MainWindow main, AppData data, IEnumerable<string> pictures)
    {
        _main = main;
        _data = data;
        ToolUi.SetUp(this, main, "Make a video from pictures", 1180, 820);

        _list = new MediaList(this, MainWindow.IsImageFile, () => main.OpenFilePathsAll.Where(MainWindow.IsImageFile), "pictures", withLength: true)
        { Width = 340, Margin = new Thickness(0, 0, 14, 0) };
        // Rebuild first so ShowSelected positions the playhead with the new composer's timings.
        _list.Changed += () => { Rebuild(); ShowSelected(); };
        // Gives the selected pictures a length of their own, or takes it away again.
        var selectedLengthRow = ToolUi.Row(ToolUi.Inline("Selected ones show for"), _itemSeconds, ToolUi.Inline("s"),
            EditJobPanel.Small("Set", () =>
            {
                foreach (var i in _list.Selected)
                {
                    // Out-of-range input is clamped, so typing 200 stores 120 and 0.1 stores 0.5.
                    i.Seconds = Math.Clamp(ToolUi.Read(_itemSeconds, 4), 0.5, 120);
                    i.Status = $"{i.Seconds:0.#} s";
                }
                Rebuild();
            }),
            EditJobPanel.Small("Default", () =>
            {
                // A length of 0 is passed to Slide unchanged, which the Default button uses to
                // hand the picture back to the shared length.
                foreach (var i in _list.Selected) { i.Seconds = 0; i.Status = ""; }
                Rebuild();
            }));
        DockPanel.SetDock(selectedLengthRow, Dock.Bottom);
        // Inserted first so the DockPanel docks it to the bottom before the list's own children
        // take the remaining space.
        _list.Children.Insert(0, selectedLengthRow);
        DockPanel.SetDock(_list, Dock.Left);

        // One preview control with the playback bar under it.
        var picture = new Border { Background = Brushes.Black, Height = 330, BorderBrush = ToolUi.Line, BorderThickness = new Thickness(1), Child = _preview };
        _play = ToolUi.Button("▶ Play", TogglePlay);
        var bar = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(_play, Dock.Left);
        DockPanel.SetDock(_time, Dock.Right);
        bar.Children.Add(_play);
        bar.Children.Add(_time);
        // Added last so, as the DockPanel's last child, the slider fills the width between the
        // Play button and the time.
        bar.Children.Add(_scrub);

        var form = new StackPanel();
        form.Children.Add(ToolUi.Label("Pictures", true));
        form.Children.Add(ToolUi.Row(ToolUi.Inline("Each shows for"), _seconds, ToolUi.Inline("seconds"),
            ToolUi.Inline("   Movement"), _motion));
        form.Children.Add(ToolUi.Row(ToolUi.Inline("Shape"), _fit, _background));
        form.Children.Add(ToolUi.Label("Between pictures", true));
        form.Children.Add(ToolUi.Row(_transition, ToolUi.Inline("lasting"), _transitionSeconds, ToolUi.Inline("seconds")));
        form.Children.Add(ToolUi.Label("Title over the first picture (optional)", true));
        form.Children.Add(_title);
        form.Children.Add(ToolUi.Label("Music (optional)", true));
        form.Children.Add(ToolUi.Row(_musicText,
            ToolUi.Button("Choose…", () =>
            {
                var dlg = new OpenFileDialog { Title = "Music for the video", Filter = "Sound and video files|*.mp3;*.m4a;*.aac;*.wav;*.wma;*.flac;*.mp4;*.mkv;*.mov|All files|*.*" };
                if (dlg.ShowDialog(this) == true) { _music = dlg.FileName; ShowMusic(); }
            }, false),
            ToolUi.Button("None", () => { _music = null; ShowMusic(); }, false)));
        form.Children.Add(ToolUi.Row(ToolUi.Inline("Volume"), _musicVol, _fadeMusic));
        form.Children.Add(ToolUi.Label("Plays on a loop if it's shorter than the video.", false));

        form.Children.Add(ToolUi.Label("Video", true));
        form.Children.Add(ToolUi.Row(_size, ToolUi.Inline("Frames a second"), _fps));
        form.Children.Add(ToolUi.Row(ToolUi.Inline("Quality"), _quality));
        form.Children.Add(_length);

        _make = ToolUi.Button("Make the video…", Make, true);
        var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        bottom.Children.Add(_bar);
        _bar.Visibility = Visibility.Collapsed;
        bottom.Children.Add(_status);
        var buttons = ToolUi.Row(_make,
            ToolUi.Button("Play it here", () => { if (_lastOutput is not null && File.Exists(_lastOutput)) _main.OpenFiles([_lastOutput]); }, false),
            ToolUi.Button("Show in folder", () => { if (_lastOutput is not null) _main.ShowInFolder(_lastOutput); }, false),
            ToolUi.Button("Close", () => { if (_cts is not null) _cts.Cancel(); else Close(); }, false));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 8, 0, 0);
        bottom.Children.Add(buttons);
        DockPanel.SetDock(bottom, Dock.Bottom);

        var root = new DockPanel { Margin = new Thickness(14) };
        // The bottom panel is added first so it spans the full width beneath both the list and the
        // right-hand column.
        root.Children.Add(bottom);
        root.Children.Add(_list);
        var right = new DockPanel();
        right.Children.Add(new StackPanel { Children = { picture, bar } });
        // Children[^1] is the preview stack just added; docking it to the top leaves the scrolling
        // form to fill the rest.
        DockPanel.SetDock(right.Children[^1] as UIElement, Dock.Top);
        right.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 6, 0, 0) });
        root.Children.Add(right);
        Content = root;

        // Quality and the music controls are not listed here; they are read only the next time
        // Settings is called.
        foreach (var option in new[] { _size, _transition, _motion, _fit, _background, _fps })
            option.SelectionChanged += (_, _) => Rebuild();
        foreach (var box in new[] { _seconds, _transitionSeconds, _title })
            box.TextChanged += (_, _) => Rebuild();
        // During playback PlayTick draws each frame itself, so only manual changes arm the redraw
        // timer.
        _scrub.ValueChanged += (_, _) => { if (!_playTimer.IsEnabled) _redraw.Start(); };
        // Grabbing the slider pauses playback so the user's drag is not overwritten.
        _scrub.PreviewMouseDown += (_, _) => { _scrubbing = true; if (_playTimer.IsEnabled) TogglePlay(); };
        _scrub.PreviewMouseUp += (_, _) => _scrubbing = false;
        _redraw.Tick += (_, _) => { _redraw.Stop(); DrawPreview(_scrub.Value); };
        _playTimer.Tick += (_, _) => PlayTick();
        // After a cancelled render finishes, the window stays open; the user has to close it
        // again.
        Closing += (_, e) =>
        {
            if (_cts is not null) { _cts.Cancel(); e.Cancel = true; }  // wait for the render to notice
            else _playTimer.Stop();
        };

        // AddPaths may already raise Changed, but the explicit Rebuild still sets the length text
        // and preview when no pictures were passed.
        ShowMusic();
        _list.AddPaths(pictures);
        Rebuild();
    }

    internal void AddPictures(IEnumerable<string> paths) => _list.AddPaths(paths);

    void ShowMusic() => _musicText.Text = _music is null ? "No music" : Path.GetFileName(_music);

    SlideshowSettings Settings(bool forPreview = false)
    {
        // A selected index of -1 falls back to the first size.
        var (_, w, h) = Sizes[Math.Max(0, _size.SelectedIndex)];
        return new SlideshowSettings
        {
            Width = w,
            Height = h,
            Fps = int.Parse((string)_fps.SelectedItem!),
            Seconds = Math.Clamp(ToolUi.Read(_seconds, 4), 0.5, 120),
            Transition = (SlideTransition)Math.Max(0, _transition.SelectedIndex),
            TransitionSeconds = Math.Clamp(ToolUi.Read(_transitionSeconds, 1), 0.1, 10),
            Motion = _motion.SelectedIndex switch { 0 => SlideMotion.None, 1 => SlideMotion.ZoomIn, _ => SlideMotion.Gentle },
            Fit = _fit.SelectedIndex switch { 0 => SlideFit.Fill, 2 => SlideFit.Bars, _ => SlideFit.BlurredBackground },
            Background = ToolUi.ColourOf(_background),
            Title = string.IsNullOrWhiteSpace(_title.Text) ? null : _title.Text.Trim(),
            Music = _music,
            MusicVolume = _musicVol.Value,
            FadeOutMusic = _fadeMusic.IsChecked == true,
            Quality = _quality.SelectedIndex switch { 0 => 0.22, 2 => 0.08, _ => 0.14 },
        };
    }

    /// <summary>
    /// Builds a fresh list on every read, pairing each path with its own length, where 0 means the
    /// default.
    /// </summary>
    List<Slide> Slides => _list.Items.Select(i => new Slide(i.Path, i.Seconds)).ToList();

    // A small frame keeps the redraw fast while still standing in for the output.
    (int w, int h) PreviewSize(SlideshowSettings s)
    {
        // Fits the output's shape inside 640 × 360: 1920 × 1080 gives scale 1/3 and 640 × 360,
        // while 1080 × 1920 gives min(0.59, 0.1875) and 202 × 360.
        var scale = Math.Min(640.0 / s.Width, 360.0 / s.Height);
        return (Math.Max(2, (int)(s.Width * scale)), Math.Max(2, (int)(s.Height * scale)));
    }

    void Rebuild()
    {
        if (_scrub is null || _list is null) return;
        var settings = Settings(true);
        var (w, h) = PreviewSize(settings);
        _composer = new SlideComposer(Slides, settings, w, h);
        var total = _composer.Total;
        // The 0.01 floor keeps a valid slider range when there are no pictures and Total is 0.
        _scrub.Maximum = Math.Max(0.01, total);
        // If the new video is shorter than the current playhead, the preview jumps back to the
        // start.
        if (_scrub.Value > total) _scrub.Value = 0;

        var n = _list.Items.Count;
        _length.Text = n == 0 ? "Add some pictures to begin."
            : $"{n} picture{(n == 1 ? "" : "s")} → a {Fmt(total)} video, {settings.Width} × {settings.Height}" +
              (_composer.TransitionLength > 0 && _composer.TransitionLength < settings.TransitionSeconds - 0.01
                  ? $"  (transitions shortened to {_composer.TransitionLength:0.#} s to fit)" : "");
        _make.IsEnabled = n > 0 && _cts is null;
        DrawPreview(_scrub.Value);
    }

    /// <summary>Selecting a picture in the strip moves the preview to it.</summary>
    void ShowSelected()
    {
        // Ignored while playing so selecting in the strip does not yank the running playhead.
        if (_composer is null || _list.Selected.FirstOrDefault() is not { } picked || _playTimer.IsEnabled) return;
        var slide = _list.Items.IndexOf(picked);
        if (slide < 0) return;
        // Just past the start of the picture, after the transition into it.
        var moment = _composer.StartOf(slide) + _composer.TransitionLength + 0.05;
        _scrub.Value = Math.Min(moment, _scrub.Maximum);
    }

    void DrawPreview(double t)
    {
        if (_composer is null) return;
        // The preview shows exactly what would be put in the file.
        var settings = Settings(true);
        var (w, h) = PreviewSize(settings);

        // A new bitmap at 96 dpi each call, so its pixel size equals the preview size from
        // PreviewSize.
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        try { target.Render(_composer.Draw(t)); }
        catch (Exception ex) { _status.Text = "Preview: " + ex.Message; }
        // Frozen so the finished bitmap is immutable before being assigned as the image source.
        target.Freeze();
        _preview.Source = target;
        _time.Text = $"{Fmt(t)} / {Fmt(_composer.Total)}";
    }

    /// <summary>
    /// Negative times show as 0; 75 gives "1:15" and 3725 gives "1:02:05".
    /// </summary>
    static string Fmt(double s) { var t = TimeSpan.FromSeconds(Math.Max(0, s)); return t.ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss"); }

    void TogglePlay()
    {
        if (_playTimer.IsEnabled)
        {
            _playTimer.Stop();
            _play.Content = "▶ Play";
            return;
        }
        if (_composer is null || _composer.Total <= 0) return;
        // Within 0.05 s of the end counts as at the end, so Play restarts from 0 instead of
        // stopping at once.
        if (_scrub.Value >= _composer.Total - 0.05) _scrub.Value = 0;   // standing at the end → play again
        _playFrom = _scrub.Value;
        _playStart = DateTime.UtcNow;
        _play.Content = "❚❚ Pause";
        _playTimer.Start();
    }

    /// <summary>Advances the strip in real time and stops at the end.</summary>
    void PlayTick()
    {
        if (_composer is null || _scrubbing) return;
        // Uses elapsed wall time rather than counting ticks, so late ticks do not slow playback:
        // from 3 s with 2.5 s elapsed, now is 5.5.
        var now = _playFrom + (DateTime.UtcNow - _playStart).TotalSeconds;
        // Clamps to the end and stops the timer, but the final frame is still drawn below.
        if (now >= _composer.Total) { now = _composer.Total; TogglePlay(); }
        _scrub.Value = now;
        DrawPreview(now);
    }

    static string DefaultFolder => Folders.MadeVideos;

    /// <summary>
    /// async void, so every failure is caught inside and turned into status text.
    /// </summary>
    async void Make()
    {
        // A second click during a render, or an empty list, does nothing.
        if (_cts is not null || _list.Items.Count == 0) return;
        if (_playTimer.IsEnabled) TogglePlay();

        // Uses the last folder saved to, or the default one when none is remembered.
        var folder = string.IsNullOrWhiteSpace(_data.CreateFolder) ? DefaultFolder : _data.CreateFolder;
        try { Directory.CreateDirectory(folder); }
        catch (Exception)
        {
            // The remembered folder cannot be used, so the default one is offered instead.
            folder = DefaultFolder;
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) { _status.Text = "Couldn't make the video: " + ex.Message; return; }
        }
        var dlg = new SaveFileDialog
        {
            Title = "Save the video as",
            Filter = "MP4 video|*.mp4|Animated GIF (small, no sound)|*.gif",
            InitialDirectory = folder,
            AddExtension = true,
            DefaultExt = ".mp4",
            FileName = Path.GetFileName(ImageTools.FreeName(folder,
                string.IsNullOrWhiteSpace(_title.Text) ? "Pictures " + DateTime.Now.ToString("yyyy-MM-dd") : MainWindow.SafeFileName(_title.Text.Trim()), ".mp4")),
        };
        if (dlg.ShowDialog(this) != true) return;
        // Remembers the chosen folder for the next save.
        _data.CreateFolder = Path.GetDirectoryName(dlg.FileName);
        var output = dlg.FileName;

        // Read without the preview flag and at full output size, separate from the preview
        // composer.
        var settings = Settings();
        var slides = Slides;
        _cts = new CancellationTokenSource();
        _make.IsEnabled = false;
        _bar.Value = 0;
        _bar.Visibility = Visibility.Visible;
        _status.Text = "Making the video…";
        var started = DateTime.UtcNow;
        // Created on the UI thread, so its callback runs there and may touch the bar and status
        // directly.
        var progress = new Progress<double>(p =>
        {
            _bar.Value = p;
            var done = DateTime.UtcNow - started;
            // Remaining time is elapsed/p minus elapsed: 30 s at 25% gives 120 − 30 = 90, shown as
            // "1:30"; below 3% no estimate is shown.
            var left = p > 0.03 ? " — about " + Fmt(done.TotalSeconds / p - done.TotalSeconds) + " left" : "";
            _status.Text = $"Making the video… {p:P0}{left}";
        });
        try
        {
            // The format follows the chosen extension, compared case-insensitively, so ".GIF" also
            // makes a GIF.
            if (Path.GetExtension(output).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                await VideoEditor.RenderSlideshowGifAsync(slides, settings, output, progress, _cts.Token);
            else
                await VideoEditor.RenderSlideshowAsync(slides, settings, output, progress, _cts.Token);
            _lastOutput = output;
            // File size is shown in MB, with bytes divided by 1024 twice.
            _status.Text = $"Done: {Path.GetFileName(output)} ({new FileInfo(output).Length / 1024.0 / 1024:0.#} MB, took {Fmt((DateTime.UtcNow - started).TotalSeconds)}).";
            _main.NoteMadeFile(output);
        }
        catch (OperationCanceledException) { _status.Text = "Stopped — nothing was saved."; }
        catch (Exception ex) { _status.Text = "Couldn't make the video: " + ex.Message; App.Log("Slideshow failed: " + ex); }
        finally
        {
            // Clearing _cts re-enables Make and lets Close close the window again.
            _cts = null;
            _bar.Visibility = Visibility.Collapsed;
            _make.IsEnabled = _list.Items.Count > 0;
        }
    }
}
