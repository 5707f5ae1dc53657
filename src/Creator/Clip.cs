/*
 * One piece of media on a creator track, kept as an immutable record like the project that holds
 * it: every change is a copy made with `with`. A clip knows where it sits on the timeline, which
 * part of its source it plays, how it is placed on the picture (a fixed pose, or motion points it
 * glides between), how it looks, how it comes in and goes out, and how its sound plays. The
 * members worked out from others are left out of the saved file.
 */
using System.Text.Json.Serialization;
using System.Windows.Media;
using CalvaVex.Editing;

namespace CalvaVex.Creator;

/// <summary>What a clip is made from.</summary>
internal enum ClipKind { Video, Picture, Sound, Text, Colour }

/// <summary>How a clip comes in over the one before it, or goes out at its end.</summary>
internal enum ClipTransition { None, Crossfade, FadeThroughBlack, SlideLeft, SlideRight, SlideUp, SlideDown, Push, WipeRight, WipeDown, Zoom, Circle }

/// <summary>How a clip's colours mix with what is under it.</summary>
internal enum BlendMode { Normal, Multiply, Screen, Overlay, SoftLight, Add, Darken, Lighten, Difference }

/// <summary>
/// Where a clip's centre is (0..1 of the picture), its size (1 fits the picture), its turn in
/// degrees and its opacity.
/// </summary>
internal sealed record Pose(double X, double Y, double Scale, double Angle, double Opacity);

/// <summary>A motion point: the pose a clip is in at At seconds from its own start.</summary>
internal sealed record Motion(double At, Pose Pose);

/// <summary>
/// A piece of video, picture, sound, words or plain colour on a track.
/// Immutable apart from Key, and compared by value.
/// </summary>
internal sealed record Clip
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public ClipKind Kind { get; init; }
    public string Name { get; init; } = "";
    /// <summary>The media file; null for words and colour.</summary>
    public string? Path { get; init; }

    // --- time, in timeline seconds except In and SourceLength, which are source seconds
    public double Start { get; init; }
    public double Length { get; init; }
    public double In { get; init; }
    public double Speed { get; init; } = 1;
    /// <summary>How long the media is; 0 when unknown or a still.</summary>
    public double SourceLength { get; init; }
    public bool HasSound { get; init; }

    [JsonIgnore] public double End => Start + Length;
    /// <summary>The longest the clip can be before it runs out of source; endless for stills.</summary>
    [JsonIgnore] public double MaxLength => SourceLength > 0 ? (SourceLength - In) / Speed : double.PositiveInfinity;
    [JsonIgnore] public bool Sounds => Kind == ClipKind.Sound || Kind == ClipKind.Video && HasSound;
    [JsonIgnore] public bool Shows => Kind != ClipKind.Sound;

    /// <summary>The source second playing at timeline second t.</summary>
    public double SourceAt(double t) => In + (t - Start) * Speed;

    // --- place
    public double X { get; init; } = 0.5;
    public double Y { get; init; } = 0.5;
    public double Scale { get; init; } = 1;
    public double Angle { get; init; }
    public double Opacity { get; init; } = 1;
    /// <summary>Motion points, sorted by time; empty for a clip that stays put.</summary>
    public IReadOnlyList<Motion> Motions { get; init; } = [];
    [JsonIgnore] public Pose Pose => new(X, Y, Scale, Angle, Opacity);

    /// <summary>
    /// The pose at timeline second t: the fixed pose without motion points, otherwise the points
    /// blended in a straight line, holding the first and last before and after them.
    /// </summary>
    public Pose PoseAt(double t)
    {
        if (Motions.Count == 0) return Pose;
        double at = t - Start;
        if (at <= Motions[0].At) return Motions[0].Pose;
        if (at >= Motions[^1].At) return Motions[^1].Pose;
        int i = 1;
        while (Motions[i].At < at) i++;
        var (a, b) = (Motions[i - 1], Motions[i]);
        double k = b.At - a.At < 1e-9 ? 1 : (at - a.At) / (b.At - a.At);
        double L(double p, double q) => p + (q - p) * k;
        return new Pose(L(a.Pose.X, b.Pose.X), L(a.Pose.Y, b.Pose.Y), L(a.Pose.Scale, b.Pose.Scale),
            L(a.Pose.Angle, b.Pose.Angle), L(a.Pose.Opacity, b.Pose.Opacity));
    }

    /// <summary>Placed at timeline second t: the fixed pose, or a motion point there on a moving clip.</summary>
    public Clip Posed(Pose p, double t) => Motions.Count == 0
        ? this with { X = p.X, Y = p.Y, Scale = p.Scale, Angle = p.Angle, Opacity = p.Opacity }
        : WithMotion(t - Start, p);

    /// <summary>Adds a motion point at "at" seconds from the start, replacing one within 0.01 s.</summary>
    public Clip WithMotion(double at, Pose p) => this with
    {
        Motions = Motions.Where(m => Math.Abs(m.At - at) > 0.01).Append(new Motion(at, p)).OrderBy(m => m.At).ToList()
    };

    // --- picture
    public bool Fill { get; init; }
    public bool Flip { get; init; }
    public CropBox? Crop { get; init; }
    public BlendMode Blend { get; init; }
    public double Round { get; init; }
    public double Border { get; init; }
    public Color BorderColour { get; init; } = Colors.White;
    public bool Shadow { get; init; }
    public LookSettings Look { get; init; } = LookSettings.None;
    public double Saturation { get; init; } = 1;
    public double Blur { get; init; }
    /// <summary>Colours unchanged: a plain look at normal saturation.</summary>
    [JsonIgnore] public bool PlainColour => Look.IsPlain && Math.Abs(Saturation - 1) < 0.001;
    /// <summary>The green-screen colour made see-through; null for none.</summary>
    public Color? Key { get; set; }
    public double KeyRange { get; init; } = 0.25;
    public double KeySoft { get; init; } = 0.1;
    public Color Colour { get; init; } = Colors.Black;
    public TextLayer? Text { get; init; }

    // --- in and out
    public ClipTransition Transition { get; init; }
    public double TransitionLength { get; init; } = 1;
    public ClipTransition ExitTransition { get; init; }
    public double ExitLength { get; init; } = 1;
    public double FadeIn { get; init; }
    public double FadeOut { get; init; }

    // --- sound
    public double Volume { get; init; } = 1;
    public bool Muted { get; init; }
    public double SoundFadeIn { get; init; }
    public double SoundFadeOut { get; init; }
    public bool Duck { get; init; }
}
