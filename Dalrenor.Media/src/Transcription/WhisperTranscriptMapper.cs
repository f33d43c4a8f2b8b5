/*
 * Converts speech-recognition segments into timed words and segments inside a
 * `TranscriptionResult`. `AppendWindow` walks the segments in order and keeps a rising floor so
 * that no segment starts before the previous kept one ended. For each segment it times words from
 * the merged tokens, or it spreads the cleaned text evenly when no token survives. It keeps only
 * words whose midpoint lies in `[keepStart, keepEnd)`, clamps them to that window and shifts them
 * by `offset`. `pauseIndex` is shared across all segments and only moves forward, so `pauses` must
 * be sorted by time and segments must arrive in time order.
 */
using Dalrenor.Core.Transcription;
using Dalrenor.Media.Audio;

namespace Dalrenor.Media.Transcription;

public static class WhisperTranscriptMapper
{
    public static TranscriptionResult FromSegments(IEnumerable<WhisperMappedSegment> segments, string? language)
    {
        var result = new TranscriptionResult { Language = language };
        // A `keepStart` of zero and an infinite `keepEnd` clip nothing, except words whose
        // midpoint lies below zero.
        AppendWindow(
            result,
            segments,
            Array.Empty<SilenceRange>(),
            offset: 0,
            keepStart: 0,
            keepEnd: double.PositiveInfinity);
        // The full text is joined from the emitted words, so it matches exactly what ended up in
        // `Words`.
        result.Text = string.Join(" ", result.Words.Select(w => w.Text));
        return result;
    }

    /// <summary>
    /// Appends to `result` instead of replacing it, so one result can gather several windows.
    /// `keepStart` and `keepEnd` are in the segments' own time, and `offset` moves kept times onto
    /// the output timeline.
    /// </summary>
    internal static void AppendWindow(
        TranscriptionResult result,
        IEnumerable<WhisperMappedSegment> segments,
        IReadOnlyList<SilenceRange> pauses,
        double offset,
        double keepStart,
        double keepEnd)
    {
        ArgumentNullException.ThrowIfNull(segments);

        // `textFloor` is the end of the last kept segment; for example, after a segment ending at
        // 4.2, a raw segment of 4.0–6.0 becomes 4.2–6.0.
        var textFloor = 0.0;
        var pauseIndex = 0;
        foreach (var raw in segments)
        {
            if (!double.IsFinite(raw.Start) || !double.IsFinite(raw.End))
            {
                continue;
            }

            var start = Math.Max(textFloor, raw.Start);
            var end = raw.End;
            // This drops a segment that is empty after the floor, or that lies wholly before or
            // after the window; the floor is raised only after a segment passes this test.
            if (end <= start || end <= keepStart || start >= keepEnd)
            {
                continue;
            }
            textFloor = end;
            var cleanText = TranscriptionSpecials.StripSpecialTokens(raw.Text);

            var words = WordsFromTokens(raw.Tokens, start, end, pauses, ref pauseIndex);
            if (words.Count == 0)
            {
                words = InterpolateWords(cleanText, start, end);
            }

            var emittedStart = result.Words.Count;
            foreach (var word in words)
            {
                // Clipping uses the word's midpoint; with `keepEnd` 10, a word at 9.8–10.4
                // (midpoint 10.1) is dropped, while with `keepEnd` 10.2 it is kept and its end is
                // clamped to 10.2.
                var mid = (word.Start!.Value + word.End!.Value) / 2;
                if (mid < keepStart || mid >= keepEnd)
                {
                    continue;
                }
                word.Start = offset + Math.Max(keepStart, word.Start.Value);
                word.End = offset + Math.Min(keepEnd, word.End.Value);
                result.Words.Add(word);
            }
            var emitted = result.Words.Count - emittedStart;
            // A segment that emitted no words gets no `TranscriptionSegment`, so every stored
            // segment has at least one word.
            if (emitted == 0)
            {
                continue;
            }
            result.Segments.Add(new TranscriptionSegment
            {
                // Prefer the segment's cleaned text, but only when this segment was
                // emitted whole; a window-clipped segment must not claim words it
                // may have lost at either edge.
                Text = emitted == words.Count && cleanText.Length > 0
                    ? cleanText
                    : string.Join(" ", result.Words.Skip(emittedStart).Select(w => w.Text)),
                Start = offset + Math.Max(keepStart, start),
                End = offset + Math.Min(keepEnd, end)
            });
        }
    }

    /// <summary>
    /// Example: 250 centiseconds gives 2.5 seconds.
    /// </summary>
    public static double CentisecondsToSeconds(long centiseconds) => centiseconds / 100.0;

    public static bool IsSpecialToken(string? text) => TranscriptionSpecials.IsSpecialToken(text);

