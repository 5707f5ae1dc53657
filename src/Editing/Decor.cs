// File: Decor.cs
//
// The look of a picture, authored separately from the picture itself.
// A Decor is a set of choices: a border, a colour for it, a shape to cut the picture,
// a colour for whatever is left outside a non-rectangular shape.

using System.Collections.Generic;
using System.Windows.Media;

namespace CalvaVex.Editing;

/// <summary>
/// The border styles, grouped: Classic (clean everyday options), Creative (textured or shaped)
/// and Fancy (ornate frames and repeating designs). The grouping only drives how the list is
/// laid out in the menu.
/// </summary>
public enum BorderStyle
{
	/// <summary>
	/// IsPlain treats None as no border at all, and SecondColourName returns null for it, so the
	/// flyout shows no second swatch. Colour1 and Colour2 still resolve, to white and to the
	/// 51,51,51 grey.
	/// </summary>
	None,
	// -- Classic: the styles people already know how to use --
	Solid,          // a single band of one colour
	/// <summary>
	/// Keyline, DoubleLine, ArtDeco and Victorian label their second swatch "Lines". Apart from
	/// ArtDeco, whose second colour defaults to gold, these styles fall back to white and the
	/// 51,51,51 grey.
	/// </summary>
	Keyline,        // a thin line: the classic gallery border
	DoubleLine,     // two thin lines with a gap between them
	/// <summary>
	/// With no colours stored, Mat resolves to the 244,240,230 card colour and a 58,58,58 "Backing"
	/// colour.
	/// </summary>
	Mat,            // a card-stock "mat" left around the picture: its own colour
	/// <summary>
	/// SecondColourName returns null for Solid, Polaroid, Rounded and Gilded, so the flyout offers
	/// them only the main colour.
	/// </summary>
	Polaroid,       // a wide white bottom border, like an instant photo
	Rounded,        // a solid border with softly rounded corners
	/// <summary>
	/// Floating labels its second swatch "Backing", and it defaults to 43,43,43 when nothing is
	/// stored. Its first colour falls back to white.
	/// </summary>
	Floating,       // a shadow and no border, for a picture that floats on its backing

	// -- Creative: textured or shaped edges --
	Scalloped,      // a band of small half-circles around the edge
	TornPaper,      // an uneven torn edge
	Wavy,           // a smooth wavy edge
	Dashed,         // dashes around the edge
	Dotted,         // a row of round dots around the edge
	Stamp,          // a row of round holes around the edge, like postage perforations
	/// <summary>
	/// The two defaults pair up here: an unset FilmStrip resolves to a 20,20,20 frame through
	/// DefaultColour and white "Holes" through DefaultColour2.
	/// </summary>
	FilmStrip,      // sprocket holes along both sides of the frame
	BrushStroke,    // an uneven painted band
	Confetti,       // small coloured dots scattered over the border

	// -- Fancy: ornate frames and repeating designs --
	ArtDeco,        // geometric corners joined by a thin line
	Victorian,      // a heavy rule with finer lines outside and inside it
	Laurel,         // leaves all round the border, leaning alternately
	Gilded,         // a thin gold frame with an inner gold line
	OrnateFrame,    // a bold frame corner to corner
	Hearts,         // a row of hearts along each side
	Stars,          // a row of stars along each side
	Snowflakes,     // snowflakes along each side
	Flowers,        // a row of little flowers along each side
	Holly,          // holly leaves all round the border, every third a red berry
}

/// <summary>
/// The outline of the finished picture.
/// </summary>
public enum PhotoShape
{
	/// <summary>
	/// PhotoShape has ten values, and ShapeNames has ten labels in the same order. So
	/// ShapeNames[(int)shape] gives the menu label for a shape; for example, Heart is 7 and reads
	/// "Heart". Adding or reordering a value here means changing ShapeNames to match.
	/// </summary>
	None,        // a plain rectangle
	Circle,
	Oval,
	Diamond,
	Inverted,    // inverted corners
	Rounded,     // a rectangle with softly rounded corners
	Hexagon,
	Heart,
	Star,        // five-pointed
	Arch,        // flat bottom, curved top: a window/pillar shape
}

/// <summary>
/// A decor: the border, its colours, the shape, and what shows outside the shape.
/// A record, so two settings can be compared.
/// </summary>
public sealed record Decor
{
	/// <summary>
	/// No border, rectangular outline, white surround: what every picture is until the
	/// user picks something.
	/// </summary>
	public static readonly Decor None = new(BorderStyle.None, 5, null, null, PhotoShape.None, null);

