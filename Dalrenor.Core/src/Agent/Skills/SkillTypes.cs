/*
 * Declares where a skill comes from and six statuses it can have.
 */
namespace Dalrenor.Core.Agent.Skills;

public enum SkillSource
{
    User,
    BuiltIn,
}

public enum SkillStatus
{
    On,
    Off,
    New,
    Changed,
    Invalid,
    Overridden,
}
