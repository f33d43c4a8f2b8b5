namespace Dalrenor.Core.Agent;

/// <summary>
/// Current-conversation store + tool-use loop.
///
/// <see cref="SendUserAsync"/> appends the user's turn, then loops: call the model;
/// if its turn ended for tool use, execute each requested tool through the injected
/// runner and feed the results back; stop when the model is done (or after
/// <c>maxIterations</c> rounds). Every message is appended to <see cref="Session"/>.
/// </summary>
public sealed class AgentConversation
{
    public const int DefaultMaxIterations = 8;

    public AgentConversation(ChatSession? session = null)
    {
        Session = session ?? new ChatSession();
    }

    public ChatSession Session { get; }

    public async Task SendUserAsync(
        string text,
        AnthropicClient client,
        IReadOnlyList<AnthropicToolSchema> tools,
        IToolRunner toolRunner,
        string? systemPrompt = null,
        int maxIterations = DefaultMaxIterations,
        CancellationToken cancellationToken = default,
        AgentToolGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(tools);
        ArgumentNullException.ThrowIfNull(toolRunner);

        // The gate admits only names from the offered tool list.
        HashSet<string> offered = tools
            .Select(t => t.Name)
            .ToHashSet(StringComparer.Ordinal);
        // A caller-supplied gate is still checked against this call's offered set, passed with
        // every admission.
        gate ??= new AgentToolGate(offered);

        // Fail fast with a typed error instead of letting the first request surface a
        // 401/missing-key response.
        if (!client.HasApiKey)
        {
            throw new AnthropicClientException(
                AnthropicClientErrorKind.MissingApiKey,
                "No Anthropic API key is set.");
        }

        // Trimming before the empty check means whitespace-only input adds nothing to the session
        // and calls no model.
        string userMessageText = text.Trim();
        if (userMessageText.Length == 0)
        {
            return;
        }

        Session.Messages.Add(AgentMessage.UserText(userMessageText));
        TouchTitle(userMessageText);
        TouchUpdated();

        // With no explicit prompt, operate in-app, with the skill index appended
        // when a read_skill tool is among the offered set.
        string system = string.IsNullOrWhiteSpace(systemPrompt)
            ? AgentInstructions.WithSkills(
                AgentInstructions.InApp,
                tools.Any(t => t.Name == "read_skill")
                    ? Dalrenor.Core.Agent.Skills.SkillLibrary.IndexSection()
                    : null)
            : systemPrompt!;
        // Values of zero or less still allow one model call.
        int cap = Math.Max(1, maxIterations);

        try
        {
            for (int iteration = 0; iteration < cap; iteration++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                AnthropicTurn turn = await client
                    .CompleteAsync(system, tools, Session.Messages, cancellationToken)
                    .ConfigureAwait(false);

                var assistantMessage = AgentMessage.Assistant(turn.Blocks.ToArray());
                Session.Messages.Add(assistantMessage);
                TouchUpdated();

                // Either signal counts, so a tool_use block is answered even if the stop reason
                // says otherwise.
                bool wantsToolUse = string.Equals(turn.StopReason, "tool_use", StringComparison.Ordinal)
                    || assistantMessage.Blocks.Exists(b => b.Kind == "toolUse");
                if (!wantsToolUse)
                {
                    break;
                }

                List<AgentContentBlock> toolUseBlocks = assistantMessage.Blocks
                    .Where(b => b.Kind == "toolUse")
                    .ToList();
                if (toolUseBlocks.Count == 0)
                {
                    break;
                }

                List<AgentContentBlock> results = new();
                try
                {
                    foreach (AgentContentBlock use in toolUseBlocks)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        string name = use.Name ?? "";
                        // An empty or whitespace input is sent as an empty JSON object so the gate
                        // and runner always receive valid JSON.
                        string inputJson = string.IsNullOrWhiteSpace(use.Input) ? "{}" : use.Input!;
                        AgentToolExecutionResult executed;
                        try
                        {
                            // Unoffered names and calls the gate rejects are
                            // refused (is_error) instead of running.
                            AgentToolAdmission admission = await gate
                                .AdmitAsync(name, inputJson, offered, cancellationToken)
                                .ConfigureAwait(false);
                            executed = admission.Allowed
                                ? await toolRunner.ExecuteAsync(
                                        admission.Name,
                                        admission.InputJson,
                                        cancellationToken)
                                    .ConfigureAwait(false)
                                : AgentToolExecutionResult.Error(admission.Refusal!);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation ends the WHOLE turn — it is never
                            // converted into a per-tool error that the loop would
                            // keep running through.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure becomes an is_error result, keeping every tool_use
                            // paired with a tool_result.
                            executed = AgentToolExecutionResult.Error(ex.Message);
                        }

                        results.Add(AgentContentBlock.ToolResult(
                            use.Id ?? "", executed.Content, executed.IsError));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Keep the results already produced this round; the uses that
                    // never ran are resolved as cancelled on the way out.
                    if (results.Count > 0)
                    {
                        // The partial results go in first so that the orphan resolver afterwards
                        // only adds cancelled entries for uses that never ran.
                        Session.Messages.Add(new AgentMessage
                        {
                            Role = AgentMessageRole.user,
                            Blocks = results,
                        });
                        TouchUpdated();
                    }

                    throw;
                }

                // Commit this round's paired results BEFORE the next model
                // call, so a later cancellation never leaves this round's
                // tool_use blocks unanswered in the history.
                Session.Messages.Add(new AgentMessage
                {
                    Role = AgentMessageRole.user,
                    Blocks = results,
                });
                TouchUpdated();
            }
        }
        catch (OperationCanceledException)
        {
            // Any cancellation inside the loop resolves orphans on the way out.
            ResolveOrphanToolUses("Cancelled");
            throw;
        }
    }

