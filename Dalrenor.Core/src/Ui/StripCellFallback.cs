namespace Dalrenor.Core.Ui;

/// <summary>
/// Pick the closest already-rendered thumbnail to a wanted time.
/// </summary>
/// <remarks>
/// Shared policy for shell strips: a lane takes a lower-quality neighbour
/// rather than a blank cell while the exact frame renders. Keeping the
/// selection here lets Windows and native shell diverge in presentation without
/// each grid rederiving its own tie-breaker.
/// </remarks>
public static class StripCellFallback
{
    /// <summary>
    /// Closest cached time to <paramref name="wantedSeconds"/>.
    /// </summary>
    /// <remarks>
    /// An exact tie returns the lower time, regardless of the order of the
    /// cached entries.
    /// </remarks>
    public static double? Nearest(double wantedSeconds, IReadOnlyList<double> cachedSeconds)
    {
        // An empty cache yields null so the cell can stay blank instead of showing an arbitrary
        // time.
        if (cachedSeconds.Count == 0) return null;
        double best = cachedSeconds[0];
        double bestDistance = Math.Abs(best - wantedSeconds);
        for (int i = 1; i < cachedSeconds.Count; i++)
        {
            double distance = Math.Abs(cachedSeconds[i] - wantedSeconds);
            // Strict less-than keeps the first best; the equality branch makes exact ties pick the
            // lower time whatever the list order.
            if (distance < bestDistance
                || (distance == bestDistance && cachedSeconds[i] < best))
            {
                best = cachedSeconds[i];
                bestDistance = distance;
            }
        }
        return best;
    }
}
