/*
 * Composites two layers' frames into a new RGBA frame for one step of a transition, working on the
 * CPU. Render checks both frames, clamps progress and sizes the output, then hands a shared
 * destination buffer to one routine per transition type. Each routine fills every output pixel by
 * pulling colours through Sample, which maps output coordinates onto a source with
 * nearest-neighbour scaling, so a smaller frame is stretched rather than letterboxed. Progress at
 * or past either end skips blending and copies the matching frame through CopyScaled; the blending
 * routines mix channels with LerpByte.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Compositing;

/// <summary>
/// CPU compositing of two frames through a transition at <c>progress ∈ [0,1]</c>
/// (<c>0</c> = fully outgoing, <c>1</c> = fully incoming). Frames are tightly packed
/// non-premultiplied RGBA. Output dimensions are <c>max(outgoing, incoming)</c> per axis
/// (clips differing in resolution are normalized by sampling at the output size).
/// </summary>
public static class TransitionRenderer
{
    public static VideoFrame Render(CompositorLayer outgoing, CompositorLayer incoming, TransitionType type, double progress)
    {
        ArgumentNullException.ThrowIfNull(outgoing);
        ArgumentNullException.ThrowIfNull(incoming);

        var a = outgoing.Frame;
        var b = incoming.Frame;
        if (a.Width <= 0 || a.Height <= 0) throw new ArgumentException("Outgoing frame must have positive dimensions.", nameof(outgoing));
        if (b.Width <= 0 || b.Height <= 0) throw new ArgumentException("Incoming frame must have positive dimensions.", nameof(incoming));

        // Out-of-range progress is clamped, so 1.7 acts as 1 and every routine's endpoint branch
        // copies the incoming frame unchanged.
        var p = Math.Clamp(progress, 0d, 1d);
        var width = Math.Max(a.Width, b.Width);
        var height = Math.Max(a.Height, b.Height);
        // Row-major, four bytes per pixel with no row padding: a 1920x1080 output takes 8,294,400
        // bytes.
        var dst = new byte[width * height * 4];

        switch (type)
        {
            case TransitionType.CrossDissolve: CrossDissolve(a, b, dst, width, height, p); break;
            case TransitionType.FadeToBlack: FadeThroughColor(a, b, dst, width, height, p, 0, 0, 0); break;
            case TransitionType.FadeToWhite: FadeThroughColor(a, b, dst, width, height, p, 255, 255, 255); break;
            // The sign of dx/dy gives the direction content moves: +1 shifts both frames toward
            // lower coordinates (left or up), and -1 toward higher ones.
            case TransitionType.SlideLeft: Slide(a, b, dst, width, height, p, dx: +1, dy: 0); break;
            case TransitionType.SlideRight: Slide(a, b, dst, width, height, p, dx: -1, dy: 0); break;
            case TransitionType.SlideUp: Slide(a, b, dst, width, height, p, dx: 0, dy: +1); break;
            case TransitionType.SlideDown: Slide(a, b, dst, width, height, p, dx: 0, dy: -1); break;
            case TransitionType.Wipe: Wipe(a, b, dst, width, height, p); break;
            default: throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown transition type.");
        }

        return new VideoFrame(width, height, dst, "rgba");
    }

    /// <summary>Wraps <see cref="Render"/> in a <see cref="CompositorLayer"/> at full opacity.</summary>
    public static CompositorLayer RenderLayer(CompositorLayer outgoing, CompositorLayer incoming, TransitionType type, double progress, int trackIndex = 0)
        => new(Render(outgoing, incoming, type, progress), trackIndex);

    private static void CrossDissolve(VideoFrame a, VideoFrame b, byte[] dst, int width, int height, double p)
    {
        if (p <= 0) { CopyScaled(a, dst, width, height); return; }
        if (p >= 1) { CopyScaled(b, dst, width, height); return; }

        // The weights always sum to 1, and alpha is blended like colour. At p = 0.25, channels 200
        // and 40 give 200*0.75 + 40*0.25 = 160.
        var wA = 1 - p;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                Sample(a, x, y, width, height, out var ar, out var ag, out var ab, out var aa);
                Sample(b, x, y, width, height, out var br, out var bg, out var bb, out var ba);
                var di = (y * width + x) * 4;
                dst[di] = LerpByte(ar, br, wA, p);
                dst[di + 1] = LerpByte(ag, bg, wA, p);
                dst[di + 2] = LerpByte(ab, bb, wA, p);
                dst[di + 3] = LerpByte(aa, ba, wA, p);
            }
        }
    }

    private static void FadeThroughColor(VideoFrame a, VideoFrame b, byte[] dst, int width, int height, double p, byte cr, byte cg, byte cb)
    {
        // First half fades A into the color, second half fades the color into B.
        if (p <= 0) { CopyScaled(a, dst, width, height); return; }
        if (p >= 1) { CopyScaled(b, dst, width, height); return; }

        // At exactly p = 0.5 this branch runs with local = 1, so the frame is pure colour. At p =
        // 0.3, local is 0.6 and a channel of 100 fading to black becomes 40.
        if (p <= 0.5)
        {
            var local = p * 2;
            var keep = 1 - local;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    Sample(a, x, y, width, height, out var ar, out var ag, out var ab, out var aa);
                    var di = (y * width + x) * 4;
                    dst[di] = LerpByte(ar, cr, keep, local);
                    dst[di + 1] = LerpByte(ag, cg, keep, local);
                    dst[di + 2] = LerpByte(ab, cb, keep, local);
                    // Alpha is forced opaque in both halves, whatever the source alpha is.
                    dst[di + 3] = 255;
                }
            }
        }
        else
        {
            var local = (p - 0.5) * 2;
            var keepColor = 1 - local;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    Sample(b, x, y, width, height, out var br, out var bg, out var bb, out var ba);
                    var di = (y * width + x) * 4;
                    dst[di] = LerpByte(cr, br, keepColor, local);
                    dst[di + 1] = LerpByte(cg, bg, keepColor, local);
                    dst[di + 2] = LerpByte(cb, bb, keepColor, local);
                    dst[di + 3] = 255;
                }
            }
        }
    }

    private static void Slide(VideoFrame a, VideoFrame b, byte[] dst, int width, int height, double p, int dx, int dy)
    {
        if (p <= 0) { CopyScaled(a, dst, width, height); return; }
        if (p >= 1) { CopyScaled(b, dst, width, height); return; }

        // The offsets are in output pixels. With width 100, p = 0.3 and dx = +1, ox is 30, so
        // output x = 10 shows outgoing x = 40, and output x = 80 falls past the edge at 110.
        var ox = p * width * dx;
        var oy = p * height * dy;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var sx = x + ox;
                var sy = y + oy;
                byte r, g, bb, al;
                if (sx >= 0 && sx < width && sy >= 0 && sy < height)
                {
                    Sample(a, sx, sy, width, height, out r, out g, out bb, out al);
                }
                else
                {
                    // Subtracting a full frame span maps that out-of-range coordinate into the
                    // incoming frame, which sits one frame beyond the outgoing one. In the same
                    // example, x = 80 reads incoming x = 10.
                    var lx = x + ox - dx * width;
                    var ly = y + oy - dy * height;
                    Sample(b, lx, ly, width, height, out r, out g, out bb, out al);
                }

                var di = (y * width + x) * 4;
                dst[di] = r;
                dst[di + 1] = g;
                dst[di + 2] = bb;
                dst[di + 3] = al;
            }
        }
    }

    private static void Wipe(VideoFrame a, VideoFrame b, byte[] dst, int width, int height, double p)
    {
        if (p <= 0) { CopyScaled(a, dst, width, height); return; }
        if (p >= 1) { CopyScaled(b, dst, width, height); return; }

        // The wipe runs left to right. With width 10 and p = 0.35, edge is 3.5: pixels 0 to 2
        // (centres 0.5, 1.5, 2.5) show the incoming frame, and pixel 3 (centre 3.5) still shows
        // the outgoing one.
        var edge = p * width;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                byte r, g, bl, al;
                // `edge` is in output pixels; `x + 0.5` is the pixel center.
                if (x + 0.5 < edge) Sample(b, x, y, width, height, out r, out g, out bl, out al);
                else Sample(a, x, y, width, height, out r, out g, out bl, out al);

                var di = (y * width + x) * 4;
                dst[di] = r;
                dst[di + 1] = g;
                dst[di + 2] = bl;
                dst[di + 3] = al;
            }
        }
    }

    /// <summary>
    /// Used for the endpoints. It resamples one source to the output size so the result has the
    /// same size as a blended step.
    /// </summary>
    private static void CopyScaled(VideoFrame src, byte[] dst, int width, int height)
    {
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                Sample(src, x, y, width, height, out var r, out var g, out var b, out var a);
                var di = (y * width + x) * 4;
                dst[di] = r;
                dst[di + 1] = g;
                dst[di + 2] = b;
                dst[di + 3] = a;
            }
        }
    }

    /// <summary>Nearest-neighbour sample of <paramref name="src"/> at output coordinates, with bounds + invariant defense.</summary>
    private static void Sample(VideoFrame src, double outX, double outY, int outW, int outH, out byte r, out byte g, out byte b, out byte a)
    {
        // A coordinate outside the output, or a frame whose data is shorter than width*height*4,
        // returns transparent black instead of throwing.
        if (outX < 0 || outY < 0 || outX >= outW || outY >= outH
            || src.Width <= 0 || src.Height <= 0 || src.Data.Length < src.Width * src.Height * 4)
        {
            r = g = b = 0; a = 0;
            return;
        }

        // Integer truncation gives the nearest-neighbour lookup. A 640-wide source in a 1280-wide
        // output maps outX 701 to 701*640/1280 = 350.5, which becomes 350. Fractional coordinates
        // from Slide truncate the same way, and the clamps below catch results that land just past
        // an edge.
        var sx = (int)(outX * src.Width / outW);
        var sy = (int)(outY * src.Height / outH);
        if (sx >= src.Width) sx = src.Width - 1;
        if (sy >= src.Height) sy = src.Height - 1;
        if (sx < 0) sx = 0;
        if (sy < 0) sy = 0;

        var si = (sy * src.Width + sx) * 4;
        r = src.Data[si]; g = src.Data[si + 1]; b = src.Data[si + 2]; a = src.Data[si + 3];
    }

    private static byte LerpByte(byte from, byte to, double wFrom, double wTo)
    {
        // Math.Round rounds midpoints to even by default, so 100*0.5 + 51*0.5 = 75.5 becomes 76.
        // The clamp keeps any result outside 0–255 from wrapping when cast to byte.
        return (byte)Math.Clamp((int)Math.Round(from * wFrom + to * wTo), 0, 255);
    }
}
