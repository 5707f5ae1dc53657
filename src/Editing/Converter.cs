/*
 * Probes a media file through a single lazily created LibVLC instance and adjusts the requested
 * ConvertSettings to what the source allows. It turns the adjusted settings into a one-line
 * summary and runs the conversion. ProbeAsync produces the MediaInfo that Resolve, Describe and
 * ConvertAsync all take, and Describe and ConvertAsync each call Resolve themselves, so the
 * summary matches the work done. ConvertAsync either makes one VLC stream-output pass, or chains
 * an optional VLC pre-pass to MKV, the VideoEditor renderer and a VLC remux. It then re-probes the
 * result to confirm that picture and sound survived. While each VLC pass runs, the log handler
 * fills a per-player error list in a map guarded by _logLock, and the last entry becomes the
 * exception message.
 */
using System.IO;
using LibVLCSharp.Shared;

namespace CalvaVex.Editing;

public static class Converter
{
    /// <summary>
    /// Created on first read of Lib and reused by every probe and conversion afterwards.
    /// </summary>
    private static LibVLC? _lib;
    private static readonly object _logLock = new();
    /// <summary>
    /// Maps each running MediaPlayer to its own error list; VlcAsync adds its entry before playback
    /// starts and removes it in its finally block.
    /// </summary>
    private static readonly Dictionary<object, List<string>> _errors = new();

    /// <summary>
    /// Core.Initialize runs before the first LibVLC is constructed, and only once, because later
    /// reads return the cached instance.
    /// </summary>
    private static LibVLC Lib
    {
        get
        {
            if (_lib is not null) return _lib;
            Core.Initialize();
            _lib = new LibVLC("--quiet", "--no-osd", "--sout-mux-caching=1500");
            // keep VLC's real complaint (routed to whichever conversion is running) for the message box
            _lib.Log += (_, e) =>
            {
                // Messages below Error level are ignored.
                if (e.Level < LogLevel.Error) return;
                lock (_logLock)
                {
                    // Each error is appended to every list registered at that moment, and each
                    // list stops growing at 20 entries.
                    foreach (var list in _errors.Values)
                        if (list.Count < 20) list.Add(e.Module + ": " + e.Message);
                }
            };
            return _lib;
        }
    }

    /// <summary>
    /// Reads the four bytes low byte first and trims padding spaces, so bytes 'a','5','2',' ' give
    /// "a52".
    /// </summary>
    public static string Fourcc(uint f) =>
        new string(new[] { (char)(f & 0xFF), (char)((f >> 8) & 0xFF), (char)((f >> 16) & 0xFF), (char)(f >> 24) }).Trim();

    /// <summary>
    /// Matching ignores case and surrounding spaces; an unlisted code comes back upper-cased ("xyz"
    /// → "XYZ") and an empty one as "?".
    /// </summary>
    public static string CodecName(string c) => c.Trim().ToLowerInvariant() switch
    {
        "h264" or "avc1" => "H.264",
        "h265" or "hevc" => "HEVC",
        "mp4v" => "MPEG-4",
        "mpgv" or "mp2v" => "MPEG-2",
        "wvc1" or "wmv3" or "vc-1" => "VC-1/WMV",
        "vp80" => "VP8",
        "vp90" => "VP9",
        "av01" => "AV1",
        "div3" or "xvid" or "dx50" => "DivX/Xvid",
        "mjpg" => "MJPEG",
        "mp4a" => "AAC",
        "a52" => "Dolby Digital (AC3)",
        "eac3" => "Dolby Digital Plus",
        "dtsh" or "dts" => "DTS",
        "trhd" or "mlp" => "Dolby TrueHD",
        "opus" => "Opus",
        "vorb" => "Vorbis",
        "flac" => "FLAC",
        "mpga" or "mp3" => "MP3",
        "alac" => "ALAC",
        "s16l" or "lpcm" or "araw" => "PCM",
        "wma2" or "wmap" => "WMA",
        "subt" or "tx3g" => "Text",
        "ssa" => "SSA/ASS",
        "spu" => "DVD",
        "pgs" => "Blu-ray (PGS)",
        "" => "?",
        var x => x.ToUpperInvariant(),
    };

    /// <summary>
    /// Any count without a name falls through to the generic form, e.g. 3 → "3 ch".
    /// </summary>
    public static string ChannelName(int ch) => ch switch
    {
        1 => "mono",
        2 => "stereo",
        6 => "5.1",
        8 => "7.1",
        _ => $"{ch} ch",
    };

