/*
 * One tile on the main window's canvas: a video played by LibVLC or a picture. (Declarations;
 * bodies follow.)
 */
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace CalvaVex;

/// <summary>One video or picture on the canvas, or in a window of its own.</summary>
internal sealed partial class VideoPanel : Border
{
    public VideoPanel(string path, double volume, bool muted, double startAt, float speed, bool fill, int rotation, bool loop, bool autoHide, bool playNow) { FilePath = path; }

    // ── events (wired by MainWindow.OpenVideo) ──
    public event Action<string?>? SnapshotSaved;
    public event Action<FrameworkElement>? MenuRequested;
    public event Action? FullScreenRequested, SubtitleRequested, AdjustRequested, Clicked, CloseRequested, PlayStateChanged;

    // ── identity ──
    public string FilePath { get; private set; }
    public bool IsImage { get; private set; }
    public bool IsUrl { get; }
    public TextBlock TitleText { get; } = new();

    // ── placement ──
    public Rect Bounds => default;
    public void SetBounds(Rect r) { }
    public Rect DockedBounds { get; set; }
    public bool IsMaximized { get; private set; }
    public void ClearMaximized() { }
    public void ToggleMaximize() { }
    public void FillArea(Size area, Rect? laidOut) { }
    public bool AutoHideControls { get; set; }
    public PopOutWindow? PopWindow { get; set; }
    public bool IsPoppedOut => PopWindow != null;

    // ── transport ──
    public void Play() { }
    public void Pause() { }
    public void TogglePlay() { }
    public void Restart() { }
    public bool IsPlaying { get; private set; }
    public void SeekTo(double seconds) { }
    public void SeekBy(double seconds) { }
    public void StepFrame(int frames) { }
    public void StepSpeed(int step) { }
    public void ResetSpeed() { }
    public float Speed { get; set; } = 1;
    public static string FormatSpeed(float speed) => speed.ToString("0.##") + "×";
    public double PositionSeconds => 0;
    public TimeSpan Position => TimeSpan.FromSeconds(PositionSeconds);
    public bool Loop { get; set; }
    public static bool PlayNextWhenDone { get; set; }
    public void StepFile(int step) { }
    public void Shutdown() { }

    // ── sound ──
    public double Volume { get; set; } = 0.8;
    public bool IsMuted { get; set; }
    public void ChangeVolume(double by) { }
    public static string? AudioDeviceId { get; set; }
    public void ApplyAudioDevice() { }

    // ── look ──
    public static (string Name, double? Ratio)[] AspectChoices { get; } = [];
    public double? ForcedAspect { get; set; }
    public string? Deinterlace { get; set; }
    public bool IsZoomed => false;
    public void ZoomBy(double factor) { }
    public void ResetZoom() { }
    public bool FillFrame { get; set; }
    public void ToggleFill() { }

    // ── pictures ──
    public int Rotation { get; set; }
    public int ShownRotation => Rotation;
    public void Rotate(int degrees) { }
    public void ShowSibling(int step) { }
    public void ShowEnd(bool first) { }
    public void ToggleSlideshow() { }
    public bool SlideshowOn { get; private set; }
    public void RefreshSlideshowTiming() { }
    public static double SlideshowSeconds { get; set; } = 5;
    public static Action<double>? SlideshowTimingChosen { get; set; }
    public void ToggleAnimation() { }
    public void ToggleDetails() { }
    public void Reload() { }
    public void SetFavorite(bool on) { }
    public Rect VisiblePart => new(0, 0, 1, 1);

    // ── loops, subtitles, chapters ──
    public void CycleAbLoop() { }
    public bool HasLoopA => false;
    public bool HasLoopRange => false;
    public string AbLoopText => "";
    public (TimeSpan A, TimeSpan B)? AbLoopRange => null;
    public void AddSubtitleFile(string path) { }
    public void CycleSubtitles() { }
    public bool FillChapterMenu(MenuItem menu) => false;

    // ── snapshot / print ──
    public void TakeSnapshot() { }
    public static string? CustomSnapshotFolder { get; set; }
    public static string SnapshotFolder => string.IsNullOrWhiteSpace(CustomSnapshotFolder) ? Folders.Snapshots : CustomSnapshotFolder;
    public Task<string?> SaveFrameForPrintingAsync() => Task.FromResult<string?>(null);

    // ── cast ──
    public string? CastingTo { get; private set; }
    public string? CastProblem() => null;
    public void CastTo(RendererItem renderer) { }
    internal Task CastToDlna(DlnaDevice device) => Task.CompletedTask;
    public void StopCasting(bool back) { }
}
