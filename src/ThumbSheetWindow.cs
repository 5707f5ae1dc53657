/*
 * Builds contact sheets for the listed videos and pictures, both as a live preview and as saved
 * images. Redraw previews the selected video, or the first video when nothing suitable is
 * selected, or else the single sheet of all pictures. Video frames are read off the UI thread by
 * GrabFrames and kept in _frames, keyed by path, frame count and frame width. Once the frames are
 * stored, Changed is called, and the next Redraw builds the sheet from the cache. Save makes one
 * sheet per video and then one for all pictures, reusing cached frames where it can.
 */
using CalvaVex.Editing;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;
using Size = System.Windows.Size;

namespace CalvaVex;

/// <summary>
/// Make thumbnail (contact) sheets. Videos: one sheet per video, with frames taken at
/// regular times so it plays through from start to end. Pictures: every one of them on
/// a single sheet.
/// </summary>
sealed class ThumbSheetWindow : SheetWindowBase
{
    readonly TextBox _columns = ToolUi.Number(4, 40), _rows = ToolUi.Number(5, 40);
    readonly ComboBox _width = ToolUi.Combo(
        new[] { "1280 pixels wide", "1920 pixels wide", "2560 pixels wide", "3840 pixels wide" }, 1),
        _background = ToolUi.ColourCombo(Color.FromRgb(0x22, 0x22, 0x22));
    readonly CheckBox _labels = ToolUi.Check("Show times / names", true);

    // frames already read out of a video, per video (and per sheet size, so a change re-reads)
    readonly Dictionary<string, List<(TimeSpan At, BitmapSource Image)>> _frames =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Token source of the frame read now running; a new read cancels it, and so does closing the
    /// window.
    /// </summary>
    CancellationTokenSource? _grab;

    public ThumbSheetWindow(MainWindow main, AppData data, IEnumerable<string> files)
        : base(main, data, "Make thumbnail sheets", MainWindow.IsMediaFile, "videos or pictures")
    {
        Settings.Children.Add(ToolUi.Row(
            ToolUi.Inline("Columns"), _columns, ToolUi.Inline("Rows (videos)"), _rows, _width));
        Settings.Children.Add(ToolUi.Row(ToolUi.Inline("Background"), _background, _labels));
        Settings.Children.Add(ToolUi.Label(
            "Videos: one sheet each, with frames spread evenly through it and a heading with its name, size, " +
            "length and picture size. Pictures: all of them on one contact sheet, with their names. The preview " +
            "shows the selected video (or the pictures).", false));
        Watch(_columns, _rows, _width, _background, _labels);
        // A new selection can switch the preview to a different video or to the pictures.
        List.List.SelectionChanged += (_, _) => Changed();

        List.AddPaths(files);
        SaveButton.Content = "Save the sheets…";
        Closed += (_, _) => _grab?.Cancel();
    }

    internal void AddAndShow(IReadOnlyList<string> files)
    {
        List.AddPaths(files);
        List.Select(files.FirstOrDefault());
    }

    /// <summary>
    /// Whatever is typed, the grid is kept to 1–12 columns and 1–30 rows.
    /// </summary>
    int Columns => (int)Math.Clamp(ToolUi.Read(_columns, 4), 1, 12);
    int Rows => (int)Math.Clamp(ToolUi.Read(_rows, 5), 1, 30);
    /// <summary>
    /// Index 1 and any other index, including -1 when nothing is chosen, give 1920.
    /// </summary>
    int SheetWidth => _width.SelectedIndex switch { 0 => 1280, 2 => 2560, 3 => 3840, _ => 1920 };
    /// <summary>
    /// Each frame gets an even width of at least 160: 1920 / 4 = 480, 1280 / 12 = 106 rises to 160,
    /// and 2560 / 12 = 213 becomes 212 once the low bit is cleared.
    /// </summary>
    int FrameWidth => Math.Max(160, SheetWidth / Columns) & ~1;

    /// <summary>
    /// Changing columns, rows or sheet width gives a new key, so frames are read again; background
    /// and label changes redraw from cached frames.
    /// </summary>
    string Key(string path) => $"{path}|{Columns * Rows}|{FrameWidth}";
    List<string> Videos => List.Items.Select(i => i.Path).Where(MainWindow.IsVideoFile).ToList();
    List<string> Pictures => List.Items.Select(i => i.Path).Where(MainWindow.IsImageFile).ToList();

