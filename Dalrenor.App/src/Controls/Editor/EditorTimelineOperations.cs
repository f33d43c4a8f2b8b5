/*
 * Turns editor toolbar and timeline-tab actions into calls on the session's command layer and
 * reports each outcome as a status string for the UI. Each method reads the session's active
 * timeline, hands the change to EditCommands, TextClipCommands or TimelineCommands, and turns a
 * failed result into a message, using fixed text when the result carries no error. Timecodes in
 * messages come from TimelineGeometry, using the timeline's frame rate and drop-frame flag. No
 * state is kept between calls, and the caller supplies the playhead frame.
 */
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Controls.Editor;

public static class EditorTimelineOperations
{
    public static (bool Ok, string Status) AddMarkerAtPlayhead(ProjectSession session, int playheadFrame)
    {
        // The new name is one above the highest number among markers named "Marker N". For
        // example, "Marker 2", "Marker 7" and "Intro" give next = 7 and a new marker "Marker 8".
        // Names that do not parse are skipped, so with none the first is "Marker 1".
        int next = 0;
        foreach (var m in session.ActiveTimeline.Markers)
        {
            if (m.Name?.StartsWith("Marker ", StringComparison.Ordinal) == true
                && int.TryParse(m.Name.AsSpan("Marker ".Length), out int n))
                next = Math.Max(next, n);
        }

        var result = EditCommands.AddMarker(session, playheadFrame, $"Marker {next + 1}");
        if (!result.Ok)
            return (false, $"Add Marker failed: {result.Error ?? "unknown error"}");
        return (true, $"Marker added at {playheadFrame}");
    }

    /// <summary>Drops a 3-second text clip at the playhead.</summary>
    public static (bool Ok, string? ClipId, string Status) AddTextAtPlayhead(ProjectSession session, int playheadFrame)
    {
        // The end frame is the playhead plus three seconds of frames, rounded. At a rate where
        // three seconds is 90 frames, a playhead at 100 gives an end of 190.
        int end = playheadFrame + (int)Math.Round(session.ActiveTimeline.Rate.FramesForSeconds(3.0));
        var style = new TextStyle();
        // The patch sets size 64 and bold on top of a freshly built default style.
        new TextStylePatch { FontSize = 64, IsBold = true }.ApplyTo(style);
        var result = TextClipCommands.AddTexts(session,
        [
            new TextClipSpec(null, playheadFrame, end, "Title", style, Transform: null!, Animation: null!)
        ], out var ids);
        if (!result.Ok)
            return (false, null, result.Error ?? "Add Text failed");
        // The first returned id, if any, lets the caller select the new clip.
        return (true, ids.Count > 0 ? ids[0] : null, "Text clip added — edit it in the Inspector");
    }

    public static (bool Ok, string Status) SetMarkAtPlayhead(ProjectSession session, int playheadFrame, bool isIn)
    {
        var result = isIn
            ? EditCommands.SetInMark(session, playheadFrame)
            : EditCommands.SetOutMark(session, playheadFrame);
        if (!result.Ok)
            return (false, result.Error ?? $"Could not set {(isIn ? "In" : "Out")} mark");

        // The timecode is formatted only after the mark was set successfully.
        string tc = TimelineGeometry.FormatTimecodeFull(
            playheadFrame,
            session.ActiveTimeline.Fps,
            session.ActiveTimeline.UsesDropFrame);
        return (true, $"{(isIn ? "In" : "Out")} mark set at {tc}");
    }

