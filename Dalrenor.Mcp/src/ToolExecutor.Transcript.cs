/*
 * Implements two transcript tools over the active timeline. One reads the transcript as paged
 * words or as speaker/pause segments. The other removes chosen words by ripple-cutting their
 * frames. Both build the transcript with TimelineTranscriptBuilder and block on the result.
 * Reading validates the filters, pages by frame at TranscriptWordLimit and emits one entry per
 * clip group. Removing resolves indices or text matches to word indices, asks WordCutPlanner for
 * each clip's cut ranges and merges them across tracks. LinkedCutTracks then extends the cut to
 * linked tracks or refuses, a snapshot is taken, and the ripple delete runs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Core.Ui;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    private static object GetTranscript(JsonObject args)
    {
        // The session and its active timeline are read in one serialized call, so the pair comes
        // from the same state.
        var (session, timeline) = ProjectHub.RunSerialized(() =>
        {
            var current = GetSession();
            return (current, current.ActiveTimeline);
        });

        // Filters
        var clipFilter = args["clipId"]?.GetValue<string>();
        var trackFilter = args["trackIndex"]?.GetValue<int>();
        // With three tracks the valid range is 0..2, so trackIndex 3 or -1 throws before any
        // transcription work.
        if (trackFilter is { } tf)
        {
            var trackCount = ProjectHub.RunSerialized(() => timeline.Tracks.Count);
            if (tf < 0 || tf >= trackCount)
                throw new InvalidOperationException($"trackIndex {tf} out of range (0..{trackCount - 1})");
        }
        var startFrame = args["startFrame"]?.GetValue<int>();
        var endFrame = args["endFrame"]?.GetValue<int>();
        // Only a pair is checked; a lone startFrame or endFrame is accepted, and equal values are
        // rejected because the window would be empty.
        if (startFrame is { } sf && endFrame is { } ef && sf >= ef)
            throw new InvalidOperationException($"startFrame ({sf}) must be less than endFrame ({ef})");
        // The clip may be on any track; this only proves it exists, not that it is on the filtered
        // track.
        if (clipFilter is not null && !ProjectHub.RunSerialized(() => timeline.Tracks
                .SelectMany(t => t.Clips).Any(c => c.Id == clipFilter)))
            throw new InvalidOperationException("Clip not found: " + clipFilter);

        var granularity = args["granularity"]?.GetValue<string>() ?? "words";
        // Any other value, including a different casing, is rejected rather than falling back to
        // the default.
        if (granularity is not ("words" or "segments"))
            throw new InvalidOperationException($"granularity must be 'words' or 'segments' (got '{granularity}')");
        var segments = granularity == "segments";

        // The async build is waited on synchronously, so the tool call blocks until transcription
        // finishes.
        var transcript = TimelineTranscriptBuilder
            .BuildAsync(session, GetTranscriptionProvider(), args["language"]?.GetValue<string>())
            .GetAwaiter().GetResult();

        var clips = new List<Dictionary<string, object>>();
        int returned = 0;
        // A page ends at a frame: words come grouped by clip, so a later group's words can start
        // before the last word of an overlapping clip. The page holds the words that start before
        // the first word past TranscriptWordLimit in start order, and resumeAt is that word's start.
        var starts = transcript.Words
            .Where(w => (clipFilter is null || w.ClipId == clipFilter) && (trackFilter is not { } t || w.TrackIndex == t))
            .Where(w => (startFrame is not { } s || w.EndFrame > s) && (endFrame is not { } e || w.StartFrame < e))
            .Select(w => w.StartFrame).Order().ToList();
        // The sorted starts use the same filters as the loop below, so resumeAt is the start of
        // the first word past the limit. If the limit were 3 and starts were [10, 20, 30, 30, 40],
        // resumeAt is 30 and the page holds only the words at 10 and 20, because words sharing the
        // cutoff start all move to the next page.
        int? resumeAt = starts.Count > TranscriptWordLimit ? starts[TranscriptWordLimit] : null;
        var speakers = new List<object[]>();
        string? lastSpeaker = null;
        // A separate flag is kept because null is a real speaker value, and the first word must be
        // recorded even when its speaker is null.
        bool hasLastSpeaker = false;
        // lastSpeaker carries across groups, so a speaker continuing into the next clip adds no
        // new entry.
        foreach (var group in transcript.Groups(clipFilter))
        {
            if (trackFilter is { } tr && group.TrackIndex != tr) continue;
            List<TimelineWord>? words = null;
            foreach (var word in group.Words)
            {
                // A word is in the window when it overlaps [startFrame, endFrame); a word ending
                // exactly at startFrame is dropped.
                if (startFrame is { } s && word.EndFrame <= s) continue;
                if (endFrame is { } e && word.StartFrame >= e) continue;
                // Every word in the window is counted, even past resumeAt, so totalWords reports
                // the full match count rather than the page size.
                returned++;
                // Words from resumeAt on are only counted; none are added.
                if (word.StartFrame >= resumeAt) continue;
                (words ??= new()).Add(word);
                // Speaker runs are taken only from words that make the page, so the list never
                // points at an index the reader cannot see.
                if (transcript.IncludesSpeakers &&
                    (!hasLastSpeaker || lastSpeaker != word.Speaker))
                {
                    hasLastSpeaker = true;
                    lastSpeaker = word.Speaker;
                    speakers.Add(new object[] { word.Index, word.Speaker ?? "unknown" });
                }
            }
            // A group whose words all fall outside the filters or past resumeAt emits no clip
            // entry at all.
            if (words is null) continue;
            // The entry reports the clip's own frame span, not the span of its returned words.
            var clipObj = new Dictionary<string, object>
            {
                ["clipId"] = group.ClipId,
                ["trackIndex"] = group.TrackIndex,
                ["startFrame"] = group.ClipStartFrame,
                ["endFrame"] = group.ClipEndFrame
            };
            if (segments)
            {
                // The frame rate is passed so the segment pause threshold is one second in project
                // frames.
                clipObj["segments"] = SegmentRows(words, timeline.Rate.FramesPerSecond);
            }
            else
            {
                clipObj["words"] = words.Select(w => new object[]
                {
                    w.Index,
                    w.Text,
                    w.StartFrame
                }).ToList();
            }
            clips.Add(clipObj);
        }

        var result = new Dictionary<string, object>
        {
            ["fps"] = timeline.Fps,
            ["fpsNumerator"] = timeline.Rate.Numerator,
            ["fpsDenominator"] = timeline.Rate.Denominator,
            ["dropFrame"] = timeline.UsesDropFrame,
            ["timing"] = "projectFrames",
            ["transcriptionSource"] = transcript.Source,
            ["clips"] = clips
        };
        // The format arrays name the positions in each row, so rows can stay compact arrays.
        if (segments) result["segmentFormat"] = new[] { "firstWordIndex", "text", "start", "end" };
        else result["wordFormat"] = new[] { "index", "text", "start" };
        // [index, speaker] pairs (not a dictionary): readers hold a speaker until the next entry.
        if (speakers.Count > 0)
        {
            result["speakers"] = speakers;
            result["speakersNote"] =
                "[firstWordIndex, speaker] — each run holds until the next entry.";
        }
        // totalWords and the paging note appear only when the matches exceed one page.
        if (returned > TranscriptWordLimit)
        {
            result["totalWords"] = returned;
            if (resumeAt is { } next)
            {
                result["nextStartFrame"] = next;
                result["wordsNote"] = $"First {TranscriptWordLimit} of {returned} words. " +
                                      "Continue with startFrame = nextStartFrame.";
            }
        }
        // Clips the builder could not transcribe are listed so the caller knows the text is
        // incomplete.
        if (transcript.Skipped.Count > 0)
            result["skipped"] = transcript.Skipped.Select(s => new { s.ClipId, s.MediaRef, s.Reason }).ToList();

        return result;
    }

    // Reader run-folding: a run breaks on a speaker change, a pause over one second,
    // 48 words or a sentence ender, so no row is an unreadable monologue.
    private static List<object[]> SegmentRows(IReadOnlyList<TimelineWord> words, double fps)
    {
        // Each row is [first word index, words joined by spaces, first word's start, last word's
        // end].
        var rows = new List<object[]>();
        var run = new List<TimelineWord>();
        void Flush()
        {
            if (run.Count == 0) return;
            rows.Add(new object[]
            {
                run[0].Index,
                string.Join(" ", run.Select(w => w.Text)),
                run[0].StartFrame,
                run[^1].EndFrame
            });
            run.Clear();
        }
        foreach (var word in words)
        {
            if (run.Count > 0)
            {
                var last = run[^1];
                // The pause is measured from the last word's end to this word's start. At 25 fps a
                // 26-frame gap breaks the run and 25 does not. The 48-word check runs before
                // adding, so a run never exceeds 48 words.
                if (last.Speaker != word.Speaker || word.StartFrame - last.EndFrame > fps || run.Count >= 48)
                    Flush();
            }
            run.Add(word);
            var text = word.Text;
            // The ender is checked after adding, so the punctuated word closes its own row and the
            // next word starts a new one.
            if (text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?')) Flush();
        }
        // A trailing run without sentence punctuation is emitted here.
        Flush();
        return rows;
    }

    private static object RemoveWords(JsonObject args)
    {
        var session = GetSession();
        var timeline = session.ActiveTimeline;
        // A value that is not a JSON array becomes null through the cast and is treated as
        // missing.
        var indicesJson = args["words"] as JsonArray;
        var matchesJson = args["matches"] as JsonArray;
        // Empty arrays are rejected before the missing and both-given checks, so an empty list
        // never reaches selection.
        if (indicesJson is { Count: 0 } || matchesJson is { Count: 0 })
            throw new InvalidOperationException("remove_words: words or matches must not be empty.");
        if (indicesJson is null && matchesJson is null)
            throw new InvalidOperationException(
                "Missing 'words' or 'matches'. Pass word indices from get_transcript, e.g. [5, [12, 18]], " +
                "or exact words like [\"um\", \"uh\"].");
        if (indicesJson is not null && matchesJson is not null)
            throw new InvalidOperationException("remove_words: pass either words or matches, not both.");

        var aggressiveness = CutAggressiveness.balanced;
        // The one-argument Enum.TryParse is case-sensitive, so a differently cased name fails and
        // throws.
        if (args["cutAggressiveness"]?.GetValue<string>() is { } root
            && !Enum.TryParse(root, out aggressiveness))
            throw new InvalidOperationException(
                "cutAggressiveness must be one of: " + string.Join(", ", Enum.GetNames<CutAggressiveness>()) + ".");

        var transcript = TimelineTranscriptBuilder
            .BuildAsync(session, GetTranscriptionProvider(), args["language"]?.GetValue<string>())
            .GetAwaiter().GetResult();
        var words = transcript.Words;
        if (words.Count == 0) throw new InvalidOperationException("No transcribable speech on the timeline.");

        var selected = new HashSet<int>();
        var unmatchedIndices = new List<int>();
        // Indices refer to positions 0..Count-1 of the built transcript, so they are only valid
        // against the transcript a fresh get_transcript returned.
        int lastIndex = words.Count - 1;
        if (indicesJson is not null)
        {
            // Reversed pairs are normalized, so [18, 12] equals [12, 18]. With lastIndex 9, [-2,
            // 3] selects 0..3 and records -2; [8, 15] selects 8 and 9 and records 15; [12, 14]
            // selects nothing and records 12.
            foreach (var (i1, i2) in ParseWordSpans(indicesJson))
            {
                var min = Math.Min(i1, i2);
                var max = Math.Max(i1, i2);
                if (max < 0 || min > lastIndex)
                {
                    unmatchedIndices.Add(min);
                    continue;
                }
                if (min < 0) unmatchedIndices.Add(min);
                if (max > lastIndex) unmatchedIndices.Add(max);
                for (int i = Math.Max(0, min); i <= Math.Min(lastIndex, max); i++) selected.Add(i);
            }
            // The call fails only when nothing is selected; partly out-of-range spans still
            // proceed and are reported as indicesIgnored.
            if (selected.Count == 0)
                throw new InvalidOperationException(
                    $"None of the requested word indices are in range 0...{lastIndex}. Re-read get_transcript.");
        }
        else
        {
            var targets = ParseWordMatches(matchesJson!);
            // Each word's text is normalized before lookup, so every occurrence of a matching word
            // is selected, not just the first.
            foreach (var word in words)
                if (targets.Contains(NormalizedWordMatch(word.Text))) selected.Add(word.Index);
            if (selected.Count == 0)
                throw new InvalidOperationException(
                    "No transcript words matched: " + string.Join(", ", targets.OrderBy(m => m, StringComparer.Ordinal)) +
                    ". Re-read get_transcript or pass exact word indices.");
        }

        // The kept gap around cuts depends on the aggressiveness and the frame rate, so the same
        // setting gives the same duration at any rate.
        int keepGap = WordCutPlanner.KeepGapFrames(aggressiveness, timeline.Rate.FramesPerSecond);
        var removedTokens = new List<string>();
        var rangesByTrack = new Dictionary<int, List<FrameRange>>();
        var affectedClipIds = new List<string>();
        foreach (var group in transcript.Groups())
        {
            if (!group.Words.Any(w => selected.Contains(w.Index))) continue;
            // Zero-length words are selected but not counted, so removedWords counts only words
            // that occupied frames.
            removedTokens.AddRange(group.Words.Where(w => selected.Contains(w.Index) && w.EndFrame > w.StartFrame)
                .Select(w => w.Text));
            // The planner gets every word in the clip with a removal flag, so kept neighbours and
            // the clip bounds shape each range.
            var ranges = WordCutPlanner.CutRanges(
                group.Words.Select(w => new WordCutPlanner.Word(w.StartFrame, w.EndFrame, selected.Contains(w.Index)))
                    .ToList(),
                group.ClipStartFrame, group.ClipEndFrame, keepGap);
            // A group can yield no ranges; it is then neither counted as affected nor cut.
            if (ranges.Count == 0) continue;
            if (!rangesByTrack.TryGetValue(group.TrackIndex, out var trackRanges))
                rangesByTrack[group.TrackIndex] = trackRanges = new();
            trackRanges.AddRange(ranges);
            affectedClipIds.Add(group.ClipId);
        }
        if (rangesByTrack.Count == 0)
            throw new InvalidOperationException(
                "The selected words resolved to no removable frames. Re-read get_transcript.");

        var affectedTracks = rangesByTrack.Keys.ToHashSet();
        // Ranges from every track are merged into one list, so the same frames are cut on each
        // track that gets cut.
        var mergedRanges = RippleEngine.MergeRanges(rangesByTrack.SelectMany(kv => kv.Value).ToList());
        // Words on more than one track are allowed only when all affected clips share one link
        // family; otherwise the cut would desync them.
        if (affectedTracks.Count > 1 && !SpeechClipsAreLinkedTogether(timeline, affectedClipIds))
        {
            var tracks = string.Join(", ", affectedTracks.OrderBy(t => t));
            throw new InvalidOperationException(
                $"Selected words span multiple unlinked tracks ({tracks}). " +
                "Remove words one track at a time, or link the clips first.");
        }
        var tracksToCut = LinkedCutTracks(session, affectedTracks, mergedRanges);

        // The snapshot is taken before the edit so the mutation result can compare the before and
        // after states.
        var before = TakeTimelineSnapshot(timeline);
        var result = ApplyRippleCutsOnTracks(session, tracksToCut, mergedRanges);
        // A refused ripple throws, so no success data is returned for a partial or failed edit.
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Ripple delete refused.");

        var data = new Dictionary<string, object>
        {
            ["removedWords"] = removedTokens.Count,
            ["removedFrames"] = mergedRanges.Sum(r => r.Length),
            ["cutAggressiveness"] = aggressiveness.ToString(),
            ["transcriptionSource"] = transcript.Source
        };
        var removedText = string.Join(" ", removedTokens.Take(24));
        // At most 24 words are echoed; an ellipsis marks that more were removed.
        if (removedText.Length > 0) data["removedText"] = removedTokens.Count > 24 ? removedText + " …" : removedText;
        if (unmatchedIndices.Count > 0)
            data["indicesIgnored"] = unmatchedIndices.OrderBy(i => i).ToList();

        var notes = new List<string>
        {
            "Word indices shifted — re-read get_transcript before another remove_words."
        };
        return GetMutationResult(session, before, null, data, notes);
    }

    // True when every clip belongs to the link family of the first clip.
    private static bool SpeechClipsAreLinkedTogether(Timeline timeline, IReadOnlyList<string> clipIds)
    {
        // Zero or one clip is trivially one family, so no link lookup is needed.
        if (clipIds.Count <= 1) return true;
        var family = LinkGroup.Expand(timeline, [clipIds[0]]);
        // Membership is tested only against the first clip's expanded family.
        return clipIds.All(family.Contains);
    }

    // Does any requested removal range overlap this clip's project-frame span?
    private static bool ClipOverlapsRanges(Clip clip, IReadOnlyList<FrameRange> ranges) =>
        ranges.Any(r => clip.StartFrame < r.End && clip.EndFrame > r.Start);

    private static EditResult ApplyRippleCutsOnTracks(
        ProjectSession session,
        IReadOnlyList<int> trackIndices,
        IReadOnlyList<FrameRange> ranges)
    {
        // An empty range list succeeds without calling the edit command.
        if (ranges.Count == 0) return EditResult.Success();
        var distinct = trackIndices.Distinct().ToList();
        var passes = ranges.Select(r => (r.Start, r.End)).ToList();
        return EditCommands.RippleDeleteRanges(session, distinct, passes);
    }

    // Link groups carry the cut across tracks: every track holding a linked peer of a cut clip is cut too.
    private static List<int> LinkedCutTracks(
        ProjectSession session,
        IReadOnlyCollection<int> seedTracks,
        IReadOnlyList<FrameRange> ranges)
    {
        var timeline = session.ActiveTimeline;
        var tracks = seedTracks.Distinct().ToList();
        if (ranges.Count == 0) return tracks;

        // Two lookups are built over every track: clip id to track index, and each group from
        // GroupsOf to its member clips.
        var trackOf = new Dictionary<string, int>(StringComparer.Ordinal);
        var members = new Dictionary<string, List<Clip>>(StringComparer.Ordinal);
        for (int ti = 0; ti < timeline.Tracks.Count; ti++)
            foreach (var clip in timeline.Tracks[ti].Clips)
            {
                trackOf[clip.Id] = ti;
                foreach (var group in GroupsOf(clip))
                {
                    if (!members.TryGetValue(group, out var list)) members[group] = list = new();
                    list.Add(clip);
                }
            }

        // Peers are every other member of any group the clip belongs to.
        IEnumerable<Clip> LinkedPeers(Clip clip) =>
            GroupsOf(clip).SelectMany(g => members[g]).Where(c => c.Id != clip.Id);

        var firstStart = ranges.Min(r => r.Start);

        // The family is every clip linked, directly or through other links, to a clip the cut touches on the seed tracks.
        var family = new HashSet<string>(StringComparer.Ordinal);
        // The search starts from seed-track clips the cut touches. A failed Add skips clips
        // already in the family, which ends the search on cyclic links.
        var pending = new Queue<Clip>(tracks.SelectMany(t => timeline.Tracks[t].Clips).Where(c => ClipOverlapsRanges(c, ranges)));
        while (pending.TryDequeue(out var clip))
        {
            if (!family.Add(clip.Id)) continue;
            foreach (var other in LinkedPeers(clip)) pending.Enqueue(other);
        }
        var seen = tracks.ToHashSet();
        // tracks grows inside this loop and the bound is re-read each pass, so newly added tracks
        // are scanned too and links are followed transitively. Clips ending before the earliest
        // cut start are skipped.
        for (int n = 0; n < tracks.Count; n++)
            foreach (var clip in timeline.Tracks[tracks[n]].Clips.Where(c => c.EndFrame >= firstStart))
                foreach (var other in LinkedPeers(clip))
                {
                    // seen keeps each track in the list at most once.
                    if (!seen.Add(trackOf[other.Id])) continue;
                    tracks.Add(trackOf[other.Id]);
                }

        // A clip inside the cut on a carried track that is not part of the linked family would be cut
        // without its partners — stop before applying anything.
        var seeds = seedTracks.ToHashSet();
        // Only carried video or audio tracks are checked, in ascending order, so the error names
        // the lowest such track and its earliest offending clip.
        foreach (int idx in tracks.Where(t => !seeds.Contains(t) && timeline.Tracks[t].Type is ClipType.video or ClipType.audio).OrderBy(t => t))
        {
            var stray = timeline.Tracks[idx].Clips
                .Where(c => !family.Contains(c.Id) && ClipOverlapsRanges(c, ranges))
                .OrderBy(c => c.StartFrame)
                .FirstOrDefault();
            if (stray is null) continue;
            var label = TrackLabels.LabelFor(timeline.Tracks.Select(t => t.Type).ToList(), idx);
            // The media name is added when the manifest has one, to make the clip easier to find.
            var name = session.Manifest.Entries.FirstOrDefault(e => e.Id == stray.MediaRef)?.Name;
            var strayId = ShortIdForMessage(stray.Id) + (string.IsNullOrWhiteSpace(name) ? "" : $" (\"{name}\")");
            throw new InvalidOperationException(
                $"Nothing was cut: track {idx} ({label}) holds clip {strayId} inside the cut, and it is not linked to the clips being cut. " +
                "That track must be cut with them to keep their linked clips in sync. " +
                "Move the clip to another track or out of the cut, then cut again.");
        }

        return tracks;
    }

    // Keep = merged ranges minus merged removals.
    private static List<FrameRange> SubtractRanges(
        IReadOnlyList<FrameRange> ranges,
        IReadOnlyList<FrameRange> remove)
    {
        // Both inputs are merged first, so overlapping removals or keeps are handled once.
        var toRemove = RippleEngine.MergeRanges(remove);
        var keep = new List<FrameRange>();
        foreach (var range in RippleEngine.MergeRanges(ranges))
        {
            // The cursor walks the holes in the order MergeRanges returns them. Range [0, 100)
            // with holes [10, 20) and [50, 60) keeps [0, 10), [20, 50) and [60, 100). A hole
            // starting before the range only advances the cursor.
            int cursor = range.Start;
            foreach (var hole in toRemove.Where(h => h.End > range.Start && h.Start < range.End))
            {
                if (hole.Start > cursor) keep.Add(new FrameRange(cursor, hole.Start));
                cursor = Math.Max(cursor, hole.End);
            }
            // The tail after the last hole is kept only if the holes did not reach the range end.
            if (cursor < range.End) keep.Add(new FrameRange(cursor, range.End));
        }
        return keep;
    }
}
