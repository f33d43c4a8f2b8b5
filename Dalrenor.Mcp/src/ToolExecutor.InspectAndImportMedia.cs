/*
 * Implements two tool handlers. InspectMedia reads a manifest asset's metadata and an optional
 * clip under ProjectHub.RunSerialized, then does the blocking work on the calling thread: the
 * external-file check, the byte count, an optional storyboard render for video, transcription
 * (disk cache, a span, or the whole file), Lottie frame sampling, and frame stills. It returns one
 * serialized JSON text item followed by images. AppendInspectTranscription shapes the segments
 * into source seconds, or into project frames when a clip is given, and both handlers share the
 * window computed by InspectTranscriptWindow. ImportMedia validates the legacy path or the
 * single-choice source object. It then tries queued URL or copy imports before the synchronous
 * directory or file import, and always deletes any downloaded temporary file.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using Dalrenor.Core.Export;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media.Inspection;
using Dalrenor.Media.Transcription;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Transcription;
using Dalrenor.Media;
using Dalrenor.Generation;
using Dalrenor.Core.Lottie;
using Dalrenor.Media.Lottie;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// Single-call composite for a media asset the agent is about to edit. Marshals the session
    /// read — resolution and the clip lookup — onto the serializing context in one dispatch, then
    /// leaves the blocking work (the transcript cache check, a whisper run, decoding frames,
    /// opening the file for the byte count) to whichever thread called this one.
    /// </summary>
    private static ToolCallResult InspectMedia(JsonObject args)
    {
        // mediaRef is the only required argument; every other argument has a default or stays
        // null.
        string mediaRef = args["mediaRef"]?.GetValue<string>()
            ?? throw new InvalidOperationException("mediaRef is required");
        bool wantWords = args["wordTimestamps"]?.GetValue<bool>() ?? false;
        bool wantOverview = args["overview"]?.GetValue<bool>() ?? false;
        // Defaults to 3 stills and is clamped to 1–8, so a request for 0 gets 1 and a request for
        // 20 gets 8.
        int maxFrames = Math.Clamp(args["maxFrames"]?.GetValue<int>() ?? 3, 1, 8);
        double? requestedStart = Num(args["startSeconds"]);
        double? requestedEnd = Num(args["endSeconds"]);
        string? clipId = args["clipId"]?.GetValue<string>();
        string? language = args["language"]?.GetValue<string>();

        (Dictionary<string, object?> meta, string resolved, bool online, ClipType assetType,
            double assetDuration, bool? assetHasAudio, Clip? clip,
            (double fps, MediaManifestEntry entry, MediaResolver resolver) probe) =
            ProjectHub.RunSerialized(() =>
        {
            ProjectSession session = GetSession();
            MediaManifestEntry? entry = session.Manifest.Entries
                .FirstOrDefault(e => e.Id == mediaRef);
            if (entry is null)
                throw new InvalidOperationException($"Media asset not found: {mediaRef}");

            // hasAudio is reported as a plain bool, so an unknown (null) HasAudio appears as false
            // here. The transcription gate further down still treats null as "may have audio".
            var meta = new Dictionary<string, object?>
            {
                ["id"] = entry.Id,
                ["name"] = entry.Name,
                ["type"] = entry.Type.ToString().ToLowerInvariant(),
                ["durationSeconds"] = entry.Duration,
                ["hasAudio"] = entry.HasAudio == true
            };
            if (entry.SourceWidth is int w)
                meta["width"] = w;
            if (entry.SourceHeight is int h)
                meta["height"] = h;
            if (entry.SourceFps is double fps)
                meta["fps"] = fps;

            // An external, missing or blocked file answers as if it were offline, carrying the state.
            bool isBlocked = session.Resolver.IsBlocked(entry);
            // An empty string means "no usable file" from here on. Blocked entries never resolve,
            // and a null resolution collapses to empty as well.
            string resolved = isBlocked ? "" : session.Resolver.ResolvePath(entry) ?? "";
            if (isBlocked)
                meta["externalAccess"] = "notAllowed";

            // The clip is searched across every track of the active timeline. When clipId is
            // omitted, the lookup is skipped and timing stays in source seconds.
            Clip? located = clipId is null
                ? null
                : session.ActiveTimeline.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id == clipId);
            if (clipId is not null && located is null)
                throw new InvalidOperationException($"Clip not found: {clipId}");
            // A clip that points at a different asset is rejected, because its trim and speed
            // would otherwise be applied to the wrong media's transcript.
            if (located is not null && !string.Equals(located.MediaRef, entry.Id, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"Clip {clipId} does not reference mediaRef {mediaRef} (it references {located.MediaRef})");

            // Values captured inside the lambda are handed out as a tuple, so the work after this
            // line does not touch the session on the serialized context.
            return (meta, resolved, false, entry.Type, entry.Duration, entry.HasAudio, located,
                (session.ActiveTimeline.Rate.FramesPerSecond, entry, session.Resolver));
        });

        // An external file swapped for a different one since the import answers like an offline
        // asset, rather than overview detail from the wrong media — same refusal an edit makes.
        if (resolved.Length > 0 && probe.resolver.ExternalState(probe.entry) != ExternalMediaState.Allowed)
        {
            // Clearing resolved makes isOnline false, so no byte size, overview, transcript or
            // frames are produced from the replaced file.
            resolved = "";
            meta["externalAccess"] = "targetChanged";
        }

        // A resolved path that no longer exists on disk is also reported as offline.
        bool isOnline = resolved.Length > 0 && File.Exists(resolved);
        if (isOnline)
            meta["byteSize"] = new FileInfo(resolved).Length;
        else
            meta["offline"] = true;
        // Only the two externalAccess values written above reach this line, so any value other
        // than "notAllowed" means the target changed.
        if (meta.TryGetValue("externalAccess", out var accessReason))
            meta["note"] = (string?)accessReason == "notAllowed"
                ? NotAllowedMessage(mediaRef)
                : TargetChangedMessage(mediaRef);

        // The plan: a video asset answers as a grid of tiles spread across its whole length — or a
        // window of it, when the caller asked for one — rather than a few stills from the first
        // seconds. Queued now, built alongside the transcription work below, read afterwards.
        Task<Storyboard?>? overviewTask = null;
        // A non-video asset with overview requested only gets a note. An offline video gets
        // neither a task nor a note.
        if (wantOverview && assetType is not ClipType.video)
            meta["overviewNote"] = "overview applies to video only; this asset returns its usual result.";
        else if (wantOverview && isOnline)
            overviewTask = StoryboardRenderer.RenderAsync(
                resolved, Math.Max(0, requestedStart ?? 0), requestedEnd);

        TranscriptionResult? transcript = null;
        string transcriptSource = "";
        string? transcriptError = null;

        // Stays null unless a narrowed span is actually extracted. AppendInspectTranscription
        // reports the span only in that case.
        AudioSpan? transcribedSpan = null;

        (double transcriptStart, double transcriptEnd) =
            InspectTranscriptWindow(clip, probe.fps, requestedStart, requestedEnd);
        // Reads as online AND (audio or video) AND HasAudio not known to be false. Subtitle and
        // image assets skip transcription entirely.
        if (isOnline && assetType is ClipType.audio or ClipType.video && assetHasAudio != false)
        {
            try
            {
                // A cache hit wins even for a narrow window. Only whole-file transcripts are ever
                // stored, so the later window filter trims the cached segments.
                if (TranscriptDiskCache.TryLoad(resolved, out TranscriptionResult? cachedTranscript) &&
                    cachedTranscript is not null)
                {
                    transcript = cachedTranscript;
                    transcriptSource = "cache";
                }
                else if (WindowNarrowsMedia(transcriptStart, transcriptEnd, assetDuration))
                {
                    // A narrow mark range: transcribe only that span, not the whole media file.
                    ITranscriptionProvider provider = GetTranscriptionProvider();
                    transcriptSource = provider.Provider.ToString();
                    // A window with no end (double.MaxValue) passes a null duration to the
                    // extractor. For example, start 2 and end 8 give a duration of 6.
                    double? spanDuration = transcriptEnd >= double.MaxValue
                        ? null
                        : Math.Max(0, transcriptEnd - transcriptStart);
                    // A fresh GUID name keeps concurrent inspections from sharing one temporary
                    // WAV.
                    string spanPath = Path.Combine(Path.GetTempPath(),
                        $"dalrenor-inspect-span-{Guid.NewGuid():N}.wav");
                    try
                    {
                        // An empty or inverted window, such as a mark range lying outside the
                        // clip's trimmed run, skips extraction and yields an empty
                        // TranscriptionResult.
                        transcribedSpan = spanDuration is double d && d <= 0
                            ? null
                            : AudioSpanExtractor.ExtractWavAsync(resolved, transcriptStart, spanDuration,
                                spanPath).GetAwaiter().GetResult();
                        // The span transcript is passed through Offsetting with the span's start.
                        // The window filter in AppendInspectTranscription compares segment times
                        // against source seconds.
                        transcript = transcribedSpan is null
                            ? new TranscriptionResult()
                            : provider.TranscribeAsync(spanPath, language).GetAwaiter().GetResult()
                                .Offsetting(transcribedSpan.StartSeconds);
                    }
                    finally
                    {
                        // Cleanup failures are swallowed so they cannot mask the transcript or the
                        // real error.
                        try { File.Delete(spanPath); } catch { }
                    }
                }
                else
                {
                    ITranscriptionProvider provider = GetTranscriptionProvider();
                    transcript = provider.TranscribeAsync(resolved, language).GetAwaiter().GetResult();
                    transcriptSource = provider.Provider.ToString();
                    // Only this whole-file path writes the cache. A failed store does not fail the
                    // inspection.
                    try { TranscriptDiskCache.Store(resolved, transcript); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Any failure (extraction, provider, cache read) is reported inside the
                // transcription object instead of failing the whole call.
                transcriptError = ex.Message;
            }
        }
        // Must run before meta is serialized further down, since both the Lottie and the primary
        // responses snapshot meta at that point.
        AppendInspectTranscription(meta, resolved, isOnline, assetType, assetHasAudio, clip, probe.fps,
            wantWords, requestedStart, requestedEnd, transcript, transcriptSource, transcriptError,
            transcribedSpan);

        var content = new List<TextContent>();

        // The planning storyboard lands first, as an image the caller sees before any decoding
        // errors below — a video that won't sample frame-by-frame still has its overview.
        if (overviewTask is not null)
        {
            try
            {
                // Blocks until the storyboard started earlier finishes. Transcription has already
                // run by now, so the two overlapped.
                Storyboard overview = overviewTask.GetAwaiter().GetResult();
                meta["overview"] = new Dictionary<string, object?>
                {
                    ["tileTimestamps"] = overview.TileTimestamps.Select(Round3).ToList(),
                    ["columns"] = overview.Columns,
                    ["rows"] = overview.Rows,
                    ["tileWidth"] = overview.TileWidth,
                    ["tileHeight"] = overview.TileHeight
                };
                // The storyboard PNG is kept in content and placed right after the metadata text
                // in the primary response.
                content.Add(TextContent.FromPng(overview.Png));
            }
            catch (Exception ex)
            {
                // Resetting the task lets a failed overview fall back to the ordinary frame stills
                // below.
                overviewTask = null;
                meta["overview"] = new Dictionary<string, object?> { ["error"] = $"Overview failed: {ex.Message}" };
            }
        }

        // Lottie: sample frames composited over solid gray instead of FFmpeg frame extraction.
        if (overviewTask is null && isOnline && assetType == ClipType.lottie)
        {
            // Collected separately so the metadata text, which is only serialized after the Lottie
            // fields are added, can come first in the response.
            var frameContent = new List<TextContent>();
            try
            {
                (LottieMetadata metadata, IReadOnlyList<(int Index, double Timestamp, VideoFrame Frame)> frames) =
                    ThorVgLottieEngine.Shared.SampleFrames(resolved, maxFrames, 512, requestedStart, requestedEnd);
                try
                {
                    // These values come from the animation itself and overwrite manifest values
                    // such as durationSeconds.
                    meta["framerate"] = Round3(metadata.Fps);
                    meta["frameCount"] = metadata.FrameCount;
                    meta["durationSeconds"] = Round3(metadata.DurationSeconds);
                    meta["isDotLottie"] = metadata.IsDotLottie;
                    meta["hasExpressions"] = metadata.HasExpressions;
                    meta["missingFonts"] = metadata.MissingFonts;
                    meta["slots"] = metadata.Slots.Select(s => new Dictionary<string, object?>
                    {
                        ["id"] = s.Id,
                        ["kind"] = s.Kind.ToString().ToLowerInvariant(),
                        ["source"] = s.Source,
                        ["layerName"] = s.LayerName,
                        ["value"] = s.DisplayValue
                    }).ToList();
                    meta["textLayers"] = metadata.TextLayers.Select(t => new Dictionary<string, object?>
                    {
                        ["layerName"] = t.LayerName,
                        ["text"] = t.Text,
                        ["font"] = t.FontName,
                        ["fontSize"] = Round3(t.FontSize),
                        ["slotId"] = t.SlotId
                    }).ToList();
                    meta["sampledFrameIndices"] = frames.Select(f => f.Index).ToList();
                    meta["note"] = "Lottie frames sampled evenly across the animation; transparent areas composited over gray.";

                    // The using disposes each composited copy, while the sampled source frames are
                    // released in the finally below, even if encoding throws partway.
                    foreach ((int index, double timestamp, VideoFrame frame) in frames)
                    {
                        using VideoFrame composited = ThorVgLottieEngine.CompositeOverSolid(frame, 128, 128, 128);
                        byte[] png = FfmpegPngEncoder.EncodeStillAsync(
                            composited, StillImageFormat.Png,
                            composited.Width, composited.Height).GetAwaiter().GetResult();
                        frameContent.Add(TextContent.FromText($"frame {index} ({timestamp:F3}s):"));
                        frameContent.Add(TextContent.FromPng(png));
                    }
                }
                finally
                {
                    foreach ((_, _, VideoFrame frame) in frames)
                        frame.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A render failure is reported both in the metadata and as a text item, and the
                // call still succeeds.
                meta["lottieError"] = ex.Message;
                frameContent.Add(TextContent.FromText($"Lottie render failed: {ex.Message}"));
            }

            // Lottie answers return here and never reach the FFmpeg still extraction.
            var lottieContent = new List<TextContent>
            {
                TextContent.FromText(JsonSerializer.Serialize(meta))
            };
            lottieContent.AddRange(frameContent);
            return new ToolCallResult { IsError = false, Content = lottieContent };
        }

        // meta is serialized now, so nothing added to meta after this line would reach the caller.
        var primaryContent = new List<TextContent>
        {
            TextContent.FromText(JsonSerializer.Serialize(meta))
        };
        primaryContent.AddRange(content);

        if (overviewTask is null && isOnline && assetType is ClipType.video or ClipType.image)
        {
            // A negative start is clamped to 0. Without an end, the window runs to the manifest
            // duration.
            double windowStart = Math.Max(0, requestedStart ?? 0);
            double windowEnd = requestedEnd ?? assetDuration;
            List<double> timestamps;
            if (assetType == ClipType.image || assetDuration <= 0)
            {
                // Images, and videos whose duration is unknown or zero, get a single still at 0 s.
                timestamps = [0];
            }
            else
            {
                // Clamping keeps the end within the start and the asset length. A requested end of
                // 50 on a 10 s video becomes 10.
                windowEnd = Math.Clamp(windowEnd, windowStart, assetDuration);
                double span = Math.Max(0, windowEnd - windowStart);
                // A zero-length window yields one still at windowStart rather than several
                // identical ones.
                int count = span == 0 ? 1 : maxFrames;
                // Stills sit at the midpoints of equal slices. For example, window 0–10 with 3
                // frames gives 1.667, 5 and 8.333.
                timestamps = Enumerable.Range(0, count)
                    .Select(i => windowStart + span * (i + 0.5) / count)
                    .ToList();
            }

            foreach (double ts in timestamps)
            {
                try
                {
                    byte[] png = FfmpegPngEncoder.ExtractAsync(resolved, ts, 640).GetAwaiter().GetResult();
                    primaryContent.Add(TextContent.FromText($"frame at {ts:F3}s:"));
                    primaryContent.Add(TextContent.FromPng(png));
                }
                catch (Exception ex)
                {
                    // A frame that fails to decode becomes a text line, and the remaining
                    // timestamps are still tried.
                    primaryContent.Add(TextContent.FromText($"frame at {ts:F3}s: not decodable ({ex.Message})"));
                }
            }
        }

        return new ToolCallResult { IsError = false, Content = primaryContent };
    }

    /// <summary>The source-seconds range an inspection covers: the mark range when given, else the clip's trimmed run.</summary>
    private static (double Start, double End) InspectTranscriptWindow(
        Clip? clip, double fps, double? startArg, double? endArg)
    {
        // Speed is floored at 0.0001 to keep the duration product positive for a zero or negative
        // speed.
        double speed = clip is null ? 1 : Math.Max(clip.Speed, 0.0001);
        double trimStart = clip is null ? 0 : clip.TrimStartFrame / fps;
        // Worked example with TrimStartFrame 60, DurationFrames 90, Speed 2 and 30 fps. Trim start
        // is 2 s, and the end is 2 + 90·2/30 = 8 s of source.
        double fallbackEnd = clip is null ? double.MaxValue : trimStart + clip.DurationFrames * speed / fps;
        // The mark range can only narrow the clip's run: start 1 becomes 2 and end 10 becomes 8.
        // With no clip and no marks the result is (0, MaxValue).
        return (Math.Max(startArg ?? 0, trimStart), Math.Min(endArg ?? double.MaxValue, fallbackEnd));
    }

    /// <summary>
    /// True when a mark range covers only part of the media, so transcription can target that span
    /// instead of the whole file. The caller has already normalised <c>start</c> against the
    /// caller-supplied start and the clip's trimmed run.
    /// </summary>
    private static bool WindowNarrowsMedia(double start, double end, double durationSeconds)
    {
        // The 0.01 s tolerance treats near-zero starts as the beginning of the file.
        if (start > 0.01) return true;
        // An unbounded end with a start at the beginning means the whole file, which is the
        // full-transcription path.
        if (end >= double.MaxValue) return false;
        // With an unknown duration any finite end counts as narrowing. Otherwise, end 8 on a 10 s
        // file is narrow, and end 9.995 is not.
        return durationSeconds <= 0 || end < durationSeconds - 0.01;
    }

    /// <summary>Segments, words and window clamp for transcription results in an <c>inspect_media</c> response.</summary>
    private static void AppendInspectTranscription(
        Dictionary<string, object?> meta, string path, bool online, ClipType type, bool? hasAudio,
        Clip? clip, double fps, bool wantWords, double? windowStartArg, double? windowEndArg,
        TranscriptionResult? transcript, string transcriptSource, string? transcriptError,
        AudioSpan? transcribedSpan)
    {
        // Offline assets get no transcription key at all. Their offline state is already in meta.
        if (!online)
            return;

        // Subtitle cues are read straight from the file and are not affected by clip, window or
        // word settings.
        if (type == ClipType.subtitle)
        {
            try
            {
                CaptionParseResult file = SubtitleFile.Read(path);
                // Each cue is packed as [text, start, end], capped at InspectSegmentLimit.
                List<object?[]> cues = file.Entries.Take(InspectSegmentLimit)
                    .Select(e => new object?[] { e.Text, Round3(e.StartSeconds), Round3(e.EndSeconds) })
                    .ToList();
                var captions = new Dictionary<string, object?>
                {
                    ["timing"] = "source seconds",
                    ["source"] = "subtitle file",
                    ["cues"] = cues
                };
                // When the cap truncates, nextStartSeconds gives the start of the first omitted
                // cue.
                if (file.Entries.Count > cues.Count)
                    captions["nextStartSeconds"] = Round3(file.Entries[cues.Count].StartSeconds);
                meta["transcription"] = captions;
            }
            catch (Exception ex)
            {
                meta["transcription"] = new Dictionary<string, object?> { ["error"] = ex.Message };
            }

            return;
        }

        // Images and Lottie assets get no transcription key.
        if (type is not (ClipType.audio or ClipType.video))
            return;
        if (hasAudio == false)
        {
            meta["transcription"] = new Dictionary<string, object?> { ["error"] = "media has no audio stream" };
            return;
        }
        // Error checks come before the null check, so an absent transcript without an error simply
        // adds nothing.
        if (transcriptError is not null)
        {
            meta["transcription"] = new Dictionary<string, object?> { ["error"] = transcriptError };
            return;
        }
        if (transcript is null)
            return;

        // Must match the speed floor in InspectTranscriptWindow so segment mapping agrees with the
        // window.
        double speed = clip is null ? 1 : Math.Max(clip.Speed, 0.0001);
        (double windowStart, double windowEnd) =
            InspectTranscriptWindow(clip, fps, windowStartArg, windowEndArg);

        // Keeps segments that overlap the window, even partly, and drops those whose text is empty
        // once special tokens are stripped.
        List<TranscriptionSegment> useful = transcript.Segments
            .Where(seg => seg.End > windowStart && seg.Start < windowEnd)
            .Where(seg => TranscriptionSpecials.StripSpecialTokens(seg.Text).Length > 0)
            .ToList();
        // With a clip, times become project frames: (source frame − TrimStartFrame) / speed +
        // StartFrame. For example, source frame 90 with trim 60, speed 2 and start 300 gives 315.
        List<object?[]> segmentArrays = useful.Take(InspectSegmentLimit)
            .Select(seg => new object?[]
            {
                seg.Text,
                Round3(clip is null ? seg.Start
                    : (CaptionImporter.FrameFromSeconds(seg.Start, fps) - clip.TrimStartFrame) / speed + clip.StartFrame),
                Round3(clip is null ? seg.End
                    : (CaptionImporter.FrameFromSeconds(seg.End, fps) - clip.TrimStartFrame) / speed + clip.StartFrame)
            })
            .ToList();
        var transcription = new Dictionary<string, object?>
        {
            ["timing"] = clip is not null ? "project frames" : "source seconds",
            ["source"] = transcriptSource,
            ["segments"] = segmentArrays
        };
        // nextStartSeconds stays in source seconds even when segment timing is in project frames.
        if (useful.Count > segmentArrays.Count)
            transcription["nextStartSeconds"] = Round3(useful[segmentArrays.Count].Start);
        if (transcribedSpan is not null)
        {
            AudioSpan span = transcribedSpan;
            // Reports the extracted span in the same timing unit as the segments.
            transcription["transcribedSpan"] = new object?[]
            {
                Round3(clip is null ? span.StartSeconds
                    : (CaptionImporter.FrameFromSeconds(span.StartSeconds, fps) - clip.TrimStartFrame) / speed + clip.StartFrame),
                Round3(clip is null ? span.StartSeconds + span.DurationSeconds
                    : (CaptionImporter.FrameFromSeconds(span.StartSeconds + span.DurationSeconds, fps) -
                        clip.TrimStartFrame) / speed + clip.StartFrame)
            };
        }
        if (wantWords)
        {
            // Words with a null Start or End fail the lifted comparisons and are filtered out
            // before the .Value reads. Special-token words are dropped, and the list is capped at
            // TranscriptWordLimit.
            var words = transcript.Words
                .Where(w => w.End > windowStart && w.Start < windowEnd)
                .Where(w => !TranscriptionSpecials.IsSpecialToken(w.Text))
                .Take(TranscriptWordLimit)
                .Select(w => new object?[]
                {
                    w.Text,
                    Round3(clip is null ? w.Start!.Value
                        : (CaptionImporter.FrameFromSeconds(w.Start!.Value, fps) - clip.TrimStartFrame) / speed + clip.StartFrame),
                    Round3(clip is null ? w.End!.Value
                        : (CaptionImporter.FrameFromSeconds(w.End!.Value, fps) - clip.TrimStartFrame) / speed + clip.StartFrame)
                })
                .ToList();
            transcription["words"] = words;
        }
        meta["transcription"] = transcription;
    }

    /// <summary>
    /// One-call import — file path, folder, URL (downloaded off the dispatch context unless it can
    /// be queued), bytes or matte (serialized). Fully synchronous, so it runs wholly off the
    /// dispatch lock; it takes one through <see cref="ProjectHub.RunSerialized"/> itself where it mutates.
    /// </summary>
    private static object ImportMedia(JsonObject args)
    {
        // The session is read outside the serialized context. The helpers called below take that
        // context themselves when they mutate it.
        ProjectSession session = GetSession();
        // Set only when a URL is downloaded synchronously. The finally deletes it on every exit.
        string? downloadedMediaPath = null;
        try
        {
            string? path = args["path"]?.GetValue<string>();
            string? folderId = args["folderId"]?.GetValue<string>();
            string? folderPath = args["folder"]?.GetValue<string>();
            string? targetName = args["targetName"]?.GetValue<string>() ?? args["name"]?.GetValue<string>();

        // The source object and the legacy path argument are mutually exclusive.
        if (args["source"] is JsonObject source)
        {
            if (!string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("set either legacy path or source, not both");

            // A JSON null value arrives as a null node, so "url": null counts as unset here.
            int selectedSourceCount = new JsonNode?[]
            {
                source["path"],
                source["url"],
                source["bytes"],
                source["matte"]
            }.Count(value => value is not null);
            if (selectedSourceCount != 1)
                throw new InvalidOperationException(
                    $"source must set exactly one of path, url, bytes, or matte (got {selectedSourceCount})");

            // A non-path source leaves path null and falls through to the URL, bytes or matte
            // handling.
            path = source["path"]?.GetValue<string>();
            if (path is null && source["url"]?.GetValue<string>() is string url)
            {
                string? mimeType = source["mimeType"]?.GetValue<string>();
                // The target folder is fixed before queueing, so a queued and a downloaded import
                // land in the same folder.
                string defaultFolderId = FolderBlobFolderId(folderId, folderPath);
                // A queued import returns immediately. Nothing has been downloaded, so the finally
                // has nothing to delete.
                if (TryQueueUrlImport(session, url, mimeType, targetName, defaultFolderId) is object queued)
                    return queued;

                downloadedMediaPath = DownloadImportSource(url, mimeType);
                path = downloadedMediaPath;
                // folderPath is cleared because folderId already holds the resolved folder.
                // Resolving it again below would be based on stale input.
                folderId = defaultFolderId;
                folderPath = null;
            }

            // Byte and matte imports change the session, so they run on the serialized context.
            if (path is null && ImportSourceMedia(session, source, targetName, folderPath, folderId) is { } blob)
                return ReadyImportResponse(blob);

            if (path is null)
                throw new InvalidOperationException(
                    "source must set exactly one supported path, url, bytes, or matte value.");
        }

        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("path (or source.path / source.url) is required");

            string resolved = ProjectHub.ResolvePath(path);
            // The decision depends on whether the file is a downloaded temporary, which is deleted
            // after this call.
            bool referenceInPlace = ShouldReferenceInPlace(args["source"] as JsonObject, downloadedMediaPath);

        // Directories are imported recursively with their structure mirrored. A downloaded file
        // never takes this branch.
        if (downloadedMediaPath is null && Directory.Exists(resolved))
        {
            DirectoryImportOutcome bulk = ImportMediaDirectoryCore(
                session, resolved, folderId, referenceInPlace, CancellationToken.None, folderPath);
            return new Dictionary<string, object?>
            {
                ["status"] = "ready",
                ["imported"] = bulk.AssetCount,
                ["folders"] = bulk.FolderCount,
                ["mediaRefs"] = bulk.MediaRefs,
                ["note"] = $"Imported from '{Path.GetFileName(Path.TrimEndingDirectorySeparator(resolved))}', " +
                           "mirroring its structure. See get_media."
            };
        }

            // Resolves the folder argument into one folder id for the single-file paths below.
            folderId = FolderBlobFolderId(folderId, folderPath);

        // Copy queuing applies only to local files being copied in. Referenced-in-place files and
        // downloads import synchronously.
        if (!referenceInPlace && downloadedMediaPath is null &&
            TryQueueCopyImport(session, resolved, targetName, folderId) is object copyQueued)
        {
            return copyQueued;
        }

        // Runs before the finally, so any use of a downloaded file finishes before that file is
        // deleted.
        return ReadyImportResponse(ImportMediaFileEntry(
            session, resolved, targetName, folderId, referenceInPlace));
        }
        finally
        {
            // Runs on success, early return and exception alike.
            DeleteDownloadedImportSource(downloadedMediaPath);
        }
    }
}
