/*
 * Turns the chat's agent messages into the JSON message array a hosted model reads, and puts one
 * system instruction message in front of it. ToQuoteMessages walks the messages once and maps each
 * one by its block kinds: tool calls become one assistant entry, each tool result becomes its own
 * tool entry, and everything else becomes a plain text entry. Image lists are stored against the
 * exact nodes they belong to, so HostedImages.AttachToHistory can find them after the whole array
 * is built. WithInstructions rebuilds a frozen quote request with a fresh system message and
 * deep-cloned copies of the other messages.
 */
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

/// <summary>
/// Presentation of the conversation as hosted models read it. It lives in the core because turn
/// headers, the live pill, and Budget should describe what will be sent.
/// </summary>
public static class HostedHistory
{
    /// <summary>
    /// Uses the skill library's index section as the skills text.
    /// </summary>
    public static JsonObject InstructionsMessage(
        IEnumerable<string> tools) => InstructionsMessage(tools, Skills.SkillLibrary.IndexSection());

    public static JsonObject InstructionsMessage(
        IEnumerable<string> tools, string skills) => new()
        {
            ["role"] = "system",
            ["content"] = AgentInstructions.Hosted(tools, skills),
        };

    public static HostedQuoteRequest WithInstructions(HostedQuoteRequest frozen) =>
        WithInstructions(frozen, Skills.SkillLibrary.IndexSection());

    /// <summary>Replaces the frozen pricing snapshot's instruction fact without
    /// mutating the relay-ready request.</summary>
    public static HostedQuoteRequest WithInstructions(
        HostedQuoteRequest frozen, string? skills)
    {
        ArgumentNullException.ThrowIfNull(frozen);
        // The new instruction message goes first and every system entry in the frozen list is
        // skipped, so the result has exactly one system message at its head; for example, [system,
        // user, assistant] becomes [new system, user, assistant].
        var messages = new JsonArray(InstructionsMessage(frozen.Tools, skills));
        foreach (var message in frozen.Messages)
        {
            if (message is JsonObject item
                && item["role"] is JsonValue role
                && role.TryGetValue(out string? name)
                && name == "system")
            {
                continue;
            }
            // A JsonNode can have only one parent, so adding the frozen node itself would throw;
            // cloning also leaves the frozen array untouched. A null entry stays null.
            messages.Add(message?.DeepClone());
        }
        // Every field is copied over unchanged except Messages.
        return new HostedQuoteRequest
        {
            Model = frozen.Model,
            Effort = frozen.Effort,
            ReasoningEnabled = frozen.ReasoningEnabled,
            MaxOutputTokens = frozen.MaxOutputTokens,
            SpendingCapCredits = frozen.SpendingCapCredits,
            Messages = messages,
            Tools = frozen.Tools,
        };
    }

    public static JsonArray ToQuoteMessages(IEnumerable<AgentMessage> messages) =>
        ToQuoteMessages(messages, null);

    public static JsonArray ToQuoteMessages(
        IEnumerable<AgentMessage> messages,
        HostedImagePolicy? images) => ToQuoteMessages(messages, images, null);

    public static JsonArray ToQuoteMessages(
        IEnumerable<AgentMessage> messages,
        HostedImagePolicy? images,
        HostedImagePolicy? userImages)
    {
        var result = new JsonArray();
        // Keys are compared by reference, so two nodes with identical JSON still keep separate
        // image lists.
        var toolImages = new Dictionary<JsonObject, IReadOnlyList<AgentToolResultBlock>>(
            ReferenceEqualityComparer.Instance);
        var userAttachments = new Dictionary<JsonObject, IReadOnlyList<AgentImageAttachment>>(
            ReferenceEqualityComparer.Instance);
        foreach (var message in messages)
        {
            // Messages with an Origin are left out, and so are system messages, because the
            // instructions come only from InstructionsMessage.
            if (message.Origin != null || message.Role == AgentMessageRole.system)
                continue;
            // Any message with a toolUse block takes this branch, so toolResult blocks in that
            // same message are never emitted.
            if (message.Blocks.Exists(b => b.Kind == "toolUse"))
            {
                var calls = new JsonArray();
                var text = new List<string>();
                foreach (var block in message.Blocks)
                {
                    if (block.Kind == "text" && !string.IsNullOrWhiteSpace(block.Text))
                        text.Add(block.Text);
                    // Tool calls with a blank Id are dropped; a missing Name becomes "" and a
                    // missing Input becomes "{}".
                    if (block.Kind == "toolUse" && !string.IsNullOrWhiteSpace(block.Id))
                    {
                        calls.Add(new JsonObject
                        {
                            ["id"] = block.Id,
                            ["type"] = "function",
                            ["function"] = new JsonObject
                            {
                                ["name"] = block.Name ?? "",
                                ["arguments"] = block.Input ?? "{}",
                            },
                        });
                    }
                }
                var api = new JsonObject { ["role"] = "assistant" };
                // Content and tool_calls are left out when empty, so a message whose calls all
                // lacked ids becomes just {"role":"assistant"}.
                if (text.Count > 0)
                    api["content"] = string.Join("\n", text);
                if (calls.Count > 0)
                    api["tool_calls"] = calls;
                result.Add(api);
            }
            else if (message.Blocks.Exists(b => b.Kind == "toolResult"))
            {
                foreach (var block in message.Blocks.Where(b => b.Kind == "toolResult"))
                {
                    // Each result block gives one tool entry; image items are removed from its
                    // text, and the remaining texts are joined with newlines, with null text
                    // counted as "".
                    var node = new JsonObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = block.ToolUseId ?? "",
                        ["content"] = string.Join("\n", (block.Content ?? [])
                            .Where(c => c.Kind != "image")
                            .Select(c => c.Text ?? "")),
                    };
                    result.Add(node);
                    var visible = block.Content;
                    // The whole content list, text items included, is kept for the node whenever
                    // it is non-empty.
                    if (visible is { Count: > 0 }) toolImages[node] = visible;
                }
            }
            else
            {
                // Only text blocks count here; other block kinds are dropped.
                var text = string.Join("\n", message.Blocks
                    .Where(b => b.Kind == "text")
                    .Select(b => b.Text ?? ""));
                // Only user messages carry attachment images; images on assistant messages are
                // ignored.
                var pixels = message.Role == AgentMessageRole.user
                    ? message.Images : null;
                // A message with blank text and no images would be an empty entry, so it is
                // skipped.
                if (string.IsNullOrWhiteSpace(text) && (pixels == null || pixels.Count == 0))
                    continue;
                var node = new JsonObject
                {
                    ["role"] = message.Role == AgentMessageRole.assistant ? "assistant" : "user",
                    ["content"] = text,
                };
                result.Add(node);
                if (pixels is { Count: > 0 })
                    userAttachments[node] = pixels;
            }
        }
        // When there are user attachments, the five-argument form runs even if images is null;
        // otherwise tool images are attached only when a policy is given, and with neither nothing
        // is attached.
        if (userAttachments.Count > 0)
        {
            HostedImages.AttachToHistory(
                result, toolImages, images, userAttachments, userImages);
        }
        else if (images != null)
        {
            HostedImages.AttachToHistory(result, toolImages, images);
        }
        return result;
    }
}
