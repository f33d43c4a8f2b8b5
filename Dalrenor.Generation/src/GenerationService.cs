using System.Net;

namespace Dalrenor.Generation;

/// <summary>
/// One generation backend (fake, HTTP or hosted) with what the tools do around it: wait for a job
/// to end and land its results in a project package through <see cref="RemoteMediaDownloader"/>.
/// </summary>
public sealed class GenerationService
{
    public const long DefaultRemoteImportMaxBytes = 2L * 1024 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly long _maxBytes;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>>? _resolver;

    public GenerationService(
        IGenerationClient client,
        HttpClient? remoteImportHttpClient = null,
        long remoteImportMaxBytes = DefaultRemoteImportMaxBytes,
        Func<string, CancellationToken, Task<IPAddress[]>>? remoteImportResolver = null)
    {
        Client = client ?? throw new ArgumentNullException(nameof(client));
        _http = remoteImportHttpClient ?? RemoteMediaDownloader.CreateHttpClient(TimeSpan.FromMinutes(10));
        _maxBytes = remoteImportMaxBytes;
        _resolver = remoteImportResolver;
    }

    public IGenerationClient Client { get; }

    /// <summary>Polls until the job succeeds; a failed job throws its server's reason, a missing one 404.</summary>
    public async Task<BackendGenerationJob> PollJobAsync(
        string jobId, TimeSpan pollInterval, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (true)
        {
            var job = await Client.GetJobStatusAsync(jobId, cancellationToken).ConfigureAwait(false)
                ?? throw new GenerationException($"Generation job {jobId} was not found.", 404);
            if (job.Status == BackendGenerationStatus.Succeeded) return job;
            if (job.Status == BackendGenerationStatus.Failed)
            {
                // Hosted jobs carry their error as a JSON payload (HostedMediaJob.ToBackendJob).
                throw GenerationHttpErrors.TryParsePayload(job.ErrorMessage, out var code, out var message)
                    ? new GenerationException(GenerationHttpErrors.Describe(null, code, message), null, code)
                    : new GenerationException(string.IsNullOrWhiteSpace(job.ErrorMessage) ? "Generation failed." : job.ErrorMessage);
            }
            if (DateTimeOffset.UtcNow >= deadline) throw new TimeoutException("Generation timed out.");
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Downloads one result into the package's media folder and returns its path.</summary>
    public async Task<string> DownloadAndLandAssetAsync(
        string url, string packagePath, string placeholderId, CancellationToken cancellationToken = default,
        string? fileName = null)
    {
        var uri = new Uri(url);
        var media = Path.Combine(packagePath, "media");
        Directory.CreateDirectory(media);
        var target = Path.Combine(media, fileName ?? LandedName(placeholderId, uri, 0));
        // The bytes go to a side file first, so the media folder never holds half a result.
        var partial = target + ".download";
        await RemoteMediaDownloader.DownloadAsync(_http, uri, partial, _maxBytes, cancellationToken, _resolver)
            .ConfigureAwait(false);
        File.Move(partial, target, true);
        return target;
    }

    /// <summary>Lands every result of a multi-output job, in order, under sibling names.</summary>
    public async Task<IReadOnlyList<string>> DownloadAndLandAssetsAsync(
        IReadOnlyList<string> urls, string packagePath, string placeholderId, CancellationToken cancellationToken = default)
    {
        var landed = new List<string>(urls.Count);
        for (var i = 0; i < urls.Count; i++)
            landed.Add(await DownloadAndLandAssetAsync(urls[i], packagePath, placeholderId, cancellationToken,
                LandedName(placeholderId, new Uri(urls[i]), i)).ConfigureAwait(false));
        return landed;
    }

    /// <summary>"gen-" and the placeholder id's first 8 characters, as the placeholders are named; "-2", "-3"… for siblings.</summary>
    private static string LandedName(string placeholderId, Uri uri, int index)
    {
        var extension = Path.GetExtension(uri.AbsolutePath);
        return "gen-" + placeholderId[..Math.Min(8, placeholderId.Length)]
            + (index > 0 ? "-" + (index + 1) : "")
            + (string.IsNullOrEmpty(extension) ? ".bin" : extension.ToLowerInvariant());
    }
}
