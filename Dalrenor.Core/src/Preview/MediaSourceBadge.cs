namespace Dalrenor.Core.Preview;

using Dalrenor.Core.Models;

/// <summary>
/// Source/Timeline label shown above the preview surface. One of the two
/// states is always visible so it is unambiguous (never hides the playhead
/// timecode or transport; callers place this top-trailing only).
/// </summary>
public sealed record MediaSourceBadge(bool IsSourceMonitor, string Label)
{
    public static MediaSourceBadge ForSource(string? labelOrName = null)
    {
        // A null, empty or whitespace-only name falls back to the generic "Source Monitor" label
        // rather than "Source: " with nothing after it.
        var trimmed = (labelOrName ?? "").Trim();
        return new MediaSourceBadge(
            true,
            trimmed.Length > 0 ? $"Source: {trimmed}" : "Source Monitor");
    }

    public static MediaSourceBadge ForTimeline() => new(false, "Timeline");

    /// <summary>
    /// A null asset means the timeline is being shown, so the badge switches to the Timeline state.
    /// </summary>
    public static MediaSourceBadge For(MediaManifestEntry? asset) =>
        asset is null ? ForTimeline() : ForSource(asset.Name);
}
