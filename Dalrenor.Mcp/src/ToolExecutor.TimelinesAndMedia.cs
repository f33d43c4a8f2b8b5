/*
 * Describes the active timeline in a compact form for tool callers, creates and switches
 * timelines, applies project settings, and lists media library entries. GetTimeline builds a
 * per-clip color lookup and a link fold plan, then compacts each track's clips and passes them to
 * ProcessCaptionGroups. That method turns clips sharing a caption group id into group summaries
 * and hands everything else back as loose clips. Both outputs are then limited by an optional
 * startFrame/endFrame window using the same overlap test. CreateTimeline and SetActiveTimeline
 * both set ActiveTimelineId, add the id to OpenTimelineIds when that list exists, and call
 * MarkDirty. GetMedia resolves interrupted imports first, then filters manifest entries by ids,
 * pending state and folder scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    #region Caption grouping

    /// <summary>
    /// Clips are grouped by captionGroupId, and each group's clips are compared by a field set:
    /// every field except id, frames, text, group id and word timings, with transform width and
    /// height dropped. The most frequent field set is the group's "shared" style, and clips
    /// matching it become rows of [id, start, end, text]. Clips with any other field set go back to
    /// looseClips with all their fields. For example, if four clips share one style and a fifth has
    /// a different color, the group holds four rows and the fifth is listed as a loose clip.
    /// </summary>
    private static void ProcessCaptionGroups(
        List<Dictionary<string, object>> compactedClips,
        bool captionDetail,
        int? startFrame,
        int? endFrame,
        out List<Dictionary<string, object>> looseClips,
        out List<Dictionary<string, object>> captionGroups)
    {
        // Both out lists are assigned up front; looseClips gets ungrouped clips here and group
        // outliers further down.
        looseClips = new List<Dictionary<string, object>>();
        captionGroups = new List<Dictionary<string, object>>();

        // Separate grouped clips from loose clips
        var grouped = new Dictionary<string, List<Dictionary<string, object>>>();
        // Groups are emitted in the order their first clip appears in compactedClips, not in
        // dictionary order.
        var groupOrder = new List<string>();
        foreach (var clip in compactedClips)
        {
            // A missing, non-string or empty group id makes the clip loose.
            if (clip.TryGetValue("captionGroupId", out var cgObj) &&
                cgObj is string cg && !string.IsNullOrEmpty(cg))
            {
                if (!grouped.TryGetValue(cg, out var list))
                {
                    list = new List<Dictionary<string, object>>();
                    grouped[cg] = list;
                    groupOrder.Add(cg);
                }
                list.Add(clip);
            }
            else
            {
                looseClips.Add(clip);
            }
        }

        foreach (var groupId in groupOrder)
        {
            var members = grouped[groupId];

            var fieldSetCounts = new Dictionary<string, int>();
            var fieldSetExamples = new Dictionary<string, Dictionary<string, object>>();
            // An empty string means no modal key has been chosen yet; a serialized field set is at
            // least "{}", so it can never equal "".
            string modalKey = "";

            // Fields excluded from clip objects
            var skipKeys = new HashSet<string> { "id", "frames", "textContent", "captionGroupId", "wordTimings" };

            var clipFieldSets = new List<(Dictionary<string, object> Clip, string Key)>();
            foreach (var c in members)
            {
                var fieldSet = new Dictionary<string, object>();
                foreach (var kv in c)
                {
                    if (skipKeys.Contains(kv.Key)) continue;
                    // Dropping width and height lets clips that differ only in size still share a
                    // field set; if nothing else is left, transform is left out entirely.
                    if (kv.Key == "transform" && kv.Value is Dictionary<string, object> tDict)
                    {
                        var filtered = new Dictionary<string, object>(tDict);
                        filtered.Remove("width");
                        filtered.Remove("height");
                        if (filtered.Count > 0)
                            fieldSet["transform"] = filtered;
                        continue;
                    }
                    // For a Transform object, only the center and flip values go into the key, so
                    // other transform properties don't split the group.
                    if (kv.Key == "transform" && kv.Value is Transform tObj)
                    {
                        var filtered = new Dictionary<string, object>
                        {
                            ["centerX"] = tObj.CenterX,
                            ["centerY"] = tObj.CenterY,
                            ["flipHorizontal"] = tObj.FlipHorizontal,
                            ["flipVertical"] = tObj.FlipVertical
                        };
                        fieldSet["transform"] = filtered;
                        continue;
                    }
                    fieldSet[kv.Key] = kv.Value;
                }
                // The serialized JSON is the equality key for field sets, so two clips match only
                // when the same fields and values serialize identically.
                var fieldKey = JsonSerializer.Serialize(fieldSet);
                fieldSetCounts[fieldKey] = fieldSetCounts.GetValueOrDefault(fieldKey) + 1;
                fieldSetExamples[fieldKey] = fieldSet;
                // The strict ">" keeps the key that first reached the top count when there is a
                // tie. With keys A, B, A, B, A becomes modal at count 1, reaches 2 first, and B's
                // later 2 does not replace it.
                if (modalKey == "" || fieldSetCounts[fieldKey] > fieldSetCounts[modalKey])
                    modalKey = fieldKey;
                clipFieldSets.Add((c, fieldKey));
            }

            // The modal field set is reported once as the group's shared fields instead of being
            // repeated on every row.
            var shared = fieldSetExamples.GetValueOrDefault(modalKey) ?? new Dictionary<string, object>();

            var groupClips = new List<List<object>>();
            // Min starts at int.MaxValue and max at 0; every group has at least one member, so min
            // is always set. The range spans all members, including outliers that are moved to
            // loose clips.
            int groupMinFrame = int.MaxValue, groupMaxFrame = 0;
            foreach (var (clip, key) in clipFieldSets)
            {
                // frames may be an int[] or another array with at least two elements; anything
                // else counts as 0–0.
                var frames = clip["frames"] as int[]
                    ?? (clip["frames"] as Array is { Length: >= 2 } sa
                        ? new[] { (int)sa.GetValue(0)!, (int)sa.GetValue(1)! }
                        : null);
                var s = frames != null ? frames[0] : 0;
                var e = frames != null ? frames[1] : 0;
                groupMinFrame = Math.Min(groupMinFrame, s);
                groupMaxFrame = Math.Max(groupMaxFrame, e);

                if (key == modalKey)
                {
                    groupClips.Add([clip["id"], s, e, clip.GetValueOrDefault("textContent") ?? ""]);
                }
                else
                {
                    looseClips.Add(clip);
                }
            }

            // Counted before the window filter, so clipCount is the group's full number of
            // modal-style clips, not the number shown.
            int totalClipCount = groupClips.Count;

            if (startFrame.HasValue || endFrame.HasValue)
            {
                var sf = startFrame ?? 0;
                var ef = endFrame ?? int.MaxValue;
                // A row is kept when it overlaps the window: start < endFrame and end >
                // startFrame. With a 100–200 window, a clip at 150–250 stays, while clips at
                // 200–260 and 50–100 are dropped because the ends are exclusive.
                groupClips = groupClips.Where(r => (int)r[1] < ef && (int)r[2] > sf).ToList();
            }

            // Rows are ordered by start frame so the preview and the detail rows run in time
            // order.
            groupClips = groupClips.OrderBy(r => (int)r[1]).ToList();

            var caption = new Dictionary<string, object>
            {
                ["captionGroupId"] = groupId,
                ["clipCount"] = totalClipCount,
                ["frameRange"] = new[] { groupMinFrame, groupMaxFrame },
            };
            if (shared.Count > 0)
                caption["shared"] = shared;

            if (!captionDetail)
            {
                // Outline mode: schedule + preview only. The transcript
                // is retrievable via get_transcript, so don't
                // concatenate every clip line back in.
                if (groupClips.Count > 0)
                {
                    // The preview joins the first and last row's text, each cut to 60 characters;
                    // a single row shows only its own text.
                    var firstText = groupClips.First()[3]?.ToString() ?? "";
                    var lastText = groupClips.Last()[3]?.ToString() ?? "";
                    caption["textPreview"] = groupClips.Count == 1
                        ? Truncate(firstText, 60)
                        : Truncate(firstText, 60) + " … " + Truncate(lastText, 60);
                }
                caption["clipsNote"] = "Per-clip rows omitted — re-read with captionDetail:true for [\"clipId\", \"startFrame\", \"endFrame\", \"text\"] rows; get_transcript has the spoken words.";
            }
            else
            {
                // At most 200 rows are returned; the note shows the real total so the caller can
                // page with a narrower window.
                var capped = groupClips.Take(200).ToList();
                caption["clipFormat"] = new[] { "clipId", "startFrame", "endFrame", "text" };
                caption["clips"] = capped;
                if (capped.Count < totalClipCount)
                    caption["clipsNote"] = $"Showing {capped.Count} of {totalClipCount} caption clips. Page with startFrame/endFrame.";
            }

            captionGroups.Add(caption);
        }

        // Loose clips, now including group outliers, are sorted by start frame; clips without a
        // frames array sort as frame 0.
        looseClips = looseClips.OrderBy(c => c["frames"] is Array { Length: >= 2 } sa ? (int)sa.GetValue(0)! : 0).ToList();
    }

    #endregion

    #region Timeline

    /// <summary>
    /// Reads the optional startFrame, endFrame and captionDetail arguments and returns timeline
    /// settings, per-track flags, loose clips and caption groups for the active timeline. When the
    /// project has several timelines, it also returns the timeline list.
    /// </summary>
    private static object GetTimeline(JsonObject args)
    {
        var session = GetSession();
        var startFrame = args["startFrame"]?.GetValue<int>();
        var endFrame = args["endFrame"]?.GetValue<int>();
        var captionDetail = args["captionDetail"]?.GetValue<bool>() ?? false;
        var timeline = session.ActiveTimeline;

        // Build a color lookup from clip effects so color data can be inlined into clip objects.
        var colorByClipId = new Dictionary<string, Dictionary<string, object>>();
        // Colors are collected from every track before compaction, so GetCompactClip can look them
        // up by clip id.
        foreach (var track in timeline.Tracks)
            foreach (var clip in track.Clips)
            {
                var colorObj = GetColorObject(clip.Effects);
                if (colorObj != null)
                    colorByClipId[clip.Id] = colorObj;
            }

        // Audio clips named in the fold plan are skipped below, and the per-track count of folded
        // clips is reported instead.
        var fold = BuildLinkFoldPlan(timeline);

        var tracks = new List<object>();
        for (int trackIndex = 0; trackIndex < timeline.Tracks.Count; trackIndex++)
        {
            var track = timeline.Tracks[trackIndex];
            var compactedClips = new List<Dictionary<string, object>>();
            foreach (var clip in track.Clips)
            {
                if (fold.FoldedAudioIds.Contains(clip.Id)) continue;
                compactedClips.Add(GetCompactClip(clip, fold, colorByClipId));
            }

            ProcessCaptionGroups(compactedClips, captionDetail, startFrame, endFrame,
                out var looseClips, out var captionGroups);

            var filteredLooseClips = looseClips;
            // This is the same overlap test as for caption rows. When a window is set, loose clips
            // without a frames array are dropped.
            if (startFrame.HasValue || endFrame.HasValue)
            {
                var sf = startFrame ?? 0;
                var ef = endFrame ?? int.MaxValue;
                filteredLooseClips = looseClips.Where(c =>
                {
                    var frames = c["frames"] as int[];
                    if (frames == null && c["frames"] is Array arr && arr.Length >= 2)
                        frames = [(int)arr.GetValue(0)!, (int)arr.GetValue(1)!];
                    if (frames == null) return false;
                    return frames[0] < ef && frames[1] > sf;
                }).ToList();
            }

            var trackInfo = new Dictionary<string, object?>
            {
                ["index"] = trackIndex,
                ["trackId"] = track.Id,
                ["type"] = track.Type.ToString(),
                ["label"] = TrackLabel(timeline, trackIndex),
            };
            // Track flags are added only when they differ from the usual state; syncLocked appears
            // only when it is false.
            if (track.Muted) trackInfo["muted"] = true;
            if (track.Hidden) trackInfo["hidden"] = true;
            if (!track.SyncLocked) trackInfo["syncLocked"] = false;
            if (track.Locked) trackInfo["locked"] = true;
            // Count (rather than silently dropping) compacted-away link rider clips.
            if (fold.FoldedCountByTrack.TryGetValue(trackIndex, out var folded)) trackInfo["linkedClips"] = folded;
            var gaps = GetTrackGaps(track);
            if (gaps.Count > 0) trackInfo["gaps"] = gaps;
            if (filteredLooseClips.Count > 0) trackInfo["clips"] = filteredLooseClips;
            // totalClips appears only when the window hid some loose clips, so callers can tell
            // the list is partial.
            if (filteredLooseClips.Count < looseClips.Count) trackInfo["totalClips"] = looseClips.Count;
            if (captionGroups.Count > 0) trackInfo["captionGroups"] = captionGroups;

            tracks.Add(trackInfo);
        }

        var result = new Dictionary<string, object?>
        {
            ["id"] = timeline.Id,
            ["name"] = timeline.Name,
            ["fps"] = timeline.Fps,
            ["fpsNumerator"] = timeline.Rate.Numerator,
            ["fpsDenominator"] = timeline.Rate.Denominator,
            ["dropFrame"] = timeline.UsesDropFrame,
            ["width"] = timeline.Width,
            ["height"] = timeline.Height,
            ["totalFrames"] = timeline.TotalFrames,
            ["durationSeconds"] = timeline.Rate.SecondsForFrames(timeline.TotalFrames),
            ["currentFrame"] = PlayheadFrame(session, timeline),
            ["canGenerate"] = true,
            ["tracks"] = tracks,
        };
        // In and out points are included only when the timeline has them set.
        if (timeline.InFrame is { } tlIn) result["inFrame"] = tlIn;
        if (timeline.OutFrame is { } tlOut) result["outFrame"] = tlOut;

        if (startFrame.HasValue || endFrame.HasValue)
            result["window"] = new[] { startFrame ?? 0, Math.Min(endFrame ?? int.MaxValue, timeline.TotalFrames) };

        // When the project holds several timelines, list them all and mark the active one.
        if (session.ProjectFile.Timelines.Count > 1)
            result["timelines"] = session.ProjectFile.Timelines
                .Select(t => new { timelineId = t.Id, t.Name, active = t.Id == session.ProjectFile.ActiveTimelineId })
                .ToList();

        return result;
    }

    /// <summary>
    /// Create a new timeline and make it active: either an empty one with the
    /// active timeline's settings, or a copy of the timeline named by <c>from</c>.
    /// Every edit tool targets the active timeline.
    /// </summary>
    private static object CreateTimeline(JsonObject args)
    {
        var session = GetSession();
        var requestedName = args["name"]?.GetValue<string>();
        var from = args["from"]?.GetValue<string>();

        string id;
        string name;
        string note;
        if (from != null)
        {
            // An unknown source id throws before anything in the project changes.
            var source = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == from)
                ?? throw new InvalidOperationException($"No timeline with id '{from}'.");
            // A round trip through the serializer clones the timeline.
            var copy = JsonSerializer.Deserialize<Timeline>(JsonSerializer.Serialize(source, JsonOptions.ForProject), JsonOptions.ForProject)
                ?? throw new InvalidOperationException("Failed to clone timeline");
            // Fresh ids for the timeline, its tracks and every clip within it.
            copy.Id = Timeline.NewId();
            // Track ids are regenerated along with clip ids, so nothing in the copy keeps an id
            // from the source timeline.
            foreach (var track in copy.Tracks)
            {
                track.Id = Timeline.NewId();
                foreach (var clip in track.Clips) clip.Id = Timeline.NewId();
            }
            id = copy.Id;
            // Without a requested name, the copy is named after the source with " copy" appended.
            name = requestedName ?? source.Name + " copy";
            copy.Name = name;
            note = $"Duplicated \"{source.Name}\" and switched to the copy. Its clip and track ids are new — re-read get_timeline before editing.";
            // RecordBeforeEdit is called before the copy is added and made active.
            session.RecordBeforeEdit();
            session.ProjectFile.Timelines.Add(copy);
            session.ProjectFile.ActiveTimelineId = id;
            var openIds = session.ProjectFile.OpenTimelineIds;
            // OpenTimelineIds may be null, in which case it is left alone; otherwise the id is
            // added once.
            if (openIds != null && !openIds.Contains(id)) openIds.Add(id);
        }
        else
        {
            var active = session.ActiveTimeline;
            // Rate, drop frame, size and settings flag come from the active timeline. The new
            // timeline gets two video and two audio tracks, and its default name counts the
            // existing timelines, so with two timelines it is "Timeline 3".
            var timeline = new Timeline
            {
                Id = Timeline.NewId(),
                Name = requestedName ?? $"Timeline {session.ProjectFile.Timelines.Count + 1}",
                Rate = active.Rate,
                DropFrame = active.DropFrame,
                Width = active.Width,
                Height = active.Height,
                SettingsConfigured = active.SettingsConfigured,
                Tracks =
                [
                    new Track { Type = ClipType.video },
                    new Track { Type = ClipType.video },
                    new Track { Type = ClipType.audio },
                    new Track { Type = ClipType.audio },
                ],
            };
            id = timeline.Id;
            name = timeline.Name;
            note = "Empty and now active; all edit tools target it.";
            session.RecordBeforeEdit();
            session.ProjectFile.Timelines.Add(timeline);
            session.ProjectFile.ActiveTimelineId = id;
            var openIds = session.ProjectFile.OpenTimelineIds;
            if (openIds != null && !openIds.Contains(id)) openIds.Add(id);
        }
        // Both branches end here, so either kind of new timeline marks the session dirty.
        session.MarkDirty();

        return new { id, name, created = true, note };
    }

    /// <summary>
    /// Requires timelineId and throws for a missing or unknown id. Choosing the timeline that is
    /// already active changes nothing and doesn't mark the session dirty.
    /// </summary>
    private static object SetActiveTimeline(JsonObject args)
    {
        var session = GetSession();
        var id = args["timelineId"]?.GetValue<string>()
            ?? throw new InvalidOperationException("timelineId is required");
        var timeline = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == id)
            ?? throw new InvalidOperationException($"No timeline with id '{id}'.");

        var note = "Re-read get_timeline — clip and track ids from the previous timeline no longer apply.";
        if (session.ProjectFile.ActiveTimelineId == timeline.Id)
        {
            note = "Already the active timeline.";
        }
        else
        {
            session.ProjectFile.ActiveTimelineId = timeline.Id;
            var openIds = session.ProjectFile.OpenTimelineIds;
            if (openIds != null && !openIds.Contains(timeline.Id)) openIds.Add(timeline.Id);
            session.MarkDirty();
        }
        return new
        {
            id = timeline.Id,
            name = timeline.Name,
            active = true,
            totalFrames = timeline.TotalFrames,
            fps = timeline.Fps,
            fpsNumerator = timeline.Rate.Numerator,
            fpsDenominator = timeline.Rate.Denominator,
            dropFrame = timeline.UsesDropFrame,
            tracks = timeline.Tracks.Count,
            note,
        };
    }

    /// <summary>
    /// The rate comes only from ReadProjectRate, and the fps argument is passed as null. A failed
    /// result throws with its error text. On success, the reply reads values back from the active
    /// timeline rather than echoing the arguments.
    /// </summary>
    private static object SetProjectSettings(JsonObject args)
    {
        var session = GetSession();
        var rate = ReadProjectRate(args);
        var width = args["width"]?.GetValue<int>();
        var height = args["height"]?.GetValue<int>();
        var aspectRatio = args["aspectRatio"]?.GetValue<string>();
        var quality = args["quality"]?.GetValue<string>();
        var dropFrame = args["dropFrame"]?.GetValue<bool>();

        var result = EditCommands.SetProjectSettings(session, fps: null, width, height,
            aspectRatio, quality, rate, dropFrame);
        if (!result.Ok)
            throw new InvalidOperationException(result.Error ?? "Failed to set project settings");

        return new
        {
            fps = session.ActiveTimeline.Fps,
            fpsNumerator = session.ActiveTimeline.Rate.Numerator,
            fpsDenominator = session.ActiveTimeline.Rate.Denominator,
            dropFrame = session.ActiveTimeline.UsesDropFrame,
            resolution = $"{session.ActiveTimeline.Width}x{session.ActiveTimeline.Height}",
            note = "Settings updated.",
        };
    }

    #endregion

    #region Media

    private static object GetMedia(JsonObject args)
    {
        var session = GetSession();
        // Interrupted imports are resolved before listing, so the entries read below reflect that
        // step.
        ResolveInterruptedImports(session);
        var ids = args["ids"];
        var idSet = new HashSet<string>(StringComparer.Ordinal);
        // Null entries in ids are skipped; an empty set means no id filter.
        if (ids is JsonArray idsArr)
            foreach (var idNode in idsArr)
                if (idNode is not null)
                    idSet.Add(idNode.GetValue<string>());

        var pendingOnly = args["pending"]?.GetValue<bool>() ?? false;

        var folderFilter = args["folder"]?.GetValue<string>();
        HashSet<string>? folderScope = null;
        if (!string.IsNullOrWhiteSpace(folderFilter))
        {
            // A path that can't be parsed throws with its own error. A path that resolves to no
            // folder throws with the list of existing folder paths.
            if (!MediaLibraryCommands.TryResolveFolderPath(session.Manifest, folderFilter, out var scopeId, out var pathError))
                throw new InvalidOperationException(pathError ?? $"Invalid folder path: '{folderFilter}'");
            if (scopeId == null)
            {
                var names = MediaLibraryCommands.AllFolderPaths(session.Manifest);
                var available = names.Count == 0 ? "(none yet)" : string.Join(", ", names);
                throw new InvalidOperationException($"Folder not found: '{folderFilter}'. Folders: {available}");
            }
            // Include descendant folders, not just the folder's direct items.
            folderScope = MediaLibraryCommands.CollectFolderIdsIncludingDescendants(session.Manifest, new[] { scopeId });
        }

        var mediaAssets = new List<object>();
        foreach (var entry in session.Manifest.Entries)
        {
            if (idSet.Count > 0 && !idSet.Contains(entry.Id)) continue;

            // Filter for pending assets: those still generating or without media
            if (pendingOnly)
            {
                // In pending mode, an entry is listed if it is running or queued, or if it has no
                // status, "none" or the demo status. Any other status is skipped.
                var isGenerating = !string.IsNullOrEmpty(entry.GenerationStatus) &&
                    (entry.GenerationStatus == "running" || entry.GenerationStatus == "queued");
                var noMedia = string.IsNullOrEmpty(entry.GenerationStatus) ||
                    entry.GenerationStatus == "none" || entry.GenerationStatus == DemoGenerationStatus;
                if (!isGenerating && !noMedia) continue;
            }

            // With a folder filter, entries that have no folder are excluded, even if the scope is
            // the root of a tree.
            if (folderScope != null && (entry.FolderId == null || !folderScope.Contains(entry.FolderId))) continue;

            var asset = new Dictionary<string, object?>
            {
                ["id"] = entry.Id,
                ["name"] = entry.Name,
                ["type"] = entry.Type.ToString().ToLowerInvariant(),
            };
            // Optional fields are added only when present, so absent keys mean unknown or unset
            // values.
            if (entry.Duration > 0) asset["durationSeconds"] = entry.Duration;
            if (entry.SourceWidth.HasValue) asset["width"] = entry.SourceWidth!.Value;
            if (entry.SourceHeight.HasValue) asset["height"] = entry.SourceHeight!.Value;
            if (entry.SourceFps.HasValue) asset["fps"] = entry.SourceFps!.Value;
            if (entry.HasAudio == true) asset["hasAudio"] = true;
            if (entry.FolderId is not null)
            {
                asset["folderId"] = entry.FolderId;
                // The full folder path, so a folder name shared by several bins
                // is not ambiguous.
                var folderPath = MediaLibraryCommands.FolderPathString(session.Manifest, entry.FolderId);
                if (folderPath is not null) asset["folder"] = folderPath;
            }
            if (!string.IsNullOrWhiteSpace(entry.ColorLabel))
                asset["colorLabel"] = entry.ColorLabel;
            // Tags are listed only when there is at least one.
            if (entry.Tags is { Count: > 0 } && entry.Tags is var tags)
                asset["tags"] = tags!;
            if (MediaLibraryQuery.IsEntryOffline(session, entry, out _, out _))
                asset["offline"] = true;
            if (entry.GenerationStatus is not null) asset["generationStatus"] = entry.GenerationStatus;
            AddHostedGenerationFields(asset, entry);
            mediaAssets.Add(asset);
        }

        var result = new Dictionary<string, object>
        {
            ["assets"] = mediaAssets,
        };

        // Only the unfiltered listing also returns the library's folders and
        // the project's timelines.
        if (idSet.Count == 0 && !pendingOnly && folderScope == null)
        {
            var folderPaths = MediaLibraryCommands.AllFolderPaths(session.Manifest);
            if (folderPaths.Count > 0) result["folders"] = folderPaths;
            // Each timeline row reports its duration in seconds, worked out from its own rate and
            // frame count.
            result["timelines"] = session.ProjectFile.Timelines.Select(t =>
            {
                var row = new Dictionary<string, object>
                {
                    ["timelineId"] = t.Id,
                    ["name"] = t.Name,
                    ["active"] = t.Id == session.ProjectFile.ActiveTimelineId,
                    ["durationSeconds"] = t.Rate.SecondsForFrames(t.TotalFrames),
                };
                if (t.FolderId is not null) row["folderId"] = t.FolderId;
                var folderPath = MediaLibraryCommands.FolderPathString(session.Manifest, t.FolderId);
                if (folderPath is not null) row["folder"] = folderPath;
                return row;
            }).ToList();
        }

        return result;
    }

    #endregion
}
