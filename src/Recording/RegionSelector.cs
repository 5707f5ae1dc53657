/*
 * Lets the user draw the area of the screen to record. It opens one RegionOverlay on every
 * monitor, all sharing one list so a drag on one screen clears the others, and completes with the
 * first outcome: the picked region on Record, null on Cancel, Esc or a closed overlay. That first
 * outcome closes every overlay. A remembered region is offered again on the screen it lies on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalvaVex.Recording;

/// <summary>Asks for an area of one screen to record.</summary>
internal static class RegionSelector
{
    /// <summary>Shows the overlays, with <paramref name="preselect"/> (screen pixels) already
    /// selected where it fits a screen; Record waits for <paramref name="ready"/>.</summary>
    public static Task<RegionSelection?> SelectAsync(CaptureInterop.RECT? preselect, Task ready)
    {
        var monitors = CaptureInterop.Monitors();
        if (monitors.Count == 0) return Task.FromResult<RegionSelection?>(null);
        var tcs = new TaskCompletionSource<RegionSelection?>();
        var overlays = new List<RegionOverlay>();
        bool done = false;

        void Finish(RegionSelection? selection)
        {
            // Closing the overlays below raises Closed, which comes back here and is ignored.
            if (done) return;
            done = true;
            foreach (var o in overlays) o.Close();
            tcs.TrySetResult(selection);
        }

        foreach (var m in monitors)
        {
            var overlay = new RegionOverlay(m, overlays, Finish, ready);
            overlay.Closed += (_, _) => Finish(null);
            overlays.Add(overlay);
        }
        foreach (var o in overlays)
        {
            o.ShowOnMonitor();
            // Preselect reads the canvas size, so the layout must have run.
            o.UpdateLayout();
            if (preselect is { } r) o.Preselect(r);
        }
        // The screen under the pointer takes the keys (Esc, Enter, F, arrows).
        var cursor = CaptureInterop.CursorPosition();
        (overlays.FirstOrDefault(o => o.Contains(cursor)) ?? overlays[0]).Activate();
        return tcs.Task;
    }
}
