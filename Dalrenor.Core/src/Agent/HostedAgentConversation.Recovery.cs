/*
 * The part of HostedAgentConversation that drives a pending turn to its end (RecoverAsync) and
 * the one way shared state changes (Update). A turn without a service id is quoted, if it has no
 * quote yet, and then reserved under its idempotency key, so a repeat after a lost answer finds
 * the same turn; one cancelled before anything was sent settles here with no charge. A
 * reservation the service refuses outright admitted nothing: the user message is withdrawn and
 * handed back in the exception. A turn with an id is cancelled if that was asked for, and
 * otherwise streamed until a terminal event, resuming after each batch of tool results.
 */
using Dalrenor.Core.Account;

namespace Dalrenor.Core.Agent;

public sealed partial class HostedAgentConversation
{
    async Task RecoverAsync(HostedAgentClient client, IToolRunner? toolRunner,
        IProgress<HostedTurnProgress>? progress, Action? persist, CancellationToken ct, AgentToolGate? gate)
    {
        ArgumentNullException.ThrowIfNull(client);
        var hosted = Session.Hosted!;
        ValidateAccount(client, hosted);
        // Without a gate of the caller's, the turn may run exactly the tools it was submitted with.
        gate ??= new AgentToolGate(hosted.Submission?.Tools ?? []);
        while (hosted.Terminal != true)
        {
            ct.ThrowIfCancellationRequested();
            if (!Guid.TryParse(hosted.TurnId, out var turnId) || turnId == Guid.Empty)
            {
                // A cancel asked for before anything was sent settles here: nothing was reserved.
                if (hosted.CancelRequested && !hosted.SubmissionAttempted)
                {
                    Update(persist, () =>
                    {
                        hosted.Terminal = true;
                        hosted.LastChargeCredits = 0;
                    });
                    return;
                }
                turnId = await ReserveAsync(client, hosted, progress, persist, ct).ConfigureAwait(false);
            }
            if (hosted.CancelRequested)
            {
                await CancelKnownTurnAsync(client, turnId, persist, ct).ConfigureAwait(false);
                return;
            }
            if (await StreamUntilTerminalAsync(client, turnId, toolRunner, gate, progress, persist, ct).ConfigureAwait(false))
            {
                return;
            }
        }
    }

    async Task<Guid> ReserveAsync(HostedAgentClient client, HostedChatMetadata hosted,
        IProgress<HostedTurnProgress>? progress, Action? persist, CancellationToken ct)
    {
        if (hosted.Submission is null || !Guid.TryParse(hosted.IdempotencyKey, out var key))
        {
            throw new HostedApiException("This pending turn has nothing to send. Discard it to continue.");
        }
        try
        {
            if (!Guid.TryParse(hosted.QuoteId, out var quoteId) || quoteId == Guid.Empty)
            {
                var quote = await client.CreateQuoteAsync(hosted.Submission, ct).ConfigureAwait(false);
                quoteId = quote.Id;
                Update(persist, () =>
                {
                    hosted.QuoteId = quote.Id.ToString("D");
                    hosted.HoldCredits = quote.Cap;
                    hosted.CallBoundCredits = quote.CallBound;
                });
                progress?.Report(new HostedTurnProgress { Status = QuoteStatus(quote), Pending = true });
            }
            // Saved before the request leaves, so a lost answer is later adopted, never sent again.
            Update(persist, () => hosted.SubmissionAttempted = true);
            var turn = await client.CreateTurnAsync(quoteId, key, ct).ConfigureAwait(false);
            Update(persist, () => hosted.TurnId = turn.Id.ToString("D"));
            TryRecordTurn(hosted.IdempotencyKey!, turn.Id);
            return turn.Id;
        }
        catch (HostedApiException ex) when (NoTurnAdmitted(ex))
        {
            var text = Withdraw(hosted, ex.Code ?? "not_admitted", persist);
            throw new HostedApiException(ex.Message, ex.StatusCode, ex.Code)
            {
                SuggestedHoldCredits = ex.SuggestedHoldCredits,
                WithdrawnText = text,
                WithdrawnImages = _withdrawnImages,
            };
        }
    }

    /// <summary>
    /// Applies a change to the session under its lock, stamps the time and saves through
    /// <paramref name="persist"/> before the lock is let go.
    /// </summary>
    void Update(Action? persist, Action mutation)
    {
        lock (Session.SyncRoot)
        {
            mutation();
            Session.UpdatedAt = DateTimeOffset.UtcNow;
            persist?.Invoke();
        }
    }
}
