/*
 * The window a video moves into when it leaves the canvas: it only holds the panel, and the main
 * window hooks its moves, sizes, keys and closing.
 */
using System.Windows;
using System.Windows.Media;

namespace CalvaVex;

/// <summary>A window of its own for one video or picture.</summary>
internal sealed class PopOutWindow : Window
{
    public PopOutWindow(VideoPanel panel, ImageSource? icon)
    {
        Title = MainWindow.DisplayName(panel.FilePath) + " — calvaVex";
        if (icon != null) Icon = icon;
        Background = Brushes.Black;
        Content = panel;
    }
}
