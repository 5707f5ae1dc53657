/*
 * One picture's edits taken off its MediaItem as a value: the turn, straighten angle, crop,
 * framing, look and decoration. Of copies them off an item and ApplyTo puts them back, so the undo
 * history and the edit store can keep and restore them. Same compares two by value, texts
 * included, since record equality would compare the decoration's text list by reference.
 */
using CalvaVex.Editing;
using System.Windows;

namespace CalvaVex;

/// <summary>A picture's edits, as the item holds them, kept apart from it.</summary>
internal sealed record PictureEdit(int Turn, double Angle, CropBox? Crop, Point? FrameCenter, double FrameZoom,
    LookSettings Look, Decor Decor)
{
    /// <summary>No edits: the picture as it is on disk.</summary>
    public static PictureEdit Plain { get; } = new(0, 0, null, null, 1, LookSettings.None, Decor.None);

    /// <summary>The edits an item holds now.</summary>
    public static PictureEdit Of(MediaItem item)
        => new(item.Turn, item.Angle, item.Crop, item.FrameCenter, item.FrameZoom, item.Look, item.Decor);

    /// <summary>Gives the item these edits.</summary>
    public void ApplyTo(MediaItem item)
    {
        item.Turn = Turn; item.Angle = Angle; item.Crop = Crop;
        item.FrameCenter = FrameCenter; item.FrameZoom = FrameZoom;
        item.Look = Look; item.Decor = Decor;
    }

    /// <summary>True when the edits leave the picture as it is: not turned, straightened, cropped or
    /// framed by hand, with a plain look and decoration.</summary>
    public bool IsPlain => Turn % 360 == 0 && Angle == 0 && Crop == null && FrameCenter == null
        && Look.IsPlain && Decor.IsPlain;

    /// <summary>True when the other holds the same edits, the texts compared one by one
    /// (no texts and an empty list count the same).</summary>
    public bool Same(PictureEdit other)
        => this with { Decor = Decor with { Texts = null } } == other with { Decor = other.Decor with { Texts = null } }
           && (Decor.Texts ?? []).SequenceEqual(other.Decor.Texts ?? []);
}
