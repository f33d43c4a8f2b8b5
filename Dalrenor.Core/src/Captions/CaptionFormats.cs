using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dalrenor.Core.Captions;

// WHY: The exact agent-task strings the app offers and the tests prove. Every
// generation recipe starts on the SPOKEN AUDIO (never "existing" captions) and
// names the outcome the agent confirms - no on-device generator is claimed.
public static class CaptionAgentRecipes
{
    public const string MenuTitle = "Agent Mode";

    public const string MenuHelp =
        "Let Agent create captions for you. Choose a predefined task, or ask Agent in the chat.";

    public const string TranslateLabel = "Translate";

    /// <summary>
    /// Translate accepts only names in this list, compared exactly and case-sensitively.
    /// </summary>
    public static readonly string[] TranslateLanguages =
        ["Spanish", "French", "German", "Italian", "Portuguese", "Japanese", "Korean", "Chinese", "Hindi", "Arabic"];

    /// <summary>
    /// Translate entries are not listed here. They are built per language via TranslateItemId.
    /// </summary>
    public static IReadOnlyList<(string Id, string Label)> Primary { get; } =
        [(FillerId, FillerLabel), (NamesId, NamesLabel), (EmojiId, EmojiLabel)];

    /// <summary>Shared start: the generation request the other recipes refine.</summary>
    public const string Prefix =
        "If the timeline has no captions yet, transcribe the spoken audio and add captions on word boundaries first. Then ";

    /// <summary>Honesty half: Translate exists only because the agent holds the
    /// caption text; the on-device Generate list has no such entry.</summary>
    public const string TranslateHonesty =
        " On-device Generate uses English Whisper only; this recipe translates existing caption text via the agent.";

    public const string FillerId = "filler";
    public const string NamesId = "names";
    public const string EmojiId = "emoji";
    public const string TranslateIdPrefix = "translate:";

    public const string FillerLabel = "Remove filler words";
    public const string NamesLabel = "Fix names & jargon";
    public const string EmojiLabel = "Add emoji";

    public const string FillerTask =
        "remove filler words (um, uh, er, like, you know) from the captions, keeping each caption's timing unchanged.";

    public const string NamesTask =
        "fix any misspelled names, brand names, or technical jargon in the captions using the surrounding context, keeping timing unchanged.";

    public const string EmojiTask =
        "add relevant emoji to the captions, keeping the text and timing otherwise unchanged.";

    public static string TranslateItemId(string language) => TranslateIdPrefix + language;

    /// <summary>Exact recipe text by id; throws on an unknown id.</summary>
    public static string PromptFor(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Recipe id is required.", nameof(id));
        // The prefix is checked before the switch, so "translate:" with an unlisted language
        // throws from Translate, not from the unknown-id case.
        if (id.StartsWith(TranslateIdPrefix, StringComparison.Ordinal))
            return Translate(id[TranslateIdPrefix.Length..]);
        return id switch
        {
            FillerId => Compose(FillerTask),
            NamesId => Compose(NamesTask),
            EmojiId => Compose(EmojiTask),
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown caption agent recipe."),
        };
    }

    public static string Translate(string language)
    {
        if (Array.IndexOf(TranslateLanguages, language) < 0)
            throw new ArgumentOutOfRangeException(nameof(language), language, "Unknown translate language.");
        return Compose($"translate the captions to {language}, keeping each caption's timing unchanged.") + TranslateHonesty;
    }

    public static string Compose(string task) => Prefix + task;
}

