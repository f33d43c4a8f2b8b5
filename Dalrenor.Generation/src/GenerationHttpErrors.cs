/*
 * Turns a failed HTTP response or a JSON error payload into a GenerationException that carries a
 * short display text, plus the status and error code when they are known. ThrowIfUnsuccessfulAsync
 * reads the response body and passes it to FromHttp. FromHttp and ThrowIfErrorPayload both parse
 * the JSON with TryParsePayload and TryReadErrorObject, then build the text with Describe.
 * Describe prefers a message sent by the server, then wording tied to the error code, then wording
 * tied to the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrenor.Generation;

/// <summary>Maps Dalrenor generation HTTP/SSE JSON into short UI/CLI lines.</summary>
public static class GenerationHttpErrors
{
    /// <summary>
    /// <see cref="KnownCodes"/> — canonical API codes override HTTP-level copy.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownCodes = new HashSet<string>(
        new[]
        {
            "insufficient_credits",
            "subscription_required",
            "plan_required",
            "rate_limited",
            "unauthenticated",
            "authentication_required",
            "invalid_params",
            "not_configured",
            "generation_disabled",
            "dependency_unavailable",
            "artifact_store_unavailable",
            "openrouter_unfunded",
            "account_suspended",
            "already_rendering",
        },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns at once on a success status. Otherwise it always throws the exception built by
    /// FromHttp, so the caller never gets a failed response back.
    /// </summary>
    public static async Task ThrowIfUnsuccessfulAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.IsSuccessStatusCode)
            return;
        string raw;
        try
        {
            raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If the body can't be read, an empty body is used, so only the status decides the
            // text: 503 gives "The hosted provider is down." Cancellation is not caught here and
            // still reaches the caller.
            raw = "";
        }
        throw FromHttp((int)response.StatusCode, raw);
    }

    /// <summary>
    /// Throws only when the payload parses and its code is in KnownCodes, matched without regard to
    /// case. A payload with only a message, or with a code outside the set such as "foo", returns
    /// quietly. The status is passed as null, so the HTTP wording is never used.
    /// </summary>
    public static void ThrowIfErrorPayload(string? json)
    {
        if (!TryParsePayload(json, out var code, out var message))
            return;
        if (string.IsNullOrEmpty(code) || !KnownCodes.Contains(code))
            return;
        // Every code in KnownCodes has a case in Describe, so with no message the text comes from
        // the code and never from the generic fallback.
        var text = Describe(null, code, message);
        throw new GenerationException(text, null, code);
    }

    public static GenerationException FromHttp(int status, string? body)
    {
        // The result of the parse is ignored on purpose. For a body that isn't valid JSON, code
        // and message stay null, and Describe builds the text from the status alone.
        TryParsePayload(body, out var code, out var message);
        return new GenerationException(Describe(status, code, message), status, code);
    }

    /// <summary>
    /// The checks run in order. A GenerationException keeps its already formatted message.
    /// Subclasses such as TaskCanceledException match the OperationCanceledException check and give
    /// "Cancelled".
    /// </summary>
    public static string Describe(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        if (ex is GenerationException direct)
            return direct.Message;
        if (ex is TimeoutException)
            return "Generation timed out.";
        if (ex is OperationCanceledException)
            return "Cancelled";
        if (ex is HttpRequestException http)
        {
            if (!string.IsNullOrWhiteSpace(http.Message))
                return http.Message;
            return "Generation request failed.";
        }
        if (!string.IsNullOrWhiteSpace(ex.Message))
            return ex.Message;
        return "Generation failed.";
    }

    /// <summary>
    /// A message from the server always wins. For example, status 429 with message "Quota hit"
    /// returns "Quota hit". With a blank message and no code, 429 gives "Rate limited. Try again
    /// later." and 418 gives "Generation request failed (HTTP 418)."
    /// </summary>
    public static string Describe(int? status, string? code, string? message)
    {
        var cleaned = string.IsNullOrWhiteSpace(message) ? "" : message!.Trim();
        // Caps the server text at 500 characters so a long body can't fill the UI line.
        if (cleaned.Length > 500)
            cleaned = cleaned[..500];
        // Lowercasing makes "RATE_LIMITED" match the same case as "rate_limited".
        var snake = string.IsNullOrWhiteSpace(code) ? "" : code!.Trim().ToLowerInvariant();

        if (!string.IsNullOrEmpty(cleaned))
            return cleaned;

        return snake switch
        {
            "insufficient_credits" => "Insufficient credits. Open Account and choose a plan.",
            "subscription_required" => "Subscription required.",
            "plan_required" => "Plan required.",
            "rate_limited" => "Rate limited. Try again later.",
            "unauthenticated" or "authentication_required" =>
                "Unauthorized. Check DALRENOR_API_KEY in Settings or the environment, or sign in for hosted credits.",
            "invalid_params" => "Invalid generation parameters.",
            "not_configured" or "generation_disabled" => "Hosted generation is not configured.",
            "openrouter_unfunded" or "dependency_unavailable" or "artifact_store_unavailable" =>
                "The hosted provider is down.",
            "account_suspended" => "This account is suspended. Hosted generation is off.",
            "already_rendering" => "Rendering — can't cancel.",
            _ => status switch
            {
                401 => "Unauthorized (HTTP 401). Check DALRENOR_API_KEY in Settings or the environment, or sign in for hosted credits.",
                402 => "Payment required (HTTP 402).",
                429 => "Rate limited. Try again later.",
                503 => "The hosted provider is down.",
                _ when status.HasValue => $"Generation request failed (HTTP {status}).",
                _ => "Generation failed.",
            },
        };
    }

    /// <summary>
    /// Returns false, with both outs null, for a blank string, a root that isn't an object, or
    /// malformed JSON.
    /// </summary>
    public static bool TryParsePayload(string? json, out string? code, out string? message)
    {
        code = null;
        message = null;
        if (string.IsNullOrWhiteSpace(json))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(json!);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            return TryReadErrorObject(doc.RootElement, out code, out message);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Because of ??=, the first value found wins. The search order is root, then error, then
    /// value, then value.error. For example, {"error":"rate_limited"} sets code to "rate_limited",
    /// while {"code":"a","error":{"code":"b"}} keeps "a".
    /// </summary>
    private static bool TryReadErrorObject(JsonElement root, out string? code, out string? message)
    {
        code = ReadString(root, "code");
        message = ReadString(root, "message") ?? ReadString(root, "errorMessage") ?? ReadString(root, "error_message");
        if (root.TryGetProperty("error", out var errEl))
        {
            if (errEl.ValueKind == JsonValueKind.String)
            {
                code ??= errEl.GetString();
            }
            else if (errEl.ValueKind == JsonValueKind.Object)
            {
                code ??= ReadString(errEl, "code");
                message ??= ReadString(errEl, "message") ?? ReadString(errEl, "errorMessage");
            }
        }
        if (root.TryGetProperty("value", out var valueEl) && valueEl.ValueKind == JsonValueKind.Object)
        {
            code ??= ReadString(valueEl, "code");
            message ??= ReadString(valueEl, "message") ?? ReadString(valueEl, "errorMessage");
            if (valueEl.TryGetProperty("error", out var innerErr) && innerErr.ValueKind == JsonValueKind.Object)
            {
                code ??= ReadString(innerErr, "code");
                message ??= ReadString(innerErr, "message");
            }
        }
        // An object without any of these fields counts as not parsed.
        return !string.IsNullOrEmpty(code) || !string.IsNullOrEmpty(message);
    }

    private static string? ReadString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null)
            return null;
        return el.ValueKind != JsonValueKind.String ? el.ToString() : el.GetString();
    }
}
