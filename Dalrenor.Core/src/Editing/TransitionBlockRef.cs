namespace Dalrenor.Core.Editing;

/// <summary>
/// Which edit a rendered fade/cut block represents.
/// </summary>
public enum TransitionBlockKind
{
    FadeOut,
    FadeIn,
    Cut,
}

/// <summary>
/// Identifies one transition block across re-renders: the adjacent clip's id for a fade
/// (<see cref="TransitionBlockKind.FadeOut"/>/<see cref="TransitionBlockKind.FadeIn"/>), or the
/// transition's id for a cut.
/// </summary>
public readonly record struct TransitionBlockRef(TransitionBlockKind Kind, string Id)
{
    public static TransitionBlockRef Fade(FadeEdge edge, string clipId) =>
        new(edge == FadeEdge.In ? TransitionBlockKind.FadeIn : TransitionBlockKind.FadeOut, clipId);

    public static TransitionBlockRef Cut(string transitionId) =>
        new(TransitionBlockKind.Cut, transitionId);

    public bool IsFade => Kind is TransitionBlockKind.FadeOut or TransitionBlockKind.FadeIn;

    /// <summary>
    /// Cut reports In here, so read Edge only when IsFade is true.
    /// </summary>
    public FadeEdge Edge => Kind == TransitionBlockKind.FadeOut ? FadeEdge.Out : FadeEdge.In;
}
