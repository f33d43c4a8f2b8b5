/*
 * Covers search, transcription and storyboard features, mostly along the routes taken when a model
 * is missing. These are visual moment search with its fallback embedder and cache, the Whisper
 * provider's error without its model, storyboard tiling, and visual similarity matching on its
 * fallback backend. Each model-backed test points its model location at a temp path that the test
 * never creates, then asserts on the fallback or the error. Inputs are short solid-colour or
 * test-pattern clips made with ffmpeg, so the expected matches follow from how each clip was
 * built.
 */
using Dalrenor.Core.Models;
using Dalrenor.Media;
using Dalrenor.Media.Inspection;
using Dalrenor.Media.Search;
using Dalrenor.Media.Transcription;
using Xunit;

namespace Dalrenor.Tests.Media;

public class SearchAndTranscriptionTests
{
    [Fact]
    public async Task MomentsSearchRanksTheMatchingFrameFirstWithTheFallbackEmbedder()
    {
        // Builds three 2 s solid-colour clips; each asset's id and name are the same string.
        var assets = new[] { ("red", "red"), ("sky", "0x3070ff"), ("grass", "green") }
            .Select(a => new VisualSearchAsset(a.Item1, a.Item1, ClipType.video,
                TestMedia.Make(a.Item1 + ".mp4", $"-f lavfi -i color=c={a.Item2}:s=160x90:d=2 -pix_fmt yuv420p"), 2))
            .ToList();
        var cache = new VisualSearchCache(TestMedia.TempPath("search-cache"));
        // The model path points at a file the test never creates; the response must report the
        // "fallback" index mode.
        var service = new VisualSearchService(new FfmpegFrameSource(), cache, SearchIndexConfig.CreateDefault(
            new SearchIndexCreateOptions { ModelPath = TestMedia.TempPath("no-such-model.onnx") }));

        var response = await service.SearchAsync(new VisualSearchRequest("scope", assets, "clear blue sky", FramesPerAsset: 2));

        Assert.Equal("ok", response.Status);
        Assert.Equal("fallback", response.IndexMode);
        Assert.Equal(3, response.IndexedAssets);
        Assert.Equal("sky", response.Results[0].MediaRef);
        // Red must not appear in the results at all, while grass may still rank below sky.
        Assert.DoesNotContain(response.Results, hit => hit.MediaRef == "red");

        // The second search reads every asset from the cache.
        var again = await service.SearchAsync(new VisualSearchRequest("scope", assets, "clear blue sky", FramesPerAsset: 2));
        // A repeat search with the same scope and assets must serve all three from the cache.
        Assert.Equal(3, again.CachedAssets);
    }

    [Fact]
    public async Task WhisperWithoutItsModelSaysSoPlainly()
    {
        string speech = TestMedia.Make("whisper-input.wav", "-f lavfi -i sine=frequency=300:duration=1");
        // The environment variable is process-wide, so the finally block clears it for the tests
        // that run after this one; setting it to null removes it.
        Environment.SetEnvironmentVariable(WhisperModelStore.PathVariable, TestMedia.TempPath("absent-ggml-base.en.bin"));
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new WhisperNetTranscriptionProvider().TranscribeAsync(speech, "en"));
            // StartsWith allows further detail after the fixed opening sentence of the message.
            Assert.StartsWith("Whisper English model is not available.", error.Message);
            Assert.False(WhisperModelStore.IsReady);
        }
        finally
        {
            Environment.SetEnvironmentVariable(WhisperModelStore.PathVariable, null);
        }
    }

    [Fact]
    public async Task StoryboardTilesTheClipIntoOnePng()
    {
        // Two seconds each of black, gray and white.
        string clip = TestMedia.Make("bgw-6s.mp4",
            "-f lavfi -i color=black:s=320x180:d=2 -f lavfi -i color=gray:s=320x180:d=2 -f lavfi -i color=white:s=320x180:d=2 " +
            "-filter_complex \"[0][1][2]concat=n=3:v=1:a=0\" -pix_fmt yuv420p");

        var board = await StoryboardRenderer.RenderAsync(clip, 0, null);

        // The board must begin with the first four bytes of the PNG signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, board.Png[..4]);
        // Held frames collapse into one tile each: one per shade.
        Assert.Equal(3, board.TileTimestamps.Count);
        // Each tile's timestamp must fall within its shade's 2 s span: [0, 2], [2, 4] and [4, 6].
        Assert.All(board.TileTimestamps.Zip(new[] { 0.0, 2.0, 4.0 }), pair => Assert.InRange(pair.First, pair.Second, pair.Second + 2));
    }

    [Fact]
    public async Task VisualMatchFindsTheScenesThatLookLikeTheExample()
    {
        // Two seconds of a test card between two-second stretches of colour bars; the example is the bars.
        string bars = "smptebars=s=320x180:r=25:d=2";
        // The bars fill 0–2 s and 4–6 s, with the test card in between, so two matching scenes are
        // expected.
        string clip = TestMedia.Make("match.mp4",
            $"-f lavfi -i {bars} -f lavfi -i testsrc=s=320x180:r=25:d=2 -f lavfi -i {bars} " +
            "-filter_complex \"[0][1][2]concat=n=3:v=1:a=0\" -pix_fmt yuv420p");
        string example = TestMedia.Make("match-example.png", $"-f lavfi -i {bars} -frames:v 1");
        // Both SigLIP paths point at a temp location the test never creates; the result must then
        // report the detector's fallback backend.
        SiglipModelStore.SetPathsForTests(TestMedia.TempPath("no-siglip"), TestMedia.TempPath("no-siglip"));

        using var detector = new VisualSimilarityDetector();
        var result = await detector.FindSimilarFramesAsync(clip, VisualSimilarityExample.FromImagePath(example), "match",
            new VisualSimilarityOptions());

        Assert.Equal(VisualSimilarityDetector.FallbackBackend, result.Backend);
        var scenes = result.Matches.OrderBy(m => m.StartSeconds).ToList();
        Assert.Equal(2, scenes.Count);
        // The first scene starts at the clip's start. The ends and later starts allow up to about
        // 0.6 s of lag past the 2 s and 4 s boundaries.
        Assert.InRange(scenes[0].StartSeconds, 0, 0.1);
        Assert.InRange(scenes[0].EndSeconds, 1.9, 2.6);
        Assert.InRange(scenes[1].StartSeconds, 3.9, 4.6);
    }
}
