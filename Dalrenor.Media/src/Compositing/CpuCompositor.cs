/*
 * Flattens a list of layers onto a new RGBA canvas one at a time, so later layers cover earlier
 * ones. For each layer, DrawLayer takes its geometry from GpuCompositor.PlanLayer and walks the
 * clipped bounds. It maps each canvas pixel centre back into the frame's 0..1 coordinates and
 * chooses a sampler: a direct read for one-to-one, a Minification box filter when shrinking, or
 * bilinear otherwise. BlendPixel then writes the sample into the canvas in place; the _transparent
 * flag, fixed at construction, decides how alpha is handled there.
 */
using Dalrenor.Core.Editing;

namespace Dalrenor.Media.Compositing;

/// <summary>
/// The reference compositor: flattens layers on the CPU into one RGBA frame, in layer order, with each layer's placement,
/// opacity and blend mode. It is the only compositor where there is no Direct3D 11, and the one the GPU compositor falls
/// back to; its sampling and per-pixel arithmetic are the ones GpuCompositor's shader repeats. The canvas starts opaque
/// black, or fully transparent for a transparent compositor (then alpha survives into the result).
/// </summary>
public sealed class CpuCompositor : ICompositor
{
    /// <summary>
    /// Q16 one, 65536, taken from Minification so both classes share the same weight arithmetic.
    /// </summary>
    private const int WeightScale = Minification.WeightScale;
    private readonly bool _transparent;

    public CpuCompositor(bool transparent = false) => _transparent = transparent;

    public VideoFrame Render(IReadOnlyList<CompositorLayer> layers, int outputWidth, int outputHeight)
    {
        ArgumentNullException.ThrowIfNull(layers);
        if (outputWidth <= 0) throw new ArgumentOutOfRangeException(nameof(outputWidth));
        if (outputHeight <= 0) throw new ArgumentOutOfRangeException(nameof(outputHeight));
        // checked makes an oversized canvas throw OverflowException instead of wrapping to a short
        // buffer; 1920x1080 needs 8,294,400 bytes.
        var canvas = new byte[checked(outputWidth * outputHeight * 4)];
        if (!_transparent)
        {
            // Sets only the alpha bytes (offsets 3, 7, 11, ...); RGB stay zero, giving opaque
            // black, while a transparent canvas stays all zero.
            for (int i = 3; i < canvas.Length; i += 4) canvas[i] = 255;
        }
        foreach (var layer in layers)
        {
            // Zero or negative opacity skips the layer entirely.
            if (layer.Opacity <= 0) continue;
            DrawLayer(canvas, outputWidth, outputHeight, layer);
        }
        return new VideoFrame(outputWidth, outputHeight, canvas, "rgba");
    }

