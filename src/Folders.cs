/*
 * Works out every folder the player reads and writes. When portable.txt sits beside the program,
 * all roots move into the program folder; otherwise the roaming application data, Pictures and
 * Videos folders are used. Snapshots and Recordings fall back to older folder names that already
 * exist. CreateDefaults makes the working folders through those same getters, and FixDriveLetters
 * rewrites saved JSON when a portable copy starts from another drive.
 */
using System;
using System.IO;
using System.Linq;

namespace CalvaVex;

// Store files in the program folder when portable.txt exists next to the exe.
static class Folders
{
    public const string PortableMarker = "portable.txt";
    public static string AppFolder { get; } =
        AppContext.BaseDirectory.TrimEnd('\\');
    /// <summary>
    /// Portable is read once, when the class first initialises, so adding or removing portable.txt
    /// takes effect only on the next start.
    /// </summary>
    public static bool Portable { get; } =
        File.Exists(Path.Combine(AppFolder, PortableMarker));
    public static string Data =>
        Environment.GetEnvironmentVariable("MVP_DATADIR") is { Length: > 0 } testData ? testData :
        Portable ? Path.Combine(AppFolder, "Data")
                 : Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData), "calvaVex");
    // Media files go to the Windows Pictures/Videos folders under "calvaVex",
    // or to "My files" in the program folder when portable.
    static string PicturesRoot => Portable ? Path.Combine(AppFolder, "My files")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "calvaVex");
    static string VideosRoot => Portable ? Path.Combine(AppFolder, "My files")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "calvaVex");
    static string MyPictures =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    static string MyVideos =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

    // An older folder that already holds pictures wins (old installs), else the new one.
    public static string Snapshots {
        get {
            var primary = Path.Combine(PicturesRoot, "Snapshots");
            if (Portable || Directory.Exists(primary)) return primary;
            // The first candidate, MyPictures\calvaVex, is PicturesRoot itself, so snapshots kept
            // directly in it are still found; candidates are tried in this order, and only
            // top-level files are checked.
            foreach (var dir in new[] { "calvaVex", "videoStuf", "Multi Video Player" }
                         .Select(n => Path.Combine(MyPictures, n))) {
                // ignore folders that hold no pictures
                if (Directory.Exists(dir) && Directory.EnumerateFiles(dir).Any(MainWindow.IsImageFile)) return dir;
            }
            return primary;
        }
    }
    // An existing older recordings folder wins, else the new one.
    public static string Recordings {
        get {
            var primary = Path.Combine(VideosRoot, "Recordings");
            if (Portable || Directory.Exists(primary)) return primary;
            // Unlike Snapshots, an older recordings folder wins merely by existing, even when it
            // is empty.
            return new[] { "calvaVex Recordings", "videoStuf Recordings", "Multi Video Player Recordings" }
                       .Select(n => Path.Combine(MyVideos, n))
                       .FirstOrDefault(Directory.Exists) ?? primary;
        }
    }
    public static string Resized => Path.Combine(PicturesRoot, "Resized");
    public static string MadePictures => Path.Combine(PicturesRoot, "Made");
    public static string MadeVideos => Path.Combine(VideosRoot, "Made");
    public static string Prints => Path.Combine(PicturesRoot, "Prints");

    // Make the Snapshots, Recordings, Resized, Made and Made videos folders if they do not exist.
    public static void CreateDefaults() {
        foreach (var dir in new[] { Snapshots, Recordings, Resized, MadePictures, MadeVideos }) {
            // A failure on one folder is ignored so the others are still tried; when no older
            // folder qualified, the primary folder is created here and wins from then on.
            try { Directory.CreateDirectory(dir); } catch { }
        }
    }

    // Change the remembered drive letter in saved paths when the USB
    // key has moved to another letter since the last run.
    public static string FixDriveLetters(string json, string lastRoot, out bool changed) {
        // Matches a root as it starts a JSON string value: a quote plus the root with its
        // backslashes doubled, so a lastRoot of E:\ matches the text "E:\\ and only paths that
        // begin a value are rewritten.
        static string Esc(string r) => "\"" + r.Replace(@"\", @"\\");
        changed = false;
        var currentRoot = Path.GetPathRoot(AppFolder);
        if (!Portable || string.IsNullOrEmpty(lastRoot) ||
            string.IsNullOrEmpty(currentRoot) ||
            string.Equals(lastRoot, currentRoot, StringComparison.OrdinalIgnoreCase))
            return json;
        // changed is set whenever the roots differ, even if no saved path used the old root.
        changed = true;
        return json.Replace(Esc(lastRoot), Esc(currentRoot), StringComparison.OrdinalIgnoreCase);
    }

    // The drive the program runs from, e.g. "E:\".
    public static string DriveRoot => Path.GetPathRoot(AppFolder) ?? "";
}
