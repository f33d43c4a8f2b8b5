/*
 * Drives TimelineExporter and the pieces around it end to end over media generated with ffmpeg. It
 * covers a full MP4 export with a title and music, single-frame PNG exports (one with an
 * undrawable Lottie, one from a clip at a different rate), caption preview rendering, caption word
 * timing, the export job queue, the scaled preview compositor, and smart render planning. The
 * Video, Title and Resolver helpers let each test build only its timeline. Each test checks its
 * result by probing or re-decoding the file that was written, or by reading the returned frame or
 * plan.
 */
using System.Text.Json;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Media;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Export;
using Dalrenor.Media.Text;
using Xunit;

namespace Dalrenor.Tests.Media;

public class ExportTests
{
    /// <summary>
    /// Builds a video clip from a start frame and a length in frames, with no trim.
    /// </summary>
    private static Clip Video(string mediaRef, int start, int frames) =>
        new() { MediaRef = mediaRef, MediaType = ClipType.video, SourceClipType = ClipType.video, StartFrame = start, DurationFrames = frames };

    /// <summary>A project's resolver over outside media, one entry per (id, path).</summary>
    private static MediaResolver Resolver(params (string Id, string Path, ClipType Type)[] media)
    {
        var manifest = new MediaManifest();
        foreach (var (id, path, type) in media)
            manifest.Entries.Add(new MediaManifestEntry { Id = id, Name = id, Type = type, Source = MediaSource.External(path) });
        // Each call builds its own manifest, captured by the lambda, so media ids never carry over
        // between tests.
        return new MediaResolver(() => manifest, () => null, ExternalMediaAccess.Unrestricted(() => null));
    }

    /// <summary>
    /// Builds a text clip whose style is a TextStyle with FontSize 40 and defaults for the rest,
    /// stored as a JSON element using the project's serializer options.
    /// </summary>
    private static Clip Title(string text, int start, int frames) => new()
    {
        MediaType = ClipType.text,
        SourceClipType = ClipType.text,
        StartFrame = start,
        DurationFrames = frames,
        TextContent = text,
        TextStyle = JsonSerializer.SerializeToElement(new TextStyle { FontSize = 40 }, JsonOptions.ForProject),
    };

    [Fact]
    public async Task TwoClipsWithATitleExportToAnMp4OfTheTimelinesLengthAndSize()
    {
        string first = TestMedia.Make("export-a.mp4", "-f lavfi -i testsrc=size=320x180:rate=25:duration=2 -pix_fmt yuv420p");
        string second = TestMedia.Make("export-b.mp4", "-f lavfi -i testsrc2=size=320x180:rate=25:duration=2 -pix_fmt yuv420p");
        string music = TestMedia.Make("export-music.wav", "-f lavfi -i sine=frequency=330:duration=4");
        // Clips "a" (frames 0–50) and "b" (frames 50–100) fill 4 s at 25 fps. The title covers the
        // same 100 frames, and the 100-frame music clip matches the 4 s sine, so the output should
        // last 4 s.
        var timeline = new Timeline
        {
            Fps = 25,
            Width = 320,
            Height = 180,
            Tracks =
            [
                new Track { Type = ClipType.video, Clips = [Video("a", 0, 50), Video("b", 50, 50)] },
                new Track { Type = ClipType.video, Clips = [Title("Dalrenor", 0, 100)] },
                new Track { Type = ClipType.audio, Clips = [new Clip { MediaRef = "m", MediaType = ClipType.audio, SourceClipType = ClipType.audio, DurationFrames = 100 }] },
            ],
        };
        string output = TestMedia.TempPath("export-two-clips.mp4");

        // The default mode prefers hardware encoders; where one is listed but cannot start, the export retries in software.
        var resolver = Resolver(("a", first, ClipType.video), ("b", second, ClipType.video), ("m", music, ClipType.audio));
        using var exporter = new TimelineExporter(CompositorFactory.Create(), new ExportFrameSource(), resolver, ownsFrameSource: true);
        await exporter.ExportAsync(timeline, new ExportPreset { Codec = VideoCodec.H264 }, output);

        var probe = await new FfmpegMediaProbe().ProbeAsync(output);
        Assert.True(probe.HasVideo && probe.HasAudio);
        Assert.Equal((320, 180), (probe.Width, probe.Height));
        Assert.InRange(probe.DurationSeconds, 3.9, 4.1);
        // An empty diagnostics list means that every layer was drawn. On failure, the message
        // lists each reason given.
        Assert.True(exporter.LastVideoDiagnostics.Count == 0, string.Join("; ", exporter.LastVideoDiagnostics.Select(d => d.Reason)));
        Assert.NotNull(exporter.LastAudioMeasurement?.IntegratedLufs);
        // The assertion expects the software H.264 encoder to have written the file.
        Assert.Equal("libx264", exporter.LastEncoderName);
    }