/// <summary>One caption cue: times always stored in seconds.</summary>
public sealed class CaptionEntry
{
    public int Index { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public string Text { get; set; } = "";
}

public sealed class CaptionParseResult
{
    public List<CaptionEntry> Entries { get; } = new();
    public List<string> Warnings { get; } = new();
}

// WHY: SRT and WebVTT differ on two joints only (ms separator, bare-M:SS on
// input), so the text splits and times have exactly one implementation.
internal static class CaptionTimecode
{
    /// <summary>
    /// Parses [h:]mm:ss[,ms|.ms] (VTT also accepts bare M:SS); rejects
    /// out-of-range components.
    /// </summary>
    public static bool TryParse(string? token, out double seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(token))
            return false;
        var parts = token.Trim().Split(':');
        if (parts.Length is < 2 or > 3)
            return false;
        var secondsPart = parts[^1];
        var fraction = 0.0;
        // Either comma (SRT) or dot (VTT) is accepted as the separator.
        var dot = secondsPart.IndexOfAny(new[] { ',', '.' });
        if (dot >= 0)
        {
            var ms = secondsPart[(dot + 1)..];
            secondsPart = secondsPart[..dot];
            if (ms.Length == 0 || !AllAsciiDigits(ms))
                return false;
            // The fraction is scaled by its own digit count, so ".5" and ",500" both give 0.5
            // seconds.
            fraction = double.Parse(ms, CultureInfo.InvariantCulture) / Math.Pow(10, ms.Length);
        }
        // NumberStyles.None rejects signs and spaces. Seconds and minutes cap at 59.
        if (!TryParseComponent(secondsPart, out var s) || s > 59)
            return false;
        if (!TryParseComponent(parts[^2], out var m) || m > 59)
            return false;
        var h = 0;
        // Hours are not range-checked. For example, "01:02:03,5" gives 3723.5 seconds.
        if (parts.Length == 3 && !TryParseComponent(parts[0], out h))
            return false;
        seconds = h * 3600.0 + m * 60.0 + s + fraction;
        return true;
    }

    /// <summary>hh:mm:ss + separator + ms, rounded to the millisecond; negative
    /// times clamp to zero.</summary>
    public static string Format(double seconds, char millisecondSeparator)
    {
        // Rounds half away from zero to whole milliseconds. For example, 3723.5 formats as
        // 01:02:03,500. Hours are not wrapped, so they may exceed two digits.
        var totalMs = (long)Math.Round(seconds * 1000.0, MidpointRounding.AwayFromZero);
        if (totalMs < 0)
            totalMs = 0;
        var h = totalMs / 3_600_000;
        var m = totalMs / 60_000 % 60;
        var s = totalMs / 1_000 % 60;
        var ms = totalMs % 1_000;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{h:00}:{m:00}:{s:00}{millisecondSeparator}{ms:000}");
    }

    private static bool TryParseComponent(string? text, out int value) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    private static bool AllAsciiDigits(string? text)
    {
        foreach (var c in text!)
        {
            if (c is < '0' or > '9')
                return false;
        }
        return true;
    }
}

// SRT/VTT shared text splitting: split CRLF and lone-CR content on LF, group
// contiguous non-blank lines into blocks.
internal static class CueBlocks
{
    public sealed record Block(int LineNumber, List<string> Lines);

    public static List<Block> Split(string content)
    {
        var blocks = new List<Block>();
        // A leading BOM is removed, and CRLF is replaced before lone CR, so one line break never
        // becomes two.
        var normalized = content.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        List<string>? current = null;
        var currentStart = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            // Lines that hold only whitespace also end a block. Runs of blank lines produce no
            // empty blocks.
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                if (current is not null)
                {
                    blocks.Add(new Block(currentStart, current));
                    current = null;
                }
                continue;
            }
            if (current is null)
            {
                current = new List<string>();
                // LineNumber is 1-based and counts normalized lines, which is used for warnings.
                currentStart = i + 1;
            }
            current.Add(lines[i]);
        }
        if (current is not null)
            blocks.Add(new Block(currentStart, current));
        return blocks;
    }

    /// <summary>Parses the timing line: start <c>--></c> end, tolerating
    /// positional settings after the end time.</summary>
    public static bool TryParseTimingLine(string line, out double startSeconds, out double endSeconds)
    {
        startSeconds = 0;
        endSeconds = 0;
        var arrow = line.IndexOf("-->", StringComparison.Ordinal);
        if (arrow < 0)
            return false;
        var start = FirstToken(line[..arrow]);
        // Only the first token after the arrow is parsed, so cue settings after the end time are
        // skipped.
        var end = FirstToken(line[(arrow + 3)..]);
        return CaptionTimecode.TryParse(start, out startSeconds)
            && CaptionTimecode.TryParse(end, out endSeconds);
    }

    private static string FirstToken(string text)
    {
        var trimmed = text.Trim();
        var space = trimmed.IndexOfAny(new[] { ' ', '\t' });
        return space < 0 ? trimmed : trimmed[..space];
    }
}
