/*
 * Builds the dark-styled controls that editor tool windows are made of: labels, number boxes,
 * checks, buttons, sliders, progress bars and horizontal or wrapping rows. Number and Read form a
 * pair: the box shows a value in the current culture, and Read accepts it back in either culture.
 * ColourCombo, SelectColour and ColourOf share one convention. Each colour row is a
 * FrameworkElement whose Tag holds its Color, and the picker entry is tagged with the string
 * "custom". Rows are found, inserted and read back through these tags. Button depends on a
 * "DialogButton" style reachable from the application's resources.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Windows;
namespace CalvaVex;

/// <summary>
/// The dark editor palette — of which only Text and Grey come from EditJobPanel, being the
/// brushes it dresses its controls with — plus small helpers.
/// </summary>
static class ToolUi
{
    /// <summary>Text and Grey are EditJobPanel's brushes.</summary>
    public static Brush Text => EditJobPanel.TextBrush;
    public static Brush Grey => EditJobPanel.Grey;

    public static readonly Brush Back = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x26));
    public static readonly Brush Field = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
    public static readonly Brush Line = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));
    public static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x3A, 0x8D, 0xDE));

    /// <summary>Size a tool window and centre it over its owner, with the owner's icon and a taskbar button.</summary>
    public static void SetUp(Window w, Window owner, string title, double width, double height)
    {
        w.Title = title;
        w.Width = width;
        w.Height = height;
        // Caps the minimum so a large tool window can still shrink: width 900 gives MinWidth 640,
        // width 500 gives 500.
        w.MinWidth = Math.Min(width, 640);
        w.MinHeight = Math.Min(height, 480);
        w.Background = Back;
        w.Icon = owner.Icon;
        w.ShowInTaskbar = true;
        // Manual placement is what lets the Left and Top set below take effect.
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        // Centres on the owner's actual size: an owner 1200 wide and a tool 800 wide gives Left =
        // owner.Left + 200; a tool wider than its owner is clamped to the owner's left edge.
        w.Left = owner.Left + Math.Max(0, (owner.ActualWidth - width) / 2);
        w.Top = owner.Top + Math.Max(0, (owner.ActualHeight - height) / 2);
    }

    public static TextBlock Label(string text, bool heading = false, bool grey = true) => new()
    {
        Text = text,
        Foreground = heading || !grey ? Text : Grey,
        FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
        Margin = new Thickness(0, heading ? 12 : 6, 0, 2),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>A left-aligned combo of the given items.</summary>
    public static ComboBox Combo(IEnumerable<string> items, int selected = 0)
    {
        var c = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        foreach (string i in items) c.Items.Add(i);
        c.SelectedIndex = selected;
        return c;
    }

    /// <summary>
    /// Written in the current culture, which is the first format Read tries.
    /// </summary>
    public static TextBox Number(double value, double width = 64) => new()
    {
        Text = value.ToString(CultureInfo.CurrentCulture),
        Width = width,
        Margin = new Thickness(0, 0, 6, 0),
        Background = Field,
        Foreground = Text,
        BorderBrush = Line,
        CaretBrush = Text,
        Padding = new Thickness(3, 2, 3, 2),
        VerticalContentAlignment = VerticalAlignment.Center
    };

    /// <summary>Read a double in either number format, else the fallback.</summary>
    public static double Read(TextBox t, double fallback)
    {
        // Reads as (first || second) ? d : fallback; the invariant parse runs only when the
        // current-culture parse fails. NumberStyles.Float has no thousands separator, so under a
        // comma-decimal culture "1.5" fails first and the invariant parse gives 1.5, while text
        // that neither parse accepts gives fallback.
        return double.TryParse(t.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double d)
            || double.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : fallback;
    }

    public static CheckBox Check(string text, bool on = false) => new()
    {
        Content = text,
        IsChecked = on,
        Foreground = Text,
        Margin = new Thickness(0, 6, 12, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    public static Button Button(string text, Action click, bool primary = false)
    {
        // FindResource throws when no "DialogButton" style can be found.
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("DialogButton"), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0), MinWidth = 70 };
        // A local Background outranks the style's setter, so the accent shows on primary buttons.
        if (primary) b.Background = Accent;
        b.Click += (_, _) => click();
        return b;
    }

    public static StackPanel Row(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        foreach (var i in items)
        {
            // Every element is centred vertically in the row.
            if (i is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(i);
        }
        return p;
    }

    /// <summary>
    /// A row that WRAPS, so wide items don't push the window wider. A label
    /// followed by another item is kept with it in a <see cref="Row"/>; every
    /// entry is centred and gets at least 2 above and below.
    /// </summary>
    public static WrapPanel Wrap(params UIElement[] items)
    {
        var p = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        var entries = new List<UIElement>();
        for (int i = 0; i < items.Length; i++)
            entries.Add(items[i] is TextBlock && i + 1 < items.Length ? Row(items[i], items[++i]) : items[i]);
        foreach (var e in entries)
        {
            if (e is FrameworkElement f)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                // Keeps left and right margins and raises top and bottom to at least 2: a Combo's
                // (0,0,8,0) becomes (0,2,8,2).
                f.Margin = new Thickness(f.Margin.Left, Math.Max(2, f.Margin.Top), f.Margin.Right, Math.Max(2, f.Margin.Bottom));
            }
            p.Children.Add(e);
        }
        return p;
    }

    public static TextBlock Inline(string text) => new()
    {
        Text = text,
        Foreground = Grey,
        Margin = new Thickness(0, 0, 6, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// IsMoveToPointEnabled makes a click on the track move the thumb straight to that point.
    /// </summary>
    public static Slider Slider(double min, double max, double value, double width = 160) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = value,
        Width = width,
        IsMoveToPointEnabled = true,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 6, 0)
    };

    /// <summary>
    /// The 0 to 1 range means callers report progress as a fraction.
    /// </summary>
    public static ProgressBar Progress() => new()
    {
        Height = 8,
        Minimum = 0,
        Maximum = 1,
        Margin = new Thickness(0, 8, 0, 0),
        Foreground = Accent,
        Background = Field,
        BorderThickness = new Thickness(0)
    };

    /// <summary>A dark combo of named colours (swatch + name each), ending in an entry that opens the colour picker.</summary>
    public static ComboBox ColourCombo(Color selected)
    {
        var c = new ComboBox { MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (name, col) in Colours)
        {
            // The Tag carries the row's colour; ColourOf, SelectColour and the picker start colour
            // all read it from here.
            var p = new StackPanel { Orientation = Orientation.Horizontal, Tag = col };
            p.Children.Add(new Border { Width = 14, Height = 14, Background = new SolidColorBrush(col),
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0) });
            p.Children.Add(new TextBlock { Text = name });
            c.Items.Add(p);
            if (col == selected) c.SelectedItem = p;
        }
        // A colour not in Colours gets a hex row from SelectColour. There is no picker entry yet
        // at this point, so the row is appended.
        if (c.SelectedIndex < 0) SelectColour(c, selected);
        // The picker entry goes in after the colour rows; choosing it puts the
        // previous row back and opens the picker.
        var custom = new TextBlock { Text = "Custom colour…  🎯", Tag = "custom" };
        c.Items.Add(custom);
        // Captured after the initial selection, so the first picker use starts from the
        // preselected colour.
        object? previous = c.SelectedItem;
        c.SelectionChanged += (_, e) =>
        {
            // Every real row chosen becomes the row to restore later.
            if (c.SelectedItem != custom) { previous = c.SelectedItem; return; }
            // The picker starts from the last real row's colour, or white if that row has no Color
            // tag.
            Color start = (previous as FrameworkElement)?.Tag is Color pc ? pc : Colors.White;
            // Setting this raises SelectionChanged again with a real row, which takes the early
            // return, so the combo never rests on the picker entry.
            c.SelectedItem = previous;
            // Opens the picker after this selection change has finished, not inside the handler; a
            // null result from Ask leaves the restored row in place.
            c.Dispatcher.BeginInvoke(new Action(() =>
            {
                var chosen = ColourPickerWindow.Ask(Window.GetWindow(c), start);
                if (chosen != null) SelectColour(c, chosen.Value);
            }));
        };
        return c;
    }

    /// <summary>
    /// Black when nothing is selected or the selected item carries no Color tag.
    /// </summary>
    public static Color ColourOf(ComboBox c) =>
        (c.SelectedItem as FrameworkElement)?.Tag is Color col ? col : Colors.Black;

    /// <summary>
    /// Select a colour in a <see cref="ColourCombo"/>: the named row holding
    /// it, else a new row inserted just above the picker entry.
    /// </summary>
    public static void SelectColour(ComboBox combo, Color c)
    {
        // Hex rows added earlier are matched too, so picking the same custom colour twice reuses
        // its row instead of adding a duplicate.
        foreach (var item in combo.Items.OfType<FrameworkElement>())
            if (item.Tag is Color k && k == c) { combo.SelectedItem = item; return; }
        var p = new StackPanel { Orientation = Orientation.Horizontal, Tag = c };
        p.Children.Add(new Border { Width = 14, Height = 14, Background = new SolidColorBrush(c),
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0) });
        // The new row is labelled with its hex value.
        p.Children.Add(new TextBlock { Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}" });
        // Inserts before the picker entry when it is last, as it is once ColourCombo has finished;
        // during construction there is none yet, so the row goes at the end.
        int at = combo.Items.Count > 0 && combo.Items[combo.Items.Count - 1] is FrameworkElement f
                 && f.Tag is string s && s == "custom"
            ? combo.Items.Count - 1 : combo.Items.Count;
        combo.Items.Insert(at, p);
        combo.SelectedItem = p;
    }

    public static void OpenFile(string path)
    {
        // UseShellExecute lets the shell choose the program for the file's type instead of
        // starting the path as an executable.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { /* no associated program — nothing useful to do */ }
    }

    /// <summary>The named colours offered by <see cref="ColourCombo"/>.</summary>
    public static readonly (string Name, Color Col)[] Colours =
    {
        ("Black", Colors.Black), ("White", Colors.White), ("Dark grey", Color.FromRgb(0x22, 0x22, 0x22)),
        ("Light grey", Color.FromRgb(0xEE, 0xEE, 0xEE)), ("Cream", Color.FromRgb(0xF7, 0xF1, 0xE3)),
        ("Navy", Color.FromRgb(0x1B, 0x26, 0x3B)), ("Blue", Color.FromRgb(0x3A, 0x8D, 0xDE)), ("Pink", Color.FromRgb(0xF4, 0xC2, 0xC2)),
        ("Green", Color.FromRgb(0x2E, 0x5E, 0x3E)), ("Gold", Color.FromRgb(0xD4, 0xAF, 0x37)), ("Red", Color.FromRgb(0xD3, 0x2F, 0x2F)),
        ("Orange", Color.FromRgb(0xF2, 0x8C, 0x28)), ("Yellow", Color.FromRgb(0xF7, 0xD3, 0x3C)),
        ("Purple", Color.FromRgb(0x7E, 0x57, 0xC2)), ("Teal", Color.FromRgb(0x26, 0xA6, 0x9A)),
        ("Brown", Color.FromRgb(0x6D, 0x4C, 0x41)), ("Sky", Color.FromRgb(0x9F, 0xD3, 0xF2)),
        ("Rose", Color.FromRgb(0xE0, 0x3E, 0x5A))
    };
}
