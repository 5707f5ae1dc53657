/*
 * Serves shared local files to TVs over HTTP, and gives each file a URL on a background TCP
 * listener that starts lazily. Share starts the listener on first use, registers the path under a
 * short id and builds the URL. Each accepted connection is handled by Serve on its own task: it
 * parses one request, looks up the id in the shared map, and answers with a 404, a 416, or the
 * file. That file answer can be the whole file or one byte range, and carries DLNA headers. The id
 * map is shared between the caller's thread and the serving tasks, so every access goes through
 * _lock.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;
using Whisper.net;
using WinRT;

namespace CalvaVex {
  internal static class DlnaServer {
    static TcpListener? _listener;
    /// <summary>
    /// Maps a URL id to a file path; entries are only added, never removed, so a shared URL stays
    /// valid while the process runs.
    /// </summary>
    static readonly Dictionary<string, string> _shared = new();
    static readonly object _lock = new();

    /// <summary>
    /// Returns 0 until Start has run, so Share calls Start before building the URL.
    /// </summary>
    public static int Port => ((IPEndPoint?)_listener?.LocalEndpoint)?.Port ?? 0;

    // Registers a file for sharing; returns a URL the TV can fetch.
    public static string Share(string file, IPAddress via) {
      Start();
      string id;
      lock (_lock) {
        // Sharing the same path again reuses its existing id, so the URL stays stable; for a new
        // path FirstOrDefault yields a null Key and a fresh 16-hex-character id is made.
        id = _shared.FirstOrDefault(kv => kv.Value == file).Key;
        if (id == null) id = Guid.NewGuid().ToString("N")[..16];
        _shared[id] = file;
      }
      return $"http://{via}:{Port}/m/{id}/{Uri.EscapeDataString(Path.GetFileName(file))}";
    }

    static void Start() {
      if (_listener != null) return;
      // Port 0 lets the OS pick a free port, and IPAddress.Any accepts connections on every
      // interface, so the caller's chosen address works.
      var l = new TcpListener(IPAddress.Any, 0);
      l.Start();
      _listener = l;
      App.Log($"DLNA: sharing cast files on port {Port}");
      _ = Task.Run(async () => {
        // Accepts until accepting throws or _listener points at another listener; each client is
        // served on its own task so a long transfer never blocks new requests.
        while (_listener == l) {
          TcpClient c;
          try { c = await l.AcceptTcpClientAsync(); } catch { break; }
          _ = Task.Run(() => Serve(c));
        }
      });
    }

    public static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch {
      ".mp4" or ".m4v" or ".mov" => "video/mp4", ".mkv" => "video/x-matroska", ".webm" => "video/webm",
      ".avi" => "video/x-msvideo", ".wmv" => "video/x-ms-wmv",
      ".mts" or ".m2ts" or ".ts" => "video/mp2t", ".mpg" or ".mpeg" => "video/mpeg",
      ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".bmp" => "image/bmp",
      ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4", _ => "application/octet-stream",
    };

    static async Task Serve(TcpClient client) {
      using (client)
      try {
        client.ReceiveTimeout = 15000;
        using var s = client.GetStream();
        var head = new StringBuilder();
        var one = new byte[1];
        // The request head is read one byte at a time so that no bytes past the blank line are
        // consumed, and at most 16384 characters are read.
        while (head.Length < 16384 && !head.ToString().EndsWith("\r\n\r\n"))
          if (await s.ReadAsync(one) == 0) return;
          else head.Append((char)one[0]);

        var lines = head.ToString().Split("\r\n");
        var parts = lines[0].Split(' ');
        if (parts.Length < 2) return;
        string method = parts[0];
        // Header names match case-insensitively; a repeated header name makes ToDictionary throw,
        // which the general catch below logs.
        var headers = lines.Skip(1).Where(l => l.Contains(':'))
          .ToDictionary(l => l[..l.IndexOf(':')].Trim(), l => l[(l.IndexOf(':') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);

        // Expected path is /m/{id}/{name}; only the id segment is used for lookup, the file name
        // part is ignored.
        var segs = parts[1].Split('/', StringSplitOptions.RemoveEmptyEntries);
        string? file = null;
        if (segs.Length >= 2 && segs[0] == "m")
          lock (_lock) _shared.TryGetValue(segs[1], out file);
        if (file == null || !File.Exists(file) || method is not ("GET" or "HEAD")) {
          await Write(s, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
          return;
        }

        // The share flags let the file be opened even while another process writes to it or
        // deletes it.
        await using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, true);
        long total = fs.Length, start = 0, end = total - 1;
        bool partial = false;
        // Only the first range is honoured; for a 1000-byte file "bytes=500-999" gives start 500,
        // "bytes=-200" gives start 800, and "bytes=500-" runs to byte 999.
        if (headers.TryGetValue("Range", out var rh) && rh.StartsWith("bytes=")) {
          var range = rh[6..].Split(',')[0].Split('-');
          if (range[0].Length > 0 && long.TryParse(range[0], out var st)) start = st;
          else if (range.Length > 1 && long.TryParse(range[1], out var suffix)) start = Math.Max(0, total - suffix);
          // The end is taken only when a start was given; it is capped at the last byte, so
          // "bytes=0-5000" on 1000 bytes ends at 999.
          if (range[0].Length > 0 && range.Length > 1 && long.TryParse(range[1], out var en)) end = Math.Min(en, total - 1);
          if (start >= total) {
            await Write(s, $"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{total}\r\nConnection: close\r\n\r\n");
            return;
          }
          partial = true;
        }
        // Inclusive range length, e.g. 500-999 is 500 bytes; this goes into Content-Length for
        // both HEAD and GET.
        long len = end - start + 1;
        bool image = Mime(file).StartsWith("image/");
        var hs = new StringBuilder(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
        hs.Append($"Content-Type: {Mime(file)}\r\nContent-Length: {len}\r\nAccept-Ranges: bytes\r\nConnection: close\r\n");
        if (partial) hs.Append($"Content-Range: bytes {start}-{end}/{total}\r\n");
        // Images get the interactive transfer mode and their own feature string, while video and
        // audio are marked as streaming.
        hs.Append($"transferMode.dlna.org: {(image ? "Interactive" : "Streaming")}\r\n");
        hs.Append($"contentFeatures.dlna.org: {(image ? "DLNA.ORG_OP=00;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=00900000000000000000000000000000" : "DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000")}\r\n\r\n");
        await Write(s, hs.ToString());
        if (method == "HEAD") return;

        fs.Position = start;
        var buf = new byte[65536];
        while (len > 0) {
          // Reads at most 64 KB and never more than is left of the range, so the body matches the
          // announced Content-Length.
          int n = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, len)));
          if (n <= 0) break;
          await s.WriteAsync(buf.AsMemory(0, n));
          len -= n;
        }
      } catch (IOException) { } // TV closed/seek mid-transfer — normal
      catch (Exception ex) { App.Log("DLNA serve: " + ex.Message); }
    }

    static Task Write(NetworkStream s, string text)
      => s.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
  }
}
