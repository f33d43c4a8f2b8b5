/*
 * Applies a stack of colour-grading effects to an RGBA or BGRA video frame with one Direct3D 11
 * compute dispatch, and hands anything it cannot run to a CPU renderer. Apply sends each stack
 * down one of three routes: all-CPU, all-GPU, or alternating GPU and CPU runs chained frame to
 * frame. On the GPU route BuildPlan turns the enabled effects into 64-byte ops, skipping neutral
 * ones, and fills shared curve, hue-point and 3D LUT tables. DispatchLocked uploads these into
 * reusable buffers, runs the embedded HLSL over every pixel and reads the result back. The device
 * is created lazily on first need, and device work is serialised on one lock.
 */
using System.Runtime.InteropServices;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Media.Hardware;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D11.Shader;

namespace Dalrenor.Media.Effects;

/// <summary>
/// Each instance owns its own D3D11 device, context and buffers. Dispose releases them, and GPU
/// work requested after that falls back to the CPU renderer.
/// </summary>
public sealed class GpuEffectsRenderer : IFrameEffectsRenderer, IDisposable
{
    /// <summary>
    /// These are the effect type strings the shader can run, matched case-sensitively.
    /// CanAccelerate, HasAnyGpuColorEffect and ApplyMixedStack route by membership here, so each
    /// entry also needs a case in BuildPlan, or it produces no op.
    /// </summary>
    public static readonly HashSet<string> GpuSupportedTypes = new(StringComparer.Ordinal)
    {
        "color.exposure","color.contrast","color.saturation","color.temperature","color.vibrance",
        "color.highlightsShadows","color.blacksWhites","color.curves","color.wheels","color.hueCurves",
        "color.lut"
    };

