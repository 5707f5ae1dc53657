namespace CalvaVex.Editing;

/// <summary>Times within a clip, in seconds.</summary>
internal sealed record CutPart(double Start, double End);

/// <summary>times within a clip, in seconds</summary>
internal sealed record SpeedPart(double Start, double End, double Rate);

/// <summary>A frame held still at a time within a clip, for a number of seconds.</summary>
internal sealed record FreezeFrame(double At, double Seconds);

/// <summary>Text boxes that are shown in the clip, in seconds.</summary>
internal sealed record VideoText(TextLayer Layer, double Start, double End);

/// <summary>A caption's text and the times it is shown, in seconds.</summary>
internal sealed record CaptionLine(double Start, double End, string Text);

/// <summary>How the captions look - their size, whether they go at the top, and whether they sit in a box.</summary>
internal sealed record CaptionStyle(double Size = 5.5, bool Top = false, bool Box = true);
