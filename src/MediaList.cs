/*
 * Keeps an ordered collection of media file paths and shows it as a list with a button bar on top
 * and a count line below. Paths from the file dialog, the folder dialog, the open-panels callback
 * and file drops all go through AddPaths, which filters, skips duplicates and appends items. The
 * size and length details and the thumbnails are filled in later by a background thread. Every
 * change to the list or its selection raises Changed, and UpdateCount keeps the count line in step
 * whenever items are added or removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalvaVex.Editing;

namespace CalvaVex;

/// <summary>A small list of pictures or videos with a thumbnail, what they are and a few
/// add/remove/reorder buttons.</summary>
internal sealed class MediaList : DockPanel
{
    /// <summary>
    /// The filter for single files and for the contents of added folders alike.
    /// </summary>
    private readonly Func<string, bool> _accept;
    private readonly bool _allowFolders;

    /// <summary>The current picture or video paths, in order.</summary>
    public ObservableCollection<MediaItem> Items { get; } = new();
    public ListBox List { get; }
    /// <summary>Raised when the list or its selection changes.</summary>
    public event Action? Changed;
    /// <summary>
    /// Sits at the bottom of the panel and is rewritten by UpdateCount.
    /// </summary>
    private readonly TextBlock _count = new() { Foreground = ToolUi.Grey, Margin = new Thickness(0, 6, 0, 0) };

    /// <summary>
    /// If what is exactly "pictures", the dialog offers only image extensions; any other value
    /// offers videos plus pictures. When reorder is false, there is no drag reordering, arrow
    /// buttons or sorting. withLength says the rows can be given a length of their own, allowFolders
    /// false takes whole folders nowhere, wide shows bigger thumbnails and canOrganize adds moving the
    /// selected files to another folder.
    /// </summary>
    public MediaList(Window owner, Func<string, bool> accept, Func<IEnumerable<string>>? openPanels, string what = "pictures", bool reorder = true,
        bool withLength = false, bool allowFolders = true, bool wide = false, bool canOrganize = false)
    {
        _allowFolders = allowFolders;
        _accept = accept;
        List = new ListBox
        {
            ItemsSource = Items, SelectionMode = SelectionMode.Extended,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), BorderBrush = ToolUi.Line, Foreground = ToolUi.Text,
            AllowDrop = true, ItemTemplate = Template(wide)
        };
        // With the horizontal scroll bar off, rows are held to the list's width, so long names are
        // cut with an ellipsis.
        ScrollViewer.SetHorizontalScrollBarVisibility(List, ScrollBarVisibility.Disabled);
        // Only file drops show the copy cursor; other drag data is refused.
        List.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        List.Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddPaths(paths); };
        List.KeyDown += (_, e) => { if (e.Key == Key.Delete) RemoveSelected(); };
        List.SelectionChanged += (_, _) => Changed?.Invoke();

        var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        buttons.Children.Add(EditJobPanel.Small($"Add {what}…", () =>
        {
            // Each extension gets a leading asterisk, and they are joined with semicolons into one
            // filter pattern.
            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = $"Add {what}",
                Filter = what == "pictures"
                    ? $"Pictures|{string.Join(";", MainWindow.ImageExtensions.Select(x => "*" + x))}|All files|*.*"
                    : $"Videos and pictures|{string.Join(";", MainWindow.VideoExtensions.Concat(MainWindow.ImageExtensions).Select(x => "*" + x))}|All files|*.*" };
            if (dialog.ShowDialog(owner) == true) AddPaths(dialog.FileNames);
        }));
        if (allowFolders) buttons.Children.Add(EditJobPanel.Small("Add a folder…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = $"Add the {what} in a folder" };
            // The folder itself is passed on, and AddPaths expands it into its files.
            if (dialog.ShowDialog(owner) == true) AddPaths(new[] { dialog.FolderName });
        }));
        if (openPanels != null) buttons.Children.Add(EditJobPanel.Small("The open ones", () => AddPaths(openPanels())));
        if (reorder)
        {
            DragReorder.Attach(List, Items, () => Changed?.Invoke());
            List.ToolTip = "Drag pictures up or down to change the order (select several with Ctrl or Shift to move them together)";
            buttons.Children.Add(EditJobPanel.Small("▲", () => Move(-1)));
            buttons.Children.Add(EditJobPanel.Small("▼", () => Move(1)));
            buttons.Children.Add(EditJobPanel.Small("Sort by name", () => Sort(i => i.Name)));
            buttons.Children.Add(EditJobPanel.Small("By date", () => Sort(i => File.GetLastWriteTime(i.Path).ToString("o"))));
        }
        if (canOrganize) buttons.Children.Add(EditJobPanel.Small("Move to…", () => Organize(owner)));
        if (withLength) List.ToolTip = (List.ToolTip is string tip ? tip + "\n" : "") + "Select some to give them a length of their own";
        buttons.Children.Add(EditJobPanel.Small("Remove", RemoveSelected));
        // Clear updates the count itself, because it doesn't go through RemoveSelected.
        buttons.Children.Add(EditJobPanel.Small("Clear", () => { Items.Clear(); Changed?.Invoke(); UpdateCount(); }));
        foreach (UIElement child in buttons.Children) ((FrameworkElement)child).Margin = new Thickness(0, 0, 4, 4);

        // The buttons and the count are docked before List is added, so the last child, the list,
        // fills the space left between them.
        SetDock(buttons, Dock.Top);
        Children.Add(buttons);
        SetDock(_count, Dock.Bottom);
        Children.Add(_count);
        Children.Add(List);
        UpdateCount();
    }

    /// <summary>
    /// Builds the row layout in code: a 64×44 thumbnail scaled uniformly, then Name, Info and
    /// Status stacked beside it. Thumb and Info stay empty until the worker in AddPaths sets them.
    /// </summary>
    private static DataTemplate Template(bool wide)
    {
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2));
        var image = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        image.SetValue(FrameworkElement.WidthProperty, wide ? 96d : 64d);
        image.SetValue(FrameworkElement.HeightProperty, wide ? 66d : 44d);
        image.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Uniform);
        image.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        image.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding(nameof(MediaItem.Thumb)));
        panel.AppendChild(image);
        var text = new FrameworkElementFactory(typeof(StackPanel));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(MediaItem.Name)));
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.AppendChild(name);
        var info = new FrameworkElementFactory(typeof(TextBlock));
        info.SetBinding(TextBlock.TextProperty, new Binding(nameof(MediaItem.Info)));
        info.SetValue(TextBlock.ForegroundProperty, ToolUi.Grey);
        info.SetValue(TextBlock.FontSizeProperty, 11d);
        text.AppendChild(info);
        var status = new FrameworkElementFactory(typeof(TextBlock));
        status.SetBinding(TextBlock.TextProperty, new Binding(nameof(MediaItem.Status)));
        status.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x7F, 0xC8, 0xFF)));
        status.SetValue(TextBlock.FontSizeProperty, 11d);
        text.AppendChild(status);
        panel.AppendChild(text);
        return new DataTemplate { VisualTree = panel };
    }

    public void AddPaths(IEnumerable<string> paths)
    {
        var files = new List<string>();
        foreach (string path in paths)
        {
            if (Directory.Exists(path) && _allowFolders)
            {
                // Only the folder's top level is read, sorted by file name case-insensitively. If
                // listing fails, that folder adds nothing and the error is swallowed.
                try { files.AddRange(Directory.EnumerateFiles(path).Where(_accept).OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCultureIgnoreCase)); }
                catch { }
            }
            else if (File.Exists(path) && _accept(path)) files.Add(path);
        }
        var added = new List<MediaItem>();
        foreach (string path in files)
        {
            // Paths already in the list are skipped, ignoring case. Because each new item is added
            // at once, repeats within the same batch are skipped too.
            if (Items.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            var item = new MediaItem { Path = path };
            Items.Add(item);
            added.Add(item);
        }
        UpdateCount();
        // Changed is raised even when nothing new was added.
        Changed?.Invoke();
        if (added.Count == 0) return;
        // The dispatcher is captured here so the worker can hand results back to the UI thread.
        var ui = Dispatcher;
        var worker = new System.Threading.Thread(() =>
        {
            foreach (var item in added)
            {
                BitmapSource? thumb = null;
                string info = "";
                try { thumb = VideoBrowserWindow.ShellThumbnail(item.Path, 96); } catch { }
                try
                {
                    if (MainWindow.IsImageFile(item.Path))
                    {
                        var (w, h, rotation) = ImageTools.Probe(item.Path);
                        // A quarter-turned picture shows its sides swapped. For example, 4000 ×
                        // 3000 with rotation 90 reads "3000 × 4000".
                        info = rotation % 180 == 0 ? $"{w} × {h}" : $"{h} × {w}";
                    }
                    else
                    {
                        var v = VideoEditor.Probe(item.Path);
                        info = $"{v.Width} × {v.Height}  ·  {v.Duration:m\\:ss}";
                    }
                }
                catch { info = "can't read it"; }
                // The byte count is shown in mebibytes with at most one decimal: 1,572,864 bytes
                // gives "1.5 MB".
                try { info += $"  ·  {new FileInfo(item.Path).Length / 1024d / 1024d:0.#} MB"; } catch { }
                ui.BeginInvoke(() => { item.Thumb = thumb; item.Info = info; });
            }
        }) { IsBackground = true };
        // Apartment state must be set before Start. The thread is a background thread, so it won't
        // keep the app alive.
        worker.SetApartmentState(System.Threading.ApartmentState.STA);
        worker.Start();
    }

    /// <summary>Picks one in the list.</summary>
    public void Select(string path)
    {
        // A path not in the list does nothing. Otherwise the selection becomes that one item.
        var item = Items.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
        if (item == null) return;
        List.SelectedItem = item;
        List.ScrollIntoView(item);
    }

    /// <summary>
    /// A snapshot list, so later selection changes don't alter what the caller holds.
    /// </summary>
    public IReadOnlyList<MediaItem> Selected => List.SelectedItems.OfType<MediaItem>().ToList();

    /// <summary>
    /// Moves the selected files into a chosen folder. A moved file's row is replaced by one at
    /// its new path carrying the same settings, which are remembered there; a name already taken
    /// there is left where it is.
    /// </summary>
    private void Organize(Window owner)
    {
        var selected = Selected;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Move them to" };
        if (selected.Count == 0 || dialog.ShowDialog(owner) != true) return;
        foreach (var item in selected)
        {
            var target = Path.Combine(dialog.FolderName, item.Name);
            if (File.Exists(target)) { item.Status = "not moved: one of that name is there"; continue; }
            // Through the main window's move, so a panel showing the file lets it go and the library's
            // lists follow it.
            if (((MainWindow)Application.Current.MainWindow).MoveFile(item.Path, target) is { } failed)
            { item.Status = "not moved: " + failed.Message; continue; }
            var moved = new MediaItem { Path = target, Thumb = item.Thumb, Info = item.Info,
                Output = item.Output, FrameCenter = item.FrameCenter, FrameZoom = item.FrameZoom, Crop = item.Crop,
                Turn = item.Turn, Angle = item.Angle, Look = item.Look, Decor = item.Decor, Seconds = item.Seconds };
            Items[Items.IndexOf(item)] = moved;
            // The remembered edits go under the new path; the old one is dropped as the file is gone.
            PictureEditStore.Set(target, PictureEdit.Of(moved));
        }
        PictureEditStore.Save();
        Changed?.Invoke();
    }

    private void RemoveSelected()
    {
        // The selection is copied first, since removing items changes SelectedItems while it is
        // being read.
        foreach (var item in List.SelectedItems.OfType<MediaItem>().ToList()) Items.Remove(item);
        UpdateCount();
        Changed?.Invoke();
    }

    private void Move(int step)
    {
        // Selected items are ordered by their position in the list, not by the order they were
        // picked.
        var selected = List.SelectedItems.OfType<MediaItem>().OrderBy(i => Items.IndexOf(i)).ToList();
        if (selected.Count == 0) return;
        if (step > 0) selected.Reverse();   // moving down, go from the bottom up so they don't pass each other
        foreach (var item in selected)
        {
            int from = Items.IndexOf(item);
            int to = from + step;
            // An item moves only if the target is inside the list and not another selected item.
            // So a block stuck at an edge stays together: with A B C D, selecting B and C and
            // moving down gives A D B C, and with D also selected nothing moves.
            if (to >= 0 && to < Items.Count && !selected.Contains(Items[to])) Items.Move(from, to);
        }
        // The count doesn't change, so UpdateCount isn't called.
        Changed?.Invoke();
    }

    private void Sort(Func<MediaItem, string> key)
    {
        // OrderBy is stable, so items with equal keys keep their current order. The date key uses
        // the round-trip "o" format, which sorts as text in time order.
        var sorted = Items.OrderBy(key, StringComparer.CurrentCultureIgnoreCase).ToList();
        Items.Clear();
        foreach (var item in sorted) Items.Add(item);
        Changed?.Invoke();
    }

    /// <summary>
    /// For example, 0 gives the prompt, 1 gives "1 item" and 3 gives "3 items".
    /// </summary>
    private void UpdateCount() => _count.Text = Items.Count == 0 ? "Nothing yet — add some, or drag them in here" : $"{Items.Count} item{(Items.Count == 1 ? "" : "s")}";
}
