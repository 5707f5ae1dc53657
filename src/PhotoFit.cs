/*
 * An immutable photo framing whose methods each return a new one: Part turns centre and zoom into
 * the rectangle seen, and Moved, Turned and Flipped give the framing after a drag, a quarter turn
 * or a mirror.
 */
using System.Windows;

namespace CalvaVex;

/// <summary>
/// Where a photo is looking when framed. Center is where the middle of the part in view sits,
/// taken as a share of the photo, 0 to 1 both ways.
/// </summary>
internal sealed record PhotoFit(Point Center, double Zoom = 1, int Turn = 0, double Angle = 0, bool Flip = false)
{
    public const double MinZoom = 0.2;
    public const double MaxZoom = 5;

    /// <summary>The whole picture, centred, turned back square, unflipped.</summary>
    public static readonly PhotoFit Default = new(new Point(0.5, 0.5));

    /// <summary>
    /// The part of the photo seen, as a rectangle over it 0 to 1. The space's shape is taken
    /// into account, so at zoom 1 the photo just covers the space, and the part is kept
    /// inside the photo wherever it fits.
    /// </summary>
    public Rect Part(double photoAspect, double spaceAspect)
    {
        // Keep holds a centre so a part of that size stays inside 0 to 1. When the part is larger
        // than the photo, the bounds swap and the photo stays inside the part instead.
        double Keep(double d, double size) => Math.Clamp(d, Math.Min(size / 2, 1 - size / 2),
            Math.Max(size / 2, 1 - size / 2));

        double w = 1, h = 1;
        if (photoAspect > spaceAspect) w = spaceAspect / photoAspect;
        else h = photoAspect / spaceAspect;
        w /= Zoom;
        h /= Zoom;
        // Example: photo 1.5, space 1, zoom 2, centre (0.9, 0.5): w = 1/1.5/2 ≈ 0.333 and h = 0.5,
        // X is held at 0.833, giving Rect(0.667, 0.25, 0.333, 0.5).
        return new Rect(Keep(Center.X, w) - w / 2, Keep(Center.Y, h) - h / 2, w, h);
    }

    /// <summary>
    /// By dragging the part displayed, the part the cursor lands on stays put. Given as the
    /// share of the displayed part the cursor has travelled, 0 to 1 each way. The centre is
    /// then held where Part keeps it, so it never runs past the edge.
    /// </summary>
    public PhotoFit Moved(Vector by, double photoAspect, double spaceAspect)
    {
        var part = Part(photoAspect, spaceAspect);
        var moved = this with
        {
            Center = new Point(part.X + part.Width / 2 - by.X * part.Width,
                               part.Y + part.Height / 2 - by.Y * part.Height)
        };
        // Passing the new centre through Part again clamps it, so a drag past the edge stops
        // there.
        var clamped = moved.Part(photoAspect, spaceAspect);
        return moved with
        {
            Center = new Point(clamped.X + clamped.Width / 2, clamped.Y + clamped.Height / 2)
        };
    }

    /// <summary>
    /// Turned a quarter turn. With Flip on, the stored turn goes the other way round, as the
    /// photo is mirrored.
    /// </summary>
    public PhotoFit Turned(bool right) => this with
    {
        Turn = (Turn + (right != Flip ? 90 : 270)) % 360,
        Center = right ? new Point(1 - Center.Y, Center.X) : new Point(Center.Y, 1 - Center.X)
    };

    /// <summary>
    /// Mirroring left to right also mirrors the centre's X and turns the free angle the other way.
    /// </summary>
    public PhotoFit Flipped() => this with
    {
        Flip = !Flip, Angle = -Angle, Center = new Point(1 - Center.X, Center.Y)
    };
}