    private void DrawLayer(byte[] canvas, int canvasW, int canvasH, CompositorLayer layer)
    {
        var frame = layer.Frame;
        // The GPU path's own per-layer plan: bounds clipped to the canvas, centre, size, rotation,
        // one-to-one test, opacity, blend and pixel order. Null skips a bad frame or an off-canvas layer.
        if (GpuCompositor.PlanLayer(layer, canvasW, canvasH) is not { } plan) return;
        // Flips are read from the placement itself, which the plan doesn't carry.
        var t = layer.PlacementIsFinal ? layer.Transform : ClipPlacement.FitInBox(layer.Transform, frame.Width, frame.Height, canvasW, canvasH);
        double opacity = plan.Opacity;
        double dstW = plan.DstW, dstH = plan.DstH, dstCx = plan.DstCx, dstCy = plan.DstCy;
        bool hasRotation = plan.HasRotation, oneToOne = plan.OneToOne;
        double cos = plan.CosR, sin = plan.SinR;
        int minX = plan.MinX, minY = plan.MinY, maxX = plan.MaxX, maxY = plan.MaxY;
        // Top-left corner of the destination rectangle; for example, centre 960 and width 640 give
        // 640.
        double offsetX = dstCx - dstW / 2.0, offsetY = dstCy - dstH / 2.0;
        // Area filtering is used when either axis shrinks by more than 1e-6; a 1920-wide frame
        // drawn 960 wide gives a 2-pixel box.
        bool area = !oneToOne
            && (Minification.NeedsArea(frame.Width, dstW, offsetX) || Minification.NeedsArea(frame.Height, dstH, offsetY));
        bool rotatedArea = hasRotation && Minification.NeedsRotatedArea(frame.Width, frame.Height, dstW, dstH);
        // A rotated pixel spans more source, so the box grows by |cos|+|sin|, about 1.414 at 45
        // degrees; a zero footprint selects bilinear below.
        double footprintX = rotatedArea ? frame.Width / dstW * (Math.Abs(cos) + Math.Abs(sin)) : 0;
        double footprintY = rotatedArea ? frame.Height / dstH * (Math.Abs(cos) + Math.Abs(sin)) : 0;
        var blend = plan.BlendMode;
        bool bgra = plan.Bgra;
        bool opacityIsOne = opacity >= 1.0;

        for (int cy = minY; cy <= maxY; cy++)
        {
            // Maps the row's pixel centre into the rectangle: dstCy 540, dstH 1080 and cy 0 give
            // about 0.00046.
            double normY = (cy + 0.5 - dstCy) / dstH + 0.5;
            // Without rotation a row outside the rectangle can be skipped whole; with rotation
            // each pixel is tested after turning.
            if (!hasRotation && (normY < 0 || normY >= 1)) continue;
            if (!hasRotation && t.FlipVertical) normY = 1 - normY;
            for (int cx = minX; cx <= maxX; cx++)
            {
                int r, g, b, a;
                if (!hasRotation)
                {
                    double normX = (cx + 0.5 - dstCx) / dstW + 0.5;
                    if (normX < 0 || normX >= 1) continue;
                    if (t.FlipHorizontal) normX = 1 - normX;
                    // A one-to-one layer reads source pixels directly at the rounded integer
                    // offset, with no interpolation.
                    if (oneToOne)
                        (r, g, b, a) = Read(frame, bgra, cx - (int)Math.Round(offsetX), cy - (int)Math.Round(offsetY));
                    else if (area)
                        (r, g, b, a) = SampleArea(frame, bgra, normX * frame.Width, frame.Width / dstW, normY * frame.Height, frame.Height / dstH);
                    else
                        (r, g, b, a) = SampleBilinearFixed(frame, bgra, normX * frame.Width - 0.5, normY * frame.Height - 0.5);
                }
                else
                {
                    // Position relative to the destination centre, turned by CosR/SinR into the
                    // layer's own axes before normalising.
                    double relX = cx + 0.5 - dstCx, relY = cy + 0.5 - dstCy;
                    double normX = (relX * cos - relY * sin) / dstW + 0.5;
                    double normYr = (relX * sin + relY * cos) / dstH + 0.5;
                    // Canvas pixels whose turned position falls outside the layer are left
                    // untouched.
                    if (normX < 0 || normX >= 1 || normYr < 0 || normYr >= 1) continue;
                    if (t.FlipHorizontal) normX = 1 - normX;
                    if (t.FlipVertical) normYr = 1 - normYr;
                    (r, g, b, a) = footprintX > 0
                        ? SampleArea(frame, bgra, normX * frame.Width, footprintX, normYr * frame.Height, footprintY)
                        : SampleBilinear(frame, bgra, normX * frame.Width - 0.5, normYr * frame.Height - 0.5);
                }
                // Byte offset of the RGBA pixel in the row-major canvas.
                BlendPixel(canvas, (cy * canvasW + cx) * 4, r, g, b, a, opacity, opacityIsOne, blend);
            }
        }
    }

