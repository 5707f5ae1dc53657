/*
 * Records everything the PC plays through the default output device, using NAudio's WASAPI
 * loopback capture. Its capture thread hands each packet to AudioSource.Push. Windows sends no
 * packets while nothing plays, so the mixer's underrun padding supplies the silence.
 */
using System;
using NAudio.Wave;

namespace CalvaVex.Recording;

/// <summary>All sound the PC plays, taken from the default output device.</summary>
internal sealed class SystemLoopbackSource : AudioSource
{
    private readonly WasapiLoopbackCapture _capture = new();

    public SystemLoopbackSource()
    {
        Name = "All sound";
        Configure(_capture.WaveFormat.SampleRate);
        _capture.DataAvailable += (_, e) => Push(e.Buffer.AsSpan(0, e.BytesRecorded), _capture.WaveFormat, false);
        // A device that goes away mid-recording ends the capture; the recording goes on silent.
        _capture.RecordingStopped += (_, e) => { if (e.Exception != null) App.Log("All-sound capture: " + e.Exception.Message); };
    }

    public override void Start() => _capture.StartRecording();

    public override void Dispose()
    {
        // Dispose stops the capture and waits for its thread.
        try { _capture.Dispose(); } catch (Exception ex) { App.Log("All-sound capture: " + ex.Message); }
    }
}
