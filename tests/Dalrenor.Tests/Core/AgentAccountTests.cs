using System.Net;
using System.Text;
using Dalrenor.Core.Account;
using Xunit;

namespace Dalrenor.Tests.Core;

public class AgentAccountTests
{
    private sealed class Socket(params string[] messages) : IAccountEventsSocket
    {
        private readonly Queue<string> _messages = new(messages);
        public int? CloseCode => 1000;
        public Task<string?> ReceiveAsync(CancellationToken cancellationToken) =>
            Task.FromResult(_messages.TryDequeue(out var text) ? text : null);
        public Task SendAsync(string text, CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class Transport(Socket socket) : IAccountEventsTransport
    {
        public List<(Uri Url, IReadOnlyList<string> Protocols)> Connects { get; } = [];

        public Task<IAccountEventsSocket> ConnectAsync(Uri url, IReadOnlyList<string> subprotocols, CancellationToken cancellationToken)
        {
            Connects.Add((url, subprotocols));
            return Task.FromResult<IAccountEventsSocket>(socket);
        }
    }

    [Fact]
    public async Task EventsLineTicklesOnHelloAndEachNextEventThenResyncsOnAGap()
    {
        var transport = new Transport(new Socket(
            "{\"type\":\"hello\",\"epoch\":\"e1\",\"seq\":4,\"jobs\":true}",
            "{\"type\":\"event\",\"seq\":5,\"kind\":\"credits\"}",
            "{\"type\":\"event\",\"seq\":7,\"kind\":\"job\"}"));
        var tickles = new List<AccountEventsTickle>();
        var states = new List<AccountEventsState>();
        var closed = new TaskCompletionSource();
        await using var client = new AccountEventsClient(new Uri("https://events.test"), () => "token", transport,
            delay: (_, ct) => { closed.TrySetResult(); return Task.Delay(Timeout.Infinite, ct); });
        client.Tickled += tickles.Add;
        client.StateChanged += states.Add;

        client.Start();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await client.StopAsync();

        Assert.Equal(["auth.bearer.token"], transport.Connects[0].Protocols);
        Assert.Equal([true, false, true], tickles.Select(t => t.Reset));
        Assert.True(tickles[1].Credits && !tickles[1].Jobs);
        Assert.Equal(7, client.Seq);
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
        var handler = new BalanceRow(
            "[{\"total_credits\":120,\"reserved\":20,\"available\":100,\"nextExpiry\":{\"credits\":30,\"at\":\"2027-01-31T00:00:00Z\"}}]");
        var client = new CreditBalanceClient("https://project.supabase.test", "anon", new HttpClient(handler));

        var balance = await client.ReadAsync("token");

        Assert.Equal(new CreditBalance(120, 20, 100) { NextExpiry = new CreditExpiry(30, DateTimeOffset.Parse("2027-01-31T00:00:00Z")) },
            balance);
        Assert.Equal("/rest/v1/rpc/my_credit_balance", handler.Seen!.RequestUri!.AbsolutePath);
    }
}
