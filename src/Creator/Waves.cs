/*
 * Sound peaks for the creator's timeline, kept by file path for as long as the program runs. The
 * first ask for a path reads the whole sound in the background, keeping the loudest sample of
 * every fiftieth of a second, and redraws the owner once they are all in.
 */
using System.Windows;
using CalvaVex.Editing;

namespace CalvaVex.Creator;

internal static class Waves
{
    /// <summary>Peaks kept a second of source.</summary>
    public const int PerSecond = 50;

    /// <summary>Null while a path is still being read, and for good when it has no sound.</summary>
    static readonly Dictionary<string, float[]?> _peaks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The peaks of a file, 0..1, or null until they are ready. Asked on the UI thread only.</summary>
    public static float[]? For(string? path, FrameworkElement owner)
    {
        if (path == null) return null;
        if (_peaks.TryGetValue(path, out var got)) return got;
        _peaks[path] = null;
        var ui = owner.Dispatcher;
        Task.Run(() =>
        {
            try
            {
                var peaks = Read(path);
                ui.BeginInvoke(() => { _peaks[path] = peaks; owner.InvalidateVisual(); });
            }
            catch (Exception ex) { App.Log("Creator wave: " + ex.Message); }
        });
        return null;
    }

    /// <summary>Reads the sound through 48 kHz stereo, one block of frames a peak.</summary>
    static float[]? Read(string path)
    {
        using var reader = new PcmReader(path, false);
        if (!reader.HasAudio) return null;
        const int block = 48000 / PerSecond;
        var peaks = new float[(int)Math.Ceiling(VideoEditor.SoundDuration(path).TotalSeconds * PerSecond)];
        var buf = new short[block * 2];
        for (int i = 0; i < peaks.Length; i++)
        {
            // A short read leaves the cleared tail silent.
            Array.Clear(buf);
            reader.Read(buf, 0, block);
            int top = 0;
            foreach (short s in buf) top = Math.Max(top, Math.Abs((int)s));
            peaks[i] = top / 32768f;
        }
        return peaks;
    }
}
