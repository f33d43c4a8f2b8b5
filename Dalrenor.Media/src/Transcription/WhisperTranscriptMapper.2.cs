using Dalrenor.Core.Transcription;

namespace Dalrenor.Media.Transcription;

/// <summary>A native Whisper token with its start and end in seconds.</summary>
public readonly record struct WhisperMappedToken(string Text, double Start, double End);

/// <summary>One decoded Whisper segment with timestamps already offset into source-relative seconds.</summary>
public sealed class WhisperMappedSegment
{
    /// <summary>Segment start in source-relative seconds.</summary>
    public double Start { get; init; }

    /// <summary>Segment end in source-relative seconds.</summary>
    public double End { get; init; }

    /// <summary>Whisper text as-is. Special tokens are filtered later by the mapper.</summary>
    public string Text { get; init; } = "";

    /// <summary>Token stream (may be empty; we then interpolate words across the segment).</summary>
    public IReadOnlyList<WhisperMappedToken> Tokens { get; init; } = [];
}

/// <summary>
/// Pure native-Whisper-features to <see cref="TranscriptionResult"/> mapping. Kept here instead of
/// in the provider so every filter/cut rule is unit-testable with synthetic tokens, no native
/// engine (and hence no model file) required.
/// </summary>
public static class WhisperTranscriptMapper
{
    /// <summary>
    /// Build a <see cref="TranscriptionResult"/> from decoded segments. Special tokens are
    /// dropped; segments that are only special tokens produce no text. BPE continuation pieces
    /// merge via GPT-2 style word-boundary markers.
    /// </summary>
    public static TranscriptionResult FromSegments(IEnumerable<WhisperMappedSegment> segments, string? language)
    {
        ArgumentNullException.ThrowIfNull(segments);

        var words = new List<TranscriptionWord>();
        var outSegments = new List<TranscriptionSegment>();

        foreach (var segment in segments)
        {
            // Negative starts are clamped to zero and end is never before start, so every emitted
            // span has non-negative length.
            var start = Math.Max(0, segment.Start);
            var end = Math.Max(start, segment.End);
            var segText = TranscriptionSpecials.StripSpecialTokens(segment.Text);
            if (segText.Length > 0)
            {
                outSegments.Add(new TranscriptionSegment { Text = segText, Start = start, End = end });
            }

            // Token-derived words take priority; even interpolation is used only when tokens give
            // no words but the segment has text.
            var tokenWords = WordsFromTokens(segment.Tokens, start, end);
            if (tokenWords.Count > 0)
            {
                words.AddRange(tokenWords);
            }
            else if (segText.Length > 0)
            {
                words.AddRange(InterpolateWords(segText, start, end));
            }
        }

        var fullText = string.Join(
            " ",
            words.Select(w => w.Text).Where(t => t.Length > 0));
        // If no word produced text, the joined segment texts serve as the full text, so non-empty
        // segments never give empty text.
        if (fullText.Length == 0 && outSegments.Count > 0)
        {
            fullText = string.Join(" ", outSegments.Select(s => s.Text));
        }

        return new TranscriptionResult
        {
            Text = fullText,
            Language = language,
            Words = words,
            Segments = outSegments,
        };
    }

    /// <summary>Whisper's native time unit is 1/100 s; 0 is a valid timestamp (file start).</summary>
    public static double CentisecondsToSeconds(long centiseconds) => centiseconds / 100.0;

    /// <summary>True for Whisper control tokens that must never reach captions or text detection.</summary>
    public static bool IsSpecialToken(string text) => TranscriptionSpecials.IsSpecialToken(text);

    /// <summary>
    /// Merge GPT-2 style BPE pieces (<c>Ġ</c> = leading space) into whole words, extending
    /// each word's end over its continuation tokens.
    /// </summary>
    private static List<TranscriptionWord> WordsFromTokens(
        IReadOnlyList<WhisperMappedToken> tokens,
        double segmentStart,
        double segmentEnd)
    {
        var words = new List<TranscriptionWord>();
        if (tokens.Count == 0)
        {
            return words;
        }

        string? currentText = null;
        var currentStart = segmentStart;
        var currentEnd = segmentStart;

        void Flush()
        {
            if (string.IsNullOrWhiteSpace(currentText))
            {
                return;
            }

            words.Add(new TranscriptionWord
            {
                Text = currentText.Trim(),
                Start = currentStart,
                End = Math.Max(currentStart, currentEnd),
            });
            currentText = null;
        }

        foreach (var token in tokens)
        {
            if (IsSpecialToken(token.Text))
            {
                continue;
            }

            var raw = token.Text;
            // Whitespace and the leading Ġ are trimmed for the word text, but StartsNewWord still
            // reads the untrimmed raw token to find boundaries.
            var cleaned = raw.Trim().TrimStart('\u0120'); // word-start marker (must not appear in shipped captions)
            if (cleaned.Length == 0)
            {
                continue;
            }

            var tokenStart = token.Start;
            var tokenEnd = token.End;
            if (tokenEnd < tokenStart)
            {
                tokenEnd = tokenStart;
            }

            // Tokens without timing keep words progressing instead of being dropped.
            if (tokenStart == 0 && tokenEnd == 0)
            {
                tokenStart = currentText is null
                    ? (words.Count == 0 ? segmentStart : currentEnd)
                    : currentEnd;
                tokenEnd = tokenStart;
            }

            if (currentText is null || StartsNewWord(raw))
            {
                Flush();
                currentText = cleaned;
                // A start of exactly zero is read as missing and replaced by the segment start, so
                // words never begin before their segment.
                currentStart = tokenStart > 0 ? tokenStart : segmentStart;
                currentEnd = tokenEnd > currentStart ? tokenEnd : currentStart;
            }
            else
            {
                currentText += cleaned;
                if (tokenEnd > currentEnd)
                {
                    currentEnd = tokenEnd;
                }
            }
        }

        Flush();
        // A last word whose end is still zero, as when all its tokens were untimed in a segment at
        // file start, is stretched to the segment end.
        if (words.Count > 0 && words[^1].End is null or 0)
        {
            // Pin the last word to the real segment end rather than leaving a zero span.
            words[^1].End = segmentEnd;
        }

        return words;
    }

    /// <summary>A raw GPT-2 style token starts a new word when it leads with a space or <c>Ġ</c>.</summary>
    private static bool StartsNewWord(string raw)
    {
        // An empty raw token continues the current word rather than starting one.
        if (raw.Length == 0)
        {
            return false;
        }

        var first = raw[0];
        return char.IsWhiteSpace(first) || first == '\u0120';
    }

    /// <summary>
    /// Even-spread fallback for segments without token words, so the segment still yields
    /// word spans inside the real segment.
    /// </summary>
    private static List<TranscriptionWord> InterpolateWords(string text, double start, double end)
    {
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return [];
        }

        // Span is floored at 0.01 s so zero-length segments still give increasing times; four
        // words over 2 s get 0.5 s slices starting at 0, 0.5, 1.0 and 1.5.
        var span = Math.Max(0.01, end - start);
        var result = new List<TranscriptionWord>(parts.Length);
        for (var i = 0; i < parts.Length; i++)
        {
            result.Add(new TranscriptionWord
            {
                Text = parts[i],
                Start = start + (span * i / parts.Length),
                End = start + (span * (i + 1) / parts.Length),
            });
        }

        return result;
    }
}
