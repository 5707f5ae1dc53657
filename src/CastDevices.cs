/*
 * Keeps one VLC renderer discoverer running and collects the renderers it reports into a list
 * guarded by a lock, raising Changed whenever that list may have changed. Start picks a discovery
 * module and wires its handlers, Stop tears it down and empties the list, and SearchAgain restarts
 * discovery while carrying earlier finds across the restart. WhyNot separately reads each track's
 * codec as four characters, checks it against fixed video and audio lists, and turns the first one
 * not in them into a readable name.
 */
using LibVLCSharp.Shared;

namespace CalvaVex
{
    /// <summary>
    /// Finds the renderers VLC can cast to. It also tells why a file's tracks
    /// won't play on such a renderer.
    /// </summary>
    internal static class CastDevices
    {
        /// <summary>
        /// Both the ItemAdded handler and every caller of Found touch this list, so each read and
        /// write goes through _lock.
        /// </summary>
        private static readonly List<RendererItem> _found = [];
        private static readonly object _lock = new();
        private static RendererDiscoverer? _discoverer;
        /// <summary>
        /// Starting at MinValue means the first SearchAgain is never held back by the five-second
        /// limit.
        /// </summary>
        private static DateTime _lastSearch = DateTime.MinValue;
        /// <summary>
        /// Lowercase four-character codes, some listed both space-padded and trimmed, compared
        /// after WhyNot lowercases the track's code.
        /// </summary>
        private static readonly string[] VideoOk = ["h264", "avc1", "vp80", "vp90", "vp08", "vp09"];
        private static readonly string[] AudioOk = ["mp4a", "mpga", "mp3 ", "mp3", "opus", "vorb", "flac"];

        /// <summary>Raised when a renderer is found or the list is rebuilt.</summary>
        public static event Action? Changed;

        /// <summary>Whether we are still looking - started and not yet stopped.</summary>
        public static bool Searching => _discoverer != null;

        /// <summary>What is here so far, the newest last.</summary>
        public static IReadOnlyList<RendererItem> Found
        {
            // Hands out a copy made under the lock, so callers can enumerate it while discovery
            // keeps adding.
            get { lock (_lock) return [.. _found]; }
        }

        /// <summary>
        /// Start looking. The "microdns" discoverer is preferred; otherwise the
        /// first one VLC offers is used.
        /// </summary>
        public static void Start()
        {
            // Only one discoverer exists at a time, so a second Start while searching does
            // nothing.
            if (_discoverer != null) return;
            // The first module name starting with microdns wins, then the first module of any
            // kind; if VLC lists none, module stays null.
            string? module = VlcEngine.Lib.RendererList
                .Select(r => r.Name).FirstOrDefault(n => n.StartsWith("microdns"))
                ?? VlcEngine.Lib.RendererList.Select(r => r.Name).FirstOrDefault();
            if (module is null)
            {
                App.Log("Cast: VLC has no device discovery");
                return;
            }
            var discoverer = new RendererDiscoverer(VlcEngine.Lib, module);
            discoverer.ItemAdded += (_, e) =>
            {
                lock (_lock)
                {
                    // Removing by name first keeps one entry per name and moves a renderer seen
                    // again to the end, which keeps Found newest-last.
                    _found.RemoveAll(f => f.Name == e.RendererItem.Name);
                    _found.Add(e.RendererItem);
                }
                App.Log($"Cast: found {e.RendererItem.Type} \"{e.RendererItem.Name}\" video={e.RendererItem.CanRenderVideo}");
                Changed?.Invoke();
            };
            // A renderer that stops answering stays in the list.
            discoverer.ItemDeleted += (_, e) => App.Log($"Cast: \"{e.RendererItem.Name}\" stopped answering (kept in the list)");
            // On failure the discoverer is disposed and _discoverer stays null, so Searching stays
            // false and a later Start can try again.
            if (!discoverer.Start())
            {
                App.Log("Cast: discovery didn't start");
                discoverer.Dispose();
                return;
            }
            _discoverer = discoverer;
            _lastSearch = DateTime.Now;
        }

        /// <summary>
        /// Search again, at most once every five seconds. Unless clear is set,
        /// what was found is kept.
        /// </summary>
        public static void SearchAgain(bool clear = false)
        {
            // For example, a call three seconds after the last search returns at once.
            if (DateTime.Now - _lastSearch < TimeSpan.FromSeconds(5)) return;
            _lastSearch = DateTime.Now;
            App.Log("Cast: searching again");
            List<RendererItem> previous;
            // The copy is taken before Stop, because Stop clears _found; with clear set the copy
            // is empty and the list starts over.
            lock (_lock) previous = clear ? [] : [.. _found];
            Stop();
            // Old entries go back before Start, so a renderer the new discoverer reports again
            // replaces its same-named entry.
            lock (_lock) _found.AddRange(previous);
            Start();
            // Raised even when Start fails, since the list may have been emptied.
            Changed?.Invoke();
        }

        /// <summary>Stop looking and forget what was found.</summary>
        public static void Stop()
        {
            _discoverer?.Stop();
            _discoverer?.Dispose();
            _discoverer = null;
            lock (_lock) _found.Clear();
        }

        /// <summary>The four characters of a codec code, lowest byte first.</summary>
        public static string FourCc(uint codec) =>
            new([(char)(codec & 0xFF), (char)((codec >> 8) & 0xFF), (char)((codec >> 16) & 0xFF), (char)(codec >> 24)]);

        /// <summary>Why these tracks won't play on a renderer, or null if they will.</summary>
        public static string? WhyNot(IEnumerable<(TrackType Type, uint Codec)> tracks)
        {
            foreach (var (type, codec) in tracks)
            {
                // For example, codec 0x34363248 becomes "H264" and then "h264"; trimming NULs
                // handles codes with zero bytes at either end.
                string cc = FourCc(codec).Trim('\0').ToLowerInvariant();
                // Trying the code as is and with trailing spaces trimmed lets "mp3 " match either
                // list entry; tracks that are neither video nor audio are never rejected.
                if (type == TrackType.Video && !VideoOk.Contains(cc) && !VideoOk.Contains(cc.TrimEnd()))
                    return "its video is " + Pretty(cc);
                if (type == TrackType.Audio && !AudioOk.Contains(cc) && !AudioOk.Contains(cc.TrimEnd()))
                    return "its sound is " + Pretty(cc);
            }
            // An empty track list also gives null, meaning nothing blocks playback.
            return null;
        }

        private static string Pretty(string cc)
        {
            // Trimming drops space padding, so "a52 " maps to Dolby Digital; a code with no case,
            // such as "ap4h", is shown uppercased as "AP4H".
            string code = cc.Trim();
            return code switch
            {
                "hevc" or "h265" or "hvc1" => "HEVC (H.265)",
                "divx" or "mp4v" or "xvid" or "dx50" => "MPEG-4 / DivX",
                "mpgv" or "mp2v" => "MPEG-2",
                "wmv3" or "wmv2" or "wmv1" or "wvc1" => "Windows Media",
                "av01" => "AV1",
                "ac-3" or "a52" => "Dolby Digital",
                "dts " or "dts" => "DTS",
                "wma2" or "wma1" or "wmap" => "Windows Media Audio",
                _ => code.ToUpperInvariant(),
            };
        }
    }
}
