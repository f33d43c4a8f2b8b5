/*
 * Runs HostedAgentConversation against TurnService, a handler that answers by path: a quote, a
 * queued turn, a tool-results post, and for any other path an event stream with a tool request, a
 * text delta and a terminal event. InOriginsFolder points HostedTurnOrigins at a temp file for
 * each test and resets it afterwards. The first test follows a full turn from quote to terminal;
 * the second makes the quote fail and checks that the user's text is handed back and nothing is
 * sent or kept.
 */
using System.Net;
using System.Text;
using Dalrenor.Core.Account;
using Dalrenor.Core.Agent;
using Xunit;

namespace Dalrenor.Tests.Core;

public class AgentHostedTurnTests
{
    /// <summary>Answers the hosted agent routes the way the service would for one short turn.</summary>
    private sealed class TurnService(Guid quoteId, Guid turnId, HttpStatusCode quoteStatus = HttpStatusCode.OK) : HttpMessageHandler
    {
        public List<string> Calls { get; } = [];
        public string? ToolResults { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            Calls.Add(request.Method + " " + path);
            // A non-OK quoteStatus returns that status with an error body; the refused-quote test
            // passes PaymentRequired.
            if (path == "/v1/agent/quotes")
                return quoteStatus == HttpStatusCode.OK
                    ? Json($"{{\"id\":\"{quoteId}\",\"cap\":40,\"callBound\":12}}")
                    : new HttpResponseMessage(quoteStatus) { Content = new StringContent("{\"error\":\"insufficient_credits\"}") };
            if (path == "/v1/agent/turns")
                return Json($"{{\"id\":\"{turnId}\",\"status\":\"queued\"}}");
            if (path.EndsWith("/tool-results"))
            {
                // Kept so the test can check the runner's output was posted back.
                ToolResults = await request.Content!.ReadAsStringAsync(cancellationToken);
                return Json("{}");
            }
            // Any path not matched above gets this server-sent event stream, each event ending
            // with a blank line.
            var events =
                "id: 1\nevent: tool_request\ndata: {\"tool_calls\":[{\"id\":\"t1\",\"name\":\"get_timeline\",\"arguments\":\"{}\"}]}\n\n" +
                "id: 2\nevent: delta\ndata: {\"text\":\"Three clips.\"}\n\n" +
                "id: 3\nevent: terminal\ndata: {\"status\":\"succeeded\",\"charge\":9}\n\n";
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(events, Encoding.UTF8, "text/event-stream"),
            };
        }

        private static HttpResponseMessage Json(string body) =>
            new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    private sealed class Runner : IToolRunner
    {
        public Task<AgentToolExecutionResult> ExecuteAsync(string name, string inputJson, CancellationToken cancellationToken) =>
            Task.FromResult(AgentToolExecutionResult.Ok(name + " ran"));
    }

    private static HostedAgentProfile Profile() => new() { Id = "model-a", Efforts = ["low"], DefaultEffort = "low" };

    private static async Task InOriginsFolder(Func<Task> test)
    {
        var root = Directory.CreateTempSubdirectory("origins-").FullName;
        // The origins path is process-wide, so it is reset to null in finally even when the test
        // fails.
        HostedTurnOrigins.SetPathForTests(Path.Combine(root, "origins.json"));
        try { await test(); }
        finally
        {
            HostedTurnOrigins.SetPathForTests(null);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public Task HostedTurnIsQuotedReservedStreamedAndRunsItsToolRequest() => InOriginsFolder(async () =>
    {
        var service = new TurnService(Guid.NewGuid(), Guid.NewGuid());
        var client = new HostedAgentClient("https://gateway.test", () => "token", new HttpClient(service), "account-1");
        var conversation = new HostedAgentConversation();
        var saves = 0;

        await conversation.SendUserAsync("How many clips?", client, Profile(), ["get_timeline"], new Runner(), 0,
            null, () => saves++);

        // Only the first two calls are checked, quote before turn; the stream and the tool-results
        // post come later.
        Assert.Equal(["POST /v1/agent/quotes", "POST /v1/agent/turns"], service.Calls.Take(2));
        Assert.Contains("get_timeline ran", service.ToolResults);
        var hosted = conversation.Session.Hosted!;
        // The charge of 9 comes from the terminal event and the hold of 40 from the quote's cap.
        Assert.Equal((true, 9L, 40L), (hosted.Terminal == true, hosted.LastChargeCredits, hosted.HoldCredits));
        Assert.Equal("Three clips.", conversation.Session.Messages[^1].Blocks[0].Text);
        // The terminal event leaves no turn pending.
        Assert.False(conversation.HasPendingTurn);
        // The final callback passed to SendUserAsync must have run at least once.
        Assert.True(saves > 0);
    });

    [Fact]
    public Task RefusedQuoteWithdrawsTheMessageAndHandsItBack() => InOriginsFolder(async () =>
    {
        var service = new TurnService(Guid.NewGuid(), Guid.NewGuid(), HttpStatusCode.PaymentRequired);
        var client = new HostedAgentClient("https://gateway.test", () => "token", new HttpClient(service), "account-1");
        var conversation = new HostedAgentConversation();

        // The refused quote surfaces as HostedApiException carrying the withdrawn text.
        var refused = await Assert.ThrowsAsync<HostedApiException>(() =>
            conversation.SendUserAsync("Make it pop", client, Profile(), ["get_timeline"], new Runner(), 0, null));

        Assert.Equal("Make it pop", refused.WithdrawnText);
        Assert.Empty(conversation.Session.Messages);
        // No turn is created once the quote fails.
        Assert.DoesNotContain("POST /v1/agent/turns", service.Calls);
        Assert.False(conversation.HasPendingTurn);
    });
}
