/*
 * Shared agent vocabulary: message roles, fixed text for a missing Anthropic key, consent and
 * client error kinds, hosted choice states, and contracts for asking tool consent and running a
 * named tool on JSON input.
 */
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Agent;

/// <summary>
/// The string converter writes these members by name, so their lowercase spelling is the JSON form
/// and renaming one changes it.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentMessageRole
{
    user,
    assistant,
    system,
}

public static class AgentSetup
{
    public const string MissingKeyError = "No Anthropic API key is set.";
    public const string MissingKeyCta = "Sign in for hosted chat, add an Anthropic API key in Settings, or use the Tools console.";
}

public enum AgentToolConsentKind
{
    Export,
    OutsideFile,
    Download,
    Spend,
}

public enum AnthropicClientErrorKind
{
    MissingApiKey,
    HttpError,
    InvalidResponse,
    InvalidRequest,
}

public enum HostedChoiceState
{
    Default,
    Available,
    NotAvailable,
    CatalogUnknown,
}

public interface IAgentToolConsent
{
    Task<AgentToolApproval> AskAsync(AgentToolConsentRequest request, CancellationToken cancellationToken);
}

public interface IToolRunner
{
    Task<AgentToolExecutionResult> ExecuteAsync(string name, string inputJson, CancellationToken cancellationToken);
}
