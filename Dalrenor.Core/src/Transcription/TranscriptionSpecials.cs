namespace Dalrenor.Core.Transcription;

/// <summary>
/// Local ASR emits bracketed model control tokens (<c>[_BEG_]</c>, <c>[_TT_12]</c>,
/// <c>[_EOT_]</c>, <c>&lt;|startoftranscript|&gt;</c>, …) as directive words. They
/// are not narration and must never reach the transcript index, cut plans, or
/// captions.
/// </summary>
public static class TranscriptionSpecials
{
    /// <summary>True when a token is a whisper/bracket control marker rather than spoken text.</summary>
    public static bool IsSpecialToken(string? text)
    {
        // Blank or null text counts as special, so filtering drops empty tokens as well.
        if (string.IsNullOrWhiteSpace(text))
            return true;
        var t = text.Trim();
        if (t.StartsWith("<|", StringComparison.Ordinal) && t.EndsWith("|>", StringComparison.Ordinal))
            return true;
        if (t.StartsWith("[_", StringComparison.Ordinal) && t.EndsWith("_]", StringComparison.Ordinal))
            return true;
        // Any standalone bracketed directive worth keeping out of captions.
        if (t.Length >= 2 && t[0] == '[' && t[^1] == ']')
            return true;
        return false;
    }

    /// <summary>Remove embedded special tokens from prose so <c>text</c> fields stay clean.</summary>
    public static string StripSpecialTokens(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        // Splitting on whitespace also collapses runs of spaces and newlines into single spaces in
        // the result.
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !IsSpecialToken(p));
        return string.Join(" ", parts);
    }
}
