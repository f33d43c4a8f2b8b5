/*
 * Copies settings between the nested UserPreferences object and the flat SettingsDraft. Save loads
 * the stored preferences, applies a draft onto them and saves them back to the same path.
 */
namespace Dalrenor.Core.IO;

public static class SettingsPrefsMapper
{
    /// <summary>
    /// A null new-chat model or effort becomes an empty string, so the draft gets no null text from
    /// this path.
    /// </summary>
    public static SettingsDraft FromPreferences(UserPreferences prefs)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        return new SettingsDraft
        {
            AgentBaseUrl = prefs.Agent.BaseUrl,
            AgentApiKey = prefs.Agent.ApiKey,
            AgentModel = prefs.Agent.Model,
            AgentNewChatModel = prefs.Agent.NewChatModel ?? "",
            AgentNewChatEffort = prefs.Agent.NewChatEffort ?? "",
            GenerationBaseUrl = prefs.Generation.BaseUrl,
            GenerationApiKey = prefs.Generation.ApiKey,
            TelemetryEnabled = prefs.Telemetry.Enabled,
            PreferOnnx = prefs.Search.PreferOnnx,
            OnnxModelPath = prefs.Search.OnnxModelPath,
            UpdateFeedUrl = prefs.Updates.FeedUrl,
            PreferHardwareEncode = prefs.Export.PreferHardwareEncode,
            AgentPreferByok = prefs.Agent.PreferByok,
        };
    }

    /// <summary>
    /// Writes onto the given prefs in place and trims every text field. A blank agent model falls
    /// back to the fixed default model name rather than being stored empty.
    /// </summary>
    public static void Apply(SettingsDraft draft, UserPreferences prefs)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(prefs);
        prefs.Agent.BaseUrl = draft.AgentBaseUrl.Trim();
        prefs.Agent.ApiKey = draft.AgentApiKey.Trim();
        prefs.Agent.Model = string.IsNullOrWhiteSpace(draft.AgentModel) ? "claude-sonnet-5" : draft.AgentModel.Trim();
        // These two text fields tolerate null in the draft and store an empty string instead.
        prefs.Agent.NewChatModel = draft.AgentNewChatModel?.Trim() ?? "";
        prefs.Agent.NewChatEffort = draft.AgentNewChatEffort?.Trim() ?? "";
        prefs.Generation.BaseUrl = draft.GenerationBaseUrl.Trim();
        prefs.Generation.ApiKey = draft.GenerationApiKey.Trim();
        prefs.Telemetry.Enabled = draft.TelemetryEnabled;
        prefs.Search.PreferOnnx = draft.PreferOnnx;
        prefs.Search.OnnxModelPath = draft.OnnxModelPath.Trim();
        prefs.Updates.FeedUrl = draft.UpdateFeedUrl.Trim();
        prefs.Export.PreferHardwareEncode = draft.PreferHardwareEncode;
        prefs.Agent.PreferByok = draft.AgentPreferByok;
    }

    /// <summary>
    /// Loading first keeps any preference fields the draft does not cover. The path, null or not,
    /// is passed unchanged to both Load and Save.
    /// </summary>
    public static void Save(SettingsDraft draft, string? path = null)
    {
        var prefs = UserPreferences.Load(path);
        Apply(draft, prefs);
        UserPreferences.Save(prefs, path);
    }
}
