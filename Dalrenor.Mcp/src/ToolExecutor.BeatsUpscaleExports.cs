/*
 * Implements several tool handlers of a static partial class, plus helpers that turn loose JSON
 * arguments into typed values. Beat detection resolves a media reference, analyses the file and
 * returns beat times within an optional window. Upscaling adds a placeholder manifest entry under
 * `_sessionLock` and hands the work to a background job. Export management reads and cancels jobs
 * in the shared `_exportQueue`, and track management either applies batched track edits or runs
 * one track action. The remaining helpers compute frame spans and pick export destinations, and
 * every handler reports bad input by throwing `InvalidOperationException` with a message naming
 * the argument.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Export;
using Dalrenor.Core.IO;
using Dalrenor.Core.Project;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media.Export;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    // MARK: - Beat detection

    static object DetectBeats(JsonObject args)
    {
        // A missing `mediaRef` throws with the message below, while a node that is not a string
        // throws from `GetValue`.
        var mediaRef = args["mediaRef"]?.GetValue<string>() ?? throw new InvalidOperationException("mediaRef is required");
        // `Num` yields null for an absent or non-numeric node, so either bound can be left out,
        // and a string such as "5" also gives no bound.
        var startSeconds = Num(args["startSeconds"]);
        var endSeconds = Num(args["endSeconds"]);

        // Only the path lookup goes through `ProjectHub.RunSerialized`, and the slower detection
        // after it runs outside that serialized section.
        var filePath = ProjectHub.RunSerialized(() => ResolveBeatSourcePath(mediaRef));

        var detector = new Dalrenor.Media.Audio.EnergyFluxBeatDetector();
        // Blocks the calling thread until detection finishes, and `GetAwaiter().GetResult()`
        // rethrows a failure as the original exception rather than an `AggregateException`.
        var analysis = detector.DetectAsync(filePath).GetAwaiter().GetResult();

        // Both bounds are inclusive, so with start 10 and end 20 the times 10.0 and 20.0 are kept
        // and 9.999 is dropped. If start is greater than end, nothing passes.
        bool InWindow(double t) =>
            (startSeconds == null || t >= startSeconds.Value) &&
            (endSeconds == null || t <= endSeconds.Value);

        // Filtering uses the raw times before rounding to milliseconds, so with end 20 a beat at
        // 20.0004 is dropped even though it would round to 20.0.
        var beats = analysis.Beats.Where(InWindow).Select(t => Math.Round(t, 3)).ToList();
        var downbeats = analysis.Downbeats.Where(InWindow).Select(t => Math.Round(t, 3)).ToList();

        // `bpm` comes from the whole-file analysis, not the window, and `beatCount` counts only
        // the windowed beats, not the downbeats.
        return new
        {
            status = "success",
            mediaRef,
            bpm = Math.Round(analysis.Bpm, 2),
            beatCount = beats.Count,
            beats,
            downbeats,
            cached = true,
            note = "Detected on-device via FFmpeg energy-flux analysis. Times are seconds in source media."
        };
    }

    // MARK: - Upscale (AI route)

    static object UpscaleMedia(JsonObject args)
    {
        // When the request is routed elsewhere, that accepted result is returned at once and none
        // of the checks below run.
        if (TryRouteMediaSubmit(args, "upscale", out var upscaleAccepted))
            return upscaleAccepted!;

        var session = GetSession();
        var mediaRef = args["mediaRef"]?.GetValue<string>() ?? throw new InvalidOperationException("mediaRef is required");

        // Matches the id exactly with ordinal string equality and takes the first matching entry.
        var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef)
            ?? throw new InvalidOperationException("Media asset not found: " + mediaRef);
        // Only audio is refused. Every other type goes on, and the output extension below becomes
        // png for images and mp4 for anything else.
        if (entry.Type == ClipType.audio)
            throw new InvalidOperationException("Media " + mediaRef + " is audio; upscale_media needs a video or image asset.");

        // A null path and a path with no file behind it are both reported as offline.
        var sourceUri = TransferPath(session, entry, mediaRef);
        if (sourceUri == null || !File.Exists(sourceUri))
            throw new InvalidOperationException("Media " + mediaRef + " is offline; cannot upload it for upscaling.");

        GetGenerationService();
        // An explicit `model` argument wins. Otherwise `GetDefaultModel` chooses for the Upscale
        // kind, given "upscale-v1".
        var modelId = args["model"]?.GetValue<string>() ?? GetDefaultModel(GenerationKind.Upscale, "upscale-v1");

        // The uppercase GUID is both the placeholder's manifest id and, through its first eight
        // characters, the output filename, so "3F2A9C1B-…" gives "gen-3F2A9C1B.mp4".
        var placeholderId = Guid.NewGuid().ToString().ToUpperInvariant();
        var ext = entry.Type == ClipType.image ? "png" : "mp4";
        var outFilename = "gen-" + placeholderId[..8] + "." + ext;

        // These source fields are read once here, and the placeholder and the background job both
        // use these copies.
        var sourceName = entry.Name;
        var sourceType = entry.Type;
        var sourceFolderId = entry.FolderId;
        var sourceDuration = entry.Duration;
        var sourceHasAudio = entry.HasAudio;

        // The placeholder mirrors the source's type, folder, duration and audio flag, starts as
        // "preparing", and points at a project-relative path built from `outFilename`.
        var placeholder = new MediaManifestEntry
        {
            Id = placeholderId,
            Name = sourceName + " (upscaled)",
            Type = sourceType,
            Source = MediaSource.Project("media/" + outFilename),
            Duration = sourceDuration,
            HasAudio = sourceHasAudio,
            FolderId = sourceFolderId,
            GenerationStatus = "preparing",
            GenerationInput = new GenerationInput
            {
                Prompt = "Upscale of " + sourceName,
                Model = modelId,
                CreatedAt = DateTimeOffset.UtcNow
            }
        };

        // The package path is read on the calling thread so that a missing path fails the tool
        // call itself, before a placeholder is added, not the background job.
        var sessionPackagePath = session.PackagePath ?? throw new InvalidOperationException("Open project has no package path.");

        // Adding, marking dirty and saving happen together under `_sessionLock`, so the
        // placeholder is persisted before the background job is started.
        lock (_sessionLock)
        {
            session.Manifest.Entries.Add(placeholder);
            session.MarkDirty();
            session.Save();
        }

        // The job receives the package path read above on this thread, together with the
        // placeholder id, source reference, duration and model.
        RunGenerationBackground(session, placeholderId,
            ct => RunUpscaleJobAsync(session, mediaRef, placeholderId, sourceDuration, modelId, sessionPackagePath, ct));

        // Returns without waiting for the job. The extra `sourceMediaRef` field ties the
        // placeholder back to its source.
        return GenerationAccepted(placeholderId,
            $"Upscale started. Placeholder asset ID: {placeholderId}. Model: {modelId}. Poll get_media pending=true for completion.",
            new Dictionary<string, object?> { ["sourceMediaRef"] = mediaRef });
    }

    // MARK: - Exports

    static object ManageExports(JsonObject args)
    {
        // A missing action throws the same message as an unrecognised one.
        var action = args["action"]?.GetValue<string>() ?? throw new InvalidOperationException("manage_exports: action must be list or cancel");
        switch (action)
        {
            case "list":
                // `list` refuses any `jobId`, but an explicit JSON null reads as a null node and
                // passes.
                if (args["jobId"] != null) throw new InvalidOperationException("manage_exports: jobId only applies to cancel");
                break;
            case "cancel":
                var jobIdNode = args["jobId"];
                // A non-string `jobId` throws from `GetValue`, and an empty or whitespace-only id
                // counts as missing.
                var cancelRequestedJobId = jobIdNode?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(cancelRequestedJobId))
                    throw new InvalidOperationException("manage_exports: cancel requires a valid jobId");
                var target = _exportQueue.TryGet(cancelRequestedJobId)
                    ?? throw new InvalidOperationException("manage_exports: export not found");

                string stateReported;
                bool mutated;
                // Waiting jobs always report "removed" with `mutated` true, whatever `Cancel`
                // returns. For rendering jobs, `Cancel`'s result decides between "canceling" and
                // the job's current state name. Any other state is reported unchanged and `Cancel`
                // is not called.
                switch (target.State)
                {
                    case ExportJobState.Waiting:
                        _exportQueue.Cancel(cancelRequestedJobId);
                        stateReported = "removed";
                        mutated = true;
                        break;
                    case ExportJobState.Rendering:
                        mutated = _exportQueue.Cancel(cancelRequestedJobId);
                        stateReported = mutated ? "canceling" : target.State.ReportName();
                        break;
                    default:
                        stateReported = target.State.ReportName();
                        mutated = false;
                        break;
                }
                // Returning from inside the switch means a cancel never reaches the listing code
                // below.
                return new
                {
                    jobId = target.Id,
                    outputFilename = Path.GetFileName(target.OutputPath),
                    state = stateReported,
                    mutated
                };
            default:
                throw new InvalidOperationException("manage_exports: action must be list or cancel");
        }

        // A job's queue position is 1-based among waiting jobs, in Jobs order.
        var queuedIds = _exportQueue.Jobs
            .Where(j => j.State == ExportJobState.Waiting)
            .Select(j => j.Id)
            .ToList();

        // Percent clamps progress to 0–1 before scaling, so 1.2 gives 100 and 0.456 gives 46.
        // `Math.Round` rounds halves to even, so 0.125 gives 12. For jobs [rendering A, waiting B,
        // done C, waiting D], B gets position 1, D gets 2, and A and C get null.
        var outList = _exportQueue.Jobs.Select(j => new Dictionary<string, object?>
        {
            ["jobId"] = j.Id,
            ["outputFilename"] = Path.GetFileName(j.OutputPath),
            ["state"] = j.State.ReportName(),
            ["percent"] = (int)Math.Round(100 * Math.Clamp(j.Progress, 0, 1)),
            ["position"] = j.State == ExportJobState.Waiting ? queuedIds.IndexOf(j.Id) + 1 : (int?)null,
            ["error"] = j.Error
        }).ToList();

        return new { jobs = outList };
    }

    // MARK: - Helpers

    static VideoCodec ParseCodec(string? s) => s switch
    {
        "H.265" or "h265" or "HEVC" => VideoCodec.H265,
        "ProRes" or "prores" => VideoCodec.ProRes,
        "HEVC 10-bit HDR" or "HEVC HDR" or "HDR" or "hdr" => VideoCodec.HevcHdr,
        _ => VideoCodec.H264
    };

    /// <summary>
    /// Matches exact, case-sensitive strings, so "2K" maps to R1440p while "4k", null or any other
    /// text falls back to `MatchTimeline`.
    /// </summary>
    static ExportResolution ParseResolution(string? s) => s switch
    {
        "720p" => ExportResolution.R720p,
        "1080p" => ExportResolution.R1080p,
        "2K" => ExportResolution.R1440p,
        "4K" => ExportResolution.R4k,
        _ => ExportResolution.MatchTimeline
    };

    /// <summary>
    /// Accepts an int, a long in int range, or a whole-valued double in range, so 3.0 gives 3 while
    /// 3.5, 3e10 and the string "3" throw. A null node returns null, and arrays or objects throw.
    /// </summary>
    static int? ReadOptionalInt(JsonNode? node, string label)
    {
        if (node == null) return null;
        if (node is JsonValue jv)
        {
            if (jv.TryGetValue<int>(out var i)) return i;
            // A parsed 3.0 fails both the int and long reads and is only accepted by the double
            // check on the next line.
            if (jv.TryGetValue<long>(out var l) && l >= int.MinValue && l <= int.MaxValue) return (int)l;
            if (jv.TryGetValue<double>(out var d) && d == Math.Truncate(d) && d >= int.MinValue && d <= int.MaxValue) return (int)d;
        }
        throw new InvalidOperationException($"{label} must be an integer");
    }

    /// <summary>
    /// Never throws: a null node, an array, an object, a string or a boolean all give null.
    /// </summary>
    static double? Num(JsonNode? n)
    {
        if (n is JsonValue jv)
        {
            // The long, int and decimal attempts after the double read cover values holding those
            // C# types, which a double read may not convert.
            if (jv.TryGetValue<double>(out var d)) return d;
            if (jv.TryGetValue<long>(out var l)) return l;
            if (jv.TryGetValue<int>(out var i)) return i;
            if (jv.TryGetValue<decimal>(out var m)) return (double)m;
        }
        return null;
    }

    /// Resolve where a timeline entry's span comes from: the source window
    /// (source:[start,end]), an explicit length (durationOrEndDelta, via `framesLabel`), or the
    /// source asset's length at the timeline frame rate (150 frames when it has none).
    static (int Start, int Length) ResolveSourceSpan(
        MediaManifestEntry? entry, ClipType entryType, double fps, JsonNode? sourceNode,
        int? durationOrEndDelta, string path, string framesLabel)
    {
        // The local function captures `fps` itself, so the clamp applied below affects every later
        // call. At 30 fps, 2.5 s becomes frame 75.
        int SecondsToFrame(double s) => (int)Math.Round(s * fps);

        double[]? sourceWindow = null;
        if (sourceNode is JsonArray arr)
        {
            // An array of the wrong length throws, but a non-array `source` such as an object or
            // string is treated as absent.
            if (arr.Count != 2)
                throw new InvalidOperationException($"{path}: source must be [startSeconds, endSeconds] (got {arr.Count} elements)");
            var sStart = Num(arr[0]);
            var sEnd = Num(arr[1]);
            if (sStart == null) throw new InvalidOperationException(path + ": source[0] must be a number");
            if (sEnd == null) throw new InvalidOperationException(path + ": source[1] must be a number");
            sourceWindow = new[] { sStart.Value, sEnd.Value };
        }
        // Supplying both is checked before any clamping or length checks.
        if (sourceWindow != null && durationOrEndDelta != null)
            throw new InvalidOperationException($"{path}: set source OR {framesLabel}, not both — source picks a span of the asset, {framesLabel} an exact timeline length.");
        // An fps of zero, a negative fps, or any fps below 1 becomes 1.
        fps = Math.Max(1.0, fps);

        bool isImage = entryType == ClipType.image;
        // A missing entry or a null duration counts as an unknown length of 0.
        double assetSeconds = entry?.Duration ?? 0;

        if (sourceWindow != null)
        {
            // Images may use a source window without a known length, and their end is never
            // clipped.
            if (assetSeconds <= 0 && !isImage)
                throw new InvalidOperationException(path + ": source needs a known source length; this asset has none. Use " + framesLabel + ".");
            // For a 10 s clip at 30 fps, [-2, 12] clamps to 0–10 and yields (0, 300). [12, 15]
            // clips the end to 10, which is not after 12, so it throws, and the message shows the
            // raw 15 and 12.
            double srcStart = Math.Max(sourceWindow[0], 0);
            double srcEnd = isImage ? sourceWindow[1] : Math.Min(sourceWindow[1], assetSeconds);
            if (srcEnd <= srcStart)
                throw new InvalidOperationException($"{path}: source end ({sourceWindow[1]}) must be greater than start ({sourceWindow[0]})");
            int start = SecondsToFrame(srcStart);
            // A window shorter than one frame still spans one, so [1.00, 1.01] at 30 fps gives
            // start 30 and length 1.
            int frames = Math.Max(1, SecondsToFrame(srcEnd) - start);
            return (start, frames);
        }

        if (durationOrEndDelta != null)
        {
            int d = durationOrEndDelta.Value;
            if (d < 1) throw new InvalidOperationException(path + ": " + framesLabel + " must span at least 1 frame");
            // An explicit length always starts at source frame 0.
            return (0, d);
        }

        // With no window or length, the whole asset is used, so 4.2 s at 24 fps gives round(100.8)
        // = 101 frames.
        if (assetSeconds > 0)
            return (0, Math.Max(1, SecondsToFrame(assetSeconds)));
        return (0, 150);
    }

    /// <summary>
    /// The `DALRENOR_DOWNLOADS_DIR` variable overrides the default folder, which is Downloads under
    /// the user profile. No collision check happens here, so the result may name an existing file.
    /// </summary>
    static string DefaultExportPath(ProjectSession session, string mode)
    {
        var dir = EnvCompat.Get("DALRENOR_DOWNLOADS_DIR");
        if (string.IsNullOrWhiteSpace(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Creates the folder and any missing parents, and does nothing if it already exists.
        Directory.CreateDirectory(dir);
        var pkgName = session.PackagePath ?? "";
        // Trailing separators are trimmed first, so a package folder path such as ".../My
        // Film.dalrenor/" still yields "My Film". Without a package path the name is "Untitled
        // Project".
        var baseName = string.IsNullOrEmpty(pkgName)
            ? "Untitled Project"
            : Path.GetFileNameWithoutExtension(pkgName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Any mode not listed, including a null-like or misspelled one, gets ".mp4".
        var ext = mode switch
        {
            "fcpxml" => ".fcpxml",
            "xml" => ".xml",
            "palmier" => ".dalrenor",
            _ => ".mp4"
        };
        return Path.Combine(dir, baseName + ext);
    }

    /// <summary>
    /// A name counts as taken if anything exists on disk there, the export queue has reserved it,
    /// or it is in `InFlightDestinations`.
    /// </summary>
    static string UniqueExportPath(string path)
    {
        bool Taken(string candidate) =>
            ExportDestination.Inspect(candidate) != ExportDestinationKind.Absent ||
            _exportQueue.IsDestinationReserved(candidate) ||
            InFlightDestinations.Contains(candidate);

        if (!Taken(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Numbering starts at 2, so "Cut.mp4" becomes "Cut 2.mp4", then "Cut 3.mp4", up to one
        // below `TranscriptWordLimit`, after which an `IOException` is thrown.
        for (int n = 2; n < TranscriptWordLimit; n++)
        {
            var candidate = Path.Combine(dir, $"{baseName} {n}{ext}");
            if (!Taken(candidate)) return candidate;
        }
        throw new IOException("Could not find a free export name beside " + path + ".");
    }

    static string SettleExportDestination(string mode, string requested, bool overwrite, string? openPackage)
    {
        // In palmier mode the requested path is resolved to a package path before any of the
        // checks below.
        var path = mode == "palmier" && !ProjectConstants.HasPackageExtension(requested) ? requested + ProjectConstants.PackageExtension : requested;

        // Applies to every mode: whenever `EnclosingPackageFolder` reports a package folder around
        // the path, the export is refused.
        var enclosing = ExportDestination.EnclosingPackageFolder(path);
        if (enclosing != null)
            throw new InvalidOperationException(
                $"outputPath is inside a project package folder ({enclosing}): {path}. " +
                "export_project never writes into a .dalrenor or .palmier folder; export beside it.");

        // Only file-writing modes check the open project's package, by testing whether the
        // output's full containing directory lies inside it.
        if (mode != "palmier" && !string.IsNullOrEmpty(openPackage))
        {
            var containing = Path.GetDirectoryName(Path.GetFullPath(path));
            if (containing != null && ExportDestination.IsWithin(openPackage, containing))
                throw new InvalidOperationException(
                    $"outputPath is inside the open project's package ({openPackage}): {path}. Export beside it.");
        }

        // The destination is inspected once, and `overwrite` only lifts the refusal for an
        // existing destination; the kind checks below still apply.
        var existing = ExportDestination.Inspect(path);
        if (existing != ExportDestinationKind.Absent && !overwrite)
            throw new InvalidOperationException("outputPath already exists and overwrite=false: " + path);

        if (mode == "palmier")
        {
            // Palmier mode delegates to `PackageRefusal` with the inspected kind, and any non-null
            // message is thrown as it is.
            var refusal = ExportDestination.PackageRefusal(path, existing, true);
            if (refusal != null) throw new InvalidOperationException(refusal);
        }
        else
        {
            // Folders, folder links and packages are refused even when `overwrite` is true,
            // because these modes write a single file.
            if (existing is ExportDestinationKind.Package
                or ExportDestinationKind.FolderLink
                or ExportDestinationKind.Folder)
                throw new InvalidOperationException(
                    $"outputPath is a folder: {path}. {mode} mode writes a file, so name the file.");
            // A file link is refused too, so with `overwrite` only a plain existing file is
            // replaced.
            if (existing == ExportDestinationKind.FileLink)
                throw new InvalidOperationException(
                    "outputPath is a symbolic link, which export_project never writes through: " + path + ". Name the file itself.");
        }

        // In palmier mode the returned path can differ from `requested` by the added package
        // extension.
        return path;
    }

    /// <summary>
    /// Each point may be [x, y] or {"x", "y"}. Extra array elements are ignored, and malformed
    /// points are skipped silently, so [[0,0], "bad", {"x":1,"y":1}] yields two points.
    /// </summary>
    static List<List<double>>? ParseCurveArray(JsonNode? node)
    {
        if (node is not JsonArray arr || arr.Count == 0) return null;
        var list = new List<List<double>>();
        foreach (var p in arr)
        {
            double? x = null, y = null;
            if (p is JsonArray pair && pair.Count >= 2) { x = Num(pair[0]); y = Num(pair[1]); }
            else if (p is JsonObject po) { x = Num(po["x"]); y = Num(po["y"]); }
            if (x != null && y != null) list.Add(new List<double> { x.Value, y.Value });
        }
        // An input with no usable points returns null rather than an empty list.
        return list.Count > 0 ? list : null;
    }

    static List<HueTargetInput>? ParseHueTargets(JsonNode? node)
    {
        // Expects an object with a `targets` array. Anything else returns null.
        if (node is not JsonObject o || o["targets"] is not JsonArray arr) return null;
        var list = new List<HueTargetInput>();
        foreach (var t in arr)
        {
            if (t is not JsonObject to) continue;
            var th = Num(to["targetHue"]);
            // Entries without a numeric `targetHue` are skipped, while the three adjustment fields
            // stay null when absent.
            if (th == null) continue;
            list.Add(new HueTargetInput
            {
                TargetHue = th.Value,
                HueShift = Num(to["hueShift"]),
                SatScale = Num(to["satScale"]),
                LumShift = Num(to["lumShift"])
            });
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Returns null unless the object has a non-empty `path`, and a non-string `path` throws from
    /// `GetValue`.
    /// </summary>
    static Dalrenor.Core.Session.LutInput? ParseLut(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var path = o["path"]?.GetValue<string>();
        if (string.IsNullOrEmpty(path)) return null;
        // `strength` is used when numeric; otherwise `intensity` is tried, and with neither
        // present the strength is null.
        var lut = new Dalrenor.Core.Session.LutInput { Path = path, Strength = Num(o["strength"]) ?? Num(o["intensity"]) };
        return lut;
    }

    /// <summary>
    /// The snapshot is taken before any change so `GetMutationResult` can compare against it.
    /// </summary>
    static object ManageTracks(JsonObject args)
    {
        var session = GetSession();
        var snapshot = TakeTimelineSnapshot(session.ActiveTimeline);

        // The presence of any of these keys, even with a JSON null value, selects the batch path.
        if (args.ContainsKey("reorder") || args.ContainsKey("set") || args.ContainsKey("remove"))
        {
            var tracks = session.ActiveTimeline.Tracks;
            // Exactly one of `trackId` or `index` must be given, and indexes refer to the track
            // order before any edit. The id is matched case-insensitively but returned as the
            // caller wrote it.
            string ResolveTrackId(JsonObject t, string path)
            {
                var id = t["trackId"]?.GetValue<string>();
                var idx = t["index"]?.GetValue<int>();
                if (!string.IsNullOrEmpty(id) && idx is null)
                {
                    if (tracks.All(tr => !tr.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException(path + ": pass one current trackId or index");
                    return id;
                }
                if (string.IsNullOrEmpty(id) && idx is int i)
                {
                    if (i < 0 || i >= tracks.Count)
                        throw new InvalidOperationException($"{path}: track index {i} out of range (timeline has {tracks.Count} tracks)");
                    return tracks[i].Id;
                }
                throw new InvalidOperationException(path + ": pass one current trackId or index");
            }

            var reorders = new List<(string, int)>();
            if (args["reorder"] is JsonArray reo)
                for (int i = 0; i < reo.Count; i++)
                {
                    var e = reo[i] as JsonObject ?? throw new InvalidOperationException($"reorder[{i}] must be an object");
                    // The custom message appears only when `to` is absent. A non-integer `to`
                    // throws from `GetValue` instead.
                    int to = (e["to"]?.GetValue<int>()) ?? throw new InvalidOperationException($"reorder[{i}]: 'to' is required and must be an integer");
                    reorders.Add((ResolveTrackId(e, $"reorder[{i}]"), to));
                }

            var sets = new List<(string trackId, bool? muted, bool? hidden, bool? syncLocked)>();
            var locks = new List<(string trackId, bool locked)>();
            if (args["set"] is JsonArray set)
                for (int i = 0; i < set.Count; i++)
                {
                    var e = set[i] as JsonObject ?? throw new InvalidOperationException($"set[{i}] must be an object");
                    var muted = OptionalBool(e, "muted", $"set[{i}].muted");
                    var hidden = OptionalBool(e, "hidden", $"set[{i}].hidden");
                    var syncLocked = OptionalBool(e, "syncLocked", $"set[{i}].syncLocked");
                    var locked = OptionalBool(e, "locked", $"set[{i}].locked");
                    // `locked` goes into its own list, so an entry setting only `locked` adds
                    // nothing to `sets`.
                    if (muted == null && hidden == null && syncLocked == null && locked == null)
                        throw new InvalidOperationException($"set[{i}]: pass at least one of muted, hidden, syncLocked, locked");
                    var trackId = ResolveTrackId(e, $"set[{i}]");
                    if (muted != null || hidden != null || syncLocked != null)
                        sets.Add((trackId, muted, hidden, syncLocked));
                    if (locked is bool lockedFlag)
                        locks.Add((trackId, lockedFlag));
                }

            var removes = new List<string>();
            if (args["remove"] is JsonArray rem)
                for (int i = 0; i < rem.Count; i++)
                {
                    var p = $"remove[{i}]";
                    // A remove entry may be a selector object or a bare integer index. Any other
                    // form throws.
                    if (rem[i] is JsonObject ro) { removes.Add(ResolveTrackId(ro, p)); continue; }
                    if (rem[i] is JsonValue rv && rv.TryGetValue<int>(out var index))
                    {
                        if (index < 0 || index >= tracks.Count)
                            throw new InvalidOperationException($"{p}: track index {index} out of range (timeline has {tracks.Count} tracks)");
                        removes.Add(tracks[index].Id);
                        continue;
                    }
                    throw new InvalidOperationException(p + " must be an integer index or track selector object");
                }

            // Every entry is validated above before this single call, so one bad entry leaves the
            // timeline untouched.
            var r = EditCommands.ApplyTrackEdits(session, reorders, sets, removes, locks);
            if (!r.Ok) throw new InvalidOperationException(r.Error ?? "Failed to manage tracks");

            // Each track lists only flags that differ from the usual state: muted, hidden and
            // locked when true, and `syncLocked` only when false.
            var tracksJson = session.ActiveTimeline.Tracks.Select((t, i) => {
                var d = new Dictionary<string, object?> { ["trackId"] = t.Id, ["index"] = i, ["label"] = TrackLabel(session.ActiveTimeline, i), ["type"] = t.Type.ToString() };
                if (t.Muted) d["muted"] = true;
                if (t.Hidden) d["hidden"] = true;
                if (!t.SyncLocked) d["syncLocked"] = false;
                if (t.Locked) d["locked"] = true;
                return d;
            }).ToList();
            return GetMutationResult(session, snapshot, null, new Dictionary<string, object?> { ["tracks"] = tracksJson });
        }
        else
        {
            var action = args["action"]?.GetValue<string>() ?? throw new InvalidOperationException("action is required");
            var typeStr = args["type"]?.GetValue<string>();
            var trackIndex = args["trackIndex"]?.GetValue<int>();
            ClipType? trackType = null;
            // `Enum.TryParse` here is case-sensitive, and an unrecognised type string leaves
            // `trackType` null without raising an error.
            if (typeStr != null && Enum.TryParse<ClipType>(typeStr, out var parsedType))
                trackType = parsedType;

            var r = EditCommands.ManageTracks(session, action, trackType, trackIndex);
            if (!r.Ok) throw new InvalidOperationException(r.Error ?? "Failed to manage tracks");
            return GetMutationResult(session, snapshot);
        }
    }

    /// <summary>
    /// Returns silently for placeable types. Otherwise the error points the caller to
    /// `add_captions`.
    /// </summary>
    static void RejectUnplaceableAsset(string mediaRef, ClipType entryType)
    {
        if (entryType.IsTimelinePlaceable()) return;
        throw new InvalidOperationException(
            $"{mediaRef} is a {entryType} asset and cannot be placed on the timeline. " +
            "Use add_captions with subtitleMediaRef to place its cues as caption clips.");
    }
}
