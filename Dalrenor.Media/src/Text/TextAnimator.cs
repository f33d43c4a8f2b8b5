/*
 * Turns a text clip's stored animation settings into the drawing state for one clip-relative
 * frame, as a pure function of its inputs. Evaluate is the entry point. It routes to the clip-wide
 * entrances (fade, pop, slide), the typewriter prefix, or the per-word caption path. The caption
 * path splits the text into whitespace tokens and gives each token a start/end frame window, taken
 * from spoken-word timings when they can be matched and tiled evenly otherwise. It then either
 * styles each word inside its own window or moves a single highlight pill between consecutive
 * words. The easing helpers at the end are shared by every path.
 */
using System.Text;
using System.Text.Json;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
using RGBA = Dalrenor.Core.Models.TextStyle.RGBA;

namespace Dalrenor.Media.Text;

/// <summary>
/// Evaluates a text clip's <see cref="TextAnimation"/> at a frame, producing what is
/// drawn: an overall opacity / scale / vertical offset pose (for the clip-level
/// presets), a visible-character count (the typewriter), or — for word-by-word
/// captions — a per-word state list the renderer draws token-by-token.
///
/// Pure + deterministic: the screen preview and the exported PNG frame call the
/// same path with the same clip-relative frame, so they match. Unknown presets fall
/// back to the plain, fully visible text — the engine never throws on a stray value.
///
/// Built-in presets: fadeIn, popIn, slideUp, typewriter (clip), plus the
/// word-on-the-beat CAPTION family (see the section below): wordReveal,
/// wordSlide, wordPop, wordCycle, highlightPop, highlightBlock.
/// </summary>
public static class TextAnimator
{
    /// <summary>Per-word draw state: index/extent of the token plus the opacity /
    /// scale / vertical offset / ink to paint it with. Background is the fill
    /// drawn behind the word, or null for none.</summary>
    public readonly record struct WordRender(
        int Index,
        int Start,
        int Length,
        double Opacity,
        double Scale,
        double OffsetY,
        RGBA Color,
        RGBA? Background);

    /// <summary>What a clip's text should draw this frame. <paramref name="Words"/>
    /// is non-null ONLY for the word presets, which draw token by token using the
    /// full text as their glyph source. All other presets leave Words null and draw
    /// the whole of <see cref="VisibleText"/> at (Opacity, Scale, OffsetY).</summary>
    public readonly record struct ClipState(
        double Opacity,
        double Scale,
        double OffsetY,
        string VisibleText,
        IReadOnlyList<WordRender>? Words = null,
        TextHighlightPill? Pill = null
    );

    // ----- parse a clip's persisted blob -----

    /// <summary>Parse a text clip's TextAnimation blob, or null when absent /
    /// malformed (the caller treats null as no animation).</summary>
    public static TextAnimation? ReadAnimation(Clip clip)
    {
        // A clip without a stored animation blob yields null, which Evaluate treats as plain,
        // fully visible text.
        if (clip.TextAnimation is not { } el)
            return null;
        // Any exception raised while deserializing, such as malformed JSON or a type mismatch, is
        // caught and reported as null, so rendering carries on.
        try
        {
            return JsonSerializer.Deserialize<TextAnimation>(el.GetRawText(), JsonOptions.ForProject);
        }
        catch
        {
            return null;
        }
    }

    // ----- evaluation -----

    /// <summary>
    /// The text state at clip-relative frame <paramref name="rel"/>.
    /// <paramref name="wordTimings"/> (the clip's word-aligned timing, one per word
    /// of <paramref name="fullText"/>) drives the word-on-the-beat presets;
    /// <paramref name="baseColor"/> is the caption's ink, white when unset.
    /// </summary>
    public static ClipState Evaluate(
        TextAnimation? anim,
        string fullText,
        int rel,
        int clipDurationFrames,
        IReadOnlyList<WordTiming>? wordTimings = null,
        RGBA? baseColor = null
    )
    {
        // A null text is treated as empty so every later path can index and slice it without
        // checks.
        fullText ??= "";
        // No preset, an empty one, or the explicit "none"/"off" values draw the full text at
        // opacity 1 and scale 1, with no offset and no per-word list.
        if (anim is null || string.IsNullOrEmpty(anim.Preset) || anim.Preset is "none" or "off")
            return new ClipState(1, 1, 0, fullText, null, null);
        switch (TextAnimation.ModeOf(anim.Preset))
        {
            case TextAnimation.RenderMode.PerWord:
                return PerWordState(anim, fullText, rel, clipDurationFrames, wordTimings, baseColor);
            // The typewriter reuses PerWordFrames as the number of frames each character takes to
            // appear.
            case TextAnimation.RenderMode.Typewriter:
                return new ClipState(
                    1,
                    1,
                    0,
                    Typewriter(fullText, rel, anim.PerWordFrames),
                    null,
                    null
                );
            // Every other mode goes to the clip-wide entrance presets, whose own switch falls back
            // to the plain pose for unrecognized names.
            default:
                return ClipEntry(anim, fullText, rel);
        }
    }

