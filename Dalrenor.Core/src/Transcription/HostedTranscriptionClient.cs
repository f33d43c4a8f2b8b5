/*
 * Drives a resumable hosted transcription in which a saved request record, held through a lease
 * from the request store, moves through these stages: create an upload, send 4 MiB parts, finalize
 * to get a credit quote, create a job, poll its status and fetch the result. After each stage
 * obtains a server identifier, it is written to the record and saved, so ResumePendingAsync can
 * later continue from the last saved stage instead of starting over. Every HTTP call goes through
 * SendAsync, which adds a bearer token and optional idempotency key, and ReadAsync, which turns
 * non-success responses into HostedApiException. Most calls are wrapped in RetryAsync with
 * doubling delays. A static Active map, shared by all instances, lets CancelActiveAsync cancel
 * every running request and wait briefly; a canceled run marks its record CancelRequested and
 * tries to settle it with the server.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrenor.Core.Account;

namespace Dalrenor.Core.Transcription;

/// <summary>
/// Sends the platform's already PCM-aligned WAV bytes to the protected hosted endpoints.
/// The server revalidates the WAV shape and computes the authoritative quote and later charge.
/// </summary>
public sealed class HostedTranscriptionClient
{
    /// <summary>
    /// Upload part size of 4,194,304 bytes; a resumed upload recomputes part ordinals and offsets
    /// from this value, so the same value must be in force as when the stored parts were sent.
    /// </summary>
    public const int PartBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Sent as pricingVersion in every payload JobPayload builds, for both job creation and
    /// submission cancellation.
    /// </summary>
    public const string PriceVersion = "stt-local-v1";
    /// <summary>
    /// Camel-case names for request bodies, case-insensitive property matching when reading
    /// responses, and null properties left out of written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Keyed by a Guid created per RunAsync call; RunAsync adds the entry before any work and
    /// removes it in its finally block.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, ActiveRequest> Active = new();
    /// <summary>
    /// Pairs a run's linked token source with a completion signal; RunContinuationsAsynchronously
    /// keeps the TrySetResult in RunAsync's finally from running CancelActiveAsync's continuation
    /// inline.
    /// </summary>
    private sealed class ActiveRequest(CancellationTokenSource cancel)
    {
        public CancellationTokenSource Cancel { get; } = cancel;
        public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    private readonly HttpClient _http;
    /// <summary>
    /// The token delegate is called on every SendAsync, so a refreshed token is picked up by the
    /// next request, including a retried one.
    /// </summary>
    private readonly string _baseUrl; private readonly Func<string?> _accessToken;
    /// <summary>
    /// The account delegate is compared against each record's AccountId by SameAccount.
    /// </summary>
    private readonly Func<string?> _accountId; private readonly HostedTranscriptionRequestStore _requests;
    /// <summary>
    /// Waits used between retries and between status polls; injectable so waits can be replaced.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    public HostedTranscriptionClient(
        string baseUrl, Func<string?> accessToken, HttpClient? httpClient = null,
        HostedTranscriptionRequestStore? requests = null, Func<string?>? accountId = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        // Trimming lets paths that start with '/' be appended directly; a base ending in '/' would
        // otherwise produce '//v1/...'.
        _baseUrl = baseUrl.TrimEnd('/');
        _accessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
        // On the default client a timeout surfaces as TaskCanceledException, which RetryAsync
        // counts as retryable.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        _requests = requests ?? new(null);
        // With no session this yields null, which Account() turns into an authentication_required
        // error.
        _accountId = accountId ?? (() => HostedRuntime.Session?.UserId);
        _delay = delay ?? ((gap, ct) => Task.Delay(gap, ct));
    }

    public async Task<TranscriptionCapability> GetCapabilityAsync(CancellationToken cancellationToken = default)
    {
        // A single GET without RetryAsync; a non-success status throws from ReadAsync.
        using var response = await SendAsync(HttpMethod.Get, "/v1/transcription/capability", null, null,
            null, cancellationToken).ConfigureAwait(false);
        // A JSON body of null deserializes to null and falls back to a default capability object.
        return JsonSerializer.Deserialize<TranscriptionCapability>(await ReadAsync(response, cancellationToken)
            .ConfigureAwait(false), Json) ?? new();
    }

    /// <summary>
    /// Normalizes the inputs, acquires the saved record for this account, server, audio hash and
    /// language, and hands it to RunAsync; the lease is disposed when the run ends.
    /// </summary>
    public async Task<TranscriptionResult> TranscribeAsync(
        PreparedPcmWav wav,
        string language,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default,
        string? sourcePath = null,
        Action<TranscriptionResult>? persistResult = null,
        string? sourceIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(wav);
        language = NormalizeLanguage(language);
        // Stores an absolute path so the record and the disk cache refer to the file independently
        // of the working directory.
        sourcePath = sourcePath is null ? null : Path.GetFullPath(sourcePath);
        // The identity is derived from the file only when the caller passes none; SourceUnchanged
        // later compares against it.
        sourceIdentity ??= sourcePath is null ? null : TranscriptDiskCache.KeyForPath(sourcePath);
        var account = Account();
        // The hash is stored upper-case here; the resume path compares a re-prepared hash
        // case-insensitively.
        using var lease = await _requests.AcquireAsync(account, _baseUrl,
            wav.Sha256.ToUpperInvariant(), language, sourcePath, cancellationToken, false, sourceIdentity)
            .ConfigureAwait(false);
        return await RunAsync(lease, wav, progress, persistResult, cancellationToken,
            sourcePath, sourceIdentity).ConfigureAwait(false);
    }

    /// <summary>
    /// Continues each saved request for the current account and base URL, one at a time; an
    /// expected failure skips to the next record, but once ct is canceled those failures propagate,
    /// except FileNotFoundException, which is always skipped.
    /// </summary>
    public async Task ResumePendingAsync(IPcmWavPreparer audio, CancellationToken ct = default)
    {
        var account = Account();
        foreach (var pending in _requests.Pending(account, _baseUrl))
        {
            try
            {
                HostedTranscriptionRequest request;
                using var lease = await _requests.AcquireAsync(account, _baseUrl,
                    pending.Sha256, pending.Language, pending.SourcePath, ct, true, null).ConfigureAwait(false);
                request = lease.Request;
                // An acknowledged record already had its result persisted and needs no work.
                if (request.ResultAcknowledged) continue;
                PreparedPcmWav? wav = null;
                // Audio is needed only when nothing was submitted and no cancel is pending;
                // otherwise wav stays null and the run goes straight to cancellation, job creation
                // or polling.
                if (!request.SubmitStarted && !request.CancelRequested)
                {
                    // A missing or modified source file is skipped, and its record is left
                    // untouched.
                    if (!SourceUnchanged(request)) continue;
                    wav = await audio.PrepareAsync(request.SourcePath, ct).ConfigureAwait(false);
                    // Re-prepared audio must hash to the saved value; otherwise the parts already
                    // on the server would not belong to these bytes.
                    if (!string.Equals(wav.Sha256, request.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                }
                // The callback rechecks the source before writing the cache; its IOException is
                // caught below, and because RunAsync sets ResultAcknowledged only after the
                // callback returns, the record stays pending.
                await RunAsync(lease, wav, null, result =>
                {
                    if (!SourceUnchanged(request))
                        throw new IOException("The transcription source changed.");
                    TranscriptDiskCache.Store(request.SourcePath, result);
                }, ct).ConfigureAwait(false);
            }
            catch (FileNotFoundException) { continue; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
            catch (HostedApiException) when (!ct.IsCancellationRequested) { continue; }
            catch (IOException) when (!ct.IsCancellationRequested) { continue; }
        }
    }

    /// <summary>
    /// Cancels every run in the process, across all instances, then waits up to 8 seconds for them
    /// to finish; a timeout is swallowed, and runs started after the snapshot are not touched.
    /// </summary>
    public static async Task CancelActiveAsync()
    {
        var requests = Active.Values.ToArray();
        foreach (var request in requests)
            try { request.Cancel.Cancel(); } catch (ObjectDisposedException) { }
        try
        {
            // Finished tasks are only ever completed with TrySetResult, so this wait ends either
            // when all runs finish or when the timeout fires.
            await Task.WhenAll(requests.Select(request => request.Finished.Task))
                .WaitAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
        }
        catch (TimeoutException) { }
    }

    /// <summary>
    /// True only when a path was recorded, the file exists, and its current cache key equals the
    /// identity saved with the record.
    /// </summary>
    private static bool SourceUnchanged(HostedTranscriptionRequest request)
    {
        return request.SourcePath is not null &&
               File.Exists(request.SourcePath) &&
               TranscriptDiskCache.KeyForPath(request.SourcePath) == request.SourceIdentity;
    }

    /// <summary>
    /// Every store lookup needs a signed-in account; without one the call fails with status 401.
    /// </summary>
    private string Account()
    {
        var account = _accountId();
        if (string.IsNullOrEmpty(account))
            throw new HostedApiException("Sign in to resume cloud transcription.", 401, "authentication_required");
        return account;
    }
    /// <summary>
    /// Called before each run, before each cancel request and after every retry wait, so a sign-out
    /// or account switch during backoff stops the work with status 403.
    /// </summary>
    private void SameAccount(HostedTranscriptionRequest request)
    {
        if (_accountId() != request.AccountId)
            throw new HostedApiException("Sign in to the original account to resume this transcription.", 403,
                "transcription_account_changed");
    }

    /// <summary>
    /// Runs one record to its result or its settled cancellation; persistResult runs before
    /// ResultAcknowledged is saved, so a failing callback leaves the record resumable. Without a
    /// callback, the result is returned without being marked acknowledged.
    /// </summary>
    private async Task<TranscriptionResult> RunAsync(
        HostedTranscriptionRequestStore.Lease lease, PreparedPcmWav? wav, IProgress<string>? progress,
        Action<TranscriptionResult>? persistResult, CancellationToken ct,
        string? sourcePath = null, string? sourceIdentity = null)
    {
        // Linked so that either the caller's token or CancelActiveAsync stops this run.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var id = Guid.NewGuid();
        var active = new ActiveRequest(run);
        Active[id] = active;
        try
        {
            var request = lease.Request;
            SameAccount(request);
            // A record already marked for cancellation is settled with the server and never
            // produces a result; the OperationCanceledException is thrown while run is not
            // canceled, so the catch below does not handle it.
            if (request.CancelRequested)
            {
                await RetryAsync(() => CancelRequestAsync(lease, run.Token), request, progress,
                    run.Token).ConfigureAwait(false);
                throw new OperationCanceledException("The saved transcription was canceled.");
            }
            // Any failure here while run is canceled, whatever its type, is routed to the
            // cancellation handler below.
            var result = await ContinueAsync(lease, wav, progress, run.Token,
                sourcePath, sourceIdentity).ConfigureAwait(false);
            if (persistResult is not null)
            {
                persistResult(result);
                request.ResultAcknowledged = true;
                lease.Save();
            }
            return result;
        }
        catch (Exception) when (run.IsCancellationRequested)
        {
            // Retain the non-terminal draft until the server confirms its terminal outcome.
            lease.Request.CancelRequested = true; lease.Save();
            // run.Token is already canceled, so settling uses a fresh 5-second token; its failures
            // are swallowed so that the caller always sees a cancellation.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                await RetryAsync(() => CancelRequestAsync(lease, cleanup.Token), lease.Request,
                    null, cleanup.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
            throw new OperationCanceledException(run.Token);
        }
        finally
        {
            // Removing the entry and signaling Finished is what ends CancelActiveAsync's wait for
            // this run.
            Active.TryRemove(id, out _);
            active.Finished.TrySetResult();
        }
    }

    /// <summary>
    /// Advances the record from its saved stage: cached result, upload, quote, job, then polling;
    /// each identifier is saved as soon as it is known.
    /// </summary>
    private async Task<TranscriptionResult> ContinueAsync(
        HostedTranscriptionRequestStore.Lease lease, PreparedPcmWav? wav,
        IProgress<string>? progress, CancellationToken ct, string? sourcePath,
        string? sourceIdentity)
    {
        var request = lease.Request;
        // An acknowledged record whose source is unchanged and cached returns without any network
        // call.
        if (request.ResultAcknowledged && SourceUnchanged(request) &&
            TranscriptDiskCache.TryLoad(request.SourcePath, out var cached) && cached is not null)
            return cached;
        // True when the record came from the store rather than being created now, or already holds
        // an upload id; it decides below whether a refusal may discard the record.
        var uploadMayExistOnServer = !lease.IsNew || request.UploadId is not null;
        if (request.ResultAcknowledged && wav is not null)
        {
            // Re-picking the same file must solicit a fresh server result. Discard only
            // local stage identifiers; the disk cache still handles unchanged files first.
            request.UploadKey = Guid.NewGuid();
            request.JobKey = Guid.NewGuid();
            request.UploadId = null;
            request.JobId = null;
            request.QuotedCredits = null;
            request.SubmitStarted = false;
            request.ResultAcknowledged = false;
            // Path and identity are replaced only when the caller supplied them.
            if (sourcePath is not null) { request.SourcePath = sourcePath;
                request.SourceIdentity = sourceIdentity; }
            lease.Save();
            // The fresh UploadKey means no server upload exists under it yet.
            uploadMayExistOnServer = false;
        }
          // The upload stage runs only until SubmitStarted is saved; after that, retries and
          // resumes go straight to the job.
          if (request.JobId is null && !request.SubmitStarted)
        {
            // On resume, wav is null whenever a submission was already started; IOException is
            // among the failures ResumePendingAsync skips.
            if (wav is null) throw new IOException("The original audio is required to resume its upload.");
            // Counts create-upload calls; from the second call on, an earlier call may have
            // created an upload that was never reported back.
            var createAttempts = 0;
            try
            {
                progress?.Report("Uploading audio…");
                // The upload id is saved before any part is sent, so a resume reuses the same
                // upload.
                if (request.UploadId is null)
                {
                    var upload = await RetryAsync(() =>
                    {
                        createAttempts++;
                        if (createAttempts > 1) uploadMayExistOnServer = true;
                        return CreateUploadAsync(wav, request.UploadKey, ct);
                    }, request, progress, ct).ConfigureAwait(false);
                    request.UploadId = ValidId(upload.Id);
                    uploadMayExistOnServer = true;
                    lease.Save();
                }
                // Asks the server which parts it already holds, so a resumed upload sends only the
                // missing ones.
                var stored = await RetryAsync(() => GetUploadAsync(request.UploadId, ct), request, progress, ct)
                    .ConfigureAwait(false);
                if (stored.State != "finalized")
                    for (var ordinal = 0; ordinal < Math.Ceiling(wav.Bytes.Length / (double)PartBytes); ordinal++)
                    {
                        if (stored.StoredParts.Contains(ordinal)) continue;
                        ct.ThrowIfCancellationRequested();
                        var offset = ordinal * PartBytes; var length = Math.Min(PartBytes, wav.Bytes.Length - offset);
                        await RetryAsync(async () =>
                        {
                            // Each part is retried on its own; the dummy true satisfies
                            // RetryAsync's result type.
                            await PutPartAsync(request.UploadId, ordinal, wav.Bytes.AsMemory(offset, length), ct)
                                .ConfigureAwait(false);
                            return true;
                        }, request, progress, ct).ConfigureAwait(false);
                    }
                progress?.Report("Finalizing upload…");
                // An already finalized upload reuses the stored response; finalize also retries on
                // transcription_conflict.
                var final = stored.State == "finalized" ? stored
                    : await RetryAsync(() => FinalizeAsync(request.UploadId, ct), request, progress, ct, true)
                        .ConfigureAwait(false);
                // The quote must lie within 5 to 30 credits inclusive, the same bounds
                // QuoteCredits clamps to; a null quote fails this test as well.
                if (final.QuotedCredits is not (>= 5 and <= 30))
                    throw new HostedApiException("The transcription quote was invalid.");
                request.QuotedCredits = final.QuotedCredits;
                // The quote and SubmitStarted are saved together; from here on, cancellation must
                // go through the server.
                request.SubmitStarted = true;
                lease.Save();
            }
            catch (HostedApiException api) when (!request.SubmitStarted && IsNonTransientServiceRefusal(api.Code))
            {
                // The record is dropped only when nothing can exist for it on the server: no
                // upload id, not loaded from the store, and at most one create call. Otherwise it
                // is kept for a later resume or cancel.
                if (request.UploadId is null && !uploadMayExistOnServer && createAttempts <= 1) lease.Remove();
                throw;
            }
        }
        if (request.JobId is null)
        {
            progress?.Report("Starting cloud transcription…");
            // The saved JobKey goes out as the Idempotency-Key on every retry and resume of job
            // creation.
            var job = await RetryAsync(() => CreateJobAsync(request.UploadId, request.Language,
                request.QuotedCredits!.Value, request.JobKey, ct), request, progress, ct).ConfigureAwait(false);
            request.JobId = ValidId(job.Id); lease.Save();
        }
        // The job id is saved before polling starts, so an interrupted poll resumes on the same
        // job.
        return await PollResultAsync(request.JobId, lease, progress, ct).ConfigureAwait(false);
    }

    private static string ValidId(string id)
    {
        // Accepts only the hyphenated 36-character GUID form and rejects the all-zero GUID, before
        // an id is saved or placed into a URL path.
        if (!Guid.TryParseExact(id, "D", out var parsed) || parsed == Guid.Empty)
            throw new HostedApiException("The transcription response contained an invalid identifier.");
        return id;
    }
    private async Task<bool> CancelRequestAsync(
        HostedTranscriptionRequestStore.Lease lease, CancellationToken ct)
    {
        var request = lease.Request; SameAccount(request);
        // Before submission, nothing billable exists on the server, so the record is simply
        // discarded locally.
        if (!request.SubmitStarted) { lease.Remove(); return true; }
        // Without a job id, the submission is canceled by sending the same payload and JobKey that
        // job creation uses.
        var path = request.JobId is null ? "/v1/transcription/submissions/cancel" :
            $"/v1/transcription/jobs/{request.JobId}/cancel";
        using var response = await SendAsync(HttpMethod.Post, path, request.JobId is null ? JobPayload(
            request.UploadId, request.Language, request.QuotedCredits!.Value) : "{}",
            request.JobKey, null, ct).ConfigureAwait(false);
        var settled = JsonSerializer.Deserialize<TranscriptionJob>(
            await ReadAsync(response, ct).ConfigureAwait(false), Json)
            ?? throw new JsonException("Empty cancellation response");
        // Terminal statuses end the record. A succeeded job keeps the record with its id and
        // clears CancelRequested, so a later resume polls it and fetches the result. Any other
        // status throws HttpRequestException, which RetryAsync retries.
        if (settled.Status is "canceled" or "cancelled" or "failed" or "expired") lease.Remove();
        else if (settled.Status == "succeeded") { request.JobId = ValidId(settled.Id);
            request.CancelRequested = false; lease.Save(); }
        else throw new HttpRequestException("Cancellation has not settled.");
        return true;
    }

    /// <summary>
    /// Compares the trimmed, lower-cased code against fixed refusal codes; a null or blank code is
    /// never a refusal.
    /// </summary>
    private static bool IsNonTransientServiceRefusal(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        var normalized = code.Trim().ToLowerInvariant();
        return normalized == "transcription_not_ready" || normalized == "not_configured" ||
               normalized == "generation_disabled" ||
               normalized == "transcription_provider_unfunded" ||
               normalized == "transcription_funding_unavailable" ||
               normalized == "openrouter_unfunded";
    }
    /// <summary>
    /// Retryable means not a refusal and a status of 408, 429 or at least 500, or, for finalize
    /// only, a transcription_conflict code; a null status matches none of these.
    /// </summary>
    private static bool IsRetryableApiError(HostedApiException api, bool finalize) =>
        !IsNonTransientServiceRefusal(api.Code) &&
        (api.StatusCode is >= 500 or 408 or 429 ||
         (finalize && string.Equals(api.Code, "transcription_conflict", StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Makes up to 6 attempts, waiting 0.5, 1, 2, 4 and 8 seconds between them (15.5 s in all); the
    /// progress message is reported once, after the first failure. If ct is canceled, the next wait
    /// throws out of the loop.
    /// </summary>
    private async Task<T> RetryAsync<T>(Func<Task<T>> action, HostedTranscriptionRequest request,
        IProgress<string>? progress, CancellationToken ct, bool finalize = false)
    {
        var delay = TimeSpan.FromMilliseconds(500); Exception? last = null;
        for (var attempt = 1; attempt <= 6; attempt++)
        {
            try { return await action().ConfigureAwait(false); }
            catch (HostedApiException api) when (!IsRetryableApiError(api, finalize)) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // After the sixth failure, the last caught exception is rethrown without another
                // wait.
                last = ex; if (attempt == 6) break; if (attempt == 1)
                progress?.Report("Connection interrupted. Retrying saved upload…");
                await _delay(delay, ct).ConfigureAwait(false); delay += delay; SameAccount(request);
            }
        }
        throw last ?? new IOException("Upload retry failed.");
    }

    /// <summary>Cancel a server-side job. A job the server no longer knows is ignored.</summary>
    public async Task CancelJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        // A blank id is a no-op, a 404 counts as done, and any other failure throws from
        // ReadAsync; no retry is applied.
        if (string.IsNullOrWhiteSpace(jobId)) return;
        using var response = await SendAsync(HttpMethod.Post, $"/v1/transcription/jobs/{jobId}/cancel",
            "{}", null, null, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return;
        await ReadAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Cloud transcription admits English and Spanish; map account locales at the boundary.</summary>
    public static string NormalizeLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            throw new HostedApiException("Cloud transcription needs English or Spanish.", null, "invalid_transcription_request");
        var trimmed = language.Trim();
        // Matching is by prefix, so "en-US" becomes "en" and "es_MX" becomes "es".
        if (trimmed.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en";
        if (trimmed.StartsWith("es", StringComparison.OrdinalIgnoreCase)) return "es";
        throw new HostedApiException("Cloud transcription currently admits English and Spanish.",
            null, "invalid_transcription_request");
    }

    /// <summary>Display-only estimate of the server bound: five credits for each ten-minute block.</summary>
    public static long QuoteCredits(double durationSeconds) =>
        Math.Clamp(5L * (long)Math.Ceiling(Math.Max(durationSeconds, .001) / 600d), 5L, 30L);

    private async Task<TranscriptionUpload> CreateUploadAsync(PreparedPcmWav wav, Guid key, CancellationToken cancellationToken)
    {
        // Declares the byte length and hash in the body; the record's UploadKey is sent as the
        // idempotency key on each create attempt.
        var body = JsonSerializer.Serialize(new { pcmBytes = wav.Bytes.Length, sha256 = wav.Sha256 }, Json);
        using var response = await SendAsync(HttpMethod.Post, "/v1/transcription/uploads", body, key, null,
            cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TranscriptionUpload>(await ReadAsync(response, cancellationToken)
            .ConfigureAwait(false), Json) ?? throw new HostedApiException("The upload response was empty.");
    }
    private async Task<TranscriptionUpload> GetUploadAsync(string id, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/v1/transcription/uploads/{id}", null, null, null,
            ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TranscriptionUpload>(await ReadAsync(response, ct).ConfigureAwait(false), Json)
            ?? throw new JsonException("Empty upload response");
    }
    private async Task PutPartAsync(string uploadId, int ordinal, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        // Copies the slice into its own array and sends it raw, with the ordinal in the path.
        using var content = new ByteArrayContent(bytes.ToArray());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await SendAsync(HttpMethod.Put,
            $"/v1/transcription/uploads/{uploadId}/parts/{ordinal}", null, null, content,
            cancellationToken).ConfigureAwait(false);
        // The body is read only so that a failure status throws.
        await ReadAsync(response, cancellationToken).ConfigureAwait(false);
    }
    private async Task<TranscriptionUpload> FinalizeAsync(string uploadId, CancellationToken cancellationToken)
    {
        // Finalizing sends an empty JSON object; the response carries the upload state and the
        // quoted credits.
        using var response = await SendAsync(HttpMethod.Post,
            $"/v1/transcription/uploads/{uploadId}/finalize", "{}", null, null, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TranscriptionUpload>(await ReadAsync(response, cancellationToken)
            .ConfigureAwait(false), Json) ?? throw new HostedApiException("The finalize response was empty.");
    }
    /// <summary>
    /// Sends an empty lexicon list; a null uploadId is left out of the JSON.
    /// </summary>
    private static string JobPayload(
        string? uploadId, string language, long quotedCredits) =>
        JsonSerializer.Serialize(new
        {
            uploadId, language, lexiconTerms = Array.Empty<string>(),
            quotedCredits, pricingVersion = PriceVersion
        }, Json);
    private async Task<TranscriptionJob> CreateJobAsync(
        string? uploadId, string language, long quotedCredits, Guid key, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/transcription/jobs",
            JobPayload(uploadId, language, quotedCredits), key, null, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TranscriptionJob>(await ReadAsync(response, cancellationToken)
            .ConfigureAwait(false), Json) ?? throw new HostedApiException("The transcription job response was empty.");
    }

    /// <summary>
    /// Polls every 2 seconds, with each status read retried; success breaks out of the loop to
    /// fetch the result, while a terminal failure removes the record and throws with the job's
    /// error code, or transcription_processing_failed when none is given.
    /// </summary>
    private async Task<TranscriptionResult> PollResultAsync(string jobId, HostedTranscriptionRequestStore.Lease lease,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var job = await RetryAsync(async () =>
            {
                using var response = await SendAsync(HttpMethod.Get, $"/v1/transcription/jobs/{jobId}", null, null,
                    null, cancellationToken).ConfigureAwait(false);
                return JsonSerializer.Deserialize<TranscriptionJob>(await ReadAsync(response, cancellationToken)
                    .ConfigureAwait(false), Json) ?? throw new JsonException("Empty status response");
            }, lease.Request, progress, cancellationToken).ConfigureAwait(false);
            // A missing status becomes empty, and the comparison is case-insensitive, so an
            // unknown status simply keeps polling.
            var status = (job.Status ?? "").ToLowerInvariant();
            if (status is "succeeded" or "complete" or "completed") break;
            if (status is "failed" or "canceled" or "cancelled" or "expired")
            {
                lease.Remove();
                var code = string.IsNullOrWhiteSpace(job.Error)
                    ? "transcription_processing_failed" : job.Error;
                throw new HostedApiException(HostedApiErrors.Describe(null, code, null), null, code);
            }
            // With ChunkCount 10 and CompletedChunks 3, the suffix is " (3/10)"; a missing
            // completed count shows as 0.
            var progressSuffix = job.ChunkCount is > 0
                ? $" ({job.CompletedChunks ?? 0}/{job.ChunkCount})" : "";
            progress?.Report($"Transcribing in the cloud{progressSuffix}…");
            await _delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }

        // The record is not removed on success; RunAsync acknowledges it after the result is
        // persisted.
        return await RetryAsync(async () =>
        {
            using var resultResponse = await SendAsync(HttpMethod.Get,
                $"/v1/transcription/jobs/{jobId}/result", null, null, null, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<TranscriptionResult>(
                await ReadAsync(resultResponse, cancellationToken).ConfigureAwait(false), Json)
                ?? throw new JsonException("The transcription result was empty.");
        }, lease.Request, progress, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, string? json, Guid? idempotency,
        HttpContent? content, CancellationToken cancellationToken)
    {
        // The token is read on every call; without one, the call fails before any request is
        // built.
        var token = _accessToken();
        if (string.IsNullOrWhiteSpace(token))
            throw new HostedApiException("Sign in to use hosted credits.", 401, "authentication_required");
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HostedEndpoints.StampEnvironment(request);
        if (idempotency.HasValue)
            request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotency.Value.ToString("D"));
        // Raw content takes precedence over a JSON body; with neither, the request has no body.
        if (content is not null) request.Content = content;
        else if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read even on failure, so HostedApiErrors.FromHttp can build the error from
        // it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return body;
        throw HostedApiErrors.FromHttp((int)response.StatusCode, body);
    }
}
