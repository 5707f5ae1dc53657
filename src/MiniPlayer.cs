/*
 * Builds an embedded video preview in which VLC decodes the file, a VlcFrameRenderer supplies
 * bitmaps for the Image, and a scrub bar, transport buttons and keys drive seeking and playback.
 * _pos is the position the UI trusts, and _wantPlaying holds the user's requested state, kept
 * apart from VLC's own state. The constructor starts VLC, and the Playing handler pauses it again
 * unless play was requested, so the clip loads and waits at the start position. A 60 ms
 * DispatcherTimer copies VLC's time into _pos only while playing and moves the head. Dispose stops
 * the timer and tears VLC down on a background task.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using CalvaVex.Editing;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace CalvaVex;

/// <summary>
/// Embedded video preview: VLC renders frames into a WriteableBitmap and a draggable scrub bar
/// with play/pause controls makes reviewing changes low-chore.
/// </summary>
internal sealed class MiniPlayer : DockPanel, System.IDisposable
{
    private readonly Media _media;
    private readonly MediaPlayer _player;
    private readonly VlcFrameRenderer _renderer;
    private readonly Image _video;
    private readonly Canvas _bar, _marks;
    private readonly Rectangle _played, _head;
    private readonly TextBlock _time;
    private readonly Button _play;
    private readonly DispatcherTimer _timer;

    /// <summary>Extra buttons from the host page, shown to the right of the transport controls.</summary>
    public StackPanel Tools { get; }
    /// <summary>
    /// _wantPlaying changes only through SetPlaying; _scrubbing is true from mouse-down to mouse-up
    /// on the bar and stops timer ticks from overwriting the dragged position.
    /// </summary>
    private bool _wantPlaying, _scrubbing;
    private double _pos; // authoritative position in seconds, continuous between ticks

    public double Length { get; }
    public double Fps { get; }
    public double Position => _pos;
    public bool IsPlaying => _wantPlaying;
    public event System.Action<double> PositionChanged;
    public event System.Action<bool> PlayingChanged;
    public event System.Action Ended;

    /// <summary>Extra marks drawn on the scrub bar: a saved selection span or present position.</summary>
    public List<(double A, double B, Brush Color)> Marks { get; } = new();

    public MiniPlayer(string path, double start = 0)
    {
        // Fps falls back to 30 when the probe gives zero or less, so a frame step is never a
        // division by zero (1/30 ≈ 0.033 s); start is clamped, so -5 becomes 0 and anything past
        // the end becomes Length.
        var info = VideoEditor.Probe(path);
        Length = info.Duration.TotalSeconds;
        Fps = info.Fps > 0 ? info.Fps : 30;
        _pos = System.Math.Clamp(start, 0, Length);

        _video = new Image { Stretch = Stretch.Uniform };
        _bar = new Canvas { Height = 26, Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                            ClipToBounds = true, Cursor = Cursors.Hand };
        _played = new Rectangle { Height = 4 };
        _played.Fill = new SolidColorBrush(Color.FromRgb(58, 141, 222));
        _played.IsHitTestVisible = false;
        _head = new Rectangle { Width = 2, Height = 26 };
        _head.Fill = Brushes.White;
        _head.IsHitTestVisible = false;
        _marks = new Canvas { IsHitTestVisible = false };
        _time = new TextBlock { Foreground = EditJobPanel.TextBrush, VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(10, 0, 10, 0), MinWidth = 140 };
        _timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(60) };
        Tools = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        // Scrub bar.
        var barBox = new Border { Child = _bar, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 6, 0, 0) };
        SetDock(barBox, Dock.Bottom);
        Children.Add(barBox);
        _bar.Children.Add(_marks);
        _bar.Children.Add(_played);
        _bar.Children.Add(_head);
        // The bar is 26 high, so the 4-high played strip at top 22 sits on its bottom edge; _marks
        // was added first, so spans draw beneath the strip and head.
        Canvas.SetTop(_played, 22);
        _bar.SizeChanged += (_, _) => { DrawMarks(); UpdateHead(); };
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving after the pointer
        // leaves the bar, so a drag keeps seeking and _scrubbing is always reset.
        _bar.MouseLeftButtonDown += (_, e) => { _scrubbing = true; _bar.CaptureMouse(); SeekTo(At(e)); };
        _bar.MouseMove += (_, e) => { if (_scrubbing) SeekTo(At(e)); };
        _bar.MouseLeftButtonUp += (_, _) => { _scrubbing = false; _bar.ReleaseMouseCapture(); };

        // Controls under the bar: a fixed left group (|◀  ◀ frame  play  frame ▶  time) and the tools on
        // the right -- so transport never slides around as the scrub handle moves.
        var controls = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        SetDock(controls, Dock.Bottom);
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        _play = EditJobPanel.Small("▶ Play", () => TogglePlay());
        _play.MinWidth = 80;
        left.Children.Add(EditJobPanel.Small("|◀", () => SeekTo(0)));
        left.Children.Add(EditJobPanel.Small("◀ frame", () => Step(-1 / Fps)));
        left.Children.Add(_play);
        left.Children.Add(EditJobPanel.Small("frame ▶", () => Step(1 / Fps)));
        left.Children.Add(_time);
        SetDock(left, Dock.Left);
        controls.Children.Add(left);
        controls.Children.Add(Tools);
        Children.Add(controls);

        // The video fills whatever remains, click toggles play/pause (media-player convention).
        var screen = new Border { Background = Brushes.Black, Child = _video, Cursor = Cursors.Hand,
                                  ToolTip = "Click to play / pause" };
        screen.MouseLeftButtonUp += (_, _) => TogglePlay();
        Children.Add(screen);

        _renderer = new VlcFrameRenderer(Dispatcher) { TargetWidth = 1280 };
        _renderer.BitmapChanged += bmp => _video.Source = bmp;

        _media = new Media(VlcEngine.Lib, new System.Uri(path));
        _player = new MediaPlayer(_media);
        _renderer.Attach(_player);
        // VLC raises Playing on its own thread, so the check runs on the dispatcher; unless play
        // was requested, VLC is paused and moved back to _pos.
        _player.Playing += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Stay paused until the user asks to play.
            if (!_wantPlaying) { _player.SetPause(true); _player.Time = (long)(_pos * 1000); }
        });
        // At the end _pos is pinned to Length, which makes the next Play restart from 0.
        _player.EndReached += (_, _) => Dispatcher.BeginInvoke(() => { SetPlaying(false); _pos = Length; UpdateHead(); Ended?.Invoke(); });
        _player.Volume = 80;
        _player.Play();

        _timer.Tick += (_, _) =>
        {
            // All three conditions must hold before VLC's time is taken, so during a drag or while
            // paused the head stays where the last seek put it; a negative VLC time is clamped to
            // 0.
            if (_wantPlaying && !_scrubbing && _player.IsPlaying)
            {
                _pos = System.Math.Max(0, _player.Time / 1000.0);
                PositionChanged?.Invoke(_pos);
            }
            UpdateHead();
        };
        _timer.Start();
    }

    /// <summary>
    /// Maps the pointer's share of the bar width to seconds: on a 400 px bar, x = 100 with Length
    /// 60 gives 0.25 × 60 = 15 s; Max(1, …) avoids dividing by zero before layout.
    /// </summary>
    private double At(MouseEventArgs e) =>
        System.Math.Clamp(e.GetPosition(_bar).X / System.Math.Max(1, _bar.ActualWidth), 0, 1) * Length;

    /// <summary>Mute the preview playback.</summary>
    public bool Muted { get => _player.Mute; set => _player.Mute = value; }

    /// <summary>Toggle play/pause (also the screen-click behaviour).</summary>
    public void TogglePlay()
    {
        if (_wantPlaying) Pause(); else Play();
    }

    public void Play()
    {
        if (_wantPlaying) return;
        // A finished clip sits stopped at the end frame, where Play() is a silent no-op.
        if (_player.State == VLCState.Ended || _pos >= Length - 0.05)
        {
            if (_pos >= Length - 0.05) _pos = 0;
            _player.Stop();
            _player.Play();
            _player.Time = (long)(_pos * 1000);
        }
        else _player.SetPause(false);
        SetPlaying(true);
    }

    public void Pause()
    {
        if (!_wantPlaying) return;
        _player.SetPause(true);
        SetPlaying(false);
    }

    /// <summary>
    /// Sets the requested state, the button label and PlayingChanged together, so they never
    /// disagree.
    /// </summary>
    private void SetPlaying(bool on)
    {
        _wantPlaying = on;
        _play.Content = on ? "❚❚ Pause" : "▶ Play";
        PlayingChanged?.Invoke(on);
    }

    public void SeekTo(double seconds)
    {
        _pos = System.Math.Clamp(seconds, 0, Length);
        // A stopped, ended player is restarted so the new Time takes effect, and the Playing
        // handler then pauses it again unless play is wanted; PositionChanged fires on every call,
        // including each mouse move while dragging.
        if (_player.State == VLCState.Ended) { _player.Stop(); _player.Play(); }
        _player.Time = (long)(_pos * 1000);
        UpdateHead();
        PositionChanged?.Invoke(_pos);
    }

    /// <summary>Step a fixed amount from the authoritative position and stay paused.</summary>
    public void Step(double seconds) { Pause(); SeekTo(_pos + seconds); }

    private void UpdateHead()
    {
        // Head and strip are scaled from _pos: 30 s of 120 s on a 400 px bar gives x = 100, and
        // the 2 px head is placed at 99 to centre it.
        double x = Length > 0 ? _pos / Length * _bar.ActualWidth : 0;
        Canvas.SetLeft(_head, x - 1);
        _played.Width = System.Math.Max(0, x);
        _time.Text = $"{Fmt(_pos)} / {Fmt(Length)}";
    }

    public void DrawMarks()
    {
        // Marks are redrawn only here, so after changing the Marks list the host calls DrawMarks,
        // while resizes redraw on their own; an empty list just clears the bar.
        _marks.Children.Clear();
        double w = _bar.ActualWidth;
        if (w <= 0 || Length <= 0) return;
        foreach (var (a, b, color) in Marks)
        {
            // Spans are at least 2 px wide, so a zero-length mark or one with B ≤ A still shows as
            // a thin line at A.
            var r = new Rectangle { Width = System.Math.Max(2, (b - a) / Length * w), Height = 18, Fill = color };
            Canvas.SetLeft(r, a / Length * w);
            Canvas.SetTop(r, 2);
            _marks.Children.Add(r);
        }
    }

    /// <summary>m:ss.f for the readout; switches to h:mm:ss beyond an hour.</summary>
    public static string Fmt(double s)
    {
        var t = System.TimeSpan.FromSeconds(System.Math.Max(0, s));
        // The f specifier truncates: 75.25 s shows as 1:15.2 and 3725 s as 1:02:05.0.
        return t.TotalHours >= 1 ? t.ToString("h\\:mm\\:ss\\.f") : t.ToString("m\\:ss\\.f");
    }

    /// <summary>Standard media-player keys; returns false when the host should handle the key.</summary>
    public bool HandleKey(Key key)
    {
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (key)
        {
            case Key.Space: TogglePlay(); return true;
            // With Shift an arrow moves one second, without it one frame; both pause first, while
            // Home and End seek without changing the play state.
            case Key.Left: Step(shift ? -1 : -1.0 / Fps); return true;
            case Key.Right: Step(shift ? 1 : 1.0 / Fps); return true;
            case Key.Home: SeekTo(0); return true;
            case Key.End: SeekTo(Length); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Reports the bitmap's size, VLC's state and time, and the Image's laid-out size on one line.
    /// </summary>
    internal string DebugState => $"source={(_video.Source == null ? "none" : $"{_video.Source.Width}x{_video.Source.Height}")} state={_player.State} time={_player.Time} size={_video.ActualWidth:F0}x{_video.ActualHeight:F0}";

    public void Dispose()
    {
        _timer.Stop();
        // VLC's Stop can take a moment while it drains its pipeline; keep it off the render thread.
        var player = _player; var media = _media; var renderer = _renderer;
        // The fields are copied into locals for the task; the renderer is disposed in finally even
        // when stopping or disposing VLC throws, and such errors are only logged.
        System.Threading.Tasks.Task.Run(() =>
        {
            try { player.Stop(); player.Dispose(); media.Dispose(); }
            catch (System.Exception ex) { App.Log("Mini player shutdown: " + ex.Message); }
            finally { renderer.Dispose(); }
        });
    }
}
