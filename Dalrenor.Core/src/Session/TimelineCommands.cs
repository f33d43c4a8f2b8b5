using System.Text.Json;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Timeline multiplicity commands — the parallel of <see cref="TrackCommands"/>
/// for the project-level object. Adding, selecting, renaming, and deleting
/// timelines is what turns "one open project" into "one open project holding a
/// library of timelines, one of which is being sequenced at a time."
///
/// The structural rules these commands enforce live here rather than in
/// the UI:
///
/// - <b>The last timeline cannot be deleted.</b> The grammar requires
///   <c>timeline+</c>; collapsing the library to zero would make
///   <see cref="ProjectSession.ActiveTimeline"/> unreadable.
/// - <b>Selecting a timeline is not recorded for undo.</b> The
///   active-timeline switch is part of <i>working state</i>, not document
///   content.
/// - <b>Switching leaves view state alone.</b> Every timeline keeps its own
///   remembered scroll/zoom/selection.
///
/// Adding and deleting run through <see cref="ProjectHub.RunUnderGate"/>, and
/// every content edit runs behind <see cref="ProjectSession.RecordBeforeEdit"/>.
/// </summary>
public static class TimelineCommands
{
    // -- Add ---------------------------------------------------------
    /// <summary>
    /// Creates a new timeline and switches to it. With a blank
    /// <paramref name="duplicateFromId"/> the new timeline has no clips and
    /// no transitions, two video and two audio tracks, and inherits the canvas
    /// <i>settings</i> from the current active timeline (rate, drop frame,
    /// dimensions). Otherwise its content is a deep copy of
    /// <paramref name="duplicateFromId"/>'s — every track, clip and
    /// transition carries over with fresh ids on the copy.
    ///
    /// A blank <paramref name="name"/> picks one: <c>Timeline 2</c>,
    /// <c>Timeline 3</c>, ... for a new timeline and
    /// <c>"<i>source</i> copy"</c> for a duplicate. Fails when no timeline
    /// with <paramref name="duplicateFromId"/> exists.
    /// </summary>
    public static EditResult AddTimeline(ProjectSession session,
        string name, string? duplicateFromId, out string createdId)
    {
        ArgumentNullException.ThrowIfNull(session);
        createdId = "";
        string id = "";
        // The gate runs a lambda, which cannot assign an out parameter, so the body writes a local
        // and the result is copied out afterwards. createdId stays empty on failure.
        var result = ProjectHub.RunUnderGate(() => AddTimelineUnderGate(
            session, name, duplicateFromId, out id));
        createdId = id;
        return result;
    }

