using System.Text.Json;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.Captions;

/// <summary>Result of building text-caption clips from SRT/VTT cue entries.</summary>
public sealed class CaptionImportResult
{
    public List<Clip> Clips { get; } = new();
    /// <summary>Human-readable cue warnings (dropped/trimmed) for diagnostics.</summary>
    public List<string> Warnings { get; } = new();
}

/// <summary>Caption timing conversion, text-clip construction from parsed SRT/VTT
/// entries, and SRT/VTT export from caption clips.</summary>
public static class CaptionImporter
{
    /// <summary>Frame from seconds, rounding half away from zero.</summary>
    public static int FrameFromSeconds(double seconds, double fps)
    {
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps), "fps must be positive");
        // Half-frame times round away from zero. For example, 0.5s at 25 fps is 12.5, which
        // becomes frame 13.
        return (int)Math.Round(seconds * fps, MidpointRounding.AwayFromZero);
    }

    /// <summary>Seconds from a frame index at the given fps.</summary>
    public static double SecondsFromFrame(int frame, double fps)
    {
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps), "fps must be positive");
        return frame / fps;
    }

    /// <summary>
    /// Builds text clips (not yet placed on a track) from caption cue entries: shared
    /// caption group id, one serialized style snapshot, cue text preserved exactly,
    /// timing derived from seconds. Gap handling and overlap resolution are applied via
    /// <see cref="CaptionSpecBuilder"/>; cues it drops or trims are reported as warnings.
    /// <c>transformFor</c> can supply per-clip transforms (overriding <paramref
    /// name="transform"/>).
    /// </summary>
    public static CaptionImportResult BuildTextClips(
        IReadOnlyList<CaptionEntry> entries, double fps,
        TextStyle? style = null, Transform? transform = null,
        string? captionGroupId = null,
        double maximumGapSeconds = 0.0,
        Func<string, Transform?>? transformFor = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps), "fps must be positive");
        var result = new CaptionImportResult();
        // Cues are ordered by start time before framing, so clips and warnings follow timeline
        // order rather than input order. OrderBy is stable, so cues with equal starts keep their
        // input order.
        var sorted = entries.OrderBy(e => e.StartSeconds).ToList();
        var groupId = captionGroupId ?? Timeline.NewId();
        // The style is serialized once, and the same element is assigned to every clip in the
        // group.
        var styleElement = JsonSerializer.SerializeToElement(style ?? new TextStyle(), JsonOptions.ForProject);
        var clips = new List<Clip>(sorted.Count);
        var cuesByClip = new List<(Clip clip, int cueIndex, int startFrame, int duration)>(sorted.Count);
        foreach (var e in sorted)
        {
            // Negative start times clamp to frame 0. The end frame is not clamped, so the duration
            // is measured from the clamped start.
            var start = Math.Max(0, FrameFromSeconds(e.StartSeconds, fps));
            var end = FrameFromSeconds(e.EndSeconds, fps);
            // Every cue gets at least one frame, even when its end rounds to or before its start.
            // For example, 0.01s to 0.02s at 30 fps is frames 0 to 1, duration 1. An inverted cue
            // also gets duration 1.
            var duration = Math.Max(1, end - start);
            var clip = new Clip
            {
                MediaRef = string.Empty,
                MediaType = ClipType.text,
                SourceClipType = ClipType.text,
                StartFrame = start,
                DurationFrames = duration,
                CaptionGroupId = groupId,
                TextContent = e.Text,
                TextStyle = styleElement,
            };
            // A per-cue transform from transformFor takes precedence. The shared transform is
            // cloned per clip so clips never share one Transform instance.
            var cueTransform = transformFor?.Invoke(e.Text);
            if (cueTransform is not null) clip.Transform = cueTransform;
            else if (transform is not null) clip.Transform = CloneTransform(transform);
            clips.Add(clip);
            cuesByClip.Add((clip, e.Index, start, duration));
        }
        // Shared maximum-gap compression rule.
        CaptionSpecBuilder.Apply(clips, fps, maximumGapSeconds);
        foreach (var cue in cuesByClip)
        {
            // Apply can remove clips from the list, so a cue whose clip is no longer present by
            // reference was dropped. Reference identity is used because two cues may build
            // equal-looking clips.
            if (!clips.Any(c => ReferenceEquals(c, cue.clip)))
            {
                result.Warnings.Add($"Cue {cue.cueIndex}: dropped; a later cue starts on or before its start frame.");
            }
            else if (cue.clip.DurationFrames < cue.duration || cue.clip.StartFrame != cue.startFrame)
            {
                result.Warnings.Add($"Cue {cue.cueIndex}: trimmed to the next cue's start to avoid overlap.");
            }
        }
        result.Clips.AddRange(clips);
        return result;
    }

    /// <summary>
    /// Imports cues as one undoable edit: ensures a video track (a new one inserted at
    /// index 0, or an existing video track with an overlap check), builds clips via
    /// <see cref="BuildTextClips"/>, and marks the session dirty. On failure the
    /// recorded edit is rolled back.
    /// </summary>
    public static EditResult ImportCaptions(
        ProjectSession session, IReadOnlyList<CaptionEntry> entries,
        int? trackIndex = null, TextStyle? style = null, Transform? transform = null,
        double maximumGapSeconds = 0.0,
        Func<string, Transform?>? transformFor = null,
        string? captionGroupId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0) return EditResult.Fail("no caption entries to import");
        // The edit is recorded before any change. Every failure path after this point must roll it
        // back, or a stray undo entry remains.
        session.RecordBeforeEdit();
        var timeline = session.ActiveTimeline;
        var built = BuildTextClips(entries, timeline.Rate.FramesPerSecond, style, transform,
            captionGroupId, maximumGapSeconds, transformFor);
        if (built.Clips.Count == 0)
        {
            session.RollbackLastRecord();
            return EditResult.Fail("no importable caption cues");
        }
        Track target;
        if (trackIndex.HasValue)
        {
            var index = trackIndex.Value;
            if (index < 0 || index >= timeline.Tracks.Count)
            {
                session.RollbackLastRecord();
                return EditResult.Fail($"trackIndex {index} out of range");
            }
            target = timeline.Tracks[index];
            if (target.Type != ClipType.video)
            {
                session.RollbackLastRecord();
                return EditResult.Fail("captions require a video track");
            }
            // Any overlap between an imported clip and an existing clip fails the whole import. No
            // clip is added partially.
            foreach (var newClip in built.Clips)
            {
                // Ranges are treated as half-open, so a clip ending exactly where another starts
                // does not overlap.
                var overlaps = target.Clips.Any(c =>
                    c.StartFrame < newClip.EndFrame && newClip.StartFrame < c.EndFrame);
                if (overlaps)
                {
                    session.RollbackLastRecord();
                    return EditResult.Fail($"caption clips would overlap existing clips on track {index}");
                }
            }
        }
        else
        {
            target = new Track { Type = ClipType.video };
            // A new caption track is inserted at index 0, which shifts the indices of every
            // existing track by one.
            timeline.Tracks.Insert(0, target);
        }
        target.Clips.AddRange(built.Clips);
        // The track's clips are kept ordered by start frame after merging the new clips in.
        target.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>Caption clips reconstructed as parseable SRT/VTT cues at the given fps,
    /// sorted by start frame, with 1-based indices.</summary>
    public static List<CaptionEntry> ToEntries(IEnumerable<Clip> clips, double fps)
    {
        ArgumentNullException.ThrowIfNull(clips);
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps), "fps must be positive");
        // Text clips with empty or whitespace-only content are skipped. Numbering is 1-based and
        // assigned after sorting, so indices stay contiguous.
        return clips
            .Where(c => c.MediaType == ClipType.text && !string.IsNullOrWhiteSpace(c.TextContent))
            .OrderBy(c => c.StartFrame)
            .Select((c, i) => new CaptionEntry
            {
                Index = i + 1,
                StartSeconds = SecondsFromFrame(c.StartFrame, fps),
                EndSeconds = SecondsFromFrame(c.EndFrame, fps),
                Text = c.TextContent!,
            })
            .ToList();
    }

    public static string ExportSrt(IEnumerable<Clip> clips, double fps)
        => SrtParser.Serialize(ToEntries(clips, fps));

    public static string ExportVtt(IEnumerable<Clip> clips, double fps)
        => VttParser.Serialize(ToEntries(clips, fps));

    private static Transform CloneTransform(Transform t) => new()
    {
        CenterX = t.CenterX,
        CenterY = t.CenterY,
        Width = t.Width,
        Height = t.Height,
        Rotation = t.Rotation,
        FlipHorizontal = t.FlipHorizontal,
        FlipVertical = t.FlipVertical,
    };
}
