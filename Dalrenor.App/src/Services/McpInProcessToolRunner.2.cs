/*
 * Runs agent tool calls in-process through ToolExecutor and converts its content items into
 * AgentToolResultBlock lists. A tool runs only if its name is in the allowed set and is not in
 * AgentToolGate.ProjectTools; otherwise an error result is returned without running anything.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Agent;
using Dalrenor.Mcp;

namespace Dalrenor.App.Services;

internal sealed class McpInProcessToolRunner : IToolRunner
{
    private readonly Action<string>? _onExecuted;
    private readonly IReadOnlySet<string> _allowed;

    public McpInProcessToolRunner(Action<string>? onExecuted, IReadOnlySet<string> allowed)
    {
        _onExecuted = onExecuted;
        _allowed = allowed;
    }

    public Task<AgentToolExecutionResult> ExecuteAsync(string name, string inputJson, CancellationToken cancellationToken)
    {
        // Rejection is reported as an error result, not an exception.
        if (!_allowed.Contains(name) || AgentToolGate.ProjectTools.Contains(name))
            return Task.FromResult(AgentToolExecutionResult.Error(
                $"Not run: {name} is not available in this chat."));
        return Task.Run(() =>
        {
            // The token is checked only once, before execution starts; ToolExecutor.Execute itself
            // is not given the token.
            cancellationToken.ThrowIfCancellationRequested();
            JsonObject args;
            try
            {
                // Blank input, malformed JSON, or JSON that is not an object (for example "[1]")
                // all become an empty argument object.
                args = JsonNode.Parse(string.IsNullOrWhiteSpace(inputJson) ? "{}" : inputJson) as JsonObject
                    ?? new JsonObject();
            }
            catch (JsonException)
            {
                args = new JsonObject();
            }

            var toolResult = ToolExecutor.Execute(name, args);
            var blocks = new List<AgentToolResultBlock>();

            foreach (var item in toolResult.Content)
            {
                // An image item without data falls through and becomes a text block.
                if (string.Equals(item.Type, "image", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(item.Data))
                {
                    blocks.Add(AgentToolResultBlock.Image(item.Data!, item.MimeType ?? "image/png"));
                    continue;
                }

                blocks.Add(AgentToolResultBlock.FromText(item.Text ?? ""));
            }

            // The result always carries at least one block, even when the tool returns no content.
            if (blocks.Count == 0)
                blocks.Add(AgentToolResultBlock.FromText(""));

            // The callback fires only after a tool has run; rejected calls and exceptions skip it.
            _onExecuted?.Invoke(name);
            return new AgentToolExecutionResult(blocks, toolResult.IsError);
        }, cancellationToken);
    }
}
