/*
 * Converts a list of media files one after another, into the convert folder, or beside each
 * original when none is chosen. Each added file is probed through Converter.ProbeAsync and its row
 * shows how far it has got; the file picked in the list shows its Problems and what the chosen
 * settings will make of it (Converter.Describe). Convert runs every ready file through
 * Converter.ConvertAsync with a progress bar; Pause holds the running conversion, and Stop
 * cancels it and leaves the rest waiting. Outputs are named "<name> (converted).<ext>", numbered
 * when taken, so no file is ever overwritten.
 */
using System.Windows;
using System.Windows.Controls;
using CalvaVex.Editing;

namespace CalvaVex;

/// <summary>The converter: the files, the settings they are converted with, and the run.</summary>
internal sealed class ConvertWindow : Window
{
    /// <summary>One file of the list and where it has got to.</summary>
    private sealed class Item(string path)
    {
        public string Path { get; } = path;
        public MediaInfo? Info { get; set; }
        public string State { get; set; } = "Reading…";
        public string? Output { get; set; }
        public override string ToString() => System.IO.Path.GetFileName(Path) + "   —   " + State;
    }

    /// <summary>Heights of the size choices, 0 for the source's.</summary>
    private static readonly int[] Heights = [0, 2160, 1440, 1080, 720, 480];
    private static readonly int[] Rates = [0, 24, 30, 60];

    private readonly MainWindow _main;
    private readonly List<Item> _items = [];
    private readonly ListBox _list;
    private readonly TextBlock _details, _folderText, _status;
    private readonly ComboBox _format, _video, _size, _fps, _quality, _audio, _channels;
    private readonly CheckBox _normalize, _allTracks, _audioOnly, _subtitles;
    private readonly ProgressBar _bar;
    private readonly Button _go, _pause, _stop;
    private string? _folder;
    /// <summary>Non-null while a run goes on.</summary>
    private CancellationTokenSource? _cts;
    private volatile bool _paused;

    public ConvertWindow(MainWindow main, IEnumerable<string> files, string? folder)
    {
        _main = main;
        _folder = folder;
        ToolUi.SetUp(this, main, "Convert videos", 780, 680);

        _list = new ListBox { Background = ToolUi.Field, Foreground = ToolUi.Text, BorderBrush = ToolUi.Line, ItemsSource = _items, MinHeight = 120 };
        _list.SelectionChanged += (_, _) => ShowDetails();
        // A converted file opens in the player on a double-click.
        _list.MouseDoubleClick += (_, _) => { if (_list.SelectedItem is Item { Output: { } o } && File.Exists(o)) _main.OpenFile(o); };
        _details = ToolUi.Label("");
        _folderText = ToolUi.Inline("");
        _status = ToolUi.Label("");

        _format = ToolUi.Combo(["MP4", "MOV", "MKV", "WebM"]);
        _video = ToolUi.Combo(["Keep it when it fits", "Copy it as it is", "H.264", "HEVC (H.265)"]);
        _size = ToolUi.Combo(["Same size", "2160p (4K)", "1440p", "1080p", "720p", "480p"]);
        _fps = ToolUi.Combo(["Same frame rate", "24", "30", "60"]);
        _quality = ToolUi.Combo(["Best", "Good", "Smaller file"], 1);
        _audio = ToolUi.Combo(["Keep it when it fits", "Copy it as it is", "AAC"]);
        _channels = ToolUi.Combo(["Same channels", "Stereo", "Mono"]);
        _normalize = ToolUi.Check("Even out the loudness");
        _allTracks = ToolUi.Check("All sound tracks");
        _audioOnly = ToolUi.Check("Sound only");
        _subtitles = ToolUi.Check("Keep subtitles", true);
        foreach (var c in new[] { _format, _video, _size, _fps, _quality, _audio, _channels }) c.SelectionChanged += (_, _) => ShowDetails();
        foreach (var c in new[] { _normalize, _allTracks, _audioOnly, _subtitles }) c.Click += (_, _) => ShowDetails();

        _bar = ToolUi.Progress();
        _go = ToolUi.Button("Convert", () => _ = ConvertAllAsync(), primary: true);
        _pause = ToolUi.Button("Pause", () => { _paused = !_paused; _pause!.Content = _paused ? "Resume" : "Pause"; });
        _stop = ToolUi.Button("Stop", () => _cts?.Cancel());

        var root = new DockPanel { Margin = new Thickness(16) };
        var top = new StackPanel();
        top.Children.Add(ToolUi.Row(ToolUi.Button("Add files…", AddFiles), ToolUi.Button("Remove", Remove)));
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bottom = new StackPanel();
        bottom.Children.Add(_details);
        bottom.Children.Add(ToolUi.Label("Picture", true));
        bottom.Children.Add(ToolUi.Wrap(ToolUi.Inline("Format"), _format, ToolUi.Inline("Video"), _video, _size, _fps, ToolUi.Inline("Quality"), _quality));
        bottom.Children.Add(ToolUi.Label("Sound and subtitles", true));
        bottom.Children.Add(ToolUi.Wrap(ToolUi.Inline("Sound"), _audio, _channels, _normalize, _allTracks, _audioOnly, _subtitles));
        bottom.Children.Add(ToolUi.Row(ToolUi.Inline("Save in"), _folderText, ToolUi.Button("Change…", ChooseFolder)));
        bottom.Children.Add(_bar);
        bottom.Children.Add(_status);
        var buttons = ToolUi.Row(_go, _pause, _stop, ToolUi.Button("Close", Close));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        bottom.Children.Add(buttons);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        root.Children.Add(_list);
        Content = root;

        // Closing stops a run; the part-written file is removed by the converter.
        Closing += (_, _) => _cts?.Cancel();
        ShowFolder();
        SetBusy(false);
        Add(files);
    }

