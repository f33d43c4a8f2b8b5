using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrenor.Core.Editing;

namespace Dalrenor.Core.Models;

/// A transition bridging the tail of clip A and the head of clip B
/// over DurationFrames frames.
public sealed class Transition
{
    /// <summary>The transition's kind. Setting an audio kind records it as
    /// the transition's audio curve and leaves the stored kind at
    /// CrossDissolve; reading returns the audio curve when one is set.</summary>
    [JsonIgnore]
    public TransitionType Type
    {
        // The audio curve takes precedence, so an audio kind reads back as itself, not as
        // CrossDissolve.
        get => StoredAudioCurve ?? StoredType;
        set
        {
            // The curve is assigned first because the next line depends on it. A non-audio kind
            // clears any earlier audio curve.
            StoredAudioCurve = TransitionBlocks.IsAudio(value) ? value : null;
            StoredType = StoredAudioCurve != null ? TransitionType.CrossDissolve : value;
        }
    }

    /// <summary>The raw stored audio curve — the single persisted place the
    /// audio curve lives. Omitted from the saved file when not set.</summary>
    [JsonInclude]
    [JsonPropertyName("audioCurve")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TransitionType? StoredAudioCurve { get; private set; }

    /// <summary>The raw stored kind — setting Type to an
    /// audio kind leaves this at CrossDissolve (see Type's setter).</summary>
    [JsonInclude]
    [JsonPropertyName("type")]
    public TransitionType StoredType { get; private set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = Timeline.NewId();

    [JsonPropertyName("durationFrames")]
    public int DurationFrames { get; set; }

    /// <summary>
    /// ClipIdA names the clip whose tail is bridged, and ClipIdB the clip whose head is bridged.
    /// Both stay empty until assigned.
    /// </summary>
    [JsonPropertyName("clipIdA")]
    public string ClipIdA { get; set; } = "";

    [JsonPropertyName("clipIdB")]
    public string ClipIdB { get; set; } = "";
}

/// The transition resolved against the actual timeline: the pair it bridges
/// plus its derived placement. `Transition` itself stays the pure, serializable
/// core (Type + DurationFrames + two clip ids); everything derived lives here
/// instead, computed per query rather than stored.
public sealed class ResolvedTransition
{
    public Transition Transition { get; }

    public int TrackIndex { get; }

    public Clip ClipA { get; }
    public Clip ClipB { get; }

    /// Resolved duration in frames.
    public int Frames { get; }

    /// Centered on the cut between the two clips.
    public int CutFrame => ClipB.StartFrame;
    /// <summary>
    /// Integer division puts the odd frame after the cut: with Frames 9 and the cut at 100,
    /// StartFrame is 96 and EndFrame is 105.
    /// </summary>
    public int StartFrame => CutFrame - Frames / 2;
    public int EndFrame => StartFrame + Frames;

    /// <summary>
    /// The range is half-open, so EndFrame itself is inactive and exactly Frames frames are active.
    /// </summary>
    public bool IsActiveAt(int frame) => frame >= StartFrame && frame < EndFrame;

    public ResolvedTransition(Transition transition, int trackIndex, Clip clipA, Clip clipB, int frames)
    {
        Transition = transition; TrackIndex = trackIndex; ClipA = clipA; ClipB = clipB; Frames = frames;
    }
}
