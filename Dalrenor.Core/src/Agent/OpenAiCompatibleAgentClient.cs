/*
 * Turns an AgentChatRequest into a chat-completions JSON body, posts it, and reads the reply back
 * into an AnthropicTurn that uses Anthropic block kinds and stop reasons. CompleteAsync drives the
 * flow. It checks the key and the model, builds the body with BuildRequestBody (which relies on
 * BuildMessages and ImagePart), and sends it with PostAsync. ReadResponseAsync then picks
 * ReadStreamAsync for an event stream or ParseCompletion for one JSON body, and both end in Turn.
 * The only mutable state is the text-only flag: once an endpoint refuses images, CompleteAsync
 * sets it and every later body this instance builds leaves images out. Text from either reply path
 * is pushed to the request's OnTextDelta callback as it is read.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dalrenor.Core.IO;

namespace Dalrenor.Core.Agent;

/// <summary>
/// OpenAI chat-completions sibling of <see cref="AnthropicMessagesClient"/>, for your own key against
/// LM Studio, Ollama, llama.cpp, or any endpoint that speaks the OpenAI API.
///
/// It satisfies <see cref="IAgentChatClient"/>: the request is built from the same
/// <see cref="AgentChatRequest"/>, and the reply is read back into the same <see cref="AnthropicTurn"/>
/// with the same Anthropic vocabulary for blocks and stop reasons. Transcript conversion lives at this
/// boundary only: the OpenAI wire shape never reaches the transcript. Streaming is parsed incrementally
/// and surfaced through <see cref="AgentChatRequest.OnTextDelta"/>.
/// </summary>
public sealed class OpenAiCompatibleAgentClient : IAgentChatClient
{
    /// <summary>
    /// Used by the constructor whenever the supplied base URL is null, empty or whitespace.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.openai.com/v1";

    /// <summary>
    /// No token arriving for this long means the stream has wedged: error out and let the caller retry,
    /// rather than leaving the lane in a busy state forever. Generous because a local model's first
    /// token can take a while, and every token resets it.
    /// </summary>
    public static readonly TimeSpan StreamIdleTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Trimmed and never null; an empty key means PostAsync sends no Authorization header at all.
    /// </summary>
    private readonly string _apiKey;
    /// <summary>
    /// Always trimmed with trailing slashes removed, so CompletionsUrl can append its path without
    /// producing a double slash.
    /// </summary>
    private readonly string _baseUrl;
    private readonly string _model;
    /// <summary>
    /// Lowercased effort level, or null when the input was absent, blank or "default"; null means
    /// BuildRequestBody writes no reasoning field.
    /// </summary>
    private readonly string? _effort;
    private readonly HttpClient _http;
    /// <summary>
    /// Set only by CompleteAsync after an image refusal and never cleared, so text-only mode lasts
    /// for the life of this instance.
    /// </summary>
    private bool _textOnly;

    /// <summary>
    /// Normalizes every input so the rest of the class can rely on non-null, trimmed strings. For
    /// example, effort " High " becomes "high" and "Default" becomes null. A supplied HttpClient is
    /// used as is, including its own timeout; only when none is given is one created here with a
    /// five-minute overall timeout.
    /// </summary>
    public OpenAiCompatibleAgentClient(
        string apiKey,
        string baseUrl,
        string model,
        HttpClient? httpClient = null,
        string? effort = null)
    {
        _apiKey = apiKey?.Trim() ?? "";
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim().TrimEnd('/');
        _model = model?.Trim() ?? "";
        var e = effort?.Trim().ToLowerInvariant() ?? "";
        _effort = e.Length == 0 || e == "default" ? null : e;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    /// <summary>
    /// Builds a client from the resolved preference values and the agent effort setting; a null
    /// prefs throws ArgumentNullException before any value is read.
    /// </summary>
    public static OpenAiCompatibleAgentClient FromPreferences(
        UserPreferences prefs,
        HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        return new OpenAiCompatibleAgentClient(
            prefs.ResolveOpenAiApiKey(),
            prefs.ResolveOpenAiBaseUrl(),
            prefs.ResolveOpenAiModel(),
            httpClient,
            prefs.Agent.Effort);
    }

    /// <summary>True when a key is set, or the endpoint is a loopback server that usually needs none.</summary>
    public bool HasApiKey => _apiKey.Length > 0 || IsLoopback(_baseUrl);

    /// <summary>
    /// The full request URL. Accepts either a versioned base (".../v1", as every OpenAI-compatible
    /// server documents it) or the complete completions URL, so a value entered one way or the other
    /// still works.
    /// </summary>
    public string CompletionsUrl =>
        _baseUrl.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)
            ? _baseUrl
            : _baseUrl + "/chat/completions";

    public string Model => _model;

    public static bool IsLoopback(string url)
    {
        var loopback = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                       && (uri!.Scheme is "http" or "https")
                       && (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase));
        return loopback;
    }

    /// <summary>
    /// Matches any host ending in openrouter.ai, subdomains included; a base URL that fails to
    /// parse gives false.
    /// </summary>
    private bool IsOpenRouter =>
        Uri.TryCreate(_baseUrl, UriKind.Absolute, out var uri)
        && uri!.Host.EndsWith("openrouter.ai", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True while requests still carry images. Starts as true and goes false for the rest of this
    /// client's life the moment the endpoint refuses one.
    /// </summary>
    public bool SendsImages => !_textOnly;

    /// <summary>
    /// Fails fast with an AnthropicClientException before any network call when there is neither a
    /// key nor a loopback endpoint, or when no model is set. The response is owned here, and the
    /// finally block disposes whichever response is current at the end, including the replacement
    /// made by the image retry.
    /// </summary>
    public async Task<AnthropicTurn> CompleteAsync(
        AgentChatRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!HasApiKey)
        {
            throw new AnthropicClientException(
                AnthropicClientErrorKind.MissingApiKey,
                "No API key is set for chat on your own key.");
        }

        if (_model.Length == 0)
        {
            throw new AnthropicClientException(
                AnthropicClientErrorKind.InvalidRequest,
                "Set a model ID for your OpenAI-compatible endpoint in Settings → AI Chat.");
        }

        // The body is kept as a string so the retry check below can look for image parts in
        // exactly what was sent.
        var json = BuildRequestBody(request);
        var response = await PostAsync(json, cancellationToken).ConfigureAwait(false);
        try
        {
            // Only statuses of 400 and above are treated as errors; anything lower goes straight
            // to ReadResponseAsync.
            if ((int)response.StatusCode >= 400)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                // A text-only endpoint says so once, and later requests never pay it again. The retry
                // is on THIS request, so the reply that caused it still goes through.
                if (SendsImages && RefusedImages((int)response.StatusCode, body)
                    && json.Contains("\"image_url\"", StringComparison.Ordinal))
                {
                    // Must be set before the rebuild, since BuildRequestBody reads SendsImages to
                    // decide whether BuildMessages includes images.
                    _textOnly = true;
                    // Releases the refused response now; the finally block then disposes the
                    // retry's response through the same variable.
                    response.Dispose();
                    response = await PostAsync(BuildRequestBody(request), cancellationToken).ConfigureAwait(false);
                    if ((int)response.StatusCode >= 400)
                    {
                        // On a failed retry, the error reported is the retry's body, not the
                        // original refusal.
                        body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                if ((int)response.StatusCode >= 400)
                {
                    // Caps the error text at 500 characters so a long HTML or JSON page does not
                    // flood the message; the status code is also passed on separately.
                    var snippet = body.Length > 500 ? body[..500] : body;
                    throw new AnthropicClientException(
                        AnthropicClientErrorKind.HttpError,
                        $"Chat endpoint error ({(int)response.StatusCode}): {snippet}",
                        (int)response.StatusCode);
                }
            }

            return await ReadResponseAsync(response, request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>
    /// A 4xx that says the model won't take image input. Local servers phrase this several ways
    /// ("Cannot read ... of type image_url", "this model is not a vision model",
    /// "model does not support images"), so this keys on the words rather than one string.
    /// The status in front does the real filtering: nothing 4xx's on a request it accepted.
    /// </summary>
    private static bool RefusedImages(int status, string body)
    {
        // Only these four client statuses count, so a 401, a 429 or any 5xx is never treated as an
        // image refusal, whatever its body says.
        var client = status is 400 or 404 or 415 or 422;
        return client && ImageRefusal.IsMatch(body);
    }

    /// <summary>
    /// Case-insensitive and culture-invariant, and matched anywhere in the body, so a phrase need
    /// not be the whole error message.
    /// </summary>
    private static readonly Regex ImageRefusal = new(
        "image input|support(s|ed)? (for )?images?|images? (are|is) not supported|does ?n[o']t support (image|vision)|not (a )?(vision|multimodal)|image_url is only supported|vision is not supported",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Turns a streamed error value into readable text. A bare string is returned as is, and an
    /// object yields its string message field. Anything else comes back as raw JSON: for example,
    /// {"code":500} has no message and is returned as its JSON text.
    /// </summary>
    private static string ErrorText(JsonNode error)
    {
        if (error is JsonValue v && v.TryGetValue<string>(out var s))
        {
            return s;
        }

        if (error is JsonObject o && o["message"] is JsonValue m && m.TryGetValue<string>(out var msg))
        {
            return msg;
        }

        return error.ToJsonString();
    }

    /// <summary>
    /// A new request message is built on every call because an HttpRequestMessage cannot be sent
    /// twice, and this is what lets the image retry post again.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string json, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, CompletionsUrl);
        // Loopback servers with no key get no Authorization header rather than an empty bearer
        // token.
        if (_apiKey.Length > 0)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }

        // OpenRouter uses these to attribute traffic on its leaderboards; harmless and ignored elsewhere.
        if (IsOpenRouter)
        {
            message.Headers.TryAddWithoutValidation("HTTP-Referer", "https://dalrenor.io");
            message.Headers.TryAddWithoutValidation("X-Title", "Dalrenor");
        }

        // Both media types are accepted because an endpoint may ignore the stream flag and answer
        // with plain JSON; ReadResponseAsync branches on what actually comes back.
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        message.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read line
        // by line while it streams instead of being buffered in full first.
        return await _http.SendAsync(
            message,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Chooses the parser from the response's Content-Type rather than from the request's stream
    /// flag. A missing content type counts as non-stream and goes to ParseCompletion.
    /// </summary>
    private static async Task<AnthropicTurn> ReadResponseAsync(
        HttpResponseMessage response,
        AgentChatRequest request,
        CancellationToken cancellationToken)
    {
        var isStream = string.Equals(
            response.Content.Headers.ContentType?.MediaType,
            "text/event-stream",
            StringComparison.OrdinalIgnoreCase);

        if (!isStream)
        {
            var turn = ParseCompletion(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

            // Some endpoints ignore stream:true and answer in one piece. Surface the text the same way
            // the streamed path does, so the panel behaves identically either way.
            foreach (var block in turn.Blocks.Where(b => b.Kind == "text"))
            {
                request.OnTextDelta?.Invoke(block.Text ?? "");
            }

            return turn;
        }

        // The stream is disposed when reading ends, before CompleteAsync disposes the response
        // itself.
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await ReadStreamAsync(stream, request.OnTextDelta, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The chat-completions request body, produced from the same <see cref="AgentChatRequest"/>.</summary>
    public string BuildRequestBody(AgentChatRequest request)
    {
        // The stream flag is always true. Whether images are included follows SendsImages, so the
        // same request builds a smaller body after an image refusal.
        var body = new JsonObject
        {
            ["model"] = _model,
            ["stream"] = true,
            ["messages"] = BuildMessages(request, SendsImages),
        };

        if (request.Tools.Count > 0)
        {
            // Each tool becomes a function entry, and a missing input schema is replaced with a
            // bare object schema. The schema is deep-cloned because a JsonNode can belong to only
            // one parent, and the tool keeps its own copy.
            body["tools"] = new JsonArray(request.Tools.Select(tool => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = tool.InputSchema?.DeepClone() ?? new JsonObject { ["type"] = "object" },
                },
            }).ToArray());

            // "none" keeps the tool list in the body but tells the model not to call any tool;
            // when there are no tools, ToolsOff has no effect.
            if (request.ToolsOff)
            {
                body["tool_choice"] = "none";
            }
        }

        // For example, effort "high" becomes reasoning.effort on the openrouter.ai host and a
        // top-level reasoning_effort anywhere else; a null effort writes neither field.
        if (_effort != null)
        {
            if (IsOpenRouter)
            {
                // OpenRouter maps this to each provider's own reasoning control on the way through.
                body["reasoning"] = new JsonObject { ["effort"] = _effort };
            }
            else
            {
                body["reasoning_effort"] = _effort;
            }
        }

        return body.ToJsonString();
    }

    /// <summary>The chat-completions message list for a request.</summary>
    internal static JsonArray BuildMessages(AgentChatRequest request, bool sendImages = true)
    {
        // The image budget, not the message list, decides how many images this request re-sends.
        var images = sendImages ? AgentImageBudget.For(request.Messages) : AgentImageBudget.NoImages;

        // The system prompt is always the first entry, ahead of every transcript message.
        var messages = new JsonArray
        {
            new JsonObject { ["role"] = "system", ["content"] = request.System },
        };

        // Messages are emitted in transcript order, which keeps each tool result directly after
        // the assistant turn whose call it answers.
        foreach (var message in request.Messages)
        {
            // Session events are local ledger facts, not model turns.
            if (message.Role == AgentMessageRole.system || message.Origin != null)
            {
                continue;
            }

            // Assistant text blocks are joined with newlines, and empty ones are skipped.
            if (message.Role == AgentMessageRole.assistant)
            {
                var text = string.Join(
                    "\n",
                    message.Blocks.Where(b => b.Kind == "text" && !string.IsNullOrEmpty(b.Text))
                        .Select(b => b.Text));

                // Each toolUse block becomes a function call whose id lets the tool messages that
                // follow point back to it. Blank stored input is sent as "{}", so the arguments
                // string is always JSON text.
                var toolCalls = message.Blocks.Where(b => b.Kind == "toolUse")
                    .Select(b => (JsonNode)new JsonObject
                    {
                        ["id"] = b.Id ?? "",
                        ["type"] = "function",
                        ["function"] = new JsonObject
                        {
                            ["name"] = b.Name ?? "",
                            ["arguments"] = string.IsNullOrWhiteSpace(b.Input) ? "{}" : b.Input,
                        },
                    })
                    .ToArray();

                // An assistant turn with neither text nor tool calls is dropped entirely. When
                // only tool calls exist, content is null rather than an empty string.
                if (text.Length > 0 || toolCalls.Length > 0)
                {
                    var entry = new JsonObject
                    {
                        ["role"] = "assistant",
                        ["content"] = text.Length > 0 ? text : null,
                    };
                    if (toolCalls.Length > 0)
                    {
                        entry["tool_calls"] = new JsonArray(toolCalls);
                    }

                    messages.Add(entry);
                }

                continue;
            }

            // A user turn whose blocks are tool results becomes one "tool" message per result, and the
            // images they carried ride behind them in a user message: vision endpoints accept images
            // only in user role parts, and a "tool" message is plain text in the API. Ordinary user
            // turns additionally carry their attachments, placed before the text part.
            var resultImages = new JsonArray();
            // Each tool result adds its tool message at once. Its images are gathered into
            // resultImages and added only after all of this turn's tool messages, so the tool
            // messages stay together right after the assistant's calls.
            foreach (var block in message.Blocks.Where(b => b.Kind == "toolResult"))
            {
                // A null content list is treated as empty, which still yields a tool message, with
                // empty text.
                var blocks = block.Content ?? new List<AgentToolResultBlock>();

                // Which images this request keeps, and where the cut fell. Decided once, before either
                // the text line (which must carry the truthful count) or the parts below, so the
                // annotation and the payload cannot disagree.
                var imageBlocks = blocks
                    .Where(b => b.Kind == "image" && !string.IsNullOrEmpty(b.Base64)).ToList();
                // For example, three image blocks where the budget keeps the first and third give
                // two kept images and omitted positions of [2]; positions are one-based.
                var kept = imageBlocks.Where(images.Keeps).ToList();
                var omittedPositions = imageBlocks
                    .Select((b, i) => (b, i))
                    .Where(x => !images.Keeps(x.b)).Select(x => x.i + 1).ToList();

                // Non-image blocks are joined by newlines, and a null text counts as empty, so
                // such a block still takes up a line.
                var resultText = string.Join(
                    "\n",
                    blocks.Where(b => b.Kind != "image")
                        .Select(b => b.Text ?? ""));
                // When Omitted returns text, it is appended on its own line after the result text.
                var omitted = images.Omitted(omittedPositions, imageBlocks.Count, "from this tool result");
                if (omitted != null)
                {
                    resultText += (resultText.Length > 0 ? "\n" : "") + omitted;
                }

                // The error prefix is applied after the omission note, so it sits at the front of
                // the whole content.
                if (block.IsError == true)
                {
                    resultText = "Error: " + resultText;
                }

                messages.Add(new JsonObject
                {
                    ["role"] = "tool",
                    ["tool_call_id"] = block.ToolUseId ?? "",
                    ["content"] = resultText,
                });

                // The lead-in text part ties the images to their tool call id, because the user
                // message that carries them has no tool_call_id of its own.
                if (kept.Count > 0)
                {
                    resultImages.Add(new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = $"[Dalrenor] {kept.Count} image(s) returned by tool call {block.ToolUseId}:",
                    });
                    foreach (var image in kept)
                    {
                        resultImages.Add(ImagePart(image.MediaType!, image.Base64!));
                    }
                }
            }

            // One user message collects the images from every tool result in this turn.
            if (resultImages.Count > 0)
            {
                messages.Add(new JsonObject { ["role"] = "user", ["content"] = resultImages });
            }

            // Plain text of the same user turn. If it is empty and no attachment is kept, no user
            // message is added for this part of the turn.
            var userText = string.Join(
                "\n",
                message.Blocks.Where(b => b.Kind == "text" && !string.IsNullOrEmpty(b.Text))
                    .Select(b => b.Text));

            var parts = new JsonArray();
            // The budget keeps or drops attachments one by one, and dropped ones are recorded by
            // one-based position so the note can name them.
            if (message.Images is { Count: > 0 } attachments)
            {
                var omittedPositions = new List<int>();
                for (var i = 0; i < attachments.Count; i++)
                {
                    if (images.Keeps(attachments[i]))
                    {
                        parts.Add(ImagePart(attachments[i].MediaType, attachments[i].Base64));
                    }
                    else
                    {
                        omittedPositions.Add(i + 1);
                    }
                }

                var omitted = images.Omitted(omittedPositions, attachments.Count, "the user attached to this message");
                if (omitted != null)
                {
                    userText = userText + (userText.Length > 0 ? "\n" : "") + omitted;
                }
            }

            // Image parts come first and the text part last. A turn with images but no text sends
            // only images, and a turn with neither adds nothing.
            if (parts.Count > 0)
            {
                if (userText.Length > 0)
                {
                    parts.Add(new JsonObject { ["type"] = "text", ["text"] = userText });
                }

                messages.Add(new JsonObject { ["role"] = "user", ["content"] = parts });
            }
            else if (userText.Length > 0)
            {
                // Without image parts, the content is sent as a plain string rather than as a
                // parts array.
                messages.Add(new JsonObject { ["role"] = "user", ["content"] = userText });
            }
        }

        // The final instruction is always the last message, after every transcript turn.
        if (!string.IsNullOrEmpty(request.FinalInstruction))
        {
            messages.Add(new JsonObject { ["role"] = "user", ["content"] = request.FinalInstruction });
        }

        return messages;
    }

    /// <summary>
    /// Images travel inline as a base64 data URL; for example, media type image/png gives a url
    /// that starts with data:image/png;base64, followed by the data.
    /// </summary>
    private static JsonObject ImagePart(string mediaType, string data)
    {
        return new JsonObject
        {
            ["type"] = "image_url",
            ["image_url"] = new JsonObject { ["url"] = "data:" + mediaType + ";base64," + data },
        };
    }

    /// <summary>Parses the streamed (SSE) chat-completions response into one <see cref="AnthropicTurn"/>.</summary>
    public static async Task<AnthropicTurn> ReadStreamAsync(
        Stream stream,
        Action<string>? onText,
        CancellationToken cancellationToken)
    {
        // text gathers every content delta. calls is keyed by the stream's tool call index and
        // kept sorted, so the turn lists calls in index order whatever order their pieces arrived
        // in.
        var text = new StringBuilder();
        var calls = new SortedDictionary<int, (StringBuilder Id, StringBuilder Name, StringBuilder Args)>();
        // finish keeps the last non-empty finish_reason seen, and done records an explicit [DONE]
        // marker; either one shows the stream completed.
        string? finish = null;
        var done = false;

        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        for (;;)
        {
            string? line;
            // A fresh linked source for each line makes the idle limit apply to the gap between
            // lines rather than to the whole reply, so each line that arrives restarts the timer.
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                idle.CancelAfter(StreamIdleTimeout);
                try
                {
                    line = await reader.ReadLineAsync(idle.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The when filter means only the idle timer lands here; cancellation by the
                    // caller propagates as an ordinary OperationCanceledException.
                    throw new AnthropicClientException(
                        AnthropicClientErrorKind.InvalidResponse,
                        "The chat stream went quiet and was closed. Send the message again.");
                }
            }

            // End of stream without [DONE] is not an error by itself; the check after the loop
            // decides.
            if (line == null)
            {
                break;
            }

            // Blank separator lines, comment lines and event: lines are skipped, because only
            // data: lines carry chunks.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // For example, "data: {...}" and "data:{...}" both give the same JSON text after
            // trimming.
            var payload = line[5..].Trim();
            if (payload == "[DONE]")
            {
                done = true;
                break;
            }

            if (payload.Length == 0)
            {
                continue;
            }

            JsonNode? chunk;
            try
            {
                chunk = JsonNode.Parse(payload);
            }
            catch (JsonException)
            {
                throw new AnthropicClientException(
                    AnthropicClientErrorKind.InvalidResponse,
                    "The chat endpoint sent a chunk that is not valid JSON.");
            }

            // Chunk shapes that throw InvalidOperationException, FormatException or
            // ArgumentException while being read are turned into one readable client error by the
            // catch at the end.
            try
            {
                if (chunk is not JsonObject root)
                {
                    continue;
                }

                // An error object can arrive inside a stream that began with a success status, so
                // every chunk is checked for one, and finding one aborts the read.
                if (root["error"] is { } chunkError)
                {
                    throw new AnthropicClientException(
                        AnthropicClientErrorKind.HttpError, "Chat endpoint error: " + ErrorText(chunkError));
                }

                // Only the first choice is read; chunks with no usable first choice are skipped.
                if (root["choices"] is not JsonArray choices || choices.Count == 0
                    || choices[0] is not JsonObject choice)
                {
                    continue;
                }

                // finish_reason can arrive on a chunk that has no delta, so it is recorded before
                // the delta check can skip the rest.
                if (choice["finish_reason"] is JsonValue finishValue
                    && finishValue.TryGetValue<string>(out var f) && f.Length > 0)
                {
                    finish = f;
                }

                if (choice["delta"] is not JsonObject delta)
                {
                    continue;
                }

                // Each non-empty piece of content is both stored and forwarded at once, so the
                // caller sees text while it streams.
                if (delta["content"] is JsonValue contentValue
                    && contentValue.TryGetValue<string>(out var d) && d.Length > 0)
                {
                    text.Append(d);
                    onText?.Invoke(d);
                }

                if (delta["tool_calls"] is JsonArray toolCalls)
                {
                    foreach (var callNode in toolCalls.OfType<JsonObject>())
                    {
                        // Pieces of one call share an index. A call object without an index is
                        // given the next slot by count; for example, with two calls already
                        // collected, an unindexed piece starts call 2.
                        var index = callNode["index"] is JsonValue iv && iv.TryGetValue<int>(out var i)
                            ? i
                            : calls.Count;

                        if (!calls.TryGetValue(index, out var accumulating))
                        {
                            accumulating = (new StringBuilder(), new StringBuilder(), new StringBuilder());
                            calls[index] = accumulating;
                        }

                        // Only the first id for an index is kept and later ids are ignored, while
                        // name and argument pieces are concatenated in arrival order.
                        if (callNode["id"] is JsonValue idValue
                            && idValue.TryGetValue<string>(out var cid)
                            && accumulating.Id.Length == 0)
                        {
                            accumulating.Id.Append(cid);
                        }

                        if (callNode["function"] is JsonObject fn)
                        {
                            if (fn["name"] is JsonValue nameValue && nameValue.TryGetValue<string>(out var n))
                            {
                                accumulating.Name.Append(n);
                            }

                            if (fn["arguments"] is JsonValue argsValue && argsValue.TryGetValue<string>(out var a))
                            {
                                accumulating.Args.Append(a);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException)
            {
                throw new AnthropicClientException(
                    AnthropicClientErrorKind.InvalidResponse,
                    "The chat endpoint sent a chunk Dalrenor cannot read.");
            }
        }

        // A stream that closes with neither [DONE] nor a finish_reason is treated as cut off, even
        // when text has already arrived.
        if (!done && finish == null)
        {
            throw new AnthropicClientException(
                AnthropicClientErrorKind.InvalidResponse,
                "The chat stream ended before the reply finished. Send the message again.");
        }

        // A call without an id gets "call_" plus its index, for example call_0, so every tool use
        // block has a non-empty id.
        return Turn(
            text.ToString(),
            calls.Select(c => (
                Id: c.Value.Id.Length > 0 ? c.Value.Id.ToString() : $"call_{c.Key}",
                Name: c.Value.Name.ToString(),
                Args: c.Value.Args.ToString())).ToList(),
            finish);
    }

    /// <summary>
    /// Reads a single non-streamed completion from its first choice; invalid JSON or a missing
    /// message becomes an AnthropicClientException with the InvalidResponse kind.
    /// </summary>
    internal static AnthropicTurn ParseCompletion(string body)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(body);
        }
        catch (JsonException ex)
        {
            throw new AnthropicClientException(
                AnthropicClientErrorKind.InvalidResponse,
                "The chat endpoint returned invalid JSON: " + ex.Message);
        }

        if (root?["choices"] is not JsonArray choices || choices.Count == 0
            || choices[0]?["message"] is not JsonObject message)
        {
            throw new AnthropicClientException(
                AnthropicClientErrorKind.InvalidResponse,
                "The chat endpoint returned no message.");
        }

        // A missing tool_calls array means no calls. An absent id falls back to "call_" and the
        // call's position (call_1 for the second call), and absent arguments fall back to "{}".
        var toolCalls = message["tool_calls"] as JsonArray ?? new JsonArray();
        var calls = toolCalls.OfType<JsonObject>().Select((c, i) =>
            (Id: c["id"]?.GetValue<string>() ?? $"call_{i}",
             Name: c["function"]?["name"]?.GetValue<string>() ?? "",
             Args: c["function"]?["arguments"]?.GetValue<string>() ?? "{}")).ToList();

        // Content that is not a string, including null when the reply holds only tool calls,
        // becomes empty text.
        var content = message["content"] is JsonValue contentValue
            && contentValue.TryGetValue<string>(out var t) ? t : "";

        return Turn(content, calls, choices[0]?["finish_reason"]?.GetValue<string>());
    }

    /// <summary>
    /// Shared end point of both parsers: it builds the text block first, then one tool use block
    /// per call in the order given.
    /// </summary>
    private static AnthropicTurn Turn(
        string text,
        List<(string Id, string Name, string Args)> calls,
        string? finish)
    {
        var blocks = new List<AgentContentBlock>();
        // Empty text adds no block, so a reply with only tool calls produces only tool use blocks.
        if (text.Length > 0)
        {
            blocks.Add(AgentContentBlock.FromText(text));
        }

        foreach (var (id, name, args) in calls)
        {
            // Arguments must reach the client as a JSON object, exactly as the Anthropic path delivers
            // them. A model that emits malformed JSON here fails at this boundary, loudly.
            var json = string.IsNullOrWhiteSpace(args) ? "{}" : args;
            try
            {
                // Parsed only to validate it; the block stores the original argument string, not a
                // reserialized form.
                JsonNode.Parse(json);
            }
            catch (JsonException)
            {
                throw new AnthropicClientException(
                    AnthropicClientErrorKind.InvalidResponse,
                    $"The model returned a {name} call whose arguments are not valid JSON.");
            }

            blocks.Add(AgentContentBlock.ToolUse(id, name, json));
        }

        // Anthropic stop-reason vocabulary, so everything downstream (continuing, limits, errors)
        // behaves identically no matter which endpoint answered.
        var stop = calls.Count > 0 ? "tool_use" : finish == "length" ? "max_tokens" : "end_turn";
        // For example, a reply with one call and finish "length" still maps to tool_use because
        // calls take priority. No calls with "length" gives max_tokens, and any other or missing
        // finish gives end_turn.
        return new AnthropicTurn { StopReason = stop, Blocks = blocks };
    }
}
