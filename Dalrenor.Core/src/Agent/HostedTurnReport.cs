namespace Dalrenor.Core.Agent;

using Dalrenor.Core.Account;

// What a stopped hosted turn did, built from evidence the turn already kept: the transcript after the user's
// request and which tool calls settled.  There is no model call and no guess about intent, so it is never wrong in
// those two ways, but it is not complete either: it can say what ran, not why a tool refused or whether a refused
// call changed the project, and a call left without a result is reported as unconfirmed rather than as done.
public static class HostedTurnReport
{
    public enum StepState { Done, Failed, Unconfirmed }

    public enum Outcome { Completed, None, Partial, Uncertain }

    public sealed record Step(string Id, string Name, string Input, bool ReadOnly, StepState State);

    public const string Origin = "dalrenor";

    // The tools that only read.  A name that prefix-matches one of these verbs (for example a hypothetical
    // get_account_credit_balance) is also classed read-only — a bounded, accepted false positive versus omitting
    // a future read-only tool.
    public static bool IsReadOnly(string name) =>
        name.StartsWith("get_", StringComparison.Ordinal)
        || name.StartsWith("list_", StringComparison.Ordinal)
        || name.StartsWith("inspect_", StringComparison.Ordinal)
        || name is "search_media" or "validate_timeline" or "read_skill";

    // The turn's steps in the order the model made them.  The transcript holds the whole conversation, so the part
    // that belongs to this turn is what follows the user's request: the message with the request's id, or, when
    // that message is not found, the last user message that carries text.  Only the model's own calls are asked
    // about.  A call that was not recorded as executed or has no result yet is unconfirmed, so a turn that stops
    // waiting says it cannot tell rather than guessing.
    public static IReadOnlyList<Step> Steps(ChatSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var hosted = session.Hosted ?? new HostedChatMetadata();
        var transcript = session.Messages;
        // Finds where this turn begins. If neither the request id nor a user text message is
        // found, start stays -1 and Skip(0) scans the whole transcript.
        int start = hosted.UserMessageId is { } user ? transcript.FindIndex(m => m.Id == user) : -1;
        if (start < 0)
        {
            start = transcript.FindLastIndex(
                m => m.Role == AgentMessageRole.user && m.Blocks.Any(b => b.Kind == "text"));
        }

        // Results are gathered from every message after the start, whatever its origin. If an id
        // has more than one result, the last one seen wins.
        var results = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var block in transcript.Skip(start + 1).SelectMany(m => m.Blocks))
        {
            if (block.Kind == "toolResult" && block.ToolUseId is { } id)
            {
                results[id] = block.IsError == true;
            }
        }

