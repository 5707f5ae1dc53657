/*
 * Turns a photo into a restyled copy. Apply converts the source to BGRA bytes and picks a target
 * tone for each pixel, either from Filter's colour formulas or, for the three drawn looks, from a
 * whole-image buffer that Drawn builds with Blur and Edges. It then blends each pixel towards that
 * tone by strength and applies contrast and brightness. The pixel buffer is edited in place, so
 * the drawn buffer must be built from it before the per-pixel loop runs. Rows run in parallel, and
 * the result is frozen before it is returned.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;

namespace CalvaVex.Editing;

/// <summary>
/// Artistic preset looks. Each pixel is blended towards its filtered tone by
/// <see cref="LookSettings.Strength"/>, then brightness and contrast are
/// applied. The drawn looks (Pencil sketch, Coloring book, Comic) take their
/// tone from a stylized copy of the whole image.
/// </summary>
public static class PhotoLooks
{
    public static BitmapSource Apply(BitmapSource src, LookSettings s)
    {
        // When IsPlain is set, the caller gets the same source object back, unconverted and
        // unfrozen.
        if (s.IsPlain) return src;

        // Converting to Bgra32 fixes each pixel at four bytes in blue, green, red, alpha order,
        // which every index below relies on.
        var srcb = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int w = srcb.PixelWidth, h = srcb.PixelHeight, stride = w * 4;

        var px = new byte[stride * h];
        srcb.CopyPixels(px, stride, 0);

        // Brightness becomes an offset of at most ±0.35 and contrast a slope from 0.2 to 1.8. For
        // example, Brightness 0.5 and Contrast 0.5 give br 0.175 and ct 1.4, so a blended value of
        // 0.7 becomes 0.2 × 1.4 + 0.5 + 0.175 = 0.955.
        double k = Math.Clamp(s.Strength, 0, 1);
        double br = Math.Clamp(s.Brightness, -1, 1) * 0.35;
        double ct = 1 + Math.Clamp(s.Contrast, -1, 1) * 0.8;

        PhotoLook look = s.Look;
        bool drawn = look is PhotoLook.PencilSketch or PhotoLook.ColoringBook or PhotoLook.Comic;
        // Drawn must read px before the loop below overwrites it in place.
        byte[] stylized = drawn ? Drawn(look, px, w, h) : null;

        // Each iteration writes only its own row, and the alpha byte at i + 3 is never touched, so
        // source transparency passes through.
        Parallel.For(0, h, y =>
        {
            int row = y * stride;
            for (int x = 0; x < w; x++)
            {
                int i = row + x * 4;
                double r = px[i + 2] / 255.0, g = px[i + 1] / 255.0, b = px[i] / 255.0;

                double nr, ng, nb;
                if (stylized is not null)
                {
                    nr = stylized[i + 2] / 255.0;
                    ng = stylized[i + 1] / 255.0;
                    nb = stylized[i] / 255.0;
                }
                else (nr, ng, nb) = Filter(look, r, g, b);

                // With k at 0 the original is kept, and with k at 1 the look is taken fully.
                r += (nr - r) * k; g += (ng - g) * k; b += (nb - b) * k;

                // Contrast stretches around mid grey 0.5 before the brightness offset is added,
                // and To8 clamps the result.
                r = (r - 0.5) * ct + 0.5 + br;
                g = (g - 0.5) * ct + 0.5 + br;
                b = (b - 0.5) * ct + 0.5 + br;

                px[i + 2] = To8(r);
                px[i + 1] = To8(g);
                px[i] = To8(b);
            }
        });

        // The output keeps the source DPI, and freezing it lets WPF use it across threads.
        var result = BitmapSource.Create(w, h, src.DpiX, src.DpiY, PixelFormats.Bgra32, null, px, stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Three drawn looks built from separable box blurs and Sobel edges. Each
    /// yields a red green blue tone the caller blends with the original pixel
    /// by strength. Pencil sketch is white with dark graphite lines,
    /// Coloring book is a clean white page with bold black outlines,
    /// Comic is flat colour regions with bold black outlines.
    /// </summary>
    static byte[] Drawn(PhotoLook look, byte[] px, int w, int h)
    {
        int n = w * h;
        // Luminance in 0-1 uses the same weights as Filter, applied here in blue, green, red byte
        // order.
        var grey = new float[n];
        for (int i = 0, p = 0; i < n; i++, p += 4)
            grey[i] = (0.114f * px[p] + 0.587f * px[p + 1] + 0.299f * px[p + 2]) / 255f;

        // The blur radii scale with the image size in steps of 600 px.
        int sc = Math.Max(1, Math.Max(w, h) / 600);
        var outPx = new byte[px.Length];
        switch (look)
        {
            case PhotoLook.PencilSketch:
            {
                var inv = new float[n];
                for (int i = 0; i < n; i++) inv[i] = 1f - grey[i];
                // A 2400 px image gives sc 4 and a radius of 24 here, while any image under 1200
                // px gives sc 1.
                var blur = Blur(inv, w, h, 6 * sc);
                Parallel.For(0, h, y =>
                {
                    int i = y * w, p = i * 4;
                    for (int x = 0; x < w; x++, i++, p += 4)
                    {
                        // Colour dodge: flat areas come out near white, while a pixel darker than
                        // its surroundings darkens. For example, grey 0.3 with blurred inverse 0.4
                        // gives 0.3 / 0.6 = 0.5, and 0.5^1.6 ≈ 0.33, which is byte 84. The 0.02
                        // floor keeps the divisor above zero.
                        byte v = To8(Math.Pow(Math.Min(1, grey[i] / Math.Max(0.02, 1f - blur[i])), 1.6));
                        outPx[p] = outPx[p + 1] = outPx[p + 2] = v;
                        outPx[p + 3] = 255;
                    }
                });
                break;
            }
            case PhotoLook.ColoringBook:
            {
                // Blurring before Sobel damps noise, so only stronger outlines pass the
                // thresholds.
                var e = Edges(Blur(grey, w, h, 2 * sc), w, h);
                Parallel.For(0, n, i =>
                {
                    // Edges above 0.16 are black, those from 0.10 to 0.16 are grey 110, and the
                    // rest are white.
                    byte v = e[i] > 0.16 ? (byte)0 : (e[i] > 0.10 ? (byte)110 : (byte)255);
                    int p = i * 4;
                    outPx[p] = outPx[p + 1] = outPx[p + 2] = v;
                    outPx[p + 3] = 255;
                });
                break;
            }
            default: // Comic
            {
                var e = Edges(Blur(grey, w, h, 2 * sc), w, h);
                var smooth = new float[3][];
                for (int c = 0; c < 3; c++)
                {
                    var ch = new float[n];
                    // Here c follows byte order, so index 0 is blue, and the same index is written
                    // back below.
                    for (int i = 0; i < n; i++) ch[i] = px[i * 4 + c] / 255f;
                    smooth[c] = Blur(ch, w, h, 3 * sc);
                }
                Parallel.For(0, n, i =>
                {
                    int p = i * 4;
                    bool line = e[i] > 0.15;
                    for (int c = 0; c < 3; c++)
                    {
                        // Posterise the smoothed colour into flat bands.
                        double band = Math.Round(smooth[c][i] * 5) / 5.0;
                        // Rounding the value times 5 leaves six levels. For example, 0.47 →
                        // round(2.35) = 2 → 0.4, then 0.4 × 1.08 = 0.432, which is byte 110.
                        band = Math.Clamp(band * 1.08, 0, 1);
                        outPx[p + c] = line ? (byte)25 : To8(band);
                    }
                    outPx[p + 3] = 255;
                });
                break;
            }
        }
        return outPx;
    }

    /// <summary>Separable box blur, r px radius, two passes.</summary>
    static float[] Blur(float[] src, int w, int h, int r)
    {
        // Each pass takes a sliding-window mean along the rows into tmp, then down the columns
        // into res. The second pass works on the first pass's output.
        var cur = src;
        for (int pass = 0; pass < 2; pass++)
        {
            var tmp = new float[cur.Length];
            var srcLocal = cur;
            Parallel.For(0, h, y =>
            {
                int row = y * w;
                float sum = 0; int cnt = 0;
                // The window is seeded with [−r, r] clipped to the row, so near the edges cnt
                // shrinks and only pixels that exist are averaged.
                for (int x = -r; x <= r; x++) if (x >= 0 && x < w) { sum += srcLocal[row + x]; cnt++; }
                for (int x = 0; x < w; x++)
                {
                    tmp[row + x] = sum / cnt;
                    // This step slides the window to x + 1. For example, with r 2 at x 0 the
                    // window holds 0-2 (cnt 3), and it then adds 3 while the −2 removal is
                    // skipped.
                    int add = x + r + 1, rem = x - r;
                    if (add < w) { sum += srcLocal[row + add]; cnt++; }
                    if (rem >= 0) { sum -= srcLocal[row + rem]; cnt--; }
                }
            });
            var res = new float[cur.Length];
            Parallel.For(0, w, x =>
            {
                float sum = 0; int cnt = 0;
                for (int y = -r; y <= r; y++) if (y >= 0 && y < h) { sum += tmp[y * w + x]; cnt++; }
                for (int y = 0; y < h; y++)
                {
                    res[y * w + x] = sum / cnt;
                    int add = y + r + 1, rem = y - r;
                    if (add < h) { sum += tmp[add * w + x]; cnt++; }
                    if (rem >= 0) { sum -= tmp[rem * w + x]; cnt--; }
                }
            });
            cur = res;
        }
        return cur;
    }

    /// <summary>Sobel gradient magnitude of a luminance image.</summary>
    static float[] Edges(float[] g, int w, int h)
    {
        // Border rows and columns are never written and stay 0, so they never count as lines.
        var e = new float[g.Length];
        Parallel.For(1, h - 1, y =>
        {
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                float gx = -g[i - w - 1] - 2 * g[i - 1] - g[i + w - 1]
                         + g[i - w + 1] + 2 * g[i + 1] + g[i + w + 1];
                float gy = -g[i - w - 1] - 2 * g[i - w] - g[i - w + 1]
                         + g[i + w - 1] + 2 * g[i + w] + g[i + w + 1];
                // A hard step from 0 to 1 gives gx 4 and a value of 2, so results can exceed 1.
                e[i] = MathF.Sqrt(gx * gx + gy * gy) / 2f;
            }
        });
        return e;
    }

    /// <summary>
    /// 0.5 maps to 127.5, which rounds to 128.
    /// </summary>
    private static byte To8(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

    /// <summary>
    /// Per-pixel remap in 0-1 RGB units. Results outside the range are
    /// clamped in <see cref="Apply"/>.
    /// </summary>
    internal static (double R, double G, double B) Filter(PhotoLook look, double r, double g, double b)
    {
        double lum = 0.299 * r + 0.587 * g + 0.114 * b;
        switch (look)
        {
            case PhotoLook.BlackAndWhite:
                return (lum, lum, lum);

            // High contrast monochrome: luminance through a lifted smoothstep.
            case PhotoLook.Noir:
            {
                // Luminance is stretched by 1.7 around 0.5, shifted to 0.47 and clamped, then
                // smoothstep is applied. For example, lum 0.5 gives 0.47 and then 0.47² × 2.06 ≈
                // 0.455.
                double v = Math.Clamp((lum - 0.5) * 1.7 + 0.47, 0, 1);
                v = v * v * (3 - 2 * v);
                return (v, v, v);
            }

            // Classic sepia colour matrix.
            case PhotoLook.Sepia:
                return (Math.Min(1, 0.393 * r + 0.769 * g + 0.189 * b),
                        Math.Min(1, 0.349 * r + 0.686 * g + 0.168 * b),
                        Math.Min(1, 0.272 * r + 0.534 * g + 0.131 * b));

            // Sepia, half strength, faded and cream toned.
            case PhotoLook.Vintage:
            {
                double sr = 0.393 * r + 0.769 * g + 0.189 * b;
                double sg = 0.349 * r + 0.686 * g + 0.168 * b;
                double sb = 0.272 * r + 0.534 * g + 0.131 * b;
                // Averaging with the unclamped sepia tone halves the effect, and the scale and
                // offset lift black to about 0.1.
                r = (r + sr) / 2; g = (g + sg) / 2; b = (b + sb) / 2;
                return (r * 0.82 + 0.10, g * 0.80 + 0.08, b * 0.75 + 0.08);
            }

            // Warm: lifted reds, slightly boosted greens, trimmed blue.
            case PhotoLook.Warm:
                return (r * 1.08 + 0.02, g * 1.02, b * 0.88);

            // Cool: trimmed reds, lifted blue.
            case PhotoLook.Cool:
                return (r * 0.90, g, b * 1.08 + 0.03);

            // Saturated: push colour away from its own luminance by 1.45.
            case PhotoLook.Vivid:
                // For example, r 0.8, g 0.4, b 0.2 has lum ≈ 0.497, so red becomes about 0.936.
                return (lum + (r - lum) * 1.45, lum + (g - lum) * 1.45, lum + (b - lum) * 1.45);

            // Faded print: desaturated, with a lifted black point and a
            // slightly bluer floor.
            case PhotoLook.Fade:
                return ((lum + (r - lum) * 0.7) * 0.85 + 0.10,
                        (lum + (g - lum) * 0.7) * 0.85 + 0.10,
                        (lum + (b - lum) * 0.7) * 0.85 + 0.12);

            // Any look not listed passes through unchanged, leaving only brightness and contrast
            // to act.
            default:
                return (r, g, b);
        }
    }
}
