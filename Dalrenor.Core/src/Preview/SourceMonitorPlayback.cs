using Dalrenor.Core.Models;

namespace Dalrenor.Core.Preview;

/// <summary>
/// Source Monitor clip contracts. Kept in Core so playback eligibility stays UI-independent and
/// easy to test.
/// </summary>
public static class SourceMonitorPlayback
{
    /// <summary>
    /// Sequence clips are excluded from CanPlay; these strings are the text shown for them in place
    /// of playback.
    /// </summary>
    public const string SequencePlaceholder = "Sequence — nested timelines play on the Timeline tab";
    public const string SequenceAudioStatus = "Nested sequences play on the Timeline tab.";

    public static bool IsSequence(ClipType? type) => type == ClipType.sequence;

    /// <summary>True when a catalog clip can play in the embedded source monitor.</summary>
    public static bool CanPlay(ClipType? type) =>
        type is ClipType.video or ClipType.audio or ClipType.lottie;

    /// <summary>
    /// Source audio timelines come only from real media clips — video and audio.
    /// </summary>
    public static bool BuildsSourceAudioTimeline(ClipType type) =>
        type is ClipType.video or ClipType.audio;
}