    /// <summary>
    /// Compiles the HLSL below to cs_5_0 bytecode on first use, once per process, and shares it
    /// across all renderer instances. A compile error surfaces from .Value inside EnsureDevice's
    /// try, which records it and leaves the GPU unused.
    /// </summary>
    private static readonly Lazy<byte[]> ColorShaderBytecode = new(() => Vortice.D3DCompiler.Compiler.Compile(
        ColorComputeHlsl, "CSMain", "ColorCompute.hlsl", "cs_5_0",
        Vortice.D3DCompiler.ShaderFlags.None, Vortice.D3DCompiler.EffectFlags.None).ToArray());
    /// <summary>
    /// The shader runs one thread per pixel in 8x8 groups, and threads past Width or Height exit.
    /// Each thread unpacks its 32-bit pixel into 0..1 floats, swapping red and blue for BGRA so
    /// every op sees R,G,B order. It runs the first OpCount ops in list order by Kind, where
    /// unknown kinds do nothing, then swaps back and repacks with round-to-nearest. The top byte is
    /// copied through unchanged. Exposure works in linear light via the sRGB curve; every other op
    /// works on the encoded values.
    /// </summary>
    private const string ColorComputeHlsl = """
struct GpuOp
{
    uint Kind;
    uint U0;
    uint U1;
    uint U2;
    float F0;
    float F1;
    float F2;
    float F3;
    float F4;
    float F5;
    float F6;
    float F7;
    float F8;
    uint U3;
    uint U4;
    uint U5;
};

StructuredBuffer<uint>   InputPixels  : register(t0);
StructuredBuffer<GpuOp>  Ops          : register(t1);
StructuredBuffer<float>  CurveLuts    : register(t2);
StructuredBuffer<float2> HuePoints    : register(t3);
StructuredBuffer<float>  CubeLuts     : register(t4);
RWStructuredBuffer<uint> OutputPixels : register(u0);

cbuffer Params : register(b0)
{
    uint Width;
    uint Height;
    uint IsBgra;
    uint OpCount;
};

float SrgbToLinear(float v)
{
    v = saturate(v);
    return (v <= 0.04045) ? (v / 12.92) : pow((v + 0.055) / 1.055, 2.4);
}

float LinearToSrgb(float v)
{
    return (v <= 0.0031308) ? (v * 12.92) : (1.055 * pow(v, 1.0 / 2.4) - 0.055);
}

void ApplyExposure(inout float r, inout float g, inout float b, float multiplier)
{
    r = saturate(LinearToSrgb(SrgbToLinear(r) * multiplier));
    g = saturate(LinearToSrgb(SrgbToLinear(g) * multiplier));
    b = saturate(LinearToSrgb(SrgbToLinear(b) * multiplier));
}

void ApplyContrast(inout float r, inout float g, inout float b, float amount)
{
    r = saturate((r - 0.5) * amount + 0.5);
    g = saturate((g - 0.5) * amount + 0.5);
    b = saturate((b - 0.5) * amount + 0.5);
}

void ApplySaturation(inout float r, inout float g, inout float b, float amount)
{
    float luma = r * 0.2126 + g * 0.7152 + b * 0.0722;
    r = saturate(luma + (r - luma) * amount);
    g = saturate(luma + (g - luma) * amount);
    b = saturate(luma + (b - luma) * amount);
}

void ApplyTemperature(inout float r, inout float g, inout float b, float tempShift, float tintGreen, float tintRb)
{
    r = saturate(r + tempShift);
    b = saturate(b - tempShift);
    g = saturate(g + tintGreen);
    r = saturate(r - tintRb);
    b = saturate(b - tintRb);
}

void ApplyVibrance(inout float r, inout float g, inout float b, float amount)
{
    float mx = max(r, max(g, b));
    float mn = min(r, min(g, b));
    float sat = (mx <= 1e-6) ? 0.0 : (mx - mn) / mx;
    float strength = 1.0 + amount * (1.0 - sat);
    ApplySaturation(r, g, b, strength);
}

void ApplyHighlightsShadows(inout float r, inout float g, inout float b, float highScaled, float shadowScaled)
{
    float luma = r * 0.2126 + g * 0.7152 + b * 0.0722;
    float tS = saturate(luma * 2.0);
    float shadowW = 1.0 - (tS * tS * (3.0 - 2.0 * tS));
    float tH = saturate((luma - 0.5) * 2.0);
    float highW = tH * tH * (3.0 - 2.0 * tH);
    float lift = shadowScaled * shadowW + highScaled * highW;
    r = saturate(r + lift);
    g = saturate(g + lift);
    b = saturate(b + lift);
}

void ApplyBlacksWhites(inout float r, inout float g, inout float b, float blackPoint, float invSpan)
{
    r = saturate((r - blackPoint) * invSpan);
    g = saturate((g - blackPoint) * invSpan);
    b = saturate((b - blackPoint) * invSpan);
}

float ApplyWheelChannel(float v, float lift, float gain, float invGamma)
{
    float lifted = max(0.0, v * (1.0 - lift) + lift);
    float gained = max(0.0, lifted * gain);
    if (gained <= 0.0) return 0.0;
    return saturate(pow(gained, invGamma));
}

void ApplyWheels(inout float r, inout float g, inout float b, GpuOp op)
{
    r = ApplyWheelChannel(r, op.F0, op.F3, op.F6);
    g = ApplyWheelChannel(g, op.F1, op.F4, op.F7);
    b = ApplyWheelChannel(b, op.F2, op.F5, op.F8);
}

float SampleCurveChannel(uint baseOffset, uint channel, float value)
{
    uint baseIdx = baseOffset + channel * 256u;
    float scaled = saturate(value) * 255.0;
    uint i0 = (uint)scaled;
    if (i0 >= 255u) return CurveLuts[baseIdx + 255u];
    float t = scaled - (float)i0;
    return CurveLuts[baseIdx + i0] * (1.0 - t) + CurveLuts[baseIdx + i0 + 1u] * t;
}

void ApplyCurves(inout float r, inout float g, inout float b, uint baseOffset)
{
    r = SampleCurveChannel(baseOffset, 0u, r);
    g = SampleCurveChannel(baseOffset, 1u, g);
    b = SampleCurveChannel(baseOffset, 2u, b);
}

float SampleHueCurve(uint offset, uint count, float x)
{
    x = saturate(x);
    if (count == 0u) return x;
    float2 p0 = HuePoints[offset];
    if (count == 1u || x <= p0.x) return saturate(p0.y);
    float2 pLast = HuePoints[offset + count - 1u];
    if (x >= pLast.x) return saturate(pLast.y);
    [loop]
    for (uint i = 1u; i < count; i++)
    {
        float2 b = HuePoints[offset + i];
        if (x > b.x) continue;
        float2 a = HuePoints[offset + i - 1u];
        float span = b.x - a.x;
        if (span < 1e-9) return saturate(b.y);
        float t = (x - a.x) / span;
        return saturate(a.y + t * (b.y - a.y));
    }
    return x;
}

float Hue2Rgb(float p, float q, float t)
{
    if (t < 0.0) t += 1.0;
    if (t > 1.0) t -= 1.0;
    if (t < 1.0 / 6.0) return p + (q - p) * 6.0 * t;
    if (t < 0.5) return q;
    if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6.0;
    return p;
}

void ApplyHueCurves(inout float r, inout float g, inout float b, GpuOp op)
{
    float mx = max(r, max(g, b));
    float mn = min(r, min(g, b));
    float l = (mx + mn) * 0.5;
    float d = mx - mn;
    float h = 0.0;
    float s = 0.0;
    if (d >= 1e-6)
    {
        float denom = (l > 0.5) ? (2.0 - mx - mn) : (mx + mn);
        s = (denom > 1e-9) ? (d / denom) : 0.0;
        if (mx == r) h = ((g - b) / d + ((g < b) ? 6.0 : 0.0)) / 6.0;
        else if (mx == g) h = ((b - r) / d + 2.0) / 6.0;
        else h = ((r - g) / d + 4.0) / 6.0;
    }

    if (op.U1 > 0u)
    {
        float y = SampleHueCurve(op.U0, op.U1, h);
        h += (y - 0.5) * 2.0;
        h -= floor(h);
    }
    if (op.U3 > 0u)
    {
        float y = SampleHueCurve(op.U2, op.U3, h);
        s = saturate(s * (y * 2.0));
    }
    if (op.U5 > 0u)
    {
        float y = SampleHueCurve(op.U4, op.U5, h);
        l = saturate(l + (y - 0.5));
    }

    if (s <= 1e-9)
    {
        r = l;
        g = l;
        b = l;
        return;
    }
    float q = (l < 0.5) ? (l * (1.0 + s)) : (l + s - l * s);
    float p = 2.0 * l - q;
    r = saturate(Hue2Rgb(p, q, h + 1.0 / 3.0));
    g = saturate(Hue2Rgb(p, q, h));
    b = saturate(Hue2Rgb(p, q, h - 1.0 / 3.0));
}

float3 LoadCubeCorner(uint baseOffset, uint dim, uint ri, uint gi, uint bi)
{
    uint idx = baseOffset + (((bi * dim + gi) * dim + ri) * 3u);
    return float3(CubeLuts[idx], CubeLuts[idx + 1u], CubeLuts[idx + 2u]);
}

void ApplyCubeLut(inout float r, inout float g, inout float b, uint baseOffset, uint dim, float intensity)
{
    intensity = saturate(intensity);
    if (intensity <= 0.0 || dim < 2u) return;

    float maxIdx = (float)(dim - 1u);
    float rf = saturate(r) * maxIdx;
    float gf = saturate(g) * maxIdx;
    float bf = saturate(b) * maxIdx;

    uint r0 = min((uint)floor(rf), dim - 1u);
    uint g0 = min((uint)floor(gf), dim - 1u);
    uint b0 = min((uint)floor(bf), dim - 1u);
    uint r1 = min(r0 + 1u, dim - 1u);
    uint g1 = min(g0 + 1u, dim - 1u);
    uint b1 = min(b0 + 1u, dim - 1u);
    float tr = rf - (float)r0;
    float tg = gf - (float)g0;
    float tb = bf - (float)b0;

    float3 c000 = LoadCubeCorner(baseOffset, dim, r0, g0, b0);
    float3 c100 = LoadCubeCorner(baseOffset, dim, r1, g0, b0);
    float3 c010 = LoadCubeCorner(baseOffset, dim, r0, g1, b0);
    float3 c110 = LoadCubeCorner(baseOffset, dim, r1, g1, b0);
    float3 c001 = LoadCubeCorner(baseOffset, dim, r0, g0, b1);
    float3 c101 = LoadCubeCorner(baseOffset, dim, r1, g0, b1);
    float3 c011 = LoadCubeCorner(baseOffset, dim, r0, g1, b1);
    float3 c111 = LoadCubeCorner(baseOffset, dim, r1, g1, b1);

    float3 c00 = lerp(c000, c100, tr);
    float3 c01 = lerp(c001, c101, tr);
    float3 c10 = lerp(c010, c110, tr);
    float3 c11 = lerp(c011, c111, tr);
    float3 c0  = lerp(c00, c10, tg);
    float3 c1  = lerp(c01, c11, tg);
    float3 sampled = lerp(c0, c1, tb);

    if (intensity >= 1.0)
    {
        r = sampled.x;
        g = sampled.y;
        b = sampled.z;
    }
    else
    {
        r = lerp(r, sampled.x, intensity);
        g = lerp(g, sampled.y, intensity);
        b = lerp(b, sampled.z, intensity);
    }
}

[numthreads(8, 8, 1)]
void CSMain(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= Width || id.y >= Height) return;
    uint idx = id.y * Width + id.x;
    uint packed = InputPixels[idx];
    float r = (packed & 255u) / 255.0;
    float g = ((packed >> 8) & 255u) / 255.0;
    float b = ((packed >> 16) & 255u) / 255.0;
    uint a = packed & 0xFF000000u;
    if (IsBgra != 0u) { float t = r; r = b; b = t; }

    [loop]
    for (uint i = 0u; i < OpCount; i++)
    {
        GpuOp op = Ops[i];
        if (op.Kind == 1u) ApplyExposure(r, g, b, op.F0);
        else if (op.Kind == 2u) ApplyContrast(r, g, b, op.F0);
        else if (op.Kind == 3u) ApplySaturation(r, g, b, op.F0);
        else if (op.Kind == 4u) ApplyTemperature(r, g, b, op.F0, op.F1, op.F2);
        else if (op.Kind == 5u) ApplyVibrance(r, g, b, op.F0);
        else if (op.Kind == 6u) ApplyHighlightsShadows(r, g, b, op.F0, op.F1);
        else if (op.Kind == 7u) ApplyBlacksWhites(r, g, b, op.F0, op.F1);
        else if (op.Kind == 8u) ApplyWheels(r, g, b, op);
        else if (op.Kind == 9u) ApplyCurves(r, g, b, op.U0);
        else if (op.Kind == 10u) ApplyHueCurves(r, g, b, op);
        else if (op.Kind == 11u) ApplyCubeLut(r, g, b, op.U0, op.U1, op.F0);
    }

    if (IsBgra != 0u) { float t = r; r = b; b = t; }
    uint R = (uint)(saturate(r) * 255.0 + 0.5);
    uint G = (uint)(saturate(g) * 255.0 + 0.5);
    uint B = (uint)(saturate(b) * 255.0 + 0.5);
    OutputPixels[idx] = R | (G << 8) | (B << 16) | a;
}
""";

    /// <summary>
    /// Handles every stack or frame the GPU path cannot, plus the unsupported runs inside mixed
    /// stacks. It always receives the current OutputPool.
    /// </summary>
    private readonly CpuEffectsRenderer _cpuOracle;
    /// <summary>
    /// Only CanGpuColorEffects and D3D11Error are read from this, once, when EnsureDevice first
    /// runs.
    /// </summary>
    private readonly HardwareCapabilities _caps;
    /// <summary>
    /// Serialises every use of the device, the immediate context and the buffers below, since a
    /// D3D11 immediate context must not be driven from two threads at once. It also guards the init
    /// flags.
    /// </summary>
    private readonly object _gate = new();

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11ComputeShader? _shader;
    private ID3D11Buffer? _constantBuffer;

