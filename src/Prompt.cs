/*
 * A small modal window that asks for one line of text: a message, a text box seeded with a
 * starting value (selected, so typing replaces it) and OK/Cancel. Enter accepts and Esc cancels
 * through the buttons' IsDefault and IsCancel. Show hands back the text as typed, or null when the
 * window was cancelled or closed.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVex;

/// <summary>Asks the user for one line of text, in the dark tool-window look.</summary>
static class Prompt
{
    /// <summary>
    /// Shows the question over <paramref name="owner"/> and waits; the typed text, or null on
    /// Cancel, Esc or closing the window.
    /// </summary>
    public static string? Show(Window owner, string title, string message, string seed)
    {
        var w = new Window { Owner = owner, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height };
        ToolUi.SetUp(w, owner, title, 420, 170);
        w.ShowInTaskbar = false;
        var box = new TextBox
        {
            Text = seed,
            Background = ToolUi.Field,
            Foreground = ToolUi.Text,
            BorderBrush = ToolUi.Line,
            CaretBrush = ToolUi.Text,
            Padding = new Thickness(4, 3, 4, 3),
            Margin = new Thickness(0, 8, 0, 12)
        };
        var ok = ToolUi.Button("OK", () => w.DialogResult = true, primary: true);
        ok.IsDefault = true;
        // IsCancel alone closes the dialog with a false result, on a click as on Esc.
        var cancel = ToolUi.Button("Cancel", () => { });
        cancel.IsCancel = true;
        var buttons = ToolUi.Row(ok, cancel);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(new TextBlock { Text = message, Foreground = ToolUi.Text, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(box);
        root.Children.Add(buttons);
        w.Content = root;
        // Focus and select once shown, so the seed is replaced by whatever is typed first.
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return w.ShowDialog() == true ? box.Text : null;
    }
}
