using Dalrenor.Core.Models;

namespace Dalrenor.Media.Compositing;

/// <summary>
/// An already-decoded, already-ordered layer to composite. <see cref="Frame"/>
/// carries the source pixels and their own dimensions; <see cref="Transform"/>,
/// combined with the frame and output sizes, decides where and how large it lands.
/// </summary>
public sealed class CompositorLayer
{
    public CompositorLayer(
        VideoFrame frame,
        int trackIndex = 0,
        double opacity = 1.0,
        Transform? transform = null,
        string? blendMode = null,
        bool placementIsFinal = false)
    {
        // Frame is the only required argument; every other setting has a default, and Transform is
        // never null afterwards.
        Frame = frame ?? throw new ArgumentNullException(nameof(frame));
        TrackIndex = trackIndex;
        // Opacity is stored as given, with no clamping to 0..1.
        Opacity = opacity;
        Transform = transform ?? new Transform();
        BlendMode = blendMode;
        PlacementIsFinal = placementIsFinal;
    }

    public VideoFrame Frame { get; }
    public int TrackIndex { get; }
    public double Opacity { get; }
    public Transform Transform { get; }
    public string? BlendMode { get; }
    public bool PlacementIsFinal { get; }
}
