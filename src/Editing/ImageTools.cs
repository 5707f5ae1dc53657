/*
 * The picture plumbing every picture tool shares, all through WPF's imaging (WIC): reading a
 * picture's size and EXIF turn from its header, loading it turned and no bigger than needed,
 * straightening, cutting, padding, resizing and quarter-turning bitmaps, drawing a visual one unit
 * to one pixel, encoding and saving in the output formats, and picking output names. Pixel work
 * (crop, pad, fit) copies BGRA rows and needs no particular thread; drawing (Straighten, Render)
 * needs an STA thread, which RunSta provides. Every bitmap handed back is frozen.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CalvaVex.Editing;

public static class ImageTools
{
    /// <summary>Header reads already made, keyed by path and checked against the file's time and length.</summary>
    static readonly ConcurrentDictionary<string, (DateTime Time, long Length, (int, int, int) Size)> Probed =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Runs the work on a new background STA thread and hands back its result or its exception.</summary>
    public static Task<T> RunSta<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
            // Visuals drawn here give the thread a dispatcher; shutting it down frees what it holds.
            finally { Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown(); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>The stored pixel size and the EXIF turn in clockwise degrees, read from the header only.</summary>
    public static (int W, int H, int Rotation) Probe(string path)
    {
        var info = new FileInfo(path);
        if (Probed.TryGetValue(path, out var hit) && hit.Time == info.LastWriteTimeUtc && hit.Length == info.Length)
            return hit.Size;
        using var stream = File.OpenRead(path);
        // DelayCreation with no caching reads the header and metadata without decoding the pixels.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.None).Frames[0];
        var size = (frame.PixelWidth, frame.PixelHeight, Orientation(frame));
        Probed[path] = (info.LastWriteTimeUtc, info.Length, size);
        return size;
    }

    /// <summary>The EXIF orientation as clockwise degrees (mirrored forms count as their turn); 0 without one.</summary>
    internal static int Orientation(BitmapFrame frame)
    {
        // Formats without metadata (BMP, some PNGs) throw on reading it, which counts as no turn.
        object? value = null;
        try { value = (frame.Metadata as BitmapMetadata)?.GetQuery("System.Photo.Orientation"); } catch { }
        return Convert.ToInt32(value ?? 1) switch { 3 or 4 => 180, 5 or 6 => 90, 7 or 8 => 270, _ => 0 };
    }

    /// <summary>The picture with its longest side at most maxSide (never enlarged), turned by its EXIF turn plus turn.</summary>
    public static BitmapSource Load(string path, int maxSide, int turn = 0)
    {
        var (w, h, rotation) = Probe(path);
        double scale = Math.Min(1, (double)maxSide / Math.Max(w, h));
        return Rotate(Decode(path, w, scale), rotation + turn);
    }

    /// <summary>The picture decoded at scale (at most 1) of its stored size and turned by rotation, which
    /// already includes the EXIF turn.</summary>
    public static BitmapSource LoadScaled(string path, double scale, int rotation)
    {
        var (w, _, _) = Probe(path);
        return Rotate(Decode(path, w, Math.Min(1, scale)), rotation);
    }

    /// <summary>Decodes the file at scale of its stored width w, letting the decoder do the shrinking.</summary>
    static BitmapSource Decode(string path, int w, double scale)
    {
        using var stream = File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        if (scale < 1) image.DecodePixelWidth = Math.Max(1, (int)Math.Round(w * scale));
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>The zoom that keeps a w × h picture turned by angle degrees covering its own frame.</summary>
    public static double StraightenScale(double w, double h, double angle)
    {
        double a = Math.Abs(angle) * Math.PI / 180;
        return Math.Cos(a) + Math.Max(w / h, h / w) * Math.Sin(a);
    }

    /// <summary>The picture turned clockwise by angle degrees and zoomed so no corner shows, at the same
    /// pixel size; the input itself at 0°. Needs an STA thread.</summary>
    public static BitmapSource Straighten(BitmapSource src, double angle)
    {
        if (angle == 0) return src;
        int w = src.PixelWidth, h = src.PixelHeight;
        double zoom = StraightenScale(w, h, angle);
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new RotateTransform(angle, w / 2.0, h / 2.0));
            dc.DrawImage(src, new Rect(w / 2.0 - w * zoom / 2, h / 2.0 - h * zoom / 2, w * zoom, h * zoom));
        }
        return Render(visual, w, h, src.DpiX);
    }

    /// <summary>The part r of the picture, r in fractions of its size, kept inside the picture.</summary>
    public static BitmapSource Crop(BitmapSource src, Rect r)
    {
        int pw = src.PixelWidth, ph = src.PixelHeight;
        int x = Math.Clamp((int)Math.Round(r.X * pw), 0, pw - 1), y = Math.Clamp((int)Math.Round(r.Y * ph), 0, ph - 1);
        int w = Math.Clamp((int)Math.Round(r.Width * pw), 1, pw - x), h = Math.Clamp((int)Math.Round(r.Height * ph), 1, ph - y);
        var cut = new CroppedBitmap(src, new Int32Rect(x, y, w, h));
        cut.Freeze();
        return cut;
    }

    /// <summary>The part r of the picture, r in fractions of its size; where r reaches outside the
    /// picture, that part is filled with fill.</summary>
    public static BitmapSource CropOrPad(BitmapSource src, Rect r, Color fill)
    {
        int pw = src.PixelWidth, ph = src.PixelHeight;
        return Place(src, Math.Max(1, (int)Math.Round(r.Width * pw)), Math.Max(1, (int)Math.Round(r.Height * ph)),
            -(int)Math.Round(r.X * pw), -(int)Math.Round(r.Y * ph), fill, src.DpiX);
    }

    /// <summary>The picture at exactly w × h pixels, stamped with dpi.</summary>
    public static BitmapSource Resize(BitmapSource src, int w, int h, double dpi = 96)
    {
        BitmapSource sized = src;
        // Palette and low-depth pictures are scaled as BGRA, so the scaler blends real colours.
        if (src.Format.BitsPerPixel < 24 && (w != src.PixelWidth || h != src.PixelHeight))
            src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        if (w != src.PixelWidth || h != src.PixelHeight)
            sized = new TransformedBitmap(src, new ScaleTransform((double)w / src.PixelWidth, (double)h / src.PixelHeight));
        return WithDpi(sized, dpi);
    }

    /// <summary>The picture scaled to fit inside (or, with cover, to cover) a w × h canvas of fill, its
    /// spare room shared as anchor says (0.5, 0.5 centres it), stamped with dpi.</summary>
    public static BitmapSource Fit(BitmapSource src, int w, int h, bool cover, Point anchor, Color fill, double dpi = 96)
    {
        double sx = (double)w / src.PixelWidth, sy = (double)h / src.PixelHeight, s = cover ? Math.Max(sx, sy) : Math.Min(sx, sy);
        int fw = Math.Max(1, (int)Math.Round(src.PixelWidth * s)), fh = Math.Max(1, (int)Math.Round(src.PixelHeight * s));
        return Place(Resize(src, fw, fh), w, h, (int)Math.Round((w - fw) * anchor.X), (int)Math.Round((h - fh) * anchor.Y), fill, dpi);
    }

    /// <summary>A w × h canvas of fill with the picture's pixels copied in at (x, y), clipped to the canvas.</summary>
    static BitmapSource Place(BitmapSource src, int w, int h, int x, int y, Color fill, double dpi)
    {
        var px = Pixels(src, PixelFormats.Bgra32);
        int sw = src.PixelWidth, sh = src.PixelHeight;
        var canvas = new byte[w * h * 4];
        for (int i = 0; i < canvas.Length; i += 4)
            (canvas[i], canvas[i + 1], canvas[i + 2], canvas[i + 3]) = (fill.B, fill.G, fill.R, fill.A);
        // Only the columns and rows that land on the canvas are copied.
        int left = Math.Max(0, x), right = Math.Min(w, x + sw);
        if (right > left)
            for (int row = Math.Max(0, y); row < Math.Min(h, y + sh); row++)
                Buffer.BlockCopy(px, ((row - y) * sw + left - x) * 4, canvas, (row * w + left) * 4, (right - left) * 4);
        var made = BitmapSource.Create(w, h, dpi, dpi, PixelFormats.Bgra32, null, canvas, w * 4);
        made.Freeze();
        return made;
    }

    /// <summary>The picture's pixels in the given 32-bit format, rows packed.</summary>
    static byte[] Pixels(BitmapSource src, PixelFormat format)
    {
        var conv = src.Format == format ? src : new FormatConvertedBitmap(src, format, null, 0);
        var px = new byte[src.PixelWidth * src.PixelHeight * 4];
        conv.CopyPixels(px, src.PixelWidth * 4, 0);
        return px;
    }

    /// <summary>The picture turned clockwise by a whole number of quarter turns.</summary>
    public static BitmapSource Rotate(BitmapSource src, int degrees)
    {
        degrees = (degrees % 360 + 360) % 360 / 90 * 90;
        var turned = degrees == 0 ? src : new TransformedBitmap(src, new RotateTransform(degrees));
        if (!turned.IsFrozen) turned.Freeze();
        return turned;
    }

    /// <summary>The visual drawn onto a w × h bitmap, one unit to one pixel; dpi is only stamped on it.</summary>
    public static BitmapSource Render(Visual visual, int w, int h, double dpi)
    {
        var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        return WithDpi(target, dpi);
    }

    /// <summary>The same pixels stamped with dpi, frozen.</summary>
    public static BitmapSource WithDpi(BitmapSource src, double dpi)
    {
        if (Math.Abs(src.DpiX - dpi) > 0.01 || Math.Abs(src.DpiY - dpi) > 0.01)
        {
            int stride = (src.PixelWidth * src.Format.BitsPerPixel + 7) / 8;
            var px = new byte[stride * src.PixelHeight];
            src.CopyPixels(px, stride, 0);
            src = BitmapSource.Create(src.PixelWidth, src.PixelHeight, dpi, dpi, src.Format, src.Palette, px, stride);
        }
        if (!src.IsFrozen) src.Freeze();
        return src;
    }

    /// <summary>The picture encoded as format (same-as-original counts as JPEG); quality applies to JPEG.
    /// A JPEG has no transparency, so see-through parts are laid on white first.</summary>
    public static byte[] Encode(BitmapSource src, ImageFormat format, int quality)
    {
        BitmapEncoder encoder = format switch
        {
            ImageFormat.Png => new PngBitmapEncoder(),
            ImageFormat.Bmp => new BmpBitmapEncoder(),
            ImageFormat.Tiff => new TiffBitmapEncoder(),
            ImageFormat.Gif => new GifBitmapEncoder(),
            _ => new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) },
        };
        if (encoder is JpegBitmapEncoder && (src.Format == PixelFormats.Bgra32 || src.Format == PixelFormats.Pbgra32)) src = OnWhite(src);
        encoder.Frames.Add(BitmapFrame.Create(src));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>The picture laid over white, without an alpha channel.</summary>
    static BitmapSource OnWhite(BitmapSource src)
    {
        // Premultiplied colour over white is colour + (255 − alpha).
        var px = Pixels(src, PixelFormats.Pbgra32);
        for (int i = 0; i < px.Length; i += 4)
        {
            int white = 255 - px[i + 3];
            px[i] = (byte)Math.Min(255, px[i] + white);
            px[i + 1] = (byte)Math.Min(255, px[i + 1] + white);
            px[i + 2] = (byte)Math.Min(255, px[i + 2] + white);
        }
        return BitmapSource.Create(src.PixelWidth, src.PixelHeight, src.DpiX, src.DpiY, PixelFormats.Bgr32, null, px, src.PixelWidth * 4);
    }

    /// <summary>Encodes the picture to path as format (same-as-original follows the path's extension).</summary>
    /// <returns>The bytes written.</returns>
    public static long Save(BitmapSource src, string path, ImageFormat format, int quality)
    {
        if (format == ImageFormat.SameAsOriginal) format = FormatOf(Path.GetExtension(path));
        var bytes = Encode(src, format, quality);
        File.WriteAllBytes(path, bytes);
        return bytes.Length;
    }

    /// <summary>The format an extension (with or without its dot) is written in; one that can't be
    /// written, such as WebP or HEIC, gives JPEG.</summary>
    public static ImageFormat FormatOf(string ext) => ext.TrimStart('.').ToLowerInvariant() switch
    {
        "png" => ImageFormat.Png,
        "bmp" => ImageFormat.Bmp,
        "tif" or "tiff" => ImageFormat.Tiff,
        "gif" => ImageFormat.Gif,
        _ => ImageFormat.Jpeg,
    };

    /// <summary>The extension, with its dot, for a picture saved as format; same-as-original keeps the
    /// original's extension when that format can be written, otherwise ".jpg".</summary>
    public static string Extension(ImageFormat format, string original)
    {
        if (format == ImageFormat.SameAsOriginal)
        {
            string ext = Path.GetExtension(original);
            return ext.TrimStart('.').ToLowerInvariant() is "jpg" or "jpeg" or "jpe" or "jfif" or "png" or "bmp" or "tif" or "tiff" or "gif"
                ? ext : ".jpg";
        }
        return format switch
        {
            ImageFormat.Png => ".png",
            ImageFormat.Bmp => ".bmp",
            ImageFormat.Tiff => ".tif",
            ImageFormat.Gif => ".gif",
            _ => ".jpg",
        };
    }

    /// <summary>The full path of baseName + ext in folder, or of "baseName (2)", "(3)"… when that is taken.</summary>
    public static string FreeName(string folder, string baseName, string ext)
    {
        string path = Path.Combine(folder, baseName + ext);
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{baseName} ({n}){ext}");
        return path;
    }
}
