namespace Dalrenor.Core.Ui;

/// <summary>
/// Result of displaying a value for a potentially multi-selection.
///
/// Inspectors need this distinction because a blank field cannot tell the
/// difference between two different real values and one shared empty value.
/// Keeping the algorithm UI-neutral lets the Windows inspector, scalar rows,
/// and future colour components share the same decision.
/// </summary>
public static class MixedValue
    {
    public const string Marker = "—";

    /// <summary>
    /// Uses the type's default equality, so for reference types without value equality two distinct
    /// but identical objects count as different.
    /// </summary>
    public static bool TryShared<T>(IReadOnlyList<T> values, out T shared) =>
        TryShared(values, EqualityComparer<T>.Default, out shared);

    public static bool TryShared<T>(IReadOnlyList<T> values, IEqualityComparer<T> comparer, out T shared)
        {
        shared = default!;
        // Null and empty selections report no shared value rather than throwing, so an empty
        // inspector shows the mixed marker path.
        if (values is null || values.Count == 0) return false;
        comparer ??= EqualityComparer<T>.Default;
        var first = values[0];
        for (int i = 1; i < values.Count; i++)
            if (!comparer.Equals(values[i], first)) return false;
        shared = first;
        return true;
        }

    /// <summary>
    /// Present a scalar only when selected values round identically.
    /// Now/Frame fields are stored as seconds, so 1/30 and 2/60 are one frame
    /// but accumulate unrelated binary differences.
    /// </summary>
    public static bool TrySharedRounded(
        IReadOnlyList<double> values,
        int decimals,
        out double shared)
        {
        shared = 0;
        if (values is null || values.Count == 0) return false;
        // Math.Round accepts only 0 to 15 digits, so the clamp keeps an out-of-range request from
        // throwing.
        int n = Math.Clamp(decimals, 0, 15);
        double first = Round(values[0], n);
        // Half a step at the chosen precision, e.g. 0.0005 for 3 decimals, absorbs binary error
        // left after rounding two values to the same figure.
        double equalityTolerance = Math.Pow(10, -n) / 2;
        for (int i = 1; i < values.Count; i++)
            if (Math.Abs(Round(values[i], n) - first) > equalityTolerance) return false;
        shared = first;
        return true;
        }

    private static double Round(double value, int decimals) =>
        Math.Round(value, decimals, MidpointRounding.AwayFromZero);
    }
