/*
 * The licence window, shown modally from the Options menu and by Licensed when a paid tool is asked
 * for after the trial. It says what the licence state is, names the tool that was asked for, opens
 * the product page to buy, and takes a key through MainWindow.SetLicenseKey, saying so when the
 * key is not accepted. The state shown is read again after each key, so an accepted one shows at
 * once.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVex;

/// <summary>The licence and trial state, buying, and entering a key.</summary>
internal sealed class LicenseWindow : Window
{
    private readonly MainWindow _owner;
    private readonly TextBlock _state;
    private readonly TextBlock _status;
    private readonly TextBox _key;

    /// <summary>what names the tool asked for when the trial is over, or null from the menu.</summary>
    public LicenseWindow(MainWindow owner, string? what = null)
    {
        _owner = owner;
        Owner = owner;
        ToolUi.SetUp(this, owner, "calvaVex licence", 520, 340);

        var panel = new StackPanel { Margin = new Thickness(20) };
        if (what != null && !owner.LicenseState.Everything)
            panel.Children.Add(ToolUi.Label("“" + what + "” needs a licence.", true));
        _state = ToolUi.Label("", true);
        panel.Children.Add(_state);

        panel.Children.Add(ToolUi.Label("Your licence key:"));
        _key = new TextBox
        {
            Width = 320, Background = ToolUi.Field, Foreground = ToolUi.Text, BorderBrush = ToolUi.Line,
            CaretBrush = ToolUi.Text, Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(0, 0, 6, 0)
        };
        panel.Children.Add(ToolUi.Row(_key, ToolUi.Button("Use this key", UseKey, true)));
        _status = ToolUi.Label("");
        panel.Children.Add(_status);

        var foot = ToolUi.Row(ToolUi.Button("Buy calvaVex…", () => ToolUi.OpenFile(UpdateCheck.WebPage)), ToolUi.Button("Close", Close));
        foot.HorizontalAlignment = HorizontalAlignment.Right;
        foot.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(foot);
        Content = panel;
        ShowState();
    }

    /// <summary>A licence state in words, as this window and the About window show it.</summary>
    internal static string Describe(License.State state) => state.Kind switch
    {
        License.Kind.Licensed => "Licensed — thank you.",
        License.Kind.Trial => "Free trial: " + (state.DaysLeft == 1 ? "1 day" : $"{state.DaysLeft} days") + " left, with everything open until then.",
        License.Kind.None => "Everything is open in this copy.",
        _ => "The free trial has ended. Printing, editing, converting, creating and recording need a licence.",
    };

    private void ShowState() => _state.Text = Describe(_owner.LicenseState);

    private void UseKey()
    {
        // SetLicenseKey keeps only a key License.Read accepts.
        _owner.SetLicenseKey(_key.Text);
        ShowState();
        _status.Text = License.Read(_key.Text) != null
            ? "The key is accepted." : "That key isn't accepted — check it and try again.";
    }
}
