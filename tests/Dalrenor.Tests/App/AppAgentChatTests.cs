/*
 * Runs one agent chat turn with a scripted model and an in-process tool runner, and checks that a
 * tool call from the model really edits the open project. ScriptedClient returns its queued turns
 * in order, one per CompleteAsync, so the conversation sees a tool_use turn and then a text reply.
 * InProcessRunner sends each tool call to ToolExecutor against the shared active project. The
 * class joins the ProjectHub collection, and xUnit does not run tests in the same collection in
 * parallel.
 */
using System.Text.Json.Nodes;
using Dalrenor.Core.Agent;
using Dalrenor.Mcp;
using Dalrenor.Tests.Mcp;
using Xunit;

namespace Dalrenor.Tests.App;

[Collection("ProjectHub")]
public class AppAgentChatTests
{
    private sealed class ScriptedClient(params AnthropicTurn[] turns) : IAgentChatClient
    {
        /// <summary>
        /// Dequeue throws once the script is used up, so a conversation that asks for more turns
        /// than were scripted fails the test.
        /// </summary>
        private readonly Queue<AnthropicTurn> _turns = new(turns);
        public bool HasApiKey => true;

        public Task<AnthropicTurn> CompleteAsync(AgentChatRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(_turns.Dequeue());
    }

    /// <summary>The agent panel's in-process runner: each tool call goes to ToolExecutor.</summary>
    private sealed class InProcessRunner : IToolRunner
    {
        public Task<AgentToolExecutionResult> ExecuteAsync(string name, string inputJson, CancellationToken cancellationToken)
        {
            // JSON that is not an object becomes an empty object, and only the text of the first
            // content block is passed back.
            var result = ToolExecutor.Execute(name, JsonNode.Parse(inputJson) as JsonObject ?? new JsonObject());
            var text = result.Content.FirstOrDefault()?.Text ?? "";
            return Task.FromResult(result.IsError ? AgentToolExecutionResult.Error(text) : AgentToolExecutionResult.Ok(text));
        }
    }

    [Fact]
    public async Task AnAgentTurnEditsTheOpenProjectThroughTheEditingTools()
    {
        McpTools.NewProjectWith();
        var client = new ScriptedClient(
            new AnthropicTurn
            {
                StopReason = "tool_use",
                Blocks = [AgentContentBlock.ToolUse("t1", "add_texts", """{"entries":[{"startFrame":0,"endFrame":60,"content":"From chat"}]}""")],
            },
            new AnthropicTurn { Blocks = [AgentContentBlock.FromText("Added the title.")] });
        var conversation = new AgentConversation();

        await conversation.SendUserAsync("Add a title", client, [new AnthropicToolSchema { Name = "add_texts" }], new InProcessRunner());

        // Index 2 holds the tool result that follows the user message and the tool_use turn.
        var result = conversation.Session.Messages[2].Blocks.Single();
        Assert.NotEqual(true, result.IsError);
        // The new clip must appear in the timeline as read back through the get_timeline tool, not
        // only in the chat reply.
        Assert.Contains(McpTools.Run("get_timeline")["tracks"]!.AsArray().SelectMany(t => t!["clips"]?.AsArray() ?? []),
            c => c!["textContent"]?.GetValue<string>() == "From chat");
        Assert.Equal("Added the title.", conversation.Session.Messages[^1].Blocks[0].Text);
    }
}
