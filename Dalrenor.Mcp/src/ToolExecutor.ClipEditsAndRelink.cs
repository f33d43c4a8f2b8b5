/*
 * Turns JSON tool arguments into edits of the active timeline (ripple deletes, clip property
 * patches, attribute copies, linking, edge trims), relinks of media files, and cancellation of
 * generation jobs. Most mutating tools follow one path: fetch the session, validate and convert
 * the arguments into plain types, snapshot the active timeline, make a single EditCommands call,
 * throw InvalidOperationException with its error on failure, and return GetMutationResult built
 * from the session and that snapshot. Relinking runs two ProjectHub.RunSerialized sections with a
 * media probe between them. Cancellation combines the manifest entry, the PendingGenerations store
 * and the shared _generationCancellations table to choose a phase, and it returns a status
 * dictionary rather than throwing when the job can no longer be canceled.
 */
using System.Text.Json.Nodes;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Generation;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media;

namespace Dalrenor.Mcp;

/// <summary>
/// Executes MCP tool calls by delegating to ProjectSession and EditCommands.
/// </summary>
public static partial class ToolExecutor
{
    /// <summary>
    /// Checks the arguments and turns each range into a clamped integer frame span, either inside
    /// one clip or across a whole track. It then merges overlapping spans, widens the set of cut
    /// tracks through links, and performs one ripple delete. The extra result fields report how
    /// many frames were removed and how many ranges collapsed to nothing.
    /// </summary>
    private static object RippleDeleteRanges(JsonObject args)
    {
        var session = GetSession();
        // The snapshot is taken before any validation, so a call that fails validation throws and
        // the snapshot is never used.
        var beforeSnapshot = TakeTimelineSnapshot(session.ActiveTimeline);

        var clipId = args["clipId"]?.GetValue<string>();
        var trackIndexNode = args["trackIndex"];
        if (args["ranges"] is not JsonArray ranges || ranges.Count == 0)
            throw new InvalidOperationException("Missing or empty 'ranges' array");

        // "seconds" maps ranges through source media (media-backed clips only); "frames" is direct.
        var units = args["units"]?.GetValue<string>() ?? "frames";
        // A missing units value defaults to "frames". Any other string, including different casing
        // such as "Frames", is rejected.
        if (units != "seconds" && units != "frames")
            throw new InvalidOperationException($"units must be 'seconds' or 'frames' (got '{units}')");

        // Exactly one scope: a clip's own coordinates (seconds allowed) or a whole-track
        // project-frame span (the defensible way to cut multiple discontiguous ranges in
        // one call, e.g. several 1-frame flash frames on one track).
        if ((clipId is null) == (trackIndexNode is null))
            throw new InvalidOperationException("Provide exactly one of 'clipId' (cut within a single clip; allows 'seconds') or 'trackIndex' (cut project-frame ranges spanning a whole track in one call).");

        // Per-track opt-out so callers can exempt a track from lift/ripple sync-locking.
        var ignoreNode = args["ignoreSyncLockedTracks"];
        // The ignore list is only validated here. Each element must be a number with no fractional
        // part, so 2 and 2.0 pass, while 2.5 or a null element throws with its index.
        if (ignoreNode is not null)
        {
            if (ignoreNode is not JsonArray ignoreArr)
                throw new InvalidOperationException("ignoreSyncLockedTracks must be an array of track indices.");
            for (int k = 0; k < ignoreArr.Count; k++)
            {
                var elem = ignoreArr[k];
                var v = elem is null ? null : Num(elem);
                if (!v.HasValue || v.Value != Math.Floor(v.Value))
                    throw new InvalidOperationException($"ignoreSyncLockedTracks[{k}]: expected an integer track index.");
            }
        }

