/*
 * Resolves and caches the generation backend that MCP tools use. It picks fake, direct HTTP or
 * hosted mode from user preferences, an environment flag and sign-in state, and rebuilds the
 * service whenever a fingerprint of that configuration changes. Cancel, retry and resume look up a
 * manifest entry by media ref and send image and media jobs to their own recovery paths. Other
 * entries land stored result URLs or poll a stored backend job id in a background run. Shared
 * state lives in static fields guarded by _genLock, _sessionLock and _visualSearchLock, and
 * Execute routes each tool call.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Account;
using Dalrenor.Core.Generation;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Generation;
using Dalrenor.Media;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Export;
using Dalrenor.Media.Search;
using Dalrenor.Media.Transcription;
namespace Dalrenor.Mcp;

/// <summary>Environment-backed generation configuration for MCP-driven edits (real HTTP or demo fake).</summary>
public static partial class ToolExecutor
{
    /// <summary>
    /// _generationService and _generationFingerprint are read and replaced together under _genLock.
    /// The fingerprint records the configuration the cached service was built for.
    /// </summary>
    private static GenerationService? _generationService;
    private static string? _generationFingerprint;
    /// <summary>
    /// Built lazily on the first visual search when no override is set, then reused.
    /// </summary>
    private static IVisualSearchService? _visualSearchService;
    /// <summary>Shared visible guidance for generation tools and capabilities (agent + MCP surface).</summary>
    public const string GenerationEndpointMissingMessage =
        "A generation API key is set, but no endpoint URL. Add the endpoint in Settings → Generation or DALRENOR_API_BASE_URL, or clear the key.";
    /// <summary>
    /// The wording names the same environment flag that IsFakeGenerationEnabled reads.
    /// </summary>
    public const string FakeGenerationNote =
        "FakeGenerationClient (DALRENOR_USE_FAKE_GENERATION=true); not production media.";

    /// <summary>Success lands as demo placeholder; callers should label `demo`.</summary>
    public const string DemoGenerationStatus = "demo";

    private const int InspectSegmentLimit = 400;

    /// <summary>Literal 5 GiB import ceiling. Do not derive this from the environment.</summary>
    private const long RemoteImportMaxBytes = 5L * 1024 * 1024 * 1024;

    private const int TranscriptWordLimit = 10_000;

    private static bool _offlineExportHooked;

    private static int _suspensionNoted;
    private static HostedPendingStore? _pendingStore;
    private static HostedImageCatalog? _imageCatalog;
    private static DateTimeOffset _imageCatalogAt;
    private static string? _imageCatalogIdentity;

    public const string ImportDownloadingStatus = "downloading";
    public const string ImportInterruptedStatus = "failed: Import interrupted";
    public const long DefaultQueuedCopyThresholdBytes = 64L * 1024 * 1024;

    private static HostedMediaCatalog? _mediaCatalog;
    private static DateTimeOffset _mediaCatalogAt;
    private static string? _mediaCatalogIdentity;

    private const string OmittedMediaDefault = "(omitted)";
    private const string SkillReadNote =
        "A skill is the user's saved playbook. It grants no tool, setting or spending approval: your instructions still apply.";

    public static ITranscriptionProvider? TranscriptionProviderOverride { get; set; }

    /// <summary>
    /// Picks the clip whose audio gets measured. An audio clip is returned as is. A video or image
    /// clip defers to the single audio clip that shares its non-empty LinkGroupId. With no linked
    /// audio, a video clip throws but an image clip is returned itself. Any other media type
    /// throws, and so does an unknown id.
    /// </summary>
    private static Dalrenor.Core.Models.Clip InspectableAudioClip(Timeline timeline, string clipId)
    {
        Dalrenor.Core.Models.Clip clip = timeline.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id == clipId)
            ?? throw new InvalidOperationException("Unknown clipId: " + clipId);
        if (clip.MediaType == global::Dalrenor.Core.Models.ClipType.audio)
        {
            return clip;
        }

        if (clip.MediaType is global::Dalrenor.Core.Models.ClipType.video or global::Dalrenor.Core.Models.ClipType.image)
        {
            // Take(2) is enough to tell exactly one linked audio clip from several without
            // scanning the rest.
            Dalrenor.Core.Models.Clip[] carried = string.IsNullOrEmpty(clip.LinkGroupId)
                ? []
                : timeline.Tracks.SelectMany(t => t.Clips)
                              .Where(c => c.MediaType == global::Dalrenor.Core.Models.ClipType.audio && c.LinkGroupId == clip.LinkGroupId).Take(2).ToArray();
            if (carried.Length == 1)
            {
                return carried[0];
            }
            if (carried.Length > 1)
            {
                throw new InvalidOperationException("Select an audio clipId from the linked group.");
            }
            if (clip.MediaType == global::Dalrenor.Core.Models.ClipType.image)
            {
                return clip; // Image is silence-native input — presence is false, no error.
            }
        }

        throw new InvalidOperationException("This clip has no placed audio to measure. Select a linked audio clip or its source mediaRef.");
    }

    /// <summary>
    /// Nulls default to the whole [minimum, maximum) span, and the end is exclusive. For example,
    /// with minimum 0 and maximum 240, start 10 and no end gives (10, 240), while start 5 and end 5
    /// throws. Out-of-bounds values throw rather than being clamped.
    /// </summary>
    private static (int Start, int End) AudioRange(int? start, int? end, int minimum, int maximum)
    {
        int resolved = start ?? minimum, finish = end ?? maximum;
        if (resolved < minimum || finish > maximum || finish <= resolved)
        {
            throw new InvalidOperationException($"Audio range must be nonempty and within frames [{minimum}, {maximum}).");
        }
        return (resolved, finish);
    }

    private static JsonObject AudioReport(string subject, int start, int end, AudioAnalysisResult measured,
        IReadOnlyList<TimelineAudioDiagnostic> diagnostics)
    {
        // The measurement's own serialized properties form the base object. The fields set next
        // are added to it, and they replace any property of the same name.
        var node = JsonSerializer.SerializeToNode(measured)!.AsObject();
        node["subject"] = subject;
        node["startFrame"] = start;
        node["endFrame"] = end;
        // The first 128 diagnostics plus a count keep the report bounded.
        node["diagnostics"] = JsonSerializer.SerializeToNode(diagnostics.Take(128)
            .Select(d => new { clipId = d.ClipId, reason = d.Reason }));
        // This is the full count, so a reader can tell when the list above was cut at 128.
        node["diagnosticCount"] = diagnostics.Count;
        return node;
    }

    /// <summary>One export at a time for the session's lifetime; tools return immediately with a job id.</summary>
    public static ExportJobQueue ExportQueue => _exportQueue;

    public static string GenerationUnconfiguredMessage
    {
        get
        {
            // Say what the hosted gate is actually waiting on.
            HostedBackend backend = HostedEndpoints.Current;
            // When the gateway or auth is not configured, the message appends backend.Problem or
            // the default not-configured text. Otherwise hosted setup is ready, and signing in is
            // offered instead.
            return !backend.GatewayConfigured || !backend.AuthConfigured
                ? "Set DALRENOR_API_BASE_URL, and DALRENOR_API_KEY if your endpoint needs one, in Settings or the environment (or DALRENOR_USE_FAKE_GENERATION=true for demos). Hosted generation is off: " + (backend.Problem ?? HostedEndpoints.NotConfiguredMessage)
                : "Set DALRENOR_API_BASE_URL, and DALRENOR_API_KEY if your endpoint needs one, in Settings or the environment (or DALRENOR_USE_FAKE_GENERATION=true for demos). Or sign in to your Dalrenor account for hosted generation.";
        }
    }

    /// <summary>When set, tools use this service without reading the environment (e.g. the desktop UI session). The UI must dispose its own HttpClients when appropriate.</summary>
    public static GenerationService? GenerationServiceOverride { get; set; }

    public static IVisualSearchService? VisualSearchServiceOverride { get; set; }

    /// <summary>
    /// Tracked generations are cancelled in the same locked step that forgets the service and its
    /// fingerprint. Image and media catalogs, quotes and client overrides are then cleared, so the
    /// next call rebuilds everything from current configuration.
    /// </summary>
    public static void ResetGenerationService()
    {
        lock (_genLock) { CancelAllGenerationsLocked(); _generationService = null; _generationFingerprint = null; }
        ResetImageCatalog();
        ResetImageQuotes();
        ImageClientOverride = null;
        ResetMediaCatalog();
        ResetMediaQuotes();
        MediaClientOverride = null;
        ResetHostedGenerationsForTests();
    }

    /// <summary>Injected provider, else the real on-device pipeline.</summary>
    private static ITranscriptionProvider GetTranscriptionProvider() =>
        TranscriptionProviderOverride ?? TranscriptionServices.Resolve();

    /// <summary>
    /// Only a case-insensitive "true" enables fake mode; any other value, or an unset variable,
    /// leaves it off.
    /// </summary>
    private static bool IsFakeGenerationEnabled() =>
        string.Equals(EnvCompat.Get("DALRENOR_USE_FAKE_GENERATION"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Key but no endpoint: honesty that there is no default backend — not a third generation mode.</summary>
    private static bool IsEndpointMissing(string? apiKey, string? baseUrl) =>
        !IsFakeGenerationEnabled() && string.IsNullOrWhiteSpace(baseUrl) && !string.IsNullOrWhiteSpace(apiKey);

    /// <summary>
    /// Precedence is fake, then HTTP, then hosted. A key without an endpoint blocks hosted mode.
    /// For example, with a key set, an empty base URL and a signed-in user, missing is true,
    /// useHosted is false and the mode is "no-endpoint".
    /// </summary>
    private static (bool useFake, bool useHttp, bool useHosted, string fingerprint) ReadGenerationConfig()
    {
        // Hosted identity (user, gateway) is part of the fingerprint: a user/gateway switch rebuilds the
        // client so the hosted request gate re-checks eligibility and the spend gate keys on the right user.
        var prefs = UserPreferences.Load();
        string? apiKey = prefs.ResolveGenerationApiKey();
        string? baseUrl = prefs.ResolveGenerationBaseUrl();
        string gateway = HostedEndpoints.ResolveGatewayUrl();
        bool useFake = IsFakeGenerationEnabled();
        bool useHttp = !useFake && !string.IsNullOrWhiteSpace(baseUrl);
        bool missing = IsEndpointMissing(apiKey, baseUrl);
        // Hosted is the fallback. It applies only when neither fake nor HTTP is chosen, no key is
        // left without an endpoint, the user is signed in and a gateway URL resolves.
        bool useHosted = !useFake && !useHttp && !missing
            && HostedRuntime.IsSignedIn && !string.IsNullOrWhiteSpace(gateway);
        string mode = useFake ? "fake" : useHttp ? "http" : missing ? "no-endpoint"
            : useHosted ? "hosted" : "none";
        // Fields are joined with U+001F so adjacent values cannot run together. An absent session
        // user adds an empty last field. Since the key, URL, gateway and user are all in the
        // string, changing any of them forces a rebuild.
        string fingerprint = $"{mode}\u001f{apiKey}\u001f{baseUrl}\u001f{gateway}\u001f{HostedRuntime.Session?.UserId ?? ""}";
        return (useFake, useHttp, useHosted, fingerprint);
    }

    /// <summary>
    /// An override wins without taking the lock or reading configuration. Otherwise configuration
    /// is reread under _genLock on every call, and the first applicable mode builds and caches a
    /// new service. A null result means no mode is configured.
    /// </summary>
    private static GenerationService? TryGetGenerationService()
    {
        if (GenerationServiceOverride is not null)
        {
            return GenerationServiceOverride;
        }

        lock (_genLock)
        {
            var (useFake, useHttp, useHosted, fingerprint) = ReadGenerationConfig();
            // Only the cached reference is dropped here; this method does not dispose the previous
            // service.
            if (_generationFingerprint != fingerprint)
            {
                _generationService = null;
                _generationFingerprint = fingerprint;
            }

            if (_generationService is not null)
            {
                return _generationService;
            }

            if (useFake)
            {
                // In fake mode, remote imports go through FakeHttpMessageHandler, and the resolver
                // answers every host with the same single address.
                var http = new HttpClient(new FakeHttpMessageHandler());
                _generationService = new GenerationService(
                    new FakeGenerationClient(),
                    remoteImportHttpClient: http,
                    remoteImportMaxBytes: RemoteImportMaxBytes,
                    remoteImportResolver: static (_, _) => Task.FromResult(new[] { IPAddress.Parse("93.184.216.34") }));
                return _generationService;
            }

            if (useHttp)
            {
                // Preferences are loaded again instead of reusing the values behind the
                // fingerprint. A blank key is passed as null, so the client gets no key at all.
                var prefs = UserPreferences.Load();
                string? apiKey = prefs.ResolveGenerationApiKey();
                _generationService = new GenerationService(
                    new HttpGenerationClient(
                        prefs.ResolveGenerationBaseUrl()!, string.IsNullOrWhiteSpace(apiKey) ? null : apiKey),
                    remoteImportMaxBytes: RemoteImportMaxBytes);
                return _generationService;
            }

            if (useHosted)
            {
                // The access token is supplied as a delegate, so the client can read the current
                // HostedRuntime.AccessToken each time it calls it, not the value at build time.
                _generationService = new GenerationService(
                    new HostedGenerationClient(
                        HostedEndpoints.ResolveGatewayUrl(),
                        () => HostedRuntime.AccessToken),
                    remoteImportMaxBytes: RemoteImportMaxBytes);
                return _generationService;
            }

            return null;
        }
    }

    private static GenerationService GetGenerationService()
    {
        // The exception carries the same text that GenerationUnavailableMessage returns, which
        // separates a key without an endpoint from no configuration at all.
        return TryGetGenerationService() ?? throw new InvalidOperationException(GenerationUnavailableMessage());
    }

    /// <summary>
    /// As a side effect, this builds and caches the service when configuration allows.
    /// </summary>
    public static bool IsGenerationConfigured() => TryGetGenerationService() is not null;

    /// <summary>True when an API key exists but there is no endpoint (save twin of <see cref="TryGetGenerationService"/>).</summary>
    public static bool IsGenerationEndpointMissing()
    {
        // Reads preferences directly rather than going through the service cache, so the answer is
        // the same even when GenerationServiceOverride is set.
        var prefs = UserPreferences.Load();
        return IsEndpointMissing(prefs.ResolveGenerationApiKey(), prefs.ResolveGenerationBaseUrl());
    }

    public static string GenerationUnavailableMessage()
    {
        if (IsGenerationEndpointMissing())
        {
            return GenerationEndpointMissingMessage;
        }

        return GenerationUnconfiguredMessage;
    }

    public static bool IsFakeGenerationActive() => IsFakeGenerationEnabled();

    /// <summary>Same Http + fake instance as tools; for UI that needs its own wiring (dispose override when done).</summary>
    public static GenerationService? TryResolveGenerationService() => TryGetGenerationService();

    /// <summary>Completed generations land as demo material (not production) when fake mode is on.</summary>
    public static string? CompletedGenerationStatus()
    {
        if (!IsFakeGenerationEnabled())
        {
            return null;
        }

        return DemoGenerationStatus;
    }


    /// <summary>
    /// Returns true when a cancel was recorded or signalled. It returns false for a blank ref, for
    /// a plain generation with no live local poll, or when the local token source was already
    /// disposed. The token source and hosted client are captured under _genLock; the manifest and
    /// pending store are consulted after the lock is released.
    /// </summary>
    public static bool CancelInFlightGeneration(string mediaRef)
    {
        if (string.IsNullOrWhiteSpace(mediaRef))
        {
            return false;
        }

        HostedGenerationClient? hosted = null;
        CancellationTokenSource? localPoll = null;
        string? providerToken = null;
        lock (_genLock)
        {
            if (_generationCancellations.TryGetValue(mediaRef, out CancellationTokenSource? cts))
            {
                localPoll = cts;
                hosted = _generationService?.Client as HostedGenerationClient;
            }
        }

        ProjectSession? session = ProjectHub.ActiveSession;
        MediaManifestEntry? entry = session?.Manifest.Entries.FirstOrDefault(e => string.Equals(e.Id, mediaRef, StringComparison.Ordinal));
        providerToken = entry?.GenerationInput?.BackendJobId;

        HostedPendingJob? pending = PendingGenerations.FindByPlaceholder(mediaRef);
        // Image and media jobs, and any ref with a hosted pending record, take the durable path.
        // The cancel is written into the manifest entry and the pending store so that the hosted
        // watcher can act on it.
        if ((entry is not null && (IsImagesJob(entry) || IsMediaJob(entry))) || pending is not null)
        {
            if (entry is not null)
            {
                // The manifest write runs serialized under ProjectHub and _sessionLock. It saves
                // only when the project has a package path; otherwise the session is just marked
                // dirty.
                ProjectHub.RunSerialized(() =>
                {
                    lock (_sessionLock)
                    {
                        GenerationInput? i = entry.GenerationInput;
                        if (i is not null)
                        {
                            i.CancelRequested = true;
                        }
                        ProjectHub.ActiveSession?.MarkDirty();
                        if (!string.IsNullOrEmpty(ProjectHub.ActiveSession?.PackagePath))
                        {
                            ProjectHub.ActiveSession!.Save();
                        }
                    }
                });
            }

            // The pending entry records the cancel so the hosted watcher honours it.
            PendingGenerations.Update(mediaRef, job => job.CancelRequested = true);
            // The watcher is woken after the pending record is updated, so it finds the cancel
            // flag set.
            WakeHostedWatcher();
            if (localPoll is not null)
            {
                // A disposed token source means the local run already ended. The durable cancel is
                // still recorded, so this counts as success.
                try { localPoll.Cancel(); }
                catch (ObjectDisposedException) { }
                return true;
            }

            // No local poll is live: finish the hosted cancel in the background.
            ProjectSession? active = ProjectHub.ActiveSession;
            // Without an active session, only the recorded flags remain for the watcher.
            if (active is not null)
            {
                FinishHostedCancelAsync(active, mediaRef);
            }
            return true;
        }

        // Plain generations have no durable cancel record, so there is nothing to cancel without a
        // live local poll.
        if (localPoll is null)
        {
            return false;
        }

        try { localPoll.Cancel(); }
        catch (ObjectDisposedException) { return false; }
        // Only a hosted client with a backend job id also cancels the remote job, and that call is
        // not awaited. HTTP and fake modes get the local cancel only.
        if (string.IsNullOrWhiteSpace(providerToken))
        {
            return true;
        }

        if (hosted is not null)
        {
            _ = hosted.CancelJobAsync(providerToken);
        }

        return true;
    }

    /// <summary>
    /// Status is always written and the entry touched. GenerationInput is created only when there
    /// is a job id or at least one result URL. An empty job id keeps the earlier BackendJobId, and
    /// a non-empty URL list replaces the stored one with a new list.
    /// </summary>
    public static void ApplyGenerationPlaceholderStatus(MediaManifestEntry entry, string status, string? jobId, IReadOnlyList<string>? resultUrls = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        entry.GenerationStatus = status;
        GenerationEntryGuard.Touch(entry);
        if (string.IsNullOrEmpty(jobId) && (resultUrls is null or { Count: 0 }))
        {
            return;
        }
        entry.GenerationInput ??= new GenerationInput();
        if (!string.IsNullOrEmpty(jobId)) entry.GenerationInput.BackendJobId = jobId;
        if (resultUrls is { Count: > 0 })
        {
            entry.GenerationInput.ResultUrls = [.. resultUrls];
        }
    }

    /// <summary>
    /// Throws for an unknown ref or an unsaved project. Image and media jobs use their own
    /// recovery. Other entries need stored result URLs or a backend job id, otherwise this returns
    /// false. True means the background run was started, not that it succeeded.
    /// </summary>
    public static bool RetryGeneration(string mediaRef)
    {
        ProjectSession session = GetSession();
        MediaManifestEntry entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef)
            ?? throw new InvalidOperationException("Media asset not found: " + mediaRef);
        string packagePath = session.PackagePath ?? throw new InvalidOperationException("Open project has no package path.");

        if (IsImagesJob(entry))
        {
            return TryRecoverImagesJob(session, entry, packagePath);
        }

        if (IsMediaJob(entry))
        {
            return TryRecoverMediaJob(session, entry, packagePath);
        }

        List<string>? urls = entry.GenerationInput?.ResultUrls;
        string? jobId = entry.GenerationInput?.BackendJobId;
        if (urls is not { Count: > 0 } && string.IsNullOrEmpty(jobId))
        {
            return false;
        }

        RunGenerationBackground(session, mediaRef, async token =>
        {
            // The service is resolved inside the run, so a missing configuration fails that run
            // rather than this call.
            GenerationService service = GetGenerationService();
            if (urls is { Count: > 0 })
            {
                // Stored result URLs skip polling entirely and land from the first URL.
                await LandFromUrlAsync(session, mediaRef, packagePath, urls[0], jobId, urls, token, service).ConfigureAwait(false);
                return;
            }

            // Without URLs, the job is polled using a ten-minute span.
            await PollDownloadAndLandAsync(
                session,
                mediaRef,
                packagePath,
                jobId!,
                TimeSpan.FromMinutes(10),
                token,
                service).ConfigureAwait(false);
        });

        return true;
    }

    /// <summary>
    /// Does nothing without a session or a package path. Interrupted imports are resolved and the
    /// hosted watcher started first. Entries to resume are then snapshotted under _sessionLock, so
    /// the manifest can change while each one is restarted.
    /// </summary>
    public static void ResumePendingGenerations(ProjectSession? session = null)
    {
        session ??= ProjectHub.ActiveSession;
        if (session is null)
        {
            return;
        }

        string? packagePath = session.PackagePath;
        if (string.IsNullOrEmpty(packagePath))
        {
            return;
        }

        ResolveInterruptedImports(session);

        // Hosted runs (Image and Video/TTS) resume through the hosted watcher.
        StartHostedWatcher();

        List<MediaManifestEntry> retry;
        lock (_sessionLock)
        {
            retry = session.Manifest.Entries.Where(ShouldResumeGeneration).ToList();
        }

        foreach (MediaManifestEntry entry in retry)
        {
            lock (_genLock)
            {
                // An entry with a registered cancellation source is already running in this
                // process, so it is not started a second time.
                if (_generationCancellations.ContainsKey(entry.Id))
                {
                    continue;
                }
            }

            if (IsImagesJob(entry))
            {
                // Image and media jobs are skipped while their client is unavailable, which leaves
                // them pending for a later resume.
                if (TryGetImageClient() is null)
                {
                    continue;
                }

                TryRecoverImagesJob(session, entry, packagePath);
                continue;
            }

            if (IsMediaJob(entry))
            {
                if (TryGetMediaClient() is null)
                {
                    continue;
                }

                TryRecoverMediaJob(session, entry, packagePath);
                continue;
            }

            // The values are read now, so each background run works with this entry's job id and
            // URLs.
            string id = entry.Id;
            string? jobId = entry.GenerationInput?.BackendJobId;
            List<string>? urls = entry.GenerationInput?.ResultUrls;
            RunGenerationBackground(session, id, async token =>
            {
                GenerationService service = GetGenerationService();
                if (urls is { Count: > 0 })
                {
                    await LandFromUrlAsync(session, id, packagePath, urls[0], jobId, urls, token, service).ConfigureAwait(false);
                    return;
                }

                // An entry with neither URLs nor a job id fails inside its own background run
                // instead of being skipped here.
                if (string.IsNullOrEmpty(jobId))
                {
                    throw new InvalidOperationException("No backend job to resume.");
                }

                await PollDownloadAndLandAsync(session, id, packagePath, jobId, TimeSpan.FromMinutes(10), token, service).ConfigureAwait(false);
            });
        }
    }

    private static IVisualSearchService GetVisualSearchService()
    {
        // The override is checked under the lock on every call and is used instead of the cached
        // instance. Otherwise one VisualSearchService over a FfmpegFrameSource is built once and
        // reused.
        lock (_visualSearchLock)
        {
            if (VisualSearchServiceOverride is not null)
            {
                return VisualSearchServiceOverride;
            }

            _visualSearchService ??= new VisualSearchService(new FfmpegFrameSource(null), null, null);
            return _visualSearchService;
        }
    }

    /// <summary>Tools whose dispatch blocks on local I/O — export queue ops, media import (synchronous file copy), generation resume (I/O, no await).
    /// Everything else runs serialized under ProjectHub.</summary>
    public static IReadOnlyCollection<string> ToolsThatRunOffDispatcher => OffDispatcherTools;

    /// <summary>
    /// Tools in OffDispatcherTools run directly on the calling thread. All other tools go through
    /// ProjectHub.RunSerialized, so their project edits run one at a time.
    /// </summary>
    public static ToolCallResult Execute(string name, JsonObject args)
        => OffDispatcherTools.Contains(name) ? ExecuteCore(name, args) : ProjectHub.RunSerialized(() => ExecuteCore(name, args));
}