    [Fact]
    public async Task StillFrameRendersThroughTheCpuCompositorAndTextRasterizerToPng()
    {
        string black = TestMedia.Make("black.mp4", "-f lavfi -i color=black:s=320x180:r=25:d=1 -pix_fmt yuv420p");
        var timeline = new Timeline
        {
            Fps = 25,
            Width = 320,
            Height = 180,
            Tracks =
            [
                new Track { Type = ClipType.video, Clips = [Video("black", 0, 25), new Clip { MediaRef = "gone", MediaType = ClipType.lottie, StartFrame = 25, DurationFrames = 25 }] },
                new Track { Type = ClipType.video, Clips = [Title("HELLO", 0, 25)] },
            ],
        };
        string output = TestMedia.TempPath("still.png");

        using var exporter = new TimelineExporter(new CpuCompositor(), new FfmpegFrameSource(), Resolver(("black", black, ClipType.video)));
        // Frame 5 falls inside both the black clip and the title, which both run over frames 0–25.
        var still = await exporter.ExportFrameAsync(timeline, 5, output);

        Assert.Equal((320, 180), (still.Width, still.Height));
        using var frame = await new FfmpegFrameSource().GetFrameAsync(output, 0);
        // Reads byte 1 of each four-byte pixel. That is green in both RGBA and BGRA, so the check
        // does not depend on the channel order; for white text on black, green is enough to tell
        // bright from dark.
        int Luma(int x, int y) => frame.Data[(y * frame.Width + x) * 4 + 1];
        // The white title sits on the black picture's centre line, and nowhere near its corners.
        Assert.Contains(Enumerable.Range(80, 160), x => Luma(x, 90) > 200);
        // These two points lie just inside opposite corners of the 320×180 frame.
        Assert.True(Luma(5, 5) < 30 && Luma(314, 174) < 30);

        // A Lottie that can't be drawn (here: no file) stands as a placeholder and is reported, instead of failing the frame.
        exporter.AllowPartialPicture = true;
        // Frame 30 is five frames into the Lottie clip. With AllowPartialPicture set, the export
        // is expected to complete and to record the missing Lottie.
        await exporter.ExportFrameAsync(timeline, 30, TestMedia.TempPath("lottie-placeholder.png"));
        // The one diagnostic must name the missing Lottie's ref.
        Assert.Equal("gone", Assert.Single(exporter.LastVideoDiagnostics).MediaRef);
    }

    [Fact]
    public async Task TheLastTimelineFrameOfAClipAtAnotherRateShowsItsLastPicture()
    {
        // The 30 fps timeline asks the 25 fps clip for 2.9667 s, past its last frame's start (2.96 s).
        string clip = TestMedia.Make("rate-25.mp4", "-f lavfi -i color=white:s=160x90:r=25:d=3 -pix_fmt yuv420p");
        // 90 frames at 30 fps is 3 s, the length of the 75-frame, 25 fps source.
        var timeline = new Timeline { Fps = 30, Width = 160, Height = 90, Tracks = [new Track { Type = ClipType.video, Clips = [Video("w", 0, 90)] }] };

        using var exporter = new TimelineExporter(new CpuCompositor(), new ExportFrameSource(), Resolver(("w", clip, ClipType.video)), ownsFrameSource: true);
        await exporter.ExportFrameAsync(timeline, 89, TestMedia.TempPath("rate-25-last.png"));

        using var frame = await new FfmpegFrameSource().GetFrameAsync(TestMedia.TempPath("rate-25-last.png"), 0);
        // (80, 45) is the centre of the 160×90 frame. Byte 0 is red or blue depending on channel
        // order, and white is bright in both.
        Assert.True(frame.Data[(45 * 160 + 80) * 4] > 200);
    }

