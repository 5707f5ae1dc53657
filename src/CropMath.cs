/*
 * Holds a crop area as a rectangle in 0..1 frame units and works out its geometry. CropBox is the
 * stored form: From builds one from an overlay Rect (null for the whole frame), Turned follows
 * frame rotation, and Pixels and Cut apply it to real frames. CropMath changes plain Rects for
 * pointer actions, and Reshape and Zoomed reuse Move with a zero offset to push a box back inside
 * the frame.
 */
using System;
using System.Windows;

namespace CalvaVex;

/// <summary>One keep-rectangle inside a frame, as fractions in [0, 1] of
/// width and height.</summary>
internal sealed record CropBox(double X, double Y, double W, double H)
{
    public Rect ToRect() => new(X, Y, W, H);

    /// <summary>Null when the box is the whole frame (within 0.05 %).</summary>
    public static CropBox? From(Rect r)
        => r.Width > 0.9995 && r.Height > 0.9995
            ? null
            : new CropBox(Math.Round(r.X, 5), Math.Round(r.Y, 5),
                          Math.Round(r.Width, 5), Math.Round(r.Height, 5));

    /// <summary>This box re-expressed after the frame is rotated clockwise
    /// by <paramref name="degrees"/>, in whole 90° steps.</summary>
    public CropBox Turned(int degrees)
    {
        var c = this;
        // Degrees are brought into 0..359 and counted in whole quarter turns, so -90 gives 3 steps
        // and 100 gives 1. Each step maps (0.1, 0.2, 0.3, 0.4) to (0.4, 0.1, 0.4, 0.3).
        for (var i = ((degrees % 360) + 360) % 360 / 90; i > 0; i--)
            c = new CropBox(1 - (c.Y + c.H), c.X, c.H, c.W);
        return c;
    }

    /// <summary>The box in pixels of a w×h frame (never smaller than 1px).</summary>
    public (int W, int H) Pixels(int w, int h)
        => (Math.Max(1, (int)Math.Round(w * W)), Math.Max(1, (int)Math.Round(h * H)));

    /// <summary>Cuts this box out of b (used for still pictures).</summary>
    public System.Windows.Media.Imaging.BitmapSource Cut(System.Windows.Media.Imaging.BitmapSource b)
        => Editing.ImageTools.Crop(b, ToRect());
}

/// <summary>Pointer math for the crop overlay: move, resize from a handle,
/// draw a new box, fixed/free aspect, reshape and zoom — as pure
/// Rect → Rect functions, so it is all unit-testable without rendering
/// a pixel.</summary>
internal static class CropMath
{
    /// <summary>The smallest side a crop can shrink to (2 %).</summary>
    public const double Min = 0.02;

    /// <summary>The whole frame.</summary>
    public static readonly Rect Whole = new(0, 0, 1, 1);

    /// <summary>r slid by d, clamped so it stays inside the frame.</summary>
    public static Rect Move(Rect r, Vector d)
        => new(
            Math.Clamp(r.X + d.X, 0, Math.Max(0, 1 - r.Width)),
            Math.Clamp(r.Y + d.Y, 0, Math.Max(0, 1 - r.Height)),
            r.Width, r.Height);