        // Each range holds raw doubles and must satisfy start < end. For example [10,10] is
        // rejected outright, whereas a range that only becomes empty after clamping is counted as
        // skipped instead.
        var parsedRanges = new List<(double a, double b)>();
        for (int i = 0; i < ranges.Count; i++)
        {
            if (ranges[i] is not JsonArray pair || pair.Count != 2)
                throw new InvalidOperationException($"ranges[{i}]: expected [start, end]");
            // Num yields null for non-numeric nodes; together with the IsFinite check this turns
            // strings, NaN and infinities into the same error.
            var a = Num(pair[0]); var b = Num(pair[1]);
            if (a is null || b is null || !double.IsFinite(a.Value) || !double.IsFinite(b.Value))
                throw new InvalidOperationException($"ranges[{i}]: start and end must be numbers");
            if (b.Value <= a.Value)
                throw new InvalidOperationException($"ranges[{i}]: end ({b.Value}) must be greater than start ({a.Value})");
            parsedRanges.Add((a.Value, b.Value));
        }

        // Values at or below min snap to min, values at or above max snap to max, and anything in
        // between rounds half away from zero. With min 100 and max 160: 99.7 gives 100, 120.5
        // gives 121, and 200 gives 160.
        static int ClampFrame(double value, int min, int max)
        {
            if (value <= min) return min;
            if (value >= max) return max;
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        var frameRanges = new List<(int a, int b)>();
        // Counts ranges that become empty or inverted after mapping and clamping. The count is
        // reported as rangesIgnored and does not fail the call while at least one range survives.
        int skipped = 0;

        var timeline = session.ActiveTimeline;
        int trackIndex = -1;
        if (clipId is not null)
        {
            Clip? clip = null;
            // Tracks are searched in index order and the first clip with a matching Id wins. Its
            // track index becomes the ripple track.
            for (int i = 0; i < timeline.Tracks.Count; i++)
            {
                clip = timeline.Tracks[i].Clips.FirstOrDefault(c => c.Id == clipId);
                if (clip is not null)
                {
                    trackIndex = i;
                    break;
                }
            }
            if (clip is null)
                throw new InvalidOperationException($"Clip not found: {clipId}");

            // The clip covers project frames [StartFrame, clipEnd); every mapped endpoint is
            // clamped into that window.
            int clipEnd = clip.StartFrame + clip.DurationFrames;
            // In seconds mode the value goes through ToTimelineFrame and is allowed only on video
            // or audio clips. In frames mode the value is already a project frame. Example: clip
            // at 100 with duration 60 and frame range [90,130] becomes (100,130).
            int MapAndClamp(double secondOrFrame)
            {
                double mapped;
                if (units == "seconds")
                {
                    if (clip.MediaType is not (ClipType.video or ClipType.audio))
                        throw new InvalidOperationException($"Couldn't map source time {secondOrFrame} on clip {clipId} (media clips only).");
                    mapped = ToTimelineFrame(secondOrFrame, units, timeline, clip);
                }
                else
                    mapped = secondOrFrame; // frames are already timeline project frames.
                return ClampFrame(mapped, clip.StartFrame, clipEnd);
            }
            foreach (var (a, b) in parsedRanges)
            {
                var fa = MapAndClamp(a);
                var fb = MapAndClamp(b);
                // A range lying wholly outside the clip clamps both ends to the same edge. For
                // instance [200,300] on a clip spanning 100..160 becomes (160,160) and is counted
                // as skipped.
                if (fb > fa) frameRanges.Add((fa, fb)); else skipped++;
            }

            // Fails only when every range was skipped; partial overlap is enough to proceed.
            if (frameRanges.Count == 0)
                throw new InvalidOperationException($"No ranges fall within clip {clipId} (frames {clip.StartFrame}..{clipEnd}). In '{units}' units, ranges must overlap the clip's visible span.");
        }
        else
        {
            // Whole-track, project-frame ranges: one call cuts any discontiguous set of frames/moments on a
            // track (e.g. a list of 1-frame flash frames).
            if (units != "frames")
                throw new InvalidOperationException("units 'seconds' requires a clipId for source-media mapping; with trackIndex, ranges are project frames.");
            // The exactly-one check above guarantees trackIndexNode is non-null on this branch,
            // which the null-forgiving operator relies on.
            trackIndex = ReadOptionalInt(trackIndexNode, "trackIndex")!.Value;
            if (trackIndex < 0 || trackIndex >= timeline.Tracks.Count)
                throw new InvalidOperationException($"Track index out of range: {trackIndex}");
            foreach (var (a, b) in parsedRanges)
            {
                // Track ranges clamp to [0, TotalFrames] with no clip bounds. With TotalFrames
                // 500, [480,520] becomes (480,500).
                var fa = ClampFrame(a, 0, timeline.TotalFrames);
                var fb = ClampFrame(b, 0, timeline.TotalFrames);
                if (fb > fa) frameRanges.Add((fa, fb)); else skipped++;
            }
            if (frameRanges.Count == 0)
                throw new InvalidOperationException($"No valid project-frame ranges to delete on track {trackIndex}.");
        }

        // A clip lifted by a ripple delete is linked-expanded across tracks; plan that once —
        // over the combined, merged range set — so cutting an A/V-linked clip stays in sync.
        var merged = new List<(int a, int b)>();
        // Ranges are sorted by start, and any range whose start is at or before the previous end
        // is folded into it, so touching ranges merge too. Example:
        // (10,20),(15,30),(30,35),(40,41) becomes (10,35),(40,41).
        foreach (var rng in frameRanges.OrderBy(r => r.a))
        {
            if (merged.Count > 0 && rng.a <= merged[^1].b)
                merged[^1] = (merged[^1].a, Math.Max(merged[^1].b, rng.b));
            else
                merged.Add(rng);
        }
        // The link expansion starts from the single scope track and uses the merged ranges. The
        // resulting track list, not just trackIndex, is what the ripple delete acts on.
        var cutTracks = LinkedCutTracks(
            session, [trackIndex],
            merged.Select(r => new FrameRange(r.a, r.b)).ToList());
        var result = EditCommands.RippleDeleteRanges(session, cutTracks, merged);
        if (!result.Ok)
            throw new InvalidOperationException(result.Error ?? "Failed to ripple delete");

        // This value is the total length of the merged spans; in the example above it is 25 + 1 =
        // 26. It is counted once over the ranges, not once per cut track.
        var extra = new Dictionary<string, object?>
        {
            ["removedFrames"] = merged.Sum(r => r.b - r.a)
        };
        // rangesIgnored is added only when at least one range was dropped, so its absence means
        // every range was used.
        if (skipped > 0)
            extra["rangesIgnored"] = skipped;

        return GetMutationResult(session, beforeSnapshot, extra: extra);
    }

