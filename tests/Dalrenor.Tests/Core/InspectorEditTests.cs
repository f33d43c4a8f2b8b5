/*
 * Drives the editing calls behind the inspector's fields against a fresh ProjectHub session that
 * holds one image clip, then checks the clip, fade, curve, text and project-settings state they
 * leave. OpenWithClip resets ProjectHub.ActiveSession for each test. That is why the class joins
 * the ProjectHub collection: xUnit then runs it one test at a time alongside the other classes in
 * that collection. After an edit, the tests re-read the clip from track 0 instead of relying on a
 * reference they held earlier.
 */
using System.Text.Json;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Xunit;

namespace Dalrenor.Tests.Core;

/// <summary>The inspector's edits, through the library calls its fields end in.</summary>
[Collection("ProjectHub")]
public class InspectorEditTests
{
    /// <summary>
    /// Replaces the hub's active session with a new one and adds a still image on track 0. It
    /// returns the clip as stored on the track. With the defaults, the clip covers frames 0 to 60.
    /// </summary>
    private static (ProjectSession Session, Clip Clip) OpenWithClip(int start = 0, int duration = 60)
    {
        ProjectHub.ActiveSession = ProjectSession.CreateNew();
        var session = ProjectHub.ActiveSession!;
        var clip = new Clip
        {
            MediaRef = "still", MediaType = ClipType.image, SourceClipType = ClipType.image,
            StartFrame = start, DurationFrames = duration,
        };
        // Asserting Ok here means a failed setup shows up as a setup failure, not as a later
        // Single() exception.
        Assert.True(EditCommands.AddClip(session, 0, clip).Ok);
        return (session, session.ActiveTimeline.Tracks[0].Clips.Single());
    }

    [Fact]
    public void FieldScrubIsOneUndoStepAndEscapeDropsIt()
    {
        var (session, clip) = OpenWithClip();
        // ClipLiveEdit groups the repeated in-place writes of a scrub. Begin takes the session and
        // each Mutate runs one write. End then either keeps the result as one undo step or, with
        // keep false, rolls it back.
        var live = new ClipLiveEdit();
        live.Begin(session);
        live.Mutate(() =>
        {
            // The transform and crop are cloned, edited and passed in, so the clip's own Transform
            // and Crop objects are not written directly.
            var transform = clip.Transform.Clone();
            transform.Rotation = 30;
            var crop = clip.Crop.Clone();
            crop.Left = 0.25;
            EditCommands.ApplyClipPropertiesInPlace(session, [clip.Id], null, null, null, null,
                VolumeScale.LinearFromDb(-6), 0.4, transform, null, crop);
        });
        live.End(true);
        clip = session.ActiveTimeline.Tracks[0].Clips.Single();
        Assert.Equal((30.0, 0.25, 0.4), (clip.Transform.Rotation, clip.Crop.Left, clip.Opacity));
        // Volume is stored as a linear factor, so it is converted back to decibels and compared to
        // six decimal places.
        Assert.Equal(-6, VolumeScale.DbFromLinear(clip.Volume), 6);

        // One Undo returns rotation, crop, opacity and volume together, which shows the whole
        // scrub became a single step; linear 1.0 is the untouched volume.
        session.Undo();
        clip = session.ActiveTimeline.Tracks[0].Clips.Single();
        Assert.Equal((0.0, 0.0, 1.0, 1.0), (clip.Transform.Rotation, clip.Crop.Left, clip.Opacity, clip.Volume));

        live.Begin(session);
        live.Mutate(() => EditCommands.ApplyClipPropertiesInPlace(session, [clip.Id], null, null, null, null, null, 0.1,
            null, null));
        // keep: false discards the scrub, so opacity stays at 1.0 instead of the 0.1 written
        // during Mutate.
        live.End(keep: false);
        Assert.Equal(1.0, session.ActiveTimeline.Tracks[0].Clips.Single().Opacity);
    }

