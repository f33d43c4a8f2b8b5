/*
 * Runs agent tool calls inside the process through ToolExecutor. It refuses any name outside the
 * chat's allowed set or listed in AgentToolGate.ProjectTools, and turns the tool's content items
 * into agent result blocks. Work runs on the thread pool, and the callback fires only after a tool
 * has run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Agent;
using Dalrenor.Mcp;
using AgentToolResultBlock = Dalrenor.Core.Agent.AgentToolResultBlock;
using InProcessToolExecutionResult = Dalrenor.Core.Agent.AgentToolExecutionResult;

namespace Dalrenor.App.Services;

/// <summary>
/// In-process tool runner for the native agent. Runs the MCP tool implementations directly — no networking.
/// </summary>
internal sealed class McpInProcessToolRunner : IToolRunner
{
    /// <summary>
    /// Receives the tool name after each executed call, but never for a refused one.
    /// </summary>
    private readonly Action<string>? _onExecuted;
    private readonly IReadOnlySet<string> _allowed;

    public McpInProcessToolRunner(Action<string>? onExecuted, IReadOnlySet<string> allowed)
    {
        _onExecuted = onExecuted;
        _allowed = allowed;
    }

    public Task<InProcessToolExecutionResult> ExecuteAsync(string name, string inputJson, CancellationToken cancellationToken)
    {
        // Project tools are refused even when allowed; the refusal comes back as an error result,
        // not an exception.
        if (!_allowed.Contains(name) || AgentToolGate.ProjectTools.Contains(name))
        {
            return Task.FromResult(InProcessToolExecutionResult.Error($"Not run: {name} is not available in this chat."));
        }

        // If the token is already cancelled, the task ends cancelled; once ToolExecutor.Execute
        // starts, the token is no longer checked.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            JsonObject args;
            try
            {
                // Blank, malformed or non-object input (for example "[1,2]", "42" or "null")
                // becomes an empty argument object, so the tool still runs, just without
                // arguments.
                args = string.IsNullOrWhiteSpace(inputJson)
                    ? new JsonObject()
                    : JsonNode.Parse(inputJson) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                args = new JsonObject();
            }

            ToolCallResult result = ToolExecutor.Execute(name, args);
            var blocks = new List<AgentToolResultBlock>();
            foreach (TextContent content in result.Content)
            {
                // Only an image item that has data becomes an image block, with "image/png" as the
                // default type; an image item without data falls through to a text block.
                if (string.Equals(content.Type, "image", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(content.Data))
                {
                    blocks.Add(AgentToolResultBlock.Image(content.Data!, content.MimeType ?? "image/png"));
                }
                else
                {
                    blocks.Add(AgentToolResultBlock.FromText(content.Text ?? ""));
                }
            }

            // Guarantees at least one block, even when the tool returned no content.
            if (blocks.Count == 0)
            {
                blocks.Add(AgentToolResultBlock.FromText(""));
            }

            // Fires for error results too, since only result.IsError marks them.
            _onExecuted?.Invoke(name);
            return new InProcessToolExecutionResult(blocks, result.IsError);
        }, cancellationToken);
    }
}
