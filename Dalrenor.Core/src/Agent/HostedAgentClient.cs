using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Account;
namespace Dalrenor.Core.Agent;

    /// <summary>Speaks the server's agent contract: reads the catalog, quotes prices, reserves, reads and cancels turns, submits tool results, and streams turn events until a terminal event. It holds no provider credentials; the access token is sent only in request headers.</summary>
    public sealed class HostedAgentClient
    {
        public const string StreamReaderHeader = "X-Dalrenor-Stream-Reader";
        public static readonly TimeSpan StreamReconnectWindow = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan StreamIdleTimeout = TimeSpan.FromSeconds(45);
        static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        readonly HttpClient _http;
        readonly string _baseUrl;
        readonly Func<string?> _accessToken;
        readonly TimeProvider _time;

        public HostedAgentClient(string baseUrl, Func<string?> accessToken, HttpClient? httpClient = null, string? accountId = null, TimeProvider? timeProvider = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
            // Trimming the trailing slash lets paths starting with '/' be appended without
            // producing a double slash.
            _baseUrl = baseUrl.TrimEnd('/');
            _accessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
            // The default five-minute HttpClient timeout applies to each send on its own. The idle
            // and recovery windows can cut a send short first.
            _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            AccountId = accountId;
            _time = timeProvider ?? TimeProvider.System;
        }

        public string? AccountId { get; }

        /// <summary>The sign-in session the current access token belongs to: its
        /// <c>session_id</c> claim, or null when there is no readable token.</summary>
        public string? SessionId()
        {
            var parts = _accessToken()?.Split('.');
            if (parts is not { Length: 3 }) return null;
            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload += new string('=', (4 - payload.Length % 4) % 4);
                using var claims = JsonDocument.Parse(Convert.FromBase64String(payload));
                return claims.RootElement.ValueKind == JsonValueKind.Object
                    && claims.RootElement.TryGetProperty("session_id", out var id)
                    && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
            }
            catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
        }

        public async Task<HostedAgentCatalog> GetCatalogAsync(CancellationToken cancellationToken = default)
        {
            using var response = await SendAsync(HttpMethod.Get, "/v1/agent/catalog", null, null, cancellationToken).ConfigureAwait(false);
            var body = await ReadAsync(response, cancellationToken).ConfigureAwait(false);
            var catalog = JsonSerializer.Deserialize<HostedAgentCatalog>(body, Json)
                ?? throw new HostedApiException("The hosted chat catalog was empty.");
            // Lift the catalog's tool-result image limit onto each
            // image-capable model so consumers read one field.
            foreach (var model in catalog.Models)
                model.ImagePolicy = model.ImageInput ? catalog.ToolResultImages : null;
            return catalog;
        }

        public async Task<HostedQuote> CreateQuoteAsync(HostedQuoteRequest request, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            using var response = await SendAsync(HttpMethod.Post, "/v1/agent/quotes", JsonSerializer.Serialize(request, Json), null, cancellationToken).ConfigureAwait(false);
            var body = await ReadAsync(response, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<HostedQuote>(body, Json) ?? throw new HostedApiException("The quote response was empty.");
        }

        public async Task<HostedTurn> CreateTurnAsync(
            Guid quoteId,
            Guid idempotencyKey,
            CancellationToken cancellationToken = default)
        {
            // The same idempotency key must be reused when retrying a reservation, so the server
            // can treat a repeat as the same turn rather than a second reservation.
            using var response = await SendAsync(HttpMethod.Post, "/v1/agent/turns", JsonSerializer.Serialize(new { quoteId }, Json), idempotencyKey, cancellationToken).ConfigureAwait(false);
            var body = await ReadAsync(response, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<HostedTurn>(body, Json) ?? throw new HostedApiException("The hosted turn response was empty.");
        }

        public async Task<HostedTurn> GetTurnAsync(Guid turnId, CancellationToken cancellationToken = default)
        {
            using var response = await SendAsync(HttpMethod.Get, $"/v1/agent/turns/{turnId:D}", null, null, cancellationToken).ConfigureAwait(false);
            var body = await ReadAsync(response, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<HostedTurn>(body, Json) ?? throw new HostedApiException("The hosted turn was empty.");
        }

        public async Task<HostedTurn> CancelTurnAsync(Guid turnId, CancellationToken cancellationToken = default)
        {
            // An empty JSON object is sent as the body so the POST carries content.
            using var response = await SendAsync(HttpMethod.Post, $"/v1/agent/turns/{turnId:D}/cancel", "{}", null, cancellationToken).ConfigureAwait(false);
            var body = await ReadAsync(response, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<HostedTurn>(body, Json) ?? throw new HostedApiException("The cancel response was empty.");
        }

        /// <summary>The exact UTF-8 byte count of the serialized tool-result
        /// body this client submits for these results. Reusing the submit
        /// path's own serializer (and its options) keeps the count and the
        /// submitted bytes one thing by construction.</summary>
        public static long ToolResultsBytes(IReadOnlyList<HostedToolResult> results) =>
            Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(new { results }, Json));

        /// <summary>Submits tool results, reconnecting for up to five minutes
        /// on transport loss or transient responses. Other failures and an
        /// expired recovery window throw.</summary>
        public Task SubmitToolResultsAsync(
            Guid turnId,
            IReadOnlyList<HostedToolResult> results,
            CancellationToken cancellationToken = default) =>
            SubmitToolResultsWithRecoveryAsync(turnId, results, cancellationToken);

        /// <summary>The same submission; the result tells whether the
        /// exchange had to reconnect before it was accepted.</summary>
        internal async Task<bool> SubmitToolResultsWithRecoveryAsync(
            Guid turnId,
            IReadOnlyList<HostedToolResult> results,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(results);
            var path = $"/v1/agent/turns/{turnId:D}/tool-results";
            // The body is serialized once and reused on every attempt, so each retry sends the
            // same bytes that ToolResultsBytes counts.
            var body = JsonSerializer.Serialize(new { results }, Json);
            long? offlineSince = null;
            var attempt = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The first attempt gets no deadline. Once an outage has started, each attempt,
                // including connecting and reading the body, is bounded by whatever remains of the
                // window.
                using var recovery = OpenRecoveryWindow(offlineSince);
                using var attemptSource = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, recovery.Token);
                try
                {
                    using var response = await SendAsync(
                        HttpMethod.Post, path, body, null, attemptSource.Token)
                        .ConfigureAwait(false);
                    await ReadAsync(response, attemptSource.Token).ConfigureAwait(false);
                    // True means at least one earlier attempt failed before the server accepted
                    // the results.
                    return offlineSince is not null;
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested && RetryTransport(ex))
                {
                    // The timestamp is taken only at the first failure, so later failures do not
                    // extend the window.
                    offlineSince ??= _time.GetTimestamp();
                    await WaitToReconnectAsync(offlineSince.Value, attempt++, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>Creates an opaque terminal-stream reader key: 16 random
        /// bytes rendered as 32 lowercase hex characters.</summary>
        public static string NewStreamReader() =>
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        /// <summary>True for the exact shape <see cref="NewStreamReader"/>
        /// produces: 32 lowercase hex characters.</summary>
        public static bool ValidStreamReader(string key) =>
            key is { Length: 32 } && key.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

        /// <summary>A 32-hex scope key derived from one account, session
        /// and turn.</summary>
        public static string StreamReaderScope(string? account, string? session, Guid turnId)
        {
            // The fixed prefix and the '|' separators keep field boundaries distinct. Null account
            // or session values hash as empty strings.
            var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join('|', "dalrenor-stream-reader-v1", account ?? "", session ?? "", turnId.ToString("D"))));
            // Only the first 16 of the 32 hash bytes are kept, giving the same 32-hex shape that
            // ValidStreamReader accepts.
            return Convert.ToHexString(bytes).Substring(0, 32).ToLowerInvariant();
        }

        public IAsyncEnumerable<HostedSseEvent> StreamEventsAsync(
            Guid turnId,
            int after,
            CancellationToken cancellationToken = default) =>
            StreamEventsAsync(turnId, after, null, cancellationToken);

        /// <summary>Streams the turn's events after <paramref name="after"/>,
        /// skipping any already seen. On transport loss, a transient error or
        /// a clean close before the terminal event it reconnects with
        /// Last-Event-ID, for up to five minutes offline.
        ///
        /// With <paramref name="streamReader"/> each request carries that
        /// reader key.</summary>
        public async IAsyncEnumerable<HostedSseEvent> StreamEventsAsync(
            Guid turnId,
            int after,
            string? streamReader,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The key is validated before any request, so a malformed key fails immediately and is
            // not retried.
            if (streamReader is not null && !ValidStreamReader(streamReader))
                throw new ArgumentException("A stream reader key is 32 lowercase hex characters.", nameof(streamReader));
            long? offlineSince = null;
            var attempts = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var recovery = OpenRecoveryWindow(offlineSince);
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, recovery.Token);
                var events = ReadStreamAsync(turnId, after, streamReader, attempt.Token).GetAsyncEnumerator();
                await using (events.ConfigureAwait(false))
                {
                    while (true)
                    {
                        bool hasNext;
                        try
                        {
                            hasNext = await events.MoveNextAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && RetryTransport(ex))
                        {
                            // A retryable failure ends this connection only. The outer loop then
                            // disposes the enumerator and reconnects from the current cursor.
                            break;
                        }
                        if (!hasNext) break;
                        var evt = events.Current;
                        // The reconnect sends Last-Event-ID from the last yielded sequence, so a
                        // server that replays from an earlier point can resend events; skipping
                        // any sequence at or below the cursor keeps each event yielded once.
                        if (evt.Sequence <= after) continue;
                        after = evt.Sequence;
                        // Any new event proves the link is back, so the offline clock and the
                        // backoff both restart. A later loss then gets a fresh five-minute window
                        // and starts again at a one-second delay.
                        offlineSince = null;
                        attempts = 0;
                        // This disarms the recovery window for the rest of this connection.
                        // Otherwise a stream that recovered late would still be cancelled when the
                        // old deadline passed, even while events keep arriving.
                        recovery.CancelAfter(Timeout.InfiniteTimeSpan);
                        yield return evt;
                        if (evt.Kind == "terminal") yield break;
                    }
                }
                // A clean close is not an end: only the terminal event ends
                // a turn, so anything else reconnects.
                cancellationToken.ThrowIfCancellationRequested();
                offlineSince ??= _time.GetTimestamp();
                await WaitToReconnectAsync(offlineSince.Value, attempts++, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Recovery time is spent offline: both the wait around
        /// reattaching and the reattach itself (its own send timeout and
        /// header setup) count against the same five-minute window.</summary>
        TimeSpan RecoveryRemaining(long since)
        {
            // The window is measured from the first failure of the current outage, not from the
            // latest attempt. Repeated failures share one five-minute budget. For example, after
            // 4m50s offline only 10s remain.
            var remaining = StreamReconnectWindow - _time.GetElapsedTime(since);
            return remaining > TimeSpan.Zero ? remaining : throw StreamRecoveryExpired();
        }

        /// <summary>Every reconnect leg observes both the five-minute window and
        /// cancellation, including connection setup and the retry wait.</summary>
        CancellationTokenSource OpenRecoveryWindow(long? since) =>
            new(since is { } offline ? RecoveryRemaining(offline) : Timeout.InfiniteTimeSpan, _time);

        Task WaitToReconnectAsync(long since, int attempt, CancellationToken cancellationToken)
        {
            // This throws once the five minutes have run out, so the loop stops here instead of
            // sleeping again.
            var remaining = RecoveryRemaining(since);
            // The backoff doubles and is capped at eight seconds: attempts 0, 1, 2 and 3+ wait 1,
            // 2, 4 and 8 seconds. It never sleeps past what is left of the window, so the last
            // wait ends just as the window closes.
            var delay = TimeSpan.FromSeconds(1 << Math.Min(attempt, 3));
            return Task.Delay(delay < remaining ? delay : remaining, _time, cancellationToken);
        }

        /// <summary>Transport loss and transient gateway/timeout responses may
        /// reconnect; client validation errors, policy rejections and other
        /// responses do not.</summary>
        static bool RetryTransport(Exception ex) =>
            ex is HttpRequestException or IOException or OperationCanceledException or
            HostedApiException { StatusCode: 408 or 429 or 500 or 502 or 503 or 504 };

        static HostedApiException StreamRecoveryExpired() =>
            new("The connection could not recover within five minutes. This turn is still pending; reconnect to recover it without another reservation.");

        /// <summary>Reads one SSE stream until it closes. Crossing
        /// <see cref="StreamIdleTimeout"/> of silence, a transport failure or
        /// a non-success status all throw for the caller's recovery loop to
        /// classify.</summary>
        async IAsyncEnumerable<HostedSseEvent> ReadStreamAsync(
            Guid turnId,
            int after,
            string? streamReader,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var token = RequireToken();
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/v1/agent/turns/{turnId:D}/events");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            HostedEndpoints.StampEnvironment(request);
            // A cursor of 0 means start from the beginning, so no Last-Event-ID header is sent.
            if (after > 0) request.Headers.TryAddWithoutValidation("Last-Event-ID", after.ToString());
            if (streamReader is not null)
                request.Headers.TryAddWithoutValidation(StreamReaderHeader, streamReader);
            // One window covers connecting, the headers and an error body.
            using var idle = new CancellationTokenSource(StreamIdleTimeout, _time);
            using var sourceRetaken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, idle.Token);
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, sourceRetaken.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read inside the idle window like any other
                // response work: a server that sends headers and then stalls
                // must never wedge a recovery loop forever.
                var body = await response.Content.ReadAsStringAsync(sourceRetaken.Token).ConfigureAwait(false);
                throw HostedApiErrors.FromHttp((int)response.StatusCode, body);
            }
            // Headers arrived: from here each line gets its own idle window.
            idle.CancelAfter(Timeout.InfiniteTimeSpan);
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var reader = new StreamReader(stream);
            string? eventKind = null;
            string? eventId = null;
            var data = new StringBuilder();
            // Once the caller cancels, the loop ends quietly as a normal close. The outer loop
            // then sees the cancellation and throws.
            while (!cancellationToken.IsCancellationRequested)
            {
                // A new timer for each line means 45 seconds of silence between lines throws. The
                // recovery loop treats that as transport loss and reconnects.
                using var line = new CancellationTokenSource(StreamIdleTimeout, _time);
                using var lineToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, line.Token);
                var raw = await reader.ReadLineAsync(lineToken.Token).ConfigureAwait(false);
                // A null line is the end of the stream. A half-built event block is discarded, and
                // the caller reconnects unless it already saw the terminal event.
                if (raw is null) break;
                var value = raw.TrimStart();
                if (value.Length == 0)
                {
                    // The blank line terminates the field block. Data is emitted
                    // only when its kind and data are both present; an
                    // incomplete block is dropped.
                    if (eventKind is not null && data.Length > 0)
                    {
                        JsonNode? envelope;
                        try { envelope = JsonNode.Parse(data.ToString()); }
                        catch (System.Text.Json.JsonException)
                        {
                            throw new HostedApiException("The hosted event was invalid. Reconnect to recover this turn.");
                        }
                        // Kind and cursor come from the event's own lines,
                        // not from the payload.
                        if (envelope is null || !int.TryParse(eventId, out var eventSeq) || eventSeq <= 0)
                            throw new HostedApiException("The hosted event cursor was invalid. Reconnect to recover this turn.");
                        yield return new HostedSseEvent(eventSeq, eventKind, envelope);
                    }
                    eventKind = null;
                    eventId = null;
                    data.Clear();
                    continue;
                }
                if (value.StartsWith("event:", StringComparison.Ordinal)) eventKind = value[6..].Trim();
                else if (value.StartsWith("id:", StringComparison.Ordinal)) eventId = value[3..].Trim();
                else if (value.StartsWith("data:", StringComparison.Ordinal))
                {
                    // Under SSE, several data lines in one block join with newlines into a single
                    // payload.
                    if (data.Length > 0) data.Append('\n');
                    data.Append(value[5..].TrimStart());
                }
                // Comments (`:`) and unknown fields are ignored.
            }
        }

        async Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string path,
            string? json,
            Guid? idempotency,
            CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(method, $"{_baseUrl}{path}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireToken());
            HostedEndpoints.StampEnvironment(request);
            if (idempotency is not null)
                request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotency.Value.ToString("D"));
            if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        static async Task<string> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return body;
            throw HostedApiErrors.FromHttp((int)response.StatusCode, body);
        }

        /// <summary>
        /// The token is read on every request, so a refreshed token takes effect without rebuilding
        /// the client. A missing or blank token throws a 401-coded error, which is not in the retry
        /// list.
        /// </summary>
        string RequireToken() =>
            _accessToken() is { } token && !string.IsNullOrWhiteSpace(token)
                ? token
                : throw new HostedApiException("Sign in to use hosted credits.", 401, "authentication_required");
    }
