/*
 * Measures an 8-bit RGBA or BGRA frame by sampling it on a fixed square grid, and returns tone,
 * colour-cast, saturation and hue figures as a ColorScopeReport. Measure first checks the frame.
 * It then makes one pass over the grid, adding up sums, per-zone channel totals, clip counts and
 * two histograms, and keeps each sample's luma and channels in arrays. After the pass it sorts
 * those arrays to read percentiles through Percentile, normalises the histograms and divides the
 * sums by the sample count. Channel values are scaled to 0..1.
 */
using System;
using System.Numerics;

namespace Dalrenor.Media;

/// <summary>
/// Both histograms are fractions: the luma bins add up to 1. The hue bins also add up to 1, except
/// when no sample passed the saturation threshold, in which case they stay all zero.
/// </summary>
public sealed record ColorScopeReport
{
    public required float LumaMean { get; init; }
    public required float LumaBlack { get; init; }
    public required float LumaWhite { get; init; }
    public required float ClipLow { get; init; }
    public required float ClipHigh { get; init; }
    public required float[] LumaHistogram { get; init; }
    public required RgbTriple MeanRgb { get; init; }
    public required RgbTriple BlackRgb { get; init; }
    public required RgbTriple WhiteRgb { get; init; }
    public required RgbTriple ShadowRgb { get; init; }
    public required RgbTriple MidRgb { get; init; }
    public required RgbTriple HighRgb { get; init; }
    public required float SaturationMean { get; init; }
    /// <summary>
    /// Red minus blue mean, so it lies in -1..1 and is positive for a warm cast.
    /// </summary>
    public required float WarmCoolBias { get; init; }
    public required float GreenMagentaBias { get; init; }
    public required float[] HueHistogram { get; init; }
    public required float ColorfulPct { get; init; }
}

public static class ColorScopes
{
    public const int LumaHistogramBins = 16;

    public const int HueHistogramBins = 12;

