using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Finds silent stretches by peak level in fixed windows; the analysis methods are static and need
/// no audio source.
/// </summary>
public sealed class SilenceDetector
{
    public const int SampleRate = 16_000;
    public const double CellDurationSeconds = 0.032;
    public const double NoiseFloorDb = -50;
    public const double DefaultThresholdDb = -28;

    /// <summary>
    /// Absorbs floating-point drift so a range of exactly the minimum pause, or one touching the
    /// media edges, is judged as intended.
    /// </summary>
    private const double TimeEpsilon = 1e-9;

    private readonly IAudioSource _audioSource;

    public SilenceDetector(IAudioSource? audioSource = null)
    {
        _audioSource = audioSource ?? new FfmpegAudioSource();
    }

    public async Task<IReadOnlyList<SilenceRange>> DetectAsync(
        string mediaPath,
        SilenceDetectionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(mediaPath))
            throw new ArgumentException("Media path cannot be null or empty.", nameof(mediaPath));
        if (!File.Exists(mediaPath))
            throw new FileNotFoundException("Media file not found.", mediaPath);

        options ??= new SilenceDetectionOptions();
        options.Validate();

        var audio = await _audioSource
            .ReadAudioAsync(mediaPath, SampleRate, channelCount: 1,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Audio with no sample frames yields no ranges rather than reaching the analysis.
        if (audio.SampleFrameCount == 0)
            return Array.Empty<SilenceRange>();

        return AnalyzeSamples(audio.Samples, audio.SampleRate, options);
    }

    // ------------------------------------------------------------------
    // Pure raw analysis — public so tests can call it deterministically
    // without touching the FFmpeg pipeline.
    //
    // Algorithm:
    //   1. Cell the signal into 32 ms windows (512 samples @ 16 kHz).
    //   2. For each cell compute peak sample → amplitude → dBFS,
    //      clamped from below to the noise floor (-50 dB).
    //   3. Mark cell silent iff dBFS <= threshold.
    //   4. Group contiguous silent cells into [start, end) runs.
    // ------------------------------------------------------------------
    public static IReadOnlyList<SilenceRange> AnalyzeSamples(
        float[] samples, int sampleRate = SampleRate, SilenceDetectionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "Sample rate must be positive.");
        options ??= new SilenceDetectionOptions();
        options.Validate();

        if (samples.Length == 0)
            return Array.Empty<SilenceRange>();

        // At 16 kHz this gives 512 samples (32 ms); at very low rates the rounding could reach
        // zero, so the size is held at one sample.
        int cellSize = Math.Max(1, (int)Math.Round(CellDurationSeconds * sampleRate));
        // Ceiling division keeps a final partial cell: 1000 samples at 512 per cell give 2 cells.
        int cellCount = (samples.Length + cellSize - 1) / cellSize;
        var cellDuration = (double)cellSize / sampleRate;
        var mediaDuration = (double)samples.Length / sampleRate;

        bool[] silentCells = new bool[cellCount];
        for (int i = 0; i < cellCount; i++)
        {
            int start = i * cellSize;
            int end = Math.Min(samples.Length, start + cellSize);

            float peakAbs = 0;
            for (int j = start; j < end; j++)
            {
                float abs = Math.Abs(samples[j]);
                if (abs > peakAbs) peakAbs = abs;
            }

            // Peak 0 → digital zero → noise floor; otherwise clamp to
            // the noise floor from below.
            double amplitudeDb = peakAbs <= 0
                ? NoiseFloorDb
                : Math.Max(NoiseFloorDb, 20.0 * Math.Log10(peakAbs));

            silentCells[i] = amplitudeDb <= options.ThresholdDb;
        }

        var runs = new List<SilenceRange>();
        int idx = 0;
        while (idx < cellCount)
        {
            if (!silentCells[idx]) { idx++; continue; }

            int runStart = idx;
            while (idx < cellCount && silentCells[idx]) idx++;

            var rawStart = runStart * cellDuration;
            // A run reaching the last cell ends at the true media end, not at the rounded-up cell
            // boundary.
            var rawEnd = idx == cellCount ? mediaDuration : idx * cellDuration;
            if (rawEnd > rawStart)
                runs.Add(new SilenceRange(rawStart, rawEnd));
        }

        return ApplyTimingPolicy(runs, mediaDuration, options);
    }

    // ------------------------------------------------------------------
    // Timing policy — applied inside AnalyzeSamples, exposed as a static
    // helper for direct testing.
    //
    // Single pass over ranges sorted by start, then end:
    //   1. Clamp each range to [0, mediaDuration].
    //   2. Drop empty ranges and ranges shorter than minimumPause - epsilon.
    //   3. Move start forward by speechPadding unless the range begins at
    //      the media start.
    //   4. Move end back by speechPadding unless the range ends at the
    //      media end.
    //   5. Keep the padded range only if it is still non-empty.
    // ------------------------------------------------------------------
    public static IReadOnlyList<SilenceRange> ApplyTimingPolicy(
        IEnumerable<SilenceRange> rawRanges,
        double mediaDurationSeconds,
        SilenceDetectionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(rawRanges);
        if (!double.IsFinite(mediaDurationSeconds) || mediaDurationSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(mediaDurationSeconds),
                "Media duration must be finite and non-negative.");
        options ??= new SilenceDetectionOptions();
        options.Validate();

        var result = new List<SilenceRange>();

        // Ranges are sorted first, so output comes out ordered by start whatever the input order;
        // overlaps are not merged.
        foreach (var r in rawRanges.OrderBy(r => r.Start).ThenBy(r => r.End))
        {
            var start = Math.Clamp(r.Start, 0.0, mediaDurationSeconds);
            var end = Math.Clamp(r.End, 0.0, mediaDurationSeconds);

            // The minimum pause is checked on the unpadded length, so a kept range can end up
            // shorter than it after trimming.
            if (end <= start || (end - start) < options.MinimumPauseSeconds - TimeEpsilon)
                continue;

            // Padding applies only on edges next to speech: a pause at the media start or end
            // keeps that edge. E.g. [1.0, 2.0] with 0.15 padding becomes [1.15, 1.85].
            var paddedStart = start > TimeEpsilon
                ? start + options.SpeechPaddingSeconds
                : start;
            var paddedEnd = end < mediaDurationSeconds - TimeEpsilon
                ? end - options.SpeechPaddingSeconds
                : end;

            // A pause shorter than twice the padding collapses to nothing and is dropped.
            if (paddedEnd > paddedStart)
                result.Add(new SilenceRange(paddedStart, paddedEnd));
        }

        return result;
    }
}
