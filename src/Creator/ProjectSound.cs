/*
 * Mixes the project's clips into one 48 kHz 16-bit stereo stream and plays it on the sound card.
 * The device pulls blocks through Wave.Read, which asks ProjectSound.Read for the next run of
 * frames counted from zero. ProjectSound shifts that run to timeline time, reads each overlapping
 * clip through its Voice, applies fades, levels and ducking, and sums the result into a clamped
 * mix. ProjectPlayer owns the device and the sound, and its Now gives playback time from the
 * device position, or from the wall clock when there is no device.
 */
using CalvaVex.Editing;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaVex.Creator;

// Mixes the project's clip audio for the preview. Each live clip keeps one
// reader positioned at playback, and the mixer reads a contiguous run from
// it. A jump reopens the reader at the new source position.
internal sealed class ProjectSound : IAudioTrack, IDisposable
{
    private const int Rate = 48000;
    /// <summary>
    /// Ducked clips sink to 0.3 of their level, and the gain moves by at most 1/(48000 × 0.35) per
    /// frame, so a full swing from 1 to 0.3 takes 11760 frames, about 0.245 seconds.
    /// </summary>
    private const double DuckTo = 0.3, DuckSeconds = 0.35;

    /// <summary>
    /// The set is fixed at construction, so clips added or unmuted later are not in it.
    /// </summary>
    private readonly List<(Clip Clip, Track Track)> _clips;
    /// <summary>
    /// Open readers keyed by clip id; an entry lives only while its clip overlaps the block being
    /// read.
    /// </summary>
    private readonly Dictionary<string, Voice> _voices = new();

    // Clips that are about to start are opened ahead, off the audio thread.
    private readonly Dictionary<string, Task<PcmReader>> _opening = new();
    private short[] _one = Array.Empty<short>();
    /// <summary>
    /// Int accumulator, so sums of several clips can pass the short range before the final clamp.
    /// </summary>
    private int[] _mix = Array.Empty<int>();
    /// <summary>
    /// Carried across calls, so the duck ramp continues smoothly from one block to the next.
    /// </summary>
    private double _duck = 1;
    private double _origin;

    public ProjectSound(Project project, double from)
    {
        _origin = from;
        _clips = project.Tracks.Where(t => !t.Muted)
            .SelectMany(t => t.Clips.Where(c => c.Sounds && !c.Muted && c.Volume > .001 && c.Path != null)
                .Select(c => (c, t))).ToList();
    }

    private double[] _duckAt = new double[1];

