/*
 * Decodes the sound of any file Media Foundation reads into 48 kHz 16-bit stereo, through a source
 * reader whose own resampler does the conversion, the way VideoEditor reads a segment's audio.
 * Samples come out in order from the start point; what a decoded block holds beyond the frames
 * asked for waits in _left for the next Read. With loop on, the end of the sound goes back to its
 * start. ReadMono16k folds the same stream down for speech recognition.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace CalvaVex.Editing;

/// <summary>A file's first sound stream as 48 kHz 16-bit stereo, read forward from a chosen
/// start.</summary>
public sealed class PcmReader : IDisposable
{
    private const int Rate = 48_000;
    private readonly IMFSourceReader _reader;
    private readonly int _stream = -1;
    private readonly bool _loop;
    /// <summary>Decoded samples not yet handed out, from index _at on.</summary>
    private short[] _left = [];
    private int _at;
    /// <summary>Source time in 100 ns before which decoded sound is dropped, since a seek lands
    /// on an earlier block.</summary>
    private long _skipTo;
    private bool _ended;

    /// <summary>False when the file has no sound stream; Read then gives only silence.</summary>
    public bool HasAudio => _stream >= 0;

    /// <summary>Opens the file at <paramref name="start"/>; with <paramref name="loop"/> the
    /// sound starts over from its beginning whenever it ends.</summary>
    public PcmReader(string path, bool loop, TimeSpan? start = null)
    {
        VideoEditor.EnsureStarted();
        _loop = loop;
        _reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
        // The first audio stream; the enumeration ends at the first index that fails.
        for (int i = 0; i < 64 && _stream < 0; i++)
        {
            IMFMediaType? type;
            try { type = _reader.GetNativeMediaType(i, 0); }
            catch { break; }
            using (type)
                if (type.GetGUID(MediaTypeAttributeKeys.MajorType) == MediaTypeGuids.Audio) _stream = i;
        }
        if (_stream < 0) return;
        _reader.SetStreamSelection(unchecked(SourceReaderIndex.AllStreams), false);
        _reader.SetStreamSelection(_stream, true);
        using var want = MediaFactory.MFCreateMediaType();
        want.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        want.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
        want.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
        want.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)Rate);
        want.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        want.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u);
        want.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 4u * Rate);
        _reader.SetCurrentMediaType(_stream, want);
        if (start is { Ticks: > 0 } s)
        {
            _reader.SetCurrentPosition(s.Ticks);
            _skipTo = s.Ticks;
        }
    }

    /// <summary>Fills <paramref name="frames"/> stereo frames from frame <paramref name="offset"/>
    /// of <paramref name="buffer"/>, with zeros past the end of the sound. Returns the frames that
    /// held sound.</summary>
    public int Read(short[] buffer, int offset, int frames)
    {
        int done = 0;
        while (done < frames && HasAudio)
        {
            if (_at >= _left.Length && !Fill()) break;
            int n = Math.Min((frames - done) * 2, _left.Length - _at);
            Array.Copy(_left, _at, buffer, (offset + done) * 2, n);
            _at += n;
            done += n / 2;
        }
        Array.Clear(buffer, (offset + done) * 2, (frames - done) * 2);
        return done;
    }

    /// <summary>The next <paramref name="length"/> of sound as 16 kHz mono in -1..1, shorter at the
    /// end of the sound: each output sample averages three stereo frames.</summary>
    public float[] ReadMono16k(TimeSpan length)
    {
        int frames = (int)(length.TotalSeconds * Rate) / 3 * 3;
        var stereo = new short[frames * 2];
        int count = Read(stereo, 0, frames) / 3;
        var mono = new float[count];
        for (int i = 0; i < count; i++)
        {
            int sum = 0;
            for (int k = 0; k < 6; k++) sum += stereo[i * 6 + k];
            mono[i] = sum / (6 * 32768f);
        }
        return mono;
    }

    /// <summary>Decodes the next block into _left; false at the end of the sound.</summary>
    private bool Fill()
    {
        // Set once the loop has gone back to the start, so a sound with nothing in it can't loop
        // for ever.
        bool looped = false;
        while (!_ended)
        {
            using var sample = _reader.ReadSample(_stream, SourceReaderControlFlag.None, out _, out var flags, out long time);
            if ((flags & SourceReaderFlag.Error) != 0) throw new InvalidOperationException("The sound couldn't be read.");
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                if (!_loop || looped) { _ended = true; break; }
                looped = true;
                _skipTo = 0;
                _reader.SetCurrentPosition(0);
                continue;
            }
            if (sample == null) continue;
            using var buf = sample.ConvertToContiguousBuffer();
            buf.Lock(out nint p, out _, out int len);
            try
            {
                // 4 bytes a frame; the frames before _skipTo are left out.
                int skip = time < _skipTo ? (int)Math.Min(len / 4, (_skipTo - time) * Rate / 10_000_000) : 0;
                int count = len / 4 - skip;
                if (count <= 0) continue;
                _left = new short[count * 2];
                Marshal.Copy(p + skip * 4, _left, 0, count * 2);
                _at = 0;
                return true;
            }
            finally { buf.Unlock(); }
        }
        return false;
    }

    public void Dispose() => _reader.Dispose();
}
