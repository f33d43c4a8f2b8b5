/*
 * Checks two analysis features against generated media. The first is the shot-cut detector,
 * including that a second call with the same file and options is served from its moment cache. The
 * second is the clip sync engine, which moves one audio clip on a project timeline so that its
 * sound lines up with a reference clip.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media.Analysis;
using Dalrenor.Media.Audio;
using Xunit;

namespace Dalrenor.Tests.Media;

/// <summary>
/// xUnit runs tests in one collection one at a time. That matters here because the sync test sets
/// the static ProjectHub.ActiveSession.
/// </summary>
[Collection("ProjectHub")]
public class DetectionTests
{
    [Fact]
    public async Task ShotCutDetectorFindsTheHardCuts()
    {
        // Two seconds each of three different pictures: hard cuts at 2 s and 4 s.
        string clip = TestMedia.Make("cuts.mp4",
            "-f lavfi -i testsrc=s=320x180:r=25:d=2 -f lavfi -i color=0x2050c0:s=320x180:r=25:d=2 -f lavfi -i testsrc2=s=320x180:r=25:d=2 " +
            "-filter_complex \"[0][1][2]concat=n=3:v=1:a=0\" -pix_fmt yuv420p");
        // The moment cache lives under a temp directory. The repeat DetectAsync call at the end of
        // the test checks that it is used.
        var detector = new ShotCutDetector(new MomentAnalysisCache(TestMedia.TempPath("moments")));

        var result = await detector.DetectAsync(clip, "cuts", new ShotCutDetectionOptions());

        Assert.Equal(MomentKind.ShotCut, result.Kind);
        Assert.False(result.FromCache);
        // At 25 fps each two-second picture is 50 frames, so the two cuts are expected at 2 s and
        // 4 s, within 0.1 s. Sorting by PeakSeconds makes the indexing independent of the order
        // the detector returns.
        var cuts = result.Moments.Select(m => m.PeakSeconds).OrderBy(s => s).ToList();
        Assert.Equal(2, cuts.Count);
        Assert.InRange(cuts[0], 1.9, 2.1);
        Assert.InRange(cuts[1], 3.9, 4.1);
        // The same file and options come back from the cache.
        Assert.True((await detector.DetectAsync(clip, "cuts", new ShotCutDetectionOptions())).FromCache);
    }

    [Fact]
    public async Task ClipSyncMovesTheTargetToWhereItsAudioLinesUp()
    {
        // A pulsing tone; the reference recorded it one second late.
        const string signal = "aevalsrc='0.6*abs(sin(2*PI*0.37*t)*sin(2*PI*1.13*t))*sin(2*PI*440*t)':s=48000:d=12";
        string target = TestMedia.Make("sync-target.wav", $"-f lavfi -i \"{signal}\"");
        // The same signal, delayed by 1000 ms and then trimmed back to 12 s, stands for a
        // reference that started recording one second late.
        string reference = TestMedia.Make("sync-reference.wav", $"-f lavfi -i \"{signal}\" -af adelay=1000,atrim=duration=12");
        var session = ProjectSession.CreateNew(fps: 30);
        ProjectHub.ActiveSession = session;
        foreach (var (id, path) in new[] { ("ref", reference), ("take", target) })
            session.Manifest.Entries.Add(new MediaManifestEntry { Id = id, Name = id, Type = ClipType.audio, Source = MediaSource.External(path) });
        // 300 frames at the session's 30 fps is 10 s of each 12 s file.
        Clip Audio(string mediaRef) => new() { MediaRef = mediaRef, MediaType = ClipType.audio, SourceClipType = ClipType.audio, DurationFrames = 300 };
        var refClip = Audio("ref");
        var takeClip = Audio("take");
        session.ActiveTimeline.Tracks.Add(new Track { Type = ClipType.audio, Clips = [refClip] });
        session.ActiveTimeline.Tracks.Add(new Track { Type = ClipType.audio, Clips = [takeClip] });

        // The engine finds each clip's file through the session's resolver; the null-forgiving
        // operator asserts that both refs resolve.
        var engine = new ClipSyncEngine(mediaRef => session.Resolver.ResolvePath(mediaRef)!);
        var report = await engine.SyncAsync(session, refClip.Id, [takeClip.Id]);

        var hit = Assert.Single(report.Synced);
        Assert.Empty(report.Failures);
        Assert.True(hit.Confidence > 0.8, $"confidence {hit.Confidence}");
        // The reference's content lags by one second, so the take must start one second after it.
        // One second at 30 fps is 30 frames, and the range allows one frame either way.
        Assert.InRange(takeClip.StartFrame - refClip.StartFrame, 29, 31);
    }
}
