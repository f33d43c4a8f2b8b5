using System.Text.Json;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Text;

/// <summary>
/// Evaluates a clip's <see cref="TextAnimation"/> into a per-frame draw plan.
///
/// Three render modes:
///   - CLIP-LEVEL: the glyphs stay static; an opacity / scale / offset-Y envelope
///     over the whole subtitle. One number per frame.
///   - PER-WORD: a list of <see cref="WordRender"/>, one per visible word, each with
///     its own opacity, scale, offset, colour and optional background.
///   - CHAR: a typewriter that reveals the text character by character.
///
/// Per-word animations are keyed off <see cref="WordTiming"/> frames; when a cue has
/// no word timings the words are spread evenly over the clip.
/// </summary>
public static class TextAnimator
{
    /// <summary>One animated slot drawn in a per-word pass: which run it is (so the
    /// glyph draw can map it back onto the shaped text), its opacity/scale/offset, and
    /// the styling the animation overrides (color/background).</summary>
    public readonly record struct WordRender(
        int Index,
        int Start,
        int Length,
        double Opacity,
        double Scale,
        double OffsetY,
        TextStyle.RGBA Color,
        TextStyle.RGBA? Background);

    public readonly record struct ClipState(
        double Opacity,
        double Scale,
        double OffsetY,
        string VisibleText,
        IReadOnlyList<WordRender>? Words = null)
    {
        public double Opacity { get; init; } = Opacity;
        public double Scale { get; init; } = Scale;
        public double OffsetY { get; init; } = OffsetY;
        public string VisibleText { get; init; } = VisibleText;
        public IReadOnlyList<WordRender>? Words { get; init; } = Words;
    }

    /// <summary>Parse the clip's animation, or null when there is none or it cannot be read.</summary>
    public static TextAnimation? ReadAnimation(Clip clip)
    {
        // Only a JsonElement is read. Any other stored value, or a payload that cannot be
        // deserialized, counts as no animation.
        if (clip.TextAnimation is not JsonElement el) return null;
        try { return JsonSerializer.Deserialize<TextAnimation>(el.GetRawText(), JsonOptions.ForProject); }
        catch { return null; }
    }

    /// <summary>
    /// Evaluate the animation at clip-relative frame <paramref name="rel"/> (0.. of
    /// the clip) into a draw plan. <paramref name="wordTimings"/> are clip-relative;
    /// pass null/empty when there are none (even-split fallback).
    /// <paramref name="baseColor"/> is the clip's glyph colour, which the
    /// per-word animations override word-by-word.
    /// </summary>
    public static ClipState Evaluate(
        TextAnimation? anim, string fullText, int rel, int clipDurationFrames,
        IReadOnlyList<WordTiming>? wordTimings = null, TextStyle.RGBA? baseColor = null)
    {
        fullText ??= "";
        // Presets that are missing, "none" or "off" all draw the full text with no transform.
        if (anim is null || string.IsNullOrEmpty(anim.Preset) ||
            anim.Preset is "none" or "off")
            return new ClipState(1, 1, 0, fullText);

        switch (TextAnimation.ModeOf(anim.Preset))
        {
            case TextAnimation.RenderMode.PerWord:
                return PerWordState(anim, fullText, rel, clipDurationFrames, wordTimings, baseColor);
            case TextAnimation.RenderMode.Char:
                return new ClipState(1, 1, 0, Typewriter(fullText, rel, anim.PerWordFrames));
            default: // ClipLevel
                return ClipEntry(anim, fullText, rel);
        }
    }

    // ------------------------------------------------------------------
    // CLIP-LEVEL (one transform over the whole static subtitle)
    // ------------------------------------------------------------------

    private static ClipState ClipEntry(TextAnimation anim, string fullText, int rel)
    {
        // The clip-level entry length comes from PerWordFrames. It is floored at 1 so the ramp
        // never divides by zero.
        int dur = Math.Max(1, anim.PerWordFrames); // reusing the field as entry length
        double p = Progress(rel, 0, dur);        // 0..1 over the entry window
        return anim.Preset switch
        {
            "fadeIn"  => new ClipState(p, 1, 0, fullText),
            "popIn"   => new ClipState(p, 0.6 + 0.4 * p, 0, fullText),
            "slideUp" => new ClipState(p, 1, 0.05 * (1 - p), fullText), // glide up into place
            _         => new ClipState(1, 1, 0, fullText),
        };
    }

