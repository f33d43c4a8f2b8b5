/*
 * Keeps the local record of one hosted chat turn in Session.Hosted and drives it from creation to
 * a terminal state. Sending builds a new turn record with a fresh idempotency key, records its
 * origin on this PC before anything is visible, stores the record through Update with the persist
 * callback, and then recovers the turn. StreamUntilTerminalAsync applies service events in
 * sequence order and pauses for tool requests, which HandleToolRequestAsync runs at most once
 * each. RunAsync lets one operation run at a time and publishes a linked cancellation source that
 * CancelAsync trips before it waits its turn and cancels on the service. Session.SyncRoot guards
 * the shared state.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Account;

namespace Dalrenor.Core.Agent;

public sealed partial class HostedAgentConversation
{
    /// <summary>
    /// Used when the profile gives no output limit, and also as the ceiling on any limit the
    /// profile does give.
    /// </summary>
    public const int DefaultMaxOutputTokens = 4096;
    /// <summary>
    /// A spending cap of zero is accepted by every send path; NewTurn stores it as no cap (null) in
    /// the metadata but keeps the zero in the submission.
    /// </summary>
    public const long AutomaticHold = 0;
    /// <summary>
    /// Carried by the exception from NotStartedHere so callers can tell this refusal apart from
    /// other service errors.
    /// </summary>
    public const string NotStartedHereCode = "pending_turn_not_started_here";

    /// <summary>
    /// One slot: RunAsync only tries to take it without waiting, while CancelAsync waits for it so
    /// that the service cancel runs only after the interrupted operation has stopped.
    /// </summary>
    readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// The linked source of the operation that currently holds _lifecycle; it is set and cleared
    /// only under Session.SyncRoot, so CancelAsync never signals a source that has already been
    /// released.
    /// </summary>
    CancellationTokenSource? _active;
    /// <summary>
    /// Counts CancelAsync calls still in progress; while it is above zero, RunAsync refuses to
    /// start a new operation.
    /// </summary>
    int _cancelPending;
    string? _forgotten;
    /// <summary>
    /// Filled by Withdraw with a copy of the removed message's images, or set to null when it had
    /// none.
    /// </summary>
    List<AgentImageAttachment>? _withdrawnImages;

    public HostedAgentConversation(ChatSession? session = null)
    {
        // Hosted is created when missing, so the members below can rely on Session.Hosted being
        // non-null.
        Session = session ?? new ChatSession();
        Session.Hosted ??= new HostedChatMetadata();
    }

    public ChatSession Session { get; }

    public bool HasPendingTurn
    {
        get
        {
            lock (Session.SyncRoot)
            {
                var h = Session.Hosted;
                // A null Terminal counts as not terminal. Any one of a submission, a quote id or a
                // turn id is enough to make the turn pending.
                return h is { Terminal: not true } && (h.Submission is not null || h.QuoteId is not null || h.TurnId is not null);
            }
        }
    }

    public bool PendingTurnStartedHere
    {
        get
        {
            string? key, account, turnId;
            HostedQuoteRequest? sent;
            lock (Session.SyncRoot)
            {
                // HasPendingTurn takes the same lock again; Monitor allows re-entry on the same
                // thread.
                if (!HasPendingTurn)
                {
                    return false;
                }
                key = Session.Hosted!.IdempotencyKey;
                account = Session.Hosted.AccountId;
                turnId = Session.Hosted.TurnId;
                sent = Session.Hosted.Submission;
            }
            // The comparison runs outside the lock on a snapshot. It is true only when the record
            // HostedTurnOrigins holds for this key agrees with the account, the digest of the
            // submission and the turn id.
            return HostedTurnOrigins.Matches(key, account, HostedTurnOrigins.Digest(sent), turnId);
        }
    }

    static HostedApiException NotStartedHere() => new(
        "This chat holds a hosted turn that was not sent from this PC. Choose Run to send it or Discard to drop it.",
        code: NotStartedHereCode);

    /// <summary>
    /// The overload without images forwards null, which the main overload treats the same as an
    /// empty list.
    /// </summary>
    public Task SendUserAsync(string text, HostedAgentClient client, HostedAgentProfile profile,
        IReadOnlyList<string> toolNames, IToolRunner? toolRunner, long spendingCapCredits,
        IProgress<HostedTurnProgress>? progress, Action? persist = null,
        CancellationToken cancellationToken = default, AgentToolGate? gate = null)
        => SendUserAsync(text, null, client, profile, toolNames, toolRunner, spendingCapCredits, progress,
            persist, cancellationToken, gate);

    /// <summary>
    /// rejectBusy is true, so a send made while another operation holds the slot throws instead of
    /// being dropped silently.
    /// </summary>
    public Task SendUserAsync(string text, IReadOnlyList<AgentImageAttachment>? images,
        HostedAgentClient client, HostedAgentProfile profile,
        IReadOnlyList<string> toolNames, IToolRunner? toolRunner, long spendingCapCredits,
        IProgress<HostedTurnProgress>? progress, Action? persist = null,
        CancellationToken cancellationToken = default, AgentToolGate? gate = null)
        => RunAsync(async ct =>
        {
            // The checks run inside RunAsync, so their exceptions surface through the returned
            // task after the slot is taken, and the finally block releases it.
            ArgumentNullException.ThrowIfNull(profile);
            if (HasPendingTurn)
            {
                // Never create a second hosted turn behind a running one. A pending
                // turn this PC did not send is refused outright.
                if (!PendingTurnStartedHere)
                {
                    throw NotStartedHere();
                }
                // When a turn of this PC is already pending, the new text is not sent at all; only
                // the existing turn is recovered.
                await RecoverAsync(client, toolRunner, progress, persist, ct, gate).ConfigureAwait(false);
                return;
            }
            var trimmed = text.Trim();
            var attached = images is { Count: > 0 } ? images : null;
            // Whitespace-only text with no images returns without touching the session; for
            // example, "   " with an empty list changes nothing.
            if (trimmed.Length == 0 && attached is null)
            {
                return;
            }
            // Images are checked against the profile before any state exists, so a refusal leaves
            // no message or turn behind.
            if (attached is not null) RequireImageInput(profile, attached);
            var maxTokens = MaxTokensFor(profile);
            // Zero means no cap; any other value below 5 is refused, negatives included. For
            // example, -1 and 4 throw, while 0 and 5 pass.
            if (spendingCapCredits is not 0 and < 5)
            {
                throw new ArgumentOutOfRangeException(nameof(spendingCapCredits));
            }
            RequireAccount(client);
            var user = AgentMessage.User(trimmed, attached);
            HostedChatMetadata next;
            lock (Session.SyncRoot)
            {
                var h = Session.Hosted!;
                // The turn is built from the history with the new message appended but not yet
                // stored. Effort falls back to the profile's starting effort and reasoning falls
                // back to on.
                next = NewTurn(h, profile, client.AccountId, Guid.NewGuid().ToString("D"), user.Id,
                    h.Effort ?? HostedModelNames.StartingEffort(profile),
                    h.ReasoningEnabled ?? true, maxTokens, spendingCapCredits, toolNames,
                    Session.Messages.Append(user));
            }
            // Before the message or the turn become visible at all: a refusal here has
            // to strand nothing.
            RecordOrigin(client, next);
            // One update adds the message, sets the title and replaces Hosted, so the transcript
            // and the pending turn appear together.
            Update(persist, () =>
            {
                Session.Messages.Add(user);
                if (Session.Messages.Count == 1)
                {
                    // For a first message, text of 48 characters or fewer becomes the whole title.
                    // A 60-character text becomes its first 45 characters plus "…". An image-only
                    // message gets "Image" or, for three, "3 images".
                    Session.Title = trimmed.Length == 0 ? AttachmentTitle(attached!.Count)
                        : trimmed.Length <= 48 ? trimmed : trimmed[..45] + "…";
                }
                Session.Hosted = next;
            });
            await RecoverAsync(client, toolRunner, progress, persist, ct, gate).ConfigureAwait(false);
        }, cancellationToken, rejectBusy: true);

    /// <summary>
    /// A count of 1 gives "Image"; any other count, zero included, gives the number followed by
    /// "images".
    /// </summary>
    public static string AttachmentTitle(int count)
        => count == 1 ? "Image" : $"{count} images";

    /// Proves an image message may leave this machine before it does.
    public static void RequireImageInput(HostedAgentProfile profile,
        IReadOnlyList<AgentImageAttachment> images)
    {
        // A profile without a user image policy refuses every image. The message depends on
        // whether the profile claims image input at all.
        var limit = profile.UserImagePolicy;
        if (limit is null)
        {
            throw new HostedApiException(
                profile.ImageInput
                    ? "Hosted chat cannot take images until the service update finishes. Remove the images or try again later."
                    : HostedModelNames.Label(profile) + " does not take images. Choose a model that does, or remove the images.",
                400, "model_no_image_input");
        }
        // A MaxPerMessage of zero or less falls back to 4, and larger values are clamped to 4. So
        // 2 allows two images, while 0 and 10 both allow four.
        var most = Math.Min(limit.MaxPerMessage > 0 ? limit.MaxPerMessage : 4, 4);
        if (images.Count > most)
        {
            throw new HostedApiException($"A message can carry up to {most} images.",
                400, "invalid_user_images");
        }
        // Every image must pass ChatImageLimits.IsValid and must also be accepted by the policy
        // for its media type and data; one failure refuses the whole message.
        if (images.Any(i => !ChatImageLimits.IsValid(i)
            || HostedImages.Accepted(limit, i.MediaType, i.Base64) is null))
        {
            throw new HostedApiException(
                "An attached image could not be read as a PNG or JPEG. Remove it and attach it again.",
                400, "invalid_user_images");
        }
    }

    /// <summary>
    /// rejectBusy is false: when another operation holds the slot, the resume returns quietly, and
    /// with no pending turn it does nothing.
    /// </summary>
    public Task ResumeAsync(HostedAgentClient client, IToolRunner? toolRunner,
        IProgress<HostedTurnProgress>? progress, Action? persist = null,
        CancellationToken cancellationToken = default, AgentToolGate? gate = null)
        => RunAsync(ct =>
        {
            if (!HasPendingTurn)
            {
                return Task.CompletedTask;
            }
            if (!PendingTurnStartedHere)
            {
                // A saved credential on this machine says nothing about a turn some
                // other machine may be running under the same account. Refuse before
                // recovery.
                throw NotStartedHere();
            }
            return RecoverAsync(client, toolRunner, progress, persist, ct, gate);
        }, cancellationToken, rejectBusy: false);

    /// <summary>
    /// Handles any pending turn: one sent from this PC is resumed, one that may already be admitted
    /// is adopted and recovered, and one never admitted is sent again under a new key.
    /// </summary>
    public Task RunPendingAsync(HostedAgentClient client, HostedAgentProfile profile,
        IReadOnlyList<string> toolNames, IToolRunner? toolRunner, long spendingCapCredits,
        IProgress<HostedTurnProgress>? progress, Action? persist = null,
        CancellationToken cancellationToken = default, AgentToolGate? gate = null)
        => RunAsync(async ct =>
        {
            ArgumentNullException.ThrowIfNull(client);
            ArgumentNullException.ThrowIfNull(profile);
            if (!HasPendingTurn)
            {
                return;
            }
            if (PendingTurnStartedHere)
            {
                // Sent from this PC and interrupted: resume exactly.
                await RecoverAsync(client, toolRunner, progress, persist, ct, gate)
                    .ConfigureAwait(false);
                return;
            }
            // The cap is checked only on the adopt and resend paths, after this PC's own turns
            // have been handed to recovery.
            if (spendingCapCredits is not 0 and < 5)
            {
                throw new ArgumentOutOfRangeException(nameof(spendingCapCredits));
            }
            var pending = Session.Hosted!;
            // Adoption goes through ValidateAccount, which throws when the stored account is
            // missing or belongs to another sign-in, so no other account's turn is recovered with
            // this credential.
            if (MayBeAdmitted(pending))
            {
                // A turn that may already be running is adopted by this PC and
                // recovered, never sent a second time.
                ValidateAccount(client, pending);
                // The origin is recorded only for a key that parses as a GUID. The turn-id link is
                // recorded on a best-effort basis.
                if (Guid.TryParse(pending.IdempotencyKey, out _))
                {
                    RecordOrigin(client, pending);
                    if (Guid.TryParse(pending.TurnId, out var turnId))
                    {
                        TryRecordTurn(pending.IdempotencyKey!, turnId);
                    }
                }
                await RecoverAsync(client, toolRunner, progress, persist, ct, gate).ConfigureAwait(false);
                return;
            }
            // Nothing was admitted: the user message is sent again under a fresh key.
            AgentMessage? tail;
            lock (Session.SyncRoot)
            {
                // Finds the user message anchored to the turn, or failing that the last human text
                // message.
                tail = PendingUserMessage();
            }
            if (tail is null)
            {
                throw new HostedApiException(
                    "This pending turn has no message to send. Discard it to continue.");
            }
            // Image-bearing pending turns re-submit exactly like the original send.
            var pendingImages = tail.Images;
            if (pendingImages is { Count: > 0 })
            {
                RequireImageInput(profile, pendingImages);
            }
            var pendingMax = MaxTokensFor(profile);
            RequireAccount(client);
            // The stored effort is kept only if the profile still offers it, compared without
            // case; otherwise the profile's starting effort is used.
            var id = pending.Effort is { Length: > 0 } chosen
                && profile.Efforts.Contains(chosen, StringComparer.OrdinalIgnoreCase)
                ? chosen : HostedModelNames.StartingEffort(profile);
            // Reasoning is forced on when the profile has no off efforts, whatever the stored
            // choice.
            var reasoning = profile.OffEfforts.Length == 0 || (pending.ReasoningEnabled ?? true);
            HostedChatMetadata next;
            lock (Session.SyncRoot)
            {
                // The resent history ends at the pending user message, so messages after it are
                // not part of the new submission.
                var anchor = Session.Messages.IndexOf(tail);
                // The new turn gets a fresh key; only Extra carries over from the stored turn, and
                // UserMessageId points at the existing message.
                next = NewTurn(Session.Hosted!, profile, client.AccountId, Guid.NewGuid().ToString("D"), tail.Id,
                    id, reasoning, pendingMax, spendingCapCredits, toolNames,
                    Session.Messages.Take(anchor + 1));
            }
            RecordOrigin(client, next);
            // Only Hosted is replaced, because the user message is already in the transcript.
            Update(persist, () => Session.Hosted = next);
            await RecoverAsync(client, toolRunner, progress, persist, ct, gate).ConfigureAwait(false);
        }, cancellationToken, rejectBusy: true);

    /// <summary>
    /// Nothing: no pending turn. Withdrawn: the turn never reached the service and its message is
    /// removed. Cancelled: a service cancel settled it. Forgotten: marked terminal locally with an
    /// unknown charge.
    /// </summary>
    public enum DiscardOutcome { Nothing, Withdrawn, Cancelled, Forgotten }

    /// <summary>
    /// The outcome is set inside the closure, because RunAsync returns a plain Task.
    /// </summary>
    public async Task<DiscardOutcome> DiscardPendingAsync(HostedAgentClient? client,
        Action? persist = null, CancellationToken cancellationToken = default)
    {
        var result = DiscardOutcome.Nothing;
        await RunAsync(async ct =>
        {
            if (!HasPendingTurn)
            {
                return;
            }
            var hosted = Session.Hosted!;
            // Only a non-empty GUID counts as a turn id the service knows.
            var known = Guid.TryParse(hosted.TurnId, out var id) && id != Guid.Empty;
            if (!known && !hosted.SubmissionAttempted)
            {
                // Nothing at all can have reached the service, so nothing was reserved
                // and nothing can be charged.
                Update(persist, () =>
                {
                    // The pending message is taken out of the transcript and the charge is set to
                    // zero, because no request was ever attempted.
                    var pendingUser = PendingUserMessage();
                    if (pendingUser is not null)
                    {
                        Session.Messages.Remove(pendingUser);
                    }
                    hosted.Terminal = true;
                    hosted.LastChargeCredits = 0;
                    hosted.LastError = "discarded";
                });
                result = DiscardOutcome.Withdrawn;
                return;
            }
            // A known turn of this account is cancelled on the service before it is
            // forgotten. Turns belonging to another account are never asked with this
            // credential and are only forgotten locally.
            if (known && client is not null
                && hosted.AccountId is { Length: > 0 }
                && string.Equals(hosted.AccountId, client.AccountId, StringComparison.Ordinal))
            {
                try
                {
                    // The service has no forget: the only way to withdraw what this
                    // chat sent is to cancel it. Record first, so a connection failure
                    // still leaves the durable request for recovery.
                    Update(persist, () => hosted.CancelRequested = true);
                    await CancelKnownTurnAsync(client, id, persist, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (
                    ex is HostedApiException or HttpRequestException
                    || (ex is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    // Could not confirm it was settled: fall through to a local forget
                    // so the user is not stuck with an unresolvable pending turn.
                }
                // Terminal is true only when CancelKnownTurnAsync saw a settled status. After a
                // caught failure, or any other status, the code falls through to a local forget.
                if (hosted.Terminal == true)
                {
                    // Cancel settled it, and credits may already be charged: the
                    // settled terminal stands as the record instead of a forget.
                    result = DiscardOutcome.Cancelled;
                    return;
                }
            }
            // If the caller cancelled, the method stops here, and the turn stays pending with
            // CancelRequested set.
            ct.ThrowIfCancellationRequested();
            Update(persist, () =>
            {
                hosted.Terminal = true;
                // A null charge marks the cost as unknown, unlike the zero written when nothing
                // was sent.
                hosted.LastChargeCredits = null;
                hosted.LastError = "discarded_elsewhere";
            });
            result = DiscardOutcome.Forgotten;
        }, cancellationToken, rejectBusy: true).ConfigureAwait(false);
        return result;
    }

    // Whether a turn may already be running under this chat. Only a stored turn id or
    // a submission confirmed to have been attempted can have admitted.
    public static bool MayBeAdmitted(HostedChatMetadata hosted)
    {
        // For example, a stored turn id gives true. A submission that was attempted with both a
        // quote id and a key gives true. An attempted submission without a quote id gives false.
        ArgumentNullException.ThrowIfNull(hosted);
        return (Guid.TryParse(hosted.TurnId, out var submitted) && submitted != Guid.Empty)
            || (hosted.SubmissionAttempted && Guid.TryParse(hosted.QuoteId, out var quote)
                && quote != Guid.Empty && Guid.TryParse(hosted.IdempotencyKey, out var key)
                && key != Guid.Empty);
    }

    AgentMessage? PendingUserMessage()
    {
        // Prefers the message named by UserMessageId, but only if it still counts as human text;
        // otherwise it takes the last human text message. It returns null when there is none.
        var anchor = Session.Hosted!.UserMessageId is { } id
            ? Session.Messages.FirstOrDefault(m => m.Id == id && IsHumanText(m)) : null;
        return anchor ?? Session.Messages.LastOrDefault(IsHumanText);
    }

    static int MaxTokensFor(HostedAgentProfile profile)
    {
        // A non-empty Completion gives 0. A limit of 0 gives 4096, a limit of 8000 gives 4096 and
        // a limit of 2000 stays 2000.
        var max = profile.Completion is { Count: > 0 } ? 0
            : profile.MaxOutputTokens == 0 ? DefaultMaxOutputTokens
            : Math.Min(profile.MaxOutputTokens, DefaultMaxOutputTokens);
        // Zero passes this check; a positive limit such as 100 throws.
        if (max is > 0 and < 128)
        {
            throw new ArgumentOutOfRangeException(nameof(profile), "The hosted output limit must be at least 128 tokens.");
        }
        return max;
    }

    static void RequireAccount(HostedAgentClient client)
    {
        // A whitespace-only account id is refused the same way as an empty one.
        if (string.IsNullOrWhiteSpace(client.AccountId))
        {
            throw new HostedApiException(
                "Sign in again before sending: this sign-in has no account id.",
                code: "account_required");
        }
    }

    // Recorded before the turn can be sent, so this PC can later tell the turns it
    // started from those it did not.
    static void RecordOrigin(HostedAgentClient client, HostedChatMetadata turn)
    {
        // The account is checked again here, so an origin is never recorded without an account id.
        RequireAccount(client);
        try
        {
            // A storage failure becomes a HostedApiException coded origin_unrecorded. The callers
            // run this before Update, so the failed send leaves nothing visible.
            HostedTurnOrigins.Record(turn.IdempotencyKey!, client.AccountId,
                HostedTurnOrigins.Digest(turn.Submission));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Recording is required, but the reason is not a sign-in problem.
            throw new HostedApiException(
                "Dalrenor could not record this message on this PC, so it was not sent. "
                + ex.Message, code: "origin_unrecorded");
        }
    }

    // Supplementary only: a lost note loses the link, not the turn, so it must never
    // be what fails a send the service already admitted.
    static void TryRecordTurn(string key, Guid turnId)
    {
        // Storage failures are swallowed here; any other exception still propagates.
        try
        {
            HostedTurnOrigins.RecordTurn(key, turnId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Builds a fresh turn record in which only Extra is carried over from the previous one. The
    /// tool list is copied, and both the metadata and the quote messages use image policies only
    /// when the profile takes image input.
    /// </summary>
    static HostedChatMetadata NewTurn(
        HostedChatMetadata previous, HostedAgentProfile profile, string account,
        string key, Guid userMessageId, string effort, bool reasoning,
        int maxTokens, long spendingCapCredits, IEnumerable<string> toolNames,
        IEnumerable<AgentMessage> history) => new()
        {
            Model = profile.Id,
            ToolImages = ImagesFor(profile),
            ToolGroups = GroupsFor(profile, toolNames),
            AccountId = account,
            Effort = effort,
            ReasoningEnabled = reasoning,
            SpendingCapCredits = spendingCapCredits == 0 ? null : spendingCapCredits,
            IdempotencyKey = key,
            UserMessageId = userMessageId,
            Terminal = false,
            Extra = previous.Extra,
            Submission = new HostedQuoteRequest
            {
                Model = profile.Id,
                Effort = effort,
                ReasoningEnabled = reasoning,
                MaxOutputTokens = maxTokens,
                SpendingCapCredits = spendingCapCredits,
                Messages = HostedHistory.ToQuoteMessages(history, ImagesFor(profile),
                    UserImagesFor(profile)),
                Tools = [.. toolNames]
            }
        };

    /// <summary>
    /// Returns the tool image policy, or null when the profile takes no image input.
    /// </summary>
    static HostedImagePolicy? ImagesFor(HostedAgentProfile profile)
        => profile.ImageInput ? profile.ImagePolicy : null;

    /// <summary>
    /// Returns the user image policy, or null when the profile takes no image input.
    /// </summary>
    static HostedImagePolicy? UserImagesFor(HostedAgentProfile profile)
        => profile.ImageInput ? profile.UserImagePolicy : null;

    // A loader that is not in this turn's tool list gets nothing.
    static HostedToolGroupSet? GroupsFor(HostedAgentProfile profile, IEnumerable<string> toolNames)
    {
        // The names are materialized once, so a lazy sequence is not enumerated again by Contains
        // and For.
        var names = toolNames as IReadOnlyCollection<string> ?? toolNames.ToArray();
        var groups = profile.ToolGroups;
        // Groups apply only when the profile names a non-empty loader and that loader is in this
        // turn's tool list.
        return groups is not null && groups.Loader is { Length: > 0 } loader && names.Contains(loader)
            ? groups.For(names) : null;
    }

    async Task RunAsync(Func<CancellationToken, Task> action, CancellationToken ct,
        bool rejectBusy = false)
    {
        // A zero timeout never waits: when another operation holds the slot, this call either
        // throws or returns, depending on rejectBusy. A caller token that is already cancelled
        // makes WaitAsync throw.
        if (!await _lifecycle.WaitAsync(0, ct).ConfigureAwait(false))
        {
            if (rejectBusy)
            {
                throw new HostedApiException("The hosted turn is already running. Wait or cancel it.");
            }
            return;
        }
        // The linked source lets CancelAsync stop the operation without owning the caller's token.
        // It is disposed only after the finally block has cleared _active.
        using var active = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Publication must be atomic with starting the op, or a cancel that lands
            // between would signal nothing while the op proceeds.
            lock (Session.SyncRoot)
            {
                // A cancel already in flight blocks a new operation, so that an operation cannot
                // take the slot between CancelAsync's request and its own wait and then run
                // uncancelled.
                if (_cancelPending > 0)
                {
                    throw new HostedApiException("Cancellation is still pending.");
                }
                _active = active;
            }
            await action(active.Token).ConfigureAwait(false);
        }
        finally
        {
            // _active is cleared before the slot is released, so the next operation publishes its
            // own source.
            lock (Session.SyncRoot) _active = null;
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Does nothing when no turn is pending. Otherwise it records and saves the request, interrupts
    /// the running operation, waits for the slot and then settles the turn as far as it can.
    /// </summary>
    public async Task CancelAsync(HostedAgentClient client, CancellationToken cancellationToken = default,
        Action? persist = null)
    {
        lock (Session.SyncRoot)
        {
            if (!HasPendingTurn)
            {
                return;
            }
            Session.Hosted!.CancelRequested = true;
            Session.UpdatedAt = DateTimeOffset.UtcNow;
            // The cancel request is saved while the lock is still held, before the running
            // operation is signalled.
            persist?.Invoke();
            _cancelPending++;
            _active?.Cancel();
        }
        // Wait for the interrupted operation to stop before the turn is cancelled on
        // the service.
        var acquired = false;
        try
        {
            // Unlike RunAsync, this waits for the slot, so the service cancel never overlaps a
            // stream or a tool run.
            await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
            acquired = true;
            var hosted = Session.Hosted!;
            if (hosted.Terminal == true)
            {
                return;
            }
            // Only a non-empty turn id can be cancelled on the service.
            if (Guid.TryParse(hosted.TurnId, out var id) && id != Guid.Empty)
            {
                await CancelKnownTurnAsync(client, id, persist, cancellationToken).ConfigureAwait(false);
            }
            else if (!hosted.SubmissionAttempted && hosted.TurnId is null && hosted.Submission is not null)
            {
                // The send was prepared but the service was never reached, so there is
                // no reservation anywhere.
                if (hosted.UserMessageId is not null)
                {
                    // The turn is settled here with a zero charge only when it is anchored to a
                    // user message; otherwise only CancelRequested remains set.
                    Update(persist, () =>
                    {
                        hosted.Terminal = true;
                        hosted.LastChargeCredits = 0;
                    });
                }
            }
        }
        finally
        {
            // The counter drops even when the wait or the cancel fails, so later operations are
            // not refused forever; the slot is released only if it was taken.
            lock (Session.SyncRoot) _cancelPending--;
            if (acquired) _lifecycle.Release();
        }
    }

    async Task CancelKnownTurnAsync(HostedAgentClient client, Guid id, Action? persist, CancellationToken ct)
    {
        // Throws before any request when the stored account is missing or differs from this
        // sign-in.
        ValidateAccount(client, Session.Hosted!);
        var turn = await client.CancelTurnAsync(id, ct).ConfigureAwait(false);
        Update(persist, () =>
        {
            // Only these statuses settle the turn, with both spellings of cancelled accepted. Any
            // other status leaves it pending with CancelRequested set.
            if (turn.Status is "succeeded" or "failed" or "canceled" or "cancelled" or "expired")
            {
                var hosted = Session.Hosted!;
                hosted.Terminal = true;
                hosted.LastChargeCredits = turn.Charge;
                hosted.UsageUnknown = turn.UsageUnknown;
                hosted.LastError = turn.Error;
                // A stop reason recorded earlier is kept over the one in the cancel reply.
                hosted.StopReason ??= turn.StopReason;
                AppendReport(turn.Status);
            }
        });
    }

    async Task<bool> StreamUntilTerminalAsync(HostedAgentClient client, Guid turnId, IToolRunner? runner,
        AgentToolGate? gate, IProgress<HostedTurnProgress>? progress, Action? persist, CancellationToken ct)
    {
        var hosted = Session.Hosted!;
        // The scope ties the stored reader to the account, the client session and the turn. A
        // reader that is invalid or from another scope is replaced and saved before streaming
        // starts.
        var scope = HostedAgentClient.StreamReaderScope(client.AccountId, client.SessionId(), turnId);
        if (!HostedAgentClient.ValidStreamReader(hosted.StreamReader) || hosted.StreamReaderScope != scope)
        {
            Update(persist, () =>
            {
                hosted.StreamReader = HostedAgentClient.NewStreamReader();
                hosted.StreamReaderScope = scope;
            });
        }
        // The stream resumes after the last applied event id.
        await foreach (var evt in client.StreamEventsAsync(turnId, hosted.LastEventId, hosted.StreamReader, ct)
            .ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            // Events at or below the last applied id are skipped, so a replay after reconnecting
            // does not append the same delta twice.
            if (evt.Sequence <= hosted.LastEventId)
            {
                continue;
            }
            // After a cancel request, tool requests are not run, but the event still advances
            // LastEventId.
            var stopForTools = evt.Kind == "tool_request" && !hosted.CancelRequested;
            if (stopForTools)
            {
                // Tools run before this event's id is saved. If the process stops in between, the
                // request is replayed, and ToolResults and StartedToolIds keep each tool from
                // running again.
                stopForTools = await HandleToolRequestAsync(evt.Data, client, turnId, runner, gate, persist, ct)
                    .ConfigureAwait(false);
            }
            string? visible = null;
            string? stage = null;
            Update(persist, () =>
            {
                // A report stage clears AssistantMessageId, so the report text opens a new
                // assistant message instead of extending the previous one.
                if (evt.Kind == "report_started")
                {
                    hosted.ReportStarted = true;
                    hosted.StopReason = evt.Data?["reason"]?.GetValue<string>() ?? hosted.StopReason;
                    hosted.AssistantMessageId = null;
                    var reportEffort = evt.Data?["effort"]?.GetValue<string>();
                    stage = "Stopping early: " + HostedApiErrors.Describe(null, hosted.StopReason, null) + " Writing a short report with tools off"
                        + (reportEffort is { Length: > 0 } ? " (" + reportEffort + " effort)." : ".");
                }
                if (evt.Kind == "delta")
                {
                    var delta = evt.Data?["text"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(delta))
                    {
                        // Deltas are appended to the current assistant message. A new one is
                        // created when there is no id or the id no longer matches a message.
                        var message = Session.Messages.FirstOrDefault(m => m.Id == hosted.AssistantMessageId);
                        if (message is null)
                        {
                            message = AgentMessage.Assistant(AgentContentBlock.FromText(""));
                            Session.Messages.Add(message);
                            hosted.AssistantMessageId = message.Id;
                        }
                        message.Blocks[0].Text += delta;
                        visible = message.Blocks[0].Text;
                    }
                }
                if (evt.Kind == "tool_request")
                {
                    // A tool request closes the current assistant message, so text after the tools
                    // starts a new one.
                    hosted.AssistantMessageId = null;
                }
                if (evt.Kind == "terminal")
                {
                    hosted.Terminal = true;
                    // The charge is read as a long and stays null when it is missing or not
                    // numeric; a missing status is treated as succeeded.
                    hosted.LastChargeCredits = ReadInt64(evt.Data, "charge");
                    hosted.LastError = evt.Data?["error"]?.GetValue<string>();
                    hosted.UsageUnknown = evt.Data?["usageUnknown"]?.GetValue<bool>() ?? false;
                    hosted.StopReason = evt.Data?["stopReason"]?.GetValue<string>() ?? hosted.StopReason;
                    AppendReport(evt.Data?["status"]?.GetValue<string>() ?? "succeeded");
                }
                // The event id is saved in the same update as the event's effects, so both are
                // applied together or not at all.
                hosted.LastEventId = evt.Sequence;
            });
            // VisibleText carries the whole accumulated message, not just the delta. Status is set
            // only by terminal and report_started events.
            progress?.Report(new HostedTurnProgress
            {
                VisibleText = visible,
                Status = evt.Kind == "terminal"
                    ? TerminalStatus(evt.Data?["status"]?.GetValue<string>() ?? "succeeded", hosted)
                    : stage,
                Pending = hosted.Terminal != true,
                Charge = hosted.LastChargeCredits
            });
            if (hosted.Terminal == true)
            {
                return true;
            }
            // HandleToolRequestAsync returned true after submitting results, so this stream ends
            // with false and a terminal state is not yet known.
            if (stopForTools)
            {
                return false;
            }
        }
        if (hosted.Terminal == true)
        {
            return true;
        }
        // A stream that ends without a terminal event leaves the turn pending, and the exception
        // says it can be recovered.
        throw new HostedApiException("Connection ended. This turn is still pending; reconnect to recover it without another reservation.");
    }

    async Task<bool> HandleToolRequestAsync(JsonNode? data, HostedAgentClient client, Guid turnId, IToolRunner? runner,
        AgentToolGate? gate, Action? persist, CancellationToken ct)
    {
        var hosted = Session.Hosted!;
        // The calls may arrive as a bare array or under tool_calls or toolCalls; an empty list is
        // refused.
        var rawCalls = data as JsonArray ?? data?["tool_calls"] as JsonArray ?? data?["toolCalls"] as JsonArray;
        if (rawCalls is null || rawCalls.Count == 0)
        {
            throw new HostedApiException("The hosted tool request is invalid.");
        }
        var callList = rawCalls.Select(node =>
        {
            var id = node?["id"]?.GetValue<string>();
            // The name and arguments are read from a nested function object first, then from the
            // call itself.
            var name = node?["function"]?["name"]?.GetValue<string>() ?? node?["name"]?.GetValue<string>();
            var argumentsNode = node?["function"]?["arguments"] ?? node?["arguments"];
            // String arguments are used as they are, any other JSON is serialized, and missing
            // arguments become "{}".
            var arguments = argumentsNode is JsonValue v && v.TryGetValue<string>(out var s) ? s : argumentsNode?.ToJsonString() ?? "{}";
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
            {
                throw new HostedApiException("The hosted tool request is invalid.");
            }
            return (id, name, arguments);
        }).ToArray();
        // Duplicate ids are refused before any tool runs, because results are stored and matched
        // by id.
        if (callList.Select(c => c.id).Distinct(StringComparer.Ordinal).Count() != callList.Length)
        {
            throw new HostedApiException("The hosted tool request contains duplicate ids.");
        }
        var results = new List<HostedToolResult>();
        foreach (var call in callList)
        {
            ct.ThrowIfCancellationRequested();
            // A loader call is answered locally from the tool groups, without the gate or the
            // runner. A cached result takes precedence.
            if (!hosted.ToolResults.TryGetValue(call.id, out var cached) && hosted.ToolGroups is { } groups
                && groups.Loader is { Length: > 0 } loader && call.name == loader)
            {
                var answer = HostedToolGroups.Answer(groups, call.arguments);
                // Only the first content block's text is stored as the cached result.
                var loaded = answer.Content[0].Text ?? "";
                Update(persist, () =>
                {
                    Session.Messages.Add(AgentMessage.Assistant(AgentContentBlock.ToolUse(call.id, call.name, call.arguments)));
                    hosted.ExecutedToolIds.Add(call.id);
                    hosted.ToolResults[call.id] = loaded;
                    Session.Messages.Add(new AgentMessage { Role = AgentMessageRole.user, Blocks = [AgentContentBlock.ToolResult(call.id, answer.Content, answer.IsError)] });
                });
                results.Add(new HostedToolResult { Id = call.id, Content = loaded });
                continue;
            }
            // A call that already has a stored result, for example from a replayed request, sends
            // that text again without running anything.
            if (!hosted.ToolResults.TryGetValue(call.id, out cached))
            {
                AgentToolExecutionResult executed;
                // A tool that already started is never run twice: its outcome is
                // unknown.
                if (hosted.StartedToolIds.Contains(call.id)
                    || (hosted.UserMessageId is null
                        && Session.Messages.SelectMany(m => m.Blocks)
                            .Any(b => b.Kind == "toolUse" && b.Id == call.id)))
                {
                    RecordUncertainTool(call.id, persist);
                    throw new HostedApiException(hosted.RecoveryError!);
                }
                // The gate sees the call together with the tool list of the original submission.
                var admission = await gate!.AdmitAsync(call.name, call.arguments, hosted.Submission?.Tools ?? Array.Empty<string>(), ct).ConfigureAwait(false);
                if (!admission.Allowed)
                {
                    // A refusal is stored as an error result and sent back like any other result,
                    // so the call is treated as done.
                    var refusal = admission.Refusal;
                    Update(persist, () =>
                    {
                        Session.Messages.Add(AgentMessage.Assistant(AgentContentBlock.ToolUse(call.id, call.name, call.arguments)));
                        hosted.ExecutedToolIds.Add(call.id);
                        hosted.ToolResults[call.id] = refusal;
                        Session.Messages.Add(new AgentMessage
                        {
                            Role = AgentMessageRole.user, Blocks =
                            [AgentContentBlock.ToolResult(call.id, [AgentToolResultBlock.FromText(refusal)], true)]
                        });
                    });
                    results.Add(new HostedToolResult { Id = call.id, Content = refusal });
                    continue;
                }
                // The start record and the tool's visible record share one save.
                Update(persist, () =>
                {
                    // The started mark is saved before the runner is called. If the process stops
                    // during the run, a replay finds the mark and does not run the tool a second
                    // time.
                    hosted.StartedToolIds.Add(call.id);
                    Session.Messages.Add(AgentMessage.Assistant(AgentContentBlock.ToolUse(call.id, call.name, call.arguments)));
                });
                try
                {
                    // The runner receives the name and input the gate admitted, which may differ
                    // from what the service requested.
                    executed = await runner!.ExecuteAsync(admission.Name, admission.InputJson, ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A tool can mutate before failing, so its outcome is unknown.
                    RecordUncertainTool(call.id, persist);
                    throw new HostedApiException(hosted.RecoveryError!);
                }
                // The cached text joins the non-image blocks with newlines; images stay only in
                // the transcript's tool-result block, where Compose looks them up.
                cached = string.Join("\n", executed.Content.Where(block => block.Kind != "image").Select(block => block.Text ?? ""));
                var memory = cached;
                Update(persist, () =>
                {
                    hosted.ExecutedToolIds.Add(call.id);
                    hosted.ToolResults[call.id] = memory;
                    Session.Messages.Add(new AgentMessage { Role = AgentMessageRole.user, Blocks = [AgentContentBlock.ToolResult(call.id, executed.Content, executed.IsError)] });
                });
            }
            results.Add(new HostedToolResult { Id = call.id, Content = cached });
        }
        Update(persist, () => { });
        IReadOnlyList<HostedToolResult> submitted;
        lock (Session.SyncRoot)
        {
            // Compose combines the text results with the latest tool-result content for each id
            // from the transcript, under the turn's tool image policy.
            submitted = HostedImages.Compose(results, id => Session.Messages.SelectMany(m => m.Blocks)
                .LastOrDefault(b => b.Kind == "toolResult" && b.ToolUseId == id)?.Content,
                hosted.ToolImages);
        }
        // The returned flag decides whether StreamUntilTerminalAsync stops after this request.
        return await client.SubmitToolResultsWithRecoveryAsync(turnId, submitted, ct).ConfigureAwait(false);
    }

    void RecordUncertainTool(string id, Action? persist)
    {
        // Sets RecoveryError and CancelRequested, so later tool requests in the stream are ignored
        // and the terminal status leads with this message.
        Update(persist, () =>
        {
            var hosted = Session.Hosted!;
            hosted.RecoveryError = "A local tool may have changed the project, but its result could not be confirmed. It will not be repeated. Check the project before continuing; this hosted turn is being cancelled.";
            hosted.CancelRequested = true;
            // A call that already has a stored result keeps it; only a call without one gets the
            // error result.
            if (!hosted.ToolResults.ContainsKey(id))
            {
                hosted.ToolResults[id] = hosted.RecoveryError;
                Session.Messages.Add(new AgentMessage { Role = AgentMessageRole.user, Blocks = [AgentContentBlock.ToolResult(id, [AgentToolResultBlock.FromText(hosted.RecoveryError)], true)] });
            }
        });
    }

    void AppendReport(string status)
    {
        var hosted = Session.Hosted!;
        // A report is written at most once per turn.
        if (hosted.ReportMessageId is not null)
        {
            return;
        }
        // Clean completion writes no extra transcript; the mechanical account below
        // is for failure, cancel, or an unverified stop.
        if (status == "succeeded" && hosted.RecoveryError is null)
        {
            // A success without a recovery error needs no report, unless the turn stopped early
            // and the model never started its own report.
            if (hosted.StopReason is null || hosted.ReportStarted)
            {
                return;
            }
        }
        // A cancel with no recorded steps and no recovery error writes nothing.
        if (status is "canceled" or "cancelled" && hosted.RecoveryError is null && HostedTurnReport.Steps(Session).Count == 0)
        {
            return;
        }
        var message = AgentMessage.Assistant(AgentContentBlock.FromText(HostedTurnReport.Build(Session, status)));
        message.Origin = "dalrenor";
        Session.Messages.Add(message);
        hosted.ReportMessageId = message.Id;
        // Clearing the assistant id makes any later text start a new message after the report.
        hosted.AssistantMessageId = null;
    }

    static void ValidateAccount(HostedAgentClient client, HostedChatMetadata hosted)
    {
        var account = hosted.AccountId;
        // A turn with no stored account is refused, not matched against this sign-in.
        if (account is not { Length: > 0 })
        {
            throw new HostedApiException("This pending turn names no account, so Dalrenor will not recover it. Discard it to continue.");
        }
        // The accounts must match exactly, using an ordinal comparison.
        if (!string.Equals(account, client.AccountId, StringComparison.Ordinal))
        {
            throw new HostedApiException("This pending turn belongs to another account. Sign in to that account to recover or cancel it.");
        }
    }

    /// <summary>
    /// True for any 402, or for a 410 coded expired or quote_expired; a 410 with another code gives
    /// false.
    /// </summary>
    static bool NoTurnAdmitted(HostedApiException ex)
        => ex.StatusCode == 410 && ex.Code is "expired" or "quote_expired"
            || ex.StatusCode == 402;

    string? Withdraw(HostedChatMetadata hosted, string code, Action? persist)
    {
        string? text = null;
        // The user's words and attachments come back rather than being discarded
        // with the message.
        Update(persist, () =>
        {
            // The user message's first text block is taken before the message is removed.
            var user = Session.Messages.FirstOrDefault(m => m.Id == hosted.UserMessageId);
            text = user?.Blocks.FirstOrDefault(b => b.Kind == "text")?.Text;
            _withdrawnImages = user?.Images is { Count: > 0 } images ? [.. images] : null;
            hosted.Terminal = true;
            hosted.LastChargeCredits = 0;
            hosted.LastError = code;
            Session.Messages.RemoveAll(m => m.Id == hosted.UserMessageId);
        });
        // Returns the text, an empty string when the message had only images, or null when no
        // message was found.
        return text ?? (_withdrawnImages is null ? null : "");
    }

    static long? ReadInt64(JsonNode? data, string name)
        => data?[name] is JsonValue value && value.TryGetValue<long>(out var result) ? result : null;

    /// <summary>
    /// For example, 100 held and a charge of 30 returns a note that 70 held credits came back. A
    /// null hold, or a hold no larger than the charge, gives an empty string.
    /// </summary>
    static string Returned(long? held, long charge) => held is { } h && h > charge
        ? $" {HostedApiErrors.Credits(h - charge)} held credits returned." : "";

    public static string QuoteStatus(HostedQuote quote)
    {
        // Without an estimate the message reports only the call bound and the cap.
        var estimate = quote.Estimate;
        if (estimate is null)
        {
            return $"Quoted up to {quote.CallBound} credits this call. Cap {quote.Cap}. Unused credits return at settlement.";
        }
        // If the likely range or the limiting reason is missing, the message falls back to the
        // typical call cost and the report reserve.
        if (estimate.LikelyLowCredits is not { } low || estimate.LikelyHighCredits is not { } high
            || estimate.HoldLimitedBy is not { } limitedBy)
        {
            return $"Quoted. First step up to {quote.CallBound} credits, typically about {estimate.TypicalCallCredits}. Cap {quote.Cap}, "
                + $"with {estimate.ReportReserveCredits} kept back so the turn can report if it stops early. Unused credits return at settlement.";
        }
        var cap = HostedApiErrors.Credits(quote.Cap);
        var range = HostedEstimate.Range(low, high);
        // For example, with a balance of 500 and a cap of 200, the message says 200 are held and
        // 300 stay free. When the balance is not above the cap, the whole balance is held.
        var hold = limitedBy switch
        {
            "balance" => estimate.AvailableCredits is { } available && available > quote.Cap
                ? $"Holding {cap} of your {HostedApiErrors.Credits(available)} credits, so {HostedApiErrors.Credits(available - quote.Cap)} stay free for other jobs; it may stop early."
                : "Holding " + cap + ", your whole available balance; it may stop early. Other hosted jobs need more credits until it finishes.",
            "policy" => "Up to " + cap + " held, the most Dalrenor holds without asking; it may stop early. Unused credits return when it finishes.",
            _ => "Up to " + cap + " held while it works; unused credits return when it finishes.",
        };
        return "Estimated " + range + " credits. " + hold;
    }

    public static void RequireEstimatedHolds(HostedAgentCatalog? catalog)
    {
        // Throws when there is no catalog, no billing policy, or estimated holds are not
        // explicitly enabled.
        var policy = catalog?.BillingPolicy;
        if (policy?.EstimatedHolds != true)
        {
            throw new HostedApiException(HostedApiErrors.Describe(null, "hold_unsupported", null),
                code: "hold_unsupported");
        }
    }

    static string TerminalStatus(string status, HostedChatMetadata hosted)
    {
        // The suffix is "Final charge is pending" for a null charge, the charge plus any returned
        // credits when it is positive, and "No credits charged" when it is zero.
        var settled = hosted.LastChargeCredits is not { } charge ? " Final charge is pending."
            : charge > 0 ? $" Final charge {charge} credits.{Returned(hosted.HoldCredits, charge)}" : " No credits charged.";
        // A lost worker with a zero charge gets its own message, ahead of every other case.
        if (hosted.LastError == "worker_lost" && hosted.LastChargeCredits == 0)
        {
            return "The service restarted before this reply finished. No credits charged. You can retry; only the new reply will be charged."
                + Returned(hosted.HoldCredits, 0);
        }
        if (hosted.UsageUnknown)
        {
            settled += " Final usage is still reconciling.";
        }
        // A recovery error comes first; after it, in order, an early stop on success, a stored
        // error other than user_cancel, and finally the cancelled or settled text.
        if (hosted.RecoveryError is { Length: > 0 } preserved)
        {
            return preserved + settled;
        }
        var report = hosted.ReportMessageId is not null ? " Dalrenor's report of the verified steps is above." : "";
        if (status == "succeeded" && hosted.StopReason is { Length: > 0 })
        {
            return "Stopped early: " + HostedApiErrors.Describe(null, hosted.StopReason, null) + " The model's report is above; tool results are the record." + settled;
        }
        if (!string.IsNullOrWhiteSpace(hosted.LastError) && hosted.LastError != "user_cancel")
        {
            return HostedApiErrors.Describe(null, hosted.LastError, null) + report + settled;
        }
        return (status is "canceled" or "cancelled" ? "Cancelled. Credits already used can still be charged." : "Turn settled.") + settled;
    }

    /// <summary>
    /// Counts only user messages with no Origin that have non-blank text or at least one image.
    /// </summary>
    static bool IsHumanText(AgentMessage m) => m.Role == AgentMessageRole.user && m.Origin is null
        && (m.Blocks.Exists(b => b.Kind == "text" && !string.IsNullOrWhiteSpace(b.Text))
            || m.Images is { Count: > 0 });
}
