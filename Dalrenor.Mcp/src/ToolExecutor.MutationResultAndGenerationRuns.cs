/*
 * Builds the compact change report that a timeline-editing tool returns after a mutation, and runs
 * the background side of media generation jobs. GetMutationResult compares a snapshot taken before
 * the edit with one taken now. It sorts clips into individually reported changes, collapsed shift
 * runs and collapsed caption groups, and also reports removed ids and new tracks. The generation
 * helpers keep one cancellation source per placeholder id and run each job off-thread; they poll
 * the backend, download the first result and turn the manifest placeholder into project media.
 * Manifest writes go through ProjectHub.RunSerialized and _sessionLock, and each status change is
 * saved at once.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// The snapshot must be taken before the edit. Extra seeds the result dictionary. A supplied
    /// notes list becomes the result's notes list itself, so any note added here, such as the
    /// track-shift warning, also lands in the caller's list.
    /// </summary>
    private static object GetMutationResult(
        ProjectSession session,
        TimelineSnapshot snapshot,
        List<string>? touched = null,
        Dictionary<string, object>? extra = null,
        List<string>? notes = null)
    {
        var after = TakeTimelineSnapshot(session.ActiveTimeline);
        var resultNotes = notes ?? new List<string>();

        // Caller-named ids that did not exist before the edit are filtered out here. Clips created
        // by the edit are added by the loop below, and ids the edit removed are reported through
        // removedClipIds instead.
        var touchedSet = new HashSet<string>(touched?.Where(id => snapshot.Placements.ContainsKey(id)) ?? Enumerable.Empty<string>());
        foreach (var id in after.Placements.Keys)
        {
            if (!snapshot.Placements.ContainsKey(id))
            {
                touchedSet.Add(id);
            }
        }

        var pureShifts = new Dictionary<string, (int OldStart, int Delta)>();
        foreach (var (id, a) in after.Placements)
        {
            // Clips that are new, unmoved or already touched need no shift classification.
            if (!snapshot.Placements.TryGetValue(id, out var p) || p.SamePlace(a) || touchedSet.Contains(id))
            {
                continue;
            }

            // A pure shift keeps its track and length and changes only its start. Any other
            // change, such as a trim or a move to another track, makes the clip individually
            // reported.
            if (p.TrackId == a.TrackId && p.Duration == a.Duration)
            {
                // The tuple holds the old start and the delta, new minus old, e.g. 120 to 150
                // gives 30.
                pureShifts[id] = (p.Start, a.Start - p.Start);
            }
            else
            {
                touchedSet.Add(id);
            }
        }

        var shiftRuns = new List<Dictionary<string, object?>>();
        // ShiftGroupKey decides which pure shifts belong together, and the size rule below is
        // applied to each group separately.
        foreach (var runGroup in pureShifts.Keys.GroupBy(id => ShiftGroupKey(id, after, pureShifts)).ToList())
        {
            var ids = runGroup.ToList();
            // Only three or more clips shifted by the same amount on one track collapse into a run
            // entry; one or two are reported as individual clips instead.
            if (ids.Count >= 3)
            {
                // Every clip of the run shifted by the same delta, so the first clip's delta is the
                // run's "by" value.
                var (runOldStart, runDelta) = pureShifts[ids[0]];
                // The index comes from the after snapshot, so a run reports the track's position
                // after the edit.
                var trackIndex = after.Placements[ids[0]].Index;
                // fromFrame is the earliest new start in the run, e.g. new starts 150, 210 and 300
                // give 150.
                var fromFrame = ids.Min(id => after.Placements[id].Start);
                shiftRuns.Add(new Dictionary<string, object?>
                {
                    ["track"] = trackIndex,
                    ["fromFrame"] = fromFrame,
                    ["by"] = runDelta,
                    ["count"] = ids.Count
                });
            }
            else
            {
                // Groups of one or two fall back to individual reporting, so a shifted clip is
                // either in a run or listed as a clip.
                foreach (var id in ids)
                {
                    touchedSet.Add(id);
                }
            }
        }
        // Runs are listed by track, then by first frame, whatever order the grouping produced.
        shiftRuns = shiftRuns
            .OrderBy(d => (int)(d["track"] ?? 0))
            .ThenBy(d => (int)(d["fromFrame"] ?? 0))
            .ToList();

        // Counts how many touched clips share each caption group, scanning the live timeline
        // rather than the snapshot.
        var gidByMember = new Dictionary<string, string>();
        var gidCount = new Dictionary<string, int>();
        foreach (var track in session.ActiveTimeline.Tracks)
        {
            foreach (var clip in track.Clips)
            {
                if (touchedSet.Contains(clip.Id) && !string.IsNullOrEmpty(clip.CaptionGroupId))
                {
                    gidByMember[clip.Id] = clip.CaptionGroupId!;
                    gidCount[clip.CaptionGroupId!] = (gidCount.GetValueOrDefault(clip.CaptionGroupId!)) + 1;
                }
            }
        }

        // A group with two or more touched members is reported once as a group summary, and its
        // members leave the per-clip list. A single touched member stays a plain clip.
        var collapsedGids = gidCount.Where(kv => kv.Value >= 2).Select(kv => kv.Key).ToHashSet();
        if (collapsedGids.Count > 0)
        {
            touchedSet.RemoveWhere(id => gidByMember.TryGetValue(id, out var g) && collapsedGids.Contains(g));
        }

        var captionGroups = new List<Dictionary<string, object?>>();
        if (collapsedGids.Count > 0)
        {
            // Clips folded into a linked partner are skipped, so each linked pair yields one
            // compact entry.
            var linkFoldCg = BuildLinkFoldPlan(session.ActiveTimeline);
            var foldedColorCg = new Dictionary<string, Dictionary<string, object?>>();
            foreach (var track in session.ActiveTimeline.Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    // Colour objects for every clip are gathered so GetCompactClip can look them
                    // up by clip id.
                    var color = GetColorObject(clip.Effects);
                    if (color is not null)
                    {
                        foldedColorCg[clip.Id] = color;
                    }
                }
            }
            for (int trackIdx = 0; trackIdx < session.ActiveTimeline.Tracks.Count; trackIdx++)
            {
                var track = session.ActiveTimeline.Tracks[trackIdx];
                var clipsOnTrack = new List<Dictionary<string, object?>>();
                foreach (var clip in track.Clips)
                {
                    if (!linkFoldCg.FoldedAudioIds.Contains(clip.Id))
                    {
                        clipsOnTrack.Add(GetCompactClip(clip, linkFoldCg, foldedColorCg));
                    }
                }
                // Summary mode is enough here. Only groups whose id collapsed above are kept, each
                // copied with its track index added, so the dictionary returned by
                // ProcessCaptionGroups is not modified.
                ProcessCaptionGroups(clipsOnTrack, captionDetail: false, startFrame: null, endFrame: null,
                    out _, out var groupsForResponse);
                foreach (var groupWithTrack in groupsForResponse)
                {
                    if (groupWithTrack.TryGetValue("captionGroupId", out var gidObj) &&
                        gidObj is string individualGid &&
                        collapsedGids.Contains(individualGid))
                    {
                        var cloned = new Dictionary<string, object?>(groupWithTrack) { ["track"] = trackIdx };
                        captionGroups.Add(cloned);
                    }
                }
            }
        }

        var clips = new List<Dictionary<string, object?>>();
        if (touchedSet.Count > 0)
        {
            // The fold plan and colour map are built again here because the caption-group branch
            // runs only when some group collapsed.
            var linkFoldClips = BuildLinkFoldPlan(session.ActiveTimeline);

            var foldedColorClips = new Dictionary<string, Dictionary<string, object?>>();
            foreach (var track in session.ActiveTimeline.Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    var color = GetColorObject(clip.Effects);
                    if (color is not null)
                    {
                        foldedColorClips[clip.Id] = color;
                    }
                }
            }

            var clipById = new Dictionary<string, Dictionary<string, object?>>();

            for (int trackIdx = 0; trackIdx < session.ActiveTimeline.Tracks.Count; trackIdx++)
            {
                var track = session.ActiveTimeline.Tracks[trackIdx];

                var itemsForTrack = new List<Dictionary<string, object?>>();
                foreach (var clip in track.Clips)
                {
                    if (linkFoldClips.FoldedAudioIds.Contains(clip.Id))
                    {
                        continue;
                    }

                    itemsForTrack.Add(GetCompactClip(clip, linkFoldClips, foldedColorClips));
                }

                // With captionDetail true, compactItems holds the entries left outside caption
                // groups and groupedResponses holds the groups, whose member clips arrive as lists
                // read further down.
                ProcessCaptionGroups(itemsForTrack, captionDetail: true,
                    startFrame: null, endFrame: null,
                    out var compactItems, out var groupedResponses);

                foreach (var item in compactItems)
                {
                    var afterGroup = new Dictionary<string, object?>(item)
                    {
                        ["track"] = trackIdx
                    };

                    // Map each compact entry (and its folded audio) back to
                    // its clip id so the read-back below can find it by id.
                    if (afterGroup.TryGetValue("id", out var idObj) && idObj is string itemId)
                    {
                        clipById[itemId] = afterGroup;
                    }
                    if (afterGroup.TryGetValue("audio", out var aud) &&
                        aud is Dictionary<string, object?> audMap &&
                        audMap.TryGetValue("id", out var audIdObj) &&
                        audIdObj is string audId)
                    {
                        clipById[audId] = afterGroup;
                    }
                }

                foreach (var group in groupedResponses)
                {
                    if (!group.TryGetValue("clips", out var clipsObj) ||
                        clipsObj is not List<List<object>> clipTuples)
                    {
                        continue;
                    }

                    foreach (var tup in clipTuples)
                    {
                        // Each tuple is read as id, two frame values and text. Shorter tuples, or
                        // ones without a string id, are skipped and left to the backfill.
                        if (tup.Count < 4) continue;
                        var tupIdObj = tup[0];
                        if (tupIdObj is not string tupId) continue;

                        // A group without an id yields an empty string, so every caption shape
                        // carries the key.
                        var captionGroupIdOut = group.TryGetValue("captionGroupId", out var gidOut) ? gidOut : "";

                        var shape = new Dictionary<string, object?>
                        {
                            ["id"] = tupId,
                            ["track"] = trackIdx,
                            ["frames"] = new[]
                            {
                                Convert.ToInt32(tup[1]),
                                Convert.ToInt32(tup[2])
                            },
                            ["textContent"] = tup[3]
                        };

                        shape["captionGroupId"] = captionGroupIdOut;
                        // This overwrites any compact entry under the same id, so caption members
                        // are reported in this flat shape.
                        clipById[tupId] = shape;
                    }
                }
            }

            // Backfill: any touched clip without an entry yet gets a minimal
            // one so every mutated id is still reported.
            for (int trackIdx = 0; trackIdx < session.ActiveTimeline.Tracks.Count; trackIdx++)
            {
                var track = session.ActiveTimeline.Tracks[trackIdx];
                foreach (var clip in track.Clips)
                {
                    if (!touchedSet.Contains(clip.Id) || clipById.ContainsKey(clip.Id))
                    {
                        continue;
                    }
                    // Frames here are start and end, e.g. start 120 with 45 frames gives [120,
                    // 165].
                    var fallback = new Dictionary<string, object?>
                    {
                        ["id"] = clip.Id,
                        ["track"] = trackIdx,
                        ["frames"] = new[] { clip.StartFrame, clip.StartFrame + clip.DurationFrames }
                    };
                    if (!string.IsNullOrEmpty(clip.TextContent))
                    {
                        fallback["textContent"] = clip.TextContent;
                    }
                    if (!string.IsNullOrEmpty(clip.CaptionGroupId))
                    {
                        fallback["captionGroupId"] = clip.CaptionGroupId;
                    }
                    clipById[clip.Id] = fallback;
                }
            }

            // Deduplicates on the entry's own id. A video and its folded audio share one entry, so
            // touching both emits it only once.
            var emittedReadBackIds = new HashSet<string>();
            foreach (var id in touchedSet)
            {
                if (!clipById.TryGetValue(id, out var entry))
                {
                    continue;
                }

                var cloneId = entry["id"] as string ?? "";
                if (!emittedReadBackIds.Add(cloneId))
                {
                    continue;
                }

                clips.Add(entry);
            }

            // Order: track ascending, then start-frame ascending.
            clips = clips.OrderBy(c => c.TryGetValue("track", out var t) ? Convert.ToInt32(t) : 0)
                         .ThenBy(c => c.TryGetValue("frames", out var f) && f is int[] fa && fa.Length == 2 ? fa[0] : 0)
                         .ToList();
        }

        // Ids present before the edit but gone now, sorted so the list comes out in a fixed order.
        var removedClipIds = snapshot.Placements.Keys.Where(id => !after.Placements.ContainsKey(id)).OrderBy(id => id).ToList();

        var createdTracks = new List<object>();
        for (var i = 0; i < after.TrackIds.Count; i++)
        {
            var id = after.TrackIds[i];
            if (!snapshot.TrackIds.Contains(id))
            {
                // Position i in after.TrackIds is used as an index into the live track list, so
                // the after snapshot must match the current timeline.
                var track = session.ActiveTimeline.Tracks[i];
                createdTracks.Add(new Dictionary<string, object?>
                {
                    ["index"] = i,
                    ["label"] = TrackLabel(session.ActiveTimeline, i),
                    ["type"] = track.Type.ToString().ToLowerInvariant()
                });
            }
        }

        // Flags any removed track, or any position that held a different track before. For
        // example, before [A, B] and after [C, A, B] shifts index 0, while appending as [A, B, C]
        // raises no note.
        if (snapshot.TrackIds.Any(id => !after.TrackIds.Contains(id)) ||
            after.TrackIds.Select((id, i) => (id, i)).Any(x => x.i < snapshot.TrackIds.Count && x.id != snapshot.TrackIds[x.i]))
        {
            resultNotes.Add("Track indices shifted — re-read get_timeline before the next index-based call.");
        }

        // Extra is copied, so the caller's dictionary is left unchanged; status then overrides any
        // key of the same name.
        var result = extra is not null ? new Dictionary<string, object?>(extra) : new Dictionary<string, object?>();
        result["status"] = "success";
        if (captionGroups.Count > 0)
        {
            result["captionGroups"] = captionGroups;
        }

        // Cap the per-id change detail; shifted runs and removed ids below
        // are built from the full sets.
        var clipsShown = clips;
        // Only the first 30 entries of the sorted list are kept, so clips on the lowest tracks
        // with the earliest frames are the ones shown.
        if (clipsShown.Count > 30)
        {
            result["clipsNote"] = $"Showing 30 of {clipsShown.Count} changed clips — re-read get_timeline for the rest.";
            clipsShown = clipsShown.Take(30).ToList();
        }
        if (clipsShown.Count > 0)
        {
            result["clips"] = clipsShown;
        }

        if (shiftRuns.Count > 0)
        {
            result["shifted"] = shiftRuns;
        }
        if (removedClipIds.Count > 0)
        {
            result["removedClipIds"] = removedClipIds;
        }
        if (createdTracks.Count > 0)
        {
            result["createdTracks"] = createdTracks;
        }
        if (resultNotes.Count > 0)
        {
            result["notes"] = resultNotes;
        }

        return result;
    }

    /// <summary>
    /// Resolves media ids to local files under the serialization hub, then uploads them and returns
    /// their URLs in input order. Ids not in the manifest are dropped silently, so the result can
    /// be shorter than mediaRefs. A manifest entry whose file is missing throws before any upload.
    /// </summary>
    private static async Task<List<string>> UploadReferencesAsync(
        ProjectSession session,
        Dalrenor.Generation.IGenerationClient client,
        List<string> mediaRefs,
        CancellationToken cancellationToken)
    {
        var references = ProjectHub.RunSerialized(() =>
            mediaRefs
                .Select(mediaRef =>
                {
                    var entry = System.Linq.Enumerable.FirstOrDefault(
                        session.Manifest.Entries, e => e.Id == mediaRef);
                    if (entry is null)
                        return ((string path, string mime, MediaManifestEntry entry, string mediaRef)?)null;
                    var path = UsablePath(session, entry, mediaRef);
                    if (path is null || !File.Exists(path))
                        throw new FileNotFoundException($"Reference media file not found for {mediaRef}: {path}");
                    // The MIME type follows only the entry type: anything that is not audio or
                    // image is sent as video/mp4.
                    var mime = entry.Type switch
                    {
                        ClipType.audio => "audio/mpeg",
                        ClipType.image => "image/png",
                        _ => "video/mp4"
                    };
                    return (path, mime, entry, mediaRef);
                })
                .Where(reference => reference.HasValue)
                .Select(reference => reference!.Value)
                .ToList());
        // TransferPath runs for every resolved reference after the serialized lookup and before
        // any upload.
        foreach (var reference in references)
        {
            TransferPath(session, reference.entry, reference.mediaRef);
        }

        var result = new List<string>();
        // Uploads are awaited one at a time; if one fails, the exception propagates and no URL
        // list is returned.
        foreach (var reference in references)
        {
            var url = await client.UploadReferenceAsync(
                reference.path, reference.mime, cancellationToken);
            result.Add(url);
        }

        return result;
    }

    /// <summary>
    /// Records a placeholder's generation status and saves at once, inside both the hub and
    /// _sessionLock. A placeholder no longer in the manifest is ignored.
    /// </summary>
    private static void UpdatePlaceholderStatus(
        ProjectSession session,
        string placeholderId,
        string status,
        string? jobId = null,
        List<string>? resultUrls = null)
    {
        ProjectHub.RunSerialized(() =>
        {
            lock (_sessionLock)
            {
                var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId);
                if (entry is not null)
                {
                    ApplyGenerationPlaceholderStatus(entry, status, jobId, resultUrls);
                    session.MarkDirty();
                    session.Save();
                }
            }
        });
    }

    /// <summary>
    /// Takes no lock of its own. Cancel exceptions are swallowed, so every source is still disposed
    /// and the map ends empty.
    /// </summary>
    private static void CancelAllGenerationsLocked()
    {
        foreach (var cts in _generationCancellations.Values)
        {
            try { cts.Cancel(); } catch { }
            cts.Dispose();
        }
        _generationCancellations.Clear();
    }

    /// <summary>
    /// Only one source exists per placeholder. Registering again cancels and disposes the earlier
    /// source, so an older run for the same id sees cancellation.
    /// </summary>
    private static CancellationToken RegisterGenerationCancel(string placeholderId)
    {
        lock (_genLock)
        {
            if (_generationCancellations.TryGetValue(placeholderId, out var existing))
            {
                try { existing.Cancel(); } catch { }
                existing.Dispose();
            }
            var cts = new CancellationTokenSource();
            _generationCancellations[placeholderId] = cts;
            return cts.Token;
        }
    }

    private static void UnregisterGenerationCancel(string placeholderId)
    {
        lock (_genLock)
        {
            if (_generationCancellations.Remove(placeholderId, out var cts))
            {
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Starts the work on the thread pool without awaiting it. Its exceptions are swallowed here,
    /// so a failure is visible only through whatever the work itself records.
    /// </summary>
    private static void RunGenerationBackground(
        ProjectSession session,
        string placeholderId,
        Func<CancellationToken, Task> work)
    {
        var token = RegisterGenerationCancel(placeholderId);
        _ = Task.Run(async () =>
        {
            try { await work(token).ConfigureAwait(false); }
            catch { }
            finally
            {
                lock (_genLock)
                {
                    // Unregisters only if the stored source still belongs to this run, so a newer
                    // registration for the same placeholder is left in place. The nested lock
                    // inside UnregisterGenerationCancel is allowed because Monitor locks are
                    // re-entrant on the same thread.
                    if (_generationCancellations.TryGetValue(placeholderId, out var current) && current.Token == token)
                    {
                        UnregisterGenerationCancel(placeholderId);
                    }
                }
            }
        });
    }

    // "Resumable" = enough state to finish this generation after a crash.
    private static bool ShouldResumeGeneration(MediaManifestEntry entry)
    {
        var input = entry.GenerationInput;
        if (input is null)
        {
            return false;
        }

        var status = entry.GenerationStatus ?? "";

        // Demo placeholders are never resumed, whatever input they hold.
        if (status == DemoGenerationStatus)
        {
            return false;
        }

        // In-flight statuses resume only if some handle to the job was saved, either a backend job
        // id or result URLs.
        if (status == "generating" ||
            status == ImportDownloadingStatus ||
            status == "preparing" ||
            status == "rendering" ||
            status == "recovering" ||
            status == "Rendering — can't cancel")
        {
            if (!string.IsNullOrEmpty(input.BackendJobId)
                || (input.ResultUrls?.Count > 0))
            {
                return true;
            }
            // For image and media operations, a quote id plus a submit key in hyphenated GUID form
            // (format D, 36 characters in 8-4-4-4-12 groups) is also enough.
            if ((IsImagesOperation(input.Operation) || IsMediaOperation(input.Operation)) &&
                !string.IsNullOrEmpty(input.QuoteId) &&
                Guid.TryParseExact(input.SubmitKey, "D", out _))
            {
                return true;
            }
            return false;
        }

        // A failed generation resumes only when result URLs were already recorded; a null or empty
        // list gives false.
        if (status.StartsWith("failed:", StringComparison.Ordinal))
        {
            return input.ResultUrls?.Count > 0;
        }

        return false;
    }

    /// <summary>
    /// Marks the placeholder as generating with its job id and polls the job once a second until it
    /// finishes or the timeout passes. It then lands the first result URL and passes the full list
    /// along.
    /// </summary>
    private static async Task PollDownloadAndLandAsync(
        ProjectSession session,
        string placeholderId,
        string packagePath,
        string jobId,
        TimeSpan timeout,
        CancellationToken token,
        GenerationService service,
        Action<MediaManifestEntry, string>? applyMetadata = null)
    {
        UpdatePlaceholderStatus(session, placeholderId, "generating", jobId);

        var job = await service.PollJobAsync(
            jobId,
            pollInterval: TimeSpan.FromSeconds(1),
            timeout: timeout,
            token).ConfigureAwait(false);

        // A null list and an empty one both count as no results.
        if (job.ResultUrls?.Count is not > 0)
        {
            throw new InvalidOperationException("Generation succeeded but returned no result URLs.");
        }

        await LandFromUrlAsync(
            session, placeholderId, packagePath, job.ResultUrls[0], jobId, job.ResultUrls, token,
            service, applyMetadata).ConfigureAwait(false);
    }

    /// <summary>
    /// Download an already-produced asset and turn the placeholder into real media.
    /// </summary>
    private static async Task LandFromUrlAsync(
        ProjectSession session,
        string placeholderId,
        string packagePath,
        string remoteUrl,
        string jobId,
        IReadOnlyList<string>? resultUrls,
        CancellationToken token,
        GenerationService service,
        Action<MediaManifestEntry, string>? applyMetadata = null)
    {
        // The downloading status is passed along with the result URLs before the download starts.
        UpdatePlaceholderStatus(
            session, placeholderId, ImportDownloadingStatus, jobId, resultUrls?.ToList());

        var landedPath = await service.DownloadAndLandAssetAsync(
            remoteUrl, packagePath, placeholderId, token).ConfigureAwait(false);

        var landedFilename = Path.GetFileName(landedPath);

        // The picture size is read from the landed file outside the
        // serialization hub.
        var pictureSize = await ProbeDimensionsAsync(landedPath, token).ConfigureAwait(false);

        ProjectHub.RunSerialized(() =>
        {
            lock (_sessionLock)
            {
                var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId);
                // If the placeholder was deleted in the meantime, nothing is updated.
                if (entry is null) return;

                // A size already known is never overwritten.
                var hadSize = HasSourceSize(entry);
                // The source becomes a project path under media/, e.g. a landed path ending in
                // clip.mp4 gives media/clip.mp4.
                entry.Source = MediaSource.Project($"media/{landedFilename}");
                entry.GenerationStatus = CompletedGenerationStatus();
                // The callback runs before the probed size is applied, so a size it sets takes
                // precedence.
                applyMetadata?.Invoke(entry, landedPath);

                // The probed size applies only to video and image entries, and only when no size
                // has been set so far.
                if (pictureSize is (int width, int height)
                    && (entry.Type == ClipType.video || entry.Type == ClipType.image)
                    && !HasSourceSize(entry))
                {
                    entry.SourceWidth = width;
                    entry.SourceHeight = height;
                }
                // It receives hadSize from before this landing, so it can tell whether the entry
                // had a size before this method ran.
                RefitClipsPlacedBeforeSize(session, entry, hadSize);
                session.MarkDirty();
                session.Save();
            }
        });
    }

    /// <summary>
    /// Reads a JSON value as a list of strings. Null gives an empty list, and an array keeps its
    /// non-empty items as text, e.g. ["a", null, ""] gives ["a"]. Any other node becomes a one-item
    /// list unless its text is empty.
    /// </summary>
    private static List<string> ParseStringArray(JsonNode? node)
    {
        if (node is null) return new List<string>();
        if (node is JsonArray arr)
        {
            return arr.Select(x => x?.ToString() ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList();
        }
        var s = node.ToString();
        return string.IsNullOrEmpty(s) ? new List<string>() : new List<string> { s };
    }
}