    /// <summary>The rectangle swept by dragging from one corner of the
    /// frame to another (both in 0..1). ratio is width/height, or null
    /// for free; a ratio is completed inside the frame keeping the
    /// drawn corner fixed.</summary>
    public static Rect Draw(Point from, Point to, double? ratio)
    {
        from = new Point(Math.Clamp(from.X, 0, 1), Math.Clamp(from.Y, 0, 1));
        to = new Point(Math.Clamp(to.X, 0, 1), Math.Clamp(to.Y, 0, 1));
        // Rect orders the two points itself, so a drag up or left still gives a positive size.
        if (ratio is null) return new Rect(from, to);

        var right = to.X >= from.X;
        var down = to.Y >= from.Y;
        // Width follows the larger pull, with height turned into width by the ratio, then is
        // capped by the room from the fixed corner. Example: from (0.5, 0.5) to (0.7, 0.6) at
        // ratio 2 gives (0.5, 0.5, 0.2, 0.1).
        var w = Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y) * ratio.Value);
        w = Math.Min(w, Math.Min(right ? 1 - from.X : from.X,
                                 (down ? 1 - from.Y : from.Y) * ratio.Value));
        var h = w / ratio.Value;
        return new Rect(right ? from.X : from.X - w, down ? from.Y : from.Y - h, w, h);
    }

    /// <summary>r after dragging the given edges ('L','R','T','B' letters)
    /// by d. A fixed ratio keeps the shape, follows the larger pull and
    /// stays inside the frame, anchored at the opposite edge or, for an
    /// undragged axis, at the centre.</summary>
    public static Rect Resize(Rect r, string edges, Vector d, double? ratio)
    {
        var l = edges.Contains('L'); var rt = edges.Contains('R');
        var t = edges.Contains('T'); var b = edges.Contains('B');

        if (ratio is null)
        {
            var left = r.Left; var top = r.Top; var right = r.Right; var bottom = r.Bottom;
            // Each dragged edge stays inside the frame and at least Min from the opposite edge.
            if (l) left = Between(left + d.X, 0, right - Min);
            if (rt) right = Between(right + d.X, left + Min, 1);
            if (t) top = Between(top + d.Y, 0, bottom - Min);
            if (b) bottom = Between(bottom + d.Y, top + Min, 1);
            return new Rect(new Point(left, top), new Point(right, bottom));
        }

        // Only one edge per axis counts, with L ahead of R and T ahead of B. Zero means that axis
        // was not dragged.
        var grow = l ? r.Width - d.X : rt ? r.Width + d.X : 0;
        var vgrow = t ? r.Height - d.Y : b ? r.Height + d.Y : 0;
        var cx = r.X + r.Width / 2;
        var cy = r.Y + r.Height / 2;
        // Room is measured from the anchored opposite edge or, for an undragged axis, as twice the
        // centre's distance to the nearer side.
        var maxW = l ? r.Right : rt ? 1 - r.Left : 2 * Math.Min(cx, 1 - cx);
        var maxH = t ? r.Bottom : b ? 1 - r.Top : 2 * Math.Min(cy, 1 - cy);
        // Example: r (0.2, 0.2, 0.4, 0.2), edges R, d (0.1, 0), ratio 2 gives grow 0.5, maxW 0.8
        // and maxH 0.6, so w is 0.5, h is 0.25 and y is re-centred to 0.175.
        var w = Math.Min(Math.Max(Math.Max(grow, vgrow * ratio.Value),
                                  Math.Max(Min, Min * ratio.Value)), Math.Min(maxW, maxH * ratio.Value));
        var h = w / ratio.Value;
        return new Rect(
            l ? r.Right - w : rt ? r.Left : cx - w / 2,
            t ? r.Bottom - h : b ? r.Top : cy - h / 2, w, h);
    }

    /// <summary>Reshape: the same centre, re-shaped to the ratio and sized
    /// to keep the current area (shrunk to fit the frame).</summary>
    public static Rect Reshape(Rect r, double k)
    {
        var area = r.Width * r.Height;
        // Solves w·h = area with w/h = k, so a 0.4 by 0.4 box at k 4 becomes 0.8 by 0.2.
        var w = Math.Sqrt(area * k);
        var h = w / k;
        // Both sides shrink by the same factor so neither exceeds 1 and the ratio holds.
        var s = Math.Min(1, Math.Min(1 / w, 1 / h));
        w *= s; h *= s;
        return Move(new Rect(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h), default);
    }

    /// <summary>The magnification of r: the inverse of its larger side.</summary>
    public static double ZoomOf(Rect r)
        => 1 / Math.Max(1e-4, Math.Max(r.Width, r.Height));

    /// <summary>Zoom: r scaled about its centre so it reads as zoom×
    /// (zoom clamped to 1..50; stays inside the frame, keeps its shape).</summary>
    public static Rect Zoomed(Rect r, double zoom)
    {
        // Current zoom over target zoom makes the larger side 1/zoom: a 0.5 by 0.25 box at zoom 4
        // becomes 0.25 by 0.125.
        var s = ZoomOf(r) / Math.Clamp(zoom, 1, 50);
        var w = Math.Min(1, r.Width * s);
        var h = Math.Min(1, r.Height * s);
        return Move(new Rect(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h), default);
    }

    /// <summary>
    /// Unlike Math.Clamp, this does not throw when lo exceeds hi. In that case lo wins.
    /// </summary>
    private static double Between(double v, double lo, double hi)
        => Math.Max(lo, Math.Min(hi, v));
}
