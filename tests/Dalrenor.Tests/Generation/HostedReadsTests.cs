/*
 * Exercises the readers that turn hosted gateway replies into watch results. Status polls, submit
 * responses and cancel responses each map an HTTP status plus a JSON body to a kind, a phase, a
 * reason or a cancel outcome. Retryable statuses keep a job working instead of failing it. The
 * file also fixes which exceptions count as an unanswered request, how the media catalog decides
 * whether an operation is offered, and when a stored quote matches a new request.
 */
using Dalrenor.Core.Generation;
using Dalrenor.Generation;
using Xunit;

namespace Dalrenor.Tests.Generation;

public class HostedReadsTests
{
    [Fact]
    public void StatusPollReadsTheJobBodyAndNeverFailsOnHttpAlone()
    {
        // resultUrls mixes a number and an empty string with one real address, and only the
        // non-empty string survives.
        var done = HostedStatusReads.FromStatusResponse(200,
            "{\"id\":\"j1\",\"status\":\"succeeded\",\"resultUrls\":[\"https://cdn.example/a.mp4\",5,\"\"],\"costCredits\":12}", null);
        Assert.Equal((HostedWatchKind.Succeeded, "j1"), (done.Kind, done.JobId));
        Assert.Equal(["https://cdn.example/a.mp4"], done.ResultUrls!);

        // A 503 outranks the failed status in the body, so the job stays StillWorking, and a
        // negative Retry-After is clamped to zero.
        var busy = HostedStatusReads.FromStatusResponse(503, "{\"id\":\"j1\",\"status\":\"failed\"}", TimeSpan.FromSeconds(-3));
        Assert.Equal((HostedWatchKind.StillWorking, TimeSpan.Zero), (busy.Kind, busy.RetryAfter));
        // The account_suspended code is the exception: even on a 503 it reads as Suspended rather
        // than StillWorking.
        Assert.Equal(HostedWatchKind.Suspended, HostedStatusReads.FromStatusResponse(503, "{\"error\":\"account_suspended\"}", null).Kind);
        // The gateway's "processing" status is reported under the phase name "rendering".
        Assert.Equal("rendering", HostedStatusReads.FromStatusResponse(200, "{\"id\":\"j1\",\"status\":\"processing\"}", null).Phase);
        // A null costCredits on a queued job is tolerated rather than rejected.
        Assert.Equal(HostedWatchKind.StillWorking, HostedStatusReads.FromStatusResponse(200, "{\"id\":\"j1\",\"status\":\"queued\",\"costCredits\":null}", null).Kind);
    }

    [Fact]
    public void SubmitRefusalFailsWithTheServersWordsWhileRetryableStatusesKeepWorking()
    {
        // On a refusal such as a 402, the server's message becomes the reason. With an empty body
        // the reason falls back to a sentence naming the status, as the 422 case shows.
        var refused = HostedStatusReads.FromSubmitResponse(402, "{\"code\":\"insufficient_credits\",\"message\":\"Needs 12 credits\"}", null);
        Assert.Equal((HostedWatchKind.Failed, "Needs 12 credits"), (refused.Kind, refused.Reason));
        Assert.Equal("The server refused the generation (HTTP 422).", HostedStatusReads.FromSubmitResponse(422, "", null).Reason);
        // A 429 is retryable, so the submit is not marked failed.
        Assert.Equal(HostedWatchKind.StillWorking, HostedStatusReads.FromSubmitResponse(429, "{\"code\":\"rate_limited\"}", null).Kind);

        // A 409 whose body is a running job coded already_rendering reads as still working. It
        // gets phase "rendering", CantCancel set, and the job id from the body.
        var race = HostedStatusReads.FromSubmitResponse(409, "{\"id\":\"j2\",\"status\":\"running\",\"code\":\"already_rendering\"}", null);
        Assert.Equal((HostedWatchKind.StillWorking, "rendering", true, "j2"), (race.Kind, race.Phase, race.CantCancel, race.JobId));
    }

