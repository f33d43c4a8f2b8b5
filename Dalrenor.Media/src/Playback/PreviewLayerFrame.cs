using Dalrenor.Core.Models;

namespace Dalrenor.Media.Playback;

/// <summary>
/// One track layer's decoded frame for the preview composite.
/// </summary>
public sealed record PreviewLayerFrame(ResolvedFrameClip Layer, VideoFrame Frame);
