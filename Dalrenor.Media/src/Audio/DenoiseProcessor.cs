namespace Dalrenor.Media.Audio;

/// <summary>
/// Deterministic, dependency-free speech denoising. The noise profile is derived
/// from the clip's own quiet 10 ms RMS bins; loud speech bins keep nearly
/// unity gain, while bins near or below the profile are attenuated toward the
/// configured strength.
/// </summary>
public static class DenoiseProcessor
{
    // Digital zero and sub-quantum residue are not evidence of a noise profile.
    private const float ActiveFloor = 0.0005f;
    // A representative ambience bin above speech-presence RMS is voice/music, not a profile.
    private const float MaximumProfileFloor = 0.04f;

    public static DenoiseProcessResult Apply(ReadOnlySpan<float> drySamples, int sampleRate, int channelCount, double strength)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channelCount <= 0) throw new ArgumentOutOfRangeException(nameof(channelCount));
        // Samples are interleaved by channel, so the length has to be a whole number of frames.
        if (drySamples.Length % channelCount != 0)
            throw new ArgumentException("Interleaved samples do not match channel count.", nameof(drySamples));
        if (!double.IsFinite(strength) || strength is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(strength), "Strength must be in [0, 1].");

        // Works on a copy; the caller's span is never changed.
        var samples = drySamples.ToArray();
        if (samples.Length == 0 || strength == 0)
            return new DenoiseProcessResult(samples, false, "Strength is 0 or audio is empty.");

        var frames = samples.Length / channelCount;
        // Bins are 10 ms long, e.g. 480 frames at 48 kHz. Rates under 100 Hz fall back to
        // one-frame bins.
        var hop = Math.Max(1, sampleRate / 100);
        // Ceiling division, so a partial last bin is still measured; its RMS divides by its real
        // sample count.
        var bins = (frames + hop - 1) / hop;
        var rms = new float[bins];
        for (var bin = 0; bin < bins; bin++)
        {
            var start = bin * hop;
            var end = Math.Min(start + hop, frames);
            double sum = 0;
            for (var frame = start; frame < end; frame++)
                for (var channel = 0; channel < channelCount; channel++)
                {
                    var value = samples[frame * channelCount + channel];
                    sum += value * value;
                }
            rms[bin] = (float)Math.Sqrt(sum / Math.Max(1, (end - start) * channelCount));
        }

        var activeSorted = rms.Where(value => value >= ActiveFloor).OrderBy(value => value).ToArray();
        if (activeSorted.Length == 0)
            return new DenoiseProcessResult(samples, true, "Silence profile; no audible samples changed.");

        // The 20th percentile of active bins is a deterministic low-level
        // ambience estimate.
        var floor = activeSorted[(activeSorted.Length - 1) / 5];
        // A 20th percentile this loud means the clip has no quiet ambience to learn from, so it is
        // returned unchanged.
        if (floor >= MaximumProfileFloor)
            return new DenoiseProcessResult(samples, true, "No low-level noise profile; audio retained.");

        var bypass = new float[bins];
        for (var bin = 0; bin < bins; bin++)
        {
            var level = rms[bin];
            // The fraction of a bin's level above the floor. Example: floor 0.01 and level 0.05
            // give 0.8, while bins at or below the floor give 0.
            bypass[bin] = level <= floor ? 0 : Math.Clamp((level - floor) / Math.Max(level, ActiveFloor), 0f, 1f);
        }

        var wet = (float)strength;
        var dry = 1f - wet;
        for (var frame = 0; frame < frames; frame++)
        {
            // Every frame takes its bin's gain; the index is clamped so the last partial bin is
            // covered.
            var profile = bypass[Math.Min(frame / hop, bypass.Length - 1)];
            // Attenuate only the identified floor portion of each bin.
            var gain = dry + wet * profile;
            for (var channel = 0; channel < channelCount; channel++)
                samples[frame * channelCount + channel] *= gain;
        }

        return new DenoiseProcessResult(samples, true, $"Applied deterministic noise-floor reduction ({floor:0.####}).");
    }
}