    /// <summary>
    /// Builds one ClipPropertyEdit patch from optional fields and applies it to every listed clip
    /// in a single EditCommands call. Fields that are absent stay null, and the touched clip ids
    /// and notes from the command are passed back to the caller.
    /// </summary>
    private static object SetClipProperties(JsonObject args)
    {
        var session = GetSession();
        var beforeSnapshot = TakeTimelineSnapshot(session.ActiveTimeline);

        if (args["clipIds"] is not JsonArray clipIdsArr)
            throw new InvalidOperationException("clipIds is required");

        // Optional nested edits. Each sub-object is fully validated at the edge (unknown
        // keys rejected) before the command runs, so a bad rect/crop can't half-apply while
        // the scalar fields succeed.
        TransformEdit? transformPatch = null;
        // The pattern `is { }` matches only when the key is present with a non-null value; JSON
        // null is treated as absent.
        if (args["transform"] is { } tNode)
        {
            if (tNode is not JsonObject tObj)
                throw new InvalidOperationException("transform must be an object");
            RejectUnknownKeys(tObj, "transform",
                "centerX", "centerY", "width", "height", "rotation", "flipHorizontal", "flipVertical");
            transformPatch = new TransformEdit(
                OptionalDouble(tObj, "centerX", "transform.centerX"),
                OptionalDouble(tObj, "centerY", "transform.centerY"),
                OptionalDouble(tObj, "width", "transform.width"),
                OptionalDouble(tObj, "height", "transform.height"),
                OptionalBool(tObj, "flipHorizontal", "transform.flipHorizontal"),
                OptionalBool(tObj, "flipVertical", "transform.flipVertical"),
                OptionalDouble(tObj, "rotation", "transform.rotation"));
            // A transform object that produces no field to set (HasAny is false) is refused
            // instead of being applied as a no-op.
            if (!transformPatch.HasAny)
                throw new InvalidOperationException("transform needs at least one field to set");
        }

