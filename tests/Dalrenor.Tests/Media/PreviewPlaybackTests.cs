/*
 * Tests the preview's frame path and timing. This covers SequentialFrameSource decoding, its
 * restart and preroll behaviour, PreviewFrameProvider compositing at a capped size,
 * ProxySourceSelector, PlaybackClock on a hand-set clock, and timeline audio mixed into a playback
 * program. Most tests read ColourSeconds, whose colour tells which second a frame came from;
 * Colour reads the centre pixel to name it. Counters on DecoderRestarted and DecoderPrerolled show
 * whether the frame source reused its running decoder or had to start or preroll another.
 */
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Media;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Cache;
using Dalrenor.Media.Playback;
using Xunit;

namespace Dalrenor.Tests.Media;

/// <summary>The preview's frame decoding, proxies, clock and audio program, as PreviewHostControl uses them.</summary>
public class PreviewPlaybackTests
{
    /// <summary>Three seconds at 10 fps: red, then blue, then green, one second each.</summary>
    private static string ColourSeconds() => TestMedia.Make("preview-colours.mp4",
        "-f lavfi -i color=c=red:s=320x240:r=10:d=1 -f lavfi -i color=c=blue:s=320x240:r=10:d=1 " +
        "-f lavfi -i color=c=lime:s=320x240:r=10:d=1 -filter_complex \"[0][1][2]concat=n=3:v=1\" -pix_fmt yuv420p");

    /// <summary>The strongest channel of the frame's centre pixel: 'r', 'g' or 'b'.</summary>
    private static char Colour(VideoFrame frame)
    {
        // The channel reads below assume BGRA, with blue at byte 0, green at 1 and red at 2.
        Assert.Equal("bgra", frame.PixelFormat);
        // For a 160×120 frame this is (60·160 + 80)·4 = 38720, the pixel at (80, 60).
        int i = (frame.Height / 2 * frame.Width + frame.Width / 2) * 4;
        byte b = frame.Data[i], g = frame.Data[i + 1], r = frame.Data[i + 2];
        // Ties go to the later choice: with r equal to g and both above b, the result is 'g'.
        return r > g && r > b ? 'r' : g > b ? 'g' : 'b';
    }

    [Fact]
    public async Task TheMonitorShowsTheTimelinesFrameUnderThePlayheadAtThePreviewSize()
    {
        var manifest = new MediaManifest();
        manifest.Entries.Add(new MediaManifestEntry { Id = "c", Name = "c", Type = ClipType.video, Source = MediaSource.External(ColourSeconds()) });
        var resolver = new MediaResolver(() => manifest, () => null, ExternalMediaAccess.Unrestricted(() => null));
        // 30 frames at 10 fps cover the whole three-second file.
        var clip = new Clip { MediaRef = "c", MediaType = ClipType.video, SourceClipType = ClipType.video, DurationFrames = 30 };
        var timeline = new Timeline { Fps = 10, Width = 320, Height = 240, Tracks = [new Track { Type = ClipType.video, Clips = [clip] }] };
        // maxDimension 160 halves the 320×240 source to 160×120, and the output rate follows the
        // timeline's.
        using var frames = new SequentialFrameSource(maxDimension: 160) { OutputFps = timeline.Rate };
        using var provider = new PreviewFrameProvider(frames, resolver, null, Dalrenor.Media.Hardware.HardwareAccelerationMode.Software, 160);

        // At 10 fps, frames 0–9 are red, 10–19 blue and 20–29 green. Frames 3 and 4 are read in
        // order, then the reads jump forward to 15 and 27.
        foreach (var (frame, colour) in new[] { (3, 'r'), (4, 'r'), (15, 'b'), (27, 'g') })
        {
            using var composited = await provider.GetCompositedFrameAsync(timeline, frame);
            Assert.Equal((160, 120), (composited.Width, composited.Height));
            // The monitor presents BGRA, converting what the compositor hands it.
            using var shown = new VideoFrame(160, 120, new byte[160 * 120 * 4], "bgra");
            // shown is sized for 160×120 BGRA, the composited frame's size, so the copy fills it
            // exactly.
            PreviewPixels.CopyToBgra(composited, shown.Data);
            Assert.Equal(colour, Colour(shown));
        }
    }

