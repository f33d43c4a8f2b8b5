using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Agent;

/// <summary>The limits and rates a host advertises for one hosted runtime.</summary>
public sealed class HostedAgentCatalog
{
    public bool Configured { get; set; }
    public bool AcceptTurns { get; set; }
    public List<HostedAgentProfile> Models { get; set; } = [];
    public HostedBillingPolicy BillingPolicy { get; set; }
    public string[] Tools { get; set; } = [];
    public Dictionary<string, int> ToolSchemaBytes { get; set; }
    public HostedImagePolicy ToolResultImages { get; set; }

    /// <summary>Binds the host's advertised tools to schemas the current client implements.</summary>
    public string[] SelectTools(IEnumerable<string> localToolNames)
    {
        // A null tool list from the host is treated as offering nothing, so no tools are selected.
        // The ordinal comparer makes names case-sensitive.
        var offered = new HashSet<string>(Tools ?? [], StringComparer.Ordinal);
        // Order follows the local names, not the host's list, and a repeated local name appears
        // only once.
        return localToolNames.Where(offered.Contains).Distinct(StringComparer.Ordinal).ToArray();
    }
}

/// <summary>The hold policy a host advertises. Rates here are credits, not model tokens.</summary>
public sealed class HostedBillingPolicy
{
    /// <summary>Units per included dollar of expected upstream compute.</summary>
    public long CreditsPerUpstreamUsd { get; set; } = 300;

    /// <summary>The fixed authorization workers use when billing is estimated.</summary>
    public string Hold { get; set; }
    /// <summary>The most an ordinary estimated hold may authorize before the host requires a larger one.</summary>
    public long AutoHoldLimitCredits { get; set; }
    /// <summary>The work steps one estimated hold must budget before cumulative charging has evidence.</summary>
    public int HoldSteps { get; set; }
    /// <summary>The step most likely to fit one ordinary estimated hold.</summary>
    public int LikelySteps { get; set; } = 3;
    /// <summary>The Anthropic input bytes one model-step adds to a guaranteed request bound.</summary>
    public int StepGrowthBytes { get; set; } = 16 * 1024;
    /// <summary>The least an accepted cumulative turn may record.</summary>
    public long MinimumBillableTurnCredits { get; set; } = 5;
    /// <summary>Balance kept in reserve for an automatic estimated hold.</summary>
    public long BalanceHeadroomCredits { get; set; }

    /// <summary>
    /// Only the exact lowercase "estimated" turns on estimated holds; a null, missing or
    /// differently cased value reads as false.
    /// </summary>
    public bool EstimatedHolds => string.Equals(Hold, "estimated", StringComparison.Ordinal);
}

/// <summary>One hosted runtime actually served by this Workers deploy.</summary>
public sealed class HostedAgentProfile
{
    public string Id { get; set; } = "";
    public string Model { get; set; } = "";
    public string[] Efforts { get; set; } = [];
    public int MaxOutputTokens { get; set; }
    public bool Qualified { get; set; }
    public decimal InputUsdPerMillion { get; set; }
    public decimal OutputUsdPerMillion { get; set; }
    public string[] OffEfforts { get; set; } = [];
    public Dictionary<string, HostedCompletionCapacity> Completion { get; set; }
    public HostedCompletionCapacity CompletionOff { get; set; }
    public string DefaultEffort { get; set; } = "";
    public HostedPromptCache PromptCache { get; set; }
    public decimal CacheReadUsdPerMillion { get; set; }
    public decimal CacheWrite5mUsdPerMillion { get; set; }
    public decimal CacheWrite1hUsdPerMillion { get; set; }
    public List<HostedPriceTier> PriceTiers { get; set; }
    public bool ImageInput { get; set; }
    /// <summary>
    /// Not read from or written to JSON, so this has to be set in code after the profile is
    /// deserialized.
    /// </summary>
    [JsonIgnore]
    public HostedImagePolicy ImagePolicy { get; set; }

