/*
 * Renders a list of layers into one frame at the given output width and height.
 */
namespace Dalrenor.Media.Compositing;

public interface ICompositor
{
    VideoFrame Render(IReadOnlyList<CompositorLayer> layers, int outputWidth, int outputHeight);
}
