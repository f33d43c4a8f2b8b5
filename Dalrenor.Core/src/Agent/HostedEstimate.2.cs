using System.Globalization;
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

// The credit estimator for a hosted turn: holds are estimates, settlement charges the actual usage.
public static class HostedEstimate
{
    // The gateway's fixed accounting frame added to every request's input bytes.
    public const int EnvelopeBytes = 352;

    private const int ContextOverhead = 2048;
    private const int OffTypicalTokens = 1024;

    // ONE model step's hold, priced with the profile's rates at that step's modeled input size
    // and rounded up to whole credits (never below the minimum hold).
    public static long StepCall(HostedAgentProfile profile, int typicalTokens, long inputBytes,
        long creditsPerUsd = 300)
    {
        // Input is modeled at three bytes per token plus a fixed context allowance; 30,000 bytes
        // gives 10,000 + 2,048 = 12,048 tokens.
        var inputTokens = (decimal)inputBytes / 3m + ContextOverhead;
        var rates = profile.RatesAt(inputTokens);
        var usd = (inputTokens * rates.InputUsdPerMillion + typicalTokens * rates.OutputUsdPerMillion)
                  / 1_000_000m;
        // Any nonzero cost holds at least 5 credits; a zero cost holds nothing.
        return usd > 0m
            ? Math.Max(5, (long)Math.Ceiling(usd * creditsPerUsd))
            : 0;
    }

    // A prompt-cached model step's hold: the k-th step's fresh input (the whole input on the
    // first step) is written at the cache-write rate, the resent history reads at the cache-read
    // rate, all at the rates for this step's modeled input size. Without a cache policy this is
    // StepCall over the cumulative bytes.
    public static long CachedStepCall(HostedAgentProfile profile, int typicalTokens, long inputBytes,
        int k, int growthBytes = 16384,
        long creditsPerUsd = 300)
    {
        var cache = profile.PromptCache;
        if (cache is null)
            return StepCall(profile, typicalTokens, inputBytes + (long)k * growthBytes,
                creditsPerUsd);
        // Rates are picked at the cumulative size: step k has grown by k × growthBytes.
        var inputTokens = ((decimal)inputBytes + (long)k * growthBytes) / 3m + ContextOverhead;
        var rates = profile.RatesAt(inputTokens);
        var write = cache.Ttl == "1h" ? rates.CacheWrite1hUsdPerMillion : rates.CacheWrite5mUsdPerMillion;
        // A profile without a cache-write rate is priced at its plain input rate.
        if (write <= 0m) write = rates.InputUsdPerMillion;
        var fresh = k == 0 ? inputBytes / 3m : growthBytes / 3m;
        // From step 1 on, the read part is everything sent before this step's growth; with 30,000
        // bytes and k = 2 that is (30,000 + 16,384) / 3 tokens.
        var read = k == 0 ? 0m : (inputBytes + (long)(k - 1) * growthBytes) / 3m;
        var usd = (fresh * write + read * rates.CacheReadUsdPerMillion
                   + ContextOverhead * rates.InputUsdPerMillion
                   + typicalTokens * rates.OutputUsdPerMillion) / 1_000_000m;
        return usd > 0m
            ? Math.Max(5, (long)Math.Ceiling(usd * creditsPerUsd))
            : 0;
    }

    // The estimate's two ends: the first step alone and the likely turn (one hold per possible
    // model step when tools are offered).
    public static (long Low, long High) Likely(HostedAgentProfile profile, int typicalTokens,
        long inputBytes, bool tools, int steps = 3, int growthBytes = 16384,
        long creditsPerUsd = 300)
    {
        var first = CachedStepCall(profile, typicalTokens, inputBytes, 0, growthBytes, creditsPerUsd);
        long high = 0;
        // Without tools only one step is counted, so low and high are equal; with tools at least
        // one step is counted even if steps is zero or less.
        for (var k = 0; k < (tools ? Math.Max(1, steps) : 1); k++)
            high += CachedStepCall(profile, typicalTokens, inputBytes, k, growthBytes, creditsPerUsd);
        return (first, high);
    }

    // The encoded bytes of the history array exactly as the quote request sends it.
    public static long HistoryBytes(IEnumerable<AgentMessage> history)
        => System.Text.Encoding.UTF8.GetByteCount(
            HostedHistory.ToQuoteMessages(history).ToJsonString());

    // Profile-aware history bytes: image parts are measured through the profile's image policy.
    public static long HistoryBytes(IEnumerable<AgentMessage> history, HostedAgentProfile? profile)
    {
        var images = profile is { ImageInput: true } ? profile.ImagePolicy : null;
        return HostedImages.MeasuredBytes(HostedHistory.ToQuoteMessages(history, images), images);
    }

    public static long InstructionsBytes(IEnumerable<string> tools)
        => System.Text.Encoding.UTF8.GetByteCount(
            HostedHistory.InstructionsMessage(tools).ToJsonString());

    // The estimate of a drafted turn as a range. Returns null when the policy does not show
    // estimates, the rates or the completion capacity are unknown.
    public static (long Low, long High)? ForDraft(HostedAgentCatalog? catalog,
        HostedAgentProfile profile, string? effort, bool reasoningEnabled, long historyBytes,
        string? draft, IReadOnlyCollection<string> tools)
    {
        var policy = catalog?.BillingPolicy;
        if (policy is null || !policy.EstimatedHolds
            || profile is null || profile.InputUsdPerMillion <= 0m || profile.OutputUsdPerMillion <= 0m
            || profile.Completion is null
            || !profile.Completion.TryGetValue(effort, out var capacity))
            return null;
        // With reasoning off: the profile's off capacity, else the on capacity capped at 1,024.
        var offTypicalTokens = profile.CompletionOff?.Typical ?? System.Math.Min(capacity.Typical, OffTypicalTokens);
        var effectiveTypical = reasoningEnabled ? capacity.Typical : offTypicalTokens;

        // The trailing 1 and the per-item 1s below count the separators between JSON array items.
        var inputBytes = historyBytes + EnvelopeBytes + InstructionsBytes(tools) + 1;
        if (!string.IsNullOrWhiteSpace(draft))
            inputBytes += System.Text.Encoding.UTF8.GetByteCount(new JsonObject
            {
                ["role"] = "user",
                ["content"] = draft.Trim(),
            }.ToJsonString()) + 1;
        foreach (var tool in tools)
            // The catalog's per-tool schema bytes; unknown tools count none.
            inputBytes += (catalog?.ToolSchemaBytes?.GetValueOrDefault(tool) ?? 0) + 1;
        return Likely(profile, effectiveTypical, inputBytes, tools.Count > 0,
            policy.LikelySteps, policy.StepGrowthBytes, policy.CreditsPerUpstreamUsd);
    }

    // A 5-credit-step range: 0–5 / 25–30.
    public static string Range(long low, long high)
    {
        // Low is rounded down and high up to multiples of 5; low 27 and high 28 give "25–30".
        var down = Math.Max(0, low / 5 * 5);
        var up = (high + 4) / 5 * 5;
        return down < up
            ? string.Create(CultureInfo.InvariantCulture, $"{down:N0}–{up:N0}")
            : string.Create(CultureInfo.InvariantCulture, $"{up:N0}");
    }
}
