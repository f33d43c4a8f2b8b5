/*
 * Implements the clip-editing tools of ToolExecutor. Each tool reads a JsonObject of arguments and
 * throws InvalidOperationException on a missing or wrong field, naming the entry path where there
 * is one. It hands the edit to EditCommands and then builds its reply with GetMutationResult from
 * a snapshot of the active timeline taken before the edit. add_clips and insert_clips both pass
 * every mediaRef through ResolvePlacementSource. That accepts a manifest asset, or a project
 * timeline nested as a sequence clip once NestReaches has ruled out a cycle. SplitClips wraps many
 * single splits in one recorded edit and rolls that record back if any split fails.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    // MARK: - Placement source

    /// <summary>
    /// Resolves the mediaRef a placement tool has to place: a storage asset, or
    /// a project timeline — nested as a single clip (<c>ref: timeline</c>). The
    /// single placement path, so add_clips and insert_clips nest a timeline
    /// identically.
    /// </summary>
    private static (MediaManifestEntry Entry, ClipType Type) ResolvePlacementSource(
        ProjectSession session, string mediaRef, string path)
    {
        // Manifest assets are looked up first, so an id that matches both an asset and a timeline
        // resolves to the asset.
        var asset = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
        if (asset is not null)
        {
            RejectUnplaceableAsset(mediaRef, asset.Type);
            return (asset, asset.Type);
        }

        // The active timeline is the host, and its id is the target of the cycle check below.
        var active = session.ActiveTimeline;
        var child = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == mediaRef);
        if (child is null)
            throw new InvalidOperationException(
                $"{path}: media asset or timeline not found: {mediaRef}. Use get_media for asset ids, or a timelineId from get_timeline.");
        // An empty timeline has zero frames, so nesting it would give a clip with no length.
        if (child.TotalFrames == 0)
            throw new InvalidOperationException(
                $"{path}: \"{child.Name}\" is empty. Add clips before nesting it.");
        // Picking the active timeline itself also fails here, because NestReaches meets the host
        // id on its very first dequeue.
        if (ToolExecutor.NestReaches(session, child, active.Id))
            throw new InvalidOperationException(
                $"{path}: Can't nest \"{child.Name}\" — it would contain itself.");

        // Builds a manifest entry from the child timeline and returns it without adding it to
        // session.Manifest. Duration turns the child's frame count into seconds at the child's own
        // rate, not the host's.
        var entry = new MediaManifestEntry
        {
            Id = child.Id,
            Name = child.Name,
            Type = ClipType.sequence,
            Duration = child.Rate.SecondsForFrames(child.TotalFrames),
            SourceWidth = child.Width,
            SourceHeight = child.Height,
            HasAudio = EditCommands.TimelineHasAudio(child),
        };
        return (entry, ClipType.sequence);
    }

    // A nested timeline whose graph re-enters `hostId` would contain itself.
    private static bool NestReaches(ProjectSession session, Timeline child, string hostId)
    {
        // Breadth-first walk over the nesting graph. Suppose host A, child B, a clip in B refers
        // to C, and a clip in C refers to A: the queue holds B, then C, then A, and the walk
        // returns true.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<Timeline>();
        queue.Enqueue(child);
        while (queue.Count > 0)
        {
            var timeline = queue.Dequeue();
            // The host check runs before the seen check, so reaching the host is reported even on
            // a path that revisits timelines.
            if (timeline.Id == hostId) return true;
            // seen stops the walk from looping forever on a cycle that already exists and from
            // expanding a timeline shared by several parents more than once.
            if (!seen.Add(timeline.Id)) continue;
            foreach (var clip in timeline.Tracks.SelectMany(t => t.Clips))
            {
                // A clip is followed if either its current or its source type is sequence.
                if (clip.MediaType != ClipType.sequence && clip.SourceClipType != ClipType.sequence)
                    continue;
                var next = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == clip.MediaRef);
                // A mediaRef that names no timeline is skipped rather than treated as an error.
                if (next is not null) queue.Enqueue(next);
            }
        }
        return false;
    }

    // MARK: - Clip tools

    private static object AddClips(JsonObject args)
    {
        var session = GetSession();
        // The snapshot is taken before any parsing or edit, so GetMutationResult can compare the
        // timeline before and after.
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var entries = args["entries"] as JsonArray ?? throw new InvalidOperationException("entries is required");
        var parsed = new List<(int? TrackIndex, Clip Clip)>();
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Null entries are skipped, but i still counts them, so error paths keep the caller's
            // original positions.
            if (entry is null) continue;
            var path = $"entries[{i}]";
            var mediaRef = entry["mediaRef"]?.GetValue<string>()
                ?? throw new InvalidOperationException($"{path}: mediaRef is required");
            var trackIndex = entry["trackIndex"]?.GetValue<int>();
            var startFrame = entry["startFrame"]?.GetValue<int>()
                ?? throw new InvalidOperationException($"{path}: startFrame is required");
            var endFrame = entry["endFrame"]?.GetValue<int>();
            var sourceNode = entry["source"];

            var placement = ResolvePlacementSource(session, mediaRef, path);
            var mediaType = placement.Type;
            int duration;
            int trimStart;
            {
                // endFrame becomes a span relative to startFrame: startFrame 100 with endFrame 160
                // gives spanFrames 60. Without endFrame, null lets ResolveSourceSpan choose the
                // length, and "endFrame" is the field name it uses in errors.
                int? spanFrames = endFrame is int endValue ? endValue - startFrame : null;
                (trimStart, duration) = ToolExecutor.ResolveSourceSpan(
                    placement.Entry, mediaType,
                    session.ActiveTimeline.Rate.FramesPerSecond,
                    sourceNode, spanFrames, path, "endFrame");
            }
            var clip = new Clip
            {
                Id = Timeline.NewId(),
                MediaRef = mediaRef,
                MediaType = mediaType,
                SourceClipType = mediaType,
                StartFrame = startFrame,
                DurationFrames = duration,
                TrimStartFrame = trimStart,
                Speed = 1,
                Volume = 1.0,
                Opacity = 1.0,
                // Fresh placements always fit-to-canvas.
                Transform = LayoutEngine.FitTransform(placement.Entry, session.ActiveTimeline),
            };
            // trackIndex stays nullable here, because whether it was given decides below which
            // EditCommands call places the clips.
            parsed.Add((trackIndex, clip));
        }
        // An array holding only nulls also ends up here, because parsed has no items.
        if (parsed.Count == 0) throw new InvalidOperationException("entries must not be empty");

        // Compare against parsed, not entries.Count: parsed drops null nodes.
        var omittedCount = parsed.Count(p => p.TrackIndex is null);
        // With 3 parsed entries, omitting trackIndex on 1 or 2 of them throws; omitting it on 0 or
        // all 3 is accepted.
        if (omittedCount > 0 && omittedCount < parsed.Count)
            throw new InvalidOperationException(
                $"Mixed trackIndex: {omittedCount} of {parsed.Count} entries omitted trackIndex. " +
                "Either set it on every entry or omit it on every entry (to auto-create shared tracks).");

        Dalrenor.Core.Session.EditResult result;
        Dictionary<string, object?>? mutationExtras = null;
        // When every entry omits trackIndex, the clips go onto newly created tracks. The out
        // values give the index of the new video and audio track, and either may be null if that
        // kind of track was not created.
        if (omittedCount == parsed.Count)
        {
            result = EditCommands.AddClipsOnNewTracks(session, parsed.Select(p => p.Clip).ToList(), out var freshVideo, out var freshAudio);
            if (result.Ok)
            {
                var createdTracks = new List<object?>();
                // Each created track is reported with its index and type, so the caller can find
                // clips it placed without naming a track.
                if (freshVideo is int fv) createdTracks.Add(new Dictionary<string, object?> { ["trackIndex"] = fv, ["type"] = "video" });
                if (freshAudio is int fa) createdTracks.Add(new Dictionary<string, object?> { ["trackIndex"] = fa, ["type"] = "audio" });
                mutationExtras = new Dictionary<string, object?> { ["createdTracks"] = createdTracks };
            }
        }
        else
        {
            // omittedCount is 0 on this branch, so every TrackIndex has a value and the
            // null-forgiving operator cannot fail.
            result = EditCommands.AddClips(session, parsed.Select(p => (p.TrackIndex!.Value, p.Clip)).ToList(), true);
        }
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Failed to add clips");
        // The reply lists the ids of every parsed clip, in entry order.
        return GetMutationResult(session, before, parsed.Select(p => p.Clip.Id).ToList(), mutationExtras);
    }

    private static object? InsertClips(JsonObject args)
    {
        var session = GetSession();
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        // A single trackIndex and atFrame apply to the whole batch, so the clips built below carry
        // no StartFrame of their own.
        var trackIndex = args["trackIndex"]?.GetValue<int>() ?? throw new InvalidOperationException("trackIndex is required");
        var atFrame = args["atFrame"]?.GetValue<int>() ?? throw new InvalidOperationException("atFrame is required");
        var entries = args["entries"] as JsonArray ?? throw new InvalidOperationException("entries is required");

        var clips = new List<Clip>();
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry is null) continue;
            var path = $"entries[{i}]";
            var mediaRef = entry["mediaRef"]?.GetValue<string>() ?? throw new InvalidOperationException($"{path}: mediaRef is required");
            // durationFrames is optional and goes to ResolveSourceSpan unchanged as the span,
            // unlike add_clips, which derives the span from endFrame.
            var durationFrames = entry["durationFrames"]?.GetValue<int>();
            var sourceNode = entry["source"];

            var placement = ResolvePlacementSource(session, mediaRef, path);
            var mediaType = placement.Type;
            var (trimStart, duration) = ToolExecutor.ResolveSourceSpan(
                placement.Entry, mediaType,
                session.ActiveTimeline.Rate.FramesPerSecond, sourceNode,
                durationFrames, path, "durationFrames");

            // Fresh placements always fit-to-canvas, same as add_clips.
            clips.Add(new Clip
            {
                Id = Timeline.NewId(),
                MediaRef = mediaRef,
                MediaType = mediaType,
                SourceClipType = mediaType,
                DurationFrames = duration,
                TrimStartFrame = trimStart,
                Speed = 1,
                Volume = 1.0,
                Opacity = 1.0,
                Transform = LayoutEngine.FitTransform(placement.Entry, session.ActiveTimeline),
            });
        }

        // Every clip is passed in one call, so the whole batch is inserted at atFrame as a single
        // edit.
        var result = EditCommands.InsertClips(session, trackIndex, atFrame, clips);
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Failed to insert clips");
        return GetMutationResult(session, before, clips.Select(c => c.Id).ToList());
    }

    private static object? MoveClips(JsonObject args)
    {
        var session = GetSession();
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var movesNode = args["moves"] as JsonArray ?? throw new InvalidOperationException("moves array is required");
        // ToList parses every move before any edit runs, so a bad item throws while the timeline
        // is still untouched. A null item, or one without clipId, raises the clipId error; toTrack
        // and toFrame may each be left null.
        var moves = movesNode.Select(item => new LinkedClipMove(
            item?["clipId"]?.GetValue<string>() ?? throw new InvalidOperationException("clipId is required on moves"),
            item?["toTrack"]?.GetValue<int>(),
            item?["toFrame"]?.GetValue<int>()
        )).ToList();
        var result = EditCommands.MoveLinkedClips(session, moves);
        if (!result.Ok) throw new InvalidOperationException(result.Error);
        // The reply ids are the requested clip ids, taken from the moves as given.
        return GetMutationResult(session, before, moves.Select(move => move.ClipId).ToList());
    }

    // Trims both halves of a linked clip's edge in one step.
    private static object? SplitAvTrimTool(JsonObject args)
    {
        var session = GetSession();
        var edits = args["edits"] as JsonArray ?? throw new InvalidOperationException("edits array is required");
        var list = edits.Select(row =>
        {
            var clipId = row?["clipId"]?.GetValue<string>()
                ?? throw new InvalidOperationException("clipId is required on edits");
            // side "in" maps to true and "out" to false. Any other value, or no side at all,
            // throws.
            var side = row?["side"]?.GetValue<string>() switch
            {
                "in" => true,
                "out" => false,
                _ => throw new InvalidOperationException("side must be in or out"),
            };
            // rollNeighbour defaults to false when it is omitted.
            return new SplitAvTrimEdit(
                clipId,
                side,
                row?["videoEdgeFrame"]?.GetValue<int>(),
                row?["audioEdgeFrame"]?.GetValue<int>(),
                row?["rollNeighbour"]?.GetValue<bool>() ?? false
            );
        }).ToList();
        // The snapshot is taken after parsing but still before SplitAvTrim changes anything.
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = EditCommands.SplitAvTrim(session, list);
        if (!result.Ok) throw new InvalidOperationException(result.Error);
        return GetMutationResult(session, before);
    }

    private static object? RemoveClips(JsonObject args)
    {
        var session = GetSession();
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        // A missing or non-array clipIds throws. Null elements are skipped, and an empty list is
        // passed on.
        var clipIdsNode = args["clipIds"];
        var clipIds = new List<string>();
        if (clipIdsNode is JsonArray clipIdsArray)
        {
            foreach (var node in clipIdsArray)
            {
                if (node is not null)
                {
                    clipIds.Add(node.GetValue<string>());
                }
            }
        }
        else
        {
            throw new InvalidOperationException("clipIds must be an array");
        }

        var result = EditCommands.RemoveClips(session, clipIds, ripple: false);
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Failed to remove clips");
        return GetMutationResult(session, before);
    }

    // Parent ids are named explicitly; parents that can't be restored are
    // reported under skipped.
    private static object? RestoreLinkedAudioTool(JsonObject args)
    {
        var session = GetSession();
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        // This tool rejects a non-array clipIds and, below, an empty list too.
        if (args["clipIds"] is not JsonArray list)
            throw new InvalidOperationException("clipIds must be an array");
        var clipIds = new List<string>();
        foreach (var node in list)
        {
            if (node is not null)
                clipIds.Add(node.GetValue<string>());
        }
        if (clipIds.Count == 0)
            throw new InvalidOperationException("clipIds must not be empty");
        // No Ok check is made: parents that could not be restored come back in skipped and are
        // reported, not thrown.
        var (restored, skipped) = EditCommands.RestoreLinkedAudio(session, clipIds);
        // Each restored item gives the parent clip, the new audio clip and its track; each skipped
        // item gives the parent id and a reason.
        var extras = new Dictionary<string, object?>
        {
            ["restored"] = restored.Select(r => (object?)new Dictionary<string, object?>
            {
                ["clipId"] = r.ClipId,
                ["audioClipId"] = r.AudioClipId,
                ["audioTrack"] = r.AudioTrackIndex,
            }).ToList(),
            ["skipped"] = skipped.Select(s => (object?)new Dictionary<string, object?>
            {
                ["clipId"] = s.ClipId,
                ["reason"] = s.Reason,
            }).ToList(),
        };
        return GetMutationResult(session, before, extra: extras);
    }

    private static object? SplitClips(JsonObject args)
    {
        var session = GetSession();
        // Snapshot before any split.
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        // The cast yields null when splits is missing or is not an array, and either case falls
        // through to the trackIndex/frames form.
        var splits = args["splits"] as JsonArray;
        // A single record is made before the loop, so all the splits count as one edit. Any throw
        // inside try rolls back that record.
        session.RecordBeforeEdit();
        try
        {
            if (splits is not null)
            {
                foreach (var node in splits)
                {
                    if (node is null) continue;
                    var clipId = node["clipId"]?.GetValue<string>() ?? throw new InvalidOperationException("clipId is required");
                    var atFrame = node["atFrame"]?.GetValue<int>() ?? throw new InvalidOperationException("atFrame is required");
                    var result = EditCommands.SplitClip(session, clipId, atFrame);
                    if (!result.Ok) throw new InvalidOperationException(result.Error ?? $"Failed to split clip {clipId}");
                }
            }
            else
            {
                var trackIndex = args["trackIndex"]?.GetValue<int>() ?? throw new InvalidOperationException("trackIndex or splits is required");
                var frames = args["frames"] as JsonArray ?? throw new InvalidOperationException("frames array is required when splits is omitted");
                var timeline = session.ActiveTimeline;
                if (trackIndex < 0 || trackIndex >= timeline.Tracks.Count)
                    throw new InvalidOperationException($"trackIndex {trackIndex} out of range");
                var track = timeline.Tracks[trackIndex];
                foreach (var node in frames)
                {
                    if (node is null) continue;
                    var atFrame = node.GetValue<int>();
                    // The bounds are strict, so a frame on a clip edge matches no clip. For a clip
                    // spanning 100 to 200, frames 100 and 200 throw and frame 150 splits it.
                    var clip = track.Clips.FirstOrDefault(c => atFrame > c.StartFrame && atFrame < c.EndFrame);
                    if (clip is null)
                        throw new InvalidOperationException($"Frame {atFrame} is not inside any clip on track {trackIndex}");
                    var result = EditCommands.SplitClip(session, clip.Id, atFrame);
                    if (!result.Ok) throw new InvalidOperationException(result.Error ?? $"Failed to split clip {clip.Id} at {atFrame}");
                }
            }
        }
        catch
        {
            // Roll back the edit recorded before the batch.
            session.RollbackLastRecord();
            // A bare throw rethrows the original exception once the rollback is done.
            throw;
        }

        // The before snapshot predates every split in the batch, so the reply covers all of them
        // together.
        return GetMutationResult(session, before);
    }
}
