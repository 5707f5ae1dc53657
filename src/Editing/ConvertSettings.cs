/*
 * What a conversion is asked to make: the container, what happens to the picture, the sound and
 * the subtitles, and the size, rate and quality of a re-encode. Converter.Resolve turns a request
 * into what the source really needs with "with" expressions, so the record is never changed in
 * place. Zero means "as the source has it" for Height, Fps and Channels.
 */
namespace CalvaVex.Editing;

/// <summary>The container a conversion writes.</summary>
public enum OutFormat { Mp4, Mov, Mkv, Webm }

/// <summary>The picture: kept when the container can carry it, copied as it is, or re-encoded.</summary>
public enum VideoChoice { Keep, Copy, H264, H265 }

/// <summary>The sound: kept when the container can carry it, copied as it is, or made AAC.</summary>
public enum AudioChoice { Keep, Copy, Aac }

/// <summary>Subtitles kept (where the container takes them) or left out.</summary>
public enum SubtitleChoice { Keep, Drop }

/// <summary>One conversion request.</summary>
public sealed record ConvertSettings
{
    public OutFormat Format { get; init; }
    public VideoChoice Video { get; init; }
    public AudioChoice Audio { get; init; }
    public SubtitleChoice Subtitles { get; init; }
    /// <summary>Lines of picture, 0 for the source's.</summary>
    public int Height { get; init; }
    /// <summary>Frames a second, 0 for the source's.</summary>
    public int Fps { get; init; }
    /// <summary>Index of the quality choice: 0 best, 1 good, 2 smaller file.</summary>
    public int Quality { get; init; } = 1;
    public int AudioKbps { get; init; } = 192;
    /// <summary>Sound channels, 0 for the source's.</summary>
    public int Channels { get; init; }
    /// <summary>Evens out the loudness (the sound is re-encoded).</summary>
    public bool Normalize { get; init; }
    public bool AllAudioTracks { get; init; }
    /// <summary>Only the sound is written.</summary>
    public bool AudioOnly { get; init; }
    /// <summary>The language whose sound track is taken, as a code such as "en"; null for the
    /// first.</summary>
    public string? PreferLanguage { get; init; }

    /// <summary>The result's file extension: ".m4a" for sound alone in MP4, else the format's.</summary>
    public string Extension => AudioOnly && Format == OutFormat.Mp4 ? ".m4a" : "." + Format.ToString().ToLowerInvariant();
}
