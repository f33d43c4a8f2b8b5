/*
 * Tests how GenerationHttpErrors turns server replies into errors. TryParsePayload pulls a code
 * and a message out of several JSON error shapes. ThrowIfErrorPayload throws only for codes it
 * recognises inside an otherwise successful body. ThrowIfUnsuccessfulAsync picks its message from
 * server text first, then from a known code, then from the HTTP status. Describe turns exceptions,
 * or a status with its details, into display text.
 */
using System.Net;
using Dalrenor.Generation;
using Xunit;

namespace Dalrenor.Tests.Generation;

public class GenerationHttpErrorsTests
{
    /// <summary>
    /// The fourth row shows that a payload wrapped under "value" is unwrapped. The last two rows
    /// fix precedence: a top-level code wins over a nested error object, but null top-level fields
    /// fall through to the nested one.
    /// </summary>
    [Theory]
    [InlineData("{\"code\":\"rate_limited\",\"message\":\"Slow down\"}", "rate_limited", "Slow down")]
    [InlineData("{\"error\":\"insufficient_credits\"}", "insufficient_credits", null)]
    [InlineData("{\"error\":{\"code\":\"invalid_params\",\"message\":\"Bad size\"}}", "invalid_params", "Bad size")]
    [InlineData("{\"value\":{\"error\":{\"code\":\"account_suspended\",\"message\":\"Off\"}}}", "account_suspended", "Off")]
    [InlineData("{\"code\":\"a\",\"error\":{\"code\":\"b\"}}", "a", null)]
    [InlineData("{\"code\":null,\"message\":null,\"error\":{\"code\":\"rate_limited\",\"message\":\"Slow down\"}}", "rate_limited", "Slow down")]
    public void PayloadShapesYieldCodeAndMessage(string body, string code, string? message)
    {
        Assert.True(GenerationHttpErrors.TryParsePayload(body, out var readCode, out var readMessage));
        Assert.Equal(code, readCode);
        Assert.Equal(message, readMessage);
    }

    /// <summary>
    /// Non-JSON text, a JSON array and an object with neither a code nor an error field all report
    /// false.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    [InlineData("{\"status\":\"queued\"}")]
    public void BodiesWithoutAnErrorAreNotPayloads(string body) =>
        Assert.False(GenerationHttpErrors.TryParsePayload(body, out _, out _));

    [Fact]
    public void OnlyKnownCodesInASuccessBodyThrow()
    {
        // The upper-case code still maps to the friendly rate-limit message. StatusCode stays null
        // because no HTTP response was involved.
        var ex = Assert.Throws<GenerationException>(() => GenerationHttpErrors.ThrowIfErrorPayload("{\"error\":\"RATE_LIMITED\"}"));
        Assert.Equal("Rate limited. Try again later.", ex.Message);
        Assert.Null(ex.StatusCode);

        // An unknown code, or a message with no code, must not throw, so success bodies that carry
        // these fields pass through.
        GenerationHttpErrors.ThrowIfErrorPayload("{\"code\":\"foo\",\"message\":\"x\"}");
        GenerationHttpErrors.ThrowIfErrorPayload("{\"message\":\"only text\"}");
    }

    [Fact]
    public async Task FailedResponsesPreferServerTextThenCodeThenStatus()
    {
        var withMessage = await ThrownBy(HttpStatusCode.TooManyRequests, "{\"message\":\"Quota hit\"}");
        Assert.Equal(("Quota hit", 429, (string?)null), (withMessage.Message, withMessage.StatusCode, withMessage.Code));

        var withCode = await ThrownBy(HttpStatusCode.BadRequest, "{\"error\":{\"code\":\"not_configured\"}}");
        Assert.Equal(("Hosted generation is not configured.", "not_configured"), (withCode.Message, withCode.Code));

        // An unparseable HTML body on a 503 still gets the message specific to that status.
        Assert.Equal("The hosted provider is down.", (await ThrownBy(HttpStatusCode.ServiceUnavailable, "<html>")).Message);
        // With no usable payload and no known status, the message falls back to the numeric
        // status.
        Assert.Equal("Generation request failed (HTTP 418).", (await ThrownBy((HttpStatusCode)418, "")).Message);

        // A successful status completes without throwing.
        await GenerationHttpErrors.ThrowIfUnsuccessfulAsync(new HttpResponseMessage(HttpStatusCode.OK));
    }

    private static Task<GenerationException> ThrownBy(HttpStatusCode status, string body) =>
        Assert.ThrowsAsync<GenerationException>(() => GenerationHttpErrors.ThrowIfUnsuccessfulAsync(
            new HttpResponseMessage(status) { Content = new StringContent(body) }));

    [Fact]
    public void ExceptionsDescribeByKind()
    {
        Assert.Equal("Generation timed out.", GenerationHttpErrors.Describe(new TimeoutException()));
        Assert.Equal("Cancelled", GenerationHttpErrors.Describe(new TaskCanceledException()));
        Assert.Equal("Kept", GenerationHttpErrors.Describe(new GenerationException("Kept", 500, "x")));
        // The three-argument overload cuts a 600-character text down to 500 characters.
        Assert.Equal(new string('a', 500), GenerationHttpErrors.Describe(400, null, new string('a', 600)));
    }
}
