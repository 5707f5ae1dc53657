/*
 * Holds every setting and list the program keeps between runs, read and written as one indented
 * JSON file, library.json, in the data folder. Load always hands back a usable object, falling
 * back to defaults, and Save writes the whole object again. DataDirectory works out the folder
 * and, outside portable mode, copies data over from older folders the first time. PrintChoices,
 * SavedList and SavedVideo are plain records nested in the same file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvaVex.Recording;

namespace CalvaVex;

/// <summary>
/// Watched folders, the last playlist and settings, kept between runs as JSON in the
/// program's data folder.
/// </summary>
public sealed class AppData
{
    /// <summary>
    /// The property initialisers are the defaults. A key missing from the JSON leaves its default
    /// in place, so an older file with fewer settings still loads (Loop stays true, for example),
    /// and keys no longer declared here are ignored.
    /// </summary>
    public List<string> Folders { get; set; } = new();
    public List<SavedList> Lists { get; set; } = new();
    public double PaneWidth { get; set; } = 300;
    public bool Loop { get; set; } = true;
    public bool ResumeLastSession { get; set; } = true;
    public bool PaneOpen { get; set; } = true;

    /// <summary>Paths the user has marked as favourites in the folder browser.</summary>
    public List<string> Favorites { get; set; } = new();
    /// <summary>Path to its rating.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, int> Ratings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Path to tags typed in for it.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, List<string>> Tags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool LibraryPanelOpen { get; set; } = true;
    public int BrowserView { get; set; } = 2;
    public double BrowserWidth { get; set; } = 1100;
    public double BrowserHeight { get; set; } = 700;
    /// <summary>How tall each panel under the main ones is, remembered so it opens as it was left.</summary>
    public double LayoutPanelHeight { get; set; } = 215;
    public double RecordPanelHeight { get; set; } = 300;
    public double EditPanelHeight { get; set; } = 250;
    /// <summary>
    /// EditVideoPaneWidth and the Creator sizes have no initialiser, so they are 0 until something
    /// is stored.
    /// </summary>
    public double EditVideoPaneWidth { get; set; }
    public string? CreatorFolder { get; set; }
    public double CreatorMediaWidth { get; set; }
    public double CreatorSettingsWidth { get; set; }
    public double CreatorTimelineHeight { get; set; }
    /// <summary>Most recently opened files.</summary>
    public List<string> Recent { get; set; } = new();
    public int RecentCount { get; set; } = 5;
    public List<string> FavouritePrintSizes { get; set; } = new();
    public List<string> RecentPrintSizes { get; set; } = new();
    /// <summary>Key to action, saved as the key's name.</summary>
    public Dictionary<string, string> KeyBindings { get; set; } = new();
    public string Theme { get; set; } = "Dark";

    /// <summary>The last thing printed, kept so printing again doesn't ask all over.</summary>
    public PrintChoices? PrintChoices { get; set; }
    public string? AudioDeviceId { get; set; }
    public bool FeatureMuteOthers { get; set; }
    public bool AutoHideControls { get; set; }

    public bool ResumePaused { get; set; }

    /// <summary>What was open when this last ran.</summary>
    public SavedList? LastSession { get; set; }

    /// <summary>Where the window was when last closed.</summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>How the Library list is sorted and which files it shows.</summary>
    public string? LibrarySort { get; set; }
    public string? LibraryShow { get; set; }

    /// <summary>Which panels under the toolbar are open, remembered between runs.</summary>
    public bool LayoutPanelOpen { get; set; }
    public bool RecordPanelOpen { get; set; }
    public bool EditPanelOpen { get; set; }

    public int PaneLayoutVersion { get; set; }

    public bool WebcamRound { get; set; } = true;
    public bool WebcamMirror { get; set; } = true;
    public double WebcamSize { get; set; } = 220;
    public double SlideshowSeconds { get; set; } = 5;

    /// <summary>Where the folder browser last was, so it opens there instead of on drives.</summary>
    public string? BrowserFolder { get; set; }

    /// <summary>Where a picture merge or PDF export saved to, so the next save starts there.</summary>
    public string? ImageOutFolder { get; set; }

    /// <summary>Size chosen last time in the picture tools' printer controls, kept as typed.</summary>
    public string? ImageToolPrintSize { get; set; }

    /// <summary>Folders each tool last saved to.</summary>
    public string? SnapshotFolder { get; set; }
    public string? RecordFolder { get; set; }
    public string? SplitFolder { get; set; }
    public string? JoinFolder { get; set; }
    public string? SoundFolder { get; set; }
    public string? ConvertFolder { get; set; }
    public string? TranscriptFolder { get; set; }
    public string? RecordingSnapshotFolder { get; set; }

    /// <summary>Where a saved playlist was last written, so the next save starts there.</summary>
    public string? PlaylistFolder { get; set; }

    public string? RecordMicId { get; set; }
    public bool RecordCursorArea { get; set; }

    /// <summary>Whether opening the recorders picks up the window they were last recording, rather than the screen.</summary>
    public bool RecordRememberRegion { get; set; } = true;

    /// <summary>Seconds to count down before recording actually starts.</summary>
    public int RecordDelay { get; set; }
    public bool RecordMinimize { get; set; }
    /// <summary>
    /// Enum settings such as these are written as their names rather than numbers, because of the
    /// JsonStringEnumConverter in Options, so reordering RecordingSound's members doesn't change
    /// what a saved file means.
    /// </summary>
    public RecordingSound RecordSoundArea { get; set; } = RecordingSound.ThisApp;
    public RecordingSound RecordSoundRegion { get; set; } = RecordingSound.AllSound;
    public bool RecordCursorRegion { get; set; } = true;
    public bool RecordClicks { get; set; }
    public bool RecordHalo { get; set; }
    public int RecordStopAfter { get; set; }
    public int RecordFps { get; set; } = 30;
    public string RecordQuality { get; set; } = "High";
    public int RecordMaxWidth { get; set; } = 1920;
    public string? RecordLastRegion { get; set; }
    public string? WebcamId { get; set; }
    public bool WebcamInArea { get; set; }
    public double[]? WebcamAreaSpot { get; set; }
    public double[]? WebcamWindowSpot { get; set; }

    /// <summary>Where Create saves new files.</summary>
    public string? CreateFolder { get; set; }
    public bool PlayNext { get; set; }
    public double[]? LastPopRect { get; set; }

    public bool FoldersMade { get; set; }
    public string? PortableRoot { get; set; }
    public bool UpdateCheck { get; set; } = true;
    public DateTime? UpdateLastCheck { get; set; }
    public string? UpdateInfo { get; set; }

    /// <summary>The newest version something has already been said about, so the same one is not announced twice.</summary>
    public string? UpdateAnnounced { get; set; }

    public string? LicenseKey { get; set; }
    public DateTime? LicenseLastSeen { get; set; }

    public Dictionary<string, DateTime> Trials { get; set; } = new();

    /// <summary>
    /// Every read works the path out again, including the old-folder check, so each caller, Log
    /// included, pays for a few directory probes.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            var path = CalvaVex.Folders.Data;
            // In portable mode the data folder is returned as it is and nothing is copied.
            if (CalvaVex.Folders.Portable) return path;
            // Data left under the program's earlier names is copied over once, so an existing
            // install loses nothing.
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The names are tried in order and the first folder that exists is used, so videoStuf
            // wins when both are present.
            var old = new[] { "videoStuf", "MultiVideoPlayer" }
                .Select(n => Path.Combine(roaming, n))
                .FirstOrDefault(Directory.Exists);
            // Copying happens only while the new folder doesn't exist. Once CreateDirectory has
            // run, later reads skip this step, so it happens once even if it failed partway. Only
            // top-level files are copied, not subfolders, and an existing file is never
            // overwritten.
            if (!Directory.Exists(path) && old != null)
            {
                try
                {
                    Directory.CreateDirectory(path);
                    foreach (var file in Directory.GetFiles(old))
                        File.Copy(file, Path.Combine(path, Path.GetFileName(file)));
                }
                catch { }
            }
            return path;
        }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// The path is rebuilt on each use from DataDirectory.
    /// </summary>
    private static string DataFile => Path.Combine(DataDirectory, "library.json");

    public static AppData Load()
    {
        try
        {
            if (File.Exists(DataFile))
            {
                var raw = File.ReadAllText(DataFile);
                // A file holding the JSON value null deserialises to null, which also gives the
                // defaults.
                var data = JsonSerializer.Deserialize<AppData>(raw, Options) ?? new AppData();
                if (CalvaVex.Folders.Portable)
                {
                    // Drive letters move, so where the data folder's said to be may be wrong now.
                    var json = CalvaVex.Folders.FixDriveLetters(raw, data.PortableRoot, out var moved);
                    // The text is parsed again only when the rewrite reports a change; otherwise
                    // the first result stands.
                    if (moved)
                        data = JsonSerializer.Deserialize<AppData>(json, Options) ?? data;
                    // PortableRoot is updated so the next load compares against this drive; it
                    // reaches disk only when Save next runs.
                    data.PortableRoot = CalvaVex.Folders.DriveRoot;
                }
                return data;
            }
        }
        catch
        {
            // A damaged file isn't fatal: a copy is set aside for looking at later.
            try { File.Copy(DataFile, DataFile + ".bad", true); } catch { }
        }
        // Reached for a missing file and after a damaged one. In the damaged case the next Save
        // overwrites library.json with these defaults, leaving the .bad copy, itself replaced on
        // each failure, as the only record of the old settings.
        return new();
    }

    /// <summary>
    /// Unlike Load, Save doesn't catch errors here; they reach the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(DataDirectory);
        // Written then swapped in, so a crash halfway through saving doesn't leave no file at all.
        var next = DataFile + ".tmp";
        File.WriteAllText(next, JsonSerializer.Serialize(this, Options));
        // Moving over the existing file replaces it in one rename, so a reader sees either the old
        // whole file or the new one; a .tmp left by a crash is overwritten next time.
        File.Move(next, DataFile, true);
    }
}

/// <summary>
/// Values typed into fields are kept as strings, for example Overlap "0.25" and Cols "2", so they
/// come back exactly as stored rather than being parsed here.
/// </summary>
public sealed class PrintChoices
{
    public int Layout { get; set; }
    public int Orientation { get; set; }
    public string? Size { get; set; }
    public string CustomW { get; set; } = "4";
    public string CustomH { get; set; } = "6";
    public int CellFit { get; set; }
    public bool CellTurn { get; set; } = true;
    public bool Names { get; set; }
    public bool Numbers { get; set; }
    public bool FillSheet { get; set; }
    public string Cols { get; set; } = "2";
    public string Rows { get; set; } = "3";
    public bool HowTo { get; set; } = true;
    public string Across { get; set; } = "2";
    public string Overlap { get; set; } = "0.25";
    public string Margin { get; set; } = "0.25";
    public string Gap { get; set; } = "0.1";
    public bool CutLines { get; set; } = true;
    public int PosterSize { get; set; }
    public string? Package { get; set; }
}

/// <summary>A saved set of players and their layout, so it can be put back together again.</summary>
public sealed class SavedList
{
    public string Name { get; set; } = "";
    /// <summary>
    /// DateTime.Now is only the construction default; on load a stored time replaces it, and an
    /// entry without one gets the load time.
    /// </summary>
    public DateTime Saved { get; set; } = DateTime.Now;
    /// <summary>
    /// The default of -1 lies outside Videos' range, so code reading it must check before indexing.
    /// </summary>
    public int MainIndex { get; set; } = -1;
    /// <summary>
    /// Layout is nullable, so a list saved without a layout stays null rather than taking
    /// LayoutKind's first value; it is stored by name.
    /// </summary>
    public LayoutKind? Layout { get; set; }
    public List<SavedVideo> Videos { get; set; } = new();
}

public sealed class SavedVideo
{
    public string Path { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public bool Muted { get; set; }
    /// <summary>
    /// Volume 0.5 and Speed 1 fill in when a saved entry lacks them.
    /// </summary>
    public double Volume { get; set; } = 0.5;
    public float Speed { get; set; } = 1;
    public double PositionSeconds { get; set; }
    public int Z { get; set; }
    public bool Fill { get; set; }
    public int Rotation { get; set; }
    public double[]? Window { get; set; }
    public bool OnTop { get; set; }
}
