/*
 * Builds the shared frame of the picture sheets: a media list on the left, a dark-framed preview
 * above a scrolling settings panel, and a footer with a progress bar, status line and buttons. Any
 * change from the list or a watched control restarts a 250 ms timer, and the subclass's Redraw
 * runs only when it fires, so a burst of edits costs one redraw. Subclasses fill Settings, pass
 * their controls to Watch, and implement Redraw and Save. AskSave supplies a path in the
 * remembered folder, and Saved records the result that the Open it and Show in folder buttons act
 * on.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CalvaVex
{
    /// <summary>
    /// The common frame of the picture-making sheets. It holds the media list, a preview that is redrawn
    /// shortly after a setting changes, the settings panel, a status line and saving to a free name
    /// in the folder last picked.
    /// </summary>
    internal abstract class SheetWindowBase : Window
    {
        protected readonly MainWindow Main;
        protected readonly AppData Data;
        protected readonly StackPanel Settings = new();
        protected readonly Image Preview = new() { Stretch = System.Windows.Media.Stretch.Uniform };
        protected readonly MediaList List;
        protected readonly TextBlock Status = new() { Foreground = ToolUi.Grey, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        protected readonly ProgressBar Bar = ToolUi.Progress();
        protected readonly Button SaveButton;
        /// <summary>
        /// Set only by Saved; while it is null the Open it and Show in folder buttons do nothing.
        /// </summary>
        protected string? LastOutput;
        /// <summary>
        /// Debounce timer shared by list changes and setting changes; Changed restarts it and its
        /// Tick calls Redraw.
        /// </summary>
        private readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(250) };

        protected SheetWindowBase(MainWindow main, AppData data, string title, Func<string, bool> accept, string what)
        {
            Main = main;
            Data = data;
            ToolUi.SetUp(this, main, title, 1180, 800);

            // The list's source is every path in the main window's open files that passes accept,
            // filtered again each time the lambda is called.
            List = new MediaList(this, accept, () => main.OpenFilePathsAll.Where(accept), what, wide: true) { Width = 340, Margin = new Thickness(0, 0, 14, 0) };
            // List edits go through the same debounce as setting edits, so both trigger a preview
            // redraw.
            List.Changed += Changed;
            DockPanel.SetDock(List, Dock.Left);

            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.Children.Add(new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 26, 26)), BorderBrush = ToolUi.Line, BorderThickness = new Thickness(1), Padding = new Thickness(6), Child = Preview });
            var scroll = new ScrollViewer { Content = Settings, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 330, Margin = new Thickness(0, 8, 0, 0) };
            Grid.SetRow(scroll, 1);
            layout.Children.Add(scroll);

            var foot = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            foot.Children.Add(Bar);
            // Hidden at first and shown only if a subclass makes it visible.
            Bar.Visibility = Visibility.Collapsed;
            foot.Children.Add(Status);
            SaveButton = ToolUi.Button("Save…", Save, primary: true);
            var buttons = ToolUi.Row(SaveButton,
                ToolUi.Button("Open it", () => { if (LastOutput != null && File.Exists(LastOutput)) main.OpenFiles([LastOutput]); }),
                ToolUi.Button("Show in folder", () => { if (LastOutput != null) main.ShowInFolder(LastOutput); }),
                ToolUi.Button("Close", Close));
            buttons.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            buttons.Margin = new Thickness(0, 8, 0, 0);
            foot.Children.Add(buttons);
            DockPanel.SetDock(foot, Dock.Bottom);

            // The foot and list are added before layout, so with DockPanel's default last-child
            // fill the layout takes all remaining space.
            var root = new DockPanel { Margin = new Thickness(14) };
            root.Children.Add(foot);
            root.Children.Add(List);
            root.Children.Add(layout);
            Content = root;

            // Tick stops the timer before redrawing, so Redraw runs once per burst rather than
            // every 250 ms.
            _redraw.Tick += (_, _) => { _redraw.Stop(); Redraw(); };
        }

        /// <summary>
        /// Stop then Start restarts the interval: edits at 0, 100 and 200 ms give a single Redraw
        /// near 450 ms.
        /// </summary>
        protected void Changed() { _redraw.Stop(); _redraw.Start(); }
        protected abstract void Redraw();

        /// <summary>Hang Changed off a control's every way of being changed</summary>
        protected void Watch(params Control[] controls)
        {
            foreach (var c in controls)
            {
                // Controls of other types are ignored; a CheckBox is watched through Click, so
                // setting IsChecked from code doesn't trigger a redraw.
                switch (c)
                {
                    case ComboBox cb: cb.SelectionChanged += (_, _) => Changed(); break;
                    case TextBox tb: tb.TextChanged += (_, _) => Changed(); break;
                    case CheckBox ch: ch.Click += (_, _) => Changed(); break;
                    case Slider sl: sl.ValueChanged += (_, _) => Changed(); break;
                }
            }
        }

        protected static string DefaultFolder => Folders.MadePictures;

        protected string? AskSave(string name)
        {
            // Uses DefaultFolder when no folder is remembered, and creates the folder so the
            // dialog can open in it.
            var folder = string.IsNullOrWhiteSpace(Data.CreateFolder) ? DefaultFolder : Data.CreateFolder!;
            try { Directory.CreateDirectory(folder); } catch { }
            var dialog = new SaveFileDialog
            {
                Title = "Save as",
                Filter = "JPEG picture|*.jpg|PNG picture|*.png",
                InitialDirectory = folder,
                AddExtension = true,
                DefaultExt = ".jpg",
                FileName = Path.GetFileName(Editing.ImageTools.FreeName(folder, MainWindow.SafeFileName(name), ".jpg")),
            };
            // Cancelling returns null and leaves the remembered folder unchanged.
            if (dialog.ShowDialog(this) != true) return null;
            // The chosen file's folder becomes the starting folder for the next save.
            Data.CreateFolder = Path.GetDirectoryName(dialog.FileName);
            return dialog.FileName;
        }

        protected void Saved(string path)
        {
            LastOutput = path;
            // The size is read from disk, so path must exist; for example 153600 bytes shows as
            // 150 KB.
            Status.Text = $"Saved {Path.GetFileName(path)} ({new FileInfo(path).Length / 1024.0:0} KB).";
        }

        protected abstract void Save();
    }
}
