/*
 * Builds each output frame from a BGRA source frame. Per-column and per-row tables, worked out
 * once, sample the source bilinearly under crop, mirroring, quarter turns and rescaling; a
 * straight copy is used when none of these apply. The optional colour grade then runs in place.
 * Caption layers active at the source time are blended on from cached premultiplied bitmaps. A
 * brightness factor below one then fades every byte. The caption cache is a plain dictionary
 * shared by every Compose call.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVex.Editing;

/// <summary>
/// Turns source frames into output frames — picture, grading, and
/// the words — ready to be written as video.
/// </summary>
internal sealed class FrameComposer
{
    private readonly VideoEdit _edit;
    private readonly int _sw, _sh, _w, _h;
    private readonly ColourGrade _grade;
    /// <summary>
    /// Sideways turns swap axes, so output rows walk source columns.
    /// </summary>
    private readonly bool _same, _sideways;

    // Where every output pixel reads from, and how much the pixel to its right/below
    // counts for. The fit and the handling of turns are settled once; each frame after
    // that is copied without working any of it out.
    private readonly int[] _xa, _xb, _xk, _ya, _yb, _yk;

    /// <summary>
    /// Caption bitmaps kept per layer, so each is rendered once rather than every frame.
    /// </summary>
    private readonly Dictionary<TextLayer, Words> _words = [];

    public FrameComposer(VideoEdit edit, int sourceWidth, int sourceHeight, int width, int height)
    {
        _edit = edit;
        (_sw, _sh, _w, _h) = (sourceWidth, sourceHeight, width, height);
        _grade = ColourGrade.For(edit);

        _sideways = edit.Turn % 180 != 0;
        // The straight copy is only taken when nothing moves or resizes the picture; grading,
        // captions and fading still run after it.
        _same = edit.Turn == 0 && !edit.Flip && edit.Crop is null
                && _sw == _w && _sh == _h;

        var c = edit.Crop ?? new CropBox(0, 0, 1, 1);
        // Crop is applied in 0–1 image units, then the mirror flips the cropped range.
        double U(double u) { u = c.X + u * c.W; return edit.Flip ? 1 - u : u; }
        double V(double v) => c.Y + v * c.H;

        // fx/fy is where in the source image an output pixel (x, y) comes from.
        // Each takes its own direction, so they cannot share one.
        double fx(double u) => edit.Turn is 90 or 180 ? 1 - U(u) : U(u);
        // Turns of 90 and 180 reverse the horizontal direction, and 180 and 270 reverse the
        // vertical one; combined with the axis swap, this gives the quarter turns.
        double fy(double v) => edit.Turn is 180 or 270 ? 1 - V(v) : V(v);

        (_xa, _xb, _xk) = Lines(_w, _sideways ? _sh : _sw, fx);
        (_ya, _yb, _yk) = Lines(_h, _sideways ? _sw : _sh, fy);
    }

    /// <summary>
    /// Copies the source frame into the output frame, reading each output pixel from
    /// the place worked out in the constructor.
    /// </summary>
    private void Reshape(byte[] source, byte[] target)
    {
        unsafe
        {
            fixed (byte* sourceStart = source, targetStart = target)
            fixed (int* pa = _xa, pb = _xb, pk = _xk)
            {
                byte* s0 = sourceStart, d0 = targetStart;
                int* xa = pa, xb = pb, xk = pk;
                Parallel.For(0, _h, y =>
                {
                    // Output rows are tightly packed, with no padding past width times four.
                    var d = d0 + (long)y * _w * 4;
                    int ky = _yk[y];

                    if (!_sideways)
                    {
                        var a = s0 + (long)_ya[y] * _sw * 4;
                        var b = s0 + (long)_yb[y] * _sw * 4;
                        for (int x = 0; x < _w; x++, d += 4)
                            Blend(a + xa[x] * 4, a + xb[x] * 4, b + xa[x] * 4, b + xb[x] * 4,
                                  xk[x], ky, d);
                    }
                    else
                    {
                        // When sideways, the output row picks a source column and each output
                        // column picks a source row, so x steps by a whole source row.
                        var a = s0 + (long)_ya[y] * 4;
                        var b = s0 + (long)_yb[y] * 4;
                        long w = (long)_sw * 4;
                        for (int x = 0; x < _w; x++, d += 4)
                            Blend(a + xa[x] * w, a + xb[x] * w, b + xa[x] * w, b + xb[x] * w,
                                  xk[x], ky, d);
                    }
                });
            }
        }
    }

    /// <param name="bright">1 holds full brightness; below that, the picture fades.</param>
    public unsafe void Compose(byte[] source, byte[] target, double sourceTime, double bright)
    {
        if (_same)
            System.Buffer.BlockCopy(source, 0, target, 0, _w * _h * 4);
        else
            Reshape(source, target);

        fixed (byte* t = target)
            _grade?.Apply((nint)t, _w, _h, _w * 4);

        foreach (var layer in _edit.LayersAt(sourceTime))
            Draw(target, layer);

        if (bright < 0.999)
        {
            // Fixed point out of 256, so a brightness of 0.5 gives 128 and halves every byte,
            // alpha included.
            int k = (int)(bright * 256);
            Parallel.For(0, _h, y =>
            {
                int i = y * _w * 4, e = i + _w * 4;
                for (; i < e; i++) target[i] = (byte)((target[i] * k) >> 8);
            });
        }
    }

    private void Draw(byte[] target, TextLayer layer)
    {
        if (!_words.TryGetValue(layer, out var w))
        {
            // Once more than twenty layers are cached, all of them are dropped before the new one
            // is added.
            if (_words.Count > 20)
                _words.Clear();
            _words[layer] = w = Make(layer);
        }
        // Empty captions are cached with zero size, so they are skipped without rendering again.
        if (w.W == 0)
            return;

        Parallel.For(0, w.H, y =>
        {
            // i walks the caption bitmap, and o the same spot in the frame, offset by the
            // caption's X and Y.
            int i = y * w.W * 4, o = ((w.Y + y) * _w + w.X) * 4;
            for (int x = 0; x < w.W; x++, i += 4, o += 4)
            {
                // The caption is premultiplied, so the result is caption + frame × (255 − alpha) /
                // 255; for alpha 128 and a frame byte of 200, that is caption + 100. Fully clear
                // pixels are skipped.
                int inv = 255 - w.Px[i + 3];
                if (inv == 255)
                    continue;
                for (int k = 0; k < 3; k++)
                    target[o + k] = (byte)Math.Min(255,
                        w.Px[i + k] + (target[o + k] * inv + 127) / 255);
            }
        });
    }

    private Words Make(TextLayer layer)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            DecorRenderer.DrawText(dc, layer, _w, _h);

        // Clipped to the frame; nothing visible gives an empty Words.
        var box = Rect.Intersect(visual.DescendantBounds, new Rect(0, 0, _w, _h));
        if (box.IsEmpty || box.Width < 1 || box.Height < 1)
            return new Words([], 0, 0, 0, 0);

        // At 96 dpi, one drawing unit is one pixel.
        var image = new RenderTargetBitmap(_w, _h, 96, 96, PixelFormats.Pbgra32);
        image.Render(visual);

        // A little margin around it, in case the outline or blur reaches a pixel out.
        int x = Math.Max(0, (int)box.X - 1), y = Math.Max(0, (int)box.Y - 1);
        // The box is widened one pixel left and up, and three in size, then clamped to the frame;
        // X=10.4 with W=20.2 gives x=9 and w=24.
        int w = Math.Min(_w - x, (int)Math.Ceiling(box.Width) + 3);
        int h = Math.Min(_h - y, (int)Math.Ceiling(box.Height) + 3);
        var px = new byte[w * h * 4];
        image.CopyPixels(new Int32Rect(x, y, w, h), px, w * 4, 0);
        return new Words(px, x, y, w, h);
    }

    private sealed record Words(byte[] Px, int X, int Y, int W, int H);
    internal static (int[] a, int[] b, int[] k) Lines(int count, int size, Func<double, double> where)
    {
        var a = new int[count]; var b = new int[count]; var k = new int[count];
        for (int i = 0; i < count; i++)
        {
            // The output pixel centre is mapped into the source and shifted half a pixel to source
            // centres; for count 2, size 4 and no change, i=0 gives 0.5, so a=0, b=1 and k=128.
            double t = Math.Clamp(where((i + 0.5) / count) * size - 0.5, 0, size - 1);
            a[i] = (int)t;
            b[i] = Math.Min(size - 1, a[i] + 1);
            // k is b's share out of 256; at the last edge, b equals a.
            k[i] = (int)Math.Round((t - a[i]) * 256);
        }
        return (a, b, k);
    }

    /// <summary>Straight, in 16 bits, mixing the four pixels it is handed.</summary>
    internal static unsafe void Blend(byte* a0, byte* a1, byte* b0, byte* b1,
        int kx, int ky, byte* o)
    {
        for (int i = 0; i < 3; i++)
        {
            int top = a0[i] * (256 - kx) + a1[i] * kx;
            int bottom = b0[i] * (256 - kx) + b1[i] * kx;
            // The weights total 65536, so adding 32768 before the shift rounds to nearest.
            o[i] = (byte)((top * (256 - ky) + bottom * ky + 32768) >> 16);
        }
        // The output alpha is always opaque.
        o[3] = 255;
    }
}
