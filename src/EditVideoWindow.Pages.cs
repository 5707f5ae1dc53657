/*
 * Two pages of the video edit window: one edits the list of text titles in the host's current
 * edit, and one summarises all pending edits and renders them to a new file. Neither page changes
 * data in place. Each change goes through Host.Change with a function that builds a new record
 * using with, and EditChanged rebuilds the page's controls from Host.Edit. TextPage sets _showing
 * while it copies model values into its controls, so the change events this raises are not written
 * back as new edits. SavePage takes a snapshot of the edit and sound settings before its async
 * render, and marks that snapshot saved only when the job returns a result.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EditTime = CalvaVex.Editing.EditTime;
using SoundSettings = CalvaVex.Editing.SoundSettings;
using TextLayer = CalvaVex.Editing.TextLayer;
using VideoEdit = CalvaVex.Editing.VideoEdit;
using VideoText = CalvaVex.Editing.VideoText;

namespace CalvaVex;

/// <summary>The "Adding titles" page: boxes of text on top of the video, each with its own font,
/// colour, size, angle and the times it shows.</summary>
internal sealed class TextPage : EditPage
{
    private readonly ListBox _list = new() { Height = 84, Background = ToolUi.Field, Foreground = Brushes.White, BorderBrush = ToolUi.Line };
    private readonly TextBox _text = new() { Width = 260, Height = 48, Padding = new Thickness(4, 3, 4, 3), AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly ComboBox _font = ToolUi.Combo(DecorEditor.Fonts());
    private readonly ComboBox _colour = ToolUi.ColourCombo(Colors.White);
    private readonly Slider _size = ToolUi.Slider(2, 30, 8, 130), _angle = ToolUi.Slider(-180, 180, 0, 110);
    private readonly CheckBox _bold = ToolUi.Check("Bold"), _italic = ToolUi.Check("Italic"), _outline = ToolUi.Check("Outline"),
                              _shadow = ToolUi.Check("Shadow"), _box = ToolUi.Check("Dark box");
    private readonly TextBlock _times = new()
    {
        Foreground = EditJobPanel.TextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
    };
    private readonly StackPanel _fields = new() { Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// True while EditChanged or ShowFields copies model values into the controls; Edit returns
    /// early while it is set.
    /// </summary>
    private bool _showing;

    /// <summary>
    /// Tells the host a title is selected, which is what Placed then moves.
    /// </summary>
    public override bool Placing => Selected >= 0;

    /// <summary>
    /// Gives -1 when nothing is selected or when the list index is past the end of Texts, so
    /// callers can always index Texts with a non-negative result.
    /// </summary>
    private int Selected => _list.SelectedIndex < Host.Edit.Texts.Count ? _list.SelectedIndex : -1;

    /// <summary>The selected line is on the screen at the playhead.</summary>
    private bool Visible => Selected >= 0 && Host.Edit.Texts[Selected] is { } t && _player.Position >= t.Start - .001 && _player.Position < t.End;

    /// <summary>
    /// Placement goes through Restyle, so it shares the "text" kind with typing; coordinates are
    /// rounded to four places, e.g. 0.123456 becomes 0.1235.
    /// </summary>
    public override void Placed(Point at) => Restyle(layer => layer with { X = Math.Round(at.X, 4), Y = Math.Round(at.Y, 4) });

    public TextPage(EditVideoWindow host) : base(host)
    {
        // NaN overrides the 260 set in the initializer, so the box stretches to the panel width.
        _text.Width = double.NaN;
        _text.Margin = new Thickness(0, 0, 0, 4);
        _colour.MinWidth = 100;
        _fields.Margin = new Thickness(0);
        _fields.Children.Add(Pane.Head("Selected title"));
        _fields.Children.Add(_text);
        _fields.Children.Add(Pane.Line("Shows", _times, EditJobPanel.Small("From here", () => Time(true)),
            EditJobPanel.Small("To here", () => Time(false)),
            EditJobPanel.Small("All", () => Edit(t => t with { Start = 0, End = Host.Edit.Length }))));
        _fields.Children.Add(Pane.Line("Font", _font, _colour));
        _fields.Children.Add(Pane.Pair(Pane.Line("Size", _size), Pane.Line("Angle", _angle)));
        _fields.Children.Add(ToolUi.Wrap(_bold, _italic, _outline, _shadow, _box));

        var panel = new StackPanel();
        panel.Children.Add(Pane.Head("Titles"));
        panel.Children.Add(_list);
        panel.Children.Add(Pane.Buttons(EditJobPanel.Small("+  Add a title here", Add), EditJobPanel.Small("Remove", Remove)));
        panel.Children.Add(_fields);
        panel.Children.Add(Pane.Hint("Click or drag on the picture to place the selected title."));
        Content = panel;

        _list.SelectionChanged += (_, _) =>
        {
            // EditChanged sets SelectedIndex while rebuilding and then calls ShowFields and
            // ModeChanged itself, so the handler skips that case.
            if (_showing) return;
            ShowFields();
            Host.ModeChanged();
            if (Selected >= 0 && !Visible) _player.SeekTo(Host.Edit.Texts[Selected].Start);   // can't place what isn't on screen
        };
        // The kind is tagged with the title's index, so text and style edits on one title share a
        // key and different titles never share one.
        _text.TextChanged += (_, _) => Edit(t => t with { Layer = t.Layer with { Text = _text.Text } }, "text");
        _font.SelectionChanged += (_, _) => Restyle(l => l with { Font = (string)(_font.SelectedItem ?? "Segoe UI") });
        _colour.SelectionChanged += (_, _) => Restyle(l => l with { Colour = ToolUi.ColourOf(_colour) });
        _size.ValueChanged += (_, _) => Restyle(l => l with { Size = Math.Round(_size.Value, 1) });
        _angle.ValueChanged += (_, _) => Restyle(l => l with { Angle = Math.Round(_angle.Value) });
        // Click is raised only by the user, not by ShowFields setting IsChecked, so refreshing the
        // boxes makes no edit.
        _bold.Click += (_, _) => Restyle(l => l with { Bold = _bold.IsChecked == true });
        _italic.Click += (_, _) => Restyle(l => l with { Italic = _italic.IsChecked == true });
        _outline.Click += (_, _) => Restyle(l => l with { Outline = _outline.IsChecked == true });
        _shadow.Click += (_, _) => Restyle(l => l with { Shadow = _shadow.IsChecked == true });
        _box.Click += (_, _) => Restyle(l => l with { Background = _box.IsChecked == true });

        EditChanged();
    }

    private void Add()
    {
        // A four-second title starting at the playhead.
        var at = Math.Round(_player.Position, 2);
        var length = Host.Edit.Length;
        // Example: length 10 and playhead 9.8 gives 9.8 > 9.5, so the title runs 6–10; length 3
        // gives start 0 and end Math.Min(3, 4) = 3.
        if (at > length - .5) at = Math.Max(0, length - 4);     // never a zero-length title past the end
        Host.Change(e => e with { Texts = [.. e.Texts, new VideoText(TextLayer.New("Your text") with { Y = .5 },
            at, Math.Min(length, at + 4))] });
        // The new title was appended, so it is the last one in Texts.
        _list.SelectedIndex = Host.Edit.Texts.Count - 1;
        _text.Focus();
        _text.SelectAll();
    }

    private void Remove()
    {
        // The pattern reads Selected once into i, so the filter drops exactly that index.
        if (Selected is var i and >= 0) Host.Change(e => e with { Texts = [.. e.Texts.Where((_, n) => n != i)] });
    }

    /// <summary>Set a title's start or end to the playhead — the whole point of boxes: "here, and goes till here".</summary>
    private void Time(bool start)
    {
        var at = Math.Round(_player.Position, 2);
        // Example: title 2–6 and "From here" at 7: 6 is not after 7.1, so End becomes min(length,
        // 11). "To here" at 1: 2 is not before 0.9, so Start becomes 0 and the title runs 0–1. No
        // kind is passed, so each press is its own change.
        Edit(t => start ? t with
        {
            Start = at,
            End = t.End > at + .1 ? t.End : Math.Min(Host.Edit.Length, at + 4)   // never end before it starts
        } : t with { End = at, Start = t.Start < at - .1 ? t.Start : Math.Max(0, at - 4) });
    }

    private void Restyle(Func<TextLayer, TextLayer> change) => Edit(t => t with { Layer = change(t.Layer) }, "text");

    private void Edit(Func<VideoText, VideoText> change, string? kind = null)
    {
        var i = Selected;
        // Does nothing while controls are being filled or when no title is selected.
        if (_showing || i < 0) return;
        Host.Change(e => e with { Texts = [.. e.Texts.Select((t, n) => n == i ? change(t) : t)] }, kind is null ? null : kind + i);
    }

    public override void EditChanged()
    {
        _showing = true;
        // The old index is read before Items.Clear resets the selection.
        var at = _list.SelectedIndex;
        var texts = Host.Edit.Texts;
        _list.Items.Clear();
        foreach (var t in texts)
        {
            _list.Items.Add($"{MiniPlayer.Fmt(t.Start)} – {MiniPlayer.Fmt(t.End)}   " +
                (string.IsNullOrWhiteSpace(t.Layer.Text) ? "(empty)" : t.Layer.Text.ReplaceLineEndings(" ")));
        }
        // Keeps the selection near where it was: after removing the last of four titles, index 3
        // clamps to 2. A previous -1 clamps to 0, so a non-empty list always has a selection.
        _list.SelectedIndex = texts.Count == 0 ? -1 : Math.Clamp(at, 0, texts.Count - 1);
        _showing = false;
        ShowFields();
        Host.ModeChanged();
    }

    private void ShowFields()
    {
        _fields.IsEnabled = Selected >= 0;
        _showing = true;
        var t = Selected >= 0 ? Host.Edit.Texts[Selected] : null;
        // With nothing selected, the disabled fields show the defaults of a new empty layer.
        var l = t?.Layer ?? TextLayer.New("");
        // Only assigns when the text differs, so the box the user is typing in is not replaced
        // after their own edit.
        if (_text.Text != l.Text) _text.Text = l.Text;
        // A font not in the list falls back to Segoe UI.
        _font.SelectedItem = _font.Items.Cast<string>().FirstOrDefault(f => f == l.Font) ?? "Segoe UI";
        ToolUi.SelectColour(_colour, l.Colour);
        _size.Value = l.Size;
        _angle.Value = l.Angle;
        _bold.IsChecked = l.Bold;
        _italic.IsChecked = l.Italic;
        _outline.IsChecked = l.Outline;
        _shadow.IsChecked = l.Shadow;
        _box.IsChecked = l.Background;
        _times.Text = t is null ? "" : MiniPlayer.Fmt(t.Start) + " – " + MiniPlayer.Fmt(t.End);
        _showing = false;
    }
}

/// <summary>The last tab: put the separate sound on under what's been changed, then save all of it as one new
/// video, with the same pick-your-settings panel as converting and cutting.</summary>
internal sealed class SavePage : EditPage
{
    private readonly EditJobPanel _job;

    private readonly TextBlock _what = new()
    {
        Foreground = EditJobPanel.TextBrush, TextWrapping = TextWrapping.Wrap
    };

    public SavePage(EditVideoWindow host, MainWindow main) : base(host)
    {
        var panel = new StackPanel();
        panel.Children.Add(Pane.Head("Your edits"));
        panel.Children.Add(_what);

        // The output folder comes from the main window's edit folder for this source path.
        _job = new(host, main, main.EditFolder(MainWindow.EditKind.Sound, _path), host.SourceHeight, audio: true, convert: false);
        // The host refreshes its primary button whenever the job starts or stops.
        _job.BusyChanged += host.UpdatePrimary;
        panel.Children.Add(_job);
        Content = panel;
        EditChanged();
    }

    public override bool Busy => _job.IsBusy;

    public override void CancelWork() => _job.Cancel();

    /// <summary>
    /// Edits made on other tabs change the summary, so it is rebuilt each time the page is shown.
    /// </summary>
    public override void Shown() => EditChanged();

    public override void EditChanged()
    {
        // Say what's saved into the file — the undoable edits and the background sound.
        var what = Host.Edit.Describe();
        // Background sound is listed after the undoable edits, only when sound settings exist.
        if (Host.SoundSettings is { } sound) what.AddRange(sound.Describe());
        _what.Text = what.Count == 0
            ? "Nothing yet. Make some changes on the other tabs, then click Save video below to save them all as one new video."
            : string.Join("  ·  ", what) + "\nNew length: " +
              MiniPlayer.Fmt(new EditTime(Host.Edit).Total) + ".  All of it is saved together as a new video;"
              + " the original isn't changed.";
        // Saving is only possible when there is at least one thing to save.
        _job.CanRun = what.Count > 0;
    }

    /// <summary>Saves the edits as one new video with the chosen settings.
    /// Returns the saved file, or null if it didn't run or was cancelled.</summary>
    internal async Task<IReadOnlyList<string>?> SaveAsync()
    {
        if (_job.IsBusy) return null;
        _player.Pause();
        // Snapshots taken before the await: later changes neither alter what is rendered nor get
        // marked as saved.
        var editToSave = Host.Edit;
        var soundToSave = Host.SoundSettings;
        var name = Path.GetFileNameWithoutExtension(_path);
        var result = await _job.RunAsync("Saving", async (options, progress, ct) =>
        {
            // Takes the first free name in the job folder based on the source file's name.
            var output = EditJobPanel.FreeNames(_job.Folder, name, _ => "edited", 1)[0];
            await Host.RenderAsync(editToSave, soundToSave, output, options, progress, ct);
            return [output];
        });
        // A null result means the job didn't run or was cancelled, so the snapshot is not marked
        // saved.
        if (result != null) Host.Saved(editToSave);
        // Refreshes the summary and CanRun against whatever the edit is now.
        EditChanged();
        return result;
    }
}
