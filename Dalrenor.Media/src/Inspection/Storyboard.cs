/*
 * Holds PNG bytes with tile grid layout, per-tile timestamps and a candidate count.
 */
using System.Collections.Generic;

namespace Dalrenor.Media.Inspection;

/// <summary>
/// Record equality compares Png by array reference, not by its bytes.
/// </summary>
public sealed record Storyboard(
    byte[] Png,
    IReadOnlyList<double> TileTimestamps,
    int Columns,
    int Rows,
    int TileWidth,
    int TileHeight,
    int CandidateCount);
