/*
 * Holds every settings field as a plain settable property, with defaults for a new form:
 * PreferOnnx and PreferHardwareEncode on, TelemetryEnabled and AgentPreferByok off, the agent base
 * address and model preset, and all keys and other addresses empty.
 */
namespace Dalrenor.Core.IO;

/// <summary>Flat settings form; maps to <see cref="UserPreferences"/> for persistence.</summary>
public sealed class SettingsDraft
{
    public string AgentBaseUrl { get; set; } = "https://api.anthropic.com";
    public string AgentApiKey { get; set; } = "";
    public string AgentModel { get; set; } = "claude-sonnet-5";
    public string AgentNewChatModel { get; set; } = "";
    public string AgentNewChatEffort { get; set; } = "";
    public string GenerationBaseUrl { get; set; } = "";
    public string GenerationApiKey { get; set; } = "";
    public bool TelemetryEnabled { get; set; }
    public bool PreferOnnx { get; set; } = true;
    public string OnnxModelPath { get; set; } = "";
    public string UpdateFeedUrl { get; set; } = "";
    public bool PreferHardwareEncode { get; set; } = true;
    public bool AgentPreferByok { get; set; }
}
