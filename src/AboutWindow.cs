/*
 * The About window: the program's name, its version and what the licence says now. It is owned by
 * the main window, which is how ShowAbout finds an open one and brings it forward instead of
 * opening a second.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVex;

/// <summary>Name, version and licence state.</summary>
internal sealed class AboutWindow : Window
{
    public AboutWindow(MainWindow owner)
    {
        Owner = owner;
        ToolUi.SetUp(this, owner, "About calvaVex", 420, 300);
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "calvaVex", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = ToolUi.Text });
        panel.Children.Add(ToolUi.Label("Version " + UpdateCheck.Current.ToString(3)));
        panel.Children.Add(ToolUi.Label(LicenseWindow.Describe(owner.LicenseState), true));

        var foot = ToolUi.Row(ToolUi.Button("Close", Close, true));
        foot.Margin = new Thickness(0, 20, 0, 0);
        foot.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(foot);
        Content = panel;
    }
}