    [Fact]
    public async Task PlaybackReadsForwardWithinTheCapAndASeekBackRestartsTheDecoder()
    {
        using var frames = new SequentialFrameSource(maxDimension: 160) { OutputFps = new FrameRate(10) };
        int restarts = 0;
        frames.DecoderRestarted += () => restarts++;

        using (var first = await frames.GetFrameAsync(ColourSeconds(), 0.2))
        {
            Assert.Equal((160, 120), (first.Width, first.Height));
            Assert.Equal('r', Colour(first));
        }
        // Going forward from 0.2 s to 1.5 s stays on the same decoder, so no restart is counted.
        using (var ahead = await frames.GetFrameAsync(ColourSeconds(), 1.5)) Assert.Equal('b', Colour(ahead));
        Assert.Equal(0, restarts);

        // Going back to 0.5 s is behind the decoder's position, which costs exactly one restart.
        using (var back = await frames.GetFrameAsync(ColourSeconds(), 0.5)) Assert.Equal('r', Colour(back));
        Assert.Equal(1, restarts);
        // A missing file raises FileNotFoundException rather than returning a frame.
        await Assert.ThrowsAsync<FileNotFoundException>(() => frames.GetFrameAsync(TestMedia.TempPath("missing.mp4"), 0));
    }

    [Fact]
    public async Task APrerolledCutIsServedWithoutARestartAndAReachableOneIsLeftToThePlayingDecoder()
    {
        using var frames = new SequentialFrameSource(maxDimension: 160) { OutputFps = new FrameRate(10) };
        int restarts = 0, prerolls = 0;
        frames.DecoderRestarted += () => restarts++;
        frames.DecoderPrerolled += () => prerolls++;

        using (var playing = await frames.GetFrameAsync(ColourSeconds(), 0)) Assert.Equal('r', Colour(playing));
        // 1.0 s is close ahead of the playing decoder, so no preroll is started. 2.5 s is further
        // ahead and gets one.
        await frames.PrerollAsync(ColourSeconds(), 1.0);
        Assert.Equal(0, prerolls);
        await frames.PrerollAsync(ColourSeconds(), 2.5);
        Assert.Equal(1, prerolls);

        using (var next = await frames.GetFrameAsync(ColourSeconds(), 0.1)) Assert.Equal('r', Colour(next));
        // The jump from 0.1 s to 2.5 s is served by the prerolled decoder, so the restart count
        // stays at zero.
        using (var cut = await frames.GetFrameAsync(ColourSeconds(), 2.5)) Assert.Equal('g', Colour(cut));
        Assert.Equal(0, restarts);
    }

    [Fact]
    public async Task AStillShowsItsOnlyPictureAtAnyTime()
    {
        // A single-frame PNG read at 4.0 s still yields its one picture. With no maxDimension, the
        // frame keeps its native 64×48.
        string still = TestMedia.Make("preview-still.png", "-f lavfi -i color=c=blue:s=64x48 -frames:v 1");
        using var frames = new SequentialFrameSource();
        using var later = await frames.GetFrameAsync(still, 4.0);
        Assert.Equal((64, 48, 'b'), (later.Width, later.Height, Colour(later)));
    }