    /// <summary>
    /// The shared transcript invariant: every persisted <c>tool_use</c> must be
    /// paired with a <c>tool_result</c> in the IMMEDIATELY FOLLOWING user
    /// message, or the next request fails hard ("tool_use ids were found
    /// without tool_result blocks"). Each unresolved use (missing from its
    /// following message, in order) is inserted as an error result with
    /// <paramref name="reason"/>; resolved uses are left untouched. Static so
    /// any host or load path can run it over a raw session before the next
    /// request. No-op on an empty or fully paired session.
    /// </summary>
    internal static void ResolveOrphanToolUses(ChatSession session, string reason = "Cancelled")
    {
        ArgumentNullException.ThrowIfNull(session);

        // Forward walk: an insert only adds a message after the one just
        // scanned, so plain increment stays valid.
        for (int messageIndex = 0; messageIndex < session.Messages.Count; messageIndex++)
        {
            // Scanning continues past inserted messages; they are user messages and are skipped.
            AgentMessage message = session.Messages[messageIndex];
            if (message.Role != AgentMessageRole.assistant)
            {
                continue;
            }

            List<string> ids = message.Blocks
                .Where(b => b.Kind == "toolUse")
                .Select(b => b.Id ?? "")
                .Where(id => id.Length > 0)
                .ToList();
            if (ids.Count == 0)
            {
                continue;
            }

            // System messages between the assistant turn and its answer are skipped, and an
            // inserted answer lands right after them.
            int nextIndex = NextNonSystemIndex(session, messageIndex);
            // A following user message counts as the answer set only if it holds at least one tool
            // result; otherwise a new message is inserted ahead of it.
            bool hasPairedNext = nextIndex < session.Messages.Count
                && session.Messages[nextIndex].Role == AgentMessageRole.user
                && session.Messages[nextIndex].Blocks.Exists(b => b.Kind == "toolResult");

            HashSet<string> resolved = hasPairedNext
                ? session.Messages[nextIndex].Blocks
                    .Where(b => b.Kind == "toolResult")
                    .Select(b => b.ToolUseId ?? "")
                    .ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);

            List<string> unresolved = ids
                .Where(id => !resolved.Contains(id))
                .ToList();
            if (unresolved.Count == 0)
            {
                continue;
            }

            List<AgentContentBlock> inserted = unresolved
                .Select(id => AgentContentBlock.ToolResult(
                    id,
                    [AgentToolResultBlock.FromText(reason)],
                    true))
                .ToList();

            if (hasPairedNext)
            {
                // Partial answer set: prepend the NEW results ahead of the
                // existing paired ones.
                session.Messages[nextIndex].Blocks.InsertRange(0, inserted);
            }
            else
            {
                session.Messages.Insert(nextIndex, new AgentMessage
                {
                    Role = AgentMessageRole.user,
                    Blocks = inserted,
                });
            }
        }
    }

    private void ResolveOrphanToolUses(string reason) =>
        ResolveOrphanToolUses(Session, reason);

    private static int NextNonSystemIndex(ChatSession session, int after)
    {
        int index = after + 1;
        while (index < session.Messages.Count
            && session.Messages[index].Role == AgentMessageRole.system)
        {
            index++;
        }

        return index;
    }

    private void TouchTitle(string userText)
    {
        if (Session.Title == "New chat")
        {
            string flattened = userText.ReplaceLineEndings(" ").Trim();
            // Titles longer than 40 characters are cut to exactly 40; a surrogate pair at the
            // boundary may be split.
            Session.Title = flattened.Length <= 40 ? flattened : flattened[..40];
        }
    }

    private void TouchUpdated()
    {
        Session.UpdatedAt = DateTimeOffset.UtcNow;
    }
}
