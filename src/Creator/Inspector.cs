/*
 * Shows and edits the settings of one selected clip, or of the whole video when no single clip is
 * chosen, as a scrolling stack of labelled rows. ShowClip rebuilds every row from scratch. Each
 * row helper adds its control along with a sync action that copies the clip's value into that
 * control, and Sync runs those actions whenever the clip changes from elsewhere. User edits go
 * through Change, which looks the clip up again by id, applies a copy-with transform and raises
 * ClipChanged with a key naming the undo step. A flag set during Sync stops the programmatic
 * control updates from being reported back as edits.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalvaVex.Editing;

namespace CalvaVex.Creator;

/// <summary>The settings of what's selected, at the right. Rebuilt when the
/// selection changes; the playhead just moves its values.</summary>
internal sealed class Inspector : ScrollViewer
{
    /// <summary>
    /// Holds every row. It is emptied and refilled on each ShowClip, and Commit checks it to tell
    /// whether a slider's row is still on screen.
    /// </summary>
    private readonly StackPanel _root = new() { Margin = new Thickness(12, 4, 14, 16) };
    /// <summary>
    /// One action per control that pushes a clip's value into it. These are only valid for the
    /// controls of the current build, so ShowClip clears them together with the rows.
    /// </summary>
    private readonly List<Action<Clip>> _syncs = [];
    /// <summary>
    /// Read at each use rather than captured once, so edits always apply to the latest project.
    /// </summary>
    private readonly Func<Project> _project;
    /// <summary>
    /// Playhead time in seconds on the whole timeline. Subtracting a clip's Start gives the
    /// clip-relative time used for motion points.
    /// </summary>
    private readonly Func<double> _playhead;
    /// <summary>
    /// The clip is kept by id rather than by reference, so Current finds its newest version after
    /// each change. It is null while the whole-video view is shown.
    /// </summary>
    private string? _clipId;
    /// <summary>
    /// True while Sync runs. Setting control values then fires their change handlers, and Change
    /// ignores those so they are not reported as edits.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// Carries the edited clip and an undo key. Changes that share a key, such as one drag or one
    /// visit to a text box, form one step, and each new Guid starts another.
    /// </summary>
    public event Action<Clip, string>? ClipChanged;
    public event Action<Project, string>? ProjectChanged;
    /// <summary>
    /// Asks the host to let the user click a colour in the picture for the green-screen key.
    /// </summary>
    public event Action? PickColour;

    public Inspector(Func<Project> project, Func<double> playhead)
    {
        _project = project; _playhead = playhead;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Content = _root;
    }
    /// <summary>Rebuilds for the clip: its own settings at the top, then the
    /// settings of the whole video.</summary>
    public void ShowClip(Clip? c, int selectedCount)
    {
        // The old sync actions point at controls that are about to be removed, so they are dropped
        // before the rows are rebuilt.
        _clipId = c?.Id; _syncs.Clear();
        _root.Children.Clear();
        if (c is null) { ShowProject(selectedCount); return; }
        Build(c);
        // The controls are built with placeholder values, and one sync fills them from the clip.
        Sync(c);
    }

    public void Sync(Clip c)
    {
        // Calls for any other clip are ignored. So is every call while the whole-video view shows,
        // because _clipId is then null.
        if (c.Id != _clipId) return;
        _syncing = true;
        // The finally block clears the flag even if a sync action throws. Without it, every later
        // edit would be silently dropped.
        try { foreach (var s in _syncs) s(c); }
        finally { _syncing = false; }
    }

    private Clip? Current => _project().Find(_clipId);

    private void Change(Func<Clip, Clip> how, string key)
    {
        // Nothing is sent during a sync, or when the id no longer finds a clip in the project.
        if (_syncing || Current is not { } clip) return;
        ClipChanged?.Invoke(how(clip), key);
    }

    private void Add(UIElement element) => _root.Children.Add(element);

    /// <summary>A slider: dragging it changes the value live (one undo per drag),
    /// and double clicking puts it back to its resting value.</summary>
    private Slider Slide(string label, double min, double max,
        Func<Clip, double> get, Func<Clip, double, Clip> set, Func<double, string> show, double tick = 0)
    {
        // The number can be typed too: Enter or Tab sets it, Escape puts the
        // old one back, and Up/Down step it by one tick.
        var s = ToolUi.Slider(min, max, min, 160);
        // With a tick, the bar snaps to multiples of it (for example tenths of a second for
        // lengths), and Up/Down steps by one tick.
        if (tick > 0) { s.TickFrequency = tick; s.IsSnapToTickEnabled = true; }
        var value = new TextBox
        {
            Width = 56, TextAlignment = TextAlignment.Right, Foreground = ToolUi.Text,
            Background = ToolUi.Field, BorderBrush = ToolUi.Line,
            CaretBrush = ToolUi.Text, Padding = new Thickness(2, 1, 2, 1),
            ToolTip = "Type a value, then Enter",
        };
        // The scale between what the box shows and the bar's value. For Pct bars it is 100, so
        // typing 75 sets 0.75.
        double unit = UnitOf(show, min, max);
        var row = Pane.Line(label, s, value);
        // The undo key. It is renewed on each mouse press, typed commit and arrow press, so a drag
        // made of many ValueChanged events stays one step.
        string key = label + Guid.NewGuid().ToString("N");

        s.ValueChanged += (_, _) =>
        {
            // The box is left alone while it has focus, so a number being typed is not
            // overwritten.
            if (!value.IsKeyboardFocused) value.Text = show(s.Value);
            // This also runs during syncs, but Change returns early then because _syncing is set.
            Change(c => set(c, s.Value), key);
        };
        s.PreviewMouseLeftButtonDown += (_, _) => key = label + Guid.NewGuid().ToString("N");
        // Double clicking resets through Reset: Angle goes to 0, Size to 1, and Corners to its
        // minimum of 0.
        s.MouseDoubleClick += (_, _) => s.Value = Reset(label, min, max);

        // What you'd type is what you'd see back: no "0.75s" in a box that
        // shows "1s", so re-typing the same number does nothing.
        void Commit()
        {
            // Unchanged text is not an edit. Once the panel has been rebuilt for another clip this
            // row is gone, and committing would write this bar's value onto the newly shown clip,
            // because Change looks up the current id.
            if (value.Text == show(s.Value) || !_root.Children.Contains(row)) return;
            // Text that cannot be read falls through, and the box simply shows the bar's value
            // again.
            if (Number(value.Text) is { } typed)
            {
                key = label + Guid.NewGuid().ToString("N");
                bool wasSnapping = s.IsSnapToTickEnabled;
                s.IsSnapToTickEnabled = false; // a typed 0.37 keeps its digits
                // The typed value is divided by the unit and clamped. On Size, typing 500 gives 5,
                // which is clamped to 4.
                s.Value = Math.Clamp(typed / unit, min, max);
                s.IsSnapToTickEnabled = wasSnapping;
            }
            // Rewrites the box in the label's own form, so a typed 75 shows as 75%.
            value.Text = show(s.Value);
        }
        // Posted to the dispatcher rather than run at once, so the selection happens after the
        // input that gave focus has been handled.
        value.GotKeyboardFocus += (_, _) =>
            value.Dispatcher.BeginInvoke(value.SelectAll);
        value.PreviewKeyDown += (_, e) =>
        {
            // Enter commits and selects the text so the next number can be typed straight over it.
            // Handled stops the key from going any further.
            if (e.Key == Key.Enter) { Commit(); value.SelectAll(); e.Handled = true; return; }
            if (e.Key == Key.Escape)
            {
                // Escape discards the typed text and moves focus off the box.
                value.Text = show(s.Value); Keyboard.ClearFocus(); e.Handled = true; return;
            }
            if (e.Key is Key.Up or Key.Down)
            {
                // One tick on the bar is a press; without one, a two-hundredth of the range.
                double step = s.IsSnapToTickEnabled && s.TickFrequency > 0
                    ? s.TickFrequency : (max - min) / 200;
                key = label + Guid.NewGuid().ToString("N"); // each press is its own undo
                s.Value = Math.Clamp(s.Value + (e.Key == Key.Up ? step : -step), min, max);
                value.Text = show(s.Value);
                value.SelectAll(); // what the next press or a number replaces
                e.Handled = true;
            }
        };
        value.LostKeyboardFocus += (_, _) => Commit();

        // The value is clamped because a stored value may lie outside the bar's range. The box is
        // again left alone while it has focus.
        _syncs.Add(c =>
        {
            s.Value = Math.Clamp(get(c), min, max);
            if (!value.IsKeyboardFocused) value.Text = show(s.Value);
        });
        Add(row);
        return s;
    }

    /// <summary>What one unit of the box is, read off the bar's own label at
    /// its ends and middle: the label knows the scaling (0.75 → 75%), so
    /// nothing here needs to. A label with no number to read gives 1.</summary>
    private static double UnitOf(Func<double, string> show, double min, double max)
    {
        // Probes are tried in the order max, min, middle, and a zero probe is skipped because it
        // can't give a ratio. For Border, show(0.03) is "30", so the unit is 1000. For Angle,
        // "180°" gives 1.
        foreach (double probe in new[] { max, min, (min + max) / 2 })
        {
            if (Math.Abs(probe) <= 1e-9) continue;
            var parsed = Number(show(probe));
            // A label that reads as zero ("off", "square") can't give a ratio either, so the next
            // probe is tried.
            if (parsed is { } v && Math.Abs(v) > 1e-9) return v / probe;
        }
        return 1;
    }

    /// <summary>The bare number a label shows and the box should hold: "off",
    /// "none" and "square" count as a zero, and what cannot be read is no
    /// change (null).</summary>
    private static double? Number(string text)
    {
        text = text.Trim().ToLowerInvariant();
        // These are the words some labels show for zero, so typing them back sets zero.
        if (text is "off" or "none" or "square") return 0;
        // Keeps only digits, signs and separators, and treats a comma as a decimal point. So
        // "×0.75" reads 0.75, "1,5 s" reads 1.5 and "+40" reads 40.
        var digits = new string(text.Where(ch =>
            char.IsDigit(ch) || ch is '.' or ',' or '-' or '+').ToArray()).Replace(',', '.');
        // Leftovers that still don't form one number, such as "1.2.3", give null.
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v : null;
    }

    /// <summary>Puts a typed number in a labelled bar's box, exactly as if it
    /// had been written there, so the whole path runs: the value commits, the
    /// clip is one undo, and the bar and picture follow. The check that says
    /// the numbers the box shows are the numbers that land.</summary>
    internal bool DebugType(string label, string text)
    {
        // Only rows that are DockPanels are searched, and the first row with the label wins. Of
        // the two "Length" rows, it therefore reaches the one under Coming in.
        foreach (var row in _root.Children.OfType<DockPanel>())
        {
            if (row.Children.OfType<TextBlock>().FirstOrDefault()?.Text != label) continue;
            if (row.Children.OfType<TextBox>().FirstOrDefault() is not { } box) continue;
            box.Text = text;
            // Raises a preview Enter on the box. The box's own key handler turns this into Commit,
            // so the typed text takes the same path as a user's.
            box.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
                PresentationSource.FromVisual(box), 0, Key.Enter)
            { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            return true;
        }
        // Returns false when no row has that label, as in the whole-video view.
        return false;
    }

    /// <summary>What double clicking a bar puts back: 0 for bars that go below
    /// zero, 1 for the "normal" ones (whole size, one time, fully seen, full
    /// volume and colour), and the lowest value for the rest.</summary>
    private static double Reset(string label, double min, double max) =>
        min < 0 ? 0
            : label is "Size" or "Speed" or "Opacity" or "Volume" or "Saturation" ? 1
            : min;

    /// <summary>A tick box: flipping it is one undo.</summary>
    private CheckBox Check(string text, Func<Clip, bool> get, Func<Clip, bool, Clip> set, string? tip = null)
    {
        var box = ToolUi.Check(text);
        box.ToolTip = tip;
        box.Margin = new Thickness(0, 3, 0, 3);
        // Click fires only for user clicks, not when a sync sets IsChecked. Each click gets its
        // own key.
        box.Click += (_, _) => Change(c => set(c, box.IsChecked == true), text + Guid.NewGuid());
        _syncs.Add(c => box.IsChecked = get(c));
        Add(box);
        return box;
    }

    /// <summary>A dropdown of choices: changing it is one undo.</summary>
    private ComboBox Choice<T>(string label, (string Name, T Value)[] items,
        Func<Clip, T> get, Func<Clip, T, Clip> set)
    {
        // Built with the first item selected; the first sync then picks the real one.
        var combo = ToolUi.Combo(items.Select(i => i.Name), 0);
        combo.SelectionChanged += (_, _) =>
        {
            // The index is -1 while the list has no selection, and there is then no value to set.
            if (combo.SelectedIndex < 0) return;
            Change(c => set(c, items[combo.SelectedIndex].Value), label + Guid.NewGuid());
        };
        // A value with no matching item, such as a font missing from Fonts, shows as the first
        // item. This happens under _syncing, so the clip keeps its own value.
        _syncs.Add(c => combo.SelectedIndex = Math.Max(0, Array.FindIndex(items,
            i => EqualityComparer<T>.Default.Equals(i.Value, get(c)))));
        Add(Pane.Line(label, combo));
        return combo;
    }

    /// <summary>A colour choice: a row, and optionally a button beside it.</summary>
    private ComboBox ColourChoice(string label, Func<Clip, Color> get, Func<Clip, Color, Clip> set,
        Button? more = null)
    {
        // Starts on white until the first sync selects the clip's colour.
        var combo = ToolUi.ColourCombo(Colors.White);
        combo.SelectionChanged += (_, _) =>
            Change(c => set(c, ToolUi.ColourOf(combo)), label + Guid.NewGuid());
        // Selecting during a sync fires the change handler, but Change ignores it.
        _syncs.Add(c => ToolUi.SelectColour(combo, get(c)));
        Add(more is null ? Pane.Line(label, combo) : Pane.Line(label, combo, more));
        return combo;
    }

    /// <summary>
    /// 0.75 shows as "75%".
    /// </summary>
    private static string Pct(double v) => $"{v * 100:0}%";

    /// <summary>
    /// Anything up to a millisecond shows as "off", which Number reads back as 0. A value of 1.2
    /// shows as "1.2 s".
    /// </summary>
    private static string Secs(double v) => v <= 0.001 ? "off" : $"{v:0.0} s";

    private static string Deg(double v) => $"{v:0}°";

    /// <summary>
    /// The dropdown rows for how a clip comes in. The names are what the user sees; the enum values
    /// are what gets stored.
    /// </summary>
    public static readonly (string, ClipTransition)[] Transitions =
    [
        ("None (a cut)", ClipTransition.None),
        ("Crossfade", ClipTransition.Crossfade),
        ("Fade through black", ClipTransition.FadeThroughBlack),
        ("Slide in from the right", ClipTransition.SlideLeft),
        ("Slide in from the left", ClipTransition.SlideRight),
        ("Slide in from below", ClipTransition.SlideUp),
        ("Slide in from above", ClipTransition.SlideDown),
        ("Push", ClipTransition.Push),
        ("Wipe across", ClipTransition.WipeRight),
        ("Wipe down", ClipTransition.WipeDown),
        ("Zoom in", ClipTransition.Zoom),
        ("Circle", ClipTransition.Circle),
    ];

    /// <summary>The same choices, by how they look from the other direction:
    /// leaving a crossfade is just ARRIVING into what's under it.</summary>
    public static readonly (string, ClipTransition)[] ExitTransitions =
    [
        ("None (a cut)", ClipTransition.None),
        ("Fade away", ClipTransition.Crossfade),
        ("Fade to black", ClipTransition.FadeThroughBlack),
        ("Slide out to the left", ClipTransition.SlideLeft),
        ("Slide out to the right", ClipTransition.SlideRight),
        ("Slide out upwards", ClipTransition.SlideUp),
        ("Slide out downwards", ClipTransition.SlideDown),
        ("Wipe away", ClipTransition.WipeRight),
        ("Wipe up", ClipTransition.WipeDown),
        ("Zoom out", ClipTransition.Zoom),
        ("Circle closing", ClipTransition.Circle),
    ];

    private static readonly (string, BlendMode)[] Blends =
    [
        ("Normal", BlendMode.Normal),
        ("Multiply (darker)", BlendMode.Multiply),
        ("Screen (lighter)", BlendMode.Screen),
        ("Overlay", BlendMode.Overlay),
        ("Soft light", BlendMode.SoftLight),
        ("Add (glow)", BlendMode.Add),
        ("Darken", BlendMode.Darken),
        ("Lighten", BlendMode.Lighten),
        ("Difference", BlendMode.Difference),
    ];

    private static readonly (string, PhotoLook)[] Looks =
    [
        ("Original", PhotoLook.Original),
        ("Black and white", PhotoLook.BlackAndWhite),
        ("Noir", PhotoLook.Noir),
        ("Sepia", PhotoLook.Sepia),
        ("Vintage", PhotoLook.Vintage),
        ("Warm", PhotoLook.Warm),
        ("Cool", PhotoLook.Cool),
        ("Vivid", PhotoLook.Vivid),
        ("Faded", PhotoLook.Fade),
    ];

    /// <remarks>Fonts the system is expected to have.</remarks>
    private static readonly string[] Fonts =
    [
        "Segoe UI", "Arial", "Georgia", "Times New Roman", "Verdana", "Impact",
        "Comic Sans MS", "Courier New", "Trebuchet MS", "Segoe Script", "Segoe Print",
    ];

    /// <summary>
    /// The video shapes. ShowProject matches them by width-to-height ratio, not by exact size.
    /// </summary>
    private static readonly (string Name, int W, int H)[] Shapes =
    [
        ("Wide 16:9 (YouTube, TV)", 1920, 1080),
        ("Tall 9:16 (phone, Reels, TikTok)", 1080, 1920),
        ("Square 1:1", 1080, 1080),
        ("Portrait 4:5 (Instagram)", 1080, 1350),
        ("Classic 4:3", 1440, 1080),
        ("Cinema 21:9", 2560, 1080),
    ];

    /// <summary>
    /// Adds the sections in a fixed order. Each section appears only for the clip kinds it applies
    /// to, and c.Shows and c.Sounds decide whether the picture and sound groups appear at all.
    /// </summary>
    private void Build(Clip c)
    {
        string kind = c.Kind switch
        {
            ClipKind.Video => "Video", ClipKind.Picture => "Picture",
            ClipKind.Text => "Words", ClipKind.Sound => "Sound", _ => "Colour",
        };
        // Text clips get "Words" as their heading instead of their name.
        Add(new TextBlock { Text = c.Kind == ClipKind.Text ? "Words" : c.Name, Foreground = ToolUi.Text,
            FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 6, 0, 0) });
        var when = new TextBlock { Foreground = ToolUi.Grey, FontSize = 11 };
        // Synced, so a clip moved or trimmed elsewhere updates this line without a rebuild. A clip
        // starting at 75.3 s and lasting 10 s reads "from 1:15.3 for 10.0 s".
        _syncs.Add(x => when.Text = $"{kind}  ·  from {Time(x.Start)} for {x.Length:0.0} s");
        Add(when);

        if (c.Kind == ClipKind.Text) BuildText();
        if (c.Kind == ClipKind.Colour)
        {
            Add(Pane.Head("Colour"));
            ColourChoice("Colour", x => x.Colour, (x, v) => x with { Colour = v }, null);
        }
        if (c.Shows)
        {
            Add(Pane.Head("Place"));
            // Resets position, size and angle at the playhead, but keeps the opacity there.
            var whole = ToolUi.Button("Whole picture", () => Change(x => x.Posed(new Pose(
                0.5, 0.5, 1, 0, x.PoseAt(_playhead()).Opacity), _playhead()), "place"),
                false);
            whole.ToolTip = "Back to the middle, full size, not turned";
            var corner = ToolUi.Button("In a corner ▾", () => { }, false);
            corner.Click += (_, _) => CornerMenu(corner);
            corner.ToolTip = "Picture in picture: small, in a corner";
            Add(Pane.Buttons(whole, corner));
            // The place sliders read the pose at the playhead and write it back there through
            // Posed, so on a moving clip they edit the pose at the current time. The range of -50%
            // to 150% lets the centre go past the edges.
            Slide("Across", -0.5, 1.5, x => x.PoseAt(_playhead()).X,
                (x, v) => x.Posed(x.PoseAt(_playhead()) with { X = v }, _playhead()), v => Pct(v));
            Slide("Up/down", -0.5, 1.5, x => x.PoseAt(_playhead()).Y,
                (x, v) => x.Posed(x.PoseAt(_playhead()) with { Y = v }, _playhead()), v => Pct(v));
            Slide("Size", 0.05, 4, x => x.PoseAt(_playhead()).Scale,
                (x, v) => x.Posed(x.PoseAt(_playhead()) with { Scale = v }, _playhead()), v => Pct(v));
            Slide("Angle", -180, 180, x => x.PoseAt(_playhead()).Angle,
                (x, v) => x.Posed(x.PoseAt(_playhead()) with { Angle = v }, _playhead()), Deg);
            if (c.Kind is ClipKind.Video or ClipKind.Picture)
            {
                Check("Fill the picture (no bars at the sides)", x => x.Fill, (x, v) => x with { Fill = v },
                    "At full size it covers the whole picture, cutting off what doesn't fit, instead of fitting inside it");
                Check("Flip (mirror)", x => x.Flip, (x, v) => x with { Flip = v });
            }
            Add(Pane.Head("Blend"));
            Slide("Opacity", 0, 1, x => x.PoseAt(_playhead()).Opacity,
                (x, v) => x.Posed(x.PoseAt(_playhead()) with { Opacity = v }, _playhead()), Pct);
            Choice("Blend", Blends, x => x.Blend, (x, v) => x with { Blend = v });
            Add(Pane.Hint("How it mixes with what's under it. Multiply keeps the dark parts, Screen the light ones."));
            if (c.Kind is ClipKind.Video or ClipKind.Picture or ClipKind.Colour)
            {
                Add(Pane.Head("Frame"));
                Slide("Corners", 0, 1, x => x.Round, (x, v) => x with { Round = v }, v => v < 0.005 ? "square" : Pct(v));
                Slide("Border", 0, 0.03, x => x.Border, (x, v) => x with { Border = v },
                    v => v < 0.0005 ? "none" : $"{v * 1000:0}");
                ColourChoice("Border colour", x => x.BorderColour, (x, v) => x with { BorderColour = v }, null);
                Check("Shadow", x => x.Shadow, (x, v) => x with { Shadow = v });
            }
            if (c.Kind is ClipKind.Video or ClipKind.Picture)
            {
                Add(Pane.Head("Crop"));
                // Each edge bar rebuilds the crop from its own value plus the other three edges
                // taken from the current crop. The right inset is 1 − X − W, so X 0.1 with W 0.8
                // is a right inset of 0.1.
                Slide("Left", 0, 0.45, x => Crop(x).X, (x, v) => { var r = Crop(x); return CropTo(x, v, r.Y, 1 - r.X - r.W, 1 - r.Y - r.H); }, Pct);
                Slide("Right", 0, 0.45, x => 1 - Crop(x).X - Crop(x).W, (x, v) => { var r = Crop(x); return CropTo(x, r.X, r.Y, v, 1 - r.Y - r.H); }, Pct);
                Slide("Top", 0, 0.45, x => Crop(x).Y, (x, v) => { var r = Crop(x); return CropTo(x, r.X, v, 1 - r.X - r.W, 1 - r.Y - r.H); }, Pct);
                Slide("Bottom", 0, 0.45, x => 1 - Crop(x).Y - Crop(x).H, (x, v) => { var r = Crop(x); return CropTo(x, r.X, r.Y, 1 - r.X - r.W, v); }, Pct);

                Add(Pane.Head("Colours"));
                Choice("Look", Looks, x => x.Look.Look, (x, v) => x with { Look = x.Look with { Look = v } });
                // Shown as signed hundredths, so 0.25 is "+25". UnitOf reads "+100" at the max,
                // which makes typing 25 set 0.25.
                Slide("Brightness", -1, 1, x => x.Look.Brightness, (x, v) => x with { Look = x.Look with { Brightness = v } }, v => $"{v * 100:+0;-0;0}");
                Slide("Contrast", -1, 1, x => x.Look.Contrast, (x, v) => x with { Look = x.Look with { Contrast = v } }, v => $"{v * 100:+0;-0;0}");
                Slide("Saturation", 0, 2, x => x.Saturation, (x, v) => x with { Saturation = v }, Pct);
                Slide("Blur", 0, 1, x => x.Blur, (x, v) => x with { Blur = v }, v => v < 0.005 ? "off" : Pct(v));
                Add(Pane.Head("Green screen"));
                var keyOn = ToolUi.Check("Make one colour see-through");
                // Ticking sets the key to a fixed green, and unticking clears it. Key is set on a
                // copy made with an empty with-expression.
                keyOn.Click += (_, _) => Change(x => {
                    var v = x with { };
                    v.Key = keyOn.IsChecked == true ? Color.FromRgb(0, 177, 64) : null;
                    return v;
                }, "key" + Guid.NewGuid());
                _syncs.Add(x => keyOn.IsChecked = x.Key is not null);
                Add(keyOn);
                var pick = ToolUi.Button("Pick…", () => PickColour?.Invoke(), false);
                pick.ToolTip = "Then click the colour in the picture";
                // With no key, the row still shows the default green. Choosing a colour sets Key,
                // so the tick box turns on at the next sync.
                ColourChoice("Colour", x => x.Key ?? Color.FromRgb(0, 177, 64),
                    (x, v) => x with { Key = v }, pick);
                Slide("Range", 0.02, 0.8, x => x.KeyRange, (x, v) => x with { KeyRange = v }, Pct);
                Slide("Soft edge", 0, 0.5, x => x.KeySoft, (x, v) => x with { KeySoft = v }, Pct);
                Add(Pane.Hint("Put it on a track above what should show through. Range: how much like the colour counts."));
            }
            Add(Pane.Head("Coming in"));
            Choice("Transition", Transitions, x => x.Transition, (x, v) => x with { Transition = v });
            // A tick of 0.1 snaps drags to tenths, and Reset puts the value back to 0.2, its
            // minimum.
            Slide("Length", 0.2, 4, x => x.TransitionLength, (x, v) => x with { TransitionLength = v }, v => $"{v:0.0} s", 0.1);
            // Capped at the clip's length, so a 3 s clip can't fade in for 5 s.
            Slide("Fade in", 0, 5, x => x.FadeIn, (x, v) => x with { FadeIn = Math.Min(v, x.Length) }, Secs, 0.1);

            Add(Pane.Hint("A transition mixes it with the clip before it on its track; with nothing before, it comes in over what's under it."));

            Add(Pane.Head("Going out"));
            Choice("Transition", ExitTransitions, x => x.ExitTransition, (x, v) => x with { ExitTransition = v });
            Slide("Length", 0.2, 4, x => x.ExitLength, (x, v) => x with { ExitLength = v }, v => $"{v:0.0} s", 0.1);
            Slide("Fade out", 0, 5, x => x.FadeOut, (x, v) => x with { FadeOut = Math.Min(v, x.Length) }, Secs, 0.1);
            Add(Pane.Hint("How it leaves at its end, showing what's under it. To mix straight into the next clip, set Coming in on that one."));
            Add(Pane.Head("Moving"));
            var points = new TextBlock { Foreground = ToolUi.Grey, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 4) };
            _syncs.Add(x => points.Text = x.Motions.Count == 0
                ? "It stays where it is. Turn on moving, then put it somewhere else at another time."
                : $"{x.Motions.Count} points. Move the playhead, then place it: it glides between them.");
            Add(points);
            // Adds two points, at the clip's start and end, both at its present pose. If points
            // already exist, the clip is returned unchanged.
            var on = ToolUi.Button("Start moving", () => Change(x =>
                x.Motions.Count > 0 ? x : x.WithMotion(0, x.Pose).WithMotion(x.Length, x.Pose), "motion" + Guid.NewGuid()), false);
            // The point's time is relative to the clip. A playhead at 12 s on a clip starting at
            // 10 s gives a point at 2 s.
            var here = ToolUi.Button("Point here", () => Change(x => x.WithMotion(_playhead() - x.Start,
                x.PoseAt(_playhead())), "motion" + Guid.NewGuid()), false);
            // Clears the points and makes the pose at the playhead the fixed one, so the clip
            // stays where it is seen now.
            var off = ToolUi.Button("Stop moving", () => Change(x =>
                x with { Motions = [], X = x.PoseAt(_playhead()).X, Y = x.PoseAt(_playhead()).Y,
                    Scale = x.PoseAt(_playhead()).Scale, Angle = x.PoseAt(_playhead()).Angle,
                    Opacity = x.PoseAt(_playhead()).Opacity }, "motion" + Guid.NewGuid()), false);
            here.ToolTip = "Remember where it is at the playhead";
            _syncs.Add(x =>
            {
                // Starting is offered only with no points, and adding or stopping only with some.
                on.IsEnabled = x.Motions.Count == 0;
                here.IsEnabled = off.IsEnabled = x.Motions.Count > 0;
            });
            Add(Pane.Buttons(on, here, off));
            // Replaces any points with two: the present pose at the start and a pose 15% larger at
            // the end, so a scale of 1 grows to 1.15.
            var zoom = ToolUi.Button("Slow zoom in", () => Change(x =>
            {
                var v = x with { Motions = [] };
                return v.WithMotion(0, x.Pose).WithMotion(x.Length, x.Pose with { Scale = x.Scale * 1.15 });
            }, "motion" + Guid.NewGuid()), false);
            var pan = ToolUi.Button("Slow pan", () => Change(x =>
            {
                var v = x with { Motions = [] };
                // Both ends are at least 1.15 in size, and X moves from 0.05 right to 0.05 left of
                // where it is, so an X of 0.5 goes from 0.55 to 0.45.
                var start = x.Pose with { Scale = Math.Max(x.Scale, 1.15), X = x.X + 0.05 };
                var end = x.Pose with { Scale = Math.Max(x.Scale, 1.15), X = x.X - 0.05 };
                return v.WithMotion(0, start).WithMotion(x.Length, end);
            }, "motion" + Guid.NewGuid()), false);
            zoom.ToolTip = pan.ToolTip = "Gently, from start to end (the Ken Burns look)";
            Add(Pane.Buttons(zoom, pan));
        }
        if (c.Kind == ClipKind.Video)
        {
            Add(Pane.Head("Speed"));
            // Rounded to hundredths, and the length changes in step: a 10 s clip at ×1 set to ×2
            // becomes 5 s. It never drops below 0.1 s.
            Slide("Speed", 0.25, 4, x => x.Speed, (x, v) =>
            {
                v = Math.Round(v, 2);
                double newLength = Math.Max(0.1, x.Length * x.Speed / v);
                var y = x with { Speed = v, Length = newLength };
                // MaxLength is read on the copy that already has the new speed, and the length is
                // kept within it.
                return y with { Length = Math.Min(y.Length, y.MaxLength) };
            }, v => $"×{v:0.00}", 0.05);
            Add(Pane.Hint("Its length changes to match. The sound keeps its pitch."));
        }
        if (c.Sounds)
        {
            Add(Pane.Head("Sound"));
            // Reset gives 1 here, which is full volume, and the bar reaches 200%.
            Slide("Volume", 0, 2, x => x.Volume, (x, v) => x with { Volume = v }, Pct);
            Check("Mute", x => x.Muted, (x, v) => x with { Muted = v });
            Slide("Fade in", 0, 5, x => x.SoundFadeIn, (x, v) => x with { SoundFadeIn = Math.Min(v, x.Length) }, Secs, 0.1);
            Slide("Fade out", 0, 5, x => x.SoundFadeOut, (x, v) => x with { SoundFadeOut = Math.Min(v, x.Length) }, Secs, 0.1);
            Check("Quieter while other sound plays", x => x.Duck, (x, v) => x with { Duck = v },
                "For music: it drops down while a video's sound or commentary plays, and comes back up after");
        }
    }

    /// <summary>
    /// Each spot places the clip at a third of full size, unturned, keeping the current opacity.
    /// Middle uses the same size.
    /// </summary>
    private void CornerMenu(Button b)
    {
        var menu = new ContextMenu();
        var spots = new[] { ("Top left", 0.2, 0.22), ("Top right", 0.8, 0.22),
            ("Bottom left", 0.2, 0.78), ("Bottom right", 0.8, 0.78), ("Middle", 0.5, 0.5) };
        foreach (var (name, x, y) in spots)
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) => Change(c => c.Posed(new Pose(x, y, 0.33, 0,
                c.PoseAt(_playhead()).Opacity), _playhead()), "corner" + Guid.NewGuid());
            menu.Items.Add(item);
        }
        menu.PlacementTarget = b;
        // The menu is opened next to the button from code, because the button was created with an
        // empty action.
        menu.IsOpen = true;
    }

    private void BuildText()
    {
        Add(Pane.Head("Words"));
        var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54,
            Padding = new Thickness(4), Background = ToolUi.Field, Foreground = ToolUi.Text,
            CaretBrush = ToolUi.Text, BorderBrush = ToolUi.Line, Margin = new Thickness(0, 2, 0, 6) };
        // One undo for a whole run of typing: every visit to the box is one step.
        string key = "text" + Guid.NewGuid();
        // Every keystroke sends a change, but all of them share the key until the box is next
        // focused.
        box.TextChanged += (_, _) => Change(x => x with { Text = x.Text with { Text = box.Text } }, key);
        box.GotKeyboardFocus += (_, _) => key = "text" + Guid.NewGuid();
        // Written only when different, so a sync caused by the user's own typing does not rewrite
        // the box. A null text shows as empty.
        _syncs.Add(x => { if (box.Text != x.Text?.Text) box.Text = x.Text?.Text ?? ""; });
        Add(box);

        // Font names serve as both label and value. A font not in the list shows as Segoe UI.
        Choice("Font", Fonts.Select(f => (f, f)).ToArray(), x => x.Text.Font,
            (x, v) => x with { Text = x.Text with { Font = v } });
        // Reset puts this back to 2, its minimum, because Text size is not in Reset's list.
        Slide("Text size", 2, 30, x => x.Text.Size, (x, v) => x with { Text = x.Text with { Size = v } },
            v => $"{v:0}");
        ColourChoice("Colour", x => x.Text.Colour, (x, v) => x with { Text = x.Text with { Colour = v } }, null);
        Check("Bold", x => x.Text.Bold, (x, v) => x with { Text = x.Text with { Bold = v } });
        Check("Italic", x => x.Text.Italic, (x, v) => x with { Text = x.Text with { Italic = v } });
        Check("Outline", x => x.Text.Outline, (x, v) => x with { Text = x.Text with { Outline = v } });
        Check("Shadow", x => x.Text.Shadow, (x, v) => x with { Text = x.Text with { Shadow = v } });
        Check("Box behind it", x => x.Text.Background, (x, v) => x with { Text = x.Text with { Background = v } });
    }

    private static string Time(double t)
    {
        var span = TimeSpan.FromSeconds(t);
        // Hours appear only from one hour on: 75.3 reads "1:15.3" and 3725 reads "1:02:05.0".
        return span.ToString(t >= 3600 ? @"h\:mm\:ss\.f" : @"m\:ss\.f");
    }

    /// <summary>
    /// Shows the video's own settings when nothing is selected, or just a count and hint for a
    /// multi-selection. These rows raise ProjectChanged directly and have no sync actions, so they
    /// reflect the project only as it was when shown.
    /// </summary>
    private void ShowProject(int selected)
    {
        var p = _project();
        Add(new TextBlock { Text = selected > 1 ? $"{selected} clips selected" : "The video",
            Foreground = ToolUi.Text, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 4) });
        if (selected > 1)
        {
            Add(Pane.Hint("Drag one to move them all. Delete removes them. Click one to change its settings."));
            return;
        }
        Add(Pane.Hint("Click a clip on the timeline (or in the picture) to change it."));

        Add(Pane.Head("Shape"));
        var shape = ToolUi.Combo(Shapes.Select(s => s.Name), 0);
        // Matched by ratio within 0.01, so 3840×2160 selects Wide 16:9, and an unlisted shape
        // shows the first row. The index is set before the handler is attached, so showing the
        // panel changes nothing.
        shape.SelectedIndex = Math.Max(0, Array.FindIndex(Shapes, s =>
            Math.Abs((double)s.W / s.H - (double)p.Width / p.Height) < 0.01));
        shape.SelectionChanged += (_, _) =>
        {
            var s = Shapes[shape.SelectedIndex];
            // Reads the project afresh at the moment of the choice rather than using the p that
            // was shown.
            ProjectChanged?.Invoke(_project() with { Width = s.W, Height = s.H }, "shape" + Guid.NewGuid());
        };
        Add(Pane.Line("Shape", shape));

        var fps = ToolUi.Combo(["24 a second (film)", "25 a second", "30 a second", "60 a second (smooth)"], 0);
        double[] rates = [24, 25, 30, 60];
        // A rate not in the list shows the first row, 24 a second.
        fps.SelectedIndex = Math.Max(0, Array.FindIndex(rates, r => Math.Abs(r - p.Fps) < 0.01));
        fps.SelectionChanged += (_, _) => ProjectChanged?.Invoke(_project() with { Fps = rates[fps.SelectedIndex] }, "fps" + Guid.NewGuid());
        Add(Pane.Line("Pictures", fps));

        var bg = ToolUi.ColourCombo(p.Background);
        bg.SelectionChanged += (_, _) => ProjectChanged?.Invoke(
            _project() with { Background = ToolUi.ColourOf(bg) }, "bg" + Guid.NewGuid());
        Add(Pane.Line("Behind", bg));
        Add(Pane.Hint("What shows where nothing covers the picture."));

        Add(Pane.Head("How to"));
        foreach (var line in new[]
        {
            "Drag files from the left onto a track. Tracks higher up are drawn on top.",
            "Picture in picture: put a video on the track above the main one, then size it in the picture or choose In a corner.",
            "S splits at the playhead, Delete removes, Ctrl+Z undoes. Space plays.",
            "Drag a clip's ends to trim it. Hold Alt to stop it snapping.",
            "Ctrl + mouse wheel zooms the timeline.",
        })
            Add(Pane.Hint("•  " + line));
    }

    /// <summary>A clip's crop as x, y, w, h (the whole picture when there is none).</summary>
    internal static CropBox Crop(Clip x) => x.Crop ?? new CropBox(0, 0, 1, 1);

    /// <summary>One clip's crop: the left edge at l, the top at t, and the right
    /// and bottom inset by r and b. A fully-open box is taken off the clip
    /// rather than saved.</summary>
    internal static Clip CropTo(Clip x, double l, double t, double r, double b)
    {
        // Left and top are clamped to 0–0.9, and width and height are kept at least 0.05. So l 0.3
        // with r 0.45 gives w 0.25, and l 0.9 with r 0.45 gives 0.05.
        l = Math.Clamp(l, 0, 0.9);
        t = Math.Clamp(t, 0, 0.9);
        double w = Math.Max(0.05, 1 - l - Math.Clamp(r, 0, 0.9));
        double h = Math.Max(0.05, 1 - t - Math.Clamp(b, 0, 0.9));
        // Min keeps the box inside the picture. A crop within a thousandth of the whole picture on
        // every side is stored as null.
        return x with
        {
            Crop = l < 0.001 && t < 0.001 && w > 0.999 && h > 0.999
                ? null : new CropBox(l, t, Math.Min(w, 1 - l), Math.Min(h, 1 - t)),
        };
    }
}
