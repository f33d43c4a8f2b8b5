/*
 * Holds the timeline's playhead frame, horizontal scroll offset and zoom as camelCase JSON
 * properties; keys absent on read keep the initializer values below.
 */
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// Persisted timeline view state written into a project's <c>timeline-view.json</c>.
/// <see cref="ScrollOffsetX"/> and <see cref="ZoomScale"/> are
/// deliberately defaulted here so an older Dalrenor build that omits them still
/// deserializes cleanly with System.Text.Json.
/// </summary>
public sealed class TimelineViewState
{
    [JsonPropertyName("playheadFrame")]
    public int PlayheadFrame { get; set; }

    [JsonPropertyName("scrollOffsetX")]
    public double ScrollOffsetX { get; set; }

    /// <summary>
    /// A document without zoomScale reads back as 4.0, while missing playheadFrame and
    /// scrollOffsetX stay 0.
    /// </summary>
    [JsonPropertyName("zoomScale")]
    public double ZoomScale { get; set; } = 4.0;
}
