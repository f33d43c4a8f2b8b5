using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalrenor.Core.Transcription;
using TimedWord = (string Text, int AlphaNumericCount, double Start, double End);

namespace Dalrenor.Core.Captions;

/// <summary>
/// Chops a transcription segment into one phrase per caption, timed from the word timestamps.
/// </summary>
/// <remarks>
/// <para>
/// A segment is kept whole if it fits. Otherwise it is split at sentence punctuation,
/// then at clause punctuation, and only as a last resort at the word boundary nearest
/// the middle, so a word is never cut in half. Each piece is tried again until it fits
/// or can be broken no further.
/// </para>
/// <para>
/// Timing uses the model's per-word timestamps when the pieces line up with the segment's
/// words, and falls back to splitting the time proportionally when they do not -
/// for example when a segment's text and words disagree after an edit.
/// </para>
/// </remarks>
public static class CaptionPhraseBuilder
{
    /// <summary>
    /// Splitting on null separators breaks on any whitespace and drops empty entries, so "a  b"
    /// counts 2 and an all-space string counts 0.
    /// </summary>
    private static int WordCount(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Caption phrases for a segment, timed from its word timestamps and broken on pauses
    /// so that a word is never split across phrases. <paramref name="fits"/> says whether a
    /// caption of the requested text fits this preset's layout.
    /// </summary>
    public static List<Phrase> Phrases(
        TranscriptionSegment segment,
        IReadOnlyList<TranscriptionWord> words,
        Func<string, bool> fits,
        int? maxWords,
        double minDuration,
        int? maxCharacters = null)
    {
        // Special tokens must not become captions, and dropping them from both the text
        // and the words keeps the two in step - otherwise the words no longer match the
        // text and the timing degrades to a proportional estimate.
        string cleaned = TranscriptionSpecials.StripSpecialTokens(segment.Text);
        // A segment that was nothing but special tokens yields no phrases at all.
        if (cleaned.Length == 0)
            return [];
        // A new segment is built only when stripping changed the text, so the caller's segment is
        // never altered.
        if (!string.Equals(cleaned, segment.Text, StringComparison.Ordinal))
            segment = new TranscriptionSegment
            {
                Text = cleaned,
                Start = segment.Start,
                End = segment.End,
                Speaker = segment.Speaker,
            };

        // A word cap below one is treated as one, so a lone word always passes the cap and
        // splitting can still end.
        Func<string, bool> fitsPresetLimits =
            maxWords is { } wordCap ? text => fits(text) && WordCount(text) <= Math.Max(1, wordCap) : fits;
        if (maxCharacters is { } chars)
        {
            // The current predicate is captured first so the new lambda wraps the earlier limits
            // rather than calling itself.
            Func<string, bool> inner = fitsPresetLimits;
            int cap = Math.Max(1, chars);
            fitsPresetLimits = text => inner(text) && text.Length <= cap;
        }

        // Order matters: split on text first, then time the pieces, and only then stretch them, so
        // the stretch sees final neighbours.
        return EnforceMinDuration(Time(Split(segment.Text, fitsPresetLimits), segment, words), minDuration);
    }

    /// <summary>
    /// <paramref name="maxCharacters"/> is the preset's rendering budget,
    /// propagated to <see cref="Phrases"/> so a line is never a line the
    /// renderer would cut off.
    /// </summary>
    public static List<Phrase> PhrasesFromTimedWords(
        IReadOnlyList<TranscriptionWord> words,
        Func<string, bool> fits,
        int? maxWords,
        double minDuration,
        int? maxCharacters = null)
    {
        List<TranscriptionWord> timed = [];
        foreach (TranscriptionWord w in words)
        {
            // A word missing either timestamp cannot anchor timing and is skipped.
            if (!w.Start.HasValue || !w.End.HasValue)
                continue;
            // Special tokens are language information, not spoken content: they
            // carry no caption timing.
            if (TranscriptionSpecials.IsSpecialToken(w.Text))
                continue;
            timed.Add(w);
        }
        // Nothing here when every word lacked timing or was a special token.
        if (timed.Count == 0)
            // No usable timing at all, even after every special token is removed.
            return [];

        // The synthetic segment spans the first kept word's start to the last kept word's end.
        double start = timed[0].Start!.Value;
        double end = timed[^1].End!.Value;
        // Zero or negative extent means there is no time to share out, so nothing is captioned.
        if (end <= start)
            return [];

        // Words are rejoined with single spaces, so the text and the timed words line up for
        // matching.
        string text = string.Join(" ", timed.Select(w => w.Text)).Trim();
        if (text.Length == 0)
            return [];

        return Phrases(
            new TranscriptionSegment { Text = text, Start = start, End = end, Speaker = timed[0].Speaker },
            timed,
            fits,
            maxWords,
            minDuration,
            maxCharacters);
    }

    /// <summary>
    /// Splits text so every resulting caption fits. A piece is broken at its strongest
    /// pause until it fits or cannot be broken any further.
    /// </summary>
    private static List<string> Split(string text, Func<string, bool> fits)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0)
            return [];
        // A piece is returned whole as soon as it fits; no further breaking is tried.
        if (fits(trimmed))
            return [trimmed];