    /// <summary>
    /// Fills frames interleaved stereo samples, so stereo must hold at least frames × 2. For
    /// example, from = 2.0 and startFrame = 480 give a = 96000 + 480 = 96480 and b = 96960.
    /// </summary>
    public void Read(long startFrame, short[] stereo, int frames)
    {
        // startFrame counts from zero, playback time counts from the
        // constructor's `from`.
        long a = startFrame + (long)Math.Round(_origin * Rate);
        long b = a + frames;
        if (_mix.Length < frames * 2)
        {
            _mix = new int[frames * 2];
            _one = new short[frames * 2];
        }
        Array.Clear(_mix, 0, frames * 2);
        double ta = (double)a / Rate, tb = (double)b / Rate;

        var live = new HashSet<string>();
        // Ducking is on for the whole block when any clip not marked Duck overlaps it, even by one
        // frame.
        bool ducked = _clips.Any(x => !x.Clip.Duck && x.Clip.End > ta && x.Clip.Start < tb);
        if (_duckAt.Length < frames)
        {
            _duckAt = new double[frames];
        }
        double want = ducked ? DuckTo : 1;
        double step = 1.0 / (Rate * DuckSeconds);
        for (int i = 0; i < frames; i++)
        {
            _duck += Math.Clamp(want - _duck, -step, step);
            _duckAt[i] = _duck;
        }

        foreach (var (c, track) in _clips)
        {
            // A clip starting within the next 1.5 seconds is opened in the
            // background, so the audio thread does not stall on it later.
            if (c.Start > tb && c.Start < tb + 1.5 && !_voices.ContainsKey(c.Id) && !_opening.ContainsKey(c.Id))
            {
                string path = c.Path;
                double at = c.In;
                // A failed open yields null instead of a faulted task, and Fill then opens the
                // file itself.
                _opening[c.Id] = Task.Run(() => { try { return new PcmReader(path, false, TimeSpan.FromSeconds(at)); } catch { return null; } });
            }
            if (c.End <= ta || c.Start >= tb)
            {
                continue;
            }
            live.Add(c.Id);
            // Intersects the clip with the block in frames: with a = 96480 and b = 96960, a clip
            // starting at 2.0125 s that runs past the block gives from = 96600 and to = 96960, so
            // 360 frames are mixed from sample 240 of the block.
            long from = Math.Max(a, (long)Math.Round(c.Start * Rate));
            long to = Math.Min(b, (long)Math.Round(c.End * Rate));
            if (to <= from)
            {
                continue;
            }
            int count = (int)(to - from);
            if (!Fill(c, from, count))
            {
                continue;
            }
            double vol = c.Volume * track.Volume;
            for (int i = 0; i < count; i++)
            {
                double at = (from + i) / (double)Rate;
                double g = vol;
                // Fades are linear from the clip's edges, so with a 0.5 s fade-in a frame 0.25 s
                // after Start gets half the gain.
                if (c.SoundFadeIn > 0) g *= Math.Clamp((at - c.Start) / c.SoundFadeIn, 0, 1);
                if (c.SoundFadeOut > 0) g *= Math.Clamp((c.End - at) / c.SoundFadeOut, 0, 1);
                if (c.Duck) g *= _duckAt[(int)(from - a) + i];
                int p = (int)(from - a + i) * 2;
                _mix[p] += (int)(_one[i * 2] * g);
                _mix[p + 1] += (int)(_one[i * 2 + 1] * g);
            }
        }
        // Clamping instead of a plain cast keeps loud sums at full scale rather than wrapping to
        // the opposite sign.
        for (int i = 0; i < frames * 2; i++)
        {
            stereo[i] = (short)Math.Clamp(_mix[i], short.MinValue, short.MaxValue);
        }
        // Clips that missed this block lose their reader, so a clip that comes back after a gap is
        // reopened at its new source position.
        foreach (string k in _voices.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _voices[k].Dispose();
            _voices.Remove(k);
        }
    }

    /// <summary>
    /// Reads n frames of clip c into _one. It continues the existing reader when that reader
    /// already stands at frame a and reopens otherwise, and returns false when the clip gives no
    /// audio.
    /// </summary>
    private bool Fill(Clip c, long a, int n)
    {
        Array.Clear(_one, 0, n * 2);
        // Next differs from a after a seek or a gap, so the reader is then positioned afresh.
        if (!_voices.TryGetValue(c.Id, out var v) || v.Next != a)
        {
            v?.Dispose();
            _voices.Remove(c.Id);
            double at = c.SourceAt((double)a / Rate);
            PcmReader reader = null;
            // The background open targeted the clip's entry point, not the
            // playhead - use it only when they agree.
            if (_opening.Remove(c.Id, out var task))
            {
                if (Math.Abs(at - c.In) < .05)
                    // Blocks until the background open finishes if it is still running.
                    reader = task.GetAwaiter().GetResult();
                else task.ContinueWith(x => { if (x.IsCompletedSuccessfully) x.Result?.Dispose(); }, TaskScheduler.Default);
            }
            try { reader ??= new PcmReader(c.Path, false, TimeSpan.FromSeconds(Math.Max(0, at))); }
            catch { return false; }
            if (reader == null || !reader.HasAudio)
            {
                reader?.Dispose();
                return false;
            }
            v = new Voice { Reader = reader, Next = a };
            if (Math.Abs(c.Speed - 1) > .001)
            {
                v.Stretch = new TimeStretch(reader, c.Speed);
            }
            _voices[c.Id] = v;
        }
        var ts = v.Stretch;
        if (ts != null)
        {
            ts.Read(_one, 0, n);
        }
        else
        {
            v.Reader.Read(_one, 0, n);
        }
        // Records where the following block must start for this voice to be reused without
        // reopening.
        v.Next = a + n;
        return true;
    }

