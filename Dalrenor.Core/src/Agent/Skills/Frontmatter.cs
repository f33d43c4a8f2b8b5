namespace Dalrenor.Core.Agent.Skills;

using System.Globalization;
using System.Text;

/// <summary>
/// Reads the YAML between the fences of a <c>SKILL.md</c>, far enough to reject a file that fails the Agent
/// Skills specification.
/// </summary>
/// <remarks>
/// This reads the part of YAML the format uses: plain, quoted and block scalars. A field with nothing after its
/// colon takes the indented lines and the list items beneath it as raw lines. Flow collections
/// (<c>[Python, PyTorch >= 2.1]</c>) are kept as raw lines too.
///
/// A block sequence may start one line under its key without being indented, so list items directly under an
/// empty field belong to that field.
///
/// Nested maps are only read through <see cref="FlatMap"/>, for <c>metadata</c>. Anchors, aliases and tags are
/// refused on <c>name</c>, <c>description</c>, <c>license</c> and <c>compatibility</c>.
/// </remarks>
internal static class Frontmatter
{
    /// <summary>
    /// The fields as text, with the lines that were indented beneath each one kept verbatim.
    /// </summary>
    public static IReadOnlyDictionary<string, Value> Parse(ReadOnlySpan<string> lines)
    {
        var fields = new Dictionary<string, Value>(StringComparer.Ordinal);
        var index = 0;

        while (index < lines.Length)
        {
            var line = lines[index];

            if (IsBlankOrComment(line))
            {
                index++;
                continue;
            }
            if (IsIndented(line))
            {
                // The field loop only starts at column zero; an indented line here means the
                // previous field's nested lines ended at a blank and resumed without a key.
                throw Error(index, "is indented where a field should start");
            }

            var separator = line.IndexOf(':');
            if (separator <= 0)
            {
                throw Error(index, "is not a 'field: value' line");
            }

            var name = line[..separator].TrimEnd([' ', '\t']);
            if (name.Length == 0 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            {
                throw Error(index, "has a field name Dalrenor cannot read ('" + SkillDocument.Shown(name) + "')");
            }

            var after = line[(separator + 1)..];
            if (after.Length > 0 && after[0] is not ('\t' or ' '))
            {
                throw Error(index, "needs a space after the colon");
            }

            var rest = after.Trim([' ', '\t']);
            var end = index + 1;
            // Lines that are blank, indented or comments, and unindented "- " items when the first line was
            // empty, all belong to this field; for "tags:" followed by "- a" and "- b" both items
            // are taken.
            while (end < lines.Length && (IsBlank(lines[end]) || IsIndented(lines[end]) || lines[end].StartsWith('#') || (rest.Length == 0 && IsListItem(lines[end]))))
            {
                end++;
            }

            // The blank lines between two fields belong to neither of them, unless a '+' block scalar keeps them.
            var keep = rest.Length > 0 && rest[0] is '|' or '>' && StripComment(rest).Contains('+');
            var stop = end;
            // Trailing blanks are dropped from the nested slice but still skipped by index = end,
            // so they never reach the next field.
            while (stop > index + 1 && (lines[stop - 1].StartsWith('#') || (!keep && IsBlank(lines[stop - 1]))))
            {
                stop--;
            }

            var nested = lines[(index + 1)..stop].ToArray();
            // Duplicates are refused rather than overwritten, so the last of two description lines
            // cannot silently win.
            if (fields.ContainsKey(name))
            {
                throw Error(index, "sets '" + name + "' a second time");
            }

            var value = ParseValue(rest, nested, index);
            // Anchors and tags are refused only on the four fields that reach the prompt or the
            // listing; on any other field the reason is kept in the Value and the field is stored.
            if (value.Unsupported is { } reason && name is "name" or "description" or "license" or "compatibility")
            {
                throw Error(index, reason);
            }

            fields[name] = value;
            // Continue from end, not stop, so the blank lines already scanned are not read again.
            index = end;
        }
        return fields;
    }

    /// <summary>
    /// The <c>key: value</c> pairs a map holds, in the order they are written.
    /// </summary>
    /// <remarks>
    /// Only used on <c>metadata</c>, which the specification defines as a flat map of strings to strings, so
    /// nothing deeper than one level is looked for here. Quoting, which that map allows, is stripped. The lines
    /// read are the map's nested lines, blanks and comments excluded.
    /// </remarks>
    public static IEnumerable<KeyValuePair<string, string>> FlatMap(IReadOnlyList<string> nested)
    {
        foreach (var raw in nested)
        {
            var line = raw.Trim([' ', '\t']);
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            var separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            // A quoted value is stripped only when its two quotes match; a lone quote or mixed
            // quotes stay as written.
            if (value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
            {
                value = value[1..^1];
            }
            yield return new KeyValuePair<string, string>(key, value);
        }
    }

    /// <summary>
    /// The value of one field, read into text or kept as the raw lines it held.
    /// </summary>
    /// <remarks>
    /// Sequences and maps are returned raw; only scalars are read into text.
    /// </remarks>
    private static Value ParseValue(string rest, string[] continuation, int line)
    {
        if (rest.Length == 0)
        {
            // Nothing on the first line means the value is what follows: a nested map or a block list.
            return continuation.Length == 0 ? new Value("", null, null) : new Value(null, continuation, null);
        }

        Value value;
        switch (rest[0])
        {
            case '>':
            case '|':
                value = new Value(BlockScalar(rest, continuation, line), null, null);
                break;
            case '"':
                value = new Value(Quoted(rest, continuation, line, '"'), null, null);
                break;
            case '\'':
                value = new Value(Quoted(rest, continuation, line, '\''), null, null);
                break;
            case '[' or '{':
                // The first line is kept with the rest so the raw lines still hold the opening
                // bracket.
                value = new Value(null, [rest, .. continuation], null);
                break;
            case '&' or '*' or '!' or '%' or '@' or '`':
                // YAML's anchors, aliases and tags change what a value means in ways Dalrenor cannot see. Refusing
                // rather than reading the text with the tag still on it keeps a skill's description, the text the
                // model reads, from carrying a '!!python' or an alias into the prompt.
                value = new Value(null, null, "uses YAML anchors, aliases or tags, which Dalrenor does not read");
                break;
            default:
                value = new Value(Plain(rest, continuation), null, null);
                break;
        }
        return value;
    }

    /// <summary>
    /// A plain scalar, which folds onto one line: the text may continue on the lines after it, with each line
    /// joined to the last by a space and every blank line in between kept as a line break.
    /// </summary>
    private static string Plain(string first, string[] continuation)
    {
        // The first line has its comment stripped before the loop, and each continuation line has
        // its own stripped inside it.
        var value = new StringBuilder(StripComment(first));
        var gap = 0;
        foreach (var raw in continuation)
        {
            var line = StripComment(raw.Trim([' ', '\t']));
            if (line.Length == 0)
            {
                gap++;
                continue;
            }
            // Each blank line between two text lines turns into one line break: "a", "", "b" reads as
            // "a\nb".
            value.Append(gap > 0 ? '\n' : ' ', Math.Max(gap, 1)).Append(line);
            gap = 0;
        }
        return value.ToString().Trim([' ', '\t']);
    }

    /// <summary>
    /// A comment is only one where the <c>#</c> starts the scalar, or is separated from the text before it.
    /// </summary>
    /// <remarks>
    /// A <c>#</c> inside the text, as in "Python#501", stays part of the value.
    /// </remarks>
    private static string StripComment(string value)
    {
        if (value.StartsWith('#'))
        {
            return "";
        }
        for (var index = 1; index < value.Length; index++)
        {
            // The check is "a '#' right after a space or tab"; a '#' at the start was handled
            // above.
            if (value[index] == '#' && value[index - 1] is '\t' or ' ')
            {
                // The cut starts one character early so the space before the '#' is dropped along
                // with the comment.
                return value[..(index - 1)].TrimEnd([' ', '\t']);
            }
        }
        return value;
    }

    /// <summary>
    /// The continuation lines of a block scalar, after removing the indentation the header allows for.
    /// </summary>
    private static string BlockScalar(string header, string[] continuation, int line)
    {
        var literal = header[0] == '|';
        var chomp = ' ';
        var indent = 0;
        // The header holds at most one chomping sign and one indentation digit, in either order;
        // "|2-" and "|-2" both read, and "|22" is refused.
        foreach (var c in StripComment(header)[1..].Trim([' ', '\t']))
        {
            if (c is '+' or '-' && chomp == ' ')
            {
                chomp = c;
            }
            else if (c is >= '1' and <= '9' && indent == 0)
            {
                indent = c - '0';
            }
            else
            {
                throw Error(line, "has a block scalar header Dalrenor cannot read");
            }
        }

        if (indent == 0)
        {
            // Otherwise the indentation of the first line with any content, which may be a line other than the
            // first.
            var first = continuation.FirstOrDefault(l => !IsBlank(l));
            // When every line is blank the indentation stays 0 and the lines pass through as
            // written.
            indent = first is null ? 0 : first.Length - first.TrimStart(' ').Length;
        }

        // A line indented less than the block keeps its text with the leading spaces removed
        // instead of being refused.
        var lines = continuation.Select(l => l.Length >= indent && l[..indent].All(c => c == ' ') ? l[indent..] : l.TrimStart(' ')).ToList();

        string value;
        if (literal)
        {
            value = string.Join('\n', lines);
        }
        else
        {
            var folded = new StringBuilder();
            var first = true;
            foreach (var content in lines)
            {
                // An empty line in a folded scalar is a line break, and the next line starts fresh
                // without a joining space.
                if (content.Length == 0)
                {
                    folded.Append('\n');
                    first = true;
                    continue;
                }
                else if (!first && content[0] is not ('\t' or ' '))
                {
                    folded.Append(' ');
                }
                else if (!first)
                {
                    folded.Append('\n');
                }
                folded.Append(content);
                first = false;
            }
            value = folded.ToString();
        }

        // Without a chomping indicator the value ends in exactly one line feed; '-' strips it and '+' keeps the
        // trailing blank lines.
        value = value.TrimEnd('\n');
        return chomp switch
        {
            '+' => value + new string('\n', Math.Max(1, Enumerable.Reverse(continuation).TakeWhile(IsBlank).Count() + 1)),
            '-' => value,
            _ => value.Length == 0 ? "" : value + "\n",
        };
    }

    /// <summary>
    /// A quoted scalar, which may open on the header and run into the lines after it.
    /// </summary>
    /// <remarks>
    /// The lines after the first are joined to it with a space, or with a line break for each blank line between
    /// them, before the quotes are read.
    /// </remarks>
    private static string Quoted(string first, string[] continuation, int line, char quote)
    {
        var joined = new StringBuilder(first);
        var gap = 0;
        foreach (var raw in continuation)
        {
            var text = raw.Trim([' ', '\t']);
            if (text.Length == 0)
            {
                gap++;
                continue;
            }
            joined.Append(gap > 0 ? '\n' : ' ', Math.Max(gap, 1)).Append(text);
            gap = 0;
        }
        var scalar = joined.ToString();

        var value = new StringBuilder();
        // Index 0 is the opening quote itself.
        var index = 1;
        for (; index < scalar.Length; index++)
        {
            var c = scalar[index];
            if (quote == '\'' && c == '\'')
            {
                // Inside single quotes '' stands for one quote; a single ' ends the value.
                if (index + 1 >= scalar.Length || scalar[index + 1] != '\'')
                {
                    break;
                }
                value.Append('\'');
                index++;
                continue;
            }
            if (quote == '"' && c == '"')
            {
                break;
            }
            if (quote == '"' && c == '\\')
            {
                // The index moves onto the escape letter, and Escape returns the escape's last
                // character for the loop's index++ to step past.
                if (++index >= scalar.Length)
                {
                    throw Error(line, "ends a quoted value with a lone backslash");
                }
                index = Escape(scalar, index, value, line);
                continue;
            }
            value.Append(c);
        }
        // Running off the end means the loop never met the closing quote.
        if (index >= scalar.Length)
        {
            throw Error(line, "has a quoted value with no closing quote");
        }

        var trailing = scalar[(index + 1)..].Trim([' ', '\t']);
        // After the closing quote only a comment may follow.
        if (trailing.Length > 0 && trailing[0] != '#')
        {
            throw Error(line, "has text after a quoted value");
        }
        return value.ToString();
    }

    /// <summary>
    /// One escape of a double-quoted scalar, at <paramref name="index"/>, leaving the index at its last character.
    /// </summary>
    private static int Escape(string scalar, int index, StringBuilder value, int line)
    {
        switch (scalar[index])
        {
            case '0': value.Append('\0'); return index;
            case 'a': value.Append('\a'); return index;
            case 'b': value.Append('\b'); return index;
            // A backslash followed by a literal tab is a tab, as in YAML.
            case '\t' or 't': value.Append('\t'); return index;
            case 'n': value.Append('\n'); return index;
            case 'v': value.Append('\v'); return index;
            case 'f': value.Append('\f'); return index;
            case 'r': value.Append('\r'); return index;
            case 'e': value.Append('\x1B'); return index;
            case ' ': value.Append(' '); return index;
            case '"': value.Append('"'); return index;
            case '/': value.Append('/'); return index;
            case '\\': value.Append('\\'); return index;
            case 'N': value.Append('\x85'); return index;
            case '_': value.Append('\xA0'); return index;
            case 'L': value.Append('\x2028'); return index;
            case 'P': value.Append('\x2029'); return index;
            case 'x': return Hex(scalar, index, 2, value, line);
            case 'u': return Hex(scalar, index, 4, value, line);
            case 'U': return Hex(scalar, index, 8, value, line);
            default:
                throw Error(line, "has an escape Dalrenor cannot read (\\" + scalar[index] + ")");
        }
    }

    private static int Hex(string scalar, int index, int digits, StringBuilder value, int line)
    {
        // The digits run from index + 1 to index + digits, so index + digits has to be a valid
        // position.
        if (index + digits >= scalar.Length
            || !int.TryParse(scalar.AsSpan(index + 1, digits), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code)
            || !Rune.IsValid(code))
        {
            throw Error(line, "has a malformed \\x, \\u or \\U escape");
        }
        value.Append(new Rune(code).ToString());
        return index + digits;
    }

    private static bool IsBlank(string line)
        => line.AsSpan().Trim(" \t").IsEmpty;

    private static bool IsBlankOrComment(string line)
        => IsBlank(line) || line.TrimStart([' ', '\t']).StartsWith('#');

    /// <summary>
    /// Whether a line starts with a tab or a space, and so belongs to the field above it.
    /// </summary>
    private static bool IsIndented(string line)
        => line.Length > 0 && line[0] is '\t' or ' ';

    private static bool IsListItem(string line)
        => line == "-" || line.StartsWith("- ", StringComparison.Ordinal);

    private static SkillFormatException Error(int index, string problem)
        => new($"Line {index + 2} of SKILL.md {problem}.");

    /// <summary>
    /// A field's text, the raw lines of a map or sequence under it, or why its value cannot be read.
    /// </summary>
    internal sealed record Value(string? Text, IReadOnlyList<string>? Nested, string? Unsupported);
}
