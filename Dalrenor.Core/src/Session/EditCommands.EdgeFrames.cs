/*
 * Applies absolute edge trims to clips in two passes: the first finds each clip's owning track and
 * stops on any failure, and the second changes the clips. Tracks touched by the batch are then
 * re-sorted by start frame and the session is marked dirty.
 */
using System.Linq;
using Dalrenor.Core.Editing;
using static Dalrenor.Core.Editing.OverwriteEngine;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

public static partial class EditCommands
{
    /// <summary>Sets each listed clip edge to an absolute frame as one batch. Every clip is
    /// resolved first, so a missing clip or a locked track fails the batch before anything
    /// changes.</summary>
    public static EditResult SetClipEdgeFrames(ProjectSession session, IReadOnlyList<ClipEdgeTrim> trims)
    {
        var timeline = session.ActiveTimeline;
        var resolved = new List<(ClipEdgeTrim Trim, Clip Clip, Track Owner)>();
        foreach (var trim in trims)
        {
            var owner = timeline.Tracks.FirstOrDefault(candidate => candidate.Clips.Any(clip => clip.Id == trim.ClipId));
            var clip = owner?.Clips.FirstOrDefault(candidate => candidate.Id == trim.ClipId);
            if (owner == null || clip == null) return EditResult.Fail($"clip not found: {trim.ClipId}");
            if (owner.Locked) return EditResult.Fail(TrackLockedError);
            resolved.Add((trim, clip, owner));
        }

        foreach (var (trim, clip, _) in resolved)
        {
            if (trim.LeftEdge)
            {
                // The clamp keeps at least one frame before EndFrame: if EndFrame is 30, a
                // requested 40 becomes 29, and a negative request becomes 0.
                var edge = Math.Clamp(trim.EdgeFrame, 0, clip.EndFrame - 1);
                var leftDelta = edge - clip.StartFrame;
                clip.StartFrame = edge;
                clip.DurationFrames = Math.Max(1, clip.DurationFrames - leftDelta);
                // Scaling by speed keeps the source offset in step: a delta of 4 at speed 1.5
                // advances it by 6, with a floor of 0.
                clip.TrimStartFrame = Math.Max(0, clip.TrimStartFrame + (int)Math.Round(leftDelta * clip.Speed));
                ClipSplitPreservation.ShiftRelativeTimings(clip, -leftDelta);
            }
            else
            {
                // Right-edge requests at or before the start become StartFrame + 1, leaving a
                // one-frame clip.
                var edge = Math.Max(clip.StartFrame + 1, trim.EdgeFrame);
                clip.DurationFrames = Math.Max(1, edge - clip.StartFrame);
            }
            clip.ClampFadesToDuration();
        }

        foreach (var owner in resolved.Select(item => item.Owner).Distinct())
        {
            // Left-edge moves can change clip order, so each affected track is sorted once.
            owner.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
        }

        session.MarkDirty();
        return EditResult.Success();
    }
}

public readonly record struct SplitAvTrimEdit(
    string ClipId,
    bool LeftEdge,
    int? VideoEdgeFrame = null,
    int? AudioEdgeFrame = null,
    bool RollNeighbour = false);

public readonly record struct LinkedClipMove(string ClipId, int? TrackIndex = null, int? NewStartFrame = null);
