using System.Windows;
using CalvaVex.Editing;

namespace CalvaVex;

/// <summary>One picture going on the paper: the file, its turn in degrees (a multiple of 90), the tilt under that, where the centre of that turned picture is, how much it's zoomed in, the adjustments to print it with, its decoration and its crop.</summary>
internal sealed record PrintPic(
    string Path,
    int Turn = 0,
    double Angle = 0,
    Point? Center = null,
    double Zoom = 1,
    LookSettings? Look = null,
    Decor? Decor = null,
    CropBox? Crop = null);
