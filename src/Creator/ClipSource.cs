/*
 * Clip sources hand out frames as four-byte pixel buffers. A video source decodes through a frame
 * reader started at a detail level and start offset. A still source converts one picture once and
 * returns that same buffer at every time. Callers read At for a frame, ShownW and ShownH for
 * display size, and Dispose to release any reader.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalvaVex.Editing;

namespace CalvaVex.Creator;

// A clip's pixels at an instant, four bytes a pixel.
sealed record Pixels(byte[] Px, int W, int H, bool Alpha);

abstract class ClipSource : IDisposable
{
    public abstract Pixels At(double seconds);

    // The size the clip is shown at.
    public int ShownW { get; protected init; }
    public int ShownH { get; protected init; }

    public virtual void Dispose() { }
}

sealed class VideoSource : ClipSource
{
    readonly VideoEditor.FrameReader _reader;

    public double Detail { get; }

    public VideoSource(string path, double detail, double start)
    {
        _reader = new VideoEditor.FrameReader(path);
        ShownW = _reader.Width;
        ShownH = _reader.Height;
        Detail = detail;
        // Clip ticks are 100 ns.
        _reader.Begin(detail, (long)(Math.Max(0d, start) * 1e7));
    }

    /// <summary>
    /// Negative times clamp to zero before becoming ticks, so 1.5 s is 15,000,000. The buffer takes
    /// OutWidth and OutHeight, not the Width and Height used for ShownW and ShownH. Video frames
    /// are always flagged opaque.
    /// </summary>
    public override Pixels At(double seconds) =>
        new Pixels(_reader.At((long)(Math.Max(0d, seconds) * 1e7)), _reader.OutWidth, _reader.OutHeight, false);

    public override void Dispose() => _reader.Dispose();
}

sealed class StillSource : ClipSource
{
    readonly Pixels _px;

    public StillSource(Pixels px, int shownW, int shownH)
    {
        _px = px;
        ShownW = shownW;
        ShownH = shownH;
    }

    public static StillSource Picture(string path, int maxSide)
    {
        BitmapSource bmp = ImageTools.Load(path, maxSide, 0);
        return new StillSource(From(bmp), bmp.PixelWidth, bmp.PixelHeight);
    }

    // Converted to premultiplied BGRA; the alpha flag records whether the
    // source format could carry transparency at all.
    public static Pixels From(BitmapSource b)
    {
        bool alpha = b.Format.Masks.Count == 4
                     || b.Format == PixelFormats.Pbgra32
                     || b.Format == PixelFormats.Bgra32
                     || b.Format == PixelFormats.Indexed8;
        var conv = new FormatConvertedBitmap(b, PixelFormats.Pbgra32, null, 0d);
        // Pbgra32 is four bytes a pixel, so stride is width times four: a 3x2 picture fills 24
        // bytes.
        var px = new byte[conv.PixelWidth * conv.PixelHeight * 4];
        conv.CopyPixels(px, conv.PixelWidth * 4, 0);
        return new Pixels(px, conv.PixelWidth, conv.PixelHeight, alpha);
    }

    /// <summary>
    /// The time is ignored, and every caller gets the same Pixels instance and array.
    /// </summary>
    public override Pixels At(double seconds) => _px;
}
