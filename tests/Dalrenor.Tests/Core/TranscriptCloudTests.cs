/*
 * Checks a hosted transcription run end to end against a fake HTTP handler that answers each route
 * with canned JSON. The handler also records every method and path and every Idempotency-Key
 * header it receives. The test wires that handler into HostedTranscriptionClient, with a request
 * store rooted in a temporary directory and fixed token and account delegates. After transcribing
 * a short buffer, it checks the returned and persisted result, the part upload, the number of
 * distinct keys, and the draft the store keeps for that account and gateway.
 */
using System.Net;
using System.Text;
using Dalrenor.Core.Transcription;
using Xunit;

namespace Dalrenor.Tests.Core;

public class TranscriptCloudTests
{
    /// <summary>Answers the hosted transcription routes for one upload and one job.</summary>
    private sealed class TranscriptionService : HttpMessageHandler
    {
        /// <summary>
        /// New GUIDs for each handler instance, so the routes that embed an id only match this
        /// handler's own upload and job.
        /// </summary>
        public readonly string UploadId = Guid.NewGuid().ToString("D");
        public readonly string JobId = Guid.NewGuid().ToString("D");
        public List<string> Calls { get; } = [];
        public List<string> Keys { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The route key is the method plus the absolute path, so any query string in the
            // request is ignored when matching.
            var call = request.Method + " " + request.RequestUri!.AbsolutePath;
            Calls.Add(call);
            // Keys are gathered from every request that carries the header, and the test later
            // counts how many distinct ones were sent.
            if (request.Headers.TryGetValues("Idempotency-Key", out var keys)) Keys.AddRange(keys);
            // Exact route matches sit before the suffix checks, and any other route, such as the
            // part PUT, falls through to an empty JSON object.
            var body = call switch
            {
                "POST /v1/transcription/uploads" => $"{{\"id\":\"{UploadId}\"}}",
                _ when call == $"GET /v1/transcription/uploads/{UploadId}" => $"{{\"id\":\"{UploadId}\",\"state\":\"open\",\"storedParts\":[]}}",
                _ when call.EndsWith("/finalize") => $"{{\"id\":\"{UploadId}\",\"state\":\"finalized\",\"quotedCredits\":5}}",
                "POST /v1/transcription/jobs" => $"{{\"id\":\"{JobId}\",\"status\":\"queued\"}}",
                _ when call == $"GET /v1/transcription/jobs/{JobId}" => $"{{\"id\":\"{JobId}\",\"status\":\"succeeded\"}}",
                _ when call.EndsWith("/result") => "{\"text\":\"hello there\",\"words\":[{\"text\":\"hello\",\"start\":0,\"end\":0.4}]}",
                _ => "{}",
            };
            // Every route answers 200, so this test never exercises a refusal or a retry.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            });
        }
    }

    [Fact]
    public async Task CloudTranscriptionUploadsRunsAJobAndKeepsItsDraftUntilTheResultIsStored()
    {
        // A fresh directory holds the request store, and the finally block removes it even when an
        // assertion fails.
        var root = Directory.CreateTempSubdirectory("cloud-").FullName;
        try
        {
            var service = new TranscriptionService();
            var store = new HostedTranscriptionRequestStore(root);
            var client = new HostedTranscriptionClient("https://gateway.test", () => "token", new HttpClient(service),
                store, () => "account-1");
            // A short ASCII header-like buffer rather than real audio; the fake service never
            // reads the uploaded bytes.
            var wav = new PreparedPcmWav(Encoding.ASCII.GetBytes("RIFF....WAVEfmt "));
            TranscriptionResult? stored = null;

            // The persistResult callback captures whatever result the client hands over for
            // storage, so the test can compare it with the returned one.
            var result = await client.TranscribeAsync(wav, "en-GB", null, persistResult: r => stored = r);

            Assert.Equal("hello there", result.Text);
            Assert.Same(result, stored);
            // Part 0 must appear among the calls, which shows the buffer went up as at least one
            // part under the fake upload id.
            Assert.Contains($"PUT /v1/transcription/uploads/{service.UploadId}/parts/0", service.Calls);
            // Exactly two distinct idempotency keys must appear across all the requests that
            // carried one.
            Assert.Equal(2, service.Keys.Distinct().Count());
            // The draft is still listed as pending after success, under this account and gateway,
            // with the job id from the fake job response.
            var draft = Assert.Single(store.Pending("account-1", "https://gateway.test"));
            // The language "en-GB" is kept as "en", the result is marked acknowledged, and the 5
            // quoted credits come from the finalize response.
            Assert.Equal((service.JobId, "en", true, 5L), (draft.JobId, draft.Language, draft.ResultAcknowledged, draft.QuotedCredits));
            // Drafts are scoped by account, so the same gateway under another account lists
            // nothing.
            Assert.Empty(store.Pending("account-2", "https://gateway.test"));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
