/*
 * Holds one queued file's display state and edit settings. Thumb, Info and Status raise
 * PropertyChanged with their own names through OnPropertyChanged, so bound views refresh. Output, the framing,
 * crop, rotation, look, decor and Seconds are plain properties and raise no notification.
 */
using CalvaVex.Editing;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Windows;
namespace CalvaVex;

/// <summary>
/// One queued media file: its thumbnail, info and status for display, and the
/// edit settings applied when it is converted.
/// </summary>
sealed class MediaItem : INotifyPropertyChanged
{
    public required string Path { get; init; }
    /// <summary>
    /// Path is init-only, so Name is fixed once the item is built and needs no change notification.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
    private string _info = "";
    private string _status = "";
    private BitmapSource? _thumb;

    public BitmapSource? Thumb
    {
        get => _thumb;
        set { _thumb = value; OnPropertyChanged(); }
    }
    public string Info { get => _info; set { _info = value; OnPropertyChanged(); } }
    public string Status { get => _status; set { _status = value; OnPropertyChanged(); } }

    /// <summary>The file this job writes; null when none is set.</summary>
    public string? Output { get; set; }

    /// <summary>Centre of the framed area, if one is set.</summary>
    public Point? FrameCenter { get; set; }

    /// <summary>
    /// A zoom of 1 is the starting value for every item.
    /// </summary>
    public double FrameZoom { get; set; } = 1;
    /// <summary>The crop, if any.</summary>
    public CropBox? Crop { get; set; }
    public int Turn { get; set; }
    /// <summary>Free rotation angle in degrees, on top of <see cref="Turn"/>.</summary>
    public double Angle { get; set; }
    public LookSettings Look { get; set; } = LookSettings.None;
    public Decor Decor { get; set; } = Decor.None;

    public double Seconds { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises the event for
    /// itself without passing a string.
    /// </summary>
    void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
