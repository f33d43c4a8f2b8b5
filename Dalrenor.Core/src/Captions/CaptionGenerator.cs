using System.Runtime.CompilerServices;
using System.Text.Json;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Core.Ui;

namespace Dalrenor.Core.Captions;

/// <summary>
/// Turns a transcription into caption text clips. Each caption phrase becomes one text clip, and all
/// of them go on a new video track inserted at the TOP of the active timeline. The caption clips are
/// ordinary text clips.
///
/// A clip covers SOURCE frames [TrimStart, TrimStart + Duration·Speed), and its source media is never
/// changed. Word timestamps are in source time. They are clamped to the visible part of the clip and
/// projected through the clip's Speed onto a timeline start and end.
/// </summary>
public static class CaptionGenerator
{
    /// <summary>Floor on a phrase's source-time duration (0 = take its source times verbatim).</summary>
    private const double NoPhraseDurationFloorSeconds = 0;
    private const double MaxTextWidthRatio = 0.9; // share of the canvas width one caption line may take

    /// <summary>
    /// Transcribes the targeted clips (each source media file only once) and inserts the resulting
    /// caption clips. <paramref name="request"/>.TrackIndex targets one track. When it is null, only the
    /// track that contributes the most spoken words is captioned.
    /// </summary>
    public static async Task<CaptionGenerationResult> GenerateAsync(
        ProjectSession session, ITranscriptionProvider provider, CaptionRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);
        var result = new CaptionGenerationResult { TranscriptionSource = provider.Provider.ToString() };
        Timeline timeline = session.ActiveTimeline;
        FrameRate rate = timeline.Rate;
        double fps = rate.FramesPerSecond;
        var targets = ResolveTargets(session, result.Skipped);
        if (request.TrackIndex is { } wanted)
        {
            // Filtering happens after ResolveTargets, so skip reasons are still recorded for clips
            // on tracks that were not requested.
            targets.RemoveAll(t => t.TrackIndex != wanted);
        }

        if (targets.Count == 0)
        {
            return result;
        }

        // Transcribe each source media once. A cached transcript skips transcription entirely; a fresh
        // one is cached for next time.
        var transcripts = new Dictionary<string, TranscriptionResult>(ExternalMediaGrants.PathComparer);
        // Paths are resolved with Path.GetFullPath and compared as the file system compares them, so
        // two clips that point at the same file share one transcription.
        foreach (string path in targets.Select(t => t.Path).Distinct(ExternalMediaGrants.PathComparer))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A cache hit that comes back null is treated as a miss and transcribed again.
                if (TranscriptDiskCache.TryLoad(path, out TranscriptionResult cached) && cached is not null)
                {
                    transcripts[path] = cached;
                    continue;
                }

