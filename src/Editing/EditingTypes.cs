/*
 * Small types the editing tools share: text alignment, transitions between joined videos, collage
 * layouts, photo looks with their settings, and the picture formats a tool can save in.
 */
namespace CalvaVex.Editing;

/// <summary>How a line of text is aligned (the order of the alignment combos).</summary>
public enum TextAlign { Left, Centre, Right }

/// <summary>How one joined video passes into the next (the order of the join editor's list).</summary>
public enum TransitionKind { None, FadeThroughBlack, Crossfade, Slide }

/// <summary>How a collage places its pictures (parsed by name).</summary>
public enum CollageLayout { Grid, BigTop, BigLeft, Row, Column, Mosaic }

/// <summary>The colour looks, in the order the lists show them; the three drawn looks come last.</summary>
public enum PhotoLook { Original, BlackAndWhite, Noir, Sepia, Vintage, Warm, Cool, Vivid, Fade, PencilSketch, ColoringBook, Comic }

/// <summary>The formats a picture can be saved in (the order of the format combo).</summary>
public enum ImageFormat { SameAsOriginal, Jpeg, Png, Bmp, Tiff, Gif }

/// <summary>A look with its strength, and the brightness and contrast changes on top of it.</summary>
public sealed record LookSettings(PhotoLook Look, double Strength, double Brightness, double Contrast)
{
    /// <summary>No change at all.</summary>
    public static LookSettings None { get; } = new(PhotoLook.Original, 1, 0, 0);

    /// <summary>True when the settings leave a picture as it is.</summary>
    public bool IsPlain => (Look == PhotoLook.Original || Strength == 0) && Brightness == 0 && Contrast == 0;

    /// <summary>The looks' names, in PhotoLook order.</summary>
    public static IEnumerable<string> Names { get; } =
    [
        "Original", "Black and white", "Noir", "Sepia", "Vintage", "Warm", "Cool", "Vivid", "Faded",
        "Pencil sketch", "Colouring book", "Comic",
    ];
}
