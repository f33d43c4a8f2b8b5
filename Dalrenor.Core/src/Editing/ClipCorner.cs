using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

// Each logical cut appears twice on a clip: its tail fades Out and its head's
// fades In. The two records share one pair, which is how a drag acts on both.
// The pair is two clips, so it can only name a cut between two clips on the
// same track.
public readonly record struct ClipCorner(Clip Clip, int TrackIndex, FadeEdge Edge, Clip? Neighbour)
{
    public bool CreatesCut => Neighbour != null;
    /// <summary>
    /// Any edge other than In reads as the clip's end, so an Out corner sits at EndFrame.
    /// </summary>
    public int Frame => Edge != FadeEdge.In ? Clip.EndFrame : Clip.StartFrame;

    /// <summary>
    /// Pair is always ordered outgoing clip first, whichever side this corner is on.
    /// </summary>
    public (Clip out_, Clip in_)? Pair => Neighbour == null
        ? null
        : Edge == FadeEdge.Out ? (Clip, Neighbour) : (Neighbour, Clip);
}
