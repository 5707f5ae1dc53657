/*
 * Composes preview frames on a dedicated STA thread and hands them to the interface thread through
 * the Ready event. Request stores only the newest request and wakes the thread. Run takes that
 * request, composes into one of two buffers, collects the on-screen outline of each clip on a
 * visible track at that time, and posts both to the dispatcher. No new frame is drawn until the
 * posted one has been delivered.
 */
using System.Threading;

namespace CalvaVex.Creator;

// Renders the preview frame off the UI thread, so dragging a clip across a
// video does not make the interface wait on composing. Frames come back in
// two alternating buffers, and the single request slot keeps a seek storm
// down to the frame that is current.
internal sealed class PreviewRenderer : IDisposable
{
    private readonly Thread _thread;
    private readonly System.Windows.Threading.Dispatcher _ui;
    private readonly AutoResetEvent _wake = new(false);
    private readonly object _lock = new();
    private (Project Project, double T, int W, int H)? _want;
    /// <summary>
    /// _showing is true from posting a frame until its Ready handler returns; _stop ends the loop.
    /// </summary>
    private volatile bool _stop, _showing;
    private Compositor _compositor;
    private byte[][] _buffers = [Array.Empty<byte>(), Array.Empty<byte>()];
    private int _next;

    public event Action<byte[], int, int, IReadOnlyList<Box>, double> Ready;

    public PreviewRenderer(System.Windows.Threading.Dispatcher ui)
    {
        _ui = ui;
        _thread = new Thread(Run) { IsBackground = true, Name = "Creator preview" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    // Requests are coalesced: whatever was asked for most recently wins, and
    // anything superseded while a frame was being drawn is dropped.
    public void Request(Project p, double t, int w, int h)
    {
        lock (_lock)
        {
            // Sizes are rounded down to even and kept at least 16, so 1001 becomes 1000 and 9
            // becomes 16.
            _want = (p, t, Math.Max(16, w & ~1), Math.Max(16, h & ~1));
        }
        _wake.Set();
    }

    private void Run()
    {
        while (!_stop)
        {
            // The 200 ms timeout makes the loop check _stop and any pending request again even
            // without a wake.
            _wake.WaitOne(200);
            if (_stop)
            {
                break;
            }
            // While a frame still waits on the interface thread the request stays pending, and the
            // handler's finally wakes the loop again.
            if (_showing)
            {
                continue;
            }
            (Project Project, double T, int W, int H) a;
            lock (_lock)
            {
                if (!_want.HasValue)
                {
                    continue;
                }
                a = _want.Value;
                _want = null;
            }
            try
            {
                // A size change replaces the compositor and both buffers, each of W × H × 4 bytes.
                if (_compositor == null || _compositor.W != a.W || _compositor.H != a.H)
                {
                    _compositor?.Dispose();
                    _compositor = new Compositor(a.W, a.H, true);
                    _buffers = [new byte[a.W * a.H * 4], new byte[a.W * a.H * 4]];
                }
                // Because of the _showing wait, the buffer passed to the latest Ready call is not
                // written again until the next Ready has run.
                var px = _buffers[_next];
                _next ^= 1;
                _compositor.Compose(a.Project, a.T, px);

                var boxes = new List<Box>();
                foreach (var trk in a.Project.Tracks)
                {
                    if (trk.Sound || trk.Hidden)
                    {
                        continue;
                    }
                    foreach (var c in trk.Clips)
                    {
                        if (a.T >= c.Start && a.T < c.End
                            && _compositor.Where(a.Project, c, a.T) is var w0 && w0 != null)
                        {
                            // A clip for which Where returns null gets no box; otherwise the tuple
                            // fills Middle, Width, Height and Angle in that order.
                            var k = w0.Value;
                            boxes.Add(new Box(c.Id, k.Item1, k.Item2, k.Item3, k.Item4));
                        }
                    }
                }

                _showing = true;
                int w = a.W, h = a.H;
                double t = a.T;
                _ui.BeginInvoke(() =>
                {
                    try
                    {
                        Ready?.Invoke(px, w, h, boxes, t);
                    }
                    finally
                    {
                        _showing = false;
                        _wake.Set();
                    }
                }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception e)
            {
                // A failed frame is logged, and the loop goes on to the next request.
                App.Log("Creator preview: " + e);
            }
        }
        // The compositor is created, used and disposed only on this thread.
        _compositor?.Dispose();
    }

    public void Dispose()
    {
        // Only signals the loop and does not wait for the thread to finish.
        _stop = true;
        _wake.Set();
    }
}

// One outline for the preview canvas: the clip, its middle and size on screen,
// and the angle the media is turned through.
internal sealed record Box(string Id, System.Windows.Point Middle, double Width, double Height, double Angle);
