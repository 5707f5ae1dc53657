/*
 * The video tools' rules that need neither Media Foundation nor drawing: what a conversion does
 * with a probed file, the GIF files the writer makes, how an edit's cuts, speed parts and freezes
 * map the output's time to the source's, and where commentary lands in an edited video's sound.
 */
using CalvaVex.Editing;
using Xunit;

namespace CalvaVex.Tests;

public class VideoEditingTests
{
    static MediaInfo Probed(string video, int height, params (string Codec, int Channels)[] audio) =>
        new(TimeSpan.FromMinutes(2), "MKV", video, height * 16 / 9, height, 25,
            audio.Select((a, i) => new TrackInfo(i, a.Codec, a.Channels, 48000, "", "")).ToList(),
            [new TrackInfo(9, "subt", 0, 0, "en", "")]);

    [Fact]
    public void AnMkvThatMp4CanCarryIsRewrappedWithoutReEncoding()
    {
        var info = Probed("h264", 720, ("mp4a", 2));
        var r = Converter.Resolve(new ConvertSettings { Height = 1080 }, info);

        // Asking for more lines than the source has is no resize, and text can't go into an MP4.
        Assert.Equal((VideoChoice.Keep, AudioChoice.Keep, SubtitleChoice.Drop, 0), (r.Video, r.Audio, r.Subtitles, r.Height));
        Assert.Equal("video kept as is  ·  sound kept as is  ·  subtitles left out  →  MP4", Converter.Describe(new ConvertSettings(), info));
    }

    [Fact]
    public void WhatTheTargetCanNotCarryIsReEncoded()
    {
        var info = Probed("mpgv", 1080, ("dts", 6));
        var s = new ConvertSettings { Height = 720, Channels = 2 };

        Assert.Equal("MPEG-2 → H.264 at 720p  ·  DTS 5.1 → AAC stereo  ·  subtitles left out  →  MP4", Converter.Describe(s, info));
        // In an MKV the picture and sound could stay, but the smaller size still needs the renderer.
        var mkv = Converter.Resolve(s with { Format = OutFormat.Mkv, Channels = 0 }, info);
        Assert.Equal((VideoChoice.H264, AudioChoice.Keep, SubtitleChoice.Drop), (mkv.Video, mkv.Audio, mkv.Subtitles));
    }

    [Fact]
    public void SoundOnlyLeavesThePictureOutAndNamesTheFileForIt()
    {
        var info = Probed("hevc", 2160, ("mp4a", 2));
        var s = new ConvertSettings { AudioOnly = true, Subtitles = SubtitleChoice.Drop };

        Assert.Equal("sound kept as is  ·  subtitles left out  →  M4A", Converter.Describe(s, info));
    }

    /// <summary>The blocks of a GIF file in order: header fields, loop count, frames with their
    /// delays, each frame's pixels decoded through its own palette.</summary>
    sealed record Gif(string Signature, int Width, int Height, int? Loops, List<(int DelayCs, byte[] Rgb)> Frames, bool Trailer);

    static Gif Read(byte[] f)
    {
        int at = 13, w = f[6] | f[7] << 8, h = f[8] | f[9] << 8;
        int? loops = null;
        var frames = new List<(int, byte[])>();
        int delay = 0;
        byte[] SubBlocks()
        {
            var data = new List<byte>();
            for (int n; (n = f[at++]) > 0; at += n) data.AddRange(f.AsSpan(at, n).ToArray());
            return [.. data];
        }
        while (f[at] != 0x3B)
        {
            byte kind = f[at++];
            if (kind == 0x21)
            {
                byte label = f[at++];
                var data = SubBlocks();
                if (label == 0xF9) delay = data[1] | data[2] << 8;
                if (label == 0xFF && data.Length >= 14) loops = data[12] | data[13] << 8;
                continue;
            }
            Assert.Equal(0x2C, kind);
            int fw = f[at + 4] | f[at + 5] << 8, fh = f[at + 6] | f[at + 7] << 8, packed = f[at + 8];
            at += 9;
            var palette = f.AsSpan(at, 3 << ((packed & 7) + 1)).ToArray();
            at += palette.Length;
            int minSize = f[at++];
            var indices = Lzw(SubBlocks(), minSize, fw * fh);
            frames.Add((delay, indices.SelectMany(i => palette.AsSpan(i * 3, 3).ToArray()).ToArray()));
        }
        return new Gif(System.Text.Encoding.ASCII.GetString(f, 0, 6), w, h, loops, frames, at == f.Length - 1);
    }

