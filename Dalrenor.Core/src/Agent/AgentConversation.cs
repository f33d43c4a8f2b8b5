/*
 * Drives one user turn: it validates and appends the user message, then alternates model calls and
 * tool execution until a response holds no tool calls or the step cap is reached. Every change to
 * Session.Messages goes through Mutate, which takes the session's SyncRoot lock, stamps UpdatedAt
 * and then fires onUpdate outside the lock. CompleteAsync snapshots the messages, streams text
 * into a placeholder assistant message and then swaps in the final blocks. On cancellation
 * ResolveOrphanToolUses answers unresolved tool calls, and the finally block clears
 * ProviderContent on every message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrenor.Core.Agent;

/// <summary>
/// Runs one agent chat turn against the agent endpoint: sends the conversation through
/// the selected client, executes any tool calls the assistant asks for through the
/// host-provided runner, and loops until the model answers without asking for a tool.
/// Logic only - no UI dependencies; testable with a fake transport.
/// </summary>
public sealed class AgentConversation
{
    public const int DefaultMaxIterations = 20;

    /// <summary>
    /// The closing turn's verdict, stated by Dalrenor and not negotiable with the
    /// model. Without it a model that was cut off decides for itself, and nothing
    /// keeps it from announcing a finished task at the last step.
    /// </summary>
    public static string StepLimitInstruction(int steps)
        => $"[Dalrenor] Stop working now: this chat reached its limit of {steps} steps for one message. "
         + "Do not call tools or start new edits. In a short reply to the user, state (1) what was changed "
         + "or verified, counting only what tool results confirm, (2) what remains unfinished, and (3) any "
         + "decision the user needs to make. If a tool result is missing or unclear, say that outcome is uncertain.";

    public AgentConversation(ChatSession? session = null) => Session = session ?? new ChatSession();

    public ChatSession Session { get; }

    /// <summary>
    /// Sends the user text (plus any attached pictures) and runs the tool-loop. The
    /// result is accessible through <see cref="Session.Messages"/>; progress is delivered via
    /// <paramref name="onUpdate"/> after every model response and every batch of
    /// tool results. Cancellation leaves no false tool result in the saved session:
    /// uncompleted tool_use blocks get a synthetic cancelled result so the session
    /// stays replayable.
    /// </summary>
    public async Task SendUserAsync(string text, IAgentChatClient client,
        IReadOnlyList<AnthropicToolSchema> tools, IToolRunner toolRunner,
        string? systemPrompt = null, int maxIterations = DefaultMaxIterations,
        CancellationToken cancellationToken = default, AgentToolGate? gate = null,
        IReadOnlyList<AgentImageAttachment>? images = null, Action? onUpdate = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(tools);
        ArgumentNullException.ThrowIfNull(toolRunner);

        // The declarations the runner sends to the model are also the maximum authority
        // this conversation path exposes for the turn: an unoffered tool cannot be injected
        // by an inconsistent client/runner pair. A caller may supply a narrower
        // gate, but nothing may widen beyond this set.
        HashSet<string> offered = tools.Select(t => t.Name).ToHashSet(StringComparer.Ordinal);
        gate ??= new AgentToolGate(offered);

        // Checked before anything is added, so a missing key leaves the session unchanged.
        if (!client.HasApiKey)
            throw new AnthropicClientException(AnthropicClientErrorKind.MissingApiKey,
                "No API key is set for chat on your own key.");

        var trimmed = text.Trim();
        // An empty image list counts as none, so blank text with zero images returns below without
        // touching the session.
        IReadOnlyList<AgentImageAttachment>? attached = images is { Count: > 0 } ? images : null;

        if (trimmed.Length == 0 && attached == null) return;

        // Rejected before they touch the session: a message that reaches it with a bad
        // picture cannot be sent again, and every turn after it would fail the same way.
        if (attached != null)
        {
            // Both checks throw before Mutate runs, so a rejected message is never stored.
            if (attached.Count > 4)
                throw new AnthropicClientException(AnthropicClientErrorKind.InvalidRequest,
                    $"A message can carry up to {4} images.");
            if (attached.Any(i => !ChatImageLimits.IsValid(i)))
                throw new AnthropicClientException(AnthropicClientErrorKind.InvalidRequest,
                    "An attached image could not be read as a PNG or JPEG. Remove it and attach it again.");
        }

        Mutate(onUpdate, () =>
        {
            Session.Messages.Add(AgentMessage.User(trimmed, attached));
            // When the text is empty, attached is non-null, because the early return above ruled
            // out empty text with no images.
            TouchTitle(trimmed.Length > 0 ? trimmed : HostedAgentConversation.AttachmentTitle(attached!.Count));
        });

        // The app owns its operating manual and the suffix (the installed-skill list) - passing systemPrompt lets a host
        // use its own prompt instead.
        var system = string.IsNullOrWhiteSpace(systemPrompt)
            ? AgentInstructions.WithSkills(AgentInstructions.InApp,
                tools.Any(t => t.Name == "read_skill")
                    ? Skills.SkillLibrary.IndexSection()
                    : null)
            : systemPrompt;

        // A zero or negative maxIterations still allows one step: cap 1 gives one model call, and
        // if that call asks for tools they run, followed by the closing call.
        var cap = Math.Max(1, maxIterations);

        try
        {
        // Each step is one model call plus the tools it requested, so with the default of 20 there
        // are at most 20 tool rounds and one tool-free closing call.
        for (var iter = 0; iter < cap; iter++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Execute tools if the model asked for any. Every tool_use materialized in
            // this response becomes exactly one complete user{toolResult...} batch for
            // the same iteration; if cancellation stops the model stream, the ordinary
            // orphan repair below supplies one cancelled result for each tool_use.
            var completedResponse = await CompleteAsync(client, system, tools, false, null, onUpdate, cancellationToken)
                .ConfigureAwait(false);

            // CompleteAsync has already added the assistant message, so these tool uses are in the
            // transcript before any of them runs.
            var toolUses = completedResponse.Blocks.Where(b => b.Kind == "toolUse").ToList();

            if (toolUses.Count == 0) 
                break;

            // One toolResult per use, in the order the model listed them.
            var results = new List<AgentContentBlock>();

            try
            {
                foreach (var use in toolUses)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var name = use.Name ?? "";
                    // Blank input becomes "{}", so the gate and the runner always receive JSON
                    // object text.
                    var input = string.IsNullOrWhiteSpace(use.Input) ? "{}" : use.Input!;

                    AgentToolExecutionResult result;
                    try
                    {
                        var admission = await gate.AdmitAsync(name, input, offered, cancellationToken).ConfigureAwait(false);
                        // A refusal becomes an error result, not an exception, so the model sees
                        // why the call was refused and the loop goes on.
                        result = admission.Allowed
                            ? await toolRunner.ExecuteAsync(admission.Name, admission.InputJson, cancellationToken).ConfigureAwait(false)
                            : AgentToolExecutionResult.Error(admission.Refusal);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown rather than turned into an error result, so it
                        // reaches the batch handler below.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failure while admitting or running the call is an error result for
                        // this call, keeping the call's original id in the batch.
                        result = AgentToolExecutionResult.Error(ex.Message);
                    }

                    // A missing id is stored as an empty string; the orphan pass ignores uses
                    // without an id, so such a pair is never matched there.
                    results.Add(AgentContentBlock.ToolResult(use.Id ?? "", result.Content, result.IsError));
                }
            }
            catch (OperationCanceledException)
            {
                // The partial batch is saved so that finished tool work survives. The outer
                // handler then puts cancelled results for the remaining uses at the front of this
                // same message.
                if (results.Count > 0)
                    Mutate(onUpdate, () => Session.Messages.Add(new AgentMessage { Role = AgentMessageRole.user, Blocks = results }));

                // Do not issue an exit recap: the repair path below completes any unresolved
                // calls so the session stays replayable without implying user rejection.
                throw;
            }

            // Appended straight after the assistant message, the adjacency ResolveOrphanToolUses
            // relies on to see the uses as answered.
            Mutate(onUpdate, () => Session.Messages.Add(new AgentMessage { Role = AgentMessageRole.user, Blocks = results }));

            // The last step was spent acting, so the model never saw the results above.
            // Its closing turn goes out with no tools and a standing order, so the next
            // message arrives as an answer rather than a silently interrupted turn.
            if (iter == cap - 1)
            {
                // The closing response is not inspected; CompleteAsync has already dropped any
                // toolUse blocks from it.
                cancellationToken.ThrowIfCancellationRequested();
                await CompleteAsync(client, system, tools, toolsOff: true,
                    instruction: StepLimitInstruction(cap), onUpdate, cancellationToken).ConfigureAwait(false);
            }
        }
        }
        catch (OperationCanceledException)
        {
            // Tool/result updates that succeeded before the cancellation keep their results.
            // Only a tool_use that never received a final result gets the synthetic cancelled
            // entry, while the original caller still observes the cancellation.
            Mutate(onUpdate, () => ResolveOrphanToolUses("Cancelled"));
            // Rethrown after the repair, so the caller still observes the cancellation.
            throw;
        }
        finally
        {
            // Full-fidelity provider values are for immediate replay only. Drop any that a
            // cancelled or completed turn left on a message.
            Mutate(onUpdate, () =>
            {
                // Runs on success, on cancellation and on other exceptions, and clears every
                // message in the session, not only this turn's.
                foreach (var message in Session.Messages)
                    message.ProviderContent = null;
            });
        }
    }

    private async Task<AgentMessage> CompleteAsync(IAgentChatClient client, string system,
        IReadOnlyList<AnthropicToolSchema> tools, bool toolsOff, string? instruction,
        Action? onUpdate, CancellationToken cancellationToken)
    {
        List<AgentMessage> snapshot;
        // The client gets its own copy, so messages the streaming callback adds during the call do
        // not alter the list being sent.
        lock (Session.SyncRoot)
            snapshot = Session.Messages.ToList();

        // Stays null until the first non-empty text delta; the callback sets it, and the code
        // after the await reads it.
        AgentMessage? streaming = null;
        var request = new AgentChatRequest
        {
            System = system,
            Tools = tools,
            Messages = snapshot,
            ToolsOff = toolsOff,
            FinalInstruction = instruction,
            OnTextDelta = part =>
            {
                // Skipping empty deltas means no empty assistant message is created for them.
                if (part.Length == 0) return;
                Mutate(onUpdate, () =>
                {
                    if (streaming == null)
                    {
                        streaming = AgentMessage.Assistant(AgentContentBlock.FromText(""));
                        Session.Messages.Add(streaming);
                    }
                    // The placeholder holds exactly one text block until the final blocks replace
                    // it.
                    streaming.Blocks[0].Text += part;
                });
            },
        };
        // If this call throws, including on cancellation, a streamed placeholder stays in the
        // session with the text received so far.
        var turn = await client.CompleteAsync(request, cancellationToken).ConfigureAwait(false);

        // With tools forcibly off a formatted tool call cannot be acted on, so it must
        // not linger in the transcript as raw text the model then imitates.
        var blocks = toolsOff
            ? turn.Blocks.Where(b => b.Kind != "toolUse").ToList()
            : turn.Blocks.ToList();

        AgentMessage? assistant = null;
        Mutate(onUpdate, () =>
        {
            if (streaming != null)
            {
                // The final blocks replace the streamed text wholesale, so the message keeps its
                // position while its content matches the response.
                streaming.Blocks = blocks;
                assistant = streaming;
            }
            else
            {
                assistant = AgentMessage.Assistant(blocks.ToArray());
                Session.Messages.Add(assistant);
            }
            // Values captured for exactly this model response. They are never synthesized
            // for local canonical blocks and never replayed to another provider.
            assistant.ProviderContent = toolsOff ? null : turn.ProviderContent;
        });
        // Mutate runs the action synchronously, so assistant is always set here.
        return assistant!;
    }

    private void Mutate(Action? onUpdate, Action mutation)
    {
        lock (Session.SyncRoot)
        {
            // The mutation and the timestamp share one lock hold, so a reader taking SyncRoot sees
            // both or neither.
            mutation();
            Session.UpdatedAt = DateTimeOffset.UtcNow;
        }
        // Invoked after the lock is released, so a handler never runs while holding it.
        onUpdate?.Invoke();
    }

    /// <summary>
    /// Gives every assistant tool_use with no following tool_result a synthetic
    /// cancelled result, so the session stays replayable after a cancelled turn.
    /// Orphan use ids are answered inside the existing immediately following
    /// tool-result message, or in a new tool-result message inserted there when
    /// none follows.
    /// </summary>
    internal static void ResolveOrphanToolUses(ChatSession session, string reason = "Cancelled")
    {
        ArgumentNullException.ThrowIfNull(session);
        // The count is read again on each pass because an insert below grows the list; an inserted
        // user message is then skipped as not assistant.
        for (var i = 0; i < session.Messages.Count; i++)
        {
            if (session.Messages[i].Role != AgentMessageRole.assistant) continue;
            var toolUses = session.Messages[i].Blocks
                .Where(b => b.Kind == "toolUse")
                .Select(b => b.Id ?? "")
                .Where(id => id.Length > 0)
                .ToList();
            if (toolUses.Count == 0) continue;

            var next = NextNonSystemIndex(session, i);
            // Only the first non-system message after the assistant counts. Example: uses a and b,
            // with the next user message holding only a's result, puts a cancelled result for b at
            // index 0 of that message.
            var hasToolResultMessage = next < session.Messages.Count
                && session.Messages[next].Role == AgentMessageRole.user
                && session.Messages[next].Blocks.Exists(b => b.Kind == "toolResult");

            var resolved = hasToolResultMessage
                ? session.Messages[next].Blocks
                    .Where(b => b.Kind == "toolResult")
                    .Select(b => b.ToolUseId ?? "")
                    .ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);

            var orphans = toolUses.Where(id => !resolved.Contains(id)).ToList();
            if (orphans.Count == 0) continue;

            var synthetic = orphans
                .Select(id => AgentContentBlock.ToolResult(id, [AgentToolResultBlock.FromText(reason)], true))
                .ToList();

            // Synthetic results go in front of existing ones; otherwise a new user message is
            // inserted right after the assistant and any system messages.
            if (hasToolResultMessage)
                session.Messages[next].Blocks.InsertRange(0, synthetic);
            else
                session.Messages.Insert(next,
                    new AgentMessage { Role = AgentMessageRole.user, Blocks = synthetic });
        }
    }

    private void ResolveOrphanToolUses(string reason) =>
        ResolveOrphanToolUses(Session, reason);

    private static int NextNonSystemIndex(ChatSession session, int after)
    {
        var j = after + 1;
        while (j < session.Messages.Count && session.Messages[j].Role == AgentMessageRole.system) j++;
        // Returns Count when only system messages follow, so Insert then appends at the end.
        return j;
    }

    private void TouchTitle(string userText)
    {
        // Only the default title is replaced, so the first message names the chat and later
        // messages leave it alone.
        if (Session.Title == "New chat")
        {
            var clean = userText.ReplaceLineEndings(" ").Trim();
            // Truncated to 40 characters, so a 55-character prompt keeps only its first 40 as the
            // title.
            Session.Title = clean.Length <= 40 ? clean : clean[..40];
        }
    }
}
