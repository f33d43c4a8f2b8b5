/*
 * Defines the shapes a hosted assistant catalog, quote, turn and stream are read into with
 * System.Text.Json, plus two pieces of logic. HostedAgentCatalog.SelectTools narrows a client's
 * local tool names to those the catalog offers and may add the group loader.
 * HostedAgentProfile.RatesAt picks the per-million rates for a prompt size from the profile's base
 * rates and its PriceTiers. Members marked JsonIgnore are never filled by deserialization, so code
 * must assign them afterwards.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Agent;

public sealed class HostedAgentCatalog
{
    public bool Configured { get; set; }
    public bool AcceptTurns { get; set; }
    public HostedBillingPolicy BillingPolicy { get; set; }
    public Dictionary<string, int> ToolSchemaBytes { get; set; }
    public HostedImagePolicy ToolResultImages { get; set; }
    public HostedImagePolicy UserImages { get; set; }
    public HostedToolGroupSet ToolGroups { get; set; }
    public string[] SelectTools(IEnumerable<string> localToolNames)
    {
        // Tools can be null when the JSON sets it to null, so the fallback keeps the set empty
        // instead of throwing. Matching is ordinal, which makes it case-sensitive.
        HashSet<string> selected = new(Tools ?? [], StringComparer.Ordinal);
        // The order of localToolNames is kept and repeats are dropped. For example, with Tools [a,
        // b, L] and local names [b, a, b, c], this yields [b, a].
        List<string> result = localToolNames.Where(selected.Contains).Distinct(StringComparer.Ordinal).ToList();
        // The loader is appended only when at least one tool already matched, the catalog lists
        // it, and it is not already present. An empty selection therefore stays empty, and the
        // example above becomes [b, a, L] when Loader is L.
        if (result.Count > 0 && ToolGroups is { Loader.Length: > 0 } loaders
                && selected.Contains(loaders.Loader) && !result.Contains(loaders.Loader))
            result.Add(loaders.Loader);
        return result.ToArray();
    }
    public List<HostedAgentProfile> Models { get; set; } = [];
    public string[] Tools { get; set; } = [];
}

public sealed class HostedBillingPolicy
{
    public string Hold { get; set; }
    /// <summary>
    /// When the property is missing from the JSON, the deserializer leaves the initializer values
    /// here and below in place.
    /// </summary>
    public long CreditsPerUpstreamUsd { get; set; } = 300;
    public long MinimumBillableTurnCredits { get; set; } = 5;

    // Routing hints. Absent from older snapshots:
    // consumers fall back to their built-in heuristics.
    public long AutoHoldLimitCredits { get; set; }
    /// <summary>
    /// The comparison is exact and case-sensitive, so a null Hold, or any spelling other than
    /// "estimated", gives false.
    /// </summary>
    public bool EstimatedHolds => string.Equals(Hold, "estimated", StringComparison.Ordinal);
    public int LikelySteps { get; set; } = 3;
    public int StepGrowthBytes { get; set; } = 16 * 1024;
    public int HoldSteps { get; set; }
    public long BalanceHeadroomCredits { get; set; }
}

public sealed class HostedAgentProfile
{
    public string Id { get; set; } = "";
    public string Model { get; set; } = "";
    public int MaxOutputTokens { get; set; }
    public string[] Efforts { get; set; } = [];
    public string[] OffEfforts { get; set; } = [];
    public string DefaultEffort { get; set; } = "";

    // Defaults are zero/empty, which keeps an older snapshot readable
    // by consumers built against this shape.
    public bool Qualified { get; set; }
    public decimal InputUsdPerMillion { get; set; }
    public decimal OutputUsdPerMillion { get; set; }
    public Dictionary<string, HostedCompletionCapacity> Completion { get; set; }
    public HostedCompletionCapacity CompletionOff { get; set; }
    public HostedPromptCache PromptCache { get; set; }
    public decimal CacheReadUsdPerMillion { get; set; }
    public decimal CacheWrite5mUsdPerMillion { get; set; }
    public decimal CacheWrite1hUsdPerMillion { get; set; }
    public List<HostedPriceTier> PriceTiers { get; set; }

    /// <summary>
    /// Whether the model accepts image input. Absent/false means text-only.
    /// </summary>
    public bool ImageInput { get; set; }

    /// <summary>Limits for this model's tool-result images.</summary>
    [JsonIgnore]
    public HostedImagePolicy ImagePolicy { get; set; }

    /// <summary>Policy for user-attached images.</summary>
    [JsonIgnore]
    public HostedImagePolicy UserImagePolicy { get; set; }

    /// <summary>
    /// Like the two image policies above, this is skipped by the serializer, so it stays null until
    /// code assigns it.
    /// </summary>
    [JsonIgnore]
    public HostedToolGroupSet ToolGroups { get; set; }

    /// <summary>
    /// Rates for a turn of the given prompt size. The tier boundary is `>=`,
    /// matching the providers.
    /// </summary>
    public HostedPriceTier RatesAt(decimal promptTokens)
    {
        // When the input marker is crossed, every rate of that tier is
        // the charged rate.
        HostedPriceTier result = new()
        {
            InputUsdPerMillion = InputUsdPerMillion,
            OutputUsdPerMillion = OutputUsdPerMillion,
            CacheReadUsdPerMillion = CacheReadUsdPerMillion,
            CacheWrite5mUsdPerMillion = CacheWrite5mUsdPerMillion,
            CacheWrite1hUsdPerMillion = CacheWrite1hUsdPerMillion,
        };
        // Tiers are visited by ascending MinPromptTokens, and each tier whose minimum is at or
        // below the prompt replaces the result, so the highest qualifying tier wins whatever the
        // list order. With one tier at 200000, a prompt of 199999 gets the base rates and a prompt
        // of 200000 gets the tier. OrderBy is stable, so among tiers with equal minimums the later
        // one in the list wins. A null PriceTiers, or a prompt below every minimum, returns the
        // base rates.
        foreach (HostedPriceTier tier in (PriceTiers ?? []).OrderBy(t => t.MinPromptTokens))
            if (promptTokens >= tier.MinPromptTokens) result = tier;
        return result;
    }
}

public sealed class HostedPriceTier
{
    public int MinPromptTokens { get; set; }
    public decimal InputUsdPerMillion { get; set; }
    public decimal OutputUsdPerMillion { get; set; }
    public decimal CacheReadUsdPerMillion { get; set; }
    public decimal CacheWrite5mUsdPerMillion { get; set; }
    public decimal CacheWrite1hUsdPerMillion { get; set; }
}

public sealed class HostedPromptCache
{
    public string Type { get; set; } = "";

    public string Ttl { get; set; }
}

public sealed class HostedCompletionCapacity
{
    public int Target { get; set; }
    public int Floor { get; set; }
    public int Typical { get; set; }
}

public sealed class HostedQuoteRequest
{
    public string Model { get; set; } = "";
    public string Effort { get; set; } = "";
    public bool ReasoningEnabled { get; set; } = true;
    public int MaxOutputTokens { get; set; }
    public long SpendingCapCredits { get; set; }
    /// <summary>
    /// This starts as an empty array rather than null, so code that adds messages does not have to
    /// create it first.
    /// </summary>
    public JsonArray Messages { get; set; } = new();
    public string[] Tools { get; set; } = [];
}

public sealed class HostedQuote
{
    public Guid Id { get; set; }
    public long Cap { get; set; }
    public long CallBound { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public HostedQuoteEstimate Estimate { get; set; }
}

/// <summary>
/// Transparent arithmetic behind a quote's spend estimate.
/// Consumers display these values; they do not recompute production policy.
/// </summary>
public sealed class HostedQuoteEstimate
{
    public int WorkTokens { get; set; }
    public int FloorTokens { get; set; }
    public int FirstCallTokens { get; set; }
    public long TypicalCallCredits { get; set; }
    public long ReportReserveCredits { get; set; }
    public long MinimumCapCredits { get; set; }
    public long RequiredCapCredits { get; set; }
    public string ReportEffort { get; set; }
    public int MaxCalls { get; set; }
    public int MaxTools { get; set; }

    /// <summary>
    /// These are nullable, so a value that is absent from the JSON reads as null rather than zero.
    /// </summary>
    public long? LikelyLowCredits { get; set; }
    public long? LikelyHighCredits { get; set; }
    public long? HoldCredits { get; set; }
    public string HoldLimitedBy { get; set; }
    public long? AvailableCredits { get; set; }
    public long? MinimumHoldCredits { get; set; }
}

public sealed class HostedTurn
{
    public Guid Id { get; set; }
    /// <summary>queued, running, cancelling, succeeded, failed, or cancelled.</summary>
    public string Status { get; set; }
    public string Model { get; set; }
    public string Effort { get; set; }
    /// <summary>
    /// Nullable like Cap and Charge below, so a missing value stays distinguishable from false or
    /// zero.
    /// </summary>
    public bool? ReasoningEnabled { get; set; }
    public long? Cap { get; set; }
    public long? Charge { get; set; }
    public string Error { get; set; }
    public bool UsageUnknown { get; set; }
    public bool CancelRequested { get; set; }
    /// <summary>
    /// The model's own reason for ending the turn, such as stop, length,
    /// or refusal.
    /// </summary>
    public string StopReason { get; set; }

}

public sealed class HostedToolResult
{
	public string Id { get; set; } = "";
	public string Content { get; set; } = "";
    public List<HostedToolImage> Images { get; set; }
}
/// <summary>One wire-format SSE event from a hosted turn stream.</summary>
public readonly record struct HostedSseEvent(int Sequence, string Kind, JsonNode Data);

/// <summary>Client-side view of a hosted turn's progress.</summary>
public sealed class HostedTurnProgress
{
    /// <summary>
    /// The init-only setters let these values be set only while the object is created, including by
    /// the deserializer.
    /// </summary>
    public string VisibleText { get; init; }
    public string Status { get; init; }
    public long? Charge { get; init; }
    public bool Pending { get; init; }
}
