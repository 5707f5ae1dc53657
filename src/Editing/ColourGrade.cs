/*
 * Builds a table of signed per-channel offsets for every colour cell, six bits per channel. A
 * photo look is blended in by strength, then saturation, contrast and brightness are applied.
 * Apply then adds each pixel's cell offset to a BGRA frame in place, clamping to 0–255.
 */
namespace CalvaVex.Editing;

internal sealed class ColourGrade
{
    /// <summary>
    /// Blue, green and red offsets for each of the 64×64×64 cells, found from the top six bits of
    /// red, green and blue.
    /// </summary>
    private readonly short[] _add = new short[64 * 64 * 64 * 3];

    public ColourGrade(LookSettings look, double saturation)
    {
        double k = Math.Clamp(look.Strength, 0, 1);
        double br = Math.Clamp(look.Brightness, -1, 1) * 0.35;
        double ct = 1.0 + Math.Clamp(look.Contrast, -1, 1) * 0.8;

        Parallel.For(0, 64, r =>
        {
            for (int g = 0; g < 64; g++)
            for (int b = 0; b < 64; b++)
            {
                // Each cell is sampled near its centre: cell r covers bytes 4r to 4r+3, so r=10
                // samples 41.5/255.
                double r0 = (r * 4 + 1.5) / 255, g0 = (g * 4 + 1.5) / 255, b0 = (b * 4 + 1.5) / 255;
                var (r1, g1, b1) = PhotoLooks.Filter(look.Look, r0, g0, b0);

                double rr = r0 + (r1 - r0) * k, gg = g0 + (g1 - g0) * k, bb = b0 + (b1 - b0) * k;
                double lum = 0.299 * rr + 0.587 * gg + 0.114 * bb;

                // Packs r, g and b at six bits each and multiplies by three, so each cell's
                // offsets sit in blue, green, red order like the pixel bytes.
                int i = ((r << 12) | (g << 6) | b) * 3;
                _add[i]     = Adjust(bb, b0);
                _add[i + 1] = Adjust(gg, g0);
                _add[i + 2] = Adjust(rr, r0);

                short Adjust(double v, double was)
                {
                    v = lum + (v - lum) * saturation;
                    v = (v - 0.5) * ct + 0.5 + br;
                    // Storing the change from the cell centre, not the result, lets each pixel
                    // keep the detail in its low two bits when the offset is added.
                    return (short)Math.Round((v - was) * 255);
                }
            }
        });
    }

    /// <summary>Null where colour needs no change.</summary>
    public static ColourGrade? For(VideoEdit e)
        => e.PlainColour ? null : new ColourGrade(e.Look, e.Saturation);

    /// <param name="pixels">BGRA.</param>
    public unsafe void Apply(nint pixels, int width, int height, int stride)
    {
        var p0 = (byte*)pixels;
        Parallel.For(0, height, y =>
        {
            var p = p0 + (long)y * stride;
            fixed (short* a = _add)
            {
                for (int x = 0; x < width; x++, p += 4)
                {
                    // Looks up the cell from the top six bits of each channel; for example, red
                    // 200 falls in cell 50.
                    short* t = a + ((p[2] >> 2 << 12) | (p[1] >> 2 << 6) | (p[0] >> 2)) * 3;
                    int b = p[0] + t[0], g = p[1] + t[1], r = p[2] + t[2];
                    p[0] = (byte)(b < 0 ? 0 : b > 255 ? 255 : b);
                    p[1] = (byte)(g < 0 ? 0 : g > 255 ? 255 : g);
                    p[2] = (byte)(r < 0 ? 0 : r > 255 ? 255 : r);
                }
            }
        });
    }
}
