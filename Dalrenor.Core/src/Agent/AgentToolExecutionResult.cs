namespace Dalrenor.Core.Agent;

/// <summary>
/// Result of running an agent tool (see <see cref="IToolRunner.ExecuteAsync"/>):
/// tool-result content blocks for the next <c>user</c> turn, plus error flag (the
/// agent still gets a chance to recover, matching Anthropic's <c>is_error</c> signal).
/// </summary>
public readonly record struct AgentToolExecutionResult(IReadOnlyList<AgentToolResultBlock> Content, bool IsError)
{
    public static AgentToolExecutionResult Ok(string text) =>
        new([AgentToolResultBlock.FromText(text)], false);

    public static AgentToolExecutionResult Error(string message) =>
        new([AgentToolResultBlock.FromText(message)], true);
}