                TranscriptionResult fresh = await provider
                    .TranscribeAsync(path, request.Language, cancellationToken).ConfigureAwait(false);
                transcripts[path] = fresh;
                try
                {
                    TranscriptDiskCache.Store(path, fresh);
                }
                catch
                {
                    // Caching is an optimization — a write failure must never fail the job.
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // One bad source must not fail the whole job; the clips sharing it are skipped.
                foreach (CaptionTarget t in targets.Where(t => ExternalMediaGrants.PathComparer.Equals(t.Path, path)))
                {
                    // A cancellation is rethrown above, so only real failures reach this point and
                    // each clip that uses the path gets its own skip entry.
                    result.Skipped.Add(new TranscriptSkip(t.Clip.Id, t.Clip.MediaRef, "transcription failed: " + ex.Message));
                }
            }
        }

        // Drops every target whose source failed to transcribe. Its skip reasons are already
        // recorded in the catch above.
        targets.RemoveAll(t => !transcripts.ContainsKey(t.Path));
        if (targets.Count == 0)
        {
            return result;
        }

        if (request.TrackIndex is null)
        {
            // All-tracks mode: keep only the source track contributing the most spoken words and drop
            // the clips of every other track.
            Dictionary<int, int> wordsPerTrack = new();
            foreach (CaptionTarget t in targets)
            {
                // Words are counted per clip, so a track whose clips reuse the same source counts
                // each overlapping clip separately.
                int words = SpokenWordCount(t.Clip, transcripts[t.Path], fps);
                wordsPerTrack[t.TrackIndex] = wordsPerTrack.GetValueOrDefault(t.TrackIndex) + words;
            }

            List<KeyValuePair<int, int>> contributing = wordsPerTrack.Where(kv => kv.Value > 0).ToList();
            if (contributing.Count == 0)
            {
                // Returns before RecordBeforeEdit, so a run that makes no captions leaves no undo
                // step and does not mark the project dirty.
                return result; // nothing in the transcript overlaps any clip — no caption track to create
            }

            // On a tie, MaxBy keeps the first track it meets with that count.
            int dominantTrack = contributing.MaxBy(kv => kv.Value).Key;
            targets.RemoveAll(t => t.TrackIndex != dominantTrack);
        }

        int canvasW = Math.Max(1, timeline.Width);
        int canvasH = Math.Max(1, timeline.Height);
        // A line fits when its estimated width is at most 90% of the canvas width. Example: on a
        // 1920-wide canvas the limit is 1728.
        bool FitsCaptionWidth(string line) => EstimateLineWidth(line, request.Style, canvasH) <= canvasW * MaxTextWidthRatio;
        string groupId = Timeline.NewId();
        JsonElement styleElement = JsonSerializer.SerializeToElement(request.Style, JsonOptions.ForProject);
        // An animation whose preset is "none" is stored as no animation at all, not as a
        // serialized preset.
        JsonElement? animationElement = request.Animation is { Preset: not "none" } animation
            ? JsonSerializer.SerializeToElement(animation, JsonOptions.ForProject)
            : null;
        var created = new List<Clip>();
        // Only clips that produced at least one caption advance aggregateEnd, so the last
        // captioned clip decides it, not a silent clip that comes later.
        int? aggregateEnd = null; // latest end of any source clip that produced captions
        foreach (CaptionTarget ct in targets.OrderBy(t => t.Clip.StartFrame))
        {
            int before = created.Count;
            foreach (CaptionPhraseBuilder.Phrase phrase in PhrasesForClip(ct.Clip, transcripts[ct.Path], fps, request.MaxWords, FitsCaptionWidth, request.MaxCharacters))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (TranscriptionSpecials.IsSpecialToken(phrase.Text))
                {
                    continue; // a special token is never burned in
                }

                string casedText = ApplyCase(request.TextCase, phrase.Text);
                Clip? clip = BuildCaptionClip(ct.Clip, phrase, casedText, fps, styleElement, animationElement, groupId, request, canvasW, canvasH);
                if (clip is not null)
                {
                    created.Add(clip);
                }
            }

            if (created.Count > before)
            {
                // A phrase skipped as a special token or dropped by BuildCaptionClip adds nothing
                // to created, so such a clip does not move aggregateEnd.
                aggregateEnd = Math.Max(aggregateEnd ?? ct.Clip.EndFrame, ct.Clip.EndFrame);
            }
        }

        if (created.Count == 0)
        {
            return result;
        }

        // Apply can remove clips, so the count is checked again before any edit is made.
        CaptionSpecBuilder.Apply(created, fps, request.MaximumGapSeconds, aggregateEnd);
        if (created.Count == 0)
        {
            return result;
        }

        // The undo snapshot is taken before the new track is inserted, so one undo removes the
        // whole caption track.
        session.RecordBeforeEdit();
        var track = new Track { Type = ClipType.video };
        track.Clips.AddRange(created.OrderBy(c => c.StartFrame));
        // Index 0 is the top of the timeline. Every existing track index shifts down by one after
        // this line.
        timeline.Tracks.Insert(0, track);
        session.MarkDirty();
        result.CreatedClipIds.AddRange(created.Select(c => c.Id));
        return result;
    }

    /// <summary>
    /// Every track of the active timeline that holds at least one clip captioning could use, top to
    /// bottom: audio or video media clips that are not text, not an audio clip linked to a video
    /// partner, and whose media is not known to lack an audio stream.
    /// </summary>
    public static IReadOnlyList<CaptionSourceTrack> ListSourceTracks(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        Timeline timeline = session.ActiveTimeline;
        // If two manifest entries share an Id, the first one wins. ResolveTargets does the same,
        // so this list agrees with what gets captioned.
        Dictionary<string, MediaManifestEntry> entries = session.Manifest.Entries
            .GroupBy(e => e.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var linkedGroupIds = timeline.Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.MediaType == ClipType.video && !string.IsNullOrEmpty(c.LinkGroupId))
            .Select(c => c.LinkGroupId!)
            .ToHashSet(StringComparer.Ordinal);
        List<ClipType> trackTypes = timeline.Tracks.Select(t => t.Type).ToList();
        var result = new List<CaptionSourceTrack>();
        for (int i = 0; i < timeline.Tracks.Count; i++)
        {
            Track track = timeline.Tracks[i];
            int eligibleClipCount = 0;
            foreach (Clip clip in track.Clips)
            {
                if (clip.MediaType is not (ClipType.audio or ClipType.video) || string.IsNullOrEmpty(clip.MediaRef) || !string.IsNullOrEmpty(clip.TextContent))
                {
                    continue;
                }

                // An audio clip is skipped here only when a video clip shares its link group,
                // since the set is built from video clips alone; this check must match the one in ResolveTargets.
                if (clip.MediaType == ClipType.audio && !string.IsNullOrEmpty(clip.LinkGroupId) && linkedGroupIds.Contains(clip.LinkGroupId))
                {
                    continue; // linked audio carries the same speech as its video partner
                }

                // A missing manifest entry or an unknown HasAudio still counts as eligible; only
                // an explicit false excludes the clip.
                if (entries.TryGetValue(clip.MediaRef, out MediaManifestEntry? entry) && entry.HasAudio is false)
                {
                    continue;
                }

                eligibleClipCount++;
            }

            if (eligibleClipCount > 0)
            {
                result.Add(new CaptionSourceTrack(track.Id, i, TrackLabels.LabelFor(trackTypes, i), track.Type, eligibleClipCount));
            }
        }

        return result;
    }

    private sealed record CaptionTarget(Clip Clip, int TrackIndex, string Path);

    /// <summary>Media clips that can be transcribed; every clip that cannot gets a skip reason.</summary>
    private static List<CaptionTarget> ResolveTargets(ProjectSession session, List<TranscriptSkip> skipped)
    {
        MediaResolver resolver = session.Resolver.ForTransfer();
        Timeline timeline = session.ActiveTimeline;
        Dictionary<string, MediaManifestEntry> entries = session.Manifest.Entries
            .GroupBy(e => e.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // An audio clip LINKED to a video clip transcribes the SAME speech the picture clip already
        // does: transcribing it too would produce a second caption stream from the same words.
        var linkedGroupIds = timeline.Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.MediaType == ClipType.video && !string.IsNullOrEmpty(c.LinkGroupId))
            .Select(c => c.LinkGroupId!)
            .ToHashSet(StringComparer.Ordinal);
        var results = new List<CaptionTarget>();
        for (int i = 0; i < timeline.Tracks.Count; i++)
        {
            foreach (Clip clip in timeline.Tracks[i].Clips)
            {
                if (clip.MediaType is not (ClipType.audio or ClipType.video))
                {
                    continue; // only media clips carry a source transcript
                }

                if (clip.MediaType == ClipType.audio
                    && !string.IsNullOrEmpty(clip.LinkGroupId)
                    && linkedGroupIds.Contains(clip.LinkGroupId))
                {
                    continue;
                }

                if (!entries.TryGetValue(clip.MediaRef, out MediaManifestEntry? entry))
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef, "media entry not found"));
                    continue;
                }

                if (entry.HasAudio is false)
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef, "media has no audio stream"));
                    continue;
                }

                if (resolver.IsBlocked(entry))
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef, "media is outside the project and not allowed"));
                    continue;
                }

                // The blocked check runs first, so only media that is allowed reaches path
                // resolution.
                string? path = resolver.ResolvePath(entry);
                // A null ResolvePath for an ExternalSource is reported with its own reason rather than
                // as plain "media is offline".
                if (path is null && entry.Source is MediaSource.ExternalSource)
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef, "media is outside the project and now leads somewhere other than where it did when it was allowed"));
                    continue;
                }

                if (path is null || !File.Exists(path))
                {
                    skipped.Add(new TranscriptSkip(clip.Id, clip.MediaRef, "media is offline"));
                    continue;
                }

                // The full path is the key used for transcription, for deduplication and for the
                // disk cache.
                results.Add(new CaptionTarget(clip, i, Path.GetFullPath(path)));
            }
        }

        return results;
    }

    /// <summary>The source span a clip covers, in source frames: [TrimStart, TrimStart + Duration·Speed).</summary>
    private static (double StartSeconds, double EndSeconds) SourceSpan(Clip clip)
    {
        double sourceStartFrame = clip.TrimStartFrame;
        // Speed is floored at 0.0001 so a zero or negative speed still gives a span of positive
        // length. Example: TrimStart 100, Duration 50, Speed 2 gives source frames [100, 200).
        double sourceEndFrame = sourceStartFrame + clip.DurationFrames * Math.Max(clip.Speed, 0.0001);
        return (sourceStartFrame, sourceEndFrame);
    }

    /// <summary>
    /// How many timed transcript words have their midpoint inside a clip's source span. Special tokens
    /// are not counted, so music or ambience that transcribes to nothing scores zero.
    /// </summary>
    internal static int SpokenWordCount(Clip clip, TranscriptionResult transcription, double fps)
    {
        (double sourceStartFrame, double sourceEndFrame) = SourceSpan(clip);
        int count = 0;
        foreach (TranscriptionWord word in transcription.Words)
        {
            if (word.Start is not { } start || word.End is not { } end || TranscriptionSpecials.IsSpecialToken(word.Text))
            {
                continue;
            }

            // Word times are in seconds and the span is in frames, so the midpoint is converted
            // with fps before the comparison. The end of the span is exclusive.
            double midpointFrame = (start + end) / 2 * fps;
            if (midpointFrame >= sourceStartFrame && midpointFrame < sourceEndFrame)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Caption phrases for the visible part of a clip. <paramref name="transcription"/>'s timestamps are
    /// source-media time. Word timings are used when there are any, otherwise segment timings.
    /// </summary>
    internal static List<CaptionPhraseBuilder.Phrase> PhrasesForClip(Clip clip, TranscriptionResult transcription, double fps, int? maxWords, Func<string, bool> fits, int? maxCharacters = null)
    {
        (double sourceStartFrame, double sourceEndFrame) = SourceSpan(clip);
        double visibleStart = sourceStartFrame / fps;
        double visibleEnd = sourceEndFrame / fps;
        if (visibleEnd <= visibleStart)
        {
            return new List<CaptionPhraseBuilder.Phrase>();
        }

        // One timed word is enough to use the word-timing path; segment timings are used only when
        // no word has both a start and an end.
        if (transcription.Words.Any(w => w.Start is not null && w.End is not null))
        {
            return PhrasesWithWordTimings(visibleStart, visibleEnd, transcription, maxWords, fits, maxCharacters);
        }

        var phrases = new List<CaptionPhraseBuilder.Phrase>();
        foreach (TranscriptionSegment segment in transcription.Segments)
        {
            // Segment times are clamped to the visible range, so the phrases built from this
            // segment never run outside the clip's trimmed source.
            double start = Math.Max(segment.Start, visibleStart);
            double end = Math.Min(segment.End, visibleEnd);
            if (end <= start)
            {
                continue;
            }

            // Special tokens are stripped so they never become caption text.
            string text = TranscriptionSpecials.StripSpecialTokens(segment.Text);
            if (text.Length == 0)
            {
                continue;
            }

            var clamped = new TranscriptionSegment { Text = text, Start = start, End = end, Speaker = segment.Speaker };
            phrases.AddRange(CaptionPhraseBuilder.Phrases(clamped, Array.Empty<TranscriptionWord>(), fits, maxWords, NoPhraseDurationFloorSeconds, maxCharacters));
        }

        return phrases;
    }

    /// <summary>
    /// Builds phrases from word timings: each word belongs to the segment holding its midpoint, and
    /// only words whose midpoint lies in the visible range are kept.
    /// </summary>
    private static List<CaptionPhraseBuilder.Phrase> PhrasesWithWordTimings(double visibleStart, double visibleEnd, TranscriptionResult transcription, int? maxWords, Func<string, bool> fits, int? maxCharacters)
    {
        // With no segments, one segment spanning every timed word stands in for them, so the word
        // path still has a range to assign words to.
        List<TranscriptionSegment> segments = transcription.Segments.Count > 0
            ? transcription.Segments
            : new List<TranscriptionSegment> { FallbackSegment(transcription) };
        var phrases = new List<CaptionPhraseBuilder.Phrase>();
        int cursor = 0;
        List<TranscriptionWord> words = transcription.Words;
        foreach (TranscriptionSegment segment in segments)
        {
            // Moves past untimed words and words whose midpoint falls before this segment. The
            // cursor only moves forward, so the words and the segments are both expected in time
            // order; a word the cursor has passed is never given to a later segment.
            while (cursor < words.Count && (words[cursor].Start is not { } start || words[cursor].End is not { } end || (start + end) / 2 < segment.Start))
            {
                cursor++;
            }

            int index = cursor;
            var assigned = new List<TranscriptionWord>();
            while (index < words.Count)
            {
                TranscriptionWord word = words[index];
                if (word.Start is not { } start || word.End is not { } end)
                {
                    index++;
                    continue;
                }

                if (TranscriptionSpecials.IsSpecialToken(word.Text))
                {
                    // Special tokens are skipped and never captioned.
                    index++;
                    continue;
                }

                double midpoint = (start + end) / 2;
                // The first timed word whose midpoint reaches the segment end closes this segment.
                // The cursor is left unchanged, and the next segment's skip loop starts from that
                // word.
                if (midpoint >= segment.End)
                {
                    break;
                }

                // A word is kept only if its midpoint falls inside both the segment and the
                // visible source range, so a word cut by the trim appears in full or not at all.
                if (midpoint >= segment.Start && midpoint >= visibleStart && midpoint < visibleEnd)
                {
                    assigned.Add(word);
                }

                index++;
            }

            if (assigned.Count > 0)
            {
                phrases.AddRange(CaptionPhraseBuilder.PhrasesFromTimedWords(assigned, fits, maxWords, NoPhraseDurationFloorSeconds, maxCharacters));
            }
        }

        return phrases;
    }

    private static TranscriptionSegment FallbackSegment(TranscriptionResult transcription)
    {
        List<(double Start, double End)> timedWords = transcription.Words
            .Where(w => w.Start is not null && w.End is not null)
            .Select(w => (w.Start!.Value, w.End!.Value))
            .ToList();
        double start = timedWords.Count > 0 ? timedWords.Min(w => w.Start) : 0;
        // When no word is timed, the fallback segment is empty (start = end = 0).
        double end = timedWords.Count > 0 ? timedWords.Max(w => w.End) : start;
        return new TranscriptionSegment { Text = transcription.Text, Start = start, End = end };
    }

    private static Clip? BuildCaptionClip(Clip sourceClip, CaptionPhraseBuilder.Phrase phrase, string casedText, double fps, JsonElement styleElement, JsonElement? animationElement, string groupId, CaptionRequest request, int canvasW, int canvasH)
    {
        double speed = Math.Max(sourceClip.Speed, 0.0001);
        double visibleStartSource = sourceClip.TrimStartFrame;
        // SOURCE seconds → this clip's TIMELINE frame, clamped into the clip's own timeline range.
        int ClampedTimelineFrame(double sourceSeconds)
        {
            double sourceFrame = sourceSeconds * fps;
            double timelineFrame = sourceClip.StartFrame + (sourceFrame - visibleStartSource) / speed;
            // Rounds away from zero and clamps to [StartFrame, EndFrame], so a phrase that starts
            // before the trim or runs past the clip end is cut to the clip's own timeline range.
            // Example at Speed 2: source frame TrimStart + 50 maps to StartFrame + 25.
            return Math.Clamp((int)Math.Round(timelineFrame, MidpointRounding.AwayFromZero), sourceClip.StartFrame, sourceClip.EndFrame);
        }

        double sourceEndFrame = visibleStartSource + sourceClip.DurationFrames * speed;
        double phraseStartFrame = phrase.Start * fps;
        // The test uses the source span [TrimStart, TrimStart + Duration·Speed) in frames; a
        // phrase that only touches an edge of it is dropped rather than pinned to a one-frame clip
        // at the clip boundary.
        if (phrase.End * fps <= visibleStartSource || phraseStartFrame >= sourceEndFrame)
        {
            return null;
        }

        int start = ClampedTimelineFrame(phrase.Start);
        int end = ClampedTimelineFrame(phrase.End);
        // Clamping can make start equal end, so duration is floored at one frame to keep every
        // caption clip a valid, non-empty clip.
        int duration = Math.Max(1, end - start);
        var wordTimings = new List<WordTiming>();
        foreach (CaptionPhraseBuilder.WordSpan span in phrase.Words)
        {
            double wordStartFrame = span.Start * fps;
            if (span.End * fps <= visibleStartSource || wordStartFrame >= sourceEndFrame)
            {
                continue;
            }

            int ws = ClampedTimelineFrame(span.Start);
            int we = ClampedTimelineFrame(span.End);
            // Word timings are stored relative to the caption clip's start and kept inside [0,
            // duration]; e is never below s, so a word that falls fully outside the phrase yields
            // no timing.
            int s = Math.Min(Math.Max(0, ws - start), duration);
            int e = Math.Min(Math.Max(s, we - start), duration);
            if (e > s)
            {
                wordTimings.Add(new WordTiming { Text = span.Text, StartFrame = s, EndFrame = e });
            }
        }

        Transform transform = TextClipCommands.FitTransform(casedText, request.Style, canvasW, canvasH, request.CenterX, request.CenterY);
        return new Clip
        {
            MediaRef = "",
            MediaType = ClipType.text,
            SourceClipType = ClipType.text,
            StartFrame = start,
            DurationFrames = duration,
            TextContent = casedText,
            TextStyle = styleElement,
            TextAnimation = animationElement,
            CaptionGroupId = groupId,
            WordTimings = wordTimings.Count > 0 ? wordTimings : null,
            Transform = transform,
        };
    }

    /// <summary>Display-only case transform — the transcript wording itself is never rewritten.</summary>
    internal static string ApplyCase(CaptionCase textCase, string s)
    {
        return textCase switch
        {
            CaptionCase.upper => s.ToUpperInvariant(),
            CaptionCase.lower => s.ToLowerInvariant(),
            _ => s,
        };
    }

    /// <summary>
    /// Rough width of one caption line: an average glyph advance per character, scaled by font size,
    /// font scale and the canvas height relative to 1080.
    /// </summary>
    private static double EstimateLineWidth(string line, TextStyle style, int canvasH)
    {
        // A 1080-high canvas gives scale 1; a 2160-high canvas doubles the estimated glyph width.
        double experimentalAutoScale = canvasH > 0 ? canvasH / 1080d : 1;
        // A font scale of zero or less counts as 1, and each glyph is at least one unit wide. Bold
        // glyphs are taken as wider (0.56 of the font size against 0.52).
        double glyphQuad = Math.Max(1, style.FontSize * (style.FontScale <= 0 ? 1 : style.FontScale) * experimentalAutoScale)
            * (style.IsBold ? 0.56 : 0.52);
        return line.Length * glyphQuad;
    }
}
