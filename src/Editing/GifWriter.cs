/*
 * Writes an animated GIF89a frame by frame. Each frame gets a 256-colour palette of its own,
 * chosen by median cut over a 15-bit colour histogram, and its pixels are mapped to that palette,
 * with Floyd–Steinberg dithering when asked. The indices are LZW-compressed, growing the code
 * width as the table grows and clearing it when full, into 255-byte sub-blocks. The looping block
 * follows the header, and Dispose writes the trailer that ends the file.
 */
namespace CalvaVex.Editing;

/// <summary>An animated GIF written one top-down BGRA frame at a time.</summary>
public sealed class GifWriter : IDisposable
{
    private readonly Stream _out;
    private readonly int _w, _h;
    /// <summary>Per frame: pixel counts, and the palette entry of each 15-bit colour (-1 until
    /// needed); _sums adds up the full colours of each, red, green and blue.</summary>
    private readonly int[] _counts = new int[32768], _lookup = new int[32768];
    private readonly long[] _sums = new long[32768 * 3];
    /// <summary>The time asked of all frames so far, and the hundredths written for them.</summary>
    private long _askedMs, _writtenCs;

    public GifWriter(string path, int width, int height, bool loop)
    {
        _w = width;
        _h = height;
        _out = new BufferedStream(File.Create(path), 1 << 16);
        _out.Write("GIF89a"u8);
        Short(width);
        Short(height);
        // No global colour table; 8 bits of colour resolution; background 0; square pixels.
        _out.Write([0x70, 0, 0]);
        if (loop)
        {
            // The NETSCAPE2.0 block with a repeat count of 0: play for ever.
            _out.Write([0x21, 0xFF, 11]);
            _out.Write("NETSCAPE2.0"u8);
            _out.Write([3, 1, 0, 0, 0]);
        }
    }

    /// <summary>Adds a frame shown for <paramref name="delayMs"/> (GIF keeps hundredths of a
    /// second).</summary>
    public void AddFrame(byte[] bgra, int delayMs, bool dither)
    {
        var palette = Palette(bgra);
        var indices = Map(bgra, palette, dither);
        // Rounded with what earlier frames gained or lost carried over, so the delays add up to the
        // time asked: frames of 66 ms get 7, 6, 7… hundredths.
        _askedMs += delayMs;
        int delay = (int)Math.Clamp((long)Math.Round(_askedMs / 10.0) - _writtenCs, 0, 65535);
        _writtenCs += delay;
        // Graphic control: leave the frame in place, the delay, no transparency.
        _out.Write([0x21, 0xF9, 4, 0x04, (byte)delay, (byte)(delay >> 8), 0, 0]);
        _out.WriteByte(0x2C);
        Short(0);
        Short(0);
        Short(_w);
        Short(_h);
        // A local colour table of 2^(7+1) = 256 entries, RGB.
        _out.WriteByte(0x87);
        for (int i = 0; i < 256; i++)
            if (i < palette.Count) _out.Write([(byte)palette[i].R, (byte)palette[i].G, (byte)palette[i].B]);
            else _out.Write([0, 0, 0]);
        _out.WriteByte(8);
        Lzw(indices);
        _out.WriteByte(0);
    }

    private void Short(int v)
    {
        _out.WriteByte((byte)v);
        _out.WriteByte((byte)(v >> 8));
    }

    private static int Key(int r, int g, int b) => (r >> 3) << 10 | (g >> 3) << 5 | b >> 3;

    /// <summary>Median cut: the box of colours with the widest channel is split at the median of
    /// its pixels along that channel until there are 256; each colour is its box's weighted
    /// mean.</summary>
    private List<(int R, int G, int B)> Palette(byte[] bgra)
    {
        Array.Clear(_counts);
        Array.Clear(_sums);
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            int k = Key(bgra[i + 2], bgra[i + 1], bgra[i]);
            _counts[k]++;
            _sums[k * 3] += bgra[i + 2];
            _sums[k * 3 + 1] += bgra[i + 1];
            _sums[k * 3 + 2] += bgra[i];
        }
        var boxes = new List<(List<int> Keys, int Range, int Shift)>();
        void AddBox(List<int> keys)
        {
            int range = -1, shift = 0;
            foreach (int s in new[] { 10, 5, 0 })
            {
                int lo = 31, hi = 0;
                foreach (int k in keys) { int v = k >> s & 31; lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
                if (hi - lo > range) (range, shift) = (hi - lo, s);
            }
            boxes.Add((keys, range, shift));
        }
        AddBox(Enumerable.Range(0, 32768).Where(k => _counts[k] > 0).ToList());
        while (boxes.Count < 256)
        {
            int best = -1;
            for (int b = 0; b < boxes.Count; b++)
                if (boxes[b].Range > 0 && (best < 0 || boxes[b].Range > boxes[best].Range)) best = b;
            if (best < 0) break;
            var (keys, _, shift) = boxes[best];
            boxes.RemoveAt(best);
            keys.Sort((x, y) => (x >> shift & 31).CompareTo(y >> shift & 31));
            long half = keys.Sum(k => (long)_counts[k]) / 2, run = 0;
            int cut = 1;
            for (; cut < keys.Count - 1; cut++)
            {
                run += _counts[keys[cut - 1]];
                if (run >= half) break;
            }
            AddBox(keys[..cut]);
            AddBox(keys[cut..]);
        }
        return boxes.Select(box =>
        {
            double n = 0, r = 0, g = 0, b = 0;
            foreach (int k in box.Keys)
            {
                n += _counts[k];
                r += _sums[k * 3];
                g += _sums[k * 3 + 1];
                b += _sums[k * 3 + 2];
            }
            n = Math.Max(1, n);
            return ((int)Math.Round(r / n), (int)Math.Round(g / n), (int)Math.Round(b / n));
        }).ToList();
    }

