/*
 * Builds and drives a sound-editing page for one video: original-sound choice and volume, an added
 * sound file with start point, loop and volume, and microphone commentary takes recorded while the
 * video plays. Control changes feed UpdateFile and UpdateMarks, which redraw coloured spans on the
 * player's timeline, and UpdateAction, which tells the host window something changed. The host
 * reads the current choices through Settings as one SoundSettings snapshot. Recording state lives
 * in _rec, _recClock and _playDelay and runs from StartRecording to StopRecording. Previewing the
 * sound file uses a separate LibVLC player held in _hear, which is never allowed to play during
 * recording.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using CalvaVex.Editing;
using CalvaVex.Recording;

namespace CalvaVex;

/// <summary>Adding sound to a video: keep or replace its own sound, mix in a sound file from a chosen start
/// point, and record commentary while the video plays. Changes are reported to the host window.</summary>
internal sealed class SoundPage : EditPage
{
    /// <summary>
    /// Timeline mark colours: translucent red for commentary takes, more translucent blue for the
    /// sound file's span.
    /// </summary>
    static readonly Brush TakeBrush = new SolidColorBrush(Color.FromArgb(192, 224, 74, 74));
    static readonly Brush FileBrush = new SolidColorBrush(Color.FromArgb(112, 58, 141, 222));
    static readonly Brush Red = new SolidColorBrush(Color.FromRgb(224, 74, 74));

    readonly bool _hasOriginalSound;
    readonly RadioButton _keep, _replace;
    readonly Slider _origVol;
    /// <summary>
    /// Path of the added sound, or null for none; _fileStart is its start on the video timeline in
    /// seconds, _fileLength its own length, 0 when it couldn't be measured.
    /// </summary>
    string? _file;
    double _fileStart, _fileLength;
    readonly TextBlock _fileName;
    readonly CheckBox _loop;
    readonly TextBlock _fileStartText;
    readonly Slider _fileVol;
    readonly FrameworkElement _fileDetails;
    readonly System.Collections.ObjectModel.ObservableCollection<CommentaryTake> _takes = [];
    readonly ListBox _takeList;
    readonly Slider _commVol;
    readonly ComboBox _mics;
    readonly List<(string Id, string Name)> _micList;
    readonly CheckBox _muteWhile;
    readonly WrapPanel _recRow;
    readonly Button _recButton, _micButton;
    readonly ProgressBar _level;
    readonly TextBlock _recInfo;
    CommentaryRecorder? _rec;
    readonly Stopwatch _recClock = new();
    /// <summary>
    /// Seconds between starting the clock and the video actually producing sound; null until the
    /// first usable position report of a recording.
    /// </summary>
    double? _playDelay;
    bool _mutedBefore;
    /// <summary>
    /// Refreshes the level bar and elapsed-time text every 80 ms while recording.
    /// </summary>
    readonly DispatcherTimer _meter = new() { Interval = TimeSpan.FromMilliseconds(80) };
    readonly Button _hearButton;
    LibVLCSharp.Shared.MediaPlayer? _hear;
    string? _hearFile;
    /// <summary>
    /// Stays false through the constructor so the many setup events don't call Host.SoundChanged
    /// before the page is complete.
    /// </summary>
    bool _ready;

    public SoundPage(EditVideoWindow host, MainWindow main) : base(host)
    {
        var info = VideoEditor.Probe(_path);
        _hasOriginalSound = info.HasAudio;

        _keep = new RadioButton { Content = "Keep it, and mix in the new sound", IsChecked = true, Foreground = EditJobPanel.TextBrush, Margin = new Thickness(0, 2, 0, 2) };
        _replace = new RadioButton { Content = "Replace it (remove the original sound)", Foreground = EditJobPanel.TextBrush, Margin = new Thickness(0, 2, 0, 2) };
        _origVol = VolumeSlider(100);

        // ── Sound file ──
        _fileName = new TextBlock { Foreground = EditJobPanel.TextBrush, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _loop = new CheckBox { Content = "Loop it to the end of the video", Foreground = EditJobPanel.TextBrush, Margin = new Thickness(0, 4, 0, 0) };
        _fileStartText = new TextBlock { Foreground = EditJobPanel.TextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        _fileVol = VolumeSlider(80);

        // ── Commentary ──
        _takes = [];
        _commVol = VolumeSlider(100);
        _mics = new ComboBox { MinWidth = 200 };
        _muteWhile = new CheckBox { Content = "Mute the video while recording", ToolTip = "Use this without headphones", Foreground = EditJobPanel.TextBrush, Margin = new Thickness(0, 4, 0, 0) };
        _recRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        _level = new ProgressBar { Width = 70, Height = 8, Minimum = 0, Maximum = 1, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(108, 203, 95)), Background = new SolidColorBrush(Color.FromRgb(51, 51, 51)), BorderThickness = new Thickness(0) };
        _recInfo = new TextBlock { Foreground = Red, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) };

        // Layout, and filling it in
        var col = new StackPanel();
        var sections = new StackPanel();

        var orig = Section("ORIGINAL SOUND");
        if (_hasOriginalSound) {
            _keep.Content = "Keep it (mix)";
            _replace.Content = "Replace it";
            _keep.ToolTip = "Keep the video's own sound, and mix in anything you add";
            _replace.ToolTip = "Remove the video's own sound";
            orig.Children.Add(Pane.Buttons(_keep, _replace));
            orig.Children.Add(Pane.Line("Volume", _origVol));
            // The original-sound volume only means something when that sound is kept, so the
            // slider is disabled while Replace is chosen.
            _replace.Checked += (_, _) => _origVol.IsEnabled = false;
            _keep.Checked += (_, _) => _origVol.IsEnabled = true;
        } else {
            orig.Children.Add(new TextBlock { Text = "This video has no sound of its own.", Foreground = EditJobPanel.Grey, TextWrapping = TextWrapping.Wrap });
        }
        sections.Children.Add(orig);

        var add = Section("ADD A SOUND FILE");
        var pickRow = new DockPanel();
        var choose = EditJobPanel.Small("Choose…", ChooseFile);
        DockPanel.SetDock(choose, Dock.Left);
        pickRow.Children.Add(choose);
        pickRow.Children.Add(_fileName);
        add.Children.Add(pickRow);
        var detail = new StackPanel();
        var start = Pane.Line("Starts at", _fileStartText,
            EditJobPanel.Small("Here", () => { _fileStart = _player.Position; UpdateFile(); }),
            EditJobPanel.Small("The beginning", () => { _fileStart = 0; UpdateFile(); }));
        _hearButton = EditJobPanel.Small("▶ Play", ToggleHear);
        _hearButton.ToolTip = "Hear the sound file";
        detail.Children.Add(Pane.Buttons(_hearButton, EditJobPanel.Small("Remove the sound file", () => { _file = null; UpdateFile(); })));
        detail.Children.Add(start);
        detail.Children.Add(Pane.Line("Volume", _fileVol));
        detail.Children.Add(_loop);
        // Changing the volume slider also adjusts a preview that is already playing; the slider
        // snaps to steps of 5 from 0 to 200, which the int cast keeps.
        _fileVol.ValueChanged += (_, _) => { if (_hear != null) _hear.Volume = (int)_fileVol.Value; };
        _fileDetails = detail;
        add.Children.Add(detail);
        _loop.Click += (_, _) => UpdateFile();
        sections.Children.Add(add);

        var comm = Section("COMMENTARY");
        _takeList = new ListBox { ItemsSource = _takes, Height = 66, Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), Foreground = EditJobPanel.TextBrush, BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60)), DisplayMemberPath = null };
        _takeList.ItemTemplate = TakeTemplate();
        _takeList.MouseDoubleClick += (_, _) => { if (_takeList.SelectedItem is CommentaryTake t) _player.SeekTo(t.Start); };
        var empty = new TextBlock { Text = "The video plays while you talk.", Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 119)), FontStyle = FontStyles.Italic, Margin = new Thickness(6, 6, 6, 0), TextWrapping = TextWrapping.Wrap, IsHitTestVisible = false };
        var listBox = new Grid();
        listBox.Children.Add(_takeList);
        listBox.Children.Add(empty);
        // Any added or removed take shows or hides the empty-list hint, redraws the timeline marks
        // and notifies the host.
        _takes.CollectionChanged += (_, _) => { empty.Visibility = _takes.Count == 0 ? Visibility.Visible : Visibility.Collapsed; UpdateMarks(); UpdateAction(); };
        comm.Children.Add(_recRow);
        comm.Children.Add(listBox);
        comm.Children.Add(Pane.Buttons(EditJobPanel.Small("Go to", () => { if (_takeList.SelectedItem is CommentaryTake t) _player.SeekTo(t.Start); }),
            EditJobPanel.Small("✕ Delete take", () => { if (_takeList.SelectedItem is CommentaryTake t) _takes.Remove(t); })));
        comm.Children.Add(Pane.Line("Volume", _commVol));
        // Index 0 of the combo box is the default microphone, so entry i of _micList sits at combo
        // index i + 1.
        _micList = MicrophoneSource.List();
        _mics.Items.Add("Default microphone");
        foreach (var m in _micList) _mics.Items.Add(m.Name);
        _mics.SelectedIndex = 0;
        comm.Children.Add(Pane.Line("Microphone", _mics));
        comm.Children.Add(_muteWhile);
        sections.Children.Add(comm);

        col.Children.Add(sections);
        col.Children.Add(Pane.Hint("It's all saved with your other edits. The video itself plays with its own sound until then."));
        Content = col;

        // ── Recording ──
        _recButton = EditJobPanel.Small("●  Record commentary", ToggleRecording);
        _recButton.Foreground = Red;
        _recButton.ToolTip = "Plays the video from here and records your microphone (R)";
        _micButton = EditJobPanel.Small("🎤 Mic on", ToggleMic);
        _micButton.ToolTip = "Switch the microphone on / off while recording (M)";
        _micButton.Visibility = Visibility.Collapsed;
        _level.Visibility = Visibility.Collapsed;
        foreach (var item in new UIElement[] { _recButton, _micButton, _level, _recInfo }) _recRow.Children.Add(item);

        // Pausing or stopping the video ends a recording; StopRecording clears _rec before
        // pausing, so its own pause can't trigger a second stop.
        _player.PlayingChanged += playing => { if (!playing && _rec != null) StopRecording(); };
        _player.PositionChanged += pos => {
            // A take's start is where the video was *the moment it actually made a sound* — the player
            // only reports a position once it's rendering, a good beat after it has started.
            if (_rec != null && _playDelay == null && pos > _rec.Start + 0.02)
                _playDelay = Math.Max(0, _recClock.Elapsed.TotalSeconds - (pos - _rec.Start));
        };
        _meter.Tick += (_, _) => {
            if (_rec == null) return;
            // The raw level is multiplied by 1.5 to make the meter livelier, then capped at the
            // bar's maximum of 1.
            _level.Value = Math.Min(1, _rec.Level * 1.5);
            // Only the text before the first '.' is shown, so the elapsed time appears without its
            // fractional part.
            _recInfo.Text = "● REC " + MiniPlayer.Fmt(_recClock.Elapsed.TotalSeconds).Split('.')[0];
        };
        host.Closing += (_, e) => { if (_rec != null) StopRecording(); }; // don't drop a take mid-record
        // The recorder and any preview player hold native resources, so both are released when the
        // window has closed.
        host.Closed += (_, _) => { _rec?.Dispose(); StopHearing(); };
        // Starting the video stops the preview, so the two never play over each other.
        _player.PlayingChanged += playing => { if (playing) StopHearing(); };
        // Fills in the sound-file row with "None" and draws the initial marks; UpdateAction does
        // nothing yet because _ready is still false.
        UpdateFile();
        _keep.Checked += (_, _) => UpdateAction();
        _replace.Checked += (_, _) => UpdateAction();
        foreach (var s in new[] { _origVol, _fileVol, _commVol }) s.ValueChanged += (_, _) => UpdateAction();
        _ready = true;
    }

    public override void Hidden()
    {
        // Leaving the page ends a running recording, keeping the take, and stops the preview.
        if (_rec != null) StopRecording();
        StopHearing();
    }

    // ── Hearing the sound file ──

    void ToggleHear()
    {
        // A second press stops the preview; previewing needs a chosen file and is refused while
        // recording.
        if (_hear != null) { StopHearing(); return; }
        if (_file == null || _rec != null) return;
        _player.Pause();
        try {
            // ":no-video" plays only the audio. The Media can be disposed at the end of the block
            // once the player has been created from it.
            using var media = new Media(VlcEngine.Lib, new Uri(_file), ":no-video");
            var p = new LibVLCSharp.Shared.MediaPlayer(media);
            // LibVLC raises these events on its own thread, so they are marshalled to the UI
            // thread. The identity check stops an event from an old player from closing a newer
            // one.
            p.EndReached += (_, _) => Dispatcher.BeginInvoke(() => { if (_hear == p) StopHearing(); });
            p.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() => { if (_hear == p) StopHearing(); });
            _hear = p;
            _hearFile = _file;
            p.Play();
            // Volume is applied after Play, using the same 0–200 scale as the slider.
            p.Volume = (int)_fileVol.Value;
            if (VideoPanel.AudioDeviceId is { } dev) p.SetOutputDevice(dev);
            _hearButton.Content = "■ Stop";
        } catch (Exception ex) {
            App.Log("Hearing a sound: " + ex.Message);
            StopHearing();
        }
    }

    void StopHearing()
    {
        // The field is cleared first, so callers see no preview at once. Stop and Dispose then run
        // on a worker thread so the UI thread doesn't wait for them.
        var vlc = _hear;
        _hear = null;
        _hearButton.Content = "▶ Play";
        if (vlc != null) Task.Run(() => { try { vlc.Stop(); vlc.Dispose(); } catch (Exception ex) { App.Log("Hearing a sound: " + ex.Message); } });
    }

    // ── Recording ──

    void ToggleRecording()
    {
        if (_rec == null) StartRecording(); else StopRecording();
    }

    void StartRecording()
    {
        StopHearing();
        // Within 0.2 s of the end there is nothing left to record over, so recording restarts from
        // the beginning.
        if (_player.Position >= _player.Length - 0.2) _player.SeekTo(0); // from the start
        try {
            var micId = _mics.SelectedIndex > 0 ? _micList[_mics.SelectedIndex - 1].Id : null;
            // The recorder is given the video position at which the take starts. If it fails to
            // open, _rec is reset to null and the page stays idle.
            _rec = new CommentaryRecorder(micId, _player.Position);
            _playDelay = null;
            // The clock starts just before Begin, so _playDelay measures from the moment the
            // recorder started.
            _recClock.Restart();
            _rec.Begin();
        } catch (Exception ex) {
            _rec = null;
            App.Log("Commentary mic: " + ex);
            MessageBox.Show(Host, "Couldn't use the microphone: " + ex.Message, Host.BaseTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The current mute state is saved so StopRecording can restore it, whatever "Mute the
        // video while recording" does in between.
        _mutedBefore = _player.Muted;
        if (_muteWhile.IsChecked == true) _player.Muted = true;
        _player.Play();
        _recButton.Content = "■  Stop recording";
        _micButton.Visibility = _level.Visibility = Visibility.Visible;
        SetMicButton(true);
        _mics.IsEnabled = false;
        _meter.Start();
    }

    void StopRecording()
    {
        var r = _rec;
        if (r == null) return;
        _rec = null;
        // The meter stops before the take is taken, because its tick returns early once _rec is
        // null.
        _meter.Stop();
        var take = r.Finish();
        r.Dispose();
        // Skip what was recorded before the video actually started playing.
        if (_playDelay is double delay) {
            // Treats Stereo as interleaved two-channel samples at 48000 frames per second.
            // Example: a 0.3 s delay gives 14400 frames, or 28800 entries. The trim is skipped if
            // it would remove everything.
            int skip = ((int)(delay * AudioMixer.Rate)) * 2;
            if (skip > 0 && skip < take.Stereo.Length) take = take with { Stereo = take.Stereo[skip..] };
        }
        // Takes of 0.3 s or less after trimming are thrown away as accidental presses.
        if (take.Length > 0.3) _takes.Add(take);
        App.Log($"Commentary take at {take.Start:F2}s, {take.Length:F2}s long (start delay {_playDelay:F3}s)");
        _player.Pause();
        _player.Muted = _mutedBefore;
        _recButton.Content = "●  Record commentary";
        _micButton.Visibility = _level.Visibility = Visibility.Collapsed;
        _recInfo.Text = "";
        _mics.IsEnabled = true;
        // Selects the new take, or the last older one if this take was dropped; null when the list
        // is empty.
        _takeList.SelectedItem = _takes.LastOrDefault();
    }

    void ToggleMic()
    {
        // The microphone can only be switched on or off during a recording, and the button shows
        // the recorder's resulting state.
        if (_rec == null) return;
        _rec.MicOn = !_rec.MicOn;
        SetMicButton(_rec.MicOn);
    }

    void SetMicButton(bool on)
    {
        _micButton.Content = on ? "🎤 Mic on" : "🎤 Mic off";
        _micButton.Background = on ? new SolidColorBrush(Color.FromRgb(45, 90, 135)) : new SolidColorBrush(Color.FromRgb(85, 34, 34));
    }

    public override bool OnKey(KeyEventArgs e)
    {
        // Returns true when the key was handled. Delete removes the selected take only when not
        // recording.
        if (e.Key == Key.R) { ToggleRecording(); return true; }
        if (e.Key == Key.M && _rec != null) { ToggleMic(); return true; }
        if (e.Key == Key.Delete && _takeList.SelectedItem is CommentaryTake t && _rec == null) { _takes.Remove(t); return true; }
        return false;
    }

    void ChooseFile()
    {
        var dialog = new OpenFileDialog {
            Title = "Choose a sound to add",
            Filter = "Sound files|*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac;*.ogg|Videos (their sound)|*.mp4;*.mov;*.mkv;*.avi;*.wmv|All files|*.*"
        };
        if (dialog.ShowDialog(Host) != true) return;
        try {
            // The chosen file is opened once just to confirm it has audio. On any failure a
            // warning is shown and the previous sound file is kept.
            using var check = new PcmReader(dialog.FileName, false, null);
            if (!check.HasAudio) throw new InvalidOperationException("It has no sound.");
        } catch (Exception ex) { MessageBox.Show(Host, "Can't use \"" + Path.GetFileName(dialog.FileName) + "\": " + ex.Message, Host.BaseTitle, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        _file = dialog.FileName;
        _fileLength = SoundLength(_file);
        UpdateFile();
    }

    static double SoundLength(string path)
    {
        // Any failure to measure gives 0, which UpdateMarks treats as an unknown length.
        try { return VideoEditor.SoundDuration(path).TotalSeconds; }
        catch { return 0; }
    }

    void UpdateFile()
    {
        // A preview of a file that has since been replaced or removed is stopped, while a preview
        // of the same file keeps playing.
        if (_hear != null && _hearFile != _file) StopHearing();
        _fileName.Text = _file == null ? "None" : Path.GetFileName(_file) + "  (" + MiniPlayer.Fmt(_fileLength).Split('.')[0] + ")";
        _fileName.ToolTip = _file;
        _fileDetails.Visibility = _file == null ? Visibility.Collapsed : Visibility.Visible;
        _fileStartText.Text = MiniPlayer.Fmt(_fileStart);
        UpdateMarks();
        UpdateAction();
    }

    void UpdateMarks()
    {
        // All marks are rebuilt from scratch each time, so the file span and takes are never drawn
        // twice.
        _player.Marks.Clear();
        if (_file != null) {
            // Looping or an unknown length runs the span to the video's end; otherwise it stops at
            // the earlier of the two ends. Example: start 5 s, length 20 s, video 60 s ends at 25
            // s; in an 18 s video it ends at 18 s.
            double end = _loop.IsChecked == true || _fileLength <= 0 ? _player.Length : Math.Min(_player.Length, _fileStart + _fileLength);
            _player.Marks.Add((_fileStart, end, FileBrush));
        }
        foreach (var t in _takes) _player.Marks.Add((t.Start, Math.Min(_player.Length, t.End), TakeBrush));
        _player.DrawMarks();
    }

    void UpdateAction()
    {
        if (!_ready) return;
        Host.SoundChanged();
    }

    /// <summary>
    /// With no original sound, "keep" is reported as true at gain 1. Slider percentages become
    /// gains, so 80 gives 0.8 and 200 gives 2.0. The take list is copied, so later edits don't
    /// change a snapshot already handed out.
    /// </summary>
    public SoundSettings Settings => new(
        !_hasOriginalSound || _keep.IsChecked == true,
        _hasOriginalSound ? (float)(_origVol.Value / 100) : 1,
        _file, _loop.IsChecked == true, _fileStart, (float)(_fileVol.Value / 100),
        _takes.ToList(), (float)(_commVol.Value / 100));

    static StackPanel Section(string title)
    {
        var p = new StackPanel();
        p.Children.Add(Pane.Head(title));
        return p;
    }

    static Slider VolumeSlider(double value)
    {
        // 0–200 percent in steps of 5. The tooltip shows the current percentage and follows every
        // change.
        var s = new Slider { Minimum = 0, Maximum = 200, Value = value, Width = 180, HorizontalAlignment = HorizontalAlignment.Left, IsSnapToTickEnabled = true, TickFrequency = 5 };
        s.ToolTip = $"{value:F0}%";
        s.ValueChanged += (_, e) => s.ToolTip = $"{e.NewValue:F0}%";
        return s;
    }

    static DataTemplate TakeTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(TextBlock));
        // A binding with no path passes the whole CommentaryTake to the converter, which builds
        // the row text.
        factory.SetBinding(TextBlock.TextProperty, new Binding { Converter = new TakeText() });
        factory.SetValue(TextBlock.PaddingProperty, new Thickness(2));
        return new DataTemplate { VisualTree = factory };
    }

    sealed class TakeText : IValueConverter
    {
        public object Convert(object value, Type t, object? p, System.Globalization.CultureInfo c)
        {
            if (value is not CommentaryTake take) return "";
            return $"🎤  {MiniPlayer.Fmt(take.Start)} – {MiniPlayer.Fmt(take.End)}   ({take.Length:F1} s)";
        }
        /// <summary>
        /// Take rows are display-only, so converting back is never supported.
        /// </summary>
        public object ConvertBack(object value, Type t, object? p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }
}
