/*
 * Turns a layout choice, a video count and the available area into one rectangle per video, in
 * screen order. Compute rejects empty input or tiny areas and then hands off to a grid, feature,
 * cascade or filmstrip builder. AutoTile first asks BestColumns for a column count, and every grid
 * goes through Grid, which may add columns. The arrangements with a main picture put the main
 * video's rectangle first, followed by the thumbnails. All sizes share the fixed gap, the 16:9
 * video ratio and the settable Chrome height, so changing Chrome changes every later result.
 */
using System.Windows;

namespace CalvaVex;

/// <summary>
///     "Display <i>N</i> videos" — how the boxes divide up the screen. A pure function so it's testable and a new
///     arrangement is just one case.
/// </summary>
public static class Layouts
{
    /// <summary>
    /// Gap separates boxes from each other and from the edges. The filmstrips' 124 and 84 are MinW
    /// and MinH plus one gap.
    /// </summary>
    private const double Gap = 4, VideoAspect = 16.0 / 9.0, MinW = 120, MinH = 80;

    /// <summary>Height of a box that isn't video — the badge, the seek bar, the picture-in-picture strip, the border.</summary>
    public static double Chrome { get; set; } = 62;

    public static string DisplayName(LayoutKind kind)
    {
        // Any other value falls back to the enum's own name.
        return kind switch
        {
            LayoutKind.AutoTile => "Auto Tile",
            LayoutKind.Columns2 => "2 Columns",
            LayoutKind.Columns3 => "3 Columns",
            LayoutKind.Columns4 => "4 Columns",
            LayoutKind.Feature => "Feature",
            LayoutKind.Cascade => "Cascade",
            LayoutKind.FilmstripBottom => "Filmstrip (bottom)",
            LayoutKind.FilmstripRight => "Filmstrip (right)",
            _ => kind.ToString()
        };
    }

    public static IReadOnlyList<Rect> Compute(LayoutKind kind, int count, Size area)
    {
        // Returns no boxes at all, rather than zero-sized ones, when there is nothing to show or
        // the area is under 100 in either dimension.
        if (count <= 0 || area.Width < 100 || area.Height < 100) return Array.Empty<Rect>();

        // The fixed column counts are capped at count so there are never empty columns. Grid may
        // still add columns when rows get too short.
        return kind switch
        {
            LayoutKind.AutoTile => Grid(count, BestColumns(count, area), area),
            LayoutKind.Columns2 => Grid(count, Math.Min(2, count), area),
            LayoutKind.Columns3 => Grid(count, Math.Min(3, count), area),
            LayoutKind.Columns4 => Grid(count, Math.Min(4, count), area),
            LayoutKind.Feature => Feature(count, area),
            LayoutKind.Cascade => Cascade(count, area),
            LayoutKind.FilmstripBottom => FilmstripBottom(count, area),
            LayoutKind.FilmstripRight => FilmstripRight(count, area),
            _ => Grid(count, BestColumns(count, area), area)
        };
    }

    /// <summary>True for the arrangements with one video as the huge main picture and the rest as thumbnails.</summary>
    public static bool HasMain(LayoutKind kind)
    {
        return kind == LayoutKind.Feature || kind is LayoutKind.FilmstripBottom or LayoutKind.FilmstripRight;
    }

    /// <summary>True for the arrangements with a strip of thumbnails along one screen edge.</summary>
    public static bool IsFilmstrip(LayoutKind? kind)
    {
        return kind is LayoutKind.FilmstripBottom or LayoutKind.FilmstripRight;
    }