    private static EditResult AddTimelineUnderGate(ProjectSession session,
        string name, string? duplicateFromId, out string createdId)
    {
        createdId = "";
        // Recorded before the branch so a failed source lookup and a thrown exception can both
        // withdraw the same record with RollbackLastRecord.
        session.RecordBeforeEdit();
        try
        {
            Timeline created;
            if (!string.IsNullOrWhiteSpace(duplicateFromId))
            {
                // Deep-clone the source timeline's JSON-shaped graph, then
                // re-issue ids so no clip/track/transition collides with
                // the original's.
                var source = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == duplicateFromId);
                if (source is null)
                {
                    // The record was taken before the source was known to exist; withdrawing it
                    // keeps a failed duplicate off the undo stack.
                    session.RollbackLastRecord();
                    return EditResult.Fail($"No timeline with id '{duplicateFromId}'.");
                }
                // A round trip through the project's own JSON options gives a graph that shares no
                // references with the source, so later edits to the copy never reach the original.
                created = JsonSerializer.Deserialize<Timeline>(JsonSerializer.Serialize(source, JsonOptions.ForProject),
                              JsonOptions.ForProject)
                          ?? throw new InvalidOperationException("Failed to clone timeline");
                created.Id = Timeline.NewId();
                // Old clip id to new clip id, filled while the tracks are walked so transitions
                // can be repointed afterwards. Ordinal matching, because ids compare exactly.
                var clipIds = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var track in created.Tracks)
                {
                    track.Id = Timeline.NewId();
                    foreach (var clip in track.Clips)
                    {
                        var newClipId = Timeline.NewId();
                        // A clip without an id still gets a fresh one but has no entry in the map,
                        // so no transition can be repointed onto it.
                        if (clip.Id is not null) clipIds[clip.Id] = newClipId;
                        clip.Id = newClipId;
                    }
                }
                // Transitions name their clips by id, so they follow the clips
                // onto the fresh ids.
                foreach (var transition in created.Transitions)
                {
                    transition.Id = Timeline.NewId();
                    // A transition naming a clip not present in the copy keeps its old id
                    // unchanged.
                    if (transition.ClipIdA is not null && clipIds.TryGetValue(transition.ClipIdA, out var idA))
                        transition.ClipIdA = idA;
                    if (transition.ClipIdB is not null && clipIds.TryGetValue(transition.ClipIdB, out var idB))
                        transition.ClipIdB = idB;
                }
                // For a source named "Main" with a blank name the copy is "Main copy"; a given
                // name is trimmed.
                created.Name = string.IsNullOrWhiteSpace(name) ? source.Name + " copy" : name.Trim();
            }
            else
            {
                // Fresh timeline. Inherit the canvas settings from the
                // current active timeline so the app does not need to
                // re-decide on switch.
                var currentActive = session.ActiveTimeline;
                // Reads ActiveTimeline before the add, so the settings come from the timeline
                // being left, not from the new one.
                created = new Timeline
                {
                    Id = Timeline.NewId(),
                    Name = string.IsNullOrWhiteSpace(name) ? $"Timeline {session.ProjectFile.Timelines.Count + 1}" : name.Trim(),
                    Rate = currentActive.Rate,
                    DropFrame = currentActive.DropFrame, Width = currentActive.Width, Height = currentActive.Height,
                    SettingsConfigured = currentActive.SettingsConfigured,
                    // Two videos, two audios — the timeline-add command
                    // owns the initial shape rather than letting every
                    // caller invent one.
                    Tracks =
                    [
                        new Track { Type = ClipType.video },
                        new Track { Type = ClipType.video },
                        new Track { Type = ClipType.audio },
                        new Track { Type = ClipType.audio },
                    ],
                };
            }

            // The add goes to the end of the library, and the new timeline becomes active in the
            // same step.
            session.ProjectFile.Timelines.Add(created);
            session.ProjectFile.ActiveTimelineId = created.Id;
            // New timelines automatically open a tab in the UI strip. The
            // user can close that tab immediately afterward if they want to
            // keep the library broader than the visible strip — see
            // <see cref="CloseTimelineTab"/>.
            var openIds = session.ProjectFile.OpenTimelineIds;
            // A null tab list is left null here; EnsureOpenTimelineIds seeds it later. The
            // Contains check keeps a tab from being added twice.
            if (openIds is not null && !openIds.Contains(created.Id))
                openIds.Add(created.Id);

