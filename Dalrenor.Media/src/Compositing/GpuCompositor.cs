/*
 * Composites a list of layers onto an opaque black RGBA canvas with Direct3D 11 compute shaders,
 * and hands a frame to a CpuCompositor instead when no device could be made or a GPU frame throws.
 * Render creates the device lazily through EnsureDevice. RenderGpu then clears the canvas and
 * plans each layer on the host with PlanLayer. It uploads the layer's pixels and per-axis sampling
 * tables into reused dynamic buffers, dispatches one blend pass per layer in list order, and reads
 * the canvas back through a staging buffer. Device resources are created, replaced and released
 * under _gate, and the Constants struct must stay laid out field for field like the shader's
 * Params cbuffer.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Media.Hardware;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Dalrenor.Media.Compositing;

public sealed unsafe class GpuCompositor : ICompositor, IDisposable
{
    /// <summary>
    /// Q16 fixed-point scale, the same as the shader's WeightScale: a weight of 65536 takes the
    /// second sample wholly, and 32768 is an even mix.
    /// </summary>
    private const int BilinearWeightScale = 1 << 16;
    /// <summary>
    /// Renders every frame the GPU path can't; the caller may pass its own instance, or one is
    /// created here.
    /// </summary>
    private readonly CpuCompositor _reference;
    /// <summary>
    /// Probed once at construction; EnsureDevice reads only D3D11Available and D3D11Error from it.
    /// </summary>
    private readonly HardwareCapabilities _caps;

    private ID3D11Device? _device;
    /// <summary>
    /// The immediate context; RenderGpu holds it in a local named device, and every bind, map and
    /// dispatch goes through it.
    /// </summary>
    private ID3D11DeviceContext? _context;
    private ID3D11ComputeShader? _compositeShader;
    private ID3D11ComputeShader? _clearShader;
    private ID3D11Buffer? _constantBuffer;
    /// <summary>
    /// The canvas is a structured buffer of packed RGBA words, one uint per pixel, written by both
    /// shaders through _canvasUav. _canvasStaging is the CPU-mappable copy used for readback, and
    /// _canvasPixels records the size all three were made for.
    /// </summary>
    private ID3D11Buffer? _canvasBuffer;
    private ID3D11UnorderedAccessView? _canvasUav;
    private ID3D11Buffer? _canvasStaging;
    private int _canvasPixels;
    /// <summary>
    /// Grow-only dynamic buffer holding one layer's pixels as uints; _sourceCapacityPixels is its
    /// size in pixels, not bytes.
    /// </summary>
    private ID3D11Buffer? _sourceBuffer;
    private ID3D11ShaderResourceView? _sourceSrv;
    private int _sourceCapacityPixels;
    /// <summary>
    /// Grow-only dynamic buffer of AxisEntry records, rewritten for every layer; _tableCapacity
    /// counts entries, not bytes.
    /// </summary>
    private ID3D11Buffer? _tableBuffer;
    private ID3D11ShaderResourceView? _tableSrv;
    private int _tableCapacity;

    /// <summary>
    /// The first EnsureDevice call sets _initAttempted under _gate, and the next call turns
    /// _initDone on so later calls skip the lock. Initialization is never retried, so once
    /// DisposeDevice has run, every Render goes to the reference compositor.
    /// </summary>
    private bool _initAttempted;
    private volatile bool _initDone;
    /// <summary>
    /// True only once the device, both shaders and the constant buffer exist; DisposeDevice clears
    /// it.
    /// </summary>
    private bool _gpuReady;
    /// <summary>
    /// Last reason the GPU path was unusable or a frame failed; exposed through LastGpuError and
    /// added to the diagnostics label on the processor path.
    /// </summary>
    private string? _lastGpuError;
    private string? _adapterDescription;
    private bool _disposed;
    private readonly object _gate = new();

    public GpuCompositor(CpuCompositor? reference = null, HardwareCapabilities? caps = null)
    {
        _reference = reference ?? new CpuCompositor();
        _caps = caps ?? HardwareCapabilities.Probe(false);
    }

    /// <summary>
    /// When set, output frames are rented from it instead of allocated; RenderGpu disposes a rented
    /// frame itself only when readback throws.
    /// </summary>
    public FrameBufferPool? OutputPool { get; set; }
    /// <summary>
    /// Each getter forces device initialization first, so reading any of these can create the D3D11
    /// device.
    /// </summary>
    public bool IsGpuReady { get { EnsureDevice(); return _gpuReady; } }
    public string? LastGpuError { get { EnsureDevice(); return _lastGpuError; } }
    public string? AdapterDescription { get { EnsureDevice(); return _adapterDescription; } }

    /// <summary>
    /// Host-side placement of one layer: an inclusive pixel box already clipped to the canvas, the
    /// destination center and size in canvas pixels, the inverse rotation as cosine and sine, and
    /// the integer offset used when the layer maps one to one onto canvas pixels.
    /// </summary>
    internal readonly struct LayerPlan
    {
        public required int MinX { get; init; }
        public required int MinY { get; init; }
        public required int MaxX { get; init; }
        public required int MaxY { get; init; }
        public required bool HasRotation { get; init; }
        public required double DstCx { get; init; }
        public required double DstCy { get; init; }
        public required double DstW { get; init; }
        public required double DstH { get; init; }
        /// <summary>
        /// Cosine and sine of the negated rotation, so they turn canvas offsets back into the
        /// layer's unrotated axes.
        /// </summary>
        public required double CosR { get; init; }
        public required double SinR { get; init; }
        /// <summary>
        /// Set only with no rotation or flip, a size equal to the source size and an integral
        /// offset, so the tables copy pixels without filtering.
        /// </summary>
        public required bool OneToOne { get; init; }
        public required int SourceOffsetX { get; init; }
        public required int SourceOffsetY { get; init; }
        public required double Opacity { get; init; }
        public required CpuBlendModes.Kind BlendMode { get; init; }
        public required bool Bgra { get; init; }
    }

    /// <summary>
    /// Arguments are checked before any fallback, so bad sizes throw instead of rendering. Any
    /// exception from RenderGpu, including an OverflowException for a canvas too large to count, is
    /// stored in _lastGpuError and triggers InvalidateAfterFailure. The same layers are then
    /// rendered on the reference compositor, so a GPU failure reaches the caller only as a
    /// processor-rendered frame.
    /// </summary>
    public VideoFrame Render(IReadOnlyList<CompositorLayer> layers, int outputWidth, int outputHeight)
    {
        ArgumentNullException.ThrowIfNull(layers);
        if (outputWidth <= 0) throw new ArgumentOutOfRangeException(nameof(outputWidth));
        if (outputHeight <= 0) throw new ArgumentOutOfRangeException(nameof(outputHeight));
        EnsureDevice();
        if (!_gpuReady) return RenderOnReference(layers, outputWidth, outputHeight, fallbackReason: null);

        try
        {
            // The whole GPU frame runs under _gate, since the shared buffers and context bindings
            // are rewritten for every layer.
            lock (_gate)
            {
                var frame = RenderGpu(layers, outputWidth, outputHeight);
                CompositorDiagnostics.RecordFrame(CompositorPath.Gpu, _adapterDescription);
                return frame;
            }
        }
        catch (Exception ex)
        {
            // Type name plus message; the same string is stored as the last error and passed on as
            // the fallback reason.
            var reason = ex.GetType().Name + ": " + ex.Message;
            _lastGpuError = reason;
            // DEVICE_REMOVED must be distinguished from a recoverable per-frame failure.
            lock (_gate) InvalidateAfterFailure();
            return RenderOnReference(layers, outputWidth, outputHeight, reason);
        }
    }

    private VideoFrame RenderOnReference(IReadOnlyList<CompositorLayer> layers, int outputWidth, int outputHeight, string? fallbackReason)
    {
        // With a fallbackReason the diagnostics get the fixed label and the reason separately.
        // Without one, the label says D3D11 is unavailable and appends _lastGpuError when that is
        // non-empty.
        var reason = fallbackReason != null ? "fell back from GPU"
            : _lastGpuError is { Length: > 0 } e ? "D3D11 unavailable: " + e
            : "D3D11 unavailable";
        var frame = _reference.Render(layers, outputWidth, outputHeight);
        CompositorDiagnostics.RecordFrame(CompositorPath.Cpu, reason, fallbackReason);
        return frame;
    }

    /// <summary>
    /// Returns null for a layer that can't be drawn: an empty frame, pixel data shorter than width
    /// × height × 4 bytes, or a box that misses the canvas. The transform's center and size are
    /// fractions of the canvas, so on a 1920-wide canvas a Width of 0.5 and a CenterX of 0.5 give
    /// dstW 960 and dstCx 960. Unless PlacementIsFinal is set, the transform first passes through
    /// ClipPlacement.FitInBox with the frame and canvas sizes.
    /// </summary>
    internal static LayerPlan? PlanLayer(CompositorLayer layer, int canvasW, int canvasH)
    {
        var frame = layer.Frame;
        if (frame.Width <= 0 || frame.Height <= 0 || frame.Data.Length < frame.Width * frame.Height * 4)
            return null;

        var t = layer.PlacementIsFinal ? layer.Transform : ClipPlacement.FitInBox(layer.Transform, frame.Width, frame.Height, canvasW, canvasH);
        // Clamped to [0, 1]; RenderGpu has already skipped layers at or below zero.
        var opacity = Math.Clamp(layer.Opacity, 0, 1);
        var dstW = t.Width * canvasW;
        var dstH = t.Height * canvasH;
        var dstCx = t.CenterX * canvasW;
        var dstCy = t.CenterY * canvasH;
        // Rotations within a thousandth of a degree count as none, so tiny angles keep the
        // table-driven paths.
        var hasRotation = Math.Abs(t.Rotation) > 0.001;

        // Negating the angle lets CosR and SinR map a canvas offset back into the layer's own
        // axes, which is how the shader's rotated path samples.
        var angle = -t.Rotation * Math.PI / 180.0;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        int minX, minY, maxX, maxY;
        if (hasRotation)
        {
            var hw = dstW / 2.0;
            var hh = dstH / 2.0;
            // Half-extents of the rotated rectangle's axis-aligned bounds. For a 100 × 50 layer
            // turned 90 degrees, cos is about 0 and sin about −1, so extentX is 25 and extentY is
            // 50, swapping the box's width and height.
            var extentX = Math.Abs(hw * cos) + Math.Abs(hh * sin);
            var extentY = Math.Abs(hw * sin) + Math.Abs(hh * cos);
            // The box is only a bound: the shader still maps each pixel back into the layer and
            // skips those that fall outside it.
            minX = Math.Max(0, (int)(dstCx - extentX));
            maxX = Math.Min(canvasW - 1, (int)(dstCx + extentX));
            minY = Math.Max(0, (int)(dstCy - extentY));
            maxY = Math.Min(canvasH - 1, (int)(dstCy + extentY));
        }
        else
        {
            minX = Math.Max(0, (int)(dstCx - dstW / 2.0));
            // Subtracting 0.001 keeps the right and bottom edges exclusive: dstCx 50 with dstW 100
            // gives minX 0 and maxX 99, not 100.
            maxX = Math.Min(canvasW - 1, (int)(dstCx + dstW / 2.0 - 0.001));
            minY = Math.Max(0, (int)(dstCy - dstH / 2.0));
            maxY = Math.Min(canvasH - 1, (int)(dstCy + dstH / 2.0 - 0.001));
        }
        // Happens when the layer lies wholly off the canvas; dstCx −100 with dstW 50 gives minX 0
        // and maxX −75.
        if (minX > maxX || minY > maxY) return null;

        // With a one-to-one mapping, output x reads source x - round(dstCx - dstW / 2).
        var offsetX = dstCx - dstW / 2.0;
        var offsetY = dstCy - dstH / 2.0;
        // A 1920 × 1080 frame drawn unscaled at dstCx 960 and dstCy 540 has offsets 0 and 0, so it
        // maps one to one. Moving its center by half a pixel makes the offset fractional, and
        // filtering is used instead.
        var oneToOne = !hasRotation
            && !t.FlipHorizontal && !t.FlipVertical
            && Math.Abs(dstW - frame.Width) < 1e-6 && Math.Abs(dstH - frame.Height) < 1e-6
            && Math.Abs(offsetX - Math.Round(offsetX)) < 1e-6 && Math.Abs(offsetY - Math.Round(offsetY)) < 1e-6;

        return new LayerPlan
        {
            MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY,
            HasRotation = hasRotation,
            DstCx = dstCx, DstCy = dstCy, DstW = dstW, DstH = dstH,
            CosR = cos, SinR = sin,
            OneToOne = oneToOne,
            SourceOffsetX = (int)Math.Round(offsetX), SourceOffsetY = (int)Math.Round(offsetY),
            Opacity = opacity,
            BlendMode = CpuBlendModes.Parse(layer.BlendMode),
            Bgra = string.Equals(frame.PixelFormat, "bgra", StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// One table entry. Bilinear tables hold one entry per output column, then one per output row: X0 and X1
    /// are the two source indices and W is the Q16 weight of X1. Area tables start with the same headers, where
    /// X0 is the index of the first tap and X1 the tap count; each tap holds a source index in X0 and its Q16
    /// weight in W. A negative X0 in a header marks an output coordinate outside the layer.
    /// </summary>
    private struct AxisEntry
    {
        public int X0;
        public int X1;
        // Q16 weight; one-to-one entries write 0 so X0's value passes through unchanged.
        public int W;
        /// <summary>
        /// Pads the record to 16 bytes so its stride matches the four-int AxisEntry in the shader;
        /// UploadTables passes sizeof(AxisEntry) as that stride.
        /// </summary>
        public int Pad;
    }

    /// <summary>Offsets into the shared table buffer. Columns occupy [0, cols) and rows follow.</summary>
    private static void BuildAxis(Span<AxisEntry> entries, int min, int count, double center, double extent,
        bool flip, int sourceExtent, bool oneToOne, int sourceOffset)
    {
        for (var i = 0; i < count; i++)
        {
            var outCoord = min + i + 0.5;
            var norm = (outCoord - center) / extent + 0.5;
            if (norm < 0 || norm >= 1)
            {
                entries[i] = new AxisEntry { X0 = -1 };
                continue;
            }
            // Reads source pixel min + i − sourceOffset directly; with sourceOffset 10, canvas
            // column 10 reads source column 0.
            if (oneToOne)
            {
                // Exact integer gather; weight 0 keeps X0's value.
                var src = min + i - sourceOffset;
                entries[i] = new AxisEntry { X0 = src, X1 = src, W = 0 };
                continue;
            }
            // The flip mirrors the normalized position before scaling, so the table already holds
            // mirrored indices and the table paths need no flip in the shader.
            if (flip) norm = 1.0 - norm;
            var source = norm * sourceExtent - 0.5;
            var f0 = (int)Math.Floor(source);
            // Indices are clamped into the source, and X1 repeats X0 at the last pixel, so reads
            // stay inside the source buffer; the weight still comes from the unclamped floor.
            var f1 = Math.Clamp(f0, 0, sourceExtent - 1);
            var f2 = Math.Min(f1 + 1, sourceExtent - 1);
            entries[i] = new AxisEntry { X0 = f1, X1 = f2, W = QuantizeWeight(source - f0) };
        }
    }

    /// <summary>
    /// Rounds to Q16 and clamps to [0, 65536]: 0.25 becomes 16384 and 0.75 becomes 49152. The cast
    /// truncates toward zero, so small negative fractions end at 0.
    /// </summary>
    private static int QuantizeWeight(double frac)
    {
        var w = (int)(frac * BilinearWeightScale + 0.5);
        return w < 0 ? 0 : w > BilinearWeightScale ? BilinearWeightScale : w;
    }

    /// <summary>
    /// Writes one axis's headers at headerOffset and appends each output pixel's taps to the end of
    /// the same list. Header X0 is therefore an absolute index into the shared table, and X1 is the
    /// tap count. The caller must fill the header slots first, because they are assigned by index.
    /// Minification.Axis gets the position in source pixels, the ratio of source to destination
    /// size, and the source extent. Zero-weight taps are dropped, so a header can count fewer taps
    /// than the kernel spans.
    /// </summary>
    private static void BuildAreaAxis(List<AxisEntry> tables, int headerOffset, int min, int count,
        double center, double extent, bool flip, int sourceExtent)
    {
        for (var index = 0; index < count; index++)
        {
            var normalized = (min + index + .5 - center) / extent + .5;
            if (normalized is < 0 or >= 1)
            {
                tables[headerOffset + index] = new AxisEntry { X0 = -1 };
                continue;
            }
            if (flip) normalized = 1 - normalized;
            var kernel = Minification.Axis(normalized * sourceExtent, sourceExtent / extent, sourceExtent);
            var start = tables.Count;
            for (var source = kernel.First; source <= kernel.Last; source++)
            {
                var weight = kernel.Weight(source);
                if (weight != 0) tables.Add(new AxisEntry { X0 = source, W = weight });
            }
            // Written after the taps so the count covers only what this output pixel appended.
            tables[headerOffset + index] = new AxisEntry { X0 = start, X1 = tables.Count - start };
        }
    }

    /// <summary>
    /// Clears the canvas. Then, for each drawable layer, it uploads pixels and sampling tables,
    /// writes Constants and dispatches the composite shader over the layer's box only, so each
    /// layer blends over what earlier ones left. Finally it unbinds every slot and reads the canvas
    /// back into an RGBA frame.
    /// </summary>
    private VideoFrame RenderGpu(IReadOnlyList<CompositorLayer> layers, int canvasW, int canvasH)
    {
        var device = _context!;
        // checked makes an oversized canvas throw, which Render answers with a processor fallback.
        var pixels = checked(canvasW * canvasH);

        EnsureCanvas(pixels);

        device.CSSetShader(_clearShader!);
        device.CSSetUnorderedAccessView(0, _canvasUav!);
        device.CSSetConstantBuffer(0, _constantBuffer!);
        var clearConstants = new Constants { CanvasW = (uint)canvasW, CanvasH = (uint)canvasH };
        WriteConstants(clearConstants);
        // One thread per pixel in 8 × 8 groups, rounded up: a 1920 × 1080 canvas dispatches 240 ×
        // 135 groups, and threads past the edge return early.
        device.Dispatch((uint)(canvasW + 7) / 8, (uint)(canvasH + 7) / 8, 1);

        // The canvas UAV and constant buffer bound for the clear stay bound for every layer; only
        // the shader changes.
        device.CSSetShader(_compositeShader!);

        foreach (var layer in layers)
        {
            if (layer.Opacity <= 0) continue;
            var planned = PlanLayer(layer, canvasW, canvasH);
            if (planned is not { } plan) continue;

            var frame = layer.Frame;
            var cols = plan.MaxX - plan.MinX + 1;
            var rows = plan.MaxY - plan.MinY + 1;

            // UploadSource can replace the source buffer and its view, so the SRV is rebound for
            // each layer just before dispatch.
            UploadSource(frame);
            // Area filtering is considered only when the mapping isn't one to one, and either axis
            // alone can call for it. Rotated layers ignore this flag and use the footprint
            // constants instead.
            var area = !plan.OneToOne
                && (Minification.NeedsArea(frame.Width, plan.DstW, plan.DstCx - plan.DstW / 2) ||
                    Minification.NeedsArea(frame.Height, plan.DstH, plan.DstCy - plan.DstH / 2));
            if (!plan.HasRotation && area)
            {
                // The row and column headers go first as empty entries, so BuildAreaAxis can set
                // them by index while appending taps behind them. Row headers start at cols,
                // matching RowOffset.
                var areaTables = new List<AxisEntry>(cols + rows);
                areaTables.AddRange(new AxisEntry[cols + rows]);
                BuildAreaAxis(areaTables, 0, plan.MinX, cols,
                    plan.DstCx, plan.DstW, layer.Transform.FlipHorizontal, frame.Width);
                BuildAreaAxis(areaTables, cols, plan.MinY, rows,
                    plan.DstCy, plan.DstH, layer.Transform.FlipVertical, frame.Height);
                UploadTables(CollectionsMarshal.AsSpan(areaTables));
            }
            else if (!plan.HasRotation)
            {
                var axisEntries = new AxisEntry[cols + rows];
                BuildAxis(axisEntries.AsSpan(0, cols), plan.MinX, cols,
                    plan.DstCx, plan.DstW, layer.Transform.FlipHorizontal, frame.Width,
                    plan.OneToOne, plan.SourceOffsetX);
                BuildAxis(axisEntries.AsSpan(cols, rows), plan.MinY, rows,
                    plan.DstCy, plan.DstH, layer.Transform.FlipVertical, frame.Height,
                    plan.OneToOne, plan.SourceOffsetY);
                UploadTables(axisEntries);
            }
            else
            {
                // Rotated layers sample directly; the single entry only keeps a table buffer and
                // view in place for slot t1.
                var placeholder = new AxisEntry { X0 = -1 };
                UploadTables(new ReadOnlySpan<AxisEntry>(in placeholder));
            }

            // Field order here mirrors the shader's Params. UseTables is 0 for direct rotated
            // sampling, 1 for bilinear tables and 2 for area tables. FootprintX and FootprintY are
            // nonzero only for rotated layers that Minification.NeedsRotatedArea flags. A
            // 2000-pixel-wide source drawn 500 wide at 45 degrees gets FootprintX = 4 × (0.707 +
            // 0.707) ≈ 5.66 source pixels.
            var constants = new Constants
            {
                CanvasW = (uint)canvasW,
                CanvasH = (uint)canvasH,
                MinX = (uint)plan.MinX,
                MinY = (uint)plan.MinY,
                Cols = (uint)cols,
                Rows = (uint)rows,
                RowOffset = (uint)(plan.HasRotation ? 0 : cols),
                SrcW = (uint)frame.Width,
                SrcH = (uint)frame.Height,
                IsBgra = (uint)(plan.Bgra ? 1 : 0),
                BlendMode = (uint)plan.BlendMode,
                OpacityIsOne = (uint)(plan.Opacity >= 1.0 ? 1 : 0),
                Opacity = (float)plan.Opacity,
                UseTables = (uint)(plan.HasRotation ? 0 : area ? 2 : 1),
                DstCx = (float)plan.DstCx,
                DstCy = (float)plan.DstCy,
                DstW = (float)plan.DstW,
                DstH = (float)plan.DstH,
                CosR = (float)plan.CosR,
                SinR = (float)plan.SinR,
                FlipH = (uint)(layer.Transform.FlipHorizontal ? 1 : 0),
                FlipV = (uint)(layer.Transform.FlipVertical ? 1 : 0),
                FootprintX = plan.HasRotation && Minification.NeedsRotatedArea(frame.Width, frame.Height, plan.DstW, plan.DstH)
                    ? (float)(frame.Width / plan.DstW * (Math.Abs(plan.CosR) + Math.Abs(plan.SinR))) : 0,
                FootprintY = plan.HasRotation && Minification.NeedsRotatedArea(frame.Width, frame.Height, plan.DstW, plan.DstH)
                    ? (float)(frame.Height / plan.DstH * (Math.Abs(plan.CosR) + Math.Abs(plan.SinR))) : 0
            };

            WriteConstants(constants);
            device.CSSetShaderResource(0, _sourceSrv!);
            device.CSSetShaderResource(1, _tableSrv!);
            // Covers only the layer's box: cols 100 gives 13 groups, which is 104 threads, and the
            // shader returns for the extra four.
            device.Dispatch((uint)(cols + 7) / 8, (uint)(rows + 7) / 8, 1);
        }

        // Clears the slots so no view of the canvas, source or tables stays bound while those
        // buffers may be replaced or released.
        device.CSSetShaderResource(0, null);
        device.CSSetShaderResource(1, null);
        device.CSSetUnorderedAccessView(0, null);
        device.CSSetShader(null);

        // The output is RGBA whatever each layer's format, since the shader writes red into the
        // low byte of every word.
        var result = OutputPool?.Rent(canvasW, canvasH, "rgba") ?? new VideoFrame(canvasW, canvasH, new byte[pixels * 4], "rgba");
        try
        {
            // CopyResource queues a GPU copy into the staging buffer, and Map for read waits until
            // the queued work has finished, so the bytes copied out hold the finished frame. If
            // readback throws, the frame obtained above is disposed and the exception goes on to
            // Render.
            device.CopyResource(_canvasStaging!, _canvasBuffer!);
            var mapped = device.Map(_canvasStaging!, 0, MapMode.Read);
            try { new ReadOnlySpan<byte>((void*)mapped.DataPointer, pixels * 4).CopyTo(result.Data); }
            finally { device.Unmap(_canvasStaging!, 0); }
        }
        catch { result.Dispose(); throw; }
        return result;
    }

    /// <summary>
    /// Copies the frame's bytes into the source buffer as little-endian uint words, one per pixel,
    /// for the shader's ReadRgba. The buffer only grows: a 1920 × 1080 layer after a 3840 × 2160
    /// one reuses the larger buffer, and SrcW gives the shader the row pitch. PlanLayer has already
    /// checked that Data holds width × height × 4 bytes, so the slice stays in range.
    /// </summary>
    private void UploadSource(VideoFrame src)
    {
        var count = checked(src.Width * src.Height);
        if (_sourceBuffer == null || _sourceCapacityPixels < count)
        {
            _sourceSrv?.Dispose();
            _sourceBuffer?.Dispose();
            _sourceCapacityPixels = count;
            _sourceBuffer = _device!.CreateBuffer(new BufferDescription((uint)(count * 4), BindFlags.ShaderResource, ResourceUsage.Dynamic,
                CpuAccessFlags.Write, ResourceOptionFlags.BufferStructured, 4));
            _sourceSrv = CreateStructuredSrv(_sourceBuffer, count);
        }
        var words = MemoryMarshal.Cast<byte, uint>(src.Data.AsSpan(0, count * 4));
        // WriteDiscard returns fresh memory, so this upload doesn't overwrite data that a previous
        // layer's queued dispatch still reads.
        var mapped = _context!.Map(_sourceBuffer, 0, MapMode.WriteDiscard);
        try { words.CopyTo(new Span<uint>((void*)mapped.DataPointer, count)); }
        finally { _context!.Unmap(_sourceBuffer, 0); }
    }

    /// <summary>
    /// Uses the same grow-only scheme as UploadSource, with a 16-byte structured stride per
    /// AxisEntry. Entries past the current count keep old data, which the shader doesn't reach
    /// because it indexes only through this layer's headers and RowOffset.
    /// </summary>
    private void UploadTables(ReadOnlySpan<AxisEntry> entries)
    {
        if (_tableBuffer == null || _tableCapacity < entries.Length)
        {
            _tableSrv?.Dispose();
            _tableBuffer?.Dispose();
            _tableCapacity = entries.Length;
            _tableBuffer = _device!.CreateBuffer(new BufferDescription((uint)(entries.Length * sizeof(AxisEntry)),
                BindFlags.ShaderResource, ResourceUsage.Dynamic, CpuAccessFlags.Write,
                ResourceOptionFlags.BufferStructured, (uint)sizeof(AxisEntry)));
            _tableSrv = CreateStructuredSrv(_tableBuffer, entries.Length);
        }
        var mapped = _context!.Map(_tableBuffer, 0, MapMode.WriteDiscard);
        try { entries.CopyTo(new Span<AxisEntry>((void*)mapped.DataPointer, entries.Length)); }
        finally { _context!.Unmap(_tableBuffer, 0); }
    }

    /// <summary>
    /// Copies the Constants struct straight into the mapped constant buffer. Its 24 four-byte
    /// fields, 96 bytes in all, fill exactly six 16-byte registers, so the sequential C# layout
    /// lines up with the cbuffer without padding. Changing the fields on one side only would shift
    /// every later value.
    /// </summary>
    private void WriteConstants(Constants constants)
    {
        var mapped = _context!.Map(_constantBuffer!, 0, MapMode.WriteDiscard);
        try { Unsafe.Write((void*)mapped.DataPointer, constants); }
        finally { _context!.Unmap(_constantBuffer!, 0); }
    }

    /// <summary>
    /// Keeps the canvas while the pixel count is unchanged, since it is a flat buffer indexed by y
    /// × CanvasW + x; 1920 × 1080 and 1080 × 1920 share one. Otherwise the old set is released
    /// first, and the three new resources are stored only after all of them succeed. If any
    /// creation throws, the partial ones are released, the fields stay null, and the exception goes
    /// on to Render.
    /// </summary>
    private void EnsureCanvas(int pixels)
    {
        if (_canvasBuffer != null && _canvasPixels == pixels) return;
        DisposeCanvas();
        ID3D11Buffer? buffer = null;
        ID3D11UnorderedAccessView? uav = null;
        ID3D11Buffer? staging = null;
        try
        {
            buffer = _device!.CreateBuffer(new BufferDescription((uint)(pixels * 4), BindFlags.UnorderedAccess | BindFlags.ShaderResource,
                ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 4));
            uav = _device.CreateUnorderedAccessView(buffer, new UnorderedAccessViewDescription
            {
                Format = Format.Unknown,
                ViewDimension = UnorderedAccessViewDimension.Buffer,
                Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = (uint)pixels }
            });
            // Staging copy with CPU read access and no bindings; it is the only one of the three
            // the CPU can map.
            staging = _device.CreateBuffer(new BufferDescription((uint)(pixels * 4), BindFlags.None,
                ResourceUsage.Staging, CpuAccessFlags.Read, ResourceOptionFlags.None, 0));
        }
        catch
        {
            staging?.Dispose();
            uav?.Dispose();
            buffer?.Dispose();
            throw;
        }
        _canvasBuffer = buffer;
        _canvasUav = uav;
        _canvasStaging = staging;
        _canvasPixels = pixels;
    }

    private void DisposeCanvas()
    {
        _canvasStaging?.Dispose(); _canvasStaging = null;
        _canvasUav?.Dispose(); _canvasUav = null;
        _canvasBuffer?.Dispose(); _canvasBuffer = null;
        _canvasPixels = 0;
    }

    /// <summary>
    /// Structured buffers need Format.Unknown; the element count comes from the caller and matches
    /// the capacity the buffer was created with.
    /// </summary>
    private ID3D11ShaderResourceView CreateStructuredSrv(ID3D11Buffer buffer, int elements) =>
        _device!.CreateShaderResourceView(buffer, new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView { FirstElement = 0, NumElements = (uint)elements }
        });

    /// <summary>
    /// Creates the hardware device, both compute shaders and the constant buffer, at most once.
    /// Every early return leaves _gpuReady false and a reason in _lastGpuError, so Render goes to
    /// the reference compositor. After the one-attempt guard, the checks run in order: disposal,
    /// the environment override, the probed capabilities, then device creation.
    /// </summary>
    private void EnsureDevice()
    {
        if (_initDone) return;
        lock (_gate)
        {
            if (_initAttempted) { _initDone = true; return; }
            _initAttempted = true;
            if (_disposed)
            {
                _lastGpuError = "compositor disposed before its first frame";
                return;
            }
            // Setting DALRENOR_COMPOSITOR to cpu, in any case, forces the processor path before any
            // device is created.
            if (string.Equals(Environment.GetEnvironmentVariable(CompositorFactory.OverrideVariable), "cpu", StringComparison.OrdinalIgnoreCase))
            {
                _lastGpuError = "disabled by DALRENOR_COMPOSITOR=cpu";
                return;
            }
            if (!_caps.D3D11Available)
            {
                _lastGpuError = _caps.D3D11Error ?? "D3D11 unavailable";
                return;
            }

            try
            {
                // Requests feature level 11_0, which the cs_5_0 shaders need, with BGRA support
                // enabled.
                var hr = D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                [
                    FeatureLevel.Level_11_0
                ], out _device, out _context);
                if (!hr.Success || _device == null || _context == null)
                {
                    _lastGpuError = "D3D11CreateDevice failed: " + hr.ToString();
                    return;
                }
                _compositeShader = CompileShader("CSComposite");
                _clearShader = CompileShader("CSClear");
                _constantBuffer = _device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<Constants>(),
                    BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
                // The adapter name is only informational, so a failure here falls back to a
                // generic label instead of disabling the GPU.
                try
                {
                    using var device = _device.QueryInterface<IDXGIDevice>();
                    using var adapter = device.GetAdapter();
                    _adapterDescription = adapter.Description.Description?.Trim();
                }
                catch { _adapterDescription = "D3D11 device"; }
                _gpuReady = true;
            }
            catch (Exception ex)
            {
                // A throw from shader or buffer creation releases everything made so far through
                // DisposeDevice, so no half-built device remains.
                _lastGpuError = ex.GetType().Name + ": " + ex.Message;
                DisposeDevice();
            }
        }
    }

    private ID3D11ComputeShader CompileShader(string entryPoint)
    {
        // Returns bytecode compiled earlier rather than compiling here: CSComposite gets the
        // composite bytecode, and any other name gets the clear bytecode.
        var bytecode = entryPoint == "CSComposite" ? CompositeBytecode.Value : ClearBytecode.Value;
        return _device!.CreateComputeShader(bytecode, null);
    }

    /// <summary>Drops the whole device when it was removed; otherwise only the canvas, source and table buffers.</summary>
    private void InvalidateAfterFailure()
    {
        if (_disposed) return;
        var lost = false;
        // A removed device reports a failing DeviceRemovedReason; if even that query throws, the
        // device is treated as lost.
        try { lost = _device != null && _device.DeviceRemovedReason.Failure; }
        catch { lost = true; }
        if (lost) { DisposeDevice(); return; }
        // For a recoverable failure, the device, shaders and constant buffer stay, and _gpuReady
        // remains true. The per-frame buffers are dropped and their capacities reset, so the next
        // frame recreates them.
        DisposeCanvas();
        _sourceSrv?.Dispose(); _sourceSrv = null;
        _sourceBuffer?.Dispose(); _sourceBuffer = null;
        _sourceCapacityPixels = 0;
        _tableSrv?.Dispose(); _tableSrv = null;
        _tableBuffer?.Dispose(); _tableBuffer = null;
        _tableCapacity = 0;
    }

    private void DisposeDevice()
    {
        // Views are released before the buffers they view, and the context before the device. Each
        // field is nulled, so a repeated call does nothing more. Resetting _gpuReady sends every
        // later Render to the reference compositor.
        DisposeCanvas();
        _sourceSrv?.Dispose(); _sourceSrv = null;
        _sourceBuffer?.Dispose(); _sourceBuffer = null;
        _sourceCapacityPixels = 0;
        _tableSrv?.Dispose(); _tableSrv = null;
        _tableBuffer?.Dispose(); _tableBuffer = null;
        _tableCapacity = 0;
        _constantBuffer?.Dispose(); _constantBuffer = null;
        _compositeShader?.Dispose(); _compositeShader = null;
        _clearShader?.Dispose(); _clearShader = null;
        _context?.Dispose(); _context = null;
        _device?.Dispose(); _device = null;
        _gpuReady = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // _disposed is set before the lock is taken, so an EnsureDevice that hasn't run yet
        // records the disposal instead of creating a device.
        _disposed = true;
        lock (_gate) DisposeDevice();
    }

    /// <summary>
    /// Compiled at most once per process on first use and shared by every instance; a compile error
    /// surfaces inside EnsureDevice's try and disables the GPU path. Both entry points come from
    /// the one HLSL source.
    /// </summary>
    private static readonly Lazy<byte[]> CompositeBytecode = new(() =>
        Compiler.Compile(CompositeHlsl, "CSComposite", "Composite.hlsl", "cs_5_0").ToArray());
    private static readonly Lazy<byte[]> ClearBytecode = new(() =>
        Compiler.Compile(CompositeHlsl, "CSClear", "Composite.hlsl", "cs_5_0").ToArray());

    /// <summary>
    /// Compute shaders in 8x8 thread groups: CSClear fills the canvas with opaque black, CSComposite blends one
    /// layer into it, sampling through the bilinear or area tables or, for rotated layers, directly.
    /// </summary>
    private const string CompositeHlsl = """
        RWStructuredBuffer<uint> Canvas : register(u0);
        StructuredBuffer<uint> Source   : register(t0);
        struct AxisEntry { int X0; int X1; int W; int Pad; };
        StructuredBuffer<AxisEntry> Tables : register(t1);

        cbuffer Params : register(b0)
        {
            uint CanvasW; uint CanvasH; uint MinX; uint MinY;
            uint Cols; uint Rows; uint RowOffset; uint SrcW;
            uint SrcH; uint IsBgra; uint BlendMode; uint OpacityIsOne;
            float Opacity; uint UseTables; float DstCx; float DstCy;
            float DstW; float DstH; float CosR; float SinR;
            uint FlipH; uint FlipV; float FootprintX; float FootprintY;
        };

        static const int WeightScale = 65536;

        [numthreads(8, 8, 1)]
        void CSClear(uint3 id : SV_DispatchThreadID)
        {
            if (id.x >= CanvasW || id.y >= CanvasH) return;
            Canvas[id.y * CanvasW + id.x] = 0xFF000000;
        }

        // ReadRgba: the frame is packed little-endian, so byte 0 is Data[i], byte 3 is Data[i+3].
        int4 ReadRgba(uint x, uint y)
        {
            uint p = Source[y * SrcW + x];
            int b0 = (int)(p & 255);
            int b1 = (int)((p >> 8) & 255);
            int b2 = (int)((p >> 16) & 255);
            int b3 = (int)((p >> 24) & 255);
            return (IsBgra != 0) ? int4(b2, b1, b0, b3) : int4(b0, b1, b2, b3);
        }

        // Exact 32-bit integer lerp: identical to CpuCompositor.LerpFixed, including the truncating shift.
        int LerpFixed(int a, int b, int w) { return (a * (WeightScale - w) + b * w) >> 16; }

        // Truncating double-lerp of CpuCompositor.LerpByte, in float. Used by the rotated path only.
        int LerpByte(int a, int b, float t) { return (int)clamp(a + (b - a) * t, 0.0, 255.0); }

        int AreaQuantize(float value) { return (int)clamp(value * WeightScale + 0.5, 0.0, (float)WeightScale); }
        void AreaAxis(float center, float width, int extent, out int first, out int last, out float left, out int bw)
        {
            bw = -1;
            left = center - width / 2;
            if (width <= 1)
            {
                int raw = (int)floor(center - 0.5);
                first = clamp(raw, 0, extent - 1);
                last = min(first + 1, extent - 1);
                bw = AreaQuantize(center - 0.5 - raw);
            }
            else
            {
                first = (int)clamp(floor(left), 0.0, (float)(extent - 1));
                last = (int)clamp(ceil(center + width / 2) - 1, 0.0, (float)(extent - 1));
            }
        }
        int AreaWeight(int index, int first, int last, float left, float width, int bw)
        {
            if (bw >= 0) return first == last ? WeightScale : index == first ? WeightScale - bw : bw;
            if (isinf(width)) return first == last ? WeightScale : index == first || index == last ? WeightScale / 2 : 0;
            int previous = index == first ? 0 : AreaQuantize((index - left) / width);
            int next = index == last ? WeightScale : AreaQuantize((index + 1 - left) / width);
            return next - previous;
        }
        int4 SampleArea(float centerX, float centerY)
        {
            int x0, x1, y0, y1, bx, by;
            float left, top;
            AreaAxis(centerX, FootprintX, (int)SrcW, x0, x1, left, bx);
            AreaAxis(centerY, FootprintY, (int)SrcH, y0, y1, top, by);
            int4 sum = 0;
            [loop] for (int y = y0; y <= y1; y++)
            {
                int wy = AreaWeight(y, y0, y1, top, FootprintY, by);
                int4 row = 0;
                [loop] for (int x = x0; x <= x1; x++)
                    row += ReadRgba((uint)x, (uint)y) * AreaWeight(x, x0, x1, left, FootprintX, bx);
                sum += (row >> 16) * wy;
            }
            return sum >> 16;
        }

        float Screen1(float b, float s)      { return 1 - (1 - b) * (1 - s); }
        float ColorDodge1(float b, float s)  { return s >= 1 ? 1 : min(1, b / (1 - s)); }
        float ColorBurn1(float b, float s)   { return s <= 0 ? 0 : 1 - min(1, (1 - b) / s); }
        float Overlay1(float b, float s)     { return b <= 0.5 ? 2 * b * s : 1 - 2 * (1 - b) * (1 - s); }
        float Exclusion1(float b, float s)   { return b + s - 2 * b * s; }
        float SoftLight1(float b, float s)
        {
            if (s <= 0.5) return b - (1 - 2 * s) * b * (1 - b);
            float d = (b <= 0.25) ? (((16 * b - 12) * b + 4) * b) : sqrt(b);
            return b + (2 * s - 1) * (d - b);
        }

        float Lum3(float3 c) { return 0.3 * c.r + 0.59 * c.g + 0.11 * c.b; }
        float Sat3(float3 c) { return max(c.r, max(c.g, c.b)) - min(c.r, min(c.g, c.b)); }

        float3 ClipColor(float3 c)
        {
            // lum, mn and mx are read from the ORIGINAL colour for both clamps, as in CpuBlendModes.
            float l = Lum3(c);
            float mn = min(c.r, min(c.g, c.b));
            float mx = max(c.r, max(c.g, c.b));
            if (mn < 0) c = l + ((c - l) * l) / (l - mn);
            if (mx > 1) c = l + ((c - l) * (1 - l)) / (mx - l);
            return c;
        }

        float3 SetLum(float3 c, float l) { return ClipColor(c + (l - Lum3(c))); }

        float3 SetSat(float3 color, float saturation)
        {
            float v[3] = { color.r, color.g, color.b };
            int minIndex = 0;
            int maxIndex = 0;
            for (int i = 1; i < 3; i++)
            {
                if (v[i] < v[minIndex]) minIndex = i;
                if (v[i] > v[maxIndex]) maxIndex = i;
            }
            // R == G == B has no distinct mid channel; the CPU path used to throw here.
            if (minIndex == maxIndex) return float3(0, 0, 0);

            int midIndex = 3 - minIndex - maxIndex;
            float mn = v[minIndex];
            float mx = v[maxIndex];
            if (mx > mn)
            {
                v[midIndex] = ((v[midIndex] - mn) * saturation) / (mx - mn);
                v[maxIndex] = saturation;
            }
            else
            {
                v[midIndex] = 0;
                v[maxIndex] = 0;
            }
            v[minIndex] = 0;
            return float3(v[0], v[1], v[2]);
        }

        float3 ApplyBlend(uint mode, float3 bg, float3 s)
        {
            if (mode == 0)  return s;                                        // normal
            if (mode == 1)  return min(bg, s);                               // darken
            if (mode == 2)  return bg * s;                                   // multiply
            if (mode == 3)  return float3(ColorBurn1(bg.r, s.r), ColorBurn1(bg.g, s.g), ColorBurn1(bg.b, s.b));
            if (mode == 4)  return max(bg, s);                               // lighten
            if (mode == 5)  return float3(Screen1(bg.r, s.r), Screen1(bg.g, s.g), Screen1(bg.b, s.b));
            if (mode == 6)  return float3(ColorDodge1(bg.r, s.r), ColorDodge1(bg.g, s.g), ColorDodge1(bg.b, s.b));
            if (mode == 7)  return float3(Overlay1(bg.r, s.r), Overlay1(bg.g, s.g), Overlay1(bg.b, s.b));
            if (mode == 8)  return float3(SoftLight1(bg.r, s.r), SoftLight1(bg.g, s.g), SoftLight1(bg.b, s.b));
            if (mode == 9)  return float3(Overlay1(s.r, bg.r), Overlay1(s.g, bg.g), Overlay1(s.b, bg.b)); // hardLight
            if (mode == 10) return abs(bg - s);                              // difference
            if (mode == 11) return float3(Exclusion1(bg.r, s.r), Exclusion1(bg.g, s.g), Exclusion1(bg.b, s.b));
            if (mode == 12) return SetLum(SetSat(s, Sat3(bg)), Lum3(bg));    // hue
            if (mode == 13) return SetLum(SetSat(bg, Sat3(s)), Lum3(bg));    // saturation
            if (mode == 14) return SetLum(s, Lum3(bg));                      // color
            if (mode == 15) return SetLum(bg, Lum3(s));                      // luminosity
            if (mode == 16) return min(1.0.xxx, bg + s);                     // add
            return s;
        }

        [numthreads(8, 8, 1)]
        void CSComposite(uint3 id : SV_DispatchThreadID)
        {
            if (id.x >= Cols || id.y >= Rows) return;
            uint cx = MinX + id.x;
            uint cy = MinY + id.y;

            int4 s;
            if (UseTables == 2)
            {
                AxisEntry col = Tables[id.x];
                AxisEntry row = Tables[RowOffset + id.y];
                if (col.X0 < 0 || row.X0 < 0) return;
                int4 sum = 0;
                [loop] for (int y = 0; y < row.X1; y++)
                {
                    AxisEntry ty = Tables[row.X0 + y];
                    int4 horizontal = 0;
                    [loop] for (int x = 0; x < col.X1; x++)
                    {
                        AxisEntry tx = Tables[col.X0 + x];
                        horizontal += ReadRgba((uint)tx.X0, (uint)ty.X0) * tx.W;
                    }
                    sum += (horizontal >> 16) * ty.W;
                }
                s = sum >> 16;
            }
            else if (UseTables != 0)
            {
                AxisEntry col = Tables[id.x];
                if (col.X0 < 0) return;
                AxisEntry row = Tables[RowOffset + id.y];
                if (row.X0 < 0) return;

                int4 p00 = ReadRgba((uint)col.X0, (uint)row.X0);
                int4 p10 = ReadRgba((uint)col.X1, (uint)row.X0);
                int4 p01 = ReadRgba((uint)col.X0, (uint)row.X1);
                int4 p11 = ReadRgba((uint)col.X1, (uint)row.X1);

                int4 t0, t1;
                t0.x = LerpFixed(p00.x, p10.x, col.W); t1.x = LerpFixed(p01.x, p11.x, col.W);
                t0.y = LerpFixed(p00.y, p10.y, col.W); t1.y = LerpFixed(p01.y, p11.y, col.W);
                t0.z = LerpFixed(p00.z, p10.z, col.W); t1.z = LerpFixed(p01.z, p11.z, col.W);
                t0.w = LerpFixed(p00.w, p10.w, col.W); t1.w = LerpFixed(p01.w, p11.w, col.W);

                s.x = LerpFixed(t0.x, t1.x, row.W);
                s.y = LerpFixed(t0.y, t1.y, row.W);
                s.z = LerpFixed(t0.z, t1.z, row.W);
                s.w = LerpFixed(t0.w, t1.w, row.W);
            }
            else
            {
                float relX = cx + 0.5 - DstCx;
                float relY = cy + 0.5 - DstCy;
                float rx = relX * CosR - relY * SinR;
                float ry = relX * SinR + relY * CosR;
                float normX = rx / DstW + 0.5;
                float normY = ry / DstH + 0.5;
                if (normX < 0 || normX >= 1 || normY < 0 || normY >= 1) return;
                if (FlipH != 0) normX = 1.0 - normX;
                if (FlipV != 0) normY = 1.0 - normY;

                if (FootprintX > 0)
                    s = SampleArea(normX * SrcW, normY * SrcH);
                else
                {
                float sx = normX * SrcW - 0.5;
                float sy = normY * SrcH - 0.5;
                int x0raw = (int)floor(sx);
                int y0raw = (int)floor(sy);
                float fx = sx - x0raw;
                float fy = sy - y0raw;
                int x0 = clamp(x0raw, 0, (int)SrcW - 1);
                int y0 = clamp(y0raw, 0, (int)SrcH - 1);
                int x1 = min(x0 + 1, (int)SrcW - 1);
                int y1 = min(y0 + 1, (int)SrcH - 1);

                int4 p00 = ReadRgba((uint)x0, (uint)y0);
                int4 p10 = ReadRgba((uint)x1, (uint)y0);
                int4 p01 = ReadRgba((uint)x0, (uint)y1);
                int4 p11 = ReadRgba((uint)x1, (uint)y1);

                s.x = LerpByte(LerpByte(p00.x, p10.x, fx), LerpByte(p01.x, p11.x, fx), fy);
                s.y = LerpByte(LerpByte(p00.y, p10.y, fx), LerpByte(p01.y, p11.y, fx), fy);
                s.z = LerpByte(LerpByte(p00.z, p10.z, fx), LerpByte(p01.z, p11.z, fx), fy);
                s.w = LerpByte(LerpByte(p00.w, p10.w, fx), LerpByte(p01.w, p11.w, fx), fy);
                }
            }

            // Shared per-pixel tail, statement for statement with CpuCompositor.
            float alpha = (s.w / 255.0) * Opacity;
            if (alpha <= 0) return;

            uint idx = cy * CanvasW + cx;

            // Decided host-side in double (OpacityIsOne) so both paths take this branch on the same pixels.
            if (OpacityIsOne != 0 && s.w == 255 && BlendMode == 0)
            {
                Canvas[idx] = (uint)s.x | ((uint)s.y << 8) | ((uint)s.z << 16) | (255u << 24);
                return;
            }

            uint packed = Canvas[idx];
            float3 bg = float3((packed & 255) / 255.0, ((packed >> 8) & 255) / 255.0, ((packed >> 16) & 255) / 255.0);
            float3 blended = ApplyBlend(BlendMode, bg, float3(s.x / 255.0, s.y / 255.0, s.z / 255.0));

            float invAlpha = 1.0 - alpha;
            float3 outColor = blended * alpha + bg * invAlpha;
            uint R = (uint)clamp(outColor.r * 255, 0.0, 255.0);
            uint G = (uint)clamp(outColor.g * 255, 0.0, 255.0);
            uint B = (uint)clamp(outColor.b * 255, 0.0, 255.0);
            Canvas[idx] = R | (G << 8) | (B << 16) | (255u << 24);
        }
        """;

    /// <summary>
    /// Host mirror of the shader's Params cbuffer, written whole before each dispatch; the clear
    /// pass reads only CanvasW and CanvasH.
    /// </summary>
    private struct Constants
    {
        public uint CanvasW;
        public uint CanvasH;
        public uint MinX;
        public uint MinY;
        public uint Cols;
        public uint Rows;
        /// <summary>
        /// Index of the first row entry in the table buffer: cols on the table paths, 0 for rotated
        /// layers.
        /// </summary>
        public uint RowOffset;
        public uint SrcW;
        public uint SrcH;
        /// <summary>
        /// Makes ReadRgba swap the first and third bytes, so BGRA sources blend as RGBA.
        /// </summary>
        public uint IsBgra;
        public uint BlendMode;
        /// <summary>
        /// Decided in double on the host; when set, a fully opaque source pixel in normal mode is
        /// written directly without blending.
        /// </summary>
        public uint OpacityIsOne;
        /// <summary>
        /// Scales the sampled alpha only; the canvas stays opaque, since every write stores 255 in
        /// the top byte.
        /// </summary>
        public float Opacity;
        public uint UseTables;
        public float DstCx;
        public float DstCy;
        public float DstW;
        public float DstH;
        public float CosR;
        public float SinR;
        public uint FlipH;
        public uint FlipV;
        /// <summary>
        /// Source-pixel footprint for area sampling of rotated layers, where 0 selects bilinear
        /// sampling. A footprint of 1 or less makes the shader's AreaAxis use two-tap bilinear
        /// weights. Otherwise the weights are differences of cumulative quantized positions, so
        /// along each axis they sum to exactly 65536.
        /// </summary>
        public float FootprintX;
        public float FootprintY;
    }
}