    [Fact]
    public async Task CaptionPreviewKeepsTheBackgroundTransparent()
    {
        // Builds the gallery sample caption with a default style and the gallery transform.
        var clip = CaptionPreview.BuildClip(CaptionPreview.GallerySample, new TextStyle(), CaptionPreview.GalleryTransform(), null);

        using var frame = await CaptionPreview.RenderAsync(clip, 0, 320, 180);

        // Byte 3 is alpha in both RGBA and BGRA.
        int Alpha(int x, int y) => frame.Data[(y * frame.Width + x) * 4 + 3];
        Assert.Equal(0, Alpha(2, 2));
        Assert.Equal(0, Alpha(317, 177));
        // Somewhere between x 40 and 279 on the middle row, the caption text must be fully opaque,
        // while both corners stay at zero alpha.
        Assert.Contains(Enumerable.Range(40, 240), x => Alpha(x, 90) == 255);
    }

    [Fact]
    public void CaptionWordsKeepTheirSpokenTimingsWhenTheCueEndsInAPunctuationToken()
    {
        // WordSpans gives three tokens here, "Hello", "world" and "!", but only two words carry
        // spoken timings.
        const string text = "Hello world !";
        WordTiming[] spoken = [new() { Text = "Hello", StartFrame = 0, EndFrame = 4 }, new() { Text = "world", StartFrame = 4, EndFrame = 20 }];

        // "Hello" keeps its own frames 0–4. The 16 frames of "world" (4–20) are split evenly
        // between "world" and "!", 8 frames each, which gives 4–12 and 12–20.
        var timings = TextAnimator.TokenTimings(text, TextAnimator.WordSpans(text), spoken, 30);

        // "!" shares the last spoken word's window instead of every word falling back to an even split.
        Assert.Equal([(0, 4), (4, 12), (12, 20)], timings.Select(t => (t.StartFrame, t.EndFrame)));
    }

    [Fact]
    public async Task ExportQueueRunsJobsInTurnAndCancelsAWaitingOne()
    {
        string clip = TestMedia.Make("queue-clip.mp4", "-f lavfi -i testsrc=size=160x90:rate=25:duration=1 -pix_fmt yuv420p");
        var timeline = new Timeline { Fps = 25, Width = 160, Height = 90, Tracks = [new Track { Type = ClipType.video, Clips = [Video("q", 0, 25)] }] };
        var queue = new ExportJobQueue();
        var finished = new TaskCompletionSource();
        // Only the video job completes the wait. The still job is cancelled and never signals it.
        queue.JobChanged += job => { if (job.Kind == "video" && job.State.IsFinished()) finished.TrySetResult(); };

        var exporter = new TimelineExporter(new CpuCompositor(), new ExportFrameSource(), Resolver(("q", clip, ClipType.video)), ownsFrameSource: true);
        // The still job is queued behind the video job and does nothing itself. Cancelling it
        // straight away reaches it while it waits, and Cancel reports success.
        var first = queue.EnqueueVideo(exporter, timeline, new ExportPreset { Codec = VideoCodec.H264 }, TestMedia.TempPath("queued.mp4"));
        var second = queue.Enqueue("still", TestMedia.TempPath("queued.png"), (_, _) => Task.CompletedTask);
        // The video job's output path is reserved while the job is queued or running.
        Assert.True(queue.IsDestinationReserved(TestMedia.TempPath("queued.mp4")));
        Assert.True(queue.Cancel(second.Id));
        // The two-minute limit makes a stuck export fail the test rather than hang it.
        await finished.Task.WaitAsync(TimeSpan.FromMinutes(2));

        Assert.Equal(ExportJobState.Cancelled, second.State);
        Assert.Equal(ExportJobState.Completed, first.State);
        Assert.Equal(1.0, first.Progress);
        Assert.Equal("libx264", first.EncoderName);
        // With one job done and the other cancelled, the queue reports no activity.
        Assert.False(queue.HasActivity);
    }