    private static ClipState ClipEntry(TextAnimation anim, string fullText, int rel)
    {
        // PerWordFrames doubles as the entrance length here, floored at 1 frame. With dur = 10 and
        // rel = 5, Linear gives 0.5 and Smoothstep keeps it at 0.5, so popIn draws at opacity 0.5
        // and scale 0.8, and slideUp draws at offset 0.025.
        int dur = Math.Max(1, anim.PerWordFrames);
        double p = Progress(rel, 0, dur);
        // All three entrances share the same eased progress: popIn grows from 0.6 to full scale
        // while fading in, and slideUp starts at an offset of 0.05 that eases to 0.
        return anim.Preset switch
        {
            "fadeIn" => new ClipState(p, 1, 0, fullText, null, null),
            "popIn" => new ClipState(p, 0.6 + 0.4 * p, 0, fullText, null, null),
            "slideUp" => new ClipState(p, 1, 0.05 * (1 - p), fullText, null, null),
            _ => new ClipState(1, 1, 0, fullText, null, null),
        };
    }

    // ----- word-on-the-beat captions (the HIGHLIGHT MODEL) -----
    // Each token gets a timing window. The per-word presets fade/slide/pop the
    // word in and ease its ink toward the highlight over that window; the sliding
    // presets move one highlight pill from the previous word to the current one.

    /// <summary>Build per-word draw state, dropping tokens whose overlay would
    /// draw nothing. <paramref name="wordTimings"/> drive when each token is
    /// highlighted; without alignment the tokens are spread evenly across
    /// <paramref name="clipDurationFrames"/>.</summary>
    private static ClipState PerWordState(
        TextAnimation anim,
        string fullText,
        int rel,
        int clipDurationFrames,
        IReadOnlyList<WordTiming>? wordTimings,
        RGBA? baseColor
    )
    {
        // An empty or all-whitespace text produces no tokens, and the result then has no Words
        // list, so it is drawn as whole text.
        var tokens = WordSpans(fullText);
        if (tokens.Count == 0)
            return new ClipState(1, 1, 0, fullText);
        // Without a caption color the ink defaults to opaque white.
        RGBA basis = baseColor ?? new RGBA { R = 1, G = 1, B = 1, A = 1 };

        // timings has exactly one entry per token, in token order, so timings[i] always describes
        // tokens[i].
        var timings = TokenTimings(fullText, tokens, wordTimings, clipDurationFrames);

        // Presets that slide the highlight are drawn as one moving pill instead of as independent
        // words.
        if (anim.SlidesHighlight)
            return SlideState(anim, fullText, tokens, timings, rel, basis);

        var words = new List<WordRender>(tokens.Count);
        for (int i = 0; i < tokens.Count; i++)
        {
            WordDraw w = WordState(anim, timings[i], rel, basis);
            // Fully transparent tokens are left out, so under the fade-in presets words that have
            // not started yet are absent from the list. Index still records each token's original
            // position, so the list can have gaps.
            if (w.Opacity <= 0.0)
                continue; // nothing drawn

            words.Add(
                new WordRender(i, tokens[i].Start, tokens[i].Length, w.Opacity, w.Scale, w.OffsetY, w.Color, w.Background)
            );
        }
        return new ClipState(1, 1, 0, fullText, words);
    }