    [Fact]
    public async Task ALargeSourceGetsAProxyWithinThePreviewSizeAndASmallOneNeedsNone()
    {
        string large = ColourSeconds();
        string small = TestMedia.Make("preview-small.mp4", "-f lavfi -i testsrc=size=128x96:rate=10:duration=1 -pix_fmt yuv420p");
        var cache = new ProxyCache(new MediaCachePaths(TestMedia.TempPath("proxy-cache")));
        using var proxies = new ProxySourceSelector(cache, 160);
        // RunContinuationsAsynchronously stops the awaiting test code from running inside the
        // StateChanged handler when the result is set.
        var ready = new TaskCompletionSource<ProxyStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        proxies.StateChanged += status => { if (status.State is ProxyState.Ready or ProxyState.Failed) ready.TrySetResult(status); };

        // 128×96 already fits within 160, so the source itself comes back. The 320×240 file is
        // also returned unchanged while its proxy is still being generated.
        Assert.Equal(small, await proxies.SelectAsync(small));
        Assert.Equal(large, await proxies.SelectAsync(large));
        Assert.Contains(proxies.Statuses, s => s.SourcePath == large && s.State == ProxyState.Generating);
        Assert.Equal(ProxyState.Ready, (await ready.Task.WaitAsync(TimeSpan.FromSeconds(60))).State);

        string proxy = await proxies.SelectAsync(large);
        Assert.NotEqual(large, proxy);
        var probe = await new FfmpegMediaProbe().ProbeAsync(proxy);
        // The proxy fits within 160 and keeps the 4:3 shape: 160×120.
        Assert.Equal((160, 120), (probe.Width, probe.Height));
        Assert.Contains(proxies.Statuses, s => s.SourcePath == small && s.State == ProxyState.NotWarranted);
    }

    /// <summary>
    /// Lets the test set elapsed time directly, so the clock is driven with no real waiting.
    /// </summary>
    private sealed class ManualTime : ITimeSource
    {
        public double ElapsedSeconds { get; set; }
    }

    [Fact]
    public void TheClockCountsFramesFromElapsedTimeAndStopsAtTheEnd()
    {
        var time = new ManualTime();
        // At 25 fps with 50 frames: seeking to 10 and playing for 1 s gives 10 + 25 = 35. At 5 s,
        // 10 + 125 = 135 is held at the end, 50, and playback stops.
        var clock = new PlaybackClock(time, new FrameRate(25), 50);
        clock.SeekToFrame(10);
        clock.Play();
        time.ElapsedSeconds = 1.0;
        Assert.Equal(35, clock.Tick());
        time.ElapsedSeconds = 5.0;
        Assert.Equal(50, clock.Tick());
        Assert.False(clock.IsPlaying);
        // Play after reaching the end is expected to start again from frame 0.
        clock.Play();
        Assert.Equal(0, clock.CurrentFrame);
    }

    [Fact]
    public async Task TimelineAudioIsMixedAtItsClipsPlaceForPlayback()
    {
        string tone = TestMedia.Make("preview-tone.wav", "-f lavfi -i sine=frequency=440:duration=2");
        var timeline = new Timeline
        {
            Fps = 25,
            Tracks = [new Track { Type = ClipType.audio, Clips =
                [new Clip { MediaRef = "tone", MediaType = ClipType.audio, SourceClipType = ClipType.audio, StartFrame = 25, DurationFrames = 25 }] }],
        };
        // The tone is decoded at 48 kHz stereo.
        var decoded = await new TimelineAudioDecoder().DecodeAsync(timeline, _ => tone, 48000, 2);
        var program = decoded.Mix(timeline);

        // The program runs to the end of its only clip, frame 50.
        Assert.Equal(50, program.DurationFrames);
        // Playback seeks by frame: the samples before the clip's first frame are silent, the clip's own are the tone.
        float Peak(int from, int to) => program.Samples[program.InterleavedSampleOffsetForFrame(from)..program.InterleavedSampleOffsetForFrame(to)].Max(Math.Abs);
        // Frame 25 at 25 fps is 1 s, which is 48000 sample frames of 2 channels, giving 96000
        // interleaved samples.
        Assert.Equal(48000 * 2, program.InterleavedSampleOffsetForFrame(25));
        Assert.True(Peak(0, 25) < 0.001f);
        // The tone's samples must rise well above the near-zero threshold used for the silent
        // stretch.
        Assert.True(Peak(25, 50) > 0.05f);
    }
}
