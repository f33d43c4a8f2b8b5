/*
 * Turns interleaved float audio into loudness curves with one value per hop of about 100 ms.
 * Measure passes each channel through two cascaded biquad filters, sums the weighted squared
 * output, and stores each hop's mean power. It also scores rises in power between quarter-hop
 * sub-blocks as onset strength. A prefix sum over the hop powers then gives trailing and centred
 * window averages, which PowerToLufs converts to LUFS clamped at the silence floor. Filter
 * coefficients are built once per call and shared by all channels, while each channel keeps its
 * own filter state for the whole clip.
 */
namespace Dalrenor.Media.Audio;

/// <summary>
/// All five arrays hold one entry per hop, where entry i starts at frame i times the hop length;
/// HopSeconds is the hop actually used.
/// </summary>
public sealed record LoudnessSeries(
    double HopSeconds,
    double[] MomentaryLufs,
    double[] ShortTermLufs,
    double[] CenteredShortTermLufs,
    double[] CenteredMomentaryLufs,
    double[] OnsetStrength);

public static class EbuR128LoudnessMeter
{
    public const double DefaultHopSeconds = 0.1;
    public const double MomentaryWindowSeconds = 0.4;
    public const double ShortTermWindowSeconds = 3.0;
    public const double SilenceFloorLufs = -70.0;

    /// <summary>
    /// Windows are fixed hop counts, so at 11025 Hz, where the hop rounds to 1102 frames, they span
    /// 4 and 30 slightly shorter hops.
    /// </summary>
    private const int MomentaryHops = 4;
    private const int ShortTermHops = 30;
    private const int SubFramesPerHop = 4;