    /// <summary>The moving-pill caption model: ONE highlight geometry slides to the
    /// spoken word. The shape eases from the previous word's token to the current
    /// word over the current timing span; words before the first timing keep their
    /// plain basis.</summary>
    private static ClipState SlideState(
        TextAnimation anim,
        string fullText,
        IReadOnlyList<(int Start, int Length)> tokens,
        WordTiming[] timings,
        int rel,
        RGBA basis
    )
    {
        RGBA highlight = anim.Highlight ?? TextAnimation.DefaultHighlight;
        // The glide length comes from PerWordFrames, floored at 1 frame.
        int ramp = Math.Max(1, anim.PerWordFrames);

        // Pick the latest timing that has started. During a forced hold,
        // that remains the completed word; future words stay uncolored.
        int current = -1;
        // The >= comparison lets a later token win a tie, so when several tokens share a start
        // frame the last of them becomes current.
        int best = int.MinValue;
        for (int i = 0; i < timings.Length; i++)
        {
            if (timings[i].StartFrame <= rel && timings[i].StartFrame >= best)
            {
                current = i;
                best = timings[i].StartFrame;
            }
        }

        var renders = new List<WordRender>(tokens.Count);
        // Before the first timing starts, every word draws in the plain basis ink and no pill is
        // produced.
        if (current < 0)
        {
            for (int i = 0; i < tokens.Count; i++)
                renders.Add(new WordRender(i, tokens[i].Start, tokens[i].Length, 1, 1, 0, basis, null));
            return new ClipState(1, 1, 0, fullText, renders);
        }

        // The pill travels from the token before the current one. For the first token, previous
        // equals current, so there is no motion.
        int previous = current > 0 ? current - 1 : current;
        int spanFrames = Math.Max(1, timings[current].EndFrame - timings[current].StartFrame);
        // The glide lasts PerWordFrames but never longer than the current word's span. Example:
        // ramp 6, current word 30..40, rel 33 gives Linear 0.5 and travel 0.5, so the current and
        // previous words each carry half the emphasis.
        int movement = Math.Min(ramp, spanFrames);
        double travel = previous == current ? 1 : Progress(rel, timings[current].StartFrame, movement);
        // Only the first word fades the highlight in, over at most 4 frames; later words keep
        // reveal at 1 so the pill stays fully shown while it moves.
        double reveal = current == 0 ? Progress(rel, timings[0].StartFrame, Math.Min(ramp, 4)) : 1;
        RGBA activeColor = ActiveTextColor(anim, highlight, basis);
        // When a visible, non-underline pill differs in color from the base ink, the word inks
        // stay at basis and the active ink is passed to the pill instead; otherwise each word's
        // own ink is blended.
        bool drawPill = reveal > 0.001 && (anim.HighlightLook?.EffectiveMaterial ?? "solid") != "underline" && !SameColor(activeColor, basis);

        for (int i = 0; i < tokens.Count; i++)
        {
            // Emphasis is travel for the current word, its complement for the previous word during
            // the glide, and 0 for all others.
            double emphasis = i == current ? travel : i == previous && previous != current ? 1 - travel : 0;
            RGBA draw = drawPill ? basis : Lerp(basis, activeColor, emphasis * reveal);
            renders.Add(new WordRender(i, tokens[i].Start, tokens[i].Length, 1, 1, 0, draw, null));
        }
        TextHighlightPill? pill = null;
        // The pill is built whenever reveal is measurable, even when drawPill is false, in which
        // case its ink argument is null. Its alpha is scaled by reveal so it fades in with the
        // first word.
        if (reveal > 0.001)
            pill = new TextHighlightPill(
                tokens[previous].Start,
                tokens[previous].Length,
                tokens[current].Start,
                tokens[current].Length,
                travel,
                new RGBA { R = highlight.R, G = highlight.G, B = highlight.B, A = highlight.A * reveal },
                drawPill ? Lerp(basis, activeColor, reveal) : null);
        return new ClipState(1, 1, 0, fullText, renders, pill);
    }

    /// <summary>
    /// Compares channel by channel with a 0.002 tolerance, so colors that differ only by rounding
    /// count as equal.
    /// </summary>
    private static bool SameColor(RGBA a, RGBA b) =>
        Math.Abs(a.R - b.R) < .002 && Math.Abs(a.G - b.G) < .002 && Math.Abs(a.B - b.B) < .002 && Math.Abs(a.A - b.A) < .002;

    /// <summary>The token's draw state this frame for each word preset: how opaque
    /// the overlay is, its scale/offset, the ink, and an optional fill.</summary>
    private readonly record struct WordDraw(double Opacity, double Scale, double OffsetY, RGBA Color, RGBA? Background);