    // ------------------------------------------------------------------
    // PER-WORD (one draw state per word)
    // ------------------------------------------------------------------

    /// <summary>
    /// The per-word draw plan: split into whitespace words, and give each one its
    /// own state keyed off its <see cref="WordTiming"/> window. Words that are not
    /// visible on this frame are left out.
    /// </summary>
    private static ClipState PerWordState(
        TextAnimation anim, string fullText, int rel, int clipDurationFrames,
        IReadOnlyList<WordTiming>? wordTimings, TextStyle.RGBA? baseColor)
    {
        List<(int Start, int Length)> spans = WordSpans(fullText);
        // Text that is empty or all whitespace has no words, so it is drawn static without a word
        // list.
        if (spans.Count == 0) return new ClipState(1, 1, 0, fullText);

        // Without a base colour, the words blend from opaque white.
        var basis = baseColor ?? new TextStyle.RGBA { R = 1, G = 1, B = 1, A = 1 };
        WordTiming[] tokenTimings = TokenTimings(
            fullText, spans, wordTimings, clipDurationFrames);
        var words = new List<WordRender>(spans.Count);
        for (int i = 0; i < spans.Count; i++)
        {
            // One word's draw state for the active preset — colour/opacity/offset,
            // the styling the animation overrides per word.
            var d = WordState(anim, tokenTimings[i], rel, basis);
            // Words at zero opacity are dropped. The Index field still carries the token's
            // position in the full span list, so the surviving entries can have gaps.
            if (d.Opacity <= 0.0) continue; // not visible this frame -> cull
            words.Add(new WordRender(
                i, spans[i].Start, spans[i].Length, d.Opacity, d.Scale, d.OffsetY, d.Color, d.Background));
        }
        // In per-word mode the clip-wide transform stays neutral and the full text is kept. The
        // animation lives entirely in Words.
        return new ClipState(1, 1, 0, fullText, words);
    }

    /// <summary>One word's draw state for the chosen per-word preset.</summary>
    private readonly record struct WordDraw(
        double Opacity, double Scale, double OffsetY, TextStyle.RGBA Color, TextStyle.RGBA? Background);

    /// <summary>A run of tokens matched to a run of word timings.</summary>
    private readonly record struct AlignGroup(int TokenStart, int TokenEnd, int WordStart, int WordEnd);

    private static WordDraw WordState(TextAnimation anim, WordTiming word, int rel, TextStyle.RGBA basis)
    {
        TextStyle.RGBA hl = anim.Highlight ?? TextAnimation.DefaultHighlight;
        int dur = Math.Max(1, anim.PerWordFrames);

        switch (anim.Preset)
        {
            // Entrance: the word fades in from its start frame; the declared highlight
            // tints it while it is spoken.
            case "wordReveal":
                return new WordDraw(Progress(rel, word.StartFrame, dur), 1, 0,
                    ActiveTint(anim, word, rel, basis), null);
            case "wordSlide":
                double ps = Progress(rel, word.StartFrame, dur); // slide up into place
                // The offset eases from 0.5 at the word's start frame down to 0 after dur frames.
                return new WordDraw(ps, 1, 0.5 * (1 - ps), ActiveTint(anim, word, rel, basis), null);

            // Entrance with a springy overshoot on the scale.
            case "wordPop":
                double pp = Linear(rel, word.StartFrame, dur);
                // Opacity is eased with Smoothstep, but the scale uses the raw linear progress so
                // the overshoot curve stays intact.
                return new WordDraw(Smoothstep(pp), 0.6 + 0.4 * Overshoot(pp), 0,
                    ActiveTint(anim, word, rel, basis), null);

            // The word is visible only while spoken, ramping in and back out over the
            // word so the boundary never snaps.
            case "wordCycle":
                return new WordDraw(ActiveRamp(rel, word, dur), 1, 0,
                    ActiveTint(anim, word, rel, basis), null);

            // Colour the visible text with the highlight and grow it slightly while spoken.
            case "highlightPop":
                // The highlight ramp is capped at 4 frames even when PerWordFrames is longer.
                double ph = ActiveRamp(rel, word, Math.Min(dur, 4));
                // The scale peaks at 1.15 at full activity.
                return new WordDraw(1, 1 + 0.15 * ph, 0, Lerp(basis, hl, ph), null);

            // The visible text keeps the base colour and a background fill eases in
            // behind it while spoken.
            case "highlightBlock":
                double pb = ActiveRamp(rel, word, Math.Min(dur, 4));
                // Alpha = the highlight's own alpha eased by progress — highlight A=1
                // is a fully opaque block behind the held word, not a translucent wash.
                var fill = new TextStyle.RGBA { R = hl.R, G = hl.G, B = hl.B, A = hl.A * pb };
                // The glyphs keep the base colour, and only the fill carries the ramp.
                return new WordDraw(1, 1, 0, basis, fill);

            default:
                return new WordDraw(1, 1, 0, basis, null);
        }
    }

