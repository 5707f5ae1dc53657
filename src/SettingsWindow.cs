/*
 * The settings window: an Options tab built from MainWindow.GeneralOptions, shown under their
 * group names, and a Folders tab with a row for each folder the tools save to. Nothing changes
 * until Save: then each option whose value was changed has its Set called, each folder is written
 * back to AppData (blank meaning the usual place), and DialogResult becomes true. Cancel or closing
 * the window leaves everything as it was. PlaylistFolderChanged tells the caller whether Save
 * changed the playlist folder.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CalvaVex;

/// <summary>Options and folders, saved together or not at all.</summary>
internal sealed class SettingsWindow : Window
{
    /// <summary>
    /// One setting: its group heading, title, help line, the choices as value and label (null for
    /// an on/off toggle, whose values are "1" and ""), the value now, and what saves a new value.
    /// </summary>
    internal sealed record Option(string Group, string Title, string Help, (string Value, string Label)[]? Choices,
        string Now, Action<string> Set);

    /// <summary>The folders the tools save to, with where a blank one puts their files.</summary>
    private static readonly (string Title, string Help, Func<AppData, string?> Get, Action<AppData, string?> Set)[] FolderSettings =
    [
        ("Split parts", "Blank: beside the video", d => d.SplitFolder, (d, v) => d.SplitFolder = v),
        ("Joined videos", "Blank: beside the first video", d => d.JoinFolder, (d, v) => d.JoinFolder = v),
        ("Edited videos", "Blank: beside the video", d => d.SoundFolder, (d, v) => d.SoundFolder = v),
        ("Converted videos", "Blank: beside the video", d => d.ConvertFolder, (d, v) => d.ConvertFolder = v),
        ("Transcripts and subtitles", "Blank: beside the video", d => d.TranscriptFolder, (d, v) => d.TranscriptFolder = v),
        ("Snapshots", "Blank: the usual Snapshots folder", d => d.SnapshotFolder, (d, v) => d.SnapshotFolder = v),
        ("Snapshots while recording", "Blank: with the other snapshots", d => d.RecordingSnapshotFolder, (d, v) => d.RecordingSnapshotFolder = v),
        ("Screen recordings", "Blank: the usual Recordings folder", d => d.RecordFolder, (d, v) => d.RecordFolder = v),
        ("Edited pictures", "Blank: the usual folder; - : beside the originals", d => d.ImageOutFolder, (d, v) => d.ImageOutFolder = v),
        ("Things and videos you make", "Blank: the usual folders", d => d.CreateFolder, (d, v) => d.CreateFolder = v),
        ("Playlist files", "Your saved lists are also written here as playlists; blank: nowhere", d => d.PlaylistFolder, (d, v) => d.PlaylistFolder = v),
    ];

    private readonly AppData _data;
    // Each option with a way to read the value its control now shows.
    private readonly List<(Option Option, Func<string> Chosen)> _options = [];
    private readonly List<TextBox> _folders = [];

    /// <summary>True after Save when the playlist folder is now a different one.</summary>
    public bool PlaylistFolderChanged { get; private set; }

    /// <summary>Opens on the Folders tab when folders is true, else on Options.</summary>
    public SettingsWindow(MainWindow owner, AppData data, bool folders)
    {
        _data = data;
        Owner = owner;
        ToolUi.SetUp(this, owner, "Settings", 640, 640);

        var options = new StackPanel { Margin = new Thickness(16, 4, 16, 16) };
        // GeneralOptions is read once, so the values shown are the ones Save compares against.
        foreach (var group in owner.GeneralOptions().GroupBy(o => o.Group))
        {
            options.Children.Add(ToolUi.Label(group.Key, true));
            foreach (var o in group) options.Children.Add(RowFor(o));
        }

        var folderRows = new StackPanel { Margin = new Thickness(16, 4, 16, 16) };
        foreach (var f in FolderSettings)
        {
            var box = new TextBox
            {
                Text = f.Get(data) ?? "", Width = 360, Background = ToolUi.Field, Foreground = ToolUi.Text,
                BorderBrush = ToolUi.Line, CaretBrush = ToolUi.Text, Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(0, 0, 6, 0)
            };
            _folders.Add(box);
            folderRows.Children.Add(ToolUi.Label(f.Title, true));
            folderRows.Children.Add(ToolUi.Row(box, ToolUi.Button("Choose…", () => Browse(box, f.Title)), ToolUi.Button("Usual", () => box.Text = "")));
            folderRows.Children.Add(ToolUi.Label(f.Help));
        }

        var tabs = new TabControl { Background = ToolUi.Back, Margin = new Thickness(12, 12, 12, 0) };
        tabs.Items.Add(new TabItem { Header = "Options", Content = Scroll(options) });
        tabs.Items.Add(new TabItem { Header = "Folders", Content = Scroll(folderRows) });
        tabs.SelectedIndex = folders ? 1 : 0;

        var foot = ToolUi.Row(ToolUi.Button("Save", Save, true), ToolUi.Button("Cancel", Close));
        foot.HorizontalAlignment = HorizontalAlignment.Right;
        foot.Margin = new Thickness(12);
        var root = new DockPanel();
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);
        root.Children.Add(tabs);
        Content = root;
    }

    private static ScrollViewer Scroll(UIElement content) =>
        new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>A check for a toggle, else a labelled combo of the choices; the help line below.</summary>
    private UIElement RowFor(Option o)
    {
        var row = new StackPanel();
        if (o.Choices is null)
        {
            var check = ToolUi.Check(o.Title, o.Now == "1");
            _options.Add((o, () => check.IsChecked == true ? "1" : ""));
            row.Children.Add(check);
        }
        else
        {
            var choices = o.Choices;
            var combo = ToolUi.Combo(choices.Select(c => c.Label), Array.FindIndex(choices, c => c.Value == o.Now));
            _options.Add((o, () => combo.SelectedIndex >= 0 ? choices[combo.SelectedIndex].Value : o.Now));
            row.Children.Add(ToolUi.Row(ToolUi.Inline(o.Title), combo));
        }
        if (o.Help.Length > 0) row.Children.Add(ToolUi.Label(o.Help));
        return row;
    }

    private void Browse(TextBox box, string title)
    {
        var dlg = new OpenFolderDialog { Title = title };
        if (Directory.Exists(box.Text)) dlg.InitialDirectory = box.Text;
        if (dlg.ShowDialog(this) == true) box.Text = dlg.FolderName;
    }

    private void Save()
    {
        // Only changed options are set, since each Set saves and pushes its value to the panels.
        foreach (var (o, chosen) in _options)
            if (chosen() is var v && v != o.Now) o.Set(v);
        var playlists = _data.PlaylistFolder;
        for (var i = 0; i < FolderSettings.Length; i++)
            FolderSettings[i].Set(_data, _folders[i].Text.Trim() is { Length: > 0 } t ? t : null);
        PlaylistFolderChanged = !string.Equals(playlists ?? "", _data.PlaylistFolder ?? "", StringComparison.OrdinalIgnoreCase);
        DialogResult = true;
    }
}
