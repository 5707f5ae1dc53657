/*
 * Pulls audio from its sources on a caller-driven clock. Each Pump works out how many 48 kHz
 * frames the clock allows, has every source add its share into a float buffer, converts the sum to
 * 16-bit PCM, and passes it on with a timestamp. The mixer owns its sources, starting, clearing
 * and disposing them all together. It exposes mute and level state split between output sources
 * and microphones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaVex.Recording;

/// <summary>The recording's sound sources summed into one 48 kHz stereo 16-bit
/// track: the caller's clock drives <see cref="Pump"/>, which mixes whatever the
/// clock has earned, and <see cref="TakeLevels"/> reports the peaks.</summary>
sealed class AudioMixer(List<AudioSource> sources) : IDisposable
{
    /// <summary>Whether any OUTPUT (non-microphone) source is in the mix.</summary>
    public bool HasSound => sources.Any(s => !s.IsMicrophone);
    /// <summary>Whether every output source is muted; setting it mutes or unmutes
    /// them all.</summary>
    public bool SoundMuted { get => sources.Where(s => !s.IsMicrophone).All(s => s.Muted);
        // With no output sources the getter reads true, since All over an empty sequence is true,
        // and the setter changes nothing.
        set { foreach (var s in sources.Where(s => !s.IsMicrophone)) s.Muted = value; } }
    public bool HasMicrophone => sources.Any(s => s.IsMicrophone);
    /// <summary>Whether every microphone is muted; unmuting opens the device.</summary>
    public bool MicrophoneMuted { get => sources.Where(s => s.IsMicrophone).All(s => s.Muted);
        // Unmuting also calls Open on each microphone source; with no microphone the getter reads
        // true.
        set { foreach (var s in sources.OfType<MicrophoneSource>()) { s.Muted = value; if (!value) s.Open(); } } }
    /// <summary>
    /// Only the first microphone source backs the problem, waiting and opening properties.
    /// </summary>
    private MicrophoneSource? Microphone => sources.OfType<MicrophoneSource>().FirstOrDefault();
    /// <summary>Why the microphone isn't contributing, as its source reports it.
    /// Null when there is no microphone source.</summary>
    public string? MicrophoneProblem => Microphone?.Problem;
    /// <summary>Whether the microphone's device open is still pending.</summary>
    public bool MicrophoneWaiting => Microphone?.Waiting == true;
    /// <summary>The microphone's open task — RecordingAudio waits on it (bounded).
    /// Null when there is none.</summary>
    public Task? MicrophoneOpening => Microphone?.Opening;
    public const int Rate = 48000;
    /// <summary>How far the mix runs behind the clock (50 ms).</summary>
    private const long LatencyTicks = TimeSpan.TicksPerMillisecond * 50;
    /// <summary>
    /// Total frames already written; it sets both how many new frames the clock allows and the next
    /// timestamp.
    /// </summary>
    private long _framesOut;
    /// <summary>
    /// Reused interleaved stereo buffers that only grow, holding two samples per frame.
    /// </summary>
    private float[] _mix = [];
    private short[] _pcm = [];

    public void Start() { foreach (var s in sources) s.Start(); }

    /// <summary>Mixes everything the clock has earned since the last call, less the
    /// latency, once that is at least 10 ms, and hands it to <paramref name="write"/>
    /// as 16-bit stereo with its timestamp in ticks.</summary>
    public void Pump(long clockTicks, Action<short[], int, long> write)
    {
        // At clockTicks of 1 s (10,000,000 ticks), subtracting 50 ms leaves 9,500,000 ticks, which
        // is 45,600 frames; with 45,000 already written, wanted is 600. Until the clock passes 50
        // ms, Max clamps to zero, so wanted is zero or negative.
        int wanted = (int)(Math.Max(0, clockTicks - LatencyTicks) * Rate / TimeSpan.TicksPerSecond - _framesOut);
        // Below 480 frames (10 ms) the call returns and leaves the frames for a later call, so
        // chunks are never smaller than that.
        if (wanted < Rate / 100) return;
        if (_mix.Length < wanted * 2) { _mix = new float[wanted * 2]; _pcm = new short[wanted * 2]; }
        // Sources add into the buffer, so the previous call's contents must be zeroed first.
        Array.Clear(_mix, 0, wanted * 2);
        foreach (var s in sources) s.MixInto(_mix, wanted);
        for (int i = 0; i < wanted * 2; i++)
            _pcm[i] = (short)Math.Clamp((int)(_mix[i] * 32767f), -32768, 32767);
        // The timestamp is the first frame's position: 45,000 frames gives 9,375,000 ticks. _pcm
        // is reused by the next call and may be longer than wanted frames, so write must use only
        // the count given and be done with the array before Pump runs again.
        write(_pcm, wanted, _framesOut * TimeSpan.TicksPerSecond / Rate);
        _framesOut += wanted;
    }
    /// <summary>Drops whatever each source has queued.</summary>
    public void Discard() { foreach (var s in sources) s.Clear(); }

    /// <summary>Loudest peak since the last call over the output sources and over
    /// the microphone(s) — -1 where no such source is unmuted.</summary>
    public (float Sound, float Mic) TakeLevels()
    {
        float sound = -1, mic = -1;
        foreach (var s in sources)
        {
            float peak = s.TakePeak();
            // TakePeak runs before the mute check so muted sources still have their peak reset; a
            // level left at -1 means no unmuted source of that kind.
            if (s.Muted) continue;
            if (s.IsMicrophone) mic = Math.Max(mic, peak);
            else sound = Math.Max(sound, peak);
        }
        return (sound, mic);
    }
    public void Dispose() { foreach (var s in sources) s.Dispose(); }
}