        CropEdit? cropPatch = null;
        if (args["crop"] is { } cNode)
        {
            if (cNode is not JsonObject cObj)
                throw new InvalidOperationException("crop must be an object");
            RejectUnknownKeys(cObj, "crop", "top", "right", "bottom", "left");
            cropPatch = new CropEdit(
                OptionalDouble(cObj, "top", "crop.top"),
                OptionalDouble(cObj, "right", "crop.right"),
                OptionalDouble(cObj, "bottom", "crop.bottom"),
                OptionalDouble(cObj, "left", "crop.left"));
            // Same rule as transform: a crop object with no side set is an error, not an empty
            // patch.
            if (!cropPatch.HasAny)
                throw new InvalidOperationException("crop needs at least one side (top, right, bottom, left)");
        }

        var clipIds = new List<string>();
        // Null elements in clipIds are skipped silently. An empty array is not refused here and is
        // left to SetClipPropertiesForAgent.
        foreach (var idNode in clipIdsArr)
        {
            if (idNode is not null) clipIds.Add(idNode.GetValue<string>());
        }
        // Hoist MCP argument marshalling (JsonNode → plain types) here; EditCommands is MCP-free.
        var edit = new ClipPropertyEdit
        {
            DurationFrames = ReadOptionalInt(args["durationFrames"], "durationFrames"),
            TrimStartFrame = ReadOptionalInt(args["trimStartFrame"], "trimStartFrame"),
            TrimEndFrame = ReadOptionalInt(args["trimEndFrame"], "trimEndFrame"),
            Speed = OptionalDouble(args, "speed", "speed"),
            Volume = OptionalDouble(args, "volume", "volume"),
            Opacity = OptionalDouble(args, "opacity", "opacity"),
            Transform = transformPatch,
            Crop = cropPatch,
            FadeInFrames = ReadOptionalInt(args["fadeInFrames"], "fadeInFrames"),
            FadeOutFrames = ReadOptionalInt(args["fadeOutFrames"], "fadeOutFrames"),
            FadeInCurve = ParseOptionalInterpolation(args["fadeInCurve"], "fadeInCurve"),
            FadeOutCurve = ParseOptionalInterpolation(args["fadeOutCurve"], "fadeOutCurve"),
            Enabled = OptionalBool(args, "enabled", "enabled"),
            BlendMode = args["blendMode"]?.GetValue<string>(),
        };
        // The result carries an Outcome plus the TouchedClipIds and Notes that are forwarded to
        // GetMutationResult.
        var result = EditCommands.SetClipPropertiesForAgent(session, clipIds, edit);
        if (!result.Outcome.Ok)
            throw new InvalidOperationException(result.Outcome.Error ?? "Failed to set clip properties");

        return GetMutationResult(session, beforeSnapshot, result.TouchedClipIds.ToList(), notes: result.Notes.ToList());
    }

    // ── Focused attribute / linking / trim tools ──

    private static Interpolation? ParseOptionalInterpolation(JsonNode? node, string path)
    {
        // A missing or JSON-null node means "leave the curve unchanged". Non-string or blank
        // values throw, and matching ignores surrounding spaces and case, so " Smooth " maps to
        // smooth.
        if (node == null) return null;
        if (node is not JsonValue jv || !jv.TryGetValue<string>(out var s) || string.IsNullOrWhiteSpace(s))
            throw new InvalidOperationException($"{path} must be one of: linear, smooth, hold");
        return s.Trim().ToLowerInvariant() switch
        {
            "linear" => Interpolation.linear,
            "smooth" => Interpolation.smooth,
            "hold" => Interpolation.hold,
            _ => throw new InvalidOperationException(
                $"{path}: unknown curve '{s}'. Use one of: linear, smooth, hold"),
        };
    }

