/*
 * Two edit pages for the video editor window: TrimPage works on a time range kept by the shared
 * player, and PicturePage works on crop, turn and colours. Both make every change through
 * Host.Change, passing a function from the current VideoEdit to a new one. EditChanged fills the
 * controls back in from Host.Edit. The controls also write to the edit from their own change
 * events, so each page raises _showing while it fills them, which stops that refill from being
 * sent back as a new change.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using CalvaVex.Editing;

namespace CalvaVex;

/// <summary>The page that chooses which part of the video gets changed.  On the
/// timeline that part is shown lit, with its edges you can drag.</summary>
internal sealed class TrimPage : EditPage
{
    private readonly TextBlock _selected, _length;
    private readonly ComboBox _speed;
    private readonly TextBox _freeze, _in, _out;
    private readonly WrapPanel _made;

    /// <summary>
    /// Each entry is a combo label and its rate; the combo's index is used directly as the index
    /// into this array.
    /// </summary>
    private static readonly (string, double)[] Speeds =
    [
        ("¼ speed (slow motion)", 0.25), ("½ speed (slow motion)", 0.5),
        ("¾ speed", 0.75), ("Normal speed", 1), ("1¼ × faster", 1.25),
        ("1½ × faster", 1.5), ("2 × faster", 2), ("4 × faster", 4), ("8 × faster", 8),
    ];

    public override TimelineMode Mode => TimelineMode.Range;

    public TrimPage(EditVideoWindow host) : base(host)
    {
        _selected = new() { Foreground = EditJobPanel.TextBrush, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 4, 0, 4) };
        _length = new() { Foreground = EditJobPanel.TextBrush, Margin = new(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        // Index 1 starts the combo on "½ speed".
        _speed = ToolUi.Combo(Speeds.Select(s => s.Item1), selected: 1);
        _freeze = ToolUi.Number(2);
        _in = ToolUi.Number(0);
        _out = ToolUi.Number(0);
        _made = new() { Margin = new(0, 8, 0, 0) };

        StackPanel panel = new();
        panel.Children.Add(Pane.Head("Chosen part"));
        panel.Children.Add(_selected);
        panel.Children.Add(Pane.Hint("Drag the yellow lines on the filmstrip, or:"));
        panel.Children.Add(Pane.Buttons(
            EditJobPanel.Small("Start here (I)", () => SetEnd(true)),
            EditJobPanel.Small("End here (O)", () => SetEnd(false)),
            EditJobPanel.Small("All of it", () =>
            {
                // Setting 0 to Length makes AllSelected true, so the label reads "The whole
                // video".
                _player.SetRange(0, _player.Length);
                ShowSelected();
            })));
        panel.Children.Add(Pane.Buttons(
            EditJobPanel.Small("✂  Cut it out", CutOut),
            EditJobPanel.Small("Keep only this", KeepOnly)));
        panel.Children.Add(Pane.Line("Speed", _speed, EditJobPanel.Small("Set", SetSpeed)));

        panel.Children.Add(Pane.Head("Whole video"));
        panel.Children.Add(Pane.Pair(
            Pane.Line("Fade in", _in, ToolUi.Inline("sec")),
            Pane.Line("Fade out", _out, ToolUi.Inline("sec"))));
        panel.Children.Add(Pane.Pair(
            Pane.Line("Freeze for", _freeze, ToolUi.Inline("sec")),
            Pane.Buttons(EditJobPanel.Small("❄  Freeze it here", Freeze))));
        panel.Children.Add(_made);
        panel.Children.Add(_length);
        Content = panel;

        // Dragging the yellow lines changes the range in the player, and this keeps the label in
        // step.
        _player.RangeChanged += ShowSelected;
        _in.TextChanged += (_, _) => Fades();
        _out.TextChanged += (_, _) => Fades();
        ShowSelected();
        EditChanged();
    }

    public override void Shown() => ShowSelected();

    public override bool OnKey(System.Windows.Input.KeyEventArgs e)
    {
        // Only bare keys are taken, so I, O or Delete pressed with Ctrl, Shift or Alt fall through
        // as unhandled.
        if (System.Windows.Input.Keyboard.Modifiers is not System.Windows.Input.ModifierKeys.None)
        {
            return false;
        }

        switch (e.Key)
        {
            case System.Windows.Input.Key.I: SetEnd(true); return true;
            case System.Windows.Input.Key.O: SetEnd(false); return true;
            case System.Windows.Input.Key.Delete: CutOut(); return true;
        }

        return false;
    }

    /// <summary>Set one end of the chosen part to where the video is now.</summary>
    private void SetEnd(bool start)
    {
        double here = _player.Position;
        if (start)
        {
            _player.SetRange(here, here < _player.RangeEnd - 0.1 ? _player.RangeEnd : _player.Length);
        }
        else
        {
            // This mirrors the start case: the start is kept only if it is more than 0.1 s before
            // here, otherwise it drops to 0. With range 10–20, pressing O at 8 gives 0–8.
            _player.SetRange(here > _player.RangeStart + 0.1 ? _player.RangeStart : 0, here);
        }
        ShowSelected();
    }

    /// <summary>
    /// Allows 0.05 s of slack at each end, so a range dragged almost to the edges still counts as
    /// the whole video.
    /// </summary>
    private bool AllSelected => _player.RangeStart < 0.05 && _player.RangeEnd > _player.Length - 0.05;

    private void ShowSelected()
    {
        double start = _player.RangeStart, end = _player.RangeEnd;
        // For a range from 12.5 to 20 the length shown in brackets is "7.5 s".
        _selected.Text = AllSelected
            ? "The whole video"
            : $"{MiniPlayer.Fmt(start)} – {MiniPlayer.Fmt(end)}   ({end - start:0.0} s)";
    }

    private void CutOut()
    {
        if (AllSelected)
        {
            Say("Choose a part first: drag the yellow lines.");
            return;
        }
        // The cut is judged refused when Host.Edit is still the very same instance after the
        // change, which happens when e.CutOut hands back the edit it was given.
        var before = Host.Edit;
        Host.Change(e => e.CutOut(_player.RangeStart, _player.RangeEnd));
        if (ReferenceEquals(before, Host.Edit))
        {
            Say("That would leave nothing.");
        }
    }

    private void KeepOnly()
    {
        if (AllSelected)
        {
            Say("Choose a part first: drag the yellow lines.");
            return;
        }
        Host.Change(e => e.KeepOnly(_player.RangeStart, _player.RangeEnd));
    }

    private void SetSpeed()
    {
        // SelectedIndex is -1 when nothing is chosen; Math.Max turns that into index 0, the ¼
        // rate.
        Host.Change(e => e.WithSpeed(_player.RangeStart, _player.RangeEnd,
            Speeds[Math.Max(0, _speed.SelectedIndex)].Item2));
    }

    private void Freeze()
    {
        // Snaps to the nearest frame. At 30 fps a position of 1.016 s gives round(30.48) = 30
        // frames, which is 1.0 s.
        double at = Math.Round(Math.Min(_player.Position, _player.Length) * _player.Fps) / _player.Fps;
        // Freeze length comes from the box with 2 as the fallback passed to Read, and is held
        // between 0.1 and 60 s; the point is clamped again to the edit's own length.
        Host.Change(e => e.WithFreeze(Math.Min(at, e.Length), Math.Clamp(ToolUi.Read(_freeze, 2), 0.1, 60)));
    }

    private bool _showing;

    private void Fades()
    {
        // Skips the change while EditChanged is writing the fade boxes, whose TextChanged would
        // otherwise call back here.
        if (_showing)
        {
            return;
        }
        // Both fades are read from their boxes and held to 0–30 s, so typing 45 stores 30.
        Host.Change(e => e with
        {
            FadeIn = Math.Clamp(ToolUi.Read(_in, 0), 0, 30),
            FadeOut = Math.Clamp(ToolUi.Read(_out, 0), 0, 30),
        }, kind: "fades");
    }

    private void Say(string text) => _length.Text = text;

    public override void EditChanged()
    {
        VideoEdit edit = Host.Edit;

        _showing = true;
        // A box's text is replaced only when its number differs from the edit by more than 0.001,
        // so text that already means the same value, such as "1.50" against 1.5, is left as typed.
        if (Math.Abs(ToolUi.Read(_in, 0) - edit.FadeIn) > 0.001)
        {
            _in.Text = $"{edit.FadeIn:0.##}";
        }
        if (Math.Abs(ToolUi.Read(_out, 0) - edit.FadeOut) > 0.001)
        {
            _out.Text = $"{edit.FadeOut:0.##}";
        }
        _showing = false;

        // The cards are cleared and built again on every edit change, so removed parts vanish and
        // new ones appear.
        _made.Children.Clear();
        Add(edit);

        double total = new EditTime(edit).Total;
        // A PlainTime edit shows only its length; otherwise the new total from EditTime is shown
        // beside the old length.
        _length.Text = edit.PlainTime
            ? "Length: " + MiniPlayer.Fmt(edit.Length)
            : $"New length: {MiniPlayer.Fmt(total)}   (it was {MiniPlayer.Fmt(edit.Length)})";
    }

    /// <summary>The bits already made: one card each, with an ✕ to take it away.</summary>
    private void Add(VideoEdit edit)
    {
        foreach (var part in edit.Cuts)
        {
            // The undo removes every cut that compares equal to this one through !=.
            Chip($"✂ {MiniPlayer.Fmt(part.Start)} – {MiniPlayer.Fmt(part.End)} cut out", part.Start,
                x => x with { Cuts = x.Cuts.Where(y => y != part).ToList() });
        }
        foreach (var part in edit.Speeds)
        {
            Chip($"{part.Rate:0.##}× {MiniPlayer.Fmt(part.Start)} – {MiniPlayer.Fmt(part.End)}", part.Start,
                x => x with { Speeds = x.Speeds.Where(y => y != part).ToList() });
        }
        foreach (var part in edit.Freezes)
        {
            Chip($"❄ {MiniPlayer.Fmt(part.At)} for {part.Seconds:0.##} s", part.At,
                x => x with { Freezes = x.Freezes.Where(y => y != part).ToList() });
        }
    }

    private void Chip(string text, double at, Func<VideoEdit, VideoEdit> undo)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        TextBlock go = new()
        {
            Text = text, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Click to go there",
        };
        // Clicking the text seeks the player to the start of that part, or to the freeze point.
        go.MouseLeftButtonUp += (_, _) => _player.SeekTo(at);

        TextBlock x = new()
        {
            Text = "   ✕", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Undo this one",
        };
        // The ✕ runs its undo through Host.Change like any other change, so the cards are rebuilt
        // by EditChanged.
        x.MouseLeftButtonUp += (_, _) => Host.Change(undo);

        row.Children.Add(go);
        row.Children.Add(x);
        // Every card uses the first of the timeline's part brushes, whatever kind of part it
        // stands for.
        _made.Children.Add(new Border
        {
            Background = EditTimeline.PartBrushes[0], CornerRadius = new(4),
            Padding = new(8, 3, 8, 3), Margin = new(0, 0, 6, 6), Child = row,
        });
    }
}

/// <summary>Turn and flip, crop, and change the colours.  When this page is open
/// the crop can be dragged on the picture itself.</summary>
internal sealed class PicturePage : EditPage
{
    /// <summary>
    /// Raised while EditChanged sets the combo and sliders, whose change events would otherwise
    /// call Colours.
    /// </summary>
    private bool _showing;
    public override bool Cropping => true;

    /// <summary>
    /// Each shape is a width-to-height ratio. 0 means any shape and -1 means the video's own shape;
    /// Ratio handles both.
    /// </summary>
    private static readonly (string, double)[] Shapes =
    [
        ("Any shape", 0), ("Same shape as the video", -1),
        ("16 : 9  wide (TV, YouTube)", 16.0 / 9), ("9 : 16  tall (phone, Reels, TikTok)", 9.0 / 16),
        ("Square", 1), ("4 : 5  (Instagram)", 4.0 / 5),
        ("4 : 3", 4.0 / 3), ("21 : 9  (cinema)", 21.0 / 9),
    ];

    private readonly ComboBox _shape = ToolUi.Combo(Shapes.Select(s => s.Item1));
    /// <summary>
    /// The look combo lists the first nine names, and its index is cast straight to PhotoLook in
    /// Colours.
    /// </summary>
    private readonly ComboBox _look = ToolUi.Combo(LookSettings.Names.Take(9));
    private readonly Slider _strength = ToolUi.Slider(0, 100, 100, 130);
    /// <summary>
    /// These sliders are in percent and are divided by 100 when read. Colour runs 0–200, so
    /// saturation runs 0 to 2, with 100 being unchanged.
    /// </summary>
    private readonly Slider _bright = ToolUi.Slider(-100, 100, 0);
    private readonly Slider _contrast = ToolUi.Slider(-100, 100, 0);
    private readonly Slider _colour = ToolUi.Slider(0, 200, 100);
    private readonly TextBlock _size = new() { Foreground = EditJobPanel.Grey, Margin = new(0, 8, 0, 0) };

    public PicturePage(EditVideoWindow host) : base(host)
    {
        StackPanel panel = new();
        panel.Children.Add(Pane.Head("Crop and turn"));
        panel.Children.Add(Pane.Line("Crop to", _shape, EditJobPanel.Small("Whole", () =>
        {
            // Choosing "Any shape" runs Reshape with no ratio, which frees the crop box without
            // changing the edit; the next line then drops the crop.
            _shape.SelectedIndex = 0;
            Host.Change(e => e with { Crop = null });
        })));
        panel.Children.Add(Pane.Buttons(
            EditJobPanel.Small("↺  Left", () => Host.Change(e => e.Turned(false))),
            EditJobPanel.Small("↻  Right", () => Host.Change(e => e.Turned(true))),
            EditJobPanel.Small("⇋  Flip", () => Host.Change(e => e.Flipped()))));

        panel.Children.Add(Pane.Head("Colours"));
        panel.Children.Add(Pane.Line("Look", _look, EditJobPanel.Small("Reset",
            () => Host.Change(e => e with { Look = LookSettings.None, Saturation = 1 }))));
        panel.Children.Add(Pane.Line("Strength", _strength));
        panel.Children.Add(Pane.Line("Brightness", _bright));
        panel.Children.Add(Pane.Line("Contrast", _contrast));
        panel.Children.Add(Pane.Line("Colour", _colour));
        panel.Children.Add(_size);
        Content = panel;

        _shape.SelectionChanged += (_, _) => Reshape();
        _look.SelectionChanged += (_, _) => Colours();
        foreach (Slider slider in (Slider[])[_strength, _bright, _contrast, _colour])
        {
            slider.ValueChanged += (_, _) => Colours();
        }

        // The stage belongs to the shared player, so crop drags are written to the edit only while
        // this page is visible.
        _player.Stage.Crop.Cropped += box =>
        {
            if (IsVisible)
            {
                Host.Change(e => e with { Crop = CropBox.From(box) }, kind: "crop");
            }
        };
        // Ratio depends on the stage's turned aspect, so it is worked out again whenever the
        // source changes.
        _player.Stage.SourceChanged += () => _player.Stage.Crop.Ratio = Ratio();
        _player.Stage.Crop.Hint = "Drag the corners or sides · drag inside to move · drag outside for a new box";
        EditChanged();
    }

    /// <summary>on a turned video the shape is turned too, so the ratio is corrected.</summary>
    private double? Ratio()
    {
        double want = Shapes[Math.Max(0, _shape.SelectedIndex)].Item2;
        double turned = _player.Stage.TurnedAspect;
        // The result is a ratio in the picture's own proportions. Any shape, or an aspect not yet
        // known, gives null (free); "same shape" gives 1. On a 16:9 picture, 16:9 gives 1 and
        // Square gives 9/16 = 0.5625.
        return want == 0 || turned <= 0 ? null : want < 0 ? 1 : want / turned;
    }

    private void Reshape()
    {
        double? ratio = Ratio();
        _player.Stage.Crop.Ratio = ratio;
        if (ratio is double r)
        {
            // The existing crop, or the whole frame when there is none, is reshaped to the new
            // ratio and stored.
            Host.Change(e => e with
            {
                Crop = CropBox.From(CropMath.Reshape(e.Crop?.ToRect() ?? CropMath.Whole, r)),
            });
        }
    }

    private void Colours()
    {
        if (_showing)
        {
            return;
        }
        // The whole look is rebuilt from all five controls on any change to one of them.
        Host.Change(e => e with
        {
            Look = new LookSettings((PhotoLook)Math.Max(0, _look.SelectedIndex),
                _strength.Value / 100, _bright.Value / 100, _contrast.Value / 100),
            Saturation = _colour.Value / 100,
        }, kind: "colours");
    }

    public override void EditChanged()
    {
        VideoEdit edit = Host.Edit;
        _showing = true;
        // Setting SelectedIndex and the slider values raises their change events, which _showing
        // makes Colours ignore.
        _look.SelectedIndex = (int)edit.Look.Look;
        _strength.Value = edit.Look.Strength * 100;
        _bright.Value = edit.Look.Brightness * 100;
        _contrast.Value = edit.Look.Contrast * 100;
        _colour.Value = edit.Saturation * 100;
        _showing = false;

        // The ratio is applied again on every edit change, so the crop box follows the stage's
        // turned aspect after a turn.
        _player.Stage.Crop.Ratio = Ratio();
        (int w, int h) = edit.Size(Host.SourceWidth, Host.SourceHeight);
        _size.Text = edit.Crop is null ? $"{w} × {h} pixels" : $"Cropped to {w} × {h} pixels";
    }
}