        List<string> pieces = BreakOnce(trimmed);
        // Text that cannot be broken is returned as is even if it does not fit, which also ends
        // the recursion.
        if (pieces.Count <= 1)
            return [trimmed];
        return pieces.SelectMany(p => Split(p, fits)).ToList();
    }

    /// <summary>
    /// Breaks text once, at the strongest pause available. Punctuation is tried first, then
    /// clause pauses, and only as a last resort the middle word boundary - which also covers
    /// unpunctuated speech and scripts that do not break on commas at all.
    /// </summary>
    private static List<string> BreakOnce(string text)
    {
        // BreakAtMidWord never returns null, so the null-forgiving operator at the end holds.
        return
            BreakOn(text, ".!?") ??
            BreakOn(text, ",;:") ??
            BreakAtMidWord(text)!;
    }

    /// <summary>Cuts the text after one of <paramref name="delimiters"/>, or null if it has none.</summary>
    private static List<string>? BreakOn(string text, string delimiters)
    {
        List<string> pieces = [];
        StringBuilder current = new();
        for (int i = 0; i < text.Length; i++)
        {
            current.Append(text[i]);
            // A delimiter counts only at the end of text or before a space, so "3.5" or "a,b" are
            // not cut.
            bool atBoundary = i + 1 >= text.Length || text[i + 1] == ' ';
            if (delimiters.Contains(text[i]) && atBoundary)
            {
                string piece = current.ToString().Trim();
                if (piece.Length > 0)
                    pieces.Add(piece);
                current.Clear();
            }
        }
        string rest = current.ToString().Trim();
        if (rest.Length > 0)
            pieces.Add(rest);

        // Null tells BreakOnce to try the next, weaker delimiter set; a single piece means no real
        // cut.
        return pieces.Count <= 1 ? null : pieces;
    }

    /// <summary>Cuts at the word boundary closest to the middle of the text.</summary>
    private static List<string> BreakAtMidWord(string text)
    {
        string[] words = text.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= 1)
            return [text];

        // With an odd count the later half gets the extra word: 5 words split 2 and 3.
        int mid = words.Length / 2;
        return
        [
            string.Join(" ", words[..mid]),
            string.Join(" ", words[mid..]),
        ];
    }

    /// <summary>
    /// Gives every piece its own time range, using the word timestamps when a piece is an
    /// exact run of words and splitting the segment's time proportionally when it is not.
    /// </summary>
    private static List<Phrase> Time(List<string> texts, TranscriptionSegment segment, IReadOnlyList<TranscriptionWord> words)
    {
        // Only timed, non-special words carrying at least one letter or digit take part, so
        // punctuation-only tokens never consume a match.
        List<TimedWord> token = words
            .Where(w => w.Start.HasValue && w.End.HasValue && !TranscriptionSpecials.IsSpecialToken(w.Text))
            // The alphanumeric count is computed once here, at input.
            .Select(w => (
                Text: w.Text, AlphaNumericCount: AlphanumericCount(w.Text), Start: w.Start!.Value, End: w.End!.Value))
            .Where(w => w.AlphaNumericCount > 0)
            .ToList();
        // No usable word timing: fall back to proportional timing over the whole segment.
        if (token.Count == 0)
            return Distribute(texts, segment.Start, segment.End);

        // CJK has no word spaces, so compare every script by its letters and
        // numerals (never punctuation).
        List<Phrase> phrases = [];
        int index = 0;
        foreach (string text in texts)
        {
            // Pieces are matched to words by letter and digit counts, not by spacing, so this
            // works for unspaced scripts.
            int length = AlphanumericCount(text);
            int matched = 0;
            double? phraseStart = null;
            double phraseEnd = 0;
            List<WordSpan> spans = [];
            // Words are taken until their count reaches the piece's, so a word that straddles two
            // pieces goes wholly to the first.
            while (index < token.Count && matched < length)
            {
                TimedWord w = token[index];
                // The first matched word's start.
                phraseStart ??= w.Start;
                phraseEnd = w.End;
                spans.Add(new WordSpan(w.Text.Trim(), w.Start, w.End));
                matched += w.AlphaNumericCount;
                index++;
            }
            // Words ran out before this piece, so timing is incomplete and the loop stops.
            if (phraseStart is not { } start)
                break;
            // The phrase runs from its first word's start to its last word's end;
            // the per-word spans stay on the phrase.
            phrases.Add(new Phrase(text, start, phraseEnd, spans));
        }

        // Any piece left unmatched discards all word timing in favour of the proportional
        // estimate.
        if (phrases.Count != texts.Count)
            return Distribute(texts, segment.Start, segment.End);
        return phrases;
    }

    /// <summary>Letters and numerals, the units a caption is paced in.</summary>
    private static int AlphanumericCount(string text) => text.Count(char.IsLetterOrDigit);

    /// <summary>
    /// Splits the segment's time across the phrases by the length of their text, so a
    /// phrase's duration tracks how much it says - a longer line stays on screen longer.
    /// </summary>
    private static List<Phrase> Distribute(List<string> texts, double start, double end)
    {
        if (texts.Count == 0)
            return [];

        // Each piece weighs at least 1, so total is never zero. Example: pieces of 10 and 30
        // characters over 4 s get 1 s and 3 s.
        int total = texts.Sum(t => Math.Max(t.Length, 1));
        // A reversed range gives zero width, so every phrase collapses to the start.
        double span = Math.Max(end - start, 0);

        List<Phrase> phrases = [];
        double cursor = start;
        foreach (string text in texts)
        {
            double width = span * Math.Max(text.Length, 1) / total;
            phrases.Add(new Phrase(text, cursor, cursor + width));
            cursor += width;
        }
        return phrases;
    }

    /// <summary>
    /// Stretches short phrases to the minimum duration so they are readable, never running
    /// into the next phrase.
    /// </summary>
    private static List<Phrase> EnforceMinDuration(List<Phrase> phrases, double minDuration)
    {
        List<Phrase> result = new(phrases.Count);
        for (int i = 0; i < phrases.Count; i++)
        {
            Phrase phrase = phrases[i];
            // Example: a phrase from 2.0 to 2.3 with a 1.0 minimum is stretched to end at 3.0.
            double end = Math.Max(phrase.End, phrase.Start + minDuration);
            if (i + 1 < phrases.Count)
            {
                // Never stretch into the next phrase, and never let the phrase end
                // before it starts when the two were already adjacent.
                end = Math.Min(end, phrases[i + 1].Start);
                // If the next phrase starts before this one, the end is pinned to the start rather
                // than going negative.
                if (end < phrase.Start)
                    end = phrase.Start;
            }
            // The last phrase has no neighbour and is always stretched in full.
            result.Add(phrase with { End = end });
        }
        return result;
    }

    /// <summary>
    /// One word of a phrase with its spoken timing.
    /// </summary>
    public sealed record WordSpan(string Text, double Start, double End);

    /// <summary>
    /// A run of text with its own timing, and - when word timestamps were available - the
    /// exact words it covers.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="Words"/> preserves the words a phrase was cut from, with their spoken
    /// timings, so a later stage can let the viewer watch the text arrive rather than
    /// presenting it fully formed. It is empty for phrases that no word timing backed,
    /// which have one extent and nothing more to reveal.
    /// </para>
    /// </remarks>
    public sealed record Phrase(
        string Text,
        double Start,
        double End,
        IReadOnlyList<WordSpan> Words)
    {
        /// <summary>No word was spoken into it - <see cref="Start"/> and <see cref="End"/> are the whole story.</summary>
        public Phrase(string text, double start, double end) : this(text, start, end, [])
        {
        }
    }
}
