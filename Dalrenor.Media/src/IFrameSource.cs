/*
 * Fetches the video frame at a time in seconds from a source file.
 */
namespace Dalrenor.Media;

public interface IFrameSource
{
    Task<VideoFrame> GetFrameAsync(string path, double sourceSeconds, CancellationToken cancellationToken = default);
}
