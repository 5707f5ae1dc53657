/*
 * Applies transitions between pieces of an edit to decoded 4:2:0 frames and to 16-bit stereo sound
 * at 48 kHz. Each frame is a full-size luma plane followed by `_h/2` rows of `_w` chroma bytes.
 * The caller sets the public times in 100 ns ticks on the output clock, and `Video` and `Audio`
 * then hold a piece's tail back or blend, slide and fade what passes in place. `NextPiece` at each
 * cut turns the held tail into what the next piece blends against.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace CalvaVex.Editing;

/// <summary>
/// The picture and sound of a cut between two pieces. Frames and sound from `CaptureFrom` on
/// are held back instead of being sent, and after `NextPiece` they are blended over the first
/// `D` of the next piece (crossfade or slide). Fades darken the picture and lower the sound.
/// </summary>
internal sealed class Transitions(TransitionKind kind, TimeSpan length, int w, int h) {
  const long Second = 10000000;
  const int Rate = 48000;

  public readonly TransitionKind Kind = kind;
  /// <summary>
  /// The floor of one tenth of a second means a zero or negative length still gives 100 ms, so
  /// dividing by `D` never divides by zero.
  /// </summary>
  public readonly long D = Math.Max(Second / 10, length.Ticks);

  public bool Overlaps => Kind is TransitionKind.Crossfade or TransitionKind.Slide;

  readonly int _w = w, _h = h;
  long _prevFrom;
  /// <summary>
  /// `long.MaxValue` and `-1` mean "off", and both methods test for these before converting any
  /// time.
  /// </summary>
  public long CaptureFrom = long.MaxValue, BlendFrom = -1;
  public long FadeOutFrom = long.MaxValue, FadeOutTo = long.MaxValue;
  public long FadeInFrom = -1, FadeInTo = -1;
  /// <summary>
  /// Offsets in `_held` are counted from `CaptureFrom`, so blending can match them against offsets
  /// from `BlendFrom`.
  /// </summary>
  List<(long T, byte[] Y420)> _held = [];
  List<(long T, byte[] Y420)> _prev = [];
  short[] _heldSound = [], _prevSound = [];

  /// <param name="t">the new sample's time on the output clock</param>
  /// <returns>true when the frame can be sent</returns>
  public unsafe bool Video(IMFSample sample, long t) {
    using var buffer = sample.ConvertToContiguousBuffer();
    buffer.Lock(out var bytes, out _, out int length);
    try {
      // For 1920x1080 this is 2,073,600 luma bytes plus 1,036,800 chroma bytes, 3,110,400 in all.
      // A shorter buffer passes through unchanged.
      int size = _w * _h * 3 / 2; if (length < size) return true;
      if (t >= CaptureFrom) {
        var y420 = new byte[size];
        // The frame is copied out because the buffer is only readable while it is locked.
        Marshal.Copy(bytes, y420, 0, size);
        _held.Add((t - CaptureFrom, y420));
        return false;
      }
      var current = (byte*)bytes;
      if (BlendFrom >= 0 && t >= BlendFrom && t < BlendFrom + D && _prev.Count > 0) {
        long rel = t - BlendFrom; double k = (double)rel / D;
        // The nearest held offset is used, so the two pieces' frame times need not line up.
        var previous = _prev.MinBy(f => Math.Abs(f.T - rel)).Y420;
        fixed (byte* p = previous)
          if (Kind == TransitionKind.Crossfade) Mix(p, current, size, k); else Slide(p, current, k);
      }
      if (t >= FadeOutFrom && FadeOutTo > FadeOutFrom)
        Darken(current, 1 - (double)(t - FadeOutFrom) / (FadeOutTo - FadeOutFrom));
      if (FadeInFrom >= 0 && t < FadeInTo && FadeInTo > FadeInFrom) Darken(current, (double)(t - FadeInFrom) / (FadeInTo - FadeInFrom));
      return true;
    } finally { buffer.Unlock(); }
  }

  static unsafe void Mix(byte* a, byte* b, int n, double k) {
    // The weight moves in 1/256 steps. At k=0.25, f=64, so the output is three quarters previous
    // and one quarter new.
    int f = (int)(k * 256);
    for (int i = 0; i < n; i++) b[i] = (byte)((a[i] * (256 - f) + b[i] * f) >> 8);
  }

  /// <summary>the previous picture slides out to the left while the new one comes in from the right</summary>
  unsafe void Slide(byte* a, byte* b, double k) {
    // For `_w`=1920 and k=0.5, s=960.
    int s = int.Clamp((int)Math.Round(k * _w) & ~1, 0, _w); // luma and chroma rows stay aligned
    if (s == 0) { Buffer.MemoryCopy(a, b, _w * _h * 3 / 2, _w * _h * 3 / 2); return; }
    Span<byte> row = stackalloc byte[_w];
    fixed (byte* r = row) 
    {
      SlideRows(a, b, r, _h, s);
      // The chroma rows are shifted by the same even byte count as the luma rows.
      SlideRows(a + _w * _h, b + _w * _h, r, _h / 2, s);
    }
  }

  unsafe void SlideRows(byte* aPlane, byte* bPlane, byte* r, int rows, int s) {
    for (int y = 0; y < rows; y++) {
      var oldRow = aPlane + y * _w;
      var newRow = bPlane + y * _w;
      // Each row is built in the scratch row so that the new picture's left bytes are read before
      // `newRow` is overwritten.
      Buffer.MemoryCopy(oldRow + s, r, _w, _w - s);
      Buffer.MemoryCopy(newRow, r + _w - s, s, s); // the new picture enters from the right edge
      Buffer.MemoryCopy(r, newRow, _w, _w);
    }
  }

  unsafe void Darken(byte* d, double g) {
    g = Math.Clamp(g, 0, 1); int f = (int)(g * 256);
    int luma = _w * _h;
    // This scales the distance from black. Luma goes toward 16 and chroma toward neutral 128, so
    // at g=0 the picture turns black and not tinted.
    for (int i = 0; i < luma; i++) d[i] = (byte)(16 + (((d[i] - 16) * f) >> 8)); // TV range black is 16
    for (int i = luma; i < luma * 3 / 2; i++) d[i] = (byte)(128 + (((d[i] - 128) * f) >> 8));
  }

  /// <summary>sound from `CaptureFrom` on is held for the next piece; the rest is blended and faded in place</summary>
  /// <returns>how many of the block's frames belong to this piece</returns>
  public int Audio(byte[] data, long startFrame) {
    int frames = data.Length / 4;
    var shorts = MemoryMarshal.Cast<byte, short>(data.AsSpan());
    // One second is 10,000,000 ticks, or 48,000 frames. A capture time of 25,000,000 ticks becomes
    // frame 120,000.
    long captureFrom = CaptureFrom == long.MaxValue ? long.MaxValue : CaptureFrom * Rate / Second;
    long dFrames = D * Rate / Second;
    int own = frames;
    if (startFrame + frames > captureFrom) {
      own = (int)Math.Max(0, captureFrom - startFrame);
      // The buffer is made on the first block that crosses the capture point and kept for the rest
      // of the piece. Anything held past `dFrames` is dropped.
      if (_heldSound.Length == 0) _heldSound = new short[dFrames * 2];
      for (int i = own; i < frames; i++) { // the first `D` frames go into the snapshot
        long rel = startFrame + i - captureFrom;
        if (rel < dFrames) { _heldSound[rel * 2] = shorts[i * 2]; _heldSound[rel * 2 + 1] = shorts[i * 2 + 1]; }
      }
    }
    long blendFrom = BlendFrom < 0 ? -1 : BlendFrom * Rate / Second;
    long fadeOutFrom = FadeOutFrom == long.MaxValue ? long.MaxValue : FadeOutFrom * Rate / Second;
    long fadeOutTo = FadeOutTo == long.MaxValue ? long.MaxValue : FadeOutTo * Rate / Second;
    long fadeInFrom = FadeInFrom < 0 ? -1 : FadeInFrom * Rate / Second;
    long fadeInTo = FadeInTo < 0 ? -1 : FadeInTo * Rate / Second;
    for (int i = 0; i < own; i++) {
      long f = startFrame + i;
      double g = 1;
      if (f >= fadeOutFrom && fadeOutTo > fadeOutFrom)
        g *= Math.Clamp(1 - (double)(f - fadeOutFrom) / (fadeOutTo - fadeOutFrom), 0, 1);
      if (fadeInFrom >= 0 && f < fadeInTo && fadeInTo > fadeInFrom)
        g *= Math.Clamp((double)(f - fadeInFrom) / (fadeInTo - fadeInFrom), 0, 1);
      for (int ch = 0; ch < 2; ch++) {
        double s = shorts[i * 2 + ch];
        if (blendFrom >= 0 && f >= blendFrom && f < blendFrom + dFrames) {
          // k rises from 0 to 1 over the blend, moving the sound from the previous piece to this
          // one.
          long rel = f - blendFrom; double k = (double)rel / dFrames;
          // the previous piece's held sound at the same offset, silence past its end
          short a = rel * 2 + ch < _prevSound.Length ? _prevSound[rel * 2 + ch] : (short)0;
          s = a * (1 - k) + s * k;
        }
        // The gain is applied after blending, and the clamp keeps the cast to `short` from
        // wrapping.
        shorts[i * 2 + ch] = (short)Math.Clamp(s * g, short.MinValue, short.MaxValue);
      }
    }
    // Frames from `own` on are left untouched by blend and gain.
    return own;
  }

  /// <summary>called at every cut: the held frames and sound become the ones blended into the next piece</summary>
  public void NextPiece() { _prev = _held; _prevSound = _heldSound; _prevFrom = CaptureFrom; _held = []; _heldSound = []; }
}
