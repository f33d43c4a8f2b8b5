namespace Dalrenor.App.Views.Editor;

/// <summary>
/// A timeline tab action picked in the header bar or the media rail; Add carries no timeline id.
/// </summary>
public sealed class TimelineTabActionEventArgs(TimelineTabAction action, string? timelineId = null) : EventArgs
{
    public TimelineTabAction Action { get; } = action;

    public string? TimelineId { get; } = timelineId;
}
