/*
 * The base of every sound a recording mixes. A capture thread feeds Push with packets in whatever
 * format its device gives; Push turns them into stereo float at the mix rate, resampling linearly
 * from the rate set by Configure, notes the peak and queues the result, dropping the oldest sound
 * past a one-second cap. The recorder thread drains the queue through MixInto, which adds what is
 * queued, leaves an underrun silent and, while muted, drains without adding. One lock guards the
 * queue and the peak, so feeding, draining, clearing and level reads may come from any thread.
 */
using System;
using NAudio.Dmo;
using NAudio.Wave;

namespace CalvaVex.Recording;

/// <summary>One sound going into a recording, queued as 48 kHz stereo float
/// between the capture thread that pushes it and the mixer that drains it.</summary>
internal abstract class AudioSource : IDisposable
{
    /// <summary>The mix rate every source is converted to.</summary>
    protected const int Rate = AudioMixer.Rate;
    /// <summary>At most one second is kept queued; older sound is dropped first.</summary>
    private const int MaxFrames = Rate;

    private readonly object _lock = new();
    /// <summary>A ring of interleaved left/right samples; head and count are in samples.</summary>
    private readonly float[] _queue = new float[MaxFrames * 2];
    private int _head, _count;
    private float _peak;

    // The resampler's state, touched only by the one thread that pushes.
    private int _inputRate = Rate;
    /// <summary>Where the next output frame falls, in input frames: 0 is the previous packet's
    /// last frame, 1 this packet's first.</summary>
    private double _pos = 1;
    private float _prevL, _prevR;
    private float[] _in = [], _out = [];

    /// <summary>What the source is called, e.g. "This app" or "Microphone".</summary>
    public string Name { get; protected set; } = "";

    /// <summary>A microphone rather than an output (sound played by the PC).</summary>
    public virtual bool IsMicrophone => false;

    /// <summary>Left out of the mix: what arrives is still drained, but adds nothing.</summary>
    public volatile bool Muted;

    /// <summary>Sets the sample rate the following packets arrive at, and starts the resampling
    /// afresh.</summary>
    protected void Configure(int inputRate)
    {
        _inputRate = inputRate > 0 ? inputRate : Rate;
        _pos = 1;
        _prevL = _prevR = 0;
    }

    /// <summary>Queues one packet: float or PCM (8, 16, 24 or 32-bit) with any number of
    /// channels, of which the first two become left and right (mono goes to both). A packet
    /// flagged <paramref name="silent"/> is queued as zeros of the same length.</summary>
    protected void Push(ReadOnlySpan<byte> data, WaveFormat format, bool silent)
    {
        int channels = Math.Max(1, format.Channels), size = format.BitsPerSample / 8;
        if (size == 0) return;
        int frames = data.Length / (size * channels);
        if (frames == 0) return;
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || format is WaveFormatExtensible x && x.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        if (_in.Length < frames * 2) _in = new float[frames * 2];
        for (int f = 0; f < frames; f++)
        {
            int at = f * channels * size;
            float l = silent ? 0 : Sample(data, at, size, isFloat);
            _in[2 * f] = l;
            _in[2 * f + 1] = silent || channels == 1 ? l : Sample(data, at + size, size, isFloat);
        }

        // Linear interpolation between neighbouring input frames; at the same rate each output
        // frame is an input frame, one frame behind. E.g. 24 kHz in gives two frames out per frame
        // in, the second halfway to the next.
        double step = (double)_inputRate / Rate;
        int most = (int)(frames / step) + 2, n = 0;
        if (_out.Length < most * 2) _out = new float[most * 2];
        for (; _pos < frames; _pos += step, n++)
        {
            int i = (int)_pos;
            float t = (float)(_pos - i);
            float al = i == 0 ? _prevL : _in[2 * i - 2], ar = i == 0 ? _prevR : _in[2 * i - 1];
            _out[2 * n] = al + (_in[2 * i] - al) * t;
            _out[2 * n + 1] = ar + (_in[2 * i + 1] - ar) * t;
        }
        _pos -= frames;
        _prevL = _in[2 * frames - 2];
        _prevR = _in[2 * frames - 1];

        float peak = 0;
        for (int i = 0; i < n * 2; i++) peak = Math.Max(peak, Math.Abs(_out[i]));
        lock (_lock)
        {
            _peak = Math.Max(_peak, peak);
            for (int i = 0; i < n * 2; i++)
            {
                // Full: the oldest sample goes, so the queue keeps the latest second.
                if (_count == _queue.Length) { _head = (_head + 1) % _queue.Length; _count--; }
                _queue[(_head + _count) % _queue.Length] = _out[i];
                _count++;
            }
        }
    }

    /// <summary>One sample as -1…1.</summary>
    private static float Sample(ReadOnlySpan<byte> d, int at, int size, bool isFloat) => size switch
    {
        4 when isFloat => BitConverter.ToSingle(d.Slice(at, 4)),
        4 => BitConverter.ToInt32(d.Slice(at, 4)) / 2147483648f,
        3 => ((d[at] << 8) | (d[at + 1] << 16) | (d[at + 2] << 24)) / 2147483648f,
        2 => BitConverter.ToInt16(d.Slice(at, 2)) / 32768f,
        1 => (d[at] - 128) / 128f,
        _ => 0
    };

    /// <summary>Adds up to <paramref name="frames"/> queued frames into the interleaved stereo
    /// <paramref name="mix"/>; frames not yet arrived add nothing (silence). Muted, the frames are
    /// taken and dropped.</summary>
    public void MixInto(float[] mix, int frames)
    {
        lock (_lock)
        {
            int n = Math.Min(frames * 2, _count);
            if (!Muted)
                for (int i = 0; i < n; i++) mix[i] += _queue[(_head + i) % _queue.Length];
            _head = (_head + n) % _queue.Length;
            _count -= n;
        }
    }

    /// <summary>Drops whatever is queued.</summary>
    public void Clear()
    {
        lock (_lock) { _head = _count = 0; }
    }

    /// <summary>The loudest sample (0…1) pushed since the last call.</summary>
    public float TakePeak()
    {
        lock (_lock)
        {
            float p = _peak;
            _peak = 0;
            return p;
        }
    }

    /// <summary>Starts the capture that feeds <see cref="Push"/>.</summary>
    public virtual void Start() { }

    public virtual void Dispose() { }
}
