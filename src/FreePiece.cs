/*
 * Holds one piece's path, crop centre and zoom, box and angle in degrees. Copy is a
 * member-by-member copy, independent because every member is a number or a string.
 */
using System.Windows;

namespace CalvaVex;

public sealed class FreePiece
{
	public string Path { get; set; } = "";
	public double CX { get; set; } = 0.5;
	public double CY { get; set; } = 0.5;
	public double Zoom { get; set; } = 1;
	public double X { get; set; }
	public double Y { get; set; }
	public double W { get; set; }
	public double H { get; set; }
	public double Angle { get; set; }           // degrees in the plane
	public Point Centre => new(X + W / 2, Y + H / 2);
	public FreePiece Copy() => (FreePiece)MemberwiseClone();
}
