/*
 * Turns the agent transcript into the JSON message array a quote request carries, and rebuilds a
 * frozen quote request around a fresh system message. ToQuoteMessages walks messages in order. It
 * drops messages with an Origin and system messages, folds each assistant message holding tool
 * calls into one entry with tool_calls, emits every tool result as its own tool entry, and turns
 * the remaining text into user or assistant entries. Tool results with content parts are recorded
 * so that, when an image policy is given, images can be attached once the array is complete.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

// Builds the provider-format quote messages from the agent transcript
// (instructions message + tool-call/tool-result folding).
public static class HostedHistory
{
    public static JsonObject InstructionsMessage(IEnumerable<string> tools)
        => InstructionsMessage(tools, Skills.SkillLibrary.IndexSection());

    public static JsonObject InstructionsMessage(IEnumerable<string> tools, string skills)
        => new JsonObject
        {
            ["role"] = "system",
            ["content"] = AgentInstructions.Hosted(tools, skills),
        };

    public static HostedQuoteRequest WithInstructions(HostedQuoteRequest frozen)
        => WithInstructions(frozen, Skills.SkillLibrary.IndexSection());

    public static HostedQuoteRequest WithInstructions(HostedQuoteRequest frozen, string skills)
    {
        ArgumentNullException.ThrowIfNull(frozen);
        // The new instructions go first, and frozen system messages are skipped below, so only
        // they carry the string role "system".
        var messages = new JsonArray(InstructionsMessage(frozen.Tools, skills));
        foreach (var message in frozen.Messages)
        {
            if (message is JsonObject item
                && item["role"] is JsonValue role
                && role.TryGetValue<string>(out var value)
                && value == "system")
                continue;
            // A JsonNode can belong to only one parent, so each node is cloned rather than moved
            // out of frozen.Messages; null entries stay null.
            messages.Add(message?.DeepClone());
        }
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

    public static JsonArray ToQuoteMessages(IEnumerable<AgentMessage> messages)
        => ToQuoteMessages(messages, null);

    // images: the catalog image policy; null keeps the text-only path.
    public static JsonArray ToQuoteMessages(IEnumerable<AgentMessage> messages, HostedImagePolicy? images)
    {
        var array = new JsonArray();
        // Keyed by identity, so two results with identical JSON still map to their own parts when
        // AttachToHistory runs.
        var imageResults = new Dictionary<JsonObject, IReadOnlyList<AgentToolResultBlock>>(ReferenceEqualityComparer.Instance);
        foreach (var message in messages)
        {
            if (message.Origin is not null || message.Role == AgentMessageRole.system) continue;
            // This is checked before tool results, so a message holding both kinds of block is
            // treated only as a tool-call message.
            if (message.Blocks.Exists(block => block.Kind == "toolUse"))
            {
                var calls = new JsonArray();
                var text = new List<string>();
                foreach (var block in message.Blocks)
                {
                    if (block.Kind == "text" && !string.IsNullOrWhiteSpace(block.Text))
                        text.Add(block.Text!);
                    // Tool uses with a blank Id are dropped. Blocks [text "a", toolUse x, text
                    // "b"] give content "a\nb" and one call.
                    if (block.Kind == "toolUse" && !string.IsNullOrWhiteSpace(block.Id))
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
                var assistant = new JsonObject { ["role"] = "assistant" };
                if (text.Count > 0) assistant["content"] = string.Join("\n", text);
                if (calls.Count > 0) assistant["tool_calls"] = calls;
                array.Add(assistant);
                continue;
            }
            if (message.Blocks.Exists(block => block.Kind == "toolResult"))
            {
                foreach (var block in message.Blocks.Where(block => block.Kind == "toolResult"))
                {
                    var result = new JsonObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = block.ToolUseId ?? "",
                        ["content"] = string.Join("\n",
                            (block.Content ?? []).Where(c => c.Kind != "image").Select(c => c.Text ?? "")),
                    };
                    array.Add(result);
                    if (block.Content is { Count: > 0 } parts) imageResults[result] = parts;
                }
                continue;
            }

            var content = string.Join("\n",
                message.Blocks.Where(block => block.Kind == "text").Select(block => block.Text ?? ""));
            // Messages whose text is empty or whitespace produce no entry.
            if (string.IsNullOrWhiteSpace(content)) continue;
            array.Add(new JsonObject
            {
                ["role"] = message.Role == AgentMessageRole.assistant ? "assistant" : "user",
                ["content"] = content,
            });
        }
        // Images are attached only after the whole array is built; with a null policy the output
        // stays text-only.
        if (images is not null) HostedImages.AttachToHistory(array, imageResults, images);
        return array;
    }
}
