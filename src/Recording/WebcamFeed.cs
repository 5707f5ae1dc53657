/*
 * Finds colour cameras and runs one as a live picture source for WPF. StartAsync picks a camera
 * group, opens it shared and read-only with frames in CPU memory, chooses a format and starts a
 * realtime BGRA8 frame reader. FrameArrived runs on the capture thread: it copies each frame into
 * a reused byte buffer, then queues a write of that buffer into a WriteableBitmap on the UI
 * dispatcher. NewBitmap is raised whenever that bitmap is replaced. The _busy flag links the two
 * threads, so frames that arrive while a UI write is pending are dropped. Dispose passes the
 * reader and capture to a background task that stops and releases them.
 */
namespace CalvaVex.Recording;

using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;

/// <summary>
///     A webcam session built on Windows.Media.Capture.Frames: a MediaFrameReader delivers BGRA8
///     SoftwareBitmaps, which are copied into a WriteableBitmap on the UI thread.
/// </summary>
internal sealed class WebcamFeed : IDisposable
{
    private MediaCapture? _capture;

    private MediaFrameReader? _reader;
    /// <summary>
    /// Set only after _buf has been filled, and cleared in the UI callback's finally block, so a
    /// failed WritePixels does not stop later frames.
    /// </summary>
    private volatile bool     _busy;       // one frame being copied at a time — never deep-queue the camera

    public string? CameraName { get; private set; }

    /// <summary>
    /// Raised on the UI thread with each newly created bitmap, which happens on the first frame and
    /// whenever the frame size changes. Later frames are written into the same bitmap, so
    /// subscribers keep showing it.
    /// </summary>
    public event Action<WriteableBitmap>? NewBitmap;

    // ---- cameras ------------------------------------------------------------------------------

    /// <summary>The colour cameras (id, display name).</summary>
    public static async Task<List<(string, string)>> CamerasAsync()
    {
        var result = new List<(string, string)>();

        // If enumeration fails, the error is logged and the caller gets an empty list instead of
        // an exception.
        try
        {
            var groups = await MediaFrameSourceGroup.FindAllAsync();

            // A group counts if any of its sources delivers colour frames. The returned id is the
            // value StartAsync accepts.
            foreach (var g in groups)
                if (g.SourceInfos.Any(s => s.SourceKind == MediaFrameSourceKind.Color))
                    result.Add((g.Id, g.DisplayName));
        }
        catch (Exception ex)
        {
            App.Log("Cameras: " + ex.Message);
        }

        return result;
    }

    // ---- start / frames -----------------------------------------------------------------------

    /// <summary>id is a MediaFrameSourceGroup id; null/empty picks the first colour camera.</summary>
    public async Task StartAsync(string? id)
    {
        var groups = await MediaFrameSourceGroup.FindAllAsync();

        var candidates = groups.Where(g => g.SourceInfos.Any(s => s.SourceKind == MediaFrameSourceKind.Color))
                               .ToList();

        if (candidates.Count == 0)
            throw new InvalidOperationException("No camera was found.");

        // A null, empty or unmatched id falls back to the first colour group.
        var group = candidates.FirstOrDefault(g => g.Id == id) ?? candidates[0];
        CameraName = group.DisplayName;

        _capture = new();

        try
        {
            await _capture.InitializeAsync(new()
            {
                SourceGroup         = group,
                SharingMode         = MediaCaptureSharingMode.SharedReadOnly,
                MemoryPreference    = MediaCaptureMemoryPreference.Cpu, // frames in CPU memory, not GPU surfaces
                StreamingCaptureMode = StreamingCaptureMode.Video,
            });
        }
        catch (UnauthorizedAccessException)
        {
            // When the Windows camera privacy setting denies access, the error is turned into a
            // message the user can act on.
            throw new InvalidOperationException("Windows is blocking the camera. Turn on "
                                              + "Settings › Privacy & security › Camera › “Let desktop "
                                              + "apps access your camera”.");
        }

        var source = _capture.FrameSources.Values.First(s => s.Info.SourceKind == MediaFrameSourceKind.Color);

        // at least 480 wide, closest to 960 wide, then the highest frame rate.
        var format = source.SupportedFormats
                           .Where(f => f.VideoFormat.Width >= 480)
                           .OrderBy(f => Math.Abs((int)f.VideoFormat.Width - 960))
                           .ThenByDescending(f => f.FrameRate.Denominator == 0
                                    ? 0
                                    : (double)f.FrameRate.Numerator / f.FrameRate.Denominator)
                           .FirstOrDefault();

        // Example: given formats 320, 640 and 1280 wide at 30 fps, 320 is dropped; 640 and 1280
        // are both 320 from 960 and tie, so the frame rate decides. If that ties too, the stable
        // sort keeps whichever the camera listed first. A zero denominator ranks as 0 fps rather
        // than dividing by zero. If no format is at least 480 wide, format is null.
        if (format is not null)
        {
            // If the format change is refused, the error is ignored and the reader starts with the
            // source's current format.
            try
            {
                await source.SetFormatAsync(format);
            }
            catch
            {
            }
        }

        _reader = await _capture.CreateFrameReaderAsync(source, Windows.Media.MediaProperties
                                                                             .MediaEncodingSubtypes.Bgra8);

        // Realtime mode drops frames the app has not yet taken, so the picture stays current
        // instead of lagging.
        _reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
        _reader.FrameArrived   += FrameArrived;

        var status = await _reader.StartAsync();

        if (status != MediaFrameReaderStartStatus.Success)
            throw new InvalidOperationException("The camera wouldn't start (" + status + "). Is another app using it?");
    }

