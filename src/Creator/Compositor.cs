/*
 * Composes one frame from a project at a time t. Compose clears the frame to the background, asks
 * LayersAt for each visible track's clips under the playhead, and lets Leaving layer transitions
 * and exit effects on top. It then resolves each clip's source through caches, pulls pixels in
 * parallel and draws them in order. Tidy runs last and keeps video and picture sources open only
 * for clips from 1.5 s behind to 3 s ahead of t, opening upcoming ones in the background. Where
 * and BaseSize read the same caches to report a clip's canvas bounds, and they never block. The
 * file also holds blend, chroma, shadow and blur maths on 8-bit BGRA pixels.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalvaVex.Editing;

namespace CalvaVex.Creator;

/// <summary>
/// Lays the visible tracks into one frame of 8-bit pixels, over the project's background colour.
/// The heavy loops run in parallel across the cores.
/// </summary>
internal sealed partial class Compositor : IDisposable
{
    readonly bool _preview;
    public int W { get; }
    public int H { get; }
    /// <summary>
    /// Opening tasks keyed by Key(c), so a decode or probe runs in the background while SourceFor
    /// can still block on it when a frame needs it now.
    /// </summary>
    readonly Dictionary<string, Task<ClipSource>> _sources = new();
    /// <summary>
    /// Keyed by clip id, with the normalised layer kept so a changed text renders again; the image
    /// may be null when the text leaves no ink.
    /// </summary>
    readonly Dictionary<string, (TextLayer Layer, StillSource Image)> _texts = new();
    readonly Dictionary<string, (LookSettings Look, double Sat, ColourGrade Grade)> _grades = new();
    byte[] _scratch = Array.Empty<byte>();
    byte[] _scratch2 = Array.Empty<byte>();

    public Compositor(int width, int height, bool preview)
    {
        // Width is rounded down to even and held at 16 or more, so 1921 becomes 1920 and 9 becomes
        // 16.
        W = Math.Max(16, width & ~1);
        H = Math.Max(16, height & ~1);
        _preview = preview;
    }

    /// <summary>
    /// Per-draw state for one clip: the source time to read, opacity and brightness multipliers,
    /// slide offsets, scale, wipe fractions (1 shows all) and a circle mask, where a negative value
    /// means there is none.
    /// </summary>
    struct Layer
    {
        public Clip Clip;
        public double Source, Opacity = 1, Bright = 1, Dx, Dy, Scale = 1, WipeX = 1, WipeY = 1, Circle = -1;
        public Pose Pose;
        public ClipSource From;
        public Pixels? Px;
        public Layer(Clip clip, double t)
        {
            Clip = clip;
            Source = clip.SourceAt(t);
            Pose = clip.PoseAt(t);
            // Fades multiply, so FadeIn 0.5 at Start + 0.25 gives opacity 0.5, and an overlapping
            // fade-out scales that again.
            if (clip.FadeIn > 0) Opacity *= Math.Clamp((t - clip.Start) / clip.FadeIn, 0, 1);
            if (clip.FadeOut > 0) Opacity *= Math.Clamp((clip.End - t) / clip.FadeOut, 0, 1);
        }
    }

    /// <summary>
    /// px must hold at least W × H × 4 bytes, or Clear throws.
    /// </summary>
    public void Compose(Project p, double t, byte[] px)
    {
        Clear(px, p.Background);
        // Resolved serially (dictionary caches), pixels pulled in parallel, blended in order.
        var layers = LayersAt(p, t);
        for (int i = 0; i < layers.Count; i++)
        {
            var l = layers[i];
            // Layer is a struct, so the copy is written back into the list or the source would be
            // lost.
            l.From = SourceFor(p, l.Clip);
            layers[i] = l;
        }
        var ls = layers.ToArray();
        // A source that throws leaves Px null, and that layer alone is skipped for this frame.
        Parallel.For(0, ls.Length, i =>
        {
            var s = ls[i].From;
            if (s is not null) try { ls[i].Px = s.At(ls[i].Source); }
            catch (Exception ex) { App.Log("Creator frame: " + ex.Message); }
        });
        foreach (var l in ls) if (l.Px is not null) Draw(px, l);
        // Runs after drawing, so sources used this frame stay cached and upcoming ones start
        // opening.
        Tidy(p, t);
    }

    /// <summary>What is on the picture at this moment, in drawing order. A transition shows two clips.</summary>
    static List<Layer> LayersAt(Project p, double t)
    {
        var layers = new List<Layer>();
        // Tracks add layers in their own order, so a later track draws over an earlier one.
        foreach (var track in p.Tracks)
        {
            if (track.Sound || track.Hidden) continue;
            Clip? incoming = null, earlier = null;
            double half = 0;
            // Finds the first clip whose transition covers t. After a clip, the window is centred
            // on the cut (Start ± h); with no clip before it, the window runs from Start over
            // min(TransitionLength, Length). Here incoming holds the clip carrying the transition
            // and earlier holds the clip before it.
            foreach (var c in track.Clips)
            {
                if (c.Transition == ClipTransition.None) continue;
                var before = Project.Before(track, c);
                double h = Project.HalfTransition(before, c);
                if (before is null ? t >= c.Start && t < c.Start + Math.Min(c.TransitionLength, c.Length)
                    : t >= c.Start - h && t < c.Start + h) { incoming = c; earlier = before; half = h; break; }
            }
            if (incoming is null)
            {
                // No transition at this moment: every clip under the playhead is drawn.
                foreach (var c in track.Clips) if (t >= c.Start - 0.000001 && t < c.End - 0.000001)
                        layers.Add(Leaving(new Layer(c, t), t));
                continue;
            }
            // Progress through the window: half 0.5, Start 10 and t 10 give u = 0.5.
            double u = earlier is null ? (t - incoming.Start) / Math.Min(incoming.TransitionLength, incoming.Length)
                                        : (t - (incoming.Start - half)) / (2 * half);
            u = Math.Clamp(u, 0, 1);
            // Smoothstep easing, so u = 0.25 gives e = 0.15625.
            double e = u * u * (3 - 2 * u);
            // Before its start the clip is posed at its first moment, and its source time never
            // goes below zero.
            var inc = new Layer(incoming, Math.Max(t, incoming.Start)) { Source = Math.Max(0, incoming.SourceAt(t)) };
            // The earlier clip is held just before its end, and its source time stays 0.05 short
            // of the media's length, or 0 when that length is unknown.
            var o = earlier is null ? (Layer?)null
                : new Layer(earlier, Math.Min(t, earlier.End - 0.001))
                  { Source = earlier.SourceLength > 0 ? Math.Min(earlier.SourceAt(t), earlier.SourceLength - 0.05) : 0 };
            bool incDrawn = true, outDrawn = true;
            switch (incoming.Transition)
            {
                case ClipTransition.Crossfade:
                    inc.Opacity *= u;
                    // The earlier clip fades out only when the incoming one may not cover it. With
                    // a full-size, unkeyed clip over one no larger, it stays opaque beneath, so
                    // the background never shows through mid-fade.
                    if (o is { } oc && !(incoming.Scale >= .99 && earlier!.Scale <= incoming.Scale + .01 && incoming.Key is null)) { oc.Opacity *= 1 - u; o = oc; }
                    break;
                case ClipTransition.FadeThroughBlack:
                    // Only one clip shows at a time: the earlier one darkens over the first half,
                    // then the new one brightens, so u = 0.75 gives Bright 0.5.
                    incDrawn = u >= .5; outDrawn = !incDrawn;
                    inc.Bright = Math.Max(0, 2 * u - 1);
                    if (o is { } bc) { bc.Bright = Math.Max(0, 1 - 2 * u); o = bc; }
                    break;
                case ClipTransition.SlideLeft: inc.Dx = 1 - e; break;
                case ClipTransition.SlideRight: inc.Dx = e - 1; break;
                case ClipTransition.SlideUp: inc.Dy = 1 - e; break;
                case ClipTransition.SlideDown: inc.Dy = e - 1; break;
                // Push moves both: the earlier clip leaves by e as the new one arrives from 1 − e.
                case ClipTransition.Push: inc.Dx = 1 - e; if (o is { } pc) { pc.Dx = -e; o = pc; } break;
                case ClipTransition.WipeRight: inc.WipeX = e; break;
                case ClipTransition.WipeDown: inc.WipeY = e; break;
                // Zoom grows the clip from 0.2 to full size and reaches full opacity at u = 0.5.
                case ClipTransition.Zoom: inc.Scale = .2 + .8 * e; inc.Opacity *= Math.Min(1, u * 2); break;
                case ClipTransition.Circle: inc.Circle = e; break;
            }
            // The earlier clip is added first so the transition clip draws over it, and each one
            // can still carry its own exit.
            if (outDrawn && o is { } oo) layers.Add(Leaving(oo, t));
            if (incDrawn) layers.Add(Leaving(inc, t));
        }
        return layers;
    }

    /// <summary>A clip's own exit: it plays until the end, then winds off.</summary>
    static Layer Leaving(Layer l, double t)
    {
        var c = l.Clip;
        if (c.ExitTransition == ClipTransition.None) return l;
        double v = Math.Min(c.ExitLength, c.Length);
        if (v <= .001 || t < c.End - v) return l;
        double s = Math.Clamp((c.End - t) / v, 0, 1), e = s * s * (3 - 2 * s), gone = 1 - e;
        switch (c.ExitTransition)
        {
            case ClipTransition.Crossfade: l.Opacity *= s; break;
            case ClipTransition.FadeThroughBlack: l.Bright *= s; break;
            // Offsets add to any offset left by an entering slide.
            case ClipTransition.SlideLeft: case ClipTransition.Push: l.Dx -= gone; break;
            case ClipTransition.SlideRight: l.Dx += gone; break;
            case ClipTransition.SlideUp: l.Dy -= gone; break;
            case ClipTransition.SlideDown: l.Dy += gone; break;
            // The minimum means an exit wipe never reveals more than an entry wipe has hidden.
            case ClipTransition.WipeRight: l.WipeX = Math.Min(l.WipeX, e); break;
            case ClipTransition.WipeDown: l.WipeY = Math.Min(l.WipeY, e); break;
            case ClipTransition.Zoom: l.Scale *= .2 + .8 * e; l.Opacity *= Math.Min(1, s * 2); break;
            case ClipTransition.Circle: l.Circle = l.Circle < 0 ? e : Math.Min(l.Circle, e); break;
        }
        return l;
    }

    /// <summary>The smallest step of the pyramid that still covers the size the picture is seen at.</summary>
    double Detail(Project p, Clip c, int shownW, int shownH)
    {
        // The largest scale the clip ever reaches, from its own scale or any motion, is used so
        // one decode serves the whole clip.
        double scale = Math.Max(c.Scale, c.Motions.Select(m => m.Pose.Scale).DefaultIfEmpty(0).Max());
        var crop = c.Crop ?? new CropBox(0, 0, 1, 1);
        double cw = shownW * crop.W, ch = shownH * crop.H;
        double fit = (c.Fill ? Math.Max(W / cw, H / ch) : Math.Min(W / cw, H / ch)) * scale;
        // Picks the smallest step with 2 % slack. A 3840×2160 source on a 1920×1080 canvas gives
        // fit 0.5, so the step is 1/2; a fit of 0.52 gives 3/4, and a fit above 0.765 gives 1.
        foreach (double d in new[] { 1 / 8.0, 3 / 16.0, 1 / 4.0, 3 / 8.0, 1 / 2.0, 3 / 4.0 })
            if (fit <= d * 1.02) return d;
        return 1;
    }

    /// <summary>
    /// Text and colour sources are built or looked up on each call, while video and picture sources
    /// are cached tasks that this call waits on. Any exception is logged and the clip is skipped
    /// for this frame.
    /// </summary>
    ClipSource? SourceFor(Project p, Clip c)
    {
        try
        {
            switch (c.Kind)
            {
                case ClipKind.Text:
                    return TextFor(c);
                case ClipKind.Colour:
                    return new StillSource(Solid(c.Colour), W, H);
                case ClipKind.Video or ClipKind.Picture:
                    string key = Key(c);
                    if (_sources.TryGetValue(key, out var task))
                    {
                        var got = task.GetAwaiter().GetResult();
                        // A cached video stays in use unless the detail it now needs differs, for
                        // example after the clip is scaled up; then it is disposed and opened
                        // again at the new step.
                        if (got is not VideoSource video
                            || Math.Abs(Detail(p, c, video.ShownW, video.ShownH) - video.Detail) < 0.001)
                            return got;
                        got.Dispose();
                        _sources.Remove(key);
                    }
                    return (_sources[key] = Open(p, c)).GetAwaiter().GetResult();
                default: return null;
            }
        }
        catch (Exception ex) { App.Log("Creator: " + c.Name + ": " + ex.Message); return null; }
    }

    /// <summary>
    /// The path is part of the key, so giving a clip a new file makes a new key, and Tidy drops the
    /// old source.
    /// </summary>
    static string Key(Clip c) => c.Id + "|" + c.Path;

    Task<ClipSource> Open(Project p, Clip c)
    {
        string path = c.Path;
        // side = max(W, H) × the largest scale ÷ the smallest crop side, capped at 8000. On a
        // 1920×1080 canvas, scale 2 and crop 0.5 give 7680.
        if (c.Kind == ClipKind.Picture)
        {
            // One decode at the size the picture can ever be seen at, never the file's own size.
            double cap = 8000;
            double need = Math.Max(W, H) * Math.Max(1, Math.Max(c.Scale, c.Motions.Select(m => m.Pose.Scale).DefaultIfEmpty(0).Max()));
            double crop = Math.Max(.1, c.Crop is { } cc ? Math.Min(cc.W, cc.H) : 1);
            int side = (int)Math.Min(cap, need / crop);
            return Task.Run<ClipSource>(() => StillSource.Picture(path, side));
        }
        double start = c.In;
        return Task.Run(() =>
        {
            // Probing first gives the shown size that Detail needs to choose the decode step.
            var info = VideoEditor.Probe(path);
            return (ClipSource)new VideoSource(path, Detail(p, c, info.ShownWidth, info.ShownHeight), start);
        });
    }

    StillSource? TextFor(Clip c)
    {
        var t = c.Text;
        // Empty or blank text gives no source, so nothing is drawn.
        if (t is null || string.IsNullOrWhiteSpace(t.Text)) return null;
        // Position and rotation belong to the clip, the glyphs do not, so the image is cut to the
        // ink instead of drawn around the whole frame.
        var layer = t with { X = .5, Y = .5, Angle = 0, Size = Math.Round(t.Size * c.Scale, 2) };
        if (_texts.TryGetValue(c.Id, out var hit) && hit.Layer == layer) return hit.Image;
        var v = new DrawingVisual();
        using (var d = v.RenderOpen())
        {
            // The text is drawn around (W, H), the centre of a target twice the frame's size, so
            // text near the edges is not clipped.
            d.PushTransform(new TranslateTransform(W * .5, H * .5));
            DecorRenderer.DrawText(d, layer, W, H);
        }
        var box = Rect.Intersect(v.DescendantBounds, new Rect(0, 0, W * 2d, H * 2d));
        StillSource? img = null;
        if (!box.IsEmpty && box.Width >= 1 && box.Height >= 1)
        {
            // The cut is symmetric about (W, H), so the text's anchor stays at the image's centre.
            // Ink from 1700 to 2300 with W 1920 gives half 382, dx 1538 and w 764.
            double half = Math.Max(Math.Abs(box.Left - W), Math.Abs(box.Right - W)) + 2;
            double halfY = Math.Max(Math.Abs(box.Top - H), Math.Abs(box.Bottom - H)) + 2;
            int dx = Math.Max(0, (int)(W - half)), dy = Math.Max(0, (int)(H - halfY));
            int w = Math.Min(W * 2 - dx, (int)Math.Ceiling(half * 2)), h = Math.Min(H * 2 - dy, (int)Math.Ceiling(halfY * 2));
            var bmp = new RenderTargetBitmap(W * 2, H * 2, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(v);
            var px = new byte[w * h * 4];
            bmp.CopyPixels(new Int32Rect(dx, dy, w, h), px, w * 4, 0);
            img = new StillSource(new Pixels(px, w, h, true), w, h);
        }
        // Text with no ink is cached too, so it is not rendered again every frame.
        _texts[c.Id] = (layer, img!);
        return img;
    }

    /// <summary>
    /// A 2×2 tile flagged as having alpha only when A &lt; 255; R 200 at A 128 stores 100.
    /// </summary>
    static Pixels Solid(Color c)
    {
        // Premultiplied.
        var px = new byte[16];
        for (int i = 0; i < 16; i += 4)
        {
            px[i] = (byte)(c.B * c.A / 255); px[i + 1] = (byte)(c.G * c.A / 255);
            px[i + 2] = (byte)(c.R * c.A / 255); px[i + 3] = c.A;
        }
        return new Pixels(px, 2, 2, c.A < 255);
    }

    /// <summary>
    /// Where a clip sits this frame and how big it is on the canvas.
    /// Rectangles are dimensioned in clip space and scaled once by the pose, so the frame follows
    /// the picture while it zooms or pans; text is already drawn at the clip's own scale, so only
    /// the pose's change to it counts.
    /// </summary>
    public (Point Centre, double Width, double Height, double Angle)? Where(Project p, Clip c, double t)
    {
        // Reads only sources whose opening has already finished, so a clip that is still loading
        // returns null.
        ClipSource? s = c.Kind switch
        {
            ClipKind.Video or ClipKind.Picture => _sources.TryGetValue(Key(c), out var task) && task.IsCompletedSuccessfully ? task.Result : null,
            ClipKind.Text => _texts.TryGetValue(c.Id, out var txt) ? txt.Image : null,
            ClipKind.Colour => new StillSource(Solid(c.Colour), W, H),
            _ => null,
        };
        if (s is null) return null;
        var po = c.PoseAt(t);
        var (bw, bh) = BaseSize(c, s);
        // Text images already include the clip's own scale, so only the pose's change to that
        // scale applies.
        double f = c.Kind == ClipKind.Text ? po.Scale / c.Scale : po.Scale;
        return (new Point(po.X * W, po.Y * H), bw * f, bh * f, po.Angle);
    }

    /// <summary>How wide and tall a clip is before its own scale and motion, in canvas pixels.</summary>
    (double w, double h) BaseSize(Clip c, ClipSource s)
    {
        // The source is fitted inside the canvas, or fills it for Fill and colour clips, after the
        // crop. A 1280×720 source on 1920×1080 fits at 1.5, giving 1920×1080; colour always takes
        // the whole canvas.
        if (c.Kind == ClipKind.Text) return (s.ShownW, s.ShownH);
        var crop = c.Crop ?? new CropBox(0, 0, 1, 1);
        double cw = s.ShownW * crop.W, ch = s.ShownH * crop.H;
        double fit = c.Fill || c.Kind == ClipKind.Colour ? Math.Max(W / cw, H / ch) : Math.Min(W / cw, H / ch);
        return c.Kind == ClipKind.Colour ? (W, H) : (cw * fit, ch * fit);
    }

    void Tidy(Project p, double t)
    {
        var keep = p.Tracks.Where(x => !x.Sound && !x.Hidden).SelectMany(x => x.Clips)
            .Where(c => c.Kind is ClipKind.Video or ClipKind.Picture && c.Start < t + 3 && c.End > t - 1.5).ToList();
        var keeping = keep.Select(Key).ToHashSet();
        // A source no clip near this moment needs goes now; the ones coming up are opened ahead.
        foreach (var k in _sources.Keys.Where(k => !keeping.Contains(k)).ToList())
        {
            var gone = _sources[k]; _sources.Remove(k);
            // Disposal waits for the open to finish without blocking the frame, and a failed open
            // has nothing to dispose.
            gone.ContinueWith(x => { if (x.IsCompletedSuccessfully) x.Result.Dispose(); },
                TaskScheduler.Default);
        }
        foreach (var c in keep) if (!_sources.ContainsKey(Key(c))) _sources[Key(c)] = Open(p, c);
        // The text cache is emptied whole once it passes 40 entries.
        if (_texts.Count > 40) _texts.Clear();
    }

    public void Dispose()
    {
        foreach (var task in _sources.Values)
            task.ContinueWith(x => { if (x.IsCompletedSuccessfully) x.Result.Dispose(); },
                TaskScheduler.Default);
        _sources.Clear();
    }

    // === Drawing into the 8-bit frame ===

    void Clear(byte[] px, Color c)
    {
        // Packs opaque BGRA, so on a little-endian machine the bytes land as B, G, R, 255; the
        // colour's own alpha is ignored.
        uint v = (255u << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
        MemoryMarshal.Cast<byte, uint>(px.AsSpan(0, W * H * 4)).Fill(v);
    }

    /// <summary>
    /// Channels are 0 to 255 integers, so Multiply of 200 and 100 gives 78; an unlisted mode draws
    /// the top layer as it is.
    /// </summary>
    static int Blended(BlendMode mode, int under, int over) => mode switch
    {
        BlendMode.Multiply => under * over / 255,
        BlendMode.Screen => 255 - (255 - under) * (255 - over) / 255,
        BlendMode.Overlay => under < 128 ? 2 * under * over / 255 : 255 - 2 * (255 - under) * (255 - over) / 255,
        BlendMode.SoftLight => ((255 - 2 * over) * under * under / 255 + 2 * over * under) / 255,
        BlendMode.Add => Math.Min(255, under + over),
        BlendMode.Darken => Math.Min(under, over),
        BlendMode.Lighten => Math.Max(under, over),
        BlendMode.Difference => Math.Abs(under - over),
        _ => over,
    };

    /// <summary>Cb and Cr of a colour with BT.601 weights, in 8-bit steps.</summary>
    static (int cb, int cr) Chroma(int b, int g, int r) => ((-43 * r - 85 * g + 128 * b) >> 8, (128 * r - 107 * g - 21 * b) >> 8);

    /// <summary>
    /// mx and my are the box's centre, hw and hh its half-sizes, cos and sin its rotation and round
    /// its corner radius, and limitX and limitY clip the right and bottom edges. The alpha byte is
    /// never changed.
    /// </summary>
    void Shadow(byte[] target, double mx, double my, double hw, double hh, double cos, double sin, double round, double opacity, int limitX, int limitY)
    {
        // Each pixel under the rounded box is darkened, fading out over a soft band at its edge,
        // and the whole cast sits a little down and right.
        double soft = H * .02, shift = H * .008; my += shift; mx += shift;
        round = Math.Max(round, soft * .5);
        // Half-extents of the rotated box, so only its bounding rectangle is walked.
        double extentX = Math.Abs(hw * cos) + Math.Abs(hh * sin) + soft + 1;
        double extentY = Math.Abs(hw * sin) + Math.Abs(hh * cos) + soft + 1;
        int x0 = Math.Max(0, (int)(mx - extentX)), x1 = Math.Min(W, Math.Min(limitX, (int)(mx + extentX)));
        int y0 = Math.Max(0, (int)(my - extentY)), y1 = Math.Min(H, Math.Min(limitY, (int)(my + extentY)));
        if (x1 <= x0 || y1 <= y0) return;
        unsafe
        {
            fixed (byte* bp = target)
            {
                // Fixed locals can't be used inside a lambda, so the pointer and width are copied
                // first; Parallel.For returns before the fixed block ends, so the pointer stays
                // valid.
                byte* d = bp;
                int sw = W;
                Parallel.For(y0, y1, y =>
                {
                    byte* o = d + ((long)y * sw + x0) * 4;
                    double fy = y + .5 - my;
                    for (int x = x0; x < x1; x++, o += 4)
                    {
                        double fx = x + .5 - mx;
                        double ux = fx * cos + fy * sin, uy = fy * cos - fx * sin;
                        double dist = RoundedBoxDistance(ux, uy, hw, hh, round);
                        if (dist >= soft) continue;
                        // The darkening ramps from 1 at dist ≤ −soft to 0 at +soft. Fully inside
                        // with opacity 1, k is 103, keeping about 40 % of the colour.
                        double t = dist <= -soft ? 1 : (soft - dist) / (2 * soft);
                        int k = 256 - (int)(t * t * .6 * opacity * 256);
                        o[0] = (byte)(o[0] * k >> 8); o[1] = (byte)(o[1] * k >> 8); o[2] = (byte)(o[2] * k >> 8);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Signed distance from a point in the box's own axes to a box of half-sizes hw and hh with
    /// corners of radius round: negative inside and positive outside.
    /// </summary>
    static double RoundedBoxDistance(double ux, double uy, double hw, double hh, double round)
    {
        double mdx = Math.Abs(ux) - (hw - round), mdy = Math.Abs(uy) - (hh - round);
        return ((mdx > 0 && mdy > 0) ? Math.Sqrt(mdx * mdx + mdy * mdy) : Math.Max(mdx, mdy)) - round;
    }

    /// <summary>Cooked once per look and saturation, then reused for every frame.</summary>
    ColourGrade GradeFor(Clip c)
    {
        // Plain-colour clips get no grade, and the grade is built again when the look or
        // saturation changes; the cache is emptied past 30 entries.
        if (c.PlainColour) return null;
        if (_grades.TryGetValue(c.Id, out var hit) && hit.Look == c.Look && hit.Sat == c.Saturation) return hit.Grade;
        if (_grades.Count > 30) _grades.Clear();
        var grade = new ColourGrade(c.Look, c.Saturation);
        _grades[c.Id] = (c.Look, c.Saturation, grade);
        return grade;
    }

    static unsafe void Blur(byte[] px, byte[] temp, int w, int h, int radius)
    {
        // Two passes of a box blur along rows and then columns approximate a Gaussian, and each pass
        // is a running sum rather than a walk across the whole span, so the cost does not grow with the radius.
        radius = Math.Min(radius, Math.Min(w, h) / 2 - 1);
        if (radius < 1) return;
        for (int pass = 0; pass < 2; pass++)
        {
            // Rows write into temp and columns write back, so every pass leaves the result in px.
            Lines(px, temp, h, w, w * 4, 4); // along rows
            Lines(temp, px, w, h, 4, w * 4); // along columns
        }
        unsafe void Lines(byte[] from, byte[] to, int lines, int length, int lineStep, int step)
        {
            // One running sum per line, parallel across lines.
            fixed (byte* fp = from, tp = to)
            {
                byte* fsrc = fp, fdst = tp;
                // Radius 2 gives k 5 and mul 13107, so a sum of 500 becomes 100.
                int k = 2 * radius + 1, mul = 65536 / k; // the average as a multiply and shift, not a divide per pixel
                Parallel.For(0, lines, line =>
                {
                    byte* src = fsrc + (long)line * lineStep;
                    byte* dst = fdst + (long)line * lineStep;
                    for (int ch = 0; ch < 4; ch++)
                    {
                        int sum = 0;
                        // Indexes outside the line are clamped, so edge pixels repeat instead of
                        // darkening the border.
                        for (int i = -radius; i <= radius; i++) sum += src[(Math.Clamp(i, 0, length - 1)) * step + ch];
                        for (int n = 0; n < length; n++)
                        {
                            dst[n * step + ch] = (byte)Math.Min(255, (sum * mul + 32768) >> 16);
                            sum += src[Math.Min(n + radius + 1, length - 1) * step + ch] - src[Math.Max(n - radius, 0) * step + ch];
                        }
                    }
                });
            }
        }
    }
}
