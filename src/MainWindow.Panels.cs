/*
 * Makes, selects and closes the VideoPanels on the canvas. OpenVideo builds a panel for a file,
 * picture or web address, places it at the asked-for spot or the next free one (kept inside the
 * canvas), wires its events to the window's own handlers and lists it under Now Playing. A path
 * that is already open is selected instead of opened twice. CloseVideo remembers a panel for
 * Reopen closed before it lets it go; Activate makes a panel the selected one.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVex;

public partial class MainWindow
{
    /// <summary>
    /// Opens a video, picture or web address in a panel of its own and returns it, or null when it
    /// can't be opened. With togglePause a path already open isn't opened again: that panel is
    /// selected and its playing toggled. Without it (lists, a renamed file reopened) every call makes a panel.
    /// </summary>
    internal VideoPanel? OpenVideo(string path, Rect? where = null, double? volume = null, bool? muted = null,
        double? startAt = null, bool togglePause = true, float speed = 1, bool fill = false, int rotation = 0, bool playNow = true)
    {
        var open = _panels.FirstOrDefault(p => string.Equals(p.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (togglePause && open != null)
        {
            if (!open.IsImage) open.TogglePlay();
            if (open.PopWindow is { } win) win.Activate();
            Activate(open, true);
            return open;
        }
        if (!IsUrl(path) && !File.Exists(path))
        {
            ShowMessage("Can't find " + DisplayName(path));
            return null;
        }

        VideoPanel panel;
        try
        {
            panel = new VideoPanel(path, volume ?? DefaultVolume, muted ?? false, startAt ?? 0, speed, fill, rotation,
                _data.Loop, _data.AutoHideControls, playNow);
        }
        catch (Exception ex)
        {
            App.Log("Open failed: " + path + ": " + ex);
            ShowMessage("Couldn't open " + DisplayName(path) + ": " + ex.Message);
            return null;
        }

        panel.Clicked += () => Activate(panel, true);
        panel.MenuRequested += target => ShowPanelMenu(panel, target);
        panel.FullScreenRequested += () => ToggleVideoFullScreen(panel);
        panel.SubtitleRequested += () => AddSubtitleFile(panel);
        panel.AdjustRequested += () => ShowAdjustWindow(panel);
        panel.CloseRequested += () => CloseVideo(panel);
        panel.SnapshotSaved += saved => OnSnapshotSaved(panel, saved!);
        panel.StateChanged += () => { UpdatePanelItem(panel); UpdatePlayAllButton(); };
        panel.FileChanged += () =>
        {
            panel.SetFavorite(IsFavorite(panel.FilePath));
            if (!panel.IsImage) AddRecent(panel.FilePath);
            RebuildNowPlaying();
            UpdateStatus();
        };
        panel.SetFavorite(IsFavorite(path));

        var rect = ClampToCanvas(where ?? NextSpawnRect());
        _panels.Add(panel);
        panel.SetBounds(rect);
        Panel.SetZIndex(panel, ++_zCounter);
        VideoCanvas.Children.Add(panel);
        if (!panel.IsImage) AddRecent(path);
        RebuildNowPlaying();
        Activate(panel, true);
        if (_layout is { } kind) ApplyLayout(kind);
        UpdatePlayAllButton();
        UpdateStatus();
        return panel;
    }

    /// <summary>Where the next panel goes without a layout: half the canvas wide, stepped down and right past the others.</summary>
    private Rect NextSpawnRect()
    {
        // A 1280-wide canvas gives 640 × (360 + chrome); each docked panel moves the next 30 on,
        // starting again after eight.
        double w = Math.Clamp(VideoCanvas.ActualWidth / 2, 320, 640);
        double h = w * 9 / 16 + Layouts.Chrome;
        int step = Docked.Count % 8;
        return new Rect(12 + step * 30, 12 + step * 30, w, h);
    }

    /// <summary>The rectangle shrunk to fit the canvas and moved inside it; unchanged before the canvas is laid out.</summary>
    private Rect ClampToCanvas(Rect r)
    {
        double cw = VideoCanvas.ActualWidth, ch = VideoCanvas.ActualHeight;
        if (cw < 1 || ch < 1) return r;
        double w = Math.Min(Math.Max(r.Width, 160), cw), h = Math.Min(Math.Max(r.Height, 120), ch);
        return new Rect(Math.Clamp(r.X, 0, cw - w), Math.Clamp(r.Y, 0, ch - h), w, h);
    }

    /// <summary>Closes one panel, remembering it so Reopen closed (Ctrl+Shift+T) can bring it back.</summary>
    internal void CloseVideo(VideoPanel panel)
    {
        if (!_panels.Contains(panel)) return;
        RememberClosed(panel);
        ClosePopWindow(panel);
        panel.Shutdown();
        VideoCanvas.Children.Remove(panel);
        _panels.Remove(panel);
        _muteBeforeFeature.Remove(panel);
        foreach (var w in OwnedWindows.OfType<AdjustWindow>().Where(w => w.Target == panel).ToList()) w.Close();
        if (_featured == panel) _featured = null;
        if (_active == panel) _active = null;
        // EndSolo sees the panel is gone and only hands auto-hide back.
        if (_soloPanel == panel) EndSolo();
        RebuildNowPlaying();
        if (_layout is { } kind) ApplyLayout(kind);
        UpdatePlayAllButton();
        UpdateStatus();
        UpdateCastButton();
    }

    /// <summary>Closes every panel.</summary>
    private void CloseAll()
    {
        foreach (var panel in _panels.ToList()) CloseVideo(panel);
    }

    /// <summary>Plays or pauses every video (pictures are left alone).</summary>
    private void SetAllPlaying(bool on)
    {
        foreach (var panel in _panels.Where(p => !p.IsImage))
        {
            if (on) panel.Play();
            else panel.Pause();
        }
        UpdatePlayAllButton();
    }

    /// <summary>Makes the panel the selected one; raise brings it to the front, and a docked panel's canvas takes the keys unless focusCanvas is false.</summary>
    internal void Activate(VideoPanel panel, bool raise = false, bool focusCanvas = true)
    {
        var old = _active;
        _active = panel;
        if (old != null && old != panel)
        {
            old.IsSelected = false;
            UpdatePanelItem(old);
        }
        panel.IsSelected = true;
        if (raise && !panel.IsPoppedOut) Panel.SetZIndex(panel, ++_zCounter);
        if (focusCanvas && !panel.IsPoppedOut) VideoCanvas.Focus();
        UpdatePanelItem(panel);
        UpdateStatus();
    }

    /// <summary>Moves the main spot on to the next video: choosing the current layout again does that.</summary>
    private void RotateMain()
    {
        if (_layout is { } kind && Layouts.HasMain(kind) && Docked.Count > 1) SelectLayout(kind);
        else ShowMessage("Next main video works in the Feature and Filmstrip layouts, with two or more videos.");
    }
}
