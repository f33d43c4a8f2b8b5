/*
 * Holds the static state the MCP tool dispatcher shares across calls: tool-name sets, locks,
 * caches, an HTTP client and per-flow id tracking. It also implements the handlers for export
 * presets, project templates, feedback, skill reading and Google generation. Each handler takes
 * the tool's JsonObject arguments, validates and parses them, calls a shared store or library, and
 * returns an anonymous object or dictionary as the result. SaveExportPreset builds its preset
 * through the parsing helpers ParseVideoCodec, ParseExportResolution, ParseExportQualityOptions
 * and ReadExportAudio. All arguments are parsed and validated before anything reaches PresetStore.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dalrenor.Core.Agent.Skills;
using Dalrenor.Core.IO;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media;
using Dalrenor.Media.Export;
using Dalrenor.Generation;

namespace Dalrenor.Mcp;

/// <summary>
/// Direct MCP tool dispatch.
/// </summary>
public static partial class ToolExecutor
{
    private static readonly object _sessionLock = new();
    private static readonly object _genLock = new();
    private static readonly object _visualSearchLock = new();
    private static readonly ExportJobQueue _exportQueue = new();
    /// <summary>
    /// A plain Dictionary, unlike the ConcurrentDictionary fields further down, so concurrent reads
    /// and writes need outside locking.
    /// </summary>
    private static readonly Dictionary<string, CancellationTokenSource> _generationCancellations = new(StringComparer.Ordinal);

    /// <summary>
    /// Ordinal comparison makes tool lookups case-sensitive, so "Undo" does not match "undo".
    /// </summary>
    public static readonly IReadOnlySet<string> ImplementedTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "get_projects",
        "open_project",
        "new_project",
        "close_project",
        "manage_project",
        "get_timeline",
        "create_timeline",
        "set_active_timeline",
        "set_project_settings",
        "set_timeline_marks",
        "export_project",
        "export_frame",
        "manage_exports",
        "inspect_timeline",
        "get_media",
        "inspect_media",
        "import_media",
        "relink_media",
        "search_media",
        "manage_tracks",
        "add_clips",
        "insert_clips",
        "move_clips",
        "split_av_trim",
        "remove_clips",
        "split_clips",
        "restore_linked_audio",
        "link_clips",
        "unlink_clips",
        "trim_clips",
        "ripple_delete_ranges",
        "set_clip_properties",
        "copy_clip_attributes",
        "undo",
        "redo",
        "add_marker",
        "list_markers",
        "update_marker",
        "remove_marker",
        "apply_color",
        "apply_effect",
        "list_effects",
        "set_keyframes",
        "add_transition",
        "list_transitions",
        "update_transition",
        "remove_transition",
        "add_texts",
        "update_text",
        "list_fonts",
        "get_transcript",
        "remove_words",
        "add_captions",
        "apply_layout",
        "inspect_color",
        "detect_beats",
        "detect_shot_cuts",
        "detect_audio_moments",
        "find_similar_frames",
        "remove_silence",
        "sync_clips",
        "list_models",
        "get_credit_balance",
        "generate_video",
        "generate_image",
        "generate_audio",
        "upscale_media",
        "generate_google",
        "quote_image",
        "edit_image",
        "quote_media",
        "resume_generation",
        "cancel_generation",
        "validate_timeline",
        "suggest_crop",
        "inspect_audio",
        "denoise_audio",
        "duck_audio",
        "organize_media",
        "apply_style",
        "save_text_style",
        "list_text_styles",
        "remove_text_style",
        "save_export_preset",
        "list_export_presets",
        "remove_export_preset",
        "save_project_template",
        "list_project_templates",
        "remove_project_template",
        "send_feedback",
        "read_skill",
        "manage_multicam",
        "change_cam",
        "get_multicam",
    };

    /// <summary>
    /// Every name in this set also appears in ImplementedTools.
    /// </summary>
    private static readonly HashSet<string> OffDispatcherTools = new(StringComparer.Ordinal)
    {
        "import_media",
        "relink_media",
        "search_media",
        "remove_silence",
        "inspect_media",
        "detect_beats",
        "detect_shot_cuts",
        "detect_audio_moments",
        "find_similar_frames",
        "export_project",
        "export_frame",
        "inspect_timeline",
        "inspect_color",
        "inspect_audio",
        "get_transcript",
        "list_models",
        "quote_image",
        "quote_media",
    };

    /// <summary>
    /// AsyncLocal gives each async call flow its own set, so a set assigned in one tool call is not
    /// seen by concurrent calls. The value is null until a flow assigns one.
    /// </summary>
    private static readonly AsyncLocal<HashSet<string>> AlsoKnownIds = new();
    /// <summary>
    /// A single HttpClient shared for the whole process, created with a five-minute timeout passed
    /// to the downloader's factory.
    /// </summary>
    private static readonly HttpClient ImportHttpClient = RemoteMediaDownloader.CreateHttpClient(TimeSpan.FromMinutes(5));
    /// <summary>
    /// Case-insensitive comparison treats destinations that differ only in letter case as the same
    /// entry.
    /// </summary>
    private static readonly HashSet<string> InFlightDestinations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Built once by testing every UTF-16 code unit, giving an array meant for string.Trim. For
    /// example, trimming "-hello," yields "hello" because dashes and commas are punctuation. "$5"
    /// keeps its "$", because currency signs are symbols, not punctuation.
    /// </summary>
    private static readonly char[] TrimmableWordChars = Enumerable.Range(0, 65536)
        .Select(c => (char)c)
        .Where(c => char.IsWhiteSpace(c) || char.IsPunctuation(c))
        .ToArray();

    private static readonly TimeSpan DefaultModelLookupTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The ConcurrentDictionary fields here can be used from several threads without outside locks.
    /// </summary>
    private static readonly ConcurrentDictionary<string, OfflineExportReceipt> _offlineExports = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, TaskCompletionSource> _hostedSettled = new();
    /// <summary>
    /// Used as a concurrent set: only the keys matter and the byte value carries nothing.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _hostedDone = new();
    private static readonly Dictionary<string, ImageQuoteEntry> _imageQuotes = new(StringComparer.Ordinal);
    private static readonly object _imageQuoteLock = new();
    private static readonly object _imageCatalogLock = new();

    /// <summary>
    /// A mutable static, so a change applies to every later call in the process, not just the
    /// current one.
    /// </summary>
    public static long QueuedCopyThresholdBytes { get; set; } = DefaultQueuedCopyThresholdBytes;

    private static readonly HashSet<string> _runningImports = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, SettledImport> _settledImports = new(StringComparer.Ordinal);

    private static readonly HashSet<string> VideoOperations = new(StringComparer.Ordinal)
    {
        "text_to_video",
        "image_to_video",
        "reference_to_video",
        "video_edit",
        "motion_control",
        "lip_sync",
    };

    private static readonly HashSet<string> AudioOperations = new(StringComparer.Ordinal)
    {
        "text_to_music",
        "video_to_music",
        "text_to_sfx",
        "video_to_sfx",
        "text_to_speech",
        "dubbing",
        "audio_isolation",
        "text_to_audio",
    };

    private static readonly HashSet<string> UpscaleOperations = new(StringComparer.Ordinal)
    {
        "upscale_video",
        "upscale_image",
    };

    private static readonly HashSet<string> MediaRoles = new(StringComparer.Ordinal)
    {
        "first_frame",
        "last_frame",
        "reference_image",
        "source_video",
        "source_audio",
    };

    private static readonly Dictionary<string, MediaQuoteEntry> _mediaQuotes = new(StringComparer.Ordinal);
    private static readonly object _mediaQuoteLock = new();
    private static readonly object _mediaCatalogLock = new();
    private static readonly Dictionary<string, CachedMediaUpload> _mediaUploads = new(StringComparer.Ordinal);

    /// <summary>
    /// Argument names are matched ordinally, so the camelCase spelling must match exactly.
    /// </summary>
    private static readonly HashSet<string> MediaLegacyArgs = new(StringComparer.Ordinal)
    {
        "duration",
        "aspectRatio",
        "resolution",
        "quality",
        "voice",
        "lyrics",
        "styleInstructions",
        "instrumental",
        "startFrameMediaRef",
        "endFrameMediaRef",
        "sourceVideoMediaRef",
        "referenceImageMediaRefs",
        "referenceVideoMediaRefs",
        "referenceAudioMediaRefs",
        "videoSourceMediaRef",
        "mediaRef",
    };

    /// <summary>
    /// Reads quality, ProRes profile and bitrate for export tools, rejecting options that conflict
    /// with the chosen codec. Every error message is prefixed with toolName. A non-blank quality
    /// string always wins. maxRenderQuality is only consulted when quality is absent or blank,
    /// where true gives Maximum and anything else Standard.
    /// </summary>
    internal static (ExportQuality quality, ProResProfile proresProfile, double? bitrateMbps, string? deprecationNote)
        ParseExportQualityOptions(JsonObject args, VideoCodec codec, string toolName)
    {
        var qualityRaw = args["quality"]?.GetValue<string>();
        var maxRenderAlias = args["maxRenderQuality"]?.GetValue<bool>() ?? false;
        var maxBitDepthDeprecated = args["maxBitDepth"]?.GetValue<bool>() ?? false;

        var quality = !string.IsNullOrWhiteSpace(qualityRaw)
            ? ExportQualityParsing.Parse(qualityRaw!, ExportQuality.Standard)
            : (maxRenderAlias ? ExportQuality.Maximum : ExportQuality.Standard);

        var proresProfileRaw = args["proresProfile"]?.GetValue<string>();
        // Only a non-blank profile is rejected for non-ProRes codecs. An empty string passes on to
        // ProResProfileParsing.Parse.
        if (!string.IsNullOrWhiteSpace(proresProfileRaw) && codec != VideoCodec.ProRes)
            throw new InvalidOperationException($"{toolName}: proresProfile applies only when codec is ProRes.");

        var proresProfile = ProResProfileParsing.Parse(proresProfileRaw);

        double? bitrateMbps = null;
        var bitrateNode = args["bitrateMbps"];
        if (bitrateNode != null)
        {
            // The numeric check runs before the ProRes check, so a non-number bitrate reports the
            // number error even for ProRes.
            var parsed = Num(bitrateNode);
            if (!parsed.HasValue)
                throw new InvalidOperationException($"{toolName}: bitrateMbps must be a number.");
            bitrateMbps = parsed.Value;
            if (codec == VideoCodec.ProRes)
                throw new InvalidOperationException($"{toolName}: bitrateMbps does not apply to ProRes; choose proresProfile instead.");
            // Range validation is left to ExportPreset and runs only once the codec check has
            // passed.
            ExportPreset.ValidateBitrateMbps(bitrateMbps);
        }

        // The maxBitDepth flag changes neither codec nor quality here. It only produces a warning,
        // and only when the codec is not already HevcHdr.
        var deprecationNote = maxBitDepthDeprecated && codec != VideoCodec.HevcHdr
            ? "maxBitDepth is deprecated and no longer switches the codec; pass codec 'HEVC 10-bit HDR' explicitly for 10-bit HDR."
            : null;

        return (quality, proresProfile, bitrateMbps, deprecationNote);
    }

    /// <summary>
    /// A missing key and an explicit JSON null both give a default ExportAudioSettings. Any other
    /// non-object value throws ArgumentException rather than the InvalidOperationException used
    /// elsewhere.
    /// </summary>
    private static ExportAudioSettings ReadExportAudio(JsonObject args)
    {
        if (args["audio"] == null)
            return new ExportAudioSettings();
        if (args["audio"] is not JsonObject obj)
            throw new ArgumentException("audio must be an object.");

        // Missing fields inside the object fall back to aac, 256 kbps, 48000 Hz, 2 channels,
        // limiter on and no loudness target. targetLufs is deserialized as a plain JSON number.
        var settings = new ExportAudioSettings
        {
            Codec = obj["codec"]?.GetValue<string>() ?? "aac",
            BitrateKbps = obj["bitrateKbps"]?.GetValue<int>() ?? 256,
            SampleRate = obj["sampleRate"]?.GetValue<int>() ?? 48000,
            Channels = obj["channels"]?.GetValue<int>() ?? 2,
            Limiter = obj["limiter"]?.GetValue<bool>() ?? true,
            TargetLufs = obj["targetLufs"] == null
                ? null
                : JsonSerializer.Deserialize<double>(obj["targetLufs"]!),
        };
        // Validation runs after every field is filled, so the checks can look at combinations of
        // fields.
        settings.Validate();
        return settings;
    }

    /// <summary>
    /// Order matters here: the codec is parsed first because the quality checks depend on it.
    /// ReadExportAudio runs while the call's arguments are evaluated, so invalid audio also throws
    /// before PresetStore saves anything.
    /// </summary>
    private static object SaveExportPreset(JsonObject args)
    {
        var name = args["name"]?.GetValue<string>() ?? throw new InvalidOperationException("save_export_preset: name is required");
        var codec = ParseVideoCodec(args["codec"]?.GetValue<string>());
        var resolution = ParseExportResolution(args["resolution"]?.GetValue<string>());
        var (customW, customH) = ParseCustomExportDimensions(args, "save_export_preset");
        var (quality, proresProfile, bitrateMbps, deprecationNote) = ParseExportQualityOptions(args, codec, "save_export_preset");

        // The audio settings travel separately through ReadExportAudio.
        var preset = PresetStore.Shared.SaveExportPreset(
            name,
            codec,
            resolution,
            bitrateMbps: bitrateMbps,
            customWidth: customW,
            customHeight: customH,
            audio: ReadExportAudio(args),
            quality: quality,
            proresProfile: proresProfile);
        // The response echoes values read back from the stored preset, not the raw arguments.
        var result = new Dictionary<string, object?>
        {
            ["status"] = "success",
            ["id"] = preset.Id,
            ["name"] = preset.Name,
            ["quality"] = ExportQualityParsing.ToWireValue(preset.Quality),
        };
        if (preset.Codec == VideoCodec.ProRes)
            result["proresProfile"] = ProResProfileParsing.ToWireValue(preset.ProResProfile);
        if (preset.BitrateMbps is { } effectiveMbps)
            result["bitrateMbps"] = effectiveMbps;
        // Custom dimensions are reported only when the stored preset has both width and height.
        if (preset.CustomWidth is { } cw && preset.CustomHeight is { } ch)
        {
            result["customWidth"] = cw;
            result["customHeight"] = ch;
        }
        // warnings appears only when a deprecation note was produced, as a one-element array.
        if (deprecationNote != null) result["warnings"] = new[] { deprecationNote };
        return result;
    }

    private static object RemoveExportPreset(JsonObject args)
    {
        var presetId = args["presetId"]?.GetValue<string>() ?? throw new InvalidOperationException("remove_export_preset: presetId is required");
        // A false return from the store means no preset had that id, and it becomes an error
        // instead of a silent success.
        if (!PresetStore.Shared.RemoveExportPreset(presetId))
            throw new InvalidOperationException($"Export preset not found: {presetId}");

        return new { status = "success", presetId };
    }

    /// <summary>
    /// Takes no arguments and lists every template the shared store returns.
    /// </summary>
    private static object ListProjectTemplates(JsonObject args)
    {
        var list = ProjectTemplateStore.Shared.List()
            .Select(t => new { name = t.Name, path = t.Path, modifiedUtc = t.ModifiedUtc })
            .ToList();
        return new { templates = list };
    }

    private static object SaveProjectTemplate(JsonObject args)
    {
        var session = GetSession();
        var name = args["name"]?.GetValue<string>() ?? throw new InvalidOperationException("save_project_template: name is required");
        // The template is saved from objects rebuilt out of the encoded project and manifest, not
        // from the live session instances.
        var pf = ProjectFile.Decode(session.ProjectFile.Encode());
        var manifest = MediaManifest.Decode(session.Manifest.Encode());
        var info = ProjectTemplateStore.Shared.Save(name, pf, manifest);
        return new { status = "success", name = info.Name, path = info.Path };
    }

    private static object RemoveProjectTemplate(JsonObject args)
    {
        var name = args["name"]?.GetValue<string>() ?? throw new InvalidOperationException("remove_project_template: name is required");
        if (!ProjectTemplateStore.Shared.Remove(name))
            throw new InvalidOperationException($"Project template not found: {name}");

        return new { status = "success", name };
    }
    private static object GenerateGoogle(JsonObject args)
    {
        // Lowercasing the type accepts "Image" or "VIDEO". The same args object then goes
        // unchanged to the image or video handler.
        var type = args["type"]?.GetValue<string>()?.ToLowerInvariant() ?? throw new InvalidOperationException("generate_google: type is required");
        return type switch
        {
            "image" => GenerateImage(args),
            "video" => GenerateVideo(args),
            _ => throw new InvalidOperationException("generate_google: type must be image or video")
        };
    }

    /// <summary>
    /// Stores feedback as an indented JSON file in the user profile. Neither category nor severity
    /// is checked against any list of values.
    /// </summary>
    private static object SendFeedback(JsonObject args)
    {
        var category = args["category"]?.GetValue<string>() ?? throw new InvalidOperationException("send_feedback: category is required");
        var summary = args["summary"]?.GetValue<string>() ?? throw new InvalidOperationException("send_feedback: summary is required");
        var details = args["details"]?.GetValue<string>() ?? "";
        var severity = args["severity"]?.GetValue<string>() ?? "medium";

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dalrenor", "feedback");
        Directory.CreateDirectory(dir);
        // The GUID in "N" form follows the second-resolution UTC stamp, so two submissions in the
        // same second still get distinct file names.
        var file = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.json");
        var json = JsonSerializer.Serialize(new
        {
            category,
            summary,
            details,
            severity,
            submittedUtc = DateTimeOffset.UtcNow,
            source = "dalrenor-windows"
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(file, json);

        return new
        {
            status = "success",
            path = file,
            message = "Feedback stored locally under ~/.dalrenor/feedback (no remote submit on Windows yet)."
        };
    }

    /// <summary>
    /// Returns a skill's document body for the agent.
    /// </summary>
    private static object ReadSkill(JsonObject args)
    {
        var id = args["id"]?.GetValue<string>()
            ?? throw new InvalidOperationException("read_skill: id is required");
        // The name check runs before the library lookup, so a bad id fails even in a host without
        // skills.
        SkillPaths.RequireName(id);
        var library = SkillLibrary.Current
            ?? throw new InvalidOperationException("read_skill: skills are not available in this host.");
        var read = library.ReadForAgent(id);
        return new
        {
            status = "success",
            name = read.Name,
            source = read.Source == SkillSource.BuiltIn ? "built-in" : "user",
            note = SkillReadNote,
            content = read.Document.Body
        };
    }

    /// <summary>
    /// Searches only the active timeline, track by track in order, and returns the first clip with
    /// a matching id. It returns null when no clip matches.
    /// </summary>
    private static Clip? FindClip(ProjectSession session, string clipId)
    {
        foreach (var t in session.ActiveTimeline.Tracks)
        {
            var c = t.Clips.FirstOrDefault(x => x.Id == clipId);
            if (c != null) return c;
        }
        return null;
    }

    /// <summary>
    /// Picks the clip whose text style is sampled. Only clipIds[0] is used. If ids are given but
    /// that clip is missing, it throws instead of falling back to captionGroupId. A caption group
    /// with no clips ends in the same error as passing neither.
    /// </summary>
    private static Clip ResolveStyleSourceClip(ProjectSession session, IReadOnlyList<string> clipIds, string captionGroupId)
    {
        if (clipIds.Count > 0)
            return FindClip(session, clipIds[0]) ?? throw new InvalidOperationException($"Clip not found: {clipIds[0]}");
        if (!string.IsNullOrWhiteSpace(captionGroupId))
        {
            var fromGroup = session.ActiveTimeline.Tracks
                .SelectMany(t => t.Clips)
                .FirstOrDefault(x => x.CaptionGroupId == captionGroupId);
            if (fromGroup != null) return fromGroup;
        }
        throw new InvalidOperationException("Provide clipIds or captionGroupId to sample style from.");
    }

    /// <summary>
    /// Returns null both when the clip has no style and when the stored JSON fails to deserialize
    /// for any reason, so callers cannot tell the two apart.
    /// </summary>
    private static TextStyle? ReadClipTextStyle(Clip clip)
    {
        if (clip.TextStyle is not { } el) return null;
        try { return JsonSerializer.Deserialize<TextStyle>(el.GetRawText(), JsonOptions.ForProject); }
        catch { return null; }
    }

    /// <summary>
    /// Matches are exact and case-sensitive. Null or empty gives H264, "HEVC" gives H265, but
    /// "hevc" throws as an unknown codec.
    /// </summary>
    private static VideoCodec ParseVideoCodec(string? raw) => raw switch
    {
        null or "H.264" or "h264" or "H264" or "" => VideoCodec.H264,
        "H.265" or "h265" or "H265" or "HEVC" => VideoCodec.H265,
        "ProRes" or "prores" => VideoCodec.ProRes,
        "HEVC 10-bit HDR" or "HEVC HDR" or "HDR" or "hdr" => VideoCodec.HevcHdr,
        _ => throw new InvalidOperationException($"Unknown codec: {raw}"),
    };

    /// <summary>
    /// Null, empty or "match" means keep the timeline's size. Aliases are exact, so "4K" maps to
    /// R4k while "4k" throws.
    /// </summary>
    private static ExportResolution ParseExportResolution(string? raw) => raw switch
    {
        null or "Match Timeline" or "match" or "" => ExportResolution.MatchTimeline,
        "720p" => ExportResolution.R720p,
        "1080p" => ExportResolution.R1080p,
        "1440p" or "2K" => ExportResolution.R1440p,
        "2160p" or "4K" => ExportResolution.R4k,
        _ => throw new InvalidOperationException($"Unknown resolution: {raw}"),
    };

    /// <summary>
    /// Answers requests without any network access. One specific host gets 200 with a fixed UTF-8
    /// text body, and every other request gets 404.
    /// </summary>
    private class FakeHttpMessageHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Awaiting an already completed task lets the method be async while it still finishes
            // synchronously.
            await Task.CompletedTask;
            if (request.RequestUri != null && request.RequestUri.Host == "fake-cdn.example")
            {
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(Encoding.UTF8.GetBytes("dummy media data"))
                };
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }
    }

    private sealed partial record LayoutEntry(LayoutSlot Slot, string MediaRef, List<string> ClipIds, (double, double) Anchor);
}
