namespace CalvaVex.Editing;

/// <summary>
/// One clip: a source file and the part of it that plays.
/// </summary>
public sealed record EditSegment(
    string Path,
    TimeSpan Start,
    TimeSpan? End = null);