    /// <summary>
    /// Audio codec keys in the lowercase form Fourcc produces, compared without regard to case.
    /// </summary>
    internal static readonly HashSet<string> HardSound = new(StringComparer.OrdinalIgnoreCase)
        { "a52", "eac3", "dts", "dtsh", "mlp", "trhd", "opus", "vorb", "flac", "alac", "wma2", "wmap" };

    /// <summary>Video that a player GENERALLY handles — H.264 and the rest MediaElement does on a box with no extra codecs.</summary>
    internal static readonly HashSet<string> EasyVideo = new(StringComparer.OrdinalIgnoreCase)
        { "h264", "avc1", "hevc", "h265", "mp4v", "vp80", "vp90", "av01" };

    // the sets that decide whether the renderer can read the source directly
    private static readonly HashSet<string> WindowsSound = new(StringComparer.OrdinalIgnoreCase)
        { "mp4a", "mpga", "mp3", "araw", "s16l", "lpcm" };
    /// <summary>
    /// VlcAsync's callers use this set together with WindowsSound in ConvertAsync's direct-input
    /// check.
    /// </summary>
    private static readonly HashSet<string> WindowsVideo = new(StringComparer.OrdinalIgnoreCase)
        { "h264", "avc1", "hevc", "h265", "mp4v", "mpgv", "mp2v", "wmv3", "wvc1", "mjpg", "vp90" };

    /// <summary>VLC's analyser — same answer for every format it understands, and no FFmpeg process alongside it.</summary>
    public static async Task<MediaInfo> ProbeAsync(string path)
    {
        using var media = new Media(Lib, path, FromType.FromPath);
        // Parsing is local only with a 15-second timeout; failure, timeout or any other non-Done
        // status becomes an exception.
        if (await media.Parse(MediaParseOptions.ParseLocal, 15_000) != MediaParsedStatus.Done)
            throw new InvalidOperationException("Couldn't read this file.");
        string v = ""; int vw = 0, vh = 0; double fps = 0;
        var audio = new List<TrackInfo>();
        var subs = new List<TrackInfo>();
        foreach (var t in media.Tracks)
        {
            var codec = Fourcc(t.Codec);
            switch (t.TrackType)
            {
                // Only the first video track fills v, vw, vh and fps; any later video track hits
                // the next case and is skipped.
                case TrackType.Video when v.Length == 0:   // the first video track is the film
                    v = codec;
                    vw = (int)t.Data.Video.Width; vh = (int)t.Data.Video.Height;
                    // A rate of 30000/1001 gives about 29.97; a zero denominator yields 0 instead
                    // of dividing by zero.
                    fps = t.Data.Video.FrameRateDen > 0 ? (double)t.Data.Video.FrameRateNum / t.Data.Video.FrameRateDen : 0;
                    break;
                case TrackType.Video:
                    break;
                case TrackType.Audio:
                    // Every audio and text track is kept in source order.
                    audio.Add(new TrackInfo(t.Id, codec, (int)t.Data.Audio.Channels, (int)t.Data.Audio.Rate, t.Language ?? "", t.Description ?? ""));
                    break;
                case TrackType.Text:
                    subs.Add(new TrackInfo(t.Id, codec, 0, 0, t.Language ?? "", t.Description ?? ""));
                    break;
            }
        }
        // The container label is the upper-cased extension, so "clip.mkv" gives "MKV".
        return new MediaInfo(TimeSpan.FromMilliseconds(media.Duration), Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
                             v, vw, vh, fps, audio, subs);
    }

