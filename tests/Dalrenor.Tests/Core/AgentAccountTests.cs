/*
 * Tests two account clients against local fakes: AccountEventsClient over a real loopback
 * WebSocket, and CreditBalanceClient through an HttpMessageHandler that records the request. The
 * events test serves a hello and two events, then closes, and checks the tickles raised, the last
 * sequence number kept and the order of states. The balance test feeds one JSON row and checks the
 * parsed balance and the RPC path.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Dalrenor.Core.Account;
using Xunit;

namespace Dalrenor.Tests.Core;

public class AgentAccountTests
{
    [Fact]
    public async Task EventsLineTicklesOnHelloAndEachNextEventThenResyncsOnAGap()
    {
        using var listener = Loopback.Listen(out var port);
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // The requested subprotocol is accepted and also returned, so the test can check that
            // the token travels in it and not in the query string.
            var protocol = context.Request.Headers["Sec-WebSocket-Protocol"];
            var accepted = await context.AcceptWebSocketAsync(protocol);
            // Sequence numbers 4, 5, 7: the event numbered 6 is skipped on purpose to make a gap.
            foreach (var message in new[]
            {
                "{\"type\":\"hello\",\"epoch\":\"e1\",\"seq\":4,\"jobs\":true}",
                "{\"type\":\"event\",\"seq\":5,\"kind\":\"credits\"}",
                "{\"type\":\"event\",\"seq\":7,\"kind\":\"job\"}",
            })
                await accepted.WebSocket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default);
            await accepted.WebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
            return (protocol, context.Request.Url!.Query, context.Request.Headers["X-Dalrenor-Environment"]);
        });
        var tickles = new List<AccountEventsTickle>();
        var states = new List<AccountEventsState>();
        var closed = new TaskCompletionSource();
        await using var client = new AccountEventsClient(new Uri($"http://127.0.0.1:{port}"), () => "token",
            new ClientWebSocketTransport("development"),
            delay: (_, ct) => Task.Delay(Timeout.Infinite, ct));
        client.Tickled += tickles.Add;
        client.StateChanged += state =>
        {
            states.Add(state);
            // Offline follows the server's close, so the test waits for it before stopping.
            if (state == AccountEventsState.Offline) closed.TrySetResult();
        };

        client.Start();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await client.StopAsync();

        Assert.Equal(("auth.bearer.token", "", "development"), await served);
        // Hello resets; seq 5 follows 4, so it is a plain tickle for credits; seq 7 skips 6, so
        // the gap brings another reset.
        Assert.Equal([true, false, true], tickles.Select(t => t.Reset));
        Assert.True(tickles[1].Credits && !tickles[1].Jobs);
        // Seq keeps the last number seen, 7, even after the gap.
        Assert.Equal(7, client.Seq);
        // Stopped comes only from StopAsync, after Offline.
        Assert.Equal([AccountEventsState.Live, AccountEventsState.Offline, AccountEventsState.Stopped], states);
    }

    private sealed class BalanceRow(string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Seen { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen = request;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            });
        }
    }

    [Fact]
    public async Task CreditBalanceReadsTheAccountRowWithItsNextExpiry()
    {
        // The RPC answers with an array holding one row; ReadAsync takes that row, nextExpiry
        // included.
        var handler = new BalanceRow(
            "[{\"total_credits\":120,\"reserved\":20,\"available\":100,\"nextExpiry\":{\"credits\":30,\"at\":\"2027-01-31T00:00:00Z\"}}]");
        var client = new CreditBalanceClient("https://project.supabase.test", "anon", new HttpClient(handler));

        var balance = await client.ReadAsync("token");

        Assert.Equal(new CreditBalance(120, 20, 100) { NextExpiry = new CreditExpiry(30, DateTimeOffset.Parse("2027-01-31T00:00:00Z")) },
            balance);
        Assert.Equal("/rest/v1/rpc/my_credit_balance", handler.Seen!.RequestUri!.AbsolutePath);
    }
}
