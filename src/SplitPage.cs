/*
 * Lets the user place split points on a clip, trim off its ends and choose which of the resulting
 * parts to save, each as its own file. The player's cut positions, plus the clip's start and end,
 * define the parts, which Parts() rebuilds on every call. _skip remembers left-out stretches as
 * time ranges and ShowParts() turns them back into per-part flags. SplitAsync() either splits the
 * source directly or re-renders each kept part through the host, reporting combined progress.
 */
namespace CalvaVex;

using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalvaVex.Editing;

/// <summary>
/// Saves chosen stretches of the clip as separate videos.
/// You can drop a split wherever you like, and you can leave stretches out.
/// </summary>
internal sealed class SplitPage : EditPage
{
    public override TimelineMode Mode => TimelineMode.Cuts;

    private readonly EditJobPanel _job;
    private readonly StackPanel _list = new();
    /// <summary>
    /// Source-time ranges the user has left out. They are kept as ranges rather than part numbers,
    /// so a choice survives when splits are added or moved.
    /// </summary>
    private List<(double Start, double End)> _skip = [];

    public SplitPage(EditVideoWindow host, MainWindow main) : base(host)
    {
        var trimStart = EditJobPanel.Small("⇤ Before here", () => Trim(0, _player.Position));
        trimStart.ToolTip = "Cut off everything before where the video is now";
        var trimEnd = EditJobPanel.Small("After here ⇥", () => Trim(_player.Position, _player.Length));
        trimEnd.ToolTip = "Cut off everything after where the video is now";

        var panel = new StackPanel();

        panel.Children.Add(Pane.Head("Split"));
        panel.Children.Add(Pane.Buttons(
            EditJobPanel.Small("✂ Add here (S)", () => _player.AddCut(_player.Position)),
            EditJobPanel.Small("Remove (Del)", _player.RemoveSelectedCut),
            EditJobPanel.Small("Clear all", _player.ClearCuts)));
        var whatYouCanDo = Pane.Hint("Or click the filmstrip to add a split, and drag it to move it.");
        whatYouCanDo.ToolTip = "Right-click a split, or its ✕, to remove it · the ruler above the filmstrip scrubs · the mouse wheel zooms";
        panel.Children.Add(whatYouCanDo);

        panel.Children.Add(Pane.Head("Trim off everything"));
        // Drops every removed range that reaches within 0.02 s of either end of the clip, so trims
        // made with the two buttons above go away while cut-outs in the middle stay.
        panel.Children.Add(Pane.Buttons(trimStart, trimEnd,
            EditJobPanel.Small("Undo trimming", () => Host.Change(e => e with
            {
                Cuts = [.. e.Cuts.Where(c => c.Start > 0.02 && c.End < e.Length - 0.02)]
            }))));

        panel.Children.Add(Pane.Head("Parts  (click one to leave it out)"));
        panel.Children.Add(_list);

        // The job panel's busy state feeds the window's primary button, so a change in it must
        // refresh that button.
        _job = new EditJobPanel(host, main, main.EditFolder(MainWindow.EditKind.Split, _path), host.SourceHeight, audio: true, convert: false);
        _job.BusyChanged += host.UpdatePrimary;
        panel.Children.Add(_job);

        Content = panel;
        // Any change to the splits renumbers the parts, so the list is rebuilt each time.
        _player.CutsChanged += ShowParts;
        ShowParts();
    }

    public override string PrimaryText
    {
        get
        {
            var parts = Parts();
            var kept = parts.Count(p => Saved(p));
            if (kept == 0) return "Choose a part to save";
            // A single part with no edits would just copy the clip, so the user is asked for a
            // split instead.
            if (kept == 1 && parts.Count == 1) return Host.HasEdits ? "Save 1 part" : "Add a split first";
            if (kept == parts.Count) return $"Split into {kept} parts";
            return $"Save {kept} of {parts.Count} parts";
        }
    }