    /// <summary>Skip the steps that would only make the file a little bigger — including re-encoding what's already there.</summary>
    public static ConvertSettings Resolve(ConvertSettings s, MediaInfo info)
    {
        // ConvertSettings is changed only through with-expressions, so the caller's s is never
        // altered; e.g. asking for 1080 on a 720-line source resets Height to 0.
        var r = s;
        var vc = info.VideoCodec.ToLowerInvariant();
        // a "LOWER the resolution" step isn't one when the source is already that small
        if (r.Height > 0 && info.Height > 0 && r.Height >= info.Height) r = r with { Height = 0 };

        // video: keep it untouched when the result can carry it as it is — re-encoding it would only lose quality,
        // unless a resize/frame-rate step is asked for (that has to run the picture through the renderer either way)
        if (r.Video == VideoChoice.Keep && !r.AudioOnly
            && (((r.Format is OutFormat.Mp4 or OutFormat.Mov)
                 && vc is not ("h264" or "avc1" or "hevc" or "h265" or "mp4v" or "av01"))
                || r.Height > 0 || r.Fps > 0))
            r = r with { Video = VideoChoice.H264 };

        // audio: keep a track the result can play (AAC, MP3 or AC3 in an MP4-muxed result, anything elsewhere); re-encode everything else
        if (r.Audio == AudioChoice.Keep)
        {
            var a = info.MainAudio;
            if (a is not null)
            {
                // WebM targets are held to the same audio rule as MP4 and MOV.
                var mp4 = r.Format is OutFormat.Mp4 or OutFormat.Mov or OutFormat.Webm;
                bool sourceOk = mp4
                    ? a.Codec is "mp4a" or "mpga" or "a52" or "eac3"
                    : true;
                // A 6-channel source with Channels set to 2 fails the channel test and switches to
                // AAC, as does any Normalize request.
                if (!sourceOk || (r.Channels > 0 && a.Channels != r.Channels) || r.Normalize)
                    r = r with { Audio = AudioChoice.Aac };                     // values AAC can't take end up as the AAC defaults
            }
        }
        // Subtitles survive only when the target is MKV and the picture is not re-encoded to H.264
        // or HEVC.
        if (r.Subtitles == SubtitleChoice.Keep && (r.Format != OutFormat.Mkv || r.Video is VideoChoice.H264 or VideoChoice.H265))
            r = r with { Subtitles = SubtitleChoice.Drop };   // VLC has no subtitle filter to burn text, and text won't go in an MP4
        return r;
    }

    /// <summary>One line for the window and the alert: what the result has at the end.</summary>
    public static string Describe(ConvertSettings s, MediaInfo info)
    {
        // Describes the resolved settings, not the raw ones, so the line shows every step Resolve
        // has skipped or forced.
        var r = Resolve(s, info);
        var parts = new List<string>();
        if (!r.AudioOnly && info.HasVideo)
            parts.Add(r.Video == VideoChoice.Keep ? "video kept as is"
                 : (CodecName(info.VideoCodec) == (r.Video == VideoChoice.H265 ? "HEVC" : "H.264")
                                              ? CodecName(info.VideoCodec) + " re-encoded"
                                              : CodecName(info.VideoCodec) + " → " + (r.Video == VideoChoice.H265 ? "HEVC" : "H.264"))
                   + (r.Height > 0 ? $" at {r.Height}p" : r.Fps > 0 ? "" : ""));
        // An H.264 source re-encoded as H.264 reads "H.264 re-encoded"; an MPEG-2 source reads
        // "MPEG-2 → H.264".
        var a = info.MainAudio;
        if (a is not null)
            parts.Add(r.Audio == AudioChoice.Keep ? "sound kept as is"
                 : $"{CodecName(a.Codec)} {ChannelName(a.Channels)} → AAC {(r.Channels > 0 ? ChannelName(r.Channels) : ChannelName(a.Channels))}"
                   + (r.AllAudioTracks && info.Audio.Count > 1 ? $" (all {info.Audio.Count} tracks)" : ""));
        if (info.Subtitles.Count > 0)
            parts.Add(r.Subtitles == SubtitleChoice.Keep ? "subtitles kept" : "subtitles left out");
        // Parts are joined with " · " and followed by the upper-cased target extension, e.g. "… →
        // MKV".
        return string.Join("  ·  ", parts) + "  →  " + r.Extension.TrimStart('.').ToUpperInvariant();
    }