    protected override void Redraw()
    {
        var current = List.Selected.FirstOrDefault()?.Path;
        var video = current != null && MainWindow.IsVideoFile(current)
            ? current
            : Videos.FirstOrDefault();

        // A selected picture shows the pictures sheet even when videos exist, because pictures is
        // non-null here.
        var pictures = video == null || (current != null && MainWindow.IsImageFile(current))
            ? Pictures
            : null;

        if (video == null || pictures != null)
        {
            // pictures: preview the contact sheet they'll all go on
            var list = pictures ?? Pictures;
            if (list.Count == 0)
            {
                Preview.Source = null;
                Status.Text = "Add videos or pictures.";
                return;
            }
            try
            {
                Preview.Source = Sheets.PictureSheet(
                    list, Columns, SheetWidth, ToolUi.ColourOf(_background),
                    "Pictures", _labels.IsChecked == true, 760);
                Status.Text = $"Contact sheet of {list.Count} pictures.";
            }
            catch (Exception e)
            {
                Status.Text = $"Preview failed: {e.Message}";
            }
            return;
        }

        // Frames already read for these settings build the sheet at once, with no background work.
        if (_frames.TryGetValue(Key(video), out var done))
        {
            Preview.Source = Sheets.VideoSheet(
                Header(video), done, Columns, SheetWidth, ToolUi.ColourOf(_background),
                _labels.IsChecked == true, 760);
            Status.Text = $"{Videos.Count} video{(Videos.Count == 1 ? "" : "s")}" +
                (Pictures.Count > 0 ? $" and {Pictures.Count} pictures" : "") +
                $" — showing {Path.GetFileName(video)}";
            return;
        }

        // No cached frames: start a background read, and redraw through Changed once it stores
        // them.
        GrabFrames(video, () => { Changed(); });
    }

