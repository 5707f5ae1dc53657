/*
 * Ctrl+O: the file browser over the library's folders, and then whatever was chosen in it — the
 * files, or one whole folder — opened as OpenFiles opens anything.
 */
using System.Windows;

namespace CalvaVex;

public partial class MainWindow : Window
{
    /// <summary>Opens the files or the folder chosen in the browser; cancelling opens nothing.</summary>
    private void ShowOpenFileDialog()
    {
        var browser = new VideoBrowserWindow(this, _data, _data.Folders);
        var chosen = browser.ShowDialog() == true;
        // The browser writes its size, view and folder into _data as it closes.
        SaveData();
        if (chosen) OpenFiles(browser.ChosenFolder is { } folder ? [folder] : browser.Chosen);
    }
}