    /// <summary>The per-pixel tail: the layer's alpha times opacity, its blend mode against the canvas, then over.</summary>
    private void BlendPixel(byte[] canvas, int idx, int r, int g, int b, int a, double opacity, bool opacityIsOne, CpuBlendModes.Kind blend)
    {
        // Combines sample alpha and layer opacity: a=128 at opacity 0.5 gives about 0.251.
        double alpha = a / 255.0 * opacity;
        if (alpha <= 0) return;
        // A fully opaque Normal sample simply overwrites the pixel, skipping the floating-point
        // path.
        if (opacityIsOne && a == 255 && blend == CpuBlendModes.Kind.Normal)
        {
            canvas[idx] = (byte)r; canvas[idx + 1] = (byte)g; canvas[idx + 2] = (byte)b; canvas[idx + 3] = 255;
            return;
        }
        double bgR = canvas[idx] / 255.0, bgG = canvas[idx + 1] / 255.0, bgB = canvas[idx + 2] / 255.0;
        double sR = r / 255.0, sG = g / 255.0, sB = b / 255.0;
        var (mr, mg, mb) = CpuBlendModes.Apply(blend, bgR, bgG, bgB, sR, sG, sB);
        // Over an opaque canvas the blended colour mixes linearly with the background: mr 1.0 over
        // black at alpha 0.25 gives 63.75, stored as 63.
        if (!_transparent)
        {
            double invAlpha = 1.0 - alpha;
            canvas[idx] = ToByte(mr * alpha + bgR * invAlpha);
            canvas[idx + 1] = ToByte(mg * alpha + bgG * invAlpha);
            canvas[idx + 2] = ToByte(mb * alpha + bgB * invAlpha);
            canvas[idx + 3] = 255;
            return;
        }
        // Over a transparent canvas the blend mode only applies where the canvas is covered.
        double bgA = canvas[idx + 3] / 255.0;
        // Source-over coverage: alpha 0.5 over bgA 0.5 gives 0.75; outA is never zero here because
        // alpha > 0.
        double outA = alpha + bgA * (1 - alpha);
        // Uses the raw source where the canvas is uncovered and the blended colour where it is
        // covered, then divides by outA so the stored colour is not premultiplied.
        double Mix(double blended, double s, double bg) =>
            ((1 - bgA) * s + bgA * blended) * alpha / outA + bg * bgA * (1 - alpha) / outA;
        canvas[idx] = ToByte(Mix(mr, sR, bgR));
        canvas[idx + 1] = ToByte(Mix(mg, sG, bgG));
        canvas[idx + 2] = ToByte(Mix(mb, sB, bgB));
        canvas[idx + 3] = ToByte(outA);
    }

    /// <summary>
    /// Truncates after clamping, so 254.7 becomes 254.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Clamp(value * 255, 0, 255);

    /// <summary>
    /// Does no bounds checking, so callers must keep x and y inside the frame; BGRA sources are
    /// swapped so the tuple is always in RGBA order.
    /// </summary>
    private static (int R, int G, int B, int A) Read(VideoFrame frame, bool bgra, int x, int y)
    {
        int i = (y * frame.Width + x) * 4;
        var d = frame.Data;
        return bgra ? (d[i + 2], d[i + 1], d[i], d[i + 3]) : (d[i], d[i + 1], d[i + 2], d[i + 3]);
    }

    /// <summary>
    /// Weight w runs from 0 to 65536 and the shift truncates: 0 to 255 at w 32768 gives 127.
    /// </summary>
    internal static int LerpFixed(int a, int b, int w) => (a * (WeightScale - w) + b * w) >> 16;

    /// <summary>
    /// Double-weight counterpart of LerpFixed, also truncating: 0 to 255 at t 0.5 gives 127.
    /// </summary>
    internal static int LerpByte(int a, int b, double t) => (int)Math.Clamp(a + (b - a) * t, 0, 255);

