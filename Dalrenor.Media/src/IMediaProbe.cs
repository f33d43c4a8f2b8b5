/*
 * Probes a media file path into a MediaProbeResult, asynchronously and with cancellation.
 */
namespace Dalrenor.Media;

public interface IMediaProbe
{
    Task<MediaProbeResult> ProbeAsync(string path, CancellationToken cancellationToken = default);
}
