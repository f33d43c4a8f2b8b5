/*
 * Predicts credit costs from JSON byte sizes. About three bytes count as one token, a fixed
 * context overhead is added, and the result is priced at the profile's rate tier and turned into
 * credits with a floor of five. CachedStepCall prices each step of a tool loop under prompt
 * caching, and Likely adds the steps into a low/high band. ForDraft builds the byte total for an
 * unsent message from the history, instructions, draft text, images and tool schemas, and Range
 * formats the band for display.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

public static class HostedEstimate
{
    public const int EnvelopeBytes = 352;
    private const int ContextOverhead = 2048;
    // Thinking off asks for a short answer; capped at 1024 tokens when the
    // route advertises no off capacity.
    private const int OffTypicalTokens = 1024;
    private const int ImageEntryBytes = 112;

    public static long StepCall(
        HostedAgentProfile profile, int typicalTokens, long inputBytes,
        long creditsPerUsd = 300)
    {
        // Example: 3000 bytes give 1000 + 2048 = 3048 tokens; at 3 and 15 USD per million with
        // 1000 output tokens, (9144 + 15000) / 1e6 = 0.024144 USD, times 300 is 7.24, which rounds
        // up to 8 credits.
        var inputTokens = (decimal)inputBytes / 3 + ContextOverhead;
        var tier = profile.RatesAt(inputTokens);
        var upstream = (inputTokens * tier.InputUsdPerMillion
            + typicalTokens * tier.OutputUsdPerMillion) / 1_000_000m;
        // A non-positive cost gives 0; any positive cost is charged at least 5 credits.
        return upstream <= 0 ? 0 : Math.Max(5, (long)decimal.Ceiling(upstream * creditsPerUsd));
    }

    /// <summary>A step's reservation. <paramref name="k"/> counts completed cached steps:
    /// the warming pass writes; later ones read.</summary>
    public static long CachedStepCall(
        HostedAgentProfile profile, int typicalTokens, long inputBytes, int k,
        int growthBytes = 16 * 1024, long creditsPerUsd = 300)
    {
        var cache = profile.PromptCache;
        // Without caching, step k is priced as a plain call on the input grown by k chunks.
        if (cache == null) // flat pricing, no caching
            return StepCall(profile, typicalTokens, inputBytes + (long)k * growthBytes,
                creditsPerUsd);
        // The tier is chosen from the grown size at step k, the same way StepCall would choose it.
        var tier = profile.RatesAt((decimal)(inputBytes + (long)k * growthBytes) / 3 + ContextOverhead);
        // Only a TTL of "1h" uses the one-hour write rate; any other value uses the five-minute
        // rate, and a non-positive rate falls back to the input rate.
        var write = cache.Ttl == "1h" ? tier.CacheWrite1hUsdPerMillion : tier.CacheWrite5mUsdPerMillion;
        if (write <= 0) write = tier.InputUsdPerMillion;
        // Step 0 writes the whole input to the cache; step k reads the prefix from the earlier
        // steps and writes one new chunk. Example: 30000 bytes, 16384 growth, k=2 reads 46384/3 ≈
        // 15461 tokens and writes about 5461; the context overhead is always billed at the plain
        // input rate.
        var tokens = k == 0
            ? (decimal)inputBytes / 3 * write
            : (decimal)(inputBytes + (k - 1) * (long)growthBytes) / 3 * tier.CacheReadUsdPerMillion
                + growthBytes / 3m * write;
        var upstream = (tokens + ContextOverhead * tier.InputUsdPerMillion
            + typicalTokens * tier.OutputUsdPerMillion) / 1_000_000m;
        return upstream <= 0 ? 0 : Math.Max(5, (long)decimal.Ceiling(upstream * creditsPerUsd));
    }

    /// <summary>Likely bounds: the first cached step, and the sum of the cached steps.</summary>
    public static (long Low, long High) Likely(
        HostedAgentProfile profile, int typicalTokens, long inputBytes, bool tools,
        int steps = 3, int growthBytes = 16 * 1024, long creditsPerUsd = 300)
    {
        var low = CachedStepCall(profile, typicalTokens, inputBytes, 0, growthBytes, creditsPerUsd);
        long high = 0;
        // Without tools only step 0 is summed, so low equals high; with tools at least one step is
        // summed.
        for (var k = 0; k < (tools ? Math.Max(1, steps) : 1); k++)
            high += CachedStepCall(profile, typicalTokens, inputBytes, k, growthBytes, creditsPerUsd);
        return (low, high);
    }

    /// <summary>
    /// Measures the history without any image policy.
    /// </summary>
    public static long HistoryBytes(IEnumerable<AgentMessage> history) =>
        Encoding.UTF8.GetByteCount(
            HostedHistory.ToQuoteMessages(history).ToJsonString());

    /// <summary>Measured history bytes for the active route. When the route takes
    /// image input, its image policies apply to tool captures and user attachments;
    /// otherwise no images are counted.</summary>
    public static long HistoryBytes(
        IEnumerable<AgentMessage> history, HostedAgentProfile? profile)
    {
        // Both policies stay null unless the route accepts image input; measurement uses the tool
        // policy, or the user policy when there is no tool policy.
        var images = profile is { ImageInput: true } ? profile.ImagePolicy : null;
        var user = profile is { ImageInput: true } ? profile.UserImagePolicy : null;
        return HostedImages.MeasuredBytes(
            HostedHistory.ToQuoteMessages(history, images, user), images ?? user);
    }

    public static long InstructionsBytes(IEnumerable<string> tools) =>
        Encoding.UTF8.GetByteCount(
            HostedHistory.InstructionsMessage(tools).ToJsonString());

    /// <summary>Low/high charge band for an unsent draft: low is the first cached
    /// step; high adds the further cached steps when tools are available. Null when
    /// the route does not use estimated holds, the rates are not known, or the
    /// route has no completion capacity for the effort.</summary>
    /// <param name="draft">Unsent user-message text.</param>
    /// <param name="attached">Attached tools whose schema bytes are counted.
    /// Null falls back to the full tool set.</param>
    /// <param name="images">Unsent draft images, counted with the route's user
    /// image policy when it has one.</param>
    public static (long Low, long High)? ForDraft(
        HostedAgentCatalog? catalog, HostedAgentProfile? profile, string effort,
        bool reasoningEnabled, long historyBytes, string draft, IReadOnlyCollection<string> tools,
        IReadOnlyCollection<string>? attached = null,
        IReadOnlyList<AgentImageAttachment>? images = null)
    {
        var policy = catalog?.BillingPolicy;
        // Any of these gaps means no band can be priced, so the draft gets no estimate.
        if (policy is not { EstimatedHolds: true } || profile == null ||
            profile.InputUsdPerMillion <= 0 || profile.OutputUsdPerMillion <= 0 ||
            profile.Completion == null || !profile.Completion.TryGetValue(effort, out var block))
        {
            return null;
        }
        // With reasoning off, use the route's off capacity or cap the typical answer.
        var typical = reasoningEnabled ? block.Typical
            : profile.CompletionOff?.Typical ?? Math.Min(block.Typical, OffTypicalTokens);
        var baseBytes = historyBytes + EnvelopeBytes + InstructionsBytes(tools) + 1;
        // && binds tighter than ||, so the user entry is counted for non-blank text, or for images
        // on a route with a user policy even when the text is empty.
        if (!string.IsNullOrWhiteSpace(draft) || images is { Count: > 0 } && profile.UserImagePolicy != null)
        {
            // Project the exact composer message: trimmed text and its attachment pixels.
            baseBytes += Encoding.UTF8.GetByteCount(new JsonObject
            {
                ["role"] = "user",
                ["content"] = draft.Trim(),
            }.ToJsonString()) + 1;
        }
        if (images is { Count: > 0 } && profile.UserImagePolicy != null)
        {
            foreach (var image in images)
            {
                // The image's token estimate is converted to bytes at three bytes per token and
                // added to the byte total, together with a fixed per-entry size.
                baseBytes += 3L * HostedImages.Tokens(
                    profile.UserImagePolicy, image.Width, image.Height) + ImageEntryBytes;
            }
        }
        // Attached-tool schema bytes, one separator byte per tool.
        foreach (var name in (IReadOnlyCollection<string>?)attached ?? tools)
            baseBytes += (catalog.ToolSchemaBytes?.GetValueOrDefault(name) ?? 0) + 1;
        // Whether more steps are counted depends on the full tool list, not on the attached list.
        return Likely(profile, typical, baseBytes, tools.Count > 0,
            policy.LikelySteps, policy.StepGrowthBytes, policy.CreditsPerUpstreamUsd);
    }

    /// <summary>The composer's integer-credit band for the UI: the low end rounds
    /// down and the high end rounds up to multiples of 5.</summary>
    public static string Range(long low, long high)
    {
        // Example: low 37 and high 42 give "35–45"; 40 and 40 give "40"; a negative low is clamped
        // to 0.
        var lower = Math.Max(0, low / 5 * 5);
        var upper = (high + 4) / 5 * 5;
        return lower < upper
            ? $"{lower.ToString("N0", CultureInfo.InvariantCulture)}–{upper.ToString("N0", CultureInfo.InvariantCulture)}"
            : upper.ToString("N0", CultureInfo.InvariantCulture);
    }
}
