using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

public readonly record struct FrameRange(int Start, int End)
{
    public int Length => End - Start;
}

public readonly record struct ClipShift(string ClipId, int NewStartFrame);

public static class SnapEngine
{
    /// <summary>
    /// Holds the sticky snap between calls, and FindSnap reads and rewrites it on every call.
    /// </summary>
    public sealed class SnapState
    {
        public int? CurrentlySnappedTo { get; set; }
        public int CurrentProbeOffset { get; set; }
    }

    public const double ThresholdPixels = 8.0;
    public const double StickyMultiplier = 1.5;
    public const double PlayheadMultiplier = 1.5;

    public readonly record struct SnapTarget(int Frame, Kind Kind);
    public enum Kind { Playhead, ClipEdge, Beat, Marker }
    /// <summary>
    /// Frame is the target and X its pixel position. The dragged position is Frame minus
    /// ProbeOffset.
    /// </summary>
    public readonly record struct SnapResult(int Frame, int ProbeOffset, double X);

    /// <summary>
    /// Sammelt Snap-Targets aus Tracks. Exkludierte Clips (z.B. gezogene
    /// Clips, Gruppen-Partner) liefern keine Kanten als Ziele, aber ihr
    /// Material-Beat-Grid bleibt verfuegbar — opt-in via
    /// includeExcludedClipBeats.
    /// </summary>
    public static List<SnapTarget> CollectTargets(
        IReadOnlyList<Track> tracks,
        int playheadFrame = 0,
        IReadOnlySet<string>? excludeClipIds = null,
        bool includePlayhead = false,
        Func<Clip, IEnumerable<int>>? beatFrames = null,
        bool includeExcludedClipBeats = false)
    {
        // A null set excludes nothing.
        excludeClipIds ??= new HashSet<string>();
        var list = new List<SnapTarget>();
        if (includePlayhead) list.Add(new(playheadFrame, Kind.Playhead));
        foreach (var t in tracks)
            foreach (var c in t.Clips)
            {
                bool excluded = excludeClipIds.Contains(c.Id);
                if (!excluded)
                {
                    list.Add(new(c.StartFrame, Kind.ClipEdge));
                    list.Add(new(c.EndFrame, Kind.ClipEdge));
                }
                if (beatFrames != null && (!excluded || includeExcludedClipBeats))
                    foreach (int b in beatFrames(c)) list.Add(new(b, Kind.Beat));
            }
        return list;
    }

    /// <summary>
    /// Findet Snap fuer eine Position. Probe-Offsets ermoeglichen
    /// Edge-Snap (linke/rechte Kante eines Drag-Clips probeweise an Targets).
    /// Bei mehreren Kandidaten in Snap-Reichweite gewinnt der naechste
    /// (Distanz in Frames; der Playhead hat eine groessere Reichweite).
    /// State haelt Sticky-Snap zwischen Frames.
    /// </summary>
    public static SnapResult? FindSnap(
        int position,
        IReadOnlyList<int> probeOffsets,
        IReadOnlyList<SnapTarget> targets,
        SnapState state,
        double baseThreshold,
        double pixelsPerFrame)
    {
        // With an empty offset list, the position itself is snapped.
        if (probeOffsets.Count == 0) probeOffsets = [0];
        // For example, 8 pixels at 4 pixels per frame gives 2 frames, and 3 frames for sticky or
        // playhead reach.
        double threshold = baseThreshold / pixelsPerFrame; // Threshold in Frames

        // Sticky-Check: hat der vorherige Snap noch Kontakt?
        if (state.CurrentlySnappedTo is int sticky)
        {
            double stickyThreshold = threshold * StickyMultiplier;
            // The old snap holds within 1.5 times the threshold while its frame is still a target,
            // even if another target is now closer.
            if (Math.Abs((position + state.CurrentProbeOffset) - sticky) <= stickyThreshold
                && targets.Any(t => t.Frame == sticky))
            {
                return new SnapResult(sticky, state.CurrentProbeOffset, sticky * pixelsPerFrame);
            }
            // Loese Sticky ab
            state.CurrentlySnappedTo = null;
            state.CurrentProbeOffset = 0;
        }

        // Kandidaten-Suche
        (int probeOffset, SnapTarget target, double dist)? best = null;
        foreach (var off in probeOffsets)
        {
            int probePos = position + off;
            foreach (var tgt in targets)
            {
                // The playhead's wider reach only admits it. Distances are still compared
                // unscaled, so a nearer edge beats it.
                double thr = tgt.Kind == Kind.Playhead ? threshold * PlayheadMultiplier : threshold;
                double dist = Math.Abs(probePos - tgt.Frame);
                if (dist > thr) continue;
                // Strict < keeps the first offset and target on a tie.
                if (best == null || dist < best.Value.dist)
                    best = (off, tgt, dist);
            }
        }

        if (best == null)
            return null;

        // State updaten fuer Sticky in naechstem Frame
        state.CurrentlySnappedTo = best.Value.target.Frame;
        state.CurrentProbeOffset = best.Value.probeOffset;

        return new SnapResult(
            best.Value.target.Frame,
            best.Value.probeOffset,
            best.Value.target.Frame * pixelsPerFrame);
    }

    /// <summary>Backwards-Compatible-Overload: einzelne Position, kein Edge-Snapping.</summary>
    public static SnapResult? FindSnap(
        int position,
        IReadOnlyList<SnapTarget> targets,
        SnapState state,
        double baseThreshold,
        double pixelsPerFrame)
        => FindSnap(position, [0], targets, state, baseThreshold, pixelsPerFrame);
}
