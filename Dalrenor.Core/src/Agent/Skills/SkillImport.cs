namespace Dalrenor.Core.Agent.Skills;

/// <summary>
/// A skill found at a path the user chose, before it has been added to the store.
/// </summary>
public sealed class SkillImport
{
    /// <summary>
    /// The path it was read from.
    /// </summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// Already parsed from Bytes, so the frontmatter has been checked before anything is installed.
    /// </summary>
    public required SkillDocument Document { get; init; }

    /// <summary>
    /// The text of the file.
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// Exactly the bytes copied and recorded.
    /// </summary>
    public required byte[] Bytes { get; init; }

    /// <summary>
    /// The hash of Bytes, so what gets recorded matches exactly what was copied.
    /// </summary>
    public required string Sha256 { get; init; }

    /// <summary>
    /// Files under the root that were not copied.
    /// </summary>
    public int IgnoredFiles { get; init; }

    /// <summary>
    /// Whether the import takes the place of a user skill already installed.
    /// </summary>
    public bool ReplacesUserSkill { get; init; }

    /// <summary>
    /// The import has the same name as a built-in skill and will take its place.
    /// </summary>
    public bool OverridesBuiltIn { get; set; }
}
