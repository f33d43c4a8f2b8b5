/*
 * Offline media entries in the manifest are relinked, either one by one or by matching files under
 * a folder, and project-wide canvas and frame-rate settings are applied. Markers are added,
 * replaced, updated and removed, work-area in/out marks are set, and tracks are chosen and clips
 * placed on them. Most edits run their changes inside a lambda passed to ExecuteWithUndo and call
 * session.MarkDirty before returning success. Argument checks that fail before that call return a
 * failed EditResult without running the lambda. Marker and mark commands work on the active
 * timeline unless they are given a timeline id. Clip placement sorts each track's Clips by
 * StartFrame after changing them.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Project;
using Dalrenor.Core.Ui;

namespace Dalrenor.Core.Session;

public static partial class EditCommands
{
    /// <summary>Repoints one manifest entry and optionally refreshes its display name.</summary>
    public static EditResult RelinkMediaEntry(
        ProjectSession session,
        string mediaRef,
        string absolutePath,
        bool updateDisplayName = false,
        Action<MediaManifestEntry, string>? probeEntry = null) =>
        RelinkMediaEntries(session, [new RelinkMediaRequest(mediaRef, absolutePath, updateDisplayName)], probeEntry);

    /// <summary>Re-links one or more offline media entries in a single undoable edit.</summary>
    public static EditResult RelinkMediaEntries(
        ProjectSession session,
        IReadOnlyList<RelinkMediaRequest> requests,
        Action<MediaManifestEntry, string>? probeEntry = null)
    {
        // A null or empty list fails at once, so the callers below never start an edit with
        // nothing to apply.
        if (requests is null || requests.Count == 0)
            return EditResult.Fail("at least one relink request is required");

        // Every request is checked and resolved here, before ExecuteWithUndo runs, so one bad
        // request fails the whole batch while no manifest entry has been touched yet.
        var validated = new List<(string MediaRef, string FullPath, string? ProjectRelative, bool UpdateDisplayName)>(requests.Count);
        foreach (var request in requests)
        {
            if (string.IsNullOrWhiteSpace(request.MediaRef))
                return EditResult.Fail("mediaRef is required");
            if (string.IsNullOrWhiteSpace(request.TargetPath))
                return EditResult.Fail("absolutePath is required");

            // Entries are matched by exact Id; a duplicate mediaRef in the batch passes this check
            // twice and is applied twice, so the later request wins.
            var target = session.Manifest.Entries.FirstOrDefault(e => e.Id == request.MediaRef);
            if (target is null)
                return EditResult.Fail($"media not found: {request.MediaRef}");

            // The type check runs only when the extension maps to a known type; an unknown or
            // missing extension skips it and the relink is allowed.
            if (MediaLibraryCommands.TryGetTypeFromExtension(Path.GetExtension(request.TargetPath), out var want)
                && want != target.Type)
                return EditResult.Fail($"cannot relink {target.Type} media to {want} media");

            string fullPath;
            // GetFullPath can throw on a malformed path; the raw input path is then kept as is,
            // and the request goes on rather than failing.
            try { fullPath = Path.GetFullPath(request.TargetPath); }
            catch { fullPath = request.TargetPath; }

            // A path inside the project package is stored as a package-relative path; any other
            // path stays absolute and is later stored as external media.
            var projectRelative = MediaRelinkPlanner.TryGetPackageMediaRelativePath(
                session.PackagePath, fullPath, out var relative) ? relative : null;

            validated.Add((
                request.MediaRef,
                fullPath,
                projectRelative,
                request.UpdateDisplayName));
        }

        // The second pass inside the lambda looks each entry up again by id, so it works on
        // whatever the manifest holds when the edit runs.
        return ExecuteWithUndo(session, () =>
        {
            foreach (var (mediaRef, fullPath, projectRelative, updateDisplayName) in validated)
            {
                // A missing entry here returns a failure partway through the loop; entries handled
                // earlier in the same pass have already been changed.
                var target = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
                if (target is null)
                    return EditResult.Fail($"media not found: {mediaRef}");

                if (projectRelative is not null)
                {
                    target.Source = MediaSource.Project(projectRelative);
                }
                else
                {
                    // External paths are registered with the session's ExternalMedia before the
                    // entry points at them; project-relative sources skip this.
                    session.ExternalMedia.Allow(fullPath);
                    target.Source = MediaSource.External(fullPath);
                }

                // With updateDisplayName the name becomes the stem without extension, so
                // "D:/clips/shot01.mov" gives "shot01"; a blank stem leaves the old name.
                if (updateDisplayName)
                {
                    var stem = Path.GetFileNameWithoutExtension(fullPath);
                    if (!string.IsNullOrWhiteSpace(stem))
                        target.Name = stem;
                }
                else if (string.IsNullOrWhiteSpace(target.Name) || target.Name == mediaRef)
                {
                    // Without updateDisplayName the name only changes when it is blank or still
                    // equals the media id, and then takes the file name with its extension, such
                    // as "shot01.mov".
                    target.Name = Path.GetFileName(fullPath);
                }

                // The probe callback only runs for paths that exist on disk, after the entry's
                // source and name are already updated.
                if (probeEntry is not null && File.Exists(fullPath))
                    probeEntry(target, fullPath);
            }

            // MarkDirty is called once for the whole batch, after every entry has been updated.
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Matches offline manifest entries against files in <paramref name="folderPath"/> (recursive)
    /// and applies all replacements in one undoable edit.
    /// </summary>
    public static EditResult RelinkOfflineMediaFromFolder(
        ProjectSession session,
        string folderPath,
        Action<MediaManifestEntry, string>? probeEntry,
        out RelinkFolderOutcome outcome)
    {
        // The out parameter must be assigned before any return, so it starts as zero counts and an
        // empty id list and stays so on every early exit.
        outcome = new RelinkFolderOutcome(0, 0, Array.Empty<string>());

        // A blank or missing folder fails without an edit.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return EditResult.Fail($"folder not found: {folderPath}");

        // With no offline entries the call succeeds and outcome stays all zeros.
        var offline = MediaRelinkPlanner.FindOfflineEntries(session);
        if (offline.Count == 0)
            return EditResult.Success();

        // The plan is keyed by media id, with the matched file's full path in each value.
        var replacements = MediaRelinkPlanner.PlanFolderRelink(session.PackagePath, offline, folderPath);
        if (replacements.Count == 0)
        {
            // Nothing matched: the first count is zero and the second reports how many entries
            // were offline.
            outcome = new RelinkFolderOutcome(0, offline.Count, Array.Empty<string>());
            return EditResult.Success();
        }

        // Folder matches never rename entries; RelinkMediaEntries still fills blank names or names
        // equal to the id with the file name.
        var requests = replacements
            .Select(kv => new RelinkMediaRequest(kv.Key, kv.Value.FullPath, UpdateDisplayName: false))
            .ToList();

        // A failed relink returns its own result and leaves outcome zeroed.
        var result = RelinkMediaEntries(session, requests, probeEntry);
        if (!result.Ok)
            return result;

        // The first count is the number of applied requests and the second the number of offline
        // entries, so 3 matched out of 5 offline gives (3, 5, ids of the 3).
        outcome = new RelinkFolderOutcome(
            requests.Count,
            offline.Count,
            requests.Select(r => r.MediaRef).ToList());
        return EditResult.Success();
    }

    /// <summary>
    /// Every parameter is optional; a null leaves that setting alone, and all checks run inside the
    /// ExecuteWithUndo lambda.
    /// </summary>
    public static EditResult SetProjectSettings(
        ProjectSession session,
        int? fps = null,
        int? width = null,
        int? height = null,
        string? aspectRatio = null,
        string? quality = null,
        FrameRate? frameRate = null,
        bool? dropFrame = null) =>
        ExecuteWithUndo(session, () =>
        {
        var tl = session.ActiveTimeline;
        // A null fps passes this range check, since a null matches neither relational pattern.
        if (fps is < CanvasSizePresets.MinProjectFps or > CanvasSizePresets.MaxProjectFps)
            return EditResult.Fail($"Frame rate must be between {CanvasSizePresets.MinProjectFps} and {CanvasSizePresets.MaxProjectFps} fps.");
        // An explicit frameRate wins over fps; fps 30 alone becomes the rate 30/1.
        var requestedRate = frameRate ?? (fps.HasValue ? new FrameRate(fps.Value, 1) : null);
        // Drop-frame is rejected unless every timeline's resulting rate supports it: the requested
        // rate when one is given, else each timeline's own rate.
        if (dropFrame == true && session.ProjectFile.Timelines.Any(t => !(requestedRate ?? t.Rate).SupportsDropFrame))
            return EditResult.Fail("Drop-frame timecode requires 29.97 or 59.94 fps.");
        // The starting size comes from the active timeline only; the result is then written to
        // every timeline.
        var newWidth = tl.Width;
        var newHeight = tl.Height;
        // An aspect ratio string not listed here keeps the active timeline's width and height.
        if (aspectRatio is "16:9")
        {
            newWidth = 1920;
            newHeight = 1080;
        }
        else if (aspectRatio is "9:14")
        {
            newWidth = 1080;
            newHeight = 1680;
        }
        else if (aspectRatio is "9:16")
        {
            newWidth = 1080;
            newHeight = 1920;
        }
        else if (aspectRatio is "1:1")
        {
            newWidth = 1080;
            newHeight = 1080;
        }
        else if (aspectRatio is "4:3")
        {
            newWidth = 1440;
            newHeight = 1080;
        }
        else if (aspectRatio is "2.4:1")
        {
            newWidth = 2560;
            newHeight = 1080;
        }

        // A quality preset overrides the width and height arguments, which are only used in the
        // else branch.
        if (quality is not null)
        {
            // Any unlisted quality string falls back to a short side of 1080.
            var targetShort = quality switch
            {
                "720p" => 720,
                "1080p" => 1080,
                "2K" => 1440,
                "4K" => 2160,
                _ => 1080
            };
            // The short side is set to the target and the long side is scaled to keep the ratio;
            // "9:16" at "720p" gives 1080x1920 scaled to 720x1280, and "16:9" at "4K" gives
            // 3840x2160.
            if (newWidth <= newHeight)
            {
                newHeight = (int)Math.Round(targetShort * (double)newHeight / Math.Max(1, newWidth));
                newWidth = targetShort;
            }
            else
            {
                newWidth = (int)Math.Round(targetShort * (double)newWidth / Math.Max(1, newHeight));
                newHeight = targetShort;
            }
        }
        else
        {
            // Without a quality preset, explicit width and height replace the preset or current
            // size one by one.
            newWidth = width ?? newWidth;
            newHeight = height ?? newHeight;
        }

        // The size check comes after all presets and overrides, so an explicit width of 1 fails
        // even when an aspect ratio was also given.
        if (newWidth < 2 || newHeight < 2)
            return EditResult.Fail("Canvas width and height must be at least 2 px.");

        // Refit runs on every timeline before any of them takes the new size, so each refit still
        // sees its timeline's old Width and Height.
        var timelines = session.ProjectFile.Timelines;
        foreach (var timeline in timelines)
        {
            if (timeline.Width != newWidth || timeline.Height != newHeight)
            {
                ClipRefit.ForCanvasChange(
                    timeline, newWidth, newHeight,
                    clip => ClipRefit.SourceSize(session.Manifest, timelines, clip));
            }
        }
        // This second loop writes the new rate, drop-frame flag and canvas size to every timeline
        // and marks each as configured.
        foreach (var timeline in timelines)
        {
            if (requestedRate is { } rate) timeline.Rate = rate;
            // dropFrame true stores null; dropFrame false stores false on a rate that supports
            // drop-frame and null otherwise.
            if (dropFrame is { } df)
                timeline.DropFrame = timeline.Rate.SupportsDropFrame && !df ? false : null;
            timeline.Width = newWidth;
            timeline.Height = newHeight;
            timeline.SettingsConfigured = true;
        }
        session.MarkDirty();
        return EditResult.Success();
    });

    /// <summary>
    /// Unset name and color fall back to "Marker" and "blue"; the frame is stored as given without
    /// a range check.
    /// </summary>
    public static EditResult AddMarker(ProjectSession session, int frame, string? name = null, string? color = null, string? comment = null,
        string? kind = null, double? score = null, int? endFrame = null) =>
        ExecuteWithUndo(session, () =>
        {
        session.ActiveTimeline.Markers.Add(new Marker
        {
            Frame = frame,
            Name = name ?? "Marker",
            Color = color ?? "blue",
            Note = comment,
            Kind = kind,
            Score = score,
            EndFrame = endFrame
        });
        session.MarkDirty();
        return EditResult.Success();
    });

    /// <summary>
    /// Replaces every marker sharing <paramref name="name"/> with exactly one marker at each
    /// given frame, preserving all other markers. Only one undo snapshot regardless of how
    /// many frames are supplied, so clearing a large generated-marker list is instant and a
    /// single Undo restores it.
    /// </summary>
    public static EditResult ReplaceMarkersNamed(
        ProjectSession session, string name, IReadOnlyList<int> frames,
        string color = "gray", string? comment = null)
    {
        // These guards throw instead of returning a failed result, and they run before any undo
        // step is started.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(frames);

        return ExecuteWithUndo(session, () =>
        {
            var markers = session.ActiveTimeline.Markers;
            // Markers are matched by name with a case-sensitive ordinal comparison, whatever their
            // kind or color.
            markers.RemoveAll(m => string.Equals(m.Name, name, StringComparison.Ordinal));
            // Duplicate frames collapse and the rest are added in ascending order; an empty list
            // only removes.
            foreach (var frame in frames.Distinct().OrderBy(f => f))
            {
                // A negative frame is clamped to 0 after duplicates are removed.
                markers.Add(new Marker
                {
                    Frame = Math.Max(0, frame),
                    Name = name,
                    Color = color,
                    Note = comment
                });
            }
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Adds detector markers of <paramref name="kind"/> in one undo step to the timeline with
    /// <paramref name="timelineId"/> (the active one when null); with <paramref name="detected"/>
    /// the earlier detected markers of that kind go first, while manual markers and other kinds stay.
    /// </summary>
    public static EditResult ReplaceMomentMarkers(
        ProjectSession session, string kind, IReadOnlyList<MomentMarkerInput> inputs, bool detected = true, string? timelineId = null) =>
        ExecuteWithUndo(session, () =>
        {
            // An unknown timeline id fails inside the lambda, before any marker changes.
            if (MarkerTimeline(session, timelineId) is not { } timeline)
                return EditResult.Fail("Timeline not found: " + timelineId);
            var markers = timeline.Markers;
            // With detected false nothing is removed and the new markers are simply appended.
            if (detected)
                markers.RemoveAll(m => string.Equals(m.Kind, kind, StringComparison.Ordinal));
            // Every input gets the kind passed here, whatever it came from, so a later call with
            // the same kind can find it again.
            foreach (var input in inputs)
                markers.Add(new Marker
                {
                    Frame = input.Frame,
                    Name = input.Name,
                    Color = input.Color,
                    Note = input.Note,
                    Kind = kind,
                    Score = input.Score,
                    EndFrame = input.EndFrame
                });
            session.MarkDirty();
            return EditResult.Success();
        });

    /// <summary>
    /// Removes the detected markers of <paramref name="kind"/> (the manual ones when null) in one
    /// undo step; with none to remove, nothing is recorded.
    /// </summary>
    public static EditResult ClearMarkersByKind(ProjectSession session, string? kind, out int removed, string? timelineId = null)
    {
        // removed stays 0 on failure and when nothing matches.
        removed = 0;
        if (MarkerTimeline(session, timelineId) is not { } timeline)
            return EditResult.Fail("Timeline not found: " + timelineId);
        // A null kind matches markers whose Kind is null; when no marker matches, RecordBeforeEdit
        // is not called and the call still succeeds.
        if (!timeline.Markers.Any(m => string.Equals(m.Kind, kind, StringComparison.Ordinal)))
            return EditResult.Success();
        // RecordBeforeEdit is called directly here instead of going through ExecuteWithUndo, and
        // only after a match is known to exist.
        session.RecordBeforeEdit();
        // RemoveAll returns how many markers it took out, which becomes the out count.
        removed = timeline.Markers.RemoveAll(m => string.Equals(m.Kind, kind, StringComparison.Ordinal));
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Only a null id picks the active timeline; an empty or whitespace id is looked up like any
    /// other and usually finds nothing, unlike ResolveMarkTimeline.
    /// </summary>
    private static Timeline? MarkerTimeline(ProjectSession session, string? timelineId) =>
        timelineId is null
            ? session.ActiveTimeline
            : session.ProjectFile.Timelines.FirstOrDefault(t => string.Equals(t.Id, timelineId, StringComparison.Ordinal));

    /// <summary>
    /// Every null argument leaves that field unchanged, so this method cannot reset Note, Score or
    /// EndFrame to null.
    /// </summary>
    public static EditResult UpdateMarker(ProjectSession session, string markerId, int? frame, string? name, string? color, string? comment,
        string? kind = null, double? score = null, int? endFrame = null) =>
        ExecuteWithUndo(session, () =>
        {
        var marker = session.ActiveTimeline.Markers.FirstOrDefault(m => m.Id == markerId);
        if (marker is null)
            return EditResult.Fail($"Marker not found: {markerId}");

        // The new frame is stored without a range check or a check against EndFrame.
        if (frame is { } value)
            marker.Frame = value;
        if (name is not null)
            marker.Name = name;
        if (color is not null)
            marker.Color = color;
        if (comment is not null)
            marker.Note = comment;
        // kind "manual" clears a detector kind back to a manual marker.
        if (kind is not null)
            marker.Kind = kind == "manual" ? null : kind;
        if (score is not null)
            marker.Score = score;
        if (endFrame is not null)
            marker.EndFrame = endFrame;

        // The marker is found only on the active timeline, by exact Id.
        session.MarkDirty();
        return EditResult.Success();
    });

    /// <summary>
    /// Only the active timeline is searched; an unknown id fails and nothing is removed.
    /// </summary>
    public static EditResult RemoveMarker(ProjectSession session, string markerId) =>
        ExecuteWithUndo(session, () =>
        {
        var timeline = session.ActiveTimeline;
        var marker = timeline.Markers.FirstOrDefault(m => m.Id == markerId);
        if (marker is null)
            return EditResult.Fail($"Marker not found: {markerId}");

        timeline.Markers.Remove(marker);
        session.MarkDirty();
        return EditResult.Success();
    });

    /// <summary>The work-area in point. Drops an out point that is not after it; In cannot be negative.</summary>
    public static EditResult SetInMark(ProjectSession session, int frame, string? timelineId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The negative check comes before the timeline lookup, so it fails even when the timeline
        // id is also bad.
        if (frame < 0)
            return EditResult.Fail("In mark cannot be negative.");
        var timeline = ResolveMarkTimeline(session, timelineId);
        if (timeline is null)
            return EditResult.Fail($"Timeline not found: {timelineId}");
        // An out point at or before the new in point is dropped: out 100 with in set to 120 leaves
        // only in 120, while out 150 is kept.
        var keptOut = timeline.OutFrame is { } outFrame && outFrame > frame ? (int?)outFrame : null;
        return SetMarks(session, frame, keptOut, timelineId);
    }

    /// <summary>The work-area out point. Must be &gt; 0; drops an in point that is not before it.</summary>
    public static EditResult SetOutMark(ProjectSession session, int frame, string? timelineId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Zero is rejected because an out point must lie after some frame that an in point could
        // hold.
        if (frame <= 0)
            return EditResult.Fail("Out mark must be greater than 0.");
        var timeline = ResolveMarkTimeline(session, timelineId);
        if (timeline is null)
            return EditResult.Fail($"Timeline not found: {timelineId}");
        // An in point at or after the new out point is dropped: in 80 with out set to 50 leaves
        // only out 50.
        var keptIn = timeline.InFrame is { } inFrame && inFrame < frame ? (int?)inFrame : null;
        return SetMarks(session, keptIn, frame, timelineId);
    }

    /// <summary>
    /// The current out point is passed on unchanged, so SetMarks treats a call with no in point set
    /// as a no-op.
    /// </summary>
    public static EditResult ClearInMark(ProjectSession session, string? timelineId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        var timeline = ResolveMarkTimeline(session, timelineId);
        if (timeline is null)
            return EditResult.Fail($"Timeline not found: {timelineId}");
        // SetMarks checks the kept out point again and finds the timeline again from the same id.
        return SetMarks(session, null, timeline.OutFrame, timelineId);
    }

    /// <summary>
    /// The current in point is passed on unchanged, and only the out point is cleared.
    /// </summary>
    public static EditResult ClearOutMark(ProjectSession session, string? timelineId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        var timeline = ResolveMarkTimeline(session, timelineId);
        if (timeline is null)
            return EditResult.Fail($"Timeline not found: {timelineId}");
        return SetMarks(session, timeline.InFrame, null, timelineId);
    }

    /// <summary>
    /// Clearing marks that are both already null returns success without starting an edit.
    /// </summary>
    public static EditResult ClearMarks(ProjectSession session, string? timelineId = null) =>
        SetMarks(session, null, null, timelineId);

    /// <summary>Sets both marks to the time bounds of the given clips.</summary>
    public static EditResult MarkClips(ProjectSession session, IReadOnlyCollection<string> clipIds, string? timelineId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clipIds);
        // A HashSet passed in is used with its own comparer; any other collection is copied into
        // an ordinal set.
        var ids = clipIds as HashSet<string> ?? new HashSet<string>(clipIds, StringComparer.Ordinal);
        if (ids.Count == 0)
            return EditResult.Fail("Select a clip to mark.");
        var timeline = ResolveMarkTimeline(session, timelineId);
        if (timeline is null)
            return EditResult.Fail($"Timeline not found: {timelineId}");

        // The in and out frames start at the integer extremes so that the first matching clip
        // replaces both.
        var inFrame = int.MaxValue;
        var outFrame = int.MinValue;
        var found = false;
        foreach (var track in timeline.Tracks)
        {
            foreach (var clip in track.Clips)
            {
                // Clips with zero or negative duration are skipped and cannot widen the range.
                if (!ids.Contains(clip.Id) || clip.DurationFrames <= 0) continue;
                found = true;
                inFrame = Math.Min(inFrame, clip.StartFrame);
                outFrame = Math.Max(outFrame, clip.EndFrame);
            }
        }

        // Clips at 10-40 and 30-90 give in 10 and out 90; ids that match no clip, or only empty
        // clips, fail.
        if (!found || outFrame <= inFrame)
            return EditResult.Fail("No clips found to mark.");

        // A negative clip start is clamped to 0 so SetMarks does not reject it.
        return SetMarks(session, Math.Max(0, inFrame), outFrame, timelineId);
    }

    /// <summary>
    /// Sets the work-area in/out marks as one undo step; re-setting the same values is free.
    /// </summary>
    public static EditResult SetMarks(ProjectSession session, int? inFrame, int? outFrame, string? timelineId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Each bound is checked alone first and then as a pair, so in 50 and out 50 fails on the
        // pair rule.
        if (inFrame is int inValue && inValue < 0)
            return EditResult.Fail("In mark cannot be negative.");
        if (outFrame is int outValue && outValue <= 0)
            return EditResult.Fail("Out mark must be greater than 0.");
        // Either bound may be null, and the pair rule only applies when both are set.
        if (inFrame is int lo && outFrame is int hi && hi <= lo)
            return EditResult.Fail($"Out mark ({hi}) must be greater than In mark ({lo}).");

        var timeline = ResolveMarkTimeline(session, timelineId);
        if (timeline is null)
            return EditResult.Fail($"Timeline not found: {timelineId}");
        // No-op guard: re-setting the same marks stays idempotent (no undo step).
        if (timeline.InFrame == inFrame && timeline.OutFrame == outFrame)
            return EditResult.Success();

        return ExecuteWithUndo(session, () =>
        {
            // The timeline is found again inside the lambda from the same id; both marks are
            // written together.
            var tl = ResolveMarkTimeline(session, timelineId);
            if (tl is null)
                return EditResult.Fail($"Timeline not found: {timelineId}");
            tl.InFrame = inFrame;
            tl.OutFrame = outFrame;
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Resolves the timeline to mark: the given id, else the active timeline. Returns null when
    /// <paramref name="timelineId"/> names no timeline.
    /// </summary>
    private static Timeline? ResolveMarkTimeline(ProjectSession session, string? timelineId)
    {
        // A null, empty or whitespace id picks the active timeline; any other id must match
        // exactly or null is returned.
        if (!string.IsNullOrWhiteSpace(timelineId))
            return session.ProjectFile.Timelines.FirstOrDefault(t => string.Equals(t.Id, timelineId, StringComparison.Ordinal));
        return session.ActiveTimeline;
    }

    /// <summary>Finds the track containing the given clip, or null when the clip doesn't exist.</summary>
    public static Track? TrackOfClip(Timeline timeline, string clipId)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        if (string.IsNullOrEmpty(clipId)) return null;
        // Tracks are scanned in list order and the first track holding the id is returned.
        foreach (var track in timeline.Tracks)
        {
            if (track.Clips.Any(c => string.Equals(c.Id, clipId, StringComparison.Ordinal)))
                return track;
        }
        return null;
    }

    /// <summary>True when the clip exists and sits on a locked track.</summary>
    public static bool IsClipOnLockedTrack(Timeline timeline, string clipId)
        => TrackOfClip(timeline, clipId)?.Locked == true;

    /// <summary>
    /// Audio tracks accept only audio; every other track type accepts any non-audio media.
    /// </summary>
    public static bool TrackAccepts(Track track, ClipType mediaType)
    {
        ArgumentNullException.ThrowIfNull(track);
        return track.Type == ClipType.audio
            ? mediaType == ClipType.audio
            : mediaType != ClipType.audio;
    }

    /// <summary>
    /// Returns a track index, or -1 when the timeline has no tracks or no unlocked track accepts
    /// the media.
    /// </summary>
    public static int NearestCompatibleTrack(Timeline timeline, int preferredIndex, ClipType mediaType)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        var tracks = timeline.Tracks;
        if (tracks.Count == 0)
            return -1;

        // An out-of-range preferred index is clamped first, so -3 becomes 0 and 99 becomes the
        // last index.
        var preferred = Math.Clamp(preferredIndex, 0, tracks.Count - 1);
        if (!tracks[preferred].Locked && TrackAccepts(tracks[preferred], mediaType))
            return preferred;

        // The search widens one step at a time and tries the higher index before the lower one;
        // from 2 among 5 tracks the order is 2, 3, 1, 4, 0.
        for (var distance = 1; distance < tracks.Count; distance++)
        {
            var above = preferred + distance;
            if (above < tracks.Count && !tracks[above].Locked && TrackAccepts(tracks[above], mediaType))
                return above;

            var below = preferred - distance;
            if (below >= 0 && !tracks[below].Locked && TrackAccepts(tracks[below], mediaType))
                return below;
        }

        return -1;
    }

    /// <summary>Default media target: top video track, bottom audio track.</summary>
    public static int DefaultTrackForMedia(Timeline timeline, ClipType mediaType)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        var tracks = timeline.Tracks;
        if (tracks.Count == 0)
            return -1;
        // Audio takes the first unlocked audio track, scanning up from index 0.
        if (mediaType == ClipType.audio)
        {
            for (var i = 0; i < tracks.Count; i++)
                if (!tracks[i].Locked && TrackAccepts(tracks[i], mediaType))
                    return i;
            return -1;
        }

        // Other media takes the unlocked accepting track with the highest index.
        for (var i = tracks.Count - 1; i >= 0; i--)
            if (!tracks[i].Locked && TrackAccepts(tracks[i], mediaType))
                return i;
        return -1;
    }

    /// <summary>
    /// Ripple wins when both flags are set; with neither flag the clip is added as is and may
    /// overlap clips already on the track.
    /// </summary>
    private static void PlaceClip(Track track, Clip clip, bool overwrite, bool ripple)
    {
        // Clips starting at or after the new clip's start move right by its duration, at least one
        // frame; a clip that starts earlier but spans that point is not moved.
        if (ripple)
        {
            var shift = Math.Max(1, clip.DurationFrames);
            foreach (var existing in track.Clips)
                if (existing.StartFrame >= clip.StartFrame)
                    existing.StartFrame += shift;
        }
        else if (overwrite)
        {
            // Overwrite works on snapshots of each clip's span, trim and speed, and the engine
            // returns the removals, trims and splits needed to clear the new range.
            var spans = track.Clips
                .Select(c => new OverwriteEngine.ClipSpan(c.Id, c.StartFrame, c.EndFrame, c.TrimStartFrame, c.Speed))
                .ToList();
            var actions = OverwriteEngine.ComputeOverwrite(spans, clip.StartFrame, clip.EndFrame);
            ApplyOverwriteActions(track, actions);
        }

        // The track is sorted by start frame after the new clip is added, whichever path ran.
        track.Clips.Add(clip);
        track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
    }

    /// <summary>
    /// Actions naming a clip no longer on the track are skipped.
    /// </summary>
    private static void ApplyOverwriteActions(Track track, IReadOnlyList<OverwriteEngine.Action> actions)
    {
        foreach (var action in actions)
        {
            switch (action)
            {
                // A removal matches by Id and drops every clip with that id.
                case OverwriteEngine.Action.Remove remove:
                    track.Clips.RemoveAll(c => c.Id == remove.ClipId);
                    break;
                // Trimming the end only shortens the duration; start and source trim stay where
                // they were.
                case OverwriteEngine.Action.TrimEnd trimEnd:
                    var rightTarget = track.Clips.FirstOrDefault(c => c.Id == trimEnd.ClipId);
                    if (rightTarget is null)
                        break;
                    rightTarget.DurationFrames = trimEnd.NewDuration;
                    rightTarget.ClampFadesToDuration();
                    break;
                // Trimming the start moves the clip's start and source trim to the engine's values
                // and shifts its relative timings back by the same delta.
                case OverwriteEngine.Action.TrimStart trimStart:
                    var leftTarget = track.Clips.FirstOrDefault(c => c.Id == trimStart.ClipId);
                    if (leftTarget is null)
                        break;
                    // The delta must be taken before StartFrame is overwritten: a start moving
                    // from 100 to 130 gives 30, and timings shift by -30.
                    var deltaStart = trimStart.NewStartFrame - leftTarget.StartFrame;
                    leftTarget.StartFrame = trimStart.NewStartFrame;
                    leftTarget.TrimStartFrame = trimStart.NewTrimStart;
                    leftTarget.DurationFrames = trimStart.NewDuration;
                    ClipSplitPreservation.ShiftRelativeTimings(leftTarget, -deltaStart);
                    leftTarget.ClampFadesToDuration();
                    break;
                // A split keeps the original clip as the left part, which keeps its start and only
                // gets a shorter duration.
                case OverwriteEngine.Action.Split split:
                    var target = track.Clips.FirstOrDefault(c => c.Id == split.LeftId);
                    if (target is null)
                        break;

                    // The right part is a clone whose relative timings shift by the distance from
                    // the left start to the right start.
                    var deltaRight = split.RightStartFrame - target.StartFrame;
                    var right = CloneClipShallow(target);
                    right.Id = split.RightId;
                    right.StartFrame = split.RightStartFrame;
                    right.TrimStartFrame = split.RightTrimStart;
                    right.DurationFrames = split.RightDuration;
                    ClipSplitPreservation.ShiftRelativeTimings(right, -deltaRight);
                    right.ClampFadesToDuration();

                    // The left part's fades are clamped after its duration shrinks, since they may
                    // no longer fit.
                    target.DurationFrames = split.LeftDuration;
                    target.ClampFadesToDuration();
                    track.Clips.Add(right);
                    break;
            }
        }

        // Split parts are appended at the end of the list, so the final sort restores start order.
        track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
    }

    /// <summary>
    /// Only the first clip strictly containing atFrame is split; a frame on a clip edge or in a gap
    /// changes nothing.
    /// </summary>
    private static void SplitClipAtFrame(Track track, int atFrame)
    {
        for (var i = 0; i < track.Clips.Count; i++)
        {
            var clip = track.Clips[i];
            if (atFrame <= clip.StartFrame || atFrame >= clip.EndFrame)
                continue;

            // Clip 100-150 at speed 2 with TrimStartFrame 10, split at 120: left lasts 20, right
            // lasts 30, the source offset is 40, and the right starts its source trim at 50.
            var leftDur = atFrame - clip.StartFrame;
            var rightDur = clip.EndFrame - atFrame;
            // The source offset is the timeline length of the left part times speed, rounded to a
            // whole frame.
            var speedOffset = (int)Math.Round(leftDur * clip.Speed);
            var right = CloneClipShallow(clip);
            right.Id = Timeline.NewId();
            right.StartFrame = atFrame;
            right.DurationFrames = rightDur;
            right.TrimStartFrame = clip.TrimStartFrame + speedOffset;
            ClipSplitPreservation.ShiftRelativeTimings(right, -leftDur);

            // The left half leaves the right half's source frames unused after its end.
            clip.TrimEndFrame += clip.SourceFramesConsumed - speedOffset;
            // TrimEndFrame reads SourceFramesConsumed while the clip still has its full duration,
            // so it must be updated before DurationFrames is shortened.
            clip.DurationFrames = leftDur;
            clip.ClampFadesToDuration();
            right.ClampFadesToDuration();
            track.Clips.Insert(i + 1, right);
            return;
        }
    }

    /// <summary>
    /// Delegates to CloneClip.
    /// </summary>
    private static Clip CloneClipShallow(Clip c) => CloneClip(c);

    /// <summary>Ripple insert: a clip across the start is split there, and the clip pushes the rest right.</summary>
    private static void InsertSplitPlacement(Track track, Clip clip)
    {
        // Splitting first turns a clip that spans the insert point into a right part that starts
        // at that point, so the ripple shift moves it together with every later clip.
        SplitClipAtFrame(track, clip.StartFrame);
        PlaceClip(track, clip, overwrite: false, ripple: true);
    }
}

/// <summary>One detector marker to write: a frame, or a range up to <see cref="EndFrame"/>, with its 0-1 score.</summary>
public sealed record MomentMarkerInput(int Frame, string? Name, string? Color, string? Note, double? Score, int? EndFrame);
