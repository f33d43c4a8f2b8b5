namespace Dalrenor.Core.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Per-timeline editor view state: playhead position, scroll offset, and zoom scale.
/// </summary>
public sealed class TimelineViewState
{
	[JsonPropertyName("playheadFrame")]
	public int PlayheadFrame { get; set; }

	[JsonPropertyName("scrollOffsetX")]
	public double ScrollOffsetX { get; set; }

	/// <summary>
	/// Default zoom used for a fresh view state and for saved JSON that lacks the field.
	/// </summary>
	[JsonPropertyName("zoomScale")]
	public double ZoomScale { get; set; } = 4.0;
}