    /// <summary>Read the frames out of <paramref name="video"/> in the background.</summary>
    void GrabFrames(string video, Action done)
    {
        // Only the newest read may store frames; an older one that finishes late returns at the
        // cancellation check below.
        _grab?.Cancel();
        _grab = new CancellationTokenSource();
        var ct = _grab.Token;
        // Key, count and width read WPF controls, so they are taken here on the UI thread, before
        // the worker thread starts.
        var key = Key(video);
        var count = Columns * Rows;
        var width = FrameWidth;

        Status.Text = "Reading frames from " + Path.GetFileName(video) + "…";
        Task.Run(() =>
        {
            var grabbed = new List<(TimeSpan At, BitmapSource Image)>();
            VideoEditor.Thumbnails(video, count, width, (_, at, px, w, h) =>
                grabbed.Add((at, Sheets.FromBgr(px, w, h))), ct, false);
            return grabbed;
        }, ct).ContinueWith(task =>
        {
            // Both checks are needed: the task is marked cancelled only if the token fired before
            // it ran, while a read cancelled midway still finishes normally.
            if (task.IsCanceled || ct.IsCancellationRequested) return;
            if (task.Exception is { } error)
            {
                // The task's exception is an aggregate, so the actual reason is in InnerException.
                Status.Text = "Couldn't read the video: " + error.InnerException?.Message;
                return;
            }
            // This continuation runs on the UI synchronization context, so _frames and Status are
            // only touched from the UI thread.
            _frames[key] = task.Result;
            done();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>The heading on the sheet: the file name, size, length and picture size.</summary>
    static string Header(string path)
    {
        var info = new FileInfo(path);
        // Bytes become megabytes with one optional decimal: 5,452,595 bytes gives "5.2 MB".
        var size = $"{info.Length / 1024.0 / 1024.0:0.#} MB";
        try
        {
            var probe = VideoEditor.Probe(path);
            size += $"  ·  {probe.Duration:h\\:mm\\:ss}  ·  {probe.Width} × {probe.Height}  ·  " +
                    $"{probe.Fps:0.##} fps" +
                    (probe.HasAudio ? "  ·  with sound" : "  ·  no sound");
        }
        catch { /* still show the size */ }
        return info.Name + "\n" + size;
    }

    protected override async void Save()
    {
        var videos = Videos;
        var pictures = Pictures;
        if (videos.Count + pictures.Count == 0) return;

        string? folder = null, single = null;
        // All the pictures count as one sheet: one video alone, or pictures alone, asks for a file
        // name, while one video plus pictures asks for a folder.
        var sheetCount = videos.Count + (pictures.Count > 0 ? 1 : 0);
        if (sheetCount == 1)
        {
            single = AskSave(videos.Count == 1
                ? Path.GetFileNameWithoutExtension(videos[0]) + " (sheet)"
                : "Contact sheet " + DateTime.Now.ToString("yyyy-MM-dd"));
            if (single == null) return;
        }
        else
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Save the sheets in…",
                InitialDirectory = string.IsNullOrWhiteSpace(Data.CreateFolder)
                    ? DefaultFolder : Data.CreateFolder
            };
            if (dialog.ShowDialog(this) != true) return;
            folder = dialog.FolderName;
            Data.CreateFolder = folder;
        }

        // Settings are copied before the first await, so edits made during the save can't mix
        // sizes within the save.
        var cols = Columns;
        var width = SheetWidth;
        var count = Columns * Rows;
        var fw = FrameWidth;
        var background = ToolUi.ColourOf(_background);
        var labels = _labels.IsChecked == true;

        SaveButton.IsEnabled = false;
        Bar.Visibility = Visibility.Visible;
        Bar.Value = 0;

        var done = 0;
        var total = videos.Count + (pictures.Count > 0 ? 1 : 0);
        string? saved = null;

        try
        {
            foreach (var video in videos)
            {
                Status.Text = "Making the sheet for " + Path.GetFileName(video) + "…";

                // Frames from the preview or an earlier save are reused; missing ones are read
                // without cancellation and then cached.
                if (!_frames.TryGetValue(Key(video), out var frames))
                {
                    frames = await Task.Run(() =>
                    {
                        var grabbed = new List<(TimeSpan At, BitmapSource Image)>();
                        VideoEditor.Thumbnails(video, count, fw, (_, at, px, w, h) =>
                            grabbed.Add((at, Sheets.FromBgr(px, w, h))), CancellationToken.None, false);
                        return grabbed;
                    });
                    _frames[Key(video)] = frames;
                }

                // With a single sheet, the chosen file is used and its extension sets the image
                // format; otherwise the name comes from ImageTools.FreeName in the chosen folder
                // as .jpg.
                var target = single ?? ImageTools.FreeName(
                    folder!, Path.GetFileNameWithoutExtension(video) + " (sheet)", ".jpg");
                var header = Header(video);
                await ImageTools.RunSta(() => ImageTools.Save(
                    Sheets.VideoSheet(header, frames, cols, width, background, labels),
                    target, ImageTools.FormatOf(Path.GetExtension(target)), 90));
                saved = target;
                // The bar runs from 0 to 1; with three sheets it shows about 0.33, 0.67 and 1.
                Bar.Value = ++done / (double)total;
            }

            if (pictures.Count > 0)
            {
                Status.Text = "Making the contact sheet…";
                var target = single ?? ImageTools.FreeName(
                    folder!, "Contact sheet " + DateTime.Now.ToString("yyyy-MM-dd"), ".jpg");
                await ImageTools.RunSta(() => ImageTools.Save(
                    Sheets.PictureSheet(pictures, cols, width, background, "Pictures", labels),
                    target, ImageTools.FormatOf(Path.GetExtension(target)), 90));
                saved = target;
                Bar.Value = ++done / (double)total;
            }

            // Saved receives only the last file written.
            if (saved != null) Saved(saved);
            // A folder message appears only when total > 1, which is the case where a folder was
            // chosen.
            if (total > 1) Status.Text = $"Saved {done} sheets in {folder}.";
        }
        catch (Exception e)            // no silent failures: say why
        {
            // An exception stops the remaining sheets, but sheets already written stay on disk.
            Status.Text = "Couldn't make the sheet: " + e.Message;
        }
        finally
        {
            // Runs on success or failure, so the button is always usable again.
            SaveButton.IsEnabled = true;
            Bar.Visibility = Visibility.Collapsed;
        }
    }
}
