/*
 * Turns a VideoEdit into an ordered list of output spans, built once in the constructor, and
 * answers time questions from that list. The constructor splits the kept source ranges between
 * cuts at speed and freeze edges. Each piece becomes a span whose output length is its source
 * length divided by its rate, and each freeze inserts a span of its own length that holds one
 * frame. ToSource and ToOutput walk the spans in order, and Fade works in output seconds against
 * Total.
 */
namespace CalvaVex.Editing;

/// <summary>
/// The time mapping of an edit: where each output second comes from in the source. Kept,
/// re-rated and frozen spans are pieces of the output's timeline; source seconds inside a cut
/// are not part of it.
/// </summary>
internal sealed class EditTime
{
    /// <summary>A span of output time. When <see cref="Frozen"/>, output plays the one source
    /// frame at Src0; otherwise it plays [Src0,Src1] at <see cref="Rate"/>.</summary>
    public sealed record Span(double Src0, double Src1, double Rate, double Out0, double Out1)
    {
        /// <summary>
        /// A freeze span is built with Src1 equal to Src0, and that is how it is told apart.
        /// </summary>
        public bool Frozen => Src1 <= Src0;
    }

    private readonly VideoEdit _edit;

    public IReadOnlyList<Span> Spans { get; }
    public double Total { get; }

    public EditTime(VideoEdit edit)
    {
        _edit = edit;
        var spans = new List<Span>();
        double o = 0;

        // 1) the kept source ranges, between cuts
        var kept = new List<(double A, double B)>();
        double at = 0;
        // Cuts are read in order, so they must be sorted as CutOut keeps them; taking the larger
        // end covers overlaps, and gaps of 0.02 s or less are dropped.
        foreach (var c in edit.Cuts)
        {
            if (c.Start - at > 0.02) kept.Add((at, c.Start));
            at = Math.Max(at, c.End);
        }
        if (edit.Length - at > 0.02) kept.Add((at, edit.Length));

        // 2) cut each kept range at every edge a speed part or freeze starts or ends on. Then each
        // piece is one span: a freeze at a point, a speed range by its own rate, the rest at 1.
        foreach (var (a, b) in kept)
        {
            // Marks the last kept range, the only one whose end can emit a freeze.
            bool tail = b >= edit.Length - 0.02 || kept[^1].B == b;
            var points = edit.Speeds.SelectMany(s => new[] { s.Start, s.End })
                .Concat(edit.Freezes.Select(f => f.At))
                .Where(p => p > a + 0.001 && p < b - 0.001)
                .Append(a).Append(b).Distinct().OrderBy(p => p).ToList();
            for (int i = 0; i + 1 < points.Count; i++)
            {
                // a freeze at this point holds this frame before what follows plays
                foreach (var f in edit.Freezes.Where(f => Math.Abs(f.At - points[i]) < 0.0011))
                {
                    spans.Add(new Span(f.At, f.At, 1, o, o + f.Seconds));
                    o += f.Seconds;
                }
                // Pieces are split at every speed edge, so the rate at the midpoint holds for the
                // whole piece. Example: piece [2,4] at rate 2 lasts 1 output second, and at rate
                // 0.5 it lasts 4.
                double rate = edit.RateAt((points[i] + points[i + 1]) / 2);
                double from = o, to = o + (points[i + 1] - points[i]) / rate;
                spans.Add(new Span(points[i], points[i + 1], rate, from, to));
                o = to;
            }
            if (tail)
                foreach (var f in edit.Freezes.Where(f => Math.Abs(f.At - b) < 0.1 && f.At >= b - 0.001))
                {
                    spans.Add(new Span(b, b, 1, o, o + f.Seconds));
                    o += f.Seconds;
                }
        }
        Spans = spans;
        Total = o;
    }

    public double ToSource(double t)
    {
        if (Spans.Count == 0) return 0;
        // Past the end the last span is used, and clamping keeps the answer inside it. Example: a
        // span with source 2–4 at rate 2 and output 5–6 maps t 5.5 to 2 + 0.5 × 2 = 3.
        var s = Spans.FirstOrDefault(x => t < x.Out1) ?? Spans[^1];
        return s.Frozen ? s.Src0 : Math.Clamp(s.Src0 + (t - s.Out0) * s.Rate, s.Src0, s.Src1);
    }

    public double ToOutput(double source)
    {
        foreach (var s in Spans)
        {
            if (s.Frozen) continue;
            // A source second before this span lies in a cut, so it maps to where the next kept
            // part starts.
            if (source < s.Src0) return s.Out0;
            if (source < s.Src1) return s.Out0 + (source - s.Src0) / s.Rate;
        }
        return Total;
    }

    public bool IsCut(double source) => _edit.Cuts.Any(c => source >= c.Start && source < c.End);

    public double Fade(double t)
    {
        double v = 1;
        // Fade lengths are capped at Total. Example: with Total 10, FadeIn 2 gives 0.5 at t 1, and
        // FadeOut 2 gives 0.5 at t 9.
        if (_edit.FadeIn > 0) v = Math.Min(v, t / Math.Min(_edit.FadeIn, Total));
        if (_edit.FadeOut > 0) v = Math.Min(v, (Total - t) / Math.Min(_edit.FadeOut, Total));
        return Math.Clamp(v, 0, 1);
    }
}