    /// <summary>
    /// Merges pieces into words, then gives each word a start taken from its DTW time or token
    /// start, clamped into the segment. It evenly spaces starts that fail to move forward, ends
    /// each word at the next start or at its own earlier token end, and moves DTW-timed words off
    /// the nearest pause.
    /// </summary>
    private static List<TranscriptionWord> WordsFromTokens(
        IReadOnlyList<WhisperMappedToken> tokens,
        double segmentStart,
        double segmentEnd,
        IReadOnlyList<SilenceRange> pauses,
        ref int pauseIndex)
    {
        // Whisper ships tiktoken pieces, so punctuation is often its own token and
        // contractions arrive as "can" + "'t". Rejoin those, or captions show them
        // as separate words and a per-word entrance animation fires twice.
        var merged = new List<WhisperMappedToken>();
        foreach (var piece in tokens)
        {
            if (IsSpecialToken(piece.Text))
            {
                continue;
            }
            // The start-of-word test below looks at the untrimmed `piece.Text`, so the leading
            // space or marker still decides the boundary after trimming.
            var text = piece.Text.Trim().TrimStart('Ġ');
            if (text.Length == 0)
            {
                continue;
            }

            // Only a finite, non-negative DTW time on a piece with letters or
            // digits is trusted.
            var dtwTime = piece.DtwTime is double d && double.IsFinite(d) && d >= 0
                && text.Any(char.IsLetterOrDigit)
                    ? piece.DtwTime
                    : null;

            // The first piece opens a word. So does any piece starting with a
            // space, whether plain whitespace or the GPT-2 'Ġ' marker.
            if (merged.Count == 0 || char.IsWhiteSpace(piece.Text[0]) || piece.Text[0] == '\u0120')
            {
                merged.Add(new WhisperMappedToken(text, piece.Start, piece.End) { DtwTime = dtwTime });
            }
            else
            {
                var previous = merged[^1];
                previous.Text += text;
                // The merged word's end moves to the later end, or to the new piece's end when the
                // old end is not finite; the first DTW time found is kept.
                previous.End = piece.End > previous.End || !double.IsFinite(previous.End) ? piece.End : previous.End;
                previous.DtwTime = previous.DtwTime ?? dtwTime;
                merged[^1] = previous;
            }
        }

        var words = new List<TranscriptionWord>(merged.Count);
        if (merged.Count == 0)
        {
            return words;
        }

        // The gap keeps every start strictly before `segmentEnd`, so the last word has length; for
        // example, 0.03 s shared by 5 words gives 0.006, and long segments give 0.01.
        var gap = Math.Min(0.01, (segmentEnd - segmentStart) / merged.Count);
        var starts = new double[merged.Count + 1];
        starts[^1] = segmentEnd;
        for (var i = 0; i < merged.Count; i++)
        {
            var candidate = merged[i].DtwTime ?? merged[i].Start;
            // A later piece with no DTW time and a start and end of 0 is treated as untimed and
            // starts where the previous piece ended.
            if (!double.IsFinite(candidate) || (i > 0 && merged[i].DtwTime is null && candidate == 0 && merged[i].End == 0))
            {
                candidate = i == 0 ? segmentStart : merged[i - 1].End;
            }
            starts[i] = Math.Clamp(
                double.IsFinite(candidate) ? candidate : segmentStart,
                segmentStart,
                segmentEnd - gap);
        }

        // Evenly space runs whose starts do not move forward.
        for (var runStart = 0; runStart < merged.Count;)
        {
            var runEnd = runStart + 1;
            while (runEnd < merged.Count && starts[runEnd] <= starts[runStart])
            {
                runEnd++;
            }
            var step = (starts[runEnd] - starts[runStart]) / (runEnd - runStart);
            for (var i = runStart + 1; i < runEnd; i++)
            {
                starts[i] = starts[runStart] + ((i - runStart) * step);
            }
            runStart = runEnd;
        }

        for (var i = 0; i < merged.Count; i++)
        {
            var piece = merged[i];
            var wordStart = starts[i];
            var wordEnd = starts[i + 1];
            var timedEnd = wordEnd;
            // A word without DTW time may end at its own token end when that comes before the next
            // start, which leaves a gap.
            if (piece.DtwTime is null && double.IsFinite(piece.End) && piece.End > wordStart)
            {
                timedEnd = Math.Min(wordEnd, piece.End);
            }

            if (piece.DtwTime is not null)
            {
                // This skips pauses that ended by this word's start; since starts never decrease,
                // `pauseIndex` never has to move back.
                while (pauseIndex < pauses.Count && pauses[pauseIndex].End <= wordStart)
                {
                    pauseIndex++;
                }
                if (pauseIndex < pauses.Count)
                {
                    var pause = pauses[pauseIndex];
                    // Example: word 3.0–3.8 with pause 3.5–4.0 becomes 3.0–3.5; word 3.6–4.4 with
                    // the same pause becomes 4.0–4.4. A word lying wholly inside a pause is left
                    // as it is.
                    if (wordStart < pause.Start)
                    {
                        timedEnd = Math.Min(timedEnd, pause.Start);
                    }
                    else if (timedEnd > pause.End)
                    {
                        wordStart = pause.End;
                    }
                }
            }

            words.Add(new TranscriptionWord { Text = piece.Text, Start = wordStart, End = timedEnd });
        }
        return words;
    }

    /// <summary>
    /// Splits on whitespace and divides `[start, end]` equally; for example, "one two three" over
    /// 0–3 gives 0–1, 1–2 and 2–3. Empty text yields no words.
    /// </summary>
    private static List<TranscriptionWord> InterpolateWords(string text, double start, double end)
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var timings = new List<TranscriptionWord>(words.Length);
        for (var i = 0; i < words.Length; i++)
        {
            var wordStart = start + (((end - start) * i) / words.Length);
            var wordEnd = start + (((end - start) * (i + 1)) / words.Length);
            timings.Add(new TranscriptionWord
            {
                Text = words[i],
                Start = wordStart,
                End = wordEnd
            });
        }
        return timings;
    }
}
