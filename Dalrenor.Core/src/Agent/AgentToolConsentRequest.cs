namespace Dalrenor.Core.Agent;

/// <summary>A proposed tool call awaiting the user's yes or no. The display
/// fields carry everything the card shows.</summary>
public sealed class AgentToolConsentRequest
{
    /// <summary>
    /// Internal, so only this assembly creates requests; the Id is assigned here and is what an
    /// AgentToolApproval refers back to.
    /// </summary>
    internal AgentToolConsentRequest(string toolName, string inputJson, AgentToolConsentKind kind,
        string title, string action, string summary,
        IReadOnlyList<KeyValuePair<string, string>> details, string note)
    {
        ToolName = toolName;
        InputJson = inputJson;
        Kind = kind;
        Title = title;
        Action = action;
        Summary = summary;
        Details = details;
        Note = note;
    }

    /// <summary>
    /// A fresh Guid per instance, so two requests for the same tool and input are still told apart
    /// by their approvals.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string ToolName { get; }
    public string InputJson { get; }
    public AgentToolConsentKind Kind { get; }
    public string Title { get; }
    /// <summary>The card's accept button's own words — names what will be
    /// spent or written (e.g. "Spend credits", "Start export").</summary>
    public string Action { get; }
    public string Summary { get; }
    public IReadOnlyList<KeyValuePair<string, string>> Details { get; }
    /// <summary>An optional one-sentence caveat shown under the details
    /// (e.g. the provider billing the user's key pays, not Dalrenor).</summary>
    public string Note { get; }

    // A request is answered at most once: a second answer must not reach
    // an already consumed request.
    private int _used;
    /// <summary>
    /// The atomic exchange gives true to only the first caller, even when approvals race on several
    /// threads; every later call gets false.
    /// </summary>
    internal bool TryConsume() => Interlocked.Exchange(ref _used, 1) == 0;
}
