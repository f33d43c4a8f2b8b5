namespace Dalrenor.Core.Agent.Skills;

using System.Text;

// One SKILL.md: the instructions a host loads into a working session so the model can follow a procedure.  A skill is
// text, not a program: it is read, offered to the model on request, and never run by the model.  What the procedure
// does happens through Dalrenor's own tools, which do their own checking, so a skill that says something wrong can ask
// for the wrong action but cannot execute one.
//
// The format is a --- frontmatter block of simple key-value lines, then the instructions in Markdown.  Parsing is
// deliberately small and strict about what it reads.
public sealed class SkillDocument
{
    public const int MaxNameLength = 64;
    public const int MaxDescriptionLength = 1024;
    public const int MaxCompatibilityLength = 500;

    // The largest SKILL.md a skill may have.  A cap is what makes "read the whole file, then decode it" safe to do
    // the naive way.
    public const int MaxFileBytes = 65536;

    public const string FileName = "SKILL.md";

    /// <summary>
    /// throwOnInvalidBytes makes bad bytes raise DecoderFallbackException rather than becoming
    /// U+FFFD, which Parse(byte[]) turns into an error result. GetString does not strip a BOM;
    /// ParseCore does that.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string Body { get; init; }
    public string? License { get; init; }
    public string? Compatibility { get; init; }

    // Nested metadata (metadata: under frontmatter), flattened to strings.
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();

    // Frontmatter names the standard does not define.  A rare key (a vendor extension) is tolerated and reported,
    // never rejected.
    public IReadOnlyList<string> IgnoredFields { get; init; } = [];

    // The name is the skill's identity.
    // This checks the limits the standard states: 1-64 characters, lowercase letters a-z, digits and hyphens;
    // no leading, trailing or doubled hyphens.  A folder name and the frontmatter name must agree.
    public static bool IsValidName(string name) => NameProblem(name) is null;

