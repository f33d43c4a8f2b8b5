/*
 * Keeps the chats of the open project, tracks which one is current, and sends user turns either
 * through the hosted gateway or straight to Anthropic with the user's own key. One semaphore with
 * a single permit serializes sends, pending-turn runs, discards and chat moves, which all refuse
 * at once when it is taken. A project switch instead waits for the permit. IsBusy also counts an
 * unfinished cancel task and a project switch in progress. After most operations the current chat
 * is written to the project package and SessionUpdated fires so the UI can re-read state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.Core.Account;
using Dalrenor.Core.Agent;
using Dalrenor.Core.IO;
using Dalrenor.Mcp;

namespace Dalrenor.App.Services;

/// <summary>Controls and persists the in-app assistant's current project chat.</summary>
public sealed class AgentChatController : IDisposable
{
    /// <summary>
    /// Reads preferences on every call and turns null into empty; EffortChoiceFor treats an empty
    /// model choice as no stored choice.
    /// </summary>
    private static string ReadHostedModelChoice() =>
        UserPreferences.Load().Agent.NewChatModel ?? "";

    private static string ReadHostedEffortChoice() =>
        UserPreferences.Load().Agent.NewChatEffort ?? "";

    /// <summary>How many model round-trips <c>send_user</c> allows before yielding back to the user.</summary>
    public const int MaxIterations = 8;

    /// <summary>
    /// Replaced as a whole on a project switch; reads and swaps go through _libraryGate.
    /// </summary>
    private ChatSessionLibrary _library;
    /// <summary>
    /// Rebuilt from the library's Current session whenever the current chat changes: on a chat
    /// move, after a BYOK send, and on a project switch.
    /// </summary>
    private HostedAgentConversation _hosted;
    private readonly object _libraryGate = new();
    /// <summary>
    /// Callers use Wait(0) or WaitAsync(0), so a second request is refused rather than queued; only
    /// SwitchProjectAsync waits for the permit.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Set while an operation holds the permit and cleared in its finally block; Cancel signals
    /// whatever it points to at that moment.
    /// </summary>
    private CancellationTokenSource? _sendCts;
    /// <summary>
    /// While this task is unfinished, IsBusy stays true and further Cancel calls do nothing.
    /// </summary>
    private Task _cancelTask = Task.CompletedTask;
    /// <summary>
    /// Null or empty means no project, so Persist, PersistTo and DeleteChatFile do nothing.
    /// </summary>
    private string? _packagePath;
    private bool _attached;
    /// <summary>
    /// Set for the whole of SwitchProjectAsync up to its release, so IsBusy reports busy even while
    /// the switch is still waiting for the permit.
    /// </summary>
    private bool _switching;
    private HostedAgentCatalog? _catalog;
    private string? _catalogError;
    /// <summary>
    /// Both choices are replaced together by ReloadCapability and read by PickProfile and
    /// EffortChoiceFor.
    /// </summary>
    private volatile string _hostedModelChoice = ReadHostedModelChoice();
    private volatile string _hostedEffortChoice = ReadHostedEffortChoice();

    public AgentChatController()
    {
        // Starts with an empty library until Attach loads the project's chats; the removed list is
        // ignored because nothing was loaded.
        _library = ChatSessionLibrary.Open([], out _);
        _hosted = new HostedAgentConversation(_library.Current);
    }

    /// <summary>A consistent copy of the current conversation.</summary>
    public ChatSession Session => ChatSessionStore.Snapshot(_hosted.Session);

    public HostedAgentCatalog? Catalog => _catalog;
    public string? CatalogError => _catalogError;
    public string? HostedStatus { get; private set; }
    /// <summary>
    /// Goes through Session, so every read takes a fresh snapshot of the conversation.
    /// </summary>
    public long? LastChargeCredits => Session.Hosted?.LastChargeCredits;
    public bool HasPendingHostedTurn => _hosted.HasPendingTurn;

    public event EventHandler? SessionUpdated;
    public event EventHandler? ToolsMutated;

    /// <summary>
    /// Example: after Cancel on a hosted turn, the send may already have released the permit
    /// (CurrentCount back to 1), but the cancel task is still running, so the controller stays
    /// busy.
    /// </summary>
    public bool IsBusy => _operation.CurrentCount == 0 || !_cancelTask.IsCompleted || _switching;
    /// <summary>
    /// These properties load preferences on each read, so a settings change takes effect on the
    /// next check. UsesHosted requires sign-in, a configured gateway and no BYOK preference.
    /// </summary>
    public bool HasByokKey => !string.IsNullOrWhiteSpace(UserPreferences.Load().ResolveAgentApiKey());
    public bool HostedAvailable => HostedRuntime.IsSignedIn && HostedEndpoints.GatewayConfigured();
    public bool PreferByok => UserPreferences.Load().Agent.PreferByok;
    public bool UsesHosted => HostedAvailable && !PreferByok;
    public bool IsConfigured => HasByokKey || UsesHosted;

    public IReadOnlyList<ChatHistoryEntry> History()
    {
        lock (_libraryGate) return _library.Entries();
    }
    /// <summary>
    /// Read under the library lock so the flag comes from the same library a concurrent switch may
    /// be replacing.
    /// </summary>
    public bool CanStartNewChat { get { lock (_libraryGate) return !IsBusy && _library.CanStartNew; } }
    public bool CanSwitchChat { get { lock (_libraryGate) return !IsBusy && _library.CanLeaveCurrent; } }
    public bool NewChat() => Move(library => library.StartNew());
    public bool OpenChat(Guid id)
    {
        // A move that fails returns false before any resume is tried.
        if (!Move(library => library.Select(id))) return false;
        // Not awaited; it returns at once unless the opened chat holds a hosted turn started here
        // and the controller is attached, hosted and idle.
        ResumeHostedIfNeededAsync();
        return true;
    }

    /// <summary>Deletes a chat. Refused while it is busy, switching, or currently open.</summary>
    public bool DeleteChat(Guid id)
    {
        // Only the switch flag is checked here; whether this id may be deleted is left to the
        // library's CanDelete.
        if (_switching) return false;
        lock (_libraryGate)
        {
            if (!_library.CanDelete(id)) return false;
            // The stored file is removed before the library entry. If this call throws, the entry
            // stays and the exception reaches the caller, because no IO errors are caught here.
            if (!string.IsNullOrEmpty(_packagePath)) ChatSessionStore.Delete(_packagePath, id);
            _library.Delete(id);
        }
        SessionUpdated?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Shared path for NewChat and OpenChat. It refuses while busy or when the permit is not free
    /// at once, and it saves the chat being left before the library changes.
    /// </summary>
    private bool Move(Func<ChatSessionLibrary, ChatSwitch?> move)
    {
        if (IsBusy || !_operation.Wait(0)) return false;
        try
        {
            Persist();
            ChatSwitch move_;
            lock (_libraryGate)
            {
                // A null switch means the library refused; false is returned without an event, and
                // the finally block still releases the permit.
                if (move(_library) is not { } next) return false;
                move_ = next;
                // The wrapper is rebuilt inside the lock so _library.Current and _hosted always
                // name the same chat.
                _hosted = new HostedAgentConversation(_library.Current);
            }
            // When the library reports that the chat just left should be discarded, its file is
            // deleted outside the lock.
            if (move_.DiscardLeft) DeleteChatFile(move_.Left.Id);
            // The status text belonged to the chat that was left.
            HostedStatus = null;
        }
        finally
        {
            _operation.Release();
        }
        SessionUpdated?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Best effort: IO and access errors are swallowed, and any other exception propagates.
    /// </summary>
    private void DeleteChatFile(Guid id)
    {
        if (string.IsNullOrEmpty(_packagePath)) return;
        try { ChatSessionStore.Delete(_packagePath, id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Subscribes once to project changes.</summary>
    public void Attach()
    {
        // Guards against subscribing twice when Attach is called more than once.
        if (_attached) return;
        _attached = true;
        AppSession.Current.SessionChanged += OnSessionChanged;
        AccountSessionService.Current.Changed += OnAccountChanged;
        // Both calls run without being awaited; the switch loads this project's chats and the
        // refresh loads the model catalog.
        SwitchProjectAsync();
        RefreshCatalogAsync();
    }

    /// <summary>Unsubscribes and saves the current conversation.</summary>
    public void Dispose()
    {
        if (_attached)
        {
            AppSession.Current.SessionChanged -= OnSessionChanged;
            AccountSessionService.Current.Changed -= OnAccountChanged;
            _attached = false;
        }
        // Cancel only starts the cancel task, and Dispose does not wait for it, so the Persist
        // below saves the state as it is now.
        Cancel();
        Persist();
    }

    /// <summary>Cancels the current turn, then resolves any retained hosted attempt.</summary>
    public void Cancel()
    {
        // If a cancel is still running, repeat calls do nothing.
        if (!_cancelTask.IsCompleted) return;
        _cancelTask = CancelCurrentAsync();
    }

    /// <summary>
    /// Captures the conversation and path first, so a later chat or project switch cannot redirect
    /// this cancel or its saves to another chat. It signals the local send, then asks the server to
    /// cancel only a pending hosted turn that started in this instance.
    /// </summary>
    private async Task CancelCurrentAsync()
    {
        var hosted = _hosted;
        var path = _packagePath;
        _sendCts?.Cancel();
        try
        {
            if (hosted.HasPendingTurn && hosted.PendingTurnStartedHere)
            {
                // TryHostedClient returns null when the gateway URL is blank or no one is signed
                // in. In that case a client is still built with the resolved URL and a token
                // getter that does no owner check.
                var client = TryHostedClient() ?? new HostedAgentClient(
                    HostedEndpoints.ResolveGatewayUrl(), () => HostedRuntime.AccessToken);
                HostedStatus = "Cancelling the hosted turn; final usage may still be pending.";
                // Uses CancellationToken.None so the cancel request is not cut short by the send
                // token just signalled, and saves through PersistTo to the captured path.
                await hosted.CancelAsync(client, CancellationToken.None, () => PersistTo(path, hosted.Session)).ConfigureAwait(true);
                HostedStatus = hosted.HasPendingTurn
                    ? "Cancellation outcome pending. Reconnect to recover this turn."
                    : "Cancelled. Credits already used can still be charged.";
            }
        }
        catch (Exception ex)
        {
            // Errors become status text instead of propagating, because Cancel stores this task
            // without awaiting it.
            HostedStatus = "Cancellation outcome pending. " + HostedApiErrors.Describe(ex);
        }
        finally
        {
            SessionUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Sends a user turn. <paramref name="explicitHold"/> is the hold the user chose to approve (credits), or 0.</summary>
    public async Task SendAsync(string text, long explicitHold = 0)
    {
        // Refuses at once instead of queueing behind a running turn.
        if (IsBusy || !await _operation.WaitAsync(0).ConfigureAwait(true))
            throw new HostedApiException("Chat is already running or changing projects. Wait or cancel it.", null);
        using var sendCts = new CancellationTokenSource();
        try
        {
            _sendCts = sendCts;
            // When neither path is usable, the error is reported as a missing API key.
            if (!IsConfigured)
                throw new AnthropicClientException(AnthropicClientErrorKind.MissingApiKey, "No Anthropic API key is set.", null);
            if (UsesHosted)
            {
                await SendHostedAsync(text, explicitHold, sendCts.Token).ConfigureAwait(true);
                return;
            }
            // A direct send is refused while a hosted attempt is unresolved, so that attempt is
            // not buried under BYOK messages.
            if (_hosted.HasPendingTurn)
                throw new HostedApiException("Resolve the pending hosted turn before switching to BYOK.", null);
            await SendByokAsync(text, sendCts.Token).ConfigureAwait(true);
        }
        finally
        {
            // Runs after success, the early return from the hosted path, cancellation and errors
            // alike.
            _sendCts = null;
            _operation.Release();
            Persist();
            SessionUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Whether this conversation holds an attempt another Dalrenor instance began and has not resolved.</summary>
    public bool HasForeignPendingTurn => _hosted.HasPendingTurn && !_hosted.PendingTurnStartedHere;

    /// <summary>What a foreign pending attempt is, worded so the user can decide whether to discard it.</summary>
    public PendingTurnSummary? ForeignPendingTurn()
    {
        // Builds the text for the discard-or-run prompt. drafted is true when the attempt may
        // already have reached the server, and cap prefers a positive submission cap, then the
        // metadata cap, then 0.
        if (!HasForeignPendingTurn) return null;
        var pending = Session.Hosted ?? new HostedChatMetadata();
        var drafted = HostedAgentConversation.MayBeAdmitted(pending);
        var profile = SelectedProfile();
        // Model label order: the selected profile's label, then the pinned model id, then a fixed
        // placeholder.
        var model = profile is not null
            ? HostedModelNames.Label(profile)
            : pending.Model is { Length: > 0 } pinned ? pinned : "No model named";
        // With no profile (?? true), any non-empty stored effort is kept. Otherwise it must be one
        // the profile offers, or it falls back to the profile's starting effort, or "medium" when
        // there is no profile.
        var effort = pending.Effort is { Length: > 0 } chosen && (profile?.Efforts.Contains(chosen, StringComparer.OrdinalIgnoreCase) ?? true)
            ? chosen
            : profile is not null ? HostedModelNames.StartingEffort(profile) : "medium";
        var effortLabel = EffortLabel(effort);
        var cap = pending.Submission is { SpendingCapCredits: > 0 } submitted
            ? submitted.SpendingCapCredits
            : pending.SpendingCapCredits ?? 0;
        var hold = drafted ? "Started elsewhere" : "Automatic hold";
        var note = drafted
            ? "It was already sent from another PC. Run reconnects to it."
            : cap > 0
                ? $"Its file asks for a {HostedApiErrors.Credits(cap)}-credit cap. Run holds automatically instead, as a new message does."
                : null;
        // Prefers the user message the attempt names, then the last visible user message.
        var latest = Session.Messages.LastOrDefault(m => m.Id == pending.UserMessageId && IsVisibleUserMessage(m))
                     ?? Session.Messages.LastOrDefault(IsVisibleUserMessage);
        var text = string.Join(" ", latest?.Blocks.Where(b => b.Kind == "text").Select(b => b.Text) ?? []).Trim();
        // Example: a 200-character message becomes its first 157 characters plus the ellipsis, 158
        // characters in all.
        if (text.Length > 160) text = text[..157] + "…";
        // The first matching reason wins. CanRun is true only when none applies, and a missing
        // model blocks only once a catalog has loaded.
        var runBlocked = !HostedAvailable
            ? "Sign in to hosted chat to run it."
            : drafted && pending.AccountId != HostedRuntime.Session?.UserId
                ? "It was started by another account, so it can only be discarded here."
                : !drafted && profile is null && _catalog is not null
                    ? "Its model is not offered now. Discard it and send the message again."
                    : null;
        return new PendingTurnSummary(model, effortLabel, hold, note, text, runBlocked is null, runBlocked);
    }

    public sealed record PendingTurnSummary(
        string Model, string Effort, string Hold, string? Note, string Message, bool CanRun, string? RunBlocked);

    /// <summary>
    /// Known effort ids map to display labels; any other value is shown as it is, so "turbo" stays
    /// "turbo".
    /// </summary>
    public static string EffortLabel(string effort) => effort switch
    {
        "minimal" => "Minimal",
        "low" => "Low",
        "medium" => "Medium",
        "high" => "High",
        "xhigh" => "xHigh",
        "max" => "Max",
        _ => effort,
    };

    /// <summary>Runs the held turn again with a current catalog and tools.</summary>
    public async Task RunPendingAsync(long explicitHold = 0)
    {
        // Same permit rule as SendAsync. The catalog is refreshed when missing or when it does not
        // declare estimated holds, then it must be configured and accepting turns.
        if (IsBusy || !await _operation.WaitAsync(0).ConfigureAwait(true))
            throw new HostedApiException("Chat is already running or changing projects. Wait or cancel it.", null);
        using var sendCts = new CancellationTokenSource();
        try
        {
            _sendCts = sendCts;
            var client = TryHostedClient()
                ?? throw new HostedApiException("Sign in to hosted chat to run this turn.", null, "agent_not_ready");
            if (_catalog is null || _catalog.BillingPolicy?.EstimatedHolds != true)
                await RefreshCatalogAsync().ConfigureAwait(true);
            if (_catalog is null || !_catalog.Configured || !_catalog.AcceptTurns)
                throw new HostedApiException(_catalogError ?? "Hosted chat is not configured.", null, "agent_not_ready");
            HostedAgentConversation.RequireEstimatedHolds(_catalog);
            var pendingMetadata = Session.Hosted;
            var profile = SelectedProfile();
            // Without a matching profile, an attempt that may already be admitted runs on the
            // profile Pick chooses without the chat's model id; any other attempt is refused.
            if (profile is null)
            {
                profile = pendingMetadata is not null && HostedAgentConversation.MayBeAdmitted(pendingMetadata)
                    ? PickProfile(_catalog, null)
                    : null;
                if (profile is null)
                    throw new HostedApiException(
                        "The model this chat names is not offered now. Discard it and send the message again.", null);
            }
            // Under the session lock, an unset effort or one the profile does not offer is
            // replaced, and a profile with no off efforts forces reasoning on.
            lock (_hosted.Session.SyncRoot)
            {
                var hosted = _hosted.Session.Hosted;
                if (string.IsNullOrWhiteSpace(hosted.Effort) ||
                    !profile.Efforts.Contains(hosted.Effort, StringComparer.OrdinalIgnoreCase))
                    hosted.Effort = HostedModelNames.EffortFor(
                        profile, hosted.Effort, hosted.Model is { Length: > 0 }, EffortChoiceFor(profile));
                if (profile.OffEfforts.Length == 0) hosted.ReasoningEnabled = true;
            }
            // The catalog chooses among the in-app tool names; an empty choice is treated as an
            // unavailable catalog.
            var available = InAppTools().Select(t => t.Name);
            var selectedTools = _catalog.SelectTools(available);
            if (selectedTools.Length == 0)
                throw new HostedApiException(
                    "The hosted tool catalog is unavailable. Refresh the account connection and try again.", null);
            // Persist is passed as a callback so the conversation can save while the turn is still
            // running.
            await _hosted.RunPendingAsync(
                client,
                profile,
                selectedTools,
                Runner(),
                explicitHold,
                Progress(),
                Persist,
                sendCts.Token,
                Gate()).ConfigureAwait(true);
        }
        finally
        {
            _sendCts = null;
            _operation.Release();
            Persist();
            SessionUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Discards the held turn and, for an unpreflighted one, asks the server to cancel it.</summary>
    public async Task DiscardPendingAsync()
    {
        // _sendCts is not set here, so Cancel does not signal a discard in progress.
        if (IsBusy || !await _operation.WaitAsync(0).ConfigureAwait(true))
            throw new HostedApiException("Chat is already running or changing projects. Wait or cancel it.", null);
        try
        {
            var outcome = await _hosted.DiscardPendingAsync(
                TryHostedClient(), Persist).ConfigureAwait(true);
            // The charge is read after the discard, so it reflects the outcome of the server's
            // cancel. Example: DiscardedAfterCancel with 12 gives "Final charge 12 credits.", 0
            // gives "No credits charged.", and null reports the charge as pending.
            var charged = _hosted.Session.Hosted?.LastChargeCredits;
            HostedStatus = outcome switch
            {
                HostedAgentConversation.DiscardOutcome.Discarded =>
                    "Discarded. It was never sent, so no credits were charged.",
                HostedAgentConversation.DiscardOutcome.DiscardedAfterCancel =>
                    "Discarded and cancelled. " + (
                        charged is > 0 ? $"Final charge {charged} credits." :
                        charged == 0 ? "No credits charged." :
                        "Final charge is pending."),
                HostedAgentConversation.DiscardOutcome.DiscardedLocally =>
                    "Discarded here. It was started elsewhere, so any charge stays with the account that started it.",
                _ => null,
            };
        }
        finally
        {
            _operation.Release();
            Persist();
            SessionUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Records the composer's Model and Effort controls for this persisted hosted chat.</summary>
    public void ApplyHostedChoices(string? modelId, string? effort, bool reasoningEnabled)
    {
        // Ignored while busy or while a turn is held, so the settings of a held attempt stay
        // fixed.
        if (IsBusy || _hosted.HasPendingTurn) return;
        lock (_hosted.Session.SyncRoot)
        {
            // Creates the metadata if it is missing. A blank model or effort keeps the stored
            // value, but the reasoning flag is always overwritten.
            var hosted = _hosted.Session.Hosted ?? (_hosted.Session.Hosted = new HostedChatMetadata());
            if (!string.IsNullOrWhiteSpace(modelId)) hosted.Model = modelId;
            if (!string.IsNullOrWhiteSpace(effort)) hosted.Effort = effort;
            hosted.ReasoningEnabled = reasoningEnabled;
            // Saving inside the session lock is allowed because PersistTo takes the same lock
            // again and Monitor locks are reentrant.
            Persist();
        }
        SessionUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The profile named by the saved chat's pinned model; otherwise the newest qualified model.</summary>
    public HostedAgentProfile? SelectedProfile() => PickProfile(_catalog, Session.Hosted?.Model);

    /// <summary>The stored starting Effort when the stored model choice is unset or is this profile; otherwise empty.</summary>
    private string EffortChoiceFor(HostedAgentProfile profile) =>
        _hostedModelChoice.Length == 0 ||
        string.Equals(profile.Id, _hostedModelChoice, StringComparison.Ordinal)
            ? _hostedEffortChoice
            : "";

    /// <summary>The Effort to show for a profile — the pinned chat's pick and the stored choice, in that order.</summary>
    public string EffortFor(HostedAgentProfile profile)
    {
        // The stored effort and model are read under one lock so they come from the same state.
        HostedChatMetadata? hosted;
        string effort;
        lock (_hosted.Session.SyncRoot)
        {
            hosted = _hosted.Session.Hosted;
            effort = HostedModelNames.EffortFor(
                profile, hosted?.Effort, hosted?.Model is { Length: > 0 }, EffortChoiceFor(profile));
        }
        return effort;
    }

    /// <summary>
    /// A null catalog gives Pick an empty model list; the stored model choice is always passed as
    /// the fallback.
    /// </summary>
    private HostedAgentProfile? PickProfile(HostedAgentCatalog? catalog, string? modelId) =>
        HostedModelNames.Pick(catalog?.Models ?? [], modelId, _hostedModelChoice);

    /// <summary>The account's current models, or null when hosted chat is unavailable.</summary>
    public static async Task<IReadOnlyList<HostedAgentProfile>?> LoadCatalogModelsAsync()
    {
        // A missing client and a failed request both return null.
        var client = TryHostedClient();
        if (client is null) return null;
        try
        {
            return (await client.GetCatalogAsync().ConfigureAwait(true)).Models;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Loads the hosted model catalog so the UI can show its Model and Effort pickers; safe to call when hosted is unavailable.</summary>
    public async Task RefreshCatalogAsync()
    {
        // With no client, the catalog and error are both cleared, which is not an error state. A
        // catalog that loads but is not configured or not accepting turns is kept with an error
        // message. A failed request clears the catalog and stores the described error.
        var client = TryHostedClient();
        if (client is null)
        {
            _catalog = null;
            _catalogError = null;
            SessionUpdated?.Invoke(this, EventArgs.Empty);
            return;
        }
        try
        {
            _catalog = await client.GetCatalogAsync().ConfigureAwait(true);
            _catalogError = _catalog.AcceptTurns && _catalog.Configured ? null : "Hosted chat is not configured.";
        }
        catch (Exception ex)
        {
            _catalog = null;
            _catalogError = HostedApiErrors.Describe(ex);
        }
        SessionUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Re-reads the stored Hosted chat Model and Effort choices and notifies any surface showing them.</summary>
    public void ReloadCapability()
    {
        // Neither choice is applied to a chat that already pinned its own model or effort; the new
        // values affect only the fallbacks.
        _hostedModelChoice = ReadHostedModelChoice();
        _hostedEffortChoice = ReadHostedEffortChoice();
        SessionUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Works on a snapshot of the session and uses a fresh HttpClient with a two-minute timeout,
    /// disposed when the send ends.
    /// </summary>
    private async Task SendByokAsync(string text, CancellationToken ct)
    {
        var conversation = new AgentConversation(Session);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        var client = AnthropicClient.FromPreferences(UserPreferences.Load(), http);
        try
        {
            await conversation.SendUserAsync(
                text,
                client,
                InAppTools(),
                Runner(),
                maxIterations: MaxIterations,
                cancellationToken: ct,
                gate: Gate()).ConfigureAwait(true);
        }
        finally
        {
            // Runs on success, cancellation and error alike. The conversation's session, with any
            // messages added before a failure, replaces the current library entry and gets a new
            // wrapper, so later Persist calls save it.
            lock (_libraryGate)
            {
                _library.ReplaceCurrent(conversation.Session);
                _hosted = new HostedAgentConversation(conversation.Session);
            }
        }
    }

    /// <summary>What one more send of <paramref name="draft"/> would predict: the hold this send would place and
    /// what the account would still carry, or null when there is no catalog or no model for this chat.</summary>
    public (long Hold, long Remaining)? DraftEstimate(string draft)
    {
        // Copied to a local so a concurrent refresh cannot change the catalog partway through the
        // estimate.
        var catalog = _catalog;
        if (catalog is null) return null;
        HostedAgentProfile? profile;
        string effort;
        bool stream;
        long historyBytes;
        lock (_hosted.Session.SyncRoot)
        {
            var session = _hosted.Session;
            profile = PickProfile(catalog, session.Hosted?.Model);
            if (profile is null) return null;
            effort = HostedModelNames.EffortFor(
                profile, session.Hosted?.Effort, session.Hosted?.Model is { Length: > 0 },
                EffortChoiceFor(profile));
            // A model that cannot turn reasoning off always reasons.
            stream = profile.OffEfforts.Length == 0 || (session.Hosted?.ReasoningEnabled ?? true);
            // The conversation is serialized only when it changes, not once per keystroke.
            var key = (session.Id, session.Messages.Count, session.UpdatedAt, profile.Id);
            // Example: typing into the composer leaves the id, message count, UpdatedAt and
            // profile the same, so the cached byte count is reused.
            if (_estimateKey != key)
            {
                _estimateHistoryBytes = HostedEstimate.HistoryBytes(session.Messages, profile);
                _estimateKey = key;
            }
            historyBytes = _estimateHistoryBytes;
        }
        // The tool selection is cached per catalog object and recomputed whenever _catalog refers
        // to a different object.
        if (!ReferenceEquals(_estimateToolsCatalog, catalog))
        {
            _estimateTools = catalog.SelectTools(InAppTools().Select(t => t.Name));
            _estimateToolsCatalog = catalog;
        }
        return HostedEstimate.ForDraft(catalog, profile, effort, stream, historyBytes, draft, _estimateTools);
    }

    /// <summary>The earlier unsent message a retry put back, if there was one; clears it. The page copies it into
    /// the composer once, and only when the text box has not been typed into since.</summary>
    public string? TakeWithdrawnDraft() => Interlocked.Exchange(ref _withdrawnDraft, null);

    /// <summary>
    /// Set by ResumeHostedIfNeededAsync. The Interlocked exchange hands it out once, so a second
    /// take returns null.
    /// </summary>
    private string? _withdrawnDraft;
    /// <summary>
    /// Cache key for _estimateHistoryBytes: session id, message count, UpdatedAt and profile id.
    /// </summary>
    private (Guid, int, DateTimeOffset, string)? _estimateKey;
    private long _estimateHistoryBytes;
    private IReadOnlyCollection<string> _estimateTools = [];
    private HostedAgentCatalog? _estimateToolsCatalog;

    /// <summary>
    /// When a turn is held, it is resumed instead and the method returns, so the new text is not
    /// sent in that case.
    /// </summary>
    private async Task SendHostedAsync(string text, long explicitHold, CancellationToken ct)
    {
        var client = TryHostedClient()
            ?? throw new HostedApiException("Hosted chat is not configured.", null, "agent_not_ready");
        if (_hosted.HasPendingTurn) { await _hosted.ResumeAsync(client, Runner(), Progress(), Persist, ct, Gate()).ConfigureAwait(true); return; }
        if (_catalog is null || _catalog.BillingPolicy?.EstimatedHolds != true) await RefreshCatalogAsync().ConfigureAwait(true);
        if (_catalog is null || !_catalog.Configured || !_catalog.AcceptTurns) throw new HostedApiException(_catalogError ?? "Hosted chat is not configured.", null, "agent_not_ready");
        HostedAgentConversation.RequireEstimatedHolds(_catalog);
        // Unlike RunPendingAsync, a send with no selected profile fails at once, with no fallback
        // pick.
        var profile = SelectedProfile() ?? throw new HostedApiException("The hosted catalog has no qualified models.", null);
        lock (_hosted.Session.SyncRoot)
        {
            var hosted = _hosted.Session.Hosted;
            if (string.IsNullOrWhiteSpace(hosted.Effort) || !profile.Efforts.Contains(hosted.Effort, StringComparer.OrdinalIgnoreCase))
                hosted.Effort = HostedModelNames.EffortFor(
                    profile, hosted.Effort, hosted.Model is { Length: > 0 }, EffortChoiceFor(profile));
            if (profile.OffEfforts.Length == 0) hosted.ReasoningEnabled = true;
        }
        var available = InAppTools().Select(t => t.Name);
        var selectedTools = _catalog.SelectTools(available);
        if (selectedTools.Length == 0) throw new HostedApiException(
            "The hosted tool catalog is unavailable. Refresh the account connection and try again.", null);
        await _hosted.SendUserAsync(text, client, profile, selectedTools, Runner(), explicitHold, Progress(), Persist, ct, Gate()).ConfigureAwait(true);
    }

    /// <summary>
    /// InlineProgress calls the callback directly on the reporting thread, unlike
    /// Progress&lt;T&gt;, which posts through the captured synchronization context. A null status
    /// keeps the previous text.
    /// </summary>
    private IProgress<HostedTurnProgress> Progress() => new InlineProgress(p =>
    {
        if (p.Status is not null) HostedStatus = p.Status;
        SessionUpdated?.Invoke(this, EventArgs.Empty);
    });

    private async Task ResumeHostedIfNeededAsync()
    {
        // Resumes only a turn that started in this instance, and only when attached, hosted and
        // idle with the permit free at once.
        if (!_attached || !UsesHosted || !_hosted.HasPendingTurn ||
            !_hosted.PendingTurnStartedHere || IsBusy || !await _operation.WaitAsync(0).ConfigureAwait(true)) return;
        using var cts = new CancellationTokenSource();
        try
        {
            _sendCts = cts;
            // Raised before the await so the UI can show the busy state from the start.
            SessionUpdated?.Invoke(this, EventArgs.Empty);
            await _hosted.ResumeAsync(TryHostedClient(), Runner(), Progress(), Persist, cts.Token, Gate()).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Callers do not await this task, so failures are reported through HostedStatus
            // instead of being thrown.
            HostedStatus = HostedApiErrors.Describe(ex);
            // Text the server withdrew is kept for TakeWithdrawnDraft, and the status is prefixed
            // to say the message is back.
            if (ex is HostedApiException { WithdrawnText: { Length: > 0 } withdrawn })
            {
                _withdrawnDraft = withdrawn;
                HostedStatus = "Your earlier message was not sent and is back in the composer. " + HostedStatus;
            }
        }
        finally { _sendCts = null; _operation.Release(); SessionUpdated?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Returns null without a gateway URL or a sign-in. The owner is captured now, and the token
    /// getter returns null once the signed-in user differs, so this client never hands out another
    /// account's token.
    /// </summary>
    private static HostedAgentClient? TryHostedClient()
    {
        var url = HostedEndpoints.ResolveGatewayUrl();
        var owner = HostedRuntime.Session?.UserId;
        return string.IsNullOrWhiteSpace(url) || !HostedRuntime.IsSignedIn
            ? null
            : new HostedAgentClient(url, () =>
            {
                if (HostedRuntime.Session is not { } session || session.UserId != owner) return null;
                var token = session.AccessToken;
                return session.UserId == owner ? token : null;
            }, owner: owner);
    }

    private void OnToolExecuted(string toolName)
    {
        // Any tool name outside the read-only list raises ToolsMutated.
        if (IsMutationTool(toolName)) ToolsMutated?.Invoke(this, EventArgs.Empty);
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // Not awaited; failures inside the switch end up in HostedStatus.
        SwitchProjectAsync();
    }

    /// <summary>
    /// Order matters here. The busy flag goes up first, any running send is cancelled, and the
    /// switch awaits that cancel task, which may be one already under way. It then waits for the
    /// permit instead of refusing.
    /// </summary>
    private async Task SwitchProjectAsync()
    {
        _switching = true;
        Cancel();
        await _cancelTask.ConfigureAwait(true);
        await _operation.WaitAsync().ConfigureAwait(true);
        try
        {
            try
            {
                // The old chat is saved before _packagePath moves to the new project.
                Persist();
                _packagePath = AppSession.Current.Session?.PackagePath;
                var library = ChatSessionLibrary.Open(ChatSessionStore.Load(_packagePath), out var removed);
                // Chats the library dropped while opening have their files deleted on a
                // best-effort basis.
                foreach (var old in removed) DeleteChatFile(old.Id);
                lock (_libraryGate)
                {
                    _library = library;
                    _hosted = new HostedAgentConversation(library.Current);
                }
                HostedStatus = null;
            }
            catch (Exception ex)
            {
                lock (_libraryGate)
                {
                    // If loading fails, the controller falls back to an empty library so it still
                    // has a current chat.
                    _library = ChatSessionLibrary.Open([], out _);
                    _hosted = new HostedAgentConversation(_library.Current);
                }
                HostedStatus = "Could not load chat. " + ex.Message;
            }
        }
        finally
        {
            _switching = false;
            _operation.Release();
            SessionUpdated?.Invoke(this, EventArgs.Empty);
        }
        // Runs after the release because the resume needs the permit itself.
        await ResumeHostedIfNeededAsync().ConfigureAwait(true);
    }

    private void OnAccountChanged(object? sender, EventArgs e)
    {
        // Not awaited; the event below fires at once, and the refresh raises its own event when it
        // finishes.
        RefreshCatalogAsync();
        SessionUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Always saves the current chat to the current project path.
    /// </summary>
    private void Persist() => PersistTo(_packagePath, _hosted.Session);
    private static void PersistTo(string? path, ChatSession session)
    {
        if (string.IsNullOrEmpty(path)) return;
        lock (session.SyncRoot)
        {
            // A chat with no messages and no hosted metadata is not written, so new empty chats
            // create no file.
            if (session.Messages.Count == 0 && session.Hosted is null) return;
            ChatSessionStore.Save(path, session);
        }
    }

    /// <summary>In-app Anthropic tool schemas: the <c>mcp serve</c> catalog minus project-save tools.</summary>
    internal static IReadOnlyList<AnthropicToolSchema> InAppTools() =>
        AnthropicToolSchema.FromCatalog(McpToolRegistry.Tools
            .Where(t => ToolExecutor.ImplementedTools.Contains(t.Name) && !AgentToolGate.ProjectTools.Contains(t.Name))
            .Select(t => (t.Name, t.Description, (System.Text.Json.Nodes.JsonNode)t.InputSchema)));

    /// <summary>Per-tool consent for this conversation; set by the page before sending.</summary>
    public IAgentToolConsent? ToolConsent { get; set; }

    /// <summary>
    /// Built fresh on each call, so each send uses the ToolConsent set at that moment.
    /// </summary>
    private AgentToolGate Gate() => new(InAppToolNames, ToolConsent);
    /// <summary>
    /// The runner reports each executed tool to OnToolExecuted.
    /// </summary>
    private McpInProcessToolRunner Runner() => new(OnToolExecuted, InAppToolNames);

    /// <summary>
    /// Computed once when the type initializes, with ordinal comparison.
    /// </summary>
    internal static IReadOnlySet<string> InAppToolNames { get; } = InAppTools()
        .Select(t => t.Name).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Counts only user messages with no Origin and at least one non-blank text block.
    /// </summary>
    internal static bool IsVisibleUserMessage(AgentMessage m) =>
        m.Role == AgentMessageRole.User && m.Origin is null &&
        m.Blocks.Exists(b => b.Kind == "text" && !string.IsNullOrWhiteSpace(b.Text));

    private sealed class InlineProgress(Action<HostedTurnProgress> report) : IProgress<HostedTurnProgress>
    {
        public void Report(HostedTurnProgress value) => report(value);
    }

    /// <summary>
    /// Six names count as read-only; every other name, including unknown ones, counts as a
    /// mutation.
    /// </summary>
    private static bool IsMutationTool(string name) => name
        is not ("get_timeline" or "get_projects" or "get_project" or "list_tools" or "inspect_timeline" or "help");
}