    /// <summary>copy_clip_attributes: one source → many targets, selected domains, one undo step + one notification.</summary>
    private static object CopyClipAttributesTool(JsonObject args)
    {
        // Unlike the ripple tool, this one validates all arguments before taking the snapshot.
        var session = GetSession();

        var fromClipId = args["fromClipId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(fromClipId))
            throw new InvalidOperationException("copy_clip_attributes: fromClipId is required");

        var toClipIds = ParseStringArray(args["toClipIds"]);
        if (toClipIds.Count == 0)
            throw new InvalidOperationException("copy_clip_attributes: toClipIds must be a non-empty array");

        var domains = ParseStringArray(args["domains"]);
        if (domains.Count == 0)
            throw new InvalidOperationException("copy_clip_attributes: domains must be a non-empty array");

        var beforeSnapshot = TakeTimelineSnapshot(session.ActiveTimeline);
        // The null-forgiving operator is backed by the IsNullOrWhiteSpace check above.
        var result = EditCommands.CopyClipAttributes(session, fromClipId!, toClipIds, domains);
        if (!result.Outcome.Ok)
            throw new InvalidOperationException(result.Outcome.Error ?? "copy_clip_attributes failed");

        return GetMutationResult(session, beforeSnapshot, result.TouchedClipIds.ToList(), notes: result.Notes.ToList());
    }

    /// <summary>link_clips: create/extend/merge a group across the given clips.</summary>
    private static object LinkClipsTool(JsonObject args)
    {
        var session = GetSession();

        var clipIds = ParseStringArray(args["clipIds"]);
        // Fewer than two ids is refused here, before any snapshot or command runs.
        if (clipIds.Count < 2)
            throw new InvalidOperationException("link_clips: at least two clipIds are required");

        var beforeSnapshot = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = EditCommands.LinkClips(session, clipIds);
        if (!result.Ok)
            throw new InvalidOperationException(result.Error ?? "link_clips failed");

        // Surface the group the clips now share so the agent can refer back to it.
        string groupId = FindClip(session, clipIds[0])?.LinkGroupId ?? "";
        return GetMutationResult(session, beforeSnapshot, clipIds, extra: new Dictionary<string, object?> { ["linkGroupId"] = groupId });
    }

    /// <summary>unlink_clips: dissolve the link group(s) the given clips belong to.</summary>
    private static object UnlinkClipsTool(JsonObject args)
    {
        // Every id must resolve to a clip before anything changes. The set of clips to report is
        // computed from the current link state before the unlink command runs.
        var session = GetSession();

        var clipIds = ParseStringArray(args["clipIds"]);
        if (clipIds.Count == 0)
            throw new InvalidOperationException("unlink_clips: at least one clipId is required");

        // Unlink spans every member of the affected groups, so report that full set.
        foreach (var id in clipIds)
        {
            if (FindClip(session, id) == null) throw new InvalidOperationException($"unlink_clips: clip not found: {id}");
        }
        var timeline = session.ActiveTimeline;
        var expanded = LinkGroup.Expand(timeline, clipIds);
        // The reported set includes every group member reached by LinkGroup.Expand, minus clips on
        // locked tracks and clips with no LinkGroupId.
        var affected = timeline.Tracks.Where(t => !t.Locked).SelectMany(t => t.Clips)
            .Where(c => expanded.Contains(c.Id) && !string.IsNullOrEmpty(c.LinkGroupId))
            .Select(c => c.Id).ToList();

        var beforeSnapshot = TakeTimelineSnapshot(timeline);
        var result = EditCommands.UnlinkClips(session, clipIds);
        if (!result.Ok)
            throw new InvalidOperationException(result.Error ?? "unlink_clips failed");