    /// <summary>
    /// Reused between frames and reallocated only when the frame size changes. The queued UI
    /// callback reads it after FrameArrived has returned.
    /// </summary>
    private byte[] _buf = [];

    private void FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // A frame skipped here is lost; a later frame takes its place.
        if (_busy)
            return;

        using var frame = sender.TryAcquireLatestFrame();
        var sb = frame?.VideoMediaFrame?.SoftwareBitmap;

        // TryAcquireLatestFrame can return null or a frame without video, and both end here.
        if (sb is null)
            return;

        // copy once into a plain BGRA8 buffer, converting when the frame isn't already usable BGRA8
        using var bgra = sb.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                      && sb.BitmapAlphaMode   != BitmapAlphaMode.Straight
                      ? SoftwareBitmap.Copy(sb)
                      : SoftwareBitmap.Convert(sb, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);

        // Straight-alpha frames and other pixel formats are converted with alpha ignored, which
        // suits the Bgr32 bitmap because it ignores the fourth byte.
        var w = bgra.PixelWidth;
        var h = bgra.PixelHeight;
        // For a 960×540 frame, len is 960×540×4 = 2,073,600 bytes, and the stride given to
        // WritePixels is 3,840.
        var len = w * h * 4;

        if (_buf.Length != len)
            _buf = new byte[len];

        bgra.CopyToBuffer(_buf.AsBuffer());

        _busy = true;

        // BeginInvoke only queues the write, so the capture thread never waits on the UI.
        _ui.BeginInvoke(() =>
        {
            try
            {
                if (_bitmap is null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
                {
                    _bitmap = new(w, h, 96, 96, PixelFormats.Bgr32, null);
                    NewBitmap?.Invoke(_bitmap);
                }

                _bitmap.WritePixels(new(0, 0, w, h), _buf, w * 4, 0);
            }
            finally
            {
                _busy = false;
            }
        });
    }

    // ---- teardown (must not block, and must not run on the UI thread) ---------------------------

    private WriteableBitmap? _bitmap;

    private readonly System.Windows.Threading.Dispatcher _ui;

    /// <summary>
    /// Captures the application's dispatcher, so an instance must be created while
    /// Application.Current is set.
    /// </summary>
    public WebcamFeed() => _ui = Application.Current.Dispatcher;

    public void Dispose()
    {
        // The locals keep the objects for the background task while the fields are cleared at
        // once.
        var reader  = _reader;
        var capture = _capture;
        _reader = null;
        _capture = null;

        // The task is not awaited: Dispose returns immediately, and any failure while stopping or
        // disposing is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                if (reader is not null)
                {
                    // Unsubscribing before StopAsync keeps late frames out of FrameArrived.
                    reader.FrameArrived -= FrameArrived;
                    await reader.StopAsync();
                    reader.Dispose();
                }
            }
            catch
            {
            }

            try
            {
                capture?.Dispose();
            }
            catch
            {
            }
        });
    }
}
