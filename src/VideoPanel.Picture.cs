/*
 * The picture side of a VideoPanel. ImageTools.Load decodes the file off the UI thread, upright
 * by its EXIF turn plus the panel's Rotation, and _loadId lets only the newest load land; until it
 * does, ShownRotation still tells the turn of what is on screen. An animated GIF is read by
 * GifAnimation.Read and played here: each frame is drawn onto a canvas after the previous frame's
 * disposal (2 clears its rectangle, 3 puts back what was under it). The control row steps through
 * the pictures of the folder, runs the slideshow (its menu sets the timing for every panel through
 * SlideshowTimingChosen), turns the picture and shows the details overlay from PhotoDetails.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalvaVex.Editing;

namespace CalvaVex;

internal sealed partial class VideoPanel
{
    private int _rotation, _shownRotation, _loadId;
    private readonly DispatcherTimer _slideTimer = new(), _gifTimer = new();
    private GifAnimation? _gif;
    private WriteableBitmap? _gifBitmap;
    private byte[]? _gifCanvas, _gifUnder;
    private int _gifIndex;
    private bool _gifPaused;
    private Button? _slideButton;
    private readonly TextBlock _place = new() { Foreground = ToolUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), FontSize = 11 };

    private void BuildPictureControls()
    {
        _slideButton = IconButton("\uE786", "Slideshow (Space) — right-click for its timing", ToggleSlideshow);
        _slideButton.ContextMenuOpening += (_, _) => _slideButton.ContextMenu = TimingMenu();
        _slideButton.ContextMenu = TimingMenu();
        var left = new UIElement[]
        {
            IconButton("\uE76B", "Previous picture (←)", () => ShowSibling(-1)),
            IconButton("\uE76C", "Next picture (→)", () => ShowSibling(1)),
            _slideButton, _place,
        };
        foreach (var e in left)
        {
            DockPanel.SetDock(e, Dock.Left);
            _controls.Children.Add(e);
        }
        var right = new UIElement[]
        {
            IconButton("\uE712", "More", () => MenuRequested?.Invoke(_controls)),
            IconButton("\uE740", "Full screen (Enter)", () => FullScreenRequested?.Invoke()),
            IconButton("\uE946", "Details: size, date, camera (I)", ToggleDetails),
            IconButton("\uE7AD", "Rotate (R, Shift+R the other way)", () => Rotate(90)),
        };
        foreach (var e in right)
        {
            DockPanel.SetDock(e, Dock.Right);
            _controls.Children.Add(e);
        }
        _controls.Children.Add(new Border());
        _slideTimer.Interval = TimeSpan.FromSeconds(SlideshowSeconds);
        _slideTimer.Tick += (_, _) => ShowSibling(1);
        _gifTimer.Tick += (_, _) => NextGifFrame();
        UpdatePlace();
    }

    /// <summary>The slideshow timings, the current one ticked; a choice applies to every panel.</summary>
    private ContextMenu TimingMenu()
    {
        var menu = new ContextMenu();
        foreach (var s in new[] { 2, 3, 5, 8, 10, 15, 30, 60 })
        {
            var item = new MenuItem { Header = $"A new picture every {s} seconds", IsCheckable = true, IsChecked = Math.Abs(SlideshowSeconds - s) < 0.01 };
            item.Click += (_, _) => SlideshowTimingChosen?.Invoke(s);
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>Decodes the picture anew at the panel's Rotation; an animated GIF starts playing.</summary>
    private async void LoadPicture()
    {
        int id = ++_loadId, turn = _rotation;
        string path = FilePath;
        try
        {
            if (Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase))
            {
                var gif = await Task.Run(() => { using var s = File.OpenRead(path); return GifAnimation.Read(s); });
                if (id != _loadId) return;
                if (gif != null) { StartGif(gif); _shownRotation = turn; return; }
            }
            // Twice the screen's longer side leaves room to zoom in before it goes soft.
            int side = (int)(2 * Math.Max(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
            var bmp = await Task.Run(() => ImageTools.Load(path, side, turn));
            if (id != _loadId) return;
            StopGif();
            _image.Source = bmp;
            _shownRotation = turn;
            FitImage();
            ClampPan();
        }
        catch (Exception ex)
        {
            if (id != _loadId) return;
            StopGif();
            _image.Source = null;
            Flash("This picture can't be shown: " + ex.Message, 6);
        }
    }

    // ── the picture members ───────────────────────────────────────────────

    /// <summary>The user's turn of the picture, clockwise 0/90/180/270 on top of its EXIF turn; Reload shows it.</summary>
    public int Rotation
    {
        get => _rotation;
        set => _rotation = Quarter(value);
    }

    /// <summary>The turn of the picture on screen now (it lags Rotation while a new turn loads).</summary>
    public int ShownRotation => _shownRotation;

    /// <summary>0..359 in whole quarter turns: −90 is 270, 450 is 90.</summary>
    private static int Quarter(int degrees) => ((int)Math.Round(degrees / 90.0) * 90 % 360 + 360) % 360;

    /// <summary>Turns the picture by degrees (90 clockwise, −90 back).</summary>
    public void Rotate(int degrees)
    {
        if (!IsImage) return;
        Rotation += degrees;
        ResetZoom();
        LoadPicture();
        Flash(_rotation == 0 ? "Upright" : $"Turned {_rotation}°");
    }

    /// <summary>Shows the file again, as it is on disk now.</summary>
    public void Reload()
    {
        if (IsImage) LoadPicture();
    }

    /// <summary>The next (1) or previous (−1) picture of the folder, going round.</summary>
    public void ShowSibling(int step)
    {
        if (!IsImage) return;
        if (Sibling(step, MainWindow.IsImageFile, true) is { } next) ShowPicture(next);
        else Flash("No other pictures in this folder");
    }

    /// <summary>The folder's first or last picture.</summary>
    public void ShowEnd(bool first)
    {
        if (!IsImage) return;
        var files = Siblings(MainWindow.IsImageFile);
        if (files.Count > 0) ShowPicture(first ? files[0] : files[^1]);
    }

    private void ShowPicture(string path)
    {
        Rename(path);
        _rotation = 0;
        ResetZoom();
        LoadPicture();
        UpdatePlace();
        if (_details.Visibility == Visibility.Visible) ShowDetails();
        if (_dlna is { } d) Quietly(DlnaControl.PlayAsync(d, path, 0, true));
        FileChanged?.Invoke();
    }

    /// <summary>"12 / 40": where the picture is among its folder's.</summary>
    private void UpdatePlace()
    {
        var files = Siblings(MainWindow.IsImageFile);
        int i = files.FindIndex(f => string.Equals(f, FilePath, StringComparison.OrdinalIgnoreCase));
        _place.Text = i < 0 ? "" : $"{i + 1} / {files.Count}";
    }

    // ── slideshow ─────────────────────────────────────────────────────────

    public bool SlideshowOn { get; private set; }

    /// <summary>Seconds each picture of a slideshow stays up (shared by every panel).</summary>
    public static double SlideshowSeconds { get; set; } = 5;

    /// <summary>Called with the timing picked on a panel's slideshow menu.</summary>
    public static Action<double>? SlideshowTimingChosen { get; set; }

    public void ToggleSlideshow()
    {
        if (!IsImage) return;
        SlideshowOn = !SlideshowOn;
        if (SlideshowOn)
        {
            RefreshSlideshowTiming();
            _slideTimer.Start();
            Flash($"Slideshow: a new picture every {SlideshowSeconds:0} seconds");
        }
        else
        {
            _slideTimer.Stop();
            Flash("Slideshow stopped");
        }
        if (_slideButton != null) SetGlyph(_slideButton, SlideshowOn ? "\uE769" : "\uE786");
        StateChanged?.Invoke();
    }

    /// <summary>Takes up a new SlideshowSeconds.</summary>
    public void RefreshSlideshowTiming() => _slideTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, SlideshowSeconds));

    // ── details ───────────────────────────────────────────────────────────

    /// <summary>Shows or hides the picture's size, date taken, camera and file size over it.</summary>
    public void ToggleDetails()
    {
        if (!IsImage) return;
        if (_details.Visibility == Visibility.Visible) _details.Visibility = Visibility.Collapsed;
        else ShowDetails();
    }

    private void ShowDetails()
    {
        var photo = PhotoDetails.Read(FilePath);
        var lines = new List<string> { Path.GetFileName(FilePath) };
        if (photo.Width > 0) lines.Add($"{photo.Width} × {photo.Height} pixels");
        if (photo.Taken is { } taken) lines.Add("Taken " + taken.ToString("f"));
        if (photo.Camera is { } camera) lines.Add(camera);
        try
        {
            var info = new FileInfo(FilePath);
            lines.Add($"{info.Length / 1048576.0:0.0} MB · modified {info.LastWriteTime:g}");
        }
        catch (IOException) { }
        _details.Text = string.Join("\n", lines);
        _details.Visibility = Visibility.Visible;
    }

    // ── animated GIFs ─────────────────────────────────────────────────────

    /// <summary>Pauses or plays an animated GIF.</summary>
    public void ToggleAnimation()
    {
        if (_gif is null) { Flash("Only animated GIFs move"); return; }
        _gifPaused = !_gifPaused;
        if (_gifPaused) _gifTimer.Stop();
        else _gifTimer.Start();
        Flash(_gifPaused ? "Animation paused" : "Animation playing");
    }

    private void StartGif(GifAnimation gif)
    {
        _gif = gif;
        _gifIndex = -1;
        _gifCanvas = new byte[gif.Width * gif.Height * 4];
        _gifUnder = null;
        _gifBitmap = new WriteableBitmap(gif.Width, gif.Height, 96, 96, PixelFormats.Bgra32, null);
        NextGifFrame();
        FitImage();
        ClampPan();
    }

    /// <summary>Disposes of the frame shown, draws the next over the canvas and waits its delay.</summary>
    private void NextGifFrame()
    {
        _gifTimer.Stop();
        if (_gif is not { } gif || _gifCanvas is not { } canvas || _gifBitmap is null) return;
        int w = gif.Width, h = gif.Height;
        if (_gifIndex >= 0)
        {
            var last = gif.Frames[_gifIndex];
            if (last.Disposal == 2)
                for (int y = last.Top; y < Math.Min(h, last.Top + last.Height); y++)
                    Array.Clear(canvas, (y * w + last.Left) * 4, Math.Max(0, Math.Min(last.Width, w - last.Left)) * 4);
            else if (last.Disposal == 3 && _gifUnder != null)
                Buffer.BlockCopy(_gifUnder, 0, canvas, 0, canvas.Length);
        }
        _gifIndex = (_gifIndex + 1) % gif.Frames.Count;
        if (_gifIndex == 0) Array.Clear(canvas);
        var f = gif.Frames[_gifIndex];
        if (f.Disposal == 3) _gifUnder = (byte[])canvas.Clone();
        // Only the frame's opaque pixels are drawn; GIF transparency is all or nothing.
        for (int y = 0; y < f.Height && f.Top + y < h; y++)
            for (int x = 0; x < f.Width && f.Left + x < w; x++)
            {
                int from = (y * f.Width + x) * 4;
                if (f.Pixels[from + 3] != 0) Buffer.BlockCopy(f.Pixels, from, canvas, ((f.Top + y) * w + f.Left + x) * 4, 4);
            }
        _gifBitmap.WritePixels(new Int32Rect(0, 0, w, h), canvas, w * 4, 0);
        _image.Source = _rotation == 0 ? _gifBitmap : new TransformedBitmap(_gifBitmap, new RotateTransform(_rotation));
        _gifTimer.Interval = TimeSpan.FromMilliseconds(f.DelayMs);
        if (!_gifPaused) _gifTimer.Start();
    }

    private void StopGif()
    {
        _gifTimer.Stop();
        _gif = null;
        _gifBitmap = null;
        _gifCanvas = _gifUnder = null;
    }

    private void StopPicture()
    {
        _loadId++;
        _slideTimer.Stop();
        StopGif();
    }
}
