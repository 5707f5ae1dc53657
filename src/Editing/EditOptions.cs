/*
 * Holds the export settings as an immutable record; the static Default instance uses every default
 * shown, including a one-second transition.
 */
namespace CalvaVex.Editing;

/// <summary>Export size, frame rate, quality and audio.</summary>
public sealed record EditOptions(
    int Height = 0,
    int Fps = 0,
    double Quality = 0.15,
    bool Sound = true)
{
    public IAudioTrack? Track { get; init; }
    public TransitionKind Transition { get; init; }
    public TimeSpan TransitionLength { get; init; } = TimeSpan.FromSeconds(1);
    public bool Hevc { get; init; }

    public static readonly EditOptions Default = new();
}
