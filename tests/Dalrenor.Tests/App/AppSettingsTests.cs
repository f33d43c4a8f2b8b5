/*
 * Checks how the settings form maps onto stored preferences. SettingsPrefsMapper.Save writes a
 * draft over preferences already on disk, and UserPreferences.Load reads the result back, along
 * with the chat endpoint, model and update feed that it resolves to. A theory checks how
 * AgentEffort.Resolve turns a stored effort into a level for a given model.
 */
using Dalrenor.Core.Agent;
using Dalrenor.Core.IO;
using Xunit;

namespace Dalrenor.Tests.App;

public class AppSettingsTests
{
    [Fact]
    public void SavedSettingsKeepWhatTheFormDoesNotShowAndChooseTheChatEndpoint()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "prefs.json");
        var stored = new UserPreferences();
        stored.Agent.Effort = "high";
        stored.Agent.OpenAiModel = "local-model";
        UserPreferences.Save(stored, path);

        // The draft sets neither Effort nor OpenAiModel, so both must survive from the file saved
        // above. The base URL is trimmed, and the blank model falls back to the default name
        // asserted below.
        SettingsPrefsMapper.Save(new SettingsDraft
        {
            AgentBaseUrl = " http://127.0.0.1:11434/v1 ",
            AgentApiKey = "key",
            AgentModel = " ",
            AgentNewChatModel = "hosted-model",
            AgentPreferByok = true,
            UpdateFeedUrl = "",
        }, path);

        var prefs = UserPreferences.Load(path);
        Assert.Equal(("http://127.0.0.1:11434/v1", "claude-sonnet-5", "hosted-model", true), (prefs.Agent.BaseUrl, prefs.Agent.Model, prefs.Agent.NewChatModel, prefs.Agent.PreferByok));
        Assert.Equal("high", prefs.Agent.Effort);
        // With this base URL set, chat goes to the OpenAI-compatible path, and its model comes
        // from the stored OpenAiModel.
        Assert.True(prefs.UsesOpenAiCompatibleChat);
        Assert.Equal("local-model", prefs.ResolveOpenAiModel());
        // An empty feed URL resolves to null.
        Assert.Null(prefs.ResolveUpdateFeedUrl());
        Assert.Equal(prefs.Agent.BaseUrl, SettingsPrefsMapper.FromPreferences(prefs).AgentBaseUrl);
    }

    [Theory]
    [InlineData(" High ", "claude-sonnet-5", "high")]
    [InlineData("minimal", "claude-sonnet-5", null)]
    [InlineData("default", "claude-sonnet-5", null)]
    [InlineData("low", "", null)]
    public void OwnKeyEffortResolvesToALevelTheEndpointTakes(string stored, string model, string? expected) =>
        Assert.Equal(expected, AgentEffort.Resolve(stored, model));
}
