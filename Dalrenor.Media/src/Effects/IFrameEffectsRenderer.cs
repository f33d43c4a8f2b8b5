/*
 * Returns a frame with the given effects applied at a clip-relative frame number.
 */
namespace Dalrenor.Media.Effects;

public interface IFrameEffectsRenderer
{
    VideoFrame Apply(VideoFrame source, IReadOnlyList<Dalrenor.Core.Models.Effect> effects, int clipRelativeFrame);
}
