/*
 * Draws three kinds of bitmap with WPF: a collage of pictures in a chosen layout, a grid of
 * pictures with optional file names, and a grid of already decoded video frames under a header
 * with optional timestamps. Each renderer scales its pixel size by previewWidth over the full
 * width for previews. It then lays the page out in pixels, draws into one DrawingVisual and passes
 * that to ImageTools.Render. The collage first asks Cells for a normalised layout and maps each
 * cell into the area left after the margin and title.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVex.Editing;

public static class Sheets
{
    /// <summary>
    /// The cell rectangles (normalised 0..1) for n pictures in the given layout.
    /// </summary>
    public static List<Rect> Cells(CollageLayout layout, int n, double aspect)
    {
        var cells = new List<Rect>();
        // n of zero or less gives an empty list, and every other branch adds exactly n rectangles
        // in picture order, which Collage relies on when it indexes pictures by cell.
        if (n <= 0) return cells;

        void Row(int count, double y, double h) // count cells in one row
        {
            for (var i = 0; i < count; i++)
                cells.Add(new Rect((double) i / count, y, 1.0 / count, h));
        }
        void Col(int count, double x, double w)
        {
            for (var i = 0; i < count; i++)
                cells.Add(new Rect(x, (double) i / count, w, 1.0 / count));
        }
        // A short last row has fewer cells, and cols2 widens them to share the full width: count 5
        // with cols 3 gives three cells 1/3 wide, then two cells 1/2 wide, each row h0/2 high.
        void Grid(int count, double y0, double h0, int cols) // a balanced grid, filling the strip
        {
            var rows = (int) Math.Ceiling(count / (double) cols);
            for (var i = 0; i < count; i++)
            {
                var c = i % cols;
                var cols2 = Math.Min(cols, count - (i / cols) * cols);
                cells.Add(new Rect((double) c / cols2, y0 + (i / cols) * h0 / rows, 1.0 / cols2, h0 / rows));
            }
        }

        switch (layout)
        {
            case CollageLayout.Row:
                Row(n, 0, 1);
                break;
            case CollageLayout.Column:
                Col(n, 0, 1);
                break;
            // The big picture takes the top 64% and the rest share the bottom 36%, at most four to
            // a row, so n 6 gives a row of four and then one full-width cell.
            case CollageLayout.BigTop when n > 1:
                cells.Add(new Rect(0, 0, 1, 0.64));
                Grid(n - 1, 0.64, 0.36, Math.Min(n - 1, 4));
                break;
            case CollageLayout.BigLeft when n > 1:
                cells.Add(new Rect(0, 0, 0.64, 1));
                // The others fill up to v columns of at most u cells in the right 36%, and a short
                // last column gets taller cells: n 7 gives u 4 and v 2, so four quarter-height
                // cells and then two half-height cells.
                var u = Math.Min(n - 1, 4);
                var v = (int) Math.Ceiling((n - 1) / (double) u);
                for (var i = 0; i < n - 1; i++)
                {
                    var cc = i / u;
                    cells.Add(new Rect(0.64 + cc * 0.36 / v, (double) (i % u) / Math.Min(u, n - 1 - cc * u),
                        0.36 / v, 1.0 / Math.Min(u, n - 1 - cc * u)));
                }
                break;
            case CollageLayout.Mosaic:
                // rows of 2 and 3 pictures in turn, all of the same height;
                // a single picture left over joins the row before it
                var rowsList = new List<int>();
                for (var left = n; left > 0; )
                {
                    var r = Math.Min(left, rowsList.Count % 2 == 0 ? 2 : 3);
                    rowsList.Add(r);
                    left -= r;
                }
                // n 6 first gives rows 2, 3, 1 and becomes 2, 4; n 1 keeps its single row, since
                // no row comes before it.
                if (rowsList.Count > 1 && rowsList[^1] == 1) { rowsList.RemoveAt(rowsList.Count - 1); rowsList[^1]++; }
                for (var i = 0; i < rowsList.Count; i++) Row(rowsList[i], (double) i / rowsList.Count, 1.0 / rowsList.Count);
                break;
            default: // grid, big-top/left with n == 1
            {
                // roughly square cells, filling the strip exactly
                var cols = Math.Max(1, (int) Math.Round(Math.Sqrt(n * aspect)));
                cols = Math.Min(cols, n);
                Grid(n, 0, 1, cols);
                break;
            }
        }
        return cells;
    }

    /// <summary>Renders a collage as a bitmap; previewWidth limits the size for live preview.</summary>
    public static BitmapSource Collage(IReadOnlyList<string> pictures, CollageSettings s, int? previewWidth = null)
    {
        // For a 3000-wide collage previewed at 600, f is 0.2; spacing, margin, title and corners
        // are fractions of the shorter side u, so they shrink with the picture.
        var f = previewWidth is { } pw ? pw / (double) s.Width : 1.0;
        var w = Math.Max(2, (int) (s.Width * f));
        var h = Math.Max(2, (int) (s.Height * f));
        var u = Math.Min(w, h);
        var gap = s.Spacing * u;
        var margin = s.Margin * u;
        var titleH = string.IsNullOrWhiteSpace(s.Title) ? 0 : u * 0.09;
        // Both sides of the area are kept at least 1, so the aspect passed to Cells stays finite.
        var area = new Rect(margin, margin + titleH, Math.Max(1, w - 2 * margin), Math.Max(1, h - 2 * margin - titleH));
        var cells = Cells(s.Layout, pictures.Count, area.Width / area.Height);

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(s.Background), null, new Rect(0, 0, w, h));
            if (titleH > 0)
                DrawText(dc, s.Title, new Rect(margin, margin, w - 2 * margin, titleH), titleH * 0.55,
                    Ink(s.Background), FontWeights.SemiBold, center: true);
            for (var i = 0; i < cells.Count; i++)
            {
                var c = cells[i];
                // Each cell is inset by half the gap on every side, so neighbours end up one full
                // gap apart.
                var rect = new Rect(area.X + c.X * area.Width + gap / 2, area.Y + c.Y * area.Height + gap / 2,
                    Math.Max(1, c.Width * area.Width - gap), Math.Max(1, c.Height * area.Height - gap));
                BitmapSource src;
                // A picture that fails to load becomes a grey cell and the rest still draw.
                try { src = ImageTools.Load(pictures[i], (int) Math.Max(rect.Width, rect.Height) * 2); }
                catch { dc.DrawRectangle(Brushes.Gray, null, rect); continue; }
                // A 400 by 200 cell and a 1000 by 1000 picture give scale 0.4 and a 400 by 400
                // image, which overhangs the cell by 100 above and below; the clip cuts that away.
                var scale = Math.Max(rect.Width / src.PixelWidth, rect.Height / src.PixelHeight); // cover + crop
                var dw = src.PixelWidth * scale;
                var dh = src.PixelHeight * scale;
                var radius = s.Corners * Math.Min(rect.Width, rect.Height);
                // Clips nest, so each one must be popped before the next picture or it would
                // narrow every later one.
                dc.PushClip(new RectangleGeometry(rect, radius, radius));
                dc.DrawImage(src, new Rect(rect.X + (rect.Width - dw) / 2, rect.Y + (rect.Height - dh) / 2, dw, dh));
                dc.Pop();
            }
        }
        return ImageTools.WithDpi(ImageTools.Render(visual, w, h, 96), s.Dpi);
    }

    /// <summary>A picture sheet: grid of pictures
    /// with optional file names, on a plain background.</summary>
    public static BitmapSource PictureSheet(IReadOnlyList<string> pictures, int columns, int width,
        System.Windows.Media.Color background, string title, bool names, int? previewWidth = null)
    {
        var f = previewWidth is { } pw ? pw / (double) width : 1.0;
        var w = Math.Max(2, (int) (width * f));
        columns = Math.Clamp(columns, 1, 20);
        var rows = Math.Max(1, (int) Math.Ceiling(pictures.Count / (double) columns));
        var margin = w * 0.015;
        // With width 1000 and 4 columns, the margin is 15 and the cells are 231.25 wide and 173.4
        // high (4:3), with an optional name strip 12% of the cell width below each.
        var cellW = (w - margin * (columns + 1)) / columns;
        var imgH = cellW * 0.75;
        var nameH = names ? cellW * 0.12 : 0;
        // Without a title the top keeps one margin, and the page height follows from the number of
        // rows.
        var titleH = string.IsNullOrWhiteSpace(title) ? margin : w * 0.05;
        var h = (int) Math.Ceiling(titleH + rows * (imgH + nameH + margin) + margin);
        var ink = Ink(background);

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(background), null, new Rect(0, 0, w, h));
            if (!string.IsNullOrWhiteSpace(title))
                DrawText(dc, title, new Rect(margin, 0, w - 2 * margin, titleH), titleH * 0.45, ink,
                    FontWeights.SemiBold, center: false);
            for (var i = 0; i < pictures.Count; i++)
            {
                var col = i % columns;
                var row = i / columns;
                var cell = new Rect(margin + col * (cellW + margin), titleH + row * (imgH + nameH + margin),
                    cellW, imgH);
                try
                {
                    var src = ImageTools.Load(pictures[i], (int) (cellW * 1.5));
                    // The picture is fitted rather than cropped: it is shown whole and centred,
                    // leaving background on two sides when its shape is not 4:3.
                    var scale = Math.Min(cell.Width / src.PixelWidth, cell.Height / src.PixelHeight); // fit
                    var dw = src.PixelWidth * scale;
                    var dh = src.PixelHeight * scale;
                    dc.DrawImage(src, new Rect(cell.X + (cell.Width - dw) / 2, cell.Y + (cell.Height - dh) / 2,
                        dw, dh));
                }
                catch
                {
                    dc.DrawRectangle(Brushes.Gray, null, cell);
                }
                if (names)
                    DrawText(dc, Path.GetFileName(pictures[i]),
                        new Rect(cell.X, cell.Bottom, cell.Width, nameH), nameH * 0.55, ink,
                        FontWeights.Normal, center: true);
            }
        }
        return ImageTools.Render(visual, w, h, 96);
    }

    /// <summary>A thumbnail sheet for a video: sampled
    /// frames in a grid under a header (name, size, length…), optional timestamps.</summary>
    public static BitmapSource VideoSheet(string header, IReadOnlyList<(TimeSpan Time, BitmapSource Frame)> frames,
        int columns, int width, System.Windows.Media.Color background, bool times, int? previewWidth = null)
    {
        var f = previewWidth is { } pw ? pw / (double) width : 1.0;
        var w = Math.Max(2, (int) (width * f));
        columns = Math.Clamp(columns, 1, 12);
        var rows = Math.Max(1, (int) Math.Ceiling(frames.Count / (double) columns));
        // Every cell takes the first frame's height-to-width ratio, or 9:16 when there are no
        // frames, and DrawImage stretches each frame into its cell.
        var aspect = frames.Count > 0 ? frames[0].Frame.PixelHeight / (double) frames[0].Frame.PixelWidth : 9.0 / 16;
        var margin = w * 0.008;
        var cellW = (w - margin * (columns + 1)) / columns;
        var imgH = cellW * aspect;
        var lines = header.Split('\n').Length;
        // The header grows by 2.2% of the width for each line of header text.
        var headerH = w * 0.022 * lines + margin * 2;
        var h = (int) Math.Ceiling(headerH + rows * (imgH + margin) + margin);
        var ink = Ink(background);

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(background), null, new Rect(0, 0, w, h));
            DrawText(dc, header, new Rect(margin * 1.5, margin, w - 3 * margin, headerH - margin), w * 0.0145,
                ink, FontWeights.Normal, center: false, top: true);
            var fs = Math.Max(8, cellW * 0.065);
            for (var i = 0; i < frames.Count; i++)
            {
                var col = i % columns;
                var row = i / columns;
                var cell = new Rect(margin + col * (cellW + margin), headerH + row * (imgH + margin), cellW, imgH);
                dc.DrawImage(frames[i].Frame, cell);
                if (times)
                {
                    // Hours appear only from one hour on: 65 min 3 s shows as 1:05:03, and 4 min 7
                    // s as 4:07.
                    var tt = frames[i].Time.ToString(frames[i].Time.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
                    var ft = Text(tt, fs, Brushes.White, FontWeights.SemiBold);
                    var tpos = new Point(cell.Right - ft.Width - fs * 0.5, cell.Bottom - ft.Height - fs * 0.3);
                    // The box is black at alpha 153 of 255, about 60% opaque, and padded a little
                    // around the text in the cell's lower right corner.
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)), null,
                        new Rect(tpos.X - fs * 0.3, tpos.Y - fs * 0.1, ft.Width + fs * 0.6, ft.Height + fs * 0.2));
                    dc.DrawText(ft, tpos);
                }
            }
        }
        return ImageTools.Render(visual, w, h, 96);
    }

    /// <summary>Black or white, whichever reads best on that background.</summary>
    internal static Brush Ink(System.Windows.Media.Color bg)
    {
        // The weights are the BT.601 luma coefficients on 0..255; above 140 the text is dark grey,
        // otherwise white. White scores 255 and pure yellow about 226, so both get dark text,
        // while mid grey at 128 gets white.
        var y = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B;
        return y > 140 ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 34, 34)) : Brushes.White;
    }

    private static FormattedText Text(string s, double size, Brush brush, FontWeight weight) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            Math.Max(1, size), brush, 1.0);

    /// <summary>Text in a rectangle, vertically centred unless top, optionally centred horizontally,
    /// trimmed with an ellipsis.</summary>
    internal static void DrawText(DrawingContext dc, string s, Rect r, double size, Brush brush,
        FontWeight weight, bool center, bool top = false)
    {
        var ft = Text(s, size, brush, weight);
        ft.MaxTextWidth = Math.Max(1, r.Width);
        // Wrapping stops after one line more than s has line breaks, and text past that or past
        // the width ends in an ellipsis.
        ft.MaxLineCount = Math.Max(1, s.Split('\n').Length);
        ft.Trimming = TextTrimming.CharacterEllipsis;
        if (center) ft.TextAlignment = TextAlignment.Center;
        var y = top ? r.Y : r.Y + (r.Height - ft.Height) / 2;
        dc.DrawText(ft, new Point(r.X, y));
    }

    /// <summary>An image from raw opaque BGR pixels, sharable across threads.</summary>
    public static BitmapSource FromBgr(byte[] px, int w, int h)
    {
        // Bgr32 uses four bytes per pixel, so px needs w*h*4 bytes; Freeze lets WPF use the bitmap
        // on other threads.
        var b = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, px, w * 4);
        b.Freeze();
        return b;
    }
}
