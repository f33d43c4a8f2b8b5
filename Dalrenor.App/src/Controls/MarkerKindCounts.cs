/*
 * Holds per-kind marker totals as supplied, with Total passed in separately rather than summed,
 * and derives the detected sum and a tab's count.
 */

namespace Dalrenor.App.Controls;

/// <summary>Per-kind marker totals for the filter tabs.</summary>
internal sealed record MarkerKindCounts(int Total, int Manual, int ShotCut, int AudioMoment, int VisualMatch)
{
    /// <summary>All markers that came from detection rather than being placed by hand.</summary>
    public int Detected => ShotCut + AudioMoment + VisualMatch;

    /// <summary>
    /// Any filter besides the four kinds, including undeclared enum values, falls through to Total;
    /// for example, counts (10,4,3,2,1) give Manual 4.
    /// </summary>
    public int CountFor(MarkerKindFilter filter) => filter switch
    {
        MarkerKindFilter.Manual => Manual,
        MarkerKindFilter.ShotCut => ShotCut,
        MarkerKindFilter.AudioMoment => AudioMoment,
        MarkerKindFilter.VisualMatch => VisualMatch,
        _ => Total,
    };
}