    // One video takes the screen; the rest run in a row running along one edge of it.
    private static List<Rect> FilmstripBottom(int n, Size a)
    {
        // A single video gets the whole area, with no strip.
        if (n == 1) return Grid(1, 1, a);

        var thumbs = n - 1;

        // Keep every thumbnail legible: rows grow as there are more thumbnails.
        int rows = thumbs > 60 ? 6 : thumbs > 40 ? 5 : thumbs > 24 ? 4 : thumbs > 12 ? 3 : thumbs > 6 ? 2 : 1;
        // Rows also grow until no row needs more thumbnails than fit at 124 each. For example, 50
        // thumbnails in a 1000-wide window fit 8 per row, so the tiered 5 rows become 7.
        rows = Math.Max(rows, (int)Math.Ceiling(thumbs / Math.Max(1, Math.Floor((a.Width - Gap) / (MinW + Gap)))));

        var perRow = (int)Math.Ceiling(thumbs / (double)rows);

        // The strip of thumbnails takes its share of the height, then the video keeps as much as it can.
        var frac = rows >= 4 ? 0.6 : rows >= 3 ? 0.45 : rows >= 2 ? 0.36 : 0.22;
        var stripH = Math.Clamp(a.Height * frac, 100, rows > 3 ? 800 : 520);
        // The strip grows to give each row its minimum height plus a gap, but that growth stops at
        // three quarters of the area height, or at the height already chosen if that is larger.
        stripH = Math.Min(Math.Max(stripH, rows * (MinH + Gap) + Gap), Math.Max(stripH, a.Height * 0.75));
        var thumbH = Math.Max(1, (stripH - Gap * (rows + 1)) / rows);
        // At 1920×1080 with 4 thumbnails: one row, a strip of 237.6, a box height of 229.6 and a
        // width of about 298, under the 475 limit.
        var thumbW = Math.Max(1, thumbH - Chrome) * VideoAspect;
        var maxW = Math.Max(1, (a.Width - Gap * (perRow + 1)) / perRow);

        // A narrow window cannot hit the height-wise height; give the thumbnails the height their width needs instead.
        if (thumbW > maxW)
        {
            thumbW = maxW;
            thumbH = Math.Max(MinH, thumbW / VideoAspect + Chrome);
            stripH = rows * thumbH + Gap * (rows + 1);
        }

        // Raises width toward MinW, but never past what a row can hold.
        thumbW = Math.Max(thumbW, Math.Min(maxW, MinW));

        // The main video comes first and fills everything above the strip.
        var rects = new List<Rect>(n) { new(Gap, Gap, a.Width - Gap * 2, Math.Max(1, a.Height - stripH - Gap)) };
        var top = a.Height - stripH + Gap;

        for (var i = 0; i < thumbs; i++)
        {
            var row = i / perRow;
            var col = i % perRow;
            var inRow = Math.Min(perRow, thumbs - row * perRow); // the last row may come up short
            var rowW = inRow * thumbW + (inRow - 1) * Gap;
            // In the example above, the row of 4 is about 1204 wide, so it starts at about 358.
            var left = (a.Width - rowW) / 2; // rows come up short toward the centre, like working out of the middle

            rects.Add(new Rect(left + col * (thumbW + Gap), top + row * (thumbH + Gap), thumbW, thumbH));
        }

        return rects;
    }

    // One video takes the screen; the rest run in a column running along the right edge of it.
    private static List<Rect> FilmstripRight(int n, Size a)
    {
        if (n == 1) return Grid(1, 1, a);

        var thumbs = n - 1;

        // The same scheme as the bottom strip turned sideways. Here 84 limits how many boxes one
        // column holds.
        var cols = thumbs > 60 ? 6 : thumbs > 40 ? 5 : thumbs > 24 ? 4 : thumbs > 12 ? 3 : thumbs > 5 ? 2 : 1;
        cols = Math.Max(cols, (int)Math.Ceiling(thumbs / Math.Max(1, Math.Floor((a.Height - Gap) / (MinH + Gap)))));

        var perCol = (int)Math.Ceiling(thumbs / (double)cols);

        var frac = cols >= 4 ? 0.55 : cols >= 3 ? 0.42 : cols >= 2 ? 0.34 : 0.22;
        var stripW = Math.Clamp(a.Width * frac, 160, cols > 3 ? 1100 : 760);
        stripW = Math.Min(Math.Max(stripW, cols * (MinW + Gap) + Gap), Math.Max(stripW, a.Width * 0.75));
        var thumbW = Math.Max(1, (stripW - Gap * (cols + 1)) / cols);
        // Height follows from width here: the 16:9 picture plus chrome.
        var thumbH = thumbW / VideoAspect + Chrome;
        var maxH = Math.Max(1, (a.Height - Gap * (perCol + 1)) / perCol);

        // When a column can't stack that many boxes, height is capped and width is worked out
        // again from it, at least MinW. The strip then narrows to match.
        if (thumbH > maxH)
        {
            thumbH = maxH;
            thumbW = Math.Max(MinW, (thumbH - Chrome) * VideoAspect);
            stripW = cols * thumbW + Gap * (cols + 1);
        }

        var rects = new List<Rect> { new(Gap, Gap, Math.Max(1, a.Width - stripW - Gap), a.Height - Gap * 2) };
        var left = a.Width - stripW + Gap;

        for (var i = 0; i < thumbs; i++)
        {
            var col = i / perCol;
            var row = i % perCol;
            var inCol = Math.Min(perCol, thumbs - col * perCol);
            var colH = inCol * thumbH + (inCol - 1) * Gap;
            // Each column, a short last one included, is centred vertically.
            var top = (a.Height - colH) / 2;

            rects.Add(new Rect(left + col * (thumbW + Gap), top + row * (thumbH + Gap), thumbW, thumbH));
        }

        return rects;
    }

