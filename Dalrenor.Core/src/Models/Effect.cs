using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// Generic effect — one model for every catalog effect: an enabled flag and a
/// name-keyed parameter bag holding scalars, choice strings, or animated tracks.
/// </summary>
public sealed class Effect
{
    /// <summary>Stable id.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Timeline.NewId();

    /// <summary>Catalog type name, serialized verbatim.</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("params")]
    public Dictionary<string, EffectParam> Params { get; set; } = new();

    /// <summary>
    /// The copy keeps the same Id, so the original and the clone compare equal by id.
    /// </summary>
    public Effect Clone() => new()
    {
        Id = Id,
        Type = Type,
        Enabled = Enabled,
        Params = Params.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(), StringComparer.Ordinal),
    };
}

/// <summary>
/// One effect parameter — a scalar, a choice string, or an animated keyframe
/// track, each serialized under its own key (Value/String/Track).
/// </summary>
public sealed class EffectParam
{
    [JsonPropertyName("value")]
    public double? Value { get; set; }

    /// <summary>Non-numeric params stored verbatim.</summary>
    [JsonPropertyName("string")]
    public string? String { get; set; }

    [JsonPropertyName("track")]
    public KeyframeTrack<double>? Track { get; set; }

    /// <summary>The sampled track value at the offset when the track is
    /// active, otherwise the static value or the given default.</summary>
    public double Resolved(int offset, double defaultValue)
    {
        // A missing or inactive track falls back to the static value. That value, or the default,
        // is also the fallback handed to Sample.
        if (Track is { IsActive: true })
            return KeyframeMath.Sample(Track, offset, Value ?? defaultValue);
        return Value ?? defaultValue;
    }

    /// <summary>
    /// The track is cloned rather than shared, so editing the copy's keyframes leaves this param
    /// untouched.
    /// </summary>
    public EffectParam Clone() => new() { Value = Value, String = String, Track = Track?.Clone() };
}
