/*
 * Parses WebVTT text into caption entries plus warnings, and writes entries back out as WebVTT.
 * Parse splits the content into blank-line-separated blocks and strips the header line. It skips
 * the header, NOTE, STYLE and REGION blocks and hands every other block to ParseCueBlock. That
 * method locates the timing line, validates it, takes an optional numeric identifier and joins the
 * remaining lines as cue text. Malformed cues are recorded as warnings and skipped, so the parse
 * itself never fails on bad cues.
 */
using System.Globalization;
using System.Text;

namespace Dalrenor.Core.Captions;

/// <summary>
/// WebVTT subtitle parser and serializer.
///
/// WebVTT shares SRT's cue structure (blank-line separation, start -->
/// end timing line, advisory cue numbers) but uses a '.' millisecond
/// separator, allows short timestamps ('m:ss.mmm'), and begins with a
/// 'WEBVTT' header block. Styling is delivered through STYLE/REGION
/// blocks and inline cue settings; Dalrenor re-styles captions itself, so
/// those are skipped here rather than stored.
/// </summary>
public static class VttParser
{
    public static CaptionParseResult Parse(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var result = new CaptionParseResult();
        var blocks = CueBlocks.Split(content);

        // The header test is ordinal and case-sensitive. Without it every block, including the
        // first, is parsed as a cue.
        bool hasHeader = blocks.Count > 0 && blocks[0].Lines[0].StartsWith("WEBVTT", StringComparison.Ordinal);
        if (!hasHeader)
        {
            result.Warnings.Add("Missing WEBVTT header; attempting tolerant parse.");
        }

        for (int b = 0; b < blocks.Count; b++)
        {
            var block = blocks[b];
            var blockLines = block.Lines;
            int blockLineNumber = block.LineNumber;
            // The first block is the header. Its first line is dropped and the line number is
            // advanced so warnings still point at the right line. The rest is parsed as a cue only
            // if it contains a timing line, which covers a cue written directly under the header
            // with no blank line.
            if (b == 0 && hasHeader)
            {
                // Drop the 'WEBVTT' line itself (and any header metadata on
                // that line) before treating the rest as a normal block.
                blockLines = blockLines.Skip(1).ToList();
                blockLineNumber++;
                if (!blockLines.Any(l => l.Contains("-->", StringComparison.Ordinal)))
                {
                    continue;
                }
            }

            var first = blockLines[0].TrimStart();
            // Comment, style and region blocks are skipped without a warning, since their content
            // is not stored.
            if (first.StartsWith("NOTE", StringComparison.Ordinal) ||
                first.StartsWith("STYLE", StringComparison.Ordinal) ||
                first.StartsWith("REGION", StringComparison.Ordinal))
            {
                continue;
            }

            ParseCueBlock(blockLines, blockLineNumber, result);
        }
        return result;
    }

    /// <summary>Serialize entries as a WebVTT document.</summary>
    public static string Serialize(IReadOnlyList<CaptionEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Output starts with the header line and a blank line so that the first cue forms its own
        // block on re-parse.
        var sb = new StringBuilder("WEBVTT\n\n");
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Entries with a non-positive Index are numbered by their position, counting from 1.
            sb.Append(entry.Index > 0 ? entry.Index : i + 1).Append('\n');
            sb.Append(CaptionTimecode.Format(entry.StartSeconds, '.'))
              .Append(" --> ")
              .Append(CaptionTimecode.Format(entry.EndSeconds, '.'))
              .Append('\n');
            // The text's line endings are normalized to '\n' to match the rest of the output.
            sb.Append(SrtParser.NormalizeNewlines(entry.Text)).Append('\n');
            sb.Append('\n');
        }
        return sb.ToString();
    }

    private static void ParseCueBlock(
        List<string> lines,
        int lineNumber,
        CaptionParseResult result)
    {
        // Only the first line containing "-->" is treated as the timing line. Any lines after it,
        // including later "-->" lines, become cue text.
        int timingIndex = lines.FindIndex(l => l.Contains("-->", StringComparison.Ordinal));
        if (timingIndex < 0)
        {
            result.Warnings.Add(
                $"Line {lineNumber}: skipped cue block without a '-->' timing line.");
            return;
        }
        if (!CueBlocks.TryParseTimingLine(lines[timingIndex], out double start, out double end))
        {
            result.Warnings.Add(
                $"Line {lineNumber + timingIndex}: skipped cue with unparsable timing line " +
                $"'{lines[timingIndex].Trim()}'.");
            return;
        }
        // Cues with zero or negative length are rejected with a warning that points at the timing
        // line.
        if (end <= start)
        {
            result.Warnings.Add(
                $"Line {lineNumber + timingIndex}: skipped cue whose end time is not after " +
                "its start time.");
            return;
        }

        int parsedNumber = 0;
        if (timingIndex == 1)
        {
            // A non-numeric identifier is silently ignored, because WebVTT allows text
            // identifiers. With NumberStyles.None, signs and surrounding symbols also fail, and
            // TryParse then leaves parsedNumber at 0.
            int.TryParse(lines[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out parsedNumber);
        }
        else if (timingIndex > 1)
        {
            result.Warnings.Add(
                $"Line {lineNumber}: ignored {timingIndex - 1} unexpected line(s) before the " +
                "cue timing line.");
        }

        // A cue needs at least one line after the timing line; a block with only a timing line is
        // skipped.
        var textLines = lines.Skip(timingIndex + 1).ToList();
        if (textLines.Count == 0)
        {
            result.Warnings.Add($"Line {lineNumber + timingIndex}: skipped cue with no text.");
            return;
        }

        // Without a positive identifier, the index is the entry's position among accepted cues. A
        // cue accepted third gets 3 even if earlier cues were skipped.
        result.Entries.Add(new CaptionEntry
        {
            Index = parsedNumber > 0 ? parsedNumber : result.Entries.Count + 1,
            StartSeconds = start,
            EndSeconds = end,
            Text = string.Join('\n', textLines),
        });
    }
}
