/*
 * Builds the record menus for microphone and save folder, and runs each recording from start to
 * finish, either of this window's video area or of a screen region or whole screen. A start passes
 * through CanStartRecording, PrepareAudio and CountdownAsync, then ScreenRecorder.ForWindow or
 * ForMonitor and StartAsync, and ends in BeginRecordingUi, which hooks the tick timer, the stop
 * hotkey and the completion handler. The fields _startingRecording, _countdown, _regionWindows and
 * _recorder are shared guards, so only one start, countdown or region session runs at a time.
 * While recording, OnRecordingTick refreshes the crop, timer text, mute buttons, microphone notes
 * and the free-space check.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using CalvaVex.Recording;

namespace CalvaVex;

public partial class MainWindow : Window
{
	/// <summary>E.g. "Microphone" → menu with the usable microphones.</summary>
	private MenuItem MicrophoneMenu()
	{
		var root = new MenuItem { Header = "Microphone" };
		// The "off" item is checked when the stored microphone id is null or empty; a stored id
		// that no longer appears in the list leaves every item unchecked.
		var none = new MenuItem { Header = "Off at the start (switch on while recording)", IsCheckable = true, IsChecked = string.IsNullOrEmpty(_data.RecordMicId) };
		none.Click += (_, _) => { _data.RecordMicId = null; SaveData(); };
		root.Items.Add(none);
		var mics = MicrophoneSource.List();
		if (mics.Count > 0) root.Items.Add(new Separator());
		foreach (var (id, name) in mics)
		{
			// A TextBlock header shows the device name as it is, so underscores in it are not
			// turned into access keys as a plain string header would be.
			var mi = new MenuItem { Header = new TextBlock { Text = name }, IsCheckable = true, IsChecked = _data.RecordMicId == id };
			mi.Click += (_, _) => { _data.RecordMicId = id; SaveData(); };
			root.Items.Add(mi);
		}
		if (mics.Count == 0) root.Items.Add(new MenuItem { Header = "(no microphones found)", IsEnabled = false });
		return root;
	}

	/// <summary>A submenu of mutually-exclusive <paramref name="choices"/> (value, label), highlighting <paramref name="current"/>; a pick is saved at once.</summary>
	private MenuItem ChoiceMenu<T>(string header, (T value, string label)[] choices, T current, Action<T> set)
	{
		var root = new MenuItem { Header = header };
		foreach (var (value, label) in choices)
		{
			// EqualityComparer<T>.Default lets the same menu serve value types, strings and null
			// values alike.
			var mi = new MenuItem { Header = label, IsCheckable = true, IsChecked = EqualityComparer<T>.Default.Equals(current, value) };
			mi.Click += (_, _) => { set(value); SaveData(); };
			root.Items.Add(mi);
		}
		return root;
	}

	/// <summary>E.g. "Recordings folder" under "Record" menu.</summary>
	private MenuItem RecordFolderMenu()
	{
		var root = new MenuItem { Header = "Recordings folder" };
		// Disabled item that only displays the current folder; the TextBlock keeps underscores in
		// the path visible.
		root.Items.Add(new MenuItem { Header = new TextBlock { Text = RecordFolder }, IsEnabled = false });
		root.Items.Add(new Separator());
		root.Items.Add(ActionItem("Open", OpenRecordFolder));
		root.Items.Add(ActionItem("Change…", () =>
		{
			var dlg = new OpenFolderDialog { Title = "Save recordings to" };
			// The dialog starts in the current folder only when it exists, so a missing folder
			// does not make the dialog fail to open.
			if (Directory.Exists(RecordFolder)) dlg.InitialDirectory = RecordFolder;
			if (dlg.ShowDialog(this) != true) return;
			_data.RecordFolder = dlg.FolderName;
			SaveData();
			RefreshTree();
			ShowMessage("Recordings will be saved to " + RecordFolder);
		}));
		// The reset item appears only when a custom folder is stored; storing null is what the
		// rest of the window treats as using the default folder.
		if (!string.IsNullOrWhiteSpace(_data.RecordFolder))
			root.Items.Add(ActionItem("Use the default (" + DefaultRecordFolder + ")", () =>
			{
				_data.RecordFolder = null;
				SaveData();
				RefreshTree();
			}));
		return root;
	}

	private void OpenRecordFolder()
	{
		try
		{
			// The folder is created first so the shell has something to open even before the first
			// recording; UseShellExecute is needed to open a folder rather than start a program,
			// and any failure ends as a message.
			Directory.CreateDirectory(RecordFolder);
			Process.Start(new ProcessStartInfo { FileName = RecordFolder, UseShellExecute = true });
		}
		catch (Exception ex)
		{
			ShowMessage("Can't open the recordings folder: " + ex.Message);
		}
	}

	private RecordingAudio PrepareAudio(RecordingSound sound)
	{
		// Pairs the chosen sound setting with the stored microphone id; callers dispose the result
		// with using or in a finally.
		return new RecordingAudio(sound, _data.RecordMicId);
	}

	private RecordingOptions NewOptions(RecordingAudio audio, bool cursor)
	{
		// Ensures the folder exists, then names the file after the local start time to the second,
		// with hyphens in the time because colons are not allowed in Windows file names.
		Directory.CreateDirectory(RecordFolder);
		var path = Path.Combine(RecordFolder, "Recording " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".mp4");
		return new RecordingOptions
		{
			OutputPath = path,
			Fps = _data.RecordFps,
			BitsPerPixel = BitsPerPixel,
			MaxWidth = _data.RecordMaxWidth,
			ShowCursor = cursor,
			Audio = audio
		};
	}

	private void ShowStarting()
	{
		RecordText.Text = "Starting…";
		_regionWindows?.SetStarting("Starting…");
		ShowMessage("Starting the recording…");
	}

	/// <summary>Whether a new recording can start now.</summary>
	private bool CanStartRecording()
	{
		// Refuses while a recording runs, while one is starting and while a countdown is active.
		if (IsRecording || _startingRecording || _countdown != null) return false;
		if (!Licensed("Recording")) return false;
		// Selection windows that are idle are closed so a new start can replace them; busy ones
		// remain and make the next check refuse.
		if (_regionWindows is { IsIdle: true }) CloseIdleRegion();
		if (_regionWindows != null) return false;
		if (!ScreenRecorder.IsSupported)
		{
			ShowMessage("Screen recording needs Windows 10 (version 2004) or later.");
			return false;
		}
		try
		{
			Directory.CreateDirectory(RecordFolder);
			// GetFullPath resolves a relative folder before its drive root is taken, and the
			// folder is created first so the path exists; any failure here, such as a bad path or
			// denied access, is reported and blocks the start.
			if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(RecordFolder))!).AvailableFreeSpace < MinFreeBytes)
			{
				ShowMessage("Not enough disk space to record (less than 1 GB free on " + Path.GetPathRoot(RecordFolder) + ").");
				return false;
			}
		}
		catch (Exception ex)
		{
			ShowMessage("Can't use the recordings folder: " + ex.Message);
			return false;
		}
		return true;
	}

	/// <summary>The video area, in pixels and relative to this window's frame.</summary>
	private PixelRect VideoAreaCrop()
	{
		// Crop is the video canvas in screen pixels minus the frame's top-left. Example: canvas at
		// screen (120, 80) sized 640×360 with the frame at (100, 50) gives (20, 30, 640, 360);
		// width and height never drop below 2.
		var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
		var frame = CaptureInterop.WindowFrameBounds(hwnd);
		var tl = VideoCanvas.PointToScreen(new Point(0, 0));
		var br = VideoCanvas.PointToScreen(new Point(VideoCanvas.ActualWidth, VideoCanvas.ActualHeight));
		var x = (int)Math.Round(tl.X) - frame.Left;
		var y = (int)Math.Round(tl.Y) - frame.Top;
		var w = (int)Math.Round(br.X - tl.X);
		var h = (int)Math.Round(br.Y - tl.Y);
		return new PixelRect(x, y, Math.Max(2, w), Math.Max(2, h));
	}

	/// <summary>The video area in screen pixels — the countdown overlay is positioned there.</summary>
	private CaptureInterop.RECT VideoAreaScreenRect()
	{
		var tl = VideoCanvas.PointToScreen(new Point(0, 0));
		var br = VideoCanvas.PointToScreen(new Point(VideoCanvas.ActualWidth, VideoCanvas.ActualHeight));
		// Same rounding as VideoAreaCrop but in absolute screen coordinates, for the countdown
		// overlay.
		return new CaptureInterop.RECT { Left = (int)Math.Round(tl.X), Top = (int)Math.Round(tl.Y), Right = (int)Math.Round(br.X), Bottom = (int)Math.Round(br.Y) };
	}

	/// <summary>Counts the area down — or not at all with no delay and no sound to wait for. <paramref name="area"/> is where the overlay goes; <paramref name="audio"/> gates the whole thing on its sound source being ready (<see cref="RecordingAudio.Ready"/>) — shown as "Initializing…" instead, then the countdown starts once it is. Click the button again to cancel; returns <see langword="false"/> if the countdown was cancelled.</summary>
	private async Task<bool> CountdownAsync(Func<CaptureInterop.RECT> area, RecordingAudio audio)
	{
		// With no delay and the sound already ready, it returns at once, with no overlay, no UI
		// change and _countdown left null.
		if (_data.RecordDelay <= 0 && audio.Ready.IsCompleted) return true;
		// Storing the source in _countdown lets CloseIdleRegion and the cancel button stop it, and
		// keeps CanStartRecording refusing meanwhile.
		var cts = _countdown = new CancellationTokenSource();
		var overlay = new CountdownOverlay();
		CancelRecordButton.Visibility = Visibility.Visible;
		RecordIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD0, 0x00)); // still working towards recording
		RecordChevron.Visibility = Visibility.Collapsed;
		RecordButton.ToolTip = "Getting ready — click to cancel";
		try
		{
			if (!audio.Ready.IsCompleted)
			{
				RecordText.Text = "Initializing…";
				BuildRecordSection();
				UpdateRecordSection();
				_regionWindows?.SetStarting("Initializing…");
				ShowMessage("Initializing… waiting for Windows to get the sound devices ready");
				// Task.WhenAny does not throw, so the next line turns a cancelled wait into
				// OperationCanceledException for the catch below.
				await Task.WhenAny(audio.Ready, Task.Delay(Timeout.Infinite, cts.Token));   // cts.Cancel() ends the wait
				cts.Token.ThrowIfCancellationRequested();
			}
			RecordButton.ToolTip = "Counting down — click to cancel";
			// Example: a delay of 3 shows "Starts in 3", "2", "1", each held for one second, then
			// falls through to return true.
			var n = _data.RecordDelay;
			while (n > 0)
			{
				RecordText.Text = $"Starts in {n}";
				// The section is rebuilt only on the first step; later steps just update it.
				if (n == _data.RecordDelay) BuildRecordSection();
				UpdateRecordSection();
				_regionWindows?.SetCountdown(n);
				ShowMessage($"Recording starts in {n}…");
				// area() is read again each second, so the overlay follows a window or region that
				// moves during the countdown.
				overlay.Show(area(), n);
				await Task.Delay(1000, cts.Token);   // cts.Cancel() ends the wait
				n--;
			}
		}
		catch (OperationCanceledException)
		{
			// cancelled
		}
		finally
		{
			// The finally restores the normal button on every outcome, and clearing _countdown
			// before returning lets the caller's own start proceed.
			overlay.Close();
			_countdown = null;
			CancelRecordButton.Visibility = Visibility.Collapsed;
			RecordIcon.ClearValue(TextBlock.ForegroundProperty);
			RecordChevron.Visibility = Visibility.Visible;  // the normal button's arrow is back
			RecordText.Text = "Record";
			RecordButton.ToolTip = "Record the video area or a region of the screen (Ctrl+Shift+R starts / stops)";
			BuildRecordSection();
		}
		// The token, not the exception, decides the result, so a cancel during the sound wait and
		// one during the count are reported alike.
		if (cts.IsCancellationRequested) ShowMessage("Recording cancelled");
		return !cts.IsCancellationRequested;
	}

	internal async Task StartAreaRecordingAsync()
	{
		if (!CanStartRecording()) return;
		if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;   // the video area has to be on screen to be recorded
		// The using disposes the sound source when this method returns, whether it started, failed
		// or was cancelled.
		using var audio = PrepareAudio(_data.RecordSoundArea);
		if (!await CountdownAsync(VideoAreaScreenRect, audio)) return;
		ScreenRecorder? rec = null;
		_startingRecording = true;   // keeps a second start out while this one is starting
		try
		{
			ShowStarting();
			var options = NewOptions(audio, _data.RecordCursorArea);
			// Captures this window with a crop relative to its frame.
			rec = ScreenRecorder.ForWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle, VideoAreaCrop(), options);
			await rec.StartAsync();
		}
		catch (Exception ex)
		{
			App.Log("Start recording failed: " + ex);
			// rec is still null if ForWindow threw, so nothing is stopped and a null path is
			// passed on; otherwise the half-started recorder is stopped before its file is
			// removed.
			if (rec != null) await rec.StopAsync();
			TryDeleteEmpty(rec?.OutputPath);
			ShowMessage("Couldn't start recording: " + ex.Message);
			return;
		}
		finally { _startingRecording = false; RecordText.Text = "Record"; }
		BeginRecordingUi(rec, region: false);
	}

	// Whole-screen recording — a screen is picked, then recorded as a region covering it.
	private async Task StartScreenRecordingAsync()
	{
		// _pickingScreen keeps a second screen picker from opening while one is up.
		if (_pickingScreen || !CanStartRecording()) return;
		_pickingScreen = true;
		RegionSelection? sel;
		try
		{
			sel = await ScreenPicker.PickAsync();
		}
		finally { _pickingScreen = false; }
		// A chosen screen goes through the region path as a preset, which skips the region
		// selector.
		if (sel is { } chosen) await StartRegionRecordingAsync(chosen);
	}

	internal async Task StartRegionRecordingAsync(RegionSelection? preset = null)
	{
		if (!CanStartRecording()) return;
		// Begin the sound source's setup before the selection UI appears.
		var audio = PrepareAudio(_data.RecordSoundRegion);
		try
		{
			// Offers the remembered region only when remembering is switched on and that region
			// still fits on one monitor; the selector also receives audio.Ready.
			var sel = preset ?? await RegionSelector.SelectAsync(_data.RecordRememberRegion ? LastRegion()?.Region : null, audio.Ready);
			// A cancelled selection returns here, and the finally still disposes the sound source.
			if (sel == null) return;
			// Something may have changed while the selector was up — re-check.
			if (!CanStartRecording()) return;
			RememberRegion(sel.Value.Region);
			CaptureInterop.Monitor mon = sel.Value.Monitor;
			_regionMonitor = mon;
			// Moved keeps a live recording's crop in step with the dragged area, converted to the
			// monitor's own coordinates.
			_regionWindows = new RegionRecordingWindows(sel.Value.Region, mon.Bounds, new RegionBarActions
			{
				TogglePause = TogglePauseRecording,
				Stop = () => StopRecordingAsync(showResult: true),
				StopKeepArea = () => StopRecordingAsync(showResult: true, keepArea: true),
				Cancel = () => CancelRecordingAsync(confirm: true),
				Snapshot = () => SnapshotRecording(),
				ToggleSound = ToggleRecordedSound,
				ToggleMicrophone = ToggleRecordedMicrophone,
				RecordAgain = () => RecordInRegionAsync(),
				CloseArea = CloseIdleRegion,
				Moved = r => _recorder?.UpdateCrop(CropOnMonitor(r, mon)),
				MoveEnded = RememberRegion
			});
			await RecordInRegionAsync(audio);
		}
		finally { audio?.Dispose(); }
	}

	/// <summary>Records the area of the selection windows after the countdown. With <paramref name="prepared"/>, that sound source is used for the recording.</summary>
	private async Task RecordInRegionAsync(RecordingAudio? prepared = null)
	{
		// Held in a local so the later ReferenceEquals checks can tell whether these windows were
		// closed or replaced meanwhile.
		var windows = _regionWindows;
		// Also reached from the bar's "record again" action, so it repeats the start guards itself
		// and needs existing selection windows and their monitor.
		if (windows == null || _regionMonitor is not { } mon || IsRecording || _startingRecording || _countdown != null) return;
		if (!Licensed("Recording")) return;
		using var audio = prepared ?? PrepareAudio(_data.RecordSoundRegion);
		// Read before the countdown, which marks the windows busy.
		bool wasIdle = windows.IsIdle;
		if (!await CountdownAsync(() => windows.Region, audio))
		{
			// Windows still busy from the first selection are closed; windows that were idle
			// before this round go back to idle.
			if (!wasIdle) CloseIdleRegion(); else windows.SetIdle(); // cancelled — back where this round started
			return;
		}
		// The selection windows were closed during the countdown.
		if (!ReferenceEquals(_regionWindows, windows)) return;
		ScreenRecorder? rec = null;
		_startingRecording = true;   // keeps a second start out while this one is starting
		try
		{
			ShowStarting();
			var options = NewOptions(audio, _data.RecordCursorRegion);
			// The crop is relative to the monitor's top-left, the frame ForMonitor captures in.
			rec = ScreenRecorder.ForMonitor(mon.Handle, CropOnMonitor(windows.Region, mon), options);
			await rec.StartAsync();
		}
		catch (Exception ex)
		{
			App.Log("Start region recording failed: " + ex);
			// Only close the selection windows if they are still these.
			if (ReferenceEquals(_regionWindows, windows)) CloseIdleRegion();
			if (rec != null) await rec.StopAsync();
			TryDeleteEmpty(rec?.OutputPath);
			ShowMessage("Couldn't start recording: " + ex.Message);
			return;
		}
		finally { _startingRecording = false; RecordText.Text = "Record"; }
		// The select windows may have gone away while the recorder was starting — stop it and drop the file.
		if (!ReferenceEquals(_regionWindows, windows))
		{
			await rec.StopAsync();
			// The file is deleted outright here; a failure to delete is only logged.
			try { File.Delete(rec.OutputPath); } catch (Exception ex) { App.Log("Cancelled recording: " + ex.Message); }
			return;
		}
		// The area may have been moved while the recording started.
		rec.UpdateCrop(CropOnMonitor(windows.Region, mon));
		BeginRecordingUi(rec, region: true);
	}

	/// <summary>Closes the selection windows when the capture bar isn't recording.</summary>
	private void CloseIdleRegion()
	{
		// Never closes the selection windows while a recording runs.
		if (IsRecording) return;
		_countdown?.Cancel();                    // stops a countdown that's still running
		_regionWindows?.Close();
		_regionWindows = null;
		_regionMonitor = null;
		// Puts the window back after region use and rebuilds the record section for the idle
		// state.
		RestoreAfterRecording();
		BuildRecordSection();
	}

	/// <summary>Leaves the sound out of the current recording, or takes it back in (the bar's "mute" button).</summary>
	private void ToggleRecordedSound()
	{
		var rec = _recorder;
		// Does nothing without a recording or when it has no sound track.
		if (rec == null || !rec.HasSound) return;
		rec.SoundMuted = !rec.SoundMuted;
		ShowMessage(rec.SoundMuted ? "Sound is left out of the recording" : "Sound is being recorded");
		// Refreshes the buttons at once instead of on the next timer tick.
		OnRecordingTick();
	}

	/// <summary>Leaves the microphone out of the current recording — see <see cref="ToggleRecordedSound"/>.</summary>
	private void ToggleRecordedMicrophone()
	{
		var rec = _recorder;
		if (rec == null || !rec.HasMicrophone) return;
		rec.MicrophoneMuted = !rec.MicrophoneMuted;
		ShowMessage(rec.MicrophoneMuted ? "Microphone is left out of the recording" : "Microphone is being recorded");
		OnRecordingTick();
	}

	/// <summary>The selection rectangle relative to one monitor's top-left corner (the crop reference frame).</summary>
	private static PixelRect CropOnMonitor(CaptureInterop.RECT r, CaptureInterop.Monitor m) =>
		new PixelRect(r.Left - m.Bounds.Left, r.Top - m.Bounds.Top, r.Width, r.Height);

	/// <summary>The remembered recording region, as a selection on the monitor it's on — or <see langword="null"/>.</summary>
	private RegionSelection? LastRegion()
	{
		// The region is stored as "Left,Top,Right,Bottom", as RememberRegion writes it; a missing
		// value becomes an empty string.
		var parts = (_data.RecordLastRegion ?? string.Empty).Split(',');
		// Anything but exactly four integers yields null.
		if (parts.Length != 4 || !parts.All(s => int.TryParse(s, out _))) return null;
		var v = parts.Select(int.Parse).ToArray();
		var r = new CaptureInterop.RECT { Left = v[0], Top = v[1], Right = v[2], Bottom = v[3] };
		// Example: "100,100,900,600" is 800×500 and passes; anything under 16 pixels wide or high
		// is dropped.
		if (r.Width < 16 || r.Height < 16) return null;
		// The region must lie wholly within one monitor; one that spans monitors or lies off every
		// screen yields null.
		var mon = CaptureInterop.Monitors().FirstOrDefault(m => r.Left >= m.Bounds.Left && r.Top >= m.Bounds.Top && r.Right <= m.Bounds.Right && r.Bottom <= m.Bounds.Bottom);
		return mon != null ? new RegionSelection(mon, r) : null;
	}

	/// <summary>Saves the given region as the one to offer next time the selector opens.</summary>
	private void RememberRegion(CaptureInterop.RECT r)
	{
		// Also called when a drag ends, so it is a no-op while remembering is off.
		if (!_data.RecordRememberRegion) return;
		_data.RecordLastRegion = $"{r.Left},{r.Top},{r.Right},{r.Bottom}";
		SaveData();
	}

	private void BeginRecordingUi(ScreenRecorder rec, bool region)
	{
		_recorder = rec;
		_recordingRegion = region;
		if (region) MinimizeForRecording();
		// The timer is reused across recordings, so its handler is added only once; adding it each
		// time would run OnRecordingTick several times per tick.
		if (!_recTimerHooked) { _recTimer.Tick += (_, _) => OnRecordingTick(); _recTimerHooked = true; }
		_recTimer.Start();
		RegisterRecordingHotkeys();

		if (!region)
		{
			// The outline follows moves, resizes, state changes and canvas size changes;
			// CloseAreaOutline removes the same four handlers.
			_areaOutline = new RecordingOutline(this, false);
			LocationChanged += AreaOutline_Changed;
			SizeChanged += AreaOutline_Changed;
			StateChanged += AreaOutline_Changed;
			VideoCanvas.SizeChanged += AreaOutline_Changed;
			UpdateAreaOutline();
		}

		PauseRecordButton.Visibility = Visibility.Visible;
		SnapRecordButton.Visibility = Visibility.Visible;
		CancelRecordButton.Visibility = Visibility.Visible;
		RecordIcon.Foreground = Brushes.Red;
		RecordChevron.Visibility = Visibility.Collapsed;
		RecordButton.ToolTip = "Recording — click to stop (Ctrl+Shift+R)";
		BuildRecordSection();
		StartRecordExtras(region);

		// If the recorder stops by itself, finish the recording here.
		_ = rec.Completion.ContinueWith(_ => Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_recorder, rec)) _ = StopRecordingAsync(true); }));
		// First refresh right away rather than after the first tick.
		OnRecordingTick();
	}

	// Each timer tick while recording: timer text, pause button, crop follows the video area, sound buttons, status, disk space.
	private void OnRecordingTick()
	{
		var rec = _recorder;
		if (rec == null) return;
		if (!_recordingRegion)
		{
			// Lets the crop follow the video area as the window moves; errors are ignored and
			// retried next tick.
			try { rec.UpdateCrop(VideoAreaCrop()); } catch { }
			UpdateAreaOutline();
		}
		var els = rec.Elapsed;
		// Example: 75 seconds shows "01:15"; 3725 seconds shows "1:02:05".
		var timer = els.TotalHours >= 1 ? els.ToString(@"h\:mm\:ss") : els.ToString(@"mm\:ss");
		RecordText.Text = rec.Paused ? "Paused " + timer : timer;
		PauseRecordIcon.Text = rec.Paused ? "\uE768" : "\uE769";   // Play / Pause
		PauseRecordText.Text = rec.Paused ? "Resume" : "Pause";
		// The region bar gets the same timer, pause and sound state as the main window.
		_regionWindows?.Update(timer, rec.Paused, rec.HasSound, !rec.SoundMuted, rec.HasMicrophone, !rec.MicrophoneMuted);
		UpdateRecordSection();
		SoundRecordButton.Visibility = rec.HasSound ? Visibility.Visible : Visibility.Collapsed;
		MicRecordButton.Visibility = rec.HasMicrophone ? Visibility.Visible : Visibility.Collapsed;
		SoundRecordIcon.Text = rec.SoundMuted ? "\uE74F" : "\uE767";   // Mute / Sound
		SoundRecordButton.Opacity = rec.SoundMuted ? 0.6 : 1;
		SoundRecordButton.ToolTip = rec.SoundMuted ? "Sound is left out of the recording — click to record it" : "Sound is being recorded — click to leave it out";
		// Dimmed icon and tooltip mark the microphone as left out, as for sound above.
		MicRecordIcon.Text = rec.MicrophoneMuted ? "\uEC54" : "\uE720";
		MicRecordButton.Opacity = rec.MicrophoneMuted ? 0.6 : 1;
		MicRecordButton.ToolTip = rec.MicrophoneMuted ? "Microphone is left out — click to record it" : "Microphone is being recorded — click to leave it out";
		UpdateStatus();
		CheckMicrophone(rec);
		CheckStopAfter(rec);
		// Never let the disk fill to 0 — the recording already in the file would be lost with it.
		try
		{
			// Stops at half the amount CanStartRecording requires to start, so a recording can use
			// the space between the two limits before it is stopped.
			if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(rec.OutputPath))!).AvailableFreeSpace < MinFreeBytes / 2)
			{
				_ = StopRecordingAsync(showResult: true);
				MessageBox.Show(this, "Recording stopped because the disk is almost full.", "Recording", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
		catch { }
	}

	/// <summary>Reports a microphone that's chosen but not working — once, and again if it changes.</summary>
	private void CheckMicrophone(ScreenRecorder rec)
	{
		// The note is the error text when the microphone failed, the waiting text while it opens,
		// and null when there is no microphone, it is muted or it works.
		var note = rec.HasMicrophone && !rec.MicrophoneMuted
			? rec.MicrophoneProblem is { } problem ? "Couldn't use the microphone: " + problem
			  : rec.MicrophoneWaiting ? "Windows is still opening the microphone — it isn't being recorded yet"
			  : null
			: null;
		// An unchanged note shows nothing, so the message is not repeated on every tick.
		if (note == _microphoneNote) return;
		var hadNote = _microphoneNote != null;  // so that the microphone working again is reported too
		// Example: the waiting note followed by null reports "Microphone is being recorded" once.
		_microphoneNote = note;
		if (note != null) ShowMessage(note);
		else if (hadNote && !rec.MicrophoneMuted) ShowMessage("Microphone is being recorded");
	}

	private void AreaOutline_Changed(object? sender, EventArgs e) => UpdateAreaOutline();

	private void UpdateAreaOutline()
	{
		if (_areaOutline == null) return;
		// The outline hides while the window is minimized or hidden, or the canvas is narrower
		// than 2 pixels, and shows again on the next change or tick.
		if (WindowState == WindowState.Minimized || !IsVisible || VideoCanvas.ActualWidth < 2)
		{
			_areaOutline.Hide();
			return;
		}
		var tl = VideoCanvas.PointToScreen(new Point(0, 0));
		var br = VideoCanvas.PointToScreen(new Point(VideoCanvas.ActualWidth, VideoCanvas.ActualHeight));
		_areaOutline.Show(new CaptureInterop.RECT
		{
			Left = (int)Math.Round(tl.X), Top = (int)Math.Round(tl.Y),
			Right = (int)Math.Round(br.X), Bottom = (int)Math.Round(br.Y)
		});
	}

	private void CloseAreaOutline()
	{
		// A second call, or one when no outline was made, does nothing.
		if (_areaOutline == null) return;
		LocationChanged -= AreaOutline_Changed;
		SizeChanged -= AreaOutline_Changed;
		StateChanged -= AreaOutline_Changed;
		VideoCanvas.SizeChanged -= AreaOutline_Changed;
		_areaOutline.Close();
		_areaOutline = null;
	}

}