    /// <summary>Unrotated resampling: Q16 weights, as the GPU tables carry them.</summary>
    private static (int, int, int, int) SampleBilinearFixed(VideoFrame frame, bool bgra, double sx, double sy)
    {
        var (x0, x1, wx) = Pair(sx, frame.Width);
        var (y0, y1, wy) = Pair(sy, frame.Height);
        var p00 = Read(frame, bgra, x0, y0); var p10 = Read(frame, bgra, x1, y0);
        var p01 = Read(frame, bgra, x0, y1); var p11 = Read(frame, bgra, x1, y1);
        return (
            LerpFixed(LerpFixed(p00.R, p10.R, wx), LerpFixed(p01.R, p11.R, wx), wy),
            LerpFixed(LerpFixed(p00.G, p10.G, wx), LerpFixed(p01.G, p11.G, wx), wy),
            LerpFixed(LerpFixed(p00.B, p10.B, wx), LerpFixed(p01.B, p11.B, wx), wy),
            LerpFixed(LerpFixed(p00.A, p10.A, wx), LerpFixed(p01.A, p11.A, wx), wy));
    }

    /// <summary>
    /// Clamps both taps into the frame but takes the weight from the unclamped fraction; -0.5 gives
    /// taps 0,0 with weight 32768, repeating the edge pixel, and 3.25 gives 3,4 with 16384.
    /// </summary>
    private static (int First, int Second, int Weight) Pair(double source, int extent)
    {
        int raw = (int)Math.Floor(source);
        int first = Math.Clamp(raw, 0, extent - 1);
        return (first, Math.Min(first + 1, extent - 1), Minification.Quantize(source - raw));
    }

    /// <summary>Rotated resampling: a truncating double lerp.</summary>
    private static (int, int, int, int) SampleBilinear(VideoFrame frame, bool bgra, double sx, double sy)
    {
        // Same tap choice as Pair, with the fractions kept as doubles for LerpByte.
        int x0raw = (int)Math.Floor(sx), y0raw = (int)Math.Floor(sy);
        double fx = sx - x0raw, fy = sy - y0raw;
        int x0 = Math.Clamp(x0raw, 0, frame.Width - 1), y0 = Math.Clamp(y0raw, 0, frame.Height - 1);
        int x1 = Math.Min(x0 + 1, frame.Width - 1), y1 = Math.Min(y0 + 1, frame.Height - 1);
        var p00 = Read(frame, bgra, x0, y0); var p10 = Read(frame, bgra, x1, y0);
        var p01 = Read(frame, bgra, x0, y1); var p11 = Read(frame, bgra, x1, y1);
        return (
            LerpByte(LerpByte(p00.R, p10.R, fx), LerpByte(p01.R, p11.R, fx), fy),
            LerpByte(LerpByte(p00.G, p10.G, fx), LerpByte(p01.G, p11.G, fx), fy),
            LerpByte(LerpByte(p00.B, p10.B, fx), LerpByte(p01.B, p11.B, fx), fy),
            LerpByte(LerpByte(p00.A, p10.A, fx), LerpByte(p01.A, p11.A, fx), fy));
    }

    /// <summary>Box filter over the source footprint of one output pixel (Q16 weights, rows then columns).</summary>
    private static (int, int, int, int) SampleArea(VideoFrame frame, bool bgra, double centerX, double widthX, double centerY, double widthY)
    {
        // Each axis's kernel weights telescope to exactly 65536, so the result stays within
        // 0..255: a box centred at 2.0, two pixels wide, over values 10 and 20 gives weights 32768
        // each and 15.
        var kx = Minification.Axis(centerX, widthX, frame.Width);
        var ky = Minification.Axis(centerY, widthY, frame.Height);
        long r = 0, g = 0, b = 0, a = 0;
        for (int y = ky.First; y <= ky.Last; y++)
        {
            int wy = ky.Weight(y);
            long rr = 0, rg = 0, rb = 0, ra = 0;
            for (int x = kx.First; x <= kx.Last; x++)
            {
                int wx = kx.Weight(x);
                var p = Read(frame, bgra, x, y);
                rr += p.R * wx; rg += p.G * wx; rb += p.B * wx; ra += p.A * wx;
            }
            // Each row sum is truncated to an integer before row weighting, so the result can fall
            // slightly below the exact average.
            r += (rr >> 16) * wy; g += (rg >> 16) * wy; b += (rb >> 16) * wy; a += (ra >> 16) * wy;
        }
        return ((int)(r >> 16), (int)(g >> 16), (int)(b >> 16), (int)(a >> 16));
    }
}