    /// <summary>
    /// The default gridEdge of 256 always takes 65,536 samples, whatever the frame size, so results
    /// from frames of different resolutions can be compared.
    /// </summary>
    public static ColorScopeReport Measure(VideoFrame frame, int gridEdge = 256)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (gridEdge <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(gridEdge));
        }

        if (frame.Width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frame), "Frame width must be positive.");
        }

        if (frame.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frame), "Frame height must be positive.");
        }

        // The multiplication is checked, so a size too large for an int throws instead of wrapping
        // to a small number that could pass the length test. For example, a 1920x1080 frame needs
        // 8,294,400 bytes.
        int checked_bytes = checked(frame.Width * frame.Height * 4);
        if (frame.Data.Length < checked_bytes)
        {
            throw new ArgumentException("Frame data is smaller than its declared RGBA/BGRA dimensions.", nameof(frame));
        }

        string pixel_format = frame.PixelFormat.Trim();
        bool rgba = string.Equals(pixel_format, "rgba", StringComparison.OrdinalIgnoreCase);
        bool bgra = string.Equals(pixel_format, "bgra", StringComparison.OrdinalIgnoreCase);
        if (!rgba && !bgra)
        {
            throw new NotSupportedException("Color scopes require RGBA or BGRA frames, not '" + frame.PixelFormat + "'.");
        }

        // Red and blue swap byte positions between the two layouts. Green stays at offset 1, and
        // the alpha byte at offset 3 is never read.
        int red = rgba ? 0 : 2;
        int blue = rgba ? 2 : 0;
        int edge = gridEdge;
        int n = edge * edge;
        byte[] data = frame.Data;
        int w = frame.Width;
        int h = frame.Height;

        // Gather (nearest-neighbour) all figures in one pass over a regular
        // grid, so every figure is independent of the frame resolution.
        float[] lumArr = new float[n];
        float[] redArr = new float[n];
        float[] grnArr = new float[n];
        float[] bluArr = new float[n];
        float lumSum = 0f, rSum = 0f, gSum = 0f, bSum = 0f;
        float satSum = 0f;
        float shadowR = 0f, shadowG = 0f, shadowB = 0f, midR = 0f, midG = 0f, midB = 0f, highR = 0f, highG = 0f, highB = 0f;
        int shadowCount = 0, midCount = 0, highCount = 0;
        int clipLow = 0, clipHigh = 0;
        // 16 equal luma bins; hue histogram weights DESATURATED pixels less so
        // it reports colour VARIETY rather than residual compression tint.
        float[] lum_histogram = new float[LumaHistogramBins];
        float[] hue_histogram = new float[HueHistogramBins];
        float hue_weight_total = 0f;
        int colorful_count = 0;

        int idx = 0;
        for (int gy = 0; gy < edge; gy++)
        {
            // Each grid cell samples the source pixel under its centre. For example, with h=1080
            // and edge=256, gy=0 maps to row 2 and gy=255 maps to row 1077. Math.Min keeps any
            // rounding from reaching row h.
            int rowBase = Math.Min(h - 1, (int)(((gy + 0.5) * h) / edge)) * w;
            for (int gx = 0; gx < edge; gx++)
            {
                int sx = Math.Min(w - 1, (int)(((gx + 0.5) * w) / edge));
                int off = (rowBase + sx) * 4;
                float rr = data[off + red] / 255f, gg = data[off + 1] / 255f, bb = data[off + blue] / 255f;
                // Rec. 709 luma weights applied straight to the stored byte values; they add up to
                // 1, so white gives luma 1.
                float ly = (0.2126f * rr) + (0.7152f * gg) + (0.0722f * bb);
                lumArr[idx] = ly; redArr[idx] = rr; grnArr[idx] = gg; bluArr[idx] = bb;
                float mx = Math.Max(rr, Math.Max(gg, bb)), mn = Math.Min(rr, Math.Min(gg, bb));
                // HSV-style saturation; pure black would divide by zero, so it counts as 0.
                float sat = mx > 0f ? (mx - mn) / mx : 0f;
                satSum += sat;
                if (sat > 0.15f)
                {
                    colorful_count++;
                    float chroma_band = mx - mn;
                    float hue = 0f;
                    if (chroma_band > 1e-6f)
                    {
                        // Hue is found by sector: the largest channel picks a base of 0, 2 or 4
                        // sixths. For example, (1, 0, 0.5) gives -0.5, then -0.083 after dividing
                        // by 6, then 0.917 after wrapping, which lands in bin 11.
                        if (mx == rr)
                        {
                            hue = (gg - bb) / chroma_band;
                        }
                        else if (mx == gg)
                        {
                            hue = 2f + ((bb - rr) / chroma_band);
                        }
                        else
                        {
                            hue = 4f + ((rr - gg) / chroma_band);
                        }

                        hue /= 6f;
                        if (hue < 0f)
                        {
                            hue += 1f;
                        }
                    }

                    // Each sample adds its saturation rather than 1, so a sample at 0.9 counts
                    // four and a half times as much as one at 0.2.
                    hue_histogram[Math.Min(HueHistogramBins - 1, (int)(hue * 12f))] += sat;
                    hue_weight_total += sat;
                }
                lumSum += ly; rSum += rr; gSum += gg; bSum += bb;
                // Luma thirds; a value of exactly 1/3 or 2/3 goes to the mid zone.
                if (ly < 1f / 3f) { shadowR += rr; shadowG += gg; shadowB += bb; shadowCount++; }
                else if (ly > 2f / 3f) { highR += rr; highG += gg; highB += bb; highCount++; }
                else { midR += rr; midG += gg; midB += bb; midCount++; }
                // Clip counts are kept apart from the zones, so a clipped sample is also counted
                // in the shadow or highlight zone.
                if (ly < 0.02f) clipLow++;
                if (ly > 0.98f) clipHigh++;
                // Luma of 1.0 gives 16, which Math.Min folds into the top bin.
                lum_histogram[Math.Min(LumaHistogramBins - 1, (int)(ly * 16f))]++;
                idx++;
            }
        }

        // Each channel is sorted on its own, so the three values of BlackRgb or WhiteRgb may come
        // from different samples.
        Array.Sort(lumArr); Array.Sort(redArr); Array.Sort(grnArr); Array.Sort(bluArr);
        float count = n;
        // Black and white anchors are the 2nd and 98th percentiles rather than
        // the absolute extremes, so a few stray pixels do not decide them.
        float lumaBlack = Percentile(lumArr, 0.02f);
        float lumaWhite = Percentile(lumArr, 0.98f);
        float blackR = Percentile(redArr, 0.02f), blackG = Percentile(grnArr, 0.02f), blackB = Percentile(bluArr, 0.02f);
        float whiteR = Percentile(redArr, 0.98f), whiteG = Percentile(grnArr, 0.98f), whiteB = Percentile(bluArr, 0.98f);
        // Turns bin counts into the share of samples in each bin.
        for (int bin = 0; bin < lum_histogram.Length; bin++)
        {
            lum_histogram[bin] /= count;
        }

        // With no colourful samples, the total is zero, so the bins stay zero instead of becoming
        // NaN.
        if (hue_weight_total > 0f)
        {
            for (int bin = 0; bin < hue_histogram.Length; bin++)
            {
                hue_histogram[bin] /= hue_weight_total;
            }
        }
        // For example, means of (0.6, 0.5, 0.4) give a warm-cool bias of 0.2 and a green-magenta
        // bias of 0.5 - 0.5 = 0.
        float meanR = rSum / count, meanG = gSum / count, meanB = bSum / count;
        return new ColorScopeReport
        {
            LumaMean = lumSum / count,
            LumaBlack = lumaBlack,
            LumaWhite = lumaWhite,
            ClipLow = clipLow / count,
            ClipHigh = clipHigh / count,
            LumaHistogram = lum_histogram,
            MeanRgb = new RgbTriple(meanR, meanG, meanB),
            BlackRgb = new RgbTriple(blackR, blackG, blackB),
            WhiteRgb = new RgbTriple(whiteR, whiteG, whiteB),
            ShadowRgb = Zone(shadowR, shadowG, shadowB, shadowCount),
            MidRgb = Zone(midR, midG, midB, midCount),
            HighRgb = Zone(highR, highG, highB, highCount),
            SaturationMean = satSum / count,
            WarmCoolBias = meanR - meanB,
            GreenMagentaBias = meanG - ((meanR + meanB) * 0.5f),
            HueHistogram = hue_histogram,
            ColorfulPct = colorful_count / count,
        };

        // A zone with no samples returns default instead of dividing by zero.
        RgbTriple Zone(float r, float g, float b, int count)
        {
            return count <= 0 ? default : new RgbTriple(r / count, g / count, b / count);
        }
    }

    /// <summary>
    /// Nearest-rank lookup with no interpolation. With 65,536 samples, p=0.02 reads index 1310 and
    /// p=0.98 reads index 64224. The clamps keep p outside 0..1 inside the array.
    /// </summary>
    internal static float Percentile(float[] sorted, float p)
    {
        return sorted[Math.Min(sorted.Length - 1, Math.Max(0, (int)(p * (sorted.Length - 1))))];
    }
}
