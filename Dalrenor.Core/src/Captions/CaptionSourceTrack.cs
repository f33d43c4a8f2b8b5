/*
 * Describes a track that captions can draw from. DisplayName reads, for example, "Voice · 1 clip"
 * or "Voice · 3 clips".
 */
namespace Dalrenor.Core.Captions;

using Dalrenor.Core.Models;

public sealed record CaptionSourceTrack(string TrackId, int TrackIndex, string Label, ClipType TrackType, int ClipCount)
{
    public string DisplayName => $"{Label} · {ClipCount} {(ClipCount == 1 ? "clip" : "clips")}";
}
