/*
 * Holds one LibVLC instance shared by all players, lists audio outputs through it, and receives
 * decoded frames through a player's software video callbacks. OnFormat picks the frame size,
 * allocates two unmanaged buffers, and has the UI thread create a matching WriteableBitmap. OnLock
 * gives VLC the decode buffer, OnDisplay swaps the two buffers and queues CopyToBitmap, and
 * CopyToBitmap copies the front buffer into the bitmap and runs Process. _sync guards the buffers
 * and their size between VLC's video thread and the UI thread. Attach registers the callbacks on a
 * player.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace CalvaVex;

/// <summary>One shared LibVLC instance for every player.</summary>
internal static class VlcEngine {
    private static LibVLC? _lib;
    /// <summary>
    /// Created on first access.
    /// </summary>
    public static LibVLC Lib => _lib ??= Create();

    private static LibVLC Create() {
        // Loads the native libvlc before the LibVLC constructor needs it.
        Core.Initialize();
        bool verbose = false;
        string? driver = null;
        // With driver null, the audio output module is directsound.
        var opts = new List<string> { verbose ? "--verbose=2" : "--quiet",
            "--no-osd", "--no-video-title-show", "--no-snapshot-preview", "--aout=" + (string.IsNullOrEmpty(driver) ? "directsound" : driver) };
        var lib = new LibVLC(opts.ToArray());
        // When verbose, only warnings and above, plus messages from audio-related modules, reach
        // App.Log.
        if (verbose) lib.Log += (_, e) => {
            if (e.Level >= LogLevel.Warning || (e.Module ?? "").Contains("aout") || (e.Module ?? "").Contains("mmdevice")
                || (e.Module ?? "").Contains("wasapi") || (e.Module ?? "").Contains("audio"))
                App.Log($"VLC [{e.Level}] {e.Module}: {e.Message}");
        };
        return lib;
    }
}

internal static class AudioDevices {
    /// <summary>VLC asks its own audio module, so the list matches what it plays through.</summary>
    public static List<Device> List() {
        // A temporary player, disposed once the list is built; a null id becomes an empty string
        // and a null description becomes "(unnamed)".
        using var p = new MediaPlayer(VlcEngine.Lib);
        return p.AudioOutputDeviceEnum.Select(d => new Device(d.DeviceIdentifier ?? "", d.Description ?? "(unnamed)")).ToList();
    }

    public sealed record Device(string Id, string Name);
}

/// <summary>
/// Receives VLC's frames through its software video callbacks.
/// <para>
/// VLC converts into its own buffer at the source's rate, and the UI thread
/// coalesces however many frames arrived between repaints into one copy.
/// </para>
/// </summary>
internal sealed class VlcFrameRenderer : IDisposable {
    private const int MaxFrameWidth = 1920;
    /// <summary>The smallest width a frame may be asked for.</summary>
    private const int MinFrameWidth = 160;

    private readonly Dispatcher _ui;
    private nint _decodeBuffer, _frontBuffer; // VLC converts into decode; the UI copies front → bitmap
    private int _width, _height, _pitch;
    private bool _frameReady, _disposed, _written;

    /// <summary>Guards the buffers and their size between VLC's thread and the UI.</summary>
    private readonly object _sync = new();

    // The width frames are converted at; applied at the next format call.
    private int _targetWidth = 640;

    // ── pinned callbacks: the delegates themselves must not be collected ──
    private readonly MediaPlayer.LibVLCVideoFormatCb _formatCb;
    private readonly MediaPlayer.LibVLCVideoCleanupCb _cleanupCb;
    private readonly MediaPlayer.LibVLCVideoLockCb _lockCb;
    private readonly MediaPlayer.LibVLCVideoUnlockCb _unlockCb;
    private readonly MediaPlayer.LibVLCVideoDisplayCb _displayCb;

    public VlcFrameRenderer(Dispatcher ui) {
        _ui = ui;
        // Assigned once here, so Attach always hands VLC these same delegate instances.
        _formatCb = OnFormat;
        _cleanupCb = OnCleanup;
        _lockCb = OnLock;
        _unlockCb = OnUnlock;
        _displayCb = OnDisplay;
    }

    public void Attach(MediaPlayer player) {
        player.SetVideoFormatCallbacks(_formatCb, _cleanupCb);
        player.SetVideoCallbacks(_lockCb, _unlockCb, _displayCb);
    }

    // ── VLC callbacks (libvlc's video thread) ─────────────────────────────
    private uint OnFormat(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines) {
        // Writes the four-character chroma code into VLC's 4-byte chroma field: 4 bytes per pixel,
        // matching the Bgr32 bitmap and a pitch of iw × 4.
        Marshal.Copy(System.Text.Encoding.ASCII.GetBytes("RV32"), 0, chroma, 4);
        SourceWidth = (int)width;
        double w = width, h = height;
        double cap = Math.Min(TargetWidth, MaxFrameWidth);
        // For example, a 1920×1080 source with a target of 650 gives w = 650 and h = 365.625.
        if (w > cap) { h = h * cap / w; w = cap; }
        // The width is rounded down to a multiple of 8 and the height to an even number, with a
        // minimum of 16 each: 650×365 becomes 648×364.
        int iw = Math.Max(16, (int)w & ~7), ih = Math.Max(16, (int)h & ~1);
        width = (uint)iw; height = (uint)ih;
        pitches = (uint)(iw * 4);
        lines = (uint)ih;
        // Buffers are replaced under the lock, so OnLock and CopyToBitmap never see a freed
        // pointer or a stale size.
        lock (_sync) {
            FreeBuffers();
            _width = iw; _height = ih; _pitch = iw * 4;
            _decodeBuffer = Marshal.AllocHGlobal(_pitch * _height);
            _frontBuffer = Marshal.AllocHGlobal(_pitch * _height);
        }
        CurrentWidth = iw;
        FormatCount++;
        // The bitmap is created on the UI thread. Until it exists, CopyToBitmap finds the old
        // bitmap's size mismatched and skips. Resetting _bitmapShown makes the next copy raise
        // BitmapChanged.
        _ui.BeginInvoke(() => {
            if (_disposed) return;
            Bitmap = new WriteableBitmap(iw, ih, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
            _bitmapShown = false;
        });
        // A nonzero result tells VLC the format is accepted.
        return 1;
    }

    private void OnCleanup(ref nint opaque) {
        lock (_sync) FreeBuffers();
    }

    /// <summary>Hand VLC our buffer directly: it converts in place, no per-frame copy of its own.</summary>
    private nint OnLock(nint opaque, nint planes) {
        lock (_sync) {
            // Puts the decode buffer in the first plane slot; _written marks a pending conversion
            // for OnDisplay.
            Marshal.WriteIntPtr(planes, _decodeBuffer);
            _written = true;
        }
        return nint.Zero;
    }

    private void OnUnlock(nint opaque, nint picture, nint planes) { }

    /// <summary>
    /// VLC finished converting one frame. Keep the newest complete one — swap the two
    /// buffers, so the next conversion never writes where the UI is still reading — and
    /// queue at most one UI copy, so frames arriving faster than repaints do not build
    /// a backlog of stale copies.
    /// </summary>
    private void OnDisplay(nint opaque, nint picture) {
        lock (_sync) {
            // Skips when the buffers are freed, or when no lock has happened since the last swap.
            if (_decodeBuffer == IntPtr.Zero || !_written) return;
            _written = false;
            (_decodeBuffer, _frontBuffer) = (_frontBuffer, _decodeBuffer);
            _frameReady = true;
        }
        // Only the call that flips the flag from 0 to 1 queues a copy. CopyToBitmap clears it
        // first, so a frame arriving during a copy queues another.
        if (Interlocked.Exchange(ref _uiCopyQueued, 1) == 0)
            _ui.BeginInvoke(DispatcherPriority.Background, CopyToBitmap);
    }

    private int _uiCopyQueued;

    /// <summary>Runs on the UI thread: copy the newest frame into the screen's bitmap.</summary>
    private unsafe void CopyToBitmap() {
        Interlocked.Exchange(ref _uiCopyQueued, 0);
        WriteableBitmap? bmp = Bitmap;
        if (bmp is null || _disposed) return;
        lock (_sync) {
            // Skips when there is no new frame, the buffers are gone, or the bitmap still has the
            // old size after a format change.
            if (!_frameReady || _frontBuffer == IntPtr.Zero || bmp.PixelWidth != _width || bmp.PixelHeight != _height) return;
            bmp.Lock();
            long total = (long)_pitch * _height;
            // Copies the whole front buffer in one block; the destination size passed is stride ×
            // height.
            Buffer.MemoryCopy((void*)_frontBuffer, (void*)bmp.BackBuffer, (long)bmp.BackBufferStride * _height, total);
            // Runs while the bitmap is locked and _sync is held, so Process edits pixels before
            // they are shown and no swap happens meanwhile.
            Process?.Invoke(bmp.BackBuffer, _width, _height, bmp.BackBufferStride);
            bmp.AddDirtyRect(new Int32Rect(0, 0, _width, _height));
            bmp.Unlock();
            _frameReady = false;
        }
        // Raised once per new bitmap, after its first frame is in it and outside the lock.
        if (!_bitmapShown) {
            _bitmapShown = true;
            BitmapChanged?.Invoke(bmp);
        }
    }

    private bool _bitmapShown;

    /// <summary>Repaint the current frame without waiting for VLC.</summary>
    public void Refresh() {
        lock (_sync) {
            // Refresh works only after a bitmap has been shown. It marks the front frame ready
            // again, so the same frame is copied and Process runs again.
            if (_frontBuffer == IntPtr.Zero || !_bitmapShown) return;
            _frameReady = true;
        }
        CopyToBitmap();
    }

    private void FreeBuffers() {
        if (_decodeBuffer != IntPtr.Zero) Marshal.FreeHGlobal(_decodeBuffer);
        if (_frontBuffer != IntPtr.Zero) Marshal.FreeHGlobal(_frontBuffer);
        _decodeBuffer = _frontBuffer = IntPtr.Zero;
        // A zero size also makes CopyToBitmap's size check fail until the next format.
        _width = _height = _pitch = 0;
        _frameReady = false;
    }

    public WriteableBitmap? Bitmap { get; private set; }
    public event Action<WriteableBitmap>? BitmapChanged;

    /// <summary>The width frames are asked to be converted at.</summary>
    public int TargetWidth {
        get => Volatile.Read(ref _targetWidth);
        // Values are clamped to 160..1920, so asking for 100 gives 160.
        set => Volatile.Write(ref _targetWidth, Math.Clamp(value, MinFrameWidth, MaxFrameWidth));
    }

    /// <summary>The picture's size as the decoder produced it, whatever was asked.</summary>
    public int SourceWidth { get; private set; }
    /// <summary>The frames' actual width right now.</summary>
    public int CurrentWidth { get; private set; }
    /// <summary>How many frame geometries VLC has set up.</summary>
    public int FormatCount { get; private set; }

    /// <summary>Runs on the UI thread, once per copied frame, on the locked bitmap's back buffer.</summary>
    public Action<nint, int, int, int>? Process { get; set; }

    public void Dispose() {
        // Set first, so UI work already queued returns early; the buffers are then freed under the
        // lock.
        _disposed = true;
        lock (_sync) FreeBuffers();
    }
}
