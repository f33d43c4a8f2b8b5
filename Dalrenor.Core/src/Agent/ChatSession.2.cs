/*
 * Defines the saved shape of a chat session and the JSON settings used to read and write it.
 * ChatJson.Options supplies camel-case names, case-insensitive reading, indented output, omission
 * of nulls, enums as strings and a date converter that writes UTC to the second. A ChatSession
 * holds AgentMessage items. Each item is a list of AgentContentBlock records whose Kind decides
 * which optional fields are used, and tool results carry AgentToolResultBlock parts holding text
 * or an image. Unknown JSON properties are kept in Extra on ChatSession and HostedChatMetadata, so
 * they survive a read followed by a write.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Agent
{
    public static class ChatJson
    {
        /// <summary>
        /// Built once and reused for every serializer call that asks for it.
        /// </summary>
        public static JsonSerializerOptions Options { get; } = Create();

        private static JsonSerializerOptions Create()
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                // Deserialize into the initializer-created collections
                // instead of replacing them.
                PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
                Converters =
                {
                    new Iso8601DateTimeOffsetConverter(),
                    new JsonStringEnumConverter(null, false),
                },
            };
            return options;
        }
    }

    // Writes UTC timestamps with a Z suffix; reads any ISO-8601 value that
    // DateTimeOffset parsing accepts.
    internal sealed class Iso8601DateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // A JSON null or missing string fails the read instead of producing a default date.
            var raw = reader.GetString() ?? throw new JsonException("Chat session date was null.");
            if (DateTimeOffset.TryParse(
                raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var result))
            {
                return result;
            }
            throw new JsonException("Invalid ISO-8601 date: " + raw);
        }

        public override void Write(
            Utf8JsonWriter writer,
            DateTimeOffset value,
            JsonSerializerOptions options)
        {
            // Converts to UTC and drops fractions of a second: a value of 14:30:05.750 at +02:00
            // is written as 12:30:05 with Z, losing the 750 ms and the original offset.
            writer.WriteStringValue(value.ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public sealed class ChatSession
    {
        /// <summary>
        /// Lock object for callers; it is not saved, and every instance, including a deserialized
        /// one, gets a new one.
        /// </summary>
        [JsonIgnore]
        public object SyncRoot { get; } = new object();

        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonPropertyName("title")]
        public string Title { get; set; } = "New chat";

        [JsonPropertyName("updatedAt")]
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

        [JsonPropertyName("messages")]
        public List<AgentMessage> Messages { get; set; } = new();

        [JsonPropertyName("hosted")]
        public HostedChatMetadata? Hosted { get; set; }

        [JsonPropertyName("isOpen")]
        public bool IsOpen { get; set; } = true;

        /// <summary>
        /// Holds properties this class does not declare, so a session saved by code with more
        /// fields keeps them when rewritten here.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
    }

    public sealed class AgentMessage
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonPropertyName("role")]
        public AgentMessageRole Role { get; set; }

        [JsonPropertyName("blocks")]
        public List<AgentContentBlock> Blocks { get; set; } = new();

        [JsonPropertyName("mentions")]
        public List<AgentMention> Mentions { get; set; } = new();

        [JsonPropertyName("contextHint")]
        public string? ContextHint { get; set; }

        [JsonPropertyName("origin")]
        public string? Origin { get; set; }

        /// <summary>
        /// Builds a user message with a single text block; MessagesUrl requests send it with role
        /// "user".
        /// </summary>
        public static AgentMessage UserText(string text)
        {
            return new AgentMessage
            {
                Role = AgentMessageRole.user,
                Blocks = new List<AgentContentBlock> { AgentContentBlock.FromText(text) },
            };
        }

        /// <summary>
        /// Copies the array into a new list, so later changes to the array do not reach the
        /// message.
        /// </summary>
        public static AgentMessage Assistant(params AgentContentBlock[] blocks)
        {
            return new AgentMessage
            {
                Role = AgentMessageRole.assistant,
                Blocks = blocks.ToList(),
            };
        }
    }

    public sealed class AgentContentBlock
    {
        /// <summary>
        /// The stored kind strings differ from the API's type names; ToApiContent maps toolUse to
        /// "tool_use" and toolResult to "tool_result".
        /// </summary>
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = KindText;

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Tool arguments are kept as raw JSON text, not as a parsed object.
        /// </summary>
        [JsonPropertyName("input")]
        public string? Input { get; set; }

        [JsonPropertyName("toolUseId")]
        public string? ToolUseId { get; set; }

        [JsonPropertyName("content")]
        public List<AgentToolResultBlock>? Content { get; set; }

        /// <summary>
        /// Left null on blocks that are not tool results, so the null-ignoring options omit it from
        /// saved JSON.
        /// </summary>
        [JsonPropertyName("isError")]
        public bool? IsError { get; set; }

        public const string KindText = "text";
        public const string KindToolUse = "toolUse";
        public const string KindToolResult = "toolResult";

        public static AgentContentBlock FromText(string text)
        {
            return new AgentContentBlock { Kind = KindText, Text = text };
        }

        public static AgentContentBlock ToolUse(string id, string name, string inputJson)
        {
            return new AgentContentBlock
            {
                Kind = KindToolUse,
                Id = id,
                Name = name,
                Input = inputJson,
            };
        }

        /// <summary>
        /// The content list is copied with ToList, so the block does not share the caller's list.
        /// </summary>
        public static AgentContentBlock ToolResult(
            string toolUseId,
            IReadOnlyList<AgentToolResultBlock> content,
            bool isError)
        {
            return new AgentContentBlock
            {
                Kind = KindToolResult,
                ToolUseId = toolUseId,
                Content = content.ToList(),
                IsError = isError,
            };
        }
    }

    /// <summary>
    /// One part of a tool result: either text, or an image given as base64 data with its media
    /// type.
    /// </summary>
    public sealed class AgentToolResultBlock
    {
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = KindText;

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("base64")]
        public string? Base64 { get; set; }

        [JsonPropertyName("mediaType")]
        public string? MediaType { get; set; }

        public const string KindText = "text";
        public const string KindImage = "image";

        public static AgentToolResultBlock FromText(string text)
        {
            return new AgentToolResultBlock { Kind = KindText, Text = text };
        }

        public static AgentToolResultBlock Image(string base64, string mediaType)
        {
            return new AgentToolResultBlock
            {
                Kind = KindImage,
                Base64 = base64,
                MediaType = mediaType,
            };
        }
    }

    public sealed class AgentMention
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = "";

        [JsonPropertyName("mediaRef")]
        public string? MediaRef { get; set; }

        /// <summary>
        /// A nullable enum, written by member name through the string enum converter and omitted
        /// when null.
        /// </summary>
        [JsonPropertyName("type")]
        public Core.Models.ClipType? Type { get; set; }

        [JsonPropertyName("clipId")]
        public string? ClipId { get; set; }

        [JsonPropertyName("timelineRange")]
        public AgentTimelineRangeMention? TimelineRange { get; set; }
    }

    /// <summary>
    /// All values are stored as set; nothing here derives one field from another or checks that
    /// they agree.
    /// </summary>
    public sealed class AgentTimelineRangeMention
    {
        [JsonPropertyName("startFrame")]
        public int StartFrame { get; set; }

        [JsonPropertyName("endFrame")]
        public int EndFrame { get; set; }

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

    public sealed class HostedChatMetadata
    {
        [JsonPropertyName("model")]
        public string? Model { get; set; }
        [JsonPropertyName("effort")]
        public string? Effort { get; set; }
        [JsonPropertyName("reasoningEnabled")]
        public bool? ReasoningEnabled { get; set; }
        /// <summary>
        /// Properties without JsonPropertyName still get camel-case names from the options' naming
        /// policy, for example "submission" and "startedToolIds".
        /// </summary>
        public HostedQuoteRequest? Submission { get; set; }
        [JsonPropertyName("quoteId")]
        public string? QuoteId { get; set; }
        [JsonPropertyName("turnId")]
        public string? TurnId { get; set; }
        [JsonPropertyName("idempotencyKey")]
        public string? IdempotencyKey { get; set; }
        /// <summary>
        /// Defaults to 0 when absent from the stored JSON.
        /// </summary>
        [JsonPropertyName("lastEventId")]
        public int LastEventId { get; set; }
        public List<string> StartedToolIds { get; set; } = new List<string>();
        [JsonPropertyName("executedToolIds")]
        public List<string> ExecutedToolIds { get; set; } = new List<string>();
        /// <summary>
        /// Built with an ordinal comparer; with the Populate setting a read fills this same
        /// dictionary, so keys stay case-sensitive after loading.
        /// </summary>
        [JsonPropertyName("toolResults")]
        public Dictionary<string, string> ToolResults { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        [JsonPropertyName("streamReader")]
        public string? StreamReader { get; set; }
        [JsonPropertyName("streamReaderScope")]
        public string? StreamReaderScope { get; set; }
        public string? AccountId { get; set; }
        public Guid? UserMessageId { get; set; }
        public Guid? AssistantMessageId { get; set; }
        [JsonPropertyName("toolImages")]
        public HostedImagePolicy? ToolImages { get; set; }
        public bool SubmissionAttempted { get; set; }
        public bool CancelRequested { get; set; }
        public string? RecoveryError { get; set; }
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
        [JsonPropertyName("terminal")]
        public bool? Terminal { get; set; }
        [JsonPropertyName("stopReason")]
        public string? StopReason { get; set; }
        [JsonPropertyName("reportStarted")]
        public bool ReportStarted { get; set; }
        [JsonPropertyName("reportMessageId")]
        public Guid? ReportMessageId { get; set; }
        /// <summary>
        /// Keeps undeclared properties of the hosted metadata, so they are written back unchanged.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
    }
}
