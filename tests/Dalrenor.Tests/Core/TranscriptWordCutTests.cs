using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Xunit;

namespace Dalrenor.Tests.Core;

public class TranscriptWordCutTests
{
    [Fact]
    public async Task TranscriptOfAnAudioClipPlansAndAppliesAWordCut()
    {
        var root = Directory.CreateTempSubdirectory("transcript-").FullName;
        TranscriptDiskCache.SetRootForTests(Path.Combine(root, "cache"));
        try
        {
            var media = Path.Combine(root, "interview.wav");
            File.WriteAllBytes(media, new byte[64]);
            var session = ProjectSession.CreateNew(fps: 30);
            var entry = new MediaManifestEntry { Name = "interview.wav", Type = ClipType.audio, HasAudio = true,
                Source = MediaSource.External(media) };
            session.Manifest.Entries.Add(entry);
            var tracks = session.ActiveTimeline.Tracks;
            var audioTrack = tracks.FindIndex(t => t.Type == ClipType.audio);
            tracks[audioTrack].Clips.Add(new Clip { MediaRef = entry.Id, MediaType = ClipType.audio,
                StartFrame = 30, DurationFrames = 300 });
            var provider = new FakeTranscriptionProvider();

            var index = await TranscriptIndexViewModel.LoadAsync(session, provider);

            Assert.Equal(9, index.Words.Count);
            // Select all takes the run of words on the anchor's track.
            Assert.Equal((0, 8), index.SelectableRangeForTrack(null));
            var fox = index.Words[3];
            // "fox" is heard from 1.5 s to 1.9 s of the source; the clip starts at frame 30.
            Assert.Equal(("fox", 75, 87, audioTrack), (fox.Text, fox.StartFrame, fox.EndFrame, fox.TrackIndex));
            var plan = index.CreateCutPlan(3, 4, CutAggressiveness.balanced);
            Assert.Equal(audioTrack, plan.TrackIndex);
            // The pauses around "fox jumps" are shorter than the gap kept beside a word, so the cut is the words.
            Assert.Equal([new FrameRange(75, 102)], plan.Ranges);

            Assert.True(plan.ApplyTo(session).Ok);
            Assert.Equal(330 - 27, tracks[audioTrack].Clips.Max(c => c.EndFrame));
            Assert.Equal(1, provider.TranscribeCallCount);

            Assert.Equal(TranscriptIndexAvailability.Cached, TranscriptIndexViewModel.Classify(session));
            TranscriptIndexViewModel.ClearCachedForTimeline(session);
            Assert.Equal(TranscriptIndexAvailability.UncachedSpeech, TranscriptIndexViewModel.Classify(session));
        }
        finally
        {
            TranscriptDiskCache.SetRootForTests(null);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void CutTakesThePausesAroundSelectedWordsButKeepsAGapBesideKeptWordsAndStaysInTheClip()
    {
        static WordCutPlanner.Word W(int start, int end, bool selected) => new(start, end, selected);

        Assert.Equal(5, WordCutPlanner.KeepGapFrames(CutAggressiveness.loose, 16.7));
        Assert.Equal([new FrameRange(15, 85)],
            WordCutPlanner.CutRanges([W(0, 10, false), W(40, 50, true), W(60, 60, false), W(90, 100, false)], 0, 120, 5));
        Assert.Equal([new FrameRange(2, 85), new FrameRange(105, 120)],
            WordCutPlanner.CutRanges([W(2, 10, true), W(30, 50, true), W(90, 100, false), W(110, 130, true)], 0, 120, 5));
    }
}
