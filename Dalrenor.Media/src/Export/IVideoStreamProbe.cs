/*
 * Reads video stream information for a file path, asynchronously and with cancellation.
 */
namespace Dalrenor.Media.Export;

public interface IVideoStreamProbe
{
    Task<VideoStreamInfo> ProbeAsync(string path, CancellationToken cancellationToken = default);
}