	/// <summary>
	/// Every parameter is optional, and the defaults match Decor.None, so new Decor() and
	/// Decor.None hold the same values and compare equal as records. Parameter names match the
	/// property names, which the Deconstruct below repeats in the same order.
	/// </summary>
	public Decor(BorderStyle Border = BorderStyle.None, double BorderWidth = 5,
		Color? BorderColour = null, Color? BorderColour2 = null,
		PhotoShape Shape = PhotoShape.None, Color? Outside = null,
		bool CutLine = false, IReadOnlyList<TextLayer>? Texts = null)
	{
		// Values are stored exactly as passed. BorderWidth is not checked against any range, and a
		// null colour is kept as null rather than resolved, so the style's default colour is only
		// filled in later by Colour1 and Colour2.
		this.Border = Border;
		this.BorderWidth = BorderWidth;
		// Record equality compares these stored nullable colours, not Colour1 and Colour2. A Solid
		// decor with BorderColour null and one with an explicit white look the same but compare
		// unequal.
		this.BorderColour = BorderColour;
		this.BorderColour2 = BorderColour2;
		this.Shape = Shape;
		this.Outside = Outside;
		this.CutLine = CutLine;
		// The list is stored as the given reference. Record equality compares Texts with that list
		// type's own Equals, so two separate lists with the same items make decors equal only if
		// the list type defines value equality.
		this.Texts = Texts;
	}

	/// <summary>
	/// The constructor always assigns Border after this initializer runs, so the constructor's
	/// default argument decides what a new Decor gets. The same holds for Shape.
	/// </summary>
	public BorderStyle Border { get; init; } = BorderStyle.None;

	/// <summary>Border thickness.</summary>
	public double BorderWidth { get; init; }

	/// <summary>
	/// The border's colour. Null when nothing was picked, which reads back as the usual
	/// colour for that style. Use <see cref="Colour1"/> to read it, which fills that colour
	/// back in when nothing is stored.
	/// </summary>
	public Color? BorderColour { get; init; }

	/// <summary>
	/// The colour of the part that is NOT the border, for the styles that have one (the
	/// hearts or stars between their corners; the Holly leaves). Same nullability and
	/// the same reinterpretation as <see cref="BorderColour"/>. Styles with no second part
	/// ignore it.
	/// </summary>
	public Color? BorderColour2 { get; init; }

	/// <summary>
	/// IsPlain checks only Border, Shape and Texts. A decor with Shape None and only an Outside
	/// colour or CutLine set still counts as plain.
	/// </summary>
	public PhotoShape Shape { get; init; } = PhotoShape.None;

	/// <summary>
	/// What shows OUTSIDE the shaped boundary. Null: white. A colour: that colour
	/// in solid.
	/// </summary>
	public Color? Outside { get; init; }

	/// <summary>
	/// Whether the cut line option is on. Off by default.
	/// </summary>
	public bool CutLine { get; init; }

	/// <summary>
	/// The words and graphics laid on TOP of the finished picture, in reading order. Null or
	/// empty is a look with nothing extra.
	/// </summary>
	public IReadOnlyList<TextLayer>? Texts { get; init; }

	/// <summary>
	/// True when nothing is set and no text is laid on: the picture on its own.
	/// </summary>
	public bool IsPlain => Border == BorderStyle.None && Shape == PhotoShape.None
		&& (Texts == null || Texts.Count == 0);

	/// <summary>
	/// The border's colour, whether or not one was stored: the user's pick, or the look each
	/// style is known by when nothing was picked.
	/// </summary>
	public Color Colour1 => BorderColour
		?? DefaultColour(Border);

	/// <summary>
	/// The secondary colour the same way: a stored pick, or the usual second colour for the
	/// style (the shapes between a frame's corners, the holly leaves).
	/// </summary>
	public Color Colour2 => BorderColour2
		?? DefaultColour2(Border);

	/// <summary>
	/// What the second colour is FOR in a style, for the flyout to label its second swatch;
	/// null when the style has no second colour at all.
	/// </summary>
	public static string? SecondColourName(BorderStyle s) => s switch
	{
		BorderStyle.Keyline or BorderStyle.DoubleLine or BorderStyle.ArtDeco
			or BorderStyle.Victorian => "Lines",
		BorderStyle.Mat or BorderStyle.Floating => "Backing",
		BorderStyle.Stamp or BorderStyle.FilmStrip => "Holes",
		BorderStyle.Scalloped or BorderStyle.TornPaper or BorderStyle.Wavy
			or BorderStyle.BrushStroke => "Background",
		BorderStyle.Dashed or BorderStyle.Dotted or BorderStyle.Confetti
			or BorderStyle.Laurel or BorderStyle.OrnateFrame or BorderStyle.Hearts
			or BorderStyle.Stars or BorderStyle.Snowflakes or BorderStyle.Flowers
			or BorderStyle.Holly => "Accents",
		_ => null
	};

	/// <summary>
	/// Colour1 falls back to this when BorderColour is null. For example, an unset Gilded or
	/// OrnateFrame gives 201,154,46, while any style not listed gives white, including Solid and
	/// None.
	/// </summary>
	private static Color DefaultColour(BorderStyle s) => s switch
	{
		BorderStyle.FilmStrip => Color.FromRgb(20, 20, 20),    // dark frame, white holes
		BorderStyle.Gilded or BorderStyle.OrnateFrame => Color.FromRgb(201, 154, 46),
		BorderStyle.Mat => Color.FromRgb(244, 240, 230),       // card-stock white
		BorderStyle.Holly => Color.FromRgb(250, 247, 240),     // cream background
		BorderStyle.Scalloped => Color.FromRgb(244, 194, 194),
		BorderStyle.Wavy => Color.FromRgb(159, 211, 242),
		_ => Colors.White
	};