    public static async Task ConvertAsync(string input, string output, ConvertSettings settings, MediaInfo info,
                                          IProgress<double>? progress, CancellationToken ct, Func<bool>? paused = null)
    {
        // Work follows the resolved settings, so a Keep that Resolve turned into H264 goes through
        // the renderer.
        var r = Resolve(settings, info);
        var temps = new List<string>();                      // work files, cleaned up after
        string Tmp(string ext)
        {
            // Work files go beside the output under a dot-prefixed GUID name, so they share the
            // output's drive and never collide with each other.
            var p = Path.Combine(Path.GetDirectoryName(output)!, $".calvaVex-{Guid.NewGuid():N}{ext}");
            temps.Add(p);
            return p;
        }
        try
        {
            // the renderer only runs when the picture is re-encoded; everything else is a single VLC pass
            bool videoWork = !r.AudioOnly && info.HasVideo && r.Video is VideoChoice.H264 or VideoChoice.H265;
            // Without picture re-encoding, one VLC pass writes the output directly and reports
            // progress from 0 to 1.
            if (!videoWork)
            {
                await VlcAsync(input, output, r, info, keepVideo: r.Video == VideoChoice.Copy, p => progress?.Report(p), ct, paused);
            }
            else
            {
                string vlcInput = input;
                var main = info.MainAudio;
                // a file whose codecs Windows already reads goes straight into the renderer; the rest is read by VLC
                // first and handed across as an MKV
                bool direct = WindowsVideo.Contains(info.VideoCodec)
                           && (main is null || (WindowsSound.Contains(main.Codec) && main.Channels <= 2
                                                && !r.Normalize && !r.AllAudioTracks && r.PreferLanguage is null));
                double split = 0;
                if (!direct)
                {
                    // The pre-pass takes the first 15% of the progress bar, and the renderer's
                    // share starts after it.
                    split = 0.15;
                    vlcInput = Tmp(".mkv");
                    // The intermediate file keeps the picture as it is, turns the sound into AAC
                    // and leaves subtitles out, giving the renderer an input it can read.
                    var prePass = r with { Format = OutFormat.Mkv, Audio = AudioChoice.Aac, Subtitles = SubtitleChoice.Drop };
                    await VlcAsync(input, vlcInput, prePass, info, keepVideo: true, p => progress?.Report(p * split), ct, paused);
                }

                // renderer: writes the picture as H.264/HEVC into an MP4
                string encoded = r.Format == OutFormat.Mp4 ? output : Tmp(".mp4");
                // Quality 0 maps to 0.25, 2 to 0.08, and any other value to 0.15.
                var opts = new EditOptions(r.Height, r.Fps, r.Quality == 0 ? 0.25 : r.Quality == 2 ? 0.08 : 0.15, true)
                           { Hevc = r.Video == VideoChoice.H265 };
                // With a remux still to come, the renderer stops at 95%; e.g. an MKV target via
                // the pre-pass at render p = 0.5 reports 0.15 + 0.5 × 0.8 = 0.55.
                double end = r.Format == OutFormat.Mp4 ? 1 : 0.95;
                // Pause is honoured by sleeping inside the progress callback, which holds the
                // renderer's reporting thread until pause ends or cancellation is requested.
                await VideoEditor.RenderAsync(vlcInput, encoded, p => { while (paused?.Invoke() == true && !ct.IsCancellationRequested) Thread.Sleep(200);
                                                                        progress?.Report(split + p * (end - split)); }, ct, opts);
                if (encoded != output)                           // remux phase: only wrap / copy the picture into the target
                {
                    // Passing no audio tracks in info means Sout adds no transcode chain, so this
                    // pass only copies the streams into the target container.
                    await VlcAsync(encoded, output, r with { Video = VideoChoice.Copy, Audio = AudioChoice.Copy, Subtitles = SubtitleChoice.Drop },
                                   info with { VideoCodec = "h264", Audio = [] }, keepVideo: true,
                                   p => progress?.Report(end + p * (1 - end)), ct, paused);
                }
            }

            // A missing output or one under 1024 bytes counts as failure even when no step threw.
            if (!File.Exists(output) || new FileInfo(output).Length < 1024)
                throw new InvalidOperationException("The new file wasn't made.");
            // Re-probing the result catches a conversion that finished but dropped the picture or
            // every audio track.
            var after = await ProbeAsync(output);
            if (!r.AudioOnly && info.HasVideo && !after.HasVideo)
                throw new InvalidOperationException("The picture was lost while converting — try another video setting.");
            if (info.Audio.Count > 0 && after.Audio.Count == 0)
                throw new InvalidOperationException("The sound was lost while converting — try another sound setting.");
            progress?.Report(1);
        }
        catch
        {
            // Any failure, cancellation included, removes the partly written output before the
            // exception continues upward.
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            throw;
        }
        finally
        {
            // Work files are removed whether the conversion succeeded or not, and a file that
            // can't be deleted is left behind silently.
            foreach (var t in temps) { try { if (File.Exists(t)) File.Delete(t); } catch { } }
        }
    }

