/*
 * Edits a curve of points in the unit square: each edit clones the caller's list, applies one
 * change and returns the new list, so the input stays untouched. Upsert and Move return lists
 * sorted by X, RemoveAt keeps the first and last points, and HitTest only reads.
 */
namespace Dalrenor.Core.Editing;

/// <summary>PUR Logik: nimmt Punkte + Aktion, liefert neue Punkte. Kein UI, kein State.</summary>
public static class PointCurveEditor
{
    /// <summary>
    /// Smallest X gap Move keeps between a dragged point and its neighbours.
    /// </summary>
    private const double MinPointSpacing = 0.005;

    public static List<CurvePoint> Identity => [new(0, 0), new(1, 1)];
    public static List<CurvePoint> NeutralHue => [new(0, 0.5), new(0.5, 0.5), new(1, 0.5)];

    public static List<CurvePoint> Clone(IReadOnlyList<CurvePoint>? points)
        => points?.Select(p => new CurvePoint(p.X, p.Y)).ToList() ?? [];

    public static List<CurvePoint> EnsureSorted(List<CurvePoint> points)
    {
        points.Sort((a, b) => a.X.CompareTo(b.X));
        return points;
    }

    // Punkt bei x einfügen oder bestehenden überschreiben (Doppelklick-Semantik)
    public static List<CurvePoint> Upsert(IReadOnlyList<CurvePoint> points, double x, double y,
        double xEpsilon = 0.02)
    {
        x = Math.Clamp(x, 0, 1); y = Math.Clamp(y, 0, 1);
        var list = Clone(points);
        // The first point within xEpsilon of x wins and keeps its own X; with a point at 0.50, x =
        // 0.51 only replaces that point's Y.
        int existing = list.FindIndex(p => Math.Abs(p.X - x) <= xEpsilon);
        if (existing >= 0) list[existing] = new CurvePoint(list[existing].X, y);
        else list.Add(new CurvePoint(x, y));
        return EnsureSorted(list);
    }

    public static List<CurvePoint> Move(IReadOnlyList<CurvePoint> points, int index,
        double x, double y)
    {
        if (points.Count == 0 || index < 0 || index >= points.Count) return Clone(points);
        // The index refers to the sorted order of the clone.
        var list = EnsureSorted(Clone(points));
        // X bleibt zwischen den Nachbarn (Endpunkte fest am Rand)
        double minX = index == 0 ? 0 : list[index - 1].X + MinPointSpacing;
        double maxX = index == list.Count - 1 ? 1 : list[index + 1].X - MinPointSpacing;
        // Neighbours closer than twice the spacing make the range empty: neighbours at 0.300 and
        // 0.308 give 0.305 > 0.303, so the range widens to 0.300..0.308 with no gap.
        if (minX > maxX) { minX = index == 0 ? 0 : Math.Max(0, list[index - 1].X); maxX = index == list.Count - 1 ? 1 : Math.Min(1, list[index + 1].X); }
        list[index] = new CurvePoint(Math.Clamp(x, minX, maxX), Math.Clamp(y, 0, 1));
        return list;
    }

    public static List<CurvePoint> RemoveAt(IReadOnlyList<CurvePoint> points, int index)
    {
        var list = Clone(points);
        // Lists of two or fewer points, and the first or last index, come back as an unchanged
        // copy.
        if (list.Count <= 2 || index <= 0 || index >= list.Count - 1) return list; // Endpunkte bleiben
        list.RemoveAt(index);
        return list;
    }

    // Index des nächsten Punkts innerhalb Radius (normalisierte Koordinaten), sonst -1
    public static int HitTest(IReadOnlyList<CurvePoint> points, double x, double y, double radius = 0.04)
    {
        // Seeding bestDist with radius skips farther points; the <= test lets a later point at
        // equal distance win.
        int best = -1; double bestDist = radius;
        for (int i = 0; i < points.Count; i++)
        {
            double d = Math.Sqrt(Math.Pow(points[i].X - x, 2) + Math.Pow(points[i].Y - y, 2));
            if (d <= bestDist) { bestDist = d; best = i; }
        }
        return best;
    }
}
