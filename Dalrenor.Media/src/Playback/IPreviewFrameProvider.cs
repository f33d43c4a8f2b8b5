/*
 * Three ways to get preview imagery for one timeline frame: the top-most frame, a composited
 * frame, or a list of per-layer frames, each cancellable.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Playback;

public interface IPreviewFrameProvider
{
    Task<VideoFrame> GetTopMostFrameAsync(Timeline timeline, int frame, CancellationToken cancellationToken = default);

    Task<VideoFrame> GetCompositedFrameAsync(Timeline timeline, int frame, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PreviewLayerFrame>> GetLayerFramesAsync(Timeline timeline, int frame, CancellationToken cancellationToken = default);
}
