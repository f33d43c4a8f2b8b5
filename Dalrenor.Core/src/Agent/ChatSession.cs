/*
 * Defines the saved form of a chat conversation. A session holds its display messages, each made
 * of ordered content blocks, optional image attachments and resolved mentions, plus a
 * hosted-metadata record for recovering or continuing a turn. All of it is shaped by the shared
 * serializer settings: members with no name attribute take camel-case names from the policy. The
 * extension-data dictionaries on the session and on the hosted metadata keep unrecognized fields
 * through a load and save. Provider history and the lock object are excluded, so they live only in
 * memory. Two small records carry history rows and blank-chat switch previews.
 */
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Agent;

/// <summary>One persisted Dalrenor Agent conversation.</summary>
public sealed class ChatSession
{
    /// <summary>Thread identity. This does not encode access; it is only a local key.</summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Derived from the first prompt or generated locally after successful submission.</summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = "New chat";
    /// <summary>Last-modified timestamp for recent-history ordering.</summary>
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Display transcript. Runtime never replays this directly; HostedApi owns normalized history.</summary>
    [JsonPropertyName("messages")]
    public List<AgentMessage> Messages { get; set; } = new();
    /// <summary>Current status plus hosted metadata required to recover, continue, or detach a turn.</summary>
    [JsonPropertyName("hosted")]
    public HostedChatMetadata? Hosted { get; set; }
    /// <summary>Whether the session is displayed as a tab. Closed sessions remain recent history and restorable.</summary>
    [JsonPropertyName("isOpen")]
    public bool IsOpen { get; set; } = true;
    /// <summary>Unknown future fields round-trip instead of being dropped by the app.</summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
    /// <summary>Thread edits and message appends are serialized before the service snapshots state.</summary>
    [JsonIgnore]
    public object SyncRoot { get; } = new();
}

/// <summary>
/// The factory methods set Role and Blocks together; a message built with the bare constructor
/// keeps Role at its default value and has no blocks.
/// </summary>
public sealed class AgentMessage
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("role")]
    public AgentMessageRole Role { get; set; }
    /// <summary>Ordered text, tool-use and tool-result content. Numeric counters are derived, never stored.</summary>
    [JsonPropertyName("blocks")]
    public List<AgentContentBlock> Blocks { get; set; } = new();

    /// <summary>
    /// Backing field, so that the setter can strip null entries before storing a list.
    /// </summary>
    private List<AgentImageAttachment>? _images;
    /// <summary>Explicit camera captures attached by the app. Natural `@shot:hash` references stay in text.</summary>
    [JsonPropertyName("images")]
    public List<AgentImageAttachment>? Images
    {
        get => _images;
        // Nulls are filtered into a new list only when at least one is present; otherwise the
        // caller's list instance is kept as is. Example: [a, null, b] becomes a new [a, b]; [a, b]
        // is stored as given; null stays null.
        set => _images = value?.Exists(i => i == null) == true
            ? value.Where(i => i != null).ToList()
            : value;
    }
    /// <summary>Local display/context snapshot. User text remains clean and cannot self-inject as a hint.</summary>
    [JsonPropertyName("contextHint")]
    public string? ContextHint { get; set; }
    /// <summary>Distinguishes automatic continuation prompts from the person's own messages.</summary>
    [JsonPropertyName("origin")]
    public string? Origin { get; set; }
    /// <summary>Durable display-ready mentions shown by the transcript without resolving paths from text again.</summary>
    [JsonPropertyName("mentions")]
    public List<AgentMention> Mentions { get; set; } = new();

    /// <summary>
    /// Always produces exactly one text block, even for an empty string, whereas User omits the
    /// block when the text is empty.
    /// </summary>
    public static AgentMessage UserText(string text) => new()
    {
        Role = AgentMessageRole.user,
        Blocks = [AgentContentBlock.FromText(text)]
    };
    /// <summary>
    /// An empty image list becomes null, which the null-omitting settings leave out of the saved
    /// JSON. A non-empty list is copied and then passes through the Images setter, which drops null
    /// entries. Empty text gives a message with no blocks, such as an image-only prompt.
    /// </summary>
    public static AgentMessage User(string text, IReadOnlyList<AgentImageAttachment>? images) => new()
    {
        Role = AgentMessageRole.user,
        Blocks = text.Length > 0 ? [AgentContentBlock.FromText(text)] : [],
        Images = images is { Count: > 0 } ? images.ToList() : null
    };
    /// <summary>
    /// The array is copied, so later changes to the caller's array don't reach the message.
    /// </summary>
    public static AgentMessage Assistant(params AgentContentBlock[] blocks) => new()
    {
        Role = AgentMessageRole.assistant,
        Blocks = blocks.ToList()
    };
    /// <summary>Opaque provider history. Not serialized: context doesn't survive app restart,
    /// visible chat (Blocks) does.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Text.Json.Nodes.JsonArray? ProviderContent { get; set; }
}