        // When nothing qualified, the requested ids are reported instead, while unlinkedCount
        // stays 0.
        return GetMutationResult(session, beforeSnapshot, affected.Count > 0 ? affected : clipIds,
            extra: new Dictionary<string, object?> { ["unlinkedCount"] = affected.Count });
    }

    /// <summary>trim_clips: bulk per-edge non-destructive retime; one undo step + one notification.</summary>
    private static object TrimClipsTool(JsonObject args)
    {
        var session = GetSession();

        if (args["trims"] is not JsonArray trimsArr || trimsArr.Count == 0)
            throw new InvalidOperationException("trim_clips: 'trims' must be a non-empty array");

        // All entries are parsed before the snapshot; one bad entry at any index rejects the whole
        // call, so no partial trim runs.
        var trims = new List<ClipEdgeTrim>(trimsArr.Count);
        for (int i = 0; i < trimsArr.Count; i++)
        {
            if (trimsArr[i] is not JsonObject obj)
                throw new InvalidOperationException($"trims[{i}] must be an object");

            var clipId = obj["clipId"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(clipId))
                throw new InvalidOperationException($"trims[{i}]: clipId is required");

            // Edge matching trims spaces and ignores case, so "Start" and " end " are accepted; a
            // missing edge throws.
            var edgeStr = obj["edge"]?.GetValue<string>()?.Trim().ToLowerInvariant();
            var isStartEdge = edgeStr switch
            {
                "start" => true,
                "end" => false,
                _ => throw new InvalidOperationException($"trims[{i}].edge must be 'start' or 'end'"),
            };

            var toFrame = ReadOptionalInt(obj["toFrame"], $"trims[{i}].toFrame");
            if (toFrame == null)
                throw new InvalidOperationException($"trims[{i}]: toFrame is required");
            trims.Add(new ClipEdgeTrim(clipId!, isStartEdge, toFrame.Value));
        }

        var beforeSnapshot = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = EditCommands.TrimClipEdges(session, trims);
        if (!result.Ok)
            throw new InvalidOperationException(result.Error ?? "trim_clips failed");

        // Clip ids are reported in request order, with duplicates kept as given.
        return GetMutationResult(session, beforeSnapshot, trims.Select(t => t.ClipId).ToList());
    }

    /// <summary>
    /// Validates and normalizes the path, reads the session and the entry type under the project
    /// lock, probes the file with the lock released, then applies the relink under the lock again.
    /// A missing asset id throws before any probe runs.
    /// </summary>
    private static object RelinkMediaTool(JsonObject args)
    {
        var mediaRef = args["mediaRef"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(mediaRef))
            throw new InvalidOperationException("relink_media: mediaRef is required");
        var rawPath = args["path"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(rawPath))
            throw new InvalidOperationException("relink_media: path is required");
        // Normalize yields null for paths it does not accept, which becomes the error below.
        var normalized = ExternalMediaAccess.Normalize(rawPath)
            ?? throw new InvalidOperationException("relink_media: path must be a fully qualified local path (device namespaces and alternate data streams are not allowed).");
        if (!File.Exists(normalized))
            throw new InvalidOperationException("relink_media: file not found: " + normalized);

        // This first serialized section only looks up the asset. It returns the session together
        // with the entry's Type so the probe can run after the lock is released.
        var snap = ProjectHub.RunSerialized(() =>
        {
            var session = GetSession();
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef)
                ?? throw new InvalidOperationException("relink_media: no media asset with id " + (mediaRef ?? "(null)"));
            return (session, entry.Type);
        });

        // Probe OUTSIDE the manifest lock: ffprobe can take seconds, and holding the
        // global per-project lock across it would stall every concurrent tool call and
        // any generation-completion publish. A failed probe still relinks.
        MediaManifestEntry? probed = null;
        // The probe runs only when the entry has a Type. It fills a fresh entry with the same Id
        // and Type, leaving the manifest entry untouched until ApplyRelink; otherwise probed stays
        // null.
        if (snap.Type is { } relinkedType)
        {
            var probe = new MediaManifestEntry { Id = mediaRef!, Type = relinkedType };
            TryProbeRelinkedMediaMetadata(probe, normalized);
            probed = probe;
        }

