namespace Dalrenor.Core.Audio;

/// <summary>
/// One ducking region in frames: <c>StartFrame</c> inclusive through
/// <c>EndFrame</c> inclusive.
/// </summary>
/// <param name="StartFrame">First ducked frame, inclusive.</param>
/// <param name="EndFrame">Last ducked frame, inclusive.</param>
public readonly record struct AudioDuckInterval(int StartFrame, int EndFrame);

/// <summary>
/// The full set of intervals during which a music track yields to a voice track,
/// plus the shape of the ramps bracketing each interval.
/// </summary>
public sealed class AudioDuckPlan
{
    /// <summary>
    /// Creates a plan from already merged and clipped intervals.
    /// </summary>
    /// <param name="fps">Composition frame rate, e.g. 30.</param>
    /// <param name="reductionDb">Reduction applied while fully ducked, in dB.</param>
    /// <param name="attackFrames">Ramp length into each interval, in frames.</param>
    /// <param name="releaseFrames">Ramp length out of each interval, in frames.</param>
    /// <param name="intervals">Merged, clipped ducking intervals.</param>
    internal AudioDuckPlan(
        double fps,
        double reductionDb,
        int attackFrames,
        int releaseFrames,
        IReadOnlyList<AudioDuckInterval> intervals)
    {
        Fps = fps;
        ReductionDb = reductionDb;
        AttackFrames = attackFrames;
        ReleaseFrames = releaseFrames;
        Intervals = intervals;
    }

    /// <summary>Composition frame rate, in frames per second.</summary>
    public double Fps { get; }

    /// <summary>
    /// Reduction applied while an interval is fully active, in dB. This type does
    /// not validate its sign.
    /// </summary>
    public double ReductionDb { get; }

    /// <summary>Ramp length into each interval, in frames. Zero means a hard step at the start.</summary>
    public int AttackFrames { get; }

    /// <summary>Ramp length out of each interval, in frames. Zero means a hard step at the end.</summary>
    public int ReleaseFrames { get; }

    /// <summary>Merged, clipped ducking intervals.</summary>
    public IReadOnlyList<AudioDuckInterval> Intervals { get; }

    /// <summary>
    /// Gain offset (in dB) to apply to the music stem at <paramref name="frame"/>.
    /// Returns <c>0.0</c> outside every ramp window, a linear ramp to
    /// <c>-ReductionDb</c> throughout an interval's attack into its start, and
    /// the mirror image — a linear ramp back to <c>0.0</c> — across each interval's
    /// release after its end. Intervals are checked in order and the first whose
    /// window contains the frame decides the result.
    /// </summary>
    /// <param name="frame">Zero-based output frame.</param>
    public double DuckDbAt(int frame)
    {
        foreach (AudioDuckInterval interval in Intervals)
        {
            // Frames before the start lead into the interval by AttackFrames; with StartFrame 100
            // and AttackFrames 10 the attack covers frames 90 to 99.
            int attackStart = interval.StartFrame - AttackFrames;

            // Window: the attack's first frame (so a zero-length attack collapses
            // onto StartFrame itself) through the release's last frame.
            if (frame < attackStart || frame > interval.EndFrame + ReleaseFrames)
            {
                continue;
            }

            // Overlapping windows are resolved by list order, so a later interval's attack cannot
            // deepen an earlier interval's release.
            if (frame < interval.StartFrame)
            {
                // Attack leg: linear across AttackFrames. AttackFrames == 0 would
                // otherwise divide by zero; the degenerate reading is "jump
                // straight to full duck".
                if (AttackFrames == 0)
                {
                    return -ReductionDb;
                }

                // Rises from 0 at attackStart toward full reduction; with ReductionDb 12 and
                // AttackFrames 10, frame 95 of an interval starting at 100 gives -12 * 5 / 10 = -6
                // dB, and frame 99 gives -10.8 dB.
                return -ReductionDb * (frame - attackStart) / AttackFrames;
            }

            if (frame <= interval.EndFrame)
            {
                // Hold leg: full duck for the whole active interval. Checked before
                // the release leg so EndFrame itself reads as fully ducked rather
                // than already releasing.
                return -ReductionDb;
            }

            // Release leg: linear across ReleaseFrames. ReleaseFrames == 0 would
            // otherwise divide by zero; the degenerate reading is "return to no
            // duck immediately".
            if (ReleaseFrames == 0)
            {
                return 0.0;
            }

            // One frame after EndFrame already lifts the duck; with ReleaseFrames 4 the factors
            // run 0.75, 0.5, 0.25, 0.0, so the last release frame reads as no duck.
            double reductionFactor = 1.0 - (double)(frame - interval.EndFrame) / ReleaseFrames;
            return -ReductionDb * reductionFactor;
        }

        // Frames outside every window, and an empty interval list, leave the music at unity gain.
        return 0.0;
    }
}
