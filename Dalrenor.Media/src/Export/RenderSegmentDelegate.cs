/*
 * Callback that renders frameCount frames from startFrame into segmentOutputPath, returning an
 * int.
 */
namespace Dalrenor.Media.Export;

public delegate Task<int> RenderSegmentDelegate(
    int startFrame,
    int frameCount,
    int framesDoneBefore,
    string segmentOutputPath,
    CancellationToken cancellationToken);