    private ID3D11Buffer? _inputBuffer;
    private ID3D11ShaderResourceView? _inputSrv;
    /// <summary>
    /// This is the element count of the input buffer. It only grows, so a smaller frame reuses the
    /// larger buffer and the shader reads just Width*Height entries.
    /// </summary>
    private int _inputCapacityPixels;

    private ID3D11Buffer? _outputBuffer;
    private ID3D11UnorderedAccessView? _outputUav;
    private ID3D11Buffer? _stagingBuffer;
    /// <summary>
    /// This is the exact element count of the output and staging buffers, which are rebuilt on any
    /// size change; 0 means they do not exist.
    /// </summary>
    private int _outputPixels;

    private ID3D11Buffer? _opBuffer;
    private ID3D11ShaderResourceView? _opSrv;
    /// <summary>
    /// Capacity in GpuOp entries, at least 16 once allocated.
    /// </summary>
    private int _opCapacity;

    private ID3D11Buffer? _curveBuffer;
    private ID3D11ShaderResourceView? _curveSrv;
    /// <summary>
    /// Capacity in floats, not bytes.
    /// </summary>
    private int _curveCapacity;

    private ID3D11Buffer? _hueBuffer;
    private ID3D11ShaderResourceView? _hueSrv;
    /// <summary>
    /// Capacity in Float2 points, not bytes.
    /// </summary>
    private int _hueCapacity;

    // Combined LUT data for the dispatch, bound whole as one
    // structured buffer and addressed by float offset. Cached
    // against the referenced CubeLut instances, so an unchanged
    // table is not uploaded again.
    private ID3D11Buffer? _lutBuffer;
    private ID3D11ShaderResourceView? _lutSrv;
    /// <summary>
    /// Holds the CubeLut instances whose floats currently fill _lutBuffer, in upload order; it is
    /// empty while the one-float dummy is bound.
    /// </summary>
    private CubeLut[] _cachedLuts = System.Array.Empty<CubeLut>();

    /// <summary>
    /// _initAttempted marks that EnsureDevice has made its one attempt. _initDone is the lock-free
    /// fast path, set by the first call after that attempt. _gpuReady is true only while the
    /// device, context, shader and constant buffer all exist.
    /// </summary>
    private bool _initAttempted;
    private volatile bool _initDone;
    private bool _gpuReady;
    private bool _disposed;
    /// <summary>
    /// Holds the latest init or dispatch failure as text; a later successful dispatch does not
    /// clear it.
    /// </summary>
    private string? _lastGpuError;

    public GpuEffectsRenderer(CpuEffectsRenderer? cpuOracle = null, HardwareCapabilities? caps = null)
    {
        // Both dependencies are optional; without them a new CPU renderer and a new capability
        // probe are used.
        _cpuOracle = cpuOracle ?? new CpuEffectsRenderer();
        _caps = caps ?? HardwareCapabilities.Probe(false);
    }

    /// <summary>
    /// Passed to the CPU renderer on every fallback, and used by DispatchLocked to rent GPU results
    /// instead of allocating them.
    /// </summary>
    public FrameBufferPool? OutputPool { get; set; }
    /// <summary>
    /// Reading either property forces device creation on first access, so it can block on _gate.
    /// </summary>
    public bool IsGpuReady { get { EnsureDevice(); return _gpuReady; } }
    public string? LastGpuError { get { EnsureDevice(); return _lastGpuError; } }

    /// <summary>
    /// Returns true when every enabled effect is GPU-supported, ignoring disabled effects of any
    /// type; a null or empty stack also counts. Example: exposure plus a disabled unknown type
    /// gives true, while exposure plus an enabled unknown type gives false.
    /// </summary>
    public static bool CanAccelerate(IReadOnlyList<Effect> effects)
    {
        if (effects is null || effects.Count == 0) return true;
        for (var i = 0; i < effects.Count; i++)
        {
            var effect = effects[i];
            if (!effect.Enabled) continue;
            if (!GpuSupportedTypes.Contains(effect.Type)) return false;
        }
        return true;
    }

    /// <summary>
    /// A negative frame index is rejected before any routing. On the GPU route the caller can get
    /// source itself back when every effect in the plan is neutral.
    /// </summary>
    public VideoFrame Apply(VideoFrame source, IReadOnlyList<Effect> effects, int clipRelativeFrame)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (clipRelativeFrame < 0) throw new ArgumentOutOfRangeException(nameof(clipRelativeFrame));

        // A stack without enabled effects goes to the CPU oracle.
        if (!CpuEffectsRenderer.HasEnabledEffect(effects))
            return _cpuOracle.Apply(source, effects, clipRelativeFrame, OutputPool);

        // Fully-supported stacks take the single fused dispatch.
        if (CanAccelerate(effects))
            return ApplyGpuOrFallback(source, effects, clipRelativeFrame);

