/*
 * Holds every change made to a clip as one immutable record and derives new edits from it: each
 * editing method returns a copy made with "with" and leaves the original unchanged. The editing
 * methods keep the cut, speed and freeze lists sorted by source time, and cuts merged, which
 * EditTime relies on when it walks them in order. The query methods read the record as it stands:
 * which text layers show at a source second, the rate there, the output frame size and the phrases
 * of the summary.
 */
using System.Windows.Media;

namespace CalvaVex.Editing;

/// <summary>
/// Everything done to a clip in editing, described rather than executed.
/// Immutable and compared by value.
/// </summary>
internal sealed record VideoEdit
{
    /// <summary>
    /// Fewest source seconds that must remain after cutting; CutOut refuses a cut that would leave
    /// less, and KeepOnly refuses a shorter range.
    /// </summary>
    public const double MinKept = 0.2;

    public double Length { get; init; }
    public IReadOnlyList<CutPart> Cuts { get; init; } = [];
    public IReadOnlyList<SpeedPart> Speeds { get; init; } = [];
    public IReadOnlyList<FreezeFrame> Freezes { get; init; } = [];
    public double FadeIn { get; init; }
    public double FadeOut { get; init; }
    public int Turn { get; init; }
    public bool Flip { get; init; }
    public CropBox? Crop { get; init; }
    public LookSettings Look { get; init; } = LookSettings.None;
    /// <summary>
    /// 1 means unchanged, and PlainColour treats any value within 0.001 of it as normal.
    /// </summary>
    public double Saturation { get; init; } = 1;
    public IReadOnlyList<VideoText> Texts { get; init; } = [];
    public CaptionStyle? Captions { get; init; }
    public IReadOnlyList<CaptionLine> CaptionLines { get; init; } = [];

    /// <summary>Colours unchanged: a plain look at normal saturation.</summary>
    public bool PlainColour => Look.IsPlain && Math.Abs(Saturation - 1) < 0.001;
    /// <summary>Time unchanged: nothing cut, sped or frozen.</summary>
    public bool PlainTime => Cuts.Count == 0 && Speeds.Count == 0 && Freezes.Count == 0;
    public bool HasCaptions => Captions != null && CaptionLines.Count > 0;

    /// <summary>Nothing changed at all.</summary>
    public bool IsPlain => PlainTime && PlainColour && FadeIn <= 0 && FadeOut <= 0 &&
        Turn == 0 && !Flip && Crop == null && Texts.Count == 0 && !HasCaptions;

    // ----------------------------------------------------------- editing
    // Each operation returns a new edit and leaves this one unchanged.

    /// <summary>Remove source seconds [start,end], merging with any cut the selection touches.</summary>
    public VideoEdit CutOut(double start, double end)
    {
        // Clamping first means a selection running past either end only cuts up to that end;
        // anything left under 0.01 seconds is ignored.
        start = Math.Clamp(start, 0, Length);
        end = Math.Clamp(end, 0, Length);
        if (end - start < 0.01) return this;
        // Sorting by start lets one pass merge: a cut that starts within 0.02 s of the previous
        // end extends it. Example: [2,4] with a new [4.01,6] becomes [2,6], while [2,4] with
        // [3,3.5] stays [2,4].
        var all = Cuts.Append(new CutPart(start, end)).OrderBy(c => c.Start).ToList();
        var merged = new List<CutPart>();
        foreach (var c in all)
        {
            if (merged.Count > 0 && c.Start <= merged[^1].End + 0.02)
                merged[^1] = merged[^1] with { End = Math.Max(merged[^1].End, c.End) };
            else merged.Add(c);
        }
        // Example: with Length 10, cutting [0,9.9] would leave 0.1 s, below MinKept, so the edit
        // comes back unchanged.
        if (Length - merged.Sum(c => c.End - c.Start) < MinKept) return this;
        return this with { Cuts = merged };
    }

    /// <summary>Keep only source seconds [start,end]: cut the surroundings.</summary>
    public VideoEdit KeepOnly(double start, double end)
    {
        if (end - start < MinKept) return this;
        // Each CutOut clamps and ignores slivers, so a start near 0 or an end near Length simply
        // leaves that side uncut.
        return CutOut(0, start).CutOut(end, Length);
    }