    /// <summary>The ONE place VLC is told how to write the file.</summary>
    private static string Sout(ConvertSettings r, MediaInfo info, bool keepVideo, string output)
    {
        // Audio is transcoded to AAC at 48 kHz only when the source has audio and the choice is
        // not Keep; otherwise streams are passed through.
        var inner = new List<string>();
        if (info.Audio.Count > 0 && r.Audio != AudioChoice.Keep)
        {
            inner.Add($"acodec=mp4a,ab={r.AudioKbps},samplerate=48000");
            if (r.Channels > 0) inner.Add($"channels={r.Channels}");
            if (r.Normalize)    inner.Add("afilter=normvol");
        }
        var mux = r.Format == OutFormat.Mkv ? "mkv" : "mp4";
        // Double quotes are removed from the path so it can't close the quoted dst value early.
        var std = $"std{{access=file,mux={mux},dst=\"{output.Replace("\"", "")}\"}}";
        // E.g. AudioKbps 192 with Channels 2 gives
        // "#transcode{acodec=mp4a,ab=192,samplerate=48000,channels=2}:std{…mux=mp4…}", while
        // nothing to transcode gives "#std{…}" alone.
        return inner.Count > 0
            ? "#transcode{" + string.Join(",", inner) + "}:" + std
            : "#" + std;
    }

    private static async Task VlcAsync(string input, string output, ConvertSettings r, MediaInfo info,
                                       bool keepVideo, Action<double> progress, CancellationToken ct, Func<bool>? paused)
    {
        var sout = Sout(r, info, keepVideo, output);
        // The output path is replaced by "<out>" in the logged stream-output string.
        App.Log($"Convert (VLC) {Path.GetFileName(input)} → {Path.GetFileName(output)}: {sout.Replace(output, "<out>")}");
        using var media = new Media(Lib, input, FromType.FromPath);
        media.AddOption(":sout=" + sout);
        media.AddOption(":no-sout-display");              // only the transcoded output, not a window too
        if (r.AudioOnly) media.AddOption(":no-sout-video");
        if (r.AllAudioTracks) media.AddOption(":sout-all");
        else if (r.PreferLanguage is { Length: > 0 } lang && info.Audio.FirstOrDefault(a =>
                 a.Language.Length > 0 && (a.Language.StartsWith(lang, StringComparison.OrdinalIgnoreCase) || lang.StartsWith(a.Language, StringComparison.OrdinalIgnoreCase))) is { } pick)
            media.AddOption($":audio-track-id={pick.Id}");
        if (r.Subtitles == SubtitleChoice.Drop) media.AddOption(":no-sout-spu");
        else media.AddOption(":sout-all");

        using var player = new MediaPlayer(media);
        var errs = new List<string>();
        // The error list is registered before Play, so errors raised while starting up are caught
        // too.
        lock (_logLock) _errors[player] = errs;
        // Continuations run asynchronously, so code awaiting this task doesn't resume on VLC's
        // event thread.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        player.EndReached += (_, _) => done.TrySetResult(true);
        player.EncounteredError += (_, _) => done.TrySetResult(false);
        try
        {
            // Removing an old file first means the later existence and size checks describe only
            // this run.
            if (File.Exists(output)) File.Delete(output);
            if (!player.Play()) throw new InvalidOperationException("VLC couldn't start.");
            bool pausedNow = false;
            while (!done.Task.IsCompleted && !ct.IsCancellationRequested)
            {
                // Pause holds the transcode itself, not just the progress bar
                bool wantPause = paused?.Invoke() == true;
                // SetPause is called only when the wanted state changes, not on every poll.
                if (wantPause != pausedNow) { player.SetPause(wantPause); pausedNow = wantPause; }
                // Position runs from 0 to 1; reports are capped at 0.999 until the end is
                // confirmed, and the loop wakes at least every 250 ms.
                if (player.Position > 0) progress(Math.Min(0.999, player.Position));   // 1.0 is set only when it truly ends
                await Task.WhenAny(done.Task, Task.Delay(250));
            }
            // ok is true only when EndReached fired; an error event or cancellation leaves it
            // false.
            bool ok = done.Task.IsCompleted && done.Task.Result;
            // Stop runs on the thread pool, so the awaiting caller isn't blocked while VLC shuts
            // the stream down.
            await Task.Run(() => { try { player.Stop(); } catch { } });
            // Cancellation surfaces as OperationCanceledException before the output checks can
            // turn it into a generic failure.
            ct.ThrowIfCancellationRequested();
            if (!ok || !File.Exists(output) || new FileInfo(output).Length < 1024)
            {
                string message;
                // The most recent VLC error becomes the message, with a generic text when VLC
                // logged none.
                lock (_logLock) message = errs.Count > 0 ? errs[^1] : "VLC stopped without making the file.";
                throw new InvalidOperationException(message);
            }
            progress(1);
        }
        catch (Exception ex)
        {
            // playback stays open until it has actually stopped — destroying it mid-run is unsafe
            await Task.Run(() => { try { player.Stop(); } catch { } });
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace after the
            // cleanup above.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
        }
        finally { lock (_logLock) _errors.Remove(player); }
    }
}