    /// <summary>
    /// A job that has already settled reports its settled result, even behind a 410. A rendering
    /// job, shown by its status or by the already_rendering code, maps to AlreadyRendering. A 500,
    /// or a non-JSON 400, gives Transport whatever the body says.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"id\":\"j\",\"status\":\"canceled\"}", HostedCancelResult.Canceled)]
    [InlineData(200, "{\"id\":\"j\",\"status\":\"failed\",\"error\":\"bad prompt\"}", HostedCancelResult.Failed)]
    [InlineData(409, "{\"error\":{\"code\":\"already_rendering\"}}", HostedCancelResult.AlreadyRendering)]
    [InlineData(200, "{\"id\":\"j\",\"status\":\"rendering\"}", HostedCancelResult.AlreadyRendering)]
    [InlineData(410, "{\"id\":\"j\",\"status\":\"succeeded\",\"resultUrls\":[\"https://cdn.example/a.png\"]}", HostedCancelResult.Succeeded)]
    [InlineData(500, "{\"id\":\"j\",\"status\":\"canceled\"}", HostedCancelResult.Transport)]
    [InlineData(400, "Not allowed", HostedCancelResult.Transport)]
    public void CancelOutcomes(int status, string body, string outcome) =>
        Assert.Equal(outcome, HostedStatusReads.FromCancelResponse(status, body, null).Outcome);

    [Fact]
    public void OnlyUnansweredRequestsCountAsStillWorking()
    {
        // These count as unanswered: a raw HttpRequestException, a 503 with no code, and a
        // TimeoutException found as the inner exception of another exception.
        Assert.True(HostedStatusReads.IsStillWorking(new HttpRequestException("reset")));
        Assert.True(HostedStatusReads.IsStillWorking(new GenerationException("busy", 503)));
        Assert.True(HostedStatusReads.IsStillWorking(new InvalidOperationException("wrapped", new TimeoutException())));
        Assert.True(HostedStatusReads.IsStillWorking(new TaskCanceledException("timed out", new TimeoutException())));
        // These do not count: a coded 400, a 503 coded account_suspended, and a
        // TaskCanceledException with no inner timeout.
        Assert.False(HostedStatusReads.IsStillWorking(new GenerationException("bad", 400, "invalid_params")));
        Assert.False(HostedStatusReads.IsStillWorking(new GenerationException("off", 503, "account_suspended")));
        Assert.False(HostedStatusReads.IsStillWorking(new TaskCanceledException()));
    }

    [Fact]
    public void CatalogOffersOnlyWhatTheGatewayAllows()
    {
        var profile = new HostedMediaProfile
        {
            Id = "m1", DisplayName = "Model One",
            Operations = [new() { Operation = "generate_video", Available = true }, new() { Operation = "extend_video" }],
        };
        // EnabledOperations entries take the form "model:operation"; here only generate_video on
        // m1 is enabled.
        var catalog = new HostedMediaCatalog { Configured = true, AcceptJobs = true, Models = [profile], EnabledOperations = ["m1:generate_video"] };

        // Model lookup by id ignores case.
        Assert.Same(profile, catalog.Get("M1"));
        Assert.True(catalog.IsAvailable(profile, "generate_video"));
        // The reason differs between an operation the profile lists but does not mark available
        // and one it does not list at all. Turning AcceptJobs off then blocks even the enabled
        // operation.
        Assert.Equal("This operation is not available for Model One.", catalog.UnavailabilityReason(profile, "extend_video"));
        Assert.Equal("This model has no upscale operation.", catalog.UnavailabilityReason(profile, "upscale"));
        catalog.AcceptJobs = false;
        Assert.Equal("This operation is not enabled on the gateway yet.", catalog.UnavailabilityReason(profile, "generate_video"));
    }

    [Fact]
    public void QuoteMatchesOnlyTheSameInputsInTheSameOrder()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        var quote = new HostedMediaQuote
        {
            Model = "m1", Operation = "edit", Settings = new() { ["duration"] = 5 },
            Inputs = [new() { AssetId = a, Role = "first_frame" }, new() { AssetId = b, Role = "last_frame" }],
        };
        // The request names the model in upper case, so Matches compares models ignoring case.
        // Inputs, however, must agree by asset and role in the same order.
        HostedMediaQuoteRequest Request(params HostedMediaInputRef[] inputs) => new()
        {
            Model = "M1", Operation = "edit", Settings = new() { ["duration"] = 5 }, Inputs = [.. inputs],
        };

        Assert.True(quote.Matches(Request(new() { AssetId = a, Role = "first_frame" }, new() { AssetId = b, Role = "last_frame" })));
        Assert.False(quote.Matches(Request(new() { AssetId = b, Role = "last_frame" }, new() { AssetId = a, Role = "first_frame" })));
        Assert.False(quote.Matches(Request()));
        // A quote with no settings or inputs set matches a request with an empty settings
        // dictionary.
        Assert.True(new HostedMediaQuote { Model = "m", Operation = "o" }.Matches(new() { Model = "m", Operation = "o", Settings = new() }));
    }
}
