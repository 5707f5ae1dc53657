/*
 * The video side of a VideoPanel. LibVLC plays the file or stream into a VlcFrameRenderer whose
 * bitmap the panel shows, and the control row drives it the way MiniPlayer does: _wantPlaying is
 * the state the user asked for, kept apart from VLC's own, and _pos is the position the panel
 * trusts, which a 200 ms timer copies from VLC only while playing. VLC is always started, so the
 * first frame shows; its Playing handler seeks to any waiting start position and pauses again
 * unless play was asked for. A web page's address is first turned into its stream through
 * WebVideo. Sound, speed, the A-B loop, subtitles, chapters, snapshots and casting all act on the
 * one MediaPlayer. VLC raises its events on its own threads, so each is passed to the UI thread,
 * and Stop, which can wait on VLC, runs off it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace CalvaVex;

internal sealed partial class VideoPanel
{
    /// <summary>The speeds [ and ] step through.</summary>
    private static readonly float[] Speeds = [0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f, 3f, 4f];

    private Media? _media;
    private MediaPlayer? _player;
    private VlcFrameRenderer? _renderer;
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private bool _wantPlaying, _scrubbing, _ended, _started, _shut, _muted, _loop;
    private double _pos, _length, _fps = 25, _volume;
    private double? _pendingSeek, _loopA, _loopB, _sourceAspect;
    private float _speed;
    private string? _deinterlace;
    private DlnaDevice? _dlna;
    private int _tvTicks;
    private readonly Dictionary<VideoAdjustOption, float> _adjust = [];

    private readonly Canvas _bar = new() { Height = 18, Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)), ClipToBounds = true, Cursor = Cursors.Hand };
    private readonly Rectangle _played = new() { Height = 4, Fill = ToolUi.Accent, IsHitTestVisible = false };
    private readonly Rectangle _head = new() { Width = 2, Height = 18, Fill = Brushes.White, IsHitTestVisible = false };
    private readonly Rectangle _loopMark = new() { Height = 18, Fill = new SolidColorBrush(Color.FromArgb(0x60, 0x3A, 0x8D, 0xDE)), IsHitTestVisible = false };
    private readonly TextBlock _time = new() { Foreground = ToolUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0), FontSize = 11 };
    private readonly TextBlock _speedText = new() { Foreground = ToolUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0), FontSize = 11 };
    private Button? _playButton, _muteButton;

    private void BuildVideoControls()
    {
        _playButton = IconButton("\uE768", "Play / pause (Space)", TogglePlay);
        DockPanel.SetDock(_playButton, Dock.Left);
        DockPanel.SetDock(_time, Dock.Left);
        _controls.Children.Add(_playButton);
        _controls.Children.Add(_time);
        _muteButton = IconButton("\uE767", "Sound on / off (M) — the wheel over the video turns it up or down", () => IsMuted = !IsMuted);
        _speedText.MouseLeftButtonUp += (_, _) => ResetSpeed();
        _speedText.ToolTip = "Speed — [ and ] change it, click for normal";
        var right = new UIElement[]
        {
            IconButton("\uE712", "More", () => MenuRequested?.Invoke(_controls)),
            IconButton("\uE740", "Full screen (Enter)", () => FullScreenRequested?.Invoke()),
            IconButton("\uE706", "Adjust the picture…", () => AdjustRequested?.Invoke()),
            IconButton("\uE7F0", "Subtitles (V)", ShowSubtitleMenu),
            _muteButton, _speedText,
        };
        foreach (var e in right)
        {
            DockPanel.SetDock(e, Dock.Right);
            _controls.Children.Add(e);
        }
        var barBox = new Border { Child = _bar, Margin = new Thickness(4, 8, 4, 8), CornerRadius = new CornerRadius(2) };
        _controls.Children.Add(barBox);
        _bar.Children.Add(_loopMark);
        _bar.Children.Add(_played);
        _bar.Children.Add(_head);
        Canvas.SetTop(_played, 14);
        _bar.SizeChanged += (_, _) => UpdateHead();
        _bar.MouseLeftButtonDown += (_, e) => { Clicked?.Invoke(); if (_length <= 0) return; _scrubbing = true; _bar.CaptureMouse(); SeekTo(At(e)); e.Handled = true; };
        _bar.MouseMove += (_, e) => { if (_scrubbing) SeekTo(At(e)); };
        _bar.MouseLeftButtonUp += (_, _) => { _scrubbing = false; _bar.ReleaseMouseCapture(); };
        UpdateSoundButton();
        UpdateSpeedText();
    }

    /// <summary>The bar's point under the mouse, in seconds.</summary>
    private double At(MouseEventArgs e) =>
        Math.Clamp(e.GetPosition(_bar).X / Math.Max(1, _bar.ActualWidth), 0, 1) * _length;

    private void StartVideo(double startAt, bool playNow)
    {
        _renderer = new VlcFrameRenderer(Dispatcher) { TargetWidth = 1920 };
        _renderer.BitmapChanged += bmp => { _image.Source = bmp; ReadTracks(); FitImage(); ClampPan(); };
        _player = new MediaPlayer(VlcEngine.Lib);
        _renderer.Attach(_player);
        _player.Playing += (_, _) => Dispatcher.BeginInvoke(OnVlcPlaying);
        _player.EndReached += (_, _) => Dispatcher.BeginInvoke(OnEnded);
        _player.LengthChanged += (_, e) => Dispatcher.BeginInvoke(() => _length = e.Length / 1000.0);
        _player.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() => Flash("This can't be played", 6));
        _player.Volume = (int)Math.Round(_volume * 100);
        _player.Mute = _muted;
        _pos = Math.Max(0, startAt);
        _pendingSeek = startAt >= 0.5 ? startAt : null;
        _wantPlaying = IsPlaying = playNow;
        SetGlyph(_playButton!, playNow ? "\uE769" : "\uE768");
        _tick.Tick += (_, _) => Tick();
        _tick.Start();
        if (IsUrl) OpenUrl();
        else Open(new Media(VlcEngine.Lib, FilePath, FromType.FromPath));
        UpdateHead();
    }

    /// <summary>A web page is looked up first; a stream address plays as it is.</summary>
    private async void OpenUrl()
    {
        string? stream = FilePath;
        if (WebVideo.NeedsLookup(FilePath))
        {
            Flash("Finding the video on the page…", 30);
            try { stream = await WebVideo.StreamAsync(FilePath); }
            catch (Exception ex) { App.Log("Web video lookup: " + ex.Message); stream = null; }
            if (_shut) return;
            if (stream is null) { Flash("Couldn't find a video on that page", 8); return; }
            _osd.Visibility = Visibility.Collapsed;
        }
        Open(new Media(VlcEngine.Lib, stream, FromType.FromLocation));
    }

    /// <summary>Hands VLC a new media and starts it, off the UI thread; the old one is let go.</summary>
    private void Open(Media media)
    {
        var old = _media;
        _media = media;
        _started = false;
        var player = _player!;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { player.Media = media; player.Play(); old?.Dispose(); }
            catch (Exception ex) { App.Log("VLC open: " + ex.Message); }
        });
    }

    /// <summary>VLC's Playing, on the UI thread: the first time it gets the panel's settings; each time it is paused again unless play is wanted.</summary>
    private void OnVlcPlaying()
    {
        if (_shut || _player is not { } p) return;
        _ended = false;
        if (!_started)
        {
            _started = true;
            p.SetRate(_speed);
            p.Volume = (int)Math.Round(_volume * 100);
            p.Mute = _muted;
            if (_deinterlace != null) p.SetDeinterlace(_deinterlace);
            if (AudioDeviceId != null) ApplyAudioDevice();
        }
        if (_pendingSeek is { } s) { p.Time = (long)(s * 1000); _pendingSeek = null; }
        if (!_wantPlaying || _dlna != null) p.SetPause(true);
        if (p.Length > 0) _length = p.Length / 1000.0;
    }

    /// <summary>At the end: repeat the A-B part or the whole video, move on to the next one, or stop.</summary>
    private void OnEnded()
    {
        if (_shut) return;
        _ended = true;
        if (HasLoopRange) Replay(_loopA!.Value);
        else if (PlayNextWhenDone && Sibling(1, MainWindow.IsVideoFile, false) is { } next) SwitchTo(next);
        else if (_loop) Replay(0);
        else
        {
            _pos = _length;
            SetPlaying(false);
            UpdateHead();
        }
    }

    /// <summary>Starts the media again from a point (a finished VLC player has to be stopped and played again).</summary>
    private void Replay(double at)
    {
        _pos = at;
        _pendingSeek = at >= 0.5 ? at : null;
        _ended = false;
        var player = _player!;
        ThreadPool.QueueUserWorkItem(_ => { player.Stop(); player.Play(); });
    }

    private void Tick()
    {
        if (_player is not { } p) return;
        if (_wantPlaying && !_scrubbing)
        {
            if (_dlna is { } tv)
            {
                _pos = Math.Min(_length > 0 ? _length : double.MaxValue, _pos + 0.2);
                // Every two seconds the TV's own position replaces the count, so Play here resumes where the TV is.
                if (++_tvTicks % 10 == 0) ReadTvPosition(tv);
            }
            else if (p.IsPlaying) _pos = Math.Max(0, p.Time / 1000.0);
        }
        if (HasLoopRange && _wantPlaying && _pos >= _loopB!.Value) SeekTo(_loopA!.Value);
        UpdateHead();
    }

    /// <summary>Scales the played strip and the head to the position: 30 s of 120 s on a 400 bar puts the head at 100.</summary>
    private void UpdateHead()
    {
        double w = _bar.ActualWidth;
        double x = _length > 0 ? Math.Min(1, _pos / _length) * w : 0;
        Canvas.SetLeft(_head, x - 1);
        _played.Width = Math.Max(0, x);
        _loopMark.Visibility = _loopA is { } a && _length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_loopA is { } from && _length > 0)
        {
            Canvas.SetLeft(_loopMark, from / _length * w);
            _loopMark.Width = Math.Max(2, ((_loopB ?? from) - from) / _length * w);
        }
        _time.Text = _length > 0 ? $"{MiniPlayer.Fmt(_pos)} / {MiniPlayer.Fmt(_length)}" : MiniPlayer.Fmt(_pos);
    }

    /// <summary>The frame rate and the shape the decoder's frames are meant to be shown at (non-square pixels included).</summary>
    private void ReadTracks()
    {
        if (_media is null) return;
        foreach (var t in _media.Tracks.Where(t => t.TrackType == TrackType.Video))
        {
            var v = t.Data.Video;
            if (v.FrameRateNum > 0 && v.FrameRateDen > 0) _fps = (double)v.FrameRateNum / v.FrameRateDen;
            if (v.Width > 0 && v.Height > 0)
                _sourceAspect = v.Width * (v.SarNum > 0 && v.SarDen > 0 ? (double)v.SarNum / v.SarDen : 1) / v.Height;
            return;
        }
    }

    // ── transport ─────────────────────────────────────────────────────────

    /// <summary>Whether the video is playing (as asked; on a TV, there).</summary>
    public bool IsPlaying { get; private set; }

    public void Play()
    {
        if (_player is not { } p || _wantPlaying) return;
        if (_dlna is { } d) Quietly(DlnaControl.ResumeAsync(d));
        else if (_ended || p.State is VLCState.Ended or VLCState.Stopped or VLCState.Error)
            Replay(_length > 0 && _pos >= _length - 0.05 ? 0 : _pos);
        else p.SetPause(false);
        SetPlaying(true);
    }

    public void Pause()
    {
        if (_player is not { } p || !_wantPlaying) return;
        if (_dlna is { } d) Quietly(DlnaControl.PauseAsync(d));
        else p.SetPause(true);
        SetPlaying(false);
    }

    public void TogglePlay()
    {
        if (_wantPlaying) Pause();
        else Play();
    }

    /// <summary>Back to the start, playing.</summary>
    public void Restart()
    {
        if (_player is null) return;
        SeekTo(0);
        Play();
    }

    /// <summary>Sets the asked-for state, the button and the listeners together, so they never disagree.</summary>
    private void SetPlaying(bool on)
    {
        _wantPlaying = IsPlaying = on;
        if (_playButton != null) SetGlyph(_playButton, on ? "\uE769" : "\uE768");
        StateChanged?.Invoke();
    }

    public void SeekTo(double seconds)
    {
        if (_player is not { } p) return;
        _pos = Math.Clamp(seconds, 0, _length > 0 ? _length : Math.Max(0, seconds));
        if (_dlna is { } d) Quietly(DlnaControl.SeekAsync(d, _pos));
        else if (!_started) _pendingSeek = _pos;
        else if (_ended || p.State is VLCState.Ended or VLCState.Stopped) Replay(_pos);
        else p.Time = (long)(_pos * 1000);
        UpdateHead();
    }

    /// <summary>Jumps forward (or back, when negative) by seconds.</summary>
    public void SeekBy(double seconds)
    {
        SeekTo(_pos + seconds);
        Flash((seconds > 0 ? "+" : "−") + Math.Abs(seconds) + " s   " + MiniPlayer.Fmt(_pos));
    }

    /// <summary>Pauses, then moves frames forward or back.</summary>
    public void StepFrame(int frames)
    {
        if (_player is not { } p) return;
        Pause();
        if (frames == 1 && _started && !_ended && _dlna is null)
        {
            p.NextFrame();
            _pos += 1 / _fps;
            UpdateHead();
        }
        else SeekTo(_pos + frames / _fps);
    }

    /// <summary>The playing speed, 0.25 to 4.</summary>
    public float Speed
    {
        get => _speed;
        set
        {
            _speed = Math.Clamp(value, Speeds[0], Speeds[^1]);
            _player?.SetRate(_speed);
            UpdateSpeedText();
            StateChanged?.Invoke();
        }
    }

    /// <summary>Moves to the next faster (1) or slower (−1) speed of the list.</summary>
    public void StepSpeed(int step)
    {
        int i = Array.FindIndex(Speeds, s => s >= _speed - 0.001f);
        if (i < 0) i = Speeds.Length - 1;
        Speed = Speeds[Math.Clamp(i + step, 0, Speeds.Length - 1)];
        Flash("Speed " + FormatSpeed(Speed));
    }

    public void ResetSpeed()
    {
        Speed = 1;
        Flash("Normal speed");
    }

    /// <summary>1.5 reads "1.5×".</summary>
    public static string FormatSpeed(float speed) => speed.ToString("0.##") + "×";

    private void UpdateSpeedText() => _speedText.Text = _speed == 1f ? "" : FormatSpeed(_speed);

    public double PositionSeconds => _pos;
    public TimeSpan Position => TimeSpan.FromSeconds(_pos);

    /// <summary>Play again from the start at the end.</summary>
    public bool Loop { set => _loop = value; }

    /// <summary>At the end, every video moves on to the next one of its folder (this wins over Loop).</summary>
    public static bool PlayNextWhenDone { get; set; }

    /// <summary>Moves this panel on to the next (1) or previous (−1) video of its folder; a picture to the next picture.</summary>
    public void StepFile(int step)
    {
        if (IsImage) { ShowSibling(step); return; }
        if (Sibling(step, MainWindow.IsVideoFile, true) is { } next) SwitchTo(next);
        else Flash(IsUrl ? "A web video has no folder" : "No other video in this folder");
    }

    /// <summary>Plays another file in this panel, from its start.</summary>
    private void SwitchTo(string path)
    {
        if (_dlna != null) StopCasting(false);
        Rename(path);
        _loopA = _loopB = _pendingSeek = _sourceAspect = null;
        _pos = _length = 0;
        _ended = false;
        if (!_wantPlaying) SetPlaying(true);
        Open(new Media(VlcEngine.Lib, path, FromType.FromPath));
        Flash(Path.GetFileName(path));
        FileChanged?.Invoke();
    }

    private void StopVideo()
    {
        _shut = true;
        _tick.Stop();
        if (_dlna is { } d) Quietly(DlnaControl.StopAsync(d));
        var (player, media, renderer) = (_player, _media, _renderer);
        (_player, _media, _renderer) = (null, null, null);
        if (player is null) return;
        // VLC's Stop can take a moment while it drains; the renderer goes last, even if VLC throws.
        Task.Run(() =>
        {
            try { player.Stop(); player.Dispose(); media?.Dispose(); }
            catch (Exception ex) { App.Log("Video panel shutdown: " + ex.Message); }
            finally { renderer?.Dispose(); }
        });
    }

    // ── sound ─────────────────────────────────────────────────────────────

    /// <summary>0 to 1.</summary>
    public double Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0, 1);
            if (_player != null) _player.Volume = (int)Math.Round(_volume * 100);
            if (_dlna is { } d) Quietly(DlnaControl.SetVolumeAsync(d, _volume));
            UpdateSoundButton();
        }
    }

    public bool IsMuted
    {
        get => _muted;
        set
        {
            _muted = value;
            if (_player != null) _player.Mute = value;
            UpdateSoundButton();
            StateChanged?.Invoke();
        }
    }

    /// <summary>Turns the sound up or down by the amount (0.05 is 5 %); turning it up unmutes.</summary>
    public void ChangeVolume(double by)
    {
        if (IsImage) return;
        Volume += by;
        if (by > 0 && IsMuted) IsMuted = false;
        Flash($"Volume {Volume:P0}");
    }

    private void UpdateSoundButton()
    {
        if (_muteButton is null) return;
        SetGlyph(_muteButton, _muted || _volume <= 0 ? "\uE74F" : "\uE767");
    }

    /// <summary>The sound output every video plays through; null is Windows' default.</summary>
    public static string? AudioDeviceId { get; set; }

    public void ApplyAudioDevice() => _player?.SetOutputDevice(AudioDeviceId ?? "");

    // ── look ──────────────────────────────────────────────────────────────

    /// <summary>VLC's deinterlace mode (yadif, yadif2x, blend, bob), or null for none.</summary>
    public string? Deinterlace
    {
        get => _deinterlace;
        set
        {
            _deinterlace = value;
            if (_started) _player?.SetDeinterlace(value ?? "");
        }
    }

    /// <summary>An adjust-filter value as last set here (brightness, contrast, saturation and gamma are 1 when untouched, hue 0).</summary>
    public float AdjustValue(VideoAdjustOption option) =>
        _adjust.TryGetValue(option, out var v) ? v : option == VideoAdjustOption.Hue ? 0 : 1;

    /// <summary>Sets one of LibVLC's adjust-filter values; null values turn the filter off again.</summary>
    public void Adjust(VideoAdjustOption option, float? value)
    {
        if (value is { } v) _adjust[option] = v;
        else _adjust.Clear();
        if (_player is not { } p) return;
        p.SetAdjustInt(VideoAdjustOption.Enable, _adjust.Count > 0 ? 1 : 0);
        if (value is { } set) p.SetAdjustFloat(option, set);
    }

    // ── A-B loop, subtitles, chapters ─────────────────────────────────────

    /// <summary>A marks the start, then the end, then stops repeating.</summary>
    public void CycleAbLoop()
    {
        if (_player is null) return;
        if (HasLoopRange)
        {
            _loopA = _loopB = null;
            Flash("Stopped repeating");
        }
        else if (_loopA is { } a)
        {
            if (_pos <= a + 0.1) { Flash("The end has to come after " + MiniPlayer.Fmt(a)); return; }
            _loopB = _pos;
            SeekTo(a);
            Flash("Repeating " + AbLoopText);
        }
        else
        {
            _loopA = _pos;
            Flash("Repeat from " + MiniPlayer.Fmt(_pos) + " — press A again at its end", 3);
        }
        UpdateHead();
    }

    public bool HasLoopA => _loopA != null;
    public bool HasLoopRange => _loopA != null && _loopB != null;
    /// <summary>The repeated part, "0:10.0–0:25.0", or empty.</summary>
    public string AbLoopText => HasLoopRange ? MiniPlayer.Fmt(_loopA!.Value) + "–" + MiniPlayer.Fmt(_loopB!.Value) : "";
    public (TimeSpan A, TimeSpan B)? AbLoopRange =>
        HasLoopRange ? (TimeSpan.FromSeconds(_loopA!.Value), TimeSpan.FromSeconds(_loopB!.Value)) : null;

    public void AddSubtitleFile(string path)
    {
        if (_player is not { } p) return;
        if (p.AddSlave(MediaSlaveType.Subtitle, new Uri(path).AbsoluteUri, true)) Flash("Subtitles: " + Path.GetFileName(path));
        else Flash("That subtitle file can't be used");
    }

    /// <summary>Moves on to the next subtitle track, off included.</summary>
    public void CycleSubtitles()
    {
        if (_player is not { } p) return;
        var tracks = p.SpuDescription;
        if (tracks.Length == 0) { Flash("No subtitles — the subtitles button can add a file"); return; }
        int i = Array.FindIndex(tracks, t => t.Id == p.Spu);
        var next = tracks[(i + 1) % tracks.Length];
        p.SetSpu(next.Id);
        Flash("Subtitles: " + next.Name);
    }

    private void ShowSubtitleMenu()
    {
        if (_player is not { } p) return;
        var menu = new ContextMenu { PlacementTarget = _controls, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        foreach (var t in p.SpuDescription)
        {
            var item = new MenuItem { Header = t.Name, IsCheckable = true, IsChecked = t.Id == p.Spu };
            int id = t.Id;
            item.Click += (_, _) => p.SetSpu(id);
            menu.Items.Add(item);
        }
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        var add = new MenuItem { Header = "Add a subtitle file…" };
        add.Click += (_, _) => SubtitleRequested?.Invoke();
        menu.Items.Add(add);
        menu.IsOpen = true;
    }

    /// <summary>Lists the video's chapters, each jumping to its start; false when it has none.</summary>
    public bool FillChapterMenu(MenuItem menu)
    {
        var chapters = _player?.FullChapterDescriptions(-1) ?? [];
        if (chapters.Length == 0) return false;
        for (int i = 0; i < chapters.Length; i++)
        {
            double at = chapters[i].TimeOffset / 1000.0;
            var name = string.IsNullOrWhiteSpace(chapters[i].Name) ? $"Chapter {i + 1}" : chapters[i].Name;
            var item = new MenuItem { Header = name, InputGestureText = MiniPlayer.Fmt(at) };
            item.Click += (_, _) => SeekTo(at);
            menu.Items.Add(item);
        }
        return true;
    }

    // ── snapshots ─────────────────────────────────────────────────────────

    /// <summary>The folder chosen for snapshots, or null for the usual one.</summary>
    public static string? CustomSnapshotFolder { get; set; }
    public static string SnapshotFolder =>
        string.IsNullOrWhiteSpace(CustomSnapshotFolder) ? Folders.Snapshots : CustomSnapshotFolder;

    /// <summary>Saves the frame (or picture) shown as a PNG in the snapshot folder; SnapshotSaved tells where, or null.</summary>
    public async void TakeSnapshot()
    {
        string? saved = null;
        try
        {
            Directory.CreateDirectory(SnapshotFolder);
            var bad = Path.GetInvalidFileNameChars();
            var stem = new string((IsUrl ? TitleText.Text : Path.GetFileNameWithoutExtension(FilePath)).Select(c => bad.Contains(c) ? '_' : c).Take(80).ToArray());
            if (!IsImage) stem += " " + TimeSpan.FromSeconds(_pos).ToString(@"hh\-mm\-ss");
            saved = await SaveFrameAsync(Editing.ImageTools.FreeName(SnapshotFolder, stem, ".png"));
        }
        catch (Exception ex) { App.Log("Snapshot: " + ex.Message); }
        if (saved != null) Flash("Snapshot saved");
        SnapshotSaved?.Invoke(saved);
    }

    /// <summary>The frame shown, written to a temporary PNG for printing; null when there is none.</summary>
    public async Task<string?> SaveFrameForPrintingAsync()
    {
        try { return await SaveFrameAsync(Path.Combine(Path.GetTempPath(), $"calvaVex print {Guid.NewGuid():N}.png")); }
        catch (Exception ex) { App.Log("Frame for printing: " + ex.Message); return null; }
    }

    /// <summary>VLC writes the frame at the video's own size; failing that, the frame on screen is written.</summary>
    private async Task<string?> SaveFrameAsync(string path)
    {
        if (_player is { } p && _started && _dlna is null && await Task.Run(() => p.TakeSnapshot(0, path, 0, 0)) && File.Exists(path))
            return path;
        if (_image.Source is not BitmapSource shown) return null;
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(shown));
        using (var file = File.Create(path)) png.Save(file);
        return path;
    }

    // ── casting ───────────────────────────────────────────────────────────

    /// <summary>The TV the video or picture is on, or null.</summary>
    public string? CastingTo { get; private set; }

    /// <summary>Why a TV can't play the file as it is, or null when it can.</summary>
    public string? CastProblem() =>
        _media is null ? null : CastDevices.WhyNot(_media.Tracks.Select(t => (t.TrackType, t.Codec)));

    /// <summary>Plays the video on a LibVLC renderer (Chromecast) from where it is.</summary>
    public void CastTo(RendererItem renderer)
    {
        if (_player is null) return;
        if (CastingTo != null) StopCasting(false);
        SetCasting(renderer.Name);
        Recast(renderer);
        if (!_wantPlaying) SetPlaying(true);
        Flash("Playing on " + renderer.Name, 3);
    }

    /// <summary>Sends the file to a DLNA TV, which fetches it from this PC; the panel stays paused here.</summary>
    internal async Task CastToDlna(DlnaDevice device)
    {
        if (IsUrl) { Flash("A web video can't go to that TV from here", 4); return; }
        if (CastingTo != null) StopCasting(false);
        _player?.SetPause(true);
        _dlna = device;
        SetCasting(device.Name);
        try
        {
            await DlnaControl.PlayAsync(device, FilePath, IsImage ? 0 : _pos, IsImage);
            if (!IsImage && !_wantPlaying) SetPlaying(true);
            Flash("Playing on " + device.Name, 3);
        }
        catch (Exception ex)
        {
            App.Log("DLNA cast: " + ex.Message);
            _dlna = null;
            SetCasting(null);
            Flash("Couldn't cast: " + ex.Message, 6);
        }
    }

    /// <summary>Takes the video off the TV: with back it plays on here, otherwise it waits here paused.</summary>
    public void StopCasting(bool back)
    {
        if (CastingTo is null) return;
        if (!back && _wantPlaying && !IsImage) SetPlaying(false);
        if (_dlna is { } d)
        {
            _dlna = null;
            Quietly(DlnaControl.StopAsync(d));
            SeekTo(_pos);
            if (_wantPlaying) _player?.SetPause(false);
        }
        else Recast(null);
        SetCasting(null);
    }

    private void SetCasting(string? name)
    {
        CastingTo = name;
        _castBadge.Visibility = name is null ? Visibility.Collapsed : Visibility.Visible;
        _castBadge.ToolTip = name is null ? null : "Playing on " + name;
        StateChanged?.Invoke();
    }

    /// <summary>LibVLC takes a renderer only before playing, so the player is started again on it from the same spot.</summary>
    private void Recast(RendererItem? renderer)
    {
        var player = _player!;
        _pendingSeek = _pos >= 0.5 ? _pos : null;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { player.Stop(); player.SetRenderer(renderer); player.Play(); }
            catch (Exception ex) { App.Log("Cast: " + ex.Message); }
        });
    }

    /// <summary>Takes the TV's position as the panel's, while the video is still on that TV.</summary>
    private async void ReadTvPosition(DlnaDevice tv)
    {
        try { if (await DlnaControl.PositionAsync(tv) is { } at and > 0 && _dlna == tv && !_scrubbing) _pos = at; }
        catch (Exception ex) { App.Log("DLNA: " + ex.Message); }
    }

    /// <summary>A TV command whose failure is only logged.</summary>
    private static async void Quietly(Task command)
    {
        try { await command; }
        catch (Exception ex) { App.Log("DLNA: " + ex.Message); }
    }
}
