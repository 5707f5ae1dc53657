/*
 * Holds the controls for one photo's decor (frame, cut-out shape and text layers) and writes each
 * control change back into the loaded item's Decor, which is replaced as a whole with a record
 * `with` copy each time. Load fills every control from the item under the _loading flag, so the
 * change handlers it sets off do not write back. Text edits go through the list selection:
 * SelectedText picks a layer by list index, EditText swaps that one layer, and the add, remove,
 * duplicate and move actions rebuild the list through Load. Changed is raised after every write,
 * and the "on all" buttons hand ApplyToAll a function that copies chosen fields from this decor
 * onto another.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalvaVex.Editing;

namespace CalvaVex;

/// <summary>A photo's frame, shape and texts.</summary>
internal sealed class DecorEditor
{
    /// <summary>
    /// The three panels the host shows; Load disables all of them while no item is loaded.
    /// </summary>
    public readonly StackPanel BorderPanel = new(), ShapePanel = new(), TextPanel = new();

    /// <summary>
    /// The photo being edited; null leaves Current at Decor.None and makes every edit a no-op.
    /// </summary>
    MediaItem? _item;
    /// <summary>
    /// True while the editor sets controls itself, so Edit and EditText ignore the change events
    /// this causes.
    /// </summary>
    bool _loading;

    // The frame
    readonly ComboBox _style = ToolUi.Combo(Decor.Styles.Select(s => s.Hint.Length > 0 ? s.Label + " · " + s.Hint : s.Label), 0);
    readonly Slider _width = ToolUi.Slider(1, 20, 5, 160);
    readonly ComboBox _colour1 = ToolUi.ColourCombo(Colors.White);
    readonly ComboBox _colour2 = ToolUi.ColourCombo(Colors.Black);
    readonly TextBlock _colour2Label = ToolUi.Inline("Lines");
    readonly WrapPanel _colour2Row;

    // The shape
    readonly ComboBox _shape = ToolUi.Combo(Decor.ShapeNames, 0);
    readonly ComboBox _outside = ToolUi.ColourCombo(Colors.White);
    readonly CheckBox _cutLine = ToolUi.Check("Cut line (a thin grey line to cut along)", false);

    // The texts
    readonly ListBox _texts = new() { Height = 74, Background = ToolUi.Field, Foreground = Brushes.White, BorderBrush = ToolUi.Line };
    readonly TextBox _text = new() { Width = 300, Padding = new Thickness(4, 3, 4, 3), AcceptsReturn = true, MaxHeight = 60 };
    readonly ComboBox _font = ToolUi.Combo(Fonts(), 0);
    readonly Slider _size = ToolUi.Slider(2, 30, 8, 120);
    readonly Slider _angle = ToolUi.Slider(-180, 180, 0, 120);
    readonly Slider _curve = ToolUi.Slider(-100, 100, 0, 120);
    readonly Slider _opacity = ToolUi.Slider(10, 100, 100, 100);
    readonly ComboBox _textColour = ToolUi.ColourCombo(Colors.White);
    readonly CheckBox _bold = ToolUi.Check("Bold", false), _italic = ToolUi.Check("Italic", false);
    readonly CheckBox _outline = ToolUi.Check("Outline", true), _shadow = ToolUi.Check("Shadow", true), _background = ToolUi.Check("Background", false);
    readonly ComboBox _align = ToolUi.Combo(new[] { "Left", "Centre", "Right" }, 0);
    readonly Slider _wrap = ToolUi.Slider(0, 100, 0, 120), _spacing = ToolUi.Slider(-10, 100, 0, 120);
    readonly TextBlock _wrapText = ToolUi.Inline("off");
    /// <summary>
    /// The per-text controls, disabled by LoadText while no text is selected.
    /// </summary>
    readonly StackPanel _textFields = new();

    /// <summary>
    /// Raised after every write to the item's decor.
    /// </summary>
    public event Action? Changed;

    /// <summary>Copy an action's change onto every other photo. From, to -> new decor.</summary>
    public event Action<Func<Decor, Decor, Decor>>? ApplyToAll;

    /// <summary>The fonts from the list that are actually installed.</summary>
    internal static IEnumerable<string> Fonts()
    {
        // The order here is the order of the font list; names that are not installed are dropped.
        string[] wanted =
        {
            "Segoe UI", "Arial", "Arial Black", "Calibri", "Cambria", "Candara", "Comic Sans MS",
            "Consolas", "Constantia", "Corbel", "Courier New", "Franklin Gothic Medium", "Gabriola",
            "Georgia", "Impact", "Ink Free", "Lucida Handwriting", "Palatino Linotype", "Segoe Print",
            "Segoe Script", "Sitka Text", "Bahnschrift", "Tahoma", "Times New Roman", "Trebuchet MS",
            "Verdana", "Brush Script MT", "Monotype Corsiva", "Old English Text MT",
        };
        // Case-insensitive, so "arial" installed still matches "Arial" here.
        var installed = System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return wanted.Where(installed.Contains);
    }

    public DecorEditor()
    {
        _style.MaxDropDownHeight = 420;
        BorderPanel.Children.Add(ToolUi.Wrap(ToolUi.Inline("Border"), _style));
        BorderPanel.Children.Add(ToolUi.Wrap(ToolUi.Inline("Width"), _width, ToolUi.Inline("Colour"), _colour1));
        _colour2Row = ToolUi.Wrap(_colour2Label, _colour2);
        BorderPanel.Children.Add(_colour2Row);
        // Copies only the four border fields onto each other photo and keeps the rest of that
        // photo's decor.
        BorderPanel.Children.Add(ToolUi.Wrap(ToolUi.Button("Use this border on all", () => ApplyToAll?.Invoke((from, to) =>
            to with { Border = from.Border, BorderWidth = from.BorderWidth, BorderColour = from.BorderColour, BorderColour2 = from.BorderColour2 }))));

        ShapePanel.Children.Add(ToolUi.Wrap(ToolUi.Inline("Shape"), _shape, ToolUi.Inline("Outside"), _outside));
        ShapePanel.Children.Add(_cutLine);
        ShapePanel.Children.Add(ToolUi.Wrap(ToolUi.Button("Use this shape on all", () => ApplyToAll?.Invoke((from, to) =>
            to with { Shape = from.Shape, Outside = from.Outside, CutLine = from.CutLine }))));

        TextPanel.Children.Add(ToolUi.Wrap(
            ToolUi.Button("Add text", AddText),
            ToolUi.Button("Remove", RemoveText),
            ToolUi.Button("Duplicate", DuplicateText),
            ToolUi.Button("▲ Forward", () => MoveText(1)),
            ToolUi.Button("▼ Back", () => MoveText(-1)),
            ToolUi.Button("Copy texts to all photos", () => ApplyToAll?.Invoke((from, to) => to with { Texts = from.Texts?.ToList() }))));
        TextPanel.Children.Add(_texts);
        TextPanel.Children.Add(ToolUi.Label("Texts lower in the list are drawn on top.", false));
        _textFields.Children.Add(ToolUi.Wrap(ToolUi.Inline("Text"), _text));
        _textFields.Children.Add(ToolUi.Wrap(ToolUi.Inline("Font"), _font, ToolUi.Inline("Colour"), _textColour));
        _textFields.Children.Add(ToolUi.Wrap(ToolUi.Inline("Size"), _size, ToolUi.Inline("Angle"), _angle));
        _textFields.Children.Add(ToolUi.Wrap(ToolUi.Inline("Curve"), _curve, ToolUi.Inline("Opacity"), _opacity));
        _textFields.Children.Add(ToolUi.Wrap(ToolUi.Inline("Align"), _align, ToolUi.Inline("Wrap width"), _wrap, _wrapText));
        _textFields.Children.Add(ToolUi.Wrap(ToolUi.Inline("Letter spacing"), _spacing));
        _textFields.Children.Add(ToolUi.Wrap(_bold, _italic, _outline, _shadow, _background));
        _textFields.Children.Add(ToolUi.Label("Click or drag on the preview to place the selected text. Curve: right = smile, left = arch.", false));
        TextPanel.Children.Add(_textFields);
        _font.MaxDropDownHeight = 420;
        _curve.ToolTip = "Bend the words: right curves up at the ends (smile), left curves down (arch)";
        _wrap.ToolTip = "The widest a line can be, as a share of the picture's width; longer lines go onto the next line (0 = off)";
        _spacing.ToolTip = "Space between the letters (left = tighter)";
        _align.ToolTip = "How lines line up when there's more than one";
        _align.Width = 90;

        // Picking a style clears both border colours and then reloads the colour pickers from the
        // decor.
        _style.SelectionChanged += (_, _) =>
        {
            ShowColour2();
            // If the style combo has no selection, the index is -1 and Math.Max picks the first
            // style.
            Edit(d => d with { Border = Decor.Styles[Math.Max(0, _style.SelectedIndex)].Style, BorderColour = null, BorderColour2 = null }, reloadColours: true);
        };
        _width.ValueChanged += (_, _) => Edit(d => d with { BorderWidth = _width.Value });
        _colour1.SelectionChanged += (_, _) => Edit(d => d with { BorderColour = ToolUi.ColourOf(_colour1) });
        _colour2.SelectionChanged += (_, _) => Edit(d => d with { BorderColour2 = ToolUi.ColourOf(_colour2) });
        _shape.SelectionChanged += (_, _) => Edit(d => d with { Shape = (PhotoShape)Math.Max(0, _shape.SelectedIndex) });
        _outside.SelectionChanged += (_, _) => Edit(d => d with { Outside = ToolUi.ColourOf(_outside) });
        _cutLine.Click += (_, _) => Edit(d => d with { CutLine = _cutLine.IsChecked == true });

        _texts.SelectionChanged += (_, _) => { if (!_loading) LoadText(); };
        _text.TextChanged += (_, _) => EditText(t => t with { Text = _text.Text });
        _font.SelectionChanged += (_, _) => EditText(t => t with { Font = _font.SelectedItem as string ?? "Segoe UI" });
        _textColour.SelectionChanged += (_, _) => EditText(t => t with { Colour = ToolUi.ColourOf(_textColour) });
        _size.ValueChanged += (_, _) => EditText(t => t with { Size = _size.Value });
        // Angle, curve, wrap and spacing are stored as whole numbers, e.g. a slider at 12.6 stores
        // 13.
        _angle.ValueChanged += (_, _) => EditText(t => t with { Angle = Math.Round(_angle.Value) });
        _curve.ValueChanged += (_, _) => EditText(t => t with { Curve = Math.Round(_curve.Value) });
        // The slider works in percent and the layer stores a fraction, so 75 becomes 0.75.
        _opacity.ValueChanged += (_, _) => EditText(t => t with { Opacity = _opacity.Value / 100 });
        _align.SelectionChanged += (_, _) => EditText(t => t with { Align = (TextAlign)Math.Max(0, _align.SelectedIndex) });
        _wrap.ValueChanged += (_, _) => { ShowWrap(); EditText(t => t with { Wrap = Math.Round(_wrap.Value) }); };
        _spacing.ValueChanged += (_, _) => EditText(t => t with { Spacing = Math.Round(_spacing.Value) });
        _bold.Click += (_, _) => EditText(t => t with { Bold = _bold.IsChecked == true });
        _italic.Click += (_, _) => EditText(t => t with { Italic = _italic.IsChecked == true });
        _outline.Click += (_, _) => EditText(t => t with { Outline = _outline.IsChecked == true });
        _shadow.Click += (_, _) => EditText(t => t with { Shadow = _shadow.IsChecked == true });
        _background.Click += (_, _) => EditText(t => t with { Background = _background.IsChecked == true });

        // Load(null) starts the editor empty with all panels disabled.
        ShowColour2();
        Load(null);
    }

    /// <summary>
    /// The loaded item's decor, or Decor.None when no item is loaded.
    /// </summary>
    CalvaVex.Editing.Decor Current => _item?.Decor ?? Decor.None;

    public void Load(MediaItem? item)
    {
        _item = item;
        // Every control set below fires its change event; _loading makes Edit drop those events.
        _loading = true;
        var d = Current;
        // A border that matches no style gives FindIndex -1, which falls back to the first style.
        _style.SelectedIndex = Math.Max(0, Array.FindIndex(Decor.Styles, s => s.Style == d.Border));
        _width.Value = d.BorderWidth;
        ToolUi.SelectColour(_colour1, d.Colour1);
        ToolUi.SelectColour(_colour2, d.Colour2);
        _shape.SelectedIndex = (int)d.Shape;
        ToolUi.SelectColour(_outside, d.Outside ?? Colors.White);
        _cutLine.IsChecked = d.CutLine;

        // The old selection is kept by index, e.g. row 3 with only 2 texts now becomes row 1, and
        // -1 becomes 0 if texts exist.
        var was = _texts.SelectedIndex;
        _texts.Items.Clear();
        foreach (var t in d.Texts ?? System.Array.Empty<TextLayer>())
            _texts.Items.Add(Label(t));
        _texts.SelectedIndex = _texts.Items.Count == 0 ? -1 : Math.Clamp(was, 0, _texts.Items.Count - 1);

        // ShowColour2 and LoadText come after the flag is cleared so they see the final style and
        // text selection.
        _loading = false;
        ShowColour2();
        LoadText();
        foreach (var panel in new[] { BorderPanel, ShapePanel, TextPanel })
            panel.IsEnabled = item != null;
    }

    /// <summary>
    /// A text with line breaks shows on one list row, e.g. "Happy\nBirthday" as "Happy Birthday".
    /// </summary>
    static string Label(TextLayer t) =>
        string.IsNullOrWhiteSpace(t.Text) ? "(empty)" : t.Text.Replace('\n', ' ');

    void ShowColour2()
    {
        // Shows the second colour row only for borders with a name for it, and uses that name as
        // the label.
        var name = Decor.SecondColourName(Decor.Styles[Math.Max(0, _style.SelectedIndex)].Style);
        _colour2Row.Visibility = name == null ? Visibility.Collapsed : Visibility.Visible;
        _colour2Label.Text = name ?? "";
    }

    void Edit(Func<Decor, Decor> change, bool reloadColours = false)
    {
        // Ignores events from Load and LoadText, and edits made while no item is loaded.
        if (_loading || _item == null) return;
        _item.Decor = change(Current);
        // Picking the colour combos again runs under _loading, so their change events do not store
        // the shown colours as the border colours.
        if (reloadColours)
        {
            _loading = true;
            ToolUi.SelectColour(_colour1, Current.Colour1);
            ToolUi.SelectColour(_colour2, Current.Colour2);
            _loading = false;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Null when nothing is selected, the decor has no texts, or the index is past the end of the
    /// texts.
    /// </summary>
    TextLayer? SelectedText =>
        _texts.SelectedIndex >= 0 && Current.Texts is { } all && _texts.SelectedIndex < all.Count
            ? all[_texts.SelectedIndex] : null;

    void AddText()
    {
        if (_item == null) return;
        var all = (Current.Texts ?? System.Array.Empty<TextLayer>()).ToList();
        // Each new text starts 0.12 higher (smaller Y) than the last: 0 texts gives Y 0.85, 1 gives
        // 0.73, and from 7 texts Y stays at 0.1.
        all.Add(TextLayer.New("Your text") with { Y = Math.Max(0.1, 0.85 - 0.12 * all.Count) });
        _item.Decor = Current with { Texts = all };
        // Load rebuilds the list, and then the new last row, drawn on top, is selected and its
        // text selected for typing over.
        Load(_item);
        _texts.SelectedIndex = all.Count - 1;
        _text.Focus();
        _text.SelectAll();
        Changed?.Invoke();
    }

    void RemoveText()
    {
        if (_item == null || SelectedText == null) return;
        // SelectedText being non-null means Texts is set, which the ! relies on here and in the
        // other text actions.
        var all = Current.Texts!.ToList();
        all.RemoveAt(_texts.SelectedIndex);
        _item.Decor = Current with { Texts = all };
        Load(_item);
        Changed?.Invoke();
    }

    void ShowWrap()
    {
        // Below 1 reads "off", otherwise a whole percent, e.g. 37.4 shows "37%".
        _wrapText.Text = _wrap.Value < 1 ? "off" : $"{_wrap.Value:0}%";
    }

    void DuplicateText()
    {
        if (_item == null || SelectedText is not { } t) return;
        var all = Current.Texts!.ToList();
        // The copy is moved 0.04 right and down and capped at 1, and added at the end so it draws
        // on top.
        all.Add(t with { X = Math.Min(1, t.X + 0.04), Y = Math.Min(1, t.Y + 0.04) });
        _item.Decor = Current with { Texts = all };
        Load(_item);
        _texts.SelectedIndex = all.Count - 1;
        Changed?.Invoke();
    }

    /// <summary>Send the chosen text back or bring it forward.</summary>
    void MoveText(int by)
    {
        // By 1 moves the text one row lower in the list, so it is drawn later and on top, and -1
        // moves it back.
        if (_item == null || SelectedText is not { } t) return;
        var i = _texts.SelectedIndex;
        var j = i + by;
        var all = Current.Texts!.ToList();
        // Moving past either end does nothing, e.g. the last of three texts with by 1 gives j 3.
        if (j < 0 || j >= all.Count) return;
        all.RemoveAt(i);
        all.Insert(j, t);
        _item.Decor = Current with { Texts = all };
        Load(_item);
        _texts.SelectedIndex = j;
        Changed?.Invoke();
    }

    /// <summary>Fill the fields from the text chosen in the list.</summary>
    void LoadText()
    {
        var t = SelectedText;
        // With no text selected the fields are disabled and keep their old values.
        _textFields.IsEnabled = t != null;
        if (t == null) return;
        _loading = true;
        _text.Text = t.Text;
        // A font not in the installed list shows "Segoe UI".
        _font.SelectedItem = _font.Items.Cast<string>().FirstOrDefault(f => f == t.Font) ?? "Segoe UI";
        ToolUi.SelectColour(_textColour, t.Colour);
        _size.Value = t.Size;
        _angle.Value = t.Angle;
        _curve.Value = t.Curve;
        _opacity.Value = t.Opacity * 100;
        _align.SelectedIndex = (int)t.Align;
        _wrap.Value = t.Wrap;
        _spacing.Value = t.Spacing;
        ShowWrap();
        _bold.IsChecked = t.Bold;
        _italic.IsChecked = t.Italic;
        _outline.IsChecked = t.Outline;
        _shadow.IsChecked = t.Shadow;
        _background.IsChecked = t.Background;
        _loading = false;
    }

    void EditText(Func<TextLayer, TextLayer> change)
    {
        // Works on the list's selected row only; the layer at that index is replaced, not the list
        // rebuilt.
        if (_loading || _item == null || SelectedText is not { } t) return;
        var i = _texts.SelectedIndex;
        var all = Current.Texts!.ToList();
        all[i] = change(t);
        _item.Decor = Current with { Texts = all };
        _loading = true;
        // Only the edited row's label is redrawn, and then the row is reselected.
        _texts.Items[i] = Label(all[i]);
        _texts.SelectedIndex = i;
        _loading = false;
        Changed?.Invoke();
    }

    /// <summary>A click or drag on the preview puts the selected text where it happened.</summary>
    public void PlaceSelectedText(Point at)
    {
        if (SelectedText == null) return;
        // Positions are fractions of the picture, so a point outside it is pinned to the edge,
        // e.g. (1.2, -0.1) becomes (1, 0).
        EditText(t => t with { X = Math.Clamp(at.X, 0, 1), Y = Math.Clamp(at.Y, 0, 1) });
    }

    /// <summary>
    /// Tells the host whether a click on the preview would place a text.
    /// </summary>
    public bool HasSelectedText => SelectedText != null;
}
