/*
 * Keeps an ordered list of clips that the list box shows and lets the user reorder. Every edit to
 * that list, or to the transition and picture-length boxes, goes through Changed, which recomputes
 * the running time, refreshes the suggested folder and name, and enables joining only when there
 * are two or more clips. Adding files reads pictures at once on the UI thread and probes videos on
 * a worker thread, posting the results back. Joining checks the output name, renders each picture
 * as a temporary video matching the first video's size and speed, passes everything to
 * VideoEditor.JoinAsync with the chosen transition, and then deletes the temporary files.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using CalvaVex.Editing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVex;

/// <summary>
/// Joins several videos and pictures into one <c>.mp4</c>, back to back.
/// </summary>
sealed class JoinEditorWindow : Window
{
    private readonly MainWindow _main;
    private readonly ObservableCollection<JoinClip> _clips = new();
    private readonly ListBox _list;
    private readonly TextBox _name = new()
    {
        Padding = new Thickness(4, 3, 4, 3),
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
        Foreground = Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromRgb(74, 74, 74)),
        CaretBrush = Brushes.White,
    };
    private readonly TextBlock _total = new() { Foreground = EditJobPanel.Grey, Margin = new Thickness(0, 4, 0, 0) };
    private readonly EditJobPanel _job;
    private readonly ComboBox _transition = new() { MinWidth = 170 };
    private readonly ComboBox _transitionLength = new() { MinWidth = 80 };
    private readonly ComboBox _stillLength = new() { MinWidth = 70 };
    /// <summary>
    /// Set only when the text changes while the box has keyboard focus, so names written by Changed
    /// never set it; once set, Changed stops overwriting the folder and name.
    /// </summary>
    private bool _nameTouched;

    /// <summary>Seconds a picture stays up, from the box below.</summary>
    private double StillSeconds => StillChoices[Math.Max(0, _stillLength.SelectedIndex)];
    private static readonly double[] StillChoices = { 2, 3, 4, 5, 8, 10, 15 };
    public JoinEditorWindow(MainWindow main, IEnumerable<string> start)
    {
        _main = main;
        Title = "Join videos";
        Width = 760;
        Height = 720;
        MinWidth = 560;
        MinHeight = 520;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Centres the window over the main window; Math.Max keeps it from starting left of or
        // above the main window when that window is smaller than this one.
        Left = main.Left + Math.Max(0, (main.ActualWidth - Width) / 2);
        Top = main.Top + Math.Max(0, (main.ActualHeight - Height) / 2);
        Background = new SolidColorBrush(Color.FromRgb(37, 37, 38));
        Icon = main.Icon;

        var root = new DockPanel { Margin = new Thickness(14, 12, 14, 12) };
        var intro = new TextBlock
        {
            Text = "The clips play one after another, top to bottom. Drag clips (or use ↑ / ↓) to change the order — select several with Ctrl or Shift to move them together. "
            + "Clips of other sizes are fitted inside the first one's size (or the size chosen below), with black bars.",
            Foreground = EditJobPanel.Grey,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        bottom.Children.Add(_total);
        // The video's file name — starts on the first clip's title with " joined" added.
        var namebar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var extension = new TextBlock { Text = " .mp4", Foreground = EditJobPanel.Grey, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(extension, Dock.Right);
        namebar.Children.Add(extension);
        namebar.Children.Add(new TextBlock { Text = "New file name  ", Foreground = EditJobPanel.Grey, VerticalAlignment = VerticalAlignment.Center });
        namebar.Children.Add(_name);
        _name.TextChanged += (_, _) => { if (_name.IsKeyboardFocused) _nameTouched = true; };
        bottom.Children.Add(namebar);

        // What happens between two clips, and how long pictures show.
        var between = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        between.Children.Add(new TextBlock { Text = "Between clips  ", Foreground = EditJobPanel.Grey, VerticalAlignment = VerticalAlignment.Center });
        foreach (var t in new[] { "Straight cut", "Fade through black", "Crossfade (dissolve)", "Slide (next pushes in)" })
            _transition.Items.Add(t);
        // Defaults are chosen before the SelectionChanged handlers are attached, so they don't
        // fire Changed, which reads _job, before _job exists.
        _transition.SelectedIndex = 0;
        foreach (var s in new[] { "0.5 s", "1 s", "1.5 s", "2 s", "3 s" })
            _transitionLength.Items.Add(s);
        _transitionLength.SelectedIndex = 1;
        _transition.SelectionChanged += (_, _) =>
        {
            // A straight cut (index 0) has no length, so the length box is only usable for the
            // other transitions.
            _transitionLength.IsEnabled = Transition != TransitionKind.None;
            Changed();
        };
        _transitionLength.IsEnabled = false;
        _transitionLength.SelectionChanged += (_, _) => Changed();
        between.Children.Add(_transition);
        between.Children.Add(new TextBlock { Text = "   lasting  ", Foreground = EditJobPanel.Grey, VerticalAlignment = VerticalAlignment.Center });
        between.Children.Add(_transitionLength);
        between.Children.Add(new TextBlock { Text = "      Pictures show for  ", Foreground = EditJobPanel.Grey, VerticalAlignment = VerticalAlignment.Center });
        foreach (var c in StillChoices)
            _stillLength.Items.Add($"{c:0} s");
        _stillLength.SelectedIndex = 3;
        _stillLength.SelectionChanged += (_, _) =>
        {
            // Only picture clips take the new length; video lengths come from the files. Details
            // must be rebuilt and Changed raised on each clip, because the list's text is bound to
            // Details and refreshes only on that notification.
            foreach (var clip in _clips.Where(c => MainWindow.IsImageFile(c.Path)))
            {
                clip.Length = TimeSpan.FromSeconds(StillSeconds);
                clip.Details = StillDetails(clip);
                clip.Changed();
            }
            Changed();
        };
        between.Children.Add(_stillLength);
        bottom.Children.Add(between);

        _job = new EditJobPanel(this, main, Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        // The returned task is discarded; JoinAsync reports its own problems in message boxes.
        _job.ActionClicked += () => _ = JoinAsync();
        bottom.Children.Add(_job);
        root.Children.Add(bottom);

        // The buttons beside the clip list, to the right.
        Button Side(string text, Action a)
        {
            var b = EditJobPanel.Small(text, a);
            b.Margin = new Thickness(0, 0, 0, 4);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            return b;
        }

        var side = new StackPanel { Margin = new Thickness(8, 0, 0, 0), Width = 130 };
        DockPanel.SetDock(side, Dock.Right);
        side.Children.Add(Side("+ Add files…", AddFiles));
        side.Children.Add(Side("+ Open videos", () => Add(_main.OpenFilePaths)));
        side.Children.Add(new Border { Height = 10 });
        side.Children.Add(Side("↑  Move up", () => Move(-1)));
        side.Children.Add(Side("↓  Move down", () => Move(1)));
        side.Children.Add(Side("✕  Remove", () =>
        {
            // Removes only the first selected clip, even when several are selected; the file on
            // disk is untouched.
            if (_list.SelectedItem is JoinClip c) _clips.Remove(c);
        }));
        side.Children.Add(Side("Clear all", () => _clips.Clear()));
        root.Children.Add(side);

        _list = new ListBox
        {
            ItemsSource = _clips,
            AllowDrop = true,
            SelectionMode = SelectionMode.Extended,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
            Foreground = EditJobPanel.TextBrush,
            ItemTemplate = ClipTemplate()
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        // Reordering by drag calls Changed so the suggested name follows a new first clip.
        DragReorder.Attach(_list, _clips, Changed);
        // Files dragged in from Explorer.
        _list.DragOver += (_, e) => e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        _list.Drop += List_Drop;
        // Delete takes the selected clip out of the list (not off the disk).
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Delete && _list.SelectedItem is JoinClip c)
                _clips.Remove(c);
        };
        _list.MouseDoubleClick += (_, _) => { if (_list.SelectedItem is JoinClip c) _main.OpenFile(c.Path); };

        // IsHitTestVisible is off so clicks and drops pass through the hint to the list it
        // overlays in the same grid cell.
        var empty = new TextBlock { Text = "Add videos to join — use the buttons, or drag files here from Explorer", Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 119)), FontStyle = FontStyles.Italic, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        var list = new Grid();
        list.Children.Add(_list);
        list.Children.Add(empty);
        root.Children.Add(list);

        // Attached after every control exists, so Add(start) below can trigger Changed safely.
        _clips.CollectionChanged += (_, _) =>
        {
            empty.Visibility = _clips.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Changed();
        };

        Content = root;

        Add(start);
        Changed();
    }

    /// <summary>
    /// Path is fixed at creation; Length, Height and Tag raise no change notification, so the list
    /// only redraws Details when Changed is called and Thumb when it is set.
    /// </summary>
    private sealed class JoinClip : System.ComponentModel.INotifyPropertyChanged
    {
        public string Path { get; init; } = "";
        public string Name => System.IO.Path.GetFileName(Path);
        public TimeSpan Length { get; set; }
        public int Height { get; set; }
        public string Details { get; set; } = "…";
        public string Tag { get; set; } = "";
        private BitmapSource? _thumb;
        public BitmapSource? Thumb
        {
            get => _thumb;
            set { _thumb = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Thumb))); }
        }
        public void Changed() => PropertyChanged?.Invoke(this, new(nameof(Details)));
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>Adds picture and/or video files, in the order given.</summary>
    public void Add(IEnumerable<string> files)
    {
        foreach (var f in files)
        {
            // Missing paths and folders are skipped without a message.
            if (!File.Exists(f)) continue;
            var clip = new JoinClip { Path = f };
            // The clip goes into the list before probing so the list keeps the given order even
            // though video probes finish later.
            _clips.Add(clip);
            if (MainWindow.IsImageFile(f))
            {
                clip.Length = TimeSpan.FromSeconds(StillSeconds);
                try
                {
                    var (w, h, rotation) = ImageTools.Probe(f);
                    // A picture rotated by 90 or 270 degrees swaps its sides: a 4000×3000 photo
                    // with rotation 90 gets Height 4000 and the tag "3000×4000".
                    clip.Height = rotation % 180 == 0 ? h : w;
                    clip.Thumb = ImageTools.Load(f, 128);
                    clip.Tag = rotation % 180 == 0 ? $"{w}×{h}" : $"{h}×{w}";
                }
                catch (Exception ex) { clip.Tag = "can't read it: " + ex.Message; }
                clip.Details = StillDetails(clip);
                clip.Changed();
                Changed();
            }
            else Task.Run(() =>
            {
                try
                {
                    var info = VideoEditor.Probe(f);
                    Dispatcher.BeginInvoke(() =>
                    {
                        clip.Length = info.Duration;
                        clip.Height = info.Height;
                        clip.Details = $"{Fmt(info.Duration)}   ·   {info.Width}×{info.Height}   ·   {info.Fps:0.#} fps"
                                       + (info.HasAudio ? "" : "   ·   no sound");
                        clip.Changed();
                        Changed();
                    });
                    VideoEditor.Thumbnails(f, 1, 128, (_, _, px, w, h) =>
                    {
                        // Bgr32 uses four bytes per pixel, so the stride is the width times 4.
                        // Freezing lets the bitmap cross to the UI thread.
                        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4);
                        bmp.Freeze();
                        Dispatcher.BeginInvoke(() => clip.Thumb = bmp);
                    }, CancellationToken.None, false);
                }
                catch (Exception ex) { Dispatcher.BeginInvoke(() => { clip.Details = "Can't read this file: " + ex.Message; clip.Changed(); }); }
            });
        }
    }

    /// <summary>What a still picture becomes, as a clip's second line.</summary>
    private string StillDetails(JoinClip c) => $"Picture  ·  {c.Tag}  ·  shows for {StillSeconds:0} s";

    private void AddFiles()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Add videos or pictures to join",
            Multiselect = true,
            Filter = "Videos and pictures|*.mp4;*.m4v;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.mts;*.m2ts;"
                     + string.Join(";", MainWindow.ImageExtensions.Select(x => "*" + x))
                     + "|All files|*.*"
        };
        // The filter lists the video extensions first, then every picture extension from
        // MainWindow, then all files.
        if (dlg.ShowDialog(this) == true) Add(dlg.FileNames);
    }

    /// <summary>Moves the selected clip one step up or down.</summary>
    private void Move(int by)
    {
        // Moves only the first selected clip. A step past either end does nothing.
        if (_list.SelectedItem is not JoinClip c) return;
        var i = _clips.IndexOf(c);
        var target = i + by;
        if (target < 0 || target >= _clips.Count) return;
        _clips.Move(i, target);
        // Reselecting the clip and scrolling to it lets repeated clicks keep moving the same clip.
        _list.SelectedItem = c;
        _list.ScrollIntoView(c);
    }

    private void Changed()
    {
        // Clips without a known length yet, or whose probe failed, count as nothing.
        var total = _clips.ToList().Where(c => c.Length > TimeSpan.Zero).Sum(c => c.Length.Ticks);
        // A crossfade or slide lays each clip over its neighbour, so the
        // film is shorter than the clips added up.
        if (Transition is TransitionKind.Crossfade or TransitionKind.Slide && _clips.Count > 1)
            total -= (_clips.Count - 1) * TransitionLength.Ticks;
        _total.Text = _clips.Count == 0
            ? ""
            : $"{_clips.Count} clip{(_clips.Count == 1 ? "" : "s")}  ·  total {Fmt(TimeSpan.FromTicks(Math.Max(0, total)))}";
        // The folder and name are left alone while a job runs or after the user has typed a name.
        if (_clips.Count > 0 && !_nameTouched && !_job.IsBusy)
        {
            var first = _clips[0].Path;
            _job.Folder = _main.EditFolder(MainWindow.EditKind.Join, first);
            // Only the stem of the first free name is shown; the " .mp4" label beside the box
            // stands for the extension.
            _name.Text = Path.GetFileNameWithoutExtension(EditJobPanel.FreeNames(_job.Folder,
                Path.GetFileNameWithoutExtension(first), _ => "joined", 1)[0]);
        }
        _job.CanRun = _clips.Count >= 2;
        _job.SetAction(_clips.Count >= 2 ? $"Join {_clips.Count} clips" : "Add at least two clips",
                       _clips.Count >= 2);
    }

    /// <summary>
    /// Casts by position, so the order of the transition box's items must match the numbers of
    /// TransitionKind.
    /// </summary>
    private TransitionKind Transition => (TransitionKind)Math.Max(0, _transition.SelectedIndex);

    private TimeSpan TransitionLength => TimeSpan.FromSeconds((new[] { 0.5, 1, 1.5, 2, 3 })[Math.Max(0, _transitionLength.SelectedIndex)]);

    /// <summary>Builds the joined video. Returns the files made, or null.</summary>
    internal async Task<IReadOnlyList<string>?> JoinAsync()
    {
        // Clips whose files vanished since they were added are dropped here; fewer than two left,
        // or a job already running, ends the call with null.
        var files = _clips.Select(c => c.Path).Where(File.Exists).ToList();
        if (files.Count < 2 || _job.IsBusy) return null;
        var name = _name.Text.Trim();
        // A typed extension is taken off so it isn't doubled: "Trip.MP4" becomes "Trip".
        if (name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(this, "Type a file name without \\ / : * ? \" < > |", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        var output = Path.Combine(_job.Folder, name + ".mp4");
        // Refuses an output path that is one of the inputs, compared without regard to case.
        if (files.Any(f => string.Equals(Path.GetFullPath(f), output, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "The joined video can't replace one of the clips — choose another name.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        if (File.Exists(output)
            && MessageBox.Show(this, $"\"{name}.mp4\" already exists. Replace it?", Title,
                   MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return null;

        var result = await _job.RunAsync("Joining", async (o, progress, ct) =>
        {
            // A clip that is a picture is shown as a still for a while: each becomes
            // a short video of its own first, in the size and speed of the rest.
            var stills = new List<string>();
            try
            {
                var parts = new List<string>(files);
                if (files.Any(MainWindow.IsImageFile))
                {
                    // These defaults are used only when every clip is a picture.
                    int sw = 1920, sh = 1080, sf = 30;
                    var other = files.FirstOrDefault(f => !MainWindow.IsImageFile(f));
                    if (other != null)
                    {
                        var info = VideoEditor.Probe(other);
                        // Sizes are rounded down to even numbers: 1279×721 becomes 1278×720.
                        sw = info.Width & ~1;
                        sh = info.Height & ~1;
                        // Frame rate is rounded and kept between 10 and 60: 29.97 becomes 30, 120
                        // becomes 60.
                        sf = (int)Math.Clamp(Math.Round(info.Fps), 10, 60);
                        if (o.Height > 0 && o.Height != sh)
                        {
                            // When the options ask for another height, the width is scaled to keep
                            // the shape: 1920×1080 with height 720 gives 1280×720.
                            sw = ((int)Math.Round(sw * (double)o.Height / sh)) & ~1;
                            sh = o.Height & ~1;
                        }
                    }
                    // Read once, so every picture in this job gets the same length even if the box
                    // changes during the run.
                    double secs = StillSeconds;
                    for (int i = 0; i < parts.Count; i++)
                        if (MainWindow.IsImageFile(parts[i]))
                        {
                            // Temporary stills go in the output folder under random names, so
                            // several can exist side by side.
                            var temp = Path.Combine(Path.GetDirectoryName(output)!,
                                ".calvaVex-still-" + Guid.NewGuid().ToString("N") + ".mp4");
                            stills.Add(temp);
                            var pic = parts[i];
                            // Awaited one at a time, so pictures render in list order.
                            await ImageTools.RunSta(() =>
                            {
                                VideoEditor.RenderStill(pic, sw, sh, sf, secs, temp, ct);
                                return true;
                            });
                            // The picture's place in the list now holds its video, keeping the
                            // original clip order for the join.
                            parts[i] = temp;
                        }
                }
                // The options are copied with the chosen transition and its length; the caller's
                // options value is left as it was.
                await VideoEditor.JoinAsync(parts, output, progress, ct,
                    o with { Transition = Transition, TransitionLength = TransitionLength });
            }
            finally
            {
                // A file that can't be deleted is left behind without an error.
                foreach (var t in stills) { try { File.Delete(t); } catch { } }
            }
            return new[] { output };
        });
        // This film is made — the name box is allowed to suggest the
        // matching name again, in case a new one is about to be joined.
        if (result != null) _nameTouched = false;
        return result;
    }

    private void List_Drop(object sender, DragEventArgs e)
    {
        // Dropped files are added in the order the drop lists them.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) Add(files);
    }

    private static DataTemplate ClipTemplate()
    {
        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));

        var img = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        // Thumb raises a change notification, so the picture appears when probing finishes.
        img.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding("Thumb"));
        img.SetValue(FrameworkElement.WidthProperty, 96.0);
        // 96×54 is a 16:9 box; UniformToFill fills it and crops whatever doesn't fit.
        img.SetValue(FrameworkElement.HeightProperty, 54.0);
        img.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.UniformToFill);
        img.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        img.SetValue(DockPanel.DockProperty, Dock.Left);
        // On black — a transparent PNG's artwork may be black on clear and would vanish on the dark list.
        var thumbFrame = new FrameworkElementFactory(typeof(Border));
        thumbFrame.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Black);
        thumbFrame.SetValue(DockPanel.DockProperty, Dock.Left);
        thumbFrame.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        // The frame now carries the spacing, so the image's own margin is set back to zero.
        img.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
        thumbFrame.AppendChild(img);
        root.AppendChild(thumbFrame);

        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
        name.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);

        var details = new FrameworkElementFactory(typeof(TextBlock));
        details.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Details"));
        details.SetValue(TextBlock.ForegroundProperty, EditJobPanel.Grey);
        details.SetValue(TextBlock.FontSizeProperty, 11.0);

        stack.AppendChild(name);
        stack.AppendChild(details);
        root.AppendChild(stack);

        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// Clips under an hour show as m:ss, so 75 s is "1:15"; 3725 s shows as "1:02:05".
    /// </summary>
    private static string Fmt(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
}
