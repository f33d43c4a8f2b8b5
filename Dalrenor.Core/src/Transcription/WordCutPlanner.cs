using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Transcription;

/// <summary>
/// Places transcribed words on the timeline and plans the frames a word cut removes.
/// </summary>
public static class WordCutPlanner
{
    /// <summary>A word of one clip, in timeline frames, and whether it is to be cut.</summary>
    public readonly record struct Word(int StartFrame, int EndFrame, bool Selected);

    /// <summary>
    /// The words a clip shows, on the timeline. Word times are source seconds; a clip covers source
    /// frames [TrimStart, TrimStart + Duration·Speed), so words outside that span are dropped and the
    /// rest are projected through the clip's speed and clamped to the clip's own frames. Words
    /// without times or text are skipped.
    /// </summary>
    public static IEnumerable<MappedWord> MapToTimeline(Clip clip, double fps, List<TranscriptionWord> words)
    {
        double speed = Math.Max(clip.Speed, 0.0001);
        double sourceStart = clip.TrimStartFrame;
        double sourceEnd = sourceStart + clip.DurationFrames * speed;

        int TimelineFrame(double seconds) => Math.Clamp(
            (int)Math.Round(clip.StartFrame + (seconds * fps - sourceStart) / speed, MidpointRounding.AwayFromZero),
            clip.StartFrame, clip.EndFrame);

        foreach (var word in words)
        {
            if (word.Start is not { } start || word.End is not { } end) continue;
            var text = word.Text.Trim();
            if (text.Length == 0) continue;
            if (end * fps <= sourceStart || start * fps >= sourceEnd) continue;
            yield return new MappedWord(text, TimelineFrame(start), TimelineFrame(end), start, end, word.Speaker!);
        }
    }

    /// <summary>The silence kept beside a word that stays, in frames, for each cut setting.</summary>
    public static int KeepGapFrames(CutAggressiveness aggressiveness, double fps)
    {
        double seconds = aggressiveness switch
        {
            CutAggressiveness.tight => 0.05,
            CutAggressiveness.loose => 0.3,
            _ => 0.15,
        };
        return (int)Math.Round(seconds * fps);
    }

    /// <summary>
    /// The frames to remove from one clip: each run of selected words, together with the silence
    /// around it except <paramref name="keepGapFrames"/> beside the neighbouring kept words (or the
    /// clip edges). Words without frames neither count nor bound a run. Ranges are in timeline
    /// order and do not overlap.
    /// </summary>
    public static List<FrameRange> CutRanges(IReadOnlyList<Word> words, int clipStartFrame, int clipEndFrame,
        int keepGapFrames)
    {
        var timed = words.Where(w => w.EndFrame > w.StartFrame).OrderBy(w => w.StartFrame).ToList();
        var ranges = new List<FrameRange>();
        for (int i = 0; i < timed.Count; i++)
        {
            if (!timed[i].Selected) continue;
            int last = i;
            while (last + 1 < timed.Count && timed[last + 1].Selected) last++;

            int before = i > 0 ? timed[i - 1].EndFrame : clipStartFrame;
            int after = last + 1 < timed.Count ? timed[last + 1].StartFrame : clipEndFrame;
            int start = Math.Max(clipStartFrame, Math.Min(timed[i].StartFrame, before + keepGapFrames));
            int end = Math.Min(clipEndFrame, Math.Max(timed[last].EndFrame, after - keepGapFrames));
            if (end > start) ranges.Add(new FrameRange(start, end));
            i = last;
        }
        return ranges;
    }
}