    /// <summary>Give [start,end] (source seconds) a playback rate; rate 1 returns it to normal.</summary>
    public VideoEdit WithSpeed(double start, double end, double rate)
    {
        if (end - start < 0.05) return this;
        var parts = new List<SpeedPart>();
        foreach (var s in Speeds)
        {
            // Existing parts are trimmed to what lies outside [start,end]: a part before or after
            // keeps its outside portion, one covering the whole range splits in two, and one
            // inside is dropped. Example: [0,10] at 2, given (3,5) at 0.5, becomes [0,3] at 2,
            // [5,10] at 2 and [3,5] at 0.5.
            if (s.Start < start - 0.01) parts.Add(s with { End = Math.Min(s.End, start) });
            if (s.End > end + 0.01) parts.Add(s with { Start = Math.Max(s.Start, end) });
        }
        // Rate 1 adds no part, so the range falls back to the default of RateAt; any other rate is
        // clamped to 0.1–16.
        if (Math.Abs(rate - 1) > 0.001)
            parts.Add(new SpeedPart(start, end, Math.Clamp(rate, 0.1, 16)));
        return this with { Speeds = parts.OrderBy(s => s.Start).ToList() };
    }

    /// <summary>Hold the frame at source second "at" for "seconds" (replacing a freeze there).</summary>
    public VideoEdit WithFreeze(double at, double seconds) => this with
    {
        Freezes = Freezes.Where(f => Math.Abs(f.At - at) > 0.02).Append(new FreezeFrame(at, seconds))
            .OrderBy(f => f.At).ToList(),
    };

    /// <summary>Turn the picture a quarter: the crop turns with it, same pixels removed.</summary>
    public VideoEdit Turned(bool right) => this with
    {
        Turn = (Turn + (right != Flip ? 90 : 270)) % 360,
        Crop = Crop?.Turned(right ? 90 : 270),
    };

    /// <summary>Mirror the picture: a crop keeps covering the part it did, mirrored.</summary>
    public VideoEdit Flipped() => this with
    {
        Flip = !Flip,
        Crop = Crop is { } c ? c with { X = 1 - c.X - c.W } : null,
    };

    // --------------------------------------------------------------- what it means

    /// <summary>The caption and title layers on screen at a (kept) source second. Captions go
    /// underneath the titles.</summary>
    public List<TextLayer> LayersAt(double t)
    {
        var layers = new List<TextLayer>();
        if (Captions != null)
        {
            // Where caption lines overlap, LastOrDefault picks the one listed later.
            var line = CaptionLines.LastOrDefault(l => l.Start <= t && t < l.End);
            if (line != null)
            {
                var cs = Captions;
                // The caption is added before any title, so titles drawn after it sit above;
                // cs.Top chooses between the fixed heights 0.10 and 0.89.
                layers.Add(new TextLayer(line.Text, "Segoe UI", cs.Size, Colors.White,
                    0.5, cs.Top ? 0.10 : 0.89, 0, 0, true, false,
                    !cs.Box, !cs.Box, cs.Box, 1, null, null, TextAlign.Centre, 84, 0));
            }
        }
        foreach (var overlay in Texts)
        {
            // A title may start 0.001 s early so one starting exactly at t is not missed through
            // floating-point error; its End is exclusive.
            if (t < overlay.Start - 0.001 || t >= overlay.End) continue;
            layers.Add(overlay.Layer);
        }
        return layers;
    }

    /// <summary>Playback rate at a source second (1 outside any speed part).</summary>
    public double RateAt(double t) => Speeds.FirstOrDefault(s => t >= s.Start && t < s.End)?.Rate ?? 1;

    /// <summary>The output frame size: the source turned a quarter turn swaps width and height.</summary>
    public (int Width, int Height) Size(int width, int height)
    {
        // Example: 1920×1080 turned 90° gives 1080×1920, and the crop is then taken from that
        // turned size.
        if (Turn % 180 != 0) (width, height) = (height, width);
        return Crop?.Pixels(width, height) ?? (width, height);
    }

    /// <summary>The parts, for the summary line.</summary>
    public List<string> Describe()
    {
        var parts = new List<string>();
        // Example: S(1, "part") gives "1 part" and S(3, "part") gives "3 parts".
        static string S(int n, string one) => n == 1 ? "1 " + one : $"{n} {one}s";
        if (Cuts.Count > 0) parts.Add(S(Cuts.Count, "part") + " cut out");
        if (Speeds.Count > 0) parts.Add(S(Speeds.Count, "part") + " at another speed");
        if (Freezes.Count > 0) parts.Add(S(Freezes.Count, "freeze frame"));
        if (FadeIn > 0 || FadeOut > 0) parts.Add(FadeIn > 0 && FadeOut > 0 ? "fades in and out" : FadeIn > 0 ? "fades in" : "fades out");
        if (Turn != 0) parts.Add($"turned {Turn}°");
        if (Flip) parts.Add("flipped");
        if (Crop != null) parts.Add("cropped");
        if (!PlainColour) parts.Add("colours changed");
        if (Texts.Count > 0) parts.Add(S(Texts.Count, "text"));
        if (HasCaptions) parts.Add("captions");
        return parts;
    }
}
