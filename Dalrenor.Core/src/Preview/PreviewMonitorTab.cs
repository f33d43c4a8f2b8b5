using Dalrenor.Core.Models;

namespace Dalrenor.Core.Preview;

/// <summary>
/// A preview "monitor" tab - either the timeline or an opened media asset.
/// Pure data; the owning ViewModel/Controller swaps playback when the active
/// tab changes (deep monitor swapping).
/// </summary>
public sealed record PreviewMonitorTab(
    string Id,
    string Title,
    PreviewMonitorKind Kind,
    string? MediaRef = null,
    ClipType? MediaType = null)
{
    /// <summary>The singleton, non-closeable timeline monitor tab id.</summary>
    public const string TimelineId = "__timeline__";

    /// <summary>
    /// Only the timeline tab cannot be closed; every media tab can be.
    /// </summary>
    public bool IsCloseable => Kind != PreviewMonitorKind.Timeline;

    public static PreviewMonitorTab Timeline(string name) => new(
        TimelineId,
        string.IsNullOrWhiteSpace(name) ? "Timeline" : name,
        PreviewMonitorKind.Timeline);

    /// <summary>
    /// The prefix keeps media tab ids apart from the fixed timeline id. The same mediaRef always
    /// maps to the same id, so reopening an asset yields an equal id.
    /// </summary>
    public static string MediaTabId(string mediaRef) => "media_" + mediaRef;

    public static PreviewMonitorTab ForMedia(string mediaRef, string name, ClipType type) => new(
        MediaTabId(mediaRef),
        string.IsNullOrWhiteSpace(name) ? mediaRef : name,
        PreviewMonitorKind.MediaAsset,
        mediaRef,
        type);
}
