using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>Sets a clip's fade handles.</summary>
public static class FadeCommands
{
    /// <summary>
    /// Sets one fade edge, clamped to what the clip leaves free of its other edge
    /// (<see cref="TransitionBlocks.MaxFade"/>); negative lengths clear the fade.
    /// </summary>
    public static void ApplyEdge(TransitionIndex index, Clip clip, FadeEdge edge, int frames) =>
        TransitionCommands.SetFade(clip, edge, Math.Clamp(frames, 0, TransitionBlocks.MaxFade(index, clip, edge)));
}
