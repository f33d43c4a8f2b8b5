/*
 * A transport advances a pending hosted job into an observation; a settled delegate receives both
 * and answers asynchronously with a bool.
 */
namespace Dalrenor.Core.Generation;

public delegate Task<bool> HostedJobSettled(HostedPendingJob job, HostedJobObservation observation,
    CancellationToken cancellationToken);

public enum HostedWatchKind
{
    StillWorking,
    Succeeded,
    Failed,
    Suspended,
}

public interface IHostedJobTransport
{
    Task<HostedJobObservation> AdvanceAsync(HostedPendingJob job, CancellationToken cancellationToken);
}
