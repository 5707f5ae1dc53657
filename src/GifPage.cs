/*
 * Turns a typed or dragged start/end range into an animated GIF. The two time boxes stay in step
 * with the player's range markers, and every setting change reruns a rough size estimate that also
 * decides whether making is allowed. Make asks where to save and copies the settings while still
 * on the UI thread. A worker then reads frames at the chosen rate, adds the reversed middle for
 * boomerang, and writes a ".part" file that is moved into place only when complete. A single token
 * source in _cts marks a running job; Stop, CancelWork and window closing all cancel through it,
 * and it is cleared in finally.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalvaVex.Editing;
using Microsoft.Win32;

namespace CalvaVex;

/// Makes an animated GIF out of a slice of the video.
internal sealed class GifPage : EditPage
{
    private readonly MainWindow _main;
    private readonly AppData _data;
    private readonly TextBox _from = ToolUi.Number(0, 80), _to = ToolUi.Number(5, 80);
    /// <summary>
    /// GifWidth and Fps parse these item strings directly, so every item must stay a plain integer;
    /// the defaults are 480 px, 15 frames a second and normal speed.
    /// </summary>
    private readonly ComboBox _width = ToolUi.Combo(["320", "480", "640", "800", "1080"], 1),
        _fps = ToolUi.Combo(["8", "10", "12", "15", "20", "25"], 3),
        _speed = ToolUi.Combo(["Normal speed", "2× faster", "Half speed"], 0);
    private readonly CheckBox _dither = ToolUi.Check("Smooth colours (a bigger file)", true),
        _bounce = ToolUi.Check("Play forwards then backwards (boomerang)", false);
    private readonly TextBlock _estimate = new()
        { Foreground = ToolUi.Grey, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly Button _make, _stop;
    private readonly ProgressBar _bar = ToolUi.Progress();
    private readonly TextBlock _status = new()
        { Foreground = ToolUi.Grey, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Non-null only while a GIF is being made; it drives Busy, blocks a second Make and holds the
    /// window open.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Output path of the last finished GIF, used by the "Open it" and "Show in folder" buttons.
    /// </summary>
    private string? _last;

    public GifPage(EditVideoWindow host, MainWindow main, AppData data) : base(host)
    {
        _main = main;
        _data = data;

        var content = new StackPanel();
        content.Children.Add(Pane.Head("Part of the video"));
        content.Children.Add(Pane.Line("Start", _from, EditJobPanel.Small("Set to here", () => _from.Text = Fmt(TimeSpan.FromSeconds(_player.Position)))));
        content.Children.Add(Pane.Line("End", _to, EditJobPanel.Small("Set to here", () => _to.Text = Fmt(TimeSpan.FromSeconds(_player.Position)))));
        content.Children.Add(Pane.Hint("Or drag the yellow lines on the filmstrip."));

        content.Children.Add(Pane.Head("How it looks"));
        content.Children.Add(Pane.Pair(Pane.Line("Width", _width, ToolUi.Inline("px")), Pane.Line("Frames", _fps, ToolUi.Inline("/ s"))));
        content.Children.Add(Pane.Line("Speed", _speed));
        content.Children.Add(_dither);
        content.Children.Add(_bounce);
        content.Children.Add(Pane.Hint("It's made from the original video, without your edits."));
        content.Children.Add(_estimate);

        content.Children.Add(_bar); _bar.Visibility = Visibility.Collapsed;
        content.Children.Add(_status);

        _make = ToolUi.Button("Make the GIF…", Make, true);
        _stop = ToolUi.Button("Stop", () => _cts?.Cancel());
        // Both buttons start hidden; _make's IsEnabled still feeds PrimaryOn, which is how the
        // host's primary action is turned on and off.
        _stop.Visibility = _make.Visibility = Visibility.Collapsed;
        var tail = Pane.Buttons(
            EditJobPanel.Small("Open it", () => { if (_last is not null && File.Exists(_last)) main.OpenFiles([_last]); }),
            EditJobPanel.Small("Show in folder", () => { if (_last is not null) main.ShowInFolder(_last); }));
        tail.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(tail);
        Content = content;

        // Editing either time reruns the estimate and pushes the range onto the filmstrip.
        foreach (var box in new[] { _from, _to })
            box.TextChanged += (_, _) => { Estimate(); ShowRange(); };
        foreach (var c in new[] { _width, _fps, _speed }) c.SelectionChanged += (_, _) => Estimate();
        foreach (var c in new[] { _dither, _bounce }) c.Click += (_, _) => Estimate();

        // The timeline's trim markers set this same range — keep the fields in step.
        _player.RangeChanged += () =>
        {
            // Raised while the fields are set from the markers, so ShowRange does not call
            // SetRange back into the player.
            _fromTimeline = true;
            _from.Text = Fmt(TimeSpan.FromSeconds(_player.RangeStart));
            _to.Text = Fmt(TimeSpan.FromSeconds(_player.RangeEnd));
            _fromTimeline = false;
        };

        // Closing during a job cancels it and refuses this close; once finally clears _cts, the
        // next close goes through.
        Host.Closing += (_, e) => { if (_cts is { } c) { c.Cancel(); e.Cancel = true; } };
        // Starts with five seconds from the playhead, clamped by SetPart.
        SetPart(TimeSpan.FromSeconds(_player.Position), null);
    }
    private bool _fromTimeline;

    public override TimelineMode Mode => TimelineMode.Range;
    public override string PrimaryText => "Make the GIF…";
    public override bool PrimaryOn => _make.IsEnabled;
    public override Task Primary() { Make(); return Task.CompletedTask; }
    public override bool Busy => _cts is not null;
    public override void CancelWork() => _cts?.Cancel();

    // Typing a range shows it on the filmstrip.
    private void ShowRange()
    {
        if (_fromTimeline) return;
        // Half-typed or reversed ranges are ignored, so the markers only move for a valid span.
        if (Parse(_from.Text) is { } a && Parse(_to.Text) is { } b && b > a)
            _player.SetRange(a.TotalSeconds, b.TotalSeconds);
    }

    /// <summary>
    /// End defaults to five seconds after the start and is capped at the video length. If the span
    /// ends up under half a second, the start moves back to five seconds before the end, or to
    /// zero. For example, in a 12 s video a start of 11.8 gives end 12, a 0.2 s span, so the start
    /// becomes 7.
    /// </summary>
    internal void SetPart(TimeSpan from, TimeSpan? to)
    {
        var len = TimeSpan.FromSeconds(_player.Length);
        var end = to ?? from + TimeSpan.FromSeconds(5);
        if (end > len) end = len;
        if (end - from < TimeSpan.FromSeconds(0.5))
            from = end > TimeSpan.FromSeconds(5) ? end - TimeSpan.FromSeconds(5) : TimeSpan.Zero;
        _from.Text = Fmt(from);
        _to.Text = Fmt(end);
    }

    /// <summary>
    /// Under a minute this gives rounded seconds, so 12.34 becomes "12.3". Otherwise it gives
    /// m:ss.t with the tenths cut off, so 75.46 s becomes "1:15.4".
    /// </summary>
    private static string Fmt(TimeSpan t) => t.TotalMinutes < 1
        ? t.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture)
        : $"{(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds / 100}";

    /// <summary>
    /// Colon parts are folded base 60, so "1:15.4" is 75.4 s and "1:2:3" is 3723 s. Any part that
    /// fails to parse, including an empty one as in "1:", gives null.
    /// </summary>
    private static TimeSpan? Parse(string s)
    {
        s = s.Trim();
        if (s.Contains(':'))
        {
            double t = 0;
            foreach (var part in s.Split(':'))
            {
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
                t = t * 60 + v;
            }
            return TimeSpan.FromSeconds(t);
        }
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var secs)
            ? TimeSpan.FromSeconds(secs) : null;
    }

    private int GifWidth => int.Parse((string)_width.SelectedItem);
    private int Fps => int.Parse((string)_fps.SelectedItem);
    /// <summary>
    /// Index 1 doubles the speed and index 2 halves it; anything else is normal speed.
    /// </summary>
    private double Speed => _speed.SelectedIndex switch { 1 => 2.0, 2 => 0.5, _ => 1.0 };

    private void Estimate()
    {
        if (_estimate is null) return;
        var a = Parse(_from.Text); var b = Parse(_to.Text);
        if (a is null || b is null || b <= a)
        {
            _estimate.Text = "The end must be after the start.";
            _make.IsEnabled = false; Host.UpdatePrimary();
            return;
        }
        var len = (b.Value - a.Value).TotalSeconds;
        // Frames are the span times fps divided by speed, rounded up, then doubled for boomerang.
        // For example, 5 s at 15 fps with 2× faster gives ceil(37.5) = 38, or 76 with boomerang.
        var frames = (int)Math.Ceiling(len * Fps / Speed) * (_bounce.IsChecked == true ? 2 : 1);
        var w = GifWidth;
        // Height assumes a 16:9 picture, since the real frame size is only known after reading.
        var h = w * 9 / 16.0;
        // Very rough: the colour table leaves little to compress on most footage.
        var mb = frames * w * h * (_dither.IsChecked == true ? 0.55 : 0.35) / 1024 / 1024;
        _estimate.Text = $"{len:0.#} s → {frames} frames, roughly {mb:0.#} MB"
                         + (mb > 15 ? " — that's big for a GIF: try a shorter part, a smaller width or fewer frames a second." : "");
        // Making stays off during a job and for more than 3000 frames.
        _make.IsEnabled = _cts is null && frames > 0 && frames <= 3000;
        Host.UpdatePrimary();
    }

    private async void Make()
    {
        if (_cts is not null) return;
        if (Parse(_from.Text) is not { } a || Parse(_to.Text) is not { } b || b <= a) return;

        // Falls back to Folders.MadePictures when no folder is remembered, and creates it so the
        // dialog can open there.
        var folder = string.IsNullOrWhiteSpace(_data.CreateFolder) ? Folders.MadePictures : _data.CreateFolder;
        try { Directory.CreateDirectory(folder); } catch { }
        var dlg = new SaveFileDialog
        {
            Title = "Save the GIF as",
            Filter = "Animated GIF|*.gif",
            InitialDirectory = folder,
            DefaultExt = ".gif",
            AddExtension = true,
            FileName = Path.GetFileName(ImageTools.FreeName(folder, Path.GetFileNameWithoutExtension(_path), ".gif")),
        };
        if (dlg.ShowDialog(Host) != true) return;
        // Remembers the chosen folder for next time.
        _data.CreateFolder = Path.GetDirectoryName(dlg.FileName)!;
        var output = dlg.FileName;

        // Settings are copied here because the worker thread must not read the controls.
        var video = _path;
        var width = GifWidth; var fps = Fps; var speed = Speed;
        var dither = _dither.IsChecked == true; var bounce = _bounce.IsChecked == true;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _make.IsEnabled = false; Host.UpdatePrimary();
        _bar.Visibility = Visibility.Visible; _bar.Value = 0;
        _status.Text = "Reading the frames…";
        // Progress is created on the UI thread, so its callback runs there. Reading fills 0 to 0.4
        // of the bar and writing fills 0.4 to 1.
        IProgress<(double Value, string Status)> report = new Progress<(double Value, string Status)>(x => { _bar.Value = x.Value; _status.Text = x.Status; });

        var temp = output + ".part";
        try
        {
            await Task.Run(() =>
            {
                var frames = new List<byte[]>();
                int w = 0, h = 0;
                var total = (b - a).TotalSeconds;
                // Sampling at fps ÷ speed and playing at fps changes speed. At 15 fps, 2× faster
                // takes 7.5 frames per source second and half speed takes 30.
                VideoEditor.Frames(video, a, b, fps / speed, width, (at, px, fw, fh) =>
                {
                    // The frame size is taken from the callback, so the last frame read decides
                    // the GIF's size.
                    frames.Add(px); w = fw; h = fh;
                    report.Report((at.TotalSeconds / total * 0.4, $"Reading the frames… {frames.Count}"));
                }, ct);
                if (frames.Count == 0) throw new InvalidOperationException("No frames could be read from that part of the video.");

                var order = Enumerable.Range(0, frames.Count).ToList();
                // Appends the middle frames backwards without repeating either end. For five
                // frames the order is 0,1,2,3,4,3,2,1; two or fewer frames play forwards only.
                if (bounce && frames.Count > 2) order.AddRange(Enumerable.Range(1, frames.Count - 2).Reverse());

                // Per-frame delay in milliseconds, so 15 fps gives 67.
                var delay = (int)Math.Round(1000.0 / fps);
                using (var gif = new GifWriter(temp, w, h, loop: true))
                {
                    for (int i = 0; i < order.Count; i++)
                    {
                        // Cancellation is checked before each frame so Stop takes effect quickly.
                        ct.ThrowIfCancellationRequested();
                        gif.AddFrame(frames[order[i]], delay, dither);
                        report.Report((0.4 + 0.6 * (i + 1) / order.Count, $"Writing the GIF… {i + 1} of {order.Count}"));
                    }
                }
                // The writer is disposed before the move, so the output path only ever gets a
                // complete GIF; overwrite replaces a file the save dialog already approved.
                File.Move(temp, output, overwrite: true);
            }, ct);

            _last = output;
            _status.Text = $"Done: {Path.GetFileName(output)} ({new FileInfo(output).Length / 1024.0 / 1024:0.#} MB).";
        }
        catch (OperationCanceledException) { _status.Text = "Stopped — nothing was saved."; }
        catch (Exception ex)
        {
            _status.Text = "Couldn't make the GIF: " + ex.Message;
            // The full exception goes to the log while the status shows only the message.
            App.Log("GIF failed: " + ex);
        }
        finally
        {
            // After cancellation or failure the leftover ".part" is removed, and errors while
            // deleting are ignored; after a successful move there is nothing to delete.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            _cts = null;
            _bar.Visibility = _stop.Visibility = Visibility.Collapsed;
            // Rerun with _cts now null, so the make button is enabled again if the range is still
            // valid.
            Estimate();
        }
    }
}