    public static (bool Ok, string Status) ClearTimelineMarks(ProjectSession session, bool clearIn, bool clearOut)
    {
        var timeline = session.ActiveTimeline;
        // A side counts only when it was asked for and is currently set. If neither counts, the
        // method returns failure without running any command.
        bool hasIn = timeline.InFrame != null && clearIn;
        bool hasOut = timeline.OutFrame != null && clearOut;
        if (!hasIn && !hasOut)
            return (false, clearIn && clearOut
                ? "No In or Out marks to clear"
                : clearIn ? "No In mark to clear" : "No Out mark to clear");

        // When both sides were asked for, ClearMarks runs even if only one of them is set.
        var result = clearIn && clearOut
            ? EditCommands.ClearMarks(session)
            : clearIn ? EditCommands.ClearInMark(session) : EditCommands.ClearOutMark(session);
        if (!result.Ok)
            return (false, result.Error ?? "Could not clear marks");

        return (true, clearIn && clearOut
            ? "Cleared In and Out marks"
            : clearIn ? "Cleared In mark" : "Cleared Out mark");
    }

    public static string? FormatMarkedRangeStatus(Timeline timeline)
    {
        // Both marks must be set. Null tells the caller there is no range status to show.
        if (timeline.InFrame is not { } inFrame || timeline.OutFrame is not { } outFrame)
            return null;
        string tcIn = TimelineGeometry.FormatTimecodeFull(inFrame, timeline.Fps, timeline.UsesDropFrame);
        string tcOut = TimelineGeometry.FormatTimecodeFull(outFrame, timeline.Fps, timeline.UsesDropFrame);
        return $"Marked clip · {tcIn} – {tcOut}";
    }

    public static (int? TargetFrame, string Status) ResolveGoToMark(Timeline timeline, bool isIn)
    {
        // A missing mark gives a null target, so the caller has no frame to move to.
        if ((isIn ? timeline.InFrame : timeline.OutFrame) is not { } markFrame)
            return (null, isIn ? "No In mark set" : "No Out mark set");

        string tc = TimelineGeometry.FormatTimecodeFull(markFrame, timeline.Fps, timeline.UsesDropFrame);
        return (markFrame, $"{(isIn ? "In" : "Out")} · {tc}");
    }

    public static (bool Handled, bool RequestSave, string? Status) TryApplySyncTimelineTabAction(
        ProjectSession session,
        TimelineTabAction action,
        string? timelineId)
    {
        // The first value is true for every recognised action, even when it fails. The second,
        // which asks for a save, is true only when the command succeeded. An action with a null
        // timelineId falls through to default and is reported as unhandled.
        switch (action)
        {
            case TimelineTabAction.Add:
                var add = TimelineCommands.AddTimeline(session, null, null, out _);
                if (!add.Ok)
                    return (true, false, add.Error ?? "Add timeline failed");
                // The name shown is that of the session's active timeline, read after the command
                // has run.
                return (true, true, $"Added timeline · {session.ActiveTimeline.Name}");

            case TimelineTabAction.Activate when timelineId != null:
            {
                string id = timelineId;
                // Activating the timeline that is already active, or a switch that fails, is
                // handled with no save and no status.
                if (string.Equals(session.ProjectFile.ActiveTimelineId, id, StringComparison.Ordinal))
                    return (true, false, null);
                if (!TimelineCommands.SetActiveTimeline(session, id).Ok)
                    return (true, false, null);
                return (true, true, $"Timeline · {session.ActiveTimeline.Name}");
            }

            case TimelineTabAction.Duplicate when timelineId != null:
            {
                var dup = TimelineCommands.DuplicateTimeline(session, timelineId, out _);
                if (!dup.Ok)
                    return (true, false, dup.Error ?? "Duplicate failed");
                return (true, true, $"Duplicated · {session.ActiveTimeline.Name}");
            }

            case TimelineTabAction.CloseTab when timelineId != null:
            {
                var close = TimelineCommands.CloseTimelineTab(session, timelineId);
                if (!close.Ok)
                    return (true, false, close.Error ?? "Close tab failed");
                return (true, true, "Closed timeline tab");
            }

            case TimelineTabAction.CloseOtherTabs when timelineId != null:
            {
                var closeOthers = TimelineCommands.CloseOtherTimelineTabs(session, timelineId);
                if (!closeOthers.Ok)
                    return (true, false, closeOthers.Error ?? "Close others failed");
                return (true, true, "Closed other tabs");
            }

            default:
                return (false, false, null);
        }
    }
}
