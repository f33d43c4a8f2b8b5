namespace Dalrenor.Core.Agent;

/// <summary>The user's approval of a consent request, identified by its id.</summary>
public sealed record AgentToolApproval(Guid RequestId);

/// <summary>The result of running or consent-checking a proposed tool call.</summary>
public readonly record struct AgentToolAdmission(bool Allowed, string Name,
    string InputJson, string? Refusal)
{
    /// <summary>
    /// An allowed run carries the input unchanged, with Refusal null.
    /// </summary>
    internal static AgentToolAdmission Run(string name, string input) =>
        new(true, name, input, null);

    /// <summary>
    /// A refusal never carries the proposed input: InputJson becomes an empty JSON object, and the
    /// reason goes in Refusal.
    /// </summary>
    internal static AgentToolAdmission Refuse(string name, string reason) =>
        new(false, name, "{}", reason);
}