    public void Dispose()
    {
        foreach (var v in _voices.Values)
        {
            v.Dispose();
        }
        _voices.Clear();
        foreach (var task in _opening.Values)
        {
            // Pending opens cannot be cancelled, so each reader is disposed when its task
            // completes; a null result is skipped.
            task.ContinueWith(x => { if (x.IsCompletedSuccessfully) x.Result?.Dispose(); }, TaskScheduler.Default);
        }
        _opening.Clear();
    }

    private sealed class Voice : IDisposable
    {
        public required PcmReader Reader;
        public TimeStretch Stretch;
        public long Next;
        public void Dispose() => Reader.Dispose();
    }
}

// The Creator's transport: WasapiOut pulling from the project sound above.
internal sealed class ProjectPlayer : IDisposable
{
    private readonly double _from;
    private readonly ProjectSound _sound;
    private readonly WasapiOut _out;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    public ProjectPlayer(Project p, double from, double volume)
    {
        _from = from;
        _sound = new ProjectSound(p, from);
        try
        {
            _out = new WasapiOut(AudioClientShareMode.Shared, true, 120);
            _out.Init(new Wave(_sound));
            _out.Volume = (float)Math.Clamp(volume, 0, 1);
            _out.Play();
        }
        catch (Exception ex)
        {
            // Without a device, playback still runs and is timed by the stopwatch in Now.
            App.Log("Creator: no sound device: " + ex.Message);
            _out?.Dispose();
            _out = null;
        }
    }

    // Playback time follows the device's position when there is a device,
    // and the wall clock otherwise.
    public double Now
    {
        get
        {
            if (_out == null)
            {
                return _from + _clock.Elapsed.TotalSeconds;
            }
            try
            {
                // Bytes the device has played divided by bytes per second gives the seconds since
                // from.
                return _from + (double)_out.GetPosition() / _out.OutputWaveFormat.AverageBytesPerSecond;
            }
            catch
            {
                return _from + _clock.Elapsed.TotalSeconds;
            }
        }
    }

    private sealed class Wave : IWaveProvider
    {
        private readonly ProjectSound _sound;

        private long _frame;
        private short[] _pcm = Array.Empty<short>();

        public Wave(ProjectSound sound)
        {
            _sound = sound;
            WaveFormat = new WaveFormat(48000, 16, 2);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Four bytes per frame, two channels of 16 bits, so a count of 3840 asks for 960
            // frames.
            int frames = count / 4;
            if (_pcm.Length < frames * 2)
            {
                _pcm = new short[frames * 2];
            }
            try
            {
                _sound.Read(_frame, _pcm, frames);
            }
            catch (Exception e)
            {
                App.Log("Creator sound: " + e.Message);
                // A failing block is played as silence, and _frame still advances so the timeline
                // stays in step with the device.
                Array.Clear(_pcm, 0, frames * 2);
            }
            _frame += frames;
            Buffer.BlockCopy(_pcm, 0, buffer, offset, frames * 4);
            // Always reports a full block, so the output never sees the end of the stream.
            return frames * 4;
        }
    }

    public void Dispose()
    {
        try
        {
            // Any error from stopping is ignored, so the output and the sound are disposed
            // regardless.
            _out?.Stop();
        }
        catch
        {
        }
        _out?.Dispose();
        _sound.Dispose();
    }
}
