/*
 * The picture tools' rules that need no drawing: how the picture editor names and formats what it
 * saves, and how the colour looks change pixels when a look is graded onto a small BGRA buffer.
 */
using System.Runtime.InteropServices;
using CalvaVex.Editing;
using Xunit;

namespace CalvaVex.Tests;

public class PicturesTests
{
    [Fact]
    public void SavedPicturesTakeTheFormatsExtensionAndAFreeNumberedName()
    {
        string folder = Directory.CreateDirectory(Path.Combine(TestRun.DataFolder, "picture names")).FullName;
        File.WriteAllText(Path.Combine(folder, "photo (edited).png"), "");
        File.WriteAllText(Path.Combine(folder, "photo (edited) (2).png"), "");

        // A JPEG saved as PNG is named .png, and taken names are skipped, never overwritten.
        string ext = ImageTools.Extension(ImageFormat.Png, Path.Combine(folder, "photo.jpg"));
        Assert.Equal(".png", ext);
        Assert.Equal(Path.Combine(folder, "photo (edited) (3).png"), ImageTools.FreeName(folder, "photo (edited)", ext));
        Assert.Equal(Path.Combine(folder, "photo.png"), ImageTools.FreeName(folder, "photo", ext));
    }

    [Fact]
    public void SameAsOriginalKeepsOnlyAWritableFormatAndUnknownOnesBecomeJpeg()
    {
        Assert.Equal(".JPEG", ImageTools.Extension(ImageFormat.SameAsOriginal, "holiday.JPEG"));
        Assert.Equal(".jpg", ImageTools.Extension(ImageFormat.SameAsOriginal, "phone.heic"));
        Assert.Equal(ImageFormat.Tiff, ImageTools.FormatOf(".TIFF"));
        Assert.Equal(ImageFormat.Png, ImageTools.FormatOf("png"));
        Assert.Equal(ImageFormat.Jpeg, ImageTools.FormatOf(".webp"));
    }

    /// <summary>Two pixels, orange and dark blue, half transparent, graded with the look.</summary>
    static byte[] Graded(LookSettings look)
    {
        byte[] px = [50, 100, 200, 128, 90, 60, 30, 128];
        var pin = GCHandle.Alloc(px, GCHandleType.Pinned);
        try { new ColourGrade(look, 1).Apply(pin.AddrOfPinnedObject(), 2, 1, 8); }
        finally { pin.Free(); }
        return px;
    }

    [Fact]
    public void APlainLookLeavesPixelsAsTheyAre()
        => Assert.Equal([50, 100, 200, 128, 90, 60, 30, 128], Graded(LookSettings.None));

    [Fact]
    public void BlackAndWhiteTurnsEachPixelToItsGreyAndKeepsAlpha()
    {
        var px = Graded(new LookSettings(PhotoLook.BlackAndWhite, 1, 0, 0));
        // Orange's grey is 0.299·200 + 0.587·100 + 0.114·50 ≈ 124; dark blue's ≈ 55.
        for (int i = 0; i < 3; i++) Assert.InRange(px[i], 121, 127);
        for (int i = 4; i < 7; i++) Assert.InRange(px[i], 52, 58);
        Assert.Equal(128, px[3]);
        Assert.Equal(128, px[7]);
    }
}