/// <summary>Human-expanded camera capture; deliberately a sibling of <see cref="AgentContentBlock"/> not one of its blocks.</summary>
public sealed class AgentImageAttachment
{
    [JsonPropertyName("mediaType")]
    public string MediaType { get; set; } = "";
    /// <summary>
    /// Image data is kept inline as base64 text, so it is stored in full inside the session JSON.
    /// </summary>
    [JsonPropertyName("base64")]
    public string Base64 { get; set; } = "";
    [JsonPropertyName("width")]
    public int Width { get; set; }
    [JsonPropertyName("height")]
    public int Height { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}

/// <summary>
/// One shape serves all three kinds. The factories set only the fields for their Kind and leave the
/// rest null, which is omitted on save, so readers must branch on Kind.
/// </summary>
public sealed class AgentContentBlock
{
    /// <summary>
    /// These strings are the persisted values; changing one stops previously saved blocks from
    /// matching.
    /// </summary>
    public const string KindText = "text";
    public const string KindToolUse = "toolUse";
    public const string KindToolResult = "toolResult";

    /// <summary>text, toolUse or toolResult. Persist explicit kind instead of inferring from nullable fields.</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = KindText;
    [JsonPropertyName("text")]
    public string? Text { get; set; }
    // tool_use
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    /// <summary>
    /// Because this is a string, the JSON is saved as an escaped string value, not as a nested
    /// object.
    /// </summary>
    [JsonPropertyName("input")]
    public string? Input { get; set; }            // raw JSON object as produced by the model
    // tool_result
    [JsonPropertyName("toolUseId")]
    public string? ToolUseId { get; set; }
    [JsonPropertyName("content")]
    public List<AgentToolResultBlock>? Content { get; set; }
    [JsonPropertyName("isError")]
    public bool? IsError { get; set; }

    public static AgentContentBlock FromText(string text) => new() { Kind = KindText, Text = text };
    public static AgentContentBlock ToolUse(string id, string name, string inputJson) =>
        new() { Kind = KindToolUse, Id = id, Name = name, Input = inputJson };
    /// <summary>
    /// Content is copied into a new list. IsError is always set here, so tool results save an
    /// explicit true or false, while the other kinds leave it null and omit it.
    /// </summary>
    public static AgentContentBlock ToolResult(string toolUseId, IReadOnlyList<AgentToolResultBlock> content, bool isError) =>
        new() { Kind = KindToolResult, ToolUseId = toolUseId, Content = content.ToList(), IsError = isError };
}

/// <summary>
/// Same pattern as the content block: Text for text parts, Base64 and MediaType for image parts.
/// </summary>
public sealed class AgentToolResultBlock
{
    public const string KindText = "text";
    public const string KindImage = "image";

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = KindText;
    [JsonPropertyName("text")]
    public string? Text { get; set; }
    [JsonPropertyName("base64")]
    public string? Base64 { get; set; }
    [JsonPropertyName("mediaType")]
    public string? MediaType { get; set; }

    public static AgentToolResultBlock FromText(string text) => new() { Kind = KindText, Text = text };
    public static AgentToolResultBlock Image(string base64, string mediaType) =>
        new() { Kind = KindImage, Base64 = base64, MediaType = mediaType };
}

/// <summary>
/// The reference fields are all nullable and independent; nothing here requires any of them to be
/// set.
/// </summary>
public sealed class AgentMention
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Exact visible text for user-added references; empty for legacy model-authored mentions.</summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";
    [JsonPropertyName("mediaRef")]
    public string? MediaRef { get; set; }
    /// <summary>
    /// ClipType is an enum, so the shared settings save it by member name.
    /// </summary>
    [JsonPropertyName("type")]
    public Models.ClipType? Type { get; set; }
    [JsonPropertyName("clipId")]
    public string? ClipId { get; set; }
    [JsonPropertyName("timelineRange")]
    public AgentTimelineRangeMention? TimelineRange { get; set; }
}

