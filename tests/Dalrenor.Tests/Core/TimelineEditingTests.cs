/*
 * Tests the timeline panel's gestures through the editing calls they end in: group moves and
 * trims, blade cuts across linked clips, snapping, the transition menu and drags, and track header
 * edits. It also covers wheel zoom, timeline tabs and the keyframe graph. It reuses OpenNew, Image
 * and Spans from ProjectEditingTests. It shares the ProjectHub collection because OpenNew replaces
 * the hub's session.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Xunit;
using static Dalrenor.Tests.Core.ProjectEditingTests;

namespace Dalrenor.Tests.Core;

/// <summary>The timeline panel's gestures and the keyframe graph, through the library calls they end in.</summary>
[Collection("ProjectHub")]
public class TimelineEditingTests
{
    [Fact]
    public void GroupDragMovesAndTrimsEveryDraggedClip()
    {
        var session = OpenNew();
        var a = Image(0, 50);
        var b = Image(20, 50);
        Assert.True(EditCommands.AddClip(session, 0, a).Ok);
        Assert.True(EditCommands.AddClip(session, 1, b).Ok);

        // Both moves apply in one call: a goes from 0 to 30 on track 0, and b goes from track 1 at
        // 20 to track 0 at 100.
        Assert.True(EditCommands.MoveClips(session, [new ClipMove(a.Id, 0, 30), new ClipMove(b.Id, 0, 100)]).Ok);
        Assert.Equal([(30, 80), (100, 150)], Spans(session, 0));
        Assert.Empty(Spans(session, 1));

        // Both right-edge trims apply in one call: a now ends at 70 and b at 140.
        Assert.True(EditCommands.TrimClipEdges(session, [new ClipEdgeTrim(a.Id, false, 70), new ClipEdgeTrim(b.Id, false, 140)]).Ok);
        Assert.Equal([(30, 70), (100, 140)], Spans(session, 0));
        // Naming the same clip twice in one group move is refused.
        Assert.False(EditCommands.MoveClips(session, [new ClipMove(a.Id, 0, 0), new ClipMove(a.Id, 0, 10)]).Ok);
    }

    [Fact]
    public void BladeCutsTheClipAndItsLinkedPartner()
    {
        var session = OpenNew();
        var picture = Image(0, 100);
        var sound = new Clip { MediaRef = "still", MediaType = ClipType.audio, SourceClipType = ClipType.audio, DurationFrames = 100 };
        Assert.True(EditCommands.AddClip(session, 0, picture).Ok);
        Assert.True(EditCommands.AddClip(session, 2, sound).Ok);
        // Linking the picture on track 0 with the sound on track 2 lets a cut on one reach the
        // other.
        Assert.True(EditCommands.LinkClips(session, [picture.Id, sound.Id]).Ok);

        // Cutting at 40 with expandLinks also cuts the linked sound at the same frame, and the
        // picture object stays as the left half.
        Assert.True(EditCommands.SplitClipsAtFrame(session, [picture.Id], 40, expandLinks: true).Ok);
        Assert.Equal([(0, 40), (40, 100)], Spans(session, 0));
        // The left half leaves the right half's 60 source frames after its end.
        Assert.Equal(60, picture.TrimEndFrame);
        Assert.Equal([(0, 40), (40, 100)], Spans(session, 2));

        // Without expandLinks, the second cut at 70 splits only the picture's right half, so track
        // 0 has three clips and track 2 still has two.
        Assert.True(EditCommands.SplitClipsAtFrame(session, [session.ActiveTimeline.Tracks[0].Clips[1].Id], 70, expandLinks: false).Ok);
        Assert.Equal(3, Spans(session, 0).Count);
        Assert.Equal(2, Spans(session, 2).Count);
    }

    [Fact]
    public void DragSnapsToEdgesMarkersAndThePlayheadButNotToItself()
    {
        var session = OpenNew();
        var dragged = Image(0, 30);
        Assert.True(EditCommands.AddClip(session, 0, dragged).Ok);
        Assert.True(EditCommands.AddClip(session, 1, Image(100, 50)).Ok);
        // 300 is the playhead frame, the target with the wider reach below. The dragged clip is
        // left out, so its own end at 30 is not a target, and a marker at 200 is added by hand.
        var targets = SnapEngine.CollectTargets(session.ActiveTimeline.Tracks, 300,
            new HashSet<string> { dragged.Id }, includePlayhead: true);
        targets.Add(new SnapEngine.SnapTarget(200, SnapEngine.Kind.Marker));
        Assert.DoesNotContain(targets, t => t.Frame == 30);

        // 8 px at 2 px a frame is a 4-frame reach; the playhead's is 6.
        var state = new SnapEngine.SnapState();
        // There are two probes: the clip's start at offset 0 and its end at offset 30. At 97 the
        // start is 3 frames from the other clip's start at 100, inside the 4-frame reach, so it
        // snaps with probe offset 0.
        Assert.Equal(100, SnapEngine.FindSnap(97, [0, 30], targets, state, SnapEngine.ThresholdPixels, 2)?.Frame);
        Assert.Equal(0, state.CurrentProbeOffset);
        // At 118 the start is 18 frames from 100, but the end probe sits at 148, 2 from 150. So
        // the snap reports 150 with probe offset 30.
        Assert.Equal((150, 30), SnapEngine.FindSnap(118, [0, 30], targets, new(), SnapEngine.ThresholdPixels, 2) is { } edge ? (edge.Frame, edge.ProbeOffset) : default);
        // 203 is 3 frames from the marker at 200. 295 is 5 from the playhead at 300, beyond 4 but
        // within the playhead's 6. 250 has nothing in reach.
        Assert.Equal(200, SnapEngine.FindSnap(203, [0], targets, new(), SnapEngine.ThresholdPixels, 2)?.Frame);
        Assert.Equal(300, SnapEngine.FindSnap(295, [0], targets, new(), SnapEngine.ThresholdPixels, 2)?.Frame);
        Assert.Null(SnapEngine.FindSnap(250, [0], targets, new(), SnapEngine.ThresholdPixels, 2));

        // A held snap lets go only past one and a half reaches.
        Assert.Equal(100, SnapEngine.FindSnap(94, [0, 30], targets, state, SnapEngine.ThresholdPixels, 2)?.Frame);
        Assert.Null(SnapEngine.FindSnap(93, [0, 30], targets, state, SnapEngine.ThresholdPixels, 2));
    }

    [Fact]
    public void TransitionMenuRetypesACutAndReshapesAFade()
    {
        var session = OpenNew();
        var a = Image(0, 60);
        var b = Image(60, 60);
        Assert.True(EditCommands.AddClip(session, 0, a).Ok);
        Assert.True(EditCommands.AddClip(session, 0, b).Ok);
        Assert.True(EditCommands.AddTransition(session, a.Id, b.Id, null, 20).Ok);
        var cut = TransitionBlockRef.Cut(session.ActiveTimeline.Transitions[0].Id);

        // The cut accepts Wipe, while ConstantPower and a curve change are refused for it.
        Assert.True(TransitionCommands.SetType(session, cut, TransitionType.Wipe).Ok);
        Assert.Equal(TransitionType.Wipe, session.ActiveTimeline.Transitions[0].Type);
        Assert.False(TransitionCommands.SetType(session, cut, TransitionType.ConstantPower).Ok);
        Assert.False(TransitionCommands.SetCurve(session, cut, Interpolation.smooth, false).Ok);

        // Corner gives the handle for b's out-edge fade. Dragging a new fade from it to frame 100
        // leaves 20 frames, the distance to b's end at 120.
        var corner = TransitionBlocks.Corner(session.ActiveTimeline, b.Id, FadeEdge.Out, session);
        Assert.NotNull(corner);
        var drag = TransitionDrag.BeginCreate(session, corner!.Value, expandLinks: true);
        Assert.NotNull(drag);
        drag!.DragTo(100);
        Assert.True(drag.Commit());
        Assert.Equal(20, session.ActiveTimeline.Tracks[0].Clips[1].FadeOutFrames);

        var fade = TransitionBlockRef.Fade(FadeEdge.Out, b.Id);
        // Unlike the cut, the fade accepts a curve and Find reads it back. Removing the fade then
        // sets its length to 0.
        Assert.True(TransitionCommands.SetCurve(session, fade, Interpolation.smooth, true).Ok);
        Assert.Equal(Interpolation.smooth, TransitionBlocks.Find(session.ActiveTimeline, fade)!.Curve);
        Assert.True(TransitionCommands.Remove(session, fade, true).Ok);
        Assert.Equal(0, session.ActiveTimeline.Tracks[0].Clips[1].FadeOutFrames);
    }

    [Fact]
    public void TrackHeaderAddsLocksReordersAndRemovesTracks()
    {
        var session = OpenNew();
        var tracks = session.ActiveTimeline.Tracks;
        // Adding at index 0 puts the new video track first and returns its id.
        Assert.True(EditCommands.AddTrack(session, ClipType.video, 0, out var created).Ok);
        Assert.Equal(created, tracks[0].Id);

        Assert.True(EditCommands.SetTrackFlags(session, created!, locked: true).Ok);
        // The locked track now sits at index 0, so adding a clip there is refused.
        Assert.False(EditCommands.AddClip(session, 0, Image(0, 10)).Ok);
        Assert.True(EditCommands.SetTrackFlags(session, created!, locked: false).Ok);

        // Reorder and remove both find the track by its id.
        Assert.True(EditCommands.ReorderTrack(session, created!, 1).Ok);
        Assert.Equal(created, session.ActiveTimeline.Tracks[1].Id);
        Assert.True(EditCommands.RemoveTrack(session, created!).Ok);
        Assert.DoesNotContain(session.ActiveTimeline.Tracks, t => t.Id == created);
    }

    [Fact]
    public void WheelZoomsAroundTheCursorWithinTheFitRange()
    {
        Assert.Equal(TimelineWheelAction.Zoom, TimelineWheel.Resolve(true, true, false, false));
        Assert.Equal(TimelineWheelAction.HorizontalPan, TimelineWheel.Resolve(false, false, true, false));
        Assert.Equal(TimelineWheelAction.VerticalScroll, TimelineWheel.Resolve(false, false, false, false));
        // One wheel notch of 120 zooms by 1.15. A burst of 5000 is capped at six notches' worth,
        // 1.15 to the sixth.
        Assert.Equal(1.15, TimelineWheel.ZoomFactorForDelta(120), 6);
        Assert.Equal(Math.Pow(1.15, 6), TimelineWheel.ZoomFactorForDelta(5000), 6);

        // Content under a cursor 200 px in stays put: 500 px at 4 px a frame is 1000 px at 8.
        Assert.Equal(800, TimelineZoom.CursorAnchoredOffset(200, 4, 8, 300, 1000, 5000), 6);
        // Zooming out from 8 to 4 at offset 100 works out to 300 / 2 − 200 = −50, which is clamped
        // to 0.
        Assert.Equal(0, TimelineZoom.CursorAnchoredOffset(200, 8, 4, 100, 1000, 5000), 6);
        double min = TimelineZoom.MinPixelsPerFrame(1000, 1200);
        // A zoom below the minimum is raised to it.
        Assert.Equal(min, TimelineZoom.Clamp(min / 10, 1000, 1200), 6);
        // At the fit zoom, 1000 frames span less than the 1200 px available.
        Assert.True(TimelineZoom.FitPixelsPerFrame(1000, 1200) * 1000 < 1200);
    }

    [Fact]
    public void TimelineTabsDuplicateSwitchAndCloseOthers()
    {
        var session = OpenNew();
        var first = session.ActiveTimeline.Id;
        Assert.True(EditCommands.AddClip(session, 0, Image(0, 40)).Ok);

        // The copy is independent: a clip added to it does not appear on the first timeline.
        Assert.True(TimelineCommands.DuplicateTimeline(session, first, out var copy).Ok);
        Assert.True(TimelineCommands.SetActiveTimeline(session, copy).Ok);
        Assert.Equal([(0, 40)], Spans(session, 0));
        Assert.True(EditCommands.AddClip(session, 0, Image(40, 10)).Ok);
        Assert.True(TimelineCommands.SetActiveTimeline(session, first).Ok);
        Assert.Equal([(0, 40)], Spans(session, 0));

        // Closing the other tabs leaves the copy as a timeline that can still be made active, with
        // its two clips.
        Assert.True(TimelineCommands.CloseOtherTimelineTabs(session, first).Ok);
        Assert.True(TimelineCommands.SetActiveTimeline(session, copy).Ok);
        Assert.Equal(2, Spans(session, 0).Count);
    }

    [Fact]
    public void KeyframeGraphMovesAndDeletesAKey()
    {
        var session = OpenNew();
        var clip = Image(100, 100);
        Assert.True(EditCommands.AddClip(session, 0, clip).Ok);
        // Keys go in at clip offsets 0 and 50, which are frames 100 and 150, both linear.
        Assert.True(KeyframeCommands.UpsertScalarKey(session, clip.Id, "opacity", 0, 1.0, Interpolation.linear).Ok);
        Assert.True(KeyframeCommands.UpsertScalarKey(session, clip.Id, "opacity", 50, 0.0, Interpolation.linear).Ok);

        // Moving the key at offset 50 to 80 also sets its value to 0.5 and its outgoing
        // interpolation to hold.
        Assert.True(KeyframeCommands.MoveScalarKey(session, clip.Id, "opacity", 50, 80, 0.5, Interpolation.hold).Ok);
        clip = session.ActiveTimeline.Tracks[0].Clips[0];
        var keys = KeyframeCommands.GetScalarKeys(clip, "opacity");
        Assert.Equal([(0, 1.0), (80, 0.5)], keys.Select(k => (k.Offset, k.Value)));
        Assert.Equal(Interpolation.hold, keys[1].InterpolationOut);
        // Offset 40 is halfway from the first key at 0 to the moved key at 80. The first key's
        // linear curve blends 1.0 toward 0.5 and gives 0.75.
        Assert.Equal(0.75, KeyframeCommands.SampleScalarAtClip(clip, "opacity", 40), 6);

        // The graph deletes by timeline frame, not by the key's offset in the clip.
        Assert.False(KeyframeCommands.RemoveAt(session, clip.Id, "opacity", 80).Ok);
        // Frame 80 lies before the clip, so nothing is removed. 180 is the clip's start of 100
        // plus offset 80.
        Assert.True(KeyframeCommands.RemoveAt(session, clip.Id, "opacity", 180).Ok);
        Assert.Single(KeyframeCommands.GetScalarKeys(session.ActiveTimeline.Tracks[0].Clips[0], "opacity"));
    }
}