    public static LoudnessSeries Measure(
        ReadOnlySpan<float> interleavedSamples,
        int sampleRate,
        int channelCount,
        CancellationToken cancellationToken = default)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "Sample rate must be positive.");
        }

        if (channelCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channelCount), "Channel count must be positive.");
        }

        // Integer division drops trailing samples that do not fill a whole frame, and input
        // shorter than one frame yields empty series.
        var frameCount = interleavedSamples.Length / channelCount;
        if (frameCount == 0)
        {
            return new LoudnessSeries(
                DefaultHopSeconds,
                Array.Empty<double>(),
                Array.Empty<double>(),
                Array.Empty<double>(),
                Array.Empty<double>(),
                Array.Empty<double>());
        }

        // At least 1 frame, and Math.Round rounds to even, so 11025 Hz gives 1102 frames, not
        // 1103.
        var hopFrames = Math.Max(1, (int)Math.Round(sampleRate * DefaultHopSeconds));
        // Rounds up so a final partial hop is still measured: 10000 frames at 44100 Hz give hops
        // of 4410, 4410 and 1180 frames.
        var hopCount = (frameCount + hopFrames - 1) / hopFrames;
        var hopSeconds = hopFrames / (double)sampleRate;
        var stage1 = DesignStage1HighShelf(sampleRate);
        var stage2 = DesignStage2HighPass(sampleRate);
        var weights = ChannelWeights(channelCount);
        // Per-channel states persist across every hop and sub-block, so filtering runs
        // continuously through the clip.
        var stage1States = new BiquadState[channelCount];
        var stage2States = new BiquadState[channelCount];
        var hopPower = new double[hopCount];
        var onsetStrength = new double[hopCount];
        // Holds the power of the previous sub-block, carried across hop boundaries; the clip's
        // first sub-block has no predecessor and scores no onset.
        var previousHopPower = 0.0;
        var hasPreviousHopPower = false;
        for (var hopIndex = 0; hopIndex < hopCount; hopIndex++)
        {
            // Cancellation is checked on hops 0, 64, 128 and so on.
            if ((hopIndex & 63) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var start = hopIndex * hopFrames;
            var end = Math.Min(frameCount, start + hopFrames);
            var length = end - start;
            if (length <= 0)
            {
                continue;
            }

            // Ceiling division: a 4410-frame hop gives sub-blocks of 1103, 1103, 1103 and 1101
            // frames, and a 5-frame hop gives 2, 2 and 1.
            var subFrames = Math.Max(1, (length + SubFramesPerHop - 1) / SubFramesPerHop);
            var hopEnergy = 0.0;
            var onsetPeak = 0.0;
            var onsetSum = 0.0;
            var onsetCount = 0;
            var sub = start;
            while (sub < end)
            {
                var subEnd = Math.Min(end, sub + subFrames);
                var subFrameCount = subEnd - sub;
                var subEnergy = 0.0;
                for (var frame = sub; frame < subEnd; frame++)
                {
                    var offset = frame * channelCount;
                    for (var channel = 0; channel < channelCount; channel++)
                    {
                        var weight = weights[channel];
                        if (weight <= 0.0)
                        {
                            continue;
                        }

                        double value = interleavedSamples[offset + channel];
                        // Non-finite samples become silence, because one NaN or infinity in the
                        // recursive filter state would corrupt every later output of that channel.
                        if (!double.IsFinite(value))
                        {
                            value = 0.0;
                        }

                        var preFiltered = stage1.Process(value, ref stage1States[channel]);
                        var kWeighted = stage2.Process(preFiltered, ref stage2States[channel]);
                        // Channel powers are summed, not averaged, so identical content in two
                        // channels gives twice the power of one.
                        subEnergy += weight * (kWeighted * kWeighted);
                    }
                }

                hopEnergy += subEnergy;
                var subPower = subEnergy / subFrameCount;
                if (hasPreviousHopPower)
                {
                    var positiveFlux = Math.Max(0.0, subPower - previousHopPower);
                    // Powers at or below 1e-10 map to -100 dB so the logarithm never sees zero,
                    // and the dB term counts only when current power exceeds 1e-6.
                    var currentDb = subPower > 1e-10 ? 10.0 * Math.Log10(subPower) : -100.0;
                    var previousDb = previousHopPower > 1e-10 ? 10.0 * Math.Log10(previousHopPower) : -100.0;
                    var dbJump = subPower > 1e-6
                        ? Math.Max(0.0, currentDb - previousDb)
                        : 0.0;
                    // For example, previous power 0 and current 0.01 give sqrt(0.01)·8 = 0.8 plus
                    // (-20 - (-100))·0.15 = 12, so 12.8; falls in power score 0.
                    var sub100Strength = Math.Sqrt(positiveFlux) * 8.0 + dbJump * 0.15;
                    if (sub100Strength > onsetPeak)
                    {
                        onsetPeak = sub100Strength;
                    }

                    onsetSum += sub100Strength;
                    onsetCount++;
                }

                previousHopPower = subPower;
                hasPreviousHopPower = true;
                sub += subFrames;
            }

            hopPower[hopIndex] = hopEnergy / length;
            // Blends the largest and the mean sub-block score 65 to 35; a hop with no compared
            // sub-block, such as a one-frame clip, gets 0.
            onsetStrength[hopIndex] = onsetCount > 0
                ? 0.65 * onsetPeak + 0.35 * (onsetSum / onsetCount)
                : 0.0;
        }

        // prefix[i] is the sum of hopPower[0..i-1], so hops a to b-1 average to (prefix[b] -
        // prefix[a]) / (b - a).
        var prefix = new double[hopCount + 1];
        for (var index = 0; index < hopCount; index++)
        {
            prefix[index + 1] = prefix[index] + hopPower[index];
        }

        var momentaryAbsolute = new double[hopCount];
        var shortAbsolute = new double[hopCount];
        var centeredShort = new double[hopCount];
        var centeredMomentary = new double[hopCount];
        const int ShortHalfWindowHops = ShortTermHops / 2;
        const int MomentaryHalfWindowHops = MomentaryHops / 2;
        for (var index = 0; index < hopCount; index++)
        {
            // Trailing windows shrink at the start: index 1 averages only hops 0 and 1.
            var momentaryStart = Math.Max(0, index - MomentaryHops + 1);
            var momentaryPower = (prefix[index + 1] - prefix[momentaryStart]) / (index - momentaryStart + 1);
            momentaryAbsolute[index] = PowerToLufs(momentaryPower);

            var shortStart = Math.Max(0, index - ShortTermHops + 1);
            var shortPower = (prefix[index + 1] - prefix[shortStart]) / (index - shortStart + 1);
            shortAbsolute[index] = PowerToLufs(shortPower);

            // Half-open window from index - 15 to index + 14, clipped to the clip, so index 0
            // averages hops 0 to 14.
            var centeredShortStart = Math.Max(0, index - ShortHalfWindowHops);
            var centeredShortEnd = Math.Min(hopCount, index + ShortHalfWindowHops);
            if (centeredShortEnd <= centeredShortStart)
            {
                centeredShortEnd = Math.Min(hopCount, centeredShortStart + 1);
            }

            var centeredShortPower = (prefix[centeredShortEnd] - prefix[centeredShortStart])
                                     / (centeredShortEnd - centeredShortStart);
            centeredShort[index] = PowerToLufs(centeredShortPower);

            // Slides rather than shrinks to keep four hops: index 0 uses hops 0 to 3, index 5 uses
            // 3 to 6, and with 10 hops index 9 gets only 7 to 9.
            var centeredMomentaryStart = Math.Max(0, index - MomentaryHalfWindowHops);
            var centeredMomentaryEnd = Math.Min(hopCount, centeredMomentaryStart + MomentaryHops);
            var centeredMomentaryPower =
                (prefix[centeredMomentaryEnd] - prefix[centeredMomentaryStart])
                / Math.Max(1, centeredMomentaryEnd - centeredMomentaryStart);
            centeredMomentary[index] = PowerToLufs(centeredMomentaryPower);
        }

        return new LoudnessSeries(
            hopSeconds,
            momentaryAbsolute,
            shortAbsolute,
            centeredShort,
            centeredMomentary,
            onsetStrength);
    }

    /// <summary>
    /// Power 0.01 gives -20.691 and power 1 gives -0.691; anything at or below 1e-10 returns the
    /// floor.
    /// </summary>
    private static double PowerToLufs(double power)
        => power <= 1e-10 ? SilenceFloorLufs : Math.Max(SilenceFloorLufs, -0.691 + 10.0 * Math.Log10(power));

    private static double[] ChannelWeights(int channelCount)
    {
        var weights = new double[channelCount];
        for (var i = 0; i < channelCount; i++)
        {
            weights[i] = 1.0;
        }

        // ITU-R BS.1770: канал LFE не учитывается, а объёмным каналам присваивается +1.5 дБ, то есть
        // их мощность умножается на 10^(1.5/10).
        const double SurroundLevelGain = 1.41253754462275436348426219840576;
        // Only six or more channels are changed: six give weights 1, 1, 1, 0, 1.4125, 1.4125, and
        // fewer channels all keep 1.
        if (channelCount >= 6)
        {
            weights[3] = 0.0;
            for (var i = 4; i < channelCount; i++)
            {
                weights[i] = SurroundLevelGain;
            }
        }

        return weights;
    }

    private static Biquad DesignStage1HighShelf(int sampleRate)
    {
        // Other rates are designed from the constants below, and rates below 3738 Hz get an
        // identity filter that passes samples unchanged.
        if (sampleRate == 48000)
        {
            return new Biquad(1.53512485958697, -2.69169618940638, 1.19839281085285, -1.69065929318241, 0.73248077421585);
        }

        const double CenterFrequency = 1681.974450955533;
        const double Quality = 0.7071752369554196;
        if (CenterFrequency >= sampleRate * 0.45)
        {
            return Biquad.Identity;
        }

        var k = Math.Tan(5284.078578647628 / sampleRate);
        var highGain = Math.Pow(10.0, 0.19999219269866736);
        var bandGain = Math.Pow(highGain, 0.4996667741545416);
        // Dividing every coefficient by norm makes the leading denominator term 1, which Process
        // relies on since Biquad has no A0.
        var norm = 1.0 + k / Quality + k * k;
        return new Biquad(
            (highGain + bandGain * k / Quality + k * k) / norm,
            2.0 * (k * k - highGain) / norm,
            (highGain - bandGain * k / Quality + k * k) / norm,
            2.0 * (k * k - 1.0) / norm,
            (1.0 - k / Quality + k * k) / norm);
    }

    private static Biquad DesignStage2HighPass(int sampleRate)
    {
        // The numerator 1, -2, 1 sums to zero, so a constant input settles to zero output; rates
        // at or below 84 Hz get the identity filter.
        if (sampleRate == 48000)
        {
            return new Biquad(1.0, -2.0, 1.0, -1.99004745483398, 0.99007225036621);
        }

        const double CenterFrequency = 38.13547087602444;
        const double Quality = 0.5003270373238773;
        if (CenterFrequency >= sampleRate * 0.45)
        {
            return Biquad.Identity;
        }

        var k = Math.Tan(119.8061151453059 / sampleRate);
        var norm = 1.0 + k / Quality + k * k;
        return new Biquad(
            1.0 / norm,
            -2.0 / norm,
            1.0 / norm,
            2.0 * (k * k - 1.0) / norm,
            (1.0 - k / Quality + k * k) / norm);
    }

    /// <summary>
    /// Coefficients are kept apart from BiquadState so one instance serves all channels while each
    /// channel owns its delay values.
    /// </summary>
    private readonly record struct Biquad(double B0, double B1, double B2, double A1, double A2)
    {
        public static readonly Biquad Identity = new(1.0, 0.0, 0.0, 0.0, 0.0);

        /// <summary>
        /// Transposed Direct Form II. Он хранит два состояния на канал и не требует привязки к
        /// длине чанка. Потоковое продолжение между чанками даёт тождественный результат.
        /// </summary>
        public double Process(double x, ref BiquadState state)
        {
            // Order matters: y uses the old Z1, and Z1 reads the old Z2 before Z2 is overwritten.
            var y = B0 * x + state.Z1;
            state.Z1 = B1 * x - A1 * y + state.Z2;
            state.Z2 = B2 * x - A2 * y;
            return y;
        }
    }

    private struct BiquadState
    {
        public double Z1;
        public double Z2;
    }
}