    private static WordDraw WordState(TextAnimation anim, WordTiming word, int rel, RGBA basis)
    {
        RGBA highlight = anim.Highlight ?? TextAnimation.DefaultHighlight;
        int ramp = Math.Max(1, anim.PerWordFrames);
        // Every preset gets the same token window; they differ only in which envelope drives
        // opacity, scale, offset and ink. Unknown names draw the word plainly.
        switch (anim.Preset)
        {
            // --- per-word fade-in of the word as it lands ---
            case "wordReveal":
                // Opacity rises from 0 at the word's start over ramp frames and then stays at 1,
                // so spoken words remain on screen after their window.
                return new WordDraw(Progress(rel, word.StartFrame, ramp), 1, 0, ActiveTint(anim, word, rel, basis), null);
            case "wordSlide":
            {
                double p = Progress(rel, word.StartFrame, ramp);
                // The vertical offset starts at 0.5 and settles to 0 as the word fades in.
                return new WordDraw(p, 1, 0.5 * (1 - p), ActiveTint(anim, word, rel, basis), null);
            }
            case "wordPop":
            {
                // Opacity uses the smoothed value, but scale feeds the raw linear progress through
                // Overshoot so it passes above 1 before settling: at lin 0.5 the scale is about
                // 0.6 + 0.4 × 1.088 ≈ 1.035.
                double lin = Linear(rel, word.StartFrame, ramp);
                return new WordDraw(
                    Smoothstep(lin),
                    0.6 + 0.4 * Overshoot(lin),
                    0,
                    ActiveTint(anim, word, rel, basis),
                    null
                );
            }
            // --- the word shown only during its own window ---
            case "wordCycle":
                // Opacity follows ActiveRamp, so the word is visible only inside its own window
                // and fades out again at the window's end.
                return new WordDraw(
                    ActiveRamp(rel, word, ramp),
                    1,
                    0,
                    ActiveTint(anim, word, rel, basis),
                    null
                );
            // --- the active word grows and takes the highlight color ---
            case "highlightPop":
            {
                // The envelope rises over at most 4 frames; at full strength the word is 15%
                // larger and drawn entirely in the highlight color.
                double env = ActiveRamp(rel, word, Math.Min(ramp, 4));
                return new WordDraw(1, 1 + 0.15 * env, 0, Lerp(basis, highlight, env), null);
            }
            // --- the fill rect behind the active word, with contrasting glyphs ---
            case "highlightBlock":
            {
                // The fill's alpha follows the same envelope, and the glyph ink moves toward the
                // active-text color so it reads against the fill.
                double env = ActiveRamp(rel, word, Math.Min(ramp, 4));
                RGBA fill = new RGBA
                {
                    R = highlight.R,
                    G = highlight.G,
                    B = highlight.B,
                    A = highlight.A * env,
                };
                return new WordDraw(1, 1, 0, Lerp(basis, ActiveTextColor(anim, highlight, basis), env), fill);
            }
            default:
                return new WordDraw(1, 1, 0, basis, null);
        }
    }

    /// <summary>Ink for the word presets: the base color eased toward the
    /// highlight over the word's window. Without a highlight the base shows
    /// through untouched.</summary>
    private static RGBA ActiveTint(TextAnimation anim, WordTiming word, int rel, RGBA basis)
    {
        RGBA? highlight = anim.Highlight;
        // Without a chosen highlight, these presets never change the ink.
        if (highlight is null)
            return basis;
        // Because the ramp uses the word's own window, the ink eases back to basis as the window
        // closes.
        return Lerp(basis, highlight, ActiveRamp(rel, word, Math.Max(1, anim.PerWordFrames)));
    }

