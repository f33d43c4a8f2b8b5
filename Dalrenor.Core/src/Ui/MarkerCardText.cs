/*
 * Shapes text for marker cards: a default name for audio moments, a kind badge that is hidden when
 * the name already shows the kind, note text with repeated segments removed, and a start–end
 * timecode range. The range shortens the end time by dropping leading groups it shares with the
 * start. Everything works on plain strings.
 */
namespace Dalrenor.Core.Ui;

/// <summary>
/// Plain text shaping for the inspector's "moments on this clip" cards:
/// de-duplicated note lines, tidy timecode ranges, and a distinct kind badge.
/// All deterministic and UI-thread-free; no WPF types.
/// </summary>
public static class MarkerCardText
{
    /// <summary>Separator between a card's joined meta parts (kind · track · time).</summary>
    public const string Separator = " · ";

    /// <summary>
    /// Both colon and semicolon count as group separators, so timecodes that mix or swap them still
    /// split into groups.
    /// </summary>
    private static readonly char[] TimecodeSeparators = [':', ';'];

    /// <summary>
    /// Default name for a retained audio moment, with its source track when known
    /// ("Audio moment (Track 2)").
    /// </summary>
    public static string AudioMomentName(string? trackLabel) =>
        string.IsNullOrEmpty(trackLabel) ? "Audio moment" : $"Audio moment ({trackLabel})";

    /// <summary>
    /// The user-facing kind badge: the trimmed kind display name, or null when it is
    /// empty or the shown name already starts with it.
    /// </summary>
    public static string? KindLabel(string? name, string kindDisplayName)
    {
        var kind = kindDisplayName?.Trim();
        if (string.IsNullOrEmpty(kind))
        {
            return null;
        }

        var shown = name?.Trim();
        // The prefix test ignores case. Example: name "Chapter 1" with kind "Chapter" gives null,
        // while name "Intro" gives "Chapter".
        if (!string.IsNullOrEmpty(shown) &&
            shown.StartsWith(kind, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return kind;
    }

    /// <summary>
    /// Strips line segments (split on ·) that merely repeat text the card already shows
    /// elsewhere, plus duplicate segments within a line. Surviving segments are joined
    /// with the separator and lines with a space. Null means nothing is worth a line.
    /// </summary>
    public static string? DistinctNote(string? note, params string?[] shownElsewhere)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return null;
        }

        // Values shown elsewhere are trimmed and compared ignoring case. Null or blank ones are
        // skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in shownElsewhere)
        {
            var norm = item?.Trim();
            if (!string.IsNullOrEmpty(norm))
            {
                seen.Add(norm);
            }
        }

        var outLines = new List<string>();
        // CRLF is turned into LF before splitting on LF, so Windows line endings leave no stray
        // carriage returns. Trim removes any that remain.
        foreach (var rawLine in note.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var parts = new List<string>();
            foreach (var raw in rawLine.Split('·'))
            {
                var part = raw.Trim();
                // Example: a note of "Chapter · Intro · intro" with "Chapter" shown elsewhere
                // keeps only "Intro". The check for duplicates within a line also ignores case,
                // and the first spelling wins.
                if (part.Length == 0 || seen.Contains(part) ||
                    parts.Exists(p => string.Equals(p, part, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                parts.Add(part);
            }

            if (parts.Count > 0)
            {
                outLines.Add(string.Join(Separator, parts));
            }
        }

        // Lines that keep at least one segment are joined with single spaces into one line of card
        // text.
        return outLines.Count == 0 ? null : string.Join(" ", outLines);
    }

    /// <summary>
    /// "0:00:01:09 – 05:24" from two HH:MM:SS:FF timecodes; an empty end or one equal
    /// to the start keeps the bare start.
    /// </summary>
    public static string FormatRange(string start, string? end)
    {
        // The start and end are compared ordinally, so "0:00:01:09" and "0:00:01;09" still count
        // as a range.
        if (string.IsNullOrEmpty(end) || string.Equals(start, end, StringComparison.Ordinal))
        {
            return start;
        }

        return start + " – " + CompactEnd(start, end);
    }

    /// <summary>
    /// Drop leading timecode groups the end shares with the start (keeping at least
    /// the last two groups). Mismatched shapes or fewer than two groups pass through
    /// untouched.
    /// </summary>
    public static string CompactEnd(string start, string end)
    {
        var startParts = start.Split(TimecodeSeparators);
        var endParts = end.Split(TimecodeSeparators);
        if (startParts.Length != endParts.Length || endParts.Length < 2)
        {
            return end;
        }

        // By default every group before the last two is shared, so the last two groups are always
        // kept.
        var firstDiff = endParts.Length - 2;
        for (var i = 0; i < endParts.Length - 2; i++)
        {
            if (!string.Equals(startParts[i], endParts[i], StringComparison.Ordinal))
            {
                firstDiff = i;
                break;
            }
        }

        var cut = 0;
        for (var i = 0; i < firstDiff; i++)
        {
            // Each step moves cut just past the next separator in end, skipping firstDiff leading
            // groups. Example: start "0:00:01:09" and end "0:00:05:24" share groups 0 and 1, so
            // firstDiff is 2 and the result is "05:24".
            cut = end.IndexOfAny(TimecodeSeparators, cut) + 1;
        }

        return end[cut..];
    }
}