    // The column count that makes the thumbnails widest (16:9 each), given how many there are.
    private static int BestColumns(int n, Size a)
    {
        // This square-root estimate is kept only if no column count in the loop gives cells of
        // positive size.
        var best = Math.Clamp((int)Math.Ceiling(Math.Sqrt(n * a.Width / a.Height)), 1, n);
        double bestArea = -1;

        for (var cols = 1; cols <= n; cols++)
        {
            var rows = (int)Math.Ceiling(n / (double)cols);
            var cellW = (a.Width - Gap * (cols + 1)) / cols;
            var cellH = (a.Height - Gap * (rows + 1)) / rows - Chrome;
            if (cellW <= 0 || cellH <= 0) continue;

            var w = Math.Min(cellW, cellH * VideoAspect);
            var area = w * (w / VideoAspect);
            // Near ties keep fewer columns, because a later count must win by more than one square
            // unit. At 1920×1080 with 4 videos, 2 columns give a picture about 839 wide, against
            // 635 for 3 columns and 475 for 4, so 2 wins.
            if (area > bestArea + 1) { bestArea = area; best = cols; }
        }

        return best;
    }

    private static List<Rect> Grid(int n, int cols, Size a)
    {
        // Never squeeze a row so flat that nothing in it shows, or so narrow the video overflows its box.
        while (cols < n
               && (a.Height - Gap) / Math.Ceiling(n / (double)cols) - Gap < MinH
               && (a.Width - Gap) / (cols + 1) - Gap >= MinW) cols++;

        var rows = (int)Math.Ceiling(n / (double)cols);
        var cellW = Math.Max(1, (a.Width - Gap * (cols + 1)) / cols);
        var cellH = Math.Max(1, (a.Height - Gap * (rows + 1)) / rows);
        var rects = new List<Rect>(n);

        for (var i = 0; i < n; i++)
        {
            var row = i / cols;
            var inRow = Math.Min(cols, n - row * cols);
            // Centres a short last row. With 5 videos in 3 columns, the second row holds 2 and
            // shifts right by half a cell plus half a gap.
            var xShift = (cols - inRow) * (cellW + Gap) / 2;

            rects.Add(new Rect(Gap + xShift + (i % cols) * (cellW + Gap), Gap + row * (cellH + Gap), cellW, cellH));
        }

        return rects;
    }

    private static List<Rect> Feature(int n, Size a)
    {
        if (n == 1) return Grid(1, 1, a);

        // The main picture takes a 2×2 block of cells, so n videos need n + 3 cells. The tiers and
        // the square root size the grid around that.
        var cols = n <= 6 ? 3 : n <= 12 ? 4 : n <= 22 ? 5 : (int)Math.Ceiling(Math.Sqrt(n + 3));
        var rows = Math.Max(2, (int)Math.Ceiling((n - 1 + 4) / (double)cols));
        var cellW = Math.Max(1, (a.Width - Gap * (cols + 1)) / cols);
        var cellH = Math.Max(1, (a.Height - Gap * (rows + 1)) / rows);
        // The main rectangle spans two cells and the gap between them in each direction.
        var rects = new List<Rect> { new(Gap, Gap, cellW * 2 + Gap, cellH * 2 + Gap) };

        for (var row = 0; row < rows && rects.Count < n; row++)
            for (var col = 0; col < cols && rects.Count < n; col++)
                if (row >= 2 || col >= 2) rects.Add(new Rect(Gap + col * (cellW + Gap), Gap + row * (cellH + Gap), cellW, cellH));

        return rects;
    }

    private static List<Rect> Cascade(int n, Size a)
    {
        // Every box is the same size and is offset diagonally. Each step is at most 36 and shrinks
        // so the last box ends inside the area, never going below zero. At 1920×1080 with 5
        // videos, each box is 960 by 602 and steps 36 each way.
        var width = Math.Max(280.0, a.Width * 0.5);
        var height = Math.Min(a.Height * 0.6, width / VideoAspect + Chrome);
        var across = n > 1 ? Math.Min(36, (a.Width - width - Gap * 2) / (n - 1)) : 0;
        var down = n > 1 ? Math.Min(36, (a.Height - height - Gap * 2) / (n - 1)) : 0;
        across = Math.Max(0, across);
        down = Math.Max(0, down);
        var rects = new List<Rect>(n);

        for (var i = 0; i < n; i++) rects.Add(new Rect(Gap + i * across, Gap + i * down, width, height));

        return rects;
    }
}