    // Highlight-tint helper shared by the word presets: eases the base colour to the
    // animation highlight over the word's active window; without a highlight the
    // base colour stays.
    private static TextStyle.RGBA ActiveTint(
        TextAnimation anim, WordTiming word, int rel, TextStyle.RGBA basis)
    {
        TextStyle.RGBA? hl = anim.Highlight;
        // This uses anim.Highlight directly, with no DefaultHighlight fallback, so the reveal
        // presets tint only when a highlight is set.
        return hl is null
            ? basis
            : Lerp(basis, hl, ActiveRamp(rel, word, Math.Max(1, anim.PerWordFrames)));
    }

    /// <summary>
    /// Token spans -> clip-relative word timings, one per token. When the counts
    /// match, timings pass through in order (clamped to the clip). Otherwise the
    /// normalized letter/number content is aligned by order so punctuation-only or
    /// split tokens neither delay words nor defeat highlights; shapes that cannot be
    /// aligned fall back to a clip-wide even split.
    /// </summary>
    public static WordTiming[] TokenTimings(
        string text,
        IReadOnlyList<(int Start, int Length)> tokens,
        IReadOnlyList<WordTiming>? words,
        int duration)
    {
        if (tokens.Count == 0) return [];
        if (words is null || words.Count == 0)
            return EvenTokenTimings(text, tokens, duration); // no timings -> spread over the clip
        // When the counts match, tokens and timings are paired by position, with no check on their
        // text.
        if (words.Count == tokens.Count)
        {
            var exact = new WordTiming[tokens.Count];
            for (int i = 0; i < tokens.Count; i++)
                exact[i] = ClampedTiming(words[i], Token(text, tokens[i]), duration);
            return exact;
        }
        return AlignedTokenTimings(text, tokens, words, duration)
            ?? EvenTokenTimings(text, tokens, duration);
    }

    private static WordTiming[] EvenTokenTimings(
        string text, IReadOnlyList<(int Start, int Length)> tokens, int duration)
    {
        // The count is floored at 1 so the divisions below stay defined, although an empty token
        // list returns before this point. Integer division means adjacent tokens share their
        // boundary frames. For example 10 frames over 3 tokens give 0-3, 3-6 and 6-10.
        int dur = Math.Max(0, duration), count = Math.Max(1, tokens.Count);
        var result = new WordTiming[tokens.Count];
        for (int i = 0; i < tokens.Count; i++)
        {
            result[i] = new WordTiming
            {
                Text = Token(text, tokens[i]),
                StartFrame = dur * i / count,
                EndFrame = dur * (i + 1) / count,
            };
        }
        return result;
    }

    private static WordTiming[]? AlignedTokenTimings(
        string text,
        IReadOnlyList<(int Start, int Length)> tokens,
        IReadOnlyList<WordTiming> words,
        int duration)
    {
        var result = new List<WordTiming>(tokens.Count);
        int tokenIndex = 0, wordIndex = 0;
        while (tokenIndex < tokens.Count && wordIndex < words.Count)
        {
            AlignGroup? group = NextAlignedGroup(
                text, tokens, words, tokenIndex, wordIndex);
            if (!group.HasValue) return null; // unrecognized drift
            result.AddRange(TimingsForGroup(text, tokens, words, group.Value, duration));
            tokenIndex = group.Value.TokenEnd;
            wordIndex = group.Value.WordEnd;
        }
        // Every token and every timing must be consumed exactly once, with one timing per token.
        // Any partial result goes to the even split instead.
        return tokenIndex == tokens.Count
            && wordIndex == words.Count
            && result.Count == tokens.Count
                ? result.ToArray()
                : null; // a leftover timing or token would inherit unrelated styling
    }

