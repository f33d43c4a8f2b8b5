using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// A partial change for one or more clips: explicit timing (source-frame trim points and timeline duration)
/// plus visual and audio properties (speed, volume, opacity, transform, blend mode, crop, fades, enabled).
/// Every field is nullable; a <c>null</c> field means "leave that property as it is".
/// Times and durations are expressed in frames.
/// </summary>
public sealed record ClipPropertyEdit
{
    /// <summary>New timeline duration in frames. Null = keep the current duration.</summary>
    public int? DurationFrames { get; init; }

    /// <summary>New left source trim point, in frames. Null = keep current.</summary>
    public int? TrimStartFrame { get; init; }

    /// <summary>New right source trim point, in frames. Null = keep current.</summary>
    public int? TrimEndFrame { get; init; }

    /// <summary>Per-clip speed multiplier. Null = keep current.</summary>
    public double? Speed { get; init; }

    /// <summary>Per-clip volume multiplier. Null = keep current.</summary>
    public double? Volume { get; init; }

    /// <summary>Visual opacity. Null = keep current.</summary>
    public double? Opacity { get; init; }

    /// <summary>Spatial placement. Only the non-null members of a partial transform are applied. Null overall = keep current transform.</summary>
    public TransformEdit? Transform { get; init; }

    /// <summary>Per-clip blend mode. Null = keep current.</summary>
    public string? BlendMode { get; init; }

    /// <summary>Crop edges. Only the non-null members of a partial crop are applied. Null overall = keep current crop.</summary>
    public CropEdit? Crop { get; init; }

    /// <summary>Fade-in duration, frames. Null = keep current.</summary>
    public int? FadeInFrames { get; init; }

    /// <summary>Fade-out duration, frames. Null = keep current.</summary>
    public int? FadeOutFrames { get; init; }

    /// <summary>Fade-in curve. Null = keep current.</summary>
    public Interpolation? FadeInCurve { get; init; }

    /// <summary>Fade-out curve. Null = keep current.</summary>
    public Interpolation? FadeOutCurve { get; init; }

    /// <summary>Whether the clip is enabled on its track. Null = keep current.</summary>
    public bool? Enabled { get; init; }

    /// <summary>True when any explicit timing field is supplied (a clip duration or source trim change).</summary>
    public bool HasTiming => DurationFrames is not null || TrimStartFrame is not null || TrimEndFrame is not null;

    /// <summary>True when at least one non-timing property field is supplied.</summary>
    public bool HasAnyProperty => Speed is not null || Volume is not null || Opacity is not null || Transform is { HasAny: true } || BlendMode is not null || Crop is { HasAny: true } || FadeInFrames is not null || FadeOutFrames is not null || FadeInCurve is not null || FadeOutCurve is not null || Enabled is not null;
}

/// <summary>
/// A partial <see cref="Models.Transform"/> edit. <c>null</c> members are left unchanged; supplied members
/// replace the corresponding value on the clip.
/// </summary>
public sealed partial record TransformEdit(double? CenterX = null, double? CenterY = null, double? Width = null, double? Height = null, bool? FlipHorizontal = null, bool? FlipVertical = null, double? Rotation = null)
{
    /// <summary>
    /// Merge this partial edit over <paramref name="current"/>, returning a complete replacement
    /// transform. Rotation, flips, center and size remain independent — updating one preserves the rest.
    /// </summary>
    public Transform ApplyTo(Transform current)
    {
        // A transform edit needs a base to merge over, so a null current throws
        // ArgumentNullException before any value is read.
        ArgumentNullException.ThrowIfNull(current);
        // Each member falls back to the current value on its own, so a null here never resets a
        // field to a default. An edit with only Rotation = 90 keeps the current center, size and
        // flips and changes just the angle. The result is always a new instance, so the caller
        // must assign it back for the edit to take effect.
        return new Models.Transform
        {
            CenterX = CenterX ?? current.CenterX,
            CenterY = CenterY ?? current.CenterY,
            Width = Width ?? current.Width,
            Height = Height ?? current.Height,
            Rotation = Rotation ?? current.Rotation,
            FlipHorizontal = FlipHorizontal ?? current.FlipHorizontal,
            FlipVertical = FlipVertical ?? current.FlipVertical,
        };
    }
}

/// <summary>
/// A partial <see cref="Models.Crop"/> edit. <c>null</c> members are left unchanged; supplied members
/// replace the corresponding edge value on the clip.
/// </summary>
public sealed partial record CropEdit(double? Top = null, double? Right = null, double? Bottom = null, double? Left = null)
{
    /// <summary>
    /// Merge this partial edit over <paramref name="current"/>, returning a complete replacement crop.
    /// </summary>
    public Models.Crop ApplyTo(Models.Crop current)
    {
        // A null current crop throws here, and the caller gets no partial result.
        ArgumentNullException.ThrowIfNull(current);
        // Each edge merges on its own. With a current crop of Top 10, Right 0, Bottom 10, Left 0,
        // an edit with only Left = 5 gives Top 10, Right 0, Bottom 10, Left 5. The values are
        // copied as given, with no range or overlap check between opposite edges.
        return new Models.Crop
        {
            Top = Top ?? current.Top,
            Right = Right ?? current.Right,
            Bottom = Bottom ?? current.Bottom,
            Left = Left ?? current.Left,
        };
    }
}

/// <summary>
/// Result of a clip property edit: the shared <c>Outcome</c> plus, on success, the clip IDs it changed
/// and any notes.
/// </summary>
public sealed record ClipPropertyEditResult(EditResult Outcome, IReadOnlyList<string> TouchedClipIds, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// The failure result carries empty clip-ID and note lists rather than nulls. Callers can
    /// therefore enumerate TouchedClipIds and Notes without a null check, whatever the outcome.
    /// </summary>
    public static ClipPropertyEditResult Fail(string error) => new(EditResult.Fail(error), [], []);
}
