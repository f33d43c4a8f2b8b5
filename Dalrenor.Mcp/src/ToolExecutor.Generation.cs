/*
 * Serves agent tool calls for credit status, the effect and font catalogs, strict JSON argument
 * reading, undo and redo of assistant edits, timeline markers, model listing and media generation.
 * Errors are reported by throwing InvalidOperationException with a message for the agent. Each
 * generation tool first tries another submit path. Otherwise it writes a "preparing" placeholder
 * manifest entry under the session lock and saves. It then starts a background job that marks the
 * entry "generating", resolves reference media, submits to the client and polls until the result
 * lands in the package. The tool call returns GenerationAccepted immediately with the placeholder
 * id, without waiting for the job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Account;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media.Text;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>Hosted credit balance as cached by the process default <see cref="HostedRuntime.Session"/>,
    /// surfaced so an agent can check it before submitting a generation.</summary>
    private static object GetCreditBalance()
    {
        // The session is read once into a local, so every later check and read below uses the same
        // object.
        var sessionSource = HostedRuntime.Session;
        // The pattern is true both for a null session and for one that is not signed in. Either
        // way the same keys come back with null values, so callers always see one response shape.
        if (sessionSource is not { IsSignedIn: true })
        {
            return new Dictionary<string, object?>
            {
                ["signedIn"] = false,
                ["availableCredits"] = null,
                ["totalCredits"] = null,
                ["reservedCredits"] = null,
                ["note"] =
                    "Not signed in to a Dalrenor account. Sign in under Settings → Account to view or use hosted credits.",
            };
        }

        // Being signed in does not guarantee a cached balance, so balance may be null here. Each
        // credit field below then falls back to null through the ?. operator.
        CreditBalance? balance = sessionSource.Balance;
        string? error = sessionSource.BalanceError;

        var result = new Dictionary<string, object?>
        {
            ["signedIn"] = true,
            ["availableCredits"] = balance?.Available,
            ["totalCredits"] = balance?.Total,
            ["reservedCredits"] = balance?.Reserved,
        };
        // ownerTesting is added only when it is true. Otherwise the key is left out rather than
        // set to false.
        if (balance is { OwnerTesting: true })
        {
            result["ownerTesting"] = true;
        }

        if (balance?.NextExpiry is { } expiry)
        {
            result["nextExpiry"] = new { credits = expiry.Credits, at = expiry.At };
        }

        // An error message takes priority over the "not cached" note. With an error and no
        // balance, only "error" is set. With no error and no balance, only "note" is set. When a
        // balance is present and there is no error, neither key appears.
        if (!string.IsNullOrWhiteSpace(error))
        {
            result["error"] = error;
        }
        else if (balance is null)
        {
            result["note"] = "Signed in, but no credit balance is cached yet.";
        }

        return result;
    }
    /// <summary>
    /// Builds one row per effect id: display name, category, parameter ranges and which tool
    /// applies it. The tool is chosen by an ordinal "color." prefix. An id starting with "color."
    /// maps to apply_color, and every other id maps to apply_effect.
    /// </summary>
    private static object ListEffects()
    {
        // Canonical order first, then any other registered descriptor in ordinal order.
        IEnumerable<string> order = EffectRegistry.CanonicalOrder
            .Concat(EffectRegistry.Descriptors.Keys.Except(EffectRegistry.CanonicalOrder).Order(StringComparer.Ordinal));
        var rows = new List<object>();
        foreach (string id in order)
        {
            var descriptor = EffectRegistry.GetDescriptor(id);
            // Ids from the canonical order that have no registered descriptor are skipped. count
            // therefore reflects only effects that have a descriptor.
            if (descriptor is null)
            {
                continue;
            }

            // Each parameter spec is reduced to its key, min, max and default value, so the agent
            // can keep values in range before calling apply_effect.
            var parameters = descriptor.Params
                .Select(spec => new { key = spec.Key, min = spec.Min, max = spec.Max, defaultValue = spec.DefaultValue })
                .ToList();
            rows.Add(new
            {
                id,
                displayName = EffectRegistry.GetDisplayName(id),
                category = EffectRegistry.GetCategory(id),
                tool = id.StartsWith("color.", StringComparison.Ordinal) ? "apply_color" : "apply_effect",
                parameters = parameters,
            });
        }

        return new
        {
            effects = rows,
            count = rows.Count,
            note = "Pass apply_effect rows as {type: id, params: {key: value}}. Rows whose tool is apply_color are set through apply_color's named controls.",
        };
    }

    private static object ListFonts()
    {
        // Family names are listed in the order the system font catalog yields them. No sorting or
        // deduplication happens here.
        var families = SystemFontCatalog.FamilyNames().ToList();
        return new
        {
            fonts = families,
            count = families.Count,
            note = "Pass a family name as fontName to add_texts, update_text, add_captions, or save_text_style.",
        };
    }

    /// <summary>Read <paramref name="key"/> if present; absent → null; JSON null and non-finite or non-numeric values are rejected.</summary>
    private static double? OptionalDouble(JsonObject obj, string key, string path)
    {
        // A missing key returns null, meaning the caller did not supply it. That is different from
        // a present value, which must pass the check below.
        if (!obj.TryGetPropertyValue(key, out JsonNode? node))
        {
            return null;
        }

        // A present JSON null fails the node check. A value Num cannot turn into a number also
        // fails, and so do NaN and infinities. All three fall through to the same "must be a
        // finite number" error.
        if (node is not null && Num(node) is { } value && double.IsFinite(value))
        {
            return value;
        }

        throw new InvalidOperationException($"{path} must be a finite number");
    }

    /// <summary>
    /// Same contract as OptionalDouble, but for booleans. Absent gives null. Present means it must
    /// be a JSON true or false, so a JSON null or a string such as "true" is rejected.
    /// </summary>
    private static bool? OptionalBool(JsonObject obj, string key, string path)
    {
        if (!obj.TryGetPropertyValue(key, out JsonNode? node))
        {
            return null;
        }

        if (node is JsonValue value && value.TryGetValue(out bool boolean))
        {
            return boolean;
        }

        throw new InvalidOperationException($"{path} must be true or false");
    }

    /// <summary>Absent → null; present JSON null or wrong type → rejected, never dropped.</summary>
    private static string? OptionalString(JsonObject obj, string key, string path)
    {
        if (!obj.TryGetPropertyValue(key, out JsonNode? node))
        {
            return null;
        }

        // Only JSON strings pass. A number such as 5 is not converted to "5" and is rejected, as
        // is a present JSON null.
        if (node is JsonValue value && value.TryGetValue(out string? text))
        {
            return text;
        }

        throw new InvalidOperationException($"{path} must be a string");
    }

    /// <summary>
    /// Returns an empty list when the key is absent, never null, so callers can iterate without a
    /// check. Every present element must be a non-blank string. The first bad one aborts the whole
    /// call, and its index is named in the message. For example, path "refs" with a blank third
    /// element gives "refs[2] must be a non-empty string".
    /// </summary>
    private static List<string> ParseStrictStringArray(JsonObject obj, string key, string path)
    {
        if (!obj.TryGetPropertyValue(key, out JsonNode? node))
        {
            return new List<string>();
        }

        if (node is not JsonArray array)
        {
            throw new InvalidOperationException($"{path} must be an array of strings");
        }

        var result = new List<string>(array.Count);
        for (int index = 0; index < array.Count; index++)
        {
            if (array[index] is not JsonValue value
                || !value.TryGetValue(out string? text)
                || string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidOperationException($"{path}[{index}] must be a non-empty string");
            }

            result.Add(text);
        }

        return result;
    }

    /// <summary>
    /// Key comparison is ordinal and case-sensitive, so "Frame" is rejected when only "frame" is
    /// allowed. The first unknown key throws and stops the check. An empty object always passes,
    /// while an empty allowed list rejects any key at all.
    /// </summary>
    private static void RejectUnknownKeys(JsonObject obj, string path, params string[] allowed)
    {
        foreach ((string key, _) in obj)
        {
            if (!allowed.Contains(key, StringComparer.Ordinal))
            {
                throw new InvalidOperationException(
                    $"{path}: unknown field '{key}'. Allowed: {string.Join(", ", allowed)}");
            }
        }
    }

    private static object Undo()
    {
        var session = GetSession();
        // Checking CanUndo first lets an empty history give its own "Nothing to undo." message.
        // Otherwise it would be confused with the editor-made-change case below.
        if (!session.CanUndo())
        {
            throw new InvalidOperationException("Nothing to undo.");
        }

        // A null result is reported as a change made in the editor. That change is left in place
        // for the user to undo.
        var info = session.UndoAgentEdit()
            ?? throw new InvalidOperationException(
                "The most recent change was made in the editor, not by the assistant — not undoing it. "
                + "The user can undo it in Dalrenor (Ctrl+Z).");
        // Runs only after a successful undo and before the response is built. Every failure path
        // above throws first and skips it.
        ResolveInterruptedImports(session);
        return new
        {
            status = "success",
            undone = info.Action ?? "assistant edit",
            notice = "The timeline is restored to its state before that edit; re-read with get_timeline or get_transcript before editing again.",
        };
    }

    /// <summary>
    /// Mirrors Undo. A null from RedoAgentEdit is treated as an editor-made change and is not
    /// redone. Unlike Undo, the response carries no re-read notice.
    /// </summary>
    private static object Redo()
    {
        var session = GetSession();
        if (!session.CanRedo())
        {
            throw new InvalidOperationException("Nothing to redo.");
        }

        var info = session.RedoAgentEdit()
            ?? throw new InvalidOperationException(
                "The most recently undone change was made in the editor, not by the assistant — not redoing it. "
                + "The user can redo it in Dalrenor (Ctrl+Y).");
        ResolveInterruptedImports(session);
        return new
        {
            status = "success",
            redone = info.Action ?? "assistant edit",
        };
    }

    private static object AddMarker(JsonObject args)
    {
        var session = GetSession();
        // frame is required. GetValue<int> throws when the JSON value is not an integer, so a
        // value such as "12" is not accepted.
        int frame = (args["frame"] ?? throw new InvalidOperationException("frame is required")).GetValue<int>();
        string? name = args["name"]?.GetValue<string>();
        string? color = args["color"]?.GetValue<string>();
        string? comment = args["comment"]?.GetValue<string>();

        // All optional inputs are passed as null when absent. Failures from EditCommands are
        // turned into exceptions using its error text, or a generic message when none is given.
        var result = EditCommands.AddMarker(session, frame, name, color, comment,
            args["kind"]?.GetValue<string>(), Num(args["score"]), args["endFrame"]?.GetValue<int>());
        if (!result.Ok)
        {
            throw new InvalidOperationException(result.Error ?? "Failed to add marker");
        }

        // The just-added marker is read back as the last one in the timeline's marker list.
        var marker = session.ActiveTimeline.Markers.Last();
        // "Marker" and "blue" are substituted only in this response when the stored name or color
        // is null. The stored marker itself is unchanged.
        return new
        {
            status = "added",
            markerId = marker.Id,
            frame = marker.Frame,
            name = marker.Name ?? "Marker",
            color = marker.Color ?? "blue",
        };
    }

    private static object ListMarkers(JsonObject args)
    {
        var session = GetSession();
        // 'manual' keeps markers without a kind; minScore drops markers without a score.
        string? kind = args["kind"]?.GetValue<string>();
        double? minScore = Num(args["minScore"]);
        // Markers are sorted by frame before filtering. With kind "manual", only markers whose
        // Kind is null remain. With any other kind, only markers of exactly that kind remain. With
        // no kind given, every kind stays.
        var markers = session.ActiveTimeline.Markers.OrderBy(m => m.Frame)
            .Where(m => kind is null || (kind == "manual" ? m.Kind is null : m.Kind == kind))
            .Where(m => minScore is null || m.Score >= minScore)
            .Select(m =>
            {
                // Optional keys are added only when they hold a value. An empty comment is left
                // out as well as a null one, so absent fields never appear as null.
                var row = new Dictionary<string, object?>
                {
                    ["markerId"] = m.Id,
                    ["frame"] = m.Frame,
                    ["name"] = m.Name ?? "Marker",
                    ["color"] = m.Color ?? "blue",
                };
                if (!string.IsNullOrEmpty(m.Note))
                {
                    row["comment"] = m.Note;
                }
                if (m.Kind is not null) row["kind"] = m.Kind;
                if (m.Score is not null) row["score"] = m.Score;
                if (m.EndFrame is not null) row["endFrame"] = m.EndFrame;

                return row;
            })
            .ToList();
        return new { markers };
    }

    private static object UpdateMarker(JsonObject args)
    {
        var session = GetSession();
        // markerId is required. Every other field stays null when absent and is passed to
        // EditCommands.UpdateMarker as given.
        string markerId = args["markerId"]?.GetValue<string>()
            ?? throw new InvalidOperationException("markerId is required");
        int? frame = args["frame"]?.GetValue<int>();
        string? name = args["name"]?.GetValue<string>();
        string? color = args["color"]?.GetValue<string>();
        string? comment = args["comment"]?.GetValue<string>();

        var result = EditCommands.UpdateMarker(session, markerId, frame, name, color, comment,
            args["kind"]?.GetValue<string>(), Num(args["score"]), args["endFrame"]?.GetValue<int>());
        if (!result.Ok)
        {
            throw new InvalidOperationException(result.Error ?? "Failed to update marker");
        }

        // Read back from the live timeline — marker already exists when result.Ok is true.
        var marker = session.ActiveTimeline.Markers.First(m => m.Id == markerId);
        // The response is built from the marker as stored after the update, not from the request.
        // Fields the caller did not send therefore show their current values.
        var updated = new Dictionary<string, object?>
        {
            ["status"] = "updated",
            ["markerId"] = marker.Id,
            ["frame"] = marker.Frame,
            ["name"] = marker.Name ?? "Marker",
            ["color"] = marker.Color ?? "blue",
        };
        if (!string.IsNullOrEmpty(marker.Note))
        {
            updated["comment"] = marker.Note;
        }
        if (marker.Kind is not null) updated["kind"] = marker.Kind;
        if (marker.Score is not null) updated["score"] = marker.Score;
        if (marker.EndFrame is not null) updated["endFrame"] = marker.EndFrame;

        return updated;
    }

    private static object RemoveMarker(JsonObject args)
    {
        var session = GetSession();
        // Without markerId, kind removes every marker of that kind ('manual': those without one).
        if (args["markerId"] is null && args["kind"]?.GetValue<string>() is { } kind)
        {
            // "manual" is translated to a null kind for ClearMarkersByKind. The response still
            // echoes the kind as the caller wrote it, along with the number removed.
            var cleared = EditCommands.ClearMarkersByKind(session, kind == "manual" ? null : kind, out var removedCount);
            if (!cleared.Ok)
                throw new InvalidOperationException(cleared.Error ?? "Failed to remove markers");
            return new { status = "removed", kind, removedCount };
        }
        string markerId = args["markerId"]?.GetValue<string>()
            ?? throw new InvalidOperationException("markerId is required");

        var result = EditCommands.RemoveMarker(session, markerId);
        if (!result.Ok)
        {
            throw new InvalidOperationException(result.Error ?? "Failed to remove marker");
        }

        return new { status = "removed", markerId };
    }

    private static object ListModels(JsonObject args)
    {
        string? typeFilter = args["type"]?.GetValue<string>(); // "video", "image", or "audio"
        var service = TryGetGenerationService();
        // With no generation service, the method returns an empty model list flagged as not loaded
        // and not configured, instead of throwing.
        if (service is null)
        {
            return new
            {
                loaded = false,
                configured = false,
                models = Array.Empty<object>(),
                note = GenerationUnavailableMessage(),
            };
        }

        // The calls block on the async catalog requests one after another until each one
        // completes.
        var models = service.Client.ListModelsAsync().GetAwaiter().GetResult();
        // Append the hosted image and media catalogs to the client's own list.
        models.AddRange(ListHostedImageModels());
        models.AddRange(ListHostedMediaModelsAsync().GetAwaiter().GetResult());

        // Deduplicate by Id (case-insensitive); the last entry for an id wins.
        models = models
            .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last())
            .ToList();

        // An empty filter is ignored. A filter is parsed against GenerationKind ignoring case, so
        // "VIDEO" matches Video. A value that is not a kind yields an empty list rather than an
        // error.
        if (!string.IsNullOrEmpty(typeFilter))
        {
            if (Enum.TryParse<GenerationKind>(typeFilter, ignoreCase: true, out var kind))
            {
                models = models.Where(m => m.Kind == kind).ToList();
            }
            else
            {
                models = new List<CatalogEntry>();
            }
        }

        var result = new Dictionary<string, object?>
        {
            ["models"] = models,
            ["loaded"] = true,
            ["configured"] = true,
        };
        // In fake-generation mode the listing is flagged and annotated, so the agent can tell
        // these models produce demo output.
        if (IsFakeGenerationEnabled())
        {
            result[DemoGenerationStatus] = true;
            result["note"] = FakeGenerationNote;
        }

        return result;
    }

    /// <summary>
    /// Picks the first model of the requested kind from the client's own list, in the client's
    /// order. The hosted catalogs added in ListModels are not consulted here. The fallback is
    /// returned when there is no service or no model of that kind matches.
    /// </summary>
    private static string GetDefaultModel(GenerationKind kind, string fallback)
    {
        var service = TryGetGenerationService();
        if (service is null)
        {
            return fallback;
        }

        // With the hosted client, any generation call that omits model fails here. Hosted submits
        // must go through a quote instead.
        if (service.Client is HostedGenerationClient)
        {
            throw new InvalidOperationException(
                "Hosted generation is quote-only: call list_models, then quote_image or quote_media, and submit with the returned quoteId.");
        }

        // The catalog lookup is bounded; no answer within the bound means the documented fallback.
        try
        {
            // WaitAsync throws TimeoutException once DefaultModelLookupTimeout passes. Only that
            // exception is caught, so any other failure from the catalog call reaches the caller.
            var models = service.Client.ListModelsAsync().WaitAsync(DefaultModelLookupTimeout).GetAwaiter().GetResult();
            var match = models.FirstOrDefault(m => m.Kind == kind);
            if (match is not null)
            {
                return match.Id;
            }
        }
        catch (TimeoutException)
        {
            // No catalog answer within the bound — use the documented fallback model.
        }

        return fallback;
    }

    /// <summary>The uniform shape for a submitted generation, shared across media kinds.</summary>
    private static Dictionary<string, object?> GenerationAccepted(
        string mediaRef,
        string note,
        Dictionary<string, object?>? extra = null)
    {
        // extra is copied, so the caller's dictionary is never modified. The status, mediaRef and
        // note set below overwrite any keys of the same name in that copy.
        var result = extra is null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(extra);
        result["status"] = "generating";
        result["mediaRef"] = mediaRef; // The placeholder asset id.
        // In fake mode the caller's note is replaced by the demo note, not combined with it.
        if (IsFakeGenerationEnabled())
        {
            result[DemoGenerationStatus] = true;
            result["note"] = FakeGenerationNote;
        }
        else
        {
            result["note"] = note;
        }

        return result;
    }

    private static object GenerateVideo(JsonObject args)
    {
        // If another submit path handles the call, its result is returned and nothing below runs.
        // In that case no placeholder or background job is created here.
        if (TryRouteMediaSubmit(args, "video", out var routed))
        {
            return routed!;
        }

        var session = GetSession();
        // If this call throws, it does so before any placeholder is written. The background job
        // fetches the service again for its own use.
        GetGenerationService();

        string prompt = args["prompt"]?.GetValue<string>() ?? throw new InvalidOperationException("prompt is required");
        string? name = args["name"]?.GetValue<string>();
        // Defaults when absent: a model from GetDefaultModel, which throws for the hosted client,
        // a duration of 5 seconds and a 16:9 aspect ratio.
        string model = args["model"]?.GetValue<string>() ?? GetDefaultModel(GenerationKind.Video, "video-gen-v1");
        int duration = args["duration"]?.GetValue<int>() ?? 5;
        string aspectRatio = args["aspectRatio"]?.GetValue<string>() ?? "16:9";
        string? resolution = args["resolution"]?.GetValue<string>();
        string? folderRef = args["folder"]?.GetValue<string>();
        string? startFrameMediaRef = args["startFrameMediaRef"]?.GetValue<string>();
        string? endFrameMediaRef = args["endFrameMediaRef"]?.GetValue<string>();
        string? sourceVideoMediaRef = args["sourceVideoMediaRef"]?.GetValue<string>();
        List<string> referenceImageMediaRefs = ParseStringArray(args["referenceImageMediaRefs"]);
        List<string> referenceVideoMediaRefs = ParseStringArray(args["referenceVideoMediaRefs"]);
        List<string> referenceAudioMediaRefs = ParseStringArray(args["referenceAudioMediaRefs"]);

        // The uppercase GUID serves both as the asset id and as the stem of the file name. Its
        // first 8 characters are used: "3F2A9C1E-…" becomes "gen-3F2A9C1E.mp4". With no name
        // given, the name is the prompt cut to 30 characters.
        string placeholderId = Guid.NewGuid().ToString().ToUpperInvariant();
        name ??= prompt.Length > 30 ? prompt[..30] : prompt;
        string fname = "gen-" + placeholderId[..Math.Min(8, placeholderId.Length)] + ".mp4";
        string? folderId = ResolveFolderId(session, folderRef);

        // The entry starts as "preparing" with the requested duration, and it records the inputs
        // used for the request.
        var placeholder = new MediaManifestEntry
        {
            Id = placeholderId,
            Name = name,
            Type = ClipType.video,
            Source = MediaSource.Project($"media/{fname}"),
            Duration = duration,
            GenerationStatus = "preparing",
            FolderId = folderId,
            GenerationInput = new GenerationInput
            {
                Prompt = prompt,
                Model = model,
                Duration = duration,
                AspectRatio = aspectRatio,
                Resolution = resolution,
                CreatedAt = DateTimeOffset.UtcNow,
            },
        };

        // This check runs before the placeholder is added, so a missing package path leaves no
        // "preparing" entry behind.
        string packagePath = session.PackagePath
            ?? throw new InvalidOperationException("Open project has no package path.");

        // Adding the entry, marking the session dirty and saving all happen under _sessionLock.
        // This way no other holder of the lock sees the entry added but not yet saved.
        lock (_sessionLock)
        {
            session.Manifest.Entries.Add(placeholder);
            session.MarkDirty();
            session.Save();
        }

        // The job runs after this method returns. It receives a cancellation token from
        // RunGenerationBackground and passes it to every await below.
        RunGenerationBackground(session, placeholderId, async token =>
        {
            var service = GetGenerationService();
            var client = service.Client;

            // The status switches to "generating" before any uploads start, so slow reference
            // resolution already shows as in progress.
            UpdatePlaceholderStatus(session, placeholderId, "generating");

            // Upload any reference media, then submit.
            var bridge = new GenerationBridge(session, service);

            // References are resolved one at a time in this order: start frame, end frame,
            // reference videos, images and audio, then the source video. ResolveImageAsync returns
            // a list, so image results are flattened into refImages.
            List<string>? startImage = startFrameMediaRef is not null
                ? await bridge.ResolveImageAsync(startFrameMediaRef, prompt, token)
                : null;
            List<string>? endImage = endFrameMediaRef is not null
                ? await bridge.ResolveImageAsync(endFrameMediaRef, prompt, token)
                : null;

            var refVideos = new List<string>();
            foreach (string href in referenceVideoMediaRefs)
            {
                refVideos.Add(await bridge.ResolveVideoAsync(href, prompt, token));
            }

            var refImages = new List<string>();
            foreach (string href in referenceImageMediaRefs)
            {
                refImages.AddRange(await bridge.ResolveImageAsync(href, prompt, token));
            }

            var refAudio = new List<string>();
            foreach (string href in referenceAudioMediaRefs)
            {
                refAudio.Add(await bridge.ResolveAudioAsync(href, token));
            }

            string? sourceVideo = sourceVideoMediaRef is not null
                ? await bridge.ResolveVideoAsync(sourceVideoMediaRef, prompt, token)
                : null;

            var videoParams = new VideoGenerationParams
            {
                Prompt = prompt,
                Duration = duration,
                AspectRatio = aspectRatio,
                Resolution = resolution,
                StartImageUrls = startImage,
                EndImageUrls = endImage,
                ReferenceVideoUrls = refVideos,
                ReferenceImageUrls = refImages,
                ReferenceAudioUrls = refAudio,
                SourceVideoUrl = sourceVideo,
            };
            string generationId = await client.SubmitGenerationAsync(model, videoParams, null, token);

            // Video allows 10 minutes for polling and download, where image and audio allow 5.
            await PollDownloadAndLandAsync(session, placeholderId, packagePath, generationId,
                TimeSpan.FromMinutes(10), token, service);
        });

        // mediaRef is the placeholder id. It points at the entry that the background job updates
        // when the result lands.
        return GenerationAccepted(
            placeholderId,
            $"Generation started. Placeholder asset ID: {placeholderId}. Model: {model}, duration: {duration}s, aspect: {aspectRatio}");
    }

    private static object GenerateImage(JsonObject args)
    {
        // Images-shaped submits route before the catalog probe; flat-key calls continue below.
        if (IsImagesSubmit(args))
        {
            // Calls shaped as image submits are handed off whole, before the service lookup and
            // placeholder creation below.
            return SubmitImageJob(args, "generate_image");
        }

        var session = GetSession();
        GetGenerationService();

        string prompt = args["prompt"]?.GetValue<string>() ?? throw new InvalidOperationException("prompt is required");
        string? name = args["name"]?.GetValue<string>();
        // Defaults when absent: a model from GetDefaultModel and a 1:1 aspect ratio. Unlike video,
        // there is no duration input.
        string model = args["model"]?.GetValue<string>() ?? GetDefaultModel(GenerationKind.Image, "image-gen-v1");
        string aspectRatio = args["aspectRatio"]?.GetValue<string>() ?? "1:1";
        string? resolution = args["resolution"]?.GetValue<string>();
        string? quality = args["quality"]?.GetValue<string>();
        string? folderRef = args["folder"]?.GetValue<string>();
        List<string> referenceMediaRefs = ParseStringArray(args["referenceMediaRefs"]);

        string placeholderId = Guid.NewGuid().ToString().ToUpperInvariant();
        name ??= prompt.Length > 30 ? prompt[..30] : prompt;
        string fname = "gen-" + placeholderId[..Math.Min(8, placeholderId.Length)] + ".png";
        string? folderId = ResolveFolderId(session, folderRef);

        var placeholder = new MediaManifestEntry
        {
            Id = placeholderId,
            Name = name,
            Type = ClipType.image,
            Source = MediaSource.Project($"media/{fname}"),
            Duration = 0,
            FolderId = folderId,
            GenerationStatus = "preparing",
            GenerationInput = new GenerationInput
            {
                Prompt = prompt,
                Model = model,
                AspectRatio = aspectRatio,
                Resolution = resolution,
                Quality = quality,
                CreatedAt = DateTimeOffset.UtcNow,
            },
        };

        string packagePath = session.PackagePath
            ?? throw new InvalidOperationException("Open project has no package path.");

        lock (_sessionLock)
        {
            session.Manifest.Entries.Add(placeholder);
            session.MarkDirty();
            session.Save();
        }

        RunGenerationBackground(session, placeholderId, async token =>
        {
            var service = GetGenerationService();
            var client = service.Client;

            UpdatePlaceholderStatus(session, placeholderId, "generating");

            // Reference images are uploaded through UploadReferencesAsync with the client
            // directly, rather than through GenerationBridge as in the video and audio paths.
            var imageUrls = await UploadReferencesAsync(session, client, referenceMediaRefs, token);

            var imageParams = new ImageGenerationParams
            {
                Prompt = prompt,
                AspectRatio = aspectRatio,
                Resolution = resolution,
                Quality = quality,
                ImageUrls = imageUrls,
                NumImages = 1,
            };

            string generationId = await client.SubmitGenerationAsync(
                model, imageParams, null, token);

            await PollDownloadAndLandAsync(session, placeholderId, packagePath, generationId,
                TimeSpan.FromMinutes(5), token, service,
                (entry, landedPath) =>
                {
                    // A still image has no duration; record the landed file's pixel size.
                    entry.Duration = 0;
                    // Width and height are written only when the landed file's size can be read.
                    // If not, they are left unchanged.
                    if (ImageDimensions.TryRead(landedPath, out int width, out int height))
                    {
                        entry.SourceWidth = width;
                        entry.SourceHeight = height;
                    }
                });
        });

        return GenerationAccepted(
            placeholderId,
            $"Generation started. Placeholder asset ID: {placeholderId}. Model: {model}, aspect: {aspectRatio}");
    }

    private static object GenerateAudio(JsonObject args)
    {
        // As with video, a routed audio submit returns its own result and skips placeholder
        // creation here.
        if (TryRouteMediaSubmit(args, "audio", out var routed))
        {
            return routed!;
        }

        var session = GetSession();
        GetGenerationService();

        // prompt is optional for audio and defaults to an empty string instead of throwing.
        // Defaults also apply for the other inputs: instrumental is false and duration is 10
        // seconds.
        string prompt = args["prompt"]?.GetValue<string>() ?? "";
        string? name = args["name"]?.GetValue<string>();
        string model = args["model"]?.GetValue<string>() ?? GetDefaultModel(GenerationKind.Audio, "audio-gen-v1");
        string? voice = args["voice"]?.GetValue<string>();
        string? lyrics = args["lyrics"]?.GetValue<string>();
        string? styleInstructions = args["styleInstructions"]?.GetValue<string>();
        bool instrumental = args["instrumental"]?.GetValue<bool>() ?? false;
        int duration = args["duration"]?.GetValue<int>() ?? 10;
        string? videoSourceMediaRef = args["videoSourceMediaRef"]?.GetValue<string>();
        string? folderRef = args["folder"]?.GetValue<string>();

        string placeholderId = Guid.NewGuid().ToString().ToUpperInvariant();
        name ??= prompt.Length > 30 ? prompt[..30] : prompt;
        // An empty prompt with no name would leave an empty name. In that case the name falls back
        // to "Generated Audio", while a 45-character prompt gives its first 30 characters.
        name = !string.IsNullOrEmpty(name) ? name : "Generated Audio";
        string fname = "gen-" + placeholderId[..Math.Min(8, placeholderId.Length)] + ".mp3";
        string? folderId = ResolveFolderId(session, folderRef);

        var placeholder = new MediaManifestEntry
        {
            Id = placeholderId,
            Name = name,
            Type = ClipType.audio,
            Source = MediaSource.Project($"media/{fname}"),
            Duration = duration,
            FolderId = folderId,
            GenerationStatus = "preparing",
            GenerationInput = new GenerationInput
            {
                Prompt = prompt,
                Model = model,
                Duration = duration,
                Voice = voice,
                Lyrics = lyrics,
                StyleInstructions = styleInstructions,
                Instrumental = instrumental,
                CreatedAt = DateTimeOffset.UtcNow,
            },
        };

        string packagePath = session.PackagePath
            ?? throw new InvalidOperationException("Open project has no package path.");

        lock (_sessionLock)
        {
            session.Manifest.Entries.Add(placeholder);
            session.MarkDirty();
            session.Save();
        }

        RunGenerationBackground(session, placeholderId, async token =>
        {
            var service = GetGenerationService();
            var client = service.Client;

            UpdatePlaceholderStatus(session, placeholderId, "generating");

            var bridge = new GenerationBridge(session, service);

            string? sourceUrl = null;
            // An empty string counts as no video source here. The video path, by contrast,
            // resolves any non-null reference.
            if (!string.IsNullOrEmpty(videoSourceMediaRef))
            {
                sourceUrl = await bridge.ResolveVideoAsync(videoSourceMediaRef!, prompt, token);
            }

            // The model is set in the parameters and is also passed to SubmitGenerationAsync as
            // the first argument.
            var audioParams = new AudioGenerationParams
            {
                Prompt = prompt,
                Model = model,
                Voice = voice,
                Lyrics = lyrics,
                StyleInstructions = styleInstructions,
                Instrumental = instrumental,
                Duration = duration,
                VideoSourceUrl = sourceUrl,
            };

            string generationId = await client.SubmitGenerationAsync(
                model, audioParams, null, token);

            await PollDownloadAndLandAsync(session, placeholderId, packagePath, generationId,
                TimeSpan.FromMinutes(5), token, service);
        });

        // Unlike the video note, this note reports no duration or aspect ratio, only the model and
        // the word audio.
        return GenerationAccepted(
            placeholderId,
            $"Generation started. Placeholder asset ID: {placeholderId}. Model: {model}, audio");
    }
}
