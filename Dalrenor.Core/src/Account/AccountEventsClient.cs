/*
 * Keeps an account's event socket open in the background and turns server messages into Tickled
 * notifications that name changed kinds or ask subscribers to refetch everything. Start launches
 * one loop that reads a token each step, then either polls the jobs endpoint during a poll window
 * or connects and runs a receive loop beside a keep-alive task, reconnecting with jittered
 * backoff. Hello messages and poll snapshots go through Apply and single events through
 * ApplyEvent, which together track the server's epoch and last sequence number and report gaps as
 * resets. State, the jobs flag and the wake source are guarded by one lock, while epoch and
 * sequence are read lock-free.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Dalrenor.Core.Account;

/// <summary>
/// Points for changes. Not state and not a queue — on reconnect the server sends current facts with
/// <c>reset</c>, and the subscriber fetches.
/// </summary>
public sealed class AccountEventsClient : IAsyncDisposable
{
    /// <summary>
    /// Root-relative, so Url resolves it against the host of the base URL and drops any path the
    /// base URL carries.
    /// </summary>
    public const string Path = "/v1/events";

    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(25);

    /// More than <see cref="PingInterval"/> plus room for latency; then the socket is cancelled.
    public static readonly TimeSpan Silence = TimeSpan.FromSeconds(70);

    /// <summary>
    /// Gap between polls inside the poll window; PollOnceAsync waits at least this long even when
    /// the server asks for less.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Length of the poll window opened after a socket attempt fails with a general exception;
    /// connecting resumes only once it has passed.
    /// </summary>
    public static readonly TimeSpan SocketRetryWhilePolling = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Caps the exponential part of Backoff before jitter, so a wait stays under 72 seconds.
    /// </summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Wait before asking for a token again when the delegate returns null or empty; TokenChanged
    /// cuts it short.
    /// </summary>
    public static readonly TimeSpan TokenWait = TimeSpan.FromSeconds(60);

    private readonly Uri _baseUrl;
    private readonly Func<string> _token;
    private readonly IAccountEventsTransport _transport;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Random _random;

    private CancellationTokenSource? _run;
    private Task? _loop;
    private AccountEventsState _state;
    private bool _jobs;

    private string? _epoch;          // Interlocked/Volatile — read on any thread
    private long _seq;

    /// <summary>
    /// Consecutive failures feeding Backoff; only a hello message sets it back to zero.
    /// </summary>
    private int _attempt;
    private readonly object _gate = new();

    // Cancelled to cut a wait short; replaced by the sleeper it woke.
    private CancellationTokenSource _wake = new();
    /// <summary>
    /// Until this moment StepAsync polls instead of connecting; MinValue means no poll window is
    /// open.
    /// </summary>
    private DateTimeOffset _pollUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// Reset true with an empty set means refetch everything; otherwise the set names the kinds
    /// that changed.
    /// </summary>
    public event Action<AccountEventsTickle>? Tickled;
    public event Action<AccountEventsState>? StateChanged;

    public AccountEventsState State { get { lock (_gate) return _state; } }
    public bool JobEventsLive { get { lock (_gate) return _state == AccountEventsState.Live && _jobs; } }
    public string? Epoch => Volatile.Read(ref _epoch);
    public long Seq => Interlocked.Read(ref _seq);

    public AccountEventsClient(
        Uri baseUrl,
        Func<string> token,
        IAccountEventsTransport transport,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? clock = null,
        Random? random = null)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        _baseUrl = baseUrl;
        _token = token ?? throw new ArgumentNullException(nameof(token));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _delay = delay ?? ((gap, ct) => Task.Delay(gap, ct));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _random = random ?? Random.Shared;
    }

    public void Start()
    {
        CancellationToken token;
        lock (_gate)
        {
            // A second Start while a run source exists does nothing, so at most one loop runs
            // until StopAsync clears it.
            if (_run is not null) return;
            _run = new CancellationTokenSource();
            token = _run.Token;
            _loop = Task.Run(() => RunAsync(token));
        }
    }

    /// <summary>
    /// The loop is awaited outside the lock because the loop itself takes that lock; its exceptions
    /// are discarded before Stopped is reported.
    /// </summary>
    public async Task StopAsync()
    {
        Task? loop;
        lock (_gate)
        {
            try { _run?.Cancel(); } catch (ObjectDisposedException) { }
            loop = _loop;
        }

        if (loop is not null)
            try { await loop.ConfigureAwait(false); }
            catch (Exception) { }

        SetState(AccountEventsState.Stopped);
        // Clearing the run source lets a later Start run the client again.
        lock (_gate) _run = null;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>
    /// If nobody is sleeping the wake source stays cancelled, so with the default delay the next
    /// SleepAsync ends at once and the wake is not lost.
    /// </summary>
    public void TokenChanged()
    {
        lock (_gate)
        {
            try { _wake.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    // --- main ---

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // Each pass is one StepAsync; a false result means Suspended and ends the loop without
            // waiting for StopAsync.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (!await StepAsync(ct).ConfigureAwait(false))
                        return;
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // Fail fast, back off, retry. A transport that always throws must not spin.
                    await SleepAsync(Backoff(++_attempt), ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
    }

    // false — suspended, stop the loop.
    private async Task<bool> StepAsync(CancellationToken ct)
    {
        // The token is read fresh on every step so a replaced token is used on the next connect or
        // poll.
        var token = _token();
        if (string.IsNullOrEmpty(token))
        {
            await SleepAsync(TokenWait, ct).ConfigureAwait(false);
            return true;
        }

        // A poll that got an answer has already waited; one that did not waits PollInterval here,
        // so neither path spins.
        if (_clock() < _pollUntil)
        {
            if (!await PollOnceAsync(token, ct).ConfigureAwait(false))
                await SleepAsync(PollInterval, ct).ConfigureAwait(false);
            return true;
        }

        try
        {
            var socket = await _transport.ConnectAsync(Url(), ["auth.bearer." + token], ct).ConfigureAwait(false);
            var closed = await RunSocketAsync(socket, token, ct).ConfigureAwait(false);

            // Clean close — reconnect straight away.
            if (_state == AccountEventsState.Live)
                SetState(AccountEventsState.Offline);

            // A policy-violation close before any hello has stored an epoch suspends the client
            // for good; once an epoch exists the same code reconnects with no wait.
            if (closed == (int)WebSocketCloseStatus.PolicyViolation && Volatile.Read(ref _epoch) is null)
            {
                Suspend();
                return false;
            }

            // No close code or 1011 waits with backoff; any other code reconnects at once.
            // Example: after a hello reset the count, a 1011 close makes it 1, giving 0.8 to 1.2
            // seconds.
            await SleepAsync(closed is null or (int)WebSocketCloseStatus.InternalServerError
                ? Backoff(Math.Max(1, ++_attempt)) : TimeSpan.Zero, ct).ConfigureAwait(false);
        }
        catch (WebSocketException ex) when (ex.WebSocketErrorCode == WebSocketError.NotAWebSocket)
        {
            // The edge refuses the upgrade for good.
            Suspend();
            return false;
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from connecting or from the session also suspends the
            // client for good.
            Suspend();
            return false;
        }
        catch (Exception)
        {
            // A failed socket hands over to polling for a while, when the transport can poll.
            if (_transport is IAccountEventsPollTransport)
                _pollUntil = _clock() + SocketRetryWhilePolling;
            // Backoff still applies, so the first poll comes only after this wait.
            await SleepAsync(Backoff(++_attempt), ct).ConfigureAwait(false);
        }

        return true;
    }

    private async Task<bool> PollOnceAsync(string token, CancellationToken ct)
    {
        var poll = _transport as IAccountEventsPollTransport;
        if (poll is null) return false;

        var path = Uri.TryCreate(_baseUrl, "/v1/jobs?limit=100", out var uri) ? uri.PathAndQuery : "";

        AccountEventsPollResponse? response;
        try
        {
            // Network errors and timeouts not caused by ct count as no answer; a cancellation from
            // ct is rethrown so RunAsync ends quietly.
            response = await poll.FetchAsync(path, "Bearer " + token, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (TaskCanceledException) { return false; }

        // No route to ask until the link is up. The caller's sleep is the only thing keeping this
        // loop off the CPU — returning true without waiting would spin for the whole outage.
        if (response is null) return false;

        // A refused token that has since been replaced wakes any sleeper so the next step uses the
        // new token at once rather than after the poll wait.
        if (response.Status is 401 or 403)
        {
            if (_token() != token)
                TokenChanged();
        }
        else if (response.Status == 200)
            try { Apply(ParseSnapshot(response.Body)); }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { }

        // Every answered poll waits here, whatever the status. Example: Retry-After 30 s waits 30
        // s, 5 s waits the 10 s PollInterval. A wake raised by TokenChanged just above ends this
        // wait at once.
        await SleepAsync(Longer(response.RetryAfter, PollInterval), ct).ConfigureAwait(false);
        return true;
    }

    private async Task<int?> RunSocketAsync(IAccountEventsSocket socket, string token, CancellationToken ct)
    {
        // Disposal runs on exit, after the finally block has stopped and awaited the keep-alive
        // task.
        await using var _ = socket.ConfigureAwait(false);
        // Keep-alive cancels this session source to end the receive loop on silence or a failed
        // send without stopping the whole client.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The silence check measures from connect until the first message arrives.
        var heard = new Heard { Ticks = _clock().UtcTicks };

        var keepAlive = KeepAliveAsync(socket, token, heard, session);

        try
        {
            while (true)
            {
                string? text;
                // Socket faults and cancellations of the session alone end the loop normally so
                // the close code is still returned; a cancellation of ct itself propagates.
                try { text = await socket.ReceiveAsync(session.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException
                    || ex is OperationCanceledException && !ct.IsCancellationRequested) { break; }

                if (text is null) break;

                Volatile.Write(ref heard.Ticks, _clock().UtcTicks);
                // A refresh_failed reply makes the keep-alive send the refresh again on its next
                // tick even if the token is unchanged.
                if (Handle(text) == "refresh_failed")
                    Volatile.Write(ref heard.Resend, 1);
            }
        }
        finally
        {
            // Cancelling first ends the keep-alive's sleep so awaiting it does not wait out a ping
            // interval.
            session.Cancel();
            try { await keepAlive.ConfigureAwait(false); }
            catch (Exception) { }
        }

        return socket.CloseCode;
    }

    /// <summary>
    /// Sends one message per PingInterval tick: a refresh with the current token when it differs
    /// from the last one sent or a resend is flagged, otherwise a ping.
    /// </summary>
    private async Task KeepAliveAsync(IAccountEventsSocket socket, string token, Heard heard, CancellationTokenSource session)
    {
        var ct = session.Token;
        var sent = token;

        while (!ct.IsCancellationRequested)
        {
            await SleepAsync(PingInterval, ct).ConfigureAwait(false);
            // Silence is checked only on ticks, so with no message after connect the session is
            // cancelled on the third tick, about 75 seconds in (25 and 50 are under 70).
            if (_clock() - new DateTimeOffset(Volatile.Read(ref heard.Ticks), TimeSpan.Zero) > Silence)
            {
                session.Cancel();
                return;
            }

            var current = _token();
            try
            {
                if (!string.IsNullOrEmpty(current))
                {
                    if (current != sent || Interlocked.Exchange(ref heard.Resend, 0) == 1)
                    {
                        await socket.SendAsync(JsonSerializer.Serialize(new { type = "refresh", token = current }), ct).ConfigureAwait(false);
                        sent = current;
                        continue;
                    }
                }

                await socket.SendAsync("{\"type\":\"ping\"}", ct).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // A failed send ends the session so the receive loop stops and StepAsync
                // reconnects.
                session.Cancel();
                break;
            }
        }
    }

    // --- inbound ---

    private string? Handle(string text)
    {
        // Returns the message type, or null when the text is not a JSON object with a string type
        // or fails to parse; unknown types are returned but change nothing.
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type)) return null;
            var kind = type.GetString();

            switch (kind)
            {
                case "hello":
                    // The first hello after start takes the reset path in Apply, since no epoch is
                    // stored yet and a parsed snapshot always carries one.
                    Apply(ParseSnapshot(root));
                    // A hello proves the server accepted the session, so backoff resets only here.
                    _attempt = 0;
                    SetState(AccountEventsState.Live);
                    break;
                // Seq and kind are read from the message root; an event lacking either is ignored.
                case "event" when ReadEvent(root) is (var seq, var eventKind):
                    ApplyEvent(seq, eventKind);
                    break;
            }

            return kind;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A reset flag or a new epoch adopts the snapshot's position and asks subscribers to refetch
    /// everything.
    /// </summary>
    private void Apply(Snapshot snapshot)
    {
        lock (_gate) _jobs = snapshot.Jobs;

        if (snapshot.Reset || snapshot.Epoch != Epoch)
        {
            Volatile.Write(ref _epoch, snapshot.Epoch);
            Interlocked.Exchange(ref _seq, snapshot.Seq);
            Raise(new AccountEventsTickle(new HashSet<string>(), Reset: true));
            return;
        }

        var kinds = new HashSet<string>(StringComparer.Ordinal);
        var resync = false;
        var at = Seq;

        // Events are walked in seq order, skipping any at or below the stored seq, so duplicates
        // are dropped. Example: stored 5, events 6 and 7 raise their kinds; events 6 and 8 leave a
        // gap and raise a reset.
        foreach (var (seq, kind) in snapshot.Events.OrderBy(e => e.Seq))
        {
            if (seq <= at) continue;
            resync |= seq != at + 1;
            at = seq;
            kinds.Add(kind);
        }

        // A seq beyond everything sent here means we missed it; fetch.
        resync |= snapshot.Seq > at;
        // Max keeps seq from moving backwards when the snapshot's own seq lags its events.
        Interlocked.Exchange(ref _seq, Math.Max(at, snapshot.Seq));

        if (resync)
            Raise(new AccountEventsTickle(new HashSet<string>(), Reset: true));
        else if (kinds.Count > 0)
            Raise(new AccountEventsTickle(kinds, Reset: false));
    }

    /// <summary>
    /// Example: stored 7, seq 8 raises its kind, seq 10 raises a reset and is stored, seq 7 is
    /// dropped.
    /// </summary>
    private void ApplyEvent(long seq, string kind)
    {
        var at = Seq;
        if (Epoch is null || seq <= at) return;

        Interlocked.Exchange(ref _seq, seq);
        Raise(seq == at + 1
            ? new AccountEventsTickle(new HashSet<string>(StringComparer.Ordinal) { kind }, Reset: false)
            : new AccountEventsTickle(new HashSet<string>(), Reset: true));
    }

    private void Raise(AccountEventsTickle tickle)
    {
        // Subscriber exceptions are swallowed so a handler cannot break the receive or poll loop.
        try { Tickled?.Invoke(tickle); }
        catch (Exception) { }
    }

    private void Suspend() => SetState(AccountEventsState.Suspended);

    private void SetState(AccountEventsState state)
    {
        lock (_gate)
        {
            // Repeated states raise nothing, and once Suspended only a change to the enum's
            // default value gets through.
            if (_state == state || _state == AccountEventsState.Suspended && state != default)
                return;
            _state = state;
        }

        // Raised outside the lock so a handler can read State or call back into the client.
        try { StateChanged?.Invoke(state); }
        catch (Exception) { }
    }

    private Uri Url()
    {
        var epoch = Epoch;
        // With a known epoch the server is asked to resume after the stored seq; without one no
        // query is sent.
        var query = epoch is null ? "" : "?after=" + Seq.ToString(CultureInfo.InvariantCulture) + "&epoch=" + epoch;
        return new Uri(_baseUrl, Path + query);
    }

    private async Task SleepAsync(TimeSpan gap, CancellationToken ct)
    {
        CancellationTokenSource wake;
        // Taking the current wake source under the lock means a TokenChanged before or during the
        // wait cancels this sleep.
        lock (_gate) wake = _wake;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, wake.Token);

        try { await _delay(gap, linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the sleeper whose source fired replaces it; a newer source swapped in by
            // another sleeper, possibly already cancelled, is kept so its wake is not lost.
            lock (_gate) if (ReferenceEquals(_wake, wake)) _wake = new CancellationTokenSource();
        }
    }

    private TimeSpan Backoff(int attempt)
    {
        // Doubles from 1 second up to 2^6 = 64, capped at 60, then gets ±20% jitter. Example:
        // attempt 3 gives 4 s, so 3.2 to 4.8 s.
        var cap = Math.Min(MaxBackoff.TotalSeconds, Math.Pow(2, Math.Clamp(attempt - 1, 0, 6)));
        return TimeSpan.FromSeconds(cap * (0.8 + _random.NextDouble() * 0.4));
    }

    private static TimeSpan Longer(TimeSpan? a, TimeSpan b) => a is { } v && v > b ? v : b;

    // --- wire ---

    private sealed record Snapshot(string Epoch, long Seq, bool Reset, bool Jobs,
        IReadOnlyList<(long Seq, string Kind)> Events);

    private static Snapshot ParseSnapshot(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return ParseSnapshot(doc.RootElement);
    }

    /// <summary>
    /// Missing or mistyped epoch or seq throws, which callers catch and drop; reset and jobs count
    /// only when literally true, and malformed events are skipped.
    /// </summary>
    private static Snapshot ParseSnapshot(JsonElement root)
    {
        var events = new List<(long, string)>();

        if (root.TryGetProperty("events", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var item in list.EnumerateArray())
                if (ReadEvent(item) is (var seq, var kind)) events.Add((seq, kind));

        return new Snapshot(
            root.GetProperty("epoch").GetString() ?? throw new JsonException("epoch"),
            root.GetProperty("seq").GetInt64(),
            root.TryGetProperty("reset", out var reset) && reset.ValueKind == JsonValueKind.True,
            root.TryGetProperty("jobs", out var jobs) && jobs.ValueKind == JsonValueKind.True,
            events);
    }

    private static (long Seq, string Kind)? ReadEvent(JsonElement item)
    {
        // A kind that is not a string makes GetString throw InvalidOperationException, which the
        // callers catch.
        if (item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("seq", out var seq) && seq.TryGetInt64(out var n)
            && item.TryGetProperty("kind", out var kind) && kind.GetString() is { Length: > 0 } name)
            return (n, name);
        return null;
    }

    /// <summary>
    /// Shared by one session's receive loop and keep-alive: Ticks holds the UTC ticks of the last
    /// message, and Resend is 1 when a refresh must be sent again.
    /// </summary>
    private sealed class Heard
    {
        public long Ticks;
        public int Resend;
    }
}