    /// <summary>ACTIVETEXT: what the glyphs switch to while their word is
    /// active — Auto contrast-resolves against the highlight material (dark strokes
    /// on a light pill, light strokes on a dark one) via the effective material and
    /// keeps the base ink under an underline; Custom uses the chosen color.
    /// Anything else keeps the base ink.</summary>
    public static RGBA ActiveTextColor(TextAnimation anim, RGBA highlight, RGBA basis)
    {
        // Active-text mode strings are normalized before matching, so any value that does not
        // normalize to "auto" or "custom" keeps the base ink.
        switch (TextAnimation.NormalizeActiveText(anim.ActiveText))
        {
            case "auto":
            {
                string material = anim.HighlightLook?.EffectiveMaterial ?? "solid";
                if (material == "underline")
                    return basis; // underline keeps the base ink; the bar carries
                                  // the highlight color
                RGBA source = material == "glass"
                    ? new RGBA
                    {
                        R = highlight.R * 0.55,
                        G = highlight.G * 0.55,
                        B = highlight.B * 0.55,
                        A = 1,
                    }
                    : highlight;
                // For glass, the highlight is first darkened to 55% per channel at full alpha
                // before a contrasting ink is picked; other materials use the highlight unchanged.
                RGBA contrast = TextAnimation.ContrastingText(source);
                // The basis alpha is kept, so a translucent caption stays equally translucent
                // while active.
                return new RGBA { R = contrast.R, G = contrast.G, B = contrast.B, A = basis.A };
            }
            case "custom":
                // Custom mode without a stored color falls back to the base ink.
                return anim.ActiveTextColor is { } rgba
                    ? new RGBA { R = rgba.R, G = rgba.G, B = rgba.B, A = rgba.A }
                    : basis;
            default:
                return basis;
        }
    }

    // ----- shared helpers -----

    /// <summary>One timing per token. Without per-word alignment the tokens are
    /// tiled evenly across the duration. With a different number of aligned words
    /// than tokens, each aligned word's span is shared by the tokens it matches
    /// rather than spreading speech across the whole clip.</summary>
    public static WordTiming[] TokenTimings(
        string text,
        IReadOnlyList<(int Start, int Length)> tokens,
        IReadOnlyList<WordTiming>? words,
        int duration
    )
    {
        // No tokens means no timings.
        if (tokens.Count == 0)
            return Array.Empty<WordTiming>();
        // Without aligned words, the tokens are tiled evenly across the clip.
        if (words is null || words.Count == 0)
            return EvenTokenTimings(text, tokens, duration);
        // With equal counts, words pair with tokens by index alone, without comparing text. Each
        // timing is clamped into the clip and relabelled with the token's own text.
        if (words.Count == tokens.Count)
        {
            var aligned = new WordTiming[tokens.Count];
            for (int i = 0; i < tokens.Count; i++)
                aligned[i] = ClampedTiming(words[i], Token(text, tokens[i]), duration);
            return aligned;
        }
        // Differing counts try text-based grouping first and fall back to even tiling when the two
        // sequences cannot be matched end to end.
        return AlignedTokenTimings(text, tokens, words, duration) ?? EvenTokenTimings(text, tokens, duration);
    }

    private static WordTiming[] EvenTokenTimings(
        string text,
        IReadOnlyList<(int Start, int Length)> tokens,
        int duration
    )
    {
        // Integer division keeps the windows contiguous and makes the last one end exactly at the
        // duration: 10 frames over 3 tokens gives 0..3, 3..6 and 6..10. A negative duration is
        // treated as 0, collapsing every window.
        int d = Math.Max(0, duration);
        int n = Math.Max(1, tokens.Count);
        var t = new WordTiming[tokens.Count];
        for (int i = 0; i < tokens.Count; i++)
            t[i] = new WordTiming { Text = Token(text, tokens[i]), StartFrame = d * i / n, EndFrame = d * (i + 1) / n };
        return t;
    }

    /// <summary>Match tokens to aligned words by their letters and digits, group by
    /// group, and time each group from its words; null when they don't line up.</summary>
    private static WordTiming[]? AlignedTokenTimings(
        string text,
        IReadOnlyList<(int Start, int Length)> tokens,
        IReadOnlyList<WordTiming> words,
        int duration
    )
    {
        var result = new List<WordTiming>(tokens.Count);
        int tokenIndex = 0, wordIndex = 0;
        // Each pass consumes one matched group from both sequences. Any group that fails to match
        // abandons alignment entirely.
        while (tokenIndex < tokens.Count && wordIndex < words.Count)
        {
            AlignGroup? group = NextAlignedGroup(text, tokens, words, tokenIndex, wordIndex);
            if (group is not { } matched)
                return null;
            result.AddRange(TimingsForGroup(text, tokens, words, matched, duration));
            tokenIndex = matched.TokenEnd;
            wordIndex = matched.WordEnd;
        }
        // A result is accepted only when both sequences were used up and every token got exactly
        // one timing.
        return tokenIndex == tokens.Count && wordIndex == words.Count && result.Count == tokens.Count
            ? result.ToArray()
            : null;
    }

