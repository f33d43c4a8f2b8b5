/*
 * Serves tool calls that inspect and edit the active timeline: it renders preview frames with
 * per-layer metadata, places clips into named layout slots, parses word-selection arguments, and
 * reports color-scope measurements. Session and timeline reads go through
 * ProjectHub.RunSerialized, while FFmpeg rendering, PNG encoding and pixel scans run after the
 * lock is released. ApplyLayout checks every argument and referenced clip or asset first. Only
 * then does it snapshot the timeline and call RecordBeforeEdit, and any exception thrown after
 * that point calls RollbackLastRecord before it propagates.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Effects;
using Dalrenor.Media.Playback;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// The result holds one JSON header with timeline and size facts, then for each chosen frame a
    /// JSON block of resolved layers followed by either a PNG or a text note. With endFrame after
    /// startFrame, up to maxFrames evenly spaced frames are taken, both ends included. For example,
    /// start 0, end 100 and maxFrames 5 give span 100, count 5 and frames 0, 25, 50, 75, 100.
    /// </summary>
    private static ToolCallResult InspectTimeline(JsonObject args)
    {
        // Snapshot the timeline + session under the ProjectHub lock: a tool
        // run's finish handler reads and replaces ActiveTimeline off-thread.
        var (session, timeline, playhead) = ProjectHub.RunSerialized(() =>
        {
            var s = GetSession();
            return (s, s.ActiveTimeline, PlayheadFrame(s, s.ActiveTimeline));
        });
        // When endFrame is given without startFrame, the range starts at 0 rather than at the
        // playhead. A negative startFrame is raised to 0.
        int? requestedEnd = args["endFrame"]?.GetValue<int>();
        int startFrame = Math.Max(0,
            args["startFrame"]?.GetValue<int>() ?? (requestedEnd.HasValue ? 0 : playhead));
        // maxFrames defaults to 5 and is clamped to 1..10, which bounds how many PNGs one call can
        // return.
        int maxFrames = Math.Clamp(args["maxFrames"]?.GetValue<int>() ?? 5, 1, 10);
        List<int> frames;
        // A missing endFrame, or one at or before startFrame, falls back to rendering the single
        // start frame.
        if (requestedEnd is int requestedEndValue && requestedEndValue > startFrame)
        {
            int span = requestedEndValue - startFrame;
            // Capping count at span + 1 keeps short ranges from asking for more frames than exist.
            // For example, start 10 and end 12 give count 3 and frames 10, 11, 12.
            int count = Math.Min(maxFrames, span + 1);
            frames = Enumerable.Range(0, count)
                .Select(i => startFrame + (int)Math.Round(span * (count == 1 ? 0d : (double)i / (count - 1))))
                .Distinct()
                .ToList();
        }
        else
        {
            frames = [startFrame];
        }

        // Scales the longer side down to at most 640 and never scales up. For example, 1920x1080
        // gives scale 1/3 and renders at 640x360, while a 320x240 timeline keeps scale 1.
        var scale = Math.Min(1d, 640d / Math.Max(timeline.Width, timeline.Height));
        int w = Math.Max(1, (int)Math.Round(timeline.Width * scale));
        int h = Math.Max(1, (int)Math.Round(timeline.Height * scale));
        // One renderer is shared across all frames of this call and disposed when the method
        // returns.
        using var renderer = new TimelineFrameRenderer(
            new FfmpegFrameSource(), session.Resolver.ForTransfer(), timelineLookup: SessionTimelineLookup.For(session));
        var content = new List<TextContent>();
        content.Add(TextContent.FromText(JsonSerializer.Serialize(new
        {
            status = "success",
            timelineId = timeline.Id,
            fps = timeline.Fps,
            numerator = timeline.Rate.Numerator,
            denominator = timeline.Rate.Denominator,
            dropFrame = timeline.UsesDropFrame,
            timelineSize = $"{timeline.Width}x{timeline.Height}",
            renderedSize = $"{w}x{h}",
            requestedFrames = frames
        })));
        foreach (var frame in frames)
        {
            // Clip metadata is captured under the lock too; only the async
            // FFmpeg render below runs lock-free. GetAwaiter().GetResult(), not
            // .Wait() -- inspect tool errors are reported inside a relayed
            // result, and an AggregateException-wrapped throw loses its "frame
            // N:" message.
            var layers = ProjectHub.RunSerialized(() =>
                TimelineFrameResolver.Resolve(timeline, frame, session.Resolver)
                    .Select(layer => new
                    {
                        clipId = layer.ClipId,
                        mediaRef = layer.MediaRef,
                        mediaType = layer.MediaType.ToString(),
                        sourceSeconds = Math.Round(layer.SourceSeconds, 3),
                        opacity = Math.Round(layer.Opacity, 3),
                        effects = layer.Effects?.Count(e => e.Enabled) ?? 0
                    })
                    .ToList());
            content.Add(TextContent.FromText(JsonSerializer.Serialize(new
            {
                frame,
                timeSeconds = Math.Round(frame / timeline.Rate.FramesPerSecond, 3),
                layers
            })));
            using var videoFrame = renderer.RenderAsync(timeline, frame, w, h).GetAwaiter().GetResult();
            // A null render is not an error: the frame gets a text note instead of an image, and
            // the loop moves on.
            if (videoFrame is null)
            {
                content.Add(TextContent.FromText($"frame {frame}: no visible video layers (offline media or empty timeline)."));
                continue;
            }

            var png = FfmpegPngEncoder.EncodeAsync(videoFrame).GetAwaiter().GetResult();
            content.Add(TextContent.FromPng(png));
        }

        return new ToolCallResult { IsError = false, Content = content };
    }

    /// <summary>
    /// Yields zero, one or two group keys. The prefixes keep a link group and a multicam group that
    /// share an id string from being treated as the same group.
    /// </summary>
    private static IEnumerable<string> GroupsOf(Clip clip)
    {
        if (!string.IsNullOrEmpty(clip.LinkGroupId)) yield return "link:" + clip.LinkGroupId;
        if (!string.IsNullOrEmpty(clip.MulticamGroupId)) yield return "multicam:" + clip.MulticamGroupId;
    }

    /// <summary>The short handle for <paramref name="id"/> (or the id itself if it
    /// isn't a known short id) -- for result messages and agent-facing names.</summary>
    private static string ShortIdForMessage(string id)
    {
        // The id universe is rebuilt on every call. Ids outside it, or ones missing from the
        // short-id map, are returned unchanged.
        var universe = CollectIdUniverse();
        return universe.Contains(id) && ToolIdShortener.ShortIdMap(universe).TryGetValue(id, out var shortId)
            ? shortId
            : id;
    }

    /// <summary>
    /// Each element becomes an inclusive (start, end) index pair. A whole number n becomes (n, n),
    /// and a two-number array becomes its two values cast to int. Anything else throws with the
    /// element's index, so one bad entry rejects the whole list.
    /// </summary>
    private static List<(int Start, int End)> ParseWordSpans(JsonArray raw)
    {
        var spans = new List<(int Start, int End)>(raw.Count);
        for (int i = 0; i < raw.Count; i++)
        {
            var node = raw[i];
            // The Math.Floor test admits only whole numbers as single indices, so 2.5 falls
            // through to the pair check and then throws.
            if (Num(node) is { } point && point == Math.Floor(point))
            {
                spans.Add(((int)point, (int)point));
                continue;
            }
            if (node is JsonArray pair && pair.Count == 2
                && Num(pair[0]) is { } start && Num(pair[1]) is { } end)
            {
                spans.Add(((int)start, (int)end));
                continue;
            }
            throw new InvalidOperationException($"words[{i}]: expected an integer index or an [start, end] pair.");
        }

        return spans;
    }

    /// <summary>
    /// Returns the normalized set of words to match. Entries that normalize to the same text, such
    /// as "Hello" and "hello", collapse into one. A null entry, or one that trims down to nothing,
    /// throws with its index.
    /// </summary>
    private static HashSet<string> ParseWordMatches(JsonArray raw)
    {
        var matches = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < raw.Count; i++)
        {
            string? text = raw[i]?.GetValue<string>();
            if (text is null) throw new InvalidOperationException($"matches[{i}]: expected a string.");
            string normalized = NormalizedWordMatch(text);
            if (normalized.Length == 0) throw new InvalidOperationException($"matches[{i}]: expected a non-empty word.");
            matches.Add(normalized);
        }

        return matches;
    }

    /// <summary>
    /// Trimming TrimmableWordChars from both ends and then lowercasing with the invariant culture
    /// makes matching case-insensitive and culture-independent.
    /// </summary>
    private static string NormalizedWordMatch(string text) =>
        text.Trim(TrimmableWordChars).ToLowerInvariant();

    /// <summary>
    /// Lays out either new clips (every slot has a mediaRef) or existing clips (every slot has
    /// clipIds). Each slot's clips get a static transform and crop from LayoutEngine.Place. It
    /// returns the mutation result together with a map from slot name to clip ids.
    /// </summary>
    private static object ApplyLayout(JsonObject args)
    {
        var session = GetSession();
        var timeline = session.ActiveTimeline;

        LayoutKind layout;
        // Parse failures from LayoutEngine are rethrown as InvalidOperationException with the same
        // message, the exception type every other validation failure in this method uses.
        try { layout = LayoutEngine.ParseKind(args["layout"]?.GetValue<string>() ?? ""); }
        catch (ArgumentException ex) { throw new InvalidOperationException(ex.Message); }

        LayoutFit fit;
        try { fit = LayoutEngine.ParseFit(args["fit"]?.GetValue<string>()); }
        catch (ArgumentException ex) { throw new InvalidOperationException(ex.Message); }

        if (args["slots"] is not JsonArray slotsArr || slotsArr.Count == 0)
            throw new InvalidOperationException("apply_layout needs a non-empty 'slots' array");

        // Slot names are the keys used to check the request: an unknown name, a repeated name or
        // an unfilled slot each throws.
        var schema = LayoutEngine.Slots(layout).ToDictionary(s => s.Name, s => s, StringComparer.Ordinal);
        var entries = new List<LayoutEntry>();
        var seenSlots = new HashSet<string>(StringComparer.Ordinal);
        var placedClipIds = new HashSet<string>(StringComparer.Ordinal);
        bool anyMediaRef = false, anyClipIds = false;

        for (int i = 0; i < slotsArr.Count; i++)
        {
            if (slotsArr[i] is not JsonObject obj) throw new InvalidOperationException($"slots[{i}] must be an object");
            string slotName = obj["slot"]?.GetValue<string>() ?? throw new InvalidOperationException($"slots[{i}]: slot is required");
            if (!schema.TryGetValue(slotName, out var slot))
                throw new InvalidOperationException($"slots[{i}]: '{slotName}' is not a slot of layout '{LayoutEngine.RawValue(layout)}'. Slots: {string.Join(", ", schema.Keys)}");
            if (!seenSlots.Add(slotName))
                throw new InvalidOperationException($"slots[{i}]: duplicate slot '{slotName}'");

            string? mediaRef = obj["mediaRef"]?.GetValue<string>();
            List<string>? clipIds = obj["clipIds"] is JsonArray idsArr ? ParseStringArray(idsArr).ToList() : null;

            // Exactly one — never both, never neither.
            if ((mediaRef is null) == (clipIds is null))
                throw new InvalidOperationException($"slots[{i}]: provide exactly one of 'mediaRef' or 'clipIds'");

            if (clipIds is { Count: 0 })
                throw new InvalidOperationException($"slots[{i}]: 'clipIds' must not be empty");

            // Reject a clip id listed under more than one slot: each clip can
            // take only one slot's rect.
            if (clipIds is { } ids)
            {
                // placedClipIds spans all slots, so a clip id repeated within one slot or across
                // two slots is rejected.
                foreach (var cid in ids)
                    if (!placedClipIds.Add(cid))
                        throw new InvalidOperationException($"slots[{i}]: clip '{cid}' is assigned to more than one slot; each clip can fill only one.");
            }

            // Mixing modes is allowed per slot here and rejected only after the loop, once every
            // slot has been seen.
            anyMediaRef |= mediaRef is not null;
            anyClipIds |= clipIds is not null;

            ValueTuple<double, double> anchor;
            // Anchor errors are prefixed with the slot index so the caller can tell which entry
            // failed.
            try { anchor = LayoutEngine.ResolveAnchor(obj["anchor"]?.GetValue<string>(), Num(obj["anchorX"]), Num(obj["anchorY"])); }
            catch (ArgumentException ex) { throw new InvalidOperationException($"slots[{i}]: {ex.Message}"); }

            entries.Add(new LayoutEntry(slot, mediaRef, clipIds, anchor));
        }

        // Every slot of the layout must be filled.
        var missingSlots = schema.Keys.Except(seenSlots).ToList();
        if (missingSlots.Count > 0)
            throw new InvalidOperationException("layout '" + LayoutEngine.RawValue(layout)
                + "' needs every slot filled. Missing: " + string.Join(", ", missingSlots));

        if (anyMediaRef && anyClipIds)
            throw new InvalidOperationException("apply_layout: don't mix 'mediaRef' and 'clipIds' — either place new clips (all mediaRef) or re-layout existing clips (all clipIds).");

        // The duration is endFrame minus startFrame, or 0 when endFrame is absent. For example,
        // start 30 and end 90 give 60 frames. A duration of 0 only matters in mediaRef mode, where
        // it fails the check below.
        int startFrame = args["startFrame"]?.GetValue<int>() ?? 0;
        int durationFrames = args["endFrame"]?.GetValue<int>() is int endFrameArg ? endFrameArg - startFrame : 0;

        var mediaById = new Dictionary<string, MediaManifestEntry>(StringComparer.Ordinal);

        if (anyMediaRef)
        {
            if (startFrame < 0) throw new InvalidOperationException($"startFrame must be >= 0 (got {startFrame})");
            if (durationFrames < 1)
                throw new InvalidOperationException("apply_layout placing new clips requires endFrame > startFrame.");

            foreach (var e in entries)
            {
                // Each mediaRef must name a manifest entry of type video or image. The entries are
                // stored by slot name for the creation pass.
                var media = session.Manifest.Entries.FirstOrDefault(m => m.Id == e.MediaRef)
                    ?? throw new InvalidOperationException($"slot '{e.Slot.Name}': media not found: {e.MediaRef}");
                if (media.Type is not (ClipType.video or ClipType.image))
                    throw new InvalidOperationException($"slot '{e.Slot.Name}': asset {e.MediaRef} is {media.Type}; layout slots take video or image.");
                mediaById[e.Slot.Name] = media;
            }
        }
        else
        {
            // Applying to existing clips: validate them BEFORE snapshotting or
            // mutating, so a bad id/type/overlap leaves the project untouched.
            ValidateLayoutClipIds(timeline, entries);
        }

        // The snapshot and edit record are taken only after validation, so rejected input never
        // records or changes anything.
        var beforeSnapshot = TakeTimelineSnapshot(timeline);
        session.RecordBeforeEdit();

        try
        {
            var slotClipIds = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            if (anyMediaRef)
            {
                // A layout is a stack of N mutually-overlapping frames — on ONE
                // track they'd collide. So: create one track PER slot, inserted
                // at index 0, in order of the slot's Z, so the highest-Z slot
                // ends up at index 0. Each track holds its own clip for the
                // layout range.

                var slotTrack = new Dictionary<string, Track>(StringComparer.Ordinal);
                // Slots are inserted at index 0 in ascending Z, so each new track lands above the
                // previous one. For example, slots with Z 0 and 1 end up at index 1 and index 0,
                // and existing tracks shift down by two.
                foreach (var slot in LayoutEngine.Slots(layout).OrderBy(s => s.Z))
                {
                    var track = new Track { Type = ClipType.video };
                    timeline.Tracks.Insert(0, track);
                    slotTrack[slot.Name] = track;
                }

                foreach (var e in entries)
                {
                    var media = mediaById[e.Slot.Name];
                    var clip = new Clip
                    {
                        MediaRef = media.Id,
                        MediaType = media.Type,
                        SourceClipType = media.Type,
                        StartFrame = startFrame,
                        DurationFrames = durationFrames
                    };
                    // Each slot's clip goes on that slot's own track and spans the whole layout
                    // range.
                    slotTrack[e.Slot.Name].Clips.Add(clip);
                    slotClipIds[e.Slot.Name] = [clip.Id];
                }
            }
            else
            {
                // The exactly-one rule plus the no-mixing check ensure every entry has ClipIds in
                // this branch.
                foreach (var e in entries) slotClipIds[e.Slot.Name] = e.ClipIds!;
            }

            // Assign each slot's transform to its clips (works for new + existing ids).
            foreach (var e in entries)
            {
                foreach (var cid in slotClipIds[e.Slot.Name])
                {
                    var (clip, _) = FindClipWithTrack(timeline, cid);
                    // Ids were validated or just created, so a miss here is skipped rather than
                    // thrown.
                    if (clip is null) continue;
                    // A clip whose media is missing from the manifest passes 0x0 source dimensions
                    // to Place.
                    var (sw, sh) = LayoutSourceDimensions(session, clip);

                    // The fit enum is turned back into the string form Place takes. The slot's
                    // anchor coordinates are passed through as given.
                    var (t, crop) = LayoutEngine.Place(layout, e.Slot.Name,
                        sw, sh, timeline.Width, timeline.Height, fit == LayoutFit.Fit ? "fit" : "fill", null, e.Anchor.Item1, e.Anchor.Item2);

                    // A static rect — clear any keyframe tracks so they don't override it.
                    (clip.Transform, clip.Crop) = (t, crop);
                    // Keyframe tracks are cleared so the static rect just assigned is what
                    // renders.
                    clip.PositionTrack = null;
                    clip.ScaleTrack = null;
                    clip.RotationTrack = null;
                    clip.CropTrack = null;
                }
            }

            session.MarkDirty();

            // Lists the affected clip ids in slot-entry order, for GetMutationResult.
            var all = slotClipIds.Values.SelectMany(v => v).ToList();
            var notes = new List<string>();
            // New clips stack on their own tracks per slot (above the existing
            // content); existing clips keep their current track order.
            if (!anyMediaRef)
                notes.Add("Stacking follows current track order (index 0 on top); fix with manage_tracks reorder if an inset isn't on top.");
            return GetMutationResult(session, beforeSnapshot, all, new Dictionary<string, object?>
            {
                ["layout"] = LayoutEngine.RawValue(layout),
                ["slots"] = slotClipIds
            }, notes);
        }
        catch
        {
            // Reverts the edit record taken before the mutation, then rethrows so the tool still
            // reports the original error.
            session.RollbackLastRecord();
            throw;
        }
    }

    /// <summary>
    /// Searches tracks from index 0 and returns the first match along with its track index, or
    /// (null, -1) when no track holds the id.
    /// </summary>
    private static ValueTuple<Clip?, int> FindClipWithTrack(Timeline timeline, string clipId)
    {
        for (int i = 0; i < timeline.Tracks.Count; i++)
        {
            var clip = timeline.Tracks[i].Clips.FirstOrDefault(c => c.Id == clipId);
            if (clip is not null) return (clip, i);
        }
        return (null, -1);
    }

    /// <summary>
    /// A clip whose media is not in the manifest gets (0, 0) instead of an exception.
    /// </summary>
    private static (double width, double height) LayoutSourceDimensions(ProjectSession session, Clip clip)
    {
        var media = session.Manifest.Entries.FirstOrDefault(m => m.Id == clip.MediaRef);
        return (media?.SourceWidth ?? 0, media?.SourceHeight ?? 0);
    }

    /// Validates existing `clipIds` layouts before any mutation. Every clip
    /// must exist and be video/image, and no two clips of different slots on
    /// the SAME track may overlap in time. Overlaps on DIFFERENT tracks are
    /// fine (they composite in track order).
    private static void ValidateLayoutClipIds(Timeline timeline, List<LayoutEntry> entries)
    {
        // Clips are grouped by track index so overlap is checked only between clips on the same
        // track. Clips of the same slot may share a track.
        var clipsByTrack = new Dictionary<int, List<(string Slot, int Start, int End)>>();
        var slotIntervals = new Dictionary<string, List<(int Start, int End)>>(StringComparer.Ordinal);
        foreach (var e in entries)
        {
            foreach (var cid in e.ClipIds!)
            {
                var (clip, track) = FindClipWithTrack(timeline, cid);
                if (clip is null)
                    throw new InvalidOperationException($"slot '{e.Slot.Name}': clip not found: {cid}");
                if (clip.MediaType is not (ClipType.video or ClipType.image))
                    throw new InvalidOperationException($"slot '{e.Slot.Name}': clip {cid} is {clip.MediaType}; layout applies to video/image clips.");
                int start = clip.StartFrame, end = clip.EndFrame;
                if (clipsByTrack.TryGetValue(track, out var onTrack))
                {
                    foreach (var other in onTrack)
                        if (other.Slot != e.Slot.Name && start < other.End && other.Start < end)
                            throw new InvalidOperationException($"clips in slots '{other.Slot}' and '{e.Slot.Name}' are on the same track and their times overlap; only the first would render. Move them to separate tracks (or place new clips with mediaRef) so every region shows.");
                }
                else clipsByTrack[track] = onTrack = [];
                onTrack.Add((e.Slot.Name, start, end));
                if (!slotIntervals.TryGetValue(e.Slot.Name, out var ivs))
                    slotIntervals[e.Slot.Name] = ivs = [];
                ivs.Add((start, end));
            }
        }

        // Multiple regions drawn at once means every slot must share at least
        // one play frame.
        if (entries.Count > 1
            && !slotIntervals.Values.SelectMany(iv => iv.Select(x => x.Start))
                .Any(f => slotIntervals.Values.All(iv => iv.Any(x => x.Start <= f && f < x.End))))
            throw new InvalidOperationException(
                "the selected clips never play at the same time, so no single frame shows every region. "
                + "Overlap their timeline ranges (or place new clips with mediaRef) before laying them out.");
    }

    /// <summary>
    /// Measures the subject's scopes and returns the readout labeled with the subject. An optional
    /// reference asset is measured the same way, and referenceGap reports each metric as subject
    /// minus reference, passed through Round3.
    /// </summary>
    private static object InspectColor(JsonObject args)
    {
        string? clipId = args["clipId"]?.GetValue<string>();
        string? mediaRef = args["mediaRef"]?.GetValue<string>();
        if (clipId is null && mediaRef is null)
            throw new InvalidOperationException("inspect_color requires clipId or mediaRef.");
        // atFrame is passed straight to resolution. Null is left for MeasureScopesResolve to
        // handle.
        int? atFrame = args["atFrame"]?.GetValue<int>();

        // The pixel scan runs outside ResolveScopeSubject's ProjectHub lock.
        var subject = ResolveScopeSubject(clipId, mediaRef, atFrame);
        var report = MeasureScopes(subject);

        var readout = ScopeReadout(report);
        readout["subject"] = subject.Label;

        if (args["reference"]?.GetValue<string>() is { } reference)
        {
            // The reference is always resolved as a mediaRef, with no clip and no frame.
            var refReport = MeasureScopes(ResolveScopeSubject(null, reference, null));
            readout["referenceGap"] = new Dictionary<string, object?>
            {
                ["lumaBlack"] = Round3(report.LumaBlack - refReport.LumaBlack),
                ["lumaWhite"] = Round3(report.LumaWhite - refReport.LumaWhite),
                ["lumaMean"] = Round3(report.LumaMean - refReport.LumaMean),
                ["warmCool"] = Round3(report.WarmCoolBias - refReport.WarmCoolBias),
                ["greenMagenta"] = Round3(report.GreenMagentaBias - refReport.GreenMagentaBias),
                ["saturation"] = Round3(report.SaturationMean - refReport.SaturationMean)
            };
        }

        return readout;
    }

    /// Locks only for the metadata snapshot; the caller's render and pixel
    /// scan run lock-free.
    private static ScopeSubject ResolveScopeSubject(string? clipId, string? mediaRef, int? atFrame) =>
        ProjectHub.RunSerialized(() =>
        {
            var label = MeasureScopesResolve(
                GetSession(), clipId, mediaRef, atFrame, out var subjectPath, out var seconds, out var effects, out var playhead);
            return new ScopeSubject(subjectPath, seconds, effects, playhead, label);
        });
}
