/*
 * Lists every keyboard command by group, each with a button showing its current key, and lets the
 * user rebind them one at a time. Bindings live in AppData.KeyBindings as overrides keyed by
 * command Id; a missing entry means the command's default key. Fill rebuilds all rows through
 * RowFor. A button click calls StartCapture, which arms the preview key handler Capture, and
 * Capture then writes or removes the override, saves through MainWindow.SaveSettings and rebuilds.
 * The _waiting and _waitingButton pair is the only capture state, so only one key can be pending
 * at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Key = System.Windows.Input.Key;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace CalvaVex;

/// <summary>
///     Keyboard shortcuts, and where you change any of them: click a key, press the new one. Every change is saved
///     straight away.
/// </summary>
internal sealed class KeysWindow : Window
{
    private readonly MainWindow _main;
    private readonly AppData _data;
    private readonly StackPanel _rows;
    private readonly TextBlock _status;
    private readonly TextBox _filter;

    // The command whose key is being changed, and the button showing it.
    private KeyCommands.Command? _waiting;
    private Button? _waitingButton;

    public KeysWindow(MainWindow main, AppData data)
    {
        _main = main;
        _data = data;
        ToolUi.SetUp(this, main, "Keyboard shortcuts", 720, 820);

        // The top and bottom bars dock first, and the scrolling list, added last, fills the space
        // between them.
        var root = new DockPanel { Margin = new Thickness(16) };

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        _filter = new TextBox
        {
            Width = 220,
            Background = ToolUi.Field,
            Foreground = ToolUi.Text,
            BorderBrush = ToolUi.Line,
            CaretBrush = ToolUi.Text,
            Padding = new Thickness(4, 2, 4, 2)
        };
        // Docked right, so the filter stays at the right end while the instructions take the rest
        // of the bar.
        var findRow = ToolUi.Row(ToolUi.Inline("Find"), _filter);
        DockPanel.SetDock(findRow, Dock.Right);
        top.Children.Add(findRow);
        top.Children.Add(new TextBlock
        {
            Text = "Click a key to change it, then press the new key (Esc cancels, Backspace puts back the usual one).",
            Foreground = ToolUi.Grey,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var foot = ToolUi.Row(
            ToolUi.Button("Put all back to the usual keys", () =>
            {
                // Clearing every override returns all commands to their defaults, because a
                // command with no entry uses its default.
                _data.KeyBindings.Clear();
                _main.SaveSettings();
                Fill();
                _status.Text = "All keys are back to the usual ones.";
            }, false),
            ToolUi.Button("Copy the list", () =>
            {
                // If the clipboard throws, the error is caught and the status text is left as it
                // was.
                try { Clipboard.SetText(AsText()); _status.Text = "Copied — paste it anywhere (or print it)."; } catch { }
            }, false),
            ToolUi.Button("Close", Close, false));
        // The footer handlers above use _status, which is created only here. They run on click,
        // after the constructor has finished.
        _status = new TextBlock
        {
            Foreground = ToolUi.Grey,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var bottom = new StackPanel();
        bottom.Children.Add(_status);
        bottom.Children.Add(foot);
        foot.HorizontalAlignment = HorizontalAlignment.Right;
        foot.Margin = new Thickness(0, 8, 0, 0);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        _rows = new StackPanel();
        var scroll = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);

        Content = root;

        // Each keystroke in the filter rebuilds the whole list.
        _filter.TextChanged += (_, _) => Fill();

        // While a key is being changed, every key press is that answer.
        PreviewKeyDown += Capture;

        Fill();
    }

    private void Fill()
    {
        _rows.Children.Clear();

        // The filter is trimmed and matched, ignoring case, against the command name or the key
        // text as shown, so typing a key finds the commands bound to it. A group with no match
        // loses its heading too.
        var filter = _filter.Text.Trim();
        foreach (var group in KeyCommands.All.GroupBy(c => c.Group))
        {
            var shown = group.Where(c => filter.Length == 0
                                         || c.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                                         || KeyCommands.Show(KeyCommands.Current(c, _data.KeyBindings)).Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            ).ToList();
            if (shown.Count == 0) continue;

            _rows.Children.Add(ToolUi.Label(group.Key, true));
            foreach (var c in shown) _rows.Children.Add(RowFor(c));
        }
    }

    private UIElement RowFor(KeyCommands.Command c)
    {
        var current = KeyCommands.Current(c, _data.KeyBindings);
        // An entry exists only when the key differs from the default, because Capture removes
        // entries that equal it.
        var changed = _data.KeyBindings.ContainsKey(c.Id);

        var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };

        var keyButton = new Button
        {
            Content = KeyCommands.Show(current),
            MinWidth = 150,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(8, 2, 8, 2),
            Style = (Style)Application.Current.FindResource("DialogButton"),
            FontWeight = changed ? FontWeights.SemiBold : FontWeights.Normal,
            ToolTip = changed ? "Your key (usually " + KeyCommands.Show(c.Default) + ") — click to change" : "Click to change"
        };
        if (changed) keyButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(127, 200, 255));
        // The click passes this row's button so StartCapture can change its text while it waits.
        keyButton.Click += (_, _) => StartCapture(c, keyButton);
        DockPanel.SetDock(keyButton, Dock.Right);
        row.Children.Add(keyButton);

        var name = new TextBlock { Text = c.Name, Foreground = ToolUi.Text, VerticalAlignment = VerticalAlignment.Center };
        // Only the first clashing command is named.
        var clash = KeyCommands.Clashes(c, current, _data.KeyBindings).ToList();
        if (clash.Count > 0)
        {
            name.Text += "   ⚠ same key as “" + clash[0].Name + "”";
            name.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 160, 74));
        }
        row.Children.Add(name);

        return row;
    }

    // Change the key of c: the next key press is it. The button shows what is being waited for until then.
    private void StartCapture(KeyCommands.Command c, Button b)
    {
        // Starting a new capture while one is pending puts the old button back to its current key,
        // so only one button shows the prompt.
        if (_waitingButton != null && _waiting != null)
            _waitingButton.Content = KeyCommands.Show(KeyCommands.Current(_waiting, _data.KeyBindings));

        _waiting = c;
        _waitingButton = b;
        b.Content = "Press a key…";
        _status.Text = "Press the new key for “" + c.Name + "”.";
    }

    private void Capture(object sender, KeyEventArgs e)
    {
        var c = _waiting;
        // With nothing pending, the key press is left alone and goes on as usual.
        if (c == null) return;

        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Keys held on their own are just preparing for the real one.
        if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin) return;

        // Marking the press handled stops it from going on as an ordinary key press. The pending
        // state is cleared before any branch, so every outcome ends the capture.
        e.Handled = true;
        _waiting = null;
        _waitingButton = null;

        if (key == Key.Escape)
        {
            _status.Text = "";
            // Nothing changed; the rebuild puts the waiting button's text back.
            Fill();
            return;
        }

        if (key == Key.Back)
        {
            _data.KeyBindings.Remove(c.Id); // back to the usual key
            _status.Text = "“" + c.Name + "” is back to " + KeyCommands.Show(c.Default) + ".";
        }
        else
        {
            // Records the key together with whichever modifiers are held at this moment.
            var text = KeyCommands.Format(key, Keyboard.Modifiers);
            if (string.Equals(text, c.Default, StringComparison.OrdinalIgnoreCase))
                _data.KeyBindings.Remove(c.Id); // the usual key again: forget the choice
            else
                _data.KeyBindings[c.Id] = text;

            // Checked after the update so the new key is seen. A clashing key is still stored,
            // with only a warning shown.
            var other = KeyCommands.Clashes(c, text, _data.KeyBindings).ToList();
            _status.Text = "“" + c.Name + "” is now " + KeyCommands.Show(text) + "."
                             + (other.Count == 0 ? "" : "  ⚠ “" + other[0].Name + "” uses that key too — change one of them.");
        }

        // Saving and rebuilding follow both Backspace and a new key, so the list shows the new
        // binding, its highlight and any clash.
        _main.SaveSettings();
        Fill();
    }

    private string AsText()
    {
        // Lists every command whatever the filter says, with each key padded to 22 characters so
        // the names line up.
        var b = new System.Text.StringBuilder("calvaVex keyboard shortcuts\n");
        foreach (var group in KeyCommands.All.GroupBy(c => c.Group))
        {
            b.Append('\n').Append(group.Key).Append('\n');
            foreach (var c in group) b.Append($"  {KeyCommands.Show(KeyCommands.Current(c, _data.KeyBindings)),-22} {c.Name}\n");
        }

        return b.ToString();
    }
}
