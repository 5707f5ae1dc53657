/*
 * Hosts a VLC-driven video preview above transport buttons and a canvas timeline made of a ruler,
 * a filmstrip and a parts lane. A 60 ms dispatcher timer copies VLC's clock into _pos and runs
 * FollowEdit, which holds frozen frames, jumps over removed parts and changes the playback rate,
 * then moves the playhead. Mouse, wheel, key and slider input is turned into clip seconds through
 * T and X, which both depend on _zoom and _viewStart, and only SetView changes those two.
 * Filmstrip frames are decoded on background tasks and handed back through the Dispatcher into
 * _strip; once zoomed in, extra frames are requested after the view has stayed still for 250 ms.
 * Refresh rebuilds the whole overlay from scratch, so every change to cuts, range, mode, marks or
 * edit has to end in a call to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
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
/// Video timeline for the editor: video stage on top, transport buttons below it, and a zoomable
/// filmstrip timeline with draggable cut markers at the bottom.
/// </summary>
internal sealed class EditTimeline : DockPanel, IDisposable
{
    private static readonly Brush Grey = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
    private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));
    private static readonly Brush MarkerBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xD0, 0x00));
    private static readonly Brush MarkerSelected = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));
    /// <summary>
    /// Translucent near-black, laid over the strip outside the chosen range and over skipped parts.
    /// </summary>
    private static readonly Brush LeftOut = new SolidColorBrush(Color.FromArgb(0xA8, 0x10, 0x10, 0x10));
    /// <summary>
    /// Neighbouring parts alternate between these two by index (i % 2), and index 0 also fills the
    /// chosen range in range mode.
    /// </summary>
    internal static readonly Brush[] PartBrushes =
    [
        new SolidColorBrush(Color.FromArgb(0x70, 0x3A, 0x8D, 0xDE)),
        new SolidColorBrush(Color.FromArgb(0x70, 0x9B, 0x6B, 0xE0))
    ];
    private static readonly Brush CutBrush = new SolidColorBrush(Color.FromArgb(0xD0, 0x50, 0x10, 0x10));
    /// <summary>
    /// Pixel heights of the three rows from the top, ruler, filmstrip and parts lane; every
    /// vertical offset in the drawing code is a sum of these, and the canvas height is their total
    /// of 98.
    /// </summary>
    private const double RulerH = 20, StripH = 60, PartsH = 18;
    /// <summary>
    /// Seconds that must separate a cut from any other cut and from either end of the clip; it is
    /// also the lowest picture opacity allowed during a fade while paused.
    /// </summary>
    private const double MinGap = 0.25;
    /// <summary>
    /// What the left-button drag in progress moves; it is reset to None on button up and whenever
    /// Mode changes.
    /// </summary>
    private enum Drag { None, Scrub, Marker, RangeStart, RangeEnd }

    private readonly string _path;
    private readonly Canvas _timeline, _thumbs, _overlay;
    private readonly Rectangle _playhead;
    private readonly TextBlock _clock, _rangeText;
    private readonly Button _playButton;
    private readonly ScrollBar _scroll;
    private readonly Slider _zoomSlider;
    private readonly DispatcherTimer _timer;
    private readonly TimeSpan _length;
    private readonly double _fps;
    /// <summary>
    /// Kept in ascending order: AddCut sorts after inserting, and DragTo clamps a marker between
    /// its neighbours so dragging never reorders the list, which keeps _selected pointing at the
    /// same marker.
    /// </summary>
    private readonly List<double> _cuts = new();
    /// <summary>
    /// Decoded thumbnails paired with their clip time, in arrival order; LayoutThumbs picks the one
    /// nearest in time, so the order does not matter.
    /// </summary>
    private readonly List<(BitmapSource Image, double At)> _strip = new();
    /// <summary>
    /// Cancelled only in Dispose; every zoom-frame request is linked to it, so disposing stops
    /// those as well.
    /// </summary>
    private readonly CancellationTokenSource _thumbCts = new();
    private Drag _drag;
    /// <summary>
    /// Index into _cuts of the highlighted marker, or -1 when none is selected.
    /// </summary>
    private int _selected = -1;
    // VLC makes the video frames, the stage just shows them
    private readonly Media _media;
    private readonly MediaPlayer _player;
    private readonly VlcFrameRenderer _renderer;
    /// <summary>
    /// The user's intent rather than VLC's state: during a freeze hold VLC is paused while this
    /// stays true, and the Playing handler pauses VLC again whenever this is false.
    /// </summary>
    private bool _wantPlaying;
    private double _pos; // the position we are showing

    /// <summary>
    /// _zoom is at least 1 and gives the magnification of the whole clip; _viewStart is the clip
    /// time at the left edge. A 120 s clip at zoom 4 shows 30 s.
    /// </summary>
    private double _zoom = 1.0, _viewStart;
    private readonly DispatcherTimer _thumbTimer;
    /// <summary>
    /// The latest zoom-frame request; each new request cancels the previous one before replacing
    /// it.
    /// </summary>
    private CancellationTokenSource? _zoomThumbCts;
    /// <summary>
    /// Set while SetView writes the scroll bar and slider, so their change events do not call back
    /// into SetView.
    /// </summary>
    private bool _syncingZoom;
    /// <summary>
    /// Width over height of the thumbnails, taken from the first strip frame; it sets the tile
    /// width StripH * _aspect.
    /// </summary>
    private double _aspect = 16.0 / 9;

    public VideoStage Stage { get; }
    public double Length => _length.TotalSeconds;
    public double Fps => _fps;
    public double Position => _pos;
    public bool IsPlaying => _wantPlaying;
    public bool Muted { get => _player.Mute; set => _player.Mute = value; }
    public event Action<double>? PositionChanged;
    public event Action<bool>? PlayingChanged;

    private TimelineMode _mode;
    /// <summary>
    /// Any drag is cancelled on a mode switch because each mode reads the mouse and draws the lanes
    /// differently.
    /// </summary>
    public TimelineMode Mode { get => _mode; set { _mode = value; _drag = Drag.None; Refresh(); } }

    // removed parts show empty, dark, in the filmstrip while they are cut out
    private IReadOnlyList<(double Start, double End)> _skipped = [];
    public IReadOnlyList<(double Start, double End)> Skipped { get => _skipped; set { _skipped = value; Refresh(); } }
    public IReadOnlyList<double> Cuts => _cuts;
    public double RangeStart { get; private set; }
    public double RangeEnd { get; private set; }
    public event Action RangeChanged;

    /// <summary>Coloured boxes drawn in the parts lane when the timeline is not in cut mode.</summary>
    public List<(double Start, double End, Brush Brush)> Marks { get; } = new();
    /// <summary>
    /// Marks is a plain list with no change notification, so callers must call this after changing
    /// it.
    /// </summary>
    public void DrawMarks() => Refresh();

    private double VisDur => _length.TotalSeconds / _zoom;

    public event Action CutsChanged;

    /// <summary>
    /// Children are added bottom-up because the DockPanel docks them in the order added: the
    /// timeline panel and the buttons are docked to the bottom first, and the stage, added last,
    /// fills the space that is left.
    /// </summary>
    public EditTimeline(string path, VideoEditor.Info info, double start)
    {
        _path = path;
        _length = info.Duration;
        // Frame stepping and frame snapping divide by the frame rate, so 30 is used when the info
        // gives none.
        _fps = info.Fps > 0 ? info.Fps : 30;
        _pos = Math.Clamp(start, 0, Length);
        RangeEnd = Length;
        _edit = new VideoEdit { Length = Length };
        _time = new EditTime(_edit);
        // Math.Max(1, …) keeps a zero reported height from dividing by zero.
        Stage = new VideoStage { SourceAspect = (double)info.ShownWidth / Math.Max(1, info.ShownHeight) };
        Stage.Edit = _edit;

        // A transparent background, unlike a null one, lets clicks on empty parts of the canvas
        // reach the mouse handlers, and ClipToBounds hides tiles and markers that fall past either
        // edge.
        _timeline = new Canvas
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            Height = RulerH + StripH + PartsH
        };
        // Both layers ignore hit testing, so every click lands on _timeline itself.
        _thumbs = new Canvas { IsHitTestVisible = false };
        _overlay = new Canvas { IsHitTestVisible = false };
        _playhead = new Rectangle { Width = 2, Fill = Brushes.White, IsHitTestVisible = false };
        _clock = new TextBlock { Foreground = TextBrush, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10,0,10,0), MinWidth = 150 };

        // Zoom row and a scroll bar that only shows once it is zoomed in
        _scroll = new ScrollBar { Orientation = Orientation.Horizontal, Height = 14, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
        _zoomSlider = new Slider { Minimum = 0, Maximum = 1, Width = 160, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), ToolTip = "Zoom the filmstrip (mouse wheel over it does the same)" };
        _rangeText = new TextBlock { Foreground = Grey, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var zoomRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var zoomButtons = new StackPanel { Orientation = Orientation.Horizontal };
        zoomButtons.Children.Add(new TextBlock { Text = "Zoom", Foreground = Grey, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        zoomButtons.Children.Add(EditJobPanel.Small("−", () => ZoomAround(ZoomAnchor(), 1 / 1.6)));
        zoomButtons.Children.Add(_zoomSlider);
        zoomButtons.Children.Add(EditJobPanel.Small("+", () => ZoomAround(ZoomAnchor(), 1.6)));
        zoomButtons.Children.Add(EditJobPanel.Small("Show all", () => SetView(1, 0)));
        DockPanel.SetDock(zoomButtons, Dock.Right);
        zoomRow.Children.Add(zoomButtons);
        zoomRow.Children.Add(_rangeText);

        var timelinePanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        timelinePanel.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)), CornerRadius = new CornerRadius(4), Child = _timeline });
        // FindResource throws when the key is missing, so the DarkHScroll style must exist in the
        // application resources.
        _scroll.Style = (Style)Application.Current.FindResource("DarkHScroll");
        timelinePanel.Children.Add(_scroll);
        timelinePanel.Children.Add(zoomRow);
        DockPanel.SetDock(timelinePanel, Dock.Bottom);
        Children.Add(timelinePanel);

        var buttons = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        _playButton = EditJobPanel.Small("▶ Play", TogglePlay); _playButton.MinWidth = 80;
        var transport = new StackPanel { Orientation = Orientation.Horizontal };
        transport.Children.Add(EditJobPanel.Small("|◀", () => SeekTo(0)));
        transport.Children.Add(EditJobPanel.Small("◀ frame", () => Step(-1 / _fps)));
        transport.Children.Add(_playButton);
        transport.Children.Add(EditJobPanel.Small("frame ▶", () => Step(1 / _fps)));
        transport.Children.Add(_clock);
        buttons.Children.Add(transport);
        Children.Add(buttons);

        Stage.Clicked += TogglePlay;
        Children.Add(Stage);

        // The order of these children sets the stacking: thumbnails at the bottom, overlay over
        // them, playhead on top.
        _timeline.Children.Add(_thumbs);
        _timeline.Children.Add(_overlay);
        _timeline.Children.Add(_playhead);
        // X and T both scale with ActualWidth, so a resize has to redo the tiles and the overlay.
        _timeline.SizeChanged += (_, _) => { LayoutThumbs(); Refresh(); };
        _timeline.MouseLeftButtonDown += Timeline_Down;
        _timeline.MouseMove += Timeline_Move;
        _timeline.MouseLeftButtonUp += Timeline_Up;
        _timeline.MouseRightButtonUp += Timeline_RightUp;
        // Shift+wheel scrolls by 15% of the visible span per notch, using only the direction of
        // Delta; a 100 s view moves 15 s. Without Shift it zooms by 1.3 and keeps the time under
        // the mouse at the same pixel.
        _timeline.MouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) SetView(_zoom, _viewStart - Math.Sign(e.Delta) * VisDur * 0.15);
            else ZoomAround(T(e.GetPosition(_timeline).X), e.Delta > 0 ? 1.3 : 1 / 1.3, e.GetPosition(_timeline).X);
            e.Handled = true;
        };
        _scroll.Scroll += (_, _) => { if (!_syncingZoom) SetView(_zoom, _scroll.Value); };
        // The slider is logarithmic: value v means zoom MaxZoom^v, so 0 shows the whole clip, and
        // with MaxZoom 100 a value of 0.5 is zoom 10. The factor passed is target over current, so
        // ZoomAround lands exactly on it.
        _zoomSlider.ValueChanged += (_, _) => { if (!_syncingZoom) ZoomAround(ZoomAnchor(), Math.Pow(MaxZoom, _zoomSlider.Value) / _zoom); };
        // LayoutThumbs restarts this timer on every layout while zoomed, so RequestThumbs runs
        // only once the view has stayed still for 250 ms.
        _thumbTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _thumbTimer.Tick += (_, _) => { _thumbTimer.Stop(); RequestThumbs(); };

        // VLC plays the video and we copy its pictures into the stage
        _renderer = new VlcFrameRenderer(Dispatcher) { TargetWidth = 1280 };
        _renderer.BitmapChanged += Stage.SetSource;
        _media = new Media(VlcEngine.Lib, new Uri(path));
        _player = new MediaPlayer(_media);
        _renderer.Attach(_player);
        // Play is called below so VLC produces a first picture; if the user has not asked to play,
        // the handler pauses at once and returns VLC to _pos. It first moves to the UI thread
        // through the Dispatcher before touching any state.
        _player.Playing += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!_wantPlaying) { _player.SetPause(true); _player.Time = (long)(_pos * 1000); }
        });
        // Parking _pos at Length makes the next Play start again from 0.
        _player.EndReached += (_, _) => Dispatcher.BeginInvoke(() => { SetPlaying(false); _pos = Length; UpdatePlayhead(); });
        _player.Mute = false;
        _player.Volume = 80;
        _player.Play();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        _timer.Tick += (_, _) =>
        {
            // while a frozen frame is held for the viewer, nothing actually moves yet
            if (_wantPlaying && _holdUntil > 0)
            {
                // The hold deadline is a tick count set in FollowEdit; once it passes, VLC carries
                // on from the frozen frame.
                if (Environment.TickCount64 >= _holdUntil) { _holdUntil = 0; _player.SetPause(false); }
            }
            else if (_wantPlaying && _drag == Drag.None && _player.IsPlaying)
            {
                // VLC is the master clock, it also plays the parts we are keeping at a different speed
                var before = _pos;
                // Clamped at 0 so an unknown time reading never puts the playhead before the
                // start.
                _pos = Math.Max(0, _player.Time / 1000.0);
                FollowEdit(before);
                // While playing zoomed in, the view pages once the playhead leaves it, putting the
                // playhead 5% in from the left edge: with a 30 s view and _pos at 64, the view
                // starts at 62.5.
                if (_zoom > 1 && (_pos > _viewStart + VisDur || _pos < _viewStart)) SetView(_zoom, _pos - VisDur * 0.05);
                PositionChanged?.Invoke(_pos);
            }
            // This runs on every tick, even while paused, so the dimming and fade on the stage
            // follow edit changes at once.
            UpdatePlayhead();
        };
        _timer.Start();

        Loaded += (_, _) => SetView(_zoom, _viewStart);
        StartThumbnails();
    }

    public void TogglePlay() { if (_wantPlaying) Pause(); else Play(); }
    public void Play()
    {
        if (_wantPlaying) return;
        // nothing left of the video at the play-head: start again from 0
        if (_player.State == VLCState.Ended || _pos >= Length - 0.05)
        {
            if (_pos >= Length - 0.05) _pos = 0;
            _player.Stop(); _player.Play(); _player.Time = (long)(_pos * 1000);
        }
        else
        {
            // standing inside a cut that runs to the end: start again from the beginning
            var endCut = Edit.Cuts.FirstOrDefault(c => c.End >= Length - 0.05);
            if (endCut != null && _pos >= endCut.Start - 0.05) SeekTo(0);
            _player.SetPause(false);
        }
        SetPlaying(true);
    }
    /// <summary>
    /// Clearing the hold keeps a later Play from waiting out the rest of a freeze that was in
    /// progress.
    /// </summary>
    public void Pause() { if (!_wantPlaying) return; _holdUntil = 0; _player.SetPause(true); SetPlaying(false); }

    // point-of-edit effects (freeze frame, slow motion, skipped parts) all have to come out of what actually gets exported
    private VideoEdit _edit;
    private EditTime _time;
    private ColourGrade _grade;
    private long _holdUntil;       // a freeze frame stops the whole movie, not just the picture
    private long _jumpUntil;       // tick count until which a stale clock reading after a jump is not believed
    /// <summary>
    /// Target of the last jump over a removed part, used with _jumpUntil.
    /// </summary>
    private double _jumpTo;
    /// <summary>
    /// Last rate sent to VLC, so SetRate is called only when the rate changes.
    /// </summary>
    private double _rate = 1;

    public VideoEdit Edit
    {
        get => _edit;
        set
        {
            // The old edit is read for comparison, so _edit must never be null; the constructor
            // sets it before anything else uses it.
            var before = _edit;
            _edit = value;
            _time = new EditTime(value);
            Stage.Edit = value;
            // Frame processing is rebuilt only when Look or Saturation differ, so other edit
            // changes leave the renderer alone; a null grade removes the processing.
            if (before.Look != value.Look || before.Saturation != value.Saturation)
            {
                var g = _grade = ColourGrade.For(value);
                _renderer.Process = g == null ? null : g.Apply;
                _renderer.Refresh();
            }
            Refresh();
        }
    }

    /// <summary>
    /// VLC plays one straight run of the file, so jumping past a removed part, holding a
    /// frozen frame or speeding/slowing a part has to be arranged by hand on top of it.
    /// </summary>
    private void FollowEdit(double was)
    {
        // Called from the timer with the position before this reading, and the steps run in order:
        // stale jump readings, freezes, removed parts, rate. A plain edit returns here only once
        // the rate is already back to 1, so leaving a fast or slow part still resets VLC.
        if (_edit.PlainTime && _rate == 1) return;
        // For one second after a jump VLC can still report a time before the target; such readings
        // are replaced by the target so the playhead does not fall back into the cut and jump
        // again.
        if (Environment.TickCount64 < _jumpUntil && _pos < _jumpTo) { _pos = _jumpTo; return; }

        // a frozen frame is passed through exactly as it plays, it only has to hang there at its own moment
        if (_pos >= was && _pos - was < 1)
        {
            var frozen = _edit.Freezes.FirstOrDefault(f => was < f.At && _pos >= f.At);
            if (frozen != null)
            {
                _pos = frozen.At; _player.SetPause(true); _holdUntil = Environment.TickCount64 + (long)(frozen.Seconds * 1000);
                return;
            }
        }

        // and a removed part never shows at all: jump over it, even a long one the timer cannot hop along inside
        var cut = _edit.Cuts.FirstOrDefault(c => _pos >= c.Start && _pos < c.End - 0.03);
        if (cut != null)
        {
            // A cut reaching the end is not jumped over: playback pauses at its start, where the
            // kept video ends.
            if (cut.End >= Length - 0.05) { Pause(); SeekTo(cut.Start); return; }
            _jumpTo = _pos = cut.End; _jumpUntil = Environment.TickCount64 + 1000; _player.Time = (long)(_pos * 1000);
        }

        // The rate is looked up at the position after any jump, so a part that starts right after
        // a cut plays at its own speed.
        var rate = _edit.RateAt(_pos);
        if (rate != _rate) { _rate = rate; _player.SetRate((float)rate); }
    }
    private void SetPlaying(bool on) { _wantPlaying = on; _playButton.Content = on ? "❚❚ Pause" : "▶ Play"; PlayingChanged?.Invoke(on); }

    // the edit's own marks on the timeline: sped-up or slowed parts, frozen frames and removed parts
    private void DrawEdits(double W)
    {
        // Boxes are clipped to just past both edges so far-off parts do not make huge rectangles.
        void Box(double from, double to, double y, double h, Brush brush)
        {
            var l = Math.Max(-2, X(from)); var r = Math.Min(W + 2, X(to));
            if (r > l) _overlay.Children.Add(new Rectangle { Width = r - l, Height = h, Fill = brush, Margin = new Thickness(l, y, 0, 0) });
        }
        void Note(double at, string text)
        {
            var x = X(at);
            // A note is skipped when its start lies 40 px or more to the left, where the label
            // would be hidden, or at or past the right edge; labels starting left of the view are
            // pinned 2 px from the left.
            if (x <= -40 || x >= W) return;
            _overlay.Children.Add(new Border
            {
                Background = Brushes.Black, Opacity = 0.8, Padding = new Thickness(3, 0, 3, 0),
                Margin = new Thickness(Math.Max(0, x) + 2, RulerH + 2, 0, 0),
                Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 11 }
            });
        }
        foreach (var s in _edit.Speeds) { Box(s.Start, s.End, RulerH, 3, MarkerBrush); Note(s.Start, $"{s.Rate:0.##}×"); }
        // VisDur / W is seconds per pixel, so a freeze is drawn one pixel either side of its
        // moment: 100 s over 1000 px gives ±0.1 s.
        foreach (var f in _edit.Freezes) { Box(f.At - VisDur / Math.Max(1, W), f.At + VisDur / Math.Max(1, W), RulerH, StripH, Brushes.DeepSkyBlue); Note(f.At, "❄"); }
        foreach (var c in _edit.Cuts) { Box(c.Start, c.End, RulerH, StripH, CutBrush); Note(c.Start, "✂"); }
    }

    /// <summary>
    /// Clamps to the clip, restarts an ended player, scrolls the view when paused and raises
    /// PositionChanged.
    /// </summary>
    public void SeekTo(double seconds)
    {
        _pos = Math.Clamp(seconds, 0, Length);
        if (_player.State == VLCState.Ended) { _player.Stop(); _player.Play(); }
        _player.Time = (long)(_pos * 1000);
        EnsureVisible(_pos);
        UpdatePlayhead();
        PositionChanged?.Invoke(_pos);
    }
    /// <summary>
    /// Pausing first means frame steps never start playback.
    /// </summary>
    public void Step(double seconds) { Pause(); SeekTo(_pos + seconds); }

    /// <summary>
    /// Returns true when the key was used, so the caller can stop handling it; Shift turns arrow
    /// steps from one frame into one second.
    /// </summary>
    public bool HandleKey(Key key)
    {
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (key)
        {
            case Key.Space: TogglePlay(); return true;
            case Key.Left: Step(shift ? -1 : -1 / _fps); return true;
            case Key.Right: Step(shift ? 1 : 1 / _fps); return true;
            case Key.Home: SeekTo(0); return true;
            case Key.End: SeekTo(Length); return true;
            case Key.Add or Key.OemPlus: ZoomAround(ZoomAnchor(), 1.6); return true;
            case Key.Subtract or Key.OemMinus: ZoomAround(ZoomAnchor(), 1 / 1.6); return true;
            case Key.D0 or Key.NumPad0: SetView(1, 0); return true;
        }
        return false;
    }

    /// <summary>
    /// Thumbnail work is cancelled and the timers stopped on the calling thread, then VLC is
    /// stopped and disposed on the thread pool using captured locals; the renderer is disposed in
    /// finally even when VLC shutdown throws, and the error is logged.
    /// </summary>
    public void Dispose()
    {
        _thumbCts.Cancel();
        _zoomThumbCts?.Cancel();
        _thumbTimer.Stop();
        _timer.Stop();
        var p = _player; var m = _media; var r = _renderer;
        Task.Run(() => { try { p.Stop(); p.Dispose(); m.Dispose(); } catch (Exception ex) { App.Log("Edit video VLC shutdown: " + ex.Message); } finally { r.Dispose(); } });
    }

    // Filmstrip. Whole video stretched when fully zoomed out, then extra frames appear when zoomed in
    private void StartThumbnails()
    {
        var ct = _thumbCts.Token;
        // Each delivered frame is wrapped as a Bgr32 bitmap with w * 4 bytes per row and frozen so
        // it can be handed to the UI thread, where it joins _strip and the tiles are laid out
        // again. Cancellation ends quietly; any other failure is only logged.
        _ = Task.Run(() =>
        {
            try
            {
                VideoEditor.Thumbnails(_path, 24, 160, (_, at, px, w, h) =>
                {
                    var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4);
                    bmp.Freeze();
                    Dispatcher.BeginInvoke(() => { _strip.Add((bmp, at.TotalSeconds)); LayoutThumbs(); });
                }, ct, false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { App.Log("Filmstrip: " + ex.Message); }
        }, ct);
    }

    /// <summary>
    /// Seconds covered by one tile: its pixel width StripH * _aspect as a share of the timeline
    /// width, times the visible span. At 16:9 a tile is 106.7 px, so on 1067 px showing 100 s each
    /// tile covers 10 s.
    /// </summary>
    private double TileDur => StripH * _aspect / Math.Max(1, _timeline.ActualWidth) * VisDur;

    private IEnumerable<(long Index, double Mid)> VisibleTiles()
    {
        var td = TileDur;
        if (td <= 0) yield break;
        // Tiles sit on a fixed grid of multiples of td counted from 0, so they do not shift while
        // scrolling; the middle is held 10 ms before the end so the last tile asks for a time
        // inside the clip.
        for (long k = (long)Math.Floor(_viewStart / td); k * td < _viewStart + VisDur && k * td < _length.TotalSeconds; k++)
            yield return (k, Math.Min((k + 0.5) * td, _length.TotalSeconds - 0.01));
    }

    /// <summary>
    /// X can return values below 0 or past the width for times outside the view; T is its inverse
    /// clamped to the clip, and Math.Max(1, …) covers the width before the first layout.
    /// </summary>
    private double X(double seconds) => _length.TotalSeconds <= 0 ? 0 : (seconds - _viewStart) / VisDur * _timeline.ActualWidth;
    private double T(double x) => Math.Clamp(_viewStart + x / Math.Max(1, _timeline.ActualWidth) * VisDur, 0, _length.TotalSeconds);

    /// <summary>Lays tiles across the visible part of the strip, each showing the frame nearest to the middle of its own slice of the clip.</summary>
    private void LayoutThumbs()
    {
        _thumbs.Children.Clear();
        if (_timeline.ActualWidth < 10 || _strip.Count == 0) return;
        // Each tile is StripH * _aspect wide and StripH tall, and UniformToFill crops any frame
        // whose shape differs.
        _aspect = (double)_strip[0].Image.PixelWidth / Math.Max(1, _strip[0].Image.PixelHeight);
        var td = TileDur;
        var tileW = StripH * _aspect;
        foreach (var (k, mid) in VisibleTiles())
        {
            var nearest = _strip.MinBy(s => Math.Abs(s.At - mid));
            var img = new Image { Source = nearest.Image, Width = tileW, Height = StripH, Stretch = Stretch.UniformToFill, Opacity = 0.9 };
            Canvas.SetLeft(img, X(k * td));
            Canvas.SetTop(img, RulerH);
            _thumbs.Children.Add(img);
        }
        // Restarting the timer keeps pushing RequestThumbs back until the layout stops changing.
        if (_zoom > 1) { _thumbTimer.Stop(); _thumbTimer.Start(); }
    }

    /// <summary>When zoomed in, fetches frames for the visible tiles that have no close frame yet.</summary>
    private void RequestThumbs()
    {
        if (_zoom <= 1 || _strip.Count == 0) return;
        var td = TileDur;
        // A tile needs a frame when no stored frame lies within half a tile of its middle.
        var needed = VisibleTiles().Select(t => t.Mid).Where(mid => !_strip.Any(s => Math.Abs(s.At - mid) <= td * 0.5)).ToList();
        if (needed.Count == 0) return;

        _zoomThumbCts?.Cancel();
        // Linked to _thumbCts so Dispose cancels this request too; true goes as the last argument
        // when tiles cover under 4 s.
        var cts = _zoomThumbCts = CancellationTokenSource.CreateLinkedTokenSource(_thumbCts.Token);
        var exact = td < 4;
        var times = needed.Select(TimeSpan.FromSeconds).ToList();
        _ = Task.Run(() =>
        {
            try
            {
                VideoEditor.Thumbnails(_path, times, 160, (_, at, px, w, h) =>
                {
                    var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4);
                    bmp.Freeze();
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Frames from a request that has been superseded are dropped.
                        if (cts.IsCancellationRequested) return;
                        _strip.Add((bmp, at.TotalSeconds));
                        // Past 600 frames, 100 are removed from index 24 on, so the first 24
                        // entries, the earliest added, stay.
                        if (_strip.Count > 600) _strip.RemoveRange(24, 100);
                        LayoutThumbsQuiet();
                    });
                }, cts.Token, exact);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { App.Log("Filmstrip zoom: " + ex.Message); }
        }, cts.Token);
    }

    /// <summary>
    /// LayoutThumbs restarts the debounce timer, which would fire another request after each
    /// arriving frame; stopping it again, unless it was already running, prevents that loop.
    /// </summary>
    private void LayoutThumbsQuiet()
    {
        var zooming = _thumbTimer.IsEnabled;
        LayoutThumbs();
        if (!zooming) _thumbTimer.Stop();
    }

    // Zoom / scroll

    private double MaxZoom => Math.Max(1, _length.TotalSeconds / 1.0);

    /// <summary>
    /// The only place that changes _zoom and _viewStart. VisDur is read after _zoom is set, so the
    /// start is clamped with the new span and the view never runs past the end: a 120 s clip at
    /// zoom 4 has a 30 s span and a scroll maximum of 90.
    /// </summary>
    private void SetView(double zoom, double start)
    {
        var len = _length.TotalSeconds;
        _zoom = Math.Clamp(zoom, 1, MaxZoom);
        _viewStart = Math.Clamp(start, 0, Math.Max(0, len - VisDur));
        _syncingZoom = true;
        _scroll.Minimum = 0; _scroll.Maximum = Math.Max(0, len - VisDur);
        _scroll.ViewportSize = VisDur; _scroll.LargeChange = VisDur * 0.9; _scroll.SmallChange = VisDur * MinRange;
        _scroll.Value = _viewStart; _scroll.Visibility = _zoom > 1.001 ? Visibility.Visible : Visibility.Collapsed;
        // Inverse of the slider handler: log(zoom) / log(MaxZoom).
        _zoomSlider.Value = MaxZoom > 1 ? Math.Log(_zoom) / Math.Log(MaxZoom) : 0;
        _syncingZoom = false;
        _rangeText.Text = _zoom > 1.001 ? $"Showing {Fmt(_viewStart, true)} – {Fmt(_viewStart + VisDur, true)}  ({VisDur:0.#} s · {_zoom:0.#}×)" : "Showing the whole video";
        LayoutThumbs(); Refresh();
    }

    /// <summary>
    /// Keeps time t at pixel x: the new start is t − x / w × new span. On a 100 s clip at 1000 px,
    /// zooming ×2 with t 50 at x 500 gives a 50 s span starting at 25, so 50 stays in the middle.
    /// Without anchorX, t's current pixel is used, clamped to the strip, so an off-screen anchor is
    /// pinned to an edge.
    /// </summary>
    private void ZoomAround(double t, double factor, double? anchorX = null)
    {
        var w = Math.Max(1, _timeline.ActualWidth);
        var x = Math.Clamp(anchorX ?? X(t), 0, w);
        var z = Math.Clamp(_zoom * factor, 1, MaxZoom);
        var dur = _length.TotalSeconds / z;
        SetView(z, t - x / w * dur);
    }

    /// <summary>The clip position the view keeps still when the zoom is stepped or a shortcut pressed: the selected cut if there is one, else the play-head.</summary>
    private double ZoomAnchor() => _selected >= 0 && _selected < _cuts.Count ? _cuts[_selected] : _pos;

    /// <summary>
    /// Nothing happens when the whole clip is shown or while playing, where the timer pages
    /// instead; otherwise t is brought to 2% from the left or 98% toward the right edge.
    /// </summary>
    private void EnsureVisible(double t)
    {
        if (_zoom <= 1.001 || _wantPlaying) return;
        if (t < _viewStart) SetView(_zoom, t - VisDur * 0.02);
        else if (t > _viewStart + VisDur) SetView(_zoom, t - VisDur * 0.98);
    }

    // Cut markers

    private int HitMarker(double x)
    {
        int best = -1; double bestDist = 7;
        for (int i = 0; i < _cuts.Count; i++)
        {
            var d = Math.Abs(X(_cuts[i]) - x);
            if (d <= bestDist) { best = i; bestDist = d; }
        }
        return best;
    }

    /// <summary>
    /// The cut at index ignore is left out of the spacing test. On a 10 s clip with a cut at 5, 5.2
    /// fails (0.2 &lt; 0.25) and so does 9.8 (past 9.75).
    /// </summary>
    private bool CutAllowed(double t, int ignore = -1) =>
        t >= MinGap && t <= _length.TotalSeconds - MinGap && !_cuts.Where((c, i) => i != ignore).Any(c => Math.Abs(c - t) < MinGap);

    public void AddCut(double t)
    {
        // Snaps to a whole frame: at 30 fps, 2.017 × 30 = 60.51 rounds to 61, giving 2.0333 s.
        t = Math.Round(t * _fps) / _fps;
        if (!CutAllowed(t)) return;
        _cuts.Add(t);
        _cuts.Sort();
        // The new cut is found again after sorting so it is the one selected.
        _selected = _cuts.IndexOf(t);
        Refresh();
        CutsChanged?.Invoke();
    }

    private void RemoveCut(int i)
    {
        // Out-of-range indices are ignored, so RemoveSelectedCut does nothing with no selection.
        if (i < 0 || i >= _cuts.Count) return;
        _cuts.RemoveAt(i);
        _selected = -1;
        Refresh();
        CutsChanged?.Invoke();
    }

    public void RemoveSelectedCut() => RemoveCut(_selected);
    public void ClearCuts() { _cuts.Clear(); _selected = -1; Refresh(); CutsChanged?.Invoke(); }

    private const double MinRange = 0.1;
    public void SetRange(double start, double end)
    {
        // Start stays at least MinRange before the end, and end at least MinRange after start; on
        // a 10 s clip, SetRange(9.98, 10) gives 9.9 to 10. An unchanged range returns early
        // without redrawing, and RangeChanged is raised only by DragTo.
        start = Math.Clamp(start, 0, Math.Max(0, Length - MinRange));
        end = Math.Clamp(end, Math.Min(Length, start + MinRange), Length);
        if (start == RangeStart && end == RangeEnd) return;
        RangeStart = start; RangeEnd = end;
        Refresh();
    }

    /// <summary>
    /// Either handle within 8 px counts, the nearer one wins, and a tie goes to the end handle.
    /// </summary>
    private Drag HitRange(double x)
    {
        var ds = Math.Abs(X(RangeStart) - x);
        var de = Math.Abs(X(RangeEnd) - x);
        if (Math.Min(ds, de) > 8) return Drag.None;
        return ds < de ? Drag.RangeStart : Drag.RangeEnd;
    }

    // Range mode darkens whatever is outside the chosen start/end; the other modes draw the marks in the parts lane

    private void DrawOther(double W)
    {
        void Box(double x, double y, double w, double h, Brush brush)
        {
            var l = Math.Max(-4, x); var r = Math.Min(W + 4, x + w);
            if (r > l) _overlay.Children.Add(new Rectangle { Width = r - l, Height = h, Fill = brush, Margin = new Thickness(l, y, 0, 0) });
        }

        // Outside the range the strip is darkened, the range fills the parts lane, and each handle
        // is a 4 px bar reaching 6 px into the ruler.
        if (Mode == TimelineMode.Range)
        {
            var a = X(RangeStart); var b = X(RangeEnd);
            Box(0, RulerH, Math.Max(0, a), StripH, LeftOut);
            Box(b, RulerH, Math.Max(0, W - b), StripH, LeftOut);
            Box(a, RulerH + StripH, b - a, PartsH, PartBrushes[0]);
            Box(a - 2, RulerH - 6, 4, StripH + PartsH + 6, MarkerBrush);
            Box(b - 2, RulerH - 6, 4, StripH + PartsH + 6, MarkerBrush);
        }
        else
        {
            // each mark in its own colour in the parts lane
            foreach (var m in Marks)
            {
                var l = X(m.Start); var r = X(m.End);
                // A minimum of 2 px keeps very short or zero-length marks visible.
                Box(l, RulerH + StripH, Math.Max(2, r - l), PartsH, m.Brush);
            }
        }
    }

    private void Timeline_Down(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(_timeline);
        // Capturing the mouse keeps moves and the release coming here even when the pointer leaves
        // the canvas.
        _timeline.CaptureMouse();
        if (Mode == TimelineMode.Cuts)
        {
            var hit = HitMarker(p.X);
            if (hit >= 0)
            {
                // A marker clicked in the ruler row, where its ✕ box is drawn, is deleted; clicked
                // lower, it is selected and dragged.
                if (p.Y < RulerH) { RemoveCut(hit); _timeline.ReleaseMouseCapture(); return; }
                _selected = hit; _drag = Drag.Marker; SeekTo(_cuts[hit]); Refresh(); return;
            }
            Pause();
            // In cut mode a click on empty strip or parts lane adds a cut there; a click on empty
            // ruler falls through to scrubbing.
            if (p.Y >= RulerH)
            {
                _timeline.ReleaseMouseCapture(); SeekTo(T(p.X)); AddCut(T(p.X)); return;
            }
        }
        else if (Mode == TimelineMode.Range)
        {
            var hit = HitRange(p.X);
            if (hit != Drag.None) { Pause(); _drag = hit; return; }
        }
        _drag = Drag.Scrub; SeekTo(T(p.X));
    }

    private void Timeline_Move(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(_timeline);
        if (_drag == Drag.None)
        {
            // Resize cursor over a marker or range handle, a cross where a click would add a cut,
            // a hand elsewhere.
            _timeline.Cursor = (Mode == TimelineMode.Cuts ? HitMarker(p.X) >= 0
                              : Mode == TimelineMode.Range && HitRange(p.X) != Drag.None) ? Cursors.SizeWE : Mode == TimelineMode.Cuts && p.Y >= RulerH ? Cursors.Cross : Cursors.Hand;
            return;
        }
        DragTo(T(p.X));
    }

    private void DragTo(double t)
    {
        // Scrubbing follows the mouse without snapping; range handles and markers snap to whole
        // frames.
        if (_drag == Drag.Scrub) { SeekTo(t); return; }
        t = Math.Round(t * _fps) / _fps;
        if (_drag is Drag.RangeStart or Drag.RangeEnd)
        {
            // The handles cannot cross: start stays at least MinRange before end and the reverse.
            if (_drag == Drag.RangeStart) SetRange(Math.Min(t, RangeEnd - MinRange), RangeEnd);
            else SetRange(RangeStart, Math.Max(t, RangeStart + MinRange));
            SeekTo(_drag == Drag.RangeStart ? RangeStart : RangeEnd);
            RangeChanged?.Invoke();
            return;
        }
        if (_selected < 0) return;
        // A marker stays MinGap inside its neighbours or the clip ends, so with neighbours at 4
        // and 6 it moves only from 4.25 to 5.75. Math.Max(lo, hi) keeps Math.Clamp from throwing
        // when neighbours are closer than twice MinGap.
        var lo = _selected > 0 ? _cuts[_selected - 1] + MinGap : MinGap;
        var hi = _selected < _cuts.Count - 1 ? _cuts[_selected + 1] - MinGap : Length - MinGap;
        t = Math.Clamp(t, lo, Math.Max(lo, hi));
        // Changes under a microsecond are ignored, so mouse jitter raises no CutsChanged.
        if (Math.Abs(t - _cuts[_selected]) < 1e-6) return;
        _cuts[_selected] = t;
        SeekTo(t);
        Refresh();
        CutsChanged?.Invoke();
    }

    private void Timeline_Up(object sender, MouseButtonEventArgs e) { _drag = Drag.None; _timeline.ReleaseMouseCapture(); }

    private void Timeline_RightUp(object sender, MouseButtonEventArgs e)
    {
        if (Mode != TimelineMode.Cuts) return;
        var hit = HitMarker(e.GetPosition(_timeline).X);
        if (hit >= 0) RemoveCut(hit);
        // Marked handled even when no marker was hit.
        e.Handled = true;
    }

    // Drawing

    private void Refresh()
    {
        // The overlay is rebuilt in stacking order: frame notches, ruler ticks and labels, edit
        // marks, the mode's lanes, and markers last on top.
        _overlay.Children.Clear();
        var w = _timeline.ActualWidth;
        var len = _length.TotalSeconds;
        if (w > 10 && len > 0)
        {
            var vis = VisDur;
            var end = Math.Min(len, _viewStart + vis);
            // Picks the smallest step leaving at least 70 px between labels, with 3600 as the
            // fallback: 100 s over 1000 px gives 10 s per step at 100 px, as 5 s would give only
            // 50 px.
            var minor = new[] { MinRange, 0.2, 0.5, 1, 2, 5, 10, 15, 30, StripH, 120, 300, 600, 1800, 3600 }.FirstOrDefault(s => w / (vis / s) >= 70, 3600);
            // At 30 fps and 1000 px, notches appear once the view is 5.55 s or less.
            if (w / (vis * _fps) >= 6) // a small notch per frame once there is room for them
                for (long f = (long)Math.Ceiling(_viewStart * _fps); f / _fps <= end; f++)
                    _overlay.Children.Add(new Rectangle { Width = 1, Height = 3, Fill = Grey, Opacity = 0.6, Margin = new Thickness(X(f / _fps), RulerH - 3, 0, 0) });
            // The 1e-9 tolerances stop floating error from dropping the first or last tick; labels
            // show tenths when the step is under a second.
            for (long k = (long)Math.Ceiling(_viewStart / minor - 1e-9); k * minor <= end + 1e-9; k++)
            {
                var t = k * minor;
                var x = X(t);
                _overlay.Children.Add(new Rectangle { Width = 1, Height = 6, Fill = Grey, Margin = new Thickness(x, RulerH - 6, 0, 0) });
                _overlay.Children.Add(new TextBlock { Text = Fmt(t, minor < 1), Foreground = Grey, FontSize = 10, Margin = new Thickness(x + 3, 2, 0, 0) });
            }

            DrawEdits(w);
            if (Mode != TimelineMode.Cuts)
                DrawOther(w);
            else
            {
            // the parts between the cuts, coloured and numbered
            List<double> bounds = [0, .. _cuts, len];
            // The bounds run from 0 through the sorted cuts to the length, so n cuts give n + 1
            // numbered parts.
            for (int i = 0; i < bounds.Count - 1; i++)
            {
                var l = X(bounds[i]);
                var r = X(bounds[i + 1]);
                if (r < 0 || l > w) continue;
                l = Math.Max(-2, l); r = Math.Min(w + 2, r);
                _overlay.Children.Add(new Border
                {
                    Width = Math.Max(1, r - l - 1),
                    Height = PartsH,
                    Background = PartBrushes[i % 2],
                    Margin = new Thickness(l, RulerH + StripH, 0, 0),
                    Child = new TextBlock { Text = (i + 1).ToString(), Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center }
                });
            }

            // parts already decided to be thrown away, shown dark
            foreach (var (l, r) in _skipped)
            {
                var a = Math.Max(-2, X(l)); var b = Math.Min(w + 2, X(r));
                if (b > a) _overlay.Children.Add(new Rectangle { Width = b - a, Height = StripH + PartsH, Fill = LeftOut, Margin = new Thickness(a, RulerH, 0, 0) });
            }

            // the marker itself, and a little button up top to delete it
            for (int i = 0; i < _cuts.Count; i++)
            {
                var x = X(_cuts[i]);
                // The 16 px ✕ box drawn in the ruler is the target that Timeline_Down deletes on.
                if (x < -10 || x > w + 10) continue;
                var color = i == _selected ? MarkerSelected : MarkerBrush;
                _overlay.Children.Add(new Rectangle { Width = 3, Height = StripH + PartsH, Fill = color, Margin = new Thickness(x - 1.5, RulerH, 0, 0) });
                _overlay.Children.Add(new Border
                {
                    Width = 16, Height = 16, CornerRadius = new CornerRadius(3), Background = color,
                    Margin = new Thickness(x - 8, 2, 0, 0),
                    Child = new TextBlock { Text = "✕", FontSize = 10, Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                });
            }
            }
        }
        // Runs even when nothing could be drawn, so the clock and stage stay current.
        UpdatePlayhead();
    }

    /// <summary>
    /// The stage opacity is 0.35 inside a removed part; with any fade it is _time.Fade at the
    /// output time for the position, not below 0.25 while paused so a paused frame at a fade's dark
    /// end stays visible; otherwise it is 1.
    /// </summary>
    private void UpdatePlayhead()
    {
        _playhead.Height = RulerH + StripH + PartsH;
        Canvas.SetLeft(_playhead, X(_pos) - 1);
        _clock.Text = Fmt(_pos, true) + " / " + Fmt(Length, true);
        // dim the picture inside a removed part, otherwise show the fade the export applies at this spot
        Stage.At(_pos, _time.IsCut(_pos) ? 0.35 : _edit.FadeIn > 0 || _edit.FadeOut > 0 ? Math.Max(_wantPlaying ? 0.0 : MinGap, _time.Fade(_time.ToOutput(_pos))) : 1.0);
    }

    /// <summary>
    /// Uses m:ss under an hour and h:mm:ss above; tenths are truncated from milliseconds, so 75.46
    /// s reads "1:15.4".
    /// </summary>
    private static string Fmt(double s, bool tenths)
    {
        var t = TimeSpan.FromSeconds(s);
        var baseFmt = t.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss";
        return t.ToString(baseFmt) + (tenths ? "." + (t.Milliseconds / 100) : "");
    }
}
