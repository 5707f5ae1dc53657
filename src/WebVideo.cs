/*
 * Plays videos from web pages. A stream address (a file or playlist VLC can open) plays as it is;
 * a page such as a YouTube one is looked up with yt-dlp, which prints the address of the page's
 * video. yt-dlp is downloaded once, on the user's say-so, into calvaVex's own folder; when a
 * lookup fails it is asked to update itself (sites change) and the lookup is tried once more.
 */
using System.Diagnostics;
using System.Net.Http;

namespace CalvaVex;

/// <summary>Turns web pages into streams VLC can play, through yt-dlp.</summary>
internal static class WebVideo
{
    private const string DownloadUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";

    /// <summary>The endings of addresses VLC plays directly.</summary>
    private static readonly HashSet<string> StreamEndings = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mkv", ".webm", ".mov", ".avi", ".flv", ".wmv", ".ts", ".mpg", ".mpeg", ".m3u8", ".m3u", ".mpd",
        ".mp3", ".m4a", ".aac", ".ogg", ".ogv", ".opus", ".wav", ".flac",
    };

    private static string ToolPath => Path.Combine(Folders.AppFolder, "yt-dlp.exe");

    /// <summary>yt-dlp in the program's folder, or null before it's downloaded.</summary>
    public static string? Tool => File.Exists(ToolPath) ? ToolPath : null;

    /// <summary>Whether the address is a page to look up rather than a stream: http(s) not ending in a media file.</summary>
    public static bool NeedsLookup(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
        && !StreamEndings.Contains(Path.GetExtension(uri.AbsolutePath));

    /// <summary>Downloads yt-dlp into the program's folder, reporting the fraction done.</summary>
    public static async Task DownloadAsync(IProgress<double> progress)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("calvaVex");
        using var response = await http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long total = response.Content.Headers.ContentLength ?? 0;
        // Written beside it first, so a broken download never passes for the tool.
        var part = ToolPath + ".part";
        await using (var from = await response.Content.ReadAsStreamAsync())
        await using (var to = File.Create(part))
        {
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await from.ReadAsync(buffer)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, n));
                done += n;
                if (total > 0) progress.Report((double)done / total);
            }
        }
        File.Move(part, ToolPath, true);
    }

    /// <summary>The address VLC should play for this one; null when a page's video can't be found or yt-dlp is missing.</summary>
    public static async Task<string?> StreamAsync(string url)
    {
        if (!NeedsLookup(url)) return url;
        if (Tool is not { } tool) return null;
        var found = await LookUpAsync(tool, url);
        if (found != null) return found;
        await RunAsync(tool, "-U");
        return await LookUpAsync(tool, url);
    }

    /// <summary>The first address yt-dlp prints for the page's best format that has both picture and sound.</summary>
    private static async Task<string?> LookUpAsync(string tool, string url)
    {
        var (code, output) = await RunAsync(tool, "--no-playlist", "--no-warnings", "-f", "best[vcodec!=none][acodec!=none]/best", "-g", url);
        return code != 0 ? null
            : output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(line => line.StartsWith("http", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Runs yt-dlp hidden and gives its exit code and output; it is stopped after two minutes.</summary>
    private static async Task<(int Code, string Output)> RunAsync(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException) { process.Kill(true); return (-1, ""); }
        var problems = await errors;
        if (process.ExitCode != 0) App.Log("yt-dlp: " + problems.Trim());
        return (process.ExitCode, await output);
    }
}
