using System.Text.Json.Nodes;

namespace Dalrenor.Generation;

/// <summary>
/// The gateway's availability. Pricing and call shapes stay on the
/// gateway; this is the part a sheet can show without minting a quote.
/// </summary>
public sealed class HostedMediaCatalog
{
    public string Version { get; set; } = "";
    public bool DevelopmentPrices { get; set; }

    /// <summary>Whether the server is configured to take work at all.</summary>
    public bool Configured { get; set; }
    public bool AcceptJobs { get; set; }
    public bool QualificationOwner { get; set; }
    public List<string> EnabledOperations { get; set; } = new();
    public HostedMediaUploadLimits MaxUploadBytes { get; set; } = new();
    public List<HostedMediaProfile> Models { get; set; } = new();

    /// <summary>
    /// Ids match case-insensitively, and the first match in list order wins.
    /// </summary>
    public HostedMediaProfile? Get(string modelId) =>
        Models.FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether an operation is offered to callers right now. The server's
    /// allow-list decides entirely when it is not the qualification owner;
    /// the sheet must not second-guess it into offering a button the
    /// gateway will then refuse.
    /// </summary>
    public bool IsAvailable(HostedMediaProfile profile, string operation)
    {
        // Gateway-wide switches and a profile-level reason each block every operation before the
        // per-operation flag is looked at.
        if (!Configured || !AcceptJobs || profile.UnavailableReason is not null) return false;
        var op = profile.Operation(operation);
        if (op is null || !op.Available) return false;
        // The qualification owner sees every available operation. Everyone else needs an exact
        // "modelId:operation" entry, for example "m1:edit", in the allow-list.
        return QualificationOwner
            || EnabledOperations.Contains($"{profile.Id}:{operation}", StringComparer.Ordinal);
    }

    /// <summary>A reason the sheet can show when an available-looking
    /// operation is not offered, so nothing is disabled without saying why.</summary>
    public string? UnavailabilityReason(HostedMediaProfile profile, string operation)
    {
        var op = profile.Operation(operation);
        if (op is null) return $"This model has no {operation} operation.";
        if (!op.Available)
            return string.IsNullOrWhiteSpace(op.UnavailableReason)
                ? $"This operation is not available for {profile.DisplayName}."
                : op.UnavailableReason;
        // This is also the text returned when the gateway is unconfigured, is not accepting jobs,
        // or the profile itself carries a reason.
        if (!IsAvailable(profile, operation)) return "This operation is not enabled on the gateway yet.";
        return null;
    }
}

/// <summary>The prepared upload a job may reference by a small id.</summary>
public sealed class HostedMediaAsset
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = "";
    public string ContentType { get; set; } = "";
    public int? Width { get; set; }
    public int? Height { get; set; }
    public decimal? DurationSeconds { get; set; }
    public decimal? Fps { get; set; }
    public string? VideoCodec { get; set; }
    public string? AudioCodec { get; set; }
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class HostedMediaUploadResult
{
    public HostedMediaAsset Asset { get; set; } = new();
    public string ExpiresAt { get; set; } = "";
}

public sealed class HostedMediaInputRef
{
    public Guid AssetId { get; set; }
    public string Role { get; set; } = "";
}

public sealed class HostedMediaQuoteRequest
{
    public string Model { get; set; } = "";
    public string Operation { get; set; } = "";
    public string Prompt { get; set; } = "";
    public JsonObject? Settings { get; set; }
    public List<HostedMediaInputRef>? Inputs { get; set; }
}

