/*
 * Runs a chat's hosted agent turn from start to finish. It builds a turn from the session's
 * messages and records on this PC that the turn started here. It then streams the service's events
 * into the session, runs requested local tools through a gate, and settles, cancels or discards
 * the turn. All turn state lives in Session.Hosted and Session.Messages and is changed through
 * Update with the optional persist callback, so a later run can continue from LastEventId,
 * StartedToolIds and ToolResults. Sending, resuming, running and discarding go through RunAsync,
 * which lets one operation in at a time; CancelAsync instead cancels the running action first and
 * then waits its turn.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Dalrenor.Core.Account;

namespace Dalrenor.Core.Agent;

public sealed partial class HostedAgentConversation
{
    public const long AutomaticHold = 0;
    /// <summary>
    /// This is both the default and the ceiling for the output limit in MaxTokensFor, so a profile
    /// asking for 8192 tokens still sends 4096.
    /// </summary>
    public const int DefaultMaxOutputTokens = 4096;
    /// <summary>
    /// Error code on the exception from NotStartedHere, which lets callers tell a turn from another
    /// PC apart from other hosted failures and offer Run or Discard.
    /// </summary>
    public const string NotStartedHereCode = "pending_turn_not_started_here";

    /// <summary>
    /// Counts the CancelAsync calls still in flight. It is changed only under Session.SyncRoot, and
    /// while it is above zero RunAsync refuses new work.
    /// </summary>
    int _cancelPending;
    /// <summary>
    /// Holds the linked token source of the action RunAsync is running, or null when idle.
    /// CancelAsync cancels it under the same lock.
    /// </summary>
    CancellationTokenSource? _active;
    string? _forgotten;
    /// <summary>
    /// Has a single permit, so one operation owns the turn at a time. RunAsync tries it without
    /// waiting, while CancelAsync waits for it after cancelling the running action.
    /// </summary>
    readonly SemaphoreSlim _lifecycle = new(1, 1);

    public HostedAgentConversation(ChatSession? session = null)
    {
        Session = session ?? new ChatSession();
        // Members read Session.Hosted with the null-forgiving operator, so it is created here when
        // missing; any metadata a supplied session already carries is kept.
        Session.Hosted ??= new();
    }

    public ChatSession Session { get; }

    public bool HasPendingTurn
    {
        // Needs metadata that is present and not marked terminal, holding at least a submission, a
        // quote id or a turn id; terminal or empty metadata counts as nothing pending.
        get { lock (Session.SyncRoot) { var h = Session.Hosted; return h is { Terminal: not true } && (h.Submission != null || h.QuoteId != null || h.TurnId != null); } }
    }

    public bool PendingTurnStartedHere
    {
        get
        {
            string? key, account, turnId;
            HostedQuoteRequest? request;
            // Fields are copied under the lock and compared outside it, so the origin lookup does
            // not hold SyncRoot; the nested lock taken by HasPendingTurn is re-entered on the same
            // thread.
            lock (Session.SyncRoot)
            {
                if (!HasPendingTurn) return false;
                key = Session.Hosted!.IdempotencyKey; account = Session.Hosted.AccountId; turnId = Session.Hosted.TurnId;
                request = Session.Hosted.Submission;
            }
            // Compares against what RecordOrigin and TryRecordTurn stored on this PC: the key, the
            // account, a digest of the submission and the turn id.
            return Dalrenor.Core.HostedTurnOrigins.Matches(key, account, Dalrenor.Core.HostedTurnOrigins.Digest(request), turnId);
        }
    }

    static HostedApiException NotStartedHere() => new(
        "This chat holds a hosted turn that was not sent from this PC. Choose Run to send it or Discard to drop it.",
        code: NotStartedHereCode);

    /// <summary>
    /// Sends new user text as a fresh turn, or carries an already pending turn on instead of
    /// starting a second one.
    /// </summary>
    public Task SendUserAsync(string text, HostedAgentClient client, HostedAgentProfile profile,
        IReadOnlyList<string> toolNames, IToolRunner toolRunner, long spendingCapCredits,
        IProgress<HostedTurnProgress>? progress, Action? persist = null, CancellationToken cancellationToken = default,
        AgentToolGate? gate = null) => RunAsync(async ct =>
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A pending turn started here is recovered and the new text is not used; one started
        // elsewhere is refused so it is not sent again by accident.
        if (HasPendingTurn) { if (!PendingTurnStartedHere) throw NotStartedHere(); await RecoverAsync(client, toolRunner!, progress!, persist, ct, gate).ConfigureAwait(false); return; }
        var trimmed = text.Trim();
        // Blank input does nothing, and this is checked before the cap and account checks.
        if (trimmed.Length == 0) return;
        var maxTokens = MaxTokensFor(profile);
        // Zero means no cap and is allowed. Values from 1 to 4 and negative values throw, so a cap
        // of 3 fails while 5 passes.
        if (spendingCapCredits is > 0 and < 5 or < 0) throw new ArgumentOutOfRangeException(nameof(spendingCapCredits));
        RequireAccount(client);
        var user = AgentMessage.UserText(trimmed);
        HostedChatMetadata next;
        lock (Session.SyncRoot)
        {
            var prior = Session.Hosted!;
            // History is the current messages plus the new user message, built before that message
            // joins the session. Effort and reasoning carry over from the previous metadata,
            // defaulting to the profile's starting effort and to reasoning on.
            next = NewTurn(prior, profile, client.AccountId, Guid.NewGuid().ToString("D"), user.Id, prior.Effort ?? HostedModelNames.StartingEffort(profile), prior.ReasoningEnabled ?? true, maxTokens, spendingCapCredits, toolNames, Session.Messages.Append(user));
        }
        // The origin is recorded before the session changes, so a failure to record it leaves the
        // chat as it was and nothing is sent.
        RecordOrigin(client, next);
        // Only the first message names the chat. Text up to 48 characters is kept whole; longer
        // text becomes its first 45 characters plus an ellipsis, so a 60-character message gives a
        // 46-character title.
        Update(persist, () => { Session.Messages.Add(user); if (Session.Messages.Count == 1) Session.Title = trimmed.Length <= 48 ? trimmed : trimmed[..45] + "…"; Session.Hosted = next; });
        await RecoverAsync(client, toolRunner!, progress!, persist, ct, gate).ConfigureAwait(false);
    }, cancellationToken, rejectBusy: true);

    /// <summary>
    /// Continues a pending turn only when it was started here, and finishes at once when nothing is
    /// pending. Unlike sending, it returns quietly when another operation holds the turn, because
    /// rejectBusy stays false.
    /// </summary>
    public Task ResumeAsync(HostedAgentClient client, IToolRunner toolRunner,
                              IProgress<HostedTurnProgress>? progress, Action? persist = null,
                              CancellationToken cancellationToken = default, AgentToolGate? gate = null) =>
        RunAsync(ct =>
        {
            if (!HasPendingTurn) return Task.CompletedTask;
            if (!PendingTurnStartedHere) throw NotStartedHere();
            return RecoverAsync(client, toolRunner!, progress!, persist, ct, gate);
        }, cancellationToken);

    /// <summary>
    /// Runs a pending turn on the user's explicit request, including one this PC did not start,
    /// which SendUserAsync and ResumeAsync refuse.
    /// </summary>
    public Task RunPendingAsync(HostedAgentClient client, HostedAgentProfile profile, IReadOnlyList<string> toolNames, IToolRunner toolRunner,
        long spendingCapCredits, IProgress<HostedTurnProgress>? progress, Action? persist = null,
        CancellationToken cancellationToken = default, AgentToolGate? gate = null) => RunAsync(async ct =>
        {
            ArgumentNullException.ThrowIfNull(client); ArgumentNullException.ThrowIfNull(profile);
            if (!HasPendingTurn) return;
            if (PendingTurnStartedHere) { await RecoverAsync(client, toolRunner!, progress!, persist, ct, gate).ConfigureAwait(false); return; }
            if (spendingCapCredits is > 0 and < 5 or < 0) throw new ArgumentOutOfRangeException(nameof(spendingCapCredits));
            var held = Session.Hosted!;
            // If the service may already hold the turn, building a new one could charge twice. The
            // existing key and turn id are therefore adopted locally and the same turn is
            // recovered.
            if (MayBeAdmitted(held))
            {
                ValidateAccount(client, held);
                // Only a well-formed key is recorded, with the turn id beside it when known. A
                // failure writing the turn id is ignored, while one writing the origin stops the
                // run.
                if (Guid.TryParse(held.IdempotencyKey, out _)) { RecordOrigin(client, held); if (Guid.TryParse(held.TurnId, out var recovered)) TryRecordTurn(held.IdempotencyKey!, recovered); }
                await RecoverAsync(client, toolRunner!, progress!, persist, ct, gate).ConfigureAwait(false);
                return;
            }
            // Otherwise the service never saw this turn, so it is rebuilt from its user message
            // with a fresh idempotency key.
            AgentMessage? user; lock (Session.SyncRoot) user = PendingUserMessage();
            if (user == null) throw new HostedApiException("This pending turn has no message to send. Discard it to continue.");
            var maxTokens = MaxTokensFor(profile); RequireAccount(client);
            var efforts = held.Effort;
            // The held effort is kept only if the current profile still lists it, compared without
            // case; otherwise the starting effort is used. For example, a held "High" survives
            // when the profile offers "high".
            var effort = efforts is { Length: > 0 } && profile.Efforts.Contains(efforts, StringComparer.OrdinalIgnoreCase) ? efforts : HostedModelNames.StartingEffort(profile);
            // A profile with no off efforts always runs with reasoning, whatever the held turn
            // said.
            var reasoning = profile.OffEfforts.Length == 0 || (held.ReasoningEnabled ?? true);
            // History is cut just after the pending user message, dropping anything that followed
            // it, while Extra carries over through NewTurn.
            HostedChatMetadata retry; lock (Session.SyncRoot) { var index = Session.Messages.IndexOf(user); retry = NewTurn(Session.Hosted!, profile, client.AccountId, Guid.NewGuid().ToString("D"), user.Id, effort, reasoning, maxTokens, spendingCapCredits, toolNames, Session.Messages.Take(index + 1)); }
            RecordOrigin(client, retry);
            Update(persist, () => Session.Hosted = retry);
            await RecoverAsync(client, toolRunner!, progress!, persist, ct, gate).ConfigureAwait(false);
        }, cancellationToken, rejectBusy: true);

    /// <summary>
    /// Nothing means no turn was pending, and Withdrawn means the service never saw it. Cancelled
    /// means the service confirmed an end, and Forgotten means only the local record was closed.
    /// </summary>
    public enum DiscardOutcome { Nothing, Withdrawn, Cancelled, Forgotten }

    public async Task<DiscardOutcome> DiscardPendingAsync(HostedAgentClient client, Action? persist = null, CancellationToken cancellationToken = default)
    {
        // Set inside the action and read after RunAsync returns, because RunAsync itself returns
        // no value.
        var result = DiscardOutcome.Nothing;
        await RunAsync(async ct =>
        {
            if (!HasPendingTurn) return;
            var hosted = Session.Hosted!;
            // Never submitted and no turn id, so the service holds nothing: withdraw it.
            // Anything else starts with a Cancel when the turn id is known and this account holds it.
            var known = Guid.TryParse(hosted.TurnId, out var id) && id != Guid.Empty;
            // Withdrawing also removes the pending user message and records a zero charge, since
            // nothing was sent.
            if (!known && !hosted.SubmissionAttempted)
            {
                Update(persist, () =>
                {
                    var message = PendingUserMessage();
                    if (message is not null) Session.Messages.Remove(message);
                    hosted.Terminal = true; hosted.LastChargeCredits = 0; hosted.LastError = "discarded";
                });
                result = DiscardOutcome.Withdrawn;
                return;
            }
            // The account must match the signed-in one exactly. CancelRequested is saved before
            // the call, so a restart still knows a cancel was asked for.
            if (known && client is not null && hosted.AccountId is { Length: > 0 } bound &&
                string.Equals(bound, client.AccountId, StringComparison.Ordinal))
            {
                try
                {
                    Update(persist, () => hosted.CancelRequested = true);
                    await CancelKnownTurnAsync(client, id, persist, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (e is HostedApiException or HttpRequestException || e is OperationCanceledException && !ct.IsCancellationRequested) { }
                // Service and network failures, and cancellations not caused by ct, are swallowed
                // so discarding falls through to forgetting. Only a terminal status from the
                // service counts as Cancelled.
                if (hosted.Terminal == true) { result = DiscardOutcome.Cancelled; return; }
            }
            // We could not confirm the turn stopped. Forget it here anyway.
            ct.ThrowIfCancellationRequested();
            // The charge is null rather than zero because the service may still settle the turn.
            // The caller's cancellation is checked first, so an aborted discard leaves the turn
            // pending.
            Update(persist, () => { hosted.Terminal = true; hosted.LastChargeCredits = null; hosted.LastError = "discarded_elsewhere"; });
            result = DiscardOutcome.Forgotten;
        }, cancellationToken, rejectBusy: true).ConfigureAwait(false);
        return result;
    }

    /// Whether the turn may already have been admitted: it has a turn id, or a submission was sent
    /// with a known quote id and idempotency key.
    public static bool MayBeAdmitted(HostedChatMetadata hosted)
    {
        ArgumentNullException.ThrowIfNull(hosted);
        return Guid.TryParse(hosted.TurnId, out var turn) && turn != Guid.Empty ||
               hosted.SubmissionAttempted && Guid.TryParse(hosted.QuoteId, out var quote) && quote != Guid.Empty && Guid.TryParse(hosted.IdempotencyKey, out var key) && key != Guid.Empty;
    }

    AgentMessage? PendingUserMessage()
    {
        // Prefers the message named by UserMessageId while it is still untagged user text, and
        // otherwise falls back to the last such message.
        var pending = Session.Hosted!.UserMessageId is Guid id ? Session.Messages.FirstOrDefault(m => m.Id == id && IsPendingUserText(m)) : null;
        return pending ?? Session.Messages.LastOrDefault(IsPendingUserText);
    }

    static int MaxTokensFor(HostedAgentProfile profile)
    {
        // A model that declares its completion capacity sends no limit of its own.
        int m = profile.Completion is { Count: > 0 } ? 0 : profile.MaxOutputTokens == 0 ? DefaultMaxOutputTokens : Math.Min(profile.MaxOutputTokens, DefaultMaxOutputTokens);
        // Zero means no limit is sent and passes, while 1 to 127 throws. For example, a declared
        // 100 fails, a declared 0 becomes 4096 and 8192 becomes 4096.
        if (m > 0 && m < 128)
            throw new ArgumentOutOfRangeException(nameof(profile), "The hosted output limit must be at least 128 tokens.");
        return m;
    }
    static void RequireAccount(HostedAgentClient client)
    {
        // Whitespace counts as missing, because origin records and ownership checks are keyed by
        // this id.
        if (string.IsNullOrWhiteSpace(client.AccountId))
            throw new HostedApiException("Sign in again before sending: this sign-in has no account id.", code: "account_required");
    }

    static void RecordOrigin(HostedAgentClient client, HostedChatMetadata turn)
    {
        // Checked here as well, because the account id is part of the record.
        RequireAccount(client);
        // Local only: it lets this PC recognise its own turn.
        try { Dalrenor.Core.HostedTurnOrigins.Record(turn.IdempotencyKey!, client.AccountId, Dalrenor.Core.HostedTurnOrigins.Digest(turn.Submission)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Refuse rather than send a turn this PC could not recognise later.
            throw new HostedApiException(
                $"Dalrenor could not record this message on this PC, so it was not sent. {e.Message}",
                code: "origin_unrecorded");
        }
    }

    /// <summary>
    /// Input and access failures are ignored, unlike in RecordOrigin, so a turn the service may
    /// already hold is still recovered.
    /// </summary>
    static void TryRecordTurn(string key, Guid turnId) { try { Dalrenor.Core.HostedTurnOrigins.RecordTurn(key, turnId); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// Builds fresh metadata in which every progress field starts empty and only Extra comes from
    /// previous, which must not be null. A cap of 0 is stored as null in the metadata but sent as 0
    /// in the quote request.
    /// </summary>
    static HostedChatMetadata NewTurn(HostedChatMetadata? previous, HostedAgentProfile profile, string account, string key, Guid userMessageId, string effort,
        bool reasoning, int maxTokens, long spendingCapCredits, IEnumerable<string> toolNames, IEnumerable<AgentMessage> history) =>
        new()
        {
            Model = profile.Id, ToolImages = ImagesFor(profile), AccountId = account, Effort = effort, ReasoningEnabled = reasoning,
            SpendingCapCredits = spendingCapCredits == 0 ? null : spendingCapCredits,
            IdempotencyKey = key, UserMessageId = userMessageId, Terminal = false, Extra = previous!.Extra,
            Submission = new HostedQuoteRequest
            {
                Model = profile.Id, Effort = effort, ReasoningEnabled = reasoning, MaxOutputTokens = maxTokens,
                SpendingCapCredits = spendingCapCredits,
                Messages = HostedHistory.ToQuoteMessages(history, ImagesFor(profile)), Tools = toolNames.ToArray()
            }
        };

    // A model without image input is never sent images.
    static HostedImagePolicy? ImagesFor(HostedAgentProfile profile) => profile.ImageInput ? profile.ImagePolicy : null;

    async Task RunAsync(Func<CancellationToken, Task> action, CancellationToken ct, bool rejectBusy = false)
    {
        // With a zero timeout, a second operation does not queue behind the first: it throws when
        // rejectBusy is set and otherwise returns as if it were done.
        if (!await _lifecycle.WaitAsync(0, ct).ConfigureAwait(false))
        {
            if (rejectBusy) throw new HostedApiException("The hosted turn is already running. Wait or cancel it.");
            return;
        }
        // The action gets a linked token, so CancelAsync can stop it without owning the caller's
        // token.
        using var active = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            lock (Session.SyncRoot)
            {
                // While a cancel waits for the semaphore, new work that gets in first is refused
                // and releases the permit, so the cancel runs next.
                if (_cancelPending > 0) throw new HostedApiException("Cancellation is still pending.");
                _active = active;
            }
            await action(active.Token).ConfigureAwait(false);
        }
        finally { lock (Session.SyncRoot) _active = null; _lifecycle.Release(); }
    }

    /// Stops the running work and asks the service to cancel the turn. A turn already terminal is left as it is.
    public async Task CancelAsync(HostedAgentClient client, CancellationToken cancellationToken = default, Action? persist = null)
    {
        lock (Session.SyncRoot)
        {
            if (!HasPendingTurn) return;
            Session.Hosted!.CancelRequested = true;
            Session.UpdatedAt = DateTimeOffset.UtcNow;
            persist?.Invoke();
            // Marking, saving, counting and cancelling happen under one lock, so RunAsync cannot
            // register a new action between the count rising and the cancel.
            _cancelPending++;
            _active?.Cancel();
        }
        // Tracks whether the semaphore was taken, so the finally block releases only a permit this
        // call holds.
        var entered = false;
        try
        {
            // Waits, unlike RunAsync, until the running action has unwound, so the checks below
            // see its final state.
            await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
            entered = true;
            var hosted = Session.Hosted!;
            if (hosted.Terminal != true)
            {
                // A known turn id is cancelled on the service, and a built but never sent turn is
                // closed locally with no charge. Other states, such as a sent submission with no
                // turn id yet, keep only the CancelRequested flag.
                if (Guid.TryParse(hosted.TurnId, out var id) && id != Guid.Empty)
                    await CancelKnownTurnAsync(client, id, persist, cancellationToken).ConfigureAwait(false);
                else if (!hosted.SubmissionAttempted && hosted.TurnId is null && hosted.Submission != null && hosted.UserMessageId != null)
                    Update(persist, () => { hosted.Terminal = true; hosted.LastChargeCredits = 0; });
            }
        }
        finally { lock (Session.SyncRoot) _cancelPending--; if (entered) _lifecycle.Release(); }
    }

    async Task CancelKnownTurnAsync(HostedAgentClient client, Guid id, Action? persist, CancellationToken ct)
    {
        // Ownership is checked before any network call, so another account's turn is never
        // cancelled from here.
        ValidateAccount(client, Session.Hosted!);
        var turn = await client.CancelTurnAsync(id, ct).ConfigureAwait(false);
        Update(persist, () =>
        {
            // Only a final status closes the turn, with both spellings of cancelled accepted; any
            // other status leaves it pending.
            if (turn.Status is "succeeded" or "failed" or "canceled" or "cancelled" or "expired")
            {
                Session.Hosted!.Terminal = true; Session.Hosted.LastChargeCredits = turn.Charge;
                Session.Hosted.UsageUnknown = turn.UsageUnknown; Session.Hosted.LastError = turn.Error;
                // A stop reason already learned from the stream wins over the one in the cancel
                // reply.
                Session.Hosted.StopReason ??= turn.StopReason;
                AppendReport(turn.Status);
            }
        });
    }

    /// <summary>
    /// Returns true once the turn is terminal. It returns false right after a tool request handled
    /// here whose submit call returned true; a stream that ends any other way throws.
    /// </summary>
    async Task<bool> StreamUntilTerminalAsync(HostedAgentClient client, Guid turnId, IToolRunner runner, AgentToolGate? gate,
                                               IProgress<HostedTurnProgress>? progress, Action? persist, CancellationToken ct)
    {
        var hosted = Session.Hosted!;
        var scope = HostedAgentClient.StreamReaderScope(client.AccountId, client.SessionId(), turnId);
        // The stream reader is bound to the account, client session and turn. It is replaced when
        // invalid or when any of these changed, and saved before streaming so a reconnect reuses
        // it.
        if (!HostedAgentClient.ValidStreamReader(hosted.StreamReader) || hosted.StreamReaderScope != scope)
            Update(persist, () => { hosted.StreamReader = HostedAgentClient.NewStreamReader(); hosted.StreamReaderScope = scope; });
        await foreach (var evt in client.StreamEventsAsync(turnId, hosted.LastEventId, hosted.StreamReader, ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            // Events at or below the saved sequence were already applied, so replays are skipped.
            // For example, with LastEventId 7 a resent event 7 is ignored and event 8 is applied.
            if (evt.Sequence <= hosted.LastEventId) continue;
            // Tools run before LastEventId moves past the request, so a crash mid-tool replays it
            // and finds the saved marker or result. Once a cancel was asked for, requests are not
            // run.
            var local = evt.Kind == "tool_request" && !hosted.CancelRequested &&
                await HandleToolRequestAsync(evt.Data, client, turnId, runner, gate!, persist, ct).ConfigureAwait(false);
            string? visible = null, stage = null;
            Update(persist, () =>
            {
                // Clearing AssistantMessageId makes the report's text start a new assistant
                // message instead of extending the last one.
                if (evt.Kind == "report_started") { hosted.ReportStarted = true; hosted.StopReason = evt.Data?["reason"]?.GetValue<string>() ?? hosted.StopReason; hosted.AssistantMessageId = null; var effort = evt.Data?["effort"]?.GetValue<string>(); stage = $"Stopping early: {HostedApiErrors.Describe(code: hosted.StopReason)} Writing a short report with tools off{(string.IsNullOrEmpty(effort) ? "." : $" ({effort} effort).")}"; }
                if (evt.Kind == "delta")
                {
                    var delta = evt.Data?["text"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(delta))
                    {
                        var message = Session.Messages.FirstOrDefault(m => m.Id == hosted.AssistantMessageId);
                        // Deltas append to the message named by AssistantMessageId, and one with
                        // an empty text block is created when none exists.
                        if (message is null) { message = AgentMessage.Assistant(AgentContentBlock.FromText("")); Session.Messages.Add(message); hosted.AssistantMessageId = message.Id; }
                        message.Blocks[0].Text += delta; visible = message.Blocks[0].Text;
                    }
                }
                // After a tool request the next delta opens a fresh assistant message, keeping the
                // text before and after the tool calls apart.
                if (evt.Kind == "tool_request") hosted.AssistantMessageId = null;
                // A missing or non-integer charge stays null, which TerminalStatus shows as
                // pending, and a missing status counts as succeeded.
                if (evt.Kind == "terminal") { hosted.Terminal = true; hosted.LastChargeCredits = ReadInt64(evt.Data, "charge"); hosted.LastError = evt.Data?["error"]?.GetValue<string>(); hosted.UsageUnknown = evt.Data?["usageUnknown"]?.GetValue<bool>() ?? false; hosted.StopReason = evt.Data?["stopReason"]?.GetValue<string>() ?? hosted.StopReason; AppendReport(evt.Data?["status"]?.GetValue<string>() ?? "succeeded"); }
                hosted.LastEventId = evt.Sequence;
            });
            // Progress is reported after the event is saved. Status is set only for a terminal
            // event or report_started and is null otherwise.
            progress?.Report(new() { VisibleText = visible, Status = evt.Kind == "terminal" ? TerminalStatus(evt.Data?["status"]?.GetValue<string>() ?? "succeeded", hosted) : stage, Pending = hosted.Terminal != true, Charge = hosted.LastChargeCredits });
            if (hosted.Terminal == true) return true;
            if (local) return false;
        }
        if (hosted.Terminal == true) return true;
        // Reached when the stream closes without a terminal event; the saved sequence and reader
        // let the next stream continue from here.
        throw new HostedApiException("Connection ended. This turn is still pending; reconnect to recover it without another reservation.");
    }

    async Task<bool> HandleToolRequestAsync(JsonNode? data, HostedAgentClient client, Guid turnId, IToolRunner runner, AgentToolGate gate, Action? persist, CancellationToken ct)
    {
        var hosted = Session.Hosted!;
        // Accepts the calls as a bare array or under tool_calls or toolCalls, and treats an empty
        // list as invalid.
        var calls = (data as JsonArray) ?? data?["tool_calls"] as JsonArray ?? data?["toolCalls"] as JsonArray;
        if (calls == null || calls.Count == 0) throw new HostedApiException("The hosted tool request is invalid.");
        var requested = calls.Select(node =>
        {
            var id = node?["id"]?.GetValue<string>();
            var name = (node?["function"]?["name"] ?? node?["name"])?.GetValue<string>();
            // Arguments given as a JSON string are used as they are, other JSON is serialised, and
            // missing arguments become "{}".
            var args = (node?["function"]?["arguments"] ?? node?["arguments"]) is { } raw
                ? raw is JsonValue value && value.TryGetValue<string>(out var text) ? text : raw.ToJsonString()
                : "{}";
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
                throw new HostedApiException("The hosted tool request is invalid.");
            return (Id: id, Name: name, Args: args);
        }).ToArray();

        // Ids are compared as ordinal text, since results are stored and matched by id.
        if (requested.Select(call => call.Id).Distinct(StringComparer.Ordinal).Count() != requested.Length)
            throw new HostedApiException("The hosted tool request contains duplicate ids.");

        var results = new List<HostedToolResult>();
        foreach (var call in requested)
        {
            ct.ThrowIfCancellationRequested();
            // A saved result means the call already ran before a replay, so that result is resent
            // without running the tool again.
            if (!hosted.ToolResults.TryGetValue(call.Id, out var result))
            {
                // A call started but without a result may have half-run, and so may one already
                // shown in the chat when no user message id is set. Both are marked uncertain and
                // end the turn instead of running twice.
                if (hosted.StartedToolIds.Contains(call.Id) || (hosted.UserMessageId is null && Session.Messages.SelectMany(m => m.Blocks).Any(b => b.Kind == "toolUse" && b.Id == call.Id)))
                {
                    RecordUncertainTool(call.Id, persist);
                    throw new HostedApiException(hosted.RecoveryError!);
                }
                // The gate may refuse the call or change its name and input. It is given the
                // turn's submitted tool list, or an empty one when none was submitted.
                var admission = await gate.AdmitAsync(call.Name!, call.Args, hosted.Submission?.Tools ?? Array.Empty<string>(), ct).ConfigureAwait(false);
                if (!admission.Allowed)
                {
                    var refused = admission.Refusal!;
                    // A refusal is saved as a tool use, an error result and an executed id, so the
                    // model sees why and a replay resends the same text.
                    Update(persist, () => { Session.Messages.Add(AgentMessage.Assistant(AgentContentBlock.ToolUse(call.Id, call.Name!, call.Args))); hosted.ExecutedToolIds.Add(call.Id); hosted.ToolResults[call.Id] = refused; Session.Messages.Add(new() { Role = AgentMessageRole.user, Blocks = [AgentContentBlock.ToolResult(call.Id, [AgentToolResultBlock.FromText(refused)], true)] }); });
                    results.Add(new() { Id = call.Id, Content = refused });
                    continue;
                }
                // The marker is written before the local call begins, so a crash mid-call is
                // detected afterwards rather than the tool being run again.
                Update(persist, () => { hosted.StartedToolIds.Add(call.Id); Session.Messages.Add(AgentMessage.Assistant(AgentContentBlock.ToolUse(call.Id, call.Name!, call.Args))); });
                AgentToolExecutionResult executed;
                // Any failure, cancellation included, leaves the tool's effect unknown, so it is
                // marked uncertain rather than retried.
                try { executed = await runner.ExecuteAsync(admission.Name!, admission.InputJson, ct).ConfigureAwait(false); }
                catch (Exception) { RecordUncertainTool(call.Id, persist); throw new HostedApiException(hosted.RecoveryError!); }
                // Only non-image blocks go into the result string, joined by newlines; images are
                // added from the saved blocks when the sidecar is composed.
                result = string.Join("\n", executed.Content.Where(block => block.Kind != "image").Select(block => block.Text ?? ""));
                var saved = result;
                Update(persist, () => { hosted.ExecutedToolIds.Add(call.Id); hosted.ToolResults[call.Id] = saved; Session.Messages.Add(new() { Role = AgentMessageRole.user, Blocks = [AgentContentBlock.ToolResult(call.Id, executed.Content, executed.IsError)] }); });
            }
            results.Add(new() { Id = call.Id, Content = result });
        }
        Update(persist, () => { });
        List<HostedToolResult> sidecar;
        // Reads the last saved tool result block for each id under the lock, passing the turn's
        // ToolImages policy to Compose.
        lock (Session.SyncRoot) sidecar = HostedImages.Compose(results, id => Session.Messages.SelectMany(m => m.Blocks).LastOrDefault(b => b.Kind == "toolResult" && b.ToolUseId == id)?.Content, hosted.ToolImages);
        return await client.SubmitToolResultsWithRecoveryAsync(turnId, sidecar, ct).ConfigureAwait(false);
    }

    void RecordUncertainTool(string id, Action? persist) => Update(persist, () =>
    {
        var hosted = Session.Hosted!;
        hosted.RecoveryError = "A local tool may have changed the project, but its result could not be confirmed. It will not be repeated. Check the project before continuing; this hosted turn is being cancelled.";
        hosted.CancelRequested = true;
        // The error text and cancel flag are set every time, but the error result and its message
        // are added only once per id.
        if (hosted.ToolResults.ContainsKey(id)) return;
        hosted.ToolResults[id] = hosted.RecoveryError!;
        Session.Messages.Add(new() { Role = AgentMessageRole.user, Blocks = [AgentContentBlock.ToolResult(id, [AgentToolResultBlock.FromText(hosted.RecoveryError!)], true)] });
    });

    void AppendReport(string status)
    {
        var hosted = Session.Hosted!;
        // At most one report is added per turn.
        if (hosted.ReportMessageId != null) return;
        // A clean success needs no report, nor does an early stop in which the model already wrote
        // its own report after report_started.
        if (status == "succeeded" && hosted.RecoveryError == null && (hosted.StopReason == null || hosted.ReportStarted)) return;
        // A cancel with no recovery error and no steps to summarise adds nothing.
        if ((status is "canceled" or "cancelled") && hosted.RecoveryError == null && HostedTurnReport.Steps(Session).Count == 0) return;
        var message = AgentMessage.Assistant(AgentContentBlock.FromText(HostedTurnReport.Build(Session, status)));
        // The origin tag keeps the report out of IsPendingUserText, and clearing
        // AssistantMessageId keeps later deltas out of it.
        message.Origin = "dalrenor"; Session.Messages.Add(message); hosted.ReportMessageId = message.Id; hosted.AssistantMessageId = null;
    }

    static void ValidateAccount(HostedAgentClient client, HostedChatMetadata hosted)
    {
        // A pending turn may only be recovered or cancelled by the account that holds it.
        var held = hosted.AccountId;
        if (held is not { Length: > 0 })
            throw new HostedApiException("This pending turn names no account, so Dalrenor will not recover it. Discard it to continue.");
        if (!string.Equals(held, client.AccountId, StringComparison.Ordinal))
            throw new HostedApiException("This pending turn belongs to another account. Sign in to that account to recover or cancel it.");
    }

    /// <summary>
    /// True for a 410 whose code is expired or quote_expired, or for any 402 whatever its code,
    /// because &amp;&amp; binds before ||.
    /// </summary>
    static bool NoTurnAdmitted(HostedApiException ex) =>
        ex.StatusCode == 410 && ex.Code is "expired" or "quote_expired" || ex.StatusCode == 402;

    string Withdraw(HostedChatMetadata hosted, string code, Action? persist)
    {
        string? text = null;
        // Closes the turn with a zero charge and the given code, removes its user message, and
        // returns that message's first text block.
        Update(persist, () => { text = Session.Messages.FirstOrDefault(m => m.Id == hosted.UserMessageId)?.Blocks.FirstOrDefault(b => b.Kind == "text")?.Text; hosted.Terminal = true; hosted.LastChargeCredits = 0; hosted.LastError = code; Session.Messages.RemoveAll(m => m.Id == hosted.UserMessageId); });
        return text!;
    }

    /// <summary>
    /// Null when the field is missing, is not a JSON value, or cannot be read as a long.
    /// </summary>
    static long? ReadInt64(JsonNode? data, string name) => (data?[name] as JsonValue)?.TryGetValue<long>(out var value) == true ? value : null;

    /// <summary>
    /// For example, 100 held and 30 charged reports 70 returned; there is no text when the hold is
    /// unknown or not above the charge.
    /// </summary>
    static string Returned(long? held, long charge) => held is long h && h > charge
        ? $" {HostedApiErrors.Credits(h - charge)} held credits returned."
        : "";

    public static string QuoteStatus(HostedQuote quote)
    {
        // Picks one of three forms: bounds only when there is no estimate; first-step figures when
        // the range or limit is missing; otherwise the likely range with the reason for the hold's
        // size.
        var estimate = quote.Estimate;
        if (estimate == null)
            return $"Quoted up to {quote.CallBound} credits this call. Cap {quote.Cap}. Unused credits return at settlement.";
        if (estimate.LikelyLowCredits is not long low || estimate.LikelyHighCredits is not long high || estimate.HoldLimitedBy is not { } limit)
            return $"Quoted. First step up to {quote.CallBound} credits, typically about {estimate.TypicalCallCredits}. " +
                   $"Cap {quote.Cap}, with {estimate.ReportReserveCredits} kept back so the turn can report if it stops early. Unused credits return at settlement.";
        var cap = HostedApiErrors.Credits(quote.Cap);
        var range = HostedEstimate.Range(low, high);
        var why = limit switch
        {
            "balance" => estimate.AvailableCredits is long available && available > quote.Cap
                ? $"Holding {cap} of your {HostedApiErrors.Credits(available)} credits, so {HostedApiErrors.Credits(available - quote.Cap)} stay free for other jobs; it may stop early."
                : $"Holding {cap}, your whole available balance; it may stop early. Other hosted jobs need more credits until it finishes.",
            "policy" => $"Up to {cap} held, the most Dalrenor holds without asking; it may stop early. Unused credits return when it finishes.",
            _ => $"Up to {cap} held while it works; unused credits return when it finishes.",
        };
        return $"Estimated {range} credits. {why}";
    }

    public static void RequireEstimatedHolds(HostedAgentCatalog catalog)
    {
        // A null catalog or billing policy also fails, since only an explicit true passes.
        if (catalog?.BillingPolicy?.EstimatedHolds != true)
            throw new HostedApiException(HostedApiErrors.Describe(code: "hold_unsupported"), code: "hold_unsupported");
    }

    static string TerminalStatus(string status, HostedChatMetadata hosted)
    {
        // A charge above zero gives the amount plus any returned credits, zero gives "No credits
        // charged", and null says the charge is pending.
        var charge = hosted.LastChargeCredits is long n
            ? n > 0 ? $" Final charge {n} credits.{Returned(hosted.HoldCredits, n)}" : " No credits charged."
            : " Final charge is pending.";
        // The service lost the reply before anything was charged.
        if (hosted.LastError == "worker_lost" && hosted.LastChargeCredits == 0)
            return "The service restarted before this reply finished. No credits charged. You can retry; only the new reply will be charged."
                + Returned(hosted.HoldCredits, 0);
        if (hosted.UsageUnknown) charge += " Final usage is still reconciling.";
        // After the lost-worker case, a recovery error wins over every other message; an early
        // stop on success comes next, then any error other than a user cancel, then the plain
        // ending.
        if (!string.IsNullOrEmpty(hosted.RecoveryError)) return $"{hosted.RecoveryError}{charge}";
        // This note is added only on the error line.
        var report = hosted.ReportMessageId == null ? "" : " Dalrenor's report of the verified steps is above.";
        if (status == "succeeded" && !string.IsNullOrEmpty(hosted.StopReason))
        {
            return $"Stopped early: {HostedApiErrors.Describe(code: hosted.StopReason)} The model's report is above; tool results are the record.{charge}";
        }
        if (!string.IsNullOrWhiteSpace(hosted.LastError) && hosted.LastError != "user_cancel") return $"{HostedApiErrors.Describe(code: hosted.LastError)}{report}{charge}";
        // For example, succeeded with 30 charged from a 100 hold and no error gives "Turn settled.
        // Final charge 30 credits." followed by the note for 70 returned.
        return (status is "canceled" or "cancelled" ? "Cancelled. Credits already used can still be charged." : "Turn settled.") + charge;
    }

    /// <summary>
    /// Messages with any origin, such as Dalrenor's own reports, never count as pending user text.
    /// </summary>
    internal static bool IsPendingUserText(AgentMessage m) => m is { Role: AgentMessageRole.user, Origin: null } && m.Blocks.Exists(b => b.Kind == "text" && !string.IsNullOrWhiteSpace(b.Text));
}
