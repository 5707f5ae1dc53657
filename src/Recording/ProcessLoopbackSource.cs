/*
 * Captures only the current process tree's audio through Windows process loopback and feeds it,
 * packet by packet, to the AudioSource base through Push. CreateAsync performs the native
 * activation off the caller's thread, and only then builds the source, whose constructor
 * initializes the shared-mode loopback client. Start launches a dedicated polling thread that owns
 * the client from then on: it starts the client, drains packets into a reused scratch buffer, and
 * stops and disposes the client once Dispose raises the volatile stop flag. Activation reports
 * through a completion handler whose task is waited on for at most five seconds.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace CalvaVex.Recording;

/// <summary>THIS APP's audio, and nothing else's.
///
/// <para>Windows 10's process loopback: ActivateAudioInterfaceAsync on the virtual
/// loopback device "VAD\Process_Loopback" with a target PID, including its process
/// tree. NAudio has no binding for it, so the hop is native. The client is
/// initialized with 32-bit float 48 kHz stereo and read by a polling thread.</para></summary>
sealed partial class ProcessLoopbackSource : AudioSource
{
    /// <summary>
    /// Wraps the raw interface returned by activation; after Start it is used, and finally
    /// disposed, only on the capture thread.
    /// </summary>
    private readonly AudioClient _client;
    private readonly WaveFormat _format = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
    private Thread? _thread;
    /// <summary>
    /// Set by Dispose and read by the capture loop on another thread; volatile so the loop sees the
    /// change without other synchronization.
    /// </summary>
    private volatile bool _stop;

    private ProcessLoopbackSource(IAudioClient raw)
    {
        Name = "This app";
        _client = new AudioClient(raw);
        // 200 ms shared-mode buffer (100-ns units).
        _client.Initialize(AudioClientShareMode.Shared,
            AudioClientStreamFlags.Loopback | AudioClientStreamFlags.AutoConvertPcm
            | AudioClientStreamFlags.SrcDefaultQuality,
            2_000_000, 0, _format, Guid.Empty);
        Configure(Rate); // the mix rate
    }

    /// <summary>Activates the loopback for THIS process; fails if the feature is
    /// missing.</summary>
    public static async Task<ProcessLoopbackSource> CreateAsync()
    {
        // Runs on the thread pool because ActivateProcessLoopback blocks for up to five seconds
        // waiting on the completion callback; an activation failure or timeout surfaces here as an
        // exception from the await.
        var raw = await Task.Run(() => ActivateProcessLoopback(Environment.ProcessId))
            .ConfigureAwait(false);
        return new ProcessLoopbackSource(raw);
    }

    public override void Start()
    {
        // A background thread, so it does not keep the process alive; the loop ends only when
        // _stop is set or a capture call throws.
        _thread = new Thread(Loop) { IsBackground = true, Name = "app-audio-capture",
            Priority = ThreadPriority.AboveNormal };
        // The client comes from a COM activation and is driven entirely from this thread, which
        // joins the multithreaded apartment.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    private void Loop()
    {
        // A start failure is logged and the thread exits at once without entering the loop.
        try { _client.Start(); }
        catch (Exception ex) { App.Log("App audio start: " + ex.Message); return; }
        var cap = _client.AudioCaptureClient;
        var scratch = Array.Empty<byte>();
        while (!_stop)
        {
            try
            {
                // Drains every ready packet before the next 5 ms sleep; a packet size of 0 means
                // nothing more is queued yet.
                while (cap.GetNextPacketSize() > 0)
                {
                    var p = cap.GetBuffer(out int frames, out var flags);
                    // Frames are 32-bit float stereo, so BlockAlign is 8: a 480-frame packet (10
                    // ms at 48 kHz) gives 3,840 bytes.
                    int bytes = frames * _format.BlockAlign;
                    // The scratch buffer only grows and is reused across packets, which is why
                    // Push receives a slice of exactly bytes length rather than the whole array.
                    if (scratch.Length < bytes) scratch = new byte[bytes];
                    bool silent = flags.HasFlag(AudioClientBufferFlags.Silent);
                    // A packet flagged silent is not copied; the flag is passed on to Push
                    // together with a span of the right length.
                    if (!silent) Marshal.Copy(p, scratch, 0, bytes);
                    // Released with the same frame count GetBuffer returned, and before Push runs,
                    // because the data already sits in scratch.
                    cap.ReleaseBuffer(frames);
                    Push(scratch.AsSpan(0, bytes), _format, silent);
                }
            }
            catch (Exception ex) { App.Log("App audio capture: " + ex.Message); break; }
            // Polling interval between drains, well inside the 200 ms device buffer.
            Thread.Sleep(5);
        }
        // Stop and Dispose errors are swallowed so teardown always runs to the end on this thread.
        try { _client.Stop(); } catch { }
        try { _client.Dispose(); } catch { }
    }

    /// <summary>
    /// Raises the stop flag and waits up to one second for the loop to exit; when Start was never
    /// called there is no thread, so the client is disposed on a pool thread under the same
    /// one-second bound.
    /// </summary>
    public override void Dispose()
    {
        _stop = true;
        // A running loop disposes the client on its own thread when it exits.
        if (_thread != null) _thread.Join(1000);
        else Task.Run(() => { try { _client.Dispose(); } catch { } }).Wait(1000);
    }

    // — activation COM —

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Builds the activation parameters in unmanaged memory, as a 12-byte
    /// AudioClientActivationParams blob referenced from a PROPVARIANT, then calls
    /// ActivateAudioInterfaceAsync and blocks until the handler reports. Both unmanaged blocks are
    /// freed in finally, whether activation succeeded, failed or timed out.
    /// </summary>
    private static IAudioClient ActivateProcessLoopback(int pid)
    {
        var size = Marshal.SizeOf<AudioClientActivationParams>();
        var prop = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariantBlob>());
        var data = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(new AudioClientActivationParams
            {
                ActivationType = 1, // AUDIOCLIENT_PROCESS_LOOPBACK
                TargetProcessId = (uint)pid,
                ProcessLoopbackMode = 0, // INCLUDE_TARGET_PROCESS_TREE
            }, data, false);
            // The PROPVARIANT carries the blob length (12, from three 4-byte fields) and a pointer
            // to it, so data must stay allocated while activation reads it.
            Marshal.StructureToPtr(new PropVariantBlob { vt = 65 /*VT_BLOB*/, cbSize = (uint)size, pBlobData = data },
                prop, false);

            var handler = new CompletionHandler();
            ActivateAudioInterfaceAsync("VAD\\Process_Loopback", typeof(IAudioClient).GUID,
                prop, handler, out _);
            // Bounded wait: the activation result may never arrive.
            if (!handler.Result.Task.Wait(TimeSpan.FromSeconds(5)))
                throw new TimeoutException("Windows didn't start the app-sound capture.");
            // The result is the IUnknown from GetActivateResult; the cast queries it for
            // IAudioClient, the IID requested in the activation call.
            return (IAudioClient)handler.Result.Task.Result!;
        }
        finally
        {
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(prop);
        }
    }

    /// <summary>
    /// Turns the activation callback into a task result. IAgileObject marks it as usable from any
    /// apartment, so Windows can call it on its own thread without marshaling.
    /// </summary>
    private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps continuations off the COM callback thread; the
        /// TrySet calls mean only the first outcome counts.
        /// </summary>
        public readonly TaskCompletionSource<object> Result =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            try
            {
                operation.GetActivateResult(out int hr, out object iface);
                // A negative HRESULT is an activation failure and becomes the task's exception;
                // otherwise the returned interface is the result.
                if (hr < 0) Result.TrySetException(Marshal.GetExceptionForHR(hr)!);
                else Result.TrySetResult(iface);
            }
            catch (Exception ex) { Result.TrySetException(ex); }
        }
    }

    /// <summary>
    /// Three 32-bit fields in sequential order, matching the native activation parameters the blob
    /// carries.
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct AudioClientActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct PropVariantBlob
    {
        public ushort vt; // VT_BLOB
        /// <summary>
        /// Three reserved 16-bit fields pad vt to eight bytes, so cbSize and pBlobData sit where a
        /// PROPVARIANT's BLOB member begins.
        /// </summary>
        ushort r1, r2, r3;
        public uint cbSize;
        public IntPtr pBlobData;
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }
}
