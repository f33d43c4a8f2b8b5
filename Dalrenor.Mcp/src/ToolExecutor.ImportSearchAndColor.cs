/*
 * Imports media into a project session, downloads remote import sources, searches project media,
 * and applies color grading to clips. An import reads session state inside
 * ProjectHub.RunSerialized, prepares and validates the file outside it, then commits the prepared
 * entry in a second RunSerialized call. Validation fills an entry's duration, size, frame rate and
 * audio flag from a Lottie parse, a subtitle read or an ffmpeg probe. A downloaded source sits
 * alone in its own prefixed temp directory, which the delete helper recognises by that prefix.
 * Search snapshots the manifest under RunSerialized, then runs visual and cached-transcript
 * searches and merges them into one summary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Captions;
using Dalrenor.Generation;
using Dalrenor.Core.IO;
using Dalrenor.Core.Lottie;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Media;
using Dalrenor.Media.Effects;
using Dalrenor.Media.Search;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// Session state is read only inside the two RunSerialized calls; the file preparation between
    /// them runs outside both. Failure at either stage throws InvalidOperationException carrying
    /// the command's error, or a fallback message when the error is null.
    /// </summary>
    private static MediaManifestEntry ImportMediaFileEntry(
        ProjectSession session,
        string sourcePath,
        string targetName,
        string folderId,
        bool referenceInPlace = false,
        CancellationToken cancellationToken = default)
    {
        // The package path, the unreadable flag and the folder check are read together in one
        // serialized call, so all three come from the same moment.
        var (packagePath, manifestUnreadable, folderExists) = ProjectHub.RunSerialized(() =>
            (session.PackagePath, session.ManifestUnreadable, MediaLibraryCommands.FolderExistsOrRoot(session.Manifest, folderId)));

        // ValidateAndProbeImportedMediaMetadata is handed to PrepareImportedFile as the validator
        // for the file being prepared.
        EditResult importResult = MediaLibraryCommands.PrepareImportedFile(
            packagePath,
            manifestUnreadable,
            folderExists,
            sourcePath,
            targetName,
            folderId,
            ValidateAndProbeImportedMediaMetadata,
            out MediaLibraryCommands.PreparedMediaImport? prepared,
            referenceInPlace,
            cancellationToken);
        // The null check on prepared is needed as well as Ok, because the out value is nullable
        // and is dereferenced with .Value below.
        if (!importResult.Ok || prepared is null)
            throw new InvalidOperationException(importResult.Error ?? "source.path import failed");

        return ProjectHub.RunSerialized(() =>
        {
            EditResult r = MediaLibraryCommands.CommitImportedFile(session, prepared.Value);
            if (!r.Ok)
                throw new InvalidOperationException(r.Error ?? "source.path import failed");

            return prepared.Value.Entry;
        });
    }

    /// <summary>
    /// Fills the entry's metadata in place, choosing the source by type: Lottie and subtitle
    /// entries are parsed and return early, and every other type is probed with ffmpeg and then
    /// checked against what that type needs.
    /// </summary>
    private static void ValidateAndProbeImportedMediaMetadata(MediaManifestEntry entry, string sourcePath)
    {
        if (entry.Type == ClipType.lottie)
        {
            ValidateAndApplyLottieMetadata(entry, sourcePath);
            return;
        }

        MediaProbeResult probe;
        if (entry.Type == ClipType.subtitle)
        {
            // Subtitles have no picture or sound, so only the duration comes from the cue entries
            // and the other fields are cleared.
            CaptionParseResult subtitle = SubtitleFile.Read(sourcePath);
            entry.Duration = SubtitleFile.DurationSeconds(subtitle.Entries);
            entry.SourceWidth = null;
            entry.SourceHeight = null;
            entry.SourceFps = null;
            entry.HasAudio = false;
            return;
        }

        try
        {
            // The async probe is waited on synchronously, and any probe error is rethrown as
            // InvalidDataException naming only the file name, not the full path.
            probe = new FfmpegMediaProbe().ProbeAsync(sourcePath).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"media validation failed for '{Path.GetFileName(sourcePath)}': {ex.Message}", ex);
        }

        // `is not > 0` is true for both null and non-positive values. For example, an image whose
        // probe reports Width null, or Height 0, is rejected.
        if (entry.Type == ClipType.video &&
            (!probe.HasVideo || probe.DurationSeconds <= 0))
            throw new InvalidDataException("media validation failed: video stream or positive duration is missing");

        if (entry.Type == ClipType.audio &&
            (!probe.HasAudio || probe.DurationSeconds <= 0))
            throw new InvalidDataException("media validation failed: audio stream or positive duration is missing");

        if (entry.Type == ClipType.image &&
            (!probe.HasVideo || probe.Width is not > 0 || probe.Height is not > 0))
            throw new InvalidDataException("media validation failed: decodable image dimensions are missing");

        // Images get a duration of 0 whatever the probe reports; audio and video keep the probed
        // duration.
        entry.Duration = entry.Type is ClipType.image or ClipType.lottie
            ? 0
            : probe.DurationSeconds;
        // Audio entries drop any probed dimensions and frame rate is kept only for video, while
        // HasAudio is copied from the probe for every probed type, images included.
        entry.SourceWidth = entry.Type == ClipType.audio ? null : probe.Width;
        entry.SourceHeight = entry.Type == ClipType.audio ? null : probe.Height;
        entry.SourceFps = entry.Type == ClipType.video ? probe.Fps : null;
        entry.HasAudio = probe.HasAudio;
    }

    private static void ValidateAndApplyLottieMetadata(MediaManifestEntry entry, string sourcePath)
    {
        // The parser is given the default system font index's Resolve method to look up fonts.
        LottieMetadata m = LottieMetadataParser.ParseFile(sourcePath, Media.Lottie.SystemFontIndex.Default.Resolve);
        entry.Duration = m.DurationSeconds;
        entry.SourceWidth = m.Width;
        entry.SourceHeight = m.Height;
        entry.SourceFps = m.Fps;
        entry.HasAudio = false;
    }

    /// <summary>
    /// Downloads to a fixed partial name inside a fresh "dalrenor-import-" temp directory, then
    /// renames the file to a name taken from the final URI after redirects. The extension comes
    /// from mimeOverride when given, otherwise from that name, and from the response Content-Type
    /// only when the name has none. On any failure the whole directory is removed and the original
    /// exception is rethrown.
    /// </summary>
    private static string DownloadImportSource(string url, string? mimeOverride)
    {
        Uri target = ValidateImportUrl(url);
        string dir = Path.Combine(Path.GetTempPath(), "dalrenor-import-" + Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(dir);
            string tempPath = Path.Combine(dir, "payload.partial");
            RemoteDownloadResult result = DownloadImportAsync(target, tempPath, CancellationToken.None).GetAwaiter().GetResult();

            string filename = Path.GetFileName(result.FinalUri.LocalPath);
            string? overrideExt = null;
            string? mime = null;
            ClipType kind = default;

            if (!string.IsNullOrWhiteSpace(mimeOverride))
            {
                if (!MediaLibraryCommands.TryGetMimeType(mimeOverride, out mime, out kind))
                    throw new InvalidOperationException($"import_media: unsupported source.mimeType '{mimeOverride}'");
                // The string TryGetMimeType returns in mime becomes the extension, with a dot
                // added; an unrecognised override fails before any extension is chosen.
                overrideExt = "." + mime;
            }

            // Content-Type is consulted only when no override was given and the URL path name has
            // no extension of its own.
            if (string.IsNullOrWhiteSpace(overrideExt) && string.IsNullOrWhiteSpace(Path.GetExtension(filename)))
            {
                if (!MediaLibraryCommands.TryGetMimeType(result.ContentType, out mime, out kind))
                    throw new InvalidOperationException(
                        $"import_media: cannot determine a media file type for {url} (no file extension and unrecognized Content-Type '{result.ContentType}').");
                overrideExt = "." + mime;
            }

            // When no extension is forced, the name's own extension is kept, lowercased by
            // MakeSafeDownloadFilename.
            filename = MakeSafeDownloadFilename(filename, overrideExt);
            string destPath = Path.Combine(dir, filename);
            File.Move(tempPath, destPath);

            return destPath;
        }
        catch
        {
            // Cleanup errors are swallowed so that `throw;` rethrows the download or type error
            // rather than a delete error.
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch { }

            throw;
        }
    }

    /// <summary>
    /// Replaces characters that are invalid for the platform with '_' and falls back to "download"
    /// when the stem is empty or only whitespace. For example, ".mp4" with no forced extension has
    /// an empty stem and becomes "download.mp4".
    /// </summary>
    private static string MakeSafeDownloadFilename(string filename, string? forcedExtension)
    {
        string stem = Path.GetFileNameWithoutExtension(filename);
        if (string.IsNullOrWhiteSpace(stem))
            stem = "download";

        char[] invalid = Path.GetInvalidFileNameChars();
        stem = new string(stem.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (stem.Length == 0)
            stem = "download";

        // A forced extension is used exactly as given, while a name's own extension is lowercased,
        // so "clip.MP4" becomes "clip.mp4".
        string ext = forcedExtension ?? Path.GetExtension(filename).ToLowerInvariant();
        return stem + ext;
    }

    /// <summary>
    /// In-place referencing applies only to sources that were not downloaded and carry "reference":
    /// true. A non-boolean "reference" value makes GetValue throw.
    /// </summary>
    public static bool ShouldReferenceInPlace(JsonObject? source, string? downloadedSource)
    {
        return downloadedSource == null && source?["reference"]?.GetValue<bool>() == true;
    }

    /// <summary>
    /// Does nothing for an empty path, and swallows every delete error so that cleanup cannot fail
    /// the caller.
    /// </summary>
    private static void DeleteDownloadedImportSource(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            // The directory checked is the file's parent, which for a downloaded source is the
            // prefixed temp directory itself.
            string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // Only a directory whose name starts with the "dalrenor-import-" prefix made by
            // DownloadImportSource is deleted. Any other path is left alone, so passing a user's
            // own source path here never removes its folder.
            if (dir == null || !Path.GetFileName(dir).StartsWith("dalrenor-import-", StringComparison.Ordinal))
                return;
            Directory.Delete(dir, recursive: true);
        }
        catch { }
    }

    /// <summary>
    /// Validates query, scope and limit, snapshots manifest-derived data in one serialized call,
    /// hides external entries the transfer resolver cannot resolve, and runs the visual search, the
    /// cached-transcript keyword search, or both. The result always has ok = true; status and
    /// message carry the outcome.
    /// </summary>
    private static object SearchMedia(JsonObject args)
    {
        string query = args["query"]?.GetValue<string>()
            ?? throw new InvalidOperationException("query is required");
        if (string.IsNullOrWhiteSpace(query))
            throw new InvalidOperationException("query is required");
        string scope = args["scope"]?.GetValue<string>()?.Trim().ToLowerInvariant() ?? "both";
        if (scope is not ("visual" or "spoken" or "both"))
            throw new InvalidOperationException("scope must be visual, spoken, or both");
        string? mediaRef = args["mediaRef"]?.GetValue<string>();
        // The limit defaults to 20 and is clamped to 1..100, so 500 becomes 100 and 0 becomes 1.
        int limit = Math.Clamp(args["limit"]?.GetValue<int>() ?? 20, 1, 100);

        (List<VisualSearchAsset> localAssets, string cacheScope, List<(string MediaRef, string Name, string? Path)> candidates, List<MediaManifestEntry> externalEntries, MediaResolver activeResolver) =
            Dalrenor.Core.Session.ProjectHub.RunSerialized(() =>
            {
            // Visual assets include every manifest entry, using the id as the name when the name
            // is blank; mediaRef narrows the visual search through the request, not through this
            // list.
            ProjectSession session = GetSession();
            List<VisualSearchAsset> assets = session.Manifest.Entries
                .Select(entry => new VisualSearchAsset(
                    entry.Id,
                    string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name,
                    entry.Type,
                    session.Resolver.ResolvePath(entry),
                    entry.Duration))
                .ToList();
            string searchCacheScope = GetVisualSearchCacheScope(session);
            // Only video and audio entries can have transcripts, and a given mediaRef narrows them
            // to that one entry.
            List<(string MediaRef, string Name, string? Path)> transcribable = session.Manifest.Entries
                .Where(e => e.Type is ClipType.video or ClipType.audio)
                .Where(e => mediaRef == null || e.Id == mediaRef)
                .Select(e => (e.Id, string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name, session.Resolver.ResolvePath(e)))
                .ToList();
            List<MediaManifestEntry> external = session.Manifest.Entries.Where(e => e.Source is MediaSource.ExternalSource).ToList();
            return (assets, searchCacheScope, transcribable, external, session.Resolver);
        });

        // An external entry that the transfer resolver cannot resolve keeps its place in both
        // lists but loses its path, so neither the visual index nor the transcript cache reads its
        // file.
        MediaResolver transferResolver = activeResolver.ForTransfer();
        HashSet<string> refusedRefs = externalEntries
            .Where(e => transferResolver.ResolvePath(e) == null)
            .Select(e => e.Id)
            .ToHashSet(StringComparer.Ordinal);

        List<VisualSearchAsset> assetsForIndex = localAssets
            .Select(a => refusedRefs.Contains(a.MediaRef) ? a with { SourcePath = null } : a)
            .ToList();

        List<(string MediaRef, string Name, string? Path)> visualCandidatesForIndex = candidates
            .Select(c => refusedRefs.Contains(c.MediaRef) ? (c.MediaRef, c.Name, Path: (string?)null) : c)
            .ToList();

        VisualSearchResponse? visual = null;
        if (scope is "visual" or "both")
        {
            VisualSearchRequest request = new(
                cacheScope,
                assetsForIndex,
                query,
                mediaRef,
                limit,
                FramesPerAsset: 5);
            // Visual search calls are made one at a time under _visualSearchLock, and each is
            // waited on synchronously.
            lock (_visualSearchLock)
                visual = GetVisualSearchService()
                    .SearchAsync(request).GetAwaiter().GetResult();
        }

        IReadOnlyList<TranscriptSearch.Hit> spokenHits = Array.Empty<TranscriptSearch.Hit>();
        string spokenStatus = "not_requested";
        int cachedInSearch = 0;
        int skippedInSearch = 0;
        // Maps refs to display names for spoken hits; ToDictionary throws if two candidates share
        // a mediaRef.
        Dictionary<string, string> spokenNames = visualCandidatesForIndex.ToDictionary(c => c.MediaRef, c => c.Name, StringComparer.Ordinal);
        if (scope is "spoken" or "both")
        {
            spokenStatus = "ok";
            List<(string MediaRef, TranscriptionResult Result)> perMedia = new();
            foreach (var candidate in visualCandidatesForIndex)
            {
                // Nothing is transcribed here: a candidate with no path, a missing file, or no
                // transcript in the disk cache is only counted as skipped.
                if (string.IsNullOrWhiteSpace(candidate.Path) || !File.Exists(candidate.Path))
                {
                    skippedInSearch++;
                    continue;
                }
                if (!TranscriptDiskCache.TryLoad(candidate.Path, out TranscriptionResult? entry)
                    || entry == null)
                {
                    skippedInSearch++;
                    continue;
                }

                cachedInSearch++;
                perMedia.Add((candidate.MediaRef, entry));
            }

            spokenHits = TranscriptSearch.Search(query, perMedia, limit);
        }

        var spokenResults = spokenHits.Select(h => new
        {
            mediaRef = h.MediaRef,
            name = spokenNames.GetValueOrDefault(h.MediaRef) ?? h.MediaRef,
            startSeconds = Math.Round(h.StartSeconds, 3),
            endSeconds = Math.Round(h.EndSeconds, 3),
            snippet = h.Text
        }).ToList();

        // A visual hit marks a single frame time, so its start and end are the same value.
        var visualResults = visual?.Results.Select(hit => new
        {
            mediaRef = hit.MediaRef,
            name = hit.Name,
            startSeconds = Math.Round(hit.TimestampSeconds, 3),
            endSeconds = Math.Round(hit.TimestampSeconds, 3),
            score = Math.Round(hit.Score, 4),
            colorHex = hit.MeanColorHex
        }).Cast<object>().ToList() ?? new List<object>();

        // Merges both result sets with one entry per mediaRef: visual hits go first, so a media
        // item matched both ways appears once as visual. Spoken entries get a fixed score of 1.0.
        List<object> combined = new();
        HashSet<string> seenMedia = new(StringComparer.Ordinal);
        if (visual != null)
            foreach (VisualSearchHit hit in visual.Results)
                if (seenMedia.Add(hit.MediaRef))
                    combined.Add(new
                    {
                        mediaRef = hit.MediaRef,
                        name = hit.Name,
                        startSeconds = Math.Round(hit.TimestampSeconds, 3),
                        score = Math.Round(hit.Score, 4),
                        colorHex = hit.MeanColorHex,
                        source = "visual"
                    });
        foreach (TranscriptSearch.Hit hit in spokenHits)
            if (seenMedia.Add(hit.MediaRef))
                combined.Add(new
                {
                    mediaRef = hit.MediaRef,
                    name = spokenNames.GetValueOrDefault(hit.MediaRef) ?? hit.MediaRef,
                    startSeconds = Math.Round(hit.StartSeconds, 3),
                    score = 1.0,
                    snippet = hit.Text,
                    source = "spoken"
                });

        string visualStatus = visual?.Status ?? "not_requested";
        // For "both", any hit from either search gives "ok". With no hits, an "unsupported_query"
        // or "model_not_installed" visual status is passed through; otherwise the status is
        // "no_results".
        string resultStatus = scope == "visual"
            ? visualStatus
            : scope == "spoken"
                ? (spokenHits.Count > 0 ? "ok" : "no_results")
                : (visual?.Results.Count > 0 || spokenHits.Count > 0
                    ? "ok"
                    : visualStatus is "unsupported_query" or "model_not_installed"
                        ? visualStatus
                        : "no_results");
        // When the visual search succeeded but no transcript was cached, "both" reports "partial",
        // even if there were visual hits, because the spoken half could not be searched.
        if (scope == "both" && visualStatus == "ok" && spokenHits.Count == 0 && cachedInSearch == 0)
            resultStatus = "partial";

        // For "both", the visual message and a spoken line are joined with a space, and Trim
        // removes the leading space left when the visual message is empty.
        string summaryMessage = scope == "visual"
            ? visual?.Message ?? ""
            : scope == "spoken"
                ? spokenHits.Count > 0
                    ? "Spoken keyword search over cached transcripts (on-device)."
                    : cachedInSearch == 0
                        ? "No cached transcripts yet. Run get_transcript or add_captions first, then search again."
                        : "No spoken segments matched the query."
                : string.Join(" ", new[]
                {
                    visual?.Message ?? "",
                    spokenHits.Count > 0
                        ? $"Spoken: {spokenHits.Count} hit(s)."
                        : cachedInSearch == 0
                            ? "Spoken: no cached transcripts yet."
                            : "Spoken: no keyword matches."
                }).Trim();

        // When there is no visual response, the index fields fall back to zero counts and a
        // "spoken-only" or "ready" status, and the transcript counts are reported alongside them.
        var summary = new
        {
            status = resultStatus,
            scope,
            visualStatus,
            spokenStatus,
            ok = true,
            queryFormat = "#RRGGBB, named colors, dark/bright, high/low contrast, similar:<mediaRef>, free-text Moments, or spoken keywords",
            queryKind = visual?.QueryKind ?? (scope == "spoken" ? "spoken" : null),
            ranking = visualResults,
            spokenResults,
            combinedResults = combined.Count > 0 ? combined : visualResults,
            embeddingIndex = new
            {
                status = visual?.IndexStatus
                    ?? (scope == "spoken" ? "spoken-only" : "ready"),
                mode = visual?.IndexMode,
                model = visual?.EmbedderModelId,
                indexedAssets = visual?.IndexedAssets ?? 0,
                cachedAssets = visual?.CachedAssets ?? 0,
                invalidatedAssets = visual?.InvalidatedAssets ?? 0,
                skippedOffline = visual?.SkippedOffline ?? 0,
                skippedNonVisual = visual?.SkippedNonVisual ?? 0,
                skippedUnreadable = visual?.SkippedUnreadable ?? 0,
                persisted = visual?.CachePersisted == true,
                cachedTranscripts = cachedInSearch,
                skippedUncached = skippedInSearch
            },
            message = summaryMessage
        };
        return summary;
    }

    /// <summary>
    /// A saved project is keyed by the full package path. An unsaved one is keyed by its entries,
    /// sorted by id, with fields joined by U+001F and rows by U+001E. For example, entries b
    /// (audio, unresolved) and a (video, /x.mp4) give "unsaved:a␟video␟/x.mp4␞b␟audio␟". The key
    /// changes whenever any id, type or resolved path changes, but not when entries are reordered.
    /// </summary>
    private static string GetVisualSearchCacheScope(ProjectSession session)
    {
        if (!string.IsNullOrWhiteSpace(session.PackagePath))
            return "project:" + Path.GetFullPath(session.PackagePath);

        IEnumerable<string> rows = session.Manifest.Entries
            .OrderBy(entry => entry.Id, StringComparer.Ordinal)
            .Select(entry => string.Join(
                '\u001F',
                entry.Id,
                entry.Type,
                session.Resolver.ResolvePath(entry) ?? ""));
        return "unsaved:" + string.Join('\u001E', rows);
    }

    /// <summary>
    /// Requires at least one clip id. A raw "color" object is also deserialized into a dictionary
    /// on ColorArgs.Color. The timeline snapshot is taken before ApplyColor, so it holds the
    /// pre-edit state that GetMutationResult receives.
    /// </summary>
    private static object ApplyColorTool(JsonObject args)
    {
        ProjectSession session = GetSession();
        List<string> clipIds = ParseStringArray(args["clipIds"]);
        if (clipIds.Count == 0)
            throw new InvalidOperationException("clipIds is required");

        ColorArgs color = BuildColorArgs(args);
        if (args["color"] is JsonObject colorObject)
            color.Color = JsonSerializer.Deserialize<Dictionary<string, object?>>(colorObject.ToJsonString());

        TimelineSnapshot snapshot = TakeTimelineSnapshot(session.ActiveTimeline);
        EditResult r = EditCommands.ApplyColor(session, clipIds, color);
        if (!r.Ok)
            throw new InvalidOperationException(r.Error ?? "apply_color failed");
        return GetMutationResult(session, snapshot);
    }

    /// <summary>
    /// Reset is null when "reset" is absent; the numeric fields, the curves, the hue targets and
    /// the LUT are read by Num, ParseCurveArray, ParseHueTargets and ParseLut.
    /// </summary>
    private static ColorArgs BuildColorArgs(JsonObject a) =>
        new()
        {
            Reset = a["reset"]?.GetValue<bool>(),
            Exposure = Num(a["exposure"]),
            Contrast = Num(a["contrast"]),
            Saturation = Num(a["saturation"]),
            Vibrance = Num(a["vibrance"]),
            Temperature = Num(a["temperature"]),
            Tint = Num(a["tint"]),
            Highlights = Num(a["highlights"]),
            Shadows = Num(a["shadows"]),
            Blacks = Num(a["blacks"]),
            Whites = Num(a["whites"]),
            ShadowsHue = Num(a["shadowsHue"]),
            ShadowsAmount = Num(a["shadowsAmount"]),
            ShadowsLum = Num(a["shadowsLum"]),
            MidsHue = Num(a["midsHue"]),
            MidsAmount = Num(a["midsAmount"]),
            MidsGamma = Num(a["midsGamma"]),
            HighsHue = Num(a["highsHue"]),
            HighsAmount = Num(a["highsAmount"]),
            HighsGain = Num(a["highsGain"]),
            MasterCurve = ParseCurveArray(a["masterCurve"]),
            RedCurve = ParseCurveArray(a["redCurve"]),
            GreenCurve = ParseCurveArray(a["greenCurve"]),
            BlueCurve = ParseCurveArray(a["blueCurve"]),
            HueCurves = ParseHueTargets(a["hueCurves"]),
            Lut = ParseLut(a["lut"])
        };
}
