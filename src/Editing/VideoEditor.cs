/*
 * Renders and reads video through Media Foundation. Slideshows, stills, edited cuts and projects
 * are drawn frame by frame into BGRA buffers, converted to NV12 by Nv12Sample and fed to an MP4
 * sink writer, with 48 kHz PCM audio encoded to AAC. Splits, joins and re-renders instead decode
 * existing files with a source reader and pass their NV12 samples to the writer through Repack.
 * All audio goes through WriteSilence, WriteAudio and WritePcm, which track a running audioEnd in
 * 100 ns and convert it to frame indices so consecutive writes neither overlap nor leave gaps.
 * Render publishes its transition state in the thread-static _tx for WriteSegment and WritePcm, so
 * a render and its helpers must stay on one thread.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.MediaFoundation;

namespace CalvaVex.Editing;

public static class VideoEditor
{
    /// <summary>
    /// Media Foundation's time unit, the same as TimeSpan.Ticks, which is why Ticks values go to
    /// the reader and writer unchanged; one frame at 30 fps is Second / 30 = 333,333.
    /// </summary>
    private const long Second = 10_000_000;  // hns

    /// <summary>
    /// Sample rate of every PCM stream here; a 16-bit stereo frame is 4 bytes, so one second is
    /// 192,000 bytes, the figure the PCM input types declare.
    /// </summary>
    private const int AudioRate = 48_000;

    // The transition state of the render running on this thread.
    [ThreadStatic] private static Transitions? _tx;
    /// <summary>
    /// Set only after MFStartup has succeeded, so a startup that throws is tried again on the next
    /// call.
    /// </summary>
    private static bool _started;

    /// <summary>
    /// Runs the MP4 slideshow render through ImageTools.RunSta; the true returned only fills the
    /// delegate's result type.
    /// </summary>
    public static Task RenderSlideshowAsync(IReadOnlyList<Slide> slides, SlideshowSettings s, string output,
        IProgress<double>? progress, CancellationToken ct)
        => ImageTools.RunSta(() =>
        {
            RenderSlideshow(slides, s, output, progress, ct);
            return true;
        });

    /// <summary>Renders the same composer to a GIF instead — at most 640 px wide
    /// and 15 frames per second.</summary>
    public static Task RenderSlideshowGifAsync(IReadOnlyList<Slide> slides, SlideshowSettings s, string output,
        IProgress<double>? progress, CancellationToken ct)
        => ImageTools.RunSta(() =>
        {
            // Scale factor capped at 1, so a slideshow narrower than 640 px keeps its size. For
            // 1920x1080, down = 1/3, giving w = 640 and h = 360; & ~1 forces even sizes and 16 is
            // the floor.
            double down = Math.Min(1, 640.0 / s.Width);
            int w = Math.Max(16, (int)(s.Width * down) & ~1), h = Math.Max(16, (int)(s.Height * down) & ~1);
            const int GifFps = 15;
            // The composer is built at the reduced size, so it draws straight at GIF resolution
            // rather than being scaled afterwards.
            var composer = new SlideComposer(slides, s, w, h);
            // Rounded up so a final partial frame is kept: a 7.3 s show gives ceil(109.5) = 110
            // frames.
            long frames = (long)Math.Ceiling(composer.Total * GifFps);
            // One render target serves every frame; the Clear before each Render keeps the
            // previous frame from showing through transparent areas.
            var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            // The GIF is written under this name and moved over output only after the writer has
            // closed, so an interrupted render never leaves a truncated file at output; the
            // finally removes the leftover.
            var tmp = output + ".part";
            try
            {
                using (var gif = new GifWriter(tmp, w, h, true))
                {
                    for (long g = 0; g < frames; g++)
                    {
                        ct.ThrowIfCancellationRequested();
                        target.Clear();
                        target.Render(composer.Draw(g / (double)GifFps));
                        var bgra = new byte[w * h * 4];
                        target.CopyPixels(bgra, w * 4, 0);
                        // Integer division gives each frame a delay of 66 ms.
                        gif.AddFrame(bgra, 1000 / GifFps, true);
                        // Progress every fifth frame; the final 1 is reported after the move.
                        if (g % 5 == 0) progress?.Report((double)g / frames);
                    }
                }                                 // finishes the GIF

                // Runs after the using block has closed the GIF writer, and overwrites any
                // existing output.
                File.Move(tmp, output, true);
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
            progress?.Report(1);
            return true;
        });

    /// <summary>One picture as a muted video, zooming in over a blurred backdrop,
    /// rendered by the slideshow composer.</summary>
    internal static void RenderStill(string picture, int width, int height, int fps, double seconds, string output, CancellationToken ct)
    {
        // The one slide lasts the whole clip; no music and no progress are passed on.
        var slide = new Slide(picture, seconds);
        var settings = new SlideshowSettings
        {
            Width = width, Height = height, Fps = fps, Seconds = seconds,
            Transition = SlideTransition.None, Motion = SlideMotion.ZoomIn, Fit = SlideFit.BlurredBackground,
        };
        // Runs the MP4 path on the calling thread; unlike the public entry points it is not
        // wrapped in ImageTools.RunSta, so the caller chooses the thread.
        RenderSlideshow(new[] { slide }, settings, output, null, ct);
    }

    private static void RenderSlideshow(IReadOnlyList<Slide> slides, SlideshowSettings s, string output,
        IProgress<double>? progress, CancellationToken ct)
    {
        // An empty list is rejected before Media Foundation or the writer is touched, so no output
        // file is created.
        if (slides.Count == 0) throw new InvalidOperationException("Add some pictures first.");
        Startup();
        // Even dimensions of at least 64 px, since NV12 halves both axes for chroma; fps is kept
        // within 10 to 60.
        int w = Math.Max(64, s.Width & ~1), h = Math.Max(64, s.Height & ~1);
        int fps = Math.Clamp(s.Fps, 10, 60);
        var composer = new SlideComposer(slides, s, w, h);
        // Frame count from the composer's total seconds, rounded up: 12.5 s at 30 fps gives 375
        // frames.
        long frames = (long)Math.Ceiling(composer.Total * fps);
        // Music is used only when the path is set and the file exists; otherwise the video gets no
        // audio stream at all. MusicTrack is given the show's length and the fade flag, and is
        // disposed when the method ends.
        using var music = s.Music is { } file && File.Exists(file)
            ? new MusicTrack(file, s.MusicVolume, composer.Total, s.FadeOutMusic) : null;

        try
        {
            // Any previous output is deleted first; the catch below also removes whatever this
            // render wrote if anything fails.
            if (File.Exists(output)) File.Delete(output);
            using var attrs = MediaFactory.MFCreateAttributes(2);
            // Hardware transforms are allowed, and throttling is turned off so WriteSample accepts
            // frames as fast as they are drawn rather than pacing them.
            attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
            attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
            using var writer = MediaFactory.MFCreateSinkWriterFromURL(output, null, attrs);
            int video;
            {
                // H.264 output at the frame size and rate; bitrate grows with the pixel rate times
                // Quality, clamped to 1 to 60 Mbit/s. For 1280x720 at 30 fps and Quality 0.1 that
                // is 2,764,800 bit/s.
                using var outType = VideoType(VideoFormatGuids.H264, w, h, fps);
                outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)Math.Clamp(w * h * fps * s.Quality, 1_000_000, 60_000_000));
                video = writer.AddStream(outType);
            }
            {
                // The input is NV12 at the same size, the format Nv12Sample produces; the writer
                // places the encoder between input and output.
                using var inType = VideoType(VideoFormatGuids.NV12, w, h, fps);
                writer.SetInputMediaType(video, inType, null);
            }
            int audio = -1;
            if (music != null)
            {
                // AAC at 24,000 bytes per second (192 kbit/s) fed from 48 kHz 16-bit stereo PCM; a
                // block alignment of 4 is one stereo frame.
                using var outType = AudioType(AudioFormatGuids.Aac, 24_000);
                audio = writer.AddStream(outType);
                using var inType = AudioType(AudioFormatGuids.Pcm, 4 * AudioRate);
                inType.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u);
                writer.SetInputMediaType(audio, inType, null);
            }
            // Every stream must be added and given its input type before BeginWriting.
            writer.BeginWriting();

            // The bgra buffer is reused for every frame, which works because Nv12Sample copies it
            // into a new media buffer each time.
            var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            var bgra = new byte[w * h * 4];
            // Audio written so far, in 100 ns; each frame extends the music to that frame's end,
            // so audio never gets more than one frame ahead of the video.
            long written = 0;
            for (long f = 0; f < frames; f++)
            {
                ct.ThrowIfCancellationRequested();
                var visual = composer.Draw(f / (double)fps);
                target.Clear();
                target.Render(visual);
                target.CopyPixels(bgra, w * 4, 0);
                using (var sample = Nv12Sample(bgra, w, h))
                {
                    // Timestamps are computed from the frame index rather than summed, so rounding
                    // never accumulates: at 30 fps frame 1 starts at 333,333 and frame 2 at
                    // 666,666.
                    sample.SampleTime = f * Second / fps;
                    sample.SampleDuration = Second / fps;
                    writer.WriteSample(video, sample);
                }
                // The music is fed up to the end of this frame; WriteSilence reads the track's own
                // sound when a track is given.
                if (audio >= 0) WriteSilence(writer, audio, ref written, (f + 1) * Second / fps, music);
                if (f % 10 == 0 && progress != null) progress.Report(f / (double)frames);
            }
            // Completes the MP4; an exception before this point sends control to the catch, which
            // deletes the unfinished file.
            writer.Finalize();
            progress?.Report(1);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Decodes frames in [start, end) at up to fps per second, scaled to width with the shown
    /// aspect, and hands each to got as top-down BGRA along with its offset from start. One decoded
    /// frame is passed several times, as the same array, when the step is shorter than its
    /// duration. Returns the number of callbacks, or 0 when the file has no video.
    /// </summary>
    public static int Frames(string path, TimeSpan start, TimeSpan end, double fps, int width, Action<TimeSpan, byte[], int, int> got,
        CancellationToken ct)
    {
        Startup();
        using var attrs = MediaFactory.MFCreateAttributes(1);
        // Advanced video processing lets the reader itself convert and scale to the RGB32 size
        // asked for below.
        attrs.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);
        int videoI = StreamIndexes(reader).video;
        if (videoI < 0) return 0;
        // Asking for RGB32 straight: the source reader's video processing does
        // the conversion and the scaling.
        reader.SetStreamSelection(unchecked(SourceReaderIndex.AllStreams), false);
        // Only the video stream stays selected, so audio is never decoded.
        reader.SetStreamSelection(videoI, true);
        int w, h;
        using (var native = reader.GetNativeMediaType(videoI, 0))
        {
            // Height follows the shown aspect: width 320 of a 1920x1080 source rotated 90 degrees
            // gives dw = 1080, dh = 1920 and h = round(320 * 1920 / 1080) = 569, made even to 568.
            // Width is at least 16.
            var (dw, dh) = ShownSize(native);
            w = Math.Max(16, width & ~1);
            h = Math.Max(2, (int)Math.Round(w * (double)dh / Math.Max(1u, dw)) & ~1);
            using var want = MediaFactory.MFCreateMediaType();
            want.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            want.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            MediaFactory.MFSetAttributeSize(want, MediaTypeAttributeKeys.FrameSize, (uint)w, (uint)h);
            reader.SetCurrentMediaType(videoI, want);
        }
        // A negative default stride means bottom-up rows; those are flipped
        // while copying.
        bool flip = false;
        using (var cur = reader.GetCurrentMediaType(videoI))
            if (cur.GetUInt32(MediaTypeAttributeKeys.DefaultStride, out uint st).Success)
                flip = (int)st < 0;
        // A seek can land on an earlier key frame; samples ending before at are skipped below.
        reader.SetCurrentPosition(start.Ticks);
        // Time between callbacks, with fps clamped to 1..60: fps 4 gives 2,500,000, one frame
        // every quarter second.
        long step = (long)(Second / Math.Clamp(fps, 1, 60));
        long at = start.Ticks;
        int yielded = 0;
        while (at < end.Ticks)
        {
            ct.ThrowIfCancellationRequested();
            using var sample = reader.ReadSample(videoI, SourceReaderControlFlag.None, out _, out var flags, out var stamp);
            if ((flags & SourceReaderFlag.EndOfStream) != 0) break;
            if (sample == null) continue;
            // A sample with no duration counts as 1/30 s, so the window test below still has an
            // end to compare against.
            long dur = sample.SampleDuration > 0 ? sample.SampleDuration : Second / 30;
            if (stamp + dur <= at) continue;   // sample before our window (our step < its duration)
            using var buf = sample.ConvertToContiguousBuffer();
            buf.Lock(out nint p, out _, out int len);
            try
            {
                int stride = w * 4;
                // A buffer smaller than the requested frame ends the whole read instead of copying
                // past its end.
                if (len < stride * h) break;
                var pixels = new byte[stride * h];
                for (int r = 0; r < h; r++)
                    Marshal.Copy(p + (flip ? h - 1 - r : r) * stride, pixels, r * stride, stride);
                // Emits every step time inside this sample's span: a sample at 0 lasting 400,000
                // with a step of 100,000 yields 0, 100,000, 200,000 and 300,000, all with the same
                // pixels array.
                while (at < stamp + dur && at < end.Ticks)
                {
                    got(TimeSpan.FromTicks(at - start.Ticks), pixels, w, h);
                    yielded++;
                    at += step;
                }
            }
            finally { buf.Unlock(); }
        }
        return yielded;
    }

    /// <summary>
    /// Converts top-down BGRA into one NV12 media buffer: a W x H luma plane, then W x H/2 bytes of
    /// interleaved Cb and Cr, one pair per 2x2 block. W and H must be even, which every caller here
    /// ensures with &amp; ~1. Weights are fixed point over 256 with +128 for rounding; luma gets
    /// +16 and chroma is centred on 128 and clamped to 0..255.
    /// </summary>
    private static unsafe IMFSample Nv12Sample(byte[] bgra, int W, int H)
    {
        // For 1920x1080: 2,073,600 luma bytes plus 1,036,800 chroma bytes = 3,110,400.
        int total = W * H * 3 / 2;
        var buffer = MediaFactory.MFCreateMemoryBuffer(total);
        buffer.Lock(out nint bp, out _, out _);
        try
        {
            byte* d = (byte*)bp;
            // The managed array stays pinned for the whole parallel loop, so the pointer is valid
            // in every worker.
            fixed (byte* pinned = bgra)
            {
                byte* src = pinned;
                // One work item per row pair: its two Y rows and its one
                // interleaved CbCr row.
                System.Threading.Tasks.Parallel.For(0, H / 2, row2 =>
                {
                    // Each work item writes only its own two luma rows and its one chroma row, so
                    // the workers never touch the same bytes.
                    for (int rr = 0; rr < 2; rr++)
                    {
                        int row = row2 * 2 + rr;
                        // Source pixels are stored B, G, R, A, so sp[2] is red and sp[0] blue.
                        byte* sp = src + row * W * 4, dy = d + row * W;
                        for (int x = 0; x < W; x++, sp += 4)
                            dy[x] = (byte)(((47 * sp[2] + 157 * sp[1] + 16 * sp[0] + 128) >> 8) + 16);
                    }
                    // The chroma row for pair row2 starts at W*H + row2*W; each pixel pair of it
                    // holds Cb then Cr.
                    byte* dc = d + W * H + row2 * W;
                    // upper is the pair's upper source row and lower the lower one; each step moves
                    // 8 bytes, two pixels along both rows.
                    byte* upper = src + (row2 * 2) * W * 4, lower = upper + W * 4;
                    for (int cx = 0; cx < W; cx += 2, upper += 8, lower += 8)
                    {
                        // The 2x2 block's average colour.
                        int r = (upper[2] + upper[6] + lower[2] + lower[6]) >> 2;
                        int g = (upper[1] + upper[5] + lower[1] + lower[5]) >> 2;
                        int b = (upper[0] + upper[4] + lower[0] + lower[4]) >> 2;
                        dc[cx] = (byte)Math.Clamp(((-26 * r - 87 * g + 112 * b + 128) >> 8) + 128, 0, 255);
                        dc[cx + 1] = (byte)Math.Clamp(((112 * r - 102 * g - 10 * b + 128) >> 8) + 128, 0, 255);
                    }
                });
            }
        }
        finally { buffer.Unlock(); }
        // The length must be set to the written size, or the writer treats the buffer as empty.
        buffer.CurrentLength = total;
        var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // The sample holds its own reference to the buffer, so this handle can be released.
        buffer.Dispose();
        return sample;
    }

    /// <summary>
    /// Renders [0, at) to firstOut and then [at, end] to secondOut; a failure in the first render
    /// throws before the second begins.
    /// </summary>
    public static Task SplitAsync(string source, TimeSpan at, string firstOut, string secondOut,
        IProgress<double>? progress, CancellationToken ct)
        => Task.Run(() =>
        {
            // Each half counts as half of the progress whatever its length: 0.5 through the first
            // reports 0.25, and the second maps 0..1 onto 0.5..1.
            double total = 1, first = 0.5;
            Render(new[] { new EditSegment(source, TimeSpan.Zero, at) }, firstOut, f => progress?.Report(f * first), ct);
            Render(new[] { new EditSegment(source, at, null) }, secondOut, f => progress?.Report(first + f * (total - first)), ct);
        }, ct);

    /// <summary>Cuts one source at every listed instant: one output per gap between
    /// the sorted cuts, rendered one after another; a null output skips its piece.
    /// Progress is weighted by the source time each rendered piece covers.</summary>
    public static Task SplitAtAsync(string source, IReadOnlyList<TimeSpan> cuts, IReadOnlyList<string> outputs,
        IProgress<double>? progress, CancellationToken ct, EditOptions? options = null)
        => Task.Run(() =>
        {
            // The source's duration closes the last piece.
            var sourceLength = Probe(source).Duration;
            var bounds = new List<TimeSpan> { TimeSpan.Zero };
            // Sorted cuts form the bounds, and outputs[i] gets the piece between bounds i and i+1:
            // cuts at 5 s and 12 s of a 20 s source give 0-5, 5-12 and 12-20.
            bounds.AddRange(cuts.OrderBy(c => c));
            bounds.Add(sourceLength);
            // Only pieces that have an output count toward the total, which is at least 1 tick so
            // the division below never divides by zero.
            double total = Math.Max(1, Enumerable.Range(0, outputs.Count).Where(i => outputs[i] != null)
                .Sum(i => (double)(bounds[i + 1] - bounds[i]).Ticks));
            double done = 0;
            for (int i = 0; i < outputs.Count; i++)
            {
                var path = outputs[i];
                if (path == null) continue;
                var s = bounds[i];
                TimeSpan? e = i < outputs.Count - 1 ? bounds[i + 1] : null;   // last piece runs to the end
                // before holds done's value for this piece's progress closure. Skipping a 5 s
                // first piece and rendering 7 s and 8 s pieces gives a total of 15 s, and halfway
                // through the second piece reports 3.5 / 15 = 0.233.
                double piece = ((e ?? sourceLength) - s).Ticks, before = done;
                Render(new[] { new EditSegment(source, s, e) }, path,
                    f => progress?.Report((before + f * piece) / total), ct, options);
                done += piece;
            }
        }, ct);

    /// <summary>Evenly spaced thumbnails.</summary>
    public static void Thumbnails(string path, int count, int width, Action<int, TimeSpan, byte[], int, int> got, CancellationToken ct, bool exact = false)
        => Thumbnails(path, null, count, width, got, ct, exact);

    /// <summary>Thumbnails at the given instants.</summary>
    public static void Thumbnails(string path, IReadOnlyList<TimeSpan> times, int width, Action<int, TimeSpan, byte[], int, int> got, CancellationToken ct, bool exact)
        => Thumbnails(path, times, times.Count, width, got, ct, exact);

    /// <summary>Seeks to each instant and takes the first frame there; with
    /// <paramref name="exact"/>, frames well before the instant are skipped.</summary>
    private static void Thumbnails(string path, IReadOnlyList<TimeSpan>? times, int count, int width, Action<int, TimeSpan, byte[], int, int> got, CancellationToken ct, bool exact)
    {
        // One reader serves every thumbnail and seeks for each instant; frames come as top-down
        // RGB32 scaled to width with the shown aspect.
        Startup();
        using var attrs = MediaFactory.MFCreateAttributes(1);
        attrs.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);
        int videoI = StreamIndexes(reader).video;
        if (videoI < 0) return;
        long total = Duration(reader);
        reader.SetStreamSelection(unchecked(SourceReaderIndex.AllStreams), false);
        reader.SetStreamSelection(videoI, true);
        int w, h;
        using (var native = reader.GetNativeMediaType(videoI, 0))
        {
            var (dw, dh) = ShownSize(native);
            // w is width made even, while h uses the unrounded width.
            w = width & ~1;
            h = Math.Max(2, (int)Math.Round(width * (double)dh / Math.Max(1u, dw)) & ~1);
            using var want = MediaFactory.MFCreateMediaType();
            want.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            want.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            MediaFactory.MFSetAttributeSize(want, MediaTypeAttributeKeys.FrameSize, (uint)w, (uint)h);
            reader.SetCurrentMediaType(videoI, want);
        }
        bool flip = false;
        using (var cur = reader.GetCurrentMediaType(videoI))
            if (cur.GetUInt32(MediaTypeAttributeKeys.DefaultStride, out uint st).Success)
                flip = (int)st < 0;   // bottom-up, same as Frames
        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Even spacing puts each time at the middle of an equal slice: 4 thumbnails of an 8 s
            // file fall at 1, 3, 5 and 7 s. Given times are clamped into [0, total - 1 tick].
            long at = times is null ? (long)(total * (i + 0.5) / count) : Math.Clamp(times[i].Ticks, 0, Math.Max(0, total - 1));
            reader.SetCurrentPosition(at);
            // A seek usually lands on an earlier frame. Exact mode reads up to 600 samples to find
            // one no more than 200,000 ticks before at; otherwise the first readable sample of up
            // to 30 is used. Running out of reads, end of stream or a short buffer gives no
            // callback for that index.
            for (int tries = 0, budget = exact ? 600 : 30; tries < budget; tries++)
            {
                using var sample = reader.ReadSample(videoI, SourceReaderControlFlag.None, out _, out var flags, out var stamp);
                if ((flags & SourceReaderFlag.EndOfStream) != 0) break;
                if (sample == null || exact && stamp + 200_000 < at) continue;
                using var buf = sample.ConvertToContiguousBuffer();
                buf.Lock(out nint p, out _, out int len);
                try
                {
                    int stride = w * 4;
                    if (len < stride * h) break;
                    var pixels = new byte[stride * h];
                    for (int r = 0; r < h; r++)
                        Marshal.Copy(p + (flip ? h - 1 - r : r) * stride, pixels, r * stride, stride);
                    // The reported time is at in exact or evenly spaced mode; for given times
                    // without exact it is the earlier of the frame's stamp and the requested
                    // instant.
                    got(i, TimeSpan.FromTicks(exact || times == null ? at : Math.Min(stamp, at)), pixels, w, h);
                    break;
                }
                finally { buf.Unlock(); }
            }
        }
    }

    /// <summary>Joins whole sources one after another; the first one's frame size is
    /// the output's and the others are letterboxed into it.</summary>
    public static Task JoinAsync(IReadOnlyList<string> sources, string output,
        IProgress<double>? progress, CancellationToken ct, EditOptions? options = null)
        => Task.Run(() =>
        {
            // Each whole source becomes one segment, and the options may add transitions at the
            // joints.
            Render(sources.Select(s => new EditSegment(s, TimeSpan.Zero, null)).ToList(), output, f => progress?.Report(f), ct, options);
        }, ct);

    /// <summary>The rotation a video's format asks for, in degrees.</summary>
    private static int RotationOf(IMFMediaType type)
        => type.GetUInt32(MediaTypeAttributeKeys.VideoRotation, out uint r).Success ? (int)(r % 360) : 0;

    /// <summary>A format's size AS SHOWN — a portrait phone video stores 1920x1080
    /// with a 90 degree rotation.</summary>
    private static (uint w, uint h) ShownSize(IMFMediaType native)
    {
        // A stored 1920x1080 with rotation 90 or 270 is reported as 1080x1920; 0 or 180 keeps the
        // stored order.
        MediaFactory.MFGetAttributeSize(native, MediaTypeAttributeKeys.FrameSize, out uint nw, out uint nh);
        return RotationOf(native) % 180 != 0 ? (nh, nw) : (nw, nh);
    }

    /// <summary>
    /// Reads duration, size, frame rate, audio presence and rotation from the first video stream's
    /// native type without decoding. Width and Height are the stored size; ShownWidth and
    /// ShownHeight in Info swap them for rotated media. Throws when the file has no video stream.
    /// </summary>
    public static Info Probe(string path)
    {
        Startup();
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
        var (videoI, audioI) = StreamIndexes(reader);
        if (videoI < 0) throw new InvalidOperationException($"\"{Path.GetFileName(path)}\" has no video.");
        using var native = reader.GetNativeMediaType(videoI, 0);
        MediaFactory.MFGetAttributeSize(native, MediaTypeAttributeKeys.FrameSize, out uint w, out uint h);
        // 30 is used when the type has no frame rate or a zero part in its ratio.
        double fps = 30;
        if (MediaFactory.MFGetAttributeRatio(native, MediaTypeAttributeKeys.FrameRate, out uint num, out uint den).Success && num > 0 && den > 0)
            fps = num / (double)den;
        return new Info(TimeSpan.FromTicks(Duration(reader)), (int)w, (int)h, fps, audioI >= 0, RotationOf(native));
    }

    /// <summary>
    /// Lets other code start Media Foundation through the same once-per-process flag.
    /// </summary>
    internal static void EnsureStarted() => Startup();

    public static Task RenderAsync(string source, string output, Action<double> progress, CancellationToken ct,
        EditOptions options)
        => Task.Run(() =>
        {
            // Unlike the other wrappers, progress here is a plain callback and the options are
            // required.
            Render(new[] { new EditSegment(source, TimeSpan.Zero, null) }, output, progress, ct, options);
        }, ct);

    /// <summary>The file's duration as its media source reports it.</summary>
    public static TimeSpan SoundDuration(string path)
    {
        // Works for audio-only files too, since it never looks for a video stream.
        Startup();
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
        return TimeSpan.FromTicks(Duration(reader));
    }

    /// <summary>Renders a whole source again with the given options.</summary>
    public static Task ResoundAsync(string source, string output, IProgress<double>? progress, CancellationToken ct, EditOptions options)
        => Task.Run(() =>
            {
                Render(new[] { new EditSegment(source, TimeSpan.Zero, null) }, output, f => progress?.Report(f), ct, options);
            }, ct);

    /// <summary>Media Foundation is started once per process.</summary>
    private static void Startup()
    {
        if (_started) return;
        // CheckError throws when startup fails, which leaves _started false.
        MediaFactory.MFStartup(true).CheckError();
        _started = true;
    }

    /// <summary>
    /// The media source's duration attribute in 100 ns, read without decoding; Convert.ToInt64
    /// turns whatever integer value it holds into a long.
    /// </summary>
    private static long Duration(IMFSourceReader reader)
        => Convert.ToInt64(reader.GetPresentationAttribute(unchecked(SourceReaderIndex.MediaSource),
            PresentationDescriptionAttributeKeys.Duration).Value);

    /// <summary>The first video and first audio stream an IMFSourceReader has.</summary>
    private static (int video, int audio) StreamIndexes(IMFSourceReader reader)
    {
        // -1 means no stream of that kind; only the first video and the first audio stream are
        // kept.
        int video = -1, audio = -1;
        // Count-based: the enumeration ends at the first index that fails, and
        // 64 bounds it should a reader never fail.
        for (int i = 0; i < 64; i++)
        {
            IMFMediaType? type;
            try { type = reader.GetNativeMediaType(i, 0); }
            catch { break; }                      // past the last stream — the enumeration's normal end
            using (type)
            {
                var major = type.GetGUID(MediaTypeAttributeKeys.MajorType);
                if (major == MediaTypeGuids.Video && video < 0) video = i;
                else if (major == MediaTypeGuids.Audio && audio < 0) audio = i;
            }
        }
        return (video, audio);
    }

    /// <summary>Renders the segments one after another into one MP4, at the first
    /// segment's size (or the asked height); a failed render leaves no file.</summary>
    private static void Render(IReadOnlyList<EditSegment> segments, string output, Action<double> progress,
        CancellationToken ct, EditOptions? options = null)
    {
        Startup();
        // Segments are probed first, the output size and rate come from the first one or from the
        // options, and WriteSegment then decodes each piece in turn, placing its frames after the
        // previous piece on one output timeline. Null options mean EditOptions.Default.
        EditOptions o = options ?? EditOptions.Default;
        // Probing every source up front makes a missing or video-less file fail before the output
        // is touched.
        var infos = segments.Select(s => Probe(s.Path)).ToList();
        var first = infos[0];
        // Even size, scaled when Height is asked for.
        int W = Math.Max(64, first.Width & ~1), H = Math.Max(64, first.Height & ~1);
        if (o.Height > 0 && o.Height != H)
        {
            // For a 1920x1080 first segment and Height 720: W = round(1920 * 720 / 1080) = 1280
            // and H = 720.
            W = Math.Max(64, (int)Math.Round((double)W * o.Height / H) & ~1);
            H = Math.Max(64, o.Height & ~1);
        }
        // A positive Fps in the options wins, otherwise the first source's rate; it is rounded to
        // a whole number and kept within 1..120, so 29.97 becomes 30.
        int fps = (int)Math.Clamp(Math.Round(o.Fps > 0 ? o.Fps : first.Fps), 1, 120);

        // An audio stream is written when a replacement track is given, or when sound is on and
        // any source has audio; pieces without audio are filled with silence.
        bool audio = o.Track != null || (o.Sound && infos.Any(i => i.HasAudio));
        // Piece lengths in ticks: End, or the source's duration when End is null, minus Start,
        // never negative.
        var lengths = segments.Select((s, i) => Math.Max(0L, (s.End ?? infos[i].Duration).Ticks - s.Start.Ticks)).ToList();
        long total = Math.Max(1, lengths.Sum());
        // A transition lasts at most a third of the shortest piece; overlapping
        // transitions take D off the whole per joint.
        var tx = o.Transition != TransitionKind.None && segments.Count > 1
            ? new Transitions(o.Transition, TimeSpan.FromTicks(Math.Min(o.TransitionLength.Ticks, lengths.Min() / 3)), W, H) : null;
        if (tx is { Overlaps: true }) total = Math.Max(1, total - (segments.Count - 1) * tx.D);
        // Published for WriteSegment and WritePcm on this thread, and cleared in the finally.
        _tx = tx;

        if (File.Exists(output)) File.Delete(output);
        int audioOut = -1;

        using var attrs = MediaFactory.MFCreateAttributes(2);
        attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);
        attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
        // The writer is not in a using block; the finally disposes it before the delete so its
        // file handle is closed first.
        var writer = MediaFactory.MFCreateSinkWriterFromURL(output, null, attrs);

        bool complete = false;
        try
        {
            int video;
            {
                using var outType = VideoType(o.Hevc ? VideoFormatGuids.Hevc : VideoFormatGuids.H264, W, H, fps);
                // A rotation every piece shares is passed on to the output.
                if (infos.All(i => i.Rotation == first.Rotation) && first.Rotation != 0)
                    outType.Set(MediaTypeAttributeKeys.VideoRotation, (uint)first.Rotation);
                // HEVC gets 0.6 of the H.264 bitrate; both are clamped to 0.5 to 80 Mbit/s.
                outType.Set(MediaTypeAttributeKeys.AvgBitrate,
                    (uint)Math.Clamp(W * H * fps * o.Quality * (o.Hevc ? 0.6 : 1.0), 500_000, 80_000_000));
                // Adding the stream fails when no encoder exists for the type; only in the HEVC
                // case is that turned into a message asking for H.264.
                try { video = writer.AddStream(outType); }
                catch (Exception ex) when (o.Hevc)
                { throw new InvalidOperationException("This PC has no HEVC (H.265) encoder — choose H.264.", ex); }
            }
            {
                using var inType = VideoType(VideoFormatGuids.NV12, W, H, fps);
                writer.SetInputMediaType(video, inType, null);
            }

            if (audio)
            {
                using var outType = AudioType(AudioFormatGuids.Aac, 24_000);
                audioOut = writer.AddStream(outType);
                using var inType = AudioType(AudioFormatGuids.Pcm, 4 * AudioRate);   // 192 kB/s raw stereo
                inType.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u);
                writer.SetInputMediaType(audioOut, inType, null);
            }
            writer.BeginWriting();

            // videoEnd is where the next piece starts on the output timeline and audioEnd is where
            // audio writing stopped, both in 100 ns.
            long videoEnd = 0, audioEnd = 0;
            long done = 0;
            for (int k = 0; k < segments.Count; k++)
            {
                var segment = segments[k];
                long start = segment.Start.Ticks;
                long length = lengths[k];
                bool last = k == segments.Count - 1;
                // The first piece's head and the last piece's tail have no
                // neighbour, so no transition there.
                if (tx != null)
                {
                    if (tx.Overlaps)
                    {
                        // Overlapping: CaptureFrom is the output time D before this piece ends,
                        // and BlendFrom is this piece's start; long.MaxValue and -1 switch each
                        // side off for the last and first pieces.
                        tx.CaptureFrom = last ? long.MaxValue : videoEnd + length - tx.D;
                        tx.BlendFrom = k > 0 ? videoEnd : -1;
                    }
                    else
                    {
                        // Otherwise FadeOut covers this piece's last D/2 and FadeIn the next
                        // piece's first D/2, so the two halves together span D.
                        tx.FadeOutFrom = last ? long.MaxValue : videoEnd + length - tx.D / 2;
                        tx.FadeOutTo = last ? long.MaxValue : videoEnd + length;
                        tx.FadeInFrom = k > 0 ? videoEnd : -1;
                        tx.FadeInTo = k > 0 ? videoEnd + tx.D / 2 : -1;
                    }
                }
                // The callback gets the source time past start; clamping it to length keeps each
                // piece's progress inside its own share of the total.
                long pieceVideoEnd = WriteSegment(writer, video, audioOut, o.Track, segment.Path, start, length, videoEnd,
                    W, H, ref audioEnd,
                    rel => progress((done + Math.Clamp(rel, 0, length)) / (double)total), ct);
                // Never leave the audio stream shorter than the video.
                if (audioOut >= 0) WriteSilence(writer, audioOut, ref audioEnd, videoEnd + length, o.Track);
                if (tx != null && tx.Overlaps && !last)
                {
                    // With overlap the next piece starts D before this one's end: 10 s pieces with
                    // D = 1 s put the second at 9 s, and the progress total shrinks the same way.
                    videoEnd += length - tx.D;
                    audioEnd = videoEnd;              // the next piece's first frame opens the next window
                    done += length - tx.D;
                    tx.NextPiece();
                }
                else { videoEnd += length; done += length; }
                App.Log($"Edit: wrote {Path.GetFileName(segment.Path)} {segment.Start}..{segment.End?.ToString() ?? "end"} (last frame at {TimeSpan.FromTicks(pieceVideoEnd)})");
            }
            writer.Finalize();
            complete = true;
            progress(1);
        }
        finally
        {
            // _tx is cleared even on failure, so a later render on this thread starts with no
            // transition.
            _tx = null;
            writer.Dispose();
            // A partial output has no guaranteed end, so it is removed.
            if (!complete) { try { File.Delete(output); } catch { } }
        }
    }

    /// <summary>Frames inside [start, start+length) land at times starting at offset.</summary>
    private static long WriteSegment(IMFSinkWriter writer, int vOut, int aOut, IAudioTrack? track, string path, long start, long length,
        long offset, int W, int H, ref long audioEnd, Action<long> progress, CancellationToken ct)
    {
        // Decodes [start, start+length) of one source as NV12 letterboxed into W x H and writes
        // each frame at offset + (time - start). The source's own audio, trimmed to the same
        // window, is written unless a replacement track is given or the output has no audio
        // stream. Returns the output time of the last video frame written, or offset when none
        // was.
        using var attrs = MediaFactory.MFCreateAttributes(1);
        attrs.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);
        var (vIn, aIn) = StreamIndexes(reader);

        reader.SetStreamSelection(unchecked(SourceReaderIndex.AllStreams), false);
        reader.SetStreamSelection(vIn, true);
        using (var native = reader.GetNativeMediaType(vIn, 0))
        {
            MediaFactory.MFGetAttributeSize(native, MediaTypeAttributeKeys.FrameSize, out uint nw, out uint nh);
            // A 1280x720 source into 1920x1080 gets fit 1.5 and fills it; a 1440x1080 source gets
            // fit 1 and stays 1440x1080, centred later by Repack.
            double fit = Math.Min((double)W / nw, (double)H / nh);
            int w = Math.Min(W, (int)Math.Round(nw * fit) & ~1), h = Math.Min(H, (int)Math.Round(nh * fit) & ~1);
            using var want = MediaFactory.MFCreateMediaType();
            want.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            want.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            // Even w/h within W/H: the frame is letterboxed into the output,
            // which is what mixed-size segments need.
            MediaFactory.MFSetAttributeSize(want, MediaTypeAttributeKeys.FrameSize, (uint)w, (uint)h);
            reader.SetCurrentMediaType(vIn, want);
        }
        // The layout the reader actually delivers; read again whenever the
        // current media type changes.
        int frameW = 0, frameH = 0, stride = 0;
        // The stride falls back to the frame width when the type gives none, or one narrower than
        // the frame; only its size is kept, since rows are always copied in stored order.
        void ReadLayout()
        {
            using var cur = reader.GetCurrentMediaType(vIn);
            MediaFactory.MFGetAttributeSize(cur, MediaTypeAttributeKeys.FrameSize, out uint fw, out uint fh);
            frameW = Math.Min(W, (int)fw & ~1); frameH = Math.Min(H, (int)fh & ~1);
            stride = cur.GetUInt32(MediaTypeAttributeKeys.DefaultStride, out uint st).Success ? (int)Math.Abs((int)st) : (int)fw;
            if (stride < frameW) stride = (int)fw;
        }
        ReadLayout();

        // Own audio is decoded only when the source has it, the output has an audio stream and no
        // replacement track is given.
        bool wantAudio = aIn >= 0 && aOut >= 0 && track == null;
        if (wantAudio)
        {
            reader.SetStreamSelection(aIn, true);
            using var audioType = AudioType(AudioFormatGuids.Pcm, 4 * AudioRate);   // 192 kB/s raw stereo
            audioType.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u);
            reader.SetCurrentMediaType(aIn, audioType);
        }
        // No seek for a piece that starts at 0, so decoding begins at the file's first sample.
        if (start > 0) reader.SetCurrentPosition(start);

        long wantEnd = start + length;
        long videoEnd = offset;
        bool videoDone = false, audioDone = !wantAudio;
        // The loop ends once both streams are finished, by end of stream or by passing wantEnd;
        // when no audio is wanted, audioDone starts true.
        while (!(videoDone && audioDone))
        {
            ct.ThrowIfCancellationRequested();
            // Reads from whichever stream has a sample next; index says which.
            using var sample = reader.ReadSample(unchecked(SourceReaderIndex.AllStreams), SourceReaderControlFlag.None, out int index, out var flags, out long time);
            bool isVideo = index == vIn;
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                if (isVideo) videoDone = true; else audioDone = true;
                continue;
            }
            if ((flags & SourceReaderFlag.Error) != 0)
                throw new InvalidOperationException($"Couldn't read \"{Path.GetFileName(path)}\".");
            // Only the video layout is read again; the audio type is fixed PCM.
            if ((flags & SourceReaderFlag.CurrentMediaTypeChanged) != 0) { if (isVideo) ReadLayout(); }
            if (sample == null) continue;

            if (time >= wantEnd)
            {
                reader.SetStreamSelection(index, false);   // this piece is done — stop decoding the rest of the source
                if (isVideo) videoDone = true; else audioDone = true;
                continue;
            }
            long rel = time - start;
            if (isVideo)
            {
                // Frames before start, from a seek that landed on an earlier key frame, are
                // decoded but dropped.
                if (rel < 0) continue;
                long duration = sample.SampleDuration > 0 ? sample.SampleDuration : Second / 30;
                using var frame = Repack(sample, frameW, frameH, stride, W, H);
                frame.SampleTime = offset + rel;
                // The last frame is cut to end at wantEnd: a 333,333-tick frame at wantEnd -
                // 100,000 gets a duration of 100,000.
                frame.SampleDuration = Math.Min(duration, wantEnd - time);
                // When Video returns false the frame is not written here and videoEnd does not
                // advance.
                if (_tx == null || _tx.Video(frame, offset + rel))
                {
                    writer.WriteSample(vOut, frame);
                    videoEnd = offset + rel;
                }
                // With no source audio, the audio stream is padded from the track or with zeros up
                // to this frame's end, keeping it level with the video.
                if (!wantAudio && aOut >= 0) WriteSilence(writer, aOut, ref audioEnd, offset + rel + frame.SampleDuration, track);
                progress(rel);
            }
            else if (wantAudio)
                WriteAudio(writer, aOut, sample, offset + rel, offset + length, ref audioEnd);
        }
        return videoEnd;
    }

    /// <summary>Writes one decoded audio sample, trimmed to [.., limit) — whole
    /// blocks only, remembering exactly where writing ended so the next segment
    /// won't overlap it.</summary>
    private static void WriteAudio(IMFSinkWriter writer, int aOut, IMFSample sample, long at, long limit, ref long audioEnd)
    {
        // Writes the part of the sample between the last written frame and limit, after filling
        // any gap before it with zeros.
        using var buf = sample.ConvertToContiguousBuffer();
        buf.Lock(out nint p, out _, out int len);
        try
        {
            // 16-bit stereo: 4 bytes per frame.
            int frames = len / 4;                       // 16-bit stereo
            long f0 = TicksToFrames(at), f1 = f0 + frames;
            long expected = TicksToFrames(audioEnd);    // exact next frame index
            long limitFrame = TicksToFrames(limit);
            // A gap before this sample is filled with zeros first, so output timestamps stay
            // contiguous.
            if (f0 > expected) { WriteSilence(writer, aOut, ref audioEnd, at, null); expected = TicksToFrames(audioEnd); }
            // With f0 = 1000 and 1024 frames, already written up to 1010 and a limit of 1500: skip
            // 10 frames and write 490, from frame 1010 to 1500.
            long a = Math.Max(f0, expected), b = Math.Min(f1, limitFrame);
            if (b <= a) return;                          // entirely before we've written (clock rounding)
            int skip = (int)(a - f0);
            var data = new byte[(int)(b - a) * 4];
            Marshal.Copy(p + skip * 4, data, 0, data.Length);
            WritePcm(writer, aOut, data, a);
            // audioEnd lands exactly on a frame boundary, so the next call's expected index is b.
            audioEnd = FramesToTicks(b);
        }
        finally { buf.Unlock(); }
    }

    /// <summary>Fills the audio up to <paramref name="until"/> in whole blocks:
    /// zeros, or the track's own sound when one is given.</summary>
    private static void WriteSilence(IMFSinkWriter writer, int aOut, ref long audioEnd, long until, IAudioTrack? track = null)
    {
        // Frame indices from audioEnd to until; nothing is written when audioEnd is already there.
        long k = TicksToFrames(audioEnd), untilFrame = TicksToFrames(until);
        while (k < untilFrame)
        {
            // Zeros go in runs of up to one second; a track is read in 4800-frame (0.1 s) runs,
            // with k, the absolute output frame index, passed to Read.
            int run = (int)Math.Min(untilFrame - k, track is null ? AudioRate : 4800);
            var data = new byte[run * 4];
            if (track is not null)
            {
                var shorts = new short[run * 2];
                track.Read(k, shorts, run);
                Buffer.BlockCopy(shorts, 0, data, 0, data.Length);
            }
            WritePcm(writer, aOut, data, k);
            k += run;
        }
        // Max keeps audioEnd from moving backwards when until is earlier.
        audioEnd = Math.Max(audioEnd, FramesToTicks(untilFrame));
    }

    private static void WritePcm(IMFSinkWriter writer, int aOut, byte[] data, long startFrame)
    {
        // A running transition may change the block and say how much of it to keep.
        if (_tx != null)
        {
            // keep is in frames: 0 or less drops the block, and fewer than its length trims the
            // tail.
            int keep = _tx.Audio(data, startFrame);
            if (keep <= 0) return;
            if (keep < data.Length / 4) data = data[..(keep * 4)];
        }
        using var buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
        buffer.Lock(out nint p, out _, out _);
        Marshal.Copy(data, 0, p, data.Length);
        buffer.Unlock();
        // The length must match the data, or the writer treats the buffer as empty.
        buffer.CurrentLength = data.Length;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // Times come from the frame index, so consecutive blocks abut exactly: frame 16,000 starts
        // at 3,333,333.
        sample.SampleTime = FramesToTicks(startFrame);
        sample.SampleDuration = FramesToTicks(data.Length / 4);
        writer.WriteSample(aOut, sample);
    }

    /// <summary>
    /// TicksToFrames rounds and FramesToTicks truncates: 3,333,333 ticks become 16,000 frames, which
    /// map back to 3,333,333 ticks.
    /// </summary>
    private static long TicksToFrames(long t) => (long)Math.Round(t * (double)AudioRate / Second);
    private static long FramesToTicks(long f) => f * Second / AudioRate;

    /// <summary>Copies a decoded NV12 sample into our output dimensions: a
    /// full-size frame 1:1, a smaller one centred on black.</summary>
    private static unsafe IMFSample Repack(IMFSample sample, int fw, int fh, int stride, int W, int H)
    {
        // The output is a new W x H NV12 buffer; the source buffer is only read.
        using var buf = sample.ConvertToContiguousBuffer();
        int total = W * H * 3 / 2;
        var outBuf = MediaFactory.MFCreateMemoryBuffer(total);
        buf.Lock(out nint mem, out _, out int len);
        outBuf.Lock(out nint omem, out _, out _);
        try
        {
            byte* src = (byte*)mem, dst = (byte*)omem;
            // Decoders may pad rows below the frame: a 1080-row layout stored as 1088 rows has len
            // = stride * 1088 * 3/2, so srcH = 1088 and the chroma plane is found after all 1088
            // rows.
            int srcH = Math.Max(fh, len * 2 / 3 / stride);   // samples can be taller than the layout
            // If that taller height would need more bytes than the buffer holds, the layout height
            // is used instead.
            if (stride * srcH * 3 / 2 > len) srcH = fh;
            // Only a frame smaller than the output needs a border; Y 16 and CbCr 128 give the
            // black the summary names, and a full-size frame overwrites every byte.
            if (fw != W || fh != H)
            {
                new Span<byte>(dst, W * H).Fill(16); new Span<byte>(dst + W * H, W * H / 2).Fill(128);
            }
            // Centred on even offsets: a 1440-wide frame in 1920 gets x0 = 240.
            int x0 = (W - fw) / 2 & ~1, y0 = (H - fh) / 2 & ~1;
            for (int r = 0; r < fh; r++)
                Buffer.MemoryCopy(src + r * stride, dst + (y0 + r) * W + x0, fw, fw);
            byte* srcUv = src + stride * srcH;
            byte* dstUv = dst + W * H;
            // Chroma has half as many rows, each fw bytes of interleaved CbCr, placed from row
            // y0/2 of the output's chroma plane.
            for (int r = 0; r < fh / 2; r++)
                Buffer.MemoryCopy(srcUv + r * stride, dstUv + (y0 / 2 + r) * W + x0, fw, fw);
        }
        finally { outBuf.Unlock(); buf.Unlock(); }
        outBuf.CurrentLength = total;
        var s = MediaFactory.MFCreateSample();
        s.AddBuffer(outBuf);
        outBuf.Dispose();
        // Only the duration is carried over; the caller sets the time.
        s.SampleDuration = sample.SampleDuration;
        return s;
    }

    private static IMFMediaType VideoType(Guid subtype, int w, int h, int fps)
    {
        // The caller owns and disposes the type; it is progressive, with square pixels and a
        // whole-number frame rate fps/1.
        var t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        t.Set(MediaTypeAttributeKeys.Subtype, subtype);
        t.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        MediaFactory.MFSetAttributeSize(t, MediaTypeAttributeKeys.FrameSize, (uint)w, (uint)h);
        MediaFactory.MFSetAttributeRatio(t, MediaTypeAttributeKeys.FrameRate, (uint)fps, 1);
        MediaFactory.MFSetAttributeRatio(t, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1);
        return t;
    }

    private static IMFMediaType AudioType(Guid subtype, int bytesPerSecond)
    {
        // Always 48 kHz 16-bit stereo; only bytesPerSecond differs: 24,000 for AAC and 192,000 for
        // PCM.
        var t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        t.Set(MediaTypeAttributeKeys.Subtype, subtype);
        t.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
        t.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)AudioRate);
        t.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        t.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)bytesPerSecond);
        return t;
    }

    /// <summary>Renders an edited cut of one source, with its sound when the
    /// options ask for it; <paramref name="from"/>/<paramref name="to"/> limit the
    /// timeline range.</summary>
    internal static Task RenderEditedAsync(string source, VideoEdit edit, SoundSettings sound,
        string output, IProgress<double>? progress, CancellationToken ct, EditOptions options,
        double? from = null, double? to = null)
        => ImageTools.RunSta(() =>
        {
            RenderEdited(source, edit, sound, output, progress, ct, options, from, to);
            return true;
        });

    private static void RenderEdited(string source, VideoEdit edit, SoundSettings sound,
        string output, IProgress<double>? progress, CancellationToken ct, EditOptions o, double? from, double? to)
    {
        // For each output frame the timeline time maps through EditTime to a source time,
        // FrameReader returns the latest decoded frame at or before it, and FrameComposer draws it
        // into a W x H BGRA buffer with the timeline's fade, which Nv12Sample then converts for
        // the encoder.
        Startup();
        var info = Probe(source);
        // The range is kept in order and within the edit's timeline.
        var timing = new EditTime(edit);
        // from and to are seconds on the edit's timeline; end never comes before start, and an
        // empty range still gives one frame.
        double start = Math.Clamp(from ?? 0, 0, timing.Total);
        double end = Math.Clamp(to ?? timing.Total, start, timing.Total);
        using var reader = new FrameReader(source);
        // The edit's output size is based on the reader's shown size, so rotated sources are sized
        // upright.
        var (fitW, fitH) = edit.Size(reader.Width, reader.Height);
        // Even size (MF's conversion wants that), scaled when Height is asked for.
        int W = Math.Max(64, fitW & ~1), H = Math.Max(64, fitH & ~1);
        if (o.Height > 0 && o.Height != H)
        {
            W = Math.Max(64, (int)Math.Round((double)W * o.Height / H) & ~1);
            H = Math.Max(64, o.Height & ~1);
        }
        // Frames are read at most at the cut's own size.
        double scale = Math.Min(1.0, Math.Max((double)W / fitW, (double)H / fitH));
        reader.Begin(scale);
        double fps = Math.Clamp(o.Fps > 0 ? o.Fps : info.Fps, 1, 120);
        // At least one frame: 10 s at 29.97 gives 300.
        long frames = Math.Max(1, (long)Math.Round((end - start) * fps));
        IAudioTrack? project = o.Sound ? SoundSettings.Build(source, info.HasAudio, edit, timing, sound) : null;
        // Audio is written from output time 0, so the range's start is passed to LaterSound as 48
        // kHz frames: 2.5 s is 120,000.
        if (project is not null && start > 0) project = new LaterSound(project, (long)Math.Round(start * AudioRate));

        // The frame rate is set as fps * 1000 / 1000, so fractional rates survive: 29.97 becomes
        // 29970/1000, replacing the 30 given to VideoType.
        IMFMediaType Picture(Guid kind)
        {
            var t = VideoType(kind, W, H, 30);
            MediaFactory.MFSetAttributeRatio(t, MediaTypeAttributeKeys.FrameRate, (uint)Math.Round(fps * 1000), 1000);
            return t;
        }

        IMFSinkWriter? writer = null;
        bool complete = false;
        try
        {
            if (File.Exists(output)) File.Delete(output);
            using var attrs = MediaFactory.MFCreateAttributes(2);
            attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
            attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
            writer = MediaFactory.MFCreateSinkWriterFromURL(output, null, attrs);
            int video;
            {
                using var t = Picture(VideoFormatGuids.H264);
                t.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)Math.Clamp(W * H * fps * o.Quality, 500_000, 80_000_000));
                video = writer.AddStream(t);
            }
            { using var t = Picture(VideoFormatGuids.NV12); writer.SetInputMediaType(video, t, null); }
            int audio = -1;
            if (project is not null)
            {
                using (var t = AudioType(AudioFormatGuids.Aac, 24_000)) audio = writer.AddStream(t);
                using (var t = AudioType(AudioFormatGuids.Pcm, 192_000)) { t.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u); writer.SetInputMediaType(audio, t, null); }
            }
            writer.BeginWriting();

            // The composer is told the reader's decoded size and the output size.
            var composer = new FrameComposer(edit, reader.OutWidth, reader.OutHeight, W, H);
            var bgra = new byte[W * H * 4];
            long audioEnd = 0;
            for (long f = 0; f < frames; f++)
            {
                ct.ThrowIfCancellationRequested();
                double timeline = start + f / fps, srcT = timing.ToSource(timeline);
                composer.Compose(reader.At((long)(srcT * Second)), bgra, srcT, timing.Fade(timeline));
                // Times come from the frame index with fractional fps: at 29.97, frame 1 runs from
                // 333,667 to 667,334.
                long t0 = (long)(f * Second / fps), t1 = (long)((f + 1) * Second / fps);
                using var sample = Nv12Sample(bgra, W, H);
                sample.SampleTime = t0;
                sample.SampleDuration = t1 - t0;
                writer.WriteSample(video, sample);
                // Project audio is written up to each frame's end, so both streams stay level.
                if (audio >= 0) WriteSilence(writer, audio, ref audioEnd, t1, project);
                if (f % 5 == 0) progress?.Report(f / (double)frames);
            }
            writer.Finalize();
            complete = true;
            progress?.Report(1);
        }
        finally
        {
            // A partial output has no guaranteed end, so it is removed.
            writer?.Dispose();
            (project as IDisposable)?.Dispose();
            if (!complete) { try { File.Delete(output); } catch { } }
        }
    }

    /// <summary>Renders a project's timeline at a chosen height with its sound
    /// mixed under it; written under `.part` and moved into place only once
    /// complete.</summary>
    internal static Task RenderProjectAsync(Creator.Project project, string output, int height, double quality,
        IProgress<double>? progress, CancellationToken ct)
        => ImageTools.RunSta(() =>
        {
            RenderProject(project, output, height, quality, progress, ct);
            return true;
        });

    private static void RenderProject(Creator.Project p, string output, int height, double quality,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Each frame is composed from the project's tracks at its timeline time into a BGRA buffer
        // and encoded like the other renders; the output is written under .part and moved over the
        // target only after a successful Finalize.
        Startup();
        // Even dimensions, in the project's aspect.
        int H = Math.Max(64, height & ~1), W = Math.Max(64, (int)Math.Round((double)p.Width * H / p.Height) & ~1);
        double fps = Math.Clamp(p.Fps, 10, 60);
        double total = p.Length;
        // An empty timeline is rejected before any file is created.
        if (total <= 0) throw new InvalidOperationException("There's nothing on the timeline yet.");
        long frames = Math.Max(1, (long)Math.Round(total * fps));
        // An audio stream is added only when some unmuted track has an unmuted clip with sound.
        bool hasAudio = p.Tracks.Any(t => !t.Muted && t.Clips.Any(c => c.Sounds && !c.Muted));
        IMFMediaType Picture(Guid kind)
        { var t = VideoType(kind, W, H, 30); MediaFactory.MFSetAttributeRatio(t, MediaTypeAttributeKeys.FrameRate, (uint)Math.Round(fps * 1000), 1000); return t; }

        IMFSinkWriter? writer = null;
        var sound = hasAudio ? new Creator.ProjectSound(p, 0) : null;
        // The compositor is sized to the output and disposed when the method ends.
        using var compositor = new Creator.Compositor(W, H, false);
        bool ok = false;
        var part = output + ".part";
        try
        {
            if (File.Exists(part)) File.Delete(part);
            using var attrs = MediaFactory.MFCreateAttributes(2);
            attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
            attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
            writer = MediaFactory.MFCreateSinkWriterFromURL(part, null, attrs);
            int video;
            { using var o = Picture(VideoFormatGuids.H264); o.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)Math.Clamp(W * H * fps * quality, 500_000, 80_000_000));
                video = writer.AddStream(o); }
            { using var i = Picture(VideoFormatGuids.NV12); writer.SetInputMediaType(video, i, null); }
            int audio = -1;
            if (sound is not null)
            {
                using (var o = AudioType(AudioFormatGuids.Aac, 24_000)) audio = writer.AddStream(o);
                using (var i = AudioType(AudioFormatGuids.Pcm, 192_000)) { i.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u); writer.SetInputMediaType(audio, i, null); }
            }
            writer.BeginWriting();
            var bgra = new byte[W * H * 4];
            long audioEnd = 0;
            for (long f = 0; f < frames; f++)
            {
                ct.ThrowIfCancellationRequested();
                compositor.Compose(p, f / fps, bgra);
                long t0 = (long)(f * Second / fps), t1 = (long)((f + 1) * Second / fps);
                using var sample = Nv12Sample(bgra, W, H);
                sample.SampleTime = t0; sample.SampleDuration = t1 - t0;
                writer.WriteSample(video, sample);
                if (audio >= 0) WriteSilence(writer, audio, ref audioEnd, t1, sound);
                if (f % 5 == 0) progress?.Report(f / (double)frames);
            }
            writer.Finalize();
            // Disposing before the move closes the file, and setting null keeps the finally from
            // disposing it twice.
            writer.Dispose(); writer = null;
            File.Move(part, output, true);
            ok = true;
            progress?.Report(1);
        }
        finally
        {
            writer?.Dispose(); sound?.Dispose();
            // A failed or cancelled render leaves the existing output untouched and removes only
            // the .part file.
            if (!ok) { try { File.Delete(part); } catch { } }
        }
    }

    /// <summary>
    /// Stored size, frame rate, audio presence and rotation in degrees from 0 to 359, as Probe
    /// reads them.
    /// </summary>
    public sealed record Info(TimeSpan Duration, int Width, int Height, double Fps,
                               bool HasAudio, int Rotation = 0)
    {
        // Portrait media reports a landscape native size plus the rotation to
        // show it upright; these give the size as shown.
        public int ShownWidth => Rotation % 180 == 0 ? Width : Height;
        public int ShownHeight => Rotation % 180 == 0 ? Height : Width;
    }

    /// <summary>Reads a source's frames as BGRA at a chosen scale, for rendering
    /// edited cuts.</summary>
    internal sealed class FrameReader : IDisposable
    {
        /// <summary>
        /// One source reader per instance, with only the first video stream selected.
        /// </summary>
        private readonly IMFSourceReader _reader;
        private readonly int _stream;
        private bool _bottomUp;
        /// <summary>
        /// _now and _next are two frame buffers in decode order, with their times in _nowAt and
        /// _nextAt; At swaps them instead of copying pixels.
        /// </summary>
        private long _nowAt, _nextAt;
        private bool _hasNow, _hasNext;
        public int Width { get; }
        public int Height { get; }
        public int OutWidth { get; private set; }
        public int OutHeight { get; private set; }
        /// <summary>
        /// Opens the source and records its shown size; no frame is read until Begin has set the
        /// output format.
        /// </summary>
        public FrameReader(string path)
        {
            using var attrs = MediaFactory.MFCreateAttributes(1);
            attrs.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
            _reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);
            _stream = VideoEditor.StreamIndexes(_reader).video;
            if (_stream < 0) throw new InvalidOperationException("This file has no video.");
            _reader.SetStreamSelection(unchecked(SourceReaderIndex.AllStreams), false);
            _reader.SetStreamSelection(_stream, true);
            using var native = _reader.GetNativeMediaType(_stream, 0);
            var (w, h) = VideoEditor.ShownSize(native);
            Width = (int)w; Height = (int)h;   // display dimensions: they are the edit's basis too
        }

        /// <summary>Output frames: the source scaled by <paramref name="scale"/>,
        /// rounded even — MF's own conversion.</summary>
        public void Begin(double scale, long start = 0)
        {
            // A 1920x1080 source at scale 0.667 is read at 1280x720; sizes are even and at least
            // 16.
            OutWidth = Math.Max(16, (int)Math.Round(Width * scale) & ~1);
            OutHeight = Math.Max(16, (int)Math.Round(Height * scale) & ~1);
            using var want = MediaFactory.MFCreateMediaType();
            want.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            want.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);   // BGRA — no CPU conversion
            MediaFactory.MFSetAttributeSize(want, MediaTypeAttributeKeys.FrameSize, (uint)OutWidth, (uint)OutHeight);
            _reader.SetCurrentMediaType(_stream, want);
            using (var cur = _reader.GetCurrentMediaType(_stream))
                if (cur.GetUInt32(MediaTypeAttributeKeys.DefaultStride, out uint st).Success)
                    _bottomUp = (int)st < 0;
            // The buffers are allocated here, so Begin must be called before At.
            _now = new byte[OutWidth * OutHeight * 4];
            _next = new byte[OutWidth * OutHeight * 4];
            // Seeks when asked, then decodes the first two frames so At has a current and a next
            // frame from the start.
            if (start > 0) _reader.SetCurrentPosition(start);
            _hasNow = ReadInto(_now, out _nowAt);
            _hasNext = _hasNow && ReadInto(_next, out _nextAt);
        }

        /// <summary>The latest frame at or before <paramref name="t"/> (100 ns):
        /// far jumps seek, short steps forward decode on.</summary>
        private byte[] _now = Array.Empty<byte>(), _next = Array.Empty<byte>();
        /// <summary>
        /// Seeks when t is more than 0.5 s before the current frame or more than 2 s past the next
        /// one; otherwise it decodes forward, swapping buffers while the next frame is due no later
        /// than 1 ms (10,000 ticks) after t. The returned array is one of the two buffers and is
        /// overwritten by later calls. After end of stream the last frame keeps being returned.
        /// </summary>
        public byte[] At(long t)
        {
            // With frames at 0 and 333,333, a request for 10 s is past the next frame by more than
            // 2 s, so it seeks instead of decoding every frame in between.
            if (!_hasNow || t < _nowAt - 5_000_000 || _hasNext && t > _nextAt + 20_000_000)
            {
                _reader.SetCurrentPosition(Math.Max(0, t));
                _hasNow = ReadInto(_now, out _nowAt);
                _hasNext = _hasNow && ReadInto(_next, out _nextAt);
            }
            while (_hasNext && _nextAt <= t + 10_000)
            {
                (_now, _next) = (_next, _now);
                _nowAt = _nextAt;
                _hasNext = ReadInto(_next, out _nextAt);
            }
            return _now;
        }

        private bool ReadInto(byte[] px, out long at)
        {
            at = 0;
            // Up to 2000 reads; samples without data and buffers too short for a frame are
            // skipped, and the method returns false when reads run out or the stream ends.
            for (int tries = 0; tries < 2000; tries++)
            {
                using var sample = _reader.ReadSample(_stream, SourceReaderControlFlag.None, out _, out var flags, out long time);
                if ((flags & SourceReaderFlag.EndOfStream) != 0) return false;
                if ((flags & SourceReaderFlag.Error) != 0) throw new InvalidOperationException("Part of this video couldn't be read.");
                if (sample == null) continue;
                using var buf = sample.ConvertToContiguousBuffer();
                buf.Lock(out nint p, out _, out int len);
                try
                {
                    int stride = OutWidth * 4;
                    if (len < stride * OutHeight) continue;
                    // A top-down buffer is copied in one block.
                    if (!_bottomUp) Marshal.Copy(p, px, 0, stride * OutHeight);
                    // Bottom-up buffers (minus stride) are un-flipped row by row.
                    else for (int r = 0; r < OutHeight; r++) Marshal.Copy(p + (OutHeight - 1 - r) * stride, px, r * stride, stride);
                    at = time;
                    return true;
                }
                finally { buf.Unlock(); }
            }
            return false;
        }

        /// <summary>
        /// Only the reader holds unmanaged resources; the frame buffers are managed arrays.
        /// </summary>
        public void Dispose() => _reader.Dispose();
    }
}