    /// <summary>Adds files not listed yet and starts reading each.</summary>
    public void Add(IEnumerable<string> files)
    {
        foreach (var f in files)
        {
            if (!File.Exists(f) || _items.Any(i => string.Equals(i.Path, f, StringComparison.OrdinalIgnoreCase))) continue;
            var item = new Item(f);
            _items.Add(item);
            _ = ProbeAsync(item);
        }
        _list.Items.Refresh();
        if (_list.SelectedItem is null && _items.Count > 0) _list.SelectedIndex = 0;
        SetBusy(_cts is not null);
    }

    private async Task ProbeAsync(Item item)
    {
        try
        {
            item.Info = await Converter.ProbeAsync(item.Path);
            item.State = "Ready";
        }
        catch (Exception ex) { item.State = "Can't read it: " + ex.Message; }
        _list.Items.Refresh();
        ShowDetails();
        SetBusy(_cts is not null);
    }

    /// <summary>The settings as the controls show them.</summary>
    private ConvertSettings Settings => new()
    {
        Format = (OutFormat)_format.SelectedIndex,
        Video = (VideoChoice)_video.SelectedIndex,
        Audio = (AudioChoice)_audio.SelectedIndex,
        Subtitles = _subtitles.IsChecked == true ? SubtitleChoice.Keep : SubtitleChoice.Drop,
        Height = Heights[Math.Max(0, _size.SelectedIndex)],
        Fps = Rates[Math.Max(0, _fps.SelectedIndex)],
        Quality = _quality.SelectedIndex,
        Channels = _channels.SelectedIndex switch { 1 => 2, 2 => 1, _ => 0 },
        Normalize = _normalize.IsChecked == true,
        AllAudioTracks = _allTracks.IsChecked == true,
        AudioOnly = _audioOnly.IsChecked == true,
    };