    /// <summary>A plain GIF LZW decoder, written from the format's description.</summary>
    static byte[] Lzw(byte[] data, int minSize, int count)
    {
        int clear = 1 << minSize, end = clear + 1, size = minSize + 1, bit = 0;
        var table = new List<byte[]>();
        void Reset() { table = Enumerable.Range(0, end + 1).Select(i => new[] { (byte)i }).ToList(); size = minSize + 1; }
        Reset();
        var output = new List<byte>();
        byte[]? prev = null;
        while (bit + size <= data.Length * 8)
        {
            int code = 0;
            for (int i = 0; i < size; i++, bit++) code |= (data[bit >> 3] >> (bit & 7) & 1) << i;
            if (code == clear) { Reset(); prev = null; continue; }
            if (code == end) break;
            byte[] entry = code < table.Count ? table[code] : [.. prev!, prev![0]];
            output.AddRange(entry);
            if (prev != null && table.Count < 4096) table.Add([.. prev, entry[0]]);
            if (table.Count == 1 << size && size < 12) size++;
            prev = entry;
        }
        Assert.Equal(count, output.Count);
        return [.. output];
    }

    [Fact]
    public void TheGifWriterWritesEveryFrameWithItsDelayAndTheLoop()
    {
        // 64 × 48 frames: a colour ramp with more than 256 colours, so the palette and the growing
        // LZW codes are both put to work, then one flat colour.
        int w = 64, h = 48;
        var ramp = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++) (ramp[i * 4], ramp[i * 4 + 1], ramp[i * 4 + 2], ramp[i * 4 + 3]) = ((byte)(i % w * 4), (byte)(i / w * 5), (byte)(i % 7 * 30), 255);
        var flat = Enumerable.Range(0, w * h).SelectMany(_ => new byte[] { 200, 100, 50, 255 }).ToArray();
        string path = Path.Combine(TestRun.DataFolder, "ramp.gif");

        using (var gif = new GifWriter(path, w, h, loop: true))
        {
            gif.AddFrame(ramp, 66, dither: false);
            gif.AddFrame(flat, 66, dither: true);
        }
        var read = Read(File.ReadAllBytes(path));

        Assert.Equal(("GIF89a", 64, 48, 0, true), (read.Signature, read.Width, read.Height, read.Loops, read.Trailer));
        // 132 ms asked: 13 hundredths in all, not 7 and 7.
        Assert.Equal([7, 6], read.Frames.Select(f => f.DelayCs));
        Assert.Equal(13, read.Frames.Sum(f => f.DelayCs));
        // Every pixel comes back close to what was drawn (15-bit colour and 256 entries at most).
        for (int i = 0; i < w * h; i++)
            for (int c = 0; c < 3; c++)
                Assert.InRange(Math.Abs(read.Frames[0].Rgb[i * 3 + c] - ramp[i * 4 + 2 - c]), 0, 40);
        Assert.All(Enumerable.Range(0, w * h), i => Assert.Equal([50, 100, 200], read.Frames[1].Rgb[(i * 3)..(i * 3 + 3)].Select(b => (int)b)));
    }

    /// <summary>10 s with 2–4 cut, 6–8 at double speed and the frame at 1 s held for 1.5 s.</summary>
    static EditTime Timing() => new(new VideoEdit
    {
        Length = 10,
        Cuts = [new CutPart(2, 4)],
        Speeds = [new SpeedPart(6, 8, 2)],
        Freezes = [new FreezeFrame(1, 1.5)],
    });

    [Fact]
    public void CutsSpeedPartsAndFreezesMapOutputTimeToTheSourceAndBack()
    {
        var t = Timing();

        // 0–1 plays, 1–2.5 holds, 1–2 plays, 4–6 plays, 6–8 takes 1 s, 8–10 plays.
        Assert.Equal(8.5, t.Total, 6);
        Assert.Equal([0, 1, 1, 1.5, 4, 7, 10], new[] { 0, 1.2, 2.4, 3, 3.5, 6, 8.5 }.Select(x => Math.Round(t.ToSource(x), 6)));
        // A source second inside the cut goes to where the next kept part starts.
        Assert.Equal([3.5, 6, 7.5], new[] { 3, 7, 9 }.Select(x => Math.Round(t.ToOutput(x), 6)));
        Assert.True(t.IsCut(3) && !t.IsCut(4));
    }

    [Fact]
    public void CommentaryIsPlacedWhereItsMomentLandsAfterTheCutsAtItsVolume()
    {
        // Half a second of sound recorded at source 4 s, which plays at 3.5 s of the output.
        var take = new CommentaryTake(4, Enumerable.Repeat((short)1000, 48000).ToArray());
        var settings = new SoundSettings(true, 1, null, false, 0, 1, [take], 0.5f);
        using var track = (IDisposable)SoundSettings.Build("none.mp4", false, new VideoEdit(), Timing(), settings)!;

        // Read as a render of the range from 3 s does: LaterSound moves it on by 3 s.
        var buffer = new short[48000 * 2];
        new LaterSound((IAudioTrack)track, 3 * 48000).Read(0, buffer, 48000);

        Assert.All(buffer[..48000], s => Assert.Equal(0, s));
        Assert.All(buffer[48000..], s => Assert.Equal(500, s));
    }
}
