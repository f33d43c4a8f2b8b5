/*
 * Immutable snapshot of one visible clip's state at a single timeline frame, as produced by the
 * timeline frame resolver.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Playback;

public readonly record struct ResolvedFrameClip(
    string ClipId,
    string MediaRef,
    ClipType MediaType,
    string? MediaPath,
    double SourceSeconds,
    int TrackOrderIndex,
    double Opacity,
    Transform Transform,
    string BlendMode,
    IReadOnlyList<Effect> Effects,
    int ClipRelativeFrame,
    Crop? Crop = null);
