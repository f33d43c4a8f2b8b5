/*
 * Turns mono PCM into 10 ms RMS values, read from a file at 16 kHz when a path is given.
 */
namespace Dalrenor.Media.Audio;

/// <summary>Extracts lightweight RMS amplitude for synchronization.</summary>
public static class AudioEnvelopeExtractor
{
    public const double SampleRate = 16000.0;
    public const double HopSeconds = 0.01;

    /// <summary>10ms RMS hops over mono PCM.</summary>
    public static AudioEnvelope Extract(float[] monoSamples, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(monoSamples);
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));

        // At 16 kHz a hop is 160 samples; very low rates still get a hop of at least one sample.
        int hop = Math.Max(1, (int)Math.Round(sampleRate * HopSeconds));
        if (monoSamples.Length == 0) return new AudioEnvelope(HopSeconds, Array.Empty<float>());

        // Rounds up so a trailing partial hop gets its own value: 1000 samples at 16 kHz give 7
        // hops, the last covering 40 samples.
        int count = (monoSamples.Length + hop - 1) / hop;
        var dst = new float[count];
        for (int i = 0; i < count; i++)
        {
            int start = i * hop;
            int end = Math.Min(monoSamples.Length, start + hop);
            double sum = 0;
            for (int j = start; j < end; j++)
            {
                float s = monoSamples[j];
                sum += s * s;
            }
            int n = end - start;
            // Each value is averaged over the hop's actual length, so the shorter last hop is not
            // biased toward zero.
            dst[i] = n > 0 ? (float)Math.Sqrt(sum / n) : 0;
        }

        return new AudioEnvelope(HopSeconds, dst);
    }

    public static async Task<AudioEnvelope> ExtractFromFileAsync(
        string path, double startSeconds = 0, double? durationSeconds = null,
        IAudioSource? audioSource = null, CancellationToken cancellationToken = default)
    {
        // Without a supplied source, an FfmpegAudioSource is created and the file is decoded to
        // mono at this class's 16 kHz rate.
        IAudioSource source = audioSource ?? new FfmpegAudioSource(null);
        AudioBuffer buffer = await source.ReadAudioAsync(path, (int)SampleRate, 1, startSeconds, durationSeconds, cancellationToken).ConfigureAwait(false);
        return Extract(buffer.Samples, buffer.SampleRate);
    }
}
