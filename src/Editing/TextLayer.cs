/*
 * An immutable caption layer record whose defaults are filled in by a factory for new text.
 */
using System.Windows.Media;

namespace CalvaVex.Editing;

/// <summary>
/// Being a record, it compares by value, and edited copies come from with-expressions.
/// </summary>
public sealed record TextLayer(string Text, string Font, double Size, Color Colour,
    double X = 0.5, double Y = 0.85, double Angle = 0, double Curve = 0,
    bool Bold = false, bool Italic = false, bool Outline = true, bool Shadow = true,
    bool Background = false, double Opacity = 1, Color? OutlineColour = null, Color? BackgroundColour = null,
    TextAlign Align = TextAlign.Centre, double Wrap = 0, double Spacing = 0)
{
    /// <summary>
    /// Only the font, size, white colour and bold are set here; everything else keeps the defaults,
    /// such as X 0.5, Y 0.85, outline and shadow.
    /// </summary>
    public static TextLayer New(string text) => new(text, "Segoe UI", 8, Colors.White, Bold: true);
}
