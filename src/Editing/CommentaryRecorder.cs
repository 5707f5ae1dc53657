/*
 * Records one commentary take from a microphone while the edit window plays the video. The
 * microphone is Recording's MicrophoneSource inside an AudioMixer of its own, pumped every 20 ms
 * on a worker by a stopwatch clock, so the take has exactly as many 48 kHz frames as time passed;
 * while the microphone is off the mixer gives silence and the take keeps its length. Finish
 * takes the last 50 ms the mixer holds back and hands the samples over.
 */
using System.Diagnostics;
using CalvaVex.Recording;

namespace CalvaVex.Editing;

/// <summary>Records the microphone into a <see cref="CommentaryTake"/> that starts at
/// <see cref="Start"/> seconds into the video.</summary>
internal sealed class CommentaryRecorder : IDisposable
{
    private readonly AudioMixer _mixer;
    private readonly List<short> _pcm = [];
    private readonly Stopwatch _clock = new();
    private CancellationTokenSource? _stop;
    private Task? _pump;

    /// <summary>Where in the video the take starts, in seconds.</summary>
    public double Start { get; }

    /// <summary>Opens the given microphone, or the default one when <paramref name="micId"/> is
    /// null; throws when there is none.</summary>
    public CommentaryRecorder(string? micId, double start)
    {
        Start = start;
        var id = micId ?? MicrophoneSource.DefaultId() ?? throw new InvalidOperationException("No microphone was found.");
        _mixer = new AudioMixer([new MicrophoneSource(id)]);
    }

    /// <summary>Starts the microphone and the clock.</summary>
    public void Begin()
    {
        _mixer.Start();
        // Unmuting is what opens the device.
        _mixer.MicrophoneMuted = false;
        _clock.Restart();
        _stop = new CancellationTokenSource();
        var ct = _stop.Token;
        _pump = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                Pump(_clock.Elapsed.Ticks);
                try { await Task.Delay(20, ct); } catch (OperationCanceledException) { }
            }
        });
    }

    private void Pump(long ticks)
    {
        lock (_pcm) _mixer.Pump(ticks, (pcm, frames, _) => _pcm.AddRange(new ArraySegment<short>(pcm, 0, frames * 2)));
    }

    /// <summary>The loudest the microphone has been since the last look, 0 to 1.</summary>
    public double Level => Math.Max(0, _mixer.TakeLevels().Mic);

    /// <summary>Off, the take goes on in silence.</summary>
    public bool MicOn
    {
        get => !_mixer.MicrophoneMuted;
        set => _mixer.MicrophoneMuted = !value;
    }

    /// <summary>Stops recording and returns everything recorded since Begin.</summary>
    public CommentaryTake Finish()
    {
        _stop?.Cancel();
        _pump?.Wait();
        // The mixer keeps 50 ms behind its clock; a clock 50 ms on takes those frames too.
        Pump(_clock.Elapsed.Ticks + TimeSpan.TicksPerMillisecond * 50);
        lock (_pcm) return new CommentaryTake(Start, _pcm.ToArray());
    }

    public void Dispose()
    {
        _stop?.Cancel();
        try { _pump?.Wait(); } catch { }
        _mixer.Dispose();
    }
}
