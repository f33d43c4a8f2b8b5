/*
 * Exercises the preview monitor's logic without a UI: the tab controller's history of timeline and
 * media tabs, hit testing of clips and transform handles in view coordinates, and the preview
 * resolution presets. Each test builds its own objects, so none of them touches a shared session.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Preview;
using Xunit;

namespace Dalrenor.Tests.Core;

/// <summary>The preview monitor's tabs, clip picking and transform handles, and its resolution, as PreviewHostControl drives them.</summary>
public class PreviewMonitorTests
{
    [Fact]
    public void SourceTabsOpenWalkTheirHistoryAndCloseBackToTheTimeline()
    {
        // The title given here names the timeline tab, which is the first entry and refuses to
        // close.
        var tabs = new PreviewTabController("Edit");
        tabs.OpenMedia("m1", "Interview", ClipType.video);
        tabs.OpenMedia("m2", "B-roll", ClipType.video);
        Assert.False(tabs.IsTimeline);
        // Back and Forward walk the open order: from m2 back to m1, then forward to m2 again.
        Assert.True(tabs.Back());
        Assert.Equal("m1", tabs.Active.MediaRef);
        Assert.True(tabs.Forward());

        // m2 is active and no longer imported: pruning it hands focus back along the history.
        Assert.True(tabs.PruneMissing(new HashSet<string> { "m1" }));
        Assert.Equal("m1", tabs.Active.MediaRef);
        Assert.False(tabs.Close(PreviewMonitorTab.TimelineId));
        // Closing the active m1 leaves only the timeline tab, which takes focus.
        Assert.True(tabs.Close(PreviewMonitorTab.MediaTabId("m1")));
        Assert.True(tabs.IsTimeline);
        Assert.Equal("Edit", tabs.Active.Title);

        // Closing a tab that lies earlier in history keeps Back and Forward on the active tab.
        tabs.OpenMedia("m1", "Interview", ClipType.video);
        tabs.OpenMedia("m2", "B-roll", ClipType.video);
        tabs.OpenMedia("m3", "Drone", ClipType.video);
        Assert.True(tabs.Back());
        // After m1 closes, the history runs timeline, m2, m3 with m2 active. So one Back reaches
        // the timeline, and Forward returns to m2.
        Assert.False(tabs.Close(PreviewMonitorTab.MediaTabId("m1")));
        Assert.True(tabs.Back());
        Assert.True(tabs.IsTimeline);
        Assert.True(tabs.Forward());
        Assert.Equal("m2", tabs.Active.MediaRef);
    }

    [Fact]
    public void AClickPicksTheClipInsideThePictureAndItsCornerResizesOrWithCtrlRotates()
    {
        var clip = new Clip { Id = "c1", MediaRef = "m", MediaType = ClipType.video, SourceClipType = ClipType.video, DurationFrames = 50 };
        var track = new Track { Type = ClipType.video, Clips = [clip] };
        var timeline = new Timeline { Fps = 25, Width = 1920, Height = 1080, Tracks = [track] };
        // Every clip reports a 1920 by 1080 source, which matches the canvas, so the clip fills
        // the letterboxed picture.
        Func<Clip, (int, int)?> size = _ => (1920, 1080);

        // A 960×700 view letterboxes the 16:9 picture into 960×540 between bars of 80.
        Assert.Equal("c1", PreviewHitTester.HitTest(timeline, 10, 480, 350, 960, 700, size));
        // y 40 lies in the top bar above the picture, and frame 60 is past the clip's 50 frames,
        // so neither call finds a clip.
        Assert.Null(PreviewHitTester.HitTest(timeline, 10, 480, 40, 960, 700, size));
        Assert.Null(PreviewHitTester.HitTest(timeline, 60, 480, 350, 960, 700, size));

        var box = PreviewHitTester.TryGetOverlayBox(timeline, "c1", 10, 960, 700, size)!.Value;
        // The top-left handle's own point resizes. The same point with Ctrl held rotates, and the
        // middle of the box moves the clip.
        var corner = PreviewTransformHandles.GetHandlePoints(box, 960, 700).Single(p => p.Handle == PreviewTransformHandle.TopLeft);
        Assert.Equal(new PreviewTransformHit(PreviewTransformHitKind.Resize, PreviewTransformHandle.TopLeft),
            PreviewTransformHandles.HitTestInteraction(box, corner.X, corner.Y, viewWidth: 960, viewHeight: 700));
        Assert.Equal(PreviewTransformHitKind.Rotate,
            PreviewTransformHandles.HitTestInteraction(box, corner.X, corner.Y, viewWidth: 960, viewHeight: 700, ctrlPressed: true).Kind);
        Assert.Equal(PreviewTransformHitKind.Move,
            PreviewTransformHandles.HitTestInteraction(box, 480, 350, viewWidth: 960, viewHeight: 700).Kind);

        // Once its track is locked, the clip can no longer be picked, even at the centre.
        track.Locked = true;
        Assert.Null(PreviewHitTester.HitTest(timeline, 10, 480, 350, 960, 700, size));
    }

    [Fact]
    public void PreviewResolutionParsesStoredTagsAndCapsTheDecodedSize()
    {
        // Parse returns the shared preset instances, so Assert.Same holds. An unknown tag such as
        // 8k falls back to Default.
        Assert.Same(PreviewResolution.R1080p, PreviewResolution.Parse("1080p"));
        Assert.Same(PreviewResolution.Default, PreviewResolution.Parse("8k"));
        // A custom maximum of 1281 comes back as the 720p preset rather than as a custom value.
        Assert.Same(PreviewResolution.R720p, PreviewResolution.FromCustomMaxDimension(1281));
        var custom = PreviewResolution.Parse("1000");
        Assert.True(custom.IsCustom);

        // A custom cap of 1000 scales 3840 by 2160 down by its long side: 2160 × 1000 / 3840 is
        // 562.5, which is returned as 562.
        Assert.Equal((1000, 562), custom.FitDimensions(3840, 2160));
        // A source already under the cap keeps its size and is not enlarged.
        Assert.Equal((640, 360), PreviewResolution.R720p.FitDimensions(640, 360));
        Assert.Equal(1280, PreviewResolution.R720p.ResolveDecodeMaxDimension(3840, 2160));
        // Full decodes at the source's own size. When no size is known, it decodes at
        // MaxCustomDimension.
        Assert.Equal(3840, PreviewResolution.Full.ResolveDecodeMaxDimension(3840, 2160));
        Assert.Equal(PreviewResolution.MaxCustomDimension, PreviewResolution.Full.ResolveDecodeMaxDimension(null, null));
    }
}