        // The second serialized section applies the relink with the session captured earlier and
        // the probe result, which may be null.
        return ProjectHub.RunSerialized(() => ApplyRelink(mediaRef!, normalized, snap.session, probed));
    }

    /// <summary>
    /// Copy a relink probe's useful fields onto an existing manifest entry: duration,
    /// dimensions and frame rate only when the probe produced a positive value, and
    /// HasAudio whenever it is known.
    /// </summary>
    public static void CopyRelinkProbedMetadata(MediaManifestEntry source, MediaManifestEntry target)
    {
        // Zero, negative or null probe values never overwrite existing data; a probed Duration of
        // 0 keeps the old duration. A known HasAudio of false does overwrite.
        if (source.Duration > 0) target.Duration = source.Duration;
        if (source.SourceWidth is > 0) target.SourceWidth = source.SourceWidth;
        if (source.SourceHeight is > 0) target.SourceHeight = source.SourceHeight;
        if (source.SourceFps is > 0) target.SourceFps = source.SourceFps;
        if (source.HasAudio.HasValue) target.HasAudio = source.HasAudio;
    }

    /// <summary>Probe a relinked file's real properties (duration / dimensions / audio) without
    /// touching the manifest.</summary>
    public static void TryProbeRelinkedMediaMetadata(MediaManifestEntry entry, string sourcePath)
    {
        // A missing file returns silently, and any exception from the probe is swallowed. The
        // entry then keeps whatever values it holds when the probe stops.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return;

        try
        {
            ValidateAndProbeImportedMediaMetadata(entry, sourcePath);
        }
        catch
        {
            // Keep relink non-destructive.
        }
    }

    /// <summary>
    /// Lightweight ffmpeg dimension probe for relink candidates (does not touch the
    /// manifest). Only image and video types are probed; any failure collapses to
    /// (null, null).
    /// </summary>
    public static (int? W, int? H) TryProbeCandidateDimensions(string? sourcePath, ClipType type)
    {
        // Only image and video types are probed. Audio or any other type, and a missing file,
        // return (null, null) without running ffmpeg.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath) ||
            (type != ClipType.image && type != ClipType.video))
            return (null, null);
        try
        {
            // The async probe is waited on synchronously, blocking the calling thread until ffmpeg
            // finishes. Non-positive widths or heights are reported as null.
            var probe = new FfmpegMediaProbe().ProbeAsync(sourcePath).GetAwaiter().GetResult();
            return ((probe.Width is > 0 ? probe.Width : null),
                (probe.Height is > 0 ? probe.Height : null));
        }
        catch { return (null, null); }
    }

    // ── Generation cancel/retry ──

    private static object CancelGenerationTool(JsonObject args)
    {
        // Looks for the job in three places: the manifest entry, the hosted PendingGenerations
        // store and the local cancellation table. From these it derives a phase; non-cancelable
        // phases return a status without side effects, and only the remaining case attempts a
        // cancel.
        var session = GetSession();
        var mediaRef = args["mediaRef"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(mediaRef))
            throw new InvalidOperationException("cancel_generation: mediaRef is required");

        var entry = session.Manifest.Entries.FirstOrDefault(e => string.Equals(e.Id, mediaRef, StringComparison.Ordinal));
        var hosted = PendingGenerations.FindByPlaceholder(mediaRef);
        bool tracked;
        // _generationCancellations is shared state, so it is read under _genLock.
        lock (_genLock) tracked = _generationCancellations.ContainsKey(mediaRef);
        // The asset is unknown only when all three sources miss. An entry without GenerationInput
        // still counts as a job if the hosted store or the table knows it.
        if (entry == null && hosted == null && !tracked)
            throw new InvalidOperationException("Media asset not found: " + mediaRef);
        if (entry != null && entry.GenerationInput == null && hosted == null && !tracked)
            throw new InvalidOperationException("Media asset '" + mediaRef + "' is not a generation job.");

