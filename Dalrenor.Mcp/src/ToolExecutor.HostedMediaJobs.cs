/*
 * Submits hosted media jobs priced by an earlier quote_media call, then lands their results.
 * SubmitMediaJob looks up the stored quote under _mediaQuoteLock and checks it against the
 * caller's echoed arguments and the current project sources. StartQuotedJob then saves a
 * "preparing" placeholder in the manifest and hands the work to a background runner. When a job
 * finishes, LandMediaOutputsAsync downloads and probes the results and rewrites the placeholder
 * and its sibling entries under hub serialization and _sessionLock. The GenerationInput fields
 * saved at submit (quote ID, submit key, backend job ID, result URLs) let
 * ConfirmMediaCancellationAsync and TryRecoverMediaJob cancel or resume a job later.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    // ── Media generation (video / audio / upscale via the gateway) ───────────
    //
    // Each submission needs a quote accepted through quote_media. Long calls run as background
    // jobs via RunGenerationBackground; the tool returns the placeholder asset ID right away.

    private static object SubmitMediaJob(JsonObject args, string expectedCategory)
    {
        var session = GetSession();
        GetMediaClient();
        var quoteId = args["quoteId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(quoteId))
        {
            // The message names the submit tool from the category: "video" gives generate_video,
            // "audio" gives generate_audio, and any other category (such as "upscale") gives
            // upscale_media.
            throw new InvalidOperationException(QuoteRequired(
                "quote_media",
                expectedCategory == "video" ? "generate_video" : expectedCategory == "audio" ? "generate_audio" : "upscale_media"));
        }

        MediaQuoteEntry entry;
        // The quote stays in _mediaQuotes after this lookup, and the entry is used after the lock
        // is released. AlreadyOpenQuote in StartQuotedJob is what stops one quote from starting a
        // second job.
        lock (_mediaQuoteLock)
        {
            if (!_mediaQuotes.TryGetValue(quoteId!, out entry!))
                throw new InvalidOperationException("Unknown or expired quote. Call quote_media first; quotes cannot be reused across restarts.");
        }

        var quote = entry.Quote;
        // Checks common to every quoted submit run first (expiry, account fingerprint, project,
        // model, prompt, credit cap); the media-specific checks follow.
        CheckQuoteStillHolds(args, session, quote, entry.Fingerprint, entry.ProjectPath, entry.Prompt, "quote_media");
        // The category comparison ignores case, but the echoed operation must match exactly, so
        // "Video" passes here while "Upscale" against "upscale" fails below.
        if (!string.Equals(entry.Category, expectedCategory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Quote {quoteId} is for {entry.Category} operation '{entry.Operation}', not {expectedCategory}. Call quote_media again.");
        var echoOperation = args["operation"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(echoOperation) && !string.Equals(echoOperation, entry.Operation, StringComparison.Ordinal))
            throw new InvalidOperationException($"Quote {quoteId} is for operation '{entry.Operation}', not '{echoOperation}'. Call quote_media again.");
        // Echoed settings are optional. When given, they are parsed with the quote's profile and
        // operation and must deep-equal the quoted settings. A quote with null settings compares
        // against an empty object, so echoing {} passes.
        if (args["settings"] is not null)
        {
            var echoedSettings = ParseMediaSettings(args["settings"], entry.Profile, entry.Operation);
            if (!JsonNode.DeepEquals(quote.Settings ?? new JsonObject(), echoedSettings))
                throw new InvalidOperationException("The settings differ from the accepted quote. Call quote_media again.");
        }
        if (args["inputs"] is not null)
        {
            var echoedInputs = ParseMediaInputs(args["inputs"]);
            // Inputs are compared position by position on role and media ref, so order matters.
            // Quoted [(first, A), (last, B)] against echoed [(last, B), (first, A)] fails at index
            // 0.
            if (echoedInputs.Count != entry.Inputs.Count || echoedInputs.Where((echo, i) =>
                    echo.Item1 != entry.Inputs[i].Role || echo.Item2 != entry.Inputs[i].MediaRef).Any())
            {
                throw new InvalidOperationException("The inputs differ from the accepted quote. Call quote_media again.");
            }
        }

        // Legacy source arguments are refused because the sources were bound at quote time. The
        // one exception is a mediaRef equal to the only quoted input, which is skipped.
        foreach (var legacy in MediaLegacyArgs)
        {
            if (args[legacy] is not null)
                if (legacy == "mediaRef" && entry.Inputs.Count == 1 &&
                    string.Equals(args[legacy]?.GetValue<string>(), entry.Inputs[0].MediaRef, StringComparison.Ordinal))
                {
                    continue;
                }
                else throw new InvalidOperationException($"'{legacy}' is not used with hosted quotes; it was bound at quote_media time. Omit it or call quote_media again.");
        }

        // Sources are looked up again and rehashed here, so a source removed, taken offline or
        // edited after quoting fails before anything is spent.
        var sources = QuotedSources(session, entry.Inputs, "quote_media");
        // Dubbing keeps its source's type, and Single throws unless exactly one source exists. The
        // audio and video categories fix the type. Otherwise the first source's type is used; with
        // no sources, FirstOrDefault yields the default ClipType, which the kind check below then
        // accepts or rejects.
        var outputType = entry.Operation == "dubbing"
            ? sources.Single().Type
            : (entry.Category == "audio" ? ClipType.audio : entry.Category == "video" ? ClipType.video : sources.FirstOrDefault().Type);
        // When the gateway's quote names a result kind, it must agree with the type derived
        // locally. An unknown kind throws rather than falling through.
        var resultKind = quote.ResultKind;
        if (!string.IsNullOrEmpty(resultKind))
        {
            var quotedType = resultKind switch
            {
                "image" => ClipType.image,
                "audio" => ClipType.audio,
                "video" => ClipType.video,
                _ => throw new InvalidOperationException("The gateway returned an unsupported output kind."),
            };
            if (quotedType != outputType)
                throw new InvalidOperationException("The quoted output type does not match this operation. Check the price again.");
        }
        if (outputType is not (ClipType.image or ClipType.audio or ClipType.video))
            throw new InvalidOperationException($"Quote {quoteId} has an unsupported output kind.");
        // Only upscale carries the source duration onto the placeholder; other kinds start at 0
        // and get theirs from probing at landing. HasAudio stays null when there is no source.
        return StartQuotedJob(session, args, quote, entry.Operation, entry.Prompt, "media", outputType,
            new GenerationInput
            {
                SourceAssetIds = entry.Inputs.Select(i => i.MediaRef).ToList(),
                InputRoles = entry.Inputs.Select(i => i.Role).ToList(),
            },
            entry.Category == "upscale" && sources.Count > 0 ? sources[0].Duration : 0,
            // Audio outputs are intrinsically audible; otherwise the first source decides when known.
            entry.Category == "audio" ? true : (sources.Count > 0 ? sources[0].HasAudio : null));
    }

    /// <summary>
    /// What every quoted submit checks before it spends: the quote has not expired, was accepted under this
    /// account and endpoint and for this project, matches the model and prompt the caller echoes, and fits
    /// the caller's cap.
    /// </summary>
    private static void CheckQuoteStillHolds(JsonObject args, ProjectSession session, HostedMediaQuote quote,
        string fingerprint, string projectPath, string prompt, string quoteTool)
    {
        // An ExpiresAt that cannot be parsed counts as expired, as does one at or before the
        // current instant.
        if (!DateTimeOffset.TryParse(quote.ExpiresAt, out var expiresAt) || expiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("That quote has expired. Get a new quote before submitting.");
        var config = ReadGenerationConfig();
        // The fourth item of the current generation config is compared ordinally with the
        // fingerprint stored at quote time; according to the error text, a difference means
        // another account or endpoint.
        if (!string.Equals(fingerprint, config.Item4, StringComparison.Ordinal))
            throw new InvalidOperationException($"That quote was accepted under a different account or endpoint. Call {quoteTool} again.");
        if (!PathEquals(projectPath, session.PackagePath))
            throw new InvalidOperationException($"That quote was accepted for a different project. Call {quoteTool} again.");
        var echoModel = args["model"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(echoModel) && !string.Equals(echoModel, quote.Model, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Quote {quote.QuoteId} is for model '{quote.Model}', not '{echoModel}'. Call {quoteTool} again.");
        // A prompt key holding JSON null reads as null here, so it skips the check just like an
        // absent key; any string given must equal the quoted prompt exactly.
        if (args["prompt"] is not null && (args["prompt"]?.GetValue<string>() ?? "") != prompt)
            throw new InvalidOperationException($"The prompt differs from the accepted quote. Call {quoteTool} again.");
        if (args["maxCredits"] is not null)
        {
            // maxCredits must be a JSON number readable as an int and at least 1. The cap is
            // inclusive: a 12-credit quote passes a cap of 12 and fails a cap of 10.
            if (args["maxCredits"] is not JsonValue maxValue || !maxValue.TryGetValue<int>(out var maxCredits) || maxCredits < 1)
                throw new InvalidOperationException("maxCredits must be a positive integer.");
            if (quote.Credits > maxCredits)
                throw new InvalidOperationException($"The quote is {quote.Credits} credits, above the accepted cap of {maxCredits}.");
        }
    }

    /// <summary>The quoted sources as they stand now; one that is gone, offline or changed since the quote fails.</summary>
    private static List<(string MediaRef, string Sha256, ClipType Type, double Duration, bool? HasAudio, string Path, MediaManifestEntry Media)>
        QuotedSources(ProjectSession session, List<MediaQuotedInput> inputs, string quoteTool)
    {
        // Lookup and path resolution run serialized on the hub; hashing happens afterwards,
        // outside that call. The first missing or offline source throws before any file is hashed.
        var sources = ProjectHub.RunSerialized(() => inputs.Select(input =>
        {
            var media = session.Manifest.Entries.FirstOrDefault(e => e.Id == input.MediaRef)
                ?? throw new InvalidOperationException($"Source {input.MediaRef} is no longer in the project. Call {quoteTool} again.");
            var inputPath = UsablePath(session, media, input.MediaRef);
            if (inputPath is null || !File.Exists(inputPath))
                throw new InvalidOperationException($"Source {input.MediaRef} is offline. Call {quoteTool} again.");
            // The Sha256 comes from the quote, while type, duration and audio presence are read
            // from the manifest as it is now.
            return (input.MediaRef, input.Sha256, media.Type, media.Duration, media.HasAudio, Path: inputPath, Media: media);
        }).ToList());
        foreach (var source in sources)
        {
            TransferPath(session, source.Media, source.MediaRef);
            // The hash is lowercase hex SHA-256 over the whole file, which is read fully into
            // memory, and it is compared ordinally with the quoted hash.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source.Path))).ToLowerInvariant();
            if (!string.Equals(hash, source.Sha256, StringComparison.Ordinal))
                throw new InvalidOperationException($"Source {source.MediaRef} changed since the quote. Call {quoteTool} again.");
        }
        return sources;
    }

    /// <summary>
    /// Saves a quoted submit's placeholder and starts its job in the background; the quote names the model,
    /// settings and credits, the caller the output type and its kind's inputs.
    /// </summary>
    private static object StartQuotedJob(ProjectSession session, JsonObject args, HostedMediaQuote quote, string operation,
        string prompt, string kind, ClipType outputType, GenerationInput input, double duration = 0, bool? hasAudio = null)
    {
        var name = args["name"]?.GetValue<string>();
        var folder = args["folder"]?.GetValue<string>();
        // The placeholder ID is an uppercase GUID; its first eight characters name the output
        // file, for example media/gen-1A2B3C4D.mp4.
        var placeholderId = Guid.NewGuid().ToString().ToUpperInvariant();
        // Only a null name is replaced. The fallback is the prompt's first 30 characters, or
        // "operation (model)" such as "upscale (m1)" when the prompt is blank.
        name ??= !string.IsNullOrWhiteSpace(prompt)
            ? (prompt!.Length > 30 ? prompt[..30] : prompt)
            : operation + " (" + quote.Model + ")";
        var resolvedFolderId = ResolveFolderId(session, folder);
        // The submit key is derived from the placeholder ID and saved in "D" format.
        // TryRecoverMediaJob parses it back in that format, and ConfirmMediaCancellationAsync
        // sends it with the quote ID to cancel.
        var submitKey = SubmitMediaKeyFor(placeholderId);
        {
            // If a job is already open for this quote, its earlier result is returned, and no
            // second placeholder or job is created.
            if (AlreadyOpenQuote(quote.QuoteId) is { } existing)
                return existing;
            // Audio lands as mp3 and images as png; video and any other type fall to mp4.
            var outputExtension = outputType switch
            {
                ClipType.audio => "mp3",
                ClipType.image => "png",
                _ => "mp4",
            };
            input.Prompt = prompt;
            input.Model = quote.Model;
            input.Operation = operation;
            // Settings are flattened to strings through JsonNode.ToString, so a string value is
            // stored without quotes, a nested value as JSON text, and a JSON null as "".
            input.Settings = quote.Settings?.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "") ?? null;
            input.QuoteId = quote.QuoteId;
            input.QuotedCredits = quote.Credits;
            input.SubmitKey = submitKey.ToString("D");
            input.CreatedAt = DateTimeOffset.UtcNow;
            var mediaEntry = new MediaManifestEntry
            {
                Id = placeholderId,
                Name = name,
                Type = outputType,
                Source = MediaSource.Project("media/gen-" + placeholderId[..8] + "." + outputExtension),
                Duration = duration,
                HasAudio = hasAudio,
                FolderId = resolvedFolderId,
                GenerationStatus = "preparing",
                GenerationInput = input
            };
            // This check runs before the manifest is touched, so a missing package path leaves no
            // placeholder behind.
            if (string.IsNullOrEmpty(session.PackagePath))
                throw new InvalidOperationException("Open project has no package path.");
            // The placeholder is saved before the background job starts, so a crash or restart
            // still leaves a manifest entry that TryRecoverMediaJob or TryRecoverImagesJob can pick up.
            lock (_sessionLock)
            {
                session.Manifest.Entries.Add(mediaEntry);
                session.MarkDirty();
                session.Save();
            }
            // The background runner awaits EnqueueAndWaitAsync with kind "media" and the output
            // type's name, while the tool returns the placeholder ID straight away.
            RunGenerationBackground(session, placeholderId, token =>
                EnqueueAndWaitAsync(session, placeholderId, kind, outputType.ToString(), token));
            return GenerationAccepted(placeholderId, $"Generation started. Placeholder asset ID: {placeholderId}. Model: {quote.Model}, {operation}, {quote.Credits} credits quoted.");
        }
    }

    /// <summary>
    /// Pulls the outputs of one completed job into the project — downloads each result,
    /// swaps the placeholder for the first file and adds siblings for the extra
    /// outputs of multi-output models. The manifest changes run serialized on the hub.
    /// </summary>
    private static async Task LandMediaOutputsAsync(ProjectSession session, string placeholderId, string packagePath,
                                                    IReadOnlyList<string> resultUrls, string jobId, ClipType outputType,
                                                    CancellationToken token, GenerationService service)
    {
        // An empty result list counts as a failure before anything is downloaded or any entry
        // changes.
        if (resultUrls.Count == 0)
            throw new InvalidOperationException("Generation succeeded but returned no result URLs.");
        // The status, job ID and result URLs go to the placeholder before the download starts.
        UpdatePlaceholderStatus(session, placeholderId, ImportDownloadingStatus, jobId, resultUrls.ToList());
        var landed = await service.DownloadAndLandAssetsAsync(resultUrls, packagePath!, placeholderId, token)
                                       .ConfigureAwait(false);

        // Only the first landed file is probed. Every sibling below receives that same probe
        // result, while image siblings read their own file's dimensions.
        var probed = await ProbeLandedMediaAsync(landed[0], outputType, token).ConfigureAwait(false);

        // If the placeholder was removed while the job ran, the downloaded files are left alone,
        // and nothing is added or saved.
        ProjectHub.RunSerialized(() => { lock (_sessionLock)
        {
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == placeholderId);
            if (entry is null) return;
            // Whether the entry already carried its pixel dimensions.
            var sourcedSizeKnown = HasSourceSize(entry);
            entry.Source = MediaSource.Project("media/" + Path.GetFileName(landed[0]));
            entry.GenerationStatus = CompletedGenerationStatus();
            GenerationEntryGuard.Touch(entry);
            entry.Type = outputType;
            ApplyProbedMetadata(entry, probed, landed[0], outputType);
            // The dimension flag was read before ApplyProbedMetadata wrote the new sizes, so the
            // refit sees the state from before landing.
            RefitClipsPlacedBeforeSize(session, entry, sourcedSizeKnown);
            {
                var gi = entry.GenerationInput;
                if (gi is not null && !string.IsNullOrEmpty(jobId))
                    gi.BackendJobId = jobId;
            }

            var input = entry.GenerationInput;
            // Sibling IDs come from the job ID, or from the placeholder ID when there is none,
            // plus the output index. Landing the same job twice therefore finds and updates the
            // same siblings instead of adding duplicates.
            var siblingGroupId = !string.IsNullOrEmpty(jobId) ? "job:" + jobId : "placeholder:" + placeholderId;
            // Output 0 is the placeholder itself, so siblings start at index 1 and are named from
            // 2 upward, for example "Clip 2" and "Clip 3".
            for (var i = 1; i < landed.Count; i++)
            {
                var siblingId = SiblingMediaOutputId(siblingGroupId, i);
                var sibling = session.Manifest.Entries.FirstOrDefault(e => e.Id == siblingId);
                if (sibling is null)
                {
                    // A new sibling gets copied settings, source and role collections, so editing
                    // one entry's collections leaves the other's unchanged. BackendJobId,
                    // OutputIndex and ResultUrls identify this sibling's own output.
                    sibling = new MediaManifestEntry
                    {
                        Id = siblingId,
                        Name = entry.Name + " " + (i + 1),
                        Type = outputType,
                        Source = MediaSource.Project("media/" + Path.GetFileName(landed[i])),
                        Duration = 0,
                        FolderId = entry.FolderId,
                        GenerationInput = new GenerationInput
                        {
                            Prompt = input?.Prompt ?? "",
                            Model = input?.Model ?? "",
                            Operation = input?.Operation,
                            Settings = input?.Settings is null ? null : new Dictionary<string, string>(input.Settings),
                            SourceAssetIds = input?.SourceAssetIds is null ? null : new List<string>(input.SourceAssetIds),
                            InputRoles = input?.InputRoles is null ? null : new List<string>(input.InputRoles),
                            QuoteId = input?.QuoteId,
                            QuotedCredits = input?.QuotedCredits,
                            ChargedCredits = input?.ChargedCredits,
                            BackendJobId = jobId,
                            OutputIndex = i,
                            ResultUrls = resultUrls.ToList(),
                            CreatedAt = input?.CreatedAt
                        }
                    };
                    session.Manifest.Entries.Add(sibling);
                }
                else
                {
                    sibling.Source = MediaSource.Project("media/" + Path.GetFileName(landed[i]));
                    sibling.GenerationStatus = CompletedGenerationStatus();
                    GenerationEntryGuard.Touch(sibling);
                    sibling.Type = outputType;
                    {
                        var gi = sibling.GenerationInput;
                        if (gi is not null && !string.IsNullOrEmpty(jobId))
                            gi.BackendJobId = jobId;
                    }
                }
                ApplyProbedMetadata(sibling, probed, landed[i], outputType);
            }
            // One save covers the placeholder and all sibling changes together.
            session.MarkDirty();
            session.Save();
        } });
    }

    /// <summary>
    /// Probes a landed video/audio asset for its media duration, source dimensions, frame rate
    /// and audio presence. Never throws: on probe failure the values stay unset (audio outputs
    /// still count as audible).
    /// </summary>
    private static async Task<ProbedMedia> ProbeLandedMediaAsync(string landedPath, ClipType outputType,
                                                                 CancellationToken token)
    {
        // Still images never need ffprobe.
        if (outputType == ClipType.image)
            return new ProbedMedia(null, null, null, null, false);
        try
        {
            var probed = await new Dalrenor.Media.FfmpegMediaProbe().ProbeAsync(landedPath, token)
                                     .ConfigureAwait(false);
            // A duration of zero or less is reported as unknown rather than stored as 0.
            return new ProbedMedia(probed.DurationSeconds > 0 ? probed.DurationSeconds : null,
                                   probed.Width, probed.Height, probed.Fps, probed.HasAudio);
        }
        catch { return new ProbedMedia(null, null, null, null, outputType == ClipType.audio ? true : null); }
    }

    /// <summary>
    /// Writes probed duration, pixel dimensions, frame rate and audio presence onto one landed
    /// asset entry. Images instead get a zero duration and the dimensions of their landed file.
    /// </summary>
    private static void ApplyProbedMetadata(MediaManifestEntry entry, ProbedMedia probed,
                                            string landedPath, ClipType outputType)
    {
        // Images ignore the probe result completely.
        if (outputType == ClipType.image)
        {
            entry.Duration = 0d;
            ApplyImageDimensions(entry, landedPath);
            return;
        }
        // Only probed values that are not null overwrite the entry. An upscaled 8.5-second clip
        // whose probe fails keeps the 8.5 and HasAudio it received at submit.
        if (probed.Duration is { } d) entry.Duration = d;
        if (probed.Width is { } w) entry.SourceWidth = w;
        if (probed.Height is { } h) entry.SourceHeight = h;
        if (probed.Fps is { } fps) entry.SourceFps = fps;
        if (probed.HasAudio is { } audio) entry.HasAudio = audio;
    }

    private static async Task ConfirmMediaCancellationAsync(ProjectSession session, string id)
    {
        var input = ProjectHub.RunSerialized(() => session.Manifest.Entries.FirstOrDefault(e => e.Id == id)?.GenerationInput);
        // Entries that are missing, lack generation input or hold a non-media operation return
        // without contacting the gateway.
        if (input is null || !IsMediaOperation(input.Operation)) return;
        var client = GetMediaClient();
        // A quote ID with a parseable submit key is used first, so a submission can be cancelled
        // even before a backend job ID is known. Otherwise the backend job ID is used; with
        // neither, the call throws. The balance refresh runs only after a cancel call returns.
        if (!string.IsNullOrEmpty(input.QuoteId) && Guid.TryParse(input.SubmitKey, out var submitKey))
            await client.CancelSubmissionAsync(input.QuoteId, submitKey).ConfigureAwait(false);
        else if (!string.IsNullOrEmpty(input.BackendJobId))
            await client.CancelJobAsync(input.BackendJobId).ConfigureAwait(false);
        else
            throw new Dalrenor.Generation.GenerationException("No saved submission was found.");
        RefreshImageBalance();
    }

    /// <summary>Re-registers a saved media job (result URLs, a backend job or a quoted
    /// submission) with the hosted watcher so it resumes after a restart.</summary>
    private static bool TryRecoverMediaJob(ProjectSession session, MediaManifestEntry entry, string? packagePath)
    {
        var gi = entry.GenerationInput;
        if (!IsMediaJob(entry) || gi is null) return false;
        if (TryGetMediaClient() is null)
            throw new InvalidOperationException(GenerationUnavailableMessage());
        var resultUrls = gi.ResultUrls;
        var jobId = gi.BackendJobId;
        var hasSubmit = Guid.TryParseExact(gi.SubmitKey, "D", out _);
        // The job can resume from saved result URLs, from a backend job ID, or from a quote ID
        // with a valid "D"-format submit key. With none of these, false is returned and nothing is
        // registered.
        if (resultUrls is not { Count: > 0 } && string.IsNullOrEmpty(jobId) &&
            (string.IsNullOrEmpty(gi.QuoteId) || !hasSubmit)) return false;
        var placeholderId = entry.Id;
        var outputType = entry.Type;
        RememberHostedJob(session, placeholderId, "media", outputType.ToString(), false);
        // A saved cancellation request is copied onto the re-registered pending job, so the
        // watcher sees it after the restart.
        if (gi.CancelRequested == true)
            PendingGenerations!.Update(placeholderId, job => job.CancelRequested = true);
        EnsureHostedWatcher();
        return true;
    }

    // ── Multicam group editing ───────────────────────────────────────────────

    private static object ManageMulticam(JsonObject args)
    {
        // create is checked first, so when both create and ungroup are objects, only create runs.
        // A value that is not a JSON object counts as absent.
        if (args["create"] is JsonObject create)
            return ManageMulticamCreate(create);
        if (args["ungroup"] is JsonObject ungroup)
            return ManageMulticamUngroup(ungroup);
        throw new InvalidOperationException("manage_multicam: pass create or ungroup.");
    }
}
