/*
 * Drives the hosted gateway clients through an in-memory HttpMessageHandler that answers by route
 * and records each request's route, idempotency key and bearer token. The tests cover the media
 * quote, submit and observe flow. They check that transport failures leave a job reported as still
 * working rather than failed. They also check that a failed job status reaches GenerationService
 * polling as a GenerationException carrying the server's reason.
 */
using System.Net;
using System.Text;
using Dalrenor.Core.Generation;
using Dalrenor.Generation;
using Xunit;

namespace Dalrenor.Tests.Generation;

public class HostedGatewayClientTests
{
    /// <summary>Answers by route and keeps what each request carried.</summary>
    private sealed class Gateway(Func<HttpRequestMessage, (HttpStatusCode, string)> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Entries are appended in request order, so index 1 is the second call, the job submit
        /// that follows the quote.
        /// </summary>
        public List<(string Route, string? Key, string? Token)> Seen { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The key is read with Single, so a request carrying two Idempotency-Key values would
            // fail the test.
            Seen.Add(($"{request.Method} {request.RequestUri!.AbsolutePath}",
                request.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.Single() : null,
                request.Headers.Authorization?.Parameter));
            var (status, body) = answer(request);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task MediaClientQuotesSubmitsOnceByKeyAndObservesTheJob()
    {
        // Any other route, such as the job status GET, answers with a finished job.
        var gateway = new Gateway(request => request.RequestUri!.AbsolutePath switch
        {
            "/v1/media/quotes" => (HttpStatusCode.OK, "{\"quoteId\":\"q1\",\"credits\":12,\"model\":\"m1\",\"operation\":\"generate_video\"}"),
            "/v1/media/jobs" => (HttpStatusCode.Accepted, "{\"id\":\"j1\",\"status\":\"queued\"}"),
            _ => (HttpStatusCode.OK, "{\"id\":\"j1\",\"status\":\"succeeded\",\"resultUrls\":[\"https://cdn.example/v.mp4\"]}"),
        });
        var client = new HostedMediaClient("https://gateway.example/", () => "token-1", new HttpClient(gateway));
        var key = Guid.NewGuid();

        var quote = await client.QuoteAsync(new HostedMediaQuoteRequest { Model = "m1", Operation = "generate_video", Prompt = "sea" });
        var submitted = await client.SubmitObservedAsync(quote.QuoteId, key);
        var done = await client.ObserveJobAsync("j1");

        // A 202 Accepted submit whose body says queued reads as StillWorking, with the job id
        // taken from the body.
        Assert.Equal((12, HostedWatchKind.StillWorking, "j1"), (quote.Credits, submitted.Kind, submitted.JobId));
        Assert.Equal(HostedWatchKind.Succeeded, done.Kind);
        // The submit sends the caller's Guid in "D" format as the idempotency key and the
        // delegate's token as the bearer parameter.
        Assert.Equal(("POST /v1/media/jobs", key.ToString("D"), "token-1"), gateway.Seen[1]);
    }

    [Fact]
    public async Task UnansweredCallsKeepTheJobWorking()
    {
        // The token delegate returns null, and every request throws as if the connection dropped.
        var client = new HostedImageClient("https://gateway.example", () => null,
            new HttpClient(new Gateway(_ => throw new HttpRequestException("connection reset"))));

        // Submit and cancel absorb the transport error as StillWorking and a Transport outcome,
        // while the catalog read lets the exception propagate.
        Assert.Equal(HostedWatchKind.StillWorking, (await client.SubmitObservedAsync("q1", Guid.NewGuid())).Kind);
        Assert.Equal(HostedCancelResult.Transport, (await client.CancelJobAsync("j1")).Outcome);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetCatalogAsync());
    }

    [Fact]
    public async Task HostedJobFailureReachesThePollerAsTheServersReason()
    {
        var gateway = new Gateway(_ => (HttpStatusCode.OK, "{\"id\":\"j9\",\"status\":\"failed\",\"error\":\"Prompt was refused.\"}"));
        var service = new GenerationService(new HostedGenerationClient("https://gateway.example", () => "t", new HttpClient(gateway)));

        // The poll interval is 1 ms and the limit is 5 s. The single recorded GET shows that the
        // first failed status ends polling.
        var failed = await Assert.ThrowsAsync<GenerationException>(() =>
            service.PollJobAsync("j9", TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(5)));

        Assert.Equal("Prompt was refused.", failed.Message);
        Assert.Equal("GET /v1/media/jobs/j9", gateway.Seen.Single().Route);
    }
}
