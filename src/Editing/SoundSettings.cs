/*
 * What the sound page asks for, as one snapshot, and the track that makes it. Build mixes three
 * parts on the output's timeline: the video's own sound, played through EditTime so cut parts are
 * left out, frozen parts are silent and sped parts keep their pitch; the added sound file from
 * where it was placed, looped when asked; and the commentary takes at their places. Places are
 * chosen on the source's timeline and moved to the output's through EditTime.ToOutput.
 */
namespace CalvaVex.Editing;

/// <summary>One recorded commentary: where in the video it starts (seconds) and its 48 kHz
/// interleaved stereo samples.</summary>
public sealed record CommentaryTake(double Start, short[] Stereo)
{
    /// <summary>Seconds of sound: two samples a frame, 48,000 frames a second.</summary>
    public double Length => Stereo.Length / 96_000.0;
    public double End => Start + Length;
}

/// <summary>The sound choices of the edit window: the video's own sound, an added file and the
/// commentary, each with its volume (1 is as recorded).</summary>
public sealed record SoundSettings(bool KeepOriginal, float OriginalVolume, string? File, bool Loop, double FileStart,
    float FileVolume, IReadOnlyList<CommentaryTake> Takes, float CommentaryVolume)
{
    private const int Rate = 48_000;

    /// <summary>True when the sound is left as it is.</summary>
    public bool IsPlain => KeepOriginal && Math.Abs(OriginalVolume - 1) < 0.001 && File is null && Takes.Count == 0;

    /// <summary>The changes in a few words each, for the edit summary.</summary>
    public IEnumerable<string> Describe()
    {
        if (!KeepOriginal) yield return "Own sound removed";
        else if (Math.Abs(OriginalVolume - 1) >= 0.001) yield return $"Own sound at {OriginalVolume * 100:F0}%";
        if (File is not null) yield return "Sound added: " + Path.GetFileName(File) + (Loop ? " (looped)" : "");
        if (Takes.Count > 0) yield return Takes.Count == 1 ? "1 commentary take" : $"{Takes.Count} commentary takes";
    }

    /// <summary>The edited video's sound as one track, or null when it has none. Null settings keep
    /// the video's own sound as it is. The track is IDisposable: it holds open readers.</summary>
    internal static IAudioTrack? Build(string source, bool hasAudio, VideoEdit edit, EditTime time, SoundSettings? s)
    {
        s ??= new SoundSettings(true, 1, null, false, 0, 1, [], 1);
        var original = hasAudio && s.KeepOriginal && s.OriginalVolume > 0 ? new Original(source, time, s.OriginalVolume) : null;
        IAudioTrack? file = null;
        if (s.File is { } path && System.IO.File.Exists(path) && s.FileVolume > 0)
        {
            double at = time.ToOutput(s.FileStart), left = time.Total - at;
            // Not looped, the file plays once: its track ends with it.
            if (!s.Loop) left = Math.Min(left, VideoEditor.SoundDuration(path).TotalSeconds);
            if (left > 0) file = new LaterSound(new MusicTrack(path, s.FileVolume, left, false), -(long)Math.Round(at * Rate));
        }
        var takes = s.Takes.Where(t => t.Stereo.Length > 0 && s.CommentaryVolume > 0)
            .Select(t => ((long)Math.Round(time.ToOutput(t.Start) * Rate), t.Stereo)).ToList();
        return original is null && file is null && takes.Count == 0 ? null : new Mix(original, file, takes, s.CommentaryVolume);
    }

    /// <summary>The parts summed and clipped to 16 bits.</summary>
    private sealed class Mix(IAudioTrack? original, IAudioTrack? file, List<(long At, short[] Stereo)> takes, float takeVolume)
        : IAudioTrack, IDisposable
    {
        private short[] _one = [];
        private int[] _sum = [];

        public void Read(long startFrame, short[] stereo, int frames)
        {
            if (_sum.Length < frames * 2) { _sum = new int[frames * 2]; _one = new short[frames * 2]; }
            Array.Clear(_sum, 0, frames * 2);
            foreach (var track in new[] { original, file })
            {
                if (track is null) continue;
                track.Read(startFrame, _one, frames);
                for (int i = 0; i < frames * 2; i++) _sum[i] += _one[i];
            }
            foreach (var (at, pcm) in takes)
            {
                long from = Math.Max(startFrame, at), to = Math.Min(startFrame + frames, at + pcm.Length / 2);
                for (long f = from; f < to; f++)
                {
                    _sum[(f - startFrame) * 2] += (int)(pcm[(f - at) * 2] * takeVolume);
                    _sum[(f - startFrame) * 2 + 1] += (int)(pcm[(f - at) * 2 + 1] * takeVolume);
                }
            }
            for (int i = 0; i < frames * 2; i++) stereo[i] = (short)Math.Clamp(_sum[i], short.MinValue, short.MaxValue);
        }

        public void Dispose()
        {
            (original as IDisposable)?.Dispose();
            (file as IDisposable)?.Dispose();
        }
    }

    /// <summary>The video's own sound along the edit: each output span plays its source span, a
    /// frozen one is silent, and one at another rate goes through TimeStretch.</summary>
    private sealed class Original(string source, EditTime time, float volume) : IAudioTrack, IDisposable
    {
        private PcmReader? _reader;
        private TimeStretch? _stretch;
        private EditTime.Span? _span;
        /// <summary>The output frame a sequential read continues from; anything else reopens.</summary>
        private long _next = -1;

        public void Read(long startFrame, short[] stereo, int frames)
        {
            for (int done = 0; done < frames;)
            {
                long f = startFrame + done;
                double t = f / (double)Rate;
                var span = time.Spans.FirstOrDefault(x => t < x.Out1);
                // Up to the span's end; past the last span everything is silent.
                int n = span is null ? frames - done : (int)Math.Clamp((long)Math.Ceiling(span.Out1 * Rate) - f, 1, frames - done);
                if (span is null || span.Frozen) Array.Clear(stereo, done * 2, n * 2);
                else
                {
                    if (!ReferenceEquals(span, _span) || f != _next) Open(span, t);
                    if (_stretch is not null) _stretch.Read(stereo, done, n);
                    else _reader!.Read(stereo, done, n);
                    for (int i = done * 2; i < (done + n) * 2; i++)
                        stereo[i] = (short)Math.Clamp(stereo[i] * volume, short.MinValue, short.MaxValue);
                }
                done += n;
                _next = startFrame + done;
            }
        }

        private void Open(EditTime.Span span, double t)
        {
            _reader?.Dispose();
            _span = span;
            _reader = new PcmReader(source, false, TimeSpan.FromSeconds(span.Src0 + (t - span.Out0) * span.Rate));
            _stretch = Math.Abs(span.Rate - 1) > 0.001 ? new TimeStretch(_reader, span.Rate) : null;
        }

        public void Dispose() => _reader?.Dispose();
    }
}
