/*
 * Runs one edit job at a time and hosts its settings, a progress view and a results list. RunAsync
 * takes a snapshot of the chosen options, hands them to the caller's job with a progress sink and
 * a cancellation token, and mirrors progress into the bar, the window title and the taskbar
 * button. On success, ShowDone builds one row per output file with Show, Play and Delete buttons.
 * While a job runs, the _cts field is the only busy flag, and IsBusy, SetAction, Cancel and
 * RunAsync's re-entry guard all read it. FreeNames picks output paths that don't overwrite earlier
 * results.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalvaVex.Editing;

namespace CalvaVex;

/// <summary>
/// The runner UI shared by every trim/cut panel: an options row (size / fps / quality / sound / folder), an apply
/// button with a live progress bar, and — afterwards — buttons for the files it made.
/// </summary>
internal sealed class EditJobPanel : StackPanel
{
    private readonly Window _window;
    private readonly MainWindow _main;
    private readonly string _baseTitle;
    private readonly ComboBox _size, _fps, _quality;
    private readonly CheckBox _sound;
    private readonly TextBlock _folderText;
    private readonly ProgressBar _bar;
    private readonly TextBlock _barText;
    private readonly StackPanel _busy, _done;
    private readonly FrameworkElement _optionsArea;
    private readonly Button _action, _close;
    /// <summary>
    /// Non-null only from the start of RunAsync until its finally block, so it marks a running job
    /// as well as carrying its cancellation.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _folder;

    /// <summary>
    /// Builds the options (size, frame rate when <paramref name="convert"/>, quality, and the sound
    /// switch when <paramref name="audio"/>), the folder row, the progress and results views and
    /// the action and close buttons. In the edit window its own Save and Cancel buttons drive the
    /// job, so the panel's buttons are left out there.
    /// </summary>
    public EditJobPanel(Window window, MainWindow main, string folder, int sourceHeight = 0, bool audio = true, bool convert = true)
    {
        _window = window;
        _main = main;
        _baseTitle = window.Title;
        // RunAsync shows its progress on the taskbar button.
        window.TaskbarItemInfo ??= new System.Windows.Shell.TaskbarItemInfo();
        _size = Combo([sourceHeight > 0 ? $"Same ({sourceHeight}p)" : "Same size", "2160p (4K)", "1440p", "1080p", "720p", "480p"], 0);
        _fps = Combo(["Same", "24", "30", "60"], 0);
        _quality = Combo(["Smaller file", "Good", "Best"], 1);
        _sound = new CheckBox { Content = "Sound", IsChecked = true, Foreground = TextBrush, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 14, 6) };
        var options = new WrapPanel();
        options.Children.Add(Labeled("Size", _size));
        if (convert) options.Children.Add(Labeled("Frame rate", _fps));
        options.Children.Add(Labeled("Quality", _quality));
        if (audio) options.Children.Add(_sound);

        var folderRow = new DockPanel { Margin = new Thickness(0, 2, 0, 4) };
        var change = Small("Change…", ChooseFolder);
        DockPanel.SetDock(change, Dock.Right);
        folderRow.Children.Add(change);
        var label = new TextBlock { Text = "Save in  ", Foreground = Grey, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        folderRow.Children.Add(label);
        _folderText = new TextBlock { Foreground = TextBrush, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        folderRow.Children.Add(_folderText);
        _folder = folder;
        Folder = folder;
        _optionsArea = new StackPanel { Children = { options, folderRow } };

        _barText = new TextBlock { Foreground = TextBrush, Margin = new Thickness(0, 4, 0, 2) };
        _bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 1, Foreground = Accent, Background = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)), BorderThickness = new Thickness(0) };
        _busy = new StackPanel { Visibility = Visibility.Collapsed, Children = { _barText, _bar } };
        _done = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };

        // The action's click reaches the caller through ActionClicked.
        _action = Small("Start", () => { });
        _action.Background = Accent;
        _action.IsEnabled = false;
        _close = Small("Close", () => { if (IsBusy) Cancel(); else _window.Close(); });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Children = { _action, _close } };
        if (window is EditVideoWindow) buttons.Visibility = Visibility.Collapsed;

        Children.Add(_optionsArea);
        Children.Add(_busy);
        Children.Add(_done);
        Children.Add(buttons);
    }

    /// <summary>Where this job puts the files it makes.</summary>
    public string Folder { get => _folder; set { _folder = value; _folderText.Text = value; } }

    public bool IsBusy => _cts != null;
    public event Action? BusyChanged;

    /// <summary>
    /// Does nothing when no job is running.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>Whether the apply button may be enabled right now.</summary>
    public bool CanRun { get; set; }
    public event Action? ActionClicked
    {
        add => _action.Click += (_, _) => value?.Invoke();
        remove { }
    }
    /// <summary>
    /// The button stays disabled while a job runs, whatever the caller asks for.
    /// </summary>
    public void SetAction(string text, bool enabled)
    { _action.Content = text; _action.IsEnabled = enabled && !IsBusy; }

    /// <summary>
    /// Index 0 means "keep as is" (0) for size and fps. For example, size index 3 with fps index 0
    /// gives Height 1080, Fps 0. Any quality index other than 0 or 2 falls back to 0.15.
    /// </summary>
    public EditOptions Options => new(
        Height: _size.SelectedIndex switch { 1 => 2160, 2 => 1440, 3 => 1080, 4 => 720, 5 => 480, _ => 0 },
        Fps: _fps.SelectedIndex switch { 1 => 24, 2 => 30, 3 => 60, _ => 0 },
        Quality: _quality.SelectedIndex switch { 0 => 0.08, 2 => 0.25, _ => 0.15 },
        Sound: _sound.IsChecked == true);

    /// <summary>
    /// Runs a job behind the “…working” view, drives the progress bar, and — on success — shows the file(s) it made
    /// as “Show / Play” rows. Returns the files, or null if cancelled or failed.
    /// </summary>
    public async Task<IReadOnlyList<string>?> RunAsync(string verb, Func<EditOptions, IProgress<double>, CancellationToken, Task<IReadOnlyList<string>>> job)
    {
        // A second call during a job returns null at once without touching the running one.
        if (_cts != null) return null;
        _cts = new CancellationTokenSource();
        BusyChanged?.Invoke();
        // The options are read once here, so changing the controls mid-job doesn't affect it.
        var opts = Options;

        _done.Visibility = Visibility.Collapsed;
        _busy.Visibility = Visibility.Visible;
        _optionsArea.IsEnabled = false; _action.IsEnabled = false;
        _close.Content = "Cancel";
        _bar.Value = 0;
        _window.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;

        var sw = Stopwatch.StartNew();
        // Progress<double> is created on the UI thread, so these callbacks run there and can touch
        // controls directly. p is expected in 0..1.
        var progress = new Progress<double>(p =>
        {
            _bar.Value = p;
            // The remaining time is extrapolated from the elapsed time, and only after 3% so early
            // noise isn't shown. For example, p = 0.25 after 30 s gives 30 × 0.75 / 0.25 = 90 s,
            // shown as "about 1 min 30 s left".
            TimeSpan? left = p > .03 ? TimeSpan.FromSeconds(sw.Elapsed.TotalSeconds * (1 - p) / p) : null;
            _barText.Text = $"{verb}… {p * 100:F0}%"
                + (left != null ? "  ·  about " + (left.Value.TotalMinutes >= 1 ? $"{(int)left.Value.TotalMinutes} min {left.Value.Seconds} s" : $"{left.Value.Seconds} s") + " left" : "");
            _window.Title = $"{p * 100:F0}% — {_baseTitle}";
            _window.TaskbarItemInfo.ProgressValue = p;
        });

        try
        {
            var files = await job(opts, progress, _cts.Token);
            App.Log($"{verb} done in {sw.Elapsed.TotalSeconds:F1}s: {files.Count} file(s)");
            ShowDone(files, sw.Elapsed);
            if (!_window.IsActive)   // the ring stays on the taskbar button until you come back
                _window.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Paused;
            return files;
        }
        catch (OperationCanceledException)
        {
            _barText.Text = "Cancelled";
            return null;
        }
        catch (Exception ex)
        {
            App.Log($"{verb} failed: {ex}");
            MessageBox.Show(_window, verb + " failed: " + ex.Message, _baseTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        finally
        {
            // Clearing _cts first makes IsBusy false before the buttons are re-enabled and
            // BusyChanged fires.
            _cts = null;
            _busy.Visibility = Visibility.Collapsed;
            _optionsArea.IsEnabled = true; _action.IsEnabled = CanRun;
            _close.Content = "Close";
            _window.Title = _baseTitle;
            // After a cancel or a failure the state is still Normal, so it is cleared here. A
            // Paused state set on success is left for ClearTaskbar.
            if (_window.TaskbarItemInfo.ProgressState == System.Windows.Shell.TaskbarItemProgressState.Normal)
                _window.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
            // This is subscribed on every run. ClearTaskbar removes itself after the first
            // activation.
            _window.Activated += ClearTaskbar;
            BusyChanged?.Invoke();
        }
    }

    private void ClearTaskbar(object? sender, EventArgs e)   // once you've seen it, the ring goes
    {
        _window.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
        _window.Activated -= ClearTaskbar;
    }

    private void ShowDone(IReadOnlyList<string> files, TimeSpan took)
    {
        _done.Children.Clear();
        // Holds the paths that haven't been deleted yet. Both the heading count and "Play all"
        // read it.
        var left = files.ToList();          // the rows still here (delete takes them away)
        var heading = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(0x6C, 0xCB, 0x5F)), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
        Button? all = null;
        _done.Children.Add(heading);

        // This is declared before `all` is assigned, so it checks for null. The real first call
        // comes after every row is built. For example, took = 75 s gives "1 min 15 s" and 42.4 s
        // gives "42 s".
        void UpdateHeading(string note = "")
        {
            int deleted = files.Count - left.Count;
            heading.Text = $"✔  Done in {(took.TotalMinutes >= 1 ? $"{(int)took.TotalMinutes} min {took.Seconds} s" : $"{took.TotalSeconds:F0} s")} — {files.Count} new file{(files.Count == 1 ? "" : "s")}"
                 + (deleted == 0 ? "" : $", {deleted} deleted (in the Recycle Bin)") + note;
            // Play all is shown only while two or more files remain.
            if (all != null) all.Visibility = left.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        foreach (var f in files)
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            // Opens Explorer with the file selected. The path is quoted so spaces survive.
            var show = Small("Show", () => System.Diagnostics.Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + f + "\"") { UseShellExecute = true }));
            DockPanel.SetDock(show, Dock.Right);
            var play = Small("▶ Play", () => _main.OpenFile(f));
            DockPanel.SetDock(play, Dock.Right);
            var del = Small("Delete", () =>
            {
                // A file that is already gone skips the delete call, and its row is simply
                // removed.
                if (File.Exists(f))
                {
                    var ok = _main.DeleteFile(f, _window);
                    // A null result leaves the row and the heading as they are. A false result
                    // keeps the row and appends a note to the heading.
                    if (ok == null) return;
                    if (!ok.Value) { UpdateHeading(".  Couldn't delete " + Path.GetFileName(f) + " — something may be using it."); return; }
                }
                left.Remove(f); _done.Children.Remove(row);
                UpdateHeading();
            });
            del.ToolTip = "Move this file to the Recycle Bin";
            DockPanel.SetDock(del, Dock.Right);
            row.Children.Add(del); row.Children.Add(show); row.Children.Add(play);

            var length = "";
            // If probing fails, the row shows just the file name without a duration.
            try { length = "   " + Fmt(VideoEditor.Probe(f).Duration); } catch { }
            row.Children.Add(new TextBlock { Text = Path.GetFileName(f) + length, Foreground = TextBrush, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = f });
            _done.Children.Add(row);
        }
        // The button is created only for multi-file results, so `all` stays null otherwise.
        if (files.Count > 1)
        {
            all = Small("▶ Play all in calvaVex", () => { foreach (var f in left) _main.OpenFile(f); });
            all.HorizontalAlignment = HorizontalAlignment.Left;
            all.Margin = new Thickness(0, 4, 0, 0);
            _done.Children.Add(all);
        }
        UpdateHeading();
        _done.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// For example, 3723 s gives "1:02:03" and 125 s gives "2:05".
    /// </summary>
    private static string Fmt(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");

    private void ChooseFolder()
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = "Save to", InitialDirectory = Folder };
        // Cancelling the dialog leaves Folder unchanged. Assigning through the property also
        // updates the label.
        if (d.ShowDialog(_window) != true) return;
        Folder = d.FolderName;
    }

    private static ComboBox Combo(string[] items, int selected)
    {
        var c = new ComboBox { MinWidth = 110, Margin = new Thickness(0, 2, 0, 0) };
        foreach (var i in items) c.Items.Add(i);
        // Set after the items are added so the index refers to an existing entry.
        c.SelectedIndex = selected;
        return c;
    }

    private static FrameworkElement Labeled(string label, FrameworkElement control) =>
        new StackPanel { Margin = new Thickness(0, 0, 14, 4), Children = { new TextBlock { Text = label, Foreground = Grey, FontSize = 11 }, control } };

    internal static readonly Brush Grey = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
    internal static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x3A, 0x8D, 0xDE));
    internal static Button Small(string text, Action click)
    {
        // FindResource throws if the application has no "ToolButton" resource.
        var b = new Button { Content = text, Style = (Style)System.Windows.Application.Current.FindResource("ToolButton"), Background = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 4, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>The first part of a job is always fresh — "…Cut", "…Cut 2", "…Cut 3" — even if "…Cut.mp4" is still on disk.</summary>
    internal static List<string> FreeNames(string folder, string baseName, Func<int, string> suffix, int count)
    {
        // The loop has no upper bound and ends at the first n for which none of the names exists.
        for (int n = 1; ; n++)
        {
            // One tag is shared by every part of the job, so the parts stay numbered together. For
            // example, baseName "Clip", a suffix of "Cut" and count 1 try "Clip (Cut).mp4", then
            // "Clip (Cut 2).mp4", and so on.
            string tag = n == 1 ? "" : $" {n}";
            var names = Enumerable.Range(1, count).Select(i => Path.Combine(folder, $"{baseName} ({suffix(i)}{tag}).mp4")).ToList();
            if (!names.Any(File.Exists)) return names;
        }
    }
}
