using System.Text.Json;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Media;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Export;
using Xunit;

namespace Dalrenor.Tests.Media;

public class ExportTests
{
    private static Clip Video(string mediaRef, int start, int frames) =>
        new() { MediaRef = mediaRef, MediaType = ClipType.video, SourceClipType = ClipType.video, StartFrame = start, DurationFrames = frames };

    /// <summary>A project's resolver over outside media, one entry per (id, path).</summary>
    private static MediaResolver Resolver(params (string Id, string Path, ClipType Type)[] media)
    {
        var manifest = new MediaManifest();
        foreach (var (id, path, type) in media)
            manifest.Entries.Add(new MediaManifestEntry { Id = id, Name = id, Type = type, Source = MediaSource.External(path) });
        return new MediaResolver(() => manifest, () => null, ExternalMediaAccess.Unrestricted(() => null));
    }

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
        Assert.True(exporter.LastVideoDiagnostics.Count == 0, string.Join("; ", exporter.LastVideoDiagnostics.Select(d => d.Reason)));
        Assert.NotNull(exporter.LastAudioMeasurement?.IntegratedLufs);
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
                new Track { Type = ClipType.video, Clips = [Video("black", 0, 25)] },
                new Track { Type = ClipType.video, Clips = [Title("HELLO", 0, 25)] },
            ],
        };
        string output = TestMedia.TempPath("still.png");

        using var exporter = new TimelineExporter(new CpuCompositor(), new FfmpegFrameSource(), Resolver(("black", black, ClipType.video)));
        var still = await exporter.ExportFrameAsync(timeline, 5, output);

        Assert.Equal((320, 180), (still.Width, still.Height));
        using var frame = await new FfmpegFrameSource().GetFrameAsync(output, 0);
        int Luma(int x, int y) => frame.Data[(y * frame.Width + x) * 4 + 1];
        // The white title sits on the black picture's centre line, and nowhere near its corners.
        Assert.Contains(Enumerable.Range(80, 160), x => Luma(x, 90) > 200);
        Assert.True(Luma(5, 5) < 30 && Luma(314, 174) < 30);
    }
}
