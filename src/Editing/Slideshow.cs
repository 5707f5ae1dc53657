/*
 * Holds the slideshow options as plain data. Three enums set transition, motion and fit, and each
 * is written to JSON as its name rather than a number. A record names one picture with its own
 * duration, and an init-only settings record collects the rest of the options.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace CalvaVex.Editing;

/// <summary>How a still frame enters the next one, in the order the maker lists them; Random
/// picks one of the others for each cut, the same one every time.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SlideTransition { None, Crossfade, FadeThroughBlack, SlideFromRight, SlideUp, Push, Wipe, Zoom, Random }

/// <summary>The slow push that keeps a still image alive.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SlideMotion { None, Gentle, ZoomIn, ZoomOut, PanLeft, PanRight }

/// <summary>How a picture meets the aspect ratio of the render.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SlideFit { Fill, Bars, BlurredBackground }

public sealed record Slide(string Path, double Seconds = 0);

/// <summary>
/// The defaults give 1920 by 1080 at 30 fps with 4 seconds per slide, a 1-second crossfade and
/// gentle motion over a blurred background; changed copies come from with-expressions.
/// </summary>
public sealed record SlideshowSettings
{
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public int Fps { get; init; } = 30;
    public double Seconds { get; init; } = 4;
    public SlideTransition Transition { get; init; } = SlideTransition.Crossfade;
    public double TransitionSeconds { get; init; } = 1;
    public SlideMotion Motion { get; init; } = SlideMotion.Gentle;
    public SlideFit Fit { get; init; } = SlideFit.BlurredBackground;
    public Color Background { get; init; } = Colors.Black;
    public string? Title { get; init; }
    public string? Music { get; init; }
    public double MusicVolume { get; init; } = 0.8;
    public bool FadeOutMusic { get; init; } = true;
    public double Quality { get; init; } = 0.15;
}
