using Dalrenor.Core.Generation;
using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;
using Dalrenor.Generation;

namespace Dalrenor.Mcp;

// The hosted watcher's side of ToolExecutor: how it moves a stored job forward, and the placeholder
// status each hosted phase shows in the media list.
public static partial class ToolExecutor
{
    /// <summary>
    /// Moves a stored hosted job one step: a job the gateway has not numbered yet is (re)submitted under its
    /// stored key, which the gateway deduplicates; a numbered one is observed through its kind's client.
    /// </summary>
    private sealed class GatewayHostedTransport : IHostedJobTransport
    {
        public async Task<HostedJobObservation> AdvanceAsync(HostedPendingJob job, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(job.JobId)) return await SubmitHostedJobAsync(job, cancellationToken).ConfigureAwait(false);
            HostedGatewayClient? client = job.Kind == "image" ? TryGetImageClient() : TryGetMediaClient();
            return client is null
                ? HostedJobObservation.Working()
                : await client.ObserveJobAsync(job.JobId, cancellationToken).ConfigureAwait(false);
        }
    }

    private static class HostedJobPhases
    {
        /// <summary>The media-list status of a hosted phase, the inverse of PhaseFor.</summary>
        public static string ManifestStatus(string phase, bool cantCancel) => phase switch
        {
            "rendering" => cantCancel ? "Rendering — can't cancel" : "rendering",
            "recovering" => ImportDownloadingStatus,
            "failed" => "failed",
            _ => "generating",
        };
    }
}
