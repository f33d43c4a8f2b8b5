/*
 * Applies a clip's effect stack to one decoded 8-bit RGBA or BGRA frame and returns a processed
 * copy. ApplyCore checks the frame, copies the source bytes into a pooled or newly allocated
 * output, then walks the enabled effects in stack order. Colour effects are turned into
 * ColorOperation values and collected into a run. The run is written to the pixels before each
 * spatial effect and once more at the end. A run is applied through three per-channel 256-entry
 * tables when every operation is channel-independent; otherwise it is applied pixel by pixel,
 * split across threads for large frames with costly operations. The renderer's only instance state
 * is OutputPool; all the pixel work is static.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Effects;

/// <summary>
/// Applies Dalrenor effect stacks to decoded preview frames on the CPU. This stage is shared by all
/// current and future decode backends because it begins from an ordinary RGBA/BGRA frame.
/// </summary>
/// <remarks>
/// Consecutive colour effects form a fusable run: their per-pixel transfer functions compose into
/// one transform, and the composite is quantized to 8-bit once per switch to a spatial effect
/// rather than once per effect.
/// </remarks>
public sealed class CpuEffectsRenderer : IFrameEffectsRenderer
{
    /// <summary>
    /// Rec. 709 luma weights. Saturation, vibrance and highlights/shadows use them to find a
    /// pixel's brightness, and they sum to 1.0.
    /// </summary>
    private const double RedLuma = 0.2126;
    private const double GreenLuma = 0.7152;
    private const double BlueLuma = 0.0722;

    /// <summary>Optional pool written into by <see cref="ApplyCore"/> instead of allocating a new
    /// output each call.</summary>
    public FrameBufferPool? OutputPool { get; set; }

    /// <inheritdoc />
    public VideoFrame? Apply(VideoFrame source, IReadOnlyList<Effect> effects, int clipRelativeFrame)
        => ApplyCore(source, effects, clipRelativeFrame, OutputPool);

    /// <summary>
    /// Per-call entry point that takes the output pool from the caller instead of
    /// <see cref="OutputPool"/>.
    /// </summary>
    internal VideoFrame? Apply(
        VideoFrame source,
        IReadOnlyList<Effect> effects,
        int clipRelativeFrame,
        FrameBufferPool? outputPool)
        => ApplyCore(source, effects, clipRelativeFrame, outputPool);

    /// <summary>
    /// The checks run before the effect list is looked at, so a malformed frame throws even when
    /// nothing would be applied. When no effect is enabled, the result is the source instance
    /// itself rather than a copy.
    /// </summary>
    private static VideoFrame ApplyCore(
        VideoFrame source,
        IReadOnlyList<Effect> effects,
        int clipRelativeFrame,
        FrameBufferPool? outputPool)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (clipRelativeFrame < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clipRelativeFrame));
        }
        if (source.Width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(source), "Frame width must be positive.");
        }
        if (source.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(source), "Frame height must be positive.");
        }

        // Each pixel takes 4 bytes, so 1920x1080 needs 8,294,400 bytes. The checked multiply
        // throws OverflowException instead of wrapping for huge dimensions.
        int requiredLength = checked(source.Width * source.Height * 4);
        // A longer buffer is accepted. Only the first requiredLength bytes are read, copied and
        // processed.
        if (source.Data.Length < requiredLength)
        {
            throw new ArgumentException("Frame data is smaller than its declared RGBA/BGRA dimensions.", nameof(source));
        }

        // The comparison ignores case and surrounding whitespace, so " BGRA" is accepted. The
        // output keeps the untrimmed source.PixelFormat string.
        string normalizedPixelFormat = source.PixelFormat.Trim();
        bool isRgba = string.Equals(normalizedPixelFormat, "rgba", StringComparison.OrdinalIgnoreCase);
        bool isBgra = string.Equals(normalizedPixelFormat, "bgra", StringComparison.OrdinalIgnoreCase);
        if (!isRgba && !isBgra)
        {
            throw new NotSupportedException($"CPU effects require RGBA or BGRA frames, not '{source.PixelFormat}'.");
        }

        // This covers both a null list and a list whose entries are all disabled.
        if (!HasEnabledEffect(effects))
        {
            return source;
        }

        int width = source.Width;
        int height = source.Height;
        // Only red and blue swap places between the two layouts. Green is always at byte 1 and
        // alpha at byte 3, and the colour path never writes alpha.
        int redIndex = isRgba ? 0 : 2;
        int blueIndex = isRgba ? 2 : 0;

        // If there is no pool, or Rent gives null, a fresh buffer of exactly requiredLength bytes
        // is allocated.
        VideoFrame output = outputPool?.Rent(width, height, source.PixelFormat)
            ?? new VideoFrame(width, height, new byte[requiredLength], source.PixelFormat);
        try
        {
            byte[] pixels = output.Data;
            // Every effect below works in place on this copy, so source.Data is never written.
            Buffer.BlockCopy(source.Data, 0, pixels, 0, requiredLength);
            // Created only when the first colour operation that does real work appears, so stacks
            // with only spatial effects allocate no list.
            List<ColorOperation>? colorRun = null;
            foreach (Effect effect in effects)
            {
                if (!effect.Enabled)
                {
                    continue;
                }

                // A colour effect whose settings are neutral adds nothing and does not flush the
                // run. For example, an exposure of 0 EV between two contrast effects still leaves
                // both contrasts in one run.
                if (IsColorEffectType(effect.Type))
                {
                    if (TryResolveColorOperation(effect, clipRelativeFrame, out ColorOperation op))
                    {
                        colorRun ??= new List<ColorOperation>(effects.Count);
                        colorRun.Add(op);
                    }
                    continue;
                }

                // Pending colour operations must be written to the bytes before a spatial effect
                // reads them; otherwise the stack order would be broken.
                if (colorRun is not null && colorRun.Count > 0)
                {
                    ApplyColorRunInPlace(pixels, requiredLength, redIndex, blueIndex, colorRun);
                    colorRun.Clear();
                }

                // Any other type that is neither a colour type nor listed here does nothing, but
                // it still flushes the pending run above.
                switch (effect.Type)
                {
                    case "blur.gaussian":
                        CpuSpatialEffects.GaussianBlur(pixels, width, height, redIndex, blueIndex,
                            ResolveParameter(effect, "radius", clipRelativeFrame));
                        break;
                    case "blur.sharpen":
                        CpuSpatialEffects.Sharpen(pixels, width, height, redIndex, blueIndex,
                            ResolveParameter(effect, "amount", clipRelativeFrame));
                        break;
                    case "blur.noiseReduction":
                        CpuSpatialEffects.NoiseReduction(pixels, width, height, redIndex, blueIndex,
                            ResolveParameter(effect, "amount", clipRelativeFrame));
                        break;
                    case "blur.motion":
                        CpuSpatialEffects.MotionBlur(pixels, width, height, redIndex, blueIndex,
                            ResolveParameter(effect, "radius", clipRelativeFrame),
                            ResolveParameter(effect, "angle", clipRelativeFrame));
                        break;
                    case "stylize.grain":
                        CpuSpatialEffects.Grain(pixels, width, height, redIndex, blueIndex,
                            ResolveParameter(effect, "amount", clipRelativeFrame),
                            ResolveParameter(effect, "size", clipRelativeFrame),
                            clipRelativeFrame);
                        break;
                    case "stylize.vignette":
                        CpuSpatialEffects.Vignette(pixels, width, height, redIndex, blueIndex,
                            ResolveParameter(effect, "amount", clipRelativeFrame),
                            ResolveParameter(effect, "midpoint", clipRelativeFrame),
                            ResolveParameter(effect, "roundness", clipRelativeFrame),
                            ResolveParameter(effect, "feather", clipRelativeFrame));
                        break;
                    case "stylize.glow":
                        CpuSpatialEffects.Glow(pixels, width, height, redIndex, blueIndex,
                            ResolveParameter(effect, "intensity", clipRelativeFrame),
                            ResolveParameter(effect, "radius", clipRelativeFrame),
                            ResolveParameter(effect, "threshold", clipRelativeFrame),
                            ResolveParameter(effect, "warmth", clipRelativeFrame));
                        break;
                    case "detail.clarity":
                        CpuSpatialEffects.Clarity(pixels, width, height, redIndex, blueIndex,
                            ResolveParameter(effect, "clarity", clipRelativeFrame),
                            ResolveParameter(effect, "dehaze", clipRelativeFrame));
                        break;
                    case "key.chroma":
                        CpuSpatialEffects.ChromaKey(pixels, width, height, redIndex, blueIndex,
                            ResolveParameter(effect, "keyHue", clipRelativeFrame),
                            ResolveParameter(effect, "tolerance", clipRelativeFrame),
                            ResolveParameter(effect, "softness", clipRelativeFrame),
                            ResolveParameter(effect, "spill", clipRelativeFrame));
                        break;
                }
            }

            // A colour run that closes the stack has no spatial effect after it to trigger a
            // flush, so it is written here.
            if (colorRun is not null && colorRun.Count > 0)
            {
                ApplyColorRunInPlace(pixels, requiredLength, redIndex, blueIndex, colorRun);
            }
            return output;
        }
        catch
        {
            // The output is disposed and the exception rethrown, so a half-processed frame is
            // never returned.
            output.Dispose();
            throw;
        }
    }

    /// <summary>
    /// True when at least one clip effect is enabled, i.e. the per-clip chain has real work.
    /// </summary>
    public static bool HasEnabledEffect([NotNullWhen(true)] IReadOnlyList<Effect>? effects)
    {
        // A null list counts as no work; NotNullWhen(true) lets callers use the list without a
        // null check after a true result.
        if (effects is null)
        {
            return false;
        }
        for (int i = 0; i < effects.Count; i++)
        {
            if (effects[i].Enabled)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A type listed here is sent to TryResolveColorOperation and never reaches the spatial switch.
    /// A colour type added here also needs a case there, or it falls through to the default and is
    /// dropped.
    /// </summary>
    internal static bool IsColorEffectType(string type) => type switch
    {
        "color.exposure" or
        "color.contrast" or
        "color.vibrance" or
        "color.saturation" or
        "color.temperature" or
        "color.highlightsShadows" or
        "color.blacksWhites" or
        "color.curves" or
        "color.wheels" or
        "color.hueCurves" or
        "color.lut" => true,
        _ => false,
    };

    /// <summary>
    /// Applies the collected operations to every pixel of the buffer in their stack order, choosing
    /// between a table lookup, a single-threaded loop and a chunked parallel loop.
    /// </summary>
    private static void ApplyColorRunInPlace(byte[] output, int requiredLength, int redIndex, int blueIndex, List<ColorOperation> ops)
    {
        if (ops.Count == 0)
        {
            return;
        }

        // The kinds in AllChannelIndependent are treated as mapping each channel from that channel
        // alone. For them a 256-entry table per channel reproduces ApplyOpsToPixel for every
        // possible byte, at the cost of 256 evaluations instead of one per pixel.
        if (AllChannelIndependent(ops))
        {
            Span<byte> redLut = stackalloc byte[256];
            Span<byte> greenLut = stackalloc byte[256];
            Span<byte> blueLut = stackalloc byte[256];
            // Each byte value is passed in as a grey pixel. Because the channels are independent,
            // the red result depends only on the red input. With a single exposure of +1 EV, entry
            // 128 becomes 176.
            for (int i = 0; i < 256; i++)
            {
                double value = i / 255.0;
                double red = value;
                double green = value;
                double blue = value;
                ApplyOpsToPixel(ref red, ref green, ref blue, ops);
                redLut[i] = ToByte(red);
                greenLut[i] = ToByte(green);
                blueLut[i] = ToByte(blue);
            }
            // Bytes at offset + 3, the alpha channel, are never touched.
            for (int offset = 0; offset < requiredLength; offset += 4)
            {
                output[offset + redIndex] = redLut[output[offset + redIndex]];
                output[offset + 1] = greenLut[output[offset + 1]];
                output[offset + blueIndex] = blueLut[output[offset + blueIndex]];
            }
            return;
        }

        // A chunk is 16,384 pixels, which is 65,536 bytes. A frame below 65,536 pixels, for
        // example 256x256, stays on one thread.
        const int ChunkPixels = 16384;
        int pixelCount = requiredLength / 4;
        // Splitting into tasks is only worth it for large frames, more than one core, and
        // operations that cost enough per pixel.
        if (pixelCount < 65536 || Environment.ProcessorCount <= 1 || !HasComputeHeavyOp(ops))
        {
            ApplyColorRange(output, 0, requiredLength, redIndex, blueIndex, ops);
            return;
        }

        // This is a ceiling division. A 1920x1080 frame has 2,073,600 pixels, which gives 127
        // chunks, and Math.Min trims the last one. The chunks cover separate byte ranges, so no
        // two tasks write the same bytes, while ops is only read.
        int chunkCount = (pixelCount + ChunkPixels - 1) / ChunkPixels;
        Parallel.For(0, chunkCount, chunk =>
        {
            int start = chunk * ChunkPixels * 4;
            int end = Math.Min(requiredLength, start + ChunkPixels * 4);
            ApplyColorRange(output, start, end, redIndex, blueIndex, ops);
        });
    }

    /// <summary>
    /// Handles the half-open byte range [startOffset, endOffset), which must start on a pixel
    /// boundary. It converts each channel to 0..1, runs the operations, and rounds the result back
    /// to a byte.
    /// </summary>
    private static void ApplyColorRange(byte[] output, int startOffset, int endOffset, int redIndex, int blueIndex, List<ColorOperation> ops)
    {
        for (int offset = startOffset; offset < endOffset; offset += 4)
        {
            double red = output[offset + redIndex] / 255.0;
            double green = output[offset + 1] / 255.0;
            double blue = output[offset + blueIndex] / 255.0;
            ApplyOpsToPixel(ref red, ref green, ref blue, ops);
            output[offset + redIndex] = ToByte(red);
            output[offset + 1] = ToByte(green);
            output[offset + blueIndex] = ToByte(blue);
        }
    }

    /// <summary>
    /// Returns false as soon as any operation of another kind appears, such as saturation,
    /// vibrance, highlights/shadows, hue curves or a cube LUT. Those mix channels, so the
    /// lookup-table path cannot be used.
    /// </summary>
    private static bool AllChannelIndependent(List<ColorOperation> ops)
    {
        for (int i = 0; i < ops.Count; i++)
        {
            switch (ops[i].Kind)
            {
                case ColorOperationKind.Exposure:
                case ColorOperationKind.Contrast:
                case ColorOperationKind.Temperature:
                case ColorOperationKind.BlacksWhites:
                case ColorOperationKind.MasterCurve:
                case ColorOperationKind.Wheels:
                    continue;
                default:
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// This is only reached when the run is not fully channel-independent. Exposure or wheels
    /// therefore count as heavy here only next to a mixing operation. A run of three or more cheap
    /// operations is treated as heavy too.
    /// </summary>
    private static bool HasComputeHeavyOp(List<ColorOperation> ops)
    {
        for (int i = 0; i < ops.Count; i++)
        {
            if (ops[i].Kind is ColorOperationKind.Exposure
                or ColorOperationKind.Wheels
                or ColorOperationKind.HueCurves
                or ColorOperationKind.Lut)
            {
                return true;
            }
        }
        // For example, contrast plus saturation stays single-threaded, while contrast, saturation
        // and vibrance together may go parallel.
        return ops.Count >= 3;
    }

    /// <summary>
    /// Runs the operations in list order, which is stack order. Order changes the result: contrast
    /// 2 followed by exposure +1 EV differs from the reverse, because each step clamps to 0..1.
    /// </summary>
    private static void ApplyOpsToPixel(ref double red, ref double green, ref double blue, List<ColorOperation> ops)
    {
        for (int i = 0; i < ops.Count; i++)
        {
            ColorOperation op = ops[i];
            switch (op.Kind)
            {
                case ColorOperationKind.Exposure:
                    ApplyExposureMultiplier(ref red, ref green, ref blue, op.Value);
                    break;
                case ColorOperationKind.Contrast:
                    ApplyContrast(ref red, ref green, ref blue, op.Value);
                    break;
                case ColorOperationKind.Saturation:
                    ApplySaturation(ref red, ref green, ref blue, op.Value);
                    break;
                case ColorOperationKind.Temperature:
                    ApplyTemperature(ref red, ref green, ref blue, op.Value, op.Value2);
                    break;
                case ColorOperationKind.Vibrance:
                    ApplyVibrance(ref red, ref green, ref blue, op.Value);
                    break;
                case ColorOperationKind.HighlightsShadows:
                    ApplyHighlightsShadows(ref red, ref green, ref blue, op.Value, op.Value2);
                    break;
                case ColorOperationKind.BlacksWhites:
                    ApplyBlacksWhites(ref red, ref green, ref blue, op.Value, op.Value2);
                    break;
                case ColorOperationKind.MasterCurve:
                    // A missing or empty curve table leaves the pixel unchanged.
                    if (op.CurveLut is { Length: > 0 } curveLut)
                    {
                        ApplyMasterCurveLut(ref red, ref green, ref blue, curveLut);
                    }
                    break;
                case ColorOperationKind.Wheels:
                    // The pattern copies the nullable struct into a local, and the local is what
                    // gets passed by ref. Nothing written through the ref reaches the stored
                    // operation.
                    if (op.Wheels is { } wheels)
                    {
                        ColorWheelsMath.Apply(ref red, ref green, ref blue, ref wheels);
                    }
                    break;
                case ColorOperationKind.HueCurves:
                    // A null hue-curve or cube-LUT reference skips the step without error.
                    op.HueCurves?.Apply(ref red, ref green, ref blue);
                    break;
                case ColorOperationKind.Lut:
                    op.CubeLut?.Apply(ref red, ref green, ref blue, op.Value);
                    break;
            }
        }
    }

    /// <summary>
    /// Turns one colour effect into a ColorOperation at the given frame. It returns false when the
    /// settings would leave every pixel unchanged, so identity steps never join a run or add to the
    /// heavy-operation count.
    /// </summary>
    private static bool TryResolveColorOperation(Effect effect, int clipRelativeFrame, out ColorOperation op)
    {
        op = default;
        switch (effect.Type)
        {
            case "color.exposure":
            {
                double ev = ResolveParameter(effect, "ev", clipRelativeFrame);
                if (Math.Abs(ev) < 1e-9)
                {
                    return false;
                }
                // The EV value is turned into a linear-light multiplier once per frame, so -1 EV
                // becomes 0.5 and +2 EV becomes 4.
                op = new ColorOperation(ColorOperationKind.Exposure, Math.Pow(2.0, ev));
                return true;
            }
            case "color.contrast":
            {
                double amount = ResolveParameter(effect, "amount", clipRelativeFrame);
                if (Math.Abs(amount - 1.0) < 1e-9)
                {
                    return false;
                }
                op = new ColorOperation(ColorOperationKind.Contrast, amount);
                return true;
            }
            case "color.saturation":
            {
                double amount = ResolveParameter(effect, "amount", clipRelativeFrame);
                if (Math.Abs(amount - 1.0) < 1e-9)
                {
                    return false;
                }
                op = new ColorOperation(ColorOperationKind.Saturation, amount);
                return true;
            }
            case "color.temperature":
            {
                double temperature = ResolveParameter(effect, "temperature", clipRelativeFrame);
                double tint = ResolveParameter(effect, "tint", clipRelativeFrame);
                // The neutral point is 6500 with zero tint. Either value moving away from it is
                // enough to keep the operation.
                if (Math.Abs(temperature - 6500.0) < 1e-9 && Math.Abs(tint) < 1e-9)
                {
                    return false;
                }
                op = new ColorOperation(ColorOperationKind.Temperature, temperature, tint);
                return true;
            }
            case "color.vibrance":
            {
                double amount = ResolveParameter(effect, "amount", clipRelativeFrame);
                if (Math.Abs(amount) < 1e-9)
                {
                    return false;
                }
                op = new ColorOperation(ColorOperationKind.Vibrance, amount);
                return true;
            }
            case "color.highlightsShadows":
            {
                double highlights = ResolveParameter(effect, "highlights", clipRelativeFrame);
                double shadows = ResolveParameter(effect, "shadows", clipRelativeFrame);
                if (Math.Abs(highlights) < 1e-9 && Math.Abs(shadows) < 1e-9)
                {
                    return false;
                }
                op = new ColorOperation(ColorOperationKind.HighlightsShadows, highlights, shadows);
                return true;
            }
            case "color.blacksWhites":
            {
                double blacks = ResolveParameter(effect, "blacks", clipRelativeFrame);
                double whites = ResolveParameter(effect, "whites", clipRelativeFrame);
                if (Math.Abs(blacks) < 1e-9 && Math.Abs(whites) < 1e-9)
                {
                    return false;
                }
                // This uses the same black and white points as ApplyBlacksWhites. When they meet,
                // the remap range would be about zero, so the effect is skipped rather than
                // dividing by almost nothing.
                double blackPoint = blacks * 0.15;
                if (Math.Abs(1.0 - whites * 0.15 - blackPoint) < 0.0001)
                {
                    return false;
                }
                op = new ColorOperation(ColorOperationKind.BlacksWhites, blacks, whites);
                return true;
            }
            case "color.curves":
            {
                // The curve comes from a string parameter resolved through GradeCurveLutCache and
                // not from ResolveParameter. A missing, empty or uncacheable string means the
                // effect adds no operation.
                if (effect.Params is not null &&
                    effect.Params.TryGetValue("curve", out EffectParam curveParam) &&
                    curveParam.String is { Length: > 0 } curve &&
                    GradeCurveLutCache.Get(curve) is { } curveLut)
                {
                    op = new ColorOperation(ColorOperationKind.MasterCurve, 0.0, 0.0, curveLut);
                    return true;
                }
                return false;
            }
            case "color.wheels":
            {
                double liftX = ResolveParameter(effect, "lift_x", clipRelativeFrame);
                double liftY = ResolveParameter(effect, "lift_y", clipRelativeFrame);
                double liftM = ResolveParameter(effect, "lift_m", clipRelativeFrame);
                double gammaX = ResolveParameter(effect, "gamma_x", clipRelativeFrame);
                double gammaY = ResolveParameter(effect, "gamma_y", clipRelativeFrame);
                double gammaM = ResolveParameter(effect, "gamma_m", clipRelativeFrame);
                double gainX = ResolveParameter(effect, "gain_x", clipRelativeFrame);
                double gainY = ResolveParameter(effect, "gain_y", clipRelativeFrame);
                double gainM = ResolveParameter(effect, "gain_m", clipRelativeFrame);
                // Wheel settings judged neutral add nothing. Otherwise the coefficients are
                // computed once per frame here, not once per pixel.
                if (ColorWheelsMath.IsNeutral(liftX, liftY, liftM, gammaX, gammaY, gammaM, gainX, gainY, gainM))
                {
                    return false;
                }
                ColorWheelsMath.Coefficients coefficients =
                    ColorWheelsMath.FromParams(liftX, liftY, liftM, gammaX, gammaY, gammaM, gainX, gainY, gainM);
                op = new ColorOperation(ColorOperationKind.Wheels, 0.0, 0.0, null, coefficients);
                return true;
            }
            case "color.hueCurves":
            {
                // Like color.curves, the hue curves come from a string parameter through
                // HueCurvesCache, and a missing or uncacheable string drops the effect.
                if (effect.Params is not null &&
                    effect.Params.TryGetValue("curves", out EffectParam curvesParam) &&
                    curvesParam.String is { Length: > 0 } curves &&
                    HueCurvesCache.Get(curves) is { } hueCurves)
                {
                    op = new ColorOperation(ColorOperationKind.HueCurves, 0.0, 0.0, null, null, hueCurves);
                    return true;
                }
                return false;
            }
            case "color.lut":
            {
                // The path string selects a cube table through CubeLutCache. The effect is only
                // used when that lookup succeeds and the resolved intensity is above zero.
                if (effect.Params is not null &&
                    effect.Params.TryGetValue("path", out EffectParam pathParam) &&
                    pathParam.String is { Length: > 0 } path &&
                    CubeLutCache.Get(path) is { } cubeLut)
                {
                    double intensity = ResolveParameter(effect, "intensity", clipRelativeFrame);
                    if (intensity > 0.0)
                    {
                        op = new ColorOperation(ColorOperationKind.Lut, intensity, 0.0, null, null, null, cubeLut);
                        return true;
                    }
                }
                return false;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Samples each channel curve at the 256 values i/255 into one 768-float table, laid out as red
    /// at 0..255, green at 256..511 and blue at 512..767. An identity curve gives null.
    /// </summary>
    internal static float[]? BakeMasterCurveLut(GradeCurve grade)
    {
        if (grade.IsIdentity)
        {
            return null;
        }
        float[] lut = new float[768];
        for (int i = 0; i < 256; i++)
        {
            double value = i / 255.0;
            lut[i] = (float)grade.MapChannel(value, grade.Red);
            lut[256 + i] = (float)grade.MapChannel(value, grade.Green);
            lut[512 + i] = (float)grade.MapChannel(value, grade.Blue);
        }
        return lut;
    }

    /// <summary>
    /// A table with at least 768 entries is read as three per-channel planes. A shorter table is
    /// one curve, spread over its whole length and shared by all three channels.
    /// </summary>
    private static void ApplyMasterCurveLut(ref double red, ref double green, ref double blue, float[] lut)
    {
        if (lut.Length >= 768)
        {
            red = SampleLutChannel(lut, 0, red);
            green = SampleLutChannel(lut, 1, green);
            blue = SampleLutChannel(lut, 2, blue);
        }
        else
        {
            red = SampleLut(lut, red);
            green = SampleLut(lut, green);
            blue = SampleLut(lut, blue);
        }
    }

    /// <summary>
    /// Interpolates linearly within the 256-entry plane for the channel. For 0.5, scaled is 127.5,
    /// so entries 127 and 128 are averaged. At 1.0, lower is 255 and the last entry is returned
    /// directly, so the read never spills into the next plane.
    /// </summary>
    private static double SampleLutChannel(float[] lut, int channel, double value)
    {
        value = Clamp01(value);
        int baseIndex = channel * 256;
        double scaled = value * 255.0;
        int lower = (int)scaled;
        if (lower >= 255)
        {
            return lut[baseIndex + 255];
        }
        double frac = scaled - lower;
        return lut[baseIndex + lower] * (1.0 - frac) + lut[baseIndex + lower + 1] * frac;
    }

    /// <summary>
    /// The input range 0..1 is spread over all entries. A one-entry table always returns that
    /// entry. An empty table is never passed, because the caller requires a length above zero.
    /// </summary>
    private static double SampleLut(float[] lut, double value)
    {
        value = Clamp01(value);
        double scaled = value * (lut.Length - 1);
        int lower = (int)scaled;
        if (lower >= lut.Length - 1)
        {
            return lut[^1];
        }
        double frac = scaled - lower;
        return lut[lower] * (1.0 - frac) + lut[lower + 1] * frac;
    }

    /// <summary>
    /// Looks up the registry descriptor on every call. It throws InvalidOperationException when the
    /// type has no descriptor or the key is not declared, even if the effect itself carries a
    /// value. A stored parameter is resolved at the frame, with the spec default as fallback, and
    /// then clamped to the spec's Min..Max.
    /// </summary>
    internal static double ResolveParameter(Effect effect, string key, int clipRelativeFrame)
    {
        EffectParamSpec spec = (EffectRegistry.GetDescriptor(effect.Type)
                ?? throw new InvalidOperationException("Missing effect descriptor for '" + effect.Type + "'."))
            .Params.Find(candidate => candidate.Key == key)
            ?? throw new InvalidOperationException($"Missing parameter '{key}' for effect '{effect.Type}'.");
        double value = effect.Params is not null && effect.Params.TryGetValue(key, out EffectParam param)
            ? param.Resolved(clipRelativeFrame, spec.DefaultValue)
            : spec.DefaultValue;
        return Math.Clamp(value, spec.Min, spec.Max);
    }

    /// <summary>
    /// Exposure is applied in linear light. Each channel is converted from sRGB, scaled, converted
    /// back and clamped. With a multiplier of 2, a channel of 128/255 comes out at about 0.688.
    /// </summary>
    private static void ApplyExposureMultiplier(ref double red, ref double green, ref double blue, double multiplier)
    {
        red = Clamp01(LinearToSrgb(SrgbToLinear(red) * multiplier));
        green = Clamp01(LinearToSrgb(SrgbToLinear(green) * multiplier));
        blue = Clamp01(LinearToSrgb(SrgbToLinear(blue) * multiplier));
    }

    /// <summary>
    /// The pivot is mid-grey. With amount 2, the value 0.75 becomes 1.0, 0.25 becomes 0.0, and 0.5
    /// stays at 0.5.
    /// </summary>
    private static void ApplyContrast(ref double red, ref double green, ref double blue, double amount)
    {
        red = Clamp01((red - 0.5) * amount + 0.5);
        green = Clamp01((green - 0.5) * amount + 0.5);
        blue = Clamp01((blue - 0.5) * amount + 0.5);
    }

    /// <summary>
    /// Moves each channel toward or away from the pixel's luma. Amount 0 gives grey at luma, 1
    /// leaves the pixel unchanged, and values above 1 push the channels apart.
    /// </summary>
    private static void ApplySaturation(ref double red, ref double green, ref double blue, double amount)
    {
        double luma = red * RedLuma + green * GreenLuma + blue * BlueLuma;
        red = Clamp01(luma + (red - luma) * amount);
        green = Clamp01(luma + (green - luma) * amount);
        blue = Clamp01(luma + (blue - luma) * amount);
    }

    /// <summary>
    /// 6500 is passed as the reference temperature, the same neutral value TryResolveColorOperation
    /// checks against.
    /// </summary>
    private static void ApplyTemperature(ref double red, ref double green, ref double blue, double temperature, double tint) =>
        ColorTemperature.ApplyRgb(ref red, ref green, ref blue, temperature, tint, 6500.0);

    /// <summary>
    /// Saturation here is (max - min) / max, so pixels that are already saturated get less boost.
    /// With amount 0.5, a grey pixel gets factor 1.5 and one at saturation 0.8 gets 1.1. Near-black
    /// pixels count as saturation 0, which avoids dividing by about zero.
    /// </summary>
    private static void ApplyVibrance(ref double red, ref double green, ref double blue, double amount)
    {
        double max = Math.Max(red, Math.Max(green, blue));
        double min = Math.Min(red, Math.Min(green, blue));
        double saturation = max <= 1e-6 ? 0.0 : (max - min) / max;
        double factor = 1.0 + amount * (1.0 - saturation);
        ApplySaturation(ref red, ref green, ref blue, factor);
    }

    /// <summary>
    /// The same delta is added to all three channels. At luma 0 the full shadows value times 0.25
    /// applies. At luma 0.5 both weights are 0, and at luma 1 the full highlights value times 0.25
    /// applies.
    /// </summary>
    private static void ApplyHighlightsShadows(ref double red, ref double green, ref double blue, double highlights, double shadows)
    {
        double luma = red * RedLuma + green * GreenLuma + blue * BlueLuma;
        double shadowWeight = 1.0 - Smoothstep(0.0, 0.5, luma);
        double highlightWeight = Smoothstep(0.5, 1.0, luma);
        double delta = shadows * 0.25 * shadowWeight + highlights * 0.25 * highlightWeight;
        red = Clamp01(red + delta);
        green = Clamp01(green + delta);
        blue = Clamp01(blue + delta);
    }

    /// <summary>
    /// Maps the black point to 0 and the white point to 1, and clamps. With blacks 0.2 and whites
    /// 0, the black point is 0.03 and the white point is 1, so 0.03 becomes 0 and 0.515 becomes
    /// 0.5.
    /// </summary>
    private static void ApplyBlacksWhites(ref double red, ref double green, ref double blue, double blacks, double whites)
    {
        double blackPoint = blacks * 0.15;
        double whitePoint = 1.0 - whites * 0.15;
        if (Math.Abs(whitePoint - blackPoint) < 0.0001)
        {
            return;
        }
        double range = whitePoint - blackPoint;
        red = Clamp01((red - blackPoint) / range);
        green = Clamp01((green - blackPoint) / range);
        blue = Clamp01((blue - blackPoint) / range);
    }

    /// <summary>
    /// This is the cubic Hermite ease between the two edges. Equal edges would divide by zero, but
    /// every call here passes distinct edges.
    /// </summary>
    private static double Smoothstep(double edge0, double edge1, double x)
    {
        double t = Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3.0 - 2.0 * t);
    }

    /// <summary>
    /// This is the standard sRGB decoding curve. The input is clamped first. LinearToSrgb does not
    /// clamp, so its callers clamp the result.
    /// </summary>
    private static double SrgbToLinear(double value)
    {
        value = Clamp01(value);
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    private static double LinearToSrgb(double value) =>
        value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1.0 / 2.4) - 0.055;

    /// <summary>
    /// Rounds half away from zero, so 0.5 becomes 127.5 and then 128. Values outside 0..1 are
    /// clamped before scaling.
    /// </summary>
    private static byte ToByte(double value) =>
        (byte)Math.Clamp((int)Math.Round(Clamp01(value) * 255.0, MidpointRounding.AwayFromZero), 0, 255);

    private static double Clamp01(double value) => Math.Clamp(value, 0.0, 1.0);

    /// <summary>
    /// Value depends on Kind. It holds the exposure multiplier; the contrast, saturation or
    /// vibrance amount; the temperature; the highlights or blacks amount; or the LUT intensity.
    /// Value2 holds the tint, shadows or whites. Only the reference field matching Kind is set.
    /// </summary>
    private readonly record struct ColorOperation(
        ColorOperationKind Kind,
        double Value,
        double Value2 = 0.0,
        float[]? CurveLut = null,
        ColorWheelsMath.Coefficients? Wheels = null,
        PreparedHueCurves? HueCurves = null,
        CubeLut? CubeLut = null);

    /// <summary>
    /// Kind decides both whether a run can use the per-channel table path and whether it counts as
    /// heavy enough to run in parallel.
    /// </summary>
    private enum ColorOperationKind
    {
        Exposure = 0,
        Contrast = 1,
        Saturation = 2,
        Temperature = 3,
        Vibrance = 4,
        HighlightsShadows = 5,
        BlacksWhites = 6,
        MasterCurve = 7,
        Wheels = 8,
        HueCurves = 9,
        Lut = 10,
    }
}
