/*
 * The drawing half of the Compositor: lays one clip's pixels into the frame. The clip's part of
 * its source is cut out, mirrored, graded, blurred and keyed in a scratch copy when any of those
 * apply (a still source shares one array between frames, so it is never changed in place). The
 * result is then drawn turned, scaled and faded at its pose, inside the wipe and circle masks,
 * with rounded corners, a border and a shadow, and mixed into what is under it by its blend mode.
 */
using System.Runtime.InteropServices;
using CalvaVex.Editing;

namespace CalvaVex.Creator;

internal sealed partial class Compositor
{
    /// <summary>Draws one layer into px, a W × H frame of premultiplied BGRA.</summary>
    unsafe void Draw(byte[] px, Layer l)
    {
        var c = l.Clip;
        var p = l.Px!;
        // The crop is taken from the decoded pixels, which may be smaller than the shown size.
        var crop = c.Crop ?? new CropBox(0, 0, 1, 1);
        int ox = Math.Clamp((int)Math.Round(crop.X * p.W), 0, p.W - 1), oy = Math.Clamp((int)Math.Round(crop.Y * p.H), 0, p.H - 1);
        int sw = Math.Clamp((int)Math.Round(crop.W * p.W), 1, p.W - ox), sh = Math.Clamp((int)Math.Round(crop.H * p.H), 1, p.H - oy);
        byte[] src = p.Px;
        int stride = p.W;
        bool flip = c.Flip, alpha = p.Alpha;
        var grade = GradeFor(c);
        int radius = (int)(c.Blur * Math.Max(sw, sh) * .04);
        if (grade != null || radius > 0 || c.Key is not null)
        {
            // Cut and mirror into the scratch copy, which the other steps then change in place.
            int n = sw * sh * 4;
            if (_scratch.Length < n) { _scratch = new byte[n]; _scratch2 = new byte[n]; }
            for (int y = 0; y < sh; y++)
            {
                if (!flip) Buffer.BlockCopy(src, ((oy + y) * stride + ox) * 4, _scratch, y * sw * 4, sw * 4);
                else for (int x = 0; x < sw; x++)
                        Buffer.BlockCopy(src, ((oy + y) * stride + ox + sw - 1 - x) * 4, _scratch, (y * sw + x) * 4, 4);
            }
            (src, stride, ox, oy, flip) = (_scratch, sw, 0, 0, false);
            if (grade != null) fixed (byte* g = _scratch) grade.Apply((nint)g, sw, sh, sw * 4);
            if (radius > 0) Blur(_scratch, _scratch2, sw, sh, radius);
            if (c.Key is { } key) { KeyOut(_scratch, sw * sh, key, c.KeyRange, c.KeySoft, alpha); alpha = true; }
        }

        // Where and how big: the same sums as Where, moved by any slide and scaled by any zoom.
        var (bw, bh) = BaseSize(c, l.From);
        double f = (c.Kind == ClipKind.Text ? l.Pose.Scale / c.Scale : l.Pose.Scale) * l.Scale;
        double hw = bw * f / 2, hh = bh * f / 2;
        if (hw < .5 || hh < .5) return;
        double mx = (l.Pose.X + l.Dx) * W, my = (l.Pose.Y + l.Dy) * H;
        double a = l.Pose.Angle * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
        double opacity = Math.Clamp(l.Pose.Opacity * l.Opacity, 0, 1);
        if (opacity <= 0.002) return;
        double round = Math.Clamp(c.Round, 0, 1) * Math.Min(hw, hh), border = c.Border * H * f;
        double circle = l.Circle < 0 ? -1 : l.Circle * Math.Sqrt(hw * hw + hh * hh);
        // A wipe shows the frame from the left or the top up to its fraction.
        int limitX = l.WipeX >= 1 ? W : (int)(W * Math.Max(0, l.WipeX)), limitY = l.WipeY >= 1 ? H : (int)(H * Math.Max(0, l.WipeY));
        if (c.Shadow) Shadow(px, mx, my, hw, hh, cos, sin, round, opacity, limitX, limitY);

        double extentX = Math.Abs(hw * cos) + Math.Abs(hh * sin) + 1, extentY = Math.Abs(hw * sin) + Math.Abs(hh * cos) + 1;
        int x0 = Math.Max(0, (int)(mx - extentX)), x1 = Math.Min(limitX, (int)Math.Ceiling(mx + extentX));
        int y0 = Math.Max(0, (int)(my - extentY)), y1 = Math.Min(limitY, (int)Math.Ceiling(my + extentY));
        if (x1 <= x0 || y1 <= y0) return;
        var mode = c.Blend;
        double bright = Math.Clamp(l.Bright, 0, 1);
        var bc = c.BorderColour;
        bool smooth = !_preview;
        int cw = W, sx0 = ox, sy0 = oy, ss = stride;
        byte[] from = src;
        Parallel.For(y0, y1, y =>
        {
            Span<double> s = stackalloc double[4];
            fixed (byte* dp = px, sp = from)
            {
                byte* o = dp + ((long)y * cw + x0) * 4;
                double fy = y + .5 - my;
                for (int x = x0; x < x1; x++, o += 4)
                {
                    double fx = x + .5 - mx;
                    double ux = fx * cos + fy * sin, uy = fy * cos - fx * sin;
                    // The last half pixel of the rounded box's edge is smoothed.
                    double dist = RoundedBoxDistance(ux, uy, hw, hh, round);
                    double cover = Math.Clamp(.5 - dist, 0, 1);
                    if (circle >= 0) cover *= Math.Clamp(.5 + circle - Math.Sqrt(fx * fx + fy * fy), 0, 1);
                    if (cover <= 0) continue;
                    double u = (ux + hw) / (2 * hw), v = (uy + hh) / (2 * hh);
                    if (flip) u = 1 - u;
                    Sample(sp, ss, sx0, sy0, sw, sh, u * sw - .5, v * sh - .5, smooth, alpha, s);
                    if (border > 0 && dist > -border - .5)
                    {
                        double k = Math.Clamp(dist + border + .5, 0, 1);
                        s[0] += (bc.B - s[0]) * k; s[1] += (bc.G - s[1]) * k; s[2] += (bc.R - s[2]) * k; s[3] += (255 - s[3]) * k;
                    }
                    double at = s[3] / 255 * cover * opacity;
                    if (at <= 0) continue;
                    for (int ch = 0; ch < 3; ch++)
                    {
                        int under = o[ch];
                        double over = s[ch] * bright;
                        double mixed = mode == BlendMode.Normal
                            ? under * (1 - at) + over * cover * opacity
                            : under * (1 - at) + Blended(mode, under, (int)Math.Min(255, over * 255 / Math.Max(1, s[3]))) * at;
                        o[ch] = (byte)Math.Clamp(mixed + .5, 0, 255);
                    }
                }
            }
        });
    }