public sealed class HostedMediaQuote
{
    public string QuoteId { get; set; } = "";
    public string Model { get; set; } = "";
    public string Operation { get; set; } = "";
    public string ResultKind { get; set; } = "";
    public int Credits { get; set; }
    public int OutputCount { get; set; }
    public string? OutputNote { get; set; }
    public string PriceVersion { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public string Fingerprint { get; set; } = "";

    // The canonical request a later quote must match exactly: asset ids,
    // roles, settings and all. A nebulous "same settings" is how a spend
    // confirmation gets re-bound to something the user never saw.
    public JsonObject? Settings { get; set; }
    public List<HostedMediaInputRef>? Inputs { get; set; }

    public bool Matches(HostedMediaQuoteRequest? request)
    {
        if (request is null) return false;
        // Model ids compare case-insensitively, matching Get, but the operation must match
        // exactly, so "Edit" and "edit" are different quotes.
        if (!string.Equals(Model, request.Model, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Operation, request.Operation, StringComparison.Ordinal))
            return false;
        // A null input list and an empty one are treated alike, so a request with no inputs
        // matches a quote that recorded none either way.
        var requestInputs = request.Inputs ?? new List<HostedMediaInputRef>();
        var quoteInputs = Inputs ?? new List<HostedMediaInputRef>();
        if (requestInputs.Count != quoteInputs.Count) return false;
        // Inputs are compared position by position. The same assets with the same roles in a
        // different order do not match and need a fresh quote.
        for (var i = 0; i < requestInputs.Count; i++)
            if (!string.Equals(requestInputs[i].Role, quoteInputs[i].Role, StringComparison.Ordinal)
                || requestInputs[i].AssetId != quoteInputs[i].AssetId)
                return false;
        // Null settings on either side count as an empty object, so a null request matches a quote
        // holding {}. Any other difference in the JSON tree fails the match.
        return JsonNode.DeepEquals(Settings ?? new JsonObject(), request.Settings ?? new JsonObject());
    }
}

public sealed class HostedMediaJob
{
    public string Id { get; set; } = "";
    public string Model { get; set; } = "";
    public string? Operation { get; set; }
    public string ResultKind { get; set; } = "";
    public string Status { get; set; } = "";
    public long? CostCredits { get; set; }
    public string? QuoteId { get; set; }
    public string? Error { get; set; }
    public bool ArtifactExpired { get; set; }
    public List<string>? ResultUrls { get; set; }
    public string? CreatedAt { get; set; }
    public string? CompletedAt { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsTerminal => Status is "succeeded" or "failed" or "canceled";

    /// <summary>Bridges to the sheet's existing contract so downloads and
    /// provenance stay on the one proven path the local backend uses.</summary>
    public BackendGenerationJob ToBackendJob()
    {
        // A canceled job maps to Failed, and any status not listed here, such as "rendering", maps
        // to Running.
        var mapped = Status switch
        {
            "succeeded" => BackendGenerationStatus.Succeeded,
            "failed" or "canceled" => BackendGenerationStatus.Failed,
            "queued" => BackendGenerationStatus.Queued,
            _ => BackendGenerationStatus.Running,
        };
        return new BackendGenerationJob
        {
            Id = Id,
            Status = mapped,
            ResultUrls = ResultUrls,
            CostCredits = CostCredits is { } c ? (int)Math.Min(c, int.MaxValue) : null,
            ErrorMessage = string.IsNullOrWhiteSpace(Error) ? null : System.Text.Json.JsonSerializer.Serialize(new { message = Error }),
        };
    }
}

/// <summary>A polite cancel must never be conflated with a failed render:
/// the caller is shown "already rendering" rather than a failure.</summary>
public sealed record HostedCancelResult(string Outcome, Core.Generation.HostedJobObservation Observation)
{
    public const string Canceled = "canceled";
    public const string AlreadyRendering = "already_rendering";
    public const string Succeeded = "succeeded";
    /// <summary>The cancel could not be confirmed.
    /// Spend state must not be inferred from a timeout.</summary>
    public const string Transport = "transport";
    public const string Failed = "failed";
    /// <summary>The account is suspended.</summary>
    public const string Suspended = "suspended";

