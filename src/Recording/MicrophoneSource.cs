/*
 * Records one microphone (a WASAPI capture endpoint) through NAudio's WasapiCapture. Opening a
 * device can take Windows several seconds, so Open runs it on the thread pool: Opening is that
 * task, Waiting says it is still pending, and Problem tells in plain words why the microphone
 * isn't being recorded (privacy settings, unplugged, in use). A capture that stops on an error
 * lets a later Open try again. The static helpers list the active capture endpoints and the
 * default one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;

namespace CalvaVex.Recording;

/// <summary>A microphone in the recording; it opens in the background, muted or not, so it can
/// be switched on mid-recording.</summary>
internal sealed class MicrophoneSource : AudioSource
{
    private readonly string _id;
    private readonly object _gate = new();
    private WasapiCapture? _capture;
    private bool _disposed;

    public MicrophoneSource(string id)
    {
        _id = id;
        Name = "Microphone";
    }

    public override bool IsMicrophone => true;

    /// <summary>The pending or finished device open; null before <see cref="Open"/>.</summary>
    public Task? Opening { get; private set; }

    /// <summary>The device open hasn't finished yet.</summary>
    public bool Waiting => Opening is { IsCompleted: false };

    /// <summary>Why the microphone isn't being recorded, or null while it works.</summary>
    public string? Problem { get; private set; }

    /// <summary>The id of Windows' default microphone, or null when there is none.</summary>
    public static string? DefaultId()
    {
        try
        {
            using var devices = new MMDeviceEnumerator();
            return devices.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).ID : null;
        }
        catch (Exception ex) { App.Log("Default microphone: " + ex.Message); return null; }
    }

    /// <summary>The microphones that are plugged in and enabled, as (id, name).</summary>
    public static List<(string Id, string Name)> List()
    {
        try
        {
            using var devices = new MMDeviceEnumerator();
            return devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => (d.ID, d.FriendlyName)).ToList();
        }
        catch (Exception ex) { App.Log("Microphones: " + ex.Message); return []; }
    }

    /// <summary>Opens even while muted, so unmuting later records at once.</summary>
    public override void Start() => Open();

    /// <summary>Starts opening the device unless it is open or opening already.</summary>
    public void Open()
    {
        lock (_gate)
        {
            if (_disposed || _capture != null || Waiting) return;
            Opening = Task.Run(OpenDevice);
        }
    }

    private void OpenDevice()
    {
        WasapiCapture? capture = null;
        try
        {
            using (var devices = new MMDeviceEnumerator())
                capture = new WasapiCapture(devices.GetDevice(_id));
            var format = capture.WaveFormat;
            Configure(format.SampleRate);
            capture.DataAvailable += (_, e) => Push(e.Buffer.AsSpan(0, e.BytesRecorded), format, false);
            var started = capture;
            started.RecordingStopped += (_, e) =>
            {
                // Unplugged or taken away: the next Open tries again.
                if (e.Exception == null) return;
                Problem = Explain(e.Exception);
                lock (_gate) if (_capture == started) _capture = null;
            };
            capture.StartRecording();
            Problem = null;
            lock (_gate)
            {
                if (!_disposed) { _capture = capture; return; }
            }
        }
        catch (Exception ex)
        {
            Problem = Explain(ex);
            App.Log("Microphone: " + ex.Message);
        }
        // Disposed while opening, or failed: nothing keeps the device.
        try { capture?.Dispose(); } catch { }
    }

    /// <summary>The failure in words a user can act on.</summary>
    private static string Explain(Exception ex) => (uint)ex.HResult switch
    {
        0x80070005 => "Windows' privacy settings don't let apps use the microphone",
        0x80070490 or 0x88890004 => "the microphone was unplugged or switched off",
        0x8889000A => "another app is using the microphone on its own",
        _ => ex.Message
    };

    public override void Dispose()
    {
        WasapiCapture? capture;
        lock (_gate)
        {
            _disposed = true;
            capture = _capture;
            _capture = null;
        }
        try { capture?.Dispose(); } catch (Exception ex) { App.Log("Microphone: " + ex.Message); }
    }
}
