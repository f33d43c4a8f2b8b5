/*
 * Defines immutable records for media library filtering: one records where a clip sits on a
 * timeline track, and one combines facet flags, an optional type set, a color label and search
 * text. Derived properties report whether any facet or search criterion is set.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

public sealed record MediaClipUsage(
    string TimelineId,
    string TimelineName,
    string TrackId,
    string TrackLabel,
    string ClipId,
    int StartFrame,
    int DurationFrames,
    FrameRate Rate,
    bool DropFrame);

public sealed record MediaLibraryFilter(
    IReadOnlySet<ClipType>? Types = null,
    bool            AiGeneratedOnly = false,
    bool            InTimelineOnly  = false,
    bool            UnusedOnly      = false,
    bool            OfflineOnly     = false,
    string?         ColorLabel      = null,
    string          SearchText      = "")
{
    public static MediaLibraryFilter Empty { get; } = new();

    /// <summary>
    /// A null or empty type set and a blank color label count as inactive.
    /// </summary>
    public bool HasActiveFacetFilters =>
        (Types != null && Types.Count > 0)
        || AiGeneratedOnly || InTimelineOnly || UnusedOnly || OfflineOnly
        || !string.IsNullOrWhiteSpace(ColorLabel);

    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);

    public bool HasAnyFilter => HasActiveFacetFilters || HasSearchText;
}
