using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

// The dragable thing a transition is. Ref says which piece; Clip, Transition
// and AnchorFrame are what a drag needs, in whichever form the piece has.
public sealed record TransitionBlock(
    TransitionBlockRef Ref, int TrackIndex, int StartFrame, int EndFrame,
    Clip Clip, Clip? ClipB, Transition? Transition)
{
    public TransitionBlockKind Kind => Ref.Kind;
    public int Frames => EndFrame - StartFrame;
    public bool IsCut => Kind == TransitionBlockKind.Cut;

    /// <summary>
    /// For a cut the anchor is the incoming clip's start, falling back to Clip's end when there is
    /// no ClipB.
    /// </summary>
    public int AnchorFrame => Kind switch
    {
        TransitionBlockKind.FadeIn => Clip.StartFrame,
        TransitionBlockKind.FadeOut => Clip.EndFrame,
        _ => ClipB?.StartFrame ?? Clip.EndFrame,
    };

    /// <summary>
    /// Only fades carry a clip-chosen curve; cuts and any other kind always report linear.
    /// </summary>
    public Interpolation Curve => Kind switch
    {
        TransitionBlockKind.FadeIn => Clip.FadeInInterpolation,
        TransitionBlockKind.FadeOut => Clip.FadeOutInterpolation,
        _ => Interpolation.linear,
    };

    public string Name => TransitionBlocks.Name(this);

    // A cut has two sides to grab; a fade has one edge and it is not free —
    // which edge it is is the kind. The far edge is a corner and is not this.
    public bool Resizes(bool rightEdge) => Kind switch
    {
        TransitionBlockKind.FadeIn => rightEdge,
        TransitionBlockKind.FadeOut => !rightEdge,
        _ => true,
    };
}
