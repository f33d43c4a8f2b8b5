namespace Dalrenor.Core.Agent.Skills;

/// <summary>
/// How a skill came to be installed: its kind, where it came from and when.
/// </summary>
public sealed record SkillOrigin(string Kind, string From, DateTimeOffset At)
{
    /// <summary>
    /// Values expected in Kind.
    /// </summary>
    public const string Created = "created";
    public const string Imported = "imported";
}
