/*
 * Shared HTTP plumbing for the hosted gateway. Every request goes through SendAsync, which joins
 * BaseUrl, the route prefix and the path, and adds a bearer token when one is available, the
 * environment stamp and an optional Idempotency-Key. ReadAsync throws GenerationException on any
 * failure. ObserveAsync and CancelAsync instead hand the status code, body and Retry-After to
 * HostedStatusReads, and turn transport errors it accepts into still-working results. The two
 * subclasses differ only in their prefix and their catalog types.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrenor.Core.Account;
using Dalrenor.Core.Generation;

namespace Dalrenor.Generation;

/// <summary>
/// The calls the hosted image and media clients share on the gateway (uploads, quotes, jobs): under one
/// route prefix (<c>/v1/images</c>, <c>/v1/media</c>), the signed-in account's bearer token, an idempotency
/// key on every spend, and job bodies read through <see cref="HostedStatusReads"/>.
/// </summary>
public abstract class HostedGatewayClient
{
    /// <summary>
    /// camelCase names, case-insensitive reads, and nulls left out when writing; request bodies and
    /// responses share these options.
    /// </summary>
    protected static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    /// <summary>
    /// Called on every request, so a token that changes after construction is picked up.
    /// </summary>
    private readonly Func<string?> _accessToken;
    private readonly string _prefix;

    protected HostedGatewayClient(string baseUrl, Func<string?> accessToken, string prefix, HttpClient? httpClient)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        BaseUrl = baseUrl.Trim().TrimEnd('/');
        _accessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
        _prefix = prefix;
        // Without a supplied client, a new one is created with a three-minute timeout.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
    }

    public string BaseUrl { get; }

    /// <summary>Uploads a source file; a quote then names it by its asset id.</summary>
    public async Task<HostedMediaUploadResult> UploadFileAsync(string path, string contentType, Guid idempotencyKey,
        CancellationToken cancellationToken = default, string? sha256 = null)
    {
        // The stream stays open until the method returns, because the form reads from it while the
        // request is sent.
        await using var stream = File.OpenRead(path);
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(stream);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(file, "file", Path.GetFileName(path));
        // The hash goes as its own form field, and only when the caller supplies one.
        if (sha256 is not null) form.Add(new StringContent(sha256), "sha256");
        return await ReadAsync<HostedMediaUploadResult>(HttpMethod.Post, "/uploads", form, idempotencyKey, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Quote requests send no idempotency key.
    /// </summary>
    public Task<HostedMediaQuote> QuoteAsync(HostedMediaQuoteRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync<HostedMediaQuote>(HttpMethod.Post, "/quotes", Body(request), null, cancellationToken);

    /// <summary>Submits the quoted job; the key makes a repeat of the same submit the same job.</summary>
    public Task<HostedJobObservation> SubmitObservedAsync(string quoteId, Guid submitKey, CancellationToken cancellationToken = default) =>
        ObserveAsync(HttpMethod.Post, "/jobs", Body(new { quoteId }), submitKey, HostedStatusReads.FromSubmitResponse, cancellationToken);

    /// <summary>One status poll of a confirmed job.</summary>
    public Task<HostedJobObservation> ObserveJobAsync(string jobId, CancellationToken cancellationToken = default) =>
        ObserveAsync(HttpMethod.Get, "/jobs/" + Uri.EscapeDataString(jobId), null, null, HostedStatusReads.FromStatusResponse, cancellationToken);

    /// <summary>
    /// Posts an empty JSON object with no idempotency key.
    /// </summary>
    public Task<HostedCancelResult> CancelJobAsync(string jobId, CancellationToken cancellationToken = default) =>
        CancelAsync("/jobs/" + Uri.EscapeDataString(jobId) + "/cancel", Body(new { }), null, cancellationToken);

    /// <summary>Cancels a submission that has no confirmed job id yet, named by its quote and submit key.</summary>
    public Task<HostedCancelResult> CancelSubmissionAsync(string quoteId, Guid submitKey, CancellationToken cancellationToken = default) =>
        CancelAsync("/submissions/cancel", Body(new { quoteId }), submitKey, cancellationToken);

    /// <summary>
    /// An anonymous object such as new { quoteId } serializes to {"quoteId":"…"} under these
    /// options.
    /// </summary>
    protected static StringContent Body(object value) =>
        new(JsonSerializer.Serialize(value, Json), Encoding.UTF8, "application/json");

    /// <summary>Sends a request and returns the body of a success; failures throw <see cref="GenerationException"/>.</summary>
    protected async Task<T> ReadAsync<T>(HttpMethod method, string path, HttpContent? content, Guid? idempotency,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(method, path, content, idempotency, cancellationToken).ConfigureAwait(false);
        // The status is checked first; a 2xx body can still hold an error payload and throw. Only
        // after both checks is the body deserialized, and a JSON null body throws with the status
        // code.
        await GenerationHttpErrors.ThrowIfUnsuccessfulAsync(response, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        GenerationHttpErrors.ThrowIfErrorPayload(body);
        return JsonSerializer.Deserialize<T>(body, Json)
            ?? throw new GenerationException("The gateway returned an empty response.", (int)response.StatusCode);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content,
        Guid? idempotency, CancellationToken cancellationToken)
    {
        // The request owns its content and disposes it on return, so a content object serves one
        // send only.
        using var request = new HttpRequestMessage(method, BaseUrl + _prefix + path) { Content = content };
        // A null or empty token sends no Authorization header.
        if (_accessToken() is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HostedEndpoints.StampEnvironment(request);
        // The key is sent in the hyphenated 36-character "D" form.
        if (idempotency.HasValue)
            request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotency.Value.ToString("D"));
        return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HostedJobObservation> ObserveAsync(HttpMethod method, string path, HttpContent? content,
        Guid? idempotency, Func<int, string?, TimeSpan?, HostedJobObservation> read, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendAsync(method, path, content, idempotency, cancellationToken).ConfigureAwait(false);
            // Any status, success or not, goes to the read delegate; nothing throws here for a
            // non-2xx reply.
            return read((int)response.StatusCode,
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), RetryAfter(response));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && HostedStatusReads.IsStillWorking(ex))
        {
            // No answer is not a verdict: the job is kept as still working.
            return HostedJobObservation.Working();
        }
    }

    private async Task<HostedCancelResult> CancelAsync(string path, HttpContent content, Guid? idempotency,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, path, content, idempotency, cancellationToken).ConfigureAwait(false);
            return HostedStatusReads.FromCancelResponse((int)response.StatusCode,
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), RetryAfter(response));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && HostedStatusReads.IsStillWorking(ex))
        {
            // A cancel that got no answer is reported as still working, not as a failure.
            return HostedCancelResult.TransportStillWorking();
        }
    }

    /// <summary>
    /// A delta is used as given. A date becomes the time left from now, which is negative if that
    /// date has passed. With no header, the result is null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response) =>
        response.Headers.RetryAfter is { } header
            ? header.Delta ?? (header.Date is { } at ? at - DateTimeOffset.UtcNow : null)
            : null;
}

/// <summary>Hosted video, audio and upscale jobs: catalog, uploads, quotes, submit and cancel.</summary>
public sealed class HostedMediaClient(string baseUrl, Func<string?> accessToken, HttpClient? httpClient = null)
    : HostedGatewayClient(baseUrl, accessToken, "/v1/media", httpClient)
{
    /// <summary>"image", "video" or "audio" for an upload's content type.</summary>
    public static string KindFor(string contentType) =>
        contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "image"
        : contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? "audio"
        : "video";

    /// <summary>
    /// Any kind other than image or audio uses the video limit.
    /// </summary>
    public static long MaxBytesFor(string kind) => kind switch
    {
        "image" => HostedMediaUploadLimits.DefaultImage,
        "audio" => HostedMediaUploadLimits.DefaultAudio,
        _ => HostedMediaUploadLimits.DefaultVideo,
    };

    /// <summary>
    /// Catalog reads go through ReadAsync, so a failed fetch throws GenerationException.
    /// </summary>
    public Task<HostedMediaCatalog> GetCatalogAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<HostedMediaCatalog>(HttpMethod.Get, "/catalog", null, null, cancellationToken);

    /// <summary>The job as the gateway holds it.</summary>
    public Task<HostedMediaJob> GetJobAsync(string jobId, CancellationToken cancellationToken = default) =>
        ReadAsync<HostedMediaJob>(HttpMethod.Get, "/jobs/" + Uri.EscapeDataString(jobId), null, null, cancellationToken);
}

/// <summary>Hosted image jobs (generate_image, edit_image): catalog, uploads, quotes, submit and cancel.</summary>
public sealed class HostedImageClient(string baseUrl, Func<string?> accessToken, HttpClient? httpClient = null)
    : HostedGatewayClient(baseUrl, accessToken, "/v1/images", httpClient)
{
    public Task<HostedImageCatalog> GetCatalogAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<HostedImageCatalog>(HttpMethod.Get, "/catalog", null, null, cancellationToken);
}
