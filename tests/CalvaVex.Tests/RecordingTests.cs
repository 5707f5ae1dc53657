/*
 * The recording's sound path without any device: sources fed known packets through
 * AudioSource.Push, drained by AudioMixer.Pump or MixInto, checked for the mix, muting, underrun
 * padding, peaks, the conversion to 48 kHz stereo and the one-second queue cap.
 */
using System.Runtime.InteropServices;
using CalvaVex.Recording;
using NAudio.Wave;
using Xunit;

namespace CalvaVex.Tests;

public class RecordingTests
{
    /// <summary>A source fed by the test instead of a device.</summary>
    sealed class FedSource : AudioSource
    {
        private readonly bool _microphone;

        public FedSource(bool microphone = false, int rate = AudioMixer.Rate)
        {
            _microphone = microphone;
            Configure(rate);
        }

        public override bool IsMicrophone => _microphone;

        public void Feed(byte[] data, WaveFormat format, bool silent = false) => Push(data, format, silent);
    }

    static readonly WaveFormat StereoFloat = WaveFormat.CreateIeeeFloatWaveFormat(AudioMixer.Rate, 2);

    /// <summary>Interleaved stereo float frames, all at <paramref name="value"/>.</summary>
    static byte[] Frames(float value, int frames) =>
        MemoryMarshal.AsBytes(Enumerable.Repeat(value, frames * 2).ToArray().AsSpan()).ToArray();

    /// <summary>One Pump of the mixer up to <paramref name="ms"/> on the clock, as 16-bit samples.</summary>
    static short[] PumpTo(AudioMixer mixer, int ms)
    {
        short[] got = [];
        mixer.Pump(ms * TimeSpan.TicksPerMillisecond, (pcm, frames, _) => got = pcm[..(frames * 2)]);
        return got;
    }

    [Fact]
    public void MixerAddsSourcesLeavesMutedOnesOutAndPadsAnUnderrunWithSilence()
    {
        var sound = new FedSource();
        var mic = new FedSource(microphone: true);
        using var mixer = new AudioMixer([sound, mic]);
        sound.Feed(Frames(0.25f, 1000), StereoFloat);
        mic.Feed(Frames(0.5f, 1000), StereoFloat);
        Assert.Equal((0.25f, 0.5f), mixer.TakeLevels());
        Assert.Equal((0f, 0f), mixer.TakeLevels());   // peaks reset on reading

        // 60 ms on the clock, less the mixer's 50 ms, is 480 frames of both sources added.
        var both = PumpTo(mixer, 60);
        Assert.Equal(960, both.Length);
        Assert.All(both, s => Assert.Equal((short)(0.75f * 32767f), s));

        mixer.SoundMuted = true;
        Assert.Equal((-1f, 0f), mixer.TakeLevels());   // a muted kind reads -1
        Assert.All(PumpTo(mixer, 70), s => Assert.Equal((short)(0.5f * 32767f), s));

        // 39 frames are left of each (one frame waits for the next packet): the rest is silence,
        // and the muted source is drained all the same.
        var last = PumpTo(mixer, 80);
        Assert.All(last[..78], s => Assert.Equal((short)(0.5f * 32767f), s));
        Assert.All(last[78..], s => Assert.Equal(0, s));
        mixer.SoundMuted = false;
        Assert.All(PumpTo(mixer, 90), s => Assert.Equal(0, s));
    }

    [Fact]
    public void SixteenBitMonoAtAnotherRateBecomesStereoFloatAtTheMixRateInOrder()
    {
        // A rising ramp at 24 kHz: sample k is k × 300.
        var source = new FedSource(rate: 24000);
        short[] ramp = Enumerable.Range(0, 100).Select(k => (short)(k * 300)).ToArray();
        source.Feed(MemoryMarshal.AsBytes(ramp.AsSpan()).ToArray(), new WaveFormat(24000, 16, 1));

        var mix = new float[600];
        source.MixInto(mix, 300);
        // Twice as many frames, each halfway frame between its neighbours, left equal to right; the
        // last input frame waits for the next packet.
        for (int j = 0; j < 198; j++)
        {
            Assert.Equal(j * 150 / 32768f, mix[2 * j], 4);
            Assert.Equal(mix[2 * j], mix[2 * j + 1]);
        }
        Assert.All(mix[(2 * 198)..], s => Assert.Equal(0, s));
    }

    [Fact]
    public void AFullQueueKeepsTheLatestSecondAndASilentPacketQueuesZeros()
    {
        var source = new FedSource();
        source.Feed(Frames(0.1f, AudioMixer.Rate / 2), StereoFloat);
        source.Feed(Frames(0.2f, AudioMixer.Rate), StereoFloat);
        source.Feed(Frames(0.9f, 10), StereoFloat, silent: true);

        var mix = new float[AudioMixer.Rate * 2];
        source.MixInto(mix, AudioMixer.Rate);
        // The first half second was dropped: 0.2 to the end, then the silent packet's zeros (one
        // frame behind, as every packet is), never its 0.9.
        Assert.Equal(0.2f, mix[0]);
        Assert.Equal(0.2f, mix[2 * (AudioMixer.Rate - 10)]);
        Assert.All(mix[(2 * (AudioMixer.Rate - 9))..], s => Assert.Equal(0, s));
        Assert.Equal(0.2f, source.TakePeak());
    }
}
