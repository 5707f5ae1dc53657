/*
 * Decodes an animated GIF into standalone BGRA frames, each with its offset, delay and disposal
 * code, and records the logical screen size that the frames are placed on. Read counts the memory
 * used as it decodes and stops adding frames once a budget would be passed. It returns null
 * whenever fewer than two frames survive.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVex;

/// <summary>
/// Animated GIF support: <see cref="BitmapImage"/> renders a GIF's first frame
/// only, so the frames are decoded here one by one.
/// </summary>
internal sealed class GifAnimation {
    public int Width { get; init; }
    public int Height { get; init; }
    public List<GifFrame> Frames { get; } = new();

    /// <summary>
    /// The budget is 300 × 2^20 bytes for all decoded pixels, including two canvas-sized buffers.
    /// </summary>
    private const long MaxBytes = 300L << 20;

    /// <summary>Reads an animated GIF's frames; null when it has fewer than two.</summary>
    public static GifAnimation? Read(Stream stream) {
        var dec = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (dec.Frames.Count < 2) return null;

        // The logical screen size comes from metadata; if it is missing, zero or the query throws,
        // the first frame's pixel size is used.
        int w = 0, h = 0;
        try {
            if (dec.Metadata?.GetQuery("/logscrdesc/Width") is ushort lw) w = lw;
            if (dec.Metadata?.GetQuery("/logscrdesc/Height") is ushort lh) h = lh;
        } catch { }
        if (w <= 0 || h <= 0) {
            w = dec.Frames[0].PixelWidth;
            h = dec.Frames[0].PixelHeight;
        }

        GifAnimation anim = new GifAnimation { Width = w, Height = h };
        // For example, a 400×300 canvas starts the tally at 960,000 bytes.
        long bytes = (long)w * h * 8; // canvas + previous canvas, both Bgra32
        foreach (var src in dec.Frames) {
            BitmapMetadata? md = src.Metadata as BitmapMetadata;
            int l = Query(md, "/imgdesc/Left"), t = Query(md, "/imgdesc/Top");
            // GIF delays are in hundredths of a second, so multiplying by 10 gives milliseconds; a
            // missing delay reads as 0.
            int delay = Query(md, "/grctlext/Delay") * 10;
            int disposal = Query(md, "/grctlext/Disposal");

            var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int fw = bgra.PixelWidth, fh = bgra.PixelHeight;
            bytes += (long)fw * fh * 4;
            // Breaking keeps the frames decoded so far; if fewer than two remain, the return below
            // is null.
            if (bytes > MaxBytes) break;

            byte[] px = new byte[fw * fh * 4];
            bgra.CopyPixels(px, fw * 4, 0);
            // Delays of 10 ms or less, including missing ones, are played as 100 ms.
            anim.Frames.Add(new GifFrame(l, t, fw, fh, delay <= 10 ? 100 : delay, disposal, px));
        }
        return anim.Frames.Count >= 2 ? anim : null;
    }

    /// <summary>
    /// Returns 0 for absent metadata, a value of another type, or a query that throws.
    /// </summary>
    private static int Query(BitmapMetadata? meta, string q) {
        try {
            return meta?.GetQuery(q) switch {
                ushort u => u,
                byte b => b,
                int i => i,
                _ => 0
            };
        } catch { return 0; }
    }
}

/// <summary>One frame of an animated GIF: its placement, timing, and its
/// standalone BGRA pixels.</summary>
internal sealed record GifFrame(int Left, int Top, int Width, int Height,
    int DelayMs, int Disposal, byte[] Pixels);
