/*
 * Builds the small WPF elements tool panes are made of: uppercase grey headings, wrapped grey
 * hints, labelled rows, equal-width button rows and two-column pairs. Each helper makes a fresh
 * container, adds the given elements and overwrites their width, margin or alignment, so those
 * settings from the caller do not survive. The elements passed in must not already have a parent.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalvaVex;

/// <summary>Small helpers for building edit tool panes.</summary>
static class Pane
{
    /// <summary>
    /// Fixed label width, so controls in stacked rows all start at the same x position.
    /// </summary>
    const double LabelWidth = 72;

    public static TextBlock Head(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        Foreground = EditJobPanel.Grey,
        FontWeight = FontWeights.SemiBold,
        FontSize = 11,
        Margin = new Thickness(0, 12, 0, 4),
    };

    /// <summary>Grey wrapped helper text.</summary>
    public static TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = EditJobPanel.Grey,
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 4),
    };

    /// <summary>A labelled row: a fixed-width label, the control stretched over the rest, and any
    /// <paramref name="after"/> elements docked at the right.</summary>
    public static DockPanel Line(string label, FrameworkElement control, params FrameworkElement[] after)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        row.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = EditJobPanel.Grey,
            Width = LabelWidth,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Right-docked children fill inward from the edge in the order they are added, so
        // reversing keeps the given order: with after = [A, B], B goes to the far right and A sits
        // left of it.
        foreach (var a in Enumerable.Reverse(after))
        {
            DockPanel.SetDock(a, Dock.Right);
            a.VerticalAlignment = VerticalAlignment.Center;
            a.Margin = new Thickness(6, 0, 0, 0);
            row.Children.Add(a);
        }
        // Added last, the control takes the space left between the label and the extras, since
        // DockPanel fills its last child by default; NaN clears any fixed width that would stop it
        // stretching.
        control.Width = double.NaN;
        control.MinWidth = 0;
        control.Margin = new Thickness(0);
        control.HorizontalAlignment = HorizontalAlignment.Stretch;
        control.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(control);
        return row;
    }

    /// <summary>Equal-width buttons across a row.</summary>
    public static Grid Buttons(params FrameworkElement[] buttons)
    {
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        for (int i = 0; i < buttons.Length; i++)
        {
            // Star-sized by default, so n buttons each get 1/n of the row.
            row.ColumnDefinitions.Add(new ColumnDefinition());
            if (buttons[i] is Control c)
                c.Padding = new Thickness(4, 5, 4, 5);
            // Only gaps between buttons get a margin, so the first sits flush with the row edge.
            buttons[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0);
            buttons[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(buttons[i], i);
            row.Children.Add(buttons[i]);
        }
        return row;
    }

    /// <summary>Two controls side by side, equal width, with a gap.</summary>
    public static Grid Pair(FrameworkElement left, FrameworkElement right)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(right, 2);
        g.Children.Add(left);
        g.Children.Add(right);
        return g;
    }
}