    // Null when the name is usable; otherwise the reason.
    public static string? NameProblem(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "SKILL.md needs a name.";
        }
        // Length is checked before the characters, so a name that is both too long and badly
        // formed reports the length.
        if (name.Length > MaxNameLength)
        {
            return $"The name is {name.Length} characters; the limit is {MaxNameLength}.";
        }
        // ASCII only, because the name is also what the model and the chat say the skill is called.
        foreach (var c in name)
        {
            if (c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))
            {
                return $"The name '{Shown(name)}' may use only lowercase letters a-z, digits and hyphens.";
            }
        }
        // By this point the name is non-empty, so indexing the first and last characters is in
        // range.
        if (name[0] == '-' || name[^1] == '-')
        {
            return $"The name '{Shown(name)}' cannot start or end with a hyphen.";
        }
        if (name.Contains("--", StringComparison.Ordinal))
        {
            return $"The name '{Shown(name)}' cannot have two hyphens in a row.";
        }
        return null;
    }

    // Parses the text of a SKILL.md.  Given folderName, the name must equal the file's own folder, because a
    // loader that let one be loaded as the other would route /name to text that claims a different one.
    // Null skips that check; the empty string is compared like any other folder name.
    public static SkillParseResult Parse(byte[] bytes, string? folderName)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The cap is enforced before anything is decoded: a skill that is too big is refused, it is never cut to fit
        // and the rest left out.
        if (bytes.Length > MaxFileBytes)
        {
            // Size is judged on raw bytes, not characters. A file of exactly 65536 bytes is
            // accepted.
            return SkillParseResult.Fail(TooLarge(bytes.Length));
        }
        string text;
        try
        {
            text = StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return SkillParseResult.Fail("SKILL.md is not UTF-8 text.");
        }
        return Parse(text, folderName);
    }

    // Parses text already decoded.
    // `folderName` semantics match `Parse(byte[], string?)`: null skips the folder-name check; "" is "folder named empty".
    public static SkillParseResult Parse(string text, string? folderName)
    {
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            // Only SkillFormatException becomes a failed result. Any other exception propagates to
            // the caller.
            return SkillParseResult.Success(ParseCore(text, folderName));
        }
        catch (SkillFormatException failure)
        {
            return SkillParseResult.Fail(failure.Message);
        }
    }

    // The message for a file over the cap, shared so every reader says it the same way.
    public static string TooLarge(long bytes) =>
        $"SKILL.md is {(bytes + 1023) / 1024:N0} KB; the limit is {MaxFileBytes / 1024} KB.";

    // A value made safe to show in a message: control characters become '?', and anything past MaxNameLength
    // characters is cut off with an ellipsis.
    public static string Shown(string value)
    {
        var shown = new StringBuilder();
        foreach (var c in value)
        {
            // The cut happens only when a character remains after 64 have been written. A
            // 64-character value is shown whole, and a 65-character one becomes 64 characters plus
            // '…'.
            if (shown.Length >= MaxNameLength)
            {
                return shown.Append('…').ToString();
            }
            // Control characters are replaced so a value echoed in an error cannot add lines or
            // terminal codes.
            shown.Append(char.IsControl(c) ? '?' : c);
        }
        return shown.ToString();
    }

    private static SkillDocument ParseCore(string text, string? folderName)
    {
        // A UTF-8 BOM (EF BB BF) is noise at the start of a text file and must not become part of the first key.
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }
        // Checked after the BOM strip and before splitting, so no field or body can carry a NUL.
        if (text.Contains('\0'))
        {
            throw new SkillFormatException("SKILL.md contains a NUL character, so it is not a text file.");
        }

        // All line endings are normalized first, so CRLF files close the frontmatter the same way
        // LF files do. Trailing spaces or tabs on the --- lines are allowed, but leading ones are
        // not.
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        if (lines.Length == 0 || lines[0].TrimEnd(' ', '\t') != "---")
        {
            throw new SkillFormatException(
                "SKILL.md must start with a --- line, then the name and description fields, then another --- line.");
        }
        int close = -1;
        // The first later --- line closes the frontmatter, so a --- inside the body does not
        // change it. If it is on the second line, the frontmatter is empty and name is reported
        // missing.
        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i].TrimEnd(' ', '\t') == "---")
            {
                close = i;
                break;
            }
        }
        if (close < 0)
        {
            throw new SkillFormatException("The frontmatter has no closing --- line.");
        }

        // Only the lines strictly between the two markers are given to Frontmatter.Parse.
        var fields = Frontmatter.Parse(lines.AsSpan(1, close - 1));

        var name = RequiredText(fields, "name", "SKILL.md needs a name.");
        var problem = NameProblem(name);
        if (problem is not null)
        {
            throw new SkillFormatException(problem);
        }
        // Ordinal comparison, so the folder must match in case as well. The name has already
        // passed NameProblem, so a folder with uppercase letters can never match.
        if (folderName is not null && name != folderName)
        {
            throw new SkillFormatException(
                $"The name '{Shown(name)}' does not match its folder '{Shown(folderName)}'. A skill's name and folder must be the same.");
        }

        // A description that is only whitespace is treated the same as a missing one.
        var description = RequiredText(fields, "description", "SKILL.md needs a description.").Trim();
        if (description.Length == 0)
        {
            throw new SkillFormatException("SKILL.md needs a description.");
        }
        // Counts Unicode scalar values, not UTF-16 units, so an emoji written as a surrogate pair
        // counts as 1 toward the 1024 limit, not 2.
        int described = CountChars(description);
        if (described > MaxDescriptionLength)
        {
            throw new SkillFormatException(
                $"The description is {described:N0} characters; the limit is {MaxDescriptionLength:N0}.");
        }

        var compatibility = OptionalText(fields, "compatibility")?.Trim();
        int wrote;
        // wrote is assigned only when the field is present. A compatibility that is present but
        // blank after trimming is rejected as 0 characters rather than treated as absent.
        if (compatibility is not null && ((wrote = CountChars(compatibility)) > MaxCompatibilityLength || wrote == 0))
        {
            throw new SkillFormatException(
                $"The compatibility field is {wrote:N0} characters; it must be 1 to {MaxCompatibilityLength}.");
        }

        var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        if (fields.TryGetValue("metadata", out var nested) && nested.Nested is { } nestedKeys)
        {
            foreach (var (metadataKey, metadataValue) in Frontmatter.FlatMap(nestedKeys))
            {
                // A later key overwrites an earlier one with the same flattened name.
                metadata[metadataKey] = metadataValue;
            }
        }

        // Everything after the closing line, joined with '\n' and trimmed. It may be empty; no
        // body is required.
        var body = string.Join('\n', lines.AsSpan(close + 1).ToArray()).Trim();
        return new SkillDocument
        {
            Name = name,
            Description = description,
            Body = body,
            License = OptionalText(fields, "license")?.Trim(),
            Compatibility = compatibility,
            Metadata = metadata,
            IgnoredFields = fields.Keys
                .Where(k => k is not ("name" or "description" or "license" or "compatibility" or "metadata"))
                .ToArray(),
        };
    }

    private static string RequiredText(
        IReadOnlyDictionary<string, Frontmatter.Value> fields,
        string key,
        string missing)
    {
        if (!fields.TryGetValue(key, out var value))
        {
            throw new SkillFormatException(missing);
        }
        // Also used for required keys that are present, so a list or map under name or description
        // fails with the shape message rather than the missing one.
        return value.Text ?? throw new SkillFormatException(
            $"The {key} field must be text, not a list or a map.");
    }

    private static string? OptionalText(
        IReadOnlyDictionary<string, Frontmatter.Value> fields,
        string key)
    {
        if (!fields.TryGetValue(key, out var value))
        {
            return null;
        }
        return value.Text ?? throw new SkillFormatException(
            $"The {key} field must be text, not a list or a map.");
    }

    private static int CountChars(string value)
    {
        return value.EnumerateRunes().Count();
    }
}

public sealed record SkillParseResult(SkillDocument? Document, string? Error)
{
    /// <summary>
    /// Success always carries a document and Fail never does, so Ok is exactly the opposite of
    /// having an Error.
    /// </summary>
    public bool Ok => Document is not null;

    public static SkillParseResult Success(SkillDocument document) => new(document, null);
    public static SkillParseResult Fail(string error) => new(null, error);
}

public sealed class SkillFormatException(string message) : Exception(message);
