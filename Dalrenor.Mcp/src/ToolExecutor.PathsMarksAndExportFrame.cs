/*
 * Implements the tool handlers and helpers for media folder paths, project snapshots,
 * external-media permission checks, timeline in/out marks and single-frame still export. Code that
 * reads or edits the project model runs inside ProjectHub.RunSerialized, and manifest edits also
 * take _sessionLock. A still export first checks its arguments. It then reads the timeline and
 * target frame under serialization and reserves its destination in InFlightDestinations. Next it
 * renders synchronously and releases the reservation in a finally block. Offline-media results
 * come from a preflight report and the exporter's skipped-layer diagnostics, which become JSON
 * fields and warning sentences. Queued exports keep these in _offlineExports receipts keyed by job
 * id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Export;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Hardware;
using Dalrenor.Media.Playback;
using Dalrenor.Core.Export;
using Dalrenor.Core.Project;
using Dalrenor.Core.Generation;
using Dalrenor.Core.IO;
using Dalrenor.Core.Account;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Editing;
using Dalrenor.Generation;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// Returns the folder id for a slash-style media folder path, or null when the path is blank.
    /// An existing path is resolved without touching undo history. Only when folders must be
    /// created is a before-edit record taken, and that record is kept only if something was
    /// actually created.
    /// </summary>
    private static string ResolveFolderId(ProjectSession session, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        return ProjectHub.RunSerialized<string>(() =>
        {
            lock (_sessionLock)
            {
                // This first pass never creates anything, so a path that already exists returns
                // without recording an undo step or saving.
                if (!MediaLibraryCommands.TryResolveFolderPath(session.Manifest, path, out var existingId, out var resolveError))
                    throw new InvalidOperationException(resolveError ?? "Invalid folder path: '" + path + "'");
                if (existingId != null) return existingId;

                // The snapshot is taken before creation so that undo can restore the manifest to
                // its state without the new folders.
                session.RecordBeforeEdit();
                if (!MediaLibraryCommands.TryResolveOrCreateFolderPath(session.Manifest, path, out var folderId, out var created, out var createError))
                {
                    // Creation failed, so the record taken above is dropped, which keeps an undo
                    // step without an edit out of history.
                    session.RollbackLastRecord();
                    throw new InvalidOperationException(createError ?? "Invalid folder path: '" + path + "'");
                }
                // Only a path that actually produced new folders dirties and saves the session.
                // Otherwise the record is rolled back, as on failure.
                if (created.Count > 0)
                {
                    session.MarkDirty();
                    TrySave(session);
                }
                else
                {
                    session.RollbackLastRecord();
                }
                return folderId;
            }
        });
    }

    /// <summary>
    /// Builds an anonymous status object for the project. Without an active session it carries only
    /// the status. With one it holds the active timeline's rate and size, media counts and a
    /// summary row for every timeline.
    /// </summary>
    private static object GetProjectSnapshot(string status)
    {
        var session = ProjectHub.ActiveSession;
        if (session == null) return new { status };

        // A null package path means an unsaved project: it is reported as an empty projectPath
        // with the name "Untitled Project".
        string packagePath = session.PackagePath ?? "";
        string projectName = string.IsNullOrEmpty(packagePath)
            ? "Untitled Project"
            : ProjectConstants.ProjectName(packagePath);
        var active = session.ActiveTimeline;
        // durationSeconds converts each timeline's total frame count through its own rate, so
        // timelines with different rates each report true seconds.
        var timelines = session.ProjectFile.Timelines.Select(t => new
        {
            id = t.Id,
            name = t.Name,
            fps = t.Fps,
            rateNumerator = t.Rate.Numerator,
            rateDenominator = t.Rate.Denominator,
            dropFrame = t.UsesDropFrame,
            durationSeconds = t.Rate.SecondsForFrames(t.TotalFrames),
        }).ToList();

        return new
        {
            status,
            projectName,
            projectPath = packagePath,
            fps = active.Fps,
            rateNumerator = active.Rate.Numerator,
            rateDenominator = active.Rate.Denominator,
            dropFrame = active.UsesDropFrame,
            resolution = $"{active.Width}x{active.Height}",
            mediaCount = session.Manifest.Entries.Count,
            hasProject = true,
            blockedMediaCount = session.ExternalMedia.Blocked(session.Manifest).Count,
            timelines,
            snapshotVersion = 1,
        };
    }

    private static string ResolveAssetPath(ProjectSession session, MediaManifestEntry entry)
        => session.Resolver.ResolvePathForTransfer(entry);

    internal static string NotAllowedMessage(string mediaRef)
        => "Media " + mediaRef + " is a file outside the project, and the user has not allowed Dalrenor to use it. Ask the user to review it in Dalrenor's media panel and allow it if they recognise it.";

    internal static string TargetChangedMessage(string mediaRef)
        => "Media " + mediaRef + " is a file outside the project that now leads somewhere other than where it did when the user allowed it (a link or junction changed). Ask the user to review it again in Dalrenor's media panel.";

    /// <summary>
    /// Gives the path used to hand media to other processes. A media file outside the project that
    /// the user has not allowed, or whose link target moved after approval, throws with the
    /// matching explanation. Every other state resolves normally.
    /// </summary>
    private static string TransferPath(ProjectSession session, MediaManifestEntry entry, string mediaRef)
    {
        switch (session.Resolver.ExternalState(entry))
        {
            case ExternalMediaState.NotAllowed:
                throw new InvalidOperationException(NotAllowedMessage(mediaRef));
            case ExternalMediaState.TargetChanged:
                throw new InvalidOperationException(TargetChangedMessage(mediaRef));
            default:
                return session.Resolver.ResolvePath(entry);
        }
    }

    /// <summary>
    /// A coarser gate than TransferPath: any blocked entry throws the not-allowed message, without
    /// the separate changed-target explanation.
    /// </summary>
    private static string UsablePath(ProjectSession session, MediaManifestEntry entry, string mediaRef)
    {
        if (session.Resolver.IsBlocked(entry))
            throw new InvalidOperationException(NotAllowedMessage(mediaRef));
        return session.Resolver.ResolvePath(entry);
    }

    /// <summary>
    /// Shortens text to at most limit characters plus an ellipsis. For example, 65 characters with
    /// the default limit of 60 become the first 60 characters and "…", 61 in all. The text must not
    /// be null.
    /// </summary>
    private static string Truncate(string text, int limit = 60)
    {
        if (text.Length <= limit) return text;
        return text.Substring(0, limit) + "…";
    }

    /// <summary>
    /// Compares two paths case-insensitively after normalising them with GetFullPath, so relative
    /// segments and dot components match their absolute form. Null on either side yields false,
    /// even when both are null.
    /// </summary>
    private static bool PathEquals(string path1, string path2)
    {
        if (path1 == null || path2 == null) return false;
        try
        {
            return string.Equals(Path.GetFullPath(path1), Path.GetFullPath(path2), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath throws on malformed paths, and then the raw strings are compared
            // case-insensitively instead.
            return string.Equals(path1, path2, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Collecting the media plan reads the timeline and manifest, so it runs serialized.
    /// Classifying that plan against the resolver then runs outside, told whether the project has a
    /// package path.
    /// </summary>
    private static ExportMediaPreflightReport RunExportPreflight(ProjectSession session, Timeline timeline, ExportRange? range = null)
    {
        var plan = ProjectHub.RunSerialized<ExportMediaPlan>(() =>
            ExportMediaPreflight.Collect(timeline, session.Manifest, SessionTimelineLookup.For(session), session.PackagePath, range));
        return ExportMediaPreflight.Classify(plan, session.Resolver, !string.IsNullOrEmpty(session.PackagePath), null);
    }

    /// <summary>
    /// Turns each preflight problem into a JSON row with the frame spans where that media is used.
    /// When a range is given, each span is clipped to it.
    /// </summary>
    private static List<object> OfflineMediaJson(ProjectSession session, Timeline timeline, ExportMediaPreflightReport report, ExportRange? range = null)
    {
        var problems = report.Problems;
        // With no problems, no serialized work is queued and an empty list is returned.
        if (problems.Count == 0) return new List<object>();

        var lookup = SessionTimelineLookup.For(session);
        return ProjectHub.RunSerialized<List<object>>(() => problems.Select(p =>
        {
            IReadOnlyList<ExportFrameRange> used = ExportMediaRanges.Where(timeline, p.Reference, lookup);
            IEnumerable<ExportFrameRange> spans = used;
            // Clipping takes the later start and earlier end. For example, a span of 100–250
            // clipped to the range 200–201 gives 200–201. A span of 0–50 would give start 200 and
            // end 50, and the filter drops it because it is empty.
            if (range.HasValue)
            {
                var r = range.Value;
                spans = used
                    .Select(s => new ExportFrameRange(Math.Max(r.StartFrame, s.StartFrame), Math.Min(r.EndFrame, s.EndFrame)))
                    .Where(s => s.EndFrame > s.StartFrame);
            }
            // The enum name is turned into camelCase for JSON by lowering only its first letter.
            string state = p.State.ToString();
            return (object)new
            {
                reference = p.Reference,
                name = p.Name,
                state = char.ToLowerInvariant(state[0]) + state.Substring(1),
                explanation = p.Explanation,
                ranges = spans.Select(s => new { startFrame = s.StartFrame, endFrame = s.EndFrame }).ToList(),
            };
        }).ToList());
    }

    /// <summary>
    /// Handles the set_timeline_marks tool. Exactly one mode is chosen. A clipId marks that clip
    /// and excludes every other argument. clear='both' removes both marks. clear='in' or 'out'
    /// removes one mark, or sets only the other one when its frame is supplied. Otherwise the given
    /// in and/or out frames are set. Every conflicting combination throws before any edit is made.
    /// </summary>
    private static object SetTimelineMarks(JsonObject args)
    {
        var session = GetSession();
        string timelineId = args["timelineId"]?.GetValue<string>();
        int? inFrame = args["inFrame"]?.GetValue<int>();
        int? outFrame = args["outFrame"]?.GetValue<int>();
        string clipId = args["clipId"]?.GetValue<string>();
        // Trimming and lowering let values such as " Both " select the same branch as "both".
        string clear = args["clear"]?.GetValue<string>()?.Trim().ToLowerInvariant();

        if (clear != null && clear is not ("in" or "out" or "both"))
            throw new InvalidOperationException("set_timeline_marks: unknown clear value '" + clear + "'. Use 'in', 'out', or 'both'.");

        EditResult result;
        if (!string.IsNullOrWhiteSpace(clipId))
        {
            if (inFrame.HasValue || outFrame.HasValue || clear != null)
                throw new InvalidOperationException("set_timeline_marks: clipId cannot be combined with inFrame, outFrame, or clear.");
            result = EditCommands.MarkClips(session, [clipId], timelineId);
        }
        else if (clear == "both")
        {
            if (inFrame.HasValue || outFrame.HasValue)
                throw new InvalidOperationException("set_timeline_marks: clear='both' cannot be combined with inFrame or outFrame.");
            result = EditCommands.ClearMarks(session, timelineId);
        }
        else if (clear == "in")
        {
            if (inFrame.HasValue)
                throw new InvalidOperationException("set_timeline_marks: clear='in' cannot be combined with inFrame.");
            // With clear='in' and an outFrame, SetMarks is called with a null in-frame and the new
            // out-frame, rather than calling ClearInMark separately.
            result = outFrame.HasValue
                ? EditCommands.SetMarks(session, null, outFrame.Value, timelineId)
                : EditCommands.ClearInMark(session, timelineId);
        }
        else if (clear == "out")
        {
            if (outFrame.HasValue)
                throw new InvalidOperationException("set_timeline_marks: clear='out' cannot be combined with outFrame.");
            result = inFrame.HasValue
                ? EditCommands.SetMarks(session, inFrame.Value, null, timelineId)
                : EditCommands.ClearOutMark(session, timelineId);
        }
        else
        {
            if (!inFrame.HasValue && !outFrame.HasValue)
                throw new InvalidOperationException("set_timeline_marks: specify at least one of inFrame, outFrame, clipId, or clear.");
            if (inFrame.HasValue && outFrame.HasValue)
                result = EditCommands.SetMarks(session, inFrame.Value, outFrame.Value, timelineId);
            else if (inFrame.HasValue)
                result = EditCommands.SetInMark(session, inFrame.Value, timelineId);
            else if (outFrame.HasValue)
                result = EditCommands.SetOutMark(session, outFrame.Value, timelineId);
            else
                result = EditResult.Fail("Invalid mark arguments.");
        }

        if (!result.Ok)
            throw new InvalidOperationException(result.Error ?? "Failed to update timeline marks.");

        // The timeline is read again after the edit, so the response reflects the marks as they
        // are now stored.
        var timeline = !string.IsNullOrWhiteSpace(timelineId)
            ? session.ProjectFile.Timelines.First(t => string.Equals(t.Id, timelineId, StringComparison.Ordinal))
            : session.ActiveTimeline;

        var response = new Dictionary<string, object>
        {
            ["status"] = "success",
            ["timelineId"] = timeline.Id,
            ["hasMarks"] = timeline.HasMarks,
        };
        // The in and out keys appear only when that mark is set, so a cleared mark is shown by a
        // missing key.
        if (timeline.InFrame.HasValue) response["inFrame"] = timeline.InFrame.Value;
        if (timeline.OutFrame.HasValue) response["outFrame"] = timeline.OutFrame.Value;

        // effectiveRange is added only when ExportRange can build a range from the current marks.
        if (ExportRange.TryFromMarks(timeline, out var effective, out _))
            response["effectiveRange"] = new { startFrame = effective.StartFrame, endFrame = effective.EndFrame };
        return response;
    }

    /// <summary>
    /// Handles the export_frame tool: renders one timeline frame to a PNG or JPEG file and returns
    /// its frame, timecode, path, size and byte count. With allowOfflineMedia it also reports
    /// unusable media and any layers missing from the picture.
    /// </summary>
    private static object ExportFrame(JsonObject args)
    {
        string timelineId = args["timelineId"]?.GetValue<string>();
        int? requestedFrame = args["frame"]?.GetValue<int>();
        // A null frame is allowed and later means the frame under the monitor playhead. Only an
        // explicit negative value is rejected here.
        if (requestedFrame is < 0)
            throw new ArgumentOutOfRangeException("frame", "frame cannot be negative.");
        string formatArg = args["format"]?.GetValue<string>();
        int? width = args["width"]?.GetValue<int>();
        int? height = args["height"]?.GetValue<int>();
        bool allowOffline = args["allowOfflineMedia"]?.GetValue<bool>() ?? false;
        string outputPath = args["outputPath"]?.GetValue<string>();
        bool useDefaultPath = string.IsNullOrWhiteSpace(outputPath);
        // An explicit outputPath overwrites by default unless told not to. The default Downloads
        // path never overwrites, because it is made unique instead.
        bool overwrite = !useDefaultPath && (args["overwrite"]?.GetValue<bool>() ?? true);

        // The format is chosen in this order: the format argument, then a recognised extension on
        // outputPath, then PNG.
        StillImageFormat format;
        if (!string.IsNullOrWhiteSpace(formatArg))
            format = StillFrameExport.ParseFormat(formatArg, StillImageFormat.Png);
        else if (!useDefaultPath && StillFrameExport.FormatFromPath(outputPath) is StillImageFormat fromPath)
            format = fromPath;
        else
            format = StillImageFormat.Png;

        if (!useDefaultPath)
        {
            string extension = Path.GetExtension(outputPath);
            // A path with an extension must use a supported one. When the format is also given,
            // both must agree. For example, "still.jpg" with format "png" throws, while "still"
            // with no extension accepts any format.
            if (!string.IsNullOrEmpty(extension))
            {
                var extensionFormat = StillFrameExport.FormatFromPath(outputPath);
                if (!extensionFormat.HasValue)
                    throw new InvalidOperationException("export_frame: unsupported file extension '" + extension + "'. Use .png, .jpg, or .jpeg.");
                if (!string.IsNullOrWhiteSpace(formatArg) && extensionFormat.Value != format)
                    throw new InvalidOperationException($"export_frame: outputPath extension '{extension}' does not match format '{StillFrameExport.WireFormat(format)}'.");
            }
        }

        // The session, timeline, target frame and project name are captured together under
        // serialization. An unknown timelineId throws here, and an unspecified frame becomes the
        // monitor picture frame computed from the playhead and the timeline length.
        var (session, timeline, frame, projectName, packagePath) =
            ProjectHub.RunSerialized<(ProjectSession, Timeline, int, string, string)>(() =>
            {
                var s = GetSession();
                var tl = string.IsNullOrWhiteSpace(timelineId)
                    ? s.ActiveTimeline
                    : s.ProjectFile.Timelines.FirstOrDefault(t => t.Id == timelineId)
                      ?? throw new InvalidOperationException("Timeline not found: " + timelineId);
                int monitorFrame = TimelineGeometry.MonitorPictureFrame(PlayheadFrame(s, tl), tl.TotalFrames);
                int target = requestedFrame ?? monitorFrame;
                string package = s.PackagePath ?? "";
                string name = string.IsNullOrEmpty(package)
                    ? "Untitled Project"
                    : ProjectConstants.ProjectName(package);
                return (s, tl, target, name, s.PackagePath);
            });

        if (timeline.TotalFrames <= 0)
            throw new InvalidOperationException("Timeline has no content to export.");
        // Valid frames run from 0 to TotalFrames − 1. For example, on a 240-frame timeline, frame
        // 240 is rejected.
        if (frame >= timeline.TotalFrames)
            throw new ArgumentOutOfRangeException("frame", $"Frame {frame} is past the end of the timeline ({timeline.TotalFrames} frames).");

        StillFrameExport.ResolveSize(timeline, width, height);

        string destination = outputPath;
        // The default folder is DALRENOR_DOWNLOADS_DIR when set, otherwise Downloads under the
        // user profile, and it is created if missing. The file name is built from the project
        // name, the frame and the timeline's timecode settings.
        if (useDefaultPath)
        {
            string downloads = EnvCompat.Get("DALRENOR_DOWNLOADS_DIR");
            if (string.IsNullOrWhiteSpace(downloads))
                downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            string fileName = StillFrameExport.DefaultFileName(projectName, frame, timeline.Fps, timeline.UsesDropFrame, format);
            destination = Path.Combine(downloads, fileName);
        }

        // Choosing a unique name, settling the destination and reserving it all happen under one
        // lock. This means two still exports cannot claim the same file, and a path held by a
        // queued or running video export is refused.
        lock (InFlightDestinations)
        {
            if (useDefaultPath)
                destination = UniqueExportPath(destination);
            destination = SettleExportDestination("frame", ProjectHub.ResolvePath(destination), overwrite, packagePath);
            if (HeldByPendingExport(destination))
                throw new InvalidOperationException("outputPath is the destination of a video export that is waiting or in progress: " + destination + ". Choose another path, or wait for it or cancel it with manage_exports.");
            if (!InFlightDestinations.Add(destination))
                throw new InvalidOperationException("An export to \"" + Path.GetFileName(destination) + "\" is already in progress.");
        }

        try
        {
            // The range is half-open, so [frame, frame + 1) covers just the exported frame for
            // preflight and offline span clipping.
            var range = new ExportRange(frame, frame + 1);
            // Preflight runs only when offline media is allowed. Without it the exporter is not
            // allowed a partial picture, and the response has no offline fields.
            var preflight = allowOffline ? RunExportPreflight(session, timeline, range) : null;
            var offlineMedia = preflight == null ? null : OfflineMediaJson(session, timeline, preflight, range);
            var acceleration = UserPreferences.Load(null).ResolvePreferHardwareEncode()
                ? HardwareAccelerationMode.PreferHardware
                : HardwareAccelerationMode.Software;

            using var exporter = new TimelineExporter(
                CompositorFactory.Create(),
                new ExportFrameSource(null),
                session.Resolver.ForTransfer(),
                null,
                SessionTimelineLookup.For(session),
                acceleration,
                true,
                null);
            exporter.AllowPartialPicture = allowOffline;

            // The async export is awaited synchronously and cannot be cancelled from here.
            var still = exporter.ExportFrameAsync(timeline, frame, destination, format, width, height, overwrite, CancellationToken.None)
                .GetAwaiter().GetResult();

            var response = new Dictionary<string, object>
            {
                ["status"] = "success",
                ["frame"] = still.Frame,
                ["timecode"] = TimelineGeometry.FormatTimecodeFull(still.Frame, timeline.Fps, timeline.UsesDropFrame),
                ["outputPath"] = still.OutputPath,
                ["format"] = StillFrameExport.WireFormat(still.Format),
                ["width"] = still.Width,
                ["height"] = still.Height,
                ["byteSize"] = still.ByteSize,
            };
            if (preflight == null) return response;

            // Layers the renderer skipped become both the missingPicture rows and a warning
            // sentence, named through the preflight report where it knows the reference.
            var dropped = exporter.LastVideoDiagnostics;
            var names = PreflightNames(preflight);
            var warnings = OfflineWarnings(preflight, MissingPictureSentence(dropped, names)).ToList();
            return WithOfflineReceipt(response, offlineMedia, warnings, MissingPictureJson(dropped, names));
        }
        finally
        {
            // Released in finally, so a failed or throwing export does not leave its destination
            // reserved.
            lock (InFlightDestinations)
            {
                InFlightDestinations.Remove(destination);
            }
        }
    }

    /// <summary>
    /// Maps each media reference to a display name. With duplicate references, the first item's
    /// name is kept.
    /// </summary>
    private static Dictionary<string, string> PreflightNames(ExportMediaPreflightReport report)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in report.Items)
            names.TryAdd(item.Reference, item.Name);
        return names;
    }

    /// <summary>
    /// Falls back to the raw media reference as the name when the preflight report did not name it.
    /// </summary>
    private static List<object> MissingPictureJson(IReadOnlyList<TimelineFrameRenderer.SkippedLayer> dropped, IReadOnlyDictionary<string, string> names)
    {
        return dropped.Select(d => (object)new
        {
            clipId = d.ClipId,
            mediaRef = d.MediaRef,
            name = names.GetValueOrDefault(d.MediaRef, d.MediaRef),
            reason = d.Reason,
        }).ToList();
    }

    /// <summary>
    /// Returns null when nothing was dropped. Otherwise at most three names are quoted. For
    /// example, five dropped layers give "5 clips are missing from the picture: “A”, “B”, “C” and 2
    /// more.", and one gives "1 clip is missing from the picture: “A”.".
    /// </summary>
    private static string MissingPictureSentence(IReadOnlyList<TimelineFrameRenderer.SkippedLayer> dropped, IReadOnlyDictionary<string, string> names)
    {
        if (dropped.Count == 0) return null;
        string listed = string.Join(", ", dropped.Take(3).Select(d => "“" + names.GetValueOrDefault(d.MediaRef, d.MediaRef) + "”"));
        string more = dropped.Count > 3 ? $" and {dropped.Count - 3} more" : "";
        string noun = dropped.Count == 1 ? "clip is" : "clips are";
        return $"{dropped.Count} {noun} missing from the picture: {listed}{more}.";
    }

    /// <summary>
    /// Yields the preflight sentence and then the missing-picture sentence, skipping either when
    /// null, so it produces zero to two warnings.
    /// </summary>
    private static IEnumerable<string> OfflineWarnings(ExportMediaPreflightReport preflight, string? missingPicture = null)
    {
        string sentence = preflight.Sentence;
        if (sentence != null) yield return sentence;
        if (missingPicture != null) yield return missingPicture;
    }

    /// <summary>
    /// The result object is re-serialized as a JsonObject so extra fields can be attached.
    /// offlineMedia is always written, while missingPicture and warnings appear only when there is
    /// something to report.
    /// </summary>
    private static JsonObject WithOfflineReceipt(object result, List<object> offlineMedia, List<string> warnings, List<object> missingPicture)
    {
        var json = JsonSerializer.SerializeToNode(result).AsObject();
        json["offlineMedia"] = JsonSerializer.SerializeToNode(offlineMedia);
        if (missingPicture != null)
            json["missingPicture"] = JsonSerializer.SerializeToNode(missingPicture);
        if (warnings.Count > 0)
            json["warnings"] = JsonSerializer.SerializeToNode(warnings);
        return json;
    }

    /// <summary>
    /// Keeps an offline receipt for a queued export so its dropped layers can be reported later.
    /// The JobChanged handler is attached once, guarded by the lock and the hooked flag. The
    /// handler settles a job's receipt once that job finishes.
    /// </summary>
    private static void TrackOfflineExport(ExportJob job, TimelineExporter exporter, ExportMediaPreflightReport report)
    {
        lock (_offlineExports)
        {
            if (!_offlineExportHooked)
            {
                _exportQueue.JobChanged += changed =>
                {
                    if (changed.State.IsFinished() && _offlineExports.TryGetValue(changed.Id, out var pending))
                        pending.Settle();
                };
                _offlineExportHooked = true;
            }
        }
        var receipt = _offlineExports.GetOrAdd(job.Id, _ => new OfflineExportReceipt(exporter, report.Sentence, PreflightNames(report)));
        // A job that finished before its receipt was added would not be settled by the handler, so
        // it is settled here directly.
        if (job.State.IsFinished())
            receipt.Settle();
    }

    /// <summary>
    /// Adds warnings and missingPicture to a job's listing row, for jobs that have an offline
    /// receipt only. Settling again here covers finished jobs whose event came before the receipt
    /// existed.
    /// </summary>
    private static void AddOfflineExportFields(ExportJob job, Dictionary<string, object> row)
    {
        if (!_offlineExports.TryGetValue(job.Id, out var receipt)) return;
        if (job.State.IsFinished())
            receipt.Settle();

        // Dropped layers are reported only for completed jobs. Failed or cancelled jobs still show
        // the preflight warning but no missingPicture.
        var dropped = job.State == ExportJobState.Completed ? receipt.Dropped : null;
        var warnings = new List<string>();
        string sentence = receipt.PreflightSentence;
        if (sentence != null) warnings.Add(sentence);
        if (dropped != null)
        {
            string missing = MissingPictureSentence(dropped, receipt.Names);
            if (missing != null) warnings.Add(missing);
        }
        if (warnings.Count > 0)
            row["warnings"] = warnings;
        if (dropped != null)
            row["missingPicture"] = MissingPictureJson(dropped, receipt.Names);
    }

    /// <summary>
    /// Built lazily on first access under the local app-data root. The setter rejects null so the
    /// getter never rebuilds over an explicit replacement.
    /// </summary>
    public static HostedPendingStore PendingGenerations
    {
        get => _pendingStore ??= new HostedPendingStore(Path.Combine(UserDataRoots.LocalAppDataRoot, "hosted-pending.json"));
        set => _pendingStore = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Stops all watchers and clears the suspension note and the settled and done sets. The store
    /// is then pointed at a new file under a GUID-named temp folder, so test runs do not share
    /// pending state.
    /// </summary>
    private static void ResetHostedGenerationsForTests()
    {
        HostedWatcherRegistry.Shared.StopAll();
        Interlocked.Exchange(ref _suspensionNoted, 0);
        _hostedSettled.Clear();
        _hostedDone.Clear();
        _pendingStore = new HostedPendingStore(Path.Combine(Path.GetTempPath(), "dalrenor-hosted-pending", Guid.NewGuid().ToString("N"), "pending.json"));
    }

    /// <summary>
    /// Does nothing without a signed-in hosted account. A suspended account is noted once and
    /// skipped. Otherwise the store adopts the account before the watcher is ensured.
    /// </summary>
    public static void StartHostedWatcher()
    {
        var accountId = HostedRuntime.Session?.UserId;
        if (string.IsNullOrWhiteSpace(accountId)) return;
        if (PendingGenerations.IsSuspended(accountId)) { NoteSuspendedOnce(); return; }
        PendingGenerations.AdoptAccount(accountId);
        EnsureHostedWatcher();
    }

    /// <summary>
    /// Unlike StartHostedWatcher, this does no account or suspension check before ensuring the
    /// watcher.
    /// </summary>
    public static void WakeHostedWatcher() => EnsureHostedWatcher();
}
