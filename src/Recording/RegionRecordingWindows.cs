/*
 * Builds and drives the on-screen chrome for an area recording: a movable outline around the
 * region and a borderless topmost bar window whose buttons forward to the supplied actions object.
 * Dragging the outline or the grip runs the same BeginMove, MoveBy, EndMove sequence. That
 * sequence snapshots the region and bar position, shifts both by the cursor offset clamped to the
 * monitor, and reports the new region. The owner switches the bar between idle, countdown,
 * starting and recording states through SetIdle, SetCountdown, SetStarting and Update, feeds audio
 * levels through SetLevels, and must call Close to dismiss both windows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalvaVex.Recording;

// The border and the floating control bar shown around a recording area.
// The bar is kept out of the capture, so it never shows up in the video.
internal sealed class RegionRecordingWindows
{
    private readonly RecordingOutline _outline;
    private readonly Window _bar;
    /// <summary>
    /// Recording controls, visible only while not idle; _again and _close are the reverse and show
    /// only while idle.
    /// </summary>
    private readonly Button _pause, _stop, _stopKeep, _cancel, _again, _close;
    private readonly Button _sound, _mic, _snap;
    private readonly TextBlock _dot = new() { Text = "●", Foreground = Brushes.Red, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _time = new() { Foreground = Brushes.White, FontSize = 13,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 0), MinWidth = 64 };
    private readonly LevelMeter _meter = new() { Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// Shared backgrounds: On marks a source that is being recorded, and Off is the default for
    /// every bar button and the snapshot reset.
    /// </summary>
    private static readonly Brush On = new SolidColorBrush(Color.FromRgb(45, 90, 135));
    private static readonly Brush Off = new SolidColorBrush(Color.FromRgb(60, 60, 60));

    /// <summary>
    /// Bounds of the monitor holding the region, used to clamp every move so the whole area stays
    /// on it.
    /// </summary>
    private readonly CaptureInterop.RECT _monitor;
    private readonly RegionBarActions _actions;

    // The area can be dragged (moving the border and the capture together). The bar moves along
    // with it until the user has put it somewhere themselves.
    private CaptureInterop.RECT _region;
    /// <summary>
    /// Region and bar rectangles taken when a drag starts; each drag event applies the total offset
    /// from these, not an increment from the last event.
    /// </summary>
    private CaptureInterop.RECT _moveStartRegion;
    private CaptureInterop.RECT _moveStartBar;
    /// <summary>
    /// Set once the user drags the bar to a new spot and never cleared here, so from then on area
    /// moves leave the bar where it is.
    /// </summary>
    private bool _barPlacedByUser;
    public CaptureInterop.RECT Region => _region;

    /// <summary>
    /// False until the owner first calls SetIdle.
    /// </summary>
    public bool IsIdle { get; private set; }

    public RegionRecordingWindows(CaptureInterop.RECT region, CaptureInterop.RECT monitor, RegionBarActions actions)
    {
        // Whether the region touches an edge of its monitor (within 5 px); the outline needs to know.
        _region = region;
        _monitor = monitor;
        _actions = actions;
        // For example, with the monitor's Left at 0 and the region's Left at 4, 4 <= 5 holds, so
        // touchesMonitorEdge is true.
        var touchesMonitorEdge = region.Left <= monitor.Left + 5 || region.Top <= monitor.Top + 5 ||
                                 region.Right >= monitor.Right - 5 || region.Bottom >= monitor.Bottom - 5;
        _outline = new RecordingOutline(null, touchesMonitorEdge, true);
        // The outline's drag events feed the same move sequence as the bar's grip.
        _outline.DragStarted += BeginMove;
        _outline.Dragging += MoveBy;
        _outline.DragEnded += EndMove;
        _outline.Show(region);

        // A handle on the bar that drags the recording area; the yellow border can be grabbed too.
        var grip = new TextBlock { Text = "✥", Foreground = new SolidColorBrush(Color.FromRgb(255, 208, 0)),
            FontSize = 16, Cursor = System.Windows.Input.Cursors.SizeAll, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0), Background = Brushes.Transparent,
            ToolTip = "Drag to move the recording area" };
        // Cursor position at the grip press, shared by the three handlers through the closure so
        // each MouseMove computes the total offset from the press point.
        CaptureInterop.POINT from = default;
        grip.MouseLeftButtonDown += (_, e) =>
        {
            from = CaptureInterop.CursorPosition();
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving after the cursor
            // leaves the small glyph; the IsMouseCaptured checks below ignore events outside a
            // grip drag.
            grip.CaptureMouse();
            BeginMove();
            // Marking the press handled keeps the bar's own MouseLeftButtonDown handler from
            // starting a DragMove of the bar.
            e.Handled = true;
        };
        grip.MouseMove += (_, _) =>
        {
            if (!grip.IsMouseCaptured) return;
            var p = CaptureInterop.CursorPosition();
            MoveBy(p.X - from.X, p.Y - from.Y);
        };
        grip.MouseLeftButtonUp += (_, _) =>
        {
            if (!grip.IsMouseCaptured) return;
            grip.ReleaseMouseCapture();
            EndMove();
        };
        _pause = BarButton("❚❚", "Pause / resume (Ctrl+Shift+P)", () => _actions.TogglePause());
        _stop = BarButton("■", "Stop and save (Ctrl+Shift+R)", () => _actions.Stop());
        _stop.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107));
        _stopKeep = BarButton("■↻", "Stop and save, but keep this area to record again right here", () => _actions.StopKeepArea());
        _stopKeep.Width = 38;
        _stopKeep.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107));
        // Walk away from the recording without saving it.
        _cancel = BarButton("✕", "Cancel the recording (nothing is saved)", () => _actions.Cancel());
        _snap = BarButton("📷", "Snapshot: save a picture of the recorded area (Ctrl+Shift+S)", () => _actions.Snapshot());
        _snap.FontFamily = new FontFamily("Segoe UI Emoji");
        _again = BarButton("● Record", "Record again in this area", () => _actions.RecordAgain());
        _again.Width = double.NaN;   // let the button size to its label
        _again.Padding = new Thickness(8, 0, 8, 0);
        _again.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107));
        _close = BarButton("✕", "Close this area", () => _actions.CloseArea());
        // Record and Close only show while idle.
        _again.Visibility = _close.Visibility = Visibility.Collapsed;

        // Drag handle for the bar itself.
        var handle = new TextBlock { Text = "⠿", Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
            FontSize = 16, Cursor = System.Windows.Input.Cursors.SizeAll, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0), Background = Brushes.Transparent,
            ToolTip = "Drag to move this bar (the recording area stays put)" };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(handle);
        row.Children.Add(grip);
        row.Children.Add(_dot);
        row.Children.Add(_time);
        // SetIdle later hides whichever of these buttons does not fit the current state.
        foreach (var b in new[] { _snap, _pause, _stop, _stopKeep, _cancel, _again, _close })
            row.Children.Add(b);
        // The sources under the toolbar: which sound to record, and whether to include the mic.
        _sound = ToggleChip("🔊 Sound", () => _actions.ToggleSound());
        _mic = ToggleChip("🎤 Mic", () => _actions.ToggleMicrophone());
        var sources = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        sources.Children.Add(_meter);        // level strip
        sources.Children.Add(_sound);
        sources.Children.Add(_mic);

        var content = new StackPanel { Margin = new Thickness(8, 4, 4, 4) };
        content.Children.Add(row);
        content.Children.Add(sources);
        _bar = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize, ShowActivated = false,
            SizeToContent = SizeToContent.WidthAndHeight, Title = "Recording",
            Content = new Border { Background = new SolidColorBrush(Color.FromArgb(232, 32, 32, 32)),
                CornerRadius = new CornerRadius(6), BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                BorderThickness = new Thickness(1), Child = content,
                ToolTip = "Drag ⠿ (or any empty spot) to move this bar · drag ✥ or the yellow border to move the recording area" } };
        // Dragging an empty spot of the bar moves the bar.
        _bar.MouseLeftButtonDown += (_, e) =>
        {
            // Button presses are left to the button, and presses already handled, such as on the
            // grip, do not drag the bar.
            if (e.OriginalSource is Button || e.Handled)
                return;
            var hb = new System.Windows.Interop.WindowInteropHelper(_bar).Handle;
            // DragMove returns only when the button is released, so comparing the window rectangle
            // before and after tells a real move from a plain click.
            NativeWindow.GetWindowRect(hb, out var before);
            try
            { _bar.DragMove(); }
            catch
            { }   // released outside the bar: no drag to do
            NativeWindow.GetWindowRect(hb, out var after);
            if (after.Left != before.Left || after.Top != before.Top)
                _barPlacedByUser = true;   // moved on purpose: stop following the area
        };
        _bar.SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_bar).Handle;
            NativeWindow.AddExStyle(hwnd, NativeWindow.WS_EX_TOOLWINDOW);
            CaptureInterop.ExcludeFromCapture(hwnd);   // keep the floating bar out of the video
        };
        // The bar is shown before it is measured, because ActualWidth and ActualHeight are only
        // filled in after layout.
        _bar.Show();

        // ActualWidth and ActualHeight are device-independent units; scaling by the DPI gives
        // pixels to match the region and monitor rectangles, so at 150% a 200-unit bar is 300 px
        // wide.
        var dpi = VisualTreeHelper.GetDpi(_bar);
        var w = (int)Math.Ceiling(_bar.ActualWidth * dpi.DpiScaleX);
        var h = (int)Math.Ceiling(_bar.ActualHeight * dpi.DpiScaleY);
        // Centers the bar under the region, clamped to the monitor: a region from 100 to 500 and a
        // 300 px bar give x = 100 + (400 - 300) / 2 = 150. Math.Max keeps the clamp range valid
        // when the bar is wider than the monitor.
        var x = Math.Clamp(region.Left + (region.Width - w) / 2, monitor.Left, Math.Max(monitor.Left, monitor.Right - w));
        // Below the border with a small gap (so the bar doesn't cover its edge), else above it;
        // with no room on either side, just inside the top of the region.
        var y = region.Bottom + 5 + 8 + h <= monitor.Bottom ? region.Bottom + 5 + 8
              : region.Top - 5 - 8 - h >= monitor.Top ? region.Top - 5 - 8 - h
              : region.Top + 8;
        // x and y are in the same pixel units as the region and monitor rectangles, which is why
        // the DPI scaling above was needed.
        NativeWindow.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(_bar).Handle, NativeWindow.HWND_TOPMOST,
                                  x, y, 0, 0, 0x51u);   // SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW
    }

    /// <summary>
    /// Must run before MoveBy, which offsets from these snapshots.
    /// </summary>
    private void BeginMove()
    {
        _moveStartRegion = _region;
        NativeWindow.GetWindowRect(new System.Windows.Interop.WindowInteropHelper(_bar).Handle, out _moveStartBar);
    }

    // Moves the area by the offset from where the drag started, kept on its monitor.
    private void MoveBy(int dx, int dy)
    {
        var start = _moveStartRegion;
        // Limits the offset so the region stays on the monitor: with the monitor spanning 0 to
        // 1920 and the region starting at Left 50, Right 850, dx is kept within -50 to 1070.
        dx = Math.Clamp(dx, _monitor.Left - start.Left, _monitor.Right - start.Right);
        dy = Math.Clamp(dy, _monitor.Top - start.Top, _monitor.Bottom - start.Bottom);
        var moved = new CaptureInterop.RECT { Left = start.Left + dx, Top = start.Top + dy,
                                              Right = start.Right + dx, Bottom = start.Bottom + dy };
        // Size never changes during a move, so comparing Left and Top is enough; unchanged
        // positions, such as dragging further into a monitor edge, skip the redraw and the Moved
        // callback.
        if (moved.Left == _region.Left && moved.Top == _region.Top)
            return;
        _region = moved;
        _outline.Show(moved);
        // The bar follows by the same offset from its own start position unless the user has
        // placed it.
        if (!_barPlacedByUser)
            NativeWindow.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(_bar).Handle, NativeWindow.HWND_TOPMOST,
                                      _moveStartBar.Left + dx, _moveStartBar.Top + dy, 0, 0, 0x51u);
        // Moved fires for every change during a drag, while EndMove reports MoveEnded once with
        // the final region.
        _actions.Moved(moved);
    }

    private void EndMove() => _actions.MoveEnded(_region);

    // A small toggle chip; its clicks are ignored while it is locked.
    private static Button ToggleChip(string text, Action click)
    {
        // The click lambda needs its own button, so self is filled in after BarButton returns.
        // Clicks go through when Tag is not a bool, which holds before SetChip first runs, or when
        // it is true; they are dropped after SetChip stores false.
        Button self = null!;
        var b = BarButton(text, "", () => { if (self?.Tag is not bool ok || ok) click(); });
        self = b;
        b.Width = double.NaN;    // size to the label
        b.Height = 22;
        b.FontSize = 11;
        b.Padding = new Thickness(8, 0, 8, 0);
        return b;
    }

    // Colors a toggle chip: grey, dim and locked while the source is unavailable.
    private static void SetChip(Button b, string name, bool available, bool on, string unavailableTip)
    {
        // Tag holds the availability that the ToggleChip click guard reads.
        b.Tag = available;
        b.Background = available ? (on ? On : Off) : Off;
        b.Foreground = available ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
        b.Cursor = available ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        b.ToolTip = !available ? unavailableTip
            : on ? $"{name} is being recorded — click to leave it out"
            : $"{name} is left out — click to record it";
        // Sound shows the muted icon when off or unavailable, while the mic icon never changes;
        // available but off gives "🔇 PC sound: off".
        var icon = name == "Sound" ? (available && on ? "🔊" : "🔇") : "🎤";
        var title = name == "Sound" ? "PC sound" : "Mic";
        b.Content = $"{icon} {title}: {(!available ? "none" : on ? "on" : "off")}";
    }

    // Flashes the area border and briefly shows a check mark on the snapshot button.
    public async void SnapshotTaken()
    {
        _outline.Flash();
        _snap.Content = "✔";
        _snap.Background = new SolidColorBrush(Color.FromRgb(46, 125, 50));
        await System.Threading.Tasks.Task.Delay(1600);
        _snap.Content = "📷";
        _snap.Background = Off;
    }

    /// <summary>
    /// Shows the recording controls with Pause disabled, since nothing is being recorded yet to
    /// pause.
    /// </summary>
    public void SetCountdown(int n)
    {
        SetIdle(false);
        _time.Text = $"Starts in {n}";
        _pause.IsEnabled = false;
    }

    public void SetStarting(string text)
    {
        SetIdle(false);
        _time.Text = text;
        _pause.IsEnabled = false;
    }

    /// <summary>
    /// Passes the latest audio levels straight to the meter strip.
    /// </summary>
    public void SetLevels(float sound, float mic) => _meter.Set(sound, mic);

    /// <summary>
    /// Re-enables Pause and swaps its glyph to ▶ while paused. Both chips are refreshed, and a
    /// false availability flag locks a chip through SetChip.
    /// </summary>
    public void Update(string time, bool paused, bool hasSound, bool soundOn, bool hasMic, bool micOn)
    {
        SetIdle(false);
        _pause.IsEnabled = true;
        _time.Text = paused ? $"{time}  paused" : time;
        _pause.Content = paused ? "▶" : "❚❚";
        SetChip(_sound, "Sound", hasSound, soundOn, "This recording has no PC / app sound (Sound: None)");
        SetChip(_mic, "Mic", hasMic, micOn, "No microphone — choose one in the Record options before recording");
    }

    // True while the area is resting (no recording yet, or just stopped) — the bar shows Record/Close.
    public void SetIdle(bool idle = true)
    {
        // Every state setter calls this first, so button visibility always matches IsIdle.
        IsIdle = idle;
        // Idle: just Record and Close — the recording buttons and the source toggles hide until
        // you hit Record, so the bar starts compact.
        foreach (var b in new[] { _snap, _pause, _stop, _stopKeep, _cancel })
            b.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        _again.Visibility = _close.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
        _sound.Visibility = _mic.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        _dot.Foreground = idle ? Brushes.Gray : Brushes.Red;
        // Non-idle callers write the time text themselves, so only the idle label is set here.
        if (idle) _time.Text = "Ready";
    }

    /// <summary>
    /// Closes both windows; a closed WPF window cannot be shown again, so the instance is finished
    /// after this.
    /// </summary>
    public void Close()
    {
        _outline.Close();
        _bar.Close();
    }

    /// <summary>
    /// Shared factory for bar buttons. It gives a fixed 30 × 26 size and the Off background, and
    /// the buttons are not focusable, so clicks never take keyboard focus.
    /// </summary>
    private static Button BarButton(string text, string tip, Action click)
    {
        var b = new Button { Content = text, ToolTip = tip, Width = 30, Height = 26, Margin = new Thickness(2, 0, 0, 0),
            Background = Off, Foreground = Brushes.White, BorderThickness = new Thickness(0), FontSize = 12,
            Cursor = System.Windows.Input.Cursors.Hand, Focusable = false };
        b.Click += (_, _) => click();
        return b;
    }
}