    [Fact]
    public async Task PreviewCompositesATitleOverTheClipAtThePreviewSize()
    {
        string clip = TestMedia.Make("preview-clip.mp4", "-f lavfi -i color=black:s=640x360:r=25:d=1 -pix_fmt yuv420p");
        var timeline = new Timeline
        {
            Fps = 25, Width = 640, Height = 360,
            Tracks = [new Track { Type = ClipType.video, Clips = [Video("p", 0, 25)] }, new Track { Type = ClipType.video, Clips = [Title("HELLO", 0, 25)] }],
        };
        // maxDimension 320 scales the 640×360 timeline to 320×180, which keeps its 16:9 shape.
        var provider = new Dalrenor.Media.Playback.PreviewFrameProvider(new FfmpegFrameSource(), Resolver(("p", clip, ClipType.video)), null,
            Dalrenor.Media.Hardware.HardwareAccelerationMode.Software, maxDimension: 320);

        using var frame = await provider.GetCompositedFrameAsync(timeline, 5);

        Assert.Equal((320, 180), (frame.Width, frame.Height));
        // Looks along row 90, the middle of the 180-row preview, for the title's bright green
        // channel in a 320-pixel-wide frame.
        Assert.Contains(Enumerable.Range(40, 240), x => frame.Data[(90 * 320 + x) * 4 + 1] > 200);
    }

    [Fact]
    public async Task SmartRenderCopiesTheSourceBetweenKeyframesAndEncodesTheRest()
    {
        // H.264 4:2:0 at the timeline's size and rate, a keyframe every second.
        string source = TestMedia.Make("smart-source.mp4",
            "-f lavfi -i testsrc=size=320x180:rate=25:duration=4 -c:v libx264 -g 25 -keyint_min 25 -sc_threshold 0 -pix_fmt yuv420p");
        var timeline = new Timeline
        {
            Fps = 25, Width = 320, Height = 180,
            // Starts half a second into the source, so the span up to the next keyframe has to be encoded.
            Tracks = [new Track { Type = ClipType.video, Clips = [new Clip
            {
                // The clip uses source frames 12–86, with keyframes at 25, 50 and 75. Frames 12–24
                // are encoded (13 frames), 25–74 are copied (50 frames), and 75–86 are encoded (12
                // frames): 13 + 50 + 12 = 75.
                MediaRef = "s", MediaType = ClipType.video, SourceClipType = ClipType.video, DurationFrames = 75, TrimStartFrame = 12,
            }] }],
        };
        string output = TestMedia.TempPath("smart.mp4");

        // Software acceleration fixes the encoder that the plan is made for.
        using var exporter = new TimelineExporter(new CpuCompositor(), new ExportFrameSource(), Resolver(("s", source, ClipType.video)),
            acceleration: Dalrenor.Media.Hardware.HardwareAccelerationMode.Software, ownsFrameSource: true);
        await exporter.ExportAsync(timeline, new ExportPreset { Codec = VideoCodec.H264, Quality = ExportQuality.High }, output);

        // A null fallback reason means the smart render plan was used and not abandoned for a full
        // encode.
        Assert.Null(exporter.LastSmartRenderFallbackReason);
        var plan = exporter.LastSmartRenderPlan!;
        Assert.Equal([SmartRenderSegmentKind.Encode, SmartRenderSegmentKind.Copy, SmartRenderSegmentKind.Encode], plan.Segments.Select(s => s.Kind));
        Assert.Equal(13, plan.Segments[0].FrameCount);
        Assert.Equal(50, plan.CopiedFrames);
        var probe = await new FfmpegMediaProbe().ProbeAsync(output);
        // 75 frames at 25 fps is 3 s.
        Assert.InRange(probe.DurationSeconds, 2.9, 3.1);
        Assert.Equal((320, 180), (probe.Width, probe.Height));
    }
}
