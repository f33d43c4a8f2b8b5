namespace Dalrenor.Generation;

/// <summary>
/// The generation client for a signed-in account on the hosted gateway. Its work is quoted first
/// (quote_image / quote_media), so only job status and cancel go through this contract; the models
/// come from the hosted catalogs.
/// </summary>
public sealed class HostedGenerationClient(string baseUrl, Func<string?> accessToken, HttpClient? httpClient = null)
    : IGenerationClient
{
    private const string QuoteOnly =
        "Hosted generation is quote-only: call list_models, then quote_image or quote_media, and submit with the returned quoteId.";

    private readonly HostedMediaClient _media = new(baseUrl, accessToken, httpClient);

    public Task<List<CatalogEntry>> ListModelsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new List<CatalogEntry>());

    public Task<string> SubmitGenerationAsync(string model, BackendGenerationParams parameters, string? projectId = null,
        CancellationToken cancellationToken = default) =>
        throw new GenerationException(QuoteOnly);

    public async Task<BackendGenerationJob?> GetJobStatusAsync(string jobId, CancellationToken cancellationToken = default)
    {
        try
        {
            return (await _media.GetJobAsync(jobId, cancellationToken).ConfigureAwait(false)).ToBackendJob();
        }
        catch (GenerationException ex) when (ex.StatusCode == 404)
        {
            return null;
        }
    }

    public Task<string> UploadReferenceAsync(string filePath, string contentType, CancellationToken cancellationToken = default) =>
        throw new GenerationException(QuoteOnly);

    public Task<HostedCancelResult> CancelJobAsync(string jobId, CancellationToken cancellationToken = default) =>
        _media.CancelJobAsync(jobId, cancellationToken);
}
