/*
 * Loads and saves the user's settings as one JSON object whose nested sections each sit under a
 * fixed property name. Load falls back to a fresh default instance when the file is missing,
 * deserializes to null, is malformed or can't be read; Save writes indented JSON after creating
 * the folder. The Resolve methods turn raw values into effective ones: blank strings count as
 * unset and are trimmed, and generation and update settings fall back to environment variables or
 * hosted endpoints.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrenor.Core.Account;
using Dalrenor.Core.Preview;

namespace Dalrenor.Core.IO;

/// <summary>
/// The user's settings (preferences.json under the local app data root). Missing keys keep the
/// defaults below; an unreadable file loads as defaults.
/// </summary>
public sealed class UserPreferences
{
    /// <summary>
    /// One constant serves both as the default agent base URL and as the host that decides whether
    /// chat uses the OpenAI-compatible client, matched on host only and ignoring case.
    /// </summary>
    private const string AnthropicHost = "api.anthropic.com";

    /// <summary>
    /// The local root carries a -Dev suffix in a development build, so that build reads and writes
    /// its own preferences file.
    /// </summary>
    public static string DefaultPath => Path.Combine(UserDataRoots.LocalAppDataRoot, "preferences.json");

    [JsonPropertyName("agent")]
    public AgentPreferences Agent { get; set; } = new();

    [JsonPropertyName("generation")]
    public GenerationPreferences Generation { get; set; } = new();

    [JsonPropertyName("telemetry")]
    public TelemetryPreferences Telemetry { get; set; } = new();

    [JsonPropertyName("search")]
    public SearchPreferences Search { get; set; } = new();

    [JsonPropertyName("updates")]
    public UpdatePreferences Updates { get; set; } = new();

    [JsonPropertyName("export")]
    public ExportPreferences Export { get; set; } = new();

    [JsonPropertyName("home")]
    public HomePreferences Home { get; set; } = new();

    [JsonPropertyName("preview")]
    public PreviewPreferences Preview { get; set; } = new();

    /// <summary>Expanded (true) or collapsed editor sections, by section id.</summary>
    [JsonPropertyName("editorSections")]
    public Dictionary<string, bool> EditorSections { get; set; } = new(StringComparer.Ordinal);

    public static UserPreferences Load(string? path = null)
    {
        path ??= DefaultPath;
        // Only JSON, I/O and access errors become defaults here; any other exception reaches the
        // caller.
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UserPreferences>(File.ReadAllBytes(path)) ?? new()
                : new();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public static void Save(UserPreferences preferences, string? path = null)
    {
        path ??= DefaultPath;
        // Resolving to a full path first gives a bare file name such as "prefs.json" the current
        // directory, so there is a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(preferences, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The agent endpoint is not Anthropic's, so chat goes through the OpenAI-compatible client.</summary>
    [JsonIgnore]
    public bool UsesOpenAiCompatibleChat =>
        Blank(Agent.BaseUrl) is { } url
        && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Equals(AnthropicHost, StringComparison.OrdinalIgnoreCase));

    public string ResolveAgentApiKey() => Agent.ApiKey.Trim();

    public string? ResolveAgentBaseUrl() => Blank(Agent.BaseUrl);

    public string? ResolveAgentModel() => Blank(Agent.Model);

    public string ResolveOpenAiApiKey() => Agent.ApiKey.Trim();

    public string ResolveOpenAiBaseUrl() => Agent.BaseUrl.Trim();

    /// <summary>
    /// A blank OpenAI model falls back to the trimmed agent model: OpenAiModel " " with Model
    /// "claude-sonnet-5 " gives "claude-sonnet-5".
    /// </summary>
    public string ResolveOpenAiModel() => Blank(Agent.OpenAiModel) ?? Agent.Model.Trim();

    /// <summary>
    /// A non-blank setting wins over the DALRENOR_API_KEY variable; when both are blank the result
    /// is null.
    /// </summary>
    public string? ResolveGenerationApiKey() => Blank(Generation.ApiKey) ?? Blank(EnvCompat.Get("DALRENOR_API_KEY"));

    public string? ResolveGenerationBaseUrl() => Blank(Generation.BaseUrl) ?? Blank(EnvCompat.Get("DALRENOR_API_BASE_URL"));

    /// <summary>
    /// A feed URL set by the user overrides the one the hosted endpoints give.
    /// </summary>
    public string? ResolveUpdateFeedUrl() => Blank(Updates.FeedUrl) ?? Blank(HostedEndpoints.ResolveUpdateFeedUrl());

    public bool ResolvePreferHardwareEncode() => Export.PreferHardwareEncode;

    public string? ResolveSiglipModelPath() => Blank(Search.OnnxModelPath);

    [JsonIgnore]
    public bool PreferSiglip => Search.PreferOnnx;

    /// <summary>
    /// Resolution may be null when never set; PreviewResolution.Parse decides what that yields.
    /// </summary>
    public PreviewResolution ResolvePreviewResolution() => PreviewResolution.Parse(Preview.Resolution);

    /// <summary>
    /// "  x " becomes "x", while null, "" and "   " all become null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public sealed class AgentPreferences
    {
        /// <summary>
        /// With this default the host is Anthropic's, so UsesOpenAiCompatibleChat stays false until
        /// the base URL is changed to another host.
        /// </summary>
        [JsonPropertyName("baseUrl")]
        public string BaseUrl { get; set; } = "https://" + AnthropicHost;

        [JsonPropertyName("apiKey")]
        public string ApiKey { get; set; } = "";

        [JsonPropertyName("model")]
        public string Model { get; set; } = "claude-sonnet-5";

        [JsonPropertyName("openAiModel")]
        public string? OpenAiModel { get; set; }

        [JsonPropertyName("effort")]
        public string? Effort { get; set; }

        [JsonPropertyName("newChatModel")]
        public string? NewChatModel { get; set; }

        [JsonPropertyName("newChatEffort")]
        public string? NewChatEffort { get; set; }

        [JsonPropertyName("preferByok")]
        public bool PreferByok { get; set; }
    }

    public sealed class GenerationPreferences
    {
        /// <summary>
        /// Empty by default, so the generation resolvers fall through to environment variables
        /// unless the user sets a value.
        /// </summary>
        [JsonPropertyName("baseUrl")]
        public string BaseUrl { get; set; } = "";

        [JsonPropertyName("apiKey")]
        public string ApiKey { get; set; } = "";
    }

    public sealed class TelemetryPreferences
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
    }

    public sealed class SearchPreferences
    {
        /// <summary>
        /// On by default and read back through PreferSiglip.
        /// </summary>
        [JsonPropertyName("preferOnnx")]
        public bool PreferOnnx { get; set; } = true;

        [JsonPropertyName("onnxModelPath")]
        public string OnnxModelPath { get; set; } = "";
    }

    public sealed class UpdatePreferences
    {
        [JsonPropertyName("feedUrl")]
        public string FeedUrl { get; set; } = "";
    }

    public sealed class ExportPreferences
    {
        /// <summary>
        /// On by default; ResolvePreferHardwareEncode returns it unchanged.
        /// </summary>
        [JsonPropertyName("preferHardwareEncode")]
        public bool PreferHardwareEncode { get; set; } = true;
    }

    public sealed class HomePreferences
    {
        [JsonPropertyName("viewMode")]
        public string? ViewMode { get; set; }

        [JsonPropertyName("sortBy")]
        public string? SortBy { get; set; }
    }

    public sealed class PreviewPreferences
    {
        [JsonPropertyName("resolution")]
        public string? Resolution { get; set; }
    }
}
