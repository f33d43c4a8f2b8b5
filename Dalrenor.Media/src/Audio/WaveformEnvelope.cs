/*
 * Holds a mono peak envelope and answers range queries by converting seconds to bucket indices at
 * PeaksPerSecond, then taking the maximum over the touched buckets.
 */
namespace Dalrenor.Media.Audio;

/// <summary>
/// Mono peak envelope of a media file's audio: one peak magnitude per bucket,
/// <see cref="PeaksPerSecond"/> buckets per second.
/// </summary>
public sealed class WaveformEnvelope
{
    public const int DefaultPeaksPerSecond = 200;

    /// <summary>
    /// A non-positive rate is rejected because DurationSeconds and every seconds-to-index
    /// conversion depend on it.
    /// </summary>
    public WaveformEnvelope(float[] peaks, int peaksPerSecond = DefaultPeaksPerSecond)
    {
        ArgumentNullException.ThrowIfNull(peaks);
        if (peaksPerSecond <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(peaksPerSecond));
        }

        Peaks = peaks;
        PeaksPerSecond = peaksPerSecond;
    }

    public float[] Peaks { get; }
    public int PeaksPerSecond { get; }
    public double DurationSeconds => Peaks.Length / (double)PeaksPerSecond;

    /// <summary>Largest peak over the buckets touched by [<paramref name="startSeconds"/>, <paramref name="endSeconds"/>).</summary>
    public float PeakForRange(double startSeconds, double endSeconds)
    {
        if (Peaks.Length == 0)
        {
            return 0;
        }
        if (!double.IsFinite(startSeconds) || !double.IsFinite(endSeconds))
        {
            return 0;
        }
        if (endSeconds <= startSeconds)
        {
            return 0;
        }

        // Flooring the start and ceiling the end includes partly covered buckets: at 200 per
        // second, [0.1, 0.125) reads buckets 20 through 24.
        var startIndex = (int)Math.Floor(startSeconds * PeaksPerSecond);
        var endIndex = (int)Math.Ceiling(endSeconds * PeaksPerSecond);
        if (endIndex <= startIndex)
        {
            return 0;
        }
        // Indices are clipped to the array, so a range running past either end reads only the
        // overlap, and a range lying wholly outside returns 0.
        startIndex = Math.Max(startIndex, 0);
        endIndex = Math.Min(endIndex, Peaks.Length);
        if (endIndex <= startIndex)
        {
            return 0;
        }

        // Starting from 0 means the result is never negative.
        var peak = 0f;
        for (var i = startIndex; i < endIndex; i++)
        {
            if (Peaks[i] > peak)
            {
                peak = Peaks[i];
            }
        }

        return peak;
    }
}
