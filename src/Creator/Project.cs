/*
 * Keeps a video project as immutable records: a Project holds Tracks, and each Track holds Clips.
 * Every edit builds a new Tracks list with `with`. Only the affected tracks are replaced, and each
 * one's clips stay ordered by Start. Add asks the target Track's FreeStart for the nearest start
 * that overlaps no other clip. SaveTo and Load use the same JSON options, so enums travel as names
 * and colours as #AARRGGBB strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace CalvaVex.Creator;

/// <summary>
///     The whole of a video, as it is worked on and as it is saved.
///
///     Every edit returns a new project rather than changing this one, so that undo
///     is nothing more than keeping the last one around. Nothing else changing is the
///     reason records are used.
/// </summary>
sealed record Project
{
    /// <summary>The file ending of a project on disk.</summary>
    public const string Extension = ".msvideo";

    /// <summary>
    /// Any property missing from a loaded file keeps the initialiser shown here, because
    /// System.Text.Json only sets the properties it finds.
    /// </summary>
    public int Version { get; init; } = 1;
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public double Fps { get; init; } = 30;
    public Color Background { get; init; } = Colors.Black;
    public IReadOnlyList<Track> Tracks { get; init; } = [];

    /// <summary>The media files the project uses.</summary>
    public IReadOnlyList<string> Media { get; init; } = [];

    /// <summary>The end of the furthest clip; where rendering has to stop.</summary>
    [JsonIgnore] public double Length => Tracks.SelectMany(t => t.Clips).Select(c => c.End).DefaultIfEmpty(0).Max();


    /// <summary>
    /// Clips come out track by track from the bottom track upwards, so Find returns the first clip
    /// with a given id in that order.
    /// </summary>
    [JsonIgnore] public IEnumerable<Clip> Clips => Tracks.SelectMany(t => t.Clips);


    /// <summary>
    ///     A new project starts with two sound tracks at the bottom, the main video
    ///     above them, and a picture in picture and a titles track on top, rather than
    ///     from an empty page.
    /// </summary>
    public static Project New() => new()
    {
        Tracks =
        [
            new Track { Name = "Sound 2", Sound = true },
            new Track { Name = "Sound 1", Sound = true },
            new Track { Name = "Main video" },
            new Track { Name = "Picture in picture" },
            new Track { Name = "Titles" }
        ]
    };


    /// <summary>Returns null when it isn't in here, which is not an error in this case.</summary>
    public Clip? Find(string? id) => id == null ? null : Clips.FirstOrDefault(c => c.Id == id);


    /// <summary>
    /// Uses the same any-clip-with-this-id test as With(Clip), and returns null when no track holds
    /// the id.
    /// </summary>
    public Track? TrackOf(string clipId) => Tracks.FirstOrDefault(t => t.Clips.Any(c => c.Id == clipId));


    /// <summary>
    /// Matches tracks by Id alone, so the given track must be a `with` copy of one already in the
    /// project. An unknown Id changes nothing, and the track's clips are taken as given without
    /// being re-sorted.
    /// </summary>
    public Project With(Track track) => this with
    {
        Tracks = Tracks.Select(t => t.Id == track.Id ? track : t).ToList()
    };


    /// <summary>Put this clip where it now is, in its own track.</summary>
    public Project With(Clip clip) => this with
    {
        Tracks = Tracks.Select(t => t.Clips.Any(c => c.Id == clip.Id)
            ? t with { Clips = Sorted(t.Clips.Select(c => c.Id == clip.Id ? clip : c)) }
            : t).ToList()
    };


    /// <summary>
    /// The other clips keep their starts, so gaps are left behind; WithoutAndClosed closes them
    /// instead. Tracks holding none of the ids are reused as they are.
    /// </summary>
    public Project Without(IReadOnlySet<string> ids) => this with
    {
        Tracks = Tracks.Select(t => t.Clips.Any(c => ids.Contains(c.Id))
            ? t with { Clips = t.Clips.Where(c => !ids.Contains(c.Id)).ToList() }
            : t).ToList()
    };


    /// <summary>
    ///     Take these away and close the gap, in the track they were in, so that what is
    ///     left runs on as if they had never been.
    /// </summary>
    public Project WithoutAndClosed(IReadOnlySet<string> ids) => this with
    {
        Tracks = Tracks.Select(t =>
        {
            // The removed clips are collected first, because each shift below is summed from them.
            var gone = t.Clips.Where(c => ids.Contains(c.Id)).ToList();
            // For example, with A at 0–5, B at 5–8 and C at 8–10, removing B moves C back by 3 to
            // start at 5. A stays at 0, since B's start of 5 is not before 0. Because the shift
            // only grows with Start, the clips that stay keep their order.
            return gone.Count == 0 ? t : t with
            {
                // Each clip that stays comes back by the lengths of all the removed
                // ones that started before it.
                Clips = t.Clips.Where(c => !ids.Contains(c.Id)).Select(c =>
                        c with { Start = c.Start - gone.Where(g => g.Start < c.Start).Sum(g => g.Length) })
                    .ToList()
            };
        }).ToList()
    };


    /// <summary>
    ///     Put a clip in this track, where it asked to be or as near there as a place
    ///     it would fit in.
    /// </summary>
    public Project Add(string trackId, Clip clip) => this with
    {
        Tracks = Tracks.Select(t => t.Id != trackId ? t : t with
        {
            Clips = Sorted(t.Clips.Where(c => c.Id != clip.Id)
                .Append(clip with { Start = t.FreeStart(clip.Start, clip.Length, new HashSet<string> { clip.Id }) }))
        }).ToList()
    };


    /// <summary>
    /// OrderBy is a stable sort, so clips with equal starts keep their earlier relative order. In
    /// Add the clip's own id is in the ignore set, so re-adding a clip does not collide with its
    /// old place, which was dropped.
    /// </summary>
    private static List<Clip> Sorted(IEnumerable<Clip> clips) => clips.OrderBy(c => c.Start).ToList();


    /// <summary>The one that <paramref name="clip" /> starts a joined transition with, if there is one.</summary>
    public static Clip? Before(Track track, Clip clip) => track.Clips.FirstOrDefault(c =>
        c.Id != clip.Id && Math.Abs(c.End - clip.Start) < 0.02);


    /// <summary>
    ///     How far into the real time a joined transition happens before the cut and after
    ///     it. There is only one number for how long a transition takes, so half of it is
    ///     before the cut and half is after, and never more than either clip has.
    /// </summary>
    public static double HalfTransition(Clip? before, Clip clip) => clip.Transition == ClipTransition.None || before == null
        ? 0
        : Math.Min(clip.TransitionLength, Math.Min(before.Length, clip.Length)) / 2;


    /// <summary>
    /// The text is written in full to path plus ".tmp" and only then moved over the target with
    /// overwrite. A failure while writing therefore leaves any earlier file untouched.
    /// </summary>
    public void SaveTo(string path)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, path, true);
    }


    /// <summary>
    /// Deserialize gives null only for a JSON null literal; malformed text throws JsonException
    /// before the null check.
    /// </summary>
    public static Project Load(string path) => JsonSerializer.Deserialize<Project>(File.ReadAllText(path), Json)
                                               ?? throw new InvalidDataException("It isn't a calvaVex video project.");


    /// <summary>
    /// Null properties are left out on save. Enums are written by name through
    /// JsonStringEnumConverter, and Color goes through ColourJson.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(), new ColourJson() }
    };

    /// <summary>
    /// Stores a colour as alpha, red, green and blue in two hex digits each. Opaque red, for
    /// example, is written as "#FFFF0000" and ColorConverter reads it back the same.
    /// </summary>
    private sealed class ColourJson : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // A null token reads as opaque black.
            return (Color)ColorConverter.ConvertFromString(reader.GetString() ?? "#FF000000");
        }


        public override void Write(Utf8JsonWriter writer, Color c, JsonSerializerOptions options)
        {
            writer.WriteStringValue($"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}");
        }
    }
}


/// <summary>
/// Each new track gets 32 hex digits of a fresh Guid as its Id. Copies made with `with` keep that
/// Id, which is what With(Track) and Add match on.
/// </summary>
sealed record Track
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Name { get; init; } = "";

    /// <summary>True for a track that holds sound rather than picture.</summary>
    public bool Sound { get; init; }

    public bool Hidden { get; init; }
    public bool Muted { get; init; }
    public bool Collapsed { get; init; }
    public double Volume { get; init; } = 1;

    /// <summary>
    /// Project's edit methods keep this list ascending by Start.
    /// </summary>
    public IReadOnlyList<Clip> Clips { get; init; } = [];

    /// <summary>A sound track only takes sound clips; any other track only clips that show.</summary>
    public bool Takes(Clip c) => Sound ? c.Kind == ClipKind.Sound : c.Shows;


    /// <summary>
    ///     <para>
    ///         The place worth putting a clip of this <paramref name="length" />, as
    ///         near <paramref name="wanted" /> as there is one: that spot if it does
    ///         not overlap another clip, which is what a clip must not do, and
    ///         otherwise the nearest one that does not.
    ///     </para>
    ///     <para>
    ///         <paramref name="ignore" /> is every clip in the set being moved at once,
    ///         so that they are not counted as being in each other's way.
    ///     </para>
    /// </summary>
    public double FreeStart(double wanted, double length, IReadOnlySet<string>? ignore = null)
    {
        // With no ignore set, `null != true` holds, so every clip counts as an obstacle.
        var others = Clips.Where(c => ignore?.Contains(c.Id) != true).OrderBy(c => c.Start).ToList();
        // Negative requests are moved to 0 before any test.
        wanted = Math.Max(0, wanted);

        // The small margins let clips touch end to start. For example, against a clip at 2–5, a
        // clip of length 3 starting at 5 fits, because 5 < 4.9999 is false.
        bool Fits(double s) => s >= -1e-6 &&
                               !others.Any(o => s < o.End - 0.0001 && s + length > o.Start + 0.0001);

        // A clip that fits where it was asked for is never moved.
        if (Fits(wanted)) return wanted;

        // Right after a clip that is in the way, or just before one, whichever is
        // closer to where it was asked for.
        return others.SelectMany(o => new[] { o.End, o.Start - length })
                   .Where(Fits).OrderBy(s => Math.Abs(s - wanted)).First();
    }
}
