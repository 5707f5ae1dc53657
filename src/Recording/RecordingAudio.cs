/*
 * Starts opening the recording's audio sources on the thread pool as soon as it is constructed,
 * then builds an AudioMixer over them and starts it. Ready lets callers wait for that open, and
 * for a pending microphone, without ever faulting. TakeAsync transfers the mixer's ownership to
 * the caller, after which Dispose does nothing; disposing without taking defers the mixer's
 * disposal until the open finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalvaVex.Recording;

/// <summary>What recording records: the chosen output source (THIS app or all
/// sound) and the microphone, opened in the background as soon as they're asked
/// for and mixed by an <see cref="AudioMixer"/>. With no microphone chosen, the
/// default one still opens, muted, so it can be switched on mid-recording.</summary>
public sealed class RecordingAudio : IDisposable
{
    private readonly Task<AudioMixer?> _open;
    /// <summary>
    /// Set once the mixer has been handed over; Dispose then leaves disposal to the taker.
    /// </summary>
    private bool _taken;
    private bool _disposed;

    public RecordingSound Sound { get; }
    /// <summary>Completes once the sources have opened (or failed), waiting up to
    /// 15 s for the microphone's device open.</summary>
    public Task Ready { get; }

    public RecordingAudio(RecordingSound sound, string? microphoneId)
    {
        Sound = sound;
        _open = Task.Run(() => OpenAsync(sound, microphoneId));
        Ready = WaitAsync();
    }

    /// <summary>
    /// RecordingSound values other than ThisApp and AllSound add no output source. With no
    /// microphone id the default device opens muted, and a null default means no microphone at all.
    /// When nothing was added the result is null; any exception disposes the sources already
    /// created and rethrows.
    /// </summary>
    private static async Task<AudioMixer?> OpenAsync(RecordingSound sound, string? microphoneId)
    {
        bool off = string.IsNullOrEmpty(microphoneId);
        var sources = new List<AudioSource>();
        try
        {
            if (sound == RecordingSound.ThisApp)
                sources.Add(await ProcessLoopbackSource.CreateAsync().ConfigureAwait(false));
            else if (sound == RecordingSound.AllSound)
                sources.Add(new SystemLoopbackSource());
            var id = off ? MicrophoneSource.DefaultId() : microphoneId;
            if (id != null)
                sources.Add(new MicrophoneSource(id) { Muted = off });
            if (sources.Count == 0) return null;
            var mixer = new AudioMixer(sources);
            mixer.Start();
            return mixer;
        }
        catch
        {
            foreach (var s in sources) s.Dispose();
            throw;
        }
    }

    private async Task WaitAsync()
    {
        AudioMixer? mixer;
        // Open failures are swallowed so Ready always completes normally; TakeAsync is where such
        // a failure resurfaces.
        try { mixer = await _open.ConfigureAwait(false); }
        catch { return; }
        var opening = mixer?.MicrophoneOpening;
        if (opening != null)
            await Task.WhenAny(opening, Task.Delay(TimeSpan.FromSeconds(15))).ConfigureAwait(false);
    }

    /// <summary>Hands the opened mixer over; its disposal is then the taker's.</summary>
    internal async Task<AudioMixer?> TakeAsync()
    {
        var mixer = await _open;
        // The open is awaited first, so a failed open throws its own exception even after
        // disposal.
        ObjectDisposedException.ThrowIf(_disposed, this);
        _taken = true;
        return mixer;
    }

    public void Dispose()
    {
        if (_taken || _disposed) return;
        _disposed = true;
        // Disposal waits for the open to finish; a failed or null open leaves nothing to dispose,
        // since OpenAsync already disposed its partial sources.
        _open.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result?.Dispose(); },
            TaskScheduler.Default);
    }
}
