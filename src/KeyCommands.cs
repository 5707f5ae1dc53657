/*
 * Keeps one table of shortcut commands with default gestures and panel kinds, and uses a
 * dictionary of per-command custom gestures, keyed by command id, for everything else. Current
 * gives a command's effective gesture and Clashes uses it to find overlaps in a panel kind.
 * Translate turns a key press into the default gesture the handler already acts on, so the handler
 * only needs to know the defaults. Format and Parse convert gestures to and from the shared
 * "Ctrl+Alt+Shift+Key" text, which all comparisons use without regard to case, and Show rewrites
 * that text for display.
 */
using System.Windows.Input;

namespace CalvaVex;

/// <summary>The one place calvaVex's shortcuts are listed, with their defaults.
/// The shortcut editor edits these, and the key handler asks here for the effective
/// gesture of a key press, so the names, the editor and the handler can not drift apart.</summary>
internal static class KeyCommands
{
    /// <summary>The commands as the shortcut editor shows them (id, group, name, the default
    /// gesture, and the kind of panel the command is for).</summary>
    public static readonly Command[] All =
    [
        new("open", "General", "Open files", "Ctrl+O"),
        new("url", "General", "Open a web address", "Ctrl+U"),
        new("reopen", "General", "Reopen the last closed", "Ctrl+Shift+T"),
        new("savelist", "General", "Save what's open as a list", "Ctrl+S"),
        new("print", "General", "Print the selected picture or video frame", "Ctrl+P"),
        new("library", "General", "Show / hide the library", "Ctrl+L"),
        new("search", "General", "Search the library", "Ctrl+F"),
        new("fullscreen", "General", "Full screen (whole window)", "F11"),
        new("about", "General", "About calvaVex", "F1"),
        new("keys", "General", "Keyboard shortcuts (this list)", "Shift+OemQuestion"),
        new("record", "General", "Start / stop recording", "Ctrl+Shift+R"),
        new("playall", "All panels", "Play / stop all", "Ctrl+Space"),
        new("restartall", "All panels", "Restart all", "Ctrl+R"),
        new("next", "All panels", "Select the next panel", "Tab"),
        new("prev", "All panels", "Select the previous panel", "Shift+Tab"),
        new("close", "Selected panel", "Close it", "Ctrl+W"),
        new("favorite", "Selected panel", "Add to / remove from favorites", "Ctrl+D"),
        new("panelfull", "Selected panel", "Full screen", "Enter"),
        new("rotatemain", "Selected panel", "Next one as the main panel", "N"),
        new("play", "Videos", "Play / pause", "Space", Where.Video),
        new("back", "Videos", "Back 5 seconds", "Left", Where.Video),
        new("fwd", "Videos", "Forward 5 seconds", "Right", Where.Video),
        new("back30", "Videos", "Back 30 seconds", "Shift+Left", Where.Video),
        new("fwd30", "Videos", "Forward 30 seconds", "Shift+Right", Where.Video),
        new("volup", "Videos", "Louder", "Up", Where.Video),
        new("voldown", "Videos", "Quieter", "Down", Where.Video),
        new("mute", "Videos", "Mute / unmute", "M", Where.Video),
        new("snap", "Videos", "Snapshot", "S", Where.Video),
        new("slower", "Videos", "Slower", "OemOpenBrackets", Where.Video),
        new("faster", "Videos", "Faster", "OemCloseBrackets", Where.Video),
        new("speed1", "Videos", "Normal speed", "OemPlus", Where.Video),
        new("frameback", "Videos", "One frame back", "OemComma", Where.Video),
        new("framefwd", "Videos", "One frame forward", "OemPeriod", Where.Video),
        new("fill", "Videos", "Fit / fill the panel", "F", Where.Video),
        new("ab", "Videos", "A–B loop (set start, end, clear)", "A", Where.Video),
        new("subs", "Videos", "Subtitles: next / off", "V", Where.Video),
        new("nextfile", "Videos", "Next file in the folder", "PageDown", Where.Video),
        new("prevfile", "Videos", "Previous file in the folder", "PageUp", Where.Video),
        new("vzoomin", "Videos", "Zoom in", "Ctrl+OemPlus", Where.Video),
        new("vzoomout", "Videos", "Zoom out", "Ctrl+OemMinus", Where.Video),
        new("vzoom0", "Videos", "Whole picture", "Ctrl+D0", Where.Video),
        new("vclose", "Videos", "Close", "Delete", Where.Video),
        new("pnext", "Pictures", "Next picture", "Right", Where.Picture),
        new("pprev", "Pictures", "Previous picture", "Left", Where.Picture),
        new("pfirst", "Pictures", "First in the folder", "Home", Where.Picture),
        new("plast", "Pictures", "Last in the folder", "End", Where.Picture),
        new("pslide", "Pictures", "Slideshow on / off", "Space", Where.Picture),
        new("prot", "Pictures", "Rotate right", "R", Where.Picture),
        new("protl", "Pictures", "Rotate left", "Shift+R", Where.Picture),
        new("pzoomin", "Pictures", "Zoom in", "OemPlus", Where.Picture),
        new("pzoomout", "Pictures", "Zoom out", "OemMinus", Where.Picture),
        new("pzoom0", "Pictures", "Whole picture", "D0", Where.Picture),
        new("pfill", "Pictures", "Fit / fill the panel", "F", Where.Picture),
        new("panim", "Pictures", "Pause / play an animated GIF", "P", Where.Picture),
        new("pinfo", "Pictures", "Details (size, date, camera)", "I", Where.Picture),
        new("pcopy", "Pictures", "Copy the picture", "Ctrl+C", Where.Picture),
        new("pclose", "Pictures", "Close", "Delete", Where.Picture),
    ];

