/*
 * Draws and drives the timeline as one custom-rendered element: OnRender paints the ruler, a lane
 * per shown track with its header, and clips with thumbnails, waves, fades, transition plates and
 * motion marks, then the snap line, playhead and band. Mouse handlers turn each press into one
 * Drag mode, and every later move rebuilds the edit from the project captured at the press
 * (_before) rather than from the last result. The view never applies an edit itself: it raises
 * Changed with the proposed project, and only Show replaces what is drawn. All row geometry comes
 * from walking Rows top to bottom with RowH, so drawing, hit testing and track drops depend on the
 * same order and heights.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVex.Creator;

/// <summary>
/// The timeline: a ruler, one lane per track, clips with their thumbnails, the fades
/// and the motions marked on them, and a red playhead that runs over everything.
/// </summary>
internal sealed class TimelineView : FrameworkElement
{
    /// <summary>
    /// HeaderW is the width of the header column, where lane x positions begin; RulerH is the ruler
    /// height, and the first row starts below it.
    /// </summary>
    public const double HeaderW = 176, RulerH = 26;
    /// <summary>
    /// EdgeGrab is how many pixels in from a clip edge a press trims instead of moving; Snap is the
    /// snap reach in pixels, turned into seconds by dividing by Zoom.
    /// </summary>
    private const double EdgeGrab = 7, Snap = 8;

    private static readonly Typeface Face = new("Segoe UI");
    /// <summary>
    /// Brushes and pens are frozen once and shared by every render of every instance.
    /// </summary>
    private static readonly Brush Back = Frozen(Color.FromRgb(30, 30, 30));
    private static readonly Brush TrackBack = Frozen(Color.FromRgb(39, 39, 40));
    private static readonly Brush SoundBack = Frozen(Color.FromRgb(36, 39, 37));
    private static readonly Brush HeadBack = Frozen(Color.FromRgb(45, 45, 48));
    private static readonly Brush Grid = Frozen(Color.FromRgb(58, 58, 60));
    private static readonly Brush TextBrush = Frozen(Color.FromRgb(232, 232, 232));
    private static readonly Brush Dim = Frozen(Color.FromRgb(154, 154, 154));
    private static readonly Brush PlayheadBrush = Frozen(Color.FromRgb(255, 90, 78));
    private static readonly Brush SnapLine = Frozen(Color.FromRgb(255, 208, 64));
    private static readonly Brush Shade = Frozen(Color.FromArgb(128, 0, 0, 0));
    private static readonly Brush DropBrush = Frozen(Color.FromArgb(80, 58, 141, 222));
    private static readonly Pen SelectPen = FrozenPen(Colors.White, 2);
    private static readonly Pen EdgePen = FrozenPen(Color.FromArgb(96, 0, 0, 0), 1);
    private static readonly Pen GridPen = FrozenPen(Color.FromRgb(58, 58, 60), 1);
    private static readonly Pen PlayPen = FrozenPen(Color.FromRgb(255, 90, 78), 1.5);
    private static readonly Pen SnapPen = FrozenPen(Color.FromRgb(255, 208, 64), 1);
    private static readonly Pen WavePen = FrozenPen(Color.FromArgb(192, 255, 255, 255), 1);

    private bool? _showOnly;

    /// <summary>Null shows everything; true shows only the Sounds rows, false only the Media rows.</summary>
    public bool? ShowOnly
    {
        get => _showOnly;
        set
        {
            _showOnly = value;
            // The set of rows changes, so the height reported by MeasureOverride changes as well
            // as the picture.
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// What the current left-button press is doing: set on press, read on every move, reset to None
    /// on release.
    /// </summary>
    private enum Drag { None, Seek, Move, TrimStart, TrimEnd, Band, Track }

    /// <summary>
    /// Only Show replaces this; edits made in the view go out through Changed and come back through
    /// Show.
    /// </summary>
    public Project Project { get; private set; } = Project.New();
    public HashSet<string> Selected { get; } = [];
    public double Playhead { get; private set; }
    public double Zoom { get; private set; } = 60;       // pixels per second
    public double ScrollTime { get; private set; }       // seconds at the left edge of the lanes

    /// <summary>
    /// Changed carries the proposed project and a key: every event from one press shares the same
    /// key, while one-off edits such as header toggles send null.
    /// </summary>
    public event Action<Project, string?>? Changed;
    public event Action<double>? Seek;
    public event Action? SelectionChanged, ViewChanged;
    /// <summary>
    /// FilesDropped gives the file paths, the id of the target track and the drop time in seconds.
    /// </summary>
    public event Action<string[], string, double>? FilesDropped;
    public event Action<Clip, Point>? ClipMenu;
    public event Action<Track, Point>? TrackMenu;

    private Drag _drag;
    /// <summary>
    /// Made fresh on each press, so the edits of one drag can be told apart from those of the next.
    /// </summary>
    private string _dragKey = "";
    /// <summary>
    /// _down is the press point, used for the 3 px move threshold and as the band's fixed corner;
    /// _last is the latest pointer position in a track drag, used to place the drop line.
    /// </summary>
    private Point _down, _last;
    private string? _trackDrag;
    /// <summary>
    /// Snapshot of Project taken at the press; MoveTo and TrimTo always start from it, so each move
    /// recomputes the whole drag instead of piling up offsets.
    /// </summary>
    private Project _before = null!;
    // The clip a drag is about, and where on it the pointer first touched; the clip is
    // moved and trimmed from where it was when the drag began.
    private string? _grabbed;
    /// <summary>
    /// _grabOffset is how many seconds into the clip the press landed; _snapCandidate is written by
    /// SnapShift as a side effect and read straight after a successful call.
    /// </summary>
    private double _grabOffset, _snapCandidate;
    /// <summary>
    /// Time of the snap line to draw, or null when the last move did not snap.
    /// </summary>
    private double? _snapAt;
    private Rect? _band;
    /// <summary>
    /// False until the pointer strays 3 px from the press; a release without moving counts as a
    /// click.
    /// </summary>
    private bool _moved;
    /// <summary>
    /// The lane and time that files dragged in would land on, kept from the last OnDragOver for
    /// OnDrop.
    /// </summary>
    private (string Track, double At)? _drop;

    public TimelineView()
    {
        // AllowDrop enables the file drag events, Focusable lets a press take focus, and
        // ClipToBounds keeps drawing inside the control.
        AllowDrop = true;
        Focusable = true;
        ClipToBounds = true;
    }

    public void Show(Project p)
    {
        Project = p;
        // Ids of clips that no longer exist in the new project leave the selection.
        Selected.RemoveWhere(id => p.Find(id) is null);
        InvalidateMeasure();
        InvalidateVisual();
    }

    public void SetPlayhead(double t, bool follow = false)
    {
        // Negative times are clamped to zero.
        Playhead = Math.Max(0, t);
        if (follow)
        {
            var view = ViewSeconds;
            // Follow scrolls only when the playhead leaves the view or passes 95% of its width,
            // then puts it 10% in from the left. With a 10 s view at ScrollTime 0, a playhead at
            // 9.6 is past 9.5, so the view scrolls to 8.6.
            if (Playhead > ScrollTime + view * 0.95 || Playhead < ScrollTime)
                ScrollTo(Playhead - view * 0.1);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Seconds visible in the lanes: 776 px wide at 60 px/s gives (776 - 176) / 60 = 10 s. The 0.1
    /// floor keeps it positive before layout.
    /// </summary>
    public double ViewSeconds => Math.Max(0.1, (ActualWidth - HeaderW) / Zoom);
    /// <summary>
    /// Scrollable length: the project plus half a view, and never under 30 s.
    /// </summary>
    public double Extent => Math.Max(Project.Length + ViewSeconds * 0.5, 30);

    public void ScrollTo(double t)
    {
        // The left edge may go at most to half a view before Extent: a 100 s project seen 10 s
        // wide gives Extent 105 and a largest ScrollTime of 100.
        ScrollTime = Math.Clamp(t, 0, Math.Max(0, Extent - ViewSeconds * 0.5));
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    public void SetZoom(double pxPerSecond, double? around = null)
    {
        // Keeps the anchor time (given, else the playhead) at the same x when that x is in the
        // lanes. At Zoom 60 and ScrollTime 10, 12 s sits at x 296; at Zoom 75, ScrollTime becomes
        // 12 - 120 / 75 = 10.4 and 12 s stays at x 296.
        var t = around ?? Playhead;
        // x is taken before Zoom changes, since TimeToX uses the current zoom.
        var x = TimeToX(t);
        Zoom = Math.Clamp(pxPerSecond, 2, 600);
        if (x >= HeaderW && x <= ActualWidth)
            ScrollTime = Math.Max(0, t - (x - HeaderW) / Zoom);
        // Re-clamps the new ScrollTime and raises ViewChanged.
        ScrollTo(ScrollTime);
    }

    public void ZoomToFit()
    {
        // Fits the project with 30 px to spare; projects under 5 s are treated as 5 s long.
        var len = Math.Max(5, Project.Length);
        Zoom = Math.Clamp((ActualWidth - HeaderW - 30) / len, 2, 600);
        ScrollTo(0);
    }

    /// <summary>Tracks are drawn highest at the top, like every video editor.</summary>
    private IEnumerable<Track> Rows => Project.Tracks.AsEnumerable().Reverse()
        .Where(t => ShowOnly is not bool sound || t.Sound == sound);
    /// <summary>
    /// Folded rows are 24 px, open sound rows 46 and other rows 58; every geometry helper goes
    /// through this so heights agree.
    /// </summary>
    private static double RowH(Track t) => t.Collapsed ? 24 : t.Sound ? 46 : 58;

    protected override Size MeasureOverride(Size available) => new(
        double.IsInfinity(available.Width) ? 600 : available.Width,
        RulerH + Rows.Sum(RowH) + 24);

    /// <summary>
    /// TimeToX and XToTime are inverses through ScrollTime and Zoom; time at the header's right
    /// edge is ScrollTime.
    /// </summary>
    private double TimeToX(double t) => HeaderW + (t - ScrollTime) * Zoom;
    private double XToTime(double x) => ScrollTime + (x - HeaderW) / Zoom;

    /// <summary>
    /// Walks the rows down from the ruler; y above the ruler or below the last row gives null.
    /// </summary>
    private (Track, Rect Row)? RowAt(double y)
    {
        double top = RulerH;
        foreach (var t in Rows)
        {
            var h = RowH(t);
            if (y >= top && y < top + h) return (t, new Rect(0, top, ActualWidth, h));
            top += h;
        }
        return null;
    }

    private Rect RowRect(Track track)
    {
        double top = RulerH;
        foreach (var t in Rows)
        {
            if (t.Id == track.Id) return new Rect(0, top, ActualWidth, RowH(t));
            top += RowH(t);
        }
        // A track not in Rows, such as one filtered out by ShowOnly, has no place on screen.
        return Rect.Empty;
    }

    private Rect ClipRect(Track t, Clip c)
    {
        var row = RowRect(t);
        double x = TimeToX(c.Start), x2 = TimeToX(c.End);
        // Inset 3 px top and bottom inside its row and at least 2 px wide, so very short clips
        // stay visible and can be hit.
        return new Rect(x, row.Top + 3, Math.Max(2, x2 - x), row.Height - 6);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(Back, null, new Rect(0, 0, w, h));

        // Pixels per dip, so text is rendered at the screen's scale.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // The ruler and its ticks, every step getting finer until they would crowd.
        double step = NiceStep(70 / Zoom);
        // Clip the ruler's steps to the lane area.
        dc.PushClip(new RectangleGeometry(new Rect(HeaderW, 0, Math.Max(0, w - HeaderW), h)));
        // The step is the smallest listed one at least 70 px wide. The loop starts at the last
        // step mark at or before the left edge and runs one step past the right, so labels cut by
        // either edge still draw; each step gets four minor ticks at fifths.
        for (double t = Math.Floor(ScrollTime / step) * step; t < ScrollTime + ViewSeconds + step; t += step)
        {
            double x = TimeToX(t);
            dc.DrawLine(GridPen, new Point(x, 18), new Point(x, h));
            dc.DrawText(Text(TimeLabel(t, step), 10.5, Dim, dpi), new Point(x + 3, 4));
            for (int i = 1; i < 5; i++)
            {
                double mx = TimeToX(t + step * i / 5);
                dc.DrawLine(GridPen, new Point(mx, 22), new Point(mx, RulerH));
            }
        }
        dc.Pop();

        // The lanes, with each track's clips.
        double row = RulerH;
        foreach (var t in Rows)
        {
            var rh = RowH(t);
            // Background is inset 1 px top and bottom, leaving a thin gap between rows.
            dc.DrawRectangle(t.Sound ? SoundBack : TrackBack, null, new Rect(HeaderW, row + 1, Math.Max(0, w - HeaderW), rh - 2));
            // Tints the lane that files being dragged in would land on.
            if (_drop is { } drop && drop.Track == t.Id)
                dc.DrawRectangle(DropBrush, null, new Rect(HeaderW, row + 1, Math.Max(0, w - HeaderW), rh - 2));

            // Each track in its own clip: a long clip's text trimmed by one would
            // otherwise draw over the neighbouring row or the track header.
            dc.PushClip(new RectangleGeometry(new Rect(HeaderW, row, Math.Max(0, w - HeaderW), rh)));
            foreach (var clip in t.Clips)
            {
                var r = ClipRect(t, clip);
                // Clips wholly outside the lane area are skipped.
                if (r.Right < HeaderW || r.Left > w) continue;
                DrawClip(dc, t, clip, r, dpi);
            }
            dc.Pop();

            // The header, kept free of clips so the video name can be long.
            dc.DrawRectangle(HeadBack, null, new Rect(0, row + 1, HeaderW - 1, rh - 2));
            // The name starts right after the fold arrow and is trimmed to HeaderW - 92 px,
            // leaving room for the buttons; hidden or muted tracks get dim text.
            var fold = FoldButton(row, rh);
            dc.DrawText(Text(t.Collapsed ? GlyphRight : GlyphDown, 10, Dim, dpi, 0, IconFont), new Point(fold.Left + 4, fold.Top + 5));
            dc.DrawText(Text(t.Name, t.Collapsed ? 11 : 12, t.Hidden || t.Muted ? Dim : TextBrush, dpi, HeaderW - 92), new Point(fold.Right + 2, row + rh / 2 - 9));
            // The header of the row being dragged is tinted once the drag has moved.
            if (_trackDrag == t.Id && _moved)
                dc.DrawRectangle(DropBrush, null, new Rect(0, row + 1, HeaderW - 1, rh - 2));
            // A lit button, meaning the track is hidden or muted, is drawn dim.
            foreach (var (glyph, lit, _) in HeaderButtons(t))
            {
                var b = HeaderButton(t, glyph, row);
                dc.DrawText(Text(glyph, 13, lit ? Dim : TextBrush, dpi, 0, IconFont), new Point(b.Left + 4, b.Top + 4));
            }
            row += rh;
        }

        // The insertion mark: a 3 px bar across the full width at the top of the row the track
        // would go above, or under the last row.
        if (_trackDrag is not null && _moved && TrackDropAt(_last.Y) is { } mark)
            dc.DrawRectangle(Frozen(Color.FromRgb(58, 141, 222)), null, new Rect(0, mark.Line - 1.5, w, 3));

        // The snap mark, where a dragged clip came to rest on something.
        if (_snapAt is { } sx)
            dc.DrawLine(SnapPen, new Point(TimeToX(sx), RulerH), new Point(TimeToX(sx), h));

        // The playhead: one line top to bottom, the red marker in the ruler.
        double px = TimeToX(Playhead);
        // Skips the playhead when it is scrolled left past the header, so it never crosses the
        // track names.
        if (px >= HeaderW - 1)
        {
            dc.DrawLine(PlayPen, new Point(px, 0), new Point(px, h));
            // A downward triangle 12 px wide and 9 px tall, centred on the line.
            var marker = new StreamGeometry();
            using (var g = marker.Open())
            {
                g.BeginFigure(new Point(px - 6, 0), true, true);
                g.LineTo(new Point(px + 6, 0), true, false);
                g.LineTo(new Point(px, 9), true, false);
            }
            dc.DrawGeometry(PlayheadBrush, null, marker);
        }

        // The band is drawn last so it sits over clips and playhead.
        if (_band is { } band)
            dc.DrawRectangle(DropBrush, new Pen(Frozen(Color.FromRgb(58, 141, 222)), 1), band);
    }

    private void DrawClip(DrawingContext dc, Track track, Clip c, Rect r, double dpi)
    {
        // The rounded body also clips thumbnails, wave, label and fades, so they keep its corners.
        var body = new RectangleGeometry(r, 4, 4);

        dc.DrawGeometry(KindBrush(c.Kind), EdgePen, body);
        dc.PushClip(body);

        // Thumbnails only on clips taller than 30 px, in tiles below the 16 px label plate.
        if (c.Kind is ClipKind.Video or ClipKind.Picture && r.Height > 30)
        {
            var thumbs = Thumbs.For(c.Path, c.Kind == ClipKind.Picture, this);
            if (thumbs.Count > 0)
            {
                var first = thumbs.Values.First();
                double cell = r.Height - 16;
                // Tile height is the clip height less the plate, and width follows the first
                // thumbnail's aspect: a 52 px clip with 160×90 thumbnails gives 36 px cells 64 px
                // wide.
                double cw = cell * first.PixelWidth / Math.Max(1, first.PixelHeight);
                double from = Math.Max(r.Left, HeaderW - cw), to = Math.Min(r.Right, ActualWidth);
                // Tiles are aligned to the clip's left edge, starting with the tile covering the
                // first visible x, so they stay fixed to the clip while scrolling; from reaches
                // one tile back past the header so a partly hidden tile still starts in place.
                for (double x = r.Left + Math.Floor((from - r.Left) / cw) * cw; x < to; x += cw)
                {
                    // Each tile shows the source frame at its middle, which SourceAt gives from
                    // the timeline time; pictures always use 0.
                    double seconds = c.Kind == ClipKind.Picture ? 0 : c.SourceAt(c.Start + (x - r.Left + cw / 2) / Zoom);
                    var thumb = Thumbs.Nearest(thumbs, seconds);
                    if (thumb is not null)
                        dc.DrawImage(thumb, new Rect(x, r.Top + 16, cw, cell));
                }
            }
        }

        // Sound clips always get a wave; a video clip's sound shows only when it sits on a sound
        // track. Either needs more than 28 px of height.
        if (c.Kind == ClipKind.Sound || (c.Kind == ClipKind.Video && c.HasSound && track.Sound))
            if (r.Height > 28)
                DrawWave(dc, c, r);

        // Darkened when the track is hidden or muted, or when the clip is muted and does not show.
        if (track.Hidden || track.Muted || c.Muted && !c.Shows)
            dc.DrawRectangle(Shade, null, r);

        // The name, on a plate so it reads over the thumbnails.
        var label = (c.Kind == ClipKind.Text ? "T  " + c.Text?.Text.Replace('\n', ' ') : c.Name)
            + (Math.Abs(c.Speed - 1) > 0.001 ? $"  ×{c.Speed:0.##}" : "")
            + (c.Muted && c.Sounds ? "  (muted)" : "");
        // The 16 px plate is the strip that thumbnails and waves leave free. Label example: a clip
        // named A at speed 1.5, muted while Sounds is true, reads A ×1.5 (muted); a text clip
        // shows its text on one line after a T.
        dc.DrawRectangle(Frozen(Color.FromArgb(112, 0, 0, 0)), null, new Rect(r.Left, r.Top, r.Width, 16));
        // The name starts at the header edge when the clip is scrolled partly under it, and is
        // trimmed to the clip width less 8 px.
        dc.DrawText(Text(label, 11, TextBrush, dpi, Math.Max(0, r.Width - 8)), new Point(Math.Max(r.Left, HeaderW) + 4, r.Top + 1));

        // Fades as the line people expect: a triangle in the corner.
        var fade = Frozen(Color.FromArgb(144, 0, 0, 0));
        // Uses the longer of the picture and sound fade; a 0.5 s fade at 60 px/s is a 30 px
        // triangle, and triangles under 1 px are skipped.
        double fin = Math.Max(c.FadeIn, c.SoundFadeIn) * Zoom, fout = Math.Max(c.FadeOut, c.SoundFadeOut) * Zoom;
        if (fin > 1) dc.DrawGeometry(fade, null, Polygon(new Point(r.Left, r.Top), new Point(r.Left + fin, r.Top), new Point(r.Left, r.Bottom)));
        if (fout > 1) dc.DrawGeometry(fade, null, Polygon(new Point(r.Right, r.Top), new Point(r.Right - fout, r.Top), new Point(r.Right, r.Bottom)));
        // Ends the body clip, so the transition plates below may reach past the clip's own edges.
        dc.Pop();

        // Transitions straddle the cut they dress, one half on each clip.
        if (c.Transition != ClipTransition.None && r.Height > 28)
        {
            var before = Project.Before(track, c);
            // With an earlier clip on the track, the plate spans the HalfTransition value on each
            // side of the cut; without one, it runs from the clip's left edge for the transition
            // length, capped at the clip length.
            double half = before is null ? Math.Min(c.TransitionLength, c.Length) : Project.HalfTransition(before, c);
            double x1 = before is null ? r.Left : TimeToX(c.Start - half);
            double x2 = before is null ? TimeToX(c.Start + half) : TimeToX(c.Start + half);
            // At least 10 px wide and 8 px tall, placed under the label plate.
            var plate = new Rect(x1, r.Top + 18, Math.Max(10, x2 - x1), Math.Max(8, r.Height - 30));
            dc.DrawRoundedRectangle(Frozen(Color.FromArgb(192, 255, 255, 255)), null, plate, 3, 3);
            dc.DrawText(Text("⇄", 11, Frozen(Color.FromRgb(32, 32, 32)), dpi), new Point(plate.Left + plate.Width / 2 - 5, plate.Top + plate.Height / 2 - 8));
        }
        // The exit transition marks the clip's own end.
        if (c.ExitTransition != ClipTransition.None && r.Height > 28)
        {
            // Covers the clip's last ExitLength seconds, capped at the clip length.
            double length = Math.Min(c.ExitLength, c.Length);
            var plate = new Rect(TimeToX(c.End - length), r.Top + 18, Math.Max(10, length * Zoom), Math.Max(8, r.Height - 30));
            dc.DrawRoundedRectangle(Frozen(Color.FromArgb(192, 255, 255, 255)), null, plate, 3, 3);
            dc.DrawText(Text("→", 11, Frozen(Color.FromRgb(32, 32, 32)), dpi), new Point(plate.Left + plate.Width / 2 - 5, plate.Top + plate.Height / 2 - 8));
        }

        // A motion is a diamond at where it lands in the clip.
        foreach (var m in c.Motions)
        {
            // At is seconds from the clip's start, so the mark moves with the clip; it sits 7 px
            // above the bottom.
            double x = r.Left + m.At * Zoom, y = r.Bottom - 7;
            dc.DrawGeometry(Frozen(Color.FromRgb(255, 208, 64)), EdgePen,
                Polygon(new Point(x, y - 5), new Point(x + 5, y), new Point(x, y + 5), new Point(x - 5, y)));
        }

        // The outline comes last so it sits over plates and marks.
        if (Selected.Contains(c.Id))
            dc.DrawRoundedRectangle(null, SelectPen, r, 4, 4);
    }

    /// <summary>The wave as a mirrored trace, 50 points a second of source.</summary>
    private void DrawWave(DrawingContext dc, Clip c, Rect r)
    {
        // Null from Waves.For means no peaks for this path yet, and no wave is drawn.
        var peaks = Waves.For(c.Path, this);
        if (peaks is null) return;
        // Centre line and half height of the space under the 16 px plate, with 2 px of margin on
        // each side.
        double mid = r.Top + 16 + (r.Height - 16) / 2;
        double amp = (r.Height - 20) / 2;
        double from = Math.Max(r.Left, HeaderW), to = Math.Min(r.Right, ActualWidth);

        var wave = new StreamGeometry();
        using (var g = wave.Open())
            for (double x = from; x < to; x += 2)
            {
                // One vertical stroke every 2 px across the visible part; the peak index is the
                // source time there times 50, so 3.2 s of source reads peaks[160]. Indexes outside
                // the array are skipped.
                int i = (int)(c.SourceAt(c.Start + (x - r.Left) / Zoom) * Waves.PerSecond);
                if (i < 0 || i >= peaks.Length) continue;
                // Volume scales the stroke, capped at 2.
                double v = peaks[i] * amp * Math.Min(2, c.Volume);
                g.BeginFigure(new Point(x, mid - v), false, false);
                // The extra half pixel leaves a dot where the peak is zero.
                g.LineTo(new Point(x, mid + v + 0.5), true, false);
            }
        wave.Freeze();
        dc.DrawGeometry(null, WavePen, wave);
    }

    /// <summary>
    /// Builds a filled, closed polygon from any number of points, at least one; used for the fade
    /// triangles and the four-point motion diamond.
    /// </summary>
    private static Geometry Polygon(params Point[] pts)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(pts[0], isFilled: true, isClosed: true);
            for (int i = 1; i < pts.Length; i++) ctx.LineTo(pts[i], true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>The icon font the header controls are drawn with.</summary>
    private const string IconFont = "Segoe MDL2 Assets";
    private const string GlyphRight = "\uE76C";   // ChevronRight
    private const string GlyphDown = "\uE70D";    // ChevronDown

    /// <summary>
    /// DPI-aware text.
    /// </summary>
    private FormattedText Text(string s, double size, Brush b, double dpi, double maxWidth = 0, string font = "Segoe UI")
    {
        // The default font reuses the cached Face; other fonts, such as the icon font, get a new
        // Typeface.
        var t = new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, font == "Segoe UI" ? Face : new Typeface(font), size, b, dpi);
        // With a width, the text is cut to one line with an ellipsis.
        if (maxWidth > 0) { t.MaxTextWidth = maxWidth; t.MaxLineCount = 1; t.Trimming = TextTrimming.CharacterEllipsis; }
        return t;
    }

    /// <summary>
    /// Returns the first listed step not below the wanted seconds: at 60 px/s, 70 / 60 ≈ 1.17 gives
    /// 2 s; at 600 px/s, 0.2 s; anything over 600 gives 1200.
    /// </summary>
    private static double NiceStep(double atLeast)
    {
        foreach (double s in new[] { 0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600 })
            if (s >= atLeast) return s;
        return 1200;
    }

    private static string TimeLabel(double t, double step)
    {
        // Rounding to hundredths removes the drift that repeated step additions leave in t.
        var ts = TimeSpan.FromSeconds(Math.Round(t, 2));
        var head = ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
        // Steps under 1 s add a tenths digit: 65.3 s at a 0.5 s step reads 1:05.3. From an hour
        // on, hours are shown.
        return step < 1 ? head + "." + ((int)Math.Round(ts.Milliseconds / 100.0)) : head;
    }

    /// <summary>
    /// Order matters: HeaderButton places buttons by their index, with the last at the right edge.
    /// lit is true when the track is hidden or muted.
    /// </summary>
    private static IEnumerable<(string glyph, bool lit, string tip)> HeaderButtons(Track t)
    {
        // A sound track hides nothing; it offers only its volume.
        if (!t.Sound)
            yield return (t.Hidden ? ViewHidden : ViewShown, t.Hidden, "Show or hide this track");
        yield return (t.Muted ? MuteOn : MuteOff, t.Muted, "Sound on or off for this track");
    }

    /// <summary>The row's fold arrow, at the left of its header: where the arrow is
    /// drawn and where a press folds the row.</summary>
    private static Rect FoldButton(double top, double rh) => new(4, top + rh / 2 - 10, 18, 20);

    /// <summary>
    /// Where a dragged track would land: between the rows, or below the last one.
    /// Returns the insertion point in the Tracks list and the line to draw.
    /// </summary>
    private (int At, double Line)? TrackDropAt(double y)
    {
        if (_trackDrag is null) return null;
        // Rows is in screen order, which is Tracks reversed, so the slot above a row on screen is
        // the index after it in Tracks.
        var rows = Rows.ToList();
        if (rows.Count == 0) return null;
        double top = RulerH;
        var list = Project.Tracks.ToList();
        foreach (var t in rows)
        {
            var h = RowH(t);
            // y in a row's upper half puts the track above it: with Tracks [A, B, C] shown as C,
            // B, A, y in B's upper half returns 2, the index just after B.
            if (y < top + h / 2) return (list.FindIndex(x => x.Id == t.Id) + 1, top);
            top += h;
        }
        // Past every row's middle: the bottom row's index, inserting under it on screen, with the
        // line at the bottom of the last row.
        return (list.FindIndex(x => x.Id == rows[^1].Id), top);
    }

    private void DropTrack(double y)
    {
        if (TrackDropAt(y) is not { } where) return;
        var track = Project.Tracks.FirstOrDefault(t => t.Id == _trackDrag);
        if (track is null) return;

        // Works on a copy; the project changes only through Changed.
        var after = Project.Tracks.ToList();
        int from = after.IndexOf(track);
        int to = where.At;
        after.RemoveAt(from);
        // Removing the track first shifts later slots down by one. Moving A to slot 2 in [A, B, C]
        // removes A, inserts at 1 and gives [B, A, C], so A shows just above B.
        if (to > from) to--;
        if (to == from) return;                          // dropped where it was
        after.Insert(Math.Clamp(to, 0, after.Count), track);
        Changed?.Invoke(Project with { Tracks = after }, null);
    }

    /// <summary>
    /// Test hook: drag a track onto the slot whose middle is on screen row
    /// <paramref name="toRow"/> of what is shown, exactly as hauling it to there
    /// would. Test-only.
    /// </summary>
    internal void DebugDragTrack(string trackId, int toRow)
    {
        _trackDrag = trackId;
        // The y lies 2 px into the top of row toRow, so TrackDropAt picks the slot just above that
        // row.
        DropTrack(RulerH + Rows.Take(toRow).Sum(RowH) + 2);
        _trackDrag = null;
    }

    /// <summary>Test hook: how many rows the shown (filtered) timeline has. Test-only.</summary>
    internal int DebugRows => Rows.Count();

    /// <summary>Test hook: the timeline's height. Test-only.</summary>
    internal double DebugHeight => RulerH + Rows.Sum(RowH);

    /// <summary>The header's own buttons, laid out at the right of its label.</summary>
    private Rect HeaderButton(Track t, string glyph, double top)
    {
        // Buttons are right-aligned in 26 px steps with a 4 px margin: with two, they start at x
        // 120 and 146; a single one starts at 146. glyph must be one of the track's buttons or
        // First throws.
        int n = HeaderButtons(t).Select((b, i) => (b, i)).First(x => x.b.glyph == glyph).i;
        int count = HeaderButtons(t).Count();
        return new Rect(HeaderW - 26 * (count - n) - 4, top + RowH(t) / 2 - 12, 24, 24);
    }

    // The icon glyphs of the header buttons.
    private const string ViewShown/*RedEye*/ = "\uE7B3", ViewHidden/*Hide*/ = "\uED1A";
    private const string MuteOn/*Mute*/ = "\uE74F", MuteOff/*Volume*/ = "\uE767";

    /// <returns>The clip under the point, its track, and its rectangle.</returns>
    private (Track Track, Clip Clip, Rect Rect)? ClipAt(Point p)
    {
        // Only the row under y is searched.
        if (RowAt(p.Y) is not (var track, _)) return null;
        foreach (var c in track.Clips)
        {
            var r = ClipRect(track, c);
            // 2 px of slack left and right makes thin clips and edges easier to hit; the first
            // match in list order wins.
            if (p.X >= r.Left - 2 && p.X <= r.Right + 2 && p.Y >= r.Top && p.Y <= r.Bottom)
                return (track, c, r);
        }
        return null;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        _down = p;
        _moved = false;
        // Every drag begun by this press edits from this snapshot and tags its Changed events with
        // this key.
        _before = Project;
        _dragKey = "timeline " + Guid.NewGuid().ToString("N");

        // A ruler press seeks at once and keeps seeking while dragged.
        if (p.Y < RulerH && p.X >= HeaderW)
        {
            _drag = Drag.Seek;
            Seek?.Invoke(Math.Max(0, XToTime(p.X)));
        }
        else if (p.X < HeaderW)
        {
            if (RowAt(p.Y) is { } row)
            {
                // A header button toggles hidden or muted on the track and returns before capture,
                // so no drag starts.
                foreach (var (glyph, _, _) in HeaderButtons(row.Item1))
                    if (HeaderButton(row.Item1, glyph, row.Row.Top).Contains(p))
                    {
                        Changed?.Invoke(Project.With(glyph is ViewHidden or ViewShown
                            ? row.Item1 with { Hidden = !row.Item1.Hidden }
                            : row.Item1 with { Muted = !row.Item1.Muted }), null);
                        return;
                    }
                // The arrow at the header's left folds the track to a thin line,
                // so songs can be worked across; a second press opens it again.
                // The double-click works anywhere on the header.
                if (RowAt(p.Y) is not { } fold) return;
                // ClickCount 2 also catches the second press of a double-click anywhere on the
                // header.
                if (FoldButton(fold.Row.Top, fold.Row.Height).Contains(p) || e.ClickCount == 2)
                {
                    Changed?.Invoke(Project.With(fold.Item1 with { Collapsed = !fold.Item1.Collapsed }), null);
                    return;
                }
                // Dragging a track's header moves the whole row to another place in the
                // stack.
                _drag = Drag.Track;
                // The drop line shows only after a 3 px move; the reorder happens on release.
                _trackDrag = row.Item1.Id;
                _last = p;
            }
        }
        else if (ClipAt(p) is (_, var clip, var r))
        {
            // Ctrl or Shift toggles this clip. A plain press on a selected clip keeps the group so
            // it can be dragged together; releasing without moving narrows it to this clip.
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
            {
                if (!Selected.Remove(clip.Id)) Selected.Add(clip.Id);
            }
            else if (!Selected.Contains(clip.Id))
            {
                Selected.Clear();
                Selected.Add(clip.Id);
            }
            SelectionChanged?.Invoke();
            _grabbed = clip.Id;
            // Seconds between the clip start and the press, so the clip keeps that point under the
            // pointer.
            _grabOffset = XToTime(p.X) - clip.Start;
            // Within 7 px of an edge a press trims, but only on clips wider than 21 px; narrower
            // clips always move.
            _drag = p.X <= r.Left + EdgeGrab && r.Width > EdgeGrab * 3 ? Drag.TrimStart
                : p.X >= r.Right - EdgeGrab && r.Width > EdgeGrab * 3 ? Drag.TrimEnd
                : Drag.Move;
            // A double-click also seeks to the pointer, never before the clip's start.
            if (e.ClickCount == 2)
                Seek?.Invoke(Math.Max(clip.Start, XToTime(p.X)));
        }
        else
        {
            // Empty lane space clears the selection unless Ctrl is held, then starts a band and
            // seeks.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 && Selected.Count > 0)
            {
                Selected.Clear();
                SelectionChanged?.Invoke();
            }
            _drag = Drag.Band;
            Seek?.Invoke(Math.Max(0, XToTime(p.X)));
        }
        // Capture keeps moves and the release coming here when the pointer leaves the control.
        CaptureMouse();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_drag == Drag.None)
        {
            // With no drag, the resize cursor uses the same edge rule as the press. Over the
            // header, the tooltip is the tip of the button under the pointer; when none is, the
            // default tuple's null tip falls back to the row's text.
            bool onEdge = ClipAt(p) is (_, _, var r) && r.Width > EdgeGrab * 3
                && (p.X <= r.Left + EdgeGrab || p.X >= r.Right - EdgeGrab);
            Cursor = onEdge ? Cursors.SizeWE : null;
            // Each header control says what it does when the pointer rests on it,
            // including the row itself.
            ToolTip = p.X < HeaderW && RowAt(p.Y) is { } row
                ? HeaderButtons(row.Item1).Select(b => (b, r: HeaderButton(row.Item1, b.glyph, row.Row.Top))).FirstOrDefault(x => x.r.Contains(p)).b.tip
                    ?? "Drag up or down to move this track. Click the arrow (or double-click) to fold it."
                : null;
            return;
        }

        // Moves under 3 px both ways are ignored until the first real move; after that every move
        // counts.
        if (!_moved && Math.Abs(p.X - _down.X) < 3 && Math.Abs(p.Y - _down.Y) < 3) return;
        _moved = true;

        switch (_drag)
        {
            case Drag.Seek:
                Seek?.Invoke(Math.Max(0, XToTime(p.X)));
                break;

            case Drag.Move:
                MoveTo(p);
                break;

            case Drag.Track:
                _last = p;
                Cursor = Cursors.SizeNS;
                InvalidateVisual();
                break;

            case Drag.TrimStart:
            case Drag.TrimEnd:
                TrimTo(p);
                break;

            case Drag.Band:
                // Each move replaces the selection with every shown clip the band touches.
                _band = new Rect(_down, p);
                Selected.Clear();
                foreach (var t in Rows)
                    foreach (var c in t.Clips)
                        if (_band.Value.IntersectsWith(ClipRect(t, c))) Selected.Add(c.Id);
                SelectionChanged?.Invoke();
                InvalidateVisual();
                break;
        }

        // Seeking, moving and trimming within 20 px of the right edge or of the header scroll the
        // view 8 px per move event.
        if (_drag is Drag.Seek or Drag.Move or Drag.TrimStart or Drag.TrimEnd)
        {
            if (p.X > ActualWidth - 20) ScrollTo(ScrollTime + 8 / Zoom);
            else if (p.X < HeaderW + 20 && ScrollTime > 0) ScrollTo(ScrollTime - 8 / Zoom);
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Tracks are reordered only when the pointer moved, so a plain click on a header changes
        // nothing.
        if (_drag == Drag.Track && _moved)
        {
            DropTrack(e.GetPosition(this).Y);
        }
        _trackDrag = null;
        if (_drag == Drag.Track) Cursor = null;
        // A plain click on a clip that was part of a selection selects it alone.
        if (_drag is Drag.Move or Drag.TrimStart or Drag.TrimEnd && !_moved
            && _grabbed is not null && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
        {
            Selected.Clear();
            Selected.Add(_grabbed);
            SelectionChanged?.Invoke();
        }
        // Clears the drag state whatever the mode, so nothing of this drag stays on screen.
        _drag = Drag.None;
        _snapAt = null;
        _band = null;
        ReleaseMouseCapture();
        InvalidateVisual();
    }

    /// <summary>The right button answers on whatever it lands on.</summary>
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        // A clip not yet selected becomes the only selection before its menu opens; a selected one
        // keeps the group. Away from clips, any row, header included, opens the track menu.
        if (ClipAt(p) is (_, var clip, _))
        {
            if (!Selected.Contains(clip.Id))
            {
                Selected.Clear();
                Selected.Add(clip.Id);
                SelectionChanged?.Invoke();
                InvalidateVisual();
            }
            ClipMenu?.Invoke(clip, p);
        }
        else if (RowAt(p.Y) is (var track, _))
            TrackMenu?.Invoke(track, p);
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var p = e.GetPosition(this);
        var mods = Keyboard.Modifiers;
        // Ctrl zooms in by a quarter or out by a fifth around the time under the pointer, taken at
        // the header edge when over the headers. Shift, or any wheel over the ruler, scrolls 60 px
        // per 120-unit notch, wheel up going earlier. Other wheels are left unhandled.
        if ((mods & ModifierKeys.Control) != 0)
            SetZoom(Zoom * (e.Delta > 0 ? 1.25 : 0.8), XToTime(Math.Max(HeaderW, p.X)));
        else if ((mods & ModifierKeys.Shift) != 0 || p.Y < RulerH)
            ScrollTo(ScrollTime - e.Delta / 120.0 * 60 / Zoom);
        else return;
        e.Handled = true;
    }

    // ---------------------------------------------------------------- drags

    /// <summary>All the times a clip in a drag could snap to.</summary>
    private List<double> SnapTimes(IReadOnlySet<string> moving)
    {
        // Starts and ends of every clip not being moved, on any track, plus the playhead and zero;
        // duplicates do no harm.
        var times = new List<double>();
        foreach (var t in Project.Clips)
            if (!moving.Contains(t.Id)) { times.Add(t.Start); times.Add(t.End); }
        times.Add(Playhead);
        times.Add(0);
        return times;
    }

    /// <summary>
    /// The smallest shift that brings an edge within eight pixels of a snap time.
    /// Returns null when nothing snaps, and sets the candidate so the caller can
    /// light the snap line only when a snap actually happened.
    /// </summary>
    private double? SnapShift(IEnumerable<double> edges, List<double> to)
    {
        // reach is 8 px in seconds, 0.133 s at 60 px/s. Only a strictly closer pair replaces the
        // best, so ties keep the first found. An edge at 4.95 s near a clip end at 5.0 s gives a
        // shift of 0.05.
        double reach = Snap / Zoom, best = reach;
        double? shift = null;
        foreach (double edge in edges)
            foreach (double s in to)
                if (Math.Abs(s - edge) < best) { best = Math.Abs(s - edge); shift = s - edge; _snapCandidate = s; }
        return shift;
    }

    /// <summary>
    /// A clip follows the pointer; hauled over another lane, it moves to the track under
    /// it as long as there is room there, and stays otherwise.
    /// Holding Alt turns the snap off.
    /// </summary>
    private void MoveTo(Point p)
    {
        // Returns without change when the grabbed id is not in the snapshot.
        var clip = _before.Find(_grabbed!);
        if (clip is null) return;
        var sel = Selected.ToHashSet();
        // A clip the press just took out of the selection does not move.
        if (!sel.Contains(clip.Id)) return;
        // All selected clips move by the same dt as the grabbed one.
        var linked = _before.Clips.Where(c => sel.Contains(c.Id)).ToList();
        // dt is how far the grabbed clip moved: grabbed 1.5 s into a clip starting at 10 s, with
        // the pointer now at 14 s, gives 14 - 1.5 - 10 = 2.5.
        double dt = XToTime(p.X) - _grabOffset - clip.Start;
        dt = Math.Max(dt, -linked.Min(c => c.Start));   // may not slide the lowest clip off the start
        _snapAt = null;

        // Both edges of every moving clip are tried against the snap times, and Alt skips
        // snapping; _snapCandidate holds the time SnapShift just matched.
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0
            && SnapShift(linked.SelectMany(c => new[] { c.Start + dt, c.End + dt }), SnapTimes(sel)) is { } shift)
        {
            dt += shift;
            _snapAt = _snapCandidate;
        }
        // Clamped again since a snap may push the group back under zero.
        dt = Math.Max(dt, -linked.Min(c => c.Start));

        // A single clip goes up or down only onto a lane that takes it; a group
        // stays on its own tracks.
        var from = _before.TrackOf(clip.Id)!;
        // A single clip changes lane only onto a row whose Takes accepts it; groups keep their
        // tracks.
        var to = linked.Count == 1 && RowAt(p.Y) is (var hover, _) && hover.Takes(clip)
            ? hover : from;

        Project next;
        if (linked.Count == 1)
        {
            var landed = clip with { Start = clip.Start + dt };
            // FreeStart on the target track gives where the clip can sit, the moving clips aside;
            // if that is more than 40 px from the drop point on another lane, the clip returns to
            // its own track.
            double free = _before.Tracks.First(t => t.Id == to.Id).FreeStart(landed.Start, landed.Length, sel);
            if (Math.Abs(free - landed.Start) * Zoom > 40 && to.Id != from.Id)
            {
                to = from;                               // no room there: settle back home
                free = _before.Tracks.First(t => t.Id == from.Id).FreeStart(landed.Start, landed.Length, sel);
            }
            // Removes the moving clips from the snapshot and adds the clip back at the free start
            // on the chosen track.
            next = _before.Without(sel).Add(to.Id, landed with { Start = free });
            if (Math.Abs(free - landed.Start) > 1e-6) _snapAt = null;   // a clip met moved itself, not a snap
        }
        else
        {
            // A group shifts in place; if neighbouring clips on any track would overlap by more
            // than 0.0001 s, this move is skipped and the previous result stands.
            next = linked.Aggregate(_before, (p, c) => p.With(c with { Start = c.Start + dt }));
            if (next.Tracks.Any(t => t.Clips.Zip(t.Clips.Skip(1)).Any(x => x.Second.Start < x.First.End - 0.0001))) return;
        }
        Changed?.Invoke(next, _dragKey);
    }

    private void TrimTo(Point p)
    {
        var clip = _before.Find(_grabbed!);
        var track = clip is null ? null : _before.TrackOf(clip.Id);
        if (clip is null || track is null) return;
        // The edge follows the pointer's time; only that edge is snapped, against every clip but
        // this one.
        double t = XToTime(p.X);
        _snapAt = null;
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0
            && SnapShift([t], SnapTimes(new HashSet<string> { clip.Id })) is { } shift)
        {
            t += shift;
            _snapAt = _snapCandidate;
        }
        var others = track.Clips.Where(o => o.Id != clip.Id).ToList();

        if (_drag == Drag.TrimStart)
        {
            // The start may not cross the end of the nearest earlier clip on the track, nor 0.
            double floor = others.Where(o => o.End <= clip.Start + 0.0001).Select(o => o.End).DefaultIfEmpty(0).Max();
            // Nor come before the source's own start: at Start 10, In 4 and Speed 2, that is 10 -
            // 4 / 2 = 8.
            if (clip.SourceLength > 0) floor = Math.Max(floor, clip.Start - clip.In / clip.Speed);
            // At least 0.1 s of clip remains.
            double at = Math.Clamp(t, floor, clip.End - 0.1);
            // Moving the start by cut shortens the clip by cut, advances In by cut × Speed and
            // pulls motions back by cut so they keep their timeline time; start 10 → 11 at speed 2
            // adds 2 s to In.
            double cut = at - clip.Start;
            var trimmed = clip with
            {
                Start = at, Length = clip.Length - cut,
                In = clip.SourceLength > 0 ? Math.Max(0, clip.In + cut * clip.Speed) : clip.In,
                Motions = [.. clip.Motions.Select(m => m with { At = Math.Max(0, m.At - cut) })],
            };
            Changed?.Invoke(_before.With(trimmed), _dragKey);
        }
        else
        {
            // The end stops at the next clip's start on the track or at Start + MaxLength, and
            // keeps at least 0.1 s.
            double ceiling = others.Where(o => o.Start >= clip.End - 0.0001).Select(o => o.Start).DefaultIfEmpty(double.PositiveInfinity).Min();
            ceiling = Math.Min(ceiling, clip.Start + clip.MaxLength);
            double at = Math.Clamp(t, clip.Start + 0.1, ceiling);
            Changed?.Invoke(_before.With(clip with { Length = at - clip.Start }), _dragKey);
        }
    }

    // ------------------------------------------------------------ DnD in

    protected override void OnDragOver(DragEventArgs e)
    {
        e.Effects = DragDropEffects.None;
        // Only file drops over a row are accepted; anything else shows the no-drop effect.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0
            && RowAt(e.GetPosition(this).Y) is (var row, _))
        {
            // The files land on the lane under the pointer, like in every editor.
            e.Effects = DragDropEffects.Copy;
            var track = TrackFor(files[0], row);
            // Remembers the lane TrackFor picked and the time under the pointer, not before 0.
            _drop = (track.Id, Math.Max(0, XToTime(e.GetPosition(this).X)));
            InvalidateVisual();
        }
        e.Handled = true;
    }

    protected override void OnDragLeave(DragEventArgs e)
    {
        // Removes the lane highlight when the drag leaves.
        _drop = null;
        InvalidateVisual();
    }

    protected override void OnDrop(DragEventArgs e)
    {
        // Uses the lane and time from the last OnDragOver; without one, nothing is raised.
        var drop = _drop;
        _drop = null;
        InvalidateVisual();
        if (drop is not null && e.Data.GetData(DataFormats.FileDrop) is string[] files)
            FilesDropped?.Invoke(files, drop.Value.Track, drop.Value.At);
        e.Handled = true;
    }

    private Track TrackFor(string file, Track over)
    {
        // A file of the hovered lane's kind lands there; otherwise the nearest shown row of its
        // kind by screen distance, or the hovered lane when no such row exists.
        bool sound = CreatorWindow.IsSoundFile(file);
        if (over.Sound == sound) return over;
        // Otherwise the file goes to the matching track nearest the lane under the pointer.
        var rows = Rows.ToList();
        int at = rows.IndexOf(over);
        return rows.Where(t => t.Sound == sound).OrderBy(t => Math.Abs(rows.IndexOf(t) - at)).FirstOrDefault() ?? over;
    }

    /// <summary>
    /// Frozen brushes and pens are read-only and can be shared across instances.
    /// </summary>
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen FrozenPen(Color c, double w) { var p = new Pen(Frozen(c), w); p.Freeze(); return p; }
    /// <summary>
    /// Kinds without their own colour get ColourBrush.
    /// </summary>
    private static Brush KindBrush(ClipKind k) => k switch
    {
        ClipKind.Video => VideoBrush, ClipKind.Picture => PictureBrush,
        ClipKind.Text => TextClipBrush, ClipKind.Sound => SoundBrush, _ => ColourBrush,
    };
    private static readonly Brush VideoBrush = Frozen(Color.FromRgb(47, 94, 158));
    private static readonly Brush PictureBrush = Frozen(Color.FromRgb(42, 127, 122));
    private static readonly Brush TextClipBrush = Frozen(Color.FromRgb(122, 79, 168));
    private static readonly Brush SoundBrush = Frozen(Color.FromRgb(60, 125, 63));
    private static readonly Brush ColourBrush = Frozen(Color.FromRgb(90, 90, 96));
}
