/*
 * Keyframe<T> stores a value at a clip-local frame with its outgoing interpolation.
 * KeyframeTrack<T> keeps an ordered list where Upsert replaces a same-frame keyframe or inserts in
 * ascending order, assuming the list is already sorted. Clone copies each keyframe object, sharing
 * values unless cloneValue is given. AnimPair is a two-number value with its own copy.
 */
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// Generic keyframe track. Frames are local to the clip.
/// </summary>
public sealed class Keyframe<T>
{
    [JsonPropertyName("frame")]
    public int Frame { get; set; }

    [JsonPropertyName("value")]
    public T Value { get; set; } = default!;

    [JsonPropertyName("interpolationOut")]
    public Interpolation InterpolationOut { get; set; } = Interpolation.smooth;
}

public sealed class KeyframeTrack<T>
{
    [JsonPropertyName("keyframes")]
    public List<Keyframe<T>> Keyframes { get; set; } = [];

    [JsonIgnore]
    public bool IsActive => Keyframes.Count > 0;

    public void Upsert(Keyframe<T> kf)
    {
        var existing = Keyframes.FindIndex(k => k.Frame == kf.Frame);
        if (existing >= 0)
        {
            Keyframes[existing] = kf;
        }
        else
        {
            // For frames [0, 10, 20], upserting 15 finds index 2 and gives [0, 10, 15, 20];
            // upserting 30 finds none and is appended.
            var insert = Keyframes.FindIndex(k => k.Frame > kf.Frame);
            if (insert < 0) Keyframes.Add(kf);
            else Keyframes.Insert(insert, kf);
        }
    }

    public KeyframeTrack<T> Clone(Func<T, T>? cloneValue = null)
    {
        var copy = new KeyframeTrack<T>();
        foreach (var kf in Keyframes)
        {
            // Without cloneValue, reference-type values are shared between the original and the
            // copy.
            var value = cloneValue is null ? kf.Value : cloneValue(kf.Value);
            copy.Keyframes.Add(new Keyframe<T>
            {
                Frame = kf.Frame,
                Value = value,
                InterpolationOut = kf.InterpolationOut,
            });
        }
        return copy;
    }
}

public sealed class AnimPair
{
    [JsonPropertyName("a")]
    public double A { get; set; }

    [JsonPropertyName("b")]
    public double B { get; set; }

    public AnimPair() { }

    public AnimPair(double a, double b)
    {
        A = a;
        B = b;
    }

    public AnimPair Clone() => new(A, B);
}