    /// <summary>One command. Context Everywhere means it works in any panel; a Video
    /// command and a Picture command may share a key without clashing.</summary>
    public sealed record Command(string Id, string Group, string Name, string Default,
                                 Where Context = Where.Everywhere);

    /// <summary>Which panel a command is meant for: any, a video panel, or a picture one
    /// (so the same key can mean one thing over a video and another over a picture).</summary>
    public enum Where { Everywhere, Video, Picture }

    /// <summary>A command's own key, default when there is no customization for it.</summary>
    public static string Current(Command c, IDictionary<string, string> mine)
    {
        // A missing entry and an entry holding an empty string both fall back to the default, so
        // clearing a custom key restores the default without removing the entry.
        return mine.TryGetValue(c.Id, out string? g) && !string.IsNullOrEmpty(g) ? g : c.Default;
    }

    /// <summary>Whether a command can take this key in that panel (an Everywhere one in any panel).</summary>
    private static bool Applies(Command c, Where context)
    {
        // An Everywhere command applies in every panel kind, so in a picture panel both the
        // Everywhere and the Picture commands are candidates.
        return c.Context == Where.Everywhere || c.Context == context;
    }

    /// <summary>The gesture the handler acts on for a press in a panel of that kind: a press on
    /// a command's customized key becomes that command's default gesture. mine empty (no
    /// customization) leaves the press as it is. null is no command there for this press.</summary>
    public static (Key key, ModifierKeys mods)? Translate(Key key, ModifierKeys mods, Where context, IDictionary<string, string> mine)
    {
        // With no customizations every press already is a default gesture, so the table is not
        // searched.
        if (mine.Count == 0)
            return (key, mods);
        // The press is turned into the same text form the custom gestures are stored in, so a
        // plain case-insensitive string comparison can find the match.
        string pressed = Format(key, mods);
        // The first command in All order whose custom gesture matches wins; for example, with
        // "back" set to "J", J in a video panel becomes (Left, None), and the handler seeks back 5
        // seconds. If that default does not parse, the press passes through unchanged.
        foreach (var c in All)
            if (Applies(c, context) && mine.TryGetValue(c.Id, out string? g) && string.Equals(g, pressed, StringComparison.OrdinalIgnoreCase))
                return Parse(c.Default) is var p && p != null ? ((Key, ModifierKeys))p : (key, mods);
        // a default key whose commands have all been moved elsewhere does nothing any more
        if (All.Any(c => Applies(c, context) && Current(c, mine) != c.Default && string.Equals(c.Default, pressed, StringComparison.OrdinalIgnoreCase))
            && !All.Any(c => Applies(c, context) && Current(c, mine) == c.Default && string.Equals(c.Default, pressed, StringComparison.OrdinalIgnoreCase)))
            return null;
        // A press that matches no custom gesture and was not freed by a move is handled as itself,
        // by its default meaning if it has one.
        return (key, mods);
    }