        var steps = new List<Step>();
        // Only messages with no Origin count as the model's own. A tool use whose id is already
        // listed is skipped, so the first occurrence keeps its place and state.
        foreach (var block in transcript.Skip(start + 1).Where(m => m.Origin is null).SelectMany(m => m.Blocks))
        {
            if (block.Kind != "toolUse" || block.Id is not { } id
                || steps.Exists(s => s.Id == id))
            {
                continue;
            }
            var name = block.Name ?? "tool";
            // A call needs both an executed record and a result to be Done or Failed. Being
            // executed with no result yet still counts as Unconfirmed.
            var state = !hosted.ExecutedToolIds.Contains(id)
                ? StepState.Unconfirmed
                : results.TryGetValue(id, out var failed) ? (failed ? StepState.Failed : StepState.Done) : StepState.Unconfirmed;
            // A missing input is shown as "{}", so Shorten and the step line always have text.
            steps.Add(new Step(id, name, block.Input ?? "{}", IsReadOnly(name), state));
        }
        return steps;
    }

    // Only the editing steps decide the outcome: any unconfirmed one makes it uncertain, any completed one makes it
    // done or partly done depending on whether the turn finished.
    public static Outcome Classify(IReadOnlyList<Step> steps, bool finished)
    {
        // Read-only steps are dropped first, so a turn with only checks, or no steps at all,
        // classifies as None.
        var edits = steps.Where(s => !s.ReadOnly).ToArray();
        // Uncertain is tested before Done on purpose. One unconfirmed edit outweighs any number of
        // completed ones.
        if (edits.Any(s => s.State == StepState.Unconfirmed))
        {
            return Outcome.Uncertain;
        }
        if (edits.Any(s => s.State == StepState.Done))
        {
            return finished ? Outcome.Completed : Outcome.Partial;
        }
        // Also reached when every edit failed. Build tells that case apart by counting failures.
        return Outcome.None;
    }

    // What a stopped hosted turn did, named in plain words.
    public static string Build(ChatSession session, string status)
    {
        var hosted = session.Hosted ?? new HostedChatMetadata();
        var steps = Steps(session);
        // A turn counts as finished only when it succeeded with neither a stop reason nor a recovery error.
        var finished = status == "succeeded" && hosted.StopReason is null && hosted.RecoveryError is null;
        var lines = new List<string>
        {
            status switch
            {
                "canceled" or "cancelled" => "Dalrenor report: this turn was cancelled.",
                "expired" => "Dalrenor report: this turn ran out of time.",
                _ when finished => "Dalrenor report: this turn finished.",
                _ => "Dalrenor report: this turn stopped before the task was finished.",
            },
        };
        // LastError is used only when there is no recovery error or stop reason. "user_cancel"
        // gets no Why line, since the heading already says the turn was cancelled.
        var stopped = hosted.RecoveryError ?? hosted.StopReason ?? hosted.LastError;
        if (hosted.RecoveryError is { Length: > 0 } unapplied)
        {
            // A recovery error is shown as written, not passed through HostedApiErrors.Describe.
            lines.Add("Why: " + unapplied);
        }
        else if (stopped is { Length: > 0 } && stopped != "user_cancel")
        {
            lines.Add("Why: " + HostedApiErrors.Describe(null, stopped, null));
        }

        var edits = steps.Where(s => !s.ReadOnly).ToArray();
        var done = edits.Count(s => s.State == StepState.Done);
        var failed = edits.Count(s => s.State == StepState.Failed);
        var unconfirmed = edits.Count(s => s.State == StepState.Unconfirmed);
        // Uses the same finished flag as the heading, so the outcome line and the heading always
        // agree.
        lines.Add(Classify(steps, finished) switch
        {
            Outcome.Uncertain => "Outcome uncertain: " + Count(unconfirmed,
                "editing step") + " may have changed the project but could not be confirmed. Check the project before continuing."
                 + (done > 0 ? " " + Count(done, "other editing step") + " completed." : ""),
            Outcome.Partial => "Partly done: " + Count(done, "editing step") + " completed before the turn stopped.",
            Outcome.Completed => "Done: " + Count(done, "editing step") + " completed.",
            _ when failed > 0 => "No confirmed changes: " + Count(failed, "editing step") + " reported an error.",
            _ => "No project changes: no editing tool ran.",
        });
        AddSteps(lines, "Completed", edits.Where(s => s.State == StepState.Done));
        AddSteps(lines, "Reported an error", edits.Where(s => s.State == StepState.Failed));
        AddSteps(lines, "Not confirmed, check the project", edits.Where(s => s.State == StepState.Unconfirmed));

        // GroupBy keeps the order in which each name first appears. Three calls to list_clips
        // become "list_clips ×3".
        var read = steps.Where(s => s.ReadOnly)
            .GroupBy(s => s.Name)
            .Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key).ToArray();
        if (read.Length > 0)
        {
            lines.Add("Checked: " + string.Join(", ", read) + ".");
        }
        // Every outcome other than a clean finish, including a cancelled or expired turn, gets the
        // follow-up hint.
        if (!finished)
        {
            lines.Add("Not done: the rest of the request. Your message and any completed steps are kept; "
                + "send a follow-up to continue.");
        }
        lines.Add(Charges(hosted));
        return string.Join("\n", lines);
    }

    public static string Charges(HostedChatMetadata hosted)
    {
        var spent = hosted.HoldCredits ?? hosted.SpendingCapCredits;
        // The held amount is shown only beside a positive charge.
        var held = spent is { } h ? $" (held {h})" : "";
        string line = hosted.LastChargeCredits is { } charged
            ? charged > 0 ? $"Charges: {charged} credits{held}." : "Charges: no credits charged."
            : "Charges: the final charge is still pending.";
        return hosted.UsageUnknown
            ? line + " Some usage could not be confirmed; a charge never exceeds the credits held."
            : line;
    }

    private static void AddSteps(List<string> lines, string label, IEnumerable<Step> steps)
    {
        // Each step is its name plus a one-line input, so a multi-line JSON input cannot break the
        // report's line structure.
        var named = steps.Select(s => s.Name + " " + Shorten(s.Input)).ToArray();
        if (named.Length > 0)
        {
            lines.Add(label + ": " + string.Join("; ", named) + ".");
        }
    }

    private static string Shorten(string input)
    {
        var one = input.ReplaceLineEndings(" ").Trim();
        // Input longer than 80 characters keeps its first 77 plus an ellipsis, so a 200-character
        // input shows as 78 characters.
        return one.Length <= 80 ? one : one[..77] + "…";
    }

    /// <summary>
    /// Only exactly 1 is singular: "1 editing step", while 0 and 2 give "0 editing steps" and "2
    /// editing steps".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? "1 " + noun : $"{n} {noun}s";
}