/// <summary>
/// Values are stored as given; nothing here checks that the duration, frames, fps and timecodes
/// agree. Under the default end-exclusive semantics, StartFrame 0 and EndFrame 48 at 24 fps span 48
/// frames, which is two seconds.
/// </summary>
public sealed class AgentTimelineRangeMention
{
    [JsonPropertyName("startFrame")]
    public int StartFrame { get; set; }
    [JsonPropertyName("endFrame")]
    public int EndFrame { get; set; }
    /// <summary>Length used by the Agent tools; independent of renderer endpoint conventions.</summary>
    [JsonPropertyName("durationFrames")]
    public int DurationFrames { get; set; }
    [JsonPropertyName("fps")]
    public int Fps { get; set; }
    [JsonPropertyName("startTimecode")]
    public string StartTimecode { get; set; } = "";
    [JsonPropertyName("endTimecode")]
    public string EndTimecode { get; set; } = "";
    [JsonPropertyName("durationTimecode")]
    public string DurationTimecode { get; set; } = "";
    [JsonPropertyName("rangeSemantics")]
    public string RangeSemantics { get; set; } = "startInclusiveEndExclusive";
}

/// <summary>
/// Properties without a name attribute, such as Submission, AccountId and the message ids, are
/// still serialized, with names from the camel-case policy.
/// </summary>
public sealed class HostedChatMetadata
{
    /// <summary>Exact replay material for an ambiguous response. Never exposed by diagnostics.</summary>
    public HostedQuoteRequest? Submission { get; set; }
    [JsonPropertyName("model")]
    public string? Model { get; set; }
    [JsonPropertyName("effort")]
    public string? Effort { get; set; }
    [JsonPropertyName("reasoningEnabled")]
    public bool? ReasoningEnabled { get; set; }
    [JsonPropertyName("quoteId")]
    public string? QuoteId { get; set; }
    [JsonPropertyName("turnId")]
    public string? TurnId { get; set; }
    [JsonPropertyName("idempotencyKey")]
    public string? IdempotencyKey { get; set; }
    public string? AccountId { get; set; }
    public Guid? UserMessageId { get; set; }
    public Guid? AssistantMessageId { get; set; }
    /// <summary>
    /// Non-nullable, so it is always written, with 0 by default.
    /// </summary>
    [JsonPropertyName("lastEventId")]
    public int LastEventId { get; set; }
    /// <summary>Server-issued opaque reader secret. Never a DALRENOR_AGENT_HOSTED_TOKEN or session-management token.</summary>
    [JsonPropertyName("streamReader")]
    public string? StreamReader { get; set; }
    [JsonPropertyName("streamReaderScope")]
    public string? StreamReaderScope { get; set; }
    /// <summary>
    /// Plain bools are always written and default to false; unlike Terminal, they have no unknown
    /// state.
    /// </summary>
    public bool SubmissionAttempted { get; set; }
    public bool CancelRequested { get; set; }
    [JsonPropertyName("toolImages")]
    public HostedImagePolicy? ToolImages { get; set; }
    [JsonPropertyName("toolGroups")]
    public HostedToolGroupSet? ToolGroups { get; set; }
    /// <summary>
    /// The credit amounts are nullable, so an unset value is omitted on save and reads back as
    /// null, distinct from zero.
    /// </summary>
    [JsonPropertyName("spendingCapCredits")]
    public long? SpendingCapCredits { get; set; }
    [JsonPropertyName("holdCredits")]
    public long? HoldCredits { get; set; }
    [JsonPropertyName("callBoundCredits")]
    public long? CallBoundCredits { get; set; }
    [JsonPropertyName("lastChargeCredits")]
    public long? LastChargeCredits { get; set; }
    [JsonPropertyName("lastError")]
    public string? LastError { get; set; }
    [JsonPropertyName("usageUnknown")]
    public bool UsageUnknown { get; set; }
    public string? RecoveryError { get; set; }
    [JsonPropertyName("terminal")]
    public bool? Terminal { get; set; }
    [JsonPropertyName("stopReason")]
    public string? StopReason { get; set; }
    /// <summary>Started tool observers have synchronously published start events.</summary>
    public List<string> StartedToolIds { get; set; } = new();
    /// <summary>
    /// Under the shared Populate setting, loaded ids are appended to the list that is already on
    /// the instance, which is empty for a new object.
    /// </summary>
    [JsonPropertyName("executedToolIds")]
    public List<string> ExecutedToolIds { get; set; } = new();
    /// <summary>
    /// Keys compare ordinally and case-sensitively. Populate fills this existing instance, so the
    /// comparer survives loading; assigning a new dictionary replaces the comparer with that
    /// dictionary's own.
    /// </summary>
    [JsonPropertyName("toolResults")]
    public Dictionary<string, string> ToolResults { get; set; } =
        new(StringComparer.Ordinal);
    [JsonPropertyName("reportStarted")]
    public bool ReportStarted { get; set; }
    [JsonPropertyName("reportMessageId")]
    public Guid? ReportMessageId { get; set; }
    /// <summary>Unknown future statuses/report task shape round-trip without a host coordination migration.</summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
