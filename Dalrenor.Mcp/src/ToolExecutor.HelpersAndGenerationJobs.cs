/*
 * Private helpers that the tool handlers call: timeline lookup, audio-measurement filtering,
 * search-input snapshots, export job reports, grouped-move tests, beat source lookup, relink, and
 * background generation jobs. The generation jobs share one flow. They upload referenced media,
 * submit the request to the generation client, poll until it finishes, download the result into
 * the package, and write it back into the placeholder manifest entry. That write-back runs under
 * ProjectHub.RunSerialized and _sessionLock. Relink takes a session snapshot first and refuses to
 * apply if the active session object has changed since.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Generation;
using Dalrenor.Media;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Export;
using Dalrenor.Media.Search;

namespace Dalrenor.Mcp;

/// <summary>
/// Executes MCP tool calls against the current ProjectSession.
/// </summary>
public static partial class ToolExecutor
{
    /// <summary>The resolved timeline for this session, or the named one if <paramref name="timelineId"/> is given.</summary>
    private static Timeline ResolveTimeline(ProjectSession session, string? timelineId)
    {
        // A null id falls back to the active timeline. Any other id, including an empty one, must
        // match a timeline exactly or the call throws.
        if (timelineId is null) return session.ActiveTimeline;
        return session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == timelineId)
            ?? throw new InvalidOperationException("Timeline not found: " + timelineId);
    }

    // ---- Audio measurement ----

    private static void RequireAudioTrack(Timeline timeline, int? index)
    {
        // A null index means no track filter, so there is nothing to check.
        if (index is not int track) return;
        // The range test runs before indexing, so Tracks[track] is never read out of range. For
        // example, index 3 on a three-track timeline is rejected here.
        if (track < 0 || track >= timeline.Tracks.Count || timeline.Tracks[track].Type != ClipType.audio)
            throw new InvalidOperationException($"Track {track} must be an audio track on the active timeline.");
    }

    /// <summary>
    /// A selected clip narrows the measurement to that one clip. Under a track filter, a clip
    /// outside the track still counts if bedClips holds it, and a null bedClips means it does not
    /// count. With no filters, every clip counts.
    /// </summary>
    private static bool IsMeasuredClip(Clip clip, Clip? selected, HashSet<string>? trackClips, HashSet<string>? bedClips)
    {
        if (selected is not null && selected.Id != clip.Id) return false;
        if (trackClips is not null && !trackClips.Contains(clip.Id))
            return bedClips?.Contains(clip.Id) ?? false;
        return true;
    }

    /// <summary>
    /// The decoded sample rate and channel count are passed through so the mixed buffer matches the
    /// layout of the decoded audio.
    /// </summary>
    private static float[] MixSegments(IReadOnlyList<AudioClipSegment> segments, int frame, int count,
        FrameRate rate, TimelineAudioDecodeResult decoded) =>
        AudioMixer.Mix(segments, frame, count, rate, decoded.SampleRate, decoded.ChannelCount, false);

    // ---- Search ----

    private static (List<VisualSearchAsset> Assets, string CacheScope, List<(string Id, string Name, string? Path)> Transcribable,
        List<MediaManifestEntry> Entries, MediaResolver Resolver) SnapshotSearchInputs(
        string? mediaRef, Func<MediaManifestEntry, bool> transcriptFilter, Func<MediaManifestEntry, bool> entryFilter)
    {
        // Every list is read from the same session object, so they all reflect one manifest state.
        var session = GetSession();
        // Assets cover every manifest entry, whatever the filters. A blank name falls back to the
        // id, and the path stays null when the resolver cannot find the file.
        var assets = session.Manifest.Entries
            .Select(entry => new VisualSearchAsset(
                entry.Id,
                string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name,
                entry.Type,
                session.Resolver.ResolvePath(entry),
                entry.Duration))
            .ToList();
        var cacheScope = GetVisualSearchCacheScope(session);
        // Both transcriptFilter and mediaRef apply here; a null mediaRef keeps every entry that
        // passes the filter.
        var transcribable = session.Manifest.Entries
            .Where(transcriptFilter)
            .Where(e => mediaRef == null || e.Id == mediaRef)
            .Select(e => (e.Id, string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name, session.Resolver.ResolvePath(e)))
            .ToList();
        var entries = session.Manifest.Entries.Where(entryFilter).ToList();
        // The resolver is returned so callers can test offline status later without reading the
        // session again.
        return (assets, cacheScope, transcribable, entries, session.Resolver);
    }

    /// <summary>
    /// An entry counts as offline exactly when the resolver returns no path for it.
    /// </summary>
    private static bool IsOffline(MediaResolver transfer, MediaManifestEntry entry) =>
        transfer.ResolvePath(entry) == null;

    /// <summary>
    /// Refused assets stay in the list, but a `with` copy clears their path.
    /// </summary>
    private static VisualSearchAsset WithoutRefusedPath(VisualSearchAsset asset, HashSet<string> refused) =>
        refused.Contains(asset.MediaRef) ? asset with { SourcePath = null } : asset;

    private static (string Id, string Name, string? Path) WithoutRefusedPath(
        (string Id, string Name, string? Path) candidate, HashSet<string> refused) =>
        refused.Contains(candidate.Id) ? (candidate.Id, candidate.Name, null) : candidate;

    /// <summary>
    /// The name falls back to the media ref when spokenNames lacks it. Times are rounded to
    /// milliseconds, so 12.34567 seconds reports as 12.346.
    /// </summary>
    private static object DescribeTranscriptHit(TranscriptSearch.Hit hit, Dictionary<string, string> spokenNames) => new
    {
        mediaRef = hit.MediaRef,
        name = spokenNames.GetValueOrDefault(hit.MediaRef) ?? hit.MediaRef,
        start = Math.Round(hit.StartSeconds, 3),
        end = Math.Round(hit.EndSeconds, 3),
        text = hit.Text,
    };

    // ---- Export ----

    private static void SignalIfFinished(ExportJob changed, ExportJob job, ManualResetEventSlim settled)
    {
        // Change events for other jobs, or for unfinished states, leave the event unset.
        if (changed.Id == job.Id && changed.State.IsFinished())
            settled.Set();
    }

    private static Dictionary<string, object> DescribeExportJob(ExportJob job, List<string> waitingIds)
    {
        // Progress is scaled by 100 and rounded, so a Progress of 0.456 reports 46.
        var result = new Dictionary<string, object>
        {
            ["jobId"] = job.Id,
            ["filename"] = Path.GetFileName(job.OutputPath),
            ["path"] = job.OutputPath,
            ["status"] = job.State.ReportName(),
            ["progress"] = (int)Math.Round(job.Progress * 100d),
        };

        // The queue position is 1-based: the head of waitingIds reports 1. The key is omitted when
        // the job is not waiting.
        var position = waitingIds.IndexOf(job.Id);
        if (position >= 0)
            result["queuePosition"] = position + 1;

        // Frame counts are left out while the total is zero.
        if (job.TotalFrames > 0)
            result["frames"] = new[] { job.CurrentFrame, job.TotalFrames };

        if (job.Error is { } error)
            result["error"] = error;

        // An audio measurement is reported only once the job has completed.
        if (job.State == ExportJobState.Completed && job.AudioMeasurement is { } measurement)
            result["audioMeasurement"] = measurement;

        AddOfflineExportFields(job, result);
        return result;
    }

    // ---- Grouped moves ----

    private static IEnumerable<Clip> GroupMembers(Clip clip, Dictionary<string, List<Clip>> members) =>
        GroupsOf(clip).SelectMany(g => members[g]);

    /// <summary>
    /// A clip collides only if it overlaps one of the ranges and is not part of the moving family.
    /// </summary>
    private static bool CollidesOutsideFamily(Clip clip, IReadOnlyList<FrameRange> ranges, HashSet<string> family) =>
        ClipOverlapsRanges(clip, ranges) && !family.Contains(clip.Id);

    /// <summary>
    /// Clips that share a key have the same track index after the move and the same second shift
    /// component. An id missing from either dictionary throws KeyNotFoundException.
    /// </summary>
    private static string ShiftGroupKey(string id, TimelineSnapshot after, Dictionary<string, (int, int)> pureShifts) =>
        $"{after.Placements[id].Index}|{pureShifts[id].Item2}";

    /// <summary>
    /// Clips that belong to no group return false.
    /// </summary>
    private static bool InCollapsedGroup(string id, Dictionary<string, string> gidByMember, HashSet<string> collapsedGids) =>
        gidByMember.TryGetValue(id, out var gid) && collapsedGids.Contains(gid);

    private static bool TrackMoved((string TrackId, int Index) pair, TimelineSnapshot snapshot)
    {
        // A track missing from the snapshot (index -1) is not counted as moved; only a changed
        // index counts.
        var index = snapshot.TrackIds.IndexOf(pair.TrackId);
        return index >= 0 && index != pair.Index;
    }

    // ---- Beats ----

    private static string ResolveBeatSourcePath(string mediaRef)
    {
        // Checks run in order: the entry must exist, must not be an image, and must resolve to a
        // file on disk.
        var session = GetSession();
        var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef)
            ?? throw new InvalidOperationException("Media asset not found: " + mediaRef);

        if (entry.Type == ClipType.image)
            throw new InvalidOperationException("Media " + mediaRef + " is an image; detect_beats needs audio or video.");

        // File.Exists catches entries whose path resolves but whose file has gone.
        var path = ResolveAssetPath(session, entry);
        if (path is null || !File.Exists(path))
            throw new InvalidOperationException("Media " + mediaRef + " is offline; cannot analyze beats.");

        return path;
    }

    /// <summary>
    /// A null bound leaves that side open. Both bounds are inclusive, so a beat exactly at start or
    /// end is kept.
    /// </summary>
    private static bool InBeatWindow(double t, double? start, double? end) =>
        (!start.HasValue || t >= start.Value) && (!end.HasValue || t <= end.Value);

    // ---- Clip positions ----

    private static double ToTimelineFrame(double value, string units, Timeline timeline, Clip clip)
    {
        // Any units other than "frames" are read as seconds of source time and mapped onto the
        // timeline. For example, at 30 fps a value of 2 gives 60 frames; with TrimStartFrame 30,
        // Speed 2 and StartFrame 100 the result is 100 + (60 − 30) / 2 = 115. Math.Max keeps a
        // zero speed from dividing by zero.
        if (units != "frames")
            return clip.StartFrame + (timeline.Rate.FramesForSeconds(value) - clip.TrimStartFrame) / Math.Max(clip.Speed, 0.0001);
        return value;
    }

    // ---- Relink ----

    private static (ProjectSession Session, ClipType? Type) SnapshotRelinkTarget(string mediaRef)
    {
        // The id match is ordinal. The type is null when no entry matches, and the session is
        // returned so ApplyRelink can detect a swap.
        var session = GetSession();
        var entry = session.Manifest.Entries.FirstOrDefault(e => string.Equals(e.Id, mediaRef, StringComparison.Ordinal));
        return (session, entry?.Type);
    }

    private static object ApplyRelink(string mediaRef, string normalized, ProjectSession snapshotSession, MediaManifestEntry? probed)
    {
        var session = GetSession();
        // Reference equality detects a project switch that happened while the replacement file was
        // being probed.
        if (!ReferenceEquals(session, snapshotSession))
            throw new InvalidOperationException("relink_media: active project changed while probing replacement file; retry relink_media.");

        // Probed metadata is copied onto the entry only when a probe result exists.
        Action<MediaManifestEntry, string>? applyProbe = probed is not null
            ? (entry, _) => CopyRelinkProbedMetadata(probed, entry)
            : null;

        var result = EditCommands.RelinkMediaEntry(session, mediaRef, normalized, false, applyProbe);
        if (!result.Ok)
            throw new InvalidOperationException(result.Error ?? "relink_media failed");

        // The entry is read again after relinking so the response shows its new state, with
        // fallbacks if it has disappeared.
        var relinked = session.Manifest.Entries.FirstOrDefault(e => string.Equals(e.Id, mediaRef, StringComparison.Ordinal));
        return new
        {
            status = "success",
            mediaRef,
            path = normalized,
            inProject = relinked?.Source is MediaSource.ProjectSource,
            name = relinked?.Name ?? Path.GetFileName(normalized),
            type = relinked?.Type.ToString() ?? "unknown",
        };
    }

    // ---- Generation jobs ----

    private static async Task RunUpscaleJobAsync(ProjectSession session, string mediaRef, string placeholderId,
        double sourceDuration, string modelId, string packagePath, CancellationToken token)
    {
        // The placeholder moves through several statuses: generating, then generating with a job
        // id, then downloading, then completed once the asset has landed.
        var service = GetGenerationService();
        var client = service.Client;
        UpdatePlaceholderStatus(session, placeholderId, "generating", null, null);

        // An empty upload result means the single source failed to upload.
        var uploaded = await UploadReferencesAsync(session, client, new List<string>(1) { mediaRef }, token);
        if (uploaded.Count == 0)
            throw new InvalidOperationException("Failed to upload the source asset for upscaling.");

        // The duration is rounded up to whole seconds, so 4.2 seconds requests 5.
        var parameters = new UpscaleGenerationParams
        {
            SourceUrl = uploaded[0],
            DurationSeconds = (int)Math.Ceiling(sourceDuration),
        };
        var jobId = await client.SubmitGenerationAsync(modelId, parameters, null, token);
        // Recording the job id lets the placeholder be traced to its remote job.
        UpdatePlaceholderStatus(session, placeholderId, "generating", jobId, null);

        // Polls once a second, for up to ten minutes.
        var job = await service.PollJobAsync(jobId, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(10), token);
        if (job.ResultUrls is not { Count: > 0 })
            throw new InvalidOperationException("Upscale succeeded but returned no result URLs.");

        UpdatePlaceholderStatus(session, placeholderId, ImportDownloadingStatus, jobId, job.ResultUrls);

        // Only the first result URL is downloaded.
        var landedPath = await service.DownloadAndLandAssetAsync(job.ResultUrls[0], packagePath, placeholderId, token, null);

        double? duration = null;
        int? width = null;
        int? height = null;
        double? fps = null;
        // The probe runs outside the lock. Any field left null keeps the value the entry already
        // has.
        try
        {
            var probe = await new FfmpegMediaProbe().ProbeAsync(landedPath, default);
            // A duration of zero or less is ignored.
            if (probe.DurationSeconds > 0d)
                duration = probe.DurationSeconds;
            width = probe.Width;
            height = probe.Height;
            fps = probe.Fps;
        }
        catch
        {
            // A failed probe keeps the metadata the placeholder already had.
        }

        // Serialized execution plus the session lock keep this write from racing other edits. If
        // the placeholder was removed in the meantime, nothing is changed.
        ProjectHub.RunSerialized(() =>
        {
            lock (_sessionLock)
            {
                var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId);

                if (entry is null) return;

                // hadSize is captured before the size fields change, so the refit can tell which
                // clips were placed without a known source size.
                var hadSize = HasSourceSize(entry);

                // The source becomes a project-relative path under media/.
                entry.Source = MediaSource.Project("media/" + Path.GetFileName(landedPath));
                entry.GenerationStatus = CompletedGenerationStatus();

                if (duration.HasValue) entry.Duration = duration.Value;
                if (width.HasValue) entry.SourceWidth = width;
                if (height.HasValue) entry.SourceHeight = height;
                if (fps.HasValue) entry.SourceFps = fps;

                RefitClipsPlacedBeforeSize(session, entry, hadSize);

                // The entry is marked dirty before Save so the change is persisted.
                session.MarkDirty();
                session.Save();
            }
        });
    }

    private static async Task RunVideoGenerationJobAsync(ProjectSession session, string placeholderId,
        string? startFrameMediaRef, string? endFrameMediaRef, string? sourceVideoMediaRef,
        List<string> referenceImageMediaRefs, List<string> referenceVideoMediaRefs, List<string> referenceAudioMediaRefs,
        string prompt, int duration, string? aspectRatio, string? resolution, string modelId, string packagePath,
        CancellationToken token)
    {
        var service = GetGenerationService();
        var client = service.Client;
        UpdatePlaceholderStatus(session, placeholderId, "generating", null, null);

        // Each optional single reference is uploaded separately. FirstOrDefault yields null when
        // the reference was absent or its upload returned nothing.
        var uploadedStartFrame = startFrameMediaRef is not null
            ? await UploadReferencesAsync(session, client, new List<string> { startFrameMediaRef }, token)
            : new List<string>();
        var uploadedEndFrame = endFrameMediaRef is not null
            ? await UploadReferencesAsync(session, client, new List<string> { endFrameMediaRef }, token)
            : new List<string>();
        var uploadedSourceVideo = sourceVideoMediaRef is not null
            ? await UploadReferencesAsync(session, client, new List<string> { sourceVideoMediaRef }, token)
            : new List<string>();
        // The reference lists upload one after another: images, then videos, then audio.
        var uploadedImages = await UploadReferencesAsync(session, client, referenceImageMediaRefs, token);
        var uploadedVideos = await UploadReferencesAsync(session, client, referenceVideoMediaRefs, token);
        var uploadedAudio = await UploadReferencesAsync(session, client, referenceAudioMediaRefs, token);

        var parameters = new VideoGenerationParams
        {
            Prompt = prompt,
            Duration = duration,
            AspectRatio = aspectRatio,
            Resolution = resolution,
            SourceVideoUrl = uploadedSourceVideo.FirstOrDefault(),
            StartFrameUrl = uploadedStartFrame.FirstOrDefault(),
            EndFrameUrl = uploadedEndFrame.FirstOrDefault(),
            ReferenceImageUrls = uploadedImages,
            ReferenceVideoUrls = uploadedVideos,
            ReferenceAudioUrls = uploadedAudio,
            GenerateAudio = true,
        };
        var jobId = await client.SubmitGenerationAsync(modelId, parameters, null, token);

        // Polling allows five minutes. The callback stamps the requested duration and the active
        // timeline's frame rate as read when the asset lands.
        await PollDownloadAndLandAsync(session, placeholderId, packagePath, jobId, TimeSpan.FromMinutes(5), token, service,
            (entry, _) =>
            {
                entry.Duration = duration;
                entry.SourceFps = session.ActiveTimeline.Rate.FramesPerSecond;
            });
    }

    private static async Task RunAudioGenerationJobAsync(ProjectSession session, string placeholderId,
        string? videoSourceMediaRef, string? prompt, string? voice, string? lyrics, string? styleInstructions,
        bool instrumental, int duration, string modelId, string packagePath, CancellationToken token)
    {
        var service = GetGenerationService();
        var client = service.Client;
        UpdatePlaceholderStatus(session, placeholderId, "generating", null, null);

        string? videoUrl = null;
        // An empty string counts as no video source, the same as null.
        if (!string.IsNullOrEmpty(videoSourceMediaRef))
            videoUrl = (await UploadReferencesAsync(session, client, new List<string> { videoSourceMediaRef }, token)).FirstOrDefault();

        var parameters = new AudioGenerationParams
        {
            Prompt = prompt,
            Voice = voice,
            Lyrics = lyrics,
            StyleInstructions = styleInstructions,
            Instrumental = instrumental,
            DurationSeconds = duration,
            VideoUrl = videoUrl,
        };
        var jobId = await client.SubmitGenerationAsync(modelId, parameters, null, token);

        // On landing, the entry takes the requested duration and is flagged as having audio.
        await PollDownloadAndLandAsync(session, placeholderId, packagePath, jobId, TimeSpan.FromMinutes(5), token, service,
            (entry, _) =>
            {
                entry.Duration = duration;
                entry.HasAudio = true;
            });
    }
}