    /// <summary>Each pixel's palette index; dithering carries each pixel's error on to the
    /// pixels right of and below it (7, 3, 5 and 1 sixteenths).</summary>
    private byte[] Map(byte[] bgra, List<(int R, int G, int B)> palette, bool dither)
    {
        Array.Fill(_lookup, -1);
        int Nearest(int r, int g, int b)
        {
            int key = Key(r, g, b);
            if (_lookup[key] >= 0) return _lookup[key];
            int best = 0, bestD = int.MaxValue;
            for (int i = 0; i < palette.Count; i++)
            {
                int dr = palette[i].R - r, dg = palette[i].G - g, db = palette[i].B - b;
                int d = dr * dr + dg * dg + db * db;
                if (d < bestD) (best, bestD) = (i, d);
            }
            return _lookup[key] = best;
        }
        var indices = new byte[_w * _h];
        // Errors for this row and the next, three channels a pixel, one spare pixel each side.
        var now = new float[(_w + 2) * 3];
        var below = new float[(_w + 2) * 3];
        for (int y = 0; y < _h; y++)
        {
            for (int x = 0; x < _w; x++)
            {
                int p = (y * _w + x) * 4, e = (x + 1) * 3;
                int r = bgra[p + 2], g = bgra[p + 1], b = bgra[p];
                if (dither)
                {
                    r = Math.Clamp((int)Math.Round(r + now[e]), 0, 255);
                    g = Math.Clamp((int)Math.Round(g + now[e + 1]), 0, 255);
                    b = Math.Clamp((int)Math.Round(b + now[e + 2]), 0, 255);
                }
                int i = Nearest(r, g, b);
                indices[y * _w + x] = (byte)i;
                if (!dither) continue;
                int[] err = [r - palette[i].R, g - palette[i].G, b - palette[i].B];
                for (int c = 0; c < 3; c++)
                {
                    now[e + 3 + c] += err[c] * 7 / 16f;
                    below[e - 3 + c] += err[c] * 3 / 16f;
                    below[e + c] += err[c] * 5 / 16f;
                    below[e + 3 + c] += err[c] * 1 / 16f;
                }
            }
            (now, below) = (below, now);
            Array.Clear(below);
        }
        return indices;
    }

    /// <summary>GIF's LZW with 8-bit symbols: codes start 9 bits wide, widen when the next code
    /// needs it, and a clear code restarts the table when code 4095 is used.</summary>
    private void Lzw(byte[] pixels)
    {
        const int Clear = 256, End = 257;
        var table = new Dictionary<int, int>();
        int size = 9, last = End;
        int bitBuffer = 0, bits = 0, fill = 0;
        var block = new byte[255];
        void Flush()
        {
            if (fill == 0) return;
            _out.WriteByte((byte)fill);
            _out.Write(block, 0, fill);
            fill = 0;
        }
        void Put(int code)
        {
            bitBuffer |= code << bits;
            bits += size;
            for (; bits >= 8; bits -= 8, bitBuffer >>= 8)
            {
                block[fill++] = (byte)bitBuffer;
                if (fill == 255) Flush();
            }
        }
        Put(Clear);
        int prefix = pixels.Length > 0 ? pixels[0] : 0;
        for (int i = 1; i < pixels.Length; i++)
        {
            int key = prefix << 8 | pixels[i];
            if (table.TryGetValue(key, out int code)) { prefix = code; continue; }
            Put(prefix);
            table[key] = ++last;
            if (last >= 1 << size) size++;
            if (last == 4095)
            {
                Put(Clear);
                table.Clear();
                size = 9;
                last = End;
            }
            prefix = pixels[i];
        }
        Put(prefix);
        Put(End);
        if (bits > 0) block[fill++] = (byte)bitBuffer;
        Flush();
    }

    /// <summary>Writes the trailer and closes the file.</summary>
    public void Dispose()
    {
        _out.WriteByte(0x3B);
        _out.Dispose();
    }
}
