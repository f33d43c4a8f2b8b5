namespace Dalrenor.Core.Agent;

/// <summary>
/// The reasoning-effort levels offered for chat on the user's own key, per kind of endpoint. An
/// empty or "default" choice leaves the level to the model.
/// </summary>
public static class AgentEffort
{
    /// <summary>The reasoning_effort values OpenAI-compatible endpoints take.</summary>
    public static IReadOnlyList<string> OpenAiLevels { get; } = ["minimal", "low", "medium", "high"];

    /// <summary>The effort values the native endpoint takes.</summary>
    public static IReadOnlyList<string> AnthropicLevels { get; } = ["low", "medium", "high"];

    /// <summary>
    /// The stored level as the native endpoint will use it, or null (the model's default) when it is
    /// blank, "default", not one of <see cref="AnthropicLevels"/>, or there is no model.
    /// </summary>
    public static string? Resolve(string? effort, string? model)
    {
        var level = effort?.Trim().ToLowerInvariant();
        return string.IsNullOrWhiteSpace(model) || level is null ? null
            : AnthropicLevels.FirstOrDefault(known => known == level);
    }
}
