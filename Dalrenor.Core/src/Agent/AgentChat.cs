using System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

/// <summary>
/// A model client the agent loop can run a turn through: the native Anthropic client or an
/// OpenAI-compatible one, chosen by the user's settings.
/// </summary>
public interface IAgentChatClient
{
    bool HasApiKey { get; }

    Task<AnthropicTurn> CompleteAsync(AgentChatRequest request, CancellationToken cancellationToken = default);
}

/// <summary>One model call: the system prompt, the offered tools and a snapshot of the messages.</summary>
public sealed class AgentChatRequest
{
    public string System { get; init; } = "";
    public IReadOnlyList<AnthropicToolSchema> Tools { get; init; } = [];
    public IReadOnlyList<AgentMessage> Messages { get; init; } = [];
    /// <summary>True for the closing call: the model may not call tools.</summary>
    public bool ToolsOff { get; init; }
    /// <summary>A last user instruction sent after the messages, or null.</summary>
    public string? FinalInstruction { get; init; }
    /// <summary>Receives text as it streams in, where the client streams.</summary>
    public Action<string>? OnTextDelta { get; init; }
}

/// <summary>A model's answer in Anthropic's vocabulary of blocks and stop reasons.</summary>
public sealed class AnthropicTurn
{
    public string StopReason { get; init; } = "end_turn";
    public List<AgentContentBlock> Blocks { get; init; } = [];
    /// <summary>The provider's own content for this answer, kept only for an immediate replay.</summary>
    public JsonArray? ProviderContent { get; init; }
}

/// <summary>A tool as offered to the model: name, description and JSON input schema.</summary>
public sealed class AnthropicToolSchema
{
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public JsonNode? InputSchema { get; init; }

    public static IReadOnlyList<AnthropicToolSchema> FromCatalog(
        IEnumerable<(string Name, string Description, JsonNode InputSchema)> tools) =>
        tools.Select(t => new AnthropicToolSchema { Name = t.Name, Description = t.Description, InputSchema = t.InputSchema })
            .ToList();
}

/// <summary>A failed or refused model call, by kind, with the HTTP status when there was one.</summary>
public sealed class AnthropicClientException : Exception
{
    public AnthropicClientException(AnthropicClientErrorKind kind, string message, int? statusCode = null)
        : base(message)
    {
        Kind = kind;
        StatusCode = statusCode;
    }

    public AnthropicClientErrorKind Kind { get; }
    public int? StatusCode { get; }
}