    public override bool PrimaryOn
    {
        get
        {
            var parts = Parts();
            // Kept in step with the guard in SplitAsync: at least one kept part, and either a real
            // split or some edit to apply.
            return parts.Any(Saved) && (parts.Count > 1 || Host.HasEdits);
        }
    }

    // Awaited rather than fire-and-forget, so any error comes back to the window to be explained.
    public override Task? Primary() => SplitAsync();

    public override bool Busy => _job.IsBusy;
    public override void CancelWork() => _job.Cancel();

    /// <summary>A part that has been trimmed off has not really been kept: there is nothing left of it.</summary>
    private static bool Saved(Part p) => !p.Skip && !p.CutOut;

    public override bool OnKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Returning true marks the key as handled by this page.
            case Key.Delete or Key.Back:
                _player.RemoveSelectedCut();
                return true;
            case Key.M or Key.S:
                _player.AddCut(_player.Position);
                return true;
        }
        return false;
    }

    public override void EditChanged() => ShowParts();

    private void Trim(double from, double to)
    {
        // Spans under 0.05 s are ignored, so a click at the very start or end does not add an
        // empty cut-out.
        if (to - from < 0.05) return;
        Host.Change(e => e.CutOut(from, to));
    }

    /// <summary>The parts the cuts leave, in order.</summary>
    private List<Part> Parts()
    {
        // With splits at 5 and 12 on a 20 s clip, the bounds are 0, 5, 12 and 20, which gives
        // parts 1 to 3.
        var bounds = _player.Cuts.Prepend(0).Append(_player.Length).ToList();
        var time = new EditTime(Host.Edit);
        List<Part> parts = [];
        for (var i = 0; i + 1 < bounds.Count; i++)
        {
            var (a, b) = (bounds[i], bounds[i + 1]);
            // A part counts as skipped when more than half of it lies inside skipped ranges. After
            // a split moves, the part still carrying most of an old range stays left out.
            var removed = _skip.Sum(s => Math.Max(0, Math.Min(s.End, b) - Math.Max(s.Start, a)));
            // CutOut marks a part whose length in the edited output is under 0.1 s, meaning the
            // edit has removed almost all of it.
            parts.Add(new Part(i + 1, a, b, removed > (b - a) / 2, time.ToOutput(b) - time.ToOutput(a) < 0.1));
        }
        return parts;
    }

    /// <summary>What has been trimmed off reads as what it is, on the filmstrip and in the list.</summary>
    private void ShowParts()
    {
        var parts = Parts();
        // Rebuilt from the current parts, so _skip always matches whole part bounds and the
        // filmstrip shows the same ranges.
        _skip = [.. parts.Where(p => p.Skip).Select(p => (p.Start, p.End))];
        _player.Skipped = _skip;

        _list.Children.Clear();
        foreach (var p in parts)
        {
            var saved = Saved(p);

            var row = new DockPanel();
            var goto_ = new TextBlock { Text = "▸ Go", Foreground = Brushes.White, Cursor = Cursors.Hand, Margin = new Thickness(10, 0, 0, 0), ToolTip = "Go to the start of this part", VerticalAlignment = VerticalAlignment.Center };
            // Handled stops the click bubbling up to the row, which would otherwise toggle the
            // part as well.
            goto_.MouseLeftButtonUp += (_, e) => { _player.SeekTo(p.Start); e.Handled = true; };
            DockPanel.SetDock(goto_, Dock.Right);
            row.Children.Add(goto_);
            row.Children.Add(new TextBlock
            {
                Text = $"{(saved ? "☑" : "☐")}  Part {p.Number}:  {MiniPlayer.Fmt(p.Start)} – {MiniPlayer.Fmt(p.End)}   ({p.End - p.Start:F1} s)" + (p.CutOut ? "   trimmed off" : p.Skip ? "   not saved" : ""),
                Foreground = saved ? Brushes.White : EditJobPanel.Grey,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            var rowBorder = new Border
            {
                Background = saved ? EditTimeline.PartBrushes[(p.Number - 1) % 2] : ToolUi.Field,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 0, 0, 4),
                Child = row,
                Cursor = p.CutOut ? null : Cursors.Hand,
                ToolTip = p.CutOut ? "This part has been trimmed off or cut out" : p.Skip ? "Click to save this part" : "Click to leave this part out"
            };
            // Parts that have been trimmed off cannot be toggled, since nothing of them is left to
            // save.
            if (!p.CutOut) rowBorder.MouseLeftButtonUp += (_, _) => Toggle(p);
            _list.Children.Add(rowBorder);
        }

        // The primary button's text and state depend on the parts, so they are refreshed here.
        Host.UpdatePrimary();
    }

    private void Toggle(Part p)
    {
        // Removes every range overlapping the part, not only one equal to it, because ranges kept
        // from older bounds may only partly cover it.
        if (p.Skip) _skip.RemoveAll(s => s.Start < p.End && s.End > p.Start);
        else _skip.Add((p.Start, p.End));
        ShowParts();
    }

    internal async Task<IReadOnlyList<string>?> SplitAsync()
    {
        var parts = Parts();
        var keep = parts.Where(Saved).ToList();
        // && binds tighter than ||, so this returns when nothing is kept, when one unedited part
        // is all there is, or when a job is already running.
        if (keep.Count == 0 || parts.Count == 1 && !Host.HasEdits || _job.IsBusy) return null;
        _player.Pause();

        var name = Path.GetFileNameWithoutExtension(_path);
        // The edit and sound settings are captured before the job starts, so changes made in the
        // window while it runs do not affect it.
        var edit = Host.Edit;
        var sound = Host.SoundSettings;

        return await _job.RunAsync("Splitting", async (options, progress, ct) =>
        {
            // Names use each part's own number, so saving parts 1 and 3 gives files for part 1 and
            // part 3.
            var outputs = EditJobPanel.FreeNames(_job.Folder, name, i => $"part {keep[i - 1].Number}", keep.Count);

            // With nothing changed each part is a straight copy, much faster than re-encoding.
            // A change to the picture or to the sound needs the re-encode.
            if (edit.IsPlain && sound is null)
            {
                await VideoEditor.SplitAtAsync(_path,
                    parts.Skip(1).Select(p => TimeSpan.FromSeconds(p.Start)).ToList(),
                    parts.Select(p => keep.Contains(p)
                        ? outputs[keep.IndexOf(p)] : null).ToList(),
                    progress, ct, options);
                return outputs;
            }

            var time = new EditTime(edit);
            var points = keep.Select(p =>
                (time.ToOutput(p.Start), p.End >= edit.Length - 0.01 ? time.Total : time.ToOutput(p.End))).ToList();
            var total = points.Sum(x => x.Item2 - x.Item1);
            double done = 0;
            List<string> made = [];

            try
            {
                for (var i = 0; i < points.Count; i++)
                {
                    var (from, to) = points[i];
                    var before = done;
                    await Host.RenderAsync(edit, sound, outputs[i], options,
                        new Progress<double>(p => progress.Report((before + p * (to - from)) / total)),
                        ct, from, to);
                    made.Add(outputs[i]);
                    done += to - from;
                }
            }
            catch
            {
                // On failure or cancel, files already rendered are deleted before the error is
                // passed on. A failed delete is ignored so it cannot hide the original error.
                foreach (var file in made)
                {
                    try { File.Delete(file); } catch { }
                }
                throw;
            }

            return outputs;
        });
    }

    /// <summary>
    /// Number is 1-based and follows the part's position in source time. Start and End are source
    /// seconds.
    /// </summary>
    private sealed record Part(int Number, double Start, double End, bool Skip, bool CutOut);
}
