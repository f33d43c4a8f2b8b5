/*
 * Turns the arguments of the editing and export tool calls into session edits and export jobs. The
 * edit tools read their arguments, take a snapshot of the active timeline, run one EditCommands
 * call and turn a failed result into an exception before building the mutation result from the
 * snapshot. ExportProject checks which options fit the chosen mode and overlays a saved preset
 * where the call leaves settings unset. It then claims the output path in InFlightDestinations
 * under a lock and hands off to ExportProjectTo. That method runs a video, FCPXML, XMEML or
 * .dalrenor export and releases the claim in a finally block whether the export succeeds or
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Dalrenor.Core.Export;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Media.Export;
using Dalrenor.Core.Session;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    // ─── Editing Tools ────────────────────────────────────────────────────

    private static object ApplyEffectTool(JsonObject args)
    {
        // The session is fetched first, so every later read and edit uses this one session object.
        var session = GetSession();
        var clipIds = ParseStringArray(args["clipIds"]);
        // An absent or empty clipIds array is refused before any effect entry is parsed.
        if (clipIds.Count == 0) throw new InvalidOperationException("clipIds is required");

        // Each effect entry is parsed fully before the command runs, so a bad entry later in the
        // array throws with no clip changed.
        var effects = new List<EffectEntry>();
        if (args["effects"] is JsonArray ea)
            foreach (var e in ea)
            {
                // Array elements that are not JSON objects are skipped without an error.
                if (e is JsonObject eo)
                {
                    // A missing or empty type throws, and that throw stops the whole tool call,
                    // not just this entry.
                    var type = eo["type"]?.GetValue<string>();
                    if (string.IsNullOrEmpty(type))
                        throw new InvalidOperationException("each effect requires a type");
                    // Params stays null when the entry has no params object. An empty object gives
                    // an empty dictionary, so the command can tell the two cases apart.
                    Dictionary<string, double>? parms = null;
                    if (eo["params"] is JsonObject po)
                    {
                        // Only values that Num can read are kept. Others are dropped, so
                        // {"amount": 0.5, "mode": "x"} keeps amount only, unless Num reads "x".
                        parms = new Dictionary<string, double>();
                        foreach (var kv in po)
                            if (Num(kv.Value) is { } v) parms[kv.Key] = v;
                    }
                    // Enabled and Position stay null when absent, so the entry leaves those
                    // settings unset.
                    effects.Add(new EffectEntry
                    {
                        Type = type,
                        Params = parms,
                        Enabled = eo["enabled"]?.GetValue<bool>(),
                        Position = ReadOptionalInt(eo["position"], "effect position"),
                    });
                }
            }

        // Effects to remove are taken from a separate list and go to the command together with the
        // ones to add.
        var remove = ParseStringArray(args["remove"]);
        // The snapshot is taken before the command runs and handed to GetMutationResult along with
        // the session as it is after the edit.
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = EditCommands.ApplyEffect(session, clipIds, effects, remove);
        // A failed result without an error message falls back to a fixed text naming the tool.
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "apply_effect failed");
        return GetMutationResult(session, before);
    }

    private static object SetKeyframesTool(JsonObject args)
    {
        var session = GetSession();
        // clipId and property are both required. A missing key throws before the keyframe array is
        // read.
        var clipId = args["clipId"]?.GetValue<string>() ?? throw new InvalidOperationException("clipId is required");
        var prop = args["property"]?.GetValue<string>() ?? throw new InvalidOperationException("property is required");

        // Each keyframe becomes its own list of values, and the command receives the list of those
        // lists.
        var keyframes = new List<object>();
        if (args["keyframes"] is JsonArray ka)
            foreach (var item in ka)
            {
                // Only array items are read as keyframes. Objects or bare numbers in the keyframes
                // array are skipped.
                if (item is JsonArray pair)
                {
                    // The order of the elements is kept. For example, [30, 0.5] gives a list
                    // holding 30.0 and 0.5 when Num reads both.
                    var pairList = new List<object>();
                    foreach (var p in pair)
                    {
                        // Numbers are tried before strings. An element that is neither is dropped,
                        // so the list can be shorter than its JSON array.
                        if (Num(p) is { } v) pairList.Add(v);
                        else if (p is JsonValue sv && sv.TryGetValue<string>(out var s)) pairList.Add(s);
                    }

                    // A keyframe whose elements were all dropped is still added, as an empty list.
                    keyframes.Add(pairList);
                }
            }

        // The snapshot is taken after parsing but before the edit.
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = EditCommands.SetKeyframes(session, clipId, prop, keyframes);
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "set_keyframes failed");
        return GetMutationResult(session, before);
    }

    private static object AddTransitionTool(JsonObject args)
    {
        var session = GetSession();
        // Both clip ids are required. The command gets them in A then B order.
        var clipIdA = args["clipIdA"]?.GetValue<string>() ?? throw new InvalidOperationException("clipIdA is required");
        var clipIdB = args["clipIdB"]?.GetValue<string>() ?? throw new InvalidOperationException("clipIdB is required");
        // durationFrames must be present, and GetValue<int> throws when the node holds no integer.
        // type may be absent and is passed on as null.
        var durationFrames = (args["durationFrames"] ?? throw new InvalidOperationException("durationFrames is required")).GetValue<int>();
        var type = args["type"]?.GetValue<string>();
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        // Note the argument order: the type goes before the duration here, unlike in the JSON
        // arguments.
        var result = EditCommands.AddTransition(session, clipIdA, clipIdB, type, durationFrames);
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "add_transition failed");
        return GetMutationResult(session, before);
    }

    private static object RemoveTransitionTool(JsonObject args)
    {
        var session = GetSession();
        // The transition id is the only argument read.
        var transitionId = args["transitionId"]?.GetValue<string>() ?? throw new InvalidOperationException("transitionId is required");
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = EditCommands.RemoveTransition(session, transitionId);
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "remove_transition failed");
        return GetMutationResult(session, before);
    }

    private static object ListTransitionsTool(JsonObject args)
    {
        // Only reads. No snapshot is taken, because nothing is changed.
        var transitions = EditCommands.ListTransitions(GetSession());
        return new
        {
            transitions = transitions.Select(t => new
            {
                id = t.Id,
                clipIdA = t.ClipIdA,
                clipIdB = t.ClipIdB,
                type = char.ToLowerInvariant(t.Type.ToString()[0]) + t.Type.ToString().Substring(1),
                durationFrames = t.DurationFrames,
            }).ToList(),
        };
    }

    private static object UpdateTransitionTool(JsonObject args)
    {
        var session = GetSession();
        // This error message carries the tool name prefix, unlike the other edit tools.
        var id = args["transitionId"]?.GetValue<string>()
            ?? throw new InvalidOperationException("update_transition: transitionId is required");
        var type = args["type"]?.GetValue<string>();
        // A duration that is absent stays null, so the update can change the type alone.
        var dur = ReadOptionalInt(args["durationFrames"], "durationFrames");
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = EditCommands.UpdateTransition(session, id, type, dur);
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "update_transition failed");
        // The transition is looked up again after the update with an ordinal id match, so the
        // response shows its settings as stored after the edit.
        var t = session.ActiveTimeline.Transitions.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
        // When the lookup finds nothing, no transition entry is added to the result.
        return GetMutationResult(
            session,
            before,
            null,
            t is null ? null : new Dictionary<string, object>
            {
                ["transition"] = new
                {
                    id = t.Id,
                    clipIdA = t.ClipIdA,
                    clipIdB = t.ClipIdB,
                    type = char.ToLowerInvariant(t.Type.ToString()[0]) + t.Type.ToString().Substring(1),
                    durationFrames = t.DurationFrames,
                },
            },
            null);
    }

    // ─── Export Tool ──────────────────────────────────────────────────────

    /// <summary>The extra export dimensions, which must name both width and height together.</summary>
    private static (int? Width, int? Height) ParseCustomExportDimensions(JsonObject args, string toolName)
    {
        // Both values go through ReadOptionalInt, which is given the argument name as its label.
        int? width = ReadOptionalInt(args["customWidth"], "customWidth");
        int? height = ReadOptionalInt(args["customHeight"], "customHeight");
        // Neither dimension present means no custom size, and this is not an error.
        if (width is null && height is null) return (null, null);
        // One dimension alone is refused, so customWidth 1920 without customHeight throws.
        if (width is null || height is null)
            throw new InvalidOperationException($"{toolName}: customWidth and customHeight must be provided together.");
        // Any error text from the validator is passed back with the tool name in front.
        if (!ExportOutputSize.TryValidateCustom(
            width.Value, height.Value, int.MaxValue, int.MaxValue, true, true, out var error))
            throw new InvalidOperationException($"{toolName}: {error}");
        return (width, height);
    }

    private static object ExportProject(JsonObject args)
    {
        var session = GetSession();
        // The mode is trimmed and lower-cased, so " FCPXML " is accepted as fcpxml. An absent mode
        // means video.
        var mode = (args["mode"]?.GetValue<string>() ?? "video").Trim().ToLowerInvariant();

        if (mode is not ("video" or "xml" or "fcpxml" or "palmier"))
            throw new InvalidOperationException(
                $"Unknown export mode '{mode}'. Use video, fcpxml, xml, or palmier.");

        // This check throws ArgumentException, where the other option checks below throw
        // InvalidOperationException.
        if (mode != "video" && args["audio"] != null)
            throw new ArgumentException("audio options apply only to video exports.");
        // A saved preset (id or name, as save_export_preset stores it) gives the video settings the
        // call leaves unset.
        var presetName = args["preset"]?.GetValue<string>();
        // An empty preset name counts as no preset. A name given but not found throws.
        var saved = string.IsNullOrEmpty(presetName) ? null : PresetStore.Shared.GetExportPreset(presetName)
            ?? throw new InvalidOperationException("export_project: export preset not found: " + presetName);
        // The preset's audio is used only for a video export whose call sends no audio object.
        // Otherwise the audio is read from the arguments.
        var audio = saved != null && mode == "video" && args["audio"] == null ? saved.Audio : ReadExportAudio(args);

        // A flattened XML/FCPXML carries no media bytes to withhold and a .dalrenor names no removable
        // source, so the argument is refused rather than accepted and ignored.
        var allowOfflineMedia = args["allowOfflineMedia"]?.GetValue<bool>() ?? false;
        // The flag is refused only when true, so allowOfflineMedia false passes in every mode.
        if (allowOfflineMedia && (mode == "xml" || mode == "fcpxml" || mode == "palmier"))
            throw new InvalidOperationException(
                "export_project: allowOfflineMedia applies only to video mode; xml, fcpxml and palmier exports do not refuse offline media.");

        // customWidth / customHeight are the open-dimensions path — reject them outside
        // video export, and they must come as a pair and inside the media limits.
        var (customWidth, customHeight) = ParseCustomExportDimensions(args, "export_project");
        // The pair has already been validated here, so an incomplete or invalid pair throws before
        // this mode check.
        if ((customWidth.HasValue || customHeight.HasValue) && mode != "video")
            throw new InvalidOperationException("export_project: customWidth and customHeight apply only to video mode.");

        // Codec / quality applies to video export only. Reject foot-gun combos early.
        if (mode != "video" && (args["quality"] != null || args["proresProfile"] != null || args["bitrateMbps"] != null))
            throw new InvalidOperationException("export_project: quality, proresProfile and bitrateMbps apply only to video mode.");

        // Range selection applies to video mode only; the other modes refuse it.
        var rangeMode = args["range"]?.GetValue<string>()?.Trim();
        // Both frames are read as integers. Either one may be given alone.
        var explicitStartFrame = args["startFrame"]?.GetValue<int>();
        var explicitEndFrame = args["endFrame"]?.GetValue<int>();
        // Any range option outside video mode is refused before the range values are checked.
        if ((!string.IsNullOrWhiteSpace(rangeMode) || explicitStartFrame.HasValue || explicitEndFrame.HasValue)
            && mode != "video")
            throw new InvalidOperationException("export_project: range, startFrame and endFrame apply only to video mode.");
        // A named range and explicit frames cannot be mixed, even when they would agree.
        if (!string.IsNullOrWhiteSpace(rangeMode) && (explicitStartFrame.HasValue || explicitEndFrame.HasValue))
            throw new InvalidOperationException("export_project: do not combine range with startFrame or endFrame.");
        // Range names are matched case-insensitively, so "INTOOUT" and "entire" both pass.
        if (!string.IsNullOrWhiteSpace(rangeMode)
            && !rangeMode.Equals("entire", StringComparison.OrdinalIgnoreCase)
            && !rangeMode.Equals("inToOut", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"export_project: unknown range '{rangeMode}'. Use 'entire' or 'inToOut'.");

        // Outside video mode the codec is fixed to H264. In video mode a preset's codec is taken
        // when the call names none, and otherwise the codec argument is parsed.
        var codec = mode != "video" ? VideoCodec.H264
            : saved != null && args["codec"] == null ? saved.Codec : ParseCodec(args["codec"]?.GetValue<string>());
        // Only video mode parses quality options. Other modes get fixed values and no deprecation
        // warning.
        var (quality, proresProfile, bitrateMbps, deprecationWarning) = mode == "video"
            ? ParseExportQualityOptions(args, codec, "export_project")
            : (ExportQuality.High, Dalrenor.Core.Models.ProResProfile.Hq, (double?)null, (string?)null);
        // The preset fills each setting the call left unset, and explicit arguments win setting by
        // setting.
        if (saved != null && mode == "video")
        {
            // Either quality or maxRenderQuality in the call keeps the parsed quality.
            if (args["quality"] == null && args["maxRenderQuality"] == null) quality = saved.Quality;
            if (args["proresProfile"] == null) proresProfile = saved.ProResProfile;
            // A ProRes export never takes the preset's bitrate.
            if (args["bitrateMbps"] == null && codec != VideoCodec.ProRes) bitrateMbps = saved.BitrateMbps;
        }

        var outputPath = args["outputPath"]?.GetValue<string>();
        var omittedPath = string.IsNullOrWhiteSpace(outputPath);
        // A defaulted path is never overwritten. An explicit path overwrites unless the call sets
        // overwrite to false.
        bool overwrite = !omittedPath && (args["overwrite"]?.GetValue<bool>() ?? true);
        if (omittedPath)
        {
            // The extension is fixed only for defaulted paths. An explicit path keeps the name the
            // caller gave.
            outputPath = DefaultExportPath(session, mode);
            if (mode == "video")
            {
                // PCM audio is written into a .mov container.
                outputPath = audio.Codec == "pcm_s24le"
                    ? Path.ChangeExtension(outputPath, ".mov")
                    : Dalrenor.Media.Export.ExportContainer.CoerceExtension(codec, outputPath);
            }
        }

        // Name, settle and claim the destination in one step under the shared lock, so two
        // concurrent calls cannot both pass the checks and write the same file. The claim is
        // released in the finally below once the export returns.
        //
        // The video path still has a residual window: Enqueue inside ExportProjectTo runs
        // outside this lock, so an identical concurrent video job's check can pass before
        // this one appears in the queue.
        lock (InFlightDestinations)
        {
        // A unique name is picked only for a defaulted path, and only inside the lock, so two
        // calls cannot both choose the same free name.
        if (omittedPath) outputPath = UniqueExportPath(outputPath);
        // The path is resolved through the hub before being settled, so the claim and all checks
        // below use the final path.
        outputPath = SettleExportDestination(mode, ProjectHub.ResolvePath(outputPath), overwrite, session.PackagePath);
        // A non-video export must not write the file a waiting or running video export is producing.
        if (mode != "video" && HeldByPendingExport(outputPath))
            throw new InvalidOperationException(
                "outputPath is the destination of a video export that is waiting or in progress: " + outputPath +
                ". Choose another path, or wait for it or cancel it with manage_exports.");
        // Add returns false when the path is already claimed. Throwing here happens before the
        // try, so no claim of this call is left to release.
        if (!InFlightDestinations.Add(outputPath))
            throw new InvalidOperationException(
                $"An export to \"{Path.GetFileName(outputPath)}\" is already in progress.");
        }
        try
        {
            // The resolved path and every parsed option are passed on, so ExportProjectTo does not
            // read these arguments again.
            return ExportProjectTo(args, session, mode, saved, allowOfflineMedia,
                outputPath, omittedPath, overwrite, audio, codec, quality, proresProfile, bitrateMbps,
                deprecationWarning, rangeMode, explicitStartFrame, explicitEndFrame);
        }
        finally
        {
            // The lock is taken on the set itself, because a claim made under the lock must also
            // be released under it.
            // This removes only this call's own claim. It runs even when the export throws, so a
            // failed export never leaves its destination blocked.
            lock (InFlightDestinations) InFlightDestinations.Remove(outputPath); // the callsite's own claim
        }
    }

    /// <summary>
    /// Whether a video export to <paramref name="destination"/> is still waiting for its encoder or
    /// encoding right now, whichever settings it was queued with - so a callsite encoding directly cannot
    /// open the same file at once and have it lost or mixed with the queued export's partial bytes. The
    /// name is compared case-insensitively because a case-insensitive file system treats
    /// Export.mp4 and export.MP4 as one file; the folder is compared only when it can be known.
    /// </summary>
    private static bool HeldByPendingExport(string destination)
    {
        // A reservation held by the queue counts at once, whatever the folder or name spelling.
        if (_exportQueue.IsDestinationReserved(destination)) return true;
        var name = Path.GetFileName(destination);
        var folder = Path.GetDirectoryName(Path.GetFullPath(destination));
        // A path with no file name or no folder cannot be matched, so it counts as not held.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(folder)) return false;
        return _exportQueue.Jobs.Any(job =>
        {
            // Only jobs still waiting or encoding count, so a finished job with the same path does
            // not block.
            if (!job.State.IsPending()) return false;
            // For example, a job writing Export.mp4 matches a destination export.MP4 in the same
            // folder.
            if (!string.Equals(Path.GetFileName(job.OutputPath), name, StringComparison.OrdinalIgnoreCase)) return false;
            var held = Path.GetDirectoryName(Path.GetFullPath(job.OutputPath));
            // IsWithin is checked in both directions, and the job counts only when both hold.
            return held is { Length: > 0 }
                && ExportDestination.IsWithin(held, folder) && ExportDestination.IsWithin(folder, held);
        });
    }

    /// <summary>
    /// The project-export body, with <paramref name="outputPath"/> already defaulted, uniquified,
    /// resolved and claimed by <see cref="ExportProject"/> for exactly this call. The timeline is
    /// looked up under the hub's lock.
    /// </summary>
    private static object ExportProjectTo(
        JsonObject args, ProjectSession session, string mode, ExportPreset? saved, bool allowOfflineMedia,
        string outputPath, bool omittedPath, bool overwrite, ExportAudioSettings audio,
        VideoCodec codec, ExportQuality quality, ProResProfile proresProfile, double? bitrateMbps,
        string? deprecationWarning,
        string? rangeMode, int? explicitStartFrame, int? explicitEndFrame)
    {
        var timelineId = args["timelineId"]?.GetValue<string>();
        // The timeline is picked under the hub's serialization. With no timelineId the active
        // timeline is used, and an unknown id throws.
        var timeline = Dalrenor.Core.Session.ProjectHub.RunSerialized(() => timelineId is null ? session.ActiveTimeline
            : (session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == timelineId)
               ?? throw new InvalidOperationException($"Timeline not found: {timelineId}")));

        switch (mode)
        {
            // ── Video Export ──────────────────────────────────────────────────
            case "video":
            {
                // An empty timeline is refused before any range or preset work.
                if (timeline.TotalFrames <= 0)
                    throw new InvalidOperationException("Timeline has no content to export.");

                // Range resolution: no range means the whole timeline; range="inToOut" uses the
                // timeline's marks. Explicit startFrame/endFrame are validated against the timeline.
                ExportRange? exportRange = null;
                // inToOut takes the timeline's marks. When no valid pair is set it throws the
                // reason TryFromMarks gives, or a fixed message.
                if (string.Equals(rangeMode, "inToOut", StringComparison.OrdinalIgnoreCase))
                {
                    if (!ExportRange.TryFromMarks(timeline, out var markedRange, out var rangeErr))
                        throw new InvalidOperationException(rangeErr ?? "No valid In/Out range is set on this timeline.");
                    exportRange = markedRange;
                }
                else if (explicitStartFrame.HasValue || explicitEndFrame.HasValue)
                {
                    // One frame may be null here. Validate receives both values as given and
                    // checks them against the timeline.
                    exportRange = ExportRange.Validate(timeline, explicitStartFrame, explicitEndFrame);
                }
                // A saved preset gives the output size only when the call names none.
                var presetSize = saved != null && args["resolution"] == null && args["customWidth"] == null && args["customHeight"] == null;
                var resolution = presetSize ? saved!.Resolution : ParseResolution(args["resolution"]?.GetValue<string>());
                // Otherwise the custom pair is parsed again from the arguments, with the same
                // checks as in ExportProject.
                var (customWidth, customHeight) = presetSize ? (saved!.CustomWidth, saved.CustomHeight) : ParseCustomExportDimensions(args, "export_project");

                // The audio settings are checked against the destination before anything is queued.
                audio.Validate(outputPath);
                var preset = new ExportPreset(
                    "export", codec, resolution, bitrateMbps, false, false, quality, proresProfile)
                {
                    Audio = audio, CustomWidth = customWidth, CustomHeight = customHeight
                };
                // An explicit preferHardware argument wins over the saved user preference.
                var preferHardware = args["preferHardware"]?.GetValue<bool>()
                    ?? UserPreferences.Load().ResolvePreferHardwareEncode();

                var hwMode = preferHardware
                    ? Dalrenor.Media.Hardware.HardwareAccelerationMode.PreferHardware
                    : Dalrenor.Media.Hardware.HardwareAccelerationMode.Software;

                // A queued or running video job that reserves this path blocks a second video
                // export to it.
                if (_exportQueue.IsDestinationReserved(outputPath))
                    throw new InvalidOperationException(
                        $"An export to \"{Path.GetFileName(outputPath)}\" is already waiting or in progress.");

                // With allowOfflineMedia the timeline's media is checked first, so offline sources
                // can be reported with the result.
                var preflight = allowOfflineMedia ? RunExportPreflight(session, timeline, exportRange) : null;
                // Offline media details are built only when a preflight ran, and stay null
                // otherwise.
                var offline = preflight is null ? null : OfflineMediaJson(session, timeline, preflight, exportRange);
                // AllowPartialPicture follows allowOfflineMedia, so the encode may go on with
                // missing pictures only when the caller allowed it.
                var exporter = new TimelineExporter(
                    Dalrenor.Media.Compositing.CompositorFactory.Create(),
                    new Dalrenor.Media.Export.ExportFrameSource(), session.Resolver.ForTransfer(),
                    timelineLookup: Dalrenor.Core.Session.SessionTimelineLookup.For(session),
                    acceleration: hwMode)
                {
                    AllowPartialPicture = allowOfflineMedia
                };

                // The range reported back: an explicit "entire" names the whole timeline.
                ExportRange? queueExportRange = exportRange;
                // With no range option nothing is reported. An explicit "entire" reports the full
                // timeline, although the encode itself gets a null range.
                if (queueExportRange is null && string.IsNullOrWhiteSpace(rangeMode))
                    queueExportRange = null;
                else if (queueExportRange is null)
                    queueExportRange = ExportRange.FullTimeline(timeline);

                // Background: queue the encode and return at once (the default when no outputPath was given).
                if (args["background"]?.GetValue<bool>() ?? omittedPath)
                {
                    // The job is queued with the resolved range, which may be null for the whole
                    // timeline.
                    var job = _exportQueue.EnqueueVideo(
                        exporter, timeline, preset, outputPath,
                        overwrite: overwrite, range: exportRange);
                    var queued = new Dictionary<string, object?>
                    {
                        ["status"] = "queued", ["mode"] = mode, ["jobId"] = job.Id,
                        ["outputPath"] = outputPath, ["codec"] = codec.ToString(),
                        ["resolution"] = resolution.ToString(), ["preferHardware"] = preferHardware,
                    };
                    // Range, size and bitrate keys are added only when they have values. ProRes
                    // reports its profile, and other codecs report quality.
                    if (queueExportRange is { } qr)
                        queued["range"] = new { startFrame = qr.StartFrame, endFrame = qr.EndFrame };
                    if (codec == VideoCodec.ProRes) queued["proresProfile"] = ProResProfileParsing.ToWireValue(proresProfile);
                    else queued["quality"] = ExportQualityParsing.ToWireValue(quality);
                    if (bitrateMbps is { } qb) queued["bitrateMbps"] = qb;
                    if (customWidth is { } qw && customHeight is { } qh) { queued["customWidth"] = qw; queued["customHeight"] = qh; }
                    // Without a preflight the queued receipt is returned as it is, with any
                    // deprecation warning added.
                    if (preflight is null)
                    {
                        if (deprecationWarning != null) queued["warnings"] = new[] { deprecationWarning };
                        return queued;
                    }
                    // Tracking links the job to its preflight so offline media can be followed
                    // after this call returns.
                    TrackOfflineExport(job, exporter, preflight);
                    var warned = OfflineWarnings(preflight).ToList();
                    if (deprecationWarning != null) warned.Add(deprecationWarning);
                    // No missing-picture details are passed, because the encode has not run yet.
                    return WithOfflineReceipt(queued, offline, warned, null);
                }

                // Foreground: enqueue and wait for the job on this thread.
                var fgJob = _exportQueue.EnqueueVideo(
                    exporter, timeline, preset, outputPath,
                    overwrite: overwrite, range: exportRange);
                // Tracking is set up before the wait, so it covers the whole encode.
                if (preflight is not null) TrackOfflineExport(fgJob, exporter, preflight);
                WaitForJob(fgJob);
                // Failed and Cancelled throw different exception types. Any other final state is
                // reported as success.
                if (fgJob.State == ExportJobState.Failed) throw new InvalidOperationException(fgJob.Error ?? "Export failed.");
                if (fgJob.State == ExportJobState.Cancelled) throw new OperationCanceledException($"Export {fgJob.Id} was cancelled.");

                var resultData = new Dictionary<string, object?>
                {
                    ["status"] = "success", ["mode"] = mode, ["jobId"] = fgJob.Id,
                    ["outputPath"] = outputPath, ["codec"] = codec.ToString(),
                    ["resolution"] = resolution.ToString(), ["encoder"] = exporter.LastEncoderName,
                    ["preferHardware"] = preferHardware,
                };
                if (queueExportRange is { } qr0)
                    resultData["range"] = new { startFrame = qr0.StartFrame, endFrame = qr0.EndFrame };
                if (codec == VideoCodec.ProRes) resultData["proresProfile"] = ProResProfileParsing.ToWireValue(proresProfile);
                else resultData["quality"] = ExportQualityParsing.ToWireValue(quality);
                if (bitrateMbps is { } resultBitrateMbps) resultData["bitrateMbps"] = resultBitrateMbps;
                // The audio measurement is included only when the job recorded one.
                if (fgJob.AudioMeasurement is { } audioMeasurement) resultData["audioMeasurement"] = audioMeasurement;
                if (customWidth is { } cw && customHeight is { } ch) { resultData["customWidth"] = cw; resultData["customHeight"] = ch; }
                if (preflight is null)
                {
                    if (deprecationWarning != null) resultData["warnings"] = new[] { deprecationWarning };
                    return resultData;
                }
                // Diagnostics are read from the exporter after the job ends, so they describe this
                // encode.
                var missing = exporter.LastVideoDiagnostics;
                var names = PreflightNames(preflight);
                // The missing-picture sentence is added to the offline warnings, and the
                // deprecation warning comes last.
                var warnings = OfflineWarnings(preflight, MissingPictureSentence(missing, names)).ToList();
                if (deprecationWarning != null) warnings.Add(deprecationWarning);
                return WithOfflineReceipt(resultData, offline, warnings, MissingPictureJson(missing, names));
            }

            // ── XML / Project Interchange Export ──────────────────────────────
            case "fcpxml":
            {
                // Absent or unknown targets export for Resolve.
                var target = string.Equals(args["fcpxmlTarget"]?.GetValue<string>(), "fcp",
                    StringComparison.OrdinalIgnoreCase) ? FcpXmlTarget.Fcp : FcpXmlTarget.Resolve;
                // The session's timeline lookup is passed so the exporter can map sources through
                // the session.
                var sourceMapping = Dalrenor.Core.Session.SessionTimelineLookup.For(session);
                // FCPXML is always written at version V1_11, whichever target is chosen.
                var report = FcpXmlExporter.Export(timeline, session.Resolver, outputPath,
                    sourceMapping, FcpXmlVersion.V1_11, target);
                // The response reports the chosen target, the omissions, and the items the format
                // did not carry.
                return new
                {
                    status = "success", mode, outputPath,
                    format = target.ToString(),
                    omissions = InterchangeOmissionsJson(report),
                    notTransported = report.NotTransported,
                };
            }
            case "xml":
            {
                var sourceMapping = Dalrenor.Core.Session.SessionTimelineLookup.For(session);
                // XMEML takes no target or version choice, and its report names the format.
                var report = XmemlExporter.Export(
                    timeline, session.Resolver, outputPath, sourceMapping);
                return new
                {
                    status = "success", mode, outputPath,
                    format = report.Format,
                    omissions = InterchangeOmissionsJson(report),
                    notTransported = report.NotTransported,
                };
            }

            // ── Dalrenor (.dalrenor) project export ──────────────────────────────
            case "palmier":
            {
                // A .dalrenor export passes the caller's overwrite choice on to the exporter. It
                // reports collected, copied, missing and disallowed media separately.
                var report = DalrenorProjectExporter.Export(
                    session.ProjectFile, session.Manifest, session.PackagePath, outputPath,
                    progress: null, replaceExistingPackage: overwrite, resolver: session.Resolver);
                // Missing and disallowed media are listed by id and name, so the caller can see
                // which sources were left out.
                return new
                {
                    status = "success", mode, outputPath, collected = report.Collected,
                    copied = report.CopiedInternal,
                    missing = report.Missing.Select(m => new { id = m.Id, name = m.Name }).ToList(),
                    notAllowed = report.NotAllowed.Select(m => new { id = m.Id, name = m.Name }).ToList(),
                    totalBytes = report.TotalBytes, warnings = report.Warnings,
                };
            }

            // ExportProject admits only the four modes above, so this throw matches its message
            // for any other caller.
            default:
                throw new InvalidOperationException(
                    $"Unknown export mode '{mode}'. Use video, fcpxml, xml, or palmier.");
        }
    }

    /// <summary>
    /// Each omission becomes a plain object with its kind, count and detail, in the order of the
    /// report.
    /// </summary>
    private static List<object> InterchangeOmissionsJson(InterchangeExportReport report) =>
        report.Omissions.Select(o => (object)new
        {
            kind = o.Kind,
            count = o.Count,
            detail = o.Detail,
        }).ToList();
}