    /// <summary>The picked file's problems and what the settings will make of it.</summary>
    private void ShowDetails()
    {
        if (_list.SelectedItem is not Item { Info: { } info } item)
        {
            _details.Text = _items.Count == 0 ? "Add the videos to convert." : "";
            return;
        }
        var problems = info.Problems();
        _details.Text = System.IO.Path.GetFileName(item.Path) + $"  ({info.Container}, {MiniPlayer.Fmt(info.Duration.TotalSeconds).Split('.')[0]})"
            + (problems.Count > 0 ? "\n• " + string.Join("\n• ", problems) : "")
            + "\nBecomes: " + Converter.Describe(Settings, info);
    }

    /// <summary>Converts every ready file in turn with the settings at the start of the run.</summary>
    private async Task ConvertAllAsync()
    {
        if (_cts is not null) return;
        var s = Settings;
        _cts = new CancellationTokenSource();
        _paused = false;
        SetBusy(true);
        int made = 0, failed = 0;
        try
        {
            foreach (var item in _items.ToList())
            {
                if (item.Output is not null || item.Info is null) continue;
                if (_cts.IsCancellationRequested) break;
                var output = OutputFor(item.Path, s);
                var name = System.IO.Path.GetFileName(item.Path);
                item.State = "Converting…";
                _list.Items.Refresh();
                var progress = new Progress<double>(p => { _bar.Value = p; _status.Text = $"Converting {name}… {p * 100:F0}%"; });
                try
                {
                    await Converter.ConvertAsync(item.Path, output, s, item.Info, progress, _cts.Token, () => _paused);
                    item.Output = output;
                    item.State = "Done → " + System.IO.Path.GetFileName(output);
                    made++;
                }
                catch (OperationCanceledException) { item.State = "Stopped"; }
                catch (Exception ex)
                {
                    App.Log($"Convert {name} failed: {ex}");
                    item.State = "Failed: " + ex.Message;
                    failed++;
                }
                _list.Items.Refresh();
            }
        }
        finally
        {
            _status.Text = $"{made} converted" + (failed > 0 ? $", {failed} failed" : "") + (_cts.IsCancellationRequested ? ", stopped." : ".");
            _cts = null;
            _bar.Value = 0;
            SetBusy(false);
        }
    }

    /// <summary>A free name for the result: "clip (converted).mkv", then "clip (converted 2).mkv"…</summary>
    private string OutputFor(string input, ConvertSettings s)
    {
        var folder = _folder ?? System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(input))!;
        Directory.CreateDirectory(folder);
        var name = System.IO.Path.GetFileNameWithoutExtension(input);
        for (int n = 1; ; n++)
        {
            var path = System.IO.Path.Combine(folder, name + (n == 1 ? " (converted)" : $" (converted {n})") + s.Extension);
            if (!File.Exists(path)) return path;
        }
    }

    private void SetBusy(bool busy)
    {
        _go.IsEnabled = !busy && _items.Any(i => i.Info is not null && i.Output is null);
        _pause.Visibility = _stop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _pause.Content = "Pause";
        _bar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddFiles()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Add videos to convert", Multiselect = true, Filter = "Videos and sound|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.m4v;*.mpg;*.mpeg;*.ts;*.flv;*.mp3;*.m4a;*.wav;*.flac|All files|*.*" };
        if (dlg.ShowDialog(this) == true) Add(dlg.FileNames);
    }

    /// <summary>Takes the picked file off the list, unless it is being converted.</summary>
    private void Remove()
    {
        if (_list.SelectedItem is not Item item || (_cts is not null && item.State.StartsWith("Converting"))) return;
        _items.Remove(item);
        _list.Items.Refresh();
        ShowDetails();
        SetBusy(_cts is not null);
    }

    /// <summary>Picks the folder results go to, and keeps it for next time.</summary>
    private void ChooseFolder()
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = "Save converted files in", InitialDirectory = _folder ?? "" };
        if (d.ShowDialog(this) != true) return;
        _folder = d.FolderName;
        _main.Data.ConvertFolder = _folder;
        _main.SaveSettings();
        ShowFolder();
    }

    private void ShowFolder() => _folderText.Text = _folder ?? "the same folder as each original";
}