            createdId = created.Id;
            session.MarkDirty();
            return EditResult.Success();
        }
        catch
        {
            // Any exception withdraws the undo record, then rethrows so the caller still sees the
            // failure.
            session.RollbackLastRecord();
            throw;
        }
    }

    // -- Select ------------------------------------------------------
    /// <summary>
    /// Sets <see cref="ProjectFile.ActiveTimelineId"/> and makes sure the
    /// timeline has an open tab. View state is left untouched — every
    /// timeline keeps its own. The switch is not recorded for undo:
    /// active-timeline is working state, not document content.
    /// </summary>
    public static EditResult SetActiveTimeline(ProjectSession session, string timelineId)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(timelineId))
            return EditResult.Fail("timelineId is required");
        var timeline = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == timelineId);
        if (timeline is null)
            return EditResult.Fail($"No timeline with id '{timelineId}'.");

        // Switching the active timeline also opens a tab for that timeline
        // if one is not already there. If the timeline is already active,
        // only a missing tab is added.
        if (session.ProjectFile.ActiveTimelineId == timeline.Id)
        {
            var cur = session.ProjectFile.OpenTimelineIds;
            if (cur is not null && !cur.Contains(timeline.Id))
            {
                cur.Add(timeline.Id);
                session.MarkDirty();
            }
            return EditResult.Success();
        }

        // There is no RecordBeforeEdit anywhere in this method, so the switch never reaches the
        // undo stack.
        session.ProjectFile.ActiveTimelineId = timeline.Id;
        var openIds = session.ProjectFile.OpenTimelineIds;
        if (openIds is not null && !openIds.Contains(timeline.Id))
            openIds.Add(timeline.Id);
        // No ViewStates mutation — every timeline already carries its own
        // view-state bag, and re-opening the editor reads exactly that
        // bag's memory.
        session.MarkDirty();
        return EditResult.Success();
    }

    // -- Rename ------------------------------------------------------
    /// <summary>
    /// Renames an existing timeline. Rejects empty names and unknown ids
    /// with <see cref="EditResult.Fail"/>; the renamed timeline still lives at the
    /// same id, so anything that references it by id carries across the rename.
    /// </summary>
    public static EditResult RenameTimeline(ProjectSession session,
        string timelineId, string newName)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(timelineId))
            return EditResult.Fail("timelineId is required");
        if (string.IsNullOrWhiteSpace(newName))
            return EditResult.Fail("name is required");
        var timeline = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == timelineId);
        if (timeline is null)
            return EditResult.Fail($"No timeline with id '{timelineId}'.");
        var trimmed = newName.Trim();
        // Comparison is on the trimmed name, so "  A " over "A" changes nothing and takes no undo
        // record.
        if (timeline.Name == trimmed) return EditResult.Success();   // no-op rename — nothing to record
        session.RecordBeforeEdit();
        try
        {
            timeline.Name = trimmed;
            session.MarkDirty();
            return EditResult.Success();
        }
        catch
        {
            session.RollbackLastRecord();
            throw;
        }
    }

    // -- Tab strip ---------------------------------------------------
    /// <summary>
    /// Lazily materialises <see cref="ProjectFile.OpenTimelineIds"/> on an older
    /// project. An empty list is seeded with every timeline id in library
    /// order, then any dangling id is dropped, and finally the active timeline
    /// id is guaranteed to be an open id. Idempotent.
    /// </summary>
    public static void EnsureOpenTimelineIds(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var pf = session.ProjectFile;
        // An older project may carry no list at all; it becomes an empty one and is seeded just
        // below.
        pf.OpenTimelineIds ??= [];
        if (pf.OpenTimelineIds.Count == 0)
        {
            // Seeding happens only when the list is empty, so a strip the user has already
            // narrowed is never refilled.
            foreach (var t in pf.Timelines) pf.OpenTimelineIds.Add(t.Id);
        }
        // Drops ids whose timeline no longer exists in the library.
        pf.OpenTimelineIds.RemoveAll(id => pf.Timelines.All(t => t.Id != id));
        // The active id is added only when it names a real timeline, so a dangling active id never
        // becomes a tab.
        if (!string.IsNullOrEmpty(pf.ActiveTimelineId)
            && pf.Timelines.Any(t => t.Id == pf.ActiveTimelineId)
            && !pf.OpenTimelineIds.Contains(pf.ActiveTimelineId))
        {
            pf.OpenTimelineIds.Add(pf.ActiveTimelineId);
        }
        // If every open id was dangling, fall back to the first timeline in
        // the library so the strip is never empty.
        if (pf.OpenTimelineIds.Count == 0 && pf.Timelines.Count > 0)
        {
            pf.OpenTimelineIds.Add(pf.Timelines[0].Id);
        }
    }

    /// <summary>
    /// Closes a tab without discarding the timeline — the underlying library
    /// row stays on disk. Refuses to remove the <i>last</i> open tab so the
    /// strip can never be empty. The current active timeline can be closed;
    /// <see cref="ProjectFile.ActiveTimelineId"/> shifts to the previous tab in
    /// <see cref="ProjectFile.OpenTimelineIds"/>, or to the next one when the
    /// first tab is closed.
    /// </summary>
    public static EditResult CloseTimelineTab(ProjectSession session, string timelineId)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Runs first so the Count and IndexOf checks see a seeded, pruned list.
        EnsureOpenTimelineIds(session);
        var open = session.ProjectFile.OpenTimelineIds;
        // Checked before the id lookup, so closing the only tab fails even when that id is open.
        if (open.Count <= 1)
            return EditResult.Fail("Cannot close the last open timeline tab.");
        var index = open.IndexOf(timelineId);
        if (index < 0)
            return EditResult.Fail("Timeline tab is not open.");
        if (session.ProjectFile.ActiveTimelineId == timelineId)
        {
            // Shift to the previous tab, or to the next one if we are closing
            // the first tab. Always pick a different id so the active
            // timeline never goes to a removed id.
            var fallback = open[index == 0 ? 1 : index - 1];
            session.ProjectFile.ActiveTimelineId = fallback;
        }
        // The fallback is read before RemoveAt so the indexes still match the list as it was.
        open.RemoveAt(index);
        // No RecordBeforeEdit — closing a tab is working state, not document
        // content, mirroring SetActiveTimeline's no-undo policy.
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Closes every open tab except <paramref name="keepId"/>. Like
    /// <see cref="CloseTimelineTab"/>, the timeline rows themselves are
    /// untouched — only the open-id bag and the active id change.
    /// </summary>
    public static EditResult CloseOtherTimelineTabs(ProjectSession session, string keepId)
    {
        ArgumentNullException.ThrowIfNull(session);
        EnsureOpenTimelineIds(session);
        if (session.ProjectFile.Timelines.All(t => t.Id != keepId))
            return EditResult.Fail($"No timeline with id '{keepId}'.");
        // Not checked against the open list, so keepId may be a timeline whose tab was closed; it
        // becomes the one open tab.
        session.ProjectFile.ActiveTimelineId = keepId;
        session.ProjectFile.OpenTimelineIds = [keepId];
        session.MarkDirty();
        return EditResult.Success();
    }

    // -- Duplicate ---------------------------------------------------------
    /// <summary>
    /// Convenience wrapper: duplicate by id, default name
    /// <c>"<i>source</i> copy"</c>.
    /// </summary>
    public static EditResult DuplicateTimeline(ProjectSession session, string timelineId, out string createdId)
    {
        createdId = "";
        // The name null goes down the blank-name path, producing "source copy".
        return AddTimeline(session, null!, timelineId, out createdId);
    }

    // -- Delete ------------------------------------------------------
    /// <summary>
    /// Removes a timeline from the project. Rejects unknown ids and the
    /// last-timeline case (the grammar's <c>timeline+</c> invariant).
    /// Deleting a non-active timeline leaves <see cref="ProjectFile.ActiveTimelineId"/>
    /// untouched; deleting the <i>active</i> timeline shifts the active
    /// to the nearest-positioned remaining sibling so the next
    /// <see cref="ProjectSession.ActiveTimeline"/> read still resolves
    /// to something sensible.
    /// </summary>
    public static EditResult DeleteTimeline(ProjectSession session, string timelineId)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(timelineId))
            return EditResult.Fail("timelineId is required");
        return ProjectHub.RunUnderGate(() => DeleteTimelineUnderGate(session, timelineId));
    }

    /// <summary>Delete's body, run behind the hub gate (RecordBeforeEdit inside).</summary>
    private static EditResult DeleteTimelineUnderGate(ProjectSession session, string timelineId)
    {
        var timelines = session.ProjectFile.Timelines;
        var victim = timelines.FirstOrDefault(t => t.Id == timelineId);
        if (victim is null)
            return EditResult.Fail($"No timeline with id '{timelineId}'.");
        // Checked after the lookup, so an unknown id reports "no timeline" even in a one-timeline
        // project.
        if (timelines.Count <= 1)
            return EditResult.Fail("Cannot delete the only timeline in the project.");

        session.RecordBeforeEdit();
        try
        {
            var index = timelines.IndexOf(victim);
            timelines.RemoveAt(index);
            // Strip the deleted id from the open-tabs bag so a stale tab id
            // cannot keep pointing at a missing library row.
            var openIds = session.ProjectFile.OpenTimelineIds;
            if (openIds is not null) openIds.RemoveAll(id => id == timelineId);
            // Drop any stored view-state bucket for the deleted id —
            // it can never come back, and the orphan map entry would
            // never get read.
            var viewStates = session.ProjectFile.ViewStates;
            if (viewStates is not null) viewStates.Remove(timelineId);
            // If we just deleted the active timeline, shift the pointer
            // to the same array position (clamped to the new tail): the
            // next timeline, or the last one if the deleted one was last.
            if (session.ProjectFile.ActiveTimelineId == timelineId)
            {
                // The removed index now points at the next sibling; clamping to Count - 1 covers
                // deleting the last one. With [A, B, C] and active C deleted, B becomes active.
                var fallback = timelines[Math.Clamp(index, 0, timelines.Count - 1)];
                session.ProjectFile.ActiveTimelineId = fallback.Id;
            }
            session.MarkDirty();
            return EditResult.Success();
        }
        catch
        {
            session.RollbackLastRecord();
            throw;
        }
    }
}
