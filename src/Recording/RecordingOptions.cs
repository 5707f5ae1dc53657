/*
 * Settings for one recording; OutputPath and Audio must be set, while the others have the defaults
 * shown.
 */
namespace CalvaVex.Recording;

// Options for one recording.
public sealed class RecordingOptions
{
    public required string OutputPath { get; init; }
    public int Fps { get; init; } = 30;
    public bool ShowCursor { get; init; }
    public required RecordingAudio Audio { get; init; }

    public double BitsPerPixel { get; init; } = 0.12;
    public int MaxWidth { get; init; } = 1920;
}
