/*
 * Records a captured window or monitor to an MP4 file. The free-threaded frame pool's callback
 * copies each new frame into one shared GPU texture. A separate writer thread crops and scales
 * that texture on the GPU into NV12 textures and hands them to a Media Foundation sink writer as
 * H.264, along with PCM from the mixer as AAC. The capture callback, the writer thread and UI
 * callers share the latest texture, its sizes, the crop and the video processor objects, all
 * guarded by _gpuLock. StartAsync must run before anything is written; StopAsync ends the writer
 * loop, which finalises the file, cleans up and completes Completion.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using static Vortice.Direct3D11.D3D11;
using static Vortice.MediaFoundation.MediaFactory;
using static Vortice.MediaFoundation.MediaTypeGuids;
using static Vortice.MediaFoundation.VideoFormatGuids;
using static Vortice.MediaFoundation.AudioFormatGuids;
using static Vortice.MediaFoundation.MediaTypeAttributeKeys;
using static Vortice.MediaFoundation.TranscodeAttributeKeys;

namespace CalvaVex.Recording;

/// <summary>
/// Records one captured window or display to H.264 video (with sound) in an .mp4 file.
///
/// The viewer's crop is scaled on the GPU by the video processor into the encode size
/// (at most <c>MaxWidth</c> wide) and converted to NV12 for the encoder.
/// </summary>
public sealed class ScreenRecorder : IDisposable
{
    /// <summary>
    /// Supplies the output path, frame rate, maximum width, bits per pixel, audio source and cursor
    /// setting used throughout.
    /// </summary>
    private readonly RecordingOptions _options;
    private readonly GraphicsCaptureItem _item;
    /// <summary>
    /// In captured-picture pixels; read and written only under _gpuLock once capture is running,
    /// because UI calls, GrabFrame and the writer thread all use it.
    /// </summary>
    private PixelRect _crop;

    /// <summary>
    /// These stay null until CreateDevice runs inside StartAsync; all GPU work on both threads goes
    /// through this one device.
    /// </summary>
    private ID3D11Device _device = null!;
    private ID3D11DeviceContext _context = null!;
    private ID3D11VideoDevice _videoDevice = null!;
    private ID3D11VideoContext _videoContext = null!;
    private IDirect3DDevice _winrtDevice = null!;

    /// <summary>
    /// Besides the texture, this lock also guards _crop and the video processor objects, which
    /// OnFrameArrived can release while WriteVideoFrame is using them.
    /// </summary>
    private readonly object _gpuLock = new(); // the capture callback & the writer thread both touch the pair below
    /// <summary>
    /// Always holds the newest captured frame and is the video processor's input, so it is
    /// recreated only after ReleaseProcessor drops the input view that points at it.
    /// </summary>
    private ID3D11Texture2D? _latest;
    private int _latestW, _latestH;
    private int _contentW, _contentH;          // how much of it has real picture in it
    private bool _haveFrame;

    // output size
    public int Width { get; private set; }
    /// <summary>
    /// Fixed once in StartAsync; later window resizes or crop changes never alter it, and
    /// WriteVideoFrame letterboxes to fit.
    /// </summary>
    public int Height { get; private set; }
    private ID3D11VideoProcessorEnumerator _vpEnum = null!;
    private ID3D11VideoProcessor _vp = null!;
    private ID3D11VideoProcessorInputView _vpIn = null!;
    /// <summary>
    /// Eight NV12 render targets used round robin, so the texture just submitted to the encoder is
    /// not the next one the processor writes.
    /// </summary>
    private readonly ID3D11Texture2D[] _ring = new ID3D11Texture2D[8];
    private readonly ID3D11VideoProcessorOutputView[] _ringViews = new ID3D11VideoProcessorOutputView[8];
    /// <summary>
    /// Only ever incremented; modulo the ring length picks the slot, e.g. 9 gives slot 1.
    /// </summary>
    private int _ringNext;

    private Direct3D11CaptureFramePool _pool = null!;
    private GraphicsCaptureSession _session = null!;
    private IMFDXGIDeviceManager _dxgiManager = null!;
    private IMFSinkWriter _writer = null!;
    /// <summary>
    /// -1 means no audio stream was added, which makes WriteAudio drop its input.
    /// </summary>
    private int _videoStream, _audioStream = -1;
    /// <summary>
    /// The size the pool was last created with; OnFrameArrived compares content size against it to
    /// decide when to recreate the pool.
    /// </summary>
    private SizeInt32 _poolSize;
    private AudioMixer? _mixer;
    private Thread? _thread;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Volatile because the UI thread sets these flags while the capture callback and writer thread
    /// read them.
    /// </summary>
    private volatile bool _stopping, _paused;
    /// <summary>
    /// Continuations run asynchronously so awaiters never run on the writer thread inside
    /// TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<string?> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Diagnostics — reported when recording stops so dropped frames show up in the support log
    // instead of only being visible as a slow playback. Frames are skipped on purpose, not by accident
    // (see WriterLoop), so the count alone isn't the whole story; what matters is how much was written.
    public long FramesWritten { get; private set; }
    public long FramesSkipped { get; private set; }

    /// <summary>
    /// Only stores its arguments; no GPU, capture or file resources exist until StartAsync.
    /// </summary>
    private ScreenRecorder(GraphicsCaptureItem item, PixelRect crop, RecordingOptions options)
    {
        _item = item;
        _crop = crop;
        _options = options;
    }

    public static bool IsSupported => GraphicsCaptureSession.IsSupported();

    public static ScreenRecorder ForWindow(IntPtr hwnd, PixelRect crop, RecordingOptions o) => new(CaptureInterop.ForWindow(hwnd), crop, o);
    public static ScreenRecorder ForMonitor(IntPtr hmonitor, PixelRect crop, RecordingOptions o) => new(CaptureInterop.ForMonitor(hmonitor), crop, o);

    /// <summary>The part of the captured picture to record. Safe to call from another thread.</summary>
    public void UpdateCrop(PixelRect crop)
    {
        // Takes effect from the next written frame; the output size stays the same, so a crop with
        // a different aspect ratio is letterboxed.
        lock (_gpuLock) _crop = crop;
    }
    public PixelRect Crop { get { lock (_gpuLock) return _crop; } }

    /// <summary>The crop of the newest captured frame, read back to CPU memory as BGRA,
    /// for grabbing the window as an image.
    /// Returns null when there's nothing captured yet.</summary>
    public (byte[] Bgra, int Width, int Height)? GrabFrame()
    {
        // The lock is held through the copy and map so the capture callback cannot replace _latest
        // mid-read.
        lock (_gpuLock)
        {
            if (!_haveFrame || _latest == null) return null;

            // The crop can rest one pixel past the texture edge if the game resized while it was
            // held on screen, so clamp it to what's actually in the buffer.
            int sx = Math.Clamp(_crop.X, 0, Math.Max(0, _contentW - 2));
            int sy = Math.Clamp(_crop.Y, 0, Math.Max(0, _contentH - 2));
            int w = Math.Clamp(_crop.Width, 2, _contentW - sx);
            int h = Math.Clamp(_crop.Height, 2, _contentH - sy);

            // A staging texture sized to the crop alone, created and disposed on every call, is
            // the only kind the CPU can map for reading.
            var readback = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)w,
                Height = (uint)h,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read,
            });
            try
            {
                // Copies just the crop box into the staging texture's top-left corner.
                _context.CopySubresourceRegion(readback, 0, 0, 0, 0, _latest, 0, new Vortice.Mathematics.Box(sx, sy, 0, sx + w, sy + h, 1));
                MappedSubresource map = _context.Map(readback, 0, MapMode.Read);
                try
                {
                    byte[] px = new byte[w * h * 4];
                    // Copies row by row because RowPitch can exceed w*4; the result is tightly
                    // packed at w*4 bytes per row.
                    for (int y = 0; y < h; y++)
                        Marshal.Copy(map.DataPointer + (nint)(y * (long)map.RowPitch), px, y * w * 4, w * 4);
                    return (px, w, h);
                }
                finally { _context.Unmap(readback, 0); }
            }
            finally { readback.Dispose(); }
        }
    }
    /// <summary>
    /// The stopwatch stops while paused, so this excludes paused time and matches the file
    /// timeline.
    /// </summary>
    public TimeSpan Elapsed => _clock.Elapsed;

    /// <summary>Momentary peak levels of system sound and microphone since the last call (−1 = that source isn't there). For a level meter.</summary>
    public (float sound, float mic) TakeLevels() => _mixer?.TakeLevels() ?? (-1, -1);
    public bool HasSound => _mixer?.HasSound == true;
    public bool HasMicrophone => _mixer?.HasMicrophone == true;

    /// <summary>non-null after <see cref="StartAsync"/> when the microphone is chosen but the file
    /// can't record from it right now. The recording is still started; this is what to show the user.</summary>
    public string? MicrophoneProblem => _mixer?.MicrophoneProblem;
    /// <summary>the microphone has been chosen but hasn't opened yet — it stays silent until it does (see <see cref="AudioMixer.MicrophoneWaiting"/>).</summary>
    public bool MicrophoneWaiting => _mixer?.MicrophoneWaiting == true;

    // Mixer per-source mute; callable from the UI thread while recording (the mute button).
    public bool SoundMuted { get => _mixer?.SoundMuted ?? true; set { if (_mixer is not null) _mixer.SoundMuted = value; } }
    public bool MicrophoneMuted { get => _mixer?.MicrophoneMuted ?? true; set { if (_mixer is not null) _mixer.MicrophoneMuted = value; } }
    public string OutputPath => _options.OutputPath;

    /// <summary>Pausing excludes that span from the file: the clock stops advancing and the output
    /// follows it, so playback is contiguous. Audio captured while paused is discarded when
    /// recording resumes.</summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            if (_paused == value) return;
            _paused = value;
            // Stopping the clock freezes the timestamps the writer loop reads, so nothing is
            // written for the paused span.
            if (value) { _clock.Stop(); return; }
            // Audio collected while paused is dropped before the clock restarts, so it can't land
            // after the resume point.
            _mixer?.Discard();
            _clock.Start();
        }
    }

    /// <summary>Completes when the file is closed and written; holds an error message on failure, null on success.</summary>
    public Task<string?> Completion => _done.Task;

    /// <summary>
    /// The order matters: the output size must exist before the ring textures and the writer, and
    /// the mixer must be known before CreateWriter decides whether to add an audio stream. If
    /// StopAsync runs during the await, _thread is still null.
    /// </summary>
    public async Task StartAsync()
    {
        MFStartup(true).CheckError();
        CreateDevice();

        // Only shrinks, never enlarges: a 2560x1441 crop with MaxWidth 1920 gives scale 0.75, so
        // 1920x1080.75, truncated to 1080, and & ~1 forces even sizes with 64 as the floor.
        double scale = _options.MaxWidth > 0 && _crop.Width > _options.MaxWidth ? (double)_options.MaxWidth / _crop.Width : 1;
        Width = Math.Max(64, (int)(_crop.Width * scale) & ~1);   // even — NV12 needs it
        Height = Math.Max(64, (int)(_crop.Height * scale) & ~1);

        // Render-target binding lets the video processor create output views on these textures.
        for (int i = 0; i < _ring.Length; i++)
            _ring[i] = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)Width,
                Height = (uint)Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.RenderTarget,
            });

        // A null mixer means the file gets video only.
        _mixer = await _options.Audio.TakeAsync();
        // StopAsync may have run during the await and already cleaned up; release the mixer and stop here.
        if (_stopping) { _mixer?.Dispose(); _mixer = null; return; }
        CreateWriter();

        _poolSize = _item.Size;
        // Free-threaded, so FrameArrived fires on the pool's own thread rather than the UI thread;
        // two buffers, at the item's current size.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
        _pool.FrameArrived += OnFrameArrived;
        _session = _pool.CreateCaptureSession(_item);
        _session.IsCursorCaptureEnabled = _options.ShowCursor;
        // Hiding the capture border can throw; that is logged and recording carries on with the
        // border.
        try { _session.IsBorderRequired = false; } catch (Exception ex) { App.Log("Capture border can't be hidden: " + ex.Message); }

        // Drained but not written until now (see AudioMixer.Discard)
        _mixer?.Discard();

        _session.StartCapture();
        _clock.Start();
        // A background thread so it never keeps the process alive; raised priority helps the 2 ms
        // pacing loop keep up.
        _thread = new Thread(WriterLoop) { IsBackground = true, Name = "recorder", Priority = ThreadPriority.AboveNormal };
        _thread.Start();

        App.Log($"Recording started: {Width}x{Height} @ {_options.Fps} fps, crop {_crop}, sound={_options.Audio.Sound}, mic={HasMicrophone} -> {_options.OutputPath}");
    }

    private void CreateDevice()
    {
        // Hardware only; BGRA support is needed for the capture textures and video support for
        // ID3D11VideoDevice, trying feature level 11.1 and then 11.0.
        D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out _device!, out _context!).CheckError();
        // The one immediate context is used from the capture thread, the writer thread and the
        // encoder through the DXGI manager, so calls are serialised.
        using (var mt = _device.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
        _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = _context.QueryInterface<ID3D11VideoContext>();
        // Capture frames are created on this same device, which is what lets OnFrameArrived copy
        // them straight into _latest.
        _winrtDevice = CaptureInterop.CreateWinRTDevice(_device);
    }

    private void CreateWriter()
    {
        _dxgiManager = MFCreateDXGIDeviceManager();
        // Gives the sink writer's hardware transforms the same device, so they can read the ring
        // textures handed over as DXGI surface buffers.
        _dxgiManager.ResetDevice(_device).CheckError();

        using IMFAttributes attrs = MFCreateAttributes(4);
        attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        attrs.Set(SinkWriterAttributeKeys.D3DManager, _dxgiManager);
        attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);   // no real-time pacing
        attrs.Set(TranscodeContainertype, TranscodeContainerTypeGuids.Fmpeg4);

        _writer = MFCreateSinkWriterFromURL(_options.OutputPath, null, attrs);

        // Pixels per second times bits per pixel, held between 1 and 60 Mbit/s.
        uint bitrate = (uint)Math.Clamp(Width * Height * _options.Fps * _options.BitsPerPixel, 1_000_000, 60_000_000);
        using (IMFMediaType output = VideoType(H264))
        {
            output.Set(AvgBitrate, bitrate);
            _videoStream = _writer.AddStream(output);
        }
        // The encoder input matches the NV12 ring textures that the processor fills.
        using (IMFMediaType input = VideoType(NV12))
            _writer.SetInputMediaType(_videoStream, input, null);

        if (_mixer is not null)
        {
            // AAC at 24000 bytes/s (192 kbit/s); the PCM input rate is 48000 frames × 2 channels ×
            // 2 bytes = 192000 bytes/s, with a block of 4 bytes being one stereo frame.
            using (IMFMediaType output = AudioType(AudioFormatGuids.Aac, 24000))
            {
                _audioStream = _writer.AddStream(output);
                using IMFMediaType input = AudioType(Pcm, 192000);
                input.Set(AudioBlockAlignment, 4u);
                _writer.SetInputMediaType(_audioStream, input, null);
            }
        }

        _writer.BeginWriting();
    }

    /// <summary>
    /// Used for both the H.264 output and the NV12 input, so both share size, frame rate,
    /// progressive scan and the BT.709 matrix.
    /// </summary>
    private IMFMediaType VideoType(Guid subtype)
    {
        IMFMediaType t = MFCreateMediaType();
        t.Set(MajorType, Video);
        t.Set(Subtype, subtype);
        t.Set(InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        t.Set(YuvMatrix, (uint)VideoTransferMatrix.Bt709);
        MFSetAttributeSize(t, FrameSize, (uint)Width, (uint)Height);
        MFSetAttributeSize(t, FrameRate, (uint)_options.Fps, 1);
        MFSetAttributeSize(t, PixelAspectRatio, 1, 1);
        return t;
    }

    /// <summary>
    /// Always 48 kHz, stereo, 16-bit; only the subtype and byte rate differ between the AAC output
    /// and the PCM input.
    /// </summary>
    private static IMFMediaType AudioType(Guid subtype, int bytesPerSecond)
    {
        IMFMediaType t = MFCreateMediaType();
        t.Set(MajorType, Audio);
        t.Set(Subtype, subtype);
        t.Set(AudioNumChannels, 2u);
        t.Set(AudioSamplesPerSecond, (uint)AudioMixer.Rate);
        t.Set(AudioBitsPerSample, 16u);
        t.Set(AudioAvgBytesPerSecond, (uint)bytesPerSecond);
        return t;
    }

    // ---- capture, on the frame pool's thread -----

    private void OnFrameArrived(Direct3D11CaptureFramePool pool, object _)
    {
        try
        {
            using Direct3D11CaptureFrame? frame = pool.TryGetNextFrame();
            // Frames arriving after stop are dropped, and the using returns each frame to the
            // pool.
            if (frame is null || _stopping) return;

            // The content can be smaller than the pool texture, so its size is kept apart from the
            // texture size and used for all cropping.
            SizeInt32 content = frame.ContentSize;
            using ID3D11Texture2D tex = CaptureInterop.TextureFrom(frame.Surface);

            lock (_gpuLock)
            {
                Texture2DDescription desc = tex.Description;
                // A size change invalidates the processor, which was built for the old input size
                // and holds a view on the old texture; EnsureProcessor rebuilds it on the next
                // write.
                if (_latest is null || _latestW != (int)desc.Width || _latestH != (int)desc.Height)
                {
                    ReleaseProcessor();
                    _latest?.Dispose();
                    _latest = _device.CreateTexture2D(new Texture2DDescription
                    {
                        Width = desc.Width,
                        Height = desc.Height,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                    });
                    _latestW = (int)desc.Width;
                    _latestH = (int)desc.Height;
                }
                // Copying lets the frame go back to the pool at once while the writer keeps
                // reading _latest.
                _context.CopyResource(_latest, tex);
                // Content can briefly exceed the texture before the pool is recreated, so it is
                // capped at the texture size.
                _contentW = Math.Min(content.Width, _latestW);
                _contentH = Math.Min(content.Height, _latestH);
                _haveFrame = true;
            }

            // Resizing the pool to the new content makes later frames arrive at full size, which
            // then triggers the _latest recreate above.
            if (content.Width != _poolSize.Width || content.Height != _poolSize.Height)
            {
                _poolSize = content;
                pool.Recreate(_winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, content);
            }
        }
        catch (Exception ex) { App.Log("Capture frame: " + ex.Message); }
    }

    // ---- writing, on its own thread ------------------------------------------------

    private void WriterLoop()
    {
        // Runs until stopping, then always finalises, cleans up and completes the task with the
        // first error, or null.
        string? error = null;
        // In 100 ns ticks: 30 fps gives 333,333.
        long frameDuration = 10_000_000 / _options.Fps;
        long nextFrame = 0;

        try
        {
            while (!_stopping)
            {
                // Nothing is written while paused; because the clock is stopped too, t resumes
                // from the same value.
                if (_paused) { Thread.Sleep(2); continue; }

                long t = _clock.Elapsed.Ticks;

                // Video is paced by wall clock. When we're still ahead, wait; when we're behind
                // more than 3 frames, jump the timeline forward instead of writing them all in
                // one burst, so the written time keeps following the clock.
                long due = nextFrame * frameDuration;
                // Example at 30 fps: nextFrame 10 is due at 3,333,330; if t is 5,000,000 it is
                // 1,666,670 late, more than 999,999, so target is 15, 5 frames count as skipped,
                // and frame 15 is written.
                if (t >= due)
                {
                    if (t - due > 3 * frameDuration)
                    {
                        long target = t / frameDuration;
                        FramesSkipped += target - nextFrame;
                        nextFrame = target;
                        due = nextFrame * frameDuration;
                    }
                    // Frames carry their slot time rather than t, so timestamps stay evenly
                    // spaced; if nothing has been captured yet, no sample is written but the slot
                    // still advances.
                    WriteVideoFrame(due, frameDuration);
                    nextFrame++;
                }

                // Keep audio flowing regardless, so CPU load can't pile it up.
                _mixer?.Pump(t, WriteAudio);

                // This sleep sets how coarse the pacing is for both video and audio.
                Thread.Sleep(2);
            }
        }
        catch (Exception ex) { error = ex.Message; App.Log("Recording failed: " + ex); }

        // Runs after a failure as well so the partial file is closed; ??= keeps the earlier error
        // message.
        try { _writer?.Finalize(); }
        catch (Exception ex) { error ??= "Couldn't finish the file: " + ex.Message; App.Log("Recording finalize failed: " + ex); }
        App.Log($"Recording stopped: {FramesWritten} frames written, {FramesSkipped} skipped, {Elapsed:mm\\:ss}, error={error ?? "none"}");

        // Resources are released on this thread only after Finalize, and the task is completed
        // last.
        Cleanup();
        _done.TrySetResult(error);
    }

    private void WriteVideoFrame(long time, long duration)
    {
        ID3D11Texture2D output;
        lock (_gpuLock)
        {
            // Until the first frame arrives there is nothing to encode.
            if (!_haveFrame || _latest is null) return;
            // Built lazily because it needs _latest's current size.
            EnsureProcessor();

            int which = _ringNext++ % _ring.Length;
            output = _ring[which];

            // Crop and resize on the GPU in one pass.
            int sx = Math.Clamp(_crop.X, 0, Math.Max(0, _contentW - 2));
            int sy = Math.Clamp(_crop.Y, 0, Math.Max(0, _contentH - 2));
            int sw = Math.Clamp(_crop.Width, 2, _contentW - sx);
            int sh = Math.Clamp(_crop.Height, 2, _contentH - sy);

            // Shown size: scale to fit the encode frame, letterbox black for any remainder.
            double fit = Math.Min((double)Width / sw, (double)Height / sh);
            int fw = Math.Min(Width, (int)Math.Round(sw * fit));
            int fh = Math.Min(Height, (int)Math.Round(sh * fit));
            int dx = (Width - fw) / 2, dy = (Height - fh) / 2;

            _videoContext.VideoProcessorSetStreamSourceRect(_vp, 0, true, new Vortice.RawRect(sx, sy, sx + sw, sy + sh));
            _videoContext.VideoProcessorSetStreamDestRect(_vp, 0, true, new Vortice.RawRect(dx, dy, dx + fw, dy + fh));
            // Done inside the lock because the input view and processor can be released by the
            // capture thread.
            _videoContext.VideoProcessorBlt(_vp, _ringViews[which], 0, 1, new[] { new VideoProcessorStream { Enable = true, InputSurface = _vpIn } }).CheckError();
        }

        using IMFMediaBuffer buffer = MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, output, 0, false);
        using (IMF2DBuffer buffer2d = buffer.QueryInterface<IMF2DBuffer>())
            buffer.CurrentLength = buffer2d.ContiguousLength;

        using IMFSample sample = MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        _writer.WriteSample(_videoStream, sample);
        // Counts only samples actually submitted.
        FramesWritten++;
    }

    /// <summary>
    /// pcm is interleaved 16-bit stereo: a frame is 2 shorts or 4 bytes, so 480 frames are 1920
    /// bytes lasting 480 × 10,000,000 / 48000 = 100,000 ticks (10 ms).
    /// </summary>
    private void WriteAudio(short[] pcm, int frames, long time)
    {
        if (_audioStream < 0) return;
        int bytes = frames * 4;
        using IMFMediaBuffer buffer = MFCreateMemoryBuffer(bytes);
        buffer.Lock(out nint dst, out _, out _);
        Marshal.Copy(pcm, 0, dst, frames * 2);
        buffer.Unlock();
        buffer.CurrentLength = bytes;

        using IMFSample sample = MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = frames * 10_000_000L / AudioMixer.Rate;
        _writer.WriteSample(_audioStream, sample);
    }

    /// <summary>
    /// Processor, input view and ring output views are made together and live until the next
    /// ReleaseProcessor; the enumerator is described with the current input size and the fixed
    /// output size.
    /// </summary>
    private void EnsureProcessor()
    {
        if (_vp is not null) return;
        var desc = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)_latestW,
            InputHeight = (uint)_latestH,
            OutputWidth = (uint)Width,
            OutputHeight = (uint)Height,
            InputFrameRate = new Rational((uint)_options.Fps, 1),
            OutputFrameRate = new Rational((uint)_options.Fps, 1),
            Usage = VideoUsage.PlaybackNormal,
        };
        _vpEnum = _videoDevice.CreateVideoProcessorEnumerator(desc);
        _vp = _videoDevice.CreateVideoProcessor(_vpEnum, 0);
        _vpIn = _videoDevice.CreateVideoProcessorInputView(_latest!, _vpEnum,
            new VideoProcessorInputViewDescription { FourCC = 0, ViewDimension = VideoProcessorInputViewDimension.Texture2D, Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 } });
        for (int i = 0; i < _ring.Length; i++)
            _ringViews[i] = _videoDevice.CreateVideoProcessorOutputView(_ring[i], _vpEnum,
                new VideoProcessorOutputViewDescription { ViewDimension = VideoProcessorOutputViewDimension.Texture2D, Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 } });

        // Automatic stream processing stays off; the background outside the picture is black.
        _videoContext.VideoProcessorSetStreamFrameFormat(_vp, 0, VideoFrameFormat.Progressive);
        _videoContext.VideoProcessorSetStreamAutoProcessingMode(_vp, 0, false);
        _videoContext.VideoProcessorSetOutputBackgroundColor(_vp, false, new VideoColor { Rgba = new VideoColorRgba { R = 0, G = 0, B = 0, A = 1 } });

        // Say the colour spaces explicitly (full-range RGB in, studio-range BT.709 YCbCr out)
        // so the processor doesn't have to guess them.
        try
        {
            using var c1 = _videoContext.QueryInterface<ID3D11VideoContext1>();
            c1.VideoProcessorSetStreamColorSpace1(_vp, 0, ColorSpaceType.RgbFullG22NoneP709);
            // ID3D11VideoContext1 may be unavailable; then the failure is logged and the processor
            // keeps its own colour-space defaults.
            c1.VideoProcessorSetOutputColorSpace1(_vp, ColorSpaceType.YcbcrStudioG22LeftP709);
        }
        catch (Exception ex) { App.Log("Video processor colour space: " + ex.Message); }
    }

    /// <summary>
    /// Nulling the fields is what makes EnsureProcessor rebuild; the ring textures themselves stay
    /// alive.
    /// </summary>
    private void ReleaseProcessor()
    {
        _vpIn?.Dispose(); _vpIn = null!;
        for (int i = 0; i < _ringViews.Length; i++) { _ringViews[i]?.Dispose(); _ringViews[i] = null!; }
        _vp?.Dispose(); _vp = null!;
        _vpEnum?.Dispose(); _vpEnum = null!;
    }

    // ---- shutdown --------------------------------------------------------

    /// <summary>Stops capturing; the file is finalised once the writer has written out what's buffered.</summary>
    public Task<string?> StopAsync()
    {
        // Repeated calls just return the same task.
        if (!_stopping)
        {
            // The flag comes first so the callback ignores frames and the writer loop exits;
            // disposing the session ends capture.
            _stopping = true;
            try { _session?.Dispose(); } catch { }
            // _thread is null only before StartAsync has created the writer thread; otherwise that
            // thread finishes the file and completes the task.
            if (_thread is null)
            {
                // Stopped before any of the writer's async startup finished — nothing was written
                // and nothing else will finish up, so clean up here instead of leaving the task hung.
                Cleanup();
                _done.TrySetResult("Recording never started.");
            }
        }
        return _done.Task;
    }

    /// <summary>
    /// Capture is shut down first so no new frames arrive, then GPU objects are released under the
    /// lock, and the device goes last because everything else was created from it.
    /// </summary>
    private void Cleanup()
    {
        try { _session?.Dispose(); } catch { }
        try { _pool?.Dispose(); } catch { }
        _mixer?.Dispose();
        lock (_gpuLock)
        {
            ReleaseProcessor();
            foreach (ID3D11Texture2D t in _ring) t?.Dispose();
            _latest?.Dispose(); _latest = null;
        }
        _writer?.Dispose(); _writer = null!;
        _dxgiManager?.Dispose();
        _videoContext?.Dispose();
        _videoDevice?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
    }

    // Kept for IDisposable callers.
    public void Dispose() => StopAsync().Wait(5000);
}
