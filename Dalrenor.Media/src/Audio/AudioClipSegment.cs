/*
 * Pairs a clip with decoded interleaved samples and the timeline frames they occupy, defaulting to
 * the clip's own start and end frames when none are given.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>A decoded clip span time-aligned with its frame placement for mixing.</summary>
public sealed class AudioClipSegment
{
    public AudioClipSegment(Clip clip, float[] samples, int? startFrame = null, int? endFrame = null)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(samples);

        Clip = clip;
        Samples = samples;
        StartFrame = startFrame ?? clip.StartFrame;
        EndFrame = endFrame ?? clip.EndFrame;
    }

    public Clip Clip { get; }
    public float[] Samples { get; }
    public int StartFrame { get; }
    public int EndFrame { get; }
}
