/*
 * Turns the video's sound into timed lines with a Whisper model, keeps them per video in a JSON
 * cache, and passes them to the host as caption lines. TranscribeAsync downloads the model if it
 * is missing, then reads the audio in 300-second chunks on a worker thread. Each recognized line
 * goes back to the UI thread to be appended, listed and reported as progress. Every change to the
 * shared _lines list is followed by SaveCache, LinesChanged and ShowLines. A non-null _cts marks a
 * run in progress, which blocks edits and keeps ShowLines from overwriting the progress text.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;
using Whisper.net;
using Whisper.net.Ggml;
using static CalvaVex.AppData;

namespace CalvaVex;

/// <summary>Offline speech-to-text with Whisper — words that jump to their moment in the video.
/// Audio only: the sound is read as 16 kHz mono.
/// The model downloads once and never uploads anything.</summary>
sealed class TranscriptPage : EditPage
{
	/// <summary>name, model id, file, MB.</summary>
	static readonly (string Name, GgmlType Type, string File, int Mb)[] Models =
	[
		("Tiny — fastest, rough", GgmlType.Tiny, "ggml-tiny.bin", 75),
		("Base — fast, good", GgmlType.Base, "ggml-base.bin", 142),
		("Small — slower, better", GgmlType.Small, "ggml-small.bin", 466),
		("Medium — slow, best", GgmlType.Medium, "ggml-medium.bin", 1500),
	];
	/// <summary>
	/// Index 0 is auto-detect, which is also where _lastLanguage starts; only Code reaches the
	/// model, and Name is what the list shows.
	/// </summary>
	static readonly (string Name, string Code)[] Languages =
	[
		("Detect automatically", "auto"),
		("English", "en"), ("Spanish", "es"), ("French", "fr"), ("German", "de"),
		("Italian", "it"), ("Portuguese", "pt"), ("Dutch", "nl"), ("Polish", "pl"),
		("Russian", "ru"), ("Ukrainian", "uk"), ("Turkish", "tr"), ("Arabic", "ar"),
		("Hindi", "hi"), ("Chinese", "zh"), ("Japanese", "ja"), ("Korean", "ko"),
	];
	/// <summary>
	/// Static, so the last choices carry over to the next file; the model starts at index 1, the
	/// Base entry.
	/// </summary>
	static int _lastModel = 1, _lastLanguage;
	readonly MainWindow _main;
	readonly ComboBox _model, _language;
	readonly CheckBox _translate;
	readonly TextBlock _modelNote, _status;
	readonly Button _go;
	readonly System.Windows.Controls.ProgressBar _bar;
	readonly WrapPanel _saveRow;
	string BaseTitle => Host.BaseTitle;
	System.Windows.Shell.TaskbarItemInfo TaskbarItemInfo => Host.TaskbarItemInfo;
	readonly ListBox _list;
	readonly TextBox _find;
	List<Line> _lines = [];
	public IReadOnlyList<Line> Lines => _lines;
	public override bool Fills => true;

	/// <summary>
	/// Builds the model and language choices, the Transcribe button with its progress, the caption
	/// options, the save buttons, the search box and the list of lines, then shows what was
	/// transcribed for this video before. Clicking a line plays from it, double-clicking rewords it.
	/// </summary>
	public TranscriptPage(EditVideoWindow host, MainWindow main) : base(host)
	{
		_main = main;
		_model = ToolUi.Combo(Models.Select(m => m.Name), _lastModel);
		_language = ToolUi.Combo(Languages.Select(l => l.Name), _lastLanguage);
		_translate = ToolUi.Check("Translate into English");
		_modelNote = Pane.Hint("");
		_status = Pane.Hint("");
		_go = ToolUi.Button("Transcribe", () => { if (_cts is not null) _cts.Cancel(); else _ = TranscribeAsync(); }, primary: true);
		_bar = ToolUi.Progress();
		_bar.Visibility = System.Windows.Visibility.Collapsed;
		_model.SelectionChanged += (_, _) => UpdateModelNote();
		UpdateModelNote();

		_captions = ToolUi.Check("Show the lines as captions on the video");
		_capSize = ToolUi.Combo(["Small", "Medium", "Large"], 1);
		_capPlace = ToolUi.Combo(["At the bottom", "At the top"]);
		_capBox = ToolUi.Check("On a dark box", true);
		_captions.Click += (_, _) => Captions();
		_capBox.Click += (_, _) => Captions();
		_capSize.SelectionChanged += (_, _) => Captions();
		_capPlace.SelectionChanged += (_, _) => Captions();

		_saveRow = ToolUi.Wrap(ToolUi.Button("Save subtitles (.srt)", () => Save("srt")), ToolUi.Button("Save as text", () => Save("txt")));
		_find = new TextBox { Background = ToolUi.Field, Foreground = ToolUi.Text, BorderBrush = ToolUi.Line, CaretBrush = ToolUi.Text, Padding = new System.Windows.Thickness(3, 2, 3, 2) };
		_find.TextChanged += (_, _) => ShowLines();
		_list = new ListBox { ItemTemplate = LineTemplate(), Background = ToolUi.Field, Foreground = ToolUi.Text, BorderBrush = ToolUi.Line };
		_list.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
		// A line picked by hand plays from its start; one picked by Follow leaves playback alone.
		_list.SelectionChanged += (_, _) => { if (!_following && _list.SelectedItem is Line l) _player.SeekTo(l.Start); };
		_list.MouseDoubleClick += (_, _) => Reword();
		_player.PositionChanged += Follow;
		// Closing the window stops a run, as the window's Cancel does.
		host.Closed += (_, _) => _cts?.Cancel();

		var top = new StackPanel();
		top.Children.Add(Pane.Head("Speech to text"));
		top.Children.Add(Pane.Line("Model", _model));
		top.Children.Add(_modelNote);
		top.Children.Add(Pane.Line("Language", _language));
		top.Children.Add(_translate);
		top.Children.Add(ToolUi.Row(_go));
		top.Children.Add(_bar);
		top.Children.Add(_status);
		top.Children.Add(Pane.Head("Captions"));
		top.Children.Add(_captions);
		top.Children.Add(ToolUi.Wrap(_capSize, _capPlace, _capBox));
		top.Children.Add(Pane.Head("Lines  (double-click one to correct it)"));
		top.Children.Add(_saveRow);
		top.Children.Add(Pane.Line("Find", _find));
		var root = new DockPanel();
		DockPanel.SetDock(top, Dock.Top);
		root.Children.Add(top);
		root.Children.Add(_list);
		Content = root;

		LoadSaved();
		if (_lines.Count > 0) LinesChanged();
		EditChanged();
		ShowLines();
	}

	/// <summary>A transcription is running; the window's Cancel and closing stop it.</summary>
	public override bool Busy => _cts is not null;
	public override void CancelWork() => _cts?.Cancel();

	/// <summary>
	/// EditChanged maps a stored size back to an index by exact match, so a size not in this array
	/// shows as index 0.
	/// </summary>
	static readonly double[] CaptionSizes = [4, 5.5, 7.5];
	readonly CheckBox _captions;
	readonly ComboBox _capSize, _capPlace;
	readonly CheckBox _capBox;
	bool _showingCaptions;
	/// <summary>
	/// Writes the caption controls into the host's edit; unchecked clears Captions to null, and
	/// place index 1 means top.
	/// </summary>
	void Captions()
	{
		if (_showingCaptions)
			return;
		Host.Change(e => e with { Captions = _captions.IsChecked == true
			? new(CaptionSizes[Math.Max(0, _capSize.SelectedIndex)], _capPlace.SelectedIndex == 1, _capBox.IsChecked == true)
			: null });
	}
	public override void EditChanged()
	{
		// Raised while EditChanged sets the controls from the edit, so Captions returns early
		// instead of writing the same values back.
		_showingCaptions = true;
		_captions.IsChecked = Host.Edit.Captions is not null;
		if (Host.Edit.Captions is { } c)
		{
			_capSize.SelectedIndex = Math.Max(0, Array.IndexOf(CaptionSizes, c.Size));
			_capPlace.SelectedIndex = c.Top ? 1 : 0;
			_capBox.IsChecked = c.Box;
		}
		_showingCaptions = false;
	}
	/// <summary>
	/// Copies every line into a CaptionLine, so the captions always match the full list, not the
	/// filtered view.
	/// </summary>
	void LinesChanged() => Host.SetCaptionLines(_lines.Select(l => new CalvaVex.Editing.CaptionLine(l.Start, l.End, l.Text)).ToList());

	CancellationTokenSource? _cts;
	/// <summary>
	/// Marks a selection made by Follow rather than by the user.
	/// </summary>
	bool _following;

	/// <summary>What's said is a guess at a name, an accent, a song — so it's editable.
	/// Double-click a line to set it; saving writes the same corrections a person would read.</summary>
	void Reword()
	{
		// Editing is refused during a run because the worker is still adding to the same list.
		if (_cts is not null || _list.SelectedItem is not Line line)
			return;
		if (Prompt.Show(Host, "Correct this line", "What's said at " + line.Time + ":", line.Text) is { } text)
			SetText(line, text.Trim());
	}
	internal void SetText(Line line, string text)
	{
		// Line is a record, so IndexOf matches by value and finds the first of two identical
		// lines.
		int i = _lines.IndexOf(line);
		if (i < 0 || text == line.Text)
			return;
		// Clearing the text deletes the line outright.
		if (text.Length == 0)
			_lines.RemoveAt(i);
		else
			_lines[i] = line with { Text = text };
		SaveCache();
		LinesChanged();
		ShowLines();
	}

	static string ModelsFolder => Path.Combine(DataDirectory, "models");
	static string ModelPath(int i) => Path.Combine(ModelsFolder, Models[i].File);
	/// <summary>
	/// Key is the lower-cased full path, hashed with SHA-1 and cut to 16 hex characters, so
	/// differently cased paths to one file share a cache.
	/// </summary>
	static string TranscriptCache(string video) =>
		Path.Combine(DataDirectory, "transcripts",
			Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(video).ToLowerInvariant()))).Substring(0, 16) + ".json");

	void UpdateModelNote()
	{
		int i = Math.Max(0, _model.SelectedIndex);
		_modelNote.Text = File.Exists(ModelPath(i))
			? "Ready on this PC"
			: $"Downloads once ({Models[i].Mb} MB), then works offline";
	}

	void ShowLines()
	{
		string find = _find.Text.Trim();
		// Always a fresh list, so the ListBox picks up every change; the search ignores case.
		_list.ItemsSource = find.Length == 0 ? _lines.ToList()
			: _lines.Where(l => l.Text.Contains(find, StringComparison.CurrentCultureIgnoreCase)).ToList();
		_saveRow.IsEnabled = _lines.Count > 0;
		// During a run the status belongs to Say, so the counts are skipped.
		if (_cts is null)
			_status.Text = _lines.Count == 0
				? "Choose the options and click Transcribe. The sound stays on this PC."
				: $"{_lines.Count} lines · {_lines.Sum(l => l.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length)} words"
				  + (find.Length > 0 ? $" · {((System.Collections.ICollection?)_list.ItemsSource)?.Count ?? 0} match \"{find}\"" : "");
	}

	/// <summary>Scroll to and highlight the line being spoken — only while still watching.</summary>
	void Follow(double pos)
	{
		if (!_player.IsPlaying || _lines.Count == 0)
			return;
		// Relies on lines being in start order; the 0.05 s lead means position 12.97 already picks
		// a line starting at 13.0.
		var line = _lines.LastOrDefault(l => l.Start <= pos + 0.05);
		if (line is null || ReferenceEquals(line, _list.SelectedItem))
			return;
		_following = true;
		_list.SelectedItem = line;
		// If a search filter hides the line, the selection stays empty and nothing scrolls.
		if (_list.SelectedItem is not null) _list.ScrollIntoView(line);
		_following = false;
	}

	internal async Task TranscribeAsync()
	{
		// The choice of model costs two minutes or an hour — keep it between files.
		int modelIndex = _model.SelectedIndex;
		// Whisper wants the language code — "English" in the list, "en" when it runs.
		string lang = Languages[Math.Max(0, _language.SelectedIndex)].Code;
		bool translate = _translate.IsChecked == true;
		_lastModel = modelIndex; _lastLanguage = _language.SelectedIndex;
		_cts = new CancellationTokenSource();
		var ct = _cts.Token;
		_go.Content = "Stop";
		_bar.Visibility = System.Windows.Visibility.Visible;
		_bar.Value = 0;
		// Locked for the run so the settings shown match those in use.
		_model.IsEnabled = _language.IsEnabled = _translate.IsEnabled = false;
		TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
		var found = new List<Line>();
		var sw = System.Diagnostics.Stopwatch.StartNew();
		try
		{
			// The model, downloaded once and kept.
			string model = ModelPath(modelIndex);
			if (!File.Exists(model))
			{
				Directory.CreateDirectory(ModelsFolder);
				// Downloads to a .part file and renames it at the end, so an interrupted download
				// never leaves a file at the model path.
				string partial = model + ".part";
				// Progress uses the approximate size, is capped at 0.99, and fills only the first
				// 15% of the bar: 71 of 142 MB gives 0.075.
				long expected = Models[modelIndex].Mb * 1024L * 1024L;
				await using (var src = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(Models[modelIndex].Type, cancellationToken: ct))
				await using (var dst = File.Create(partial))
				{
					var buf = new byte[1 << 20];
					long total = 0;
					for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
					{
						await dst.WriteAsync(buf.AsMemory(0, n), ct);
						total += n;
						Say(Math.Min(0.99, total / (double)expected) * 0.15, $"Downloading the speech model… {total >> 20} of about {Models[modelIndex].Mb} MB (only this once)");
					}
				}
				File.Move(partial, model, true);
				UpdateModelNote();
			}

			var length = _player.Length;
			const double chunk = 300;
			// 0 when the model was already present, about 0.15 after a download; transcription
			// fills the rest of the bar.
			double baseP = _bar.Value;
			// The previous lines are dropped and the list now shows the growing result; on Stop,
			// the lines found so far stay but are not cached or sent as captions.
			_lines = found;
			await Task.Run(async () =>
			{
				using var factory = WhisperFactory.FromPath(model);
				// Leaves one core free, but always uses at least one thread.
				var builder = factory.CreateBuilder().WithLanguage(lang).WithThreads(Math.Max(1, Environment.ProcessorCount - 1));
				if (translate) builder = builder.WithTranslate();
				using var processor = builder.Build();
				using var reader = new Editing.PcmReader(_path, false);
				if (!reader.HasAudio)
					throw new InvalidOperationException("This video has no sound.");
				for (double at = 0; at < length;)
				{
					ct.ThrowIfCancellationRequested();
					// The last chunk is shortened to what remains of the video.
					var pcm = reader.ReadMono16k(TimeSpan.FromSeconds(Math.Min(chunk, length - at)));
					// Fewer than 1600 samples is under 0.1 s at 16 kHz, treated as the end of the
					// sound.
					if (pcm.Length < 1600) break;
					double offset = at;
					await foreach (var seg in processor.ProcessAsync(pcm, ct))
					{
						var text = seg.Text.Trim();
						if (text.Length == 0 || text == "[BLANK_AUDIO]" || text == "[MUSIC]" || text == "(music)")
							continue;
						// Segment times are relative to the chunk, so the chunk start is added:
						// 12.4 s in the third chunk becomes 612.4 s.
						var line = new Line(offset + seg.Start.TotalSeconds, offset + seg.End.TotalSeconds, text);
						// Spreads the line's end over the remaining bar: baseP 0.15 and an end at
						// 300 s of 600 s gives 0.575.
						double p = baseP + (1 - baseP) * Math.Min(1, line.End / length);
						// found is only touched on the UI thread, which ShowLines also reads.
						await Dispatcher.InvokeAsync(() =>
						{
							found.Add(line);
							ShowLines();
							_list.ScrollIntoView(line);
							Say(p, "Transcribing… " + MiniPlayer.Fmt(line.End).Split('.')[0] + " of " + MiniPlayer.Fmt(length).Split('.')[0]);
						});
					}
					// Silence and music say no words — the bar carries on regardless.
					double done = baseP + (1 - baseP) * Math.Min(1, (at + chunk) / length);
					// Moves the bar to the chunk's end even when it held no speech, keeping the
					// current status text.
					await Dispatcher.InvokeAsync(() => Say(done, _status.Text));
					at += chunk;
				}
			}, ct);
			App.Log($"Transcribed {Path.GetFileName(_path)}: {found.Count} lines in {sw.Elapsed.TotalSeconds:F0}s (model {Models[modelIndex].File}, {lang}{(translate ? ", translated" : "")})");
			SaveCache();
			LinesChanged();
			_status.Text = "Done in " + Fmt(sw.Elapsed) + ".";
			// An inactive window keeps a paused taskbar mark so the finished run stands out;
			// finally leaves it alone, and ClearTaskbar clears it on the next activation.
			if (!Host.IsActive) TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Paused;
		}
		catch (OperationCanceledException) { _status.Text = "Stopped."; }
		catch (Exception ex)
		{
			App.Log("Transcribe failed: " + ex);
			System.Windows.MessageBox.Show(Host, "Couldn't transcribe: " + ex.Message, BaseTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
		}
		finally
		{
			_cts = null;
			_go.Content = _lines.Count > 0 ? "Transcribe again" : "Transcribe";
			_bar.Visibility = System.Windows.Visibility.Collapsed;
			_model.IsEnabled = _language.IsEnabled = _translate.IsEnabled = true;
			Host.Title = BaseTitle;
			if (TaskbarItemInfo.ProgressState == System.Windows.Shell.TaskbarItemProgressState.Normal)
				TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
			Host.Activated += ClearTaskbar;
			// ShowLines replaces the status with counts, so "Done…" or "Stopped." is kept and put
			// in front of them.
			string status = _status.Text;
			ShowLines();
			if (status.StartsWith("Done") || status.StartsWith("Stopped"))
				_status.Text = status + "  " + _status.Text;
		}
	}

	void Say(double p, string text)
	{
		_bar.Value = p;
		_status.Text = text;
		// Progress also shows in the window title, e.g. 0.575 as "58% — " before the base title.
		Host.Title = $"{p * 100:F0}% — {BaseTitle}";
		TaskbarItemInfo.ProgressValue = p;
	}

	/// <summary>
	/// Removes itself after one activation.
	/// </summary>
	void ClearTaskbar(object? s, EventArgs e)
	{
		TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
		Host.Activated -= ClearTaskbar;
	}

	/// <summary>
	/// 42 s stays "42 s"; 75 s becomes "1 min 15 s".
	/// </summary>
	static string Fmt(TimeSpan t) =>
		t.TotalMinutes < 1 ? $"{t.TotalSeconds:F0} s" : $"{(int)t.TotalMinutes} min {t.Seconds} s";

	string PlainText(bool withTimes) =>
		string.Join(Environment.NewLine, _lines.Select(l => withTimes ? "[" + l.Time + "] " + l.Text : l.Text));

	/// <summary>SubRip — the format every player and every editor opens.</summary>
	internal string Srt()
	{
		// Hours come from TotalHours, so they do not wrap at a day; 3725.5 s becomes 01:02:05,500.
		static string T(double s) { var t = TimeSpan.FromSeconds(s); return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}"; }
		var sb = new StringBuilder();
		// Cues are numbered from 1, each followed by a blank line.
		for (int i = 0; i < _lines.Count; i++)
			sb.Append(i + 1).AppendLine().Append(T(_lines[i].Start)).Append(" --> ").Append(T(_lines[i].End)).AppendLine().AppendLine(_lines[i].Text).AppendLine();
		return sb.ToString();
	}

	void Save(string kind)
	{
		if (_lines.Count == 0)
			return;
		var dlg = new Microsoft.Win32.SaveFileDialog { Title = kind == "srt" ? "Save subtitles" : "Save the transcript", Filter = kind == "srt" ? "Subtitles (*.srt)|*.srt" : "Text with times (*.txt)|*.txt|Text only (*.txt)|*.txt", InitialDirectory = _main.EditFolder(MainWindow.EditKind.Transcript, _path), FileName = Path.GetFileNameWithoutExtension(_path) + "." + kind };
		if (dlg.ShowDialog(Host) != true)
			return;
		// FilterIndex counts from 1, so the first text filter writes times and the second writes
		// text only.
		File.WriteAllText(dlg.FileName, kind == "srt" ? Srt() : PlainText(dlg.FilterIndex == 1), Encoding.UTF8);
		_status.Text = "Saved " + Path.GetFileName(dlg.FileName);
	}

	/// <summary>
	/// A failed cache write is only logged; the lines on screen are unaffected.
	/// </summary>
	void SaveCache()
	{
		try
		{
			string cache = TranscriptCache(_path);
			Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
			File.WriteAllText(cache, JsonSerializer.Serialize(_lines));
		}
		catch (Exception ex) { App.Log("Transcript cache: " + ex.Message); }
	}

	/// <summary>
	/// A missing or unreadable cache leaves the current lines untouched.
	/// </summary>
	void LoadSaved()
	{
		try
		{
			string cache = TranscriptCache(_path);
			if (!File.Exists(cache))
				return;
			_lines = JsonSerializer.Deserialize<List<Line>>(File.ReadAllText(cache)) ?? [];
			_go.Content = "Transcribe again";
		}
		catch { }
	}

	/// <summary>
	/// Each row puts the time in a fixed 64-pixel column on the left, and the text wraps in the
	/// space that remains.
	/// </summary>
	static System.Windows.DataTemplate LineTemplate()
	{
		var root = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.DockPanel));
		root.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(2));
		var time = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
		time.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("Time"));
		time.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6f, 0xa8, 0xe8)));
		time.SetValue(System.Windows.FrameworkElement.WidthProperty, 64.0);
		time.SetValue(System.Windows.Controls.DockPanel.DockProperty, System.Windows.Controls.Dock.Left);
		root.AppendChild(time);
		var text = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
		text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("Text"));
		text.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, System.Windows.TextWrapping.Wrap);
		root.AppendChild(text);
		return new System.Windows.DataTemplate { VisualTree = root };
	}

	public sealed record Line(double Start, double End, string Text)
	{
		/// <summary>
		/// Keeps only what comes before the first dot of the formatted start, which drops any
		/// fraction.
		/// </summary>
		public string Time => MiniPlayer.Fmt(Start).Split('.')[0];
	}
}
