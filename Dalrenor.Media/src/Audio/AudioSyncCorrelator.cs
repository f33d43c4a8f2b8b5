/*
 * Finds the hop offset that best aligns a target envelope with a reference by trying every lag in
 * a window and scoring each with the Pearson correlation over the overlapping hops.
 * SeededCorrelate tries a narrow window around a hint first and falls back to a full window around
 * zero.
 */
namespace Dalrenor.Media.Audio;

/// <summary>Aligns independently written audio by sweeping exact envelope offsets.</summary>
public static class AudioSyncCorrelator
{
    public const int MinOverlapHops = 16;
    /// <summary>
    /// LagHops is the shift at which target[i] lines up with reference[i + LagHops]; Confidence is
    /// the correlation, clamped to at least 0.
    /// </summary>
    public readonly record struct Result(int LagHops, double Confidence);

    public static Result? SeededCorrelate(float[]? reference, float[]? target, int? seedHops, int seedWindowHops,
        int maxLagHops, int minOverlapHops, double minConfidence)
    {
        // A seed result is used only if it meets minConfidence; otherwise, or without a seed, the
        // search runs centered on zero. Null arrays reach Correlate and throw
        // ArgumentNullException.
        if (seedHops is int seed && Correlate(reference!, target!, seedWindowHops, seed, minOverlapHops) is { } seeded &&
            seeded.Confidence >= minConfidence) return seeded;
        return Correlate(reference!, target!, maxLagHops, minOverlapHops: minOverlapHops) is { } global &&
            global.Confidence >= minConfidence ? global : null;
    }

    public static Result? Correlate(float[] reference, float[] target, int maxLagHops,
        int centerLagHops = 0, int minOverlapHops = MinOverlapHops)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(target);
        if (reference.Length == 0 || target.Length == 0 || maxLagHops < 0) return null;

        Result? best = null;
        int first = centerLagHops - maxLagHops;
        int last = centerLagHops + maxLagHops;
        for (int lag = first; lag <= last; lag++)
        {
            // For reference length 100 and target length 50, lag 10 compares all 50 target hops,
            // while lag -5 skips the first 5 target hops and compares 45.
            int start = Math.Max(0, -lag);
            int count = Math.Min(target.Length, reference.Length - lag) - start;
            if (count < minOverlapHops) continue;

            double sumA = 0, sumB = 0, sumAA = 0, sumBB = 0, sumAB = 0;
            for (int i = 0; i < count; i++)
            {
                double a = target[start + i], b = reference[start + lag + i];
                sumA += a; sumB += b; sumAA += a * a; sumBB += b * b; sumAB += a * b;
            }
            double n = count, cross = sumAB - sumA * sumB / n;
            double targetEnergy = sumAA - sumA * sumA / n;
            double referenceEnergy = sumBB - sumB * sumB / n;
            double denominator = Math.Sqrt(targetEnergy * referenceEnergy);
            // A flat stretch has zero variance and no defined correlation, so that lag is skipped.
            if (denominator <= 0) continue;
            double confidence = Math.Max(0, cross / denominator);
            // The strict comparison keeps the lowest lag when scores tie.
            if (best is null || confidence > best.Value.Confidence) best = new Result(lag, confidence);
        }
        return best;
    }
}