	/// <summary>
	/// Colour2 falls back to this when BorderColour2 is null. For example, Hearts gives 224,62,90,
	/// and any style not listed, such as Keyline or Dashed, gets the 51,51,51 grey. The result is
	/// produced even for styles where SecondColourName is null.
	/// </summary>
	private static Color DefaultColour2(BorderStyle s) => s switch
	{
		BorderStyle.FilmStrip => Colors.White,     // the sprocket holes
		BorderStyle.Hearts => Color.FromRgb(224, 62, 90),
		BorderStyle.ArtDeco or BorderStyle.Gilded or BorderStyle.Stars => Color.FromRgb(201, 154, 46),
		BorderStyle.Snowflakes => Color.FromRgb(91, 155, 213),
		BorderStyle.Flowers => Color.FromRgb(232, 126, 169),
		BorderStyle.Laurel or BorderStyle.Holly => Color.FromRgb(46, 125, 50),
		BorderStyle.Confetti => Color.FromRgb(232, 93, 63),
		BorderStyle.Floating => Color.FromRgb(43, 43, 43),
		BorderStyle.Mat => Color.FromRgb(58, 58, 58),
		BorderStyle.OrnateFrame => Color.FromRgb(122, 82, 18),
		BorderStyle.Scalloped or BorderStyle.Wavy => Colors.White,
		BorderStyle.TornPaper or BorderStyle.BrushStroke => Color.FromRgb(43, 43, 43),
		_ => Color.FromRgb(51, 51, 51)
	};

	/// <summary>
	/// The out parameters come in the constructor's order, so new Decor(a, b, c, d, e, f, g, h)
	/// deconstructs back to the same eight values. The colours come out as stored, nulls included,
	/// not as Colour1 and Colour2.
	/// </summary>
	public void Deconstruct(out BorderStyle Border, out double BorderWidth,
		out Color? BorderColour, out Color? BorderColour2,
		out PhotoShape Shape, out Color? Outside,
		out bool CutLine, out IReadOnlyList<TextLayer>? Texts)
	{
		Border = this.Border;
		BorderWidth = this.BorderWidth;
		BorderColour = this.BorderColour;
		BorderColour2 = this.BorderColour2;
		Shape = this.Shape;
		Outside = this.Outside;
		CutLine = this.CutLine;
		Texts = this.Texts;
	}

	/// <summary>
	/// Presentation order for the dropdown, grouped Classic, Creative, Fancy (the enum
	/// groups them the same way). The label is the plain everyday description; the hint is
	/// greyed text after a separator. Picks the layout only, never a value: nothing saved
	/// depends on this order.
	/// </summary>
	public static readonly (BorderStyle Style, string Label, string Hint)[] Styles =
	{
		(BorderStyle.None, "No border", ""),
		// Classic
		(BorderStyle.Solid, "Solid", "Classic"),
		(BorderStyle.Keyline, "Keyline", "Classic"),
		(BorderStyle.DoubleLine, "Double line", "Classic"),
		(BorderStyle.Mat, "Mat", "Classic"),
		(BorderStyle.Polaroid, "Polaroid", "Classic"),
		(BorderStyle.Rounded, "Rounded", "Classic"),
		(BorderStyle.Floating, "Floating", "Classic"),
		// Creative
		(BorderStyle.Scalloped, "Scalloped", "Creative"),
		(BorderStyle.TornPaper, "Torn paper", "Creative"),
		(BorderStyle.Wavy, "Wavy", "Creative"),
		(BorderStyle.Dashed, "Dashed", "Creative"),
		(BorderStyle.Dotted, "Dotted", "Creative"),
		(BorderStyle.Stamp, "Stamp", "Creative"),
		(BorderStyle.FilmStrip, "Film strip", "Creative"),
		(BorderStyle.BrushStroke, "Brush stroke", "Creative"),
		(BorderStyle.Confetti, "Confetti", "Creative"),
		// Fancy
		(BorderStyle.ArtDeco, "Art deco", "Fancy"),
		(BorderStyle.Victorian, "Victorian", "Fancy"),
		(BorderStyle.Laurel, "Laurel", "Fancy"),
		(BorderStyle.Gilded, "Gilded", "Fancy"),
		(BorderStyle.OrnateFrame, "Ornate frame", "Fancy"),
		(BorderStyle.Hearts, "Hearts", "Fancy"),
		(BorderStyle.Stars, "Stars", "Fancy"),
		(BorderStyle.Snowflakes, "Snowflakes", "Fancy"),
		(BorderStyle.Flowers, "Flowers", "Fancy"),
		(BorderStyle.Holly, "Holly", "Fancy"),
	};

	/// <summary>Presentation order for the shapes dropdown: first the no-shape rectangle,
	/// then the others in enum order.</summary>
	public static readonly string[] ShapeNames =
	{
		"No shape (rectangle)", "Circle", "Oval", "Diamond", "Inverted corners",
		"Rounded", "Hexagon", "Heart", "Star", "Arch"
	};
}
