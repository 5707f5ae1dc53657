/*
 * Keeps each picture's edit in a path-keyed dictionary that is loaded from a JSON file on first
 * use and written back only when Save is called. Set records the file's size and write time with
 * the edit, and Find returns the edit only while both still match, so a replaced or rewritten file
 * starts plain. Read and write errors are logged or swallowed, never thrown to callers.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace CalvaVex;

/// <summary>
/// Remembers your edits to pictures through restarts, keyed by path with size and date so a moved or
/// changed file doesn't pick up another's edits.
/// </summary>
internal static class PictureEditStore
{
    /// <summary>
    /// Enums are written by name, colours go through ColourConverter and null properties are left
    /// out, so reading and writing must use these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter(), new ColourConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Size and Modified identify the version of the file that the edit belongs to; Saved is used
    /// only to order entries when Save prunes them.
    /// </summary>
    private sealed class Entry
    {
        public long Size { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Saved { get; set; }
        public PictureEdit Edit { get; set; } = PictureEdit.Plain;
    }

    private static string FilePath => Path.Combine(AppData.DataDirectory, "picture-edits.json");
    private static Dictionary<string, Entry>? _all;

    private static Dictionary<string, Entry> All
    {
        get
        {
            if (_all is not null) return _all;
            try
            {
                if (File.Exists(FilePath))
                    _all = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath), Options);
            }
            catch (Exception ex) { App.Log("Picture edits couldn't be read: " + ex.Message); }
            // This runs whether or not loading worked, so a missing file, an unreadable one or one
            // that parses to null yields an empty dictionary. The copy also gives path lookups a
            // case-insensitive comparer.
            _all = new Dictionary<string, Entry>(_all ?? [], StringComparer.OrdinalIgnoreCase);
            return _all;
        }
    }

    /// <summary>The edit as JSON.</summary>
    public static string Json(PictureEdit e) => JsonSerializer.Serialize(e, Options);

    /// <summary>The remembered edit for a picture, or null if there's none or the file changed since.</summary>
    public static PictureEdit? Find(string path)
    {
        if (!All.TryGetValue(path, out Entry? entry)) return null;
        try
        {
            var info = new FileInfo(path);
            // A write time within 2 seconds of the recorded one still counts. With 12:00:00.0
            // recorded, 12:00:01.5 matches and 12:00:03 does not.
            if (!info.Exists || info.Length != entry.Size || Math.Abs((info.LastWriteTimeUtc - entry.Modified).TotalSeconds) > 2) return null;
            return entry.Edit;
        }
        catch { return null; }
    }

    /// <summary>Remembers a picture's edit; a plain one is forgotten.</summary>
    public static void Set(string path, PictureEdit edit)
    {
        // A plain edit is removed even if the file is gone. A non-plain edit for a missing file
        // isn't stored, and any older entry for that path stays.
        if (edit.IsPlain) { All.Remove(path); return; }
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return;
            All[path] = new Entry { Size = info.Length, Modified = info.LastWriteTimeUtc, Saved = DateTime.Now, Edit = edit };
        }
        catch { }
    }

    /// <summary>Writes the file, dropping pictures that no longer exist and keeping only the 2000 most recently saved.</summary>
    public static void Save()
    {
        try
        {
            foreach (string missing in All.Keys.Where(k => !File.Exists(k)).ToList()) All.Remove(missing);
            // Newest Saved comes first, so with 2001 entries the one saved longest ago is dropped.
            // _all is replaced as well, so memory matches what is written.
            var keep = All.OrderByDescending(kv => kv.Value.Saved).Take(2000)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            _all = keep;
            Directory.CreateDirectory(AppData.DataDirectory);
            string temp = FilePath + ".tmp";
            // The data is written to a .tmp file that is then moved over the real one, so a failed
            // write leaves the previous file intact.
            File.WriteAllText(temp, JsonSerializer.Serialize(keep, Options));
            File.Move(temp, FilePath, true);
        }
        catch (Exception ex) { App.Log("Picture edits couldn't be saved: " + ex.Message); }
    }

    /// <summary>Turns a colour into "#AARRGGBB" for the file, and back again.</summary>
    private sealed class ColourConverter : JsonConverter<Color>
    {
        /// <summary>
        /// A null string reads as opaque black. Write turns A=255, R=16, G=32, B=48 into
        /// "#FF102030".
        /// </summary>
        public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            (Color)ColorConverter.ConvertFromString(reader.GetString() ?? "#FF000000");

        public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options) =>
            writer.WriteStringValue($"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}");
    }
}
