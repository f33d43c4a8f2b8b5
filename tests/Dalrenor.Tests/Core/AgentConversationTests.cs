/*
 * Drives AgentConversation and AgentToolGate with scripted fakes: ScriptedClient returns queued
 * turns in order and records each request, RecordingRunner records tool calls and reports success
 * every time, and Answer counts consent prompts and either approves or declines. The first test
 * sends one user message through a tool_use turn and then a text turn, and checks which tools ran
 * and which results came back as errors. The second checks when the gate asks for consent, how
 * ConsentFor classifies inputs, and that declined or unlisted calls are refused.
 */
using Dalrenor.Core.Agent;
using Xunit;

namespace Dalrenor.Tests.Core;

public class AgentConversationTests
{
    private sealed class ScriptedClient(params AnthropicTurn[] turns) : IAgentChatClient
    {
        /// <summary>
        /// Dequeue throws once the script runs out, so a conversation making more requests than
        /// scripted fails the test.
        /// </summary>
        private readonly Queue<AnthropicTurn> _turns = new(turns);
        public List<AgentChatRequest> Requests { get; } = [];
        public bool HasApiKey => true;

        public Task<AnthropicTurn> CompleteAsync(AgentChatRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            return Task.FromResult(_turns.Dequeue());
        }
    }

    private sealed class RecordingRunner : IToolRunner
    {
        public List<(string Name, string Input)> Calls { get; } = [];

        public Task<AgentToolExecutionResult> ExecuteAsync(string name, string inputJson, CancellationToken cancellationToken)
        {
            Calls.Add((name, inputJson));
            return Task.FromResult(AgentToolExecutionResult.Ok("3 clips"));
        }
    }

    private sealed class Answer(bool approve) : IAgentToolConsent
    {
        public int Asked { get; private set; }

        public Task<AgentToolApproval> AskAsync(AgentToolConsentRequest request, CancellationToken cancellationToken)
        {
            Asked++;
            // Approving echoes request.Id; declining answers with a fresh Guid that cannot match
            // it.
            return Task.FromResult(approve ? new AgentToolApproval(request.Id) : new AgentToolApproval(Guid.NewGuid()));
        }
    }

    private static AnthropicToolSchema Tool(string name) => new() { Name = name };

    [Fact]
    public async Task TurnRunsOfferedToolsThroughTheGateAndRefusesTheRest()
    {
        // Three tool calls: get_timeline is offered and runs freely, export_project is offered but
        // needs approval, open_project is not offered at all.
        var client = new ScriptedClient(
            new AnthropicTurn
            {
                StopReason = "tool_use",
                Blocks =
                [
                    AgentContentBlock.ToolUse("a", "get_timeline", "{}"),
                    AgentContentBlock.ToolUse("b", "export_project", "{\"mode\":\"video\"}"),
                    AgentContentBlock.ToolUse("c", "open_project", "{}"),
                ],
            },
            new AnthropicTurn { Blocks = [AgentContentBlock.FromText("The timeline has 3 clips.")] });
        var runner = new RecordingRunner();
        var conversation = new AgentConversation();

        await conversation.SendUserAsync("How many clips?", client,
            [Tool("get_timeline"), Tool("export_project")], runner);

        // Only get_timeline reaches the runner.
        Assert.Equal([("get_timeline", "{}")], runner.Calls);
        // The export needs the user's approval and nobody can be asked; open_project was never offered.
        Assert.Equal([false, true, true], conversation.Session.Messages[2].Blocks.Select(b => b.IsError == true));
        Assert.Equal("The timeline has 3 clips.", conversation.Session.Messages[^1].Blocks[0].Text);
        // The title comes from the first user message.
        Assert.Equal("How many clips?", conversation.Session.Title);
        // The second request carries the user message, the assistant's tool_use turn and the tool
        // results.
        Assert.Equal(3, client.Requests[1].Messages.Count);
    }

    [Fact]
    public async Task GateAsksBeforeExportsDownloadsAndSpendingAndRunsOnlyWhatWasApproved()
    {
        var approve = new Answer(true);
        // The gate admits only the listed tools and asks Answer where consent is needed.
        var gate = new AgentToolGate(["export_frame", "import_media", "generate_image", "get_media"], approve);

        // export_frame prompts once and passes its input on unchanged; get_media then passes
        // without a prompt, even with null input, so Asked stays 1.
        var export = await gate.AdmitAsync("export_frame", "{\"frame\":12}", null, CancellationToken.None);
        Assert.True(export.Allowed);
        Assert.Equal("{\"frame\":12}", export.InputJson);
        Assert.True((await gate.AdmitAsync("get_media", null, null, CancellationToken.None)).Allowed);
        Assert.Equal(1, approve.Asked);

        // ConsentFor reads the input: a source url is a Download, a path is an OutsideFile, and a
        // matte source needs no consent.
        Assert.Equal(AgentToolConsentKind.Download,
            AgentToolGate.ConsentFor("import_media", "{\"source\":{\"url\":\"https://example.org/a.mp4\"}}")!.Kind);
        Assert.Equal(AgentToolConsentKind.OutsideFile,
            AgentToolGate.ConsentFor("import_media", "{\"path\":\"/home/a.mp4\"}")!.Kind);
        Assert.Null(AgentToolGate.ConsentFor("import_media", "{\"source\":{\"matte\":{\"hex\":\"#000\"}}}"));
        Assert.Equal(AgentToolConsentKind.OutsideFile,
            AgentToolGate.ConsentFor("find_similar_frames", "{\"exampleImagePath\":\"/home/a.png\"}")!.Kind);
        // Input that is a JSON array instead of an object throws.
        Assert.Throws<ArgumentException>(() => AgentToolGate.ConsentFor("export_frame", "[1]"));

        var declined = new AgentToolGate(["generate_image"], new Answer(false));
        // Declined: not allowed, but the input is still handed back unchanged.
        var spend = await declined.AdmitAsync("generate_image", "{}", null, CancellationToken.None);
        Assert.False(spend.Allowed);
        Assert.Equal("{}", spend.InputJson);
        // With ["get_timeline"] as the fourth argument, get_media is refused although the gate
        // lists it.
        Assert.False((await gate.AdmitAsync("get_media", "{}", ["get_timeline"], CancellationToken.None)).Allowed);
    }
}