    /// <summary>The rates the upstream applies once a prompt crosses one of its price boundaries.</summary>
    public HostedPriceTier RatesAt(decimal promptTokens)
    {
        // Starts from the profile's base rates, so a model with no tiers, or a prompt below every
        // threshold, is priced at these.
        var rates = new HostedPriceTier
        {
            InputUsdPerMillion = InputUsdPerMillion,
            OutputUsdPerMillion = OutputUsdPerMillion,
            CacheReadUsdPerMillion = CacheReadUsdPerMillion,
            CacheWrite5mUsdPerMillion = CacheWrite5mUsdPerMillion,
            CacheWrite1hUsdPerMillion = CacheWrite1hUsdPerMillion
        };
        // Tiers are walked in ascending threshold order so the last one matched is the highest
        // threshold the prompt reaches, whatever order the host listed them in. A null tier list
        // counts as no tiers.
        foreach (var tier in (PriceTiers ?? []).OrderBy(item => item.MinPromptTokens))
        {
            // Thresholds are inclusive. With tiers at 0 and 200000, a 200000-token prompt gets the
            // 200000 tier and a 199999-token prompt gets the 0 tier.
            if (promptTokens >= tier.MinPromptTokens)
            {
                // The matched tier replaces every rate at once, so a rate the tier leaves at zero
                // is priced at zero rather than falling back to the base rate.
                rates = tier;
            }
        }

        // The result may be the tier object itself rather than a copy, so a caller that edits it
        // edits the profile's tier.
        return rates;
    }
}

/// <summary>The upstream rates declared for prompts at or above one eligibility threshold.</summary>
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

/// <summary>The concrete continuation a client asks the hosted runtime to price.</summary>
public sealed class HostedQuoteRequest
{
    public string Model { get; set; } = "";
    public string Effort { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a request that never sets it asks for reasoning.
    /// </summary>
    public bool ReasoningEnabled { get; set; } = true;
    public int MaxOutputTokens { get; set; }
    public JsonArray Messages { get; set; } = [];
    public string[] Tools { get; set; } = [];
    public long SpendingCapCredits { get; set; }
}

/// <summary>A short-lived signed quote the host must receive with the exact turn body.</summary>
public sealed class HostedQuote
{
    public Guid Id { get; set; }
    public long Cap { get; set; }
    public long CallBound { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public HostedQuoteEstimate Estimate { get; set; }
}

/// <summary>The billable upper bound plus the presentation path the host chose.</summary>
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
    /// These estimate fields are nullable, so the host may leave them out, and null means "not
    /// given" rather than zero.
    /// </summary>
    public long? LikelyLowCredits { get; set; }
    public long? LikelyHighCredits { get; set; }
    public long? HoldCredits { get; set; }
    public string HoldLimitedBy { get; set; }
    public long? AvailableCredits { get; set; }
    public long? MinimumHoldCredits { get; set; }
}

/// <summary>A host turn identity plus the upstream model declared for that turn.</summary>
public sealed class HostedTurn
{
    public Guid Id { get; set; }
    public string Status { get; set; }
    public string Model { get; set; }
    public string Effort { get; set; }
    public bool? ReasoningEnabled { get; set; }
    public long? Cap { get; set; }
    public long? Charge { get; set; }
    public string Error { get; set; }
    public bool UsageUnknown { get; set; }
    public bool CancelRequested { get; set; }
    public string StopReason { get; set; }
}

public sealed class HostedToolResult
{
    public string Id { get; set; } = "";
    public string Content { get; set; } = "";
    public List<HostedToolImage> Images { get; set; }
}

/// <summary>One decoded server-sent event; Sequence is the replay cursor a reconnect presents.</summary>
public readonly record struct HostedSseEvent(int Sequence, string Kind, JsonNode Data);

public sealed class HostedTurnProgress
{
    public string VisibleText { get; init; }
    public string Status { get; init; }
    public long? Charge { get; init; }
    public bool Pending { get; init; }
}
