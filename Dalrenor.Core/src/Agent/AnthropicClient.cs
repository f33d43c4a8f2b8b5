/*
 * Turns agent chat history into one JSON request to the messages endpoint and turns the JSON reply
 * back into content blocks. CompleteAsync checks the key, sets headers and builds the body through
 * BuildRequestBody, which calls BuildMessages and ToApiContent for each block. It then posts the
 * request, throws AnthropicClientException for status 400 and up, and hands the text to ParseTurn.
 * Settings are fixed at construction. The HttpClient is either created here with a two-minute
 * timeout and released by DisposeOwned, or supplied by the caller and left alone.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Dalrenor.Core.IO;

namespace Dalrenor.Core.Agent
{
    // Non-streaming HTTP client for the agent loop. Each call makes a single
    // messages POST.
    public sealed class AnthropicClient : IAgentChatClient
    {
        public const string ApiVersion = "2023-06-01";
        public const string DefaultModel = "claude-sonnet-5";
        public const string DefaultBaseUrl = "https://api.anthropic.com";

        private readonly string _apiKey;
        private readonly string _baseUrl;
        private readonly string _model;
        private readonly int _maxTokens;
        private readonly HttpClient _http;
        /// <summary>
        /// True only when the constructor created _http, so DisposeOwned never disposes a client
        /// the caller passed in.
        /// </summary>
        private readonly bool _ownsHttp;

        public AnthropicClient(
            string apiKey,
            string? baseUrl = null,
            string? model = null,
            HttpClient? httpClient = null,
            int maxTokens = 8192)
        {
            // A null key becomes empty, which makes HasApiKey false and makes CompleteAsync throw
            // MissingApiKey before any request is built.
            _apiKey = apiKey?.Trim() ?? "";
            // Trailing slashes are stripped so MessagesUrl gets exactly one slash before v1; a
            // base given as "host/" or "host//" yields "host/v1/messages".
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl)
                ? DefaultBaseUrl
                : baseUrl.Trim().TrimEnd('/');
            _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
            // Passed into max_tokens as given; no range is checked here.
            _maxTokens = maxTokens;
            if (httpClient is null)
            {
                // Only a client created here gets the two-minute timeout; a supplied client keeps
                // its own timeout and handlers.
                _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                _ownsHttp = true;
            }
            else
            {
                _http = httpClient;
                _ownsHttp = false;
            }
        }

        public bool HasApiKey => _apiKey.Length > 0;

        public string MessagesUrl => _baseUrl + "/v1/messages";

        /// <summary>
        /// maxTokens keeps its default of 8192. Empty or whitespace URL and model values from the
        /// preferences fall back to the defaults in the constructor.
        /// </summary>
        public static AnthropicClient FromPreferences(UserPreferences prefs, HttpClient? httpClient = null)
        {
            ArgumentNullException.ThrowIfNull(prefs);
            return new AnthropicClient(
                prefs.ResolveAgentApiKey(),
                prefs.ResolveAgentBaseUrl(),
                prefs.ResolveAgentModel(),
                httpClient);
        }

        public async Task<AnthropicTurn> CompleteAsync(
            string system,
            IReadOnlyList<AnthropicToolSchema> tools,
            IReadOnlyList<AgentMessage> messages,
            CancellationToken cancellationToken = default)
        {
            // Checked before anything else so that no HTTP call is made without credentials.
            if (!HasApiKey)
                throw new AnthropicClientException(
                    AnthropicClientErrorKind.MissingApiKey,
                    "No Anthropic API key is set.");

            using var request = new HttpRequestMessage(HttpMethod.Post, MessagesUrl);
            // TryAddWithoutValidation passes the custom header values through without the
            // typed-header parsing.
            request.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
            request.Headers.TryAddWithoutValidation("anthropic-version", ApiVersion);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new StringContent(
                BuildRequestBody(system, tools, messages),
                Encoding.UTF8,
                "application/json");

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so an error response can be quoted in the
            // exception.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Only 400 and above is treated as an error; any lower status, including redirects
            // that reach here, goes to ParseTurn.
            if ((int)response.StatusCode >= 400)
            {
                // At most the first 500 characters of the error body go into the message; the
                // numeric status is also passed to the exception on its own.
                var preview = body.Length > 500 ? body[..500] : body;
                throw new AnthropicClientException(
                    AnthropicClientErrorKind.HttpError,
                    $"Anthropic API error ({(int)response.StatusCode}): {preview}",
                    (int)response.StatusCode);
            }

            return ParseTurn(body);
        }

        // One call of the agent loop on this non-streaming client: tools are left out when the
        // request turns them off, and a final instruction goes last as a user message.
        Task<AnthropicTurn> IAgentChatClient.CompleteAsync(AgentChatRequest request, CancellationToken cancellationToken) =>
            CompleteAsync(request.System, request.ToolsOff ? [] : request.Tools,
                string.IsNullOrEmpty(request.FinalInstruction)
                    ? request.Messages
                    : [.. request.Messages, AgentMessage.UserText(request.FinalInstruction)],
                cancellationToken);

        /// <summary>
        /// Serializes the fixed fields, the merged message list and, when any are given, the tool
        /// definitions into one JSON string; it is internal so the body can be built without
        /// sending it.
        /// </summary>
        internal string BuildRequestBody(string system, IReadOnlyList<AnthropicToolSchema> tools, IReadOnlyList<AgentMessage> messages)
        {
            var body = new JsonObject
            {
                ["model"] = _model,
                ["max_tokens"] = _maxTokens,
                ["stream"] = false,
                ["system"] = system,
                ["messages"] = BuildMessages(messages),
            };

            // An empty tool list leaves out the "tools" key altogether, which is how ToolsOff
            // requests reach the API with no tools.
            if (tools.Count > 0)
            {
                var toolsArray = new JsonArray();
                foreach (var tool in tools)
                {
                    JsonNode schemaNode;
                    if (tool.InputSchema is not null)
                    {
                        // Round-trips the schema through its JSON text so the body gets a node of
                        // its own; a schema that serializes to JSON null falls back to a bare
                        // object schema.
                        schemaNode = JsonNode.Parse(tool.InputSchema.ToJsonString())
                            ?? new JsonObject { ["type"] = "object" };
                    }
                    else
                    {
                        schemaNode = new JsonObject { ["type"] = "object" };
                    }

                    toolsArray.Add(new JsonObject
                    {
                        ["name"] = tool.Name,
                        ["description"] = tool.Description,
                        ["input_schema"] = schemaNode,
                    });
                }

                body["tools"] = toolsArray;
            }

            // Ordinal comparison, so only the exact default model string adds the low-effort
            // output_config; any other model, including a different casing of the same name, sends
            // none.
            if (string.Equals(_model, DefaultModel, StringComparison.Ordinal))
            {
                body["output_config"] = new JsonObject { ["effort"] = "low" };
            }

            return body.ToJsonString();
        }

        /// <summary>
        /// Drops system-role messages and messages whose blocks all convert to null, and merges
        /// neighbouring messages of the same role. For example, a user message, then a user message
        /// carrying tool results, then an assistant message become two entries: one user entry with
        /// both contents, then one assistant entry.
        /// </summary>
        private static JsonArray BuildMessages(IReadOnlyList<AgentMessage> messages)
        {
            var sequences = new List<(string Role, JsonArray Content)>();
            foreach (var message in messages)
            {
                if (message.Role == AgentMessageRole.system)
                    continue;

                var content = new JsonArray();
                foreach (var block in message.Blocks)
                {
                    var api = ToApiContent(block);
                    if (api is not null)
                        content.Add(api);
                }
                if (content.Count == 0)
                    continue;

                // Every role other than assistant is sent as user, since system messages were
                // already skipped.
                var role = message.Role == AgentMessageRole.assistant ? "assistant" : "user";
                // Checking sequences[^1] after skips means a user message separated from another
                // user message only by dropped messages is still merged into it.
                if (sequences.Count > 0 && sequences[^1].Role == role)
                {
                    foreach (var node in content)
                    {
                        if (node is not null)
                            sequences[^1].Content.Add(node.DeepClone());
                    }
                    continue;
                }

                sequences.Add((role, content));
            }

            var result = new JsonArray();
            foreach (var (role, content) in sequences)
            {
                result.Add(new JsonObject
                {
                    ["role"] = role,
                    ["content"] = content,
                });
            }

            return result;
        }

        /// <summary>
        /// Returns null for empty text and for unknown kinds; BuildMessages leaves those out, so
        /// they never reach the request.
        /// </summary>
        private static JsonObject? ToApiContent(AgentContentBlock block)
        {
            switch (block.Kind)
            {
                case AgentContentBlock.KindText:
                    if (string.IsNullOrEmpty(block.Text))
                        return null;
                    return new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = block.Text,
                    };

                case AgentContentBlock.KindToolUse:
                    JsonNode inputNode;
                    try
                    {
                        // Blank input becomes an empty object, and so does input that parses to
                        // JSON null; malformed JSON falls to the catch below and also becomes an
                        // empty object.
                        inputNode = JsonNode.Parse(string.IsNullOrWhiteSpace(block.Input) ? "{}" : block.Input)
                            ?? new JsonObject();
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        inputNode = new JsonObject();
                    }

                    return new JsonObject
                    {
                        ["type"] = "tool_use",
                        ["id"] = block.Id ?? "",
                        ["name"] = block.Name ?? "",
                        ["input"] = inputNode,
                    };

                case AgentContentBlock.KindToolResult:
                    var contentArray = new JsonArray();
                    foreach (var part in block.Content ?? new List<AgentToolResultBlock>())
                    {
                        // An image part needs both its data and its media type; an image part that
                        // lacks either is sent as a text part with its Text, or an empty string.
                        if (part.Kind == AgentToolResultBlock.KindImage
                            && !string.IsNullOrEmpty(part.Base64)
                            && !string.IsNullOrEmpty(part.MediaType))
                        {
                            contentArray.Add(new JsonObject
                            {
                                ["type"] = "image",
                                ["source"] = new JsonObject
                                {
                                    ["type"] = "base64",
                                    ["media_type"] = part.MediaType,
                                    ["data"] = part.Base64,
                                },
                            });
                        }
                        else
                        {
                            contentArray.Add(new JsonObject
                            {
                                ["type"] = "text",
                                ["text"] = part.Text ?? "",
                            });
                        }
                    }

                    return new JsonObject
                    {
                        ["type"] = "tool_result",
                        ["tool_use_id"] = block.ToolUseId ?? "",
                        ["content"] = contentArray,
                        ["is_error"] = block.IsError ?? false,
                    };

                default:
                    return null;
            }
        }

        /// <summary>
        /// Only text and tool_use items are kept; empty text items and non-object array entries are
        /// skipped, and a missing content array yields an empty block list.
        /// </summary>
        internal static AnthropicTurn ParseTurn(string body)
        {
            JsonNode? root;
            try { root = JsonNode.Parse(body); }
            catch (System.Text.Json.JsonException ex)
            {
                throw new AnthropicClientException(
                    AnthropicClientErrorKind.InvalidResponse,
                    $"Anthropic API returned invalid JSON: {ex.Message}");
            }

            if (root is not JsonObject obj)
                throw new AnthropicClientException(
                    AnthropicClientErrorKind.InvalidResponse,
                    "Anthropic API returned a non-object response.");

            // A missing stop_reason is read as end_turn.
            var stopReason = obj["stop_reason"]?.GetValue<string>() ?? "end_turn";
            var blocks = new List<AgentContentBlock>();

            if (obj["content"] is JsonArray content)
            {
                foreach (var node in content)
                {
                    if (node is not JsonObject item)
                        continue;

                    var type = item["type"]?.GetValue<string>();
                    if (type == "text")
                    {
                        var text = item["text"]?.GetValue<string>() ?? "";
                        if (text.Length > 0)
                            blocks.Add(AgentContentBlock.FromText(text));
                    }
                    else if (type == "tool_use")
                    {
                        var id = item["id"]?.GetValue<string>() ?? "";
                        var name = item["name"]?.GetValue<string>() ?? "";
                        // The input object is stored as its JSON text, the form ToApiContent
                        // parses back when the turn is sent again; a missing input becomes "{}".
                        var inputJson = item["input"] is null
                            ? "{}"
                            : item["input"]!.ToJsonString();
                        blocks.Add(AgentContentBlock.ToolUse(id, name, inputJson));
                    }
                }
            }

            return new AnthropicTurn
            {
                StopReason = stopReason,
                Blocks = blocks,
            };
        }

        /// <summary>
        /// Call this when the client is no longer needed; it does nothing for a caller-supplied
        /// HttpClient.
        /// </summary>
        public void DisposeOwned()
        {
            if (_ownsHttp)
                _http.Dispose();
        }
    }
}