        var state = entry != null ? GenerationEntryGuard.Describe(entry, PhaseFor) : null;
        bool isImagesOrMedia = (entry != null && (IsImagesJob(entry) || IsMediaJob(entry))) ||
                               hosted != null;
        // Prefer entry provenance; fall back to hosted store.
        var jobId = entry?.GenerationInput?.BackendJobId ?? hosted?.JobId;
        // Phase precedence is the entry's described phase, then the hosted phase, then "pending"
        // when only the local table knows the job, and otherwise "landed". Example: no entry, no
        // hosted record, but tracked gives "pending".
        var phase = state?.Phase ?? hosted?.Phase ?? (tracked ? "pending" : "landed");

        // A job can only be canceled while it is queued on the backend. Once it is
        // rendering — or already recovering/landed/failed — refuse up front with an
        // honest reason instead of pretending it was canceled.
        if (string.Equals(entry?.GenerationStatus, "Rendering — can't cancel", StringComparison.Ordinal)
            || hosted?.CantCancel == true || phase == "rendering")
            return new Dictionary<string, object?>
            {
                ["status"] = "already_rendering",
                ["mediaRef"] = mediaRef,
                ["canceled"] = false,
                ["freeCancel"] = false,
                ["generationPhase"] = "rendering",
                ["jobId"] = jobId,
                ["note"] = "Generation is already rendering and can no longer be canceled for free."
            };
        // Recovering reuses the "already_rendering" status but reports its own generationPhase.
        if (phase == "recovering")
            return new Dictionary<string, object?>
            {
                ["status"] = "already_rendering",
                ["mediaRef"] = mediaRef,
                ["canceled"] = false,
                ["freeCancel"] = false,
                ["generationPhase"] = "recovering",
                ["jobId"] = jobId,
                ["note"] = "Generation finished rendering and is downloading; it cannot be canceled."
            };
        if (phase == "landed")
            return new Dictionary<string, object?>
            {
                ["status"] = "already_landed",
                ["mediaRef"] = mediaRef,
                ["canceled"] = false,
                ["freeCancel"] = false,
                ["generationPhase"] = "landed",
                ["jobId"] = jobId,
                ["note"] = "Generation has already landed and cannot be canceled."
            };
        // Only the failed response carries generationReason, taken from the entry state first and
        // then from the hosted server reason.
        if (phase == "failed")
            return new Dictionary<string, object?>
            {
                ["status"] = "already_failed",
                ["mediaRef"] = mediaRef,
                ["canceled"] = false,
                ["freeCancel"] = false,
                ["generationPhase"] = "failed",
                ["generationReason"] = state?.Reason ?? hosted?.ServerReason,
                ["jobId"] = jobId,
                ["note"] = "Generation already ended."
            };

        // Reached for "pending" and for any phase string not matched above, and "pending" is
        // reported in either case. freeCancel requires a successful cancel and either an images or
        // media job (or a hosted record) or an active fake generation.
        var wasCanceled = CancelInFlightGeneration(mediaRef);
        bool freeCancel = wasCanceled && (isImagesOrMedia || IsFakeGenerationActive());
        return new Dictionary<string, object?>
        {
            ["status"] = wasCanceled ? "canceling" : "not_active",
            ["mediaRef"] = mediaRef,
            ["canceled"] = wasCanceled,
            ["freeCancel"] = freeCancel,
            ["generationPhase"] = "pending",
            ["jobId"] = jobId,
            ["note"] = wasCanceled
                ? (isImagesOrMedia
                    ? "Cancellation requested while pending (free to cancel until rendering starts). Poll get_media with ids:[mediaRef] to confirm final state."
                    : "Cancellation requested for in-flight generation.")
                : "No active generation job was found to cancel."
        };
    }
}
