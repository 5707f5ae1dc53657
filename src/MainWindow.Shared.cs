/*
 * Holds the main window's shared brushes, media extension sets and layout cycle, plus small
 * helpers around them. A tool button checks its tool against the current selection each time it is
 * clicked. A window message hook turns three registered hotkeys into recording actions. A path
 * test decides what the library can open, and two builders wrap settings options in one shape,
 * with toggles stored as "1" or "". The GIF maker entry point turns an edit target into a start
 * and an optional end.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Xps;
using Vortice.MediaFoundation;
using Whisper.net;
using Whisper.net.Ggml;

namespace CalvaVex;

public partial class MainWindow : Window
{
    private static readonly Brush FavoriteBrush = new SolidColorBrush(Color.FromRgb(255, 200, 61));
    private static readonly Brush TileOn = new SolidColorBrush(Color.FromRgb(45, 90, 135));
    private static readonly Brush TileOff = Theme.Raised;
    private static readonly Brush RatedBrush = new SolidColorBrush(Color.FromRgb(255, 200, 61));
    private static readonly Brush TagBrush = new SolidColorBrush(Color.FromRgb(127, 200, 255));

    /// <summary>Stop-after choices in minutes (0 = off).</summary>
    private static readonly int[] StopAfterChoices = { 0, 1, 5, 10, 15, 30, 60, 120 };

    private static readonly Brush PanelLabelBrush = Theme.SubText;
    private static readonly Brush PanelTextBrush = Theme.Text;
    private static readonly Brush SnapshotBrush = new SolidColorBrush(Color.FromRgb(95, 200, 184));

    /// <summary>
    /// Public so other classes can test extensions. OrdinalIgnoreCase makes ".MKV" and ".mkv" the
    /// same entry, and the leading dot matches what Path.GetExtension returns.
    /// </summary>
    public static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".webm",
        ".mpg", ".mpeg", ".ts", ".m2ts", ".3gp", ".asf"
    };

    public static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".gif",
        ".tif", ".tiff", ".webp", ".heic", ".heif", ".ico"
    };

    private static readonly Brush PlayingBrush = new SolidColorBrush(Color.FromRgb(108, 203, 95));
    private static readonly Brush NowPlayingBrush = new SolidColorBrush(Color.FromRgb(78, 201, 176));
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly Brush FolderBrush = new SolidColorBrush(Color.FromRgb(220, 182, 122));
    private static readonly Brush VideoBrush = new SolidColorBrush(Color.FromRgb(117, 190, 255));
    private static readonly Brush ListBrush = new SolidColorBrush(Color.FromRgb(177, 128, 215)); // purple
    private static readonly Brush DimBrush = new SolidColorBrush(Color.FromRgb(128, 128, 128));
    /// <summary>"Auto-arrange" cycles through these in order.</summary>
    private static readonly LayoutKind[] LayoutOrder = new[]
    {
        LayoutKind.AutoTile, LayoutKind.Columns2, LayoutKind.Columns3, LayoutKind.Columns4,
        LayoutKind.Feature, LayoutKind.FilmstripBottom, LayoutKind.FilmstripRight,
        LayoutKind.Cascade
    };

    /// <summary>Shown for the recently-played list.</summary>
    private static readonly int[] RecentChoices = { 3, 5, 10, 15, 20, 30 };

    /// <summary>Open the GIF maker on a target; its A-B loop, when one is set, gives the clip.</summary>
    private void OpenGifMakerFor(MainWindow.EditTarget t)
    {
        string? path = t?.Path;
        // The clip starts at the start of the panel's A-B loop when there is one, otherwise at the
        // target's At position, or zero. With a loop from 00:10 to 00:25 the maker gets 10 s and
        // 25 s; without a loop the end stays null.
        TimeSpan start = (t?.Panel?.AbLoopRange)?.Item1 is { } r ? r : t?.At ?? TimeSpan.Zero;
        TimeSpan? end = (t?.Panel?.AbLoopRange)?.Item2;
        OpenGifMaker(path, start, end);
    }
    /// <summary>Append a tool button to a panel.</summary>
    private void AddToolButton(Panel root, MainWindow.EditTool tool)
    {
        // The check runs at click time against whatever target is selected then, not when the
        // button was built; a non-null WhyNot result means the tool can't run and the click does
        // nothing.
        Button button = SmallButton(tool.Text, () =>
        {
            if (WhyNot(tool, SelectedTarget) == null)
            {
                tool.Open(SelectedTarget);
            }
        });
        // A fixed 22-pixel icon column keeps labels lined up across all tool buttons, whatever the
        // icon width; a narrow label is cut off with an ellipsis.
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        TextBlock icon = new() { Text = tool.Icon, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        TextBlock label = new() { Text = tool.Text, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(label, 1);
        grid.Children.Add(icon);
        grid.Children.Add(label);
        button.Content = grid;
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.Padding = new Thickness(6, 4, 8, 4);
        button.Margin = new Thickness(0, 0, 0, 3);
        button.ToolTip = tool.Tip;
        // Keeps the tooltip showing even while the button is disabled.
        ToolTipService.SetShowOnDisabled(button, true);
        // Each button is kept together with the tool it runs.
        _toolButtons.Add((button, tool));
        root.Children.Add(button);
    }
    private const int WM_HOTKEY = 0x0312;

    /// <summary>Window message hook: acts on the stop, pause and snapshot hotkeys of a recording.</summary>
    private nint HotkeyHook(nint h, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only WM_HOTKEY messages carrying one of the three ids are marked handled; every other
        // message passes on untouched. The stop hotkey keeps the recording (the default, not
        // discard) and shows the saved dialog.
        if (msg == WM_HOTKEY && wParam.ToInt32() == StopHotkeyId)
        {
            StopRecordingAsync(showResult: true);
            handled = true;
        }
        else if (msg == WM_HOTKEY && wParam.ToInt32() == PauseHotkeyId)
        {
            TogglePauseRecording();
            handled = true;
        }
        else if (msg == WM_HOTKEY && wParam.ToInt32() == SnapHotkeyId)
        {
            SnapshotRecording();
            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>True for a path without an extension, a media file or a folder.</summary>
    internal static bool IsOpenablePath(string path)
    {
        // Null or empty is rejected before GetExtension. A path without an extension passes even
        // if nothing exists there, so "C:\Videos\Clips" is accepted; Directory.Exists then lets in
        // folders whose names contain a dot.
        if (string.IsNullOrEmpty(path))
            return false;
        return Path.GetExtension(path).Length == 0 || IsMediaFile(path) || Directory.Exists(path);
    }

    /// <summary>A settings option picked from a list of choices.</summary>
    internal static SettingsWindow.Option Choice(string group, string title, string help,
        (string, string)[] choices, string now, Action<string> set)
        => new(group, title, help, choices, now, set);

    /// <summary>An on/off settings option, stored as "1" or "".</summary>
    internal static SettingsWindow.Option Toggle(string group, string title, string help,
        bool now, Action<bool> set)
        => new(group, title, help, null, now ? "1" : "", v => set(v == "1"));

    /// <summary>Shows just the file name of a path.</summary>
    private sealed class FileNameConverter : IValueConverter
    {
        /// <summary>
        /// Values that are not strings become "", so the cell shows nothing; "D:\a\b.mp4" shows as
        /// "b.mp4".
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => Path.GetFileName(value as string ?? "");
        /// <summary>
        /// One-way display only, so converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

}