    /// <summary>
    /// Half-open ranges of tokens and of aligned words that together spell the same normalized
    /// text.
    /// </summary>
    private readonly record struct AlignGroup(int TokenStart, int TokenEnd, int WordStart, int WordEnd);

    private static AlignGroup? NextAlignedGroup(
        string text,
        IReadOnlyList<(int Start, int Length)> tokens,
        IReadOnlyList<WordTiming> words,
        int tokenStart,
        int wordStart
    )
    {
        // Normalized text builds up on both sides, appending to whichever is shorter (tokens first
        // on a tie), until the two strings agree. Example: token "Don't" against words "do", "n't"
        // gives "dont" versus "do" then "dont", so the group holds one token and two words.
        int ti = tokenStart, wi = wordStart;
        var tokenText = new StringBuilder();
        var wordText = new StringBuilder();
        while (ti < tokens.Count || wi < words.Count)
        {
            if (wi >= words.Count || (ti < tokens.Count && tokenText.Length <= wordText.Length))
            {
                tokenText.Append(NormalizedTimingText(Token(text, tokens[ti])));
                ti++;
            }
            else
            {
                wordText.Append(NormalizedTimingText(words[wi].Text));
                wi++;
            }
            // Requiring a non-empty match means a token made only of punctuation, which normalizes
            // to nothing, is merged into the next token's group rather than closing a group of its
            // own.
            if (tokenText.Length > 0 && string.Equals(tokenText.ToString(), wordText.ToString(), StringComparison.Ordinal))
            {
                // Once timings are used up, trailing punctuation-only tokens join this last group.
                while (wi >= words.Count && ti < tokens.Count && NormalizedTimingText(Token(text, tokens[ti])).Length == 0)
                    ti++;
                return new AlignGroup(tokenStart, ti, wordStart, wi);
            }
        }
        // Using up both sequences without the strings ever agreeing means no group exists here.
        return null;
    }

    private static WordTiming[] TimingsForGroup(
        string text,
        IReadOnlyList<(int Start, int Length)> tokens,
        IReadOnlyList<WordTiming> words,
        AlignGroup group,
        int duration
    )
    {
        int tokenCount = group.TokenEnd - group.TokenStart;
        int wordCount = group.WordEnd - group.WordStart;
        // A group with equal counts on both sides pairs its words and tokens one to one.
        if (tokenCount == wordCount)
        {
            var exact = new WordTiming[tokenCount];
            for (int i = 0; i < tokenCount; i++)
                exact[i] = ClampedTiming(words[group.WordStart + i], Token(text, tokens[group.TokenStart + i]), duration);
            return exact;
        }
        // Otherwise the group's combined span, from its first word's start to its last word's end,
        // is clamped into the clip and divided evenly among its tokens. Example: 10..20 over 3
        // tokens gives 10..13, 13..16 and 16..20, and the last window always ends exactly at the
        // span end.
        int clipEnd = Math.Max(0, duration);
        int start = Math.Min(Math.Max(0, words[group.WordStart].StartFrame), clipEnd);
        int end = Math.Min(Math.Max(start, words[group.WordEnd - 1].EndFrame), clipEnd);
        int span = Math.Max(0, end - start);
        var split = new WordTiming[tokenCount];
        for (int i = 0; i < tokenCount; i++)
            split[i] = new WordTiming
            {
                Text = Token(text, tokens[group.TokenStart + i]),
                StartFrame = start + span * i / tokenCount,
                EndFrame = i == tokenCount - 1 ? end : start + span * (i + 1) / tokenCount,
            };
        return split;
    }

    private static WordTiming ClampedTiming(WordTiming timing, string tokenText, int duration)
    {
        // Start is clamped into 0..duration and end into start..duration, so a window never runs
        // backwards or past the clip. With duration 30, a timing of 25..40 becomes 25..30 and
        // -5..3 becomes 0..3.
        int clipEnd = Math.Max(0, duration);
        int start = Math.Min(Math.Max(0, timing.StartFrame), clipEnd);
        int end = Math.Min(Math.Max(start, timing.EndFrame), clipEnd);
        return new WordTiming { Text = tokenText, StartFrame = start, EndFrame = end };
    }

    private static string NormalizedTimingText(string text)
    {
        // Only letters and digits survive, lowercased invariantly, so punctuation and case
        // differences between displayed and spoken text do not block a match.
        var result = new StringBuilder(text.Length);
        foreach (char ch in text)
            if (char.IsLetterOrDigit(ch))
                result.Append(char.ToLowerInvariant(ch));
        return result.ToString();
    }

