using System.Collections.Generic;

namespace Dalrenor.Mcp
{
    /// <summary>One detected moment in a detector result.</summary>
    public sealed record MomentDetectionItem(
        double StartSeconds,
        double EndSeconds,
        double PeakSeconds,
        double Score,
        string Kind,
        string SubKind,
        int? TrackIndex = null,
        string? MediaRef = null,
        string? Label = null);

    /// <summary>Detector result payload.</summary>
    public sealed record MomentDetectionOutput(
        bool FromCache,
        string DetectorVersion,
        IReadOnlyList<MomentDetectionItem> Moments,
        string? Backend = null,
        string? ModelId = null,
        string? Notes = null);
}
