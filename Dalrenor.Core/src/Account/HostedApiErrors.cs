/*
 * Turns failed hosted API HTTP responses into HostedApiException objects that carry readable text.
 * ThrowIfUnsuccessfulAsync reads the body of a non-success response and hands the status and body
 * to FromHttp. FromHttp uses TryParse to pull out a code and message, Describe to choose a base
 * text, and ReadDetails to replace that text for four codes using numeric fields in a "details"
 * object. Describe prefers a server message unless it only echoes the code, then maps known codes,
 * then falls back on the HTTP status. Every member is static and no state is shared between calls.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Dalrenor.Core.Agent;

namespace Dalrenor.Core.Account;

public static class HostedApiErrors
{
    /// <summary>
    /// Returns without touching the content when the status is 2xx. Otherwise it never returns
    /// normally: it always throws the exception built by FromHttp.
    /// </summary>
    public static async Task ThrowIfUnsuccessfulAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string body;
        // A failed body read other than cancellation becomes an empty body, so FromHttp falls back
        // to status-based text. Cancellation still propagates to the caller.
        try
        {
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            body = "";
        }

        // The enum is cast to its numeric code, so for example NotFound arrives as 404.
        throw FromHttp((int)response.StatusCode, body);
    }

    /// <summary>
    /// Build a HostedApiException from a hosted API error response.
    /// </summary>
    public static HostedApiException FromHttp(int status, string body)
    {
        // The bool result is ignored. When parsing fails, code and message stay null and Describe
        // picks text from the status alone.
        TryParse(body, out var code, out var message);
        var text = Describe(status, code, message);
        // Stays null unless the hold_confirmation_required branch below finds an integer
        // suggestedHoldCredits.
        long? suggestedHold = null;
        var details = ReadDetails(body);
        // Each branch below needs a JSON object under "details". Without one, the text from
        // Describe is kept as is.
        if (details is { } d)
        {
            // This comparison is exact and case-sensitive, while Describe trims and lowercases. A
            // code of "Spending_Cap_Too_Small" therefore gets Describe's generic text and skips
            // this branch. If minimumCapCredits is missing or not an integer, the later else-if
            // tests also fail and the Describe text stays.
            if (code == "spending_cap_too_small"
                && d.TryGetProperty("minimumCapCredits", out var minCap)
                && minCap.TryGetInt64(out var minCredits))
            {
                // The sentences are built in order: minimum, optional full-output cap, optional
                // typical cost, then the closing advice.
                text = $"This model and effort need a spending cap of at least {minCredits} credits for one useful step plus a closing report.";
                // The extra sentence appears only when the required cap is strictly larger. With
                // minimum 400 and required 400 it is left out.
                if (d.TryGetProperty("requiredCapCredits", out var capElement)
                    && capElement.TryGetInt64(out var requiredCap)
                    && requiredCap > minCredits)
                {
                    text += $" {requiredCap} credits allow the full output size on the first step.";
                }

                if (d.TryGetProperty("typicalCallCredits", out var typicalElement)
                    && typicalElement.TryGetInt64(out var typicalCredits))
                {
                    text += $" A typical step costs about {typicalCredits} credits; unused credits return at settlement.";
                }

                text += " Send it again to let Dalrenor estimate the hold, or choose a lower effort. Nothing was charged.";
            }
            else if (code == "context_too_large")
            {
                // This replaces the text whenever a details object exists, whatever it contains.
                text = "This conversation is too long for the selected model to take another step and still report. Start a new chat or remove earlier context. Nothing was charged.";
            }
            else if (code == "insufficient_credits"
                     && Long(d, "minimumHoldCredits") is { } minimumHold
                     && Long(d, "availableCredits") is { } available)
            {
                // Both integer fields must be present, or the text stays as Describe gave it. The
                // numbers go through Credits, so 12500 shows as "12,500".
                text =
                    $"This model and effort need {Credits(minimumHold)} credits available to start. You have {Credits(available)}. " +
                    "Open Account and choose a plan, or choose another model. Nothing was charged.";
            }
            else if (code == "hold_confirmation_required"
                     && Long(d, "suggestedHoldCredits") is { } suggested)
            {
                // The exception exposes this value through SuggestedHoldCredits, so a caller can
                // offer to resend with that hold.
                suggestedHold = suggested;
                // The range is added only when both likelyLowCredits and likelyHighCredits are
                // integers. Otherwise it is an empty string.
                var range = Long(d, "likelyLowCredits") is { } low
                    && Long(d, "likelyHighCredits") is { } high
                    ? " (likely " + HostedEstimate.Range(low, high) + ")"
                    : "";
                text =
                    $"This long conversation needs up to {Credits(suggested)} credits held{range}. You pay only what it uses; " +
                    "unused credits return when it finishes. Nothing is held unless you continue.";
            }
        }

        // The raw code is passed on untrimmed and with its case unchanged, as TryParse found it.
        return new HostedApiException(text, status, code) { SuggestedHoldCredits = suggestedHold };
    }

    /// <summary>
    /// Returns null when the property is missing or not an Int64-representable number, such as
    /// 12.5, a JSON string "100", or a value beyond the range of long.
    /// </summary>
    private static long? Long(JsonElement details, string name) =>
        details.TryGetProperty(name, out var value) && value.TryGetInt64(out var result) ? result : null;

    /// <summary>
    /// Uses group separators, no decimals and invariant culture whatever the user's locale: 1234567
    /// becomes "1,234,567" and -5000 becomes "-5,000".
    /// </summary>
    public static string Credits(long credits) => credits.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads only the "details" object of a top-level JSON object. A blank body, invalid JSON, a
    /// non-object root, or a details value that is not an object all yield null.
    /// </summary>
    private static JsonElement? ReadDetails(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            // Clone gives an element that stays valid after the using statement disposes this
            // document, which the caller needs when it reads details later.
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("details", out var details) &&
                details.ValueKind == JsonValueKind.Object
                    ? details.Clone()
                    : null;
        }
        catch (JsonException)
        {
            // Body text that is not JSON, such as an HTML error page, just means there are no
            // details.
            return null;
        }
    }

    /// <summary>
    /// Maps any exception to display text. The checks run in order and the first type that matches
    /// wins, so a TaskCanceledException, being an OperationCanceledException, yields "Cancelled".
    /// </summary>
    public static string Describe(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        if (ex is HostedApiException hosted)
        {
            return hosted.Message;
        }

        if (ex is HttpRequestException http)
        {
            // A blank exception message is replaced by a generic line, so the caller never shows
            // empty text.
            return string.IsNullOrWhiteSpace(http.Message)
                ? "Hosted request failed."
                : http.Message;
        }

        if (ex is TimeoutException)
        {
            return "The hosted request timed out.";
        }

        if (ex is OperationCanceledException)
        {
            return "Cancelled";
        }

        return string.IsNullOrWhiteSpace(ex.Message)
            ? "Hosted request failed."
            : ex.Message;
    }

    public static string Describe(int? status, string? code, string? message)
    {
        // Blank or null messages become empty. Others are trimmed and cut to their first 500
        // characters.
        var cleanMessage = string.IsNullOrWhiteSpace(message) ? "" : message.Trim();
        if (cleanMessage.Length > 500)
        {
            cleanMessage = cleanMessage[..500];
        }

        // A message that only repeats the code, ignoring case, counts as no message. For example,
        // message "rate_limited" with code "rate_limited" gives "Rate limited. Try again later."
        if (!string.IsNullOrEmpty(cleanMessage) &&
            !string.Equals(cleanMessage, code, StringComparison.OrdinalIgnoreCase))
        {
            return cleanMessage;
        }

        // Trimming and lowercasing let " Rate_Limited " match the "rate_limited" arm.
        var knownCode = string.IsNullOrWhiteSpace(code) ? "" : code.Trim().ToLowerInvariant();
        // An unknown or missing code falls through to the status. With code null and status 402
        // the result is "Insufficient credits."; with status 500 it is "Hosted request failed
        // (HTTP 500)."; with status null it is "Hosted request failed."
        return knownCode switch
        {
            "insufficient_credits" => "Insufficient credits. Open Account and choose a plan.",
            "credit_account_required" => "No hosted credit account yet. Hosted generation is optional.",
            "rate_limited" => "Rate limited. Try again later.",
            "authentication_required" or "unauthenticated" => "Sign in to use hosted credits.",
            "not_configured" => "Hosted services are not configured on this build.",
            "generation_disabled" => "Hosted generation is turned off on the gateway.",
            "agent_not_ready" => "Hosted chat is not configured.",
            "transcription_not_ready" => "Cloud transcription is not configured.",
            "dependency_unavailable" or "artifact_store_unavailable" =>
                "The hosted provider is down.",
            "openrouter_unfunded" or
            "transcription_provider_unfunded" or
            "transcription_funding_unavailable" => "The hosted provider is down.",
            "idempotency_key_required" => "The hosted request was missing its idempotency key.",
            "invalid_audio_upload" or
            "invalid_request" or
            "invalid_audio" or
            "invalid_transcription_request" => "The hosted request was invalid.",
            "spending_cap_too_small" => "The credits held are too few for this model and effort. Send it again to let Dalrenor estimate the hold, or choose a lower effort.",
            "hold_confirmation_required" => "This request needs a larger credit hold than Dalrenor takes without asking.",
            "invalid_spending_bounds" or "hold_unsupported" => "Hosted chat is updating. Nothing was sent.",
            "output_exhausted" => "The model used its whole output allowance on reasoning before it answered.",
            "output_truncated" => "The reply was cut off at its output limit.",
            "truncated_tool_call" => "A tool call was cut off at the output limit, so it was not run.",
            "empty_output" => "The model returned no reply.",
            "content_filtered" => "The provider's content filter stopped the reply.",
            "provider_error" => "The provider reported an error partway through the reply.",
            "context_limit" or "context_exhausted" or "context_too_large" =>
                "The conversation is too long for another step with this model.",
            "provider_context_rejected" => "The provider rejected the request as longer than its context window.",
            "hold_exhausted" or "spending_cap_exhausted" => "The credits held for this request ran out before the work finished.",
            "balance_exhausted" => "The credits your balance allowed for this request ran out before the work finished. Add credits, then send a follow-up.",
            "call_limit" => "The turn reached its step limit.",
            "tool_limit" => "The turn reached a tool-call limit: too many tools for this turn, or more than Dalrenor runs in one step.",
            "no_progress" => "The same tool calls kept returning the same results, so the turn stopped.",
            "deadline" => "The turn reached its time limit.",
            "openrouter_unauthorized" => "The hosted chat provider rejected the service's credentials. This is a service problem, not your account.",
            "provider_policy_rejected" => "The provider's guardrail or usage policy blocked this request.",
            "provider_route_unavailable" => "No provider endpoint currently meets this model's routing and data policy.",
            "provider_rejected" => "The provider rejected the request.",
            "invalid_tool_response" => "The model asked for a tool call Dalrenor could not validate, so it was not run.",
            "unexpected_provider" or "unexpected_model" =>
                "The reply came from a different model or provider than quoted, so it was discarded.",
            "usage_unknown" or "worker_lost" or "interrupted" or "stream_interrupted" =>
                "The call was interrupted and its usage could not be confirmed.",
            "quote_expired" => "The quote expired. Send again to get a new quote.",
            "content_expired" => "That hosted turn has expired. Start a new message.",
            "user_cancel" => "Cancelled. Credits already used on this turn can still be charged.",
            "submission_uncertain" => "The hosted call may have started. It will not be billed twice.",
            "claim_timeout" => "Cloud transcription could not start this job in time. Nothing was charged; try again.",
            "audio_too_long" => "Cloud transcription accepts recordings up to 30 minutes. Split longer audio into parts of 30 minutes or less and transcribe each part.",
            "alignment_quality_failed" => "Cloud transcription could not reliably align the recognized words to the audio. Nothing was charged.",
            "speaker_attribution_unreliable" => "Cloud transcription could not reliably match speakers to the recognized speech. Nothing was charged.",
            "speech_span_too_long" => "Cloud transcription found more than 60 seconds of continuous speech without a pause to split on. Nothing was charged.",
            "speaker_limit" => "Cloud transcription detected more than 16 speakers in this recording, which exceeds the limit. Nothing was charged.",
            "timing_resolution_insufficient" => "Cloud transcription could not separate word timings cleanly enough to build captions. Nothing was charged.",
            "executor_retry_exhausted" => "Cloud transcription hit repeated service interruptions and stopped. Nothing was charged; try again.",
            "executor_profile_limit" => "Cloud transcription could not finish on a consistent worker environment. Nothing was charged; try again.",
            "executor_unavailable" => "Cloud transcription workers are temporarily unavailable. Nothing was charged; try again.",
            "provider_unauthorized" => "The cloud transcription provider rejected the service's credentials. This is a service problem, not your account. Nothing was charged.",
            "provider_unfunded" => "The cloud transcription provider is temporarily unavailable. Nothing was charged; try again later.",
            "provider_rate_limited" => "The cloud transcription provider is temporarily rate-limited. Nothing was charged; try again in a moment.",
            "transcription_processing_failed" => "Cloud transcription failed while processing the audio. Nothing was charged; try again.",
            "transcription_model_version_changed" => "Cloud transcription updated its models while this job was running. Nothing was charged; try again.",
            "transcript_size_limit" => "The transcript exceeded the maximum word or caption limit for one cloud transcription job. Split the audio into shorter parts and try again. Nothing was charged.",
            "audio_part_too_large" => "An audio upload chunk was larger than cloud transcription allows.",
            "invalid_audio_part" => "An audio upload part was invalid. Start the cloud transcription again.",
            "audio_hash_mismatch" => "The uploaded audio did not match its checksum. Try cloud transcription again.",
            "transcription_expired" => "This cloud transcription upload or result has expired. Start a new transcription.",
            "invalid_transcription_response" => "The cloud transcription provider returned an invalid response. Nothing was charged; try again.",
            "unrecognized_transcription_schema" => "The cloud transcription provider returned an unrecognized transcript format. Nothing was charged; try again.",
            "transcription_capability_unavailable" => "The cloud transcription provider returned an unsupported timing format. Nothing was charged; try again.",
            "incomplete_recognition" => "The cloud transcription provider returned an incomplete recognition response. Nothing was charged; try again.",
            "usage_unavailable" => "The cloud transcription provider did not report usage for this job, so it was discarded. Nothing was charged; try again.",
            "invalid_usage" => "The cloud transcription provider reported invalid usage data, so the result was discarded. Nothing was charged; try again.",
            "audio_expired" => "The uploaded audio expired before cloud transcription finished. Nothing was charged; try again.",
            "audio_manifest_changed" => "The uploaded audio no longer matched its validated manifest. Nothing was charged; try again.",
            "audio_chunk_changed" => "An audio chunk changed unexpectedly while resuming cloud transcription. Nothing was charged; try again.",
            "audio_part_missing" => "Part of the uploaded audio was missing during cloud transcription. Nothing was charged; try again.",
            "audio_integrity_failed" => "The uploaded audio failed an integrity check. Try cloud transcription again.",
            "audio_not_finalized" => "The audio upload has not finished finalizing yet.",
            "audio_chunk_too_large" => "An audio chunk exceeded the cloud transcription provider's size limit. Nothing was charged.",
            "invalid_sample_rate" or
            "invalid_audio_range" or
            "invalid_audio_manifest" or
            "invalid_audio_key" or
            "audio_plan_invalid" => "Cloud transcription could not prepare this audio for processing. Nothing was charged.",
            "speaker_result_invalid" => "Cloud transcription could not separate speakers cleanly for this recording. Nothing was charged; try again.",
            "alignment_audio_limit" => "An audio segment was too short or too long for word timing alignment. Nothing was charged.",
            "alignment_text_limit" => "A recognized speech segment had too many words to align in one pass. Nothing was charged.",
            "alignment_context_limit" => "A speech segment exceeded the timing aligner's context limit. Nothing was charged.",
            "alignment_model_invalid" or
            "alignment_model_failed" or
            "alignment_reserved_token" or
            "alignment_model_shape" => "Cloud transcription hit an internal word-alignment error. Nothing was charged; try again.",
            "invalid_timing_response" or
            "invalid_timing_duration" or
            "timing_transcript_mismatch" or
            "timing_word_boundary_mismatch" or
            "invalid_transcript" => "Cloud transcription could not verify word timings against the transcript text. Nothing was charged; try again.",
            "invalid_generation_id" => "The cloud transcription provider returned an invalid request identifier. Nothing was charged; try again.",
            "openrouter_not_configured" => "The cloud transcription provider is not configured on the gateway. Nothing was charged.",
            "invalid_language" => "Cloud transcription currently supports English and Spanish only.",
            "invalid_keywords" => "The transcription keyword hints were invalid.",
            "transcription_models_unavailable" => "Cloud transcription models are temporarily unavailable. Nothing was charged; try again later.",
            "transcription_conflict" => "This cloud transcription request conflicted with an existing upload or job.",
            "transcription_payload_limit" => "The audio or transcription request exceeded the size limit for cloud transcription.",
            "transcription_quota" => "Cloud transcription is busy right now. Try again in a moment.",
            "transcription_store_unavailable" => "The cloud transcription service is temporarily unavailable. Try again in a moment.",
            "audio_store_unavailable" => "Cloud transcription audio storage is temporarily unavailable. Try again in a moment.",
            "transcription_job_missing" => "That cloud transcription job could no longer be found.",
            _ => status switch
            {
                null => "Hosted request failed.",
                401 => "Sign in to use hosted credits.",
                402 => "Insufficient credits.",
                429 => "Rate limited. Try again later.",
                503 => "The hosted provider is down.",
                _ => $"Hosted request failed (HTTP {status}).",
            },
        };
    }

    /// <summary>
    /// Accepts several error shapes: top-level code or error strings, message under three possible
    /// names, or a nested error object holding code and message. Returns true when at least one of
    /// code or message is non-empty.
    /// </summary>
    public static bool TryParse(string? json, out string? code, out string? message)
    {
        code = null;
        message = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            // Malformed JSON throws JsonException, which the catch below turns into a false result
            // with both outputs null.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var obj = document.RootElement;

            // When "error" is a string it serves as the code. When it is an object, ReadString
            // returns null here and the nested object is read below.
            code = ReadString(obj, "code") ?? ReadString(obj, "error");
            message = ReadString(obj, "message") ?? ReadString(obj, "errorMessage") ??
                ReadString(obj, "error_message");

            // The ??= operators keep top-level values, so nested fields fill only what the top
            // level lacked. For {"code":"a","error":{"code":"b","message":"m"}} the result is code
            // "a" and message "m".
            if (obj.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                code ??= ReadString(error, "code");
                message ??= ReadString(error, "message");
            }

            // An empty string counts as absent. {"code":""} returns false even though code is set
            // to "".
            return !string.IsNullOrEmpty(code) || !string.IsNullOrEmpty(message);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only JSON strings are read. A number such as "code": 42, or a null, yields null, so the
    /// caller moves on to its next fallback name.
    /// </summary>
    private static string? ReadString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value))
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
