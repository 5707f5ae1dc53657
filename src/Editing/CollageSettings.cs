/*
 * Holds init-only collage options, with a default 2400 × 1600 canvas, white background and 96 DPI.
 */
using System.Windows;
using System.Windows.Media;

namespace CalvaVex.Editing;

/// <summary>
/// As a record, it compares by value and is copied with with-expressions.
/// </summary>
public sealed record CollageSettings
{
    public int Width { get; init; } = 2400;
    public int Height { get; init; } = 1600;
    public CollageLayout Layout { get; init; }
    public double Spacing { get; init; } = 0.01;
    public double Margin { get; init; } = 0.02;
    public double Corners { get; init; }
    public Color Background { get; init; } = Colors.White;
    public string Title { get; init; }
    public double Dpi { get; init; } = 96;
}
