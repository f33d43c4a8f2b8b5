namespace Dalrenor.Core.Updates;

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Obtains the package referenced by an <see cref="UpdateInstallPlan"/> as a local file the
/// Windows packaging pipeline can open.
/// </summary>
public sealed class UpdatePackageFetcher
{
    /// <summary>
    /// 4 GiB, matching the "larger than 4 GB" messages thrown below.
    /// </summary>
    public const long DefaultMaxBytes = 4L << 30;

    /// <summary>
    /// Progress is reported at most this often, so a fast local disk does not flood the UI
    /// thread. A determinate bar still tracks real bytes; this only caps how often we say so.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(60);

    private readonly HttpMessageHandler _handler;
    private readonly long _maxBytes;

    /// <summary>
    /// A supplied handler is not disposed by the fetcher, so the caller keeps ownership and can
    /// reuse it.
    /// </summary>
    public UpdatePackageFetcher(HttpMessageHandler handler = null, long? maxBytes = null)
    {
        _handler = handler;
        _maxBytes = maxBytes ?? DefaultMaxBytes;
    }

    /// <summary>
    /// Local paths are returned as they are; remote ones are downloaded into
    /// <paramref name="destinationDirectory"/> with a unique name.
    /// </summary>
    /// <param name="progress">Optional real-byte progress, reported only for the network path.</param>
    public async Task<string> MaterializeAsync(
        UpdateInstallPlan plan,
        string destinationDirectory,
        CancellationToken cancellationToken = default,
        IProgress<UpdateInstallProgress> progress = null)
    {
        // Local packages are neither copied nor size-checked, and report no progress.
        if (plan.LocalPath is not null)
        {
            if (!File.Exists(plan.LocalPath))
            {
                throw new FileNotFoundException("The update package file was not found.");
            }

            return plan.LocalPath;
        }

        if (plan.Source.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Dalrenor only downloads updates over a secure https connection.");
        }

        Directory.CreateDirectory(destinationDirectory);
        // A fresh GUID name with FileMode.CreateNew never overwrites an existing file.
        var destination = Path.Combine(destinationDirectory, $"{Guid.NewGuid():N}.msix");

        progress?.Report(UpdateInstallProgress.Downloading(0, null));

        using var client = CreateClient();
        // ResponseHeadersRead lets the size limit be checked before the body is read.
        using var response = await client
            .GetAsync(plan.Source, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // The final request URI is checked after redirects, so an https link that redirects to
        // http is refused.
        if (response.RequestMessage?.RequestUri is { Scheme: not "https" })
        {
            throw new InvalidOperationException("Dalrenor only downloads updates over a secure https connection.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Could not download the update: HTTP {(int)response.StatusCode}.");
        }

        // A declared length over the limit is refused early; the running count below still
        // enforces it when the header is absent or understated.
        if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength > _maxBytes)
        {
            throw new InvalidOperationException("Could not download the update: the package is larger than 4 GB.");
        }

        // A zero or missing length leaves the total unknown, giving an indeterminate bar.
        long? totalBytes = response.Content.Headers.ContentLength is { } length && length > 0 ? length : null;
        progress?.Report(UpdateInstallProgress.Downloading(0, totalBytes));

        var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Opened before the try, and removed in the finally, if anything fails, including
        // cancellation.
        var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);

        var completed = false;
        try
        {
            var buffer = new byte[81920];
            long total = 0;
            long lastReported = 0;
            var lastReportAt = Stopwatch.GetTimestamp();
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                if (total > _maxBytes)
                {
                    throw new InvalidOperationException("Could not download the update: the package is larger than 4 GB.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

                if (progress is null)
                {
                    continue;
                }

                // Throttle the UI: always report the last byte, otherwise at most once per interval.
                if ((totalBytes is not { } known || known <= 0 || total < known) &&
                    Stopwatch.GetElapsedTime(lastReportAt) < ProgressInterval)
                {
                    continue;
                }

                progress.Report(UpdateInstallProgress.Downloading(total, totalBytes));
                lastReported = total;
                lastReportAt = Stopwatch.GetTimestamp();
            }

            // Covers a final chunk swallowed by the throttle when the total was unknown.
            if (progress is not null && total != lastReported)
            {
                progress.Report(UpdateInstallProgress.Downloading(total, totalBytes));
            }

            completed = true;
        }
        finally
        {
            output.Dispose();
            input.Dispose();
            // A partial file is deleted so a truncated package is never returned or left behind.
            if (!completed && File.Exists(destination))
            {
                File.Delete(destination);
            }
        }

        return destination;
    }

    private HttpClient CreateClient()
    {
        var client = _handler is null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
        // Overrides the default 100-second HttpClient timeout, which a large package could exceed.
        client.Timeout = TimeSpan.FromMinutes(15);
        return client;
    }
}
