/*
 * Frame thumbnails for the creator's timeline, kept by file path for as long as the program runs.
 * The first ask for a path starts reading its thumbnails in the background and gives back the set
 * as it stands (empty at first); each thumbnail joins the set on the owner's thread and redraws
 * the owner, so clips fill in as the frames arrive.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalvaVex.Editing;

namespace CalvaVex.Creator;

internal static class Thumbs
{
    /// <summary>Thumbnails read from each video along its length.</summary>
    const int Count = 40;
    /// <summary>How wide each thumbnail is, in pixels.</summary>
    const int Width = 160;

    static readonly Dictionary<string, SortedList<double, BitmapSource>> _sets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The thumbnails of a file keyed by source seconds; a picture has one, at 0. Asks made on the
    /// UI thread only, so the sets are changed on that thread alone.
    /// </summary>
    public static SortedList<double, BitmapSource> For(string? path, bool picture, FrameworkElement owner)
    {
        if (path == null) return new();
        if (_sets.TryGetValue(path, out var set)) return set;
        _sets[path] = set = new();
        var ui = owner.Dispatcher;
        void Got(double at, BitmapSource b)
        {
            b.Freeze();
            ui.BeginInvoke(() => { set[at] = b; owner.InvalidateVisual(); });
        }
        Task.Run(() =>
        {
            try
            {
                if (picture) Got(0, ImageTools.Load(path, Width, 0));
                else VideoEditor.Thumbnails(path, Count, Width, (_, at, px, w, h) =>
                    Got(at.TotalSeconds, BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4)), CancellationToken.None);
            }
            catch (Exception ex) { App.Log("Creator thumbnails: " + ex.Message); }
        });
        return set;
    }

    /// <summary>The thumbnail taken nearest to a source second; null for an empty set.</summary>
    public static ImageSource? Nearest(SortedList<double, BitmapSource> set, double seconds)
    {
        BitmapSource? best = null;
        double gap = double.MaxValue;
        foreach (var (at, b) in set)
            if (Math.Abs(at - seconds) < gap) { gap = Math.Abs(at - seconds); best = b; }
        return best;
    }
}