    [Fact]
    public void AnimatedFieldKeysAtThePlayheadAndStampToggles()
    {
        // The clip spans frames 100 to 200, and each keyframe call below is given a frame inside
        // that span.
        var (session, clip) = OpenWithClip(start: 100, duration: 100);
        Assert.True(KeyframeCommands.ToggleStamp(session, clip.Id, "opacity", 110).Ok);
        clip = session.ActiveTimeline.Tracks[0].Clips.Single();
        // Once opacity has a key, writing a value at 150 adds a second key there rather than
        // changing the stamped one, as the count of 2 below shows.
        Assert.True(KeyframeCommands.WriteOpacityInPlace(clip, 150, 0.2));

        Assert.Equal(2, KeyframeCommands.KeyframeCount(clip, "opacity"));
        // Previous and Next step between keys: back from 150 to 110, on from 110 to 150, and past
        // the last key Next gives null.
        Assert.Equal(110, KeyframeCommands.PreviousTimelineFrame(clip, "opacity", 150));
        Assert.Equal(150, KeyframeCommands.NextTimelineFrame(clip, "opacity", 110));
        Assert.Null(KeyframeCommands.NextTimelineFrame(clip, "opacity", 150));
        Assert.Equal(0.2, clip.OpacityAt(150), 6);

        // Toggling a stamp where one already exists removes it, and the key at 150 is left in
        // place.
        Assert.True(KeyframeCommands.ToggleStamp(session, clip.Id, "opacity", 110).Ok);
        clip = session.ActiveTimeline.Tracks[0].Clips.Single();
        Assert.False(KeyframeCommands.HasKeyframeAt(clip, "opacity", 110));
        Assert.True(KeyframeCommands.HasKeyframeAt(clip, "opacity", 150));
    }

    [Fact]
    public void VideoFadeIsClampedToTheRoomTheOtherFadeLeaves()
    {
        var (session, clip) = OpenWithClip(duration: 60);
        // The index is built once from the timeline and reused across the fade edits below.
        var index = new TransitionIndex(session.ActiveTimeline);
        FadeCommands.ApplyEdge(index, clip, FadeEdge.Out, 20);
        // The fade-out already takes 20 of the 60 frames, so the request for 1000 is cut to
        // MaxFade. The range check bounds fade-in plus fade-out to 1 through 60, which allows at
        // most 40 frames in.
        FadeCommands.ApplyEdge(index, clip, FadeEdge.In, 1000);
        Assert.Equal(20, clip.FadeOutFrames);
        Assert.Equal(TransitionBlocks.MaxFade(index, clip, FadeEdge.In), clip.FadeInFrames);
        Assert.InRange(clip.FadeInFrames + clip.FadeOutFrames, 1, 60);

        // A negative length clears the fade to 0 rather than being refused or stored.
        FadeCommands.ApplyEdge(index, clip, FadeEdge.Out, -5);
        Assert.Equal(0, clip.FadeOutFrames);
    }

    [Fact]
    public void TransitionDurationFieldResizesAFadeAsOneUndoStep()
    {
        var (session, clip) = OpenWithClip(duration: 90);
        FadeCommands.ApplyEdge(new TransitionIndex(session.ActiveTimeline), clip, FadeEdge.In, 10);

        // The resize drags the right edge of the clip's fade-in block. Apply returns the length it
        // set and is called more than once before Commit.
        var drag = TransitionDrag.BeginResize(session, TransitionBlockRef.Fade(FadeEdge.In, clip.Id), rightEdge: true, expandLinks: true);
        Assert.NotNull(drag);
        drag!.Apply(15);
        // 24 fits inside the 90-frame clip, so it comes back exactly as asked.
        Assert.Equal(24, drag.Apply(24));
        Assert.True(drag.Commit());
        Assert.Equal(24, session.ActiveTimeline.Tracks[0].Clips.Single().FadeInFrames);

        // Undo lands on 10, not on the intermediate 15, so the Apply calls became history only at
        // Commit.
        session.Undo();
        Assert.Equal(10, session.ActiveTimeline.Tracks[0].Clips.Single().FadeInFrames);
    }

