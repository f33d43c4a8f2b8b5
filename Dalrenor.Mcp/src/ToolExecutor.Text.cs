/*
 * Implements the text-related MCP tool handlers: adding text clips, patching existing ones, and
 * creating captions either from transcription or from an imported subtitle asset. It also checks
 * arguments against a tool's input schema. Each mutating handler first parses and validates every
 * JSON argument, throwing InvalidOperationException with a path-prefixed message. It then takes a
 * timeline snapshot, runs one command from TextClipCommands, CaptionGenerator or CaptionImporter,
 * and passes the snapshot and the affected clip ids to GetMutationResult. The style, transform and
 * animation parsers are shared by the add, update and caption paths, so a change to one alters
 * every tool that uses it. WaitForJob blocks the caller on the export queue's JobChanged event
 * until a given job reaches a finished state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Media.Export;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    // MARK: - Core

    private static void WaitForJob(ExportJob job)
    {
        // Blocks the calling thread until the given job reports a finished state through the
        // export queue's change event, and returns at once if it has already finished.
        using var settled = new ManualResetEventSlim(false);
        void OnChanged(ExportJob changed)
        {
            // The queue raises events for every job, so events for other job instances are ignored
            // by reference identity.
            if (!ReferenceEquals(changed, job)) return;
            if (changed.State.IsFinished()) settled.Set();
        }
        // The handler is subscribed before the state check on the next lines. If the job finishes
        // between the check and the wait, the event still sets the signal, so the wakeup cannot be
        // lost.
        _exportQueue.JobChanged += OnChanged;
        try
        {
            if (job.State.IsFinished()) return;
            // The wait has no timeout; it returns only once the handler has seen a finished state
            // for this job.
            settled.Wait();
        }
        finally { _exportQueue.JobChanged -= OnChanged; }
    }

    /// <summary>
    /// Handles add_texts. Every entry is parsed and validated before the timeline is touched, so a
    /// bad entries[3] aborts the call with nothing added.
    /// </summary>
    private static object? AddTextsTool(JsonObject args)
    {
        var session = GetSession();
        var entries = args["entries"] as JsonArray;
        if (entries == null || entries.Count == 0)
            throw new InvalidOperationException("Missing or empty 'entries' array");
        var timeline = session.ActiveTimeline;
        // Specs are collected in the order the entries were given and handed to AddTexts as one
        // batch.
        var specs = new List<TextClipSpec>(entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i] as JsonObject ?? throw new InvalidOperationException($"entries[{i}] must be an object");
            int start = (entry["startFrame"] ?? throw new InvalidOperationException($"entries[{i}]: startFrame is required")).GetValue<int>();
            int end = (entry["endFrame"] ?? throw new InvalidOperationException($"entries[{i}]: endFrame is required")).GetValue<int>();
            var content = entry["content"]?.GetValue<string>() ?? throw new InvalidOperationException($"entries[{i}]: content is required");
            // Each entry starts from a default TextStyle, and only the style keys present on that
            // entry are applied over it.
            var style = new TextStyle();
            ParseTextStylePatch(entry, $"entries[{i}]").ApplyTo(style);
            // The transform is parsed after the style because auto-fit sizing measures this
            // entry's content with its final style.
            var transform = ParseAddTextTransform(entry["transform"], content, style, timeline, $"entries[{i}]");
            // On add, the highlight-only part of the tuple is discarded. A highlightColor without
            // an animation preset therefore has no effect, and "off" yields a null animation.
            var (hasAnimation, animation, _) = ParseTextAnimationSpec(entry, $"entries[{i}]");
            specs.Add(new TextClipSpec(entry["trackIndex"]?.GetValue<int>(), start, end, content, style, transform, hasAnimation ? animation : null));
        }

        // The snapshot is taken after all parsing and immediately before the command, so it
        // reflects the timeline as it was before the mutation.
        var snapshot = TakeTimelineSnapshot(timeline);
        var result = TextClipCommands.AddTexts(session, specs, out var createdIds);
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "add_texts failed");
        return GetMutationResult(session, snapshot, createdIds);
    }

    /// <summary>
    /// Builds a partial update from one JSON object. It is used both for the top-level update_text
    /// arguments and for each entries[i] object, with path naming the source in error messages.
    /// </summary>
    private static TextPatch ParseTextPatch(JsonObject obj, string path)
    {
        // Key presence is recorded separately from the parsed value, so HasContent is true
        // whenever the content key appears, whatever OptionalString returns for it.
        bool hasContent = obj.ContainsKey("content");
        string? content = OptionalString(obj, "content", path + ".content");
        var patch = new TextPatch { HasContent = hasContent, Content = content, Style = ParseTextStylePatch(obj, path) };

        if (obj.TryGetPropertyValue("transform", out var transformNode))
        {
            if (transformNode is not JsonObject tObj) throw new InvalidOperationException(path + ".transform must be an object");
            // Only the four geometry keys are accepted inside transform; rotation or any other key
            // is rejected here.
            RejectUnknownKeys(tObj, path + ".transform", new[] { "centerX", "centerY", "width", "height" });
            patch.CenterX = OptionalDouble(tObj, "centerX", path + ".transform.centerX");
            patch.CenterY = OptionalDouble(tObj, "centerY", path + ".transform.centerY");
            patch.Width = OptionalDouble(tObj, "width", path + ".transform.width");
            patch.Height = OptionalDouble(tObj, "height", path + ".transform.height");
            // A transform object that supplies none of the four values is an error rather than a
            // no-op.
            if (!patch.HasTransform) throw new InvalidOperationException(path + ".transform needs at least one of centerX, centerY, width, height");
        }

        // HighlightOnly carries a highlightColor given without an animation, which lets an update
        // change just the highlight of an existing animation.
        var (setAnimation, animation, highlightOnly) = ParseTextAnimationSpec(obj, path);
        patch.SetAnimation = setAnimation;
        patch.Animation = animation;
        patch.HighlightOnly = highlightOnly;
        return patch;
    }

    /// <summary>
    /// Handles update_text in one of two exclusive modes. In the first, entries gives each clip its
    /// own patch. In the second, a single top-level patch is applied to the clips selected by
    /// clipIds and/or captionGroupId.
    /// </summary>
    private static object? UpdateTextTool(JsonObject args)
    {
        var session = GetSession();
        // The top-level patch is parsed before choosing a mode so that its HasAny can detect text
        // properties mixed in with entries.
        var parsedPatch = ParseTextPatch(args, "update_text");

        if (args.ContainsKey("entries"))
        {
            if (args.ContainsKey("clipIds") || args.ContainsKey("captionGroupId") || parsedPatch.HasAny)
                throw new InvalidOperationException("update_text: do not combine 'entries' with 'clipIds', 'captionGroupId', or top-level text properties.");
            if (args["entries"] is not JsonArray entries || entries.Count == 0)
                throw new InvalidOperationException("update_text: 'entries' must be a non-empty array");
            var updates = new List<TextUpdateEntry>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                var obj = entries[i] as JsonObject ?? throw new InvalidOperationException($"entries[{i}] must be an object");
                // A missing clipId becomes an empty string, which the whitespace check then
                // reports as required.
                string clipId = OptionalString(obj, "clipId", $"entries[{i}].clipId") ?? "";
                if (string.IsNullOrWhiteSpace(clipId)) throw new InvalidOperationException($"entries[{i}]: clipId is required");
                var patch = ParseTextPatch(obj, $"entries[{i}]");
                updates.Add(new TextUpdateEntry(clipId, patch));
            }
            var snapshot = TakeTimelineSnapshot(session.ActiveTimeline);
            // All per-clip patches go to the command in a single call rather than one call per
            // entry.
            var result = TextClipCommands.UpdateTextEntries(session, updates, out var updated, out _);
            if (!result.Ok) throw new InvalidOperationException(result.Error ?? "update_text failed");
            return GetMutationResult(session, snapshot, updated, extra: new Dictionary<string, object> { ["updatedCount"] = updated.Count });
        }
        else
        {
            // In this mode the target selection is passed through to UpdateText unchanged,
            // together with the shared patch.
            var clipIds = ParseStrictStringArray(args, "clipIds", "update_text.clipIds");
            string? captionGroupId = OptionalString(args, "captionGroupId", "update_text.captionGroupId");
            var snapshot = TakeTimelineSnapshot(session.ActiveTimeline);
            var result = TextClipCommands.UpdateText(session, clipIds, captionGroupId, parsedPatch, out var updated, out _);
            if (!result.Ok) throw new InvalidOperationException(result.Error ?? "update_text failed");
            return GetMutationResult(session, snapshot, updated);
        }
    }

    // MARK: - Parsing

    private static TextStylePatch ParseTextStylePatch(JsonObject args, string path)
    {
        TextAlignment? alignment = null;
        if (OptionalString(args, "alignment", path + ".alignment") is { } align)
        {
            // Alignment matching ignores case, so "Center" and "CENTER" both map to Center; any
            // other word throws.
            alignment = align.ToLowerInvariant() switch
            {
                "left" => TextAlignment.Left,
                "center" => TextAlignment.Center,
                "right" => TextAlignment.Right,
                _ => throw new InvalidOperationException(path + ".alignment must be left, center, or right")
            };
        }
        // Each field stays null when its key is absent, so the patch carries only the keys the
        // caller supplied.
        return new TextStylePatch
        {
            FontName = OptionalString(args, "fontName", path + ".fontName"),
            FontSize = OptionalDouble(args, "fontSize", path + ".fontSize"),
            IsBold = OptionalBool(args, "isBold", path + ".isBold"),
            IsItalic = OptionalBool(args, "isItalic", path + ".isItalic"),
            Color = Hex("color"),
            Alignment = alignment,
            BorderColor = Hex("borderColor"),
            BackgroundColor = Hex("backgroundColor")
        };

        // Local helper that returns null when the key is absent. A FormatException from
        // ParseHexColor is rethrown with the key's path prefixed, for example
        // "add_captions.borderColor: " followed by the parser message.
        TextStyle.RGBA? Hex(string key)
        {
            if (OptionalString(args, key, path + "." + key) is not { } hex) return null;
            try { return TextClipCommands.ParseHexColor(hex); }
            catch (FormatException ex) { throw new InvalidOperationException(path + "." + key + ": " + ex.Message); }
        }
    }

    /// Full transform for an added text clip: `{centerX, centerY}` (auto-fit)
    /// or all four of `{centerX, centerY, width, height}`. Partial width/height
    /// is rejected, never silently treated as auto-fit.
    private static Transform? ParseAddTextTransform(JsonNode? node, string content, TextStyle style, Timeline timeline, string path)
    {
        // A missing or non-object transform returns null, the same as an object holding none of
        // the four keys.
        if (node is not JsonObject obj) return null;
        double? centerX = Num(obj["centerX"]), centerY = Num(obj["centerY"]);
        double? width = Num(obj["width"]), height = Num(obj["height"]);
        if (centerX == null && centerY == null && width == null && height == null) return null;
        if (centerX == null || centerY == null)
            throw new InvalidOperationException(path + ": transform must be either {centerX, centerY} for auto-fit, or all four of {centerX, centerY, width, height}");
        if (width != null && height != null)
            return new Transform { CenterX = centerX.Value, CenterY = centerY.Value, Width = width.Value, Height = height.Value };
        if (width != null || height != null)
            throw new InvalidOperationException(path + ": transform must be either {centerX, centerY} for auto-fit, or all four of {centerX, centerY, width, height}");
        // The canvas dimensions are clamped to at least 1, so a timeline reporting width 0 is
        // fitted against 1. For example, {centerX, centerY} alone reaches this line, while
        // {centerX, centerY, width} throws just above.
        return TextClipCommands.FitTransform(content, style, Math.Max(1, timeline.Width), Math.Max(1, timeline.Height), centerX.Value, centerY.Value);
    }

    /// <summary>
    /// Returns a three-way result. With no animation key it returns (false, null, highlight), so
    /// only a highlight may be set. With "off" it returns (true, null, null), clearing the
    /// animation and ignoring any highlight. With a preset it returns (true, preset carrying the
    /// highlight, null).
    /// </summary>
    private static (bool HasAnimation, TextAnimation? Animation, TextStyle.RGBA? HighlightOnly) ParseTextAnimationSpec(JsonObject args, string path)
    {
        string? animationArg = OptionalString(args, "animation", path + ".animation");
        TextStyle.RGBA? highlight = null;
        if (OptionalString(args, "highlightColor", path + ".highlightColor") is { } hColor)
        {
            // highlightColor is parsed before the animation is inspected, so an invalid colour is
            // an error even when animation is "off".
            try { highlight = TextClipCommands.ParseHexColor(hColor); }
            catch (FormatException ex) { throw new InvalidOperationException(path + ".highlightColor: " + ex.Message); }
        }
        if (animationArg == null) return (false, null, highlight);
        if (animationArg == "off") return (true, null, null);
        // Values outside Presets are rejected, and the error message lists
        // TextAnimation.AgentValues.
        if (!TextAnimation.Presets.Contains(animationArg))
            throw new InvalidOperationException(path + ": animation must be one of " + string.Join(", ", TextAnimation.AgentValues));
        return (true, new TextAnimation { Preset = animationArg, Highlight = highlight }, null);
    }

    private static void RejectUnknownArguments(string toolName, JsonObject args)
    {
        // The schema is taken from the registered tool of that name. An unregistered tool, or one
        // without an input schema, skips the check entirely.
        var tool = McpToolRegistry.Tools.FirstOrDefault(t => t.Name == toolName);
        var schema = tool?.InputSchema;
        if (schema == null) return;
        var unknown = new List<string>();
        // Only the root object is treated as closed when its schema lists no properties. Nested
        // objects without properties accept any keys.
        CollectUnknownKeys(args, schema, "", unknown, closedIfNoProperties: true);
        if (unknown.Count == 0) return;
        // Names are sorted ordinally so the logged list and the error message are the same for the
        // same input, whatever the key order was.
        unknown.Sort(StringComparer.Ordinal);
        McpCategoryLog.UnknownArguments(toolName, unknown);
        throw new InvalidOperationException(toolName + ": unknown argument(s) " + string.Join(", ", unknown));
    }

    /// <summary>
    /// Walks value alongside schema and appends the dotted or indexed path of every key the schema
    /// does not declare, for example "entries[2].transform.foo".
    /// </summary>
    private static void CollectUnknownKeys(JsonNode? value, JsonObject schema, string path, List<string> unknown, bool closedIfNoProperties)
    {
        if (value == null) return;
        // kind is the schema's type only when it is a plain string; otherwise it is null.
        string? kind = schema["type"] is JsonValue tv && tv.TryGetValue<string>(out var s) ? s : null;
        // For an anyOf schema without a type, the first branch whose type matches the value's kind
        // is used. Scalars, or values with no matching branch, are not checked.
        if (kind == null && schema["anyOf"] is JsonArray anyOf)
        {
            string? valueKind = value is JsonObject ? "object" : value is JsonArray ? "array" : null;
            var branch = valueKind is { } kk
                ? anyOf.OfType<JsonObject>().FirstOrDefault(b => b["type"] is JsonValue bv && bv.TryGetValue<string>(out var bs) && bs == kk)
                : null;
            if (branch != null) CollectUnknownKeys(value, branch, path, unknown, closedIfNoProperties);
            return;
        }
        // A value whose kind does not match the schema type, such as an object under a "string"
        // schema, falls through both branches and adds nothing.
        if (value is JsonObject obj && (kind == null || kind == "object"))
        {
            var properties = schema["properties"] as JsonObject;
            if (properties != null)
            {
                foreach (var pair in obj)
                {
                    string childPath = string.IsNullOrEmpty(path) ? pair.Key : path + "." + pair.Key;
                    // A key missing from properties is recorded, and its children are not
                    // descended into.
                    if (properties[pair.Key] is not JsonObject childSchema) { unknown.Add(childPath); continue; }
                    CollectUnknownKeys(pair.Value, childSchema, childPath, unknown, false);
                }
            }
            else if (closedIfNoProperties)
                foreach (var pair in obj) unknown.Add(string.IsNullOrEmpty(path) ? pair.Key : path + "." + pair.Key);
        }
        else if (value is JsonArray arr && (kind == null || kind == "array"))
        {
            // Array items are checked only when items is an object schema, and null items are
            // skipped.
            if (schema["items"] is JsonObject itemSchema)
                for (int i = 0; i < arr.Count; i++)
                {
                    var item = arr[i];
                    if (item != null) CollectUnknownKeys(item, itemSchema, $"{path}[{i}]", unknown, false);
                }
        }
    }

    // MARK: - add_captions

    private static object? AddCaptions(JsonObject args)
    {
        // Handles add_captions in two modes: importing an existing subtitle asset, or transcribing
        // speech through the caption generator with the style and segmentation options below.
        var session = GetSession();

        string? subtitleRef = args["subtitleMediaRef"]?.GetValue<string>();
        if (subtitleRef != null)
        {
            // In subtitle mode every other key is an error. For example, {subtitleMediaRef,
            // language} fails and names "language".
            var extraneous = args.Select(pair => pair.Key)
                .Where(key => !string.Equals(key, "subtitleMediaRef", StringComparison.Ordinal))
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToList();
            if (extraneous.Count > 0)
                throw new InvalidOperationException("add_captions: subtitleMediaRef cannot be combined with other arguments (got " + string.Join(", ", extraneous) + ").");
            return AddCaptionsFromSubtitle(session, subtitleRef);
        }

        // Only an explicit true is rejected; false or an absent key passes.
        if (args["censorProfanity"]?.GetValue<bool>() == true)
            throw new InvalidOperationException("add_captions: censorProfanity is not available with on-device Whisper on Windows.");

        var request = new CaptionRequest { Language = args["language"]?.GetValue<string>() };
        ParseTextStylePatch(args, "add_captions").ApplyTo(request.Style);

        // Rotation is held back because the request carries only a centre; it is applied to the
        // created clips after generation.
        double? angleDegrees = null;
        if (args["transform"] is JsonObject transform)
        {
            if (Num(transform["centerX"]) is { } cx) request.CenterX = cx;
            if (Num(transform["centerY"]) is { } cy) request.CenterY = cy;
            if (Num(transform["rotation"]) is { } rot) angleDegrees = rot;
        }

        string? textCase = args["textCase"]?.GetValue<string>();
        if (textCase != null)
        {
            if (!Enum.TryParse<CaptionCase>(textCase, out var parsedCase))
                throw new InvalidOperationException("add_captions: textCase must be auto, upper, or lower (got " + textCase + ")");
            request.TextCase = parsedCase;
        }

        // maxWords and maxCharacters must be at least 1 when given; absent keys leave the request
        // defaults.
        if (args["maxWords"]?.GetValue<int>() is { } maxWords)
        {
            if (maxWords < 1) throw new InvalidOperationException($"add_captions: maxWords must be >= 1 (got {maxWords})");
            request.MaxWords = maxWords;
        }
        if (args["maxCharacters"]?.GetValue<int>() is { } maxChars)
        {
            if (maxChars < 1) throw new InvalidOperationException($"add_captions: maxCharacters must be >= 1 (got {maxChars})");
            request.MaxCharacters = maxChars;
        }
        if (Num(args["maximumGapSeconds"]) is { } gap)
        {
            if (!CaptionSpecBuilder.IsValidGapSeconds(gap))
                throw new InvalidOperationException($"add_captions: maximumGapSeconds must be between 0 and 2 (got {gap})");
            request.MaximumGapSeconds = gap;
        }
        if (args["trackIndex"]?.GetValue<int>() is { } trackIndex)
        {
            // The index is checked against the current track count. With 3 tracks, 0 to 2 are
            // accepted and 3 throws "out of range (0..2)".
            int count = session.ActiveTimeline.Tracks.Count;
            if (trackIndex < 0 || trackIndex >= count)
                throw new InvalidOperationException($"add_captions: trackIndex {trackIndex} out of range (0..{count - 1})");
            request.TrackIndex = trackIndex;
        }

        // A preset animation takes priority. A highlight alone becomes the "none" preset carrying
        // that colour. "off" returns both as null, so request.Animation is left as it was.
        var (hasAnimation, animation, highlight) = ParseTextAnimationSpec(args, "add_captions");
        if (animation != null) request.Animation = animation;
        else if (highlight != null) request.Animation = new TextAnimation { Preset = "none", Highlight = highlight };

        var snapshot = TakeTimelineSnapshot(session.ActiveTimeline);
        // The asynchronous generator is awaited synchronously, so this tool blocks until
        // transcription and clip creation finish.
        var result = CaptionGenerator.GenerateAsync(session, GetTranscriptionProvider(), request).GetAwaiter().GetResult();
        // An empty result is reported as no speech detected rather than returned as a successful
        // zero-clip mutation.
        if (result.CreatedClipIds.Count == 0)
            throw new InvalidOperationException("No speech detected to caption.");

        if (angleDegrees is double angle)
        {
            // Rotation is applied only to clips on track 0 whose ids are among the created ones; a
            // clip without a transform gets a new one first.
            foreach (var clip in session.ActiveTimeline.Tracks[0].Clips.Where(c => result.CreatedClipIds.Contains(c.Id)))
            {
                clip.Transform ??= new Transform();
                clip.Transform.Rotation = angle;
            }
        }

        // The group id is read from the first created clip found on track 0 and is an empty string
        // when that clip has no group.
        var extraFields = new Dictionary<string, object?>
        {
            ["captionsCreated"] = result.CreatedClipIds.Count,
            ["captionGroupId"] = session.ActiveTimeline.Tracks[0].Clips
                .First(c => c.Id == result.CreatedClipIds[0]).CaptionGroupId ?? "",
            ["transcriptionSource"] = result.TranscriptionSource
        };
        // The skipped list appears in the result only when something was skipped, with each item
        // reduced to its clip id, media ref and reason.
        if (result.Skipped.Count > 0)
            extraFields["skipped"] = result.Skipped.Select(s => new { clipId = s.ClipId, mediaRef = s.MediaRef, reason = s.Reason }).ToList();

        return GetMutationResult(session, snapshot, result.CreatedClipIds, extraFields);
    }

    /// <summary>
    /// Imports timed entries from an SRT or WebVTT asset in the manifest as caption clips that
    /// share one new caption group.
    /// </summary>
    private static object? AddCaptionsFromSubtitle(ProjectSession session, string subtitleRef)
    {
        var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == subtitleRef)
            ?? throw new InvalidOperationException("Media asset not found: " + subtitleRef);
        if (entry.Type != ClipType.subtitle)
            throw new InvalidOperationException($"add_captions: subtitleMediaRef must reference an SRT or WebVTT asset (got {entry.Type}).");
        // The asset counts as offline when TransferPath yields no path or the file is missing on
        // disk.
        string? path = TransferPath(session, entry, subtitleRef);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            throw new InvalidOperationException("add_captions: subtitle asset is offline: " + entry.Name);

        CaptionParseResult parsed;
        // Parse errors arrive as InvalidDataException and are rethrown with the tool name
        // prefixed.
        try { parsed = SubtitleFile.Read(path); }
        catch (InvalidDataException ex) { throw new InvalidOperationException("add_captions: " + ex.Message); }

        var timeline = session.ActiveTimeline;
        // Imported captions use a fixed 48-point style; no styling arguments are accepted in this
        // mode.
        var style = new TextStyle { FontSize = 48 };
        int canvasW = Math.Max(1, timeline.Width), canvasH = Math.Max(1, timeline.Height);
        // The group id is created here so that it can be both stamped on every imported clip and
        // returned in the result.
        string groupId = Timeline.NewId();
        var snapshot = TakeTimelineSnapshot(timeline);
        // Each caption's transform is auto-fitted to its own text at centre 0.5, 0.9 on the
        // clamped canvas.
        var result = CaptionImporter.ImportCaptions(session, parsed.Entries, style: style,
            transformFor: text => TextClipCommands.FitTransform(text, style, canvasW, canvasH, 0.5, 0.9),
            captionGroupId: groupId);
        if (!result.Ok) throw new InvalidOperationException("add_captions: " + result.Error);

        // The import puts its clips on a new track inserted at index 0, so every clip there is new.
        var createdIds = timeline.Tracks[0].Clips.Select(c => c.Id).ToList();
        var extraFields = new Dictionary<string, object?>
        {
            ["captionsCreated"] = createdIds.Count,
            ["captionGroupId"] = groupId,
            ["transcriptionSource"] = "subtitle file",
            ["subtitleMediaRef"] = subtitleRef
        };
        // Parser warnings are included only when there are any.
        var warnings = parsed.Warnings.ToList();
        if (warnings.Count > 0) extraFields["warnings"] = warnings;
        return GetMutationResult(session, snapshot, createdIds, extraFields);
    }
}