    private static AlignGroup? NextAlignedGroup(
        string text,
        IReadOnlyList<(int Start, int Length)> tokens,
        IReadOnlyList<WordTiming> words,
        int tokenStart,
        int wordStart)
    {
        int tokenIndex = tokenStart, wordIndex = wordStart;
        var tokenNorm = new System.Text.StringBuilder();
        var wordNorm = new System.Text.StringBuilder();
        while (tokenIndex < tokens.Count || wordIndex < words.Count)
        {
            // Advance whichever side has the shorter normalized text, and tokens on a tie, so the
            // two buffers grow toward each other. Once timings run out only tokens are appended,
            // and once tokens run out only timings.
            if (wordIndex >= words.Count || (tokenIndex < tokens.Count && tokenNorm.Length <= wordNorm.Length))
            {
                tokenNorm.Append(NormalizedTimingText(Token(text, tokens[tokenIndex])));
                tokenIndex++;
            }
            else
            {
                wordNorm.Append(NormalizedTimingText(words[wordIndex].Text));
                wordIndex++;
            }
            // A group closes at the first point where both normalized runs are equal and
            // non-empty. For example tokens "don't" "go" and timings "don" "t" give the group
            // after "don't" matches "don" + "t" ("dont"). A punctuation-only token adds nothing,
            // so it joins the neighbouring group instead of taking a timing of its own.
            if (tokenNorm.Length > 0
                && string.Equals(tokenNorm.ToString(), wordNorm.ToString(),
                    StringComparison.Ordinal))
            {
                // Once timings are used up, trailing punctuation-only tokens join this last group.
                if (wordIndex >= words.Count)
                    while (tokenIndex < tokens.Count
                        && NormalizedTimingText(Token(text, tokens[tokenIndex])).Length == 0)
                        tokenIndex++;
                return new AlignGroup(tokenStart, tokenIndex, wordStart, wordIndex);
            }
        }
        // Both lists are exhausted without the runs ever matching, so the caller drops alignment
        // for the whole cue.
        return null;
    }

    private static WordTiming[] TimingsForGroup(
        string text,
        IReadOnlyList<(int Start, int Length)> tokens,
        IReadOnlyList<WordTiming> words,
        AlignGroup group,
        int duration)
    {
        int tokenCount = group.TokenEnd - group.TokenStart;
        int wordCount = group.WordEnd - group.WordStart;
        if (tokenCount == wordCount)
        {
            var exact = new WordTiming[tokenCount];
            for (int i = 0; i < tokenCount; i++)
            {
                exact[i] = ClampedTiming(
                    words[group.WordStart + i],
                    Token(text, tokens[group.TokenStart + i]), duration);
            }
            return exact;
        }
        // When the group's token and timing counts differ, its tokens split the group's clamped
        // time window evenly. For example start 10, end 21 and 3 tokens give the windows 10-13,
        // 13-17 and 17-21. The last token always ends exactly at the end frame, so integer
        // rounding leaves no gap.
        int dur = Math.Max(0, duration);
        int start = Math.Min(Math.Max(0, words[group.WordStart].StartFrame), dur);
        // The end is clamped to no earlier than the start, so a reversed timing gives a
        // zero-length window rather than a negative one.
        int end = Math.Min(Math.Max(start, words[group.WordEnd - 1].EndFrame), dur);
        int span = Math.Max(0, end - start);
        var result = new WordTiming[tokenCount];
        for (int i = 0; i < tokenCount; i++)
        {
            result[i] = new WordTiming
            {
                Text = Token(text, tokens[group.TokenStart + i]),
                StartFrame = start + span * i / tokenCount,
                EndFrame = i == tokenCount - 1 ? end : start + span * (i + 1) / tokenCount,
            };
        }
        return result;
    }

    private static WordTiming ClampedTiming(WordTiming timing, string tokenText, int duration)
    {
        int dur = Math.Max(0, duration);
        int start = Math.Min(Math.Max(0, timing.StartFrame), dur);
        int end = Math.Min(Math.Max(start, timing.EndFrame), dur);
        return new WordTiming { Text = tokenText, StartFrame = start, EndFrame = end };
    }

