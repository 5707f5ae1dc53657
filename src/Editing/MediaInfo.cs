/*
 * Records describe a media file's video stream and its audio and subtitle tracks, and TrackInfo
 * builds a display label from language, codec name, channel name and description. MediaInfo treats
 * a non-empty VideoCodec as having video and takes the first audio track as the main one. Problems
 * judges only that first track and the video codec, adding at most one sound reason and one video
 * reason.
 */
using System.Linq;

namespace CalvaVex.Editing;

/// <summary>One audio or subtitle track: what it is, in plain words.</summary>
public sealed record TrackInfo(int Id, string Codec, int Channels, int Rate, string Language, string Description)
{
    /// <summary>Short human label, e.g. "Japanese · AAC · Stereo".</summary>
    public string Label => (Language.Length > 0 ? Language.ToUpperInvariant() + " · " : "")
                           + Converter.CodecName(Codec)
                           + (Channels > 0 ? " " + Converter.ChannelName(Channels) : "")
                           + (Description.Length > 0 ? " · " + Description : "");
}

/// <summary>What a media file holds: its video stream and its audio and subtitle tracks.</summary>
public sealed record MediaInfo(TimeSpan Duration, string Container, string VideoCodec,
    int Width, int Height, double Fps, IReadOnlyList<TrackInfo> Audio, IReadOnlyList<TrackInfo> Subtitles)
{
    /// <summary>False when the file has no video stream.</summary>
    public bool HasVideo => VideoCodec.Length > 0;

    /// <summary>The first audio track, or null for a silent file.</summary>
    public TrackInfo? MainAudio => Audio.FirstOrDefault();

    /// <summary>Plain-language reasons this file may not play, computed from its codec names
    /// and channel counts.</summary>
    public List<string> Problems()
    {
        var problems = new List<string>();
        // A codec in HardSound wins over channel count, so a 6-channel track with such a codec
        // gets only the codec message. With neither audio nor video, nothing is added.
        if (MainAudio is { } s)
        {
            if (Converter.HardSound.Contains(s.Codec))
                problems.Add(Converter.CodecName(s.Codec) + " sound: many phones, TVs and browsers can't play it");
            else if (s.Channels > 2)
                problems.Add(Converter.ChannelName(s.Channels) + " sound: some devices play it silent");
        }
        else if (HasVideo)
            problems.Add("No sound in this file");

        // Lowercased so "HEVC" and "hevc" match alike, while the audio codec above reaches
        // HardSound unchanged.
        string v = VideoCodec.ToLowerInvariant();
        // An empty codec falls through every branch, since the last needs HasVideo.
        if (v is "hevc" or "h265")
            problems.Add("HEVC (H.265) video: older devices and browsers can't play it");
        else if (v is "av01" or "vp90" or "vp80")
            problems.Add(Converter.CodecName(VideoCodec) + " video: some devices can't play it");
        else if (HasVideo && !Converter.EasyVideo.Contains(v))
            problems.Add(Converter.CodecName(VideoCodec) + " video: an older format, not widely supported");
        return problems;
    }
}
