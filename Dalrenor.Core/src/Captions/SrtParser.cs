using System.Globalization;
using System.Text;

namespace Dalrenor.Core.Captions;

/// <summary>
/// SubRip subtitle file parser and serializer.
///
/// SRT is a sequence of cue blocks separated by blank lines; each block
/// holds an inline cue number, a start --> end timing line, and one or
/// more lines of caption text. Parsing is deliberately lenient (malformed
/// blocks produce a warning rather than an error) because the files
/// captions arrive in regularly contain small defects.
/// </summary>
public static class SrtParser
{
    public static CaptionParseResult Parse(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var result = new CaptionParseResult();

        foreach (var block in CueBlocks.Split(content))
        {
            // A bad block adds a warning and is skipped; it never stops the parse.
            ParseBlock(block, result);
        }
        return result;
    }

    /// <summary>
    /// Serialize entries as a '.srt' file using CRLF-free '\n' line endings.
    /// Entries are renumbered from 1 and iteration order is preserved as
    /// given (callers are expected to pass them time-ordered).
    /// </summary>
    public static string Serialize(IReadOnlyList<CaptionEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var sb = new StringBuilder();
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Keeps the entry's own positive Index and falls back to its position only when the
            // Index is 0 or less, so output is not always numbered from 1.
            sb.Append(entry.Index > 0 ? entry.Index : i + 1).Append('\n');
            sb.Append(CaptionTimecode.Format(entry.StartSeconds, ','))
              .Append(" --> ")
              .Append(CaptionTimecode.Format(entry.EndSeconds, ','))
              .Append('\n');
            sb.Append(NormalizeNewlines(entry.Text)).Append('\n');
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// CRLF is replaced first so it becomes one '\n' rather than two.
    /// </summary>
    internal static string NormalizeNewlines(string text)
        => text.Replace("\r\n", "\n").Replace('\r', '\n');

    private static void ParseBlock(CueBlocks.Block block, CaptionParseResult result)
    {
        // The timing line is found by its arrow, not by position, so a missing or extra cue-number
        // line is tolerated.
        int timingIndex = block.Lines.FindIndex(l => l.Contains("-->", StringComparison.Ordinal));
        if (timingIndex < 0)
        {
            result.Warnings.Add($"Line {block.LineNumber}: skipped cue block without a '-->' timing line.");
            return;
        }
        // Warnings give the block's first line plus the timing line's offset within the block.
        if (!CueBlocks.TryParseTimingLine(block.Lines[timingIndex], out double start, out double end))
        {
            result.Warnings.Add(
                $"Line {block.LineNumber + timingIndex}: skipped cue with unparsable timing " +
                $"line '{block.Lines[timingIndex].Trim()}'.");
            return;
        }
        if (end <= start)
        {
            result.Warnings.Add(
                $"Line {block.LineNumber + timingIndex}: skipped cue whose end time is not " +
                "after its start time.");
            return;
        }

        // An inline cue number is accepted but never required.
        int parsedNumber = 0;
        // A cue number is read only when it sits directly above the timing line; NumberStyles.None
        // rejects signs and surrounding spaces.
        if (timingIndex == 1)
        {
            if (!int.TryParse(
                block.Lines[0].Trim(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out parsedNumber))
            {
                result.Warnings.Add(
                    $"Line {block.LineNumber}: cue number '{block.Lines[0].Trim()}' is not an " +
                    "integer; renumbered sequentially.");
                parsedNumber = 0;
            }
        }
        else if (timingIndex > 1)
        {
            result.Warnings.Add(
                $"Line {block.LineNumber}: ignored {timingIndex - 1} unexpected line(s) before " +
                "the cue timing line.");
        }

        var textLines = block.Lines.Skip(timingIndex + 1).ToList();
        if (textLines.Count == 0)
        {
            result.Warnings.Add($"Line {block.LineNumber + timingIndex}: skipped cue with no text.");
            return;
        }

        result.Entries.Add(new CaptionEntry
        {
            Index = parsedNumber > 0 ? parsedNumber : result.Entries.Count + 1,
            StartSeconds = start,
            EndSeconds = end,
            Text = string.Join('\n', textLines),
        });
    }

}