    private static string NormalizedTimingText(string text)
    {
        var result = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
            if (char.IsLetterOrDigit(c)) result.Append(char.ToLowerInvariant(c));
        return result.ToString();
    }

    private static string Token(string text, (int Start, int Length) span)
        => text.Substring(span.Start, span.Length);

    /// <summary>Whitespace-separated word spans (punctuation rides with its word).</summary>
    public static List<(int Start, int Length)> WordSpans(string text)
    {
        var spans = new List<(int, int)>();
        int i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i >= text.Length) break;
            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            spans.Add((start, i - start));
        }
        return spans;
    }

    // ------------------------------------------------------------------
    // Per-char typewriter
    // ------------------------------------------------------------------

    private static string Typewriter(string text, int rel, int perCharFrames)
    {
        perCharFrames = Math.Max(1, perCharFrames);
        // Negative frames show nothing. For example with 3 frames per character, frame 10 shows 3
        // characters, and the count is capped at the text length.
        int count = Math.Min(text.Length, Math.Max(0, rel) / perCharFrames);
        return text[..count];
    }

    // ------------------------------------------------------------------
    // Shared math: linear ramp, smoothstep ease, clamp.
    // ------------------------------------------------------------------

    /// <summary>Linear 0..1 ramp over [start, start+dur], then smoothstep-eased.</summary>
    public static double Progress(int rel, int start, int dur)
        => Smoothstep(Linear(rel, start, dur));

    public static double Linear(int rel, int start, int dur)
    {
        if (rel <= start) return 0;
        if (rel >= start + dur) return 1;
        return (double)(rel - start) / dur;
    }

    /// <summary>3x^2 - 2x^3: smooth on/out ends (no velocity pop at the bounds).</summary>
    public static double Smoothstep(double t) => t * t * (3 - 2 * t);

    /// <summary>
    /// Back-out overshoot curve (pop in): goes past 1 then settles at 1, so a
    /// scale animation feels springy rather than linear.
    /// </summary>
    public static double Overshoot(double t)
    {
        double a = t - 1;
        // The constants are the standard back-out curve with c1 = 1.70158 and c3 = c1 + 1. It
        // gives 0 at t = 0 and 1 at t = 1, and peaks near 1.1 in between, so the scale 0.6 + 0.4 *
        // Overshoot overshoots to about 1.04.
        return 1 + 2.70158 * a * a * a + 1.70158 * a * a;
    }

    /// <summary>
    /// The karaoke "active" ramp: 0 outside the word's window, rising to 1 over the
    /// word's first frames and back to 0 over its last — so a tint fill or highlight
    /// eases in and out across the word instead of snapping on occupancy.
    /// </summary>
    public static double ActiveRamp(int rel, WordTiming word, int ramp)
    {
        // The window is half-open: the end frame itself is inactive, and a zero-length word is
        // never active.
        if (rel < word.StartFrame || rel >= word.EndFrame) return 0;
        int span = Math.Max(1, word.EndFrame - word.StartFrame);
        // A one-frame word has no room to ramp, so it is fully active on its only frame.
        if (span <= 1) return 1;
        // The fade length is capped at half the word, so the in and out ramps never overlap past
        // the midpoint. For example with a span of 6 and a ramp of 8, r = 3 and the word peaks at
        // 1 only on its middle frame.
        int r = Math.Min(Math.Max(1, ramp), Math.Max(1, span / 2)); // fade window <= half the word
        double inT = Smoothstep(Math.Min(1, (double)(rel - word.StartFrame) / r));
        double outT = Smoothstep(Math.Min(1, (double)(word.EndFrame - rel) / r));
        return Math.Min(inT, outT);
    }

    /// <summary>Component-wise RGBA blend (t in 0..1) — eases a word's colour/tint to the highlight.</summary>
    public static TextStyle.RGBA Lerp(TextStyle.RGBA a, TextStyle.RGBA b, double t)
    {
        static double L(double x, double y, double t) => x + (y - x) * t;
        // t is clamped before blending so out-of-range progress cannot extrapolate a colour.
        t = Math.Clamp(t, 0, 1);
        return new TextStyle.RGBA { R = L(a.R, b.R, t), G = L(a.G, b.G, t), B = L(a.B, b.B, t), A = L(a.A, b.A, t) };
    }
}
