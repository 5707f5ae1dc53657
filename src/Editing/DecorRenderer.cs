/*
 * Renders a decorated copy of a photo into a new bitmap with the same pixel size. Apply is the
 * only path through the drawing: it works out a border thickness and a photo rectangle, draws the
 * frame's back layer, clips the photo to the frame edge (optionally cut to a shape), draws the
 * frame's front layer, and then draws the text layers. One seeded Random is shared by every back,
 * edge and front step, so the order of those calls decides which random values each step gets. The
 * result is flattened to Bgr32 with the input's DPI and frozen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVex.Editing;

/// <summary>
/// Draws a Decor around a photo: fills the frame from the photo (cover, no
/// black bars), puts the photo inside a clipped, shaped frame, then adds any
/// text. Renders to a new bitmap of the same size as the input.
/// </summary>
public static class DecorRenderer
{
    // One symbol font that actually has hearts, stars and flowers in it.
    static readonly Typeface Symbols = new(new FontFamily("Segoe UI Symbol"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// Returns the input unchanged when there is no decor or it is plain. Otherwise every
    /// coordinate below is in output pixels, because the render target uses 96 DPI.
    /// </summary>
    public static BitmapSource Apply(BitmapSource photo, Decor d)
    {
        if (d is null || d.IsPlain) return photo;

        // The output canvas always matches the input. A stronger border never
        // makes the picture smaller; it only moves more of the fixed canvas
        // from the photo into the frame.
        int w = photo.PixelWidth, h = photo.PixelHeight;
        var full = new Rect(0, 0, w, h);
        // The shorter side drives all the proportions, so a portrait and a landscape photo of the
        // same short side get equal borders.
        double size = Math.Min(w, h);

        // Border thickness as a percentage of the shorter side of the photo.
        double bw = d.Border == BorderStyle.None ? 0
            : Math.Max(1, size * Math.Clamp(d.BorderWidth, 0.5, 30) / 100);
        Color c1 = d.Colour1, c2 = d.Colour2;
        // The fixed seed gives torn, wobbly and confetti borders the same shape on every call.
        // Adding or reordering a call that draws from rnd changes them all.
        var rnd = new Random(12345);   // same torn edge every time

        // Everything is recorded into one visual and rasterised once at the end.
        var dv = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(dv, EdgeMode.Unspecified);

        using (var dc = dv.RenderOpen())
        {
            // Frame styles share the output bounds; each style changes only
            // where the photo/frame split falls inside that fixed rectangle.
            var frame = d.Border switch
            {
                BorderStyle.None => full,
                BorderStyle.Polaroid => new Rect(bw, bw, w - 2 * bw, h - bw * 4.5),
                BorderStyle.FilmStrip => new Rect(bw * 0.4, bw * 1.6, w - bw * 0.8, h - bw * 3.2),
                BorderStyle.Mat => Deflate(full, bw * 1.6),
                BorderStyle.Floating => Deflate(full, bw * 1.3),
                _ => Deflate(full, bw),
            };
            // When a style leaves almost no room for the photo, it falls back to an inset of 2% of
            // the shorter side.
            if (frame.Width < 4 || frame.Height < 4) frame = Deflate(full, size * 0.02);
            // The back layer is drawn first so the photo and front decorations paint over it.
            DrawFrameBack(dc, d.Border, full, frame, bw, c1, c2, rnd);

            // The photo's edge: shaped if a shape (circle, diamond, heart…)
            // is asked for, otherwise the same edge as the frame. The image
            // is drawn inside the frame with no gap to show between them.
            Geometry inner = InnerEdge(d.Border, frame, bw, rnd);
            // A translucent drop shadow, offset down and right, drawn before the photo and the
            // Outside fill so only the part that sticks out shows.
            if (d.Border == BorderStyle.Floating)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(112, 0, 0, 0)), null,
                    new Rect(frame.X + bw * 0.25, frame.Y + bw * 0.35,
                             frame.Width, frame.Height));

            // A null shape edge means a plain rectangle, so the frame edge alone clips the photo.
            Geometry shapeEdge = ShapeGeometry(d.Shape, frame);
            if (shapeEdge != null)
            {
                // Paints the whole photo area in the Outside colour (white by default) before the
                // clip is narrowed. The space between the shape and the frame edge then shows that
                // colour instead of the frame background.
                dc.DrawGeometry(new SolidColorBrush(d.Outside ?? Colors.White), null, inner);
                inner = Geometry.Combine(inner, shapeEdge,
                    GeometryCombineMode.Intersect, null);
            }

            // The clip trims the photo's overhang from DrawFilled to the frame edge or shape. The
            // Pop must pair with this push before anything else is drawn.
            dc.PushClip(inner);
            DrawFilled(dc, photo, frame);
            dc.Pop();

            // An optional thin grey stroke along the shape cut, about 0.15% of the shorter side
            // and at least 1 px.
            if (shapeEdge != null && d.CutLine)
                dc.DrawGeometry(null,
                    new Pen(new SolidColorBrush(Color.FromRgb(140, 150, 163)), Math.Max(1, size * 0.0015)),
                    shapeEdge);

            // Front decorations come after the photo so lines, glyphs and confetti can overlap its
            // edge.
            DrawFrameFront(dc, d.Border, full, frame, bw, c1, c2, rnd);

            // Text goes last so it sits above both the frame and the photo.
            if (d.Texts is { Count: > 0 } layers)
                foreach (var t in layers) DrawText(dc, t, w, h);
        }

        // Pbgra32 is the format the render target draws into. It is then converted to Bgr32, which
        // drops alpha.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var converted = new FormatConvertedBitmap(rtb, PixelFormats.Bgr32, null, 0);
        var wb = new WriteableBitmap(converted);
        // The stride w × 4 matches the 4 bytes per pixel of Bgr32. The photo's own DPI is restored
        // so the output reports the same physical size as the input.
        var result = BitmapSource.Create(w, h, photo.DpiX, photo.DpiY,
            PixelFormats.Bgr32, null, PixelsOf(wb), w * 4);
        // Frozen so the bitmap can be read from other threads.
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Copies the pixels into a fresh array, assuming 4 bytes per pixel with no row padding.
    /// </summary>
    static byte[] PixelsOf(BitmapSource b)
    {
        var px = new byte[b.PixelWidth * b.PixelHeight * 4];
        b.CopyPixels(px, b.PixelWidth * 4, 0);
        return px;
    }

    /// <summary>
    /// A negative amount grows the rectangle, which is how outlines are placed just outside the
    /// photo edge. Width and height never drop below 1.
    /// </summary>
    static Rect Deflate(Rect r, double by) => new(r.X + by, r.Y + by,
        Math.Max(1, r.Width - 2 * by), Math.Max(1, r.Height - 2 * by));

    // ---------- the photo, cropped to cover the frame ----------

    static void DrawFilled(DrawingContext dc, BitmapSource photo, Rect area)
    {
        // Scale the photo so it covers the area, then let the clip trim the
        // overhang. No bars of any colour at all.
        double scale = Math.Max(area.Width / photo.PixelWidth, area.Height / photo.PixelHeight);
        // Example: area 1120×720 and photo 1200×800 give scale = max(0.933, 0.9) = 0.933, so the
        // photo is drawn at 1120×746.7. It is centred 13.3 px above the area, and the clip removes
        // the excess top and bottom.
        double w = photo.PixelWidth * scale, h = photo.PixelHeight * scale;
        dc.DrawImage(photo, new Rect(area.X + (area.Width - w) / 2,
                                     area.Y + (area.Height - h) / 2, w, h));
    }

    // ---------- geometry helpers ----------

    static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>
    /// Frozen pen with round caps. With round caps, a near-zero dash length draws a round dot.
    /// </summary>
    static Pen P(Color c, double t, DashStyle? dash = null)
    {
        var p = new Pen(B(c), t)
        {
            DashStyle = dash ?? DashStyles.Solid,
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
            DashCap = PenLineCap.Round
        };
        p.Freeze(); return p;
    }

    /// <summary>
    /// Closed, filled polygon through the points in order. It needs at least one point.
    /// </summary>
    static Geometry Outline(IEnumerable<Point> pts)
    {
        var list = pts.ToList();
        var fig = new PathFigure { StartPoint = list[0], IsClosed = true, IsFilled = true };
        fig.Segments.Add(new PolyLineSegment(list.Skip(1), true));
        return new PathGeometry(new[] { fig });
    }

    /// <summary>Walk a rectangle, yielding every point along its edge.</summary>
    static IEnumerable<Point> AlongEdge(Rect r, double step)
        => AlongEdgeWithAngle(r, step).Select(p => p.Item1);

    /// <summary>
    /// Yields points clockwise round the rectangle, each paired with its side's direction in
    /// degrees (top 0, right 90, bottom 180, left 270). Each side is split into round(len/step)
    /// pieces, at least one, and its end point is left out because it starts the next side.
    /// Example: a 100 px side with step 30 gives n = 3 and points at 0, 33.3 and 66.7.
    /// </summary>
    static IEnumerable<(Point, double)> AlongEdgeWithAngle(Rect r, double step)
    {
        var edges = new[] { (r.TopLeft, r.TopRight, 0.0), (r.TopRight, r.BottomRight, 90.0),
                            (r.BottomRight, r.BottomLeft, 180.0), (r.BottomLeft, r.TopLeft, 270.0) };
        foreach (var (a, b, angle) in edges)
        {
            double len = (b - a).Length;
            int n = Math.Max(1, (int)Math.Round(len / step));
            for (int i = 0; i < n; i++)
                yield return (a + (b - a) * (i / (double)n), angle);
        }
    }

    /// <summary>
    /// Picks a random point in the border band, meaning inside full but outside inner. It gives up
    /// after 50 misses and returns the top-left corner.
    /// </summary>
    static Point RandomInFrame(Rect full, Rect inner, Random rnd)
    {
        for (int tries = 0; tries < 50; tries++)
        {
            var p = new Point(full.X + rnd.NextDouble() * full.Width,
                              full.Y + rnd.NextDouble() * full.Height);
            if (!inner.Contains(p)) return p;
        }
        return full.TopLeft;
    }

    // ---------- frame drawing ----------

    static void DrawFrameBack(DrawingContext dc, BorderStyle style, Rect full, Rect inner,
        double bw, Color c1, Color c2, Random rnd)
    {
        // Back layers fill the whole canvas; the photo later covers the frame rectangle.
        switch (style)
        {
            case BorderStyle.None: return;

            // These four styles draw a c2 backdrop and then a c1 mat whose outline comes from
            // OuterEdge.
            case BorderStyle.Scalloped:
            case BorderStyle.TornPaper:
            case BorderStyle.Wavy:
            case BorderStyle.BrushStroke:
                // A coloured backdrop under the torn/wavy frame mat
                dc.DrawRectangle(B(c2), null, full);
                dc.DrawGeometry(B(c1), null, OuterEdge(style, full, bw, rnd));
                break;

            case BorderStyle.Gilded:
                // Diagonal gradient running from the top-left to the bottom-right corner, with the
                // chosen colour c1 at its middle stop.
                var g = new GradientStopCollection {
                    new(Color.FromRgb(138,99,20), 0), new(Color.FromRgb(243,217,122), .3),
                    new(c1, .5), new(Color.FromRgb(247,227,155), .7), new(Color.FromRgb(122,85,16), 1) };
                var gb = new LinearGradientBrush(g, new Point(0,0), new Point(1,1));
                dc.DrawRectangle(gb, null, full);
                break;

            case BorderStyle.OrnateFrame:
                dc.DrawRectangle(B(c2), null, full);
                // Six nested rectangles, each inset 0.15·bw further than the last. The colour
                // follows sin(t·π): i = 3 gives t = 0.5 and pure c1, and i = 6 gives about c2, so
                // the band peaks in the middle.
                for (int i = 1; i <= 6; i++)
                {
                    double t = i / 6.0;
                    var c = Mix(c2, c1, Math.Sin(t * Math.PI));
                    dc.DrawRectangle(B(c), null, Deflate(full, bw * 0.15 * i));
                }
                break;

            case BorderStyle.Mat:
                // A c1 surround, then a lighter band reaching 0.12·bw past the photo, then a thin
                // c2 band reaching 0.04·bw past it. The photo covers the centre of both.
                dc.DrawRectangle(B(c1), null, full);
                dc.DrawRectangle(B(Mix(c1, Colors.White, 0.6)), null, Deflate(inner, -bw * 0.12));
                dc.DrawRectangle(B(c2), null, Deflate(inner, -bw * 0.04));
                break;

            case BorderStyle.Floating:
                dc.DrawRectangle(B(c2), null, full);
                break;

            default:
                // All remaining styles, including lines and motifs, sit on a solid c1 background.
                dc.DrawRectangle(B(c1), null, full);
                break;
        }
    }

    static void DrawFrameFront(DrawingContext dc, BorderStyle style, Rect full, Rect inner,
        double bw, Color c1, Color c2, Random rnd)
    {
        // Line thickness is 8% of the border and never below 1 px.
        double line = Math.Max(1, bw * 0.08);
        switch (style)
        {
            case BorderStyle.Keyline:
                // The line sits 0.3·bw outside the photo edge, in the border.
                dc.DrawRectangle(null, P(c2, line), Deflate(inner, -bw * 0.3));
                break;

            case BorderStyle.DoubleLine:
                dc.DrawRectangle(null, P(c2, line), Deflate(full, bw * 0.25));
                dc.DrawRectangle(null, P(c2, line), Deflate(inner, -bw * 0.25));
                break;

            case BorderStyle.Dashed:
                // Dash arrays are in multiples of the pen thickness, so this draws dashes 3
                // thicknesses long with gaps 2 thicknesses long.
                dc.DrawRectangle(null, P(c2, bw * 0.14, new DashStyle(new[] { 3.0, 2.0 }, 0)),
                    Deflate(full, bw * 0.5));
                break;

            case BorderStyle.Dotted:
                // Dashes of almost zero length with round caps become dots one thickness wide,
                // with gaps 1.6 thicknesses between them.
                dc.DrawRectangle(null, P(c2, bw * 0.22, new DashStyle(new[] { 0.01, 1.6 }, 0)),
                    Deflate(full, bw * 0.5));
                break;

            case BorderStyle.Stamp:
                double dot = bw * 0.22, gap = dot * 3;
                // Deflate by 0 returns the same rectangle, so the dots are centred on the canvas
                // edge and half of each lies off the canvas.
                foreach (var p in AlongEdge(Deflate(full, 0), gap))
                    dc.DrawEllipse(B(c2), null, p, dot, dot);
                break;

            case BorderStyle.FilmStrip:
                double hole = bw * 0.55, slip = bw * 0.75;
                double stride = hole * 2.1;
                // Example with bw 40: holes 22 px wide every 46.2 px, starting at 23.1. The top
                // row spans y 16.8 to 43.8, inside the 64 px band above the photo (frame top at
                // 1.6·bw), and the bottom row mirrors it.
                for (double x = stride / 2; x < full.Width - hole; x += stride)
                {
                    dc.DrawRoundedRectangle(B(c2), null,
                        new Rect(x, bw * 0.42, hole, slip * 0.9), hole * 0.2, hole * 0.2);
                    dc.DrawRoundedRectangle(B(c2), null,
                        new Rect(x, full.Height - bw * 0.42 - slip * 0.9, hole, slip * 0.9),
                        hole * 0.2, hole * 0.2);
                }
                break;

            // ---------- motifs ----------
            case BorderStyle.Confetti:
                var hues = new[] { c2, Color.FromRgb(242, 193, 46), Color.FromRgb(63, 167, 214),
                    Color.FromRgb(89, 195, 106), Color.FromRgb(168, 107, 216) };
                // Dot count scales with the perimeter in border widths: 1200×800 with bw 40 gives
                // 2 × 2000 / 40 × 3 = 300 dots.
                int count = (int)(2 * (full.Width + full.Height) / bw * 3);
                for (int i = 0; i < count; i++)
                {
                    // Each dot uses several random draws, so the count changes the sequence for
                    // anything drawn after it.
                    var p = RandomInFrame(full, inner, rnd);
                    double dia = bw * (0.06 + rnd.NextDouble() * 0.1);
                    dc.DrawEllipse(B(hues[rnd.Next(hues.Length)]), null, p, dia, dia);
                }
                break;

            case BorderStyle.ArtDeco:
                dc.DrawRectangle(null, P(c2, line), Deflate(full, bw * 0.2));
                dc.DrawRectangle(null, P(c2, line), Deflate(inner, -bw * 0.2));
                // Corners gives each corner with signs pointing inward. Three L-shaped strokes per
                // corner sit at 0.47, 0.69 and 0.91 border widths in from it.
                foreach (var (cx, cy, sx, sy) in Corners(full))
                    for (int i = 1; i <= 3; i++)
                    {
                        double a = bw * (0.25 + 0.22 * i);
                        dc.DrawLine(P(c2, line), new Point(cx + sx * a, cy + sy * bw * 0.2),
                                                 new Point(cx + sx * a, cy + sy * a));
                        dc.DrawLine(P(c2, line), new Point(cx + sx * bw * 0.2, cy + sy * a),
                                                 new Point(cx + sx * a, cy + sy * a));
                    }
                break;

            case BorderStyle.Victorian:
                dc.DrawRectangle(null, P(c2, line * 1.4), Deflate(full, bw * 0.18));
                dc.DrawRectangle(null, P(c2, line * 0.7), Deflate(full, bw * 0.32));
                dc.DrawRectangle(null, P(c2, line * 0.7), Deflate(inner, -bw * 0.18));
                // Corner flourishes sit half a border in; those on the right side are turned 180°.
                foreach (var (cx, cy, sx, sy) in Corners(full))
                    Glyph(dc, "❦", new Point(cx + sx * bw * 0.5, cy + sy * bw * 0.5),
                          bw * 0.65, c2, sx < 0 ? 180 : 0);
                break;

            case BorderStyle.Laurel:
                double lstep = bw * 0.55;
                int flip = 0;
                // Leaves follow the middle of the border. They lean 35° either way of the side's
                // direction, alternating from one leaf to the next.
                foreach (var (p, ang) in AlongEdgeWithAngle(Deflate(full, bw * 0.5), lstep))
                {
                    var leaf = new EllipseGeometry(p, bw * 0.26, bw * 0.10,
                        new RotateTransform(ang + (flip++ % 2 == 0 ? 35 : -35), p.X, p.Y));
                    dc.DrawGeometry(B(c2), null, leaf);
                }
                break;

            case BorderStyle.Gilded:
                // A dark line hugging the photo edge, offset by half its width so it sits just
                // outside the photo.
                dc.DrawRectangle(null, P(Color.FromRgb(94, 66, 11), line), Deflate(inner, -line / 2));
                dc.DrawRectangle(null, P(Color.FromArgb(144, 255, 244, 200), line * 0.8),
                    Deflate(full, bw * 0.15));
                break;

            case BorderStyle.OrnateFrame:
                dc.DrawRectangle(null, P(Mix(c2, Colors.Black, 0.4), line * 1.2),
                    Deflate(inner, -line / 2));
                // Light beads spaced 0.9·bw along the middle of the border.
                foreach (var p in AlongEdge(Deflate(full, bw * 0.5), bw * 0.9))
                    dc.DrawEllipse(B(Mix(c1, Colors.White, 0.45)), null, p, bw * 0.08, bw * 0.08);
                break;

            // Symbol motifs repeat along the mid-border line, upright and in c2.
            case BorderStyle.Hearts: Repeat(dc, "♥", full, bw, c2); break;
            case BorderStyle.Stars: Repeat(dc, "★", full, bw, c2); break;
            case BorderStyle.Snowflakes: Repeat(dc, "❄", full, bw, c2); break;
            case BorderStyle.Flowers: Repeat(dc, "✿", full, bw, c2); break;
            case BorderStyle.Holly:
                double hstep = bw * 0.95;
                int hi = 0;
                foreach (var (p, ang) in AlongEdgeWithAngle(Deflate(full, bw * 0.5), hstep))
                {
                    // Indices 2, 5, 8… get a red berry; the rest get a leaf glyph turned to the
                    // side's direction.
                    if (hi++ % 3 == 2)
                        dc.DrawEllipse(B(Color.FromRgb(198, 40, 40)), null, p, bw * 0.13, bw * 0.13);
                    else
                        Glyph(dc, "❧", p, bw * 0.7, c2, ang);
                }
                break;
        }
    }

    static void Repeat(DrawingContext dc, string glyph, Rect full, double bw, Color c)
    {
        // Symbols are spaced 0.95·bw apart along the middle of the border, at 0.62·bw in size, and
        // never rotated.
        foreach (var p in AlongEdge(Deflate(full, bw * 0.5), bw * 0.95))
            Glyph(dc, glyph, p, bw * 0.62, c, 0);
    }

    static void Glyph(DrawingContext dc, string text, Point centre, double size, Color c, double angle)
    {
        // Uses the shared symbol typeface, with size kept at least 1.
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Symbols, Math.Max(1, size), B(c), 1.0);
        dc.PushTransform(new RotateTransform(angle, centre.X, centre.Y));
        // Offsets by half the measured box so the glyph is centred on the point; the rotation
        // turns it about that same point.
        dc.DrawText(ft, new Point(centre.X - ft.Width / 2, centre.Y - ft.Height / 2));
        dc.Pop();
    }

    /// <summary>
    /// Linear blend per channel: f = 0 gives a, f = 1 gives b. Alpha is dropped, so the result is
    /// always opaque.
    /// </summary>
    static Color Mix(Color a, Color b, double f)
        => Color.FromRgb((byte)(a.R + (b.R - a.R) * f),
                         (byte)(a.G + (b.G - a.G) * f),
                         (byte)(a.B + (b.B - a.B) * f));

    /// <summary>
    /// Corners in the order top-left, top-right, bottom-left, bottom-right, each with x and y signs
    /// that point toward the inside.
    /// </summary>
    static IEnumerable<(double, double, int, int)> Corners(Rect r)
    {
        yield return (r.Left, r.Top, 1, 1); yield return (r.Right, r.Top, -1, 1);
        yield return (r.Left, r.Bottom, 1, -1); yield return (r.Right, r.Bottom, -1, -1);
    }

    /// <summary>
    /// The edge the photo is clipped to. Only Rounded, BrushStroke and TornPaper differ from the
    /// plain frame rectangle, and the last two use rnd.
    /// </summary>
    static Geometry InnerEdge(BorderStyle style, Rect inner, double bw, Random rnd) => style switch
    {
        BorderStyle.Rounded => new RectangleGeometry(inner, bw * 1.2, bw * 1.2),
        BorderStyle.BrushStroke => Wobbly(inner, bw * 0.18, bw * 0.35, rnd),
        BorderStyle.TornPaper => Jagged(inner, bw * 0.2, bw * 0.25, rnd),
        _ => new RectangleGeometry(inner),
    };

    /// <summary>
    /// Outline of the c1 mat, set 0.32·bw in from the canvas edge so some c2 backdrop shows round
    /// it.
    /// </summary>
    static Geometry OuterEdge(BorderStyle style, Rect full, double bw, Random rnd)
    {
        var inner = Deflate(full, bw * 0.32);
        switch (style)
        {
            case BorderStyle.Scalloped:
                // A rectangle with circles set along its edge
                var g = new GeometryGroup { FillRule = FillRule.Nonzero };
                double big = bw * 0.45;
                inner = Deflate(full, big);
                g.Children.Add(new RectangleGeometry(inner));
                double r = bw * 0.42;
                // Circles of radius 0.42·bw spaced 1.9 radii apart overlap slightly, so the
                // scalloped rim has no gaps.
                foreach (var p in AlongEdge(inner, r * 1.9))
                    g.Children.Add(new EllipseGeometry(p, r, r));
                return g;
            case BorderStyle.Wavy:
                return Waves(inner, bw * 0.28, bw * 1.3);
            case BorderStyle.TornPaper:
                return Jagged(inner, bw * 0.25, bw * 0.3, rnd);
            // Only BrushStroke reaches this case among the styles that call it.
            default:   // BrushStroke
                return Wobbly(inner, bw * 0.22, bw * 0.5, rnd);
        }
    }

    /// <summary>A shape round a rectangle's edges, for the frame AND the photo edge.</summary>
    static Geometry Around(Rect r, double step, Func<double, double> offset)
    {
        // Builds a polygon clockwise round the rectangle, pushing each sample outward along its
        // side's normal (up, right, down, left) by offset(distance travelled). Since the distance
        // runs on across corners, a wave continues round them.
        var pts = new List<Point>();
        double along = 0;
        var sides = new[] { (r.TopLeft, r.TopRight, 0, -1), (r.TopRight, r.BottomRight, 1, 0),
                            (r.BottomRight, r.BottomLeft, 0, 1), (r.BottomLeft, r.TopLeft, -1, 0) };
        foreach (var (a, b, nx, ny) in sides)
        {
            double len = (b - a).Length;
            // Each side gets at least two samples. The division truncates, so a side can get
            // slightly fewer samples than len / step would suggest.
            int n = Math.Max(2, (int)(len / step));
            for (int i = 0; i < n; i++)
            {
                var p = a + (b - a) * (i / (double)n);
                double o = offset(along);
                pts.Add(new Point(p.X + nx * o, p.Y + ny * o));
                along += len / n;
            }
        }
        return Outline(pts);
    }

    /// <summary>
    /// Twelve samples per wavelength; the edge swings ±amp with a period of length.
    /// </summary>
    static Geometry Waves(Rect r, double amp, double length)
        => Around(r, length / 12, d => amp * Math.Sin(d / length * 2 * Math.PI));

    /// <summary>
    /// Independent random offsets between −amp and +amp at each sample.
    /// </summary>
    static Geometry Jagged(Rect r, double amp, double step, Random rnd)
        => Around(r, step, _ => (rnd.NextDouble() - 0.5) * 2 * amp);

    static Geometry Wobbly(Rect r, double amp, double step, Random rnd)
    {
        // A random phase means each call gets a different wobble for the same rectangle.
        double phase = rnd.NextDouble() * 10;
        return Around(r, step / 3, d =>
            amp * (0.6 * Math.Sin(d / step + phase) + 0.4 * Math.Sin(d / (step * 0.37) + phase * 2))
            + (rnd.NextDouble() - 0.5) * amp * 0.4);
    }

    // ---------- cropping the photo into a shape ----------

    public static Geometry ShapeGeometry(PhotoShape shape, Rect r)
    {
        // Returns null for any shape without a case, which callers treat as a plain rectangle.
        double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        double size = Math.Min(r.Width, r.Height);
        switch (shape)
        {
            case PhotoShape.Circle:
                // Circle uses the shorter side, so it is centred and leaves margins on the longer
                // side; Oval stretches to the full rectangle.
                return new EllipseGeometry(new Point(cx, cy), size / 2, size / 2);
            case PhotoShape.Oval:
                return new EllipseGeometry(new Point(cx, cy), r.Width / 2, r.Height / 2);
            case PhotoShape.Diamond:
                return Outline(new[] { new Point(cx, r.Top), new Point(r.Right, cy),
                                       new Point(cx, r.Bottom), new Point(r.Left, cy) });
            case PhotoShape.Rounded:
                return new RectangleGeometry(r, size * 0.12, size * 0.12);
            case PhotoShape.Inverted:
            {
                // Circles of 14% of the shorter side, centred on each corner, are subtracted to
                // make concave corners.
                double round = size * 0.14;
                var rect = new RectangleGeometry(r);
                var cuts = new GeometryGroup();
                cuts.Children.Add(new EllipseGeometry(r.TopLeft, round, round));
                cuts.Children.Add(new EllipseGeometry(r.TopRight, round, round));
                cuts.Children.Add(new EllipseGeometry(r.BottomLeft, round, round));
                cuts.Children.Add(new EllipseGeometry(r.BottomRight, round, round));
                return Geometry.Combine(rect, cuts, GeometryCombineMode.Exclude, null);
            }
            case PhotoShape.Hexagon:
                // Vertices at 0°, 60°, … 300° put points at the left and right, and the shape
                // stretches to the rectangle's width and height.
                return Outline(Enumerable.Range(0, 6).Select(i => new Point(
                    cx + (r.Width / 2) * Math.Cos(Math.PI / 3 * i),
                    cy + (r.Height / 2) * Math.Sin(Math.PI / 3 * i))));
            case PhotoShape.Star:
            {
                double ro = size / 2, ri = ro * 0.45;
                // Ten vertices alternate the outer radius and an inner radius of 0.45 of it,
                // starting straight up. Everything is moved down 5% of the outer radius.
                return Outline(Enumerable.Range(0, 10).Select(i =>
                {
                    double a = -Math.PI / 2 + Math.PI / 5 * i;
                    double rr = i % 2 == 0 ? ro : ri;
                    return new Point(cx + rr * Math.Cos(a), cy + rr * Math.Sin(a) + ro * 0.05);
                }));
            }
            case PhotoShape.Heart:
            {
                // The classic parametric heart, scaled to fit the rectangle
                var pts = Enumerable.Range(0, 120).Select(i =>
                {
                    double t = i / 120.0 * 2 * Math.PI;
                    double x = 16 * Math.Pow(Math.Sin(t), 3);
                    double y = 13 * Math.Cos(t) - 5 * Math.Cos(2 * t)
                             - 2 * Math.Cos(3 * t) - Math.Cos(4 * t);
                    // Y is negated because screen y grows downward, which makes the heart point
                    // down.
                    return new Point(x, -y);
                }).ToList();
                double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
                double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
                // Scaled by its own bounding box to fit the rectangle at 98%, then centred on the
                // rectangle's centre.
                double sc = Math.Min(r.Width / (maxX - minX), r.Height / (maxY - minY)) * 0.98;
                return Outline(pts.Select(p => new Point(
                    cx + (p.X - (minX + maxX) / 2) * sc,
                    cy + (p.Y - (minY + maxY) / 2) * sc)));
            }
            case PhotoShape.Arch:
            {
                double half = r.Width / 2;
                var fig = new PathFigure
                {
                    StartPoint = new Point(r.Left, r.Bottom), IsClosed = true, IsFilled = true
                };
                // Straight sides up to where the half-ellipse starts; the vertical radius is
                // capped at the rectangle height so the arc never passes the top.
                fig.Segments.Add(new LineSegment(new Point(r.Left, r.Top + Math.Min(half, r.Height)), true));
                fig.Segments.Add(new ArcSegment(new Point(r.Right, r.Top + Math.Min(half, r.Height)),
                    new Size(half, Math.Min(half, r.Height)), 0, false, SweepDirection.Clockwise, true));
                fig.Segments.Add(new LineSegment(new Point(r.Right, r.Bottom), true));
                return new PathGeometry(new[] { fig });
            }
            default:
                return null;   // rectangle
        }
    }

    // ---------- text ----------

    /// <summary>
    /// Works for plain, bold, italic, outlined and curved text, with a
    /// background plate underneath. The same shape is filled and outlined.
    /// </summary>
    public static void DrawText(DrawingContext dc, TextLayer t, double w, double h)
    {
        // Blank or whitespace-only text draws nothing.
        if (string.IsNullOrWhiteSpace(t.Text)) return;

        var face = new Typeface(new FontFamily(t.Font),
            t.Italic ? FontStyles.Italic : FontStyles.Normal,
            t.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        // Size is a percentage of output height, never below 2 px. X and Y are fractions of width
        // and height; for example X = 0.5 and Y = 0.9 on 1200×800 anchors at (600, 720).
        double size = Math.Max(2, h * t.Size / 100);
        var at = new Point(t.X * w, t.Y * h);

        // Curve below 1 in magnitude means straight, wrapped text. Curved text is one line, so
        // newlines become spaces.
        Geometry shape = Math.Abs(t.Curve) < 1 ? StraightText(t.Text, face, size,
            size * t.Spacing / 100,
            maxWidth: t.Wrap > 0 ? w * t.Wrap / 100 : double.PositiveInfinity,
            align: t.Align)
            : CurvedText(t.Text.Replace('\n', ' '), face, size, t.Curve,
                size * t.Spacing / 100);

        // Get every shape to the right place with ONE transform, the same way.
        var box = shape.Bounds;
        // Punctuation or spaces alone can give empty bounds; nothing is drawn then.
        if (box.IsEmpty) return;
        var move = new TransformGroup();
        // Moves the shape's bounding-box centre onto the anchor and then rotates about the anchor,
        // so Angle turns the text in place.
        move.Children.Add(new TranslateTransform(at.X - (box.X + box.Width / 2),
                                                 at.Y - (box.Y + box.Height / 2)));
        move.Children.Add(new RotateTransform(t.Angle, at.X, at.Y));
        // clone before applying: one transform per element, never add to a shared one
        shape = shape.Clone();
        shape.Transform = move;

        // The opacity pushed here covers the plate, shadow, outline and fill, and is popped at the
        // end of the method.
        dc.PushOpacity(Math.Clamp(t.Opacity, 0.05, 1));
        if (t.Background)
        {
            var r = box;
            double pad = size * 0.25;
            dc.PushTransform(new RotateTransform(t.Angle, at.X, at.Y));
            // The plate uses the unrotated box size padded by a quarter of the font size, centred
            // on the anchor, under the same rotation as the text.
            var rect = new Rect(at.X - r.Width / 2 - pad, at.Y - r.Height / 2 - pad,
                                r.Width + 2 * pad, r.Height + 2 * pad);
            dc.DrawRoundedRectangle(B(t.BackgroundColour ?? Color.FromArgb(160, 0, 0, 0)),
                null, rect, pad, pad);
            dc.Pop();
        }
        if (t.Shadow)
        {
            // The shadow is the same shape shifted down and right by about 5–6% of the font size.
            dc.PushTransform(new TranslateTransform(size * 0.05, size * 0.06));
            dc.DrawGeometry(B(Color.FromArgb(144, 0, 0, 0)), null, shape);
            dc.Pop();
        }
        // With no outline colour set, black is used on light text and white on dark text, judged
        // by Brightness above or below 0.5.
        Pen outline = !t.Outline ? null : new Pen(
            B(t.OutlineColour ?? (Brightness(t.Colour) > 0.5 ? Colors.Black : Colors.White)),
            size * 0.07) { LineJoin = PenLineJoin.Round };
        // The stroke is drawn before the fill, so the fill covers its inner half and only the
        // outer half shows.
        if (outline != null) dc.DrawGeometry(null, outline, shape);
        dc.DrawGeometry(B(t.Colour), null, shape);
        dc.Pop();
    }

    /// <summary>
    /// Weighted luminance on a 0–1 scale, using the Rec. 601 weights.
    /// </summary>
    static double Brightness(Color c) => (0.299*c.R + 0.587*c.G + 0.114*c.B) / 255;

    /// <summary>
    /// The brush does not matter here because only geometry is built from the text.
    /// </summary>
    static FormattedText Format(string s, Typeface face, double size, bool centred = true)
        => new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size,
            Brushes.Black, 1.0) { TextAlignment = centred ? TextAlignment.Center : TextAlignment.Left };

    static Geometry StraightText(string text, Typeface face, double size, double spacing,
        double maxWidth, TextAlign align)
    {
        // Word-wrap to a block, then build one geometry for the whole thing,
        // which is what lets it be outlined and filled and carry a background.
        var lines = new List<string>();
        // Carriage returns are removed and text is split on newlines, so each paragraph wraps on
        // its own.
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            if (double.IsInfinity(maxWidth)) { lines.Add(paragraph); continue; }
            string line = "";
            foreach (var word in paragraph.Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                // Greedy wrap: a word moves to a new line only when the current line is not empty.
                // A word wider than maxWidth therefore sits alone on a line and is never broken.
                if (line.Length > 0 && Measure(next) > maxWidth) { lines.Add(line); line = word; }
                else line = next;
            }
            lines.Add(line);
        }

        // Line pitch comes from the font family's line spacing, scaled to the font size.
        double lineHeight = face.FontFamily.LineSpacing * size;
        double widest = lines.Max(Measure);
        var group = new GeometryGroup();
        for (int n = 0; n < lines.Count; n++)
        {
            var line = lines[n];
            double lw = Measure(line);
            // Alignment is within the widest line, so Right shifts shorter lines by the difference
            // and centred lines by half of it.
            double x = align switch { TextAlign.Left => 0, TextAlign.Right => widest - lw,
                                      _ => (widest - lw) / 2 };
            double y = n * lineHeight;
            // An empty line adds no geometry but still takes its place, since y comes from n.
            if (line.Length == 0) continue;
            // With non-zero spacing, each character is laid out separately with the extra gap
            // after it.
            if (Math.Abs(spacing) < 0.01)
                group.Children.Add(Format(line, face, size, centred: false)
                                     .BuildGeometry(new Point(x, y)));
            else
                foreach (var ch in line)
                {
                    var one = Format(ch.ToString(), face, size, centred: false);
                    group.Children.Add(one.BuildGeometry(new Point(x, y)));
                    x += one.WidthIncludingTrailingWhitespace + spacing;
                }
        }
        return group;

        // Measures the same way the drawing does, so wrapping and alignment match the laid-out
        // widths.
        double Measure(string line) => line.Length == 0 ? 0.0
            : Math.Abs(spacing) < 0.01
                ? Format(line, face, size, centred: false).WidthIncludingTrailingWhitespace
                : line.Sum(ch => Format(ch.ToString(), face, size, false)
                                   .WidthIncludingTrailingWhitespace)
                  + spacing * (line.Length - 1);
    }

    /// <summary>
    /// A single arced line of text, like a wedding subtitle.
    /// curve 0 is straight; positive bows up, negative bows down.
    /// </summary>
    static Geometry CurvedText(string text, Typeface face, double size, double curve,
        double spacing = 0)
    {
        // Total length of the text along the arc, including the gaps between characters.
        double total = text.Sum(ch => Format(ch.ToString(), face, size, false)
                                      .WidthIncludingTrailingWhitespace)
            + spacing * Math.Max(0, text.Length - 1);
        const double maxArc = Math.PI * 2 / 3;             // 120 degrees
        // Curve is a percentage of a 120° arc. Example: 600 px of text at curve 50 gives arc 1.047
        // rad and radius 600 / 1.047 ≈ 573 px.
        double arc = Math.Clamp(Math.Abs(curve), 1, 100) / 100 * maxArc;
        double radius = total / arc;                        // arc length = angle * radius
        bool up = curve > 0;
        var group = new GeometryGroup();
        // Characters are placed by how far their centres are from the middle of the text, so the
        // middle character sits at θ ≈ 0.
        double x = -total / 2;
        foreach (char ch in text)
        {
            var ft = Format(ch.ToString(), face, size, centred: false);
            double w = ft.WidthIncludingTrailingWhitespace;
            double theta = (x + w / 2) / radius;           // along the arc
            // Built with its horizontal centre at x 0 and its baseline at y 0, so the rotation
            // turns it about that point.
            var g = ft.BuildGeometry(new Point(-w / 2, -ft.Baseline)).Clone();
            // A character points outwards; put it where it belongs on the arc
            double dx = radius * Math.Sin(theta);
            // Position on a circle touching the origin. With positive curve the ends rise above
            // the middle; with negative they drop below it.
            double dy = radius * (1 - Math.Cos(theta));
            var tf = new TransformGroup();
            tf.Children.Add(new RotateTransform((up ? -theta : theta) * 180 / Math.PI));
            tf.Children.Add(new TranslateTransform(dx, up ? -dy : dy));
            g.Transform = tf;
            group.Children.Add(g);
            x += w + spacing;
        }
        return group;
    }
}