        // A stack mixing supported and unsupported effects runs the
        // supported runs on GPU and the unsupported runs through the
        // CPU oracle in sequence.
        if (!HasAnyGpuColorEffect(effects))
            return _cpuOracle.Apply(source, effects, clipRelativeFrame, OutputPool);
        // Reached only when the stack has at least one enabled unsupported effect and at least one
        // enabled supported one.
        return ApplyMixedStack(source, effects, clipRelativeFrame);
    }

    /// <summary>
    /// Disabled supported effects do not count here.
    /// </summary>
    private static bool HasAnyGpuColorEffect(IReadOnlyList<Effect> effects)
    {
        for (var i = 0; i < effects.Count; i++)
        {
            var effect = effects[i];
            if (!effect.Enabled) continue;
            if (GpuSupportedTypes.Contains(effect.Type)) return true;
        }
        return false;
    }

    // Walk the stack, greedily dispatching each maximal run of
    // supported / unsupported effects through the right path. Each
    // stage's output is the next stage's input; intermediate frames
    // are disposed once they have been consumed.
    private VideoFrame ApplyMixedStack(VideoFrame source, IReadOnlyList<Effect> effects, int clipRelativeFrame)
    {
        // current starts as the caller's frame, which this method never disposes.
        VideoFrame current = source;
        var segment = new List<Effect>(effects.Count);
        try
        {
            var i = 0;
            while (i < effects.Count)
            {
                // Disabled effects between runs are skipped, and runGpu is fixed by the first
                // enabled effect of each run.
                if (!effects[i].Enabled) { i++; continue; }
                var runGpu = GpuSupportedTypes.Contains(effects[i].Type);
                segment.Clear();
                while (i < effects.Count)
                {
                    var effect = effects[i];
                    if (!effect.Enabled) { i++; continue; }
                    // A disabled effect is a no-op in both paths, so
                    // it neither extends nor breaks the running segment.
                    if (GpuSupportedTypes.Contains(effect.Type) != runGpu) break;
                    segment.Add(effect);
                    i++;
                }
                if (segment.Count == 0) continue;

                // Example: exposure, an unsupported X, contrast, saturation yields three stages in
                // order: GPU with exposure, CPU with X, then GPU with contrast and saturation.
                var next = runGpu
                    ? ApplyGpuOrFallback(current, segment, clipRelativeFrame)
                    : _cpuOracle.Apply(current, segment, clipRelativeFrame, OutputPool);
                // The GPU stage returns its input unchanged when every effect in its run is
                // neutral. The identity check keeps that frame alive, and the source check keeps
                // the caller's frame alive.
                if (!ReferenceEquals(next, current) && !ReferenceEquals(current, source))
                    current.Dispose();
                current = next;
            }
            return current;
        }
        catch
        {
            // If a stage fails, the last intermediate frame is released before rethrowing; source
            // stays with the caller.
            if (!ReferenceEquals(current, source)) current.Dispose();
            throw;
        }
    }

    // The supported-stack path: one fused compute dispatch, falling
    // back to the CPU oracle on any unsupported pixel format or GPU
    // failure.
    private VideoFrame ApplyGpuOrFallback(VideoFrame source, IReadOnlyList<Effect> effects, int clipRelativeFrame)
    {
        // Only packed 8-bit RGBA or BGRA goes to the GPU, matched after trimming and ignoring
        // case. Any other format, or a zero or negative size, goes to the CPU renderer.
        var pixelFormat = source.PixelFormat.Trim();
        var isRgba = string.Equals(pixelFormat, "rgba", StringComparison.OrdinalIgnoreCase);
        var isBgra = string.Equals(pixelFormat, "bgra", StringComparison.OrdinalIgnoreCase);
        if (!isRgba && !isBgra) return _cpuOracle.Apply(source, effects, clipRelativeFrame, OutputPool);
        if (source.Width <= 0 || source.Height <= 0) return _cpuOracle.Apply(source, effects, clipRelativeFrame, OutputPool);

        // Checked arithmetic turns an oversized frame into an OverflowException. This runs before
        // the try below, so the exception reaches the caller instead of falling back. Example:
        // 1920x1080 gives 2,073,600 pixels and 8,294,400 bytes.
        var pixelCount = checked(source.Width * source.Height);
        var requiredBytes = checked(pixelCount * 4);
        // Extra bytes beyond Width*Height*4 are allowed and ignored. Too few bytes throw here
        // instead of falling back.
        if (source.Data.Length < requiredBytes)
            throw new ArgumentException("Frame data too small.", nameof(source));

        // The plan is built before the device is touched, so a stack of only neutral effects never
        // creates a device and returns source itself.
        var plan = BuildPlan(effects, clipRelativeFrame);
        if (plan.Ops.Count == 0) return source;

        EnsureDevice();
        // _gpuReady is read without the lock here and checked again inside it.
        if (!_gpuReady) return _cpuOracle.Apply(source, effects, clipRelativeFrame, OutputPool);

        VideoFrame? result;
        try
        {
            // The state is rechecked under the lock because Dispose or a failed dispatch on
            // another thread may have released the device since EnsureDevice. A null result sends
            // the frame to the CPU.
            lock (_gate)
            {
                if (_disposed || !_gpuReady || _device is null || _context is null || _shader is null)
                    result = null;
                else
                    result = DispatchLocked(source, pixelCount, requiredBytes, isBgra, plan);
            }
            return result ?? _cpuOracle.Apply(source, effects, clipRelativeFrame, OutputPool);
        }
        catch (Exception ex)
        {
            // Any GPU exception is recorded and the buffers or device are cleaned up. The same
            // frame is then redone on the CPU, so a failure costs one slower frame rather than an
            // error.
            _lastGpuError = $"{ex.GetType().Name}: {ex.Message}";
            lock (_gate) InvalidateAfterFailure();
            return _cpuOracle.Apply(source, effects, clipRelativeFrame, OutputPool);
        }
    }

    // ---------------------------------------------------------------
    // GPU dispatch
    // ---------------------------------------------------------------

    private unsafe VideoFrame DispatchLocked(VideoFrame source, int pixelCount, int requiredBytes, bool isBgra, in DispatchPlan plan)
    {
        // Called only under _gate, after ApplyGpuOrFallback has confirmed that the device, context
        // and shader exist.
        var context = _context!;

        // All uploads run before any binding, because each may dispose and replace a buffer and
        // its view; binding afterwards means the shader sees the current ones.
        UploadInputPixels(source.Data.AsSpan(0, requiredBytes), pixelCount);
        EnsureOutputBuffers(pixelCount);
        UploadOps(CollectionsMarshal.AsSpan(plan.Ops));
        // An empty or null table passes a default span, which keeps the existing buffer and skips
        // the copy.
        UploadCurves(plan.CurveFloats is { Count: > 0 } ? CollectionsMarshal.AsSpan(plan.CurveFloats) : default);
        UploadHuePoints(plan.HuePoints is { Count: > 0 } ? CollectionsMarshal.AsSpan(plan.HuePoints) : default);
        EnsureLutBuffer(plan.Luts);

        // OpCount, not the op buffer's capacity, bounds the shader loop, since entries past it may
        // still hold ops from an earlier, longer plan.
        var constants = new GpuConstants
        {
            Width = (uint)source.Width, Height = (uint)source.Height,
            IsBgra = isBgra ? 1u : 0u, OpCount = (uint)plan.Ops.Count,
        };
        WriteConstants(constants);

        context.CSSetShader(_shader!);
        context.CSSetShaderResource(0, _inputSrv!);
        context.CSSetShaderResource(1, _opSrv!);
        context.CSSetShaderResource(2, _curveSrv!);
        context.CSSetShaderResource(3, _hueSrv!);
        context.CSSetShaderResource(4, _lutSrv!);
        context.CSSetUnorderedAccessView(0, _outputUav!);
        context.CSSetConstantBuffer(0, _constantBuffer!);
        // Rounds up to whole 8x8 groups to match numthreads(8,8,1). Example: 1921x1080 gives 241
        // by 135 groups, and the extra threads in the last column exit on the bounds check.
        var groupsX = (uint)(source.Width + 7) / 8;
        var groupsY = (uint)(source.Height + 7) / 8;
        context.Dispatch(groupsX, groupsY, 1);

        // Clearing the compute bindings leaves the context holding no views of buffers that a
        // later call may dispose and replace.
        context.CSSetShaderResource(0, null);
        context.CSSetShaderResource(1, null);
        context.CSSetShaderResource(2, null);
        context.CSSetShaderResource(3, null);
        context.CSSetShaderResource(4, null);
        context.CSSetUnorderedAccessView(0, null);
        context.CSSetShader(null);

        // The result frame is obtained before readback so a failed copy can release it. A pooled
        // frame is requested with the source's size and format.
        var frame = OutputPool?.Rent(source.Width, source.Height, source.PixelFormat)
            ?? new VideoFrame(source.Width, source.Height, new byte[requiredBytes], source.PixelFormat);
        try
        {
            // The output buffer is not CPU-readable, so it is copied to the staging buffer first.
            // Map with Read then waits until the GPU has finished the dispatch and the copy.
            context.CopyResource(_stagingBuffer!, _outputBuffer!);
            var mapped = context.Map(_stagingBuffer!, 0, MapMode.Read, MapFlags.None);
            // Only requiredBytes are copied, which equals the staging size because the output
            // buffers are sized per frame.
            try { new ReadOnlySpan<byte>((void*)mapped.DataPointer, requiredBytes).CopyTo(frame.Data); }
            finally { context.Unmap(_stagingBuffer!, 0); }
        }
        catch
        {
            frame.Dispose();
            throw;
        }
        return frame;
    }

    private unsafe void UploadInputPixels(ReadOnlySpan<byte> bytes, int pixels)
    {
        // The buffer grows when the frame has more pixels than it holds. The old view and buffer
        // are released first and capacity is reset to 0, so a failed create leaves a null buffer
        // that the next call rebuilds.
        if (_inputBuffer is null || _inputCapacityPixels < pixels)
        {
            _inputSrv?.Dispose(); _inputSrv = null;
            _inputBuffer?.Dispose(); _inputBuffer = null; _inputCapacityPixels = 0;
            var buffer = _device!.CreateBuffer(new BufferDescription(
                (uint)(pixels * 4), BindFlags.ShaderResource, ResourceUsage.Dynamic, CpuAccessFlags.Write,
                ResourceOptionFlags.BufferStructured, 4));
            // The new buffer is stored only after its view is created; otherwise it is disposed
            // and the exception propagates to ApplyGpuOrFallback.
            try { var srv = CreateStructuredSrv(buffer, pixels); _inputBuffer = buffer; _inputSrv = srv; _inputCapacityPixels = pixels; }
            catch { buffer.Dispose(); throw; }
        }
        // bytes is exactly pixels*4 long, so the cast yields one uint per pixel, which the shader
        // unpacks byte by byte.
        var source = MemoryMarshal.Cast<byte, uint>(bytes);
        // WriteDiscard hands back fresh memory, so the upload does not wait on an earlier dispatch
        // still reading the old contents.
        var mapped = _context!.Map(_inputBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
        try { source.CopyTo(new Span<uint>((void*)mapped.DataPointer, pixels)); }
        finally { _context.Unmap(_inputBuffer, 0); }
    }

    private void EnsureOutputBuffers(int pixels)
    {
        // Unlike the input buffer, these are rebuilt on any size change, up or down. That keeps
        // the output and staging buffers the same size, as CopyResource needs, and the readback
        // span equal to the buffer.
        if (_outputBuffer is not null && _outputPixels == pixels) return;
        DisposeOutputBuffers();
        // Locals hold the new objects until all three exist. On failure the partial set is
        // disposed, and the fields stay cleared by DisposeOutputBuffers.
        ID3D11Buffer? outputBuffer = null; ID3D11UnorderedAccessView? outputUav = null; ID3D11Buffer? stagingBuffer = null;
        try
        {
            outputBuffer = _device!.CreateBuffer(new BufferDescription(
                (uint)(pixels * 4), (BindFlags.ShaderResource | BindFlags.UnorderedAccess), ResourceUsage.Default,
                CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 4));
            outputUav = _device.CreateUnorderedAccessView(outputBuffer, new UnorderedAccessViewDescription
            {
                Format = Vortice.DXGI.Format.Unknown, ViewDimension = UnorderedAccessViewDimension.Buffer,
                Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = (uint)pixels },
            });
            // The staging buffer has no bind flags and only CPU read access; it serves purely as
            // the readback target.
            stagingBuffer = _device.CreateBuffer(new BufferDescription(
                (uint)(pixels * 4), BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read,
                ResourceOptionFlags.None, 0));
        }
        catch { stagingBuffer?.Dispose(); outputUav?.Dispose(); outputBuffer?.Dispose(); throw; }
        _outputBuffer = outputBuffer; _outputUav = outputUav; _stagingBuffer = stagingBuffer; _outputPixels = pixels;
    }

    private unsafe void UploadOps(ReadOnlySpan<GpuOp> ops)
    {
        // Room for at least 16 ops is allocated, and the buffer is rebuilt only when a plan
        // exceeds the current capacity. Example: 3 ops allocate 16 entries (1,024 bytes), and a
        // later plan of 20 ops allocates exactly 20.
        var capacity = Math.Max(16, ops.Length);
        if (_opBuffer is null || _opCapacity < ops.Length)
        {
            _opSrv?.Dispose(); _opSrv = null;
            _opBuffer?.Dispose(); _opBuffer = null; _opCapacity = 0;
            var buffer = _device!.CreateBuffer(new BufferDescription(
                (uint)(capacity * sizeof(GpuOp)), BindFlags.ShaderResource, ResourceUsage.Dynamic, CpuAccessFlags.Write,
                ResourceOptionFlags.BufferStructured, (uint)sizeof(GpuOp)));
            try { var srv = CreateStructuredSrv(buffer, capacity); _opBuffer = buffer; _opSrv = srv; _opCapacity = capacity; }
            catch { buffer.Dispose(); throw; }
        }
        var mapped = _context!.Map(_opBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
        // Only the plan's ops are written; the rest of the discarded buffer is undefined, and the
        // shader never reads past OpCount.
        try { ops.CopyTo(new Span<GpuOp>((void*)mapped.DataPointer, ops.Length)); }
        finally { _context.Unmap(_opBuffer, 0); }
    }

    // Always keeps at least one float so the SRV and its binding
    // stay valid on stacks without a grade curve (the buffer is never
    // sampled there, but an unbound SRV slot must not be fed to the
    // shader).
    private unsafe void UploadCurves(ReadOnlySpan<float> curveFloats)
    {
        // An empty table allocates one float, and a non-empty one at least 768, one full R,G,B set
        // of 256 entries. Example: after the one-float dummy, a 768-float curve rebuilds to 768;
        // two curves (1,536 floats) rebuild to 1,536, and later shorter tables reuse that buffer.
        var floatCount = curveFloats.Length;
        var neededFloats = Math.Max(1, floatCount);
        if (_curveBuffer is null || _curveCapacity < neededFloats)
        {
            _curveSrv?.Dispose(); _curveSrv = null;
            _curveBuffer?.Dispose(); _curveBuffer = null; _curveCapacity = 0;
            // At least one full 3-channel LUT.
            var capacity = floatCount > 0 ? Math.Max(768, floatCount) : 1;
            var buffer = _device!.CreateBuffer(new BufferDescription(
                (uint)(capacity * 4), BindFlags.ShaderResource, ResourceUsage.Dynamic, CpuAccessFlags.Write,
                ResourceOptionFlags.BufferStructured, sizeof(float)));
            try { var srv = CreateStructuredSrv(buffer, capacity); _curveBuffer = buffer; _curveSrv = srv; _curveCapacity = capacity; }
            catch { buffer.Dispose(); throw; }
        }
        // With no curve ops, the existing contents are left as they are, since no op reads them.
        if (floatCount == 0) return;
        var mapped = _context!.Map(_curveBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
        try { curveFloats.CopyTo(new Span<float>((void*)mapped.DataPointer, floatCount)); }
        finally { _context.Unmap(_curveBuffer, 0); }
    }

    // The point buffer holds at least 64 points once any hue curve is
    // present, so ordinary edits reuse the same buffer.
    private unsafe void UploadHuePoints(ReadOnlySpan<Float2> huePoints)
    {
        var pointCount = huePoints.Length;
        // At least one point is needed even when empty, so a view always exists. A non-empty table
        // starts at 64 points (512 bytes) and grows to the exact count when larger.
        var needed = Math.Max(1, pointCount);
        if (_hueBuffer is null || _hueCapacity < needed)
        {
            _hueSrv?.Dispose(); _hueSrv = null;
            _hueBuffer?.Dispose(); _hueBuffer = null; _hueCapacity = 0;
            var capacity = pointCount > 0 ? Math.Max(64, pointCount) : 1;
            var buffer = _device!.CreateBuffer(new BufferDescription(
                (uint)(capacity * sizeof(Float2)), BindFlags.ShaderResource, ResourceUsage.Dynamic, CpuAccessFlags.Write,
                ResourceOptionFlags.BufferStructured, (uint)sizeof(Float2)));
            try { var srv = CreateStructuredSrv(buffer, capacity); _hueBuffer = buffer; _hueSrv = srv; _hueCapacity = capacity; }
            catch { buffer.Dispose(); throw; }
        }
        // With no hue-curve ops, the existing points are left in place and never read.
        if (pointCount == 0) return;
        var mapped = _context!.Map(_hueBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
        try { huePoints.CopyTo(new Span<Float2>((void*)mapped.DataPointer, pointCount)); }
        finally { _context.Unmap(_hueBuffer, 0); }
    }

    // Upload the dispatch's LUT table into a never-mapped structured
    // buffer. Cached against the referenced CubeLut instances: the
    // cache hands back the same instances across dispatches, so an
    // unchanged table is uploaded only once.
    private void EnsureLutBuffer(List<CubeLut>? luts)
    {
        var count = luts?.Count ?? 0;
        // An existing buffer from an earlier LUT stack also satisfies the no-LUT case and keeps
        // _cachedLuts, so returning to that same LUT set later costs no upload.
        if (count == 0)
        {
            // No LUT op in this dispatch — bind a one-float dummy
            // once and keep it for any stack that never has one.
            if (_lutBuffer is not null) return;
            float[] dummy = [0f];
            CreateStaticLutBuffer(dummy, Array.Empty<CubeLut>());
            return;
        }
        // A set of LUT instances that is unchanged and in the same order skips the upload. After
        // InvalidateAfterFailure the buffer is null, so the table is uploaded again even when the
        // references match.
        if (_lutBuffer is not null && SameLutReferences(_cachedLuts, luts!)) return;

        // A single LUT is uploaded straight from its own array, skipping the combine copy.
        if (count == 1)
        {
            var lut = luts![0];
            CreateStaticLutBuffer(lut.Rgb, [lut]);
            return;
        }

        // Tables are concatenated in list order. ResolveLutOffset summed the same lengths in the
        // same order, so each op's U0 points at the start of its table here. Example: tables of
        // 300 and 600 floats sit at offsets 0 and 300 in a 900-float buffer.
        var total = 0;
        for (var i = 0; i < count; i++) total = checked(total + luts![i].Rgb.Length);
        var combined = new float[total];
        var cursor = 0;
        for (var i = 0; i < count; i++)
        {
            luts![i].Rgb.CopyTo(combined, cursor);
            cursor += luts[i].Rgb.Length;
        }
        // ToArray snapshots the list, so the cache key is the set of instances uploaded now.
        CreateStaticLutBuffer(combined, luts!.ToArray());
    }

    private void CreateStaticLutBuffer(ReadOnlySpan<float> data, CubeLut[] refs)
    {
        // This Default-usage buffer is filled at creation and never mapped, so every change of LUT
        // set creates a new buffer.
        var buffer = _device!.CreateBuffer<float>(data, new BufferDescription(
            (uint)(data.Length * 4), BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None,
            ResourceOptionFlags.BufferStructured, 4));
        ID3D11ShaderResourceView srv;
        try { srv = CreateStructuredSrv(buffer, data.Length); }
        catch { buffer.Dispose(); throw; }
        // The old buffer and view are released only after the new ones both exist, so a failure
        // keeps the previous table and cache intact.
        _lutSrv?.Dispose();
        _lutBuffer?.Dispose();
        _lutBuffer = buffer;
        _lutSrv = srv;
        _cachedLuts = refs;
    }

    private static bool SameLutReferences(CubeLut[] cached, List<CubeLut> requested)
    {
        // Compares identity and order only, not float contents.
        if (cached.Length != requested.Count) return false;
        for (var i = 0; i < cached.Length; i++)
        {
            if (!ReferenceEquals(cached[i], requested[i])) return false;
        }
        return true;
    }

    private unsafe void WriteConstants(in GpuConstants constants)
    {
        // The 16-byte struct is written through the mapped pointer in one store. The constant
        // buffer was created with exactly Marshal.SizeOf<GpuConstants>() bytes, which is also the
        // 16-byte multiple D3D11 requires for constant buffers.
        var mapped = _context!.Map(_constantBuffer!, 0, MapMode.WriteDiscard, MapFlags.None);
        try { *(GpuConstants*)mapped.DataPointer = constants; }
        finally { _context.Unmap(_constantBuffer!, 0); }
    }

    /// <summary>
    /// Format must be Unknown for structured buffers. The element size comes from the buffer's
    /// structure stride, and elements sets how many the shader may index.
    /// </summary>
    private ID3D11ShaderResourceView CreateStructuredSrv(ID3D11Buffer buffer, int elements) =>
        _device!.CreateShaderResourceView(buffer, new ShaderResourceViewDescription
        {
            Format = Vortice.DXGI.Format.Unknown,
            ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView { FirstElement = 0, NumElements = (uint)elements },
        });

    // ---------------------------------------------------------------
    // Device lifecycle + dispatch planning
    // ---------------------------------------------------------------

    private void EnsureDevice()
    {
        // Initialisation runs at most once; callers wait on the lock until it has finished. After
        // any failure it is never retried, and the renderer stays on the CPU path for its
        // lifetime.
        if (_initDone) return;
        // This is double-checked locking: the first caller to take the lock makes the only
        // attempt. The next caller sees _initAttempted and opens the lock-free path, so every call
        // until then still takes the lock.
        lock (_gate)
        {
            if (_initAttempted) { _initDone = true; return; }
            _initAttempted = true;
            // A Dispose before first use records a reason and leaves the GPU off.
            if (_disposed) { _lastGpuError = "effects renderer disposed before its first frame"; return; }
            if (!_caps.CanGpuColorEffects) { _lastGpuError = _caps.D3D11Error ?? "D3D11 unavailable"; return; }
            try
            {
                // Only a hardware driver at feature level 11.0 is requested, with BGRA support
                // flagged; no other driver type is tried.
                var createResult = D3D11.D3D11CreateDevice(
                    null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                    new[] { FeatureLevel.Level_11_0 }, out _device, out _context);
                // A failed result is recorded as text, and _gpuReady stays false, so every later
                // frame uses the CPU path.
                if (!createResult.Success || _device is null || _context is null)
                {
                    _lastGpuError = $"D3D11CreateDevice failed: {createResult}";
                    return;
                }
                // The shader compile on first use, the compute shader and the 16-byte constant
                // buffer must all succeed before _gpuReady is set. A throw in any of them disposes
                // whatever was created.
                _shader = _device.CreateComputeShader(ColorShaderBytecode.Value, null);
                _constantBuffer = _device.CreateBuffer(new BufferDescription(
                    (uint)Marshal.SizeOf<GpuConstants>(), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
                _gpuReady = true;
            }
            catch (Exception ex)
            {
                _lastGpuError = $"{ex.GetType().Name}: {ex.Message}";
                DisposeDevice();
            }
        }
    }

    // Called under _gate when a dispatch throws. Only tear the device
    // down if the device itself reports removal — a transient
    // exception inside dispatch shouldn't lock every future effects
    // frame into the CPU path.
    private void InvalidateAfterFailure()
    {
        // After Dispose everything is already released.
        if (_disposed) return;
        bool deviceRemoved;
        // If querying the removal reason throws, that is itself treated as removal.
        try { deviceRemoved = _device is not null && _device.DeviceRemovedReason.Failure; }
        catch { deviceRemoved = true; }
        // Device removal drops everything and clears _gpuReady for good, because EnsureDevice
        // never retries. Any other failure only drops the working buffers, which the next dispatch
        // recreates at the sizes it needs.
        if (deviceRemoved) { DisposeDevice(); return; }
        DisposeWorkingBuffers();
    }

    private void DisposeOutputBuffers()
    {
        _stagingBuffer?.Dispose(); _stagingBuffer = null;
        _outputUav?.Dispose(); _outputUav = null;
        _outputBuffer?.Dispose(); _outputBuffer = null;
        // Resetting the count forces EnsureOutputBuffers to rebuild.
        _outputPixels = 0;
    }

    private void DisposeWorkingBuffers()
    {
        DisposeOutputBuffers();
        _inputSrv?.Dispose(); _inputSrv = null; _inputBuffer?.Dispose(); _inputBuffer = null; _inputCapacityPixels = 0;
        _opSrv?.Dispose(); _opSrv = null; _opBuffer?.Dispose(); _opBuffer = null; _opCapacity = 0;
        _curveSrv?.Dispose(); _curveSrv = null; _curveBuffer?.Dispose(); _curveBuffer = null; _curveCapacity = 0;
        _hueSrv?.Dispose(); _hueSrv = null; _hueBuffer?.Dispose(); _hueBuffer = null; _hueCapacity = 0;
        _lutSrv?.Dispose(); _lutSrv = null; _lutBuffer?.Dispose(); _lutBuffer = null;
        // Clearing the LUT cache forces EnsureLutBuffer to upload again on the next dispatch.
        _cachedLuts = Array.Empty<CubeLut>();
    }

    private void DisposeDevice()
    {
        // Working buffers go first, then the objects they were created from. _gpuReady is cleared
        // so ApplyGpuOrFallback stops using the device.
        DisposeWorkingBuffers();
        _constantBuffer?.Dispose(); _constantBuffer = null;
        _shader?.Dispose(); _shader = null;
        _context?.Dispose(); _context = null;
        _device?.Dispose(); _device = null;
        _gpuReady = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // _disposed is set before taking the lock, so a dispatch already waiting on _gate sees it
        // and falls back to the CPU. Repeated calls return early.
        _disposed = true;
        lock (_gate) DisposeDevice();
    }

    // The op list plus the tables its ops index into: the flat R,G,B
    // curve LUTs, the hue-curve points and the referenced CubeLut
    // instances in upload order (each LUT op addresses its table by
    // float offset). A table is null when the stack has none.
    private readonly record struct DispatchPlan(
        List<GpuOp> Ops,
        List<float>? CurveFloats,
        List<Float2>? HuePoints,
        List<CubeLut>? Luts);

    // Maps the supported effect stack onto the compute shader's op
    // list, skipping effects whose settings are neutral.
    private static DispatchPlan BuildPlan(IReadOnlyList<Effect> effects, int frame)
    {
        // Parameters are resolved at the given clip-relative frame. Effects left at neutral values
        // add no op and so cost no GPU work.
        var ops = new List<GpuOp>(effects.Count);
        List<float>? combinedCurves = null;
        List<Float2>? combinedHuePoints = null;
        List<CubeLut>? luts = null;
        // Running float total of the tables in luts, which gives the offset of the next appended
        // table.
        var totalLutFloats = 0;
        foreach (var effect in effects)
        {
            if (!effect.Enabled) continue;
            switch (effect.Type)
            {
                case "color.exposure":
                {
                    // Exposure is given in stops and becomes a linear-light multiplier of 2^ev.
                    // Example: ev 1 gives 2, so an encoded 0.5 becomes about 0.214 linear, 0.428
                    // after doubling, and about 0.686 encoded again.
                    var ev = CpuEffectsRenderer.ResolveParameter(effect, "ev", frame);
                    if (Math.Abs(ev) < 1e-9) break;
                    ops.Add(new GpuOp { Kind = 1, F0 = (float)Math.Pow(2.0, ev) });
                    break;
                }
                case "color.contrast":
                {
                    // Contrast pivots on 0.5 in encoded values: amount 2 maps 0.6 to 0.7 and 0.4
                    // to 0.3. Amount 1 is neutral and dropped.
                    var amount = CpuEffectsRenderer.ResolveParameter(effect, "amount", frame);
                    if (Math.Abs(amount - 1.0) < 1e-9) break;
                    ops.Add(new GpuOp { Kind = 2, F0 = (float)amount });
                    break;
                }
                case "color.saturation":
                {
                    // Saturation scales each channel's distance from Rec. 709 luma, so 0 gives
                    // grey; 1 is neutral and dropped.
                    var amount = CpuEffectsRenderer.ResolveParameter(effect, "amount", frame);
                    if (Math.Abs(amount - 1.0) < 1e-9) break;
                    ops.Add(new GpuOp { Kind = 3, F0 = (float)amount });
                    break;
                }
                case "color.temperature":
                {
                    var temp = CpuEffectsRenderer.ResolveParameter(effect, "temperature", frame);
                    var tint = CpuEffectsRenderer.ResolveParameter(effect, "tint", frame);
                    if (Math.Abs(temp - 6500.0) < 1e-9 && Math.Abs(tint) < 1e-9) break;
                    // Temperature is measured from 6500 and tint from 0. Example: 8750 and tint 50
                    // give k 0.5 and t 0.5. F0 0.06 is added to red and taken from blue, F1 0.04
                    // is added to green, and F2 0.02 is taken from both red and blue.
                    var k = (temp - 6500.0) / 4500.0;
                    var t = tint / 100.0;
                    ops.Add(new GpuOp
                    {
                        Kind = 4,
                        F0 = (float)(k * 0.12),
                        F1 = (float)(t * 0.08),
                        F2 = (float)(t * 0.04),
                    });
                    break;
                }
                case "color.vibrance":
                {
                    // Vibrance boosts less saturated pixels more: the shader applies saturation 1
                    // + amount*(1 - s). Amount 0.5 therefore gives 1.5 on a grey pixel and 1 on a
                    // fully saturated one.
                    var amount = CpuEffectsRenderer.ResolveParameter(effect, "amount", frame);
                    if (Math.Abs(amount) < 1e-9) break;
                    ops.Add(new GpuOp { Kind = 5, F0 = (float)amount });
                    break;
                }
                case "color.highlightsShadows":
                {
                    var highlights = CpuEffectsRenderer.ResolveParameter(effect, "highlights", frame);
                    var shadows = CpuEffectsRenderer.ResolveParameter(effect, "shadows", frame);
                    if (Math.Abs(highlights) < 1e-9 && Math.Abs(shadows) < 1e-9) break;
                    // Both sliders are scaled by 0.25 into additive lifts, weighted by smoothstep
                    // on luma. Shadows act fully at luma 0 and fade out by 0.5; highlights start
                    // at 0.5 and act fully at 1, so mid-grey is untouched.
                    ops.Add(new GpuOp { Kind = 6, F0 = (float)(highlights * 0.25), F1 = (float)(shadows * 0.25) });
                    break;
                }
                case "color.blacksWhites":
                {
                    var blacks = CpuEffectsRenderer.ResolveParameter(effect, "blacks", frame);
                    var whites = CpuEffectsRenderer.ResolveParameter(effect, "whites", frame);
                    if (Math.Abs(blacks) < 1e-9 && Math.Abs(whites) < 1e-9) break;
                    // Blacks raise the black point and whites lower the white point, each by 0.15
                    // per unit, and the shader remaps black..white to 0..1. Example: blacks 1 and
                    // whites 1 give 0.15 and 0.85 with F1 about 1.4286, so 0.5 stays 0.5 and 0.15
                    // becomes 0. A span under 1e-4 drops the op.
                    var blackPoint = blacks * 0.15;
                    var whitePoint = 1.0 - whites * 0.15;
                    if (Math.Abs(whitePoint - blackPoint) < 1e-4) break;
                    ops.Add(new GpuOp
                    {
                        Kind = 7,
                        F0 = (float)blackPoint,
                        F1 = (float)(1.0 / (whitePoint - blackPoint)),
                    });
                    break;
                }
                case "color.wheels":
                {
                    var liftX = CpuEffectsRenderer.ResolveParameter(effect, "lift_x", frame);
                    var liftY = CpuEffectsRenderer.ResolveParameter(effect, "lift_y", frame);
                    var liftM = CpuEffectsRenderer.ResolveParameter(effect, "lift_m", frame);
                    var gammaX = CpuEffectsRenderer.ResolveParameter(effect, "gamma_x", frame);
                    var gammaY = CpuEffectsRenderer.ResolveParameter(effect, "gamma_y", frame);
                    var gammaM = CpuEffectsRenderer.ResolveParameter(effect, "gamma_m", frame);
                    var gainX = CpuEffectsRenderer.ResolveParameter(effect, "gain_x", frame);
                    var gainY = CpuEffectsRenderer.ResolveParameter(effect, "gain_y", frame);
                    var gainM = CpuEffectsRenderer.ResolveParameter(effect, "gain_m", frame);
                    // Per-channel lift, gain and inverse gamma come from ColorWheelsMath. The
                    // shader computes (v*(1-lift)+lift)*gain and raises the positive result to the
                    // inverse gamma. Example: lift 0, gain 1 and inverse gamma 0.5 turn 0.25 into
                    // 0.5.
                    if (ColorWheelsMath.IsNeutral(liftX, liftY, liftM, gammaX, gammaY, gammaM, gainX, gainY, gainM)) break;
                    var c = ColorWheelsMath.FromParams(liftX, liftY, liftM, gammaX, gammaY, gammaM, gainX, gainY, gainM);
                    ops.Add(new GpuOp
                    {
                        Kind = 8,
                        F0 = (float)c.LiftR, F1 = (float)c.LiftG, F2 = (float)c.LiftB,
                        F3 = (float)c.GainR, F4 = (float)c.GainG, F5 = (float)c.GainB,
                        F6 = (float)c.InvGammaR, F7 = (float)c.InvGammaG, F8 = (float)c.InvGammaB,
                    });
                    break;
                }
                case "color.curves":
                {
                    // Per-channel grade curve: a 256x3 LUT appended to
                    // the curve table and sampled per pixel in the shader.
                    if (effect.Params is null || !effect.Params.TryGetValue("curve", out var curveParam)) break;
                    var curveSpec = curveParam.String;
                    if (curveSpec is not { Length: > 0 }) break;
                    var lut = GradeCurveLutCache.Get(curveSpec);
                    // Tables shorter than 768 floats are ignored, and a longer one is appended
                    // whole, so the next curve's offset is the running float count. The shader
                    // reads channel c at offset + c*256 and interpolates between entries. Example:
                    // 0.5 scales to 127.5 and averages entries 127 and 128.
                    if (lut is null || lut.Length < 768) break;
                    combinedCurves ??= new List<float>(768);
                    var offset = (uint)combinedCurves.Count;
                    combinedCurves.AddRange(lut);
                    ops.Add(new GpuOp { Kind = 9, U0 = offset });
                    break;
                }
                case "color.hueCurves":
                {
                    // Three Hue-vs-X curve stages, each a point list
                    // sampled per pixel in the shader (linear, clamped
                    // at the ends). U0/U1 = hue-vs-hue (offset,count),
                    // U2/U3 = hue-vs-sat, U4/U5 = hue-vs-lum. Empty
                    // (count 0) stages are skipped by the shader.
                    if (effect.Params is null || !effect.Params.TryGetValue("curves", out var curvesParam)) break;
                    var curves = curvesParam.String;
                    if (curves is not { Length: > 0 }) break;
                    var prepared = HueCurvesCache.Get(curves);
                    if (prepared is null) break;
                    // All three stages are appended even when empty, and each offset is taken
                    // before its points are added. In the shader, a curve value y of 0.5 is
                    // neutral for every stage: hue shifts by (y-0.5)*2 turns, saturation scales by
                    // 2y, and lightness adds y-0.5. Example: a hue-vs-hue y of 0.75 rotates hue
                    // half a turn.
                    combinedHuePoints ??= new List<Float2>(32);
                    var hueOffset = (uint)combinedHuePoints.Count;
                    AppendCurvePoints(combinedHuePoints, prepared.HueVsHue);
                    var hueCount = (uint)prepared.HueVsHue.Length;
                    var satOffset = (uint)combinedHuePoints.Count;
                    AppendCurvePoints(combinedHuePoints, prepared.HueVsSat);
                    var satCount = (uint)prepared.HueVsSat.Length;
                    var lumOffset = (uint)combinedHuePoints.Count;
                    AppendCurvePoints(combinedHuePoints, prepared.HueVsLum);
                    var lumCount = (uint)prepared.HueVsLum.Length;
                    ops.Add(new GpuOp { Kind = 10, U0 = hueOffset, U1 = hueCount, U2 = satOffset, U3 = satCount, U4 = lumOffset, U5 = lumCount });
                    break;
                }
                case "color.lut":
                {
                    if (effect.Params is null || !effect.Params.TryGetValue("path", out var pathParam)) break;
                    var lutPath = pathParam.String;
                    if (lutPath is not { Length: > 0 }) break;
                    var cube = CubeLutCache.Get(lutPath);
                    if (cube is null) break; // unloadable LUT → identity
                    var intensity = CpuEffectsRenderer.ResolveParameter(effect, "intensity", frame);
                    // Zero or negative intensity drops the op. The shader clamps values above 1 to
                    // full replacement and blends linearly from the input colour for values in
                    // between.
                    if (intensity <= 0.0) break;
                    luts ??= new List<CubeLut>(2);
                    // The same CubeLut used twice shares one table and one offset.
                    var lutOffset = ResolveLutOffset(luts, cube, ref totalLutFloats);
                    // U1 carries the cube's edge size. The shader trilinearly samples a table laid
                    // out with red varying fastest, then green, then blue, three floats per entry,
                    // and skips the op when the edge is under 2.
                    ops.Add(new GpuOp { Kind = 11, U0 = (uint)lutOffset, U1 = (uint)cube.Dimension, F0 = (float)intensity });
                    break;
                }
            }
        }
        // Each table stays null when no effect of its kind reached the point of adding data.
        return new DispatchPlan(ops, combinedCurves, combinedHuePoints, luts);
    }

    private static int ResolveLutOffset(List<CubeLut> luts, CubeLut cube, ref int totalFloats)
    {
        // Walks the tables already listed, summing their lengths; a match by reference returns its
        // start, and otherwise the cube is appended at the running total. Example: A with 1,000
        // floats and B with 500 give offsets 0 and 1,000, and A again returns 0 without growing
        // the list.
        var offset = 0;
        for (var i = 0; i < luts.Count; i++)
        {
            if (ReferenceEquals(luts[i], cube)) return offset;
            offset += luts[i].Rgb.Length;
        }
        var start = totalFloats;
        luts.Add(cube);
        totalFloats = checked(totalFloats + cube.Rgb.Length);
        return start;
    }

    private static void AppendCurvePoints(List<Float2> target, CurvePoint[] points)
    {
        // Coordinates are narrowed from double to float to match the shader's float2 entries. The
        // shader's lookup scans for the first point at or past x, so it assumes ascending X.
        for (var i = 0; i < points.Length; i++)
            target.Add(new Float2((float)points[i].X, (float)points[i].Y));
    }

    /// <summary>
    /// Two floats, 8 bytes, matching the float2 element stride of the hue-point buffer.
    /// </summary>
    private readonly struct Float2(float x, float y)
    {
        public readonly float X = x;
        public readonly float Y = y;
    }

    // Mirrors the HLSL GpuOp struct (64 bytes / 16 DWORDs, no padding).
    private struct GpuOp
    {
        /// <summary>
        /// Kind selects the shader operation: 1 exposure, 2 contrast, 3 saturation, 4 temperature,
        /// 5 vibrance, 6 highlights/shadows, 7 blacks/whites, 8 wheels, 9 curves, 10 hue curves, 11
        /// cube LUT. Any other value makes the shader skip the entry, and fields a kind does not
        /// use stay zero.
        /// </summary>
        public uint Kind;

        // Kind 9 (color.curves): float offset into the curve-LUT
        // buffer. Kind 10 (color.hueCurves): offset / point count of
        // the hue-vs-hue curve, then U2 (with U3) onward for the
        // hue-vs-sat curve. Kind 11 (color.lut): float offset of the
        // LUT's block + its per-axis dimension. Unused otherwise.
        public uint U0;
        public uint U1;
        public uint U2;

        // Kind 8 (color.wheels): lift R,G,B / gain R,G,B / 1/gamma R,G,B.
        // Kind 11: intensity in F0.
        public float F0;
        /// <summary>
        /// F0 also carries the exposure multiplier, the contrast, saturation and vibrance amounts,
        /// the temperature shift, the highlight lift and the black point. F1 and F2 carry the tint
        /// shifts, the shadow lift and the blacks/whites inverse span.
        /// </summary>
        public float F1;
        public float F2;
        public float F3;
        public float F4;
        public float F5;
        public float F6;
        public float F7;
        public float F8;

        // Kind 10: hue-vs-sat count, then hue-vs-lum (offset,count).
        public uint U3;
        public uint U4;
        public uint U5;
    }

    // Mirrors the HLSL Params cbuffer (16 bytes): width, height,
    // isBgra and the number of entries in the op list.
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct GpuConstants
    {
        /// <summary>
        /// Field order and size must match the cbuffer exactly. OpCount must equal the number of
        /// ops just uploaded.
        /// </summary>
        public uint Width;
        public uint Height;
        public uint IsBgra;
        public uint OpCount;
    }
}
