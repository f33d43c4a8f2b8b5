/*
 * Nested private records that pair clip or track identifiers with indexes, frame counts, speed,
 * heights or actions; being records, instances with equal fields compare equal.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.Core.Models;
using Dalrenor.Media.Playback;
using System.Buffers;
using System.Collections.Concurrent;
using Dalrenor.App.Services;
using Dalrenor.App.Controls;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl : UserControl
{
    private sealed record ClipTag(string ClipId, int TrackIndex);
    /// <summary>
    /// Left tells apart the two edges of one clip, so tags for the same clip and track differ only
    /// by this flag.
    /// </summary>
    private sealed record EdgeTag(string ClipId, int TrackIndex, bool Left);
    private sealed record DragClipSnapshot(
        string ClipId,
        int TrackIndex,
        int StartFrame,
        int DurationFrames,
        int TrimStartFrame,
        double Speed,
        ClipType MediaType);
    private sealed record TrackResizeState(string TrackId, double OriginalHeight);
    private sealed record TrackHeaderActionTag(string TrackId, TrackHeaderAction Action);
    private sealed record TrackReorderState(string TrackId, int TargetIndex);
}
