/*
 * Reports whether a newer release is listed by fetching a version file and comparing its entries
 * with the running assembly's version. FetchAsync only downloads the text and checks its shape.
 * Evaluate parses it again and picks one entry, so the caller passes the fetched string to it,
 * with Current as the version to compare against. Listed versions and the running version both go
 * through Three, so comparisons see three-part versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalvaVex;

/// <summary>
/// Fetches calvavex-version.json and says whether something newer than the running copy is listed. Nothing is installed or downloaded here.
/// </summary>
internal static class UpdateCheck
{
    private const string Address = "https://updates.example/calvavex-version.json";
    /// <summary>
    /// The product page, used instead of any download link in the file that does not point to our own host.
    /// </summary>
    internal const string WebPage = "https://updates.example/calvavex.html";

    /// <summary>The running app's version, AssemblyVersion-style, which is what the manifest is keyed by.</summary>
    public static Version Current
    {
        get
        {
            // An assembly with no version counts as 0.0.0, so every listed release that parses is
            // newer.
            var v = typeof(UpdateCheck).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return Three(v);
        }
    }

    /// <summary>One GET of the version file; throws when the answer is not one.</summary>
    public static async Task<string> FetchAsync()
    {
        // Each call builds its own client. An answer larger than 65536 bytes, or one slower than
        // 20 seconds, makes the call throw.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 65536 };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("calvaVex");
        var json = await http.GetStringAsync(Address);
        // GetStringAsync hands back whatever the server sent: a captive Wi-Fi page that answers 200 with its own login HTML comes out as a string
        // just fine. What makes this ours is that our file has to name its majors; anything else is rejected here.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("majors", out var majors) || majors.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("not a version file");
        return json;
    }

    /// <summary>
    /// The newest release the manifest lists above the running copy, or null if there is none. A newer release within the current major
    /// is preferred over a new major.
    /// </summary>
    public static Found? Evaluate(string json, Version current)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            Found? newestMinor = null, newestMajor = null;
            // A root that is not an object, or one without majors, throws here and ends in the
            // catch below, which returns null.
            foreach (var entry in doc.RootElement.GetProperty("majors").EnumerateObject())
            {
                if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                // A non-object entry is skipped rather than failing the whole file. So is an entry
                // whose version is missing, since it reads as empty and does not parse.
                if (!Version.TryParse(Text(entry.Value, "version"), out var v)) continue;
                v = Three(v);
                if (v <= current) continue;
                // With current 2.4.1, listing 2.5.0 and 3.0.0 returns 2.5.0 with NewMajor false.
                // 3.0.0 is returned, flagged, only when no same-major release is newer.
                var major = v.Major > current.Major;
                // A missing or empty url fails Uri.TryCreate in SafeUrl and becomes the product
                // page. The dot in the suffix test rejects hosts that only end in the same
                // letters.
                var f = new Found(v, SafeUrl(Text(entry.Value, "url")), Text(entry.Value, "notes"), Text(entry.Value, "price"), major);
                // Strict greater-than means that among equal versions the first one listed is
                // kept.
                if (major) { if (newestMajor is null || v > newestMajor.Version) newestMajor = f; }
                else if (newestMinor is null || v > newestMinor.Version) newestMinor = f;
            }
            return newestMinor ?? newestMajor;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A malformed file gives the same null as a file with nothing newer.
            return null;
        }
    }

    /// <summary>
    /// A missing or non-string property reads as an empty string, never as null.
    /// </summary>
    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    /// <summary>The file keys by a build-numberless three-part version; strip any fourth.</summary>
    private static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>
    /// The download link comes out of a file the browser is about to open, so it has to be our own host on https;
    /// anything else falls back to <see cref="WebPage"/>.
    /// </summary>
    private static string SafeUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https" &&
        (u.Host == "updates.example" || u.Host.EndsWith(".updates.example", StringComparison.Ordinal))
            ? u.AbsoluteUri : WebPage;

    /// <summary>
    /// A release listed in the manifest; NewMajor is set when its major number is above the running copy's.
    /// </summary>
    public sealed record Found(Version Version, string Url, string Notes, string Price, bool NewMajor)
    {
        /// <summary>
        /// Three guarantees that Build is at least zero, so ToString(3) always has three parts to
        /// print.
        /// </summary>
        public string Name => Version.ToString(3);
    }
}