    /// <summary>One key gesture as text that parses back with Parse ("Ctrl+Shift+R"), with WPF's
    /// names for the keys, and the keypad's +, - and 0 as the main keyboard's.</summary>
    public static string Format(Key key, ModifierKeys mods)
    {
        // Modifiers are always added in the order Ctrl, Alt, Shift, the same order the defaults
        // use, so equal gestures give equal text.
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        // Keypad keys are folded onto the main keys so that, for example, Ctrl with the keypad
        // plus formats as "Ctrl+OemPlus" and matches vzoomin's default.
        key = key switch
        {
            Key.Add => Key.OemPlus,
            Key.Subtract => Key.OemMinus,
            Key.NumPad0 => Key.D0,
            _ => key
        };
        // The key is written with its WPF enum name, so Enum.TryParse in Parse can read it back.
        // Keys with two names are written by the name the defaults use, since ToString may give
        // the other one ("Next" for PageDown, "Oem6" for OemCloseBrackets).
        parts.Add(key switch
        {
            Key.PageDown => "PageDown", Key.PageUp => "PageUp", Key.Enter => "Enter",
            Key.OemCloseBrackets => "OemCloseBrackets", Key.OemOpenBrackets => "OemOpenBrackets",
            Key.OemQuestion => "OemQuestion",
            _ => key.ToString()
        });
        return string.Join("+", parts);
    }

    /// <summary>Back from the text Format gives us to a gesture; null what that text is not.</summary>
    public static (Key key, ModifierKeys mods)? Parse(string s)
    {
        // Every part before the last is read as a modifier. An unrecognised part adds nothing, so
        // "Win+A" parses as plain A.
        var mods = ModifierKeys.None;
        var parts = s.Split('+');
        // The range skips the last part, which is always the key, so a gesture with no "+" has no
        // modifiers at all.
        foreach (var p in parts[..^1])
            mods |= p switch { "Ctrl" => ModifierKeys.Control, "Alt" => ModifierKeys.Alt, "Shift" => ModifierKeys.Shift, _ => ModifierKeys.None };
        // Enum.TryParse without the ignore-case flag matches case, so "ctrl+o" gives null, because
        // "o" is not a Key name.
        if (!Enum.TryParse<Key>(parts[^1], out Key key))
            return null;
        return (key, mods);
    }

    /// <summary>A gesture as it reads on the keyboard ("Ctrl+OemPlus" is "Ctrl + ="), with D0
    /// as 0 and the arrows as arrows, in the shortcut list.</summary>
    public static string Show(string gesture)
    {
        // Each "+"-separated part is mapped on its own and the parts are joined with spaced
        // pluses, so "Shift+OemQuestion" shows as "Shift + ?" and "Ctrl+D0" as "Ctrl + 0". The
        // default case turns any D followed by one digit into the digit, so "D7" shows as "7"; any
        // other name is left as it is.
        return string.Join(" + ", gesture.Split('+').Select(p => p switch
        {
            "OemPlus" => "=", "OemMinus" => "−", "OemComma" => ",", "OemPeriod" => ".",
            "OemOpenBrackets" => "[", "OemCloseBrackets" => "]", "OemQuestion" => "?",
            "D0" => "0", "PageUp" => "Page Up", "PageDown" => "Page Down",
            "Left" => "←", "Right" => "→", "Up" => "↑", "Down" => "↓",
            "Delete" => "Del", "Return" => "Enter", "Next" => "Page Down", "Prior" => "Page Up",
            _ => p.Length == 2 && p[0] == 'D' && char.IsDigit(p[1]) ? p[1..] : p
        }));
    }

    /// <summary>The other commands that already have this gesture in a kind of panel they share
    /// with c (what the settings window tells about when a key is changed).</summary>
    public static IEnumerable<Command> Clashes(Command c, string gesture, IDictionary<string, string> mine)
    {
        // Effective gestures are compared, so a command still on its default counts too. Two
        // commands clash when either is Everywhere or both are for the same panel kind: setting
        // playall to "Space" would list play and pslide, but fwd and pnext both on "Right" never
        // clash with each other. The command itself is left out, so re-entering its own key
        // reports nothing.
        return All.Where(o => o.Id != c.Id && string.Equals(Current(o, mine), gesture, StringComparison.OrdinalIgnoreCase)
            && (o.Context == Where.Everywhere || c.Context == Where.Everywhere || o.Context == c.Context));
    }
}
