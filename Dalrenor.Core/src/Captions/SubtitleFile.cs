using System.Text;
using System.Text.RegularExpressions;

namespace Dalrenor.Core.Captions;

/// <summary>
/// Import front end for subtitle files: '.srt' (SubRip) and '.vtt'
/// (WebVTT). Every caller (the editor's import command, automated tests)
/// goes through 'Read'/'Parse' so a single extension change here
/// propagates everywhere.
/// </summary>
public static class SubtitleFile
{
    public static readonly IReadOnlyList<string> SupportedExtensions =
    [
        ".srt", ".vtt",
    ];

    public static bool IsSubtitleExtension(string? extension)
        => extension is not null && SupportedExtensions.Contains(
            extension.Trim().ToLowerInvariant(), StringComparer.Ordinal);

    public static CaptionParseResult Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
            throw new InvalidDataException("subtitle file not found: " + Path.GetFileName(path));
        return Parse(File.ReadAllBytes(path), Path.GetExtension(path));
    }

    /// <summary>
    /// Parse raw file bytes for the given extension ('.srt' or '.vtt',
    /// case-insensitive). Text is decoded as UTF-8 when valid, otherwise
    /// as ISO-8859-1 so legacy captions never fail to import. Styling
    /// markup is stripped and inline cue settings are ignored; text
    /// effects are an export concern, not a caption-content concern.
    /// </summary>
    public static CaptionParseResult Parse(byte[] bytes, string? extension)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        string ext = extension?.Trim().ToLowerInvariant() ?? "";
        if (!IsSubtitleExtension(ext))
            throw new InvalidDataException(
                "'" + ext + "' subtitles are not supported. Use SRT or WebVTT.");

        string text = DecodeText(bytes);
        var raw = ext == ".vtt" ? VttParser.Parse(text) : SrtParser.Parse(text);

        var result = new CaptionParseResult();
        result.Warnings.AddRange(raw.Warnings);
        foreach (var entry in raw.Entries)
        {
            string cleaned = StripMarkup(entry.Text);
            // A cue that holds only markup becomes empty and is dropped without a warning.
            if (cleaned.Length == 0) continue;
            entry.Text = cleaned;
            result.Entries.Add(entry);
        }
        // A file with no usable cues is an error even though the parsers themselves only warn.
        if (result.Entries.Count == 0)
            throw new InvalidDataException("subtitle file contains no cues.");
        return result;
    }

    /// <summary>
    /// Timeline span needed to hold the given entries: the maximum end
    /// time, or 0 when the list is empty.
    /// </summary>
    public static double DurationSeconds(IReadOnlyList<CaptionEntry> entries)
        => entries.Count == 0 ? 0.0 : Math.Max(0.0, entries.Max(e => e.EndSeconds));

    internal static string DecodeText(byte[] bytes)
    {
        try
        {
            // Throws on invalid bytes so the Latin-1 fallback can run; Latin-1 maps every byte, so
            // decoding never fails.
            string utf8 = new UTF8Encoding(false, true).GetString(bytes);
            // A leading BOM is removed so it never ends up in the first header or cue number.
            return utf8.Length > 0 && utf8[0] == '\uFEFF' ? utf8[1..] : utf8;
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    private static readonly Regex MarkupPattern =
        new(@"<[^<>]*>|\{[^{}]*\}", RegexOptions.Compiled);

    internal static string StripMarkup(string text)
    {
        // When there is no markup the text is only trimmed at its ends; blank inner lines are
        // kept.
        if (string.IsNullOrEmpty(text) || (!text.Contains('<') && !text.Contains('{')))
            return text.Trim();
        string stripped = MarkupPattern.Replace(text, "");
        // After stripping, every line is trimmed and empty lines are removed.
        return string.Join('\n', stripped.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
    }
}