    /// <summary>Returned for no usable (transport-class) control response:
    /// the job is kept as still working rather than turning absence into a failure.</summary>
    public static HostedCancelResult TransportStillWorking() =>
        new(Transport, Core.Generation.HostedJobObservation.Working());
}

/// <summary>
/// Pure status-body reads: the "already rendering" cancel race, suspension,
/// and structured error fields — host logic a test can pin without a device.
/// </summary>
public static class HostedStatusReads
{
    public static bool IsSuspended(Exception exception) =>
        exception is GenerationException g
        && string.Equals(g.Code, "account_suspended", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when a failed poll can only mean the server did not answer: the
    /// work is alive server-side and the honest response is "still working",
    /// never a corrected record. Suspension and cancellation are not treated
    /// as still working. Timeouts, transport errors, 5xx, 401, 408 and 429
    /// responses and rate-limit or authentication codes are; everything else
    /// stays a correction.
    /// </summary>
    public static bool IsStillWorking(Exception exception)
    {
        // This is checked first. TaskCanceledException derives from OperationCanceledException, so
        // a cancellation that arrives as that type is not read as still working, unless its inner
        // exception is a timeout.
        if (exception is OperationCanceledException && exception.InnerException is not TimeoutException) return false;
        if (exception is TimeoutException || exception is System.Net.Http.HttpRequestException) return true;
        if (exception is GenerationException g)
        {
            if (IsSuspended(g)) return false;
            // The or-pattern reads as "500 and above, or exactly 401, 408 or 429". For example,
            // 503 and 401 qualify, while 400 and 404 do not.
            if (g.StatusCode is >= 500 or 401 or 408 or 429) return true;
            if (g.Code is "rate_limited" or "authentication_required" or "unauthenticated") return true;
        }
        // The check recurses through the inner-exception chain, so a wrapped HttpRequestException
        // or a retryable GenerationException still counts.
        return exception.InnerException is not null && IsStillWorking(exception.InnerException);
    }

    /// <summary>Maps one status-poll response: suspension and
    /// HTTP 5xx/429 all become typed observations rather than a
    /// corrected record, so a poll can never report a lie about a job that is
    /// demonstrably still alive.</summary>
    public static Core.Generation.HostedJobObservation FromStatusResponse(
        int statusCode,
        string? body,
        TimeSpan? retryAfter)
    {
        // Suspension wins over every HTTP class, so a 503 whose body names a suspended account is
        // still reported as Suspended.
        if (IsSuspendedBody(body))
            return Core.Generation.HostedJobObservation.Suspended();

        // Status: GET. HTTP 5xx / 429 / 404 → "still working, retry later",
        // even when the body carries a parseable failed state.
        if (statusCode is >= 500 or 429 or 404 or 408 or 401)
            return Core.Generation.HostedJobObservation.Working(retryAfter: NonNegative(retryAfter));

        // 2xx: trust a valid service-shaped body, including terminal failed.
        if (statusCode is >= 200 and < 300)
            return FromJobBody(body)
                ?? Core.Generation.HostedJobObservation.Working();

        // Any remaining code, such as a 3xx or an unlisted 4xx, is also kept as still working. A
        // poll never produces Failed from HTTP status alone.
        return Core.Generation.HostedJobObservation.Working(retryAfter: NonNegative(retryAfter));
    }

    /// <summary>Submit: retryable carriers stay Working; a body naming a
    /// job can win over other HTTP status; clear 4xx stays Failed.</summary>
    public static Core.Generation.HostedJobObservation FromSubmitResponse(
        int statusCode,
        string? body,
        TimeSpan? retryAfter)
    {
        if (IsSuspendedBody(body))
            return Core.Generation.HostedJobObservation.Suspended();

        // Byte-exact within the service: a loser sharing our key reads as
        // the same rendering work, never a refusal.
        if (IsAlreadyRendering(body))
            return KeepRendering(body);

        if (statusCode is >= 200 and < 300)
            return FromJobBody(body)
                ?? Core.Generation.HostedJobObservation.Working();

        // 5xx / 429 / 408 / 401: not corrected as failed.
        if (statusCode is >= 500 or 401 or 408 or 429)
            return Core.Generation.HostedJobObservation.Working(retryAfter: NonNegative(retryAfter));

        // This runs only after the retryable classes. A refusal status whose body still describes
        // a live or finished job keeps that job rather than failing it.
        var bodyJob = FromJobBody(body);
        if (bodyJob is { Kind: Core.Generation.HostedWatchKind.StillWorking or Core.Generation.HostedWatchKind.Succeeded })
            return bodyJob;

        if (statusCode is 400 or 409 or 410 or 422 or 402 or 403 or 404)
        {
            GenerationHttpErrors.TryParsePayload(body, out var code, out var message);
            // The server's message is preferred over its code. The generic HTTP text is used only
            // when both are blank.
            var detail = string.IsNullOrWhiteSpace(message) ? code : message;
            return Core.Generation.HostedJobObservation.Failed(
                string.IsNullOrWhiteSpace(detail)
                    ? $"The server refused the generation (HTTP {statusCode})."
                    : detail);
        }

        // Statuses outside the listed refusal set, for example 3xx or 401-free 4xx such as 405,
        // stay Working.
        return Core.Generation.HostedJobObservation.Working(retryAfter: NonNegative(retryAfter));
    }

    /// <summary>
    /// Cancel: a body-identity presentable terminal wins before HTTP
    /// classification; a bare prose 4xx stays conservative-still-working.
    /// 410 may be a succeeded body; a retired cancel route stays still-working.
    /// </summary>
    public static HostedCancelResult FromCancelResponse(
        int statusCode,
        string? body,
        TimeSpan? retryAfter)
    {
        if (IsSuspendedBody(body))
            return new HostedCancelResult(HostedCancelResult.Suspended, Core.Generation.HostedJobObservation.Suspended());

        // An already_rendering cancel is answered before HTTP classification, so the caller sees
        // "already rendering" even on an error status.
        if (IsAlreadyRendering(body))
            return new HostedCancelResult(HostedCancelResult.AlreadyRendering, KeepRendering(body));

        // Retryable HTTP classes never drive a transition.
        if (statusCode is >= 500 or 429 or 404 or 408 or 401)
            return new HostedCancelResult(HostedCancelResult.Transport, Core.Generation.HostedJobObservation.Working(retryAfter: NonNegative(retryAfter)));

        // Body identity wins, including a 4xx carrying a valid terminal job.
        var bodyJob = FromJobBody(body);
        if (bodyJob is { Kind: Core.Generation.HostedWatchKind.Succeeded })
            return new HostedCancelResult(HostedCancelResult.Succeeded, bodyJob);
        if (bodyJob is { Kind: Core.Generation.HostedWatchKind.Failed })
        {
            // Only a failure whose reason or body status is "canceled" (any case) counts as a successful cancel.
            // Other terminal failures are reported as Failed with their own reason.
            var bodyStatus = BodyStatus(body);
            var outcome = string.Equals(bodyJob.Reason, "canceled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(bodyStatus, "canceled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(bodyStatus, "cancelled", StringComparison.OrdinalIgnoreCase)
                ? HostedCancelResult.Canceled
                : HostedCancelResult.Failed;
            var declared = outcome == HostedCancelResult.Canceled ? "Cancellation requested" : bodyJob.Reason;
            // For a Failed outcome with no reason, the text falls back to "canceled".
            return new HostedCancelResult(outcome, Core.Generation.HostedJobObservation.Failed(declared ?? "canceled", bodyJob.JobId));
        }

        // A job whose render has started cannot be canceled: that is a
        // fact-read, not a failure.
        if (bodyJob is { Phase: "rendering" })
        {
            // The cancel flags are set on a copy of the observation, so the parsed job id and
            // phase are kept.
            var keep = bodyJob with { CantCancel = true, ClearCancel = true };
            return new HostedCancelResult(HostedCancelResult.AlreadyRendering, keep);
        }

        if (statusCode is >= 200 and < 300)
        {
            var status = BodyStatus(body);
            // Both spellings are accepted. This path is reached only when the body was not already
            // read as a terminal job.
            if (status is "canceled" or "cancelled")
                return new HostedCancelResult(HostedCancelResult.Canceled,
                    Core.Generation.HostedJobObservation.Failed("Cancellation requested"));
            if (statusCode is >= 200 and < 300 && bodyJob is { Kind: Core.Generation.HostedWatchKind.StillWorking })
                return new HostedCancelResult(HostedCancelResult.Transport, bodyJob);
        }

        // Everything else, including a 2xx with an unreadable body, is Transport. The job is left
        // as working and no spend state is inferred.
        return new HostedCancelResult(HostedCancelResult.Transport, Core.Generation.HostedJobObservation.Working(retryAfter: NonNegative(retryAfter)));
    }

    /// <summary>Maps one resolved job read. A suspended account is not a
    /// failed render and must never be corrected into a rendering truth.</summary>
    public static Core.Generation.HostedJobObservation FromJob(
        string id,
        string? status,
        string? error,
        IReadOnlyList<string>? urls,
        long? cost)
    {
        // Suspension is checked first, in either the error or the status field, so a suspended
        // account never shows up as a failed or finished render.
        if (string.Equals(error, "account_suspended", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "account_suspended", StringComparison.OrdinalIgnoreCase))
            return Core.Generation.HostedJobObservation.Suspended();
        return status switch
        {
            _ when urls is { Count: > 0 } || string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase)
                => Core.Generation.HostedJobObservation.Succeeded(urls, id, cost),
            _ when string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase)
                => Core.Generation.HostedJobObservation.Failed(string.IsNullOrWhiteSpace(error) ? "failed" : error, id),
            _ when string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)
                => Core.Generation.HostedJobObservation.Failed(string.IsNullOrWhiteSpace(error) ? "canceled" : error, id),
            _ when status is "running" or "rendering" or "processing"
                => Core.Generation.HostedJobObservation.Working("rendering", id),
            _ => Core.Generation.HostedJobObservation.Working("pending", id),
        };
    }