    [Fact]
    public void CurveCanvasEditsPointsAndTheEffectKeepsTheCurve()
    {
        // Upsert returns a new point list with (0.5, 0.7) added. HitTest then finds that point at
        // index 1 from a probe 0.01 off on each axis, which is inside the 0.05 radius.
        var points = PointCurveEditor.Upsert(PointCurveEditor.Identity, 0.5, 0.7);
        Assert.Equal(1, PointCurveEditor.HitTest(points, 0.51, 0.69, 0.05));
        // Asking to move the point to x 2.0 keeps its x at or to the right of its old 0.5 and
        // strictly below 1.0.
        points = PointCurveEditor.Move(points, 1, 2.0, 0.8);
        Assert.InRange(points[1].X, 0.5, 1.0);
        Assert.True(points[1].X < 1.0);
        // RemoveAt returns a new list, so points itself is not changed and is still sampled on the
        // next line.
        Assert.Equal(2, PointCurveEditor.RemoveAt(PointCurveEditor.RemoveAt(points, 1), 0).Count);
        // Sampling at the moved point's own x returns its new y of 0.8.
        Assert.Equal(0.8, GradeCurve.Sample(points, points[1].X), 6);

        var (session, clip) = OpenWithClip();
        var curve = new GradeCurve { Master = points };
        Assert.False(curve.IsIdentity);
        Assert.True(EffectStackCommands.AddEffect(session, clip.Id, "color.curves").Ok);
        var effect = session.ActiveTimeline.Tracks[0].Clips.Single().Effects!.Single();
        // The curve goes into the effect as an encoded string parameter. The effect was fetched
        // before this write and is read afterwards, so the in-place call updates that same effect
        // object.
        Assert.True(EffectStackCommands.SetEffectStringParamInPlace(session, clip.Id, effect.Id, "curve", curve.Encoded()!).Ok);

        var loaded = GradeCurve.Decode(effect.Params["curve"].String);
        // Decoding gives back the same x and y pairs, in the same order.
        Assert.Equal(points.Select(p => (p.X, p.Y)), loaded!.Master.Select(p => (p.X, p.Y)));
        var hue = new HueCurves { HueVsSat = PointCurveEditor.Upsert(PointCurveEditor.NeutralHue, 0.25, 0.9) };
        // Hue curves encode the same way, and the added point lands at index 1 of HueVsSat.
        Assert.Equal(0.9, HueCurves.Decode(hue.Encoded())!.HueVsSat[1].Y, 6);
    }

    [Fact]
    public void TextTabWritesContentStyleAndAnimationToTextClipsOnly()
    {
        var (session, image) = OpenWithClip();
        var text = new Clip { MediaType = ClipType.text, SourceClipType = ClipType.text, StartFrame = 60, DurationFrames = 60, TextContent = "Hi" };
        Assert.True(EditCommands.AddClip(session, 0, text).Ok);
        var patch = new TextPatch
        {
            HasContent = true, Content = "Hello",
            Style = new TextStylePatch { FontSize = 72, Alignment = TextAlignment.Left },
            SetAnimation = true, Animation = new TextAnimation { Preset = "popIn" },
        };
        // The patch sets the content, two style fields and an animation preset in one call.
        // touched lists the clips that changed, which here is only the text clip.
        Assert.True(TextClipCommands.UpdateText(session, [text.Id], null, patch, out var touched, out _).Ok);
        Assert.Equal([text.Id], touched);

        text = session.ActiveTimeline.Tracks[0].Clips.Single(c => c.Id == text.Id);
        // Style and animation are held as raw JSON elements and are read back with the project's
        // serializer options.
        var style = JsonSerializer.Deserialize<TextStyle>(text.TextStyle!.Value.GetRawText(), JsonOptions.ForProject)!;
        var animation = JsonSerializer.Deserialize<TextAnimation>(text.TextAnimation!.Value.GetRawText(), JsonOptions.ForProject)!;
        Assert.Equal(("Hello", 72.0, TextAlignment.Left, "popIn"), (text.TextContent, style.FontSize, style.Alignment, animation.Preset));
        patch.Content = "Bye";
        // Including the image clip makes the whole call fail. The text clip's content stays Hello,
        // so the failed call did not write the new content to it.
        Assert.False(TextClipCommands.UpdateText(session, [text.Id, image.Id], null, patch, out _, out _).Ok);
        Assert.Equal("Hello", text.TextContent);
    }

    [Fact]
    public void ProjectSettingsQualityAndAspectResizeTheCanvas()
    {
        var (session, _) = OpenWithClip();
        Assert.True(EditCommands.SetProjectSettings(session, quality: "720p").Ok);
        // 720p on the default canvas gives 1280 by 720.
        Assert.Equal((1280, 720), (session.ActiveTimeline.Width, session.ActiveTimeline.Height));
        Assert.True(EditCommands.SetProjectSettings(session, quality: "1080p", aspectRatio: "9:16").Ok);
        // With 9:16, the 1080 applies to the short side, so the canvas turns portrait at 1080 by
        // 1920.
        Assert.Equal((1080, 1920), (session.ActiveTimeline.Width, session.ActiveTimeline.Height));
        // A bare 0 passed as the first setting parameter is refused.
        Assert.False(EditCommands.SetProjectSettings(session, 0).Ok);
    }
}
