/*
 * The sound tracks renders read from: a track hands out 48 kHz 16-bit stereo frames counted on
 * the output's timeline. MusicTrack plays a file from its start, looping it and fading its end;
 * LaterSound moves a track along the timeline; TimeStretch plays a reader's sound at another
 * speed with its pitch kept, by laying overlapping windowed grains down at a steady pace while the
 * read point moves speed times as fast.
 */
namespace CalvaVex.Editing;

/// <summary>Sound for a render: 48 kHz stereo frames from output frame
/// <paramref name="startFrame"/> on.</summary>
public interface IAudioTrack
{
    /// <summary>Fills <paramref name="frames"/> interleaved stereo frames of
    /// <paramref name="stereo"/>.</summary>
    void Read(long startFrame, short[] stereo, int frames);
}

/// <summary>A sound file under a whole video: from its start, looped when shorter, at a set volume,
/// silent after <c>totalSeconds</c> and faded over its last seconds when asked.</summary>
public sealed class MusicTrack(string file, double volume, double totalSeconds, bool fadeOut) : IAudioTrack, IDisposable
{
    private const int Rate = 48_000;
    /// <summary>Seconds the fade-out lasts, or the whole track when it is shorter.</summary>
    private const double FadeSeconds = 3;
    private PcmReader? _reader;
    /// <summary>The frame a sequential read continues from; any other start reopens the file.</summary>
    private long _next = -1;

    public void Read(long startFrame, short[] stereo, int frames)
    {
        if (_reader is null || startFrame != _next)
        {
            _reader?.Dispose();
            // Past the file's end the loop goes on from where it has got to in the file.
            double at = startFrame / (double)Rate, length = VideoEditor.SoundDuration(file).TotalSeconds;
            _reader = new PcmReader(file, true, TimeSpan.FromSeconds(length > 0 ? at % length : at));
        }
        _next = startFrame + frames;
        _reader.Read(stereo, 0, frames);
        double fade = Math.Min(FadeSeconds, totalSeconds);
        for (int i = 0; i < frames; i++)
        {
            double t = (startFrame + i) / (double)Rate;
            double gain = t >= totalSeconds ? 0 : fadeOut ? volume * Math.Min(1, (totalSeconds - t) / fade) : volume;
            stereo[i * 2] = (short)Math.Clamp(stereo[i * 2] * gain, short.MinValue, short.MaxValue);
            stereo[i * 2 + 1] = (short)Math.Clamp(stereo[i * 2 + 1] * gain, short.MinValue, short.MaxValue);
        }
    }

    public void Dispose() => _reader?.Dispose();
}

/// <summary>A track read <paramref name="frameOffset"/> frames further on, so a render that starts
/// partway through hears the sound from there; a negative offset starts the track later, with
/// silence before it. Disposing it disposes the track.</summary>
public sealed class LaterSound(IAudioTrack track, long frameOffset) : IAudioTrack, IDisposable
{
    public void Read(long startFrame, short[] stereo, int frames)
    {
        long from = startFrame + frameOffset;
        // Frames before the track's own frame 0 are silent.
        int lead = (int)Math.Clamp(-from, 0, frames);
        if (lead == 0) { track.Read(from, stereo, frames); return; }
        Array.Clear(stereo, 0, lead * 2);
        if (lead == frames) return;
        var rest = new short[(frames - lead) * 2];
        track.Read(0, rest, frames - lead);
        Array.Copy(rest, 0, stereo, lead * 2, rest.Length);
    }

    public void Dispose() => (track as IDisposable)?.Dispose();
}

/// <summary>A reader's sound at <c>speed</c> times its pace with its pitch kept (overlap-add of
/// Hann-windowed grains at half overlap, which sum to a steady level).</summary>
public sealed class TimeStretch
{
    /// <summary>Grain length in frames (about 43 ms) and the output step, half a grain.</summary>
    private const int N = 2048, Hop = N / 2;
    private static readonly float[] Window = Enumerable.Range(0, N)
        .Select(i => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N))).ToArray();
    private readonly PcmReader _reader;
    /// <summary>How far the read point moves per grain: Hop × speed.</summary>
    private readonly int _step;
    /// <summary>The next grain's source frames; the first _held of them are already read.</summary>
    private readonly short[] _in = new short[N * 2];
    private int _held;
    private readonly float[] _sum = new float[N * 2];
    private readonly short[] _out = new short[Hop * 2];
    private int _outAt = Hop;

    public TimeStretch(PcmReader reader, double speed)
    {
        _reader = reader;
        _step = Math.Max(1, (int)Math.Round(Hop * speed));
    }

    /// <summary>Fills <paramref name="frames"/> stereo frames from frame <paramref name="offset"/>
    /// of <paramref name="buffer"/>.</summary>
    public int Read(short[] buffer, int offset, int frames)
    {
        for (int done = 0; done < frames;)
        {
            if (_outAt == Hop) NextGrain();
            int n = Math.Min(frames - done, Hop - _outAt);
            Array.Copy(_out, _outAt * 2, buffer, (offset + done) * 2, n * 2);
            _outAt += n;
            done += n;
        }
        return frames;
    }

    /// <summary>Adds one windowed grain to the sum, hands out the finished half and moves the read
    /// point on by _step.</summary>
    private void NextGrain()
    {
        _reader.Read(_in, _held, N - _held);
        for (int i = 0; i < N * 2; i++) _sum[i] += _in[i] * Window[i / 2];
        for (int i = 0; i < Hop * 2; i++) _out[i] = (short)Math.Clamp(_sum[i], short.MinValue, short.MaxValue);
        Array.Copy(_sum, Hop * 2, _sum, 0, (N - Hop) * 2);
        Array.Clear(_sum, (N - Hop) * 2, Hop * 2);
        if (_step < N)
        {
            Array.Copy(_in, _step * 2, _in, 0, (N - _step) * 2);
            _held = N - _step;
        }
        else
        {
            // Faster than double speed: the source between grains is read and skipped.
            if (_step > N) _reader.Read(new short[(_step - N) * 2], 0, _step - N);
            _held = 0;
        }
        _outAt = 0;
    }
}
