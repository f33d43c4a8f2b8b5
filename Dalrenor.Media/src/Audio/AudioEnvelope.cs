/*
 * Holds RMS amplitude values taken at a fixed positive hop; the duration is the value count times
 * the hop length.
 */
namespace Dalrenor.Media.Audio;

/// <summary>Mono RMS amplitude over fixed hops.</summary>
public sealed class AudioEnvelope
{
    public AudioEnvelope(double hopSeconds, float[] samples)
    {
        if (hopSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(hopSeconds));
        ArgumentNullException.ThrowIfNull(samples);

        HopSeconds = hopSeconds;
        Samples = samples;
    }

    public double HopSeconds { get; }
    public float[] Samples { get; }
    public double DurationSeconds => Samples.Length * HopSeconds;
}
