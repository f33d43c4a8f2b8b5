namespace Dalrenor.Media.Audio;

/// <summary>
/// Waveform-specific sample extraction. The audio decode lives in the
/// <see cref="IAudioSource"/> seam; this class keeps the pure, testable
/// <see cref="ComputePeaks"/> projection plus the thin decode wrappers that
/// fold decoded samples into peaks.
/// </summary>
public sealed class WaveformExtractor
{
    /// <summary>The mono decode rate the waveform decode seam requests.</summary>
    public const int SampleRate = 8000;

    /// <summary>Envelope extraction reads this much audio per source pass, so a
    /// long file is decoded in fixed chunks instead of a single pass.</summary>
    public const double EnvelopeChunkSeconds = 30;

    private readonly IAudioSource _audioSource;

    public WaveformExtractor(IAudioSource? audioSource = null)
    {
        // Without an injected source, a default FfmpegAudioSource is built, so callers and tests
        // may pass their own seam.
        _audioSource = audioSource ?? new FfmpegAudioSource(null);
    }

    /// <summary>
    /// Per-bucket maximum of the absolute mono samples, clamped to [0, 1].
    /// Empty when there are no samples or no buckets. Needs no decode or I/O.
    /// </summary>
    public static float[] ComputePeaks(float[] monoSamples, int bucketCount)
    {
        ArgumentNullException.ThrowIfNull(monoSamples);
        if (bucketCount <= 0 || monoSamples.Length == 0)
            return Array.Empty<float>();

        var peaks = new float[bucketCount];
        for (var bucket = 0; bucket < bucketCount; bucket++)
        {
            // Bucket edges use integer division on long so every sample falls in exactly one
            // bucket; e.g. 10 samples in 4 buckets gives ranges [0,2), [2,5), [5,7), [7,10).
            var start = (long)bucket * monoSamples.Length / bucketCount;
            var end = (long)(bucket + 1) * monoSamples.Length / bucketCount;
            // With more buckets than samples a bucket can be empty; it is widened to one sample,
            // so neighbouring buckets may repeat the same sample.
            if (end <= start)
                end = Math.Min((long)monoSamples.Length, start + 1);

            var peak = 0f;
            for (var index = start; index < end; index++)
            {
                var magnitude = Math.Abs(monoSamples[index]);
                if (magnitude > peak)
                    peak = magnitude;
            }

            // Samples louder than full scale are clamped, so a peak never exceeds 1.
            peaks[bucket] = Math.Min(1f, peak);
        }

        return peaks;
    }

    /// <summary>
    /// Audio source seam: delegates to <see cref="_audioSource"/> and folds its
    /// mono decode into <see cref="ComputePeaks"/>.
    /// </summary>
    public async Task<float[]> ExtractAsync(string path, int bucketCount, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(path))
            throw new ArgumentException("Path is required.", nameof(path));
        if (!File.Exists(path))
            throw new FileNotFoundException("Media file not found.", path);

        var buffer = await _audioSource.ReadAudioAsync(path, SampleRate, 1, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return ComputePeaks(buffer.Samples, bucketCount);
    }

    /// <summary>
    /// Peak envelope covering the whole file at <paramref name="peaksPerSecond"/>.
    /// The source is read in <see cref="EnvelopeChunkSeconds"/> windows; each
    /// frame's peak is the maximum absolute sample across its channels, and each
    /// bucket's peak is clamped to [0, 1].
    /// </summary>
    public async Task<WaveformEnvelope> ExtractEnvelopeAsync(
        string path,
        int peaksPerSecond = 200,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(path))
            throw new ArgumentException("Path is required.", nameof(path));
        if (!File.Exists(path))
            throw new FileNotFoundException("Media file not found.", path);
        if (peaksPerSecond <= 0)
            throw new ArgumentOutOfRangeException(nameof(peaksPerSecond));

        // Fractional samples per peak are allowed; e.g. 8000 Hz at 300 peaks per second gives
        // about 26.67 frames per bucket.
        var samplesPerPeak = (double)SampleRate / peaksPerSecond;
        var peaks = new List<float>();
        var bucketPeak = 0f;
        double bucketFill = 0;
        long totalSamples = 0;
        double offsetSeconds = 0;
        // A full chunk is 240000 frames (8000 × 30); a shorter read marks the end of the file.
        var chunkFrames = (long)(SampleRate * EnvelopeChunkSeconds);
        int frameCount;

        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var buffer = await _audioSource.ReadAudioAsync(path, SampleRate, 1, offsetSeconds, EnvelopeChunkSeconds, cancellationToken)
                .ConfigureAwait(false);
            frameCount = buffer.SampleFrameCount;
            // A read returning no frames ends the loop even when the previous chunk was full.
            if (frameCount == 0)
                break;

            var samples = buffer.Samples;
            var channels = buffer.ChannelCount;
            for (var frame = 0; frame < frameCount; frame++)
            {
                var framePeak = 0f;
                for (var channel = 0; channel < channels; channel++)
                {
                    // Samples are interleaved by frame, so a frame's channels sit next to each
                    // other.
                    var magnitude = Math.Abs(samples[frame * channels + channel]);
                    if (magnitude > framePeak)
                        framePeak = magnitude;
                }

                if (framePeak > bucketPeak)
                    bucketPeak = framePeak;

                bucketFill++;
                totalSamples++;
                if (bucketFill >= samplesPerPeak)
                {
                    peaks.Add(Math.Min(1f, bucketPeak));
                    bucketPeak = 0f;
                    // The remainder carries over rather than resetting, so fractional bucket sizes
                    // do not drift over a long file.
                    bucketFill -= samplesPerPeak;
                }
            }

            var advanceSeconds = frameCount / (double)SampleRate;
            // Guards against looping forever on a source that reports frames but would leave the
            // offset unchanged.
            if (advanceSeconds <= 0)
                throw new InvalidOperationException("Audio source returned samples without advancing; cannot complete the waveform envelope.");

            offsetSeconds += advanceSeconds;
        }
        while (frameCount >= chunkFrames);

        // A partly filled final bucket still becomes a peak, so trailing audio is not dropped.
        if (bucketFill > 0)
            peaks.Add(Math.Min(1f, bucketPeak));

        if (peaks.Count == 0 && totalSamples == 0)
            return new WaveformEnvelope(Array.Empty<float>(), peaksPerSecond);

        return new WaveformEnvelope(peaks.ToArray(), peaksPerSecond);
    }
}
