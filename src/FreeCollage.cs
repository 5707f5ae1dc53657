/*
 * FreeCollage holds a collage sheet's settings and pieces, saves them as indented JSON, lays the
 * pieces out in three ways and rasterises the result. The three arrange methods use a preset grid
 * from Sheets.Cells, a tidy grid or a seeded scatter. Each one overwrites every piece's X, Y, W, H
 * and Angle in place. The grid and scatter layouts also reset each piece's crop centre and zoom,
 * while the preset layout keeps them. Render reads those same fields in sheet pixels and
 * multiplies them by its scale factor.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVex;

/// A collage made of scattered, overlapping, rotatable photos on a sheet (.mscollage). Every
/// piece is a box in image pixels (Y down, top-left origin); rotation is around the photo's centre.
public sealed class FreeCollage
{
    // Corners rounds the photo's corners (each photo's own box); Title puts a heading across the top of the sheet.
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    public const string Extension = ".mscollage";

    public int Version { get; set; } = 1;
    public int Width { get; set; } = 3000;       // print pixels
    public int Height { get; set; } = 2000;
    public double Dpi { get; set; } = 96;
    public string Background { get; set; } = "#FFFFFFFF";
    public double Border { get; set; } = 0.04;   // white frame around each photo, as a fraction of the photo's shorter side
    public bool Shadow { get; set; } = true;
    public List<FreePiece> Pieces { get; set; } = new();
    /// An arranged preset, or Free when arranged by hand. Spacing and Margin are fractions of the
    /// shorter side, kept so the arrangement can be re-laid-out later.
    public string Layout { get; set; } = "Free";
    public double Spacing { get; set; } = 0.01;
    public double Margin { get; set; } = 0.02;
    public double Corners { get; set; } = 0;     // rounded corners, as a fraction of the shorter side
    public string? Title { get; set; }           // printed across the top of the sheet

    [JsonIgnore]
    public Editing.CollageLayout? Preset => Enum.TryParse(Layout, out Editing.CollageLayout p) ? p : null;
    [JsonIgnore]
    public Rect TitleBox => string.IsNullOrWhiteSpace(Title) ? Rect.Empty
        : new Rect(Margin * Math.Min(Width, Height), Margin * Math.Min(Width, Height),
                   Math.Max(1, Width - 2 * Margin * Math.Min(Width, Height)), Math.Min(Width, Height) * 0.09);

    /// Lay the pieces out on their preset grid (even cells, uniform gutters, no rotation), keeping their photos.
    public void ArrangePreset()
    {
        if (Preset is not { } preset || Pieces.Count == 0)
            return;
        double unit = Math.Min(Width, Height);
        double gutter = Spacing * unit, marg = Margin * unit;
        double titleH = TitleBox.IsEmpty ? 0 : TitleBox.Height;
        // The content area starts below the title strip: on the sheet above its top is 220 and its
        // height is 2000-80-180 = 1740.
        var content = new Rect(marg, marg + titleH, Math.Max(1, Width - 2 * marg), Math.Max(1, Height - 2 * marg - titleH));
        // Cells come back as fractions of the content area, which is why they are multiplied by
        // its width and height. Pieces beyond the returned cell count keep their old boxes.
        var cells = Editing.Sheets.Cells(preset, Pieces.Count, content.Width / content.Height);
        for (int i = 0; i < Math.Min(cells.Count, Pieces.Count); i++)
        {
            var piece = Pieces[i];
            var c = cells[i];
            // Each cell is inset by half a gutter on every side, so neighbouring photos end up one
            // full gutter apart: Spacing 0.01 on 2000 gives 20, so 10 per side.
            piece.X = content.X + c.X * content.Width + gutter / 2;
            piece.Y = content.Y + c.Y * content.Height + gutter / 2;
            piece.W = Math.Max(1, c.Width * content.Width - gutter);
            piece.H = Math.Max(1, c.Height * content.Height - gutter);
            piece.Angle = 0;
        }
    }

    public Color BackgroundColour => (Color)ColorConverter.ConvertFromString(Background);

    public string ToJson() => JsonSerializer.Serialize(this, Options);
    public static FreeCollage FromJson(string json) => JsonSerializer.Deserialize<FreeCollage>(json, Options) ?? new();
    public void SaveTo(string path) => File.WriteAllText(path, ToJson());
    public static FreeCollage Load(string path) => FromJson(File.ReadAllText(path));

    /// Rasterise the whole sheet: centred-cropped photos in their frames, rotated in place, each with a soft shadow. scale multiplies Width/Height.
    public BitmapSource Render(double scale = 1)
    {
        // Output size is at least 2x2 pixels however small the scale.
        int pxW = Math.Max(2, (int)Math.Round(Width * scale)), pxH = Math.Max(2, (int)Math.Round(Height * scale));
        var dv = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
        // Caches bitmaps for this call only, keyed by path (case-insensitive) and requested size,
        // so a photo used twice at one size loads once.
        var source = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(BackgroundColour), null, new Rect(0, 0, pxW, pxH));
            if (!TitleBox.IsEmpty)
            {
                var tb = TitleBox;
                // TitleBox is in sheet pixels and is scaled to match the render size.
                tb.Scale(scale, scale);
                Editing.Sheets.DrawText(dc, Title!.Trim(), tb, tb.Height * 0.55, Editing.Sheets.Ink(BackgroundColour),
                                        FontWeights.SemiBold, center: true);
            }
            foreach (var piece in Pieces)
            {
                var r = new Rect(piece.X * scale, piece.Y * scale, Math.Max(1, piece.W * scale), Math.Max(1, piece.H * scale));
                double unit = Math.Min(r.Width, r.Height);
                double band = Border * unit, cornerR = Corners * unit;
                // The photo sits inside the white band. If the band would leave less than a pixel,
                // the photo fills the whole box instead.
                var inner = Rect.Inflate(r, -band, -band);
                if (inner.Width < 1 || inner.Height < 1)
                    inner = r;
                // Rotation is pushed before the shadow and frame so all three turn together about
                // the box centre; the matching Pop is at the end of the loop.
                dc.PushTransform(new RotateTransform(piece.Angle, r.X + r.Width / 2, r.Y + r.Height / 2));
                if (Shadow)
                {
                    // Four translucent layers are drawn largest first, each shifted down-right by
                    // s. With unit 1000, s is 25 and the outermost layer grows by 35 on every
                    // side.
                    double s = unit * 0.025;
                    for (int i = 4; i >= 1; i--)
                    {
                        var sr = Rect.Inflate(r, i * s * 0.35, i * s * 0.35);
                        sr.Offset(s, s);
                        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(18, 0, 0, 0)), null, sr,
                            cornerR + i * s * 0.35, cornerR + i * s * 0.35);
                    }
                }
                // The white frame is drawn only when Border gives a positive band.
                if (band > 0)
                    dc.DrawRoundedRectangle(Brushes.White, null, r, cornerR, cornerR);
                // Decode size is the inner box's longer side times the zoom, plus 10% headroom,
                // kept within 64..6000. An inner box of 900x600 at zoom 1 needs 990.
                int need = (int)Math.Clamp(Math.Max(inner.Width, inner.Height) * Math.Max(1, piece.Zoom) * 1.1, 64, 6000);
                string key = piece.Path + "|" + need;
                if (!source.TryGetValue(key, out var bmp))
                {
                    try { bmp = Editing.ImageTools.Load(piece.Path, need); }
                    catch { bmp = null; }
                    source[key] = bmp!;
                }
                if (bmp is null)
                {
                    dc.DrawRectangle(Brushes.Gray, null, inner);
                }
                else
                {
                    // Source and target aspect ratios plus the piece's centre and zoom choose the
                    // crop; CropOrPad fills anything outside the image with white.
                    var crop = FramingView.CropRect(bmp.PixelWidth / (double)bmp.PixelHeight, inner.Width / inner.Height, new System.Windows.Point(piece.CX, piece.CY), piece.Zoom,
                                                    out var _);
                    // The photo's corner radius is smaller than the frame's by 0.6 of the band, so
                    // its clip sits inside the rounded frame.
                    double photoR = Math.Max(0, cornerR - band * 0.6);
                    dc.PushClip(new RectangleGeometry(inner, photoR, photoR));
                    dc.DrawImage(Editing.ImageTools.CropOrPad(bmp, crop, Colors.White), inner);
                    dc.Pop();
                }
                dc.Pop();
            }
        }
        // Pixel size is fixed by pxW and pxH; Dpi is applied afterwards through WithDpi.
        return Editing.ImageTools.WithDpi(Editing.ImageTools.Render(dv, pxW, pxH, 96), Dpi);
    }

    /// A piece's photo size: its own aspect ratio, the longer side fixed at size.
    public static Size BoxFor(string path, double size)
    {
        double r = 1.5; // 3:2 fallback
        try
        {
            var (pw, ph, rot) = Editing.ImageTools.Probe(path);   // stored, with the EXIF turn in rot
            // A 90° or 270° EXIF turn swaps width and height. If Probe throws, the 3:2 fallback
            // stays.
            r = rot % 180 != 0 ? (double)ph / pw : (double)pw / ph;
        }
        catch { }
        // The longer side becomes size: at 1000, ratio 1.5 gives 1000x666.7 and ratio 0.75 gives
        // 750x1000.
        return r >= 1 ? new Size(size, size / r) : new Size(size * r, size);
    }

    /// Lay the pieces out in a tidy grid: no overlap, no rotation, each photo centre-cropped to fill its cell.
    public void ArrangeGrid()
    {
        int n = Pieces.Count;
        if (n == 0)
            return;
        // Columns follow the sheet's shape: 5 pieces on 3000x2000 give round(sqrt(7.5)) = 3
        // columns and 2 rows.
        int cols = Math.Max(1, (int)Math.Round(Math.Sqrt((double)n * Width / Height)));
        int rows = (int)Math.Ceiling(n / (double)cols);
        double gutter = Math.Min(Width, Height) * 0.04;
        // With a gutter of 0.04×2000 = 80, cells are (3000-80)/3 ≈ 973.3 wide and (2000-80)/2 =
        // 960 tall; a half gutter at the edges completes the sheet.
        double cellW = (Width - gutter) / cols, cellH = (Height - gutter) / rows;
        for (int i = 0; i < n; i++)
        {
            var piece = Pieces[i];
            var cell = new Rect(gutter / 2 + (i % cols) * cellW, gutter / 2 + (i / cols) * cellH, cellW, cellH);
            // the photo's own shape (so nothing is stretched), scaled to the largest size that fits in the cell
            var box = BoxFor(piece.Path, 1000);
            // The photo fits the cell less half a gutter and is then centred in it.
            double scale = Math.Min((cell.Width - gutter / 2) / box.Width, (cell.Height - gutter / 2) / box.Height);
            piece.W = box.Width * scale;
            piece.H = box.Height * scale;
            piece.X = cell.X + (cell.Width - piece.W) / 2;
            piece.Y = cell.Y + (cell.Height - piece.H) / 2;
            piece.Angle = 0;
            piece.CX = piece.CY = 0.5; piece.Zoom = 1;
        }
    }

    /// Scatter the pieces: a seeded grid, each photo jittered within its cell and turned up to 10 degrees either way,
    /// never over the sheet's edge.
    public void ArrangeScatter(int seed)
    {
        int n = Pieces.Count;
        if (n == 0)
            return;
        // The same seed and piece order always give the same layout. Each piece draws two position
        // values and then one angle, in that order.
        var rnd = new Random(seed);
        int cols = Math.Max(1, (int)Math.Round(Math.Sqrt((double)n * Width / Height)));
        int rows = (int)Math.Ceiling(n / (double)cols);
        double cw = (double)Width / cols, ch = (double)Height / rows;
        for (int i = 0; i < n; i++)
        {
            var piece = Pieces[i];
            var box = BoxFor(piece.Path, 1000);
            // Each photo takes at most 95% of its cell in either direction.
            double scale = Math.Min(cw * 0.95 / box.Width, ch * 0.95 / box.Height);
            piece.W = box.Width * scale;
            piece.H = box.Height * scale;
            // The centre moves by up to ±12.5% of the cell width; the next line does the same with
            // the cell height.
            double cx = (i % cols + 0.5) * cw + (rnd.NextDouble() - 0.5) * cw * 0.25;    // variety within the cell
            double cy = (i / cols + 0.5) * ch + (rnd.NextDouble() - 0.5) * ch * 0.25;
            double m = Math.Min(Width, Height) * 0.03;
            // The clamp keeps the unrotated box at least m from the edges. Max keeps the upper
            // bound at least the lower one when a photo is wider than the sheet allows.
            cx = Math.Clamp(cx, piece.W / 2 + m, Math.Max(piece.W / 2 + m, Width - piece.W / 2 - m));
            cy = Math.Clamp(cy, piece.H / 2 + m, Math.Max(piece.H / 2 + m, Height - piece.H / 2 - m));
            piece.X = cx - piece.W / 2;
            piece.Y = cy - piece.H / 2;
            // The angle lies in [-10, 10) degrees, rounded to tenths.
            piece.Angle = Math.Round((rnd.NextDouble() - 0.5) * 20, 1);
            piece.CX = piece.CY = 0.5;
            piece.Zoom = 1;
        }
    }
}
