using System.Text.Json.Serialization;

namespace Dalrenor.Core.Audio;

/// <summary>
/// The analysed beat grid for one clip: a tempo plus the sorted beat and downbeat
/// positions, in seconds, along the media's own timeline.
/// </summary>
public sealed class BeatAnalysis : IEquatable<BeatAnalysis>
{
    /// <summary>Estimated tempo in beats per minute.</summary>
    [JsonPropertyName("bpm")]
    public double Bpm { get; set; }

    /// <summary>Beat onsets, in seconds, sorted ascending.</summary>
    [JsonPropertyName("beats")]
    public double[] Beats { get; set; } = [];

    /// <summary>Downbeat (bar-one) onsets, in seconds, sorted ascending.</summary>
    [JsonPropertyName("downbeats")]
    public double[] Downbeats { get; set; } = [];

    /// <summary>Sentinel for "this media has no analysis".</summary>
    public static BeatAnalysis Empty { get; } = new()
    {
        Bpm = 0,
        Beats = [],
        Downbeats = [],
    };

    /// <summary>
    /// Value equality over the tempo and both onset arrays.
    /// </summary>
    public bool Equals(BeatAnalysis? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Double.Equals treats NaN as equal to NaN, so two analyses with a NaN tempo still compare
        // equal and stay consistent with GetHashCode.
        return Bpm.Equals(other.Bpm)
            && Beats.AsSpan().SequenceEqual(other.Beats.AsSpan())
            && Downbeats.AsSpan().SequenceEqual(other.Downbeats.AsSpan());
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) =>
        obj is BeatAnalysis other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        HashCode hash = new HashCode();
        hash.Add(Bpm);
        // Every onset feeds the hash so it agrees with the element-wise equality above; cost grows
        // with the number of beats.
        foreach (double b in Beats)
        {
            hash.Add(b);
        }

        foreach (double d in Downbeats)
        {
            hash.Add(d);
        }

        return hash.ToHashCode();
    }
}
