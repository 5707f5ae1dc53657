/*
 * Draws the two levels produced by AudioMixer.TakeLevels as bars with a decaying fill and a peak
 * tick. Set turns raw peaks into 0–1 bar lengths, updates the smoothed values and the tooltip, and
 * invalidates the visual; OnRender then draws from those stored values only.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CalvaVex.Recording;

/// <summary>The top bar's live-level meter: two horizontal bars, PC sound over
/// microphone, dB-scaled (floor −48 dB) with a peak-hold tick.</summary>
internal sealed class LevelMeter : FrameworkElement
{
    private static readonly Brush SoundBrush =
        new SolidColorBrush(Color.FromRgb(0x4C, 0xC2, 0x6A));
    private static readonly Brush MicBrush =
        new SolidColorBrush(Color.FromRgb(0x3A, 0x8D, 0xDE));
    private static readonly Brush Loud = new SolidColorBrush(Color.FromRgb(0xE8, 0x4A, 0x3A));
    private static readonly Brush Track = new SolidColorBrush(Color.FromArgb(0x55, 0x80, 0x80, 0x80));
    /// <summary>
    /// Bar lengths on a 0–1 scale, kept between calls so each Set decays from the previous value.
    /// </summary>
    private double _sound, _mic, _soundPeak, _micPeak;
    /// <summary>
    /// False when the level passed in was negative, the mixer's mark for no unmuted source; such a
    /// bar shows only its track.
    /// </summary>
    private bool _hasSound, _hasMic;

    public LevelMeter()
    {
        Width = 46;
        Height = 12;
        IsHitTestVisible = false;
    }

    public void Set(float sound, float mic)
    {
        // A peak of 0.1 (−20 dB) gives 1 − 1/2.4 ≈ 0.58 of the bar, 1.0 fills it, and anything at
        // or below zero, including the −1 marker, is empty.
        static double Scale(float v) =>
            v <= 0 ? 0 : Math.Clamp(1 + Math.Log10(v) / 2.4, 0, 1);   // ~ −48 dB floor
        _hasSound = sound >= 0;
        _hasMic = mic >= 0;
        double s = Scale(sound), m = Scale(mic);
        // With no new signal a bar shrinks to 60% of its length per call, while the peak tick
        // falls by a fixed 0.03, so a full tick takes about 34 calls to empty.
        _sound = Math.Max(s, _sound * 0.6);   // fast attack, smooth release
        _mic = Math.Max(m, _mic * 0.6);
        _soundPeak = Math.Max(s, _soundPeak - 0.03);
        _micPeak = Math.Max(m, _micPeak - 0.03);
        // The tooltip's dB is 20·log10 of the raw peak, so 0.5 shows as −6 dB.
        ToolTip = $"{(_hasSound ? "Sound " + (sound <= 0 ? "silent" : $"{20 * Math.Log10(sound):0} dB") : "No PC sound")}  ·  " +
                  $"{(_hasMic ? "Mic " + (mic <= 0 ? "silent" : $"{20 * Math.Log10(mic):0} dB") : "No microphone")}";
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Each bar gets half the height left after a 2-pixel gap: at the default 12 pixels, bars
        // are 5 high and the second starts at 7.
        double w = ActualWidth, h = (ActualHeight - 2) / 2;
        void Bar(double y, bool has, double v, double peak, Brush b)
        {
            dc.DrawRectangle(Track, null, new Rect(0, y, w, h));
            if (!has) return;
            // The 0.92 threshold is about −3.8 dB on this scale; above it the bar or tick uses the
            // Loud brush.
            dc.DrawRectangle(v > 0.92 ? Loud : b, null, new Rect(0, y, w * v, h));
            // The 1.5-pixel tick ends at the peak position, and its start is clamped to no less
            // than 0.
            dc.DrawRectangle(peak > 0.92 ? Loud : Brushes.White, null,
                new Rect(Math.Max(0, w * peak - 1.5), y, 1.5, h));
        }
        Bar(0, _hasSound, _sound, _soundPeak, SoundBrush);
        Bar(h + 2, _hasMic, _mic, _micPeak, MicBrush);
    }
}
