using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

/// <summary>
/// Admits or refuses one proposed tool call. A call must name a tool this gate allows (and, when
/// the caller gives one, a tool offered for the turn). A call that exports, reaches a file outside
/// the project, downloads or spends credits runs only after the user approves its consent request;
/// with nobody to ask, it is refused.
/// </summary>
public sealed class AgentToolGate
{
    /// <summary>The tools that open, create or close projects. They choose which project a session
    /// edits, so the in-app chat never runs them.</summary>
    public static readonly IReadOnlySet<string> ProjectTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "get_projects", "open_project", "new_project", "close_project", "manage_project",
    };

    private static readonly IReadOnlySet<string> SpendTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "generate_image", "edit_image", "generate_video", "generate_audio", "generate_google", "upscale_media",
    };

    private readonly IReadOnlySet<string> _allowed;
    private readonly IAgentToolConsent? _consent;

    public AgentToolGate(IEnumerable<string> allowed, IAgentToolConsent? consent = null)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        _allowed = new HashSet<string>(allowed, StringComparer.Ordinal);
        _consent = consent;
    }

    /// <summary>
    /// The consent request this call needs, or null when it may run unasked. Input that is not a
    /// JSON object throws an ArgumentException.
    /// </summary>
    public static AgentToolConsentRequest? ConsentFor(string toolName, string? inputJson)
    {
        ArgumentNullException.ThrowIfNull(toolName);
        var input = ReadInput(inputJson);
        var source = input["source"] as JsonObject;
        AgentToolConsentKind? kind = toolName switch
        {
            "export_project" or "export_frame" => AgentToolConsentKind.Export,
            "relink_media" => AgentToolConsentKind.OutsideFile,
            "import_media" when Text(source?["url"]) is not null => AgentToolConsentKind.Download,
            "import_media" when Text(source?["path"]) is not null || Text(input["path"]) is not null
                => AgentToolConsentKind.OutsideFile,
            "find_similar_frames" when Text(input["exampleImagePath"]) is not null => AgentToolConsentKind.OutsideFile,
            _ when SpendTools.Contains(toolName) => AgentToolConsentKind.Spend,
            _ => null,
        };
        if (kind is not { } k) return null;

        var (title, action) = k switch
        {
            AgentToolConsentKind.Export => ("Export", "Start export"),
            AgentToolConsentKind.OutsideFile => ("Use a file outside the project", "Allow"),
            AgentToolConsentKind.Download => ("Download media", "Download"),
            _ => ("Spend credits", "Spend credits"),
        };
        var details = input
            .Where(p => p.Value is JsonValue)
            .Select(p => new KeyValuePair<string, string>(p.Key, Text(p.Value) ?? p.Value!.ToJsonString()))
            .ToList();
        return new AgentToolConsentRequest(toolName, input.ToJsonString(), k, title, action,
            $"The agent wants to run {toolName}.", details, "");
    }

    /// <summary>
    /// Allowed calls carry the input to run; refusals say why, so the model can tell the user.
    /// </summary>
    public async Task<AgentToolAdmission> AdmitAsync(string name, string? inputJson,
        IEnumerable<string>? offered, CancellationToken cancellationToken)
    {
        if (!_allowed.Contains(name) || (offered is not null && !offered.Contains(name, StringComparer.Ordinal)))
            return AgentToolAdmission.Refuse(name, $"Not run: {name} is not available in this chat.");

        AgentToolConsentRequest? request;
        try
        {
            request = ConsentFor(name, inputJson);
        }
        catch (ArgumentException)
        {
            return AgentToolAdmission.Refuse(name, $"Not run: the input for {name} is not a JSON object.");
        }
        if (request is null)
            return AgentToolAdmission.Run(name, string.IsNullOrWhiteSpace(inputJson) ? "{}" : inputJson);
        if (_consent is null)
            return AgentToolAdmission.Refuse(name, $"Not run: {name} needs the user's approval, and there is no one to ask here.");

        var approval = await _consent.AskAsync(request, cancellationToken).ConfigureAwait(false);
        return approval is not null && approval.RequestId == request.Id && request.TryConsume()
            ? AgentToolAdmission.Run(name, request.InputJson)
            : AgentToolAdmission.Refuse(name, $"Not run: the user declined {name}.");
    }

    private static JsonObject ReadInput(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson)) return new JsonObject();
        try
        {
            return JsonNode.Parse(inputJson) as JsonObject
                ?? throw new ArgumentException("Tool input must be a JSON object.", nameof(inputJson));
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("Tool input must be a JSON object.", nameof(inputJson), ex);
        }
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
}
