/*
 * Reduces decoded audio to absolute peaks clamped to 1 for drawing waveforms. ExtractAsync decodes
 * the whole file at 8000 Hz mono in one read and passes the samples to ComputePeaks, which splits
 * them into a fixed number of buckets. ExtractEnvelopeAsync instead reads 30-second windows one
 * after another. It moves a seconds offset forward by the frames each window returned, and it
 * keeps the current bucket's peak and fill across windows so a bucket that spans two windows is
 * still one peak.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Extracts audio peaks from media files decoded as 8 kHz mono through an <see cref="IAudioSource"/>.
/// </summary>
public sealed class WaveformExtractor
{
    /// <summary>
    /// Every read asks for this rate and one channel, and window lengths in seconds are derived by
    /// dividing frame counts by it.
    /// </summary>
    public const int SampleRate = 8000;

    /// <summary>Bounded decode window for whole-file envelopes (240k samples per window), not one Float32 buffer per file.</summary>
    public const double EnvelopeChunkSeconds = 30.0;

    private readonly IAudioSource _audioSource;

    public WaveformExtractor(IAudioSource? audioSource = null)
    {
        // Without an injected source, a default FfmpegAudioSource is built.
        _audioSource = audioSource ?? new FfmpegAudioSource(null);
    }

    public static float[] ComputePeaks(float[] monoSamples, int bucketCount)
    {
        ArgumentNullException.ThrowIfNull(monoSamples);
        // Zero or negative buckets, or no samples, give an empty array rather than an array of
        // zeros.
        if (bucketCount <= 0 || monoSamples.Length == 0)
        {
            return Array.Empty<float>();
        }

        var peaks = new float[bucketCount];
        for (var b = 0; b < bucketCount; b++)
        {
            // Bucket bounds come from integer division, computed in long so b × Length cannot
            // overflow; 10 samples in 4 buckets give [0,2), [2,5), [5,7), [7,10).
            var i0 = (long)b * monoSamples.Length / bucketCount;
            var i1 = (long)(b + 1) * monoSamples.Length / bucketCount;
            // With more buckets than samples a range can be empty; it is widened to one sample, so
            // 2 samples in 4 buckets read samples 0, 0, 1, 1.
            if (i1 <= i0)
            {
                i1 = Math.Min(monoSamples.Length, i0 + 1);
            }

            var peak = 0f;
            for (var i = i0; i < i1; i++)
            {
                var a = Math.Abs(monoSamples[i]);
                if (a > peak)
                {
                    peak = a;
                }
            }

            // Float samples can exceed full scale, so peaks are capped at 1 for drawing.
            peaks[b] = Math.Min(1f, peak);
        }

        return peaks;
    }

    public async Task<float[]> ExtractAsync(string path, int bucketCount, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path is required.", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("Media file not found.", path);
        // Offset 0 and a null duration request the whole file in one buffer.
        var b = await _audioSource
            .ReadAudioAsync(path, SampleRate, 1, 0, null, cancellationToken)
            .ConfigureAwait(false);
        return ComputePeaks(b.Samples, bucketCount);
    }

    /// <summary>Whole-file peaks from bounded decode windows — never one giant float32 PCM buffer.</summary>
    public async Task<WaveformEnvelope> ExtractEnvelopeAsync(string path, int peaksPerSecond = WaveformEnvelope.DefaultPeaksPerSecond, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path is required.", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("Media file not found.", path);
        if (peaksPerSecond <= 0) throw new ArgumentOutOfRangeException(nameof(peaksPerSecond));

        // 8000 / 200 = 40 frames per peak by default; rates that do not divide 8000 give a
        // fractional count.
        var samplesPerPeak = (double)SampleRate / peaksPerSecond;
        var peaks = new List<float>();
        var bucketPeak = 0f;
        var bucketFill = 0.0; // fractional so peaksPerSecond need not divide the sample rate
        long totalSamples = 0;
        var offsetSeconds = 0.0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var b = await _audioSource.ReadAudioAsync(path, SampleRate, 1, offsetSeconds, EnvelopeChunkSeconds, cancellationToken).ConfigureAwait(false);
            var frames = b.SampleFrameCount;
            // A window with no frames means the previous window ended exactly at the end of the
            // file.
            if (frames == 0)
            {
                break;
            }

            var s = b.Samples;
            var channels = b.ChannelCount;
            for (var i = 0; i < frames; i++)
            {
                var framePeak = 0f;
                // Takes the maximum across channels so the result stays correct if the source
                // returns more than one channel.
                for (var c = 0; c < channels; c++)
                {
                    var v = Math.Abs(s[i * channels + c]);
                    if (v > framePeak)
                    {
                        framePeak = v;
                    }
                }

                if (framePeak > bucketPeak)
                {
                    bucketPeak = framePeak;
                }

                bucketFill += 1;
                totalSamples++;
                // Subtracting rather than resetting carries the leftover fraction into the next
                // bucket, so a fractional samplesPerPeak still averages peaksPerSecond peaks per
                // second without drift.
                if (bucketFill >= samplesPerPeak)
                {
                    peaks.Add(Math.Min(1f, bucketPeak));
                    bucketPeak = 0f;
                    bucketFill -= samplesPerPeak;
                }
            }

            var chunkSeconds = frames / (double)SampleRate;
            if (chunkSeconds <= 0)
            {
                throw new InvalidOperationException("Audio source returned samples without advancing; cannot complete the waveform envelope.");
            }

            // The next window starts where this one actually ended, which may be earlier than the
            // 30 seconds that were asked for.
            offsetSeconds += chunkSeconds;
            // A short window ends the loop without another decode; a file of exactly 240000 frames
            // needs one more read, which returns zero frames.
            if (frames < (int)(EnvelopeChunkSeconds * SampleRate))
            {
                break;
            }
        }

        // Emits the trailing partial bucket so the tail is drawn: 8100 frames at 200 peaks per
        // second give 202 full buckets plus one from the last 20 frames.
        if (bucketFill > 0)
        {
            peaks.Add(Math.Min(1f, bucketPeak));
        }

        if (peaks.Count == 0 && totalSamples == 0)
        {
            return new WaveformEnvelope(Array.Empty<float>(), peaksPerSecond);
        }

        return new WaveformEnvelope(peaks.ToArray(), peaksPerSecond);
    }
}