    private static string Token(string text, (int Start, int Length) span) =>
        text[span.Start..(span.Start + span.Length)];

    /// <summary>The start offset and length of each whitespace-delimited token in
    /// the text — what the word-on-the-beat presets animate.</summary>
    public static List<(int Start, int Length)> WordSpans(string text)
    {
        var spans = new List<(int, int)>();
        int i = 0;
        while (i < text.Length)
        {
            // Leading and repeated whitespace is skipped, so spans never include spaces: "  Hi
            // there" yields (2, 2) and (5, 5).
            while (i < text.Length && char.IsWhiteSpace(text[i]))
                i++;
            if (i >= text.Length)
                break;
            int s = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]))
                i++;
            spans.Add((s, i - s));
        }
        return spans;
    }

    /// <summary>Prefix of <paramref name="text"/> revealed so far (per-char caption).</summary>
    private static string Typewriter(string text, int rel, int perCharFrames)
    {
        // A per-character time below 1 is raised to 1, which keeps the division defined.
        perCharFrames = Math.Max(1, perCharFrames);
        // Negative frames reveal nothing, and the count is capped at the text length: with 2
        // frames per character, frame 7 shows 3 characters.
        int n = Math.Min(text.Length, Math.Max(0, rel) / perCharFrames);
        return text.Substring(0, n);
    }

    /// <summary>0→1 over [<paramref name="start"/>, start+<paramref name="dur"/>], eased by <see cref="Smoothstep"/>.</summary>
    public static double Progress(int rel, int start, int dur) => Smoothstep(Linear(rel, start, dur));

    /// <summary>
    /// Returns 0 up to and including start and 1 from start + dur on, so a zero duration never
    /// reaches the division.
    /// </summary>
    public static double Linear(int rel, int start, int dur)
    {
        if (rel <= start)
            return 0;
        if (rel >= start + dur)
            return 1;
        return (double)(rel - start) / dur;
    }

    /// <summary>Smoothstep: gentle start, gentle settle.</summary>
    public static double Smoothstep(double t) => t * t * (3 - 2 * t);

    /// <summary>Ease-out-back: overshoots past 1.0 then settles back to 1 — the word-pop overshoot.</summary>
    public static double Overshoot(double t)
    {
        // These back-easing constants make the curve start at 0 (1 − 2.70158 + 1.70158) and end at
        // 1, peaking near 1.1 around t = 0.6; at t = 0.5 it gives about 1.088.
        double s = t - 1;
        return 1 + 2.70158 * s * s * s + 1.70158 * s * s;
    }

    /// <summary>A highlight's visibility across the word's own window: eased in
    /// over the window's start, eased back out over its end, fully on in the
    /// middle, and off outside the window. A one-frame window is fully on.</summary>
    public static double ActiveRamp(int rel, WordTiming word, int ramp)
    {
        // The window is half-open, so a token is already off on its end frame, and a window whose
        // end is not after its start never shows.
        if (rel < word.StartFrame || rel >= word.EndFrame)
            return 0;
        int span = Math.Max(1, word.EndFrame - word.StartFrame);
        if (span <= 1)
            return 1;
        // The ramp is capped at half the span, so the ease-in finishes no later than the midpoint
        // and the ease-out starts no earlier. Example: window 10..20 with ramp 6 gives r = 5;
        // frame 12 yields about 0.35, and frame 19 about 0.10 as it eases out.
        int r = Math.Min(Math.Max(1, ramp), Math.Max(1, span / 2));
        double enter = Smoothstep(Math.Min(1, (double)(rel - word.StartFrame) / r));
        double exit = Smoothstep(Math.Min(1, (double)(word.EndFrame - rel) / r));
        return Math.Min(enter, exit);
    }

    public static RGBA Lerp(RGBA a, RGBA b, double t)
    {
        // Clamping t keeps overshooting envelopes from pushing a color outside the range between
        // its two endpoints.
        t = Math.Clamp(t, 0, 1);
        return new RGBA
        {
            R = a.R + (b.R - a.R) * t,
            G = a.G + (b.G - a.G) * t,
            B = a.B + (b.B - a.B) * t,
            A = a.A + (b.A - a.A) * t,
        };
    }
}