    /// <summary>
    /// One premultiplied pixel at (fx, fy) of the w × h part starting at (ox, oy): nearest for the
    /// preview, bilinear for the file. Pixels without alpha count as opaque.
    /// </summary>
    static unsafe void Sample(byte* sp, int stride, int ox, int oy, int w, int h, double fx, double fy, bool smooth, bool alpha, Span<double> s)
    {
        if (!smooth)
        {
            byte* q = sp + ((long)(oy + Math.Clamp((int)(fy + .5), 0, h - 1)) * stride + ox + Math.Clamp((int)(fx + .5), 0, w - 1)) * 4;
            s[0] = q[0]; s[1] = q[1]; s[2] = q[2]; s[3] = alpha ? q[3] : 255;
            return;
        }
        fx = Math.Clamp(fx, 0, w - 1); fy = Math.Clamp(fy, 0, h - 1);
        int xa = (int)fx, ya = (int)fy, xb = Math.Min(xa + 1, w - 1), yb = Math.Min(ya + 1, h - 1);
        double kx = fx - xa, ky = fy - ya;
        byte* p00 = sp + ((long)(oy + ya) * stride + ox + xa) * 4, p10 = sp + ((long)(oy + ya) * stride + ox + xb) * 4;
        byte* p01 = sp + ((long)(oy + yb) * stride + ox + xa) * 4, p11 = sp + ((long)(oy + yb) * stride + ox + xb) * 4;
        for (int ch = 0; ch < 4; ch++)
            s[ch] = (p00[ch] * (1 - kx) + p10[ch] * kx) * (1 - ky) + (p01[ch] * (1 - kx) + p11[ch] * kx) * ky;
        if (!alpha) s[3] = 255;
    }

    /// <summary>
    /// Makes pixels near the key colour see-through: within range of it (by Cb and Cr, as a
    /// fraction of 255) they vanish, and over the soft edge beyond they fade back in.
    /// </summary>
    static void KeyOut(byte[] px, int count, System.Windows.Media.Color key, double range, double soft, bool alpha)
    {
        var (kb, kr) = Chroma(key.B, key.G, key.R);
        var all = MemoryMarshal.Cast<byte, uint>(px.AsSpan(0, count * 4));
        for (int i = 0; i < count; i++)
        {
            uint v = all[i];
            int b = (int)(v & 255), g = (int)(v >> 8 & 255), r = (int)(v >> 16 & 255), a = alpha ? (int)(v >> 24) : 255;
            var (cb, cr) = Chroma(b, g, r);
            double d = Math.Sqrt((cb - kb) * (cb - kb) + (cr - kr) * (cr - kr)) / 255;
            double k = d <= range ? 0 : soft <= 0 || d >= range + soft ? 1 : (d - range) / soft;
            all[i] = (uint)(a * k) << 24 | (uint)(r * k) << 16 | (uint)(g * k) << 8 | (uint)(b * k);
        }
    }
}
