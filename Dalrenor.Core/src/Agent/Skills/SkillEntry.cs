namespace Dalrenor.Core.Agent.Skills;

/// <summary>
/// One installed skill: its document, where it lives, its status and the data Dalrenor keeps beside it.
/// </summary>
public sealed class SkillEntry
{
    /// <summary>
    /// The name the skill is run by.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Name is unique only together with Source; Find matches on both.
    /// </summary>
    public required SkillSource Source { get; init; }

    /// <summary>
    /// The directory the skill lives in on disk.
    /// </summary>
    public required string Folder { get; init; }

    /// <summary>
    /// The file it is read from.
    /// </summary>
    public required string FilePath { get; init; }

    public required SkillStatus Status { get; init; }

    /// <summary>
    /// What the file says: its frontmatter and its body, or <c>null</c> when the file is not a skill at all.
    /// </summary>
    public SkillDocument? Document { get; init; }

    /// <summary>
    /// Why the file is not a skill, in a sentence a person can act on.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Hex digest of the file's bytes, used with Bytes to judge Approved; null where it was not
    /// taken.
    /// </summary>
    public string? Sha256 { get; init; }

    public long Bytes { get; init; }

    public SkillOrigin? Origin { get; init; }

    /// <summary>
    /// Whether the bytes the model would read are the bytes someone saw approved.
    /// </summary>
    public bool Approved { get; init; }

    /// <summary>
    /// Whether this user skill has the same name as a built-in.
    /// </summary>
    public bool OverridesBuiltIn { get; init; }

    /// <summary>
    /// Only SkillStatus.On counts; every other status keeps a skill out of the prompt.
    /// </summary>
    public bool IsOn => Status == SkillStatus.On;

    /// <summary>
    /// The description from the document, empty when there is none.
    /// </summary>
    public string Description => Document?.Description ?? "";
}

/// <summary>
/// What one load of the store found.
/// </summary>
public sealed class SkillSnapshot(IReadOnlyList<SkillEntry> all)
{
    /// <summary>
    /// Every entry found, including files that failed to read as skills.
    /// </summary>
    public IReadOnlyList<SkillEntry> All { get; } = all;

    /// <summary>
    /// The skills that are on.
    /// </summary>
    public IEnumerable<SkillEntry> On => All.Where(skill => skill.IsOn);

    /// <summary>
    /// Names compare ordinally, so case has to match exactly.
    /// </summary>
    public SkillEntry? Find(string name, SkillSource source)
        => All.FirstOrDefault(skill => skill.Source == source && string.Equals(skill.Name, name, StringComparison.Ordinal));
}

/// <summary>
/// What a read of one enabled skill hands the model: whose it is and what the file says.
/// </summary>
public sealed record SkillRead(string Name, SkillSource Source, SkillDocument Document);