    private static Core.Generation.HostedJobObservation KeepRendering(string? body)
    {
        var jobId = FromJobBody(body)?.JobId;
        return Core.Generation.HostedJobObservation.Working(phase: "rendering", jobId: jobId) with
        {
            CantCancel = true,
            ClearCancel = true,
        };
    }

    private static Core.Generation.HostedJobObservation? FromJobBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            var root = document.RootElement;
            // Only a JSON object that has a status property counts as a job body. Anything else
            // returns null so callers choose their own fallback.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("status", out _))
                return null;
            var id = ReadString(root, "id");
            var status = ReadString(root, "status");
            var error = ReadString(root, "error");
            long? cost = null;
            // A non-integer or out-of-range costCredits value is ignored and leaves the cost
            // unknown.
            if (root.TryGetProperty("costCredits", out var costEl)
                && costEl.ValueKind == System.Text.Json.JsonValueKind.Number
                && costEl.TryGetInt64(out var c))
                cost = c;
            List<string>? urls = null;
            if (root.TryGetProperty("resultUrls", out var urlsEl) && urlsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                urls = new List<string>();
                // Non-string and empty entries are dropped. If all are dropped, the list is empty
                // and does not by itself mean success.
                foreach (var el in urlsEl.EnumerateArray())
                    if (el.ValueKind == System.Text.Json.JsonValueKind.String
                        && el.GetString() is { Length: > 0 } u)
                        urls.Add(u);
            }
            return FromJob(id, status, error, urls, cost);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static bool IsSuspendedBody(string? body)
    {
        GenerationHttpErrors.TryParsePayload(body, out var code, out _);
        return string.Equals(code, "account_suspended", StringComparison.OrdinalIgnoreCase)
            || string.Equals(BodyStatus(body), "account_suspended", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAlreadyRendering(string? body)
    {
        GenerationHttpErrors.TryParsePayload(body, out var code, out _);
        return string.Equals(code, "already_rendering", StringComparison.OrdinalIgnoreCase);
    }

    private static string? BodyStatus(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                ? ReadString(document.RootElement, "status")
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(System.Text.Json.JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind is System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined)
            return null;
        // Non-string values come back as their raw JSON text, so "id": 42 reads as "42".
        return el.ValueKind == System.Text.Json.JsonValueKind.String ? el.GetString() : el.ToString();
    }

    /// <summary>
    /// A negative Retry-After is clamped to zero, and a missing one stays null.
    /// </summary>
    private static TimeSpan? NonNegative(TimeSpan? retryAfter) =>
        retryAfter is { } ra && ra < TimeSpan.Zero ? TimeSpan.Zero : retryAfter;
}
