namespace Dalrenor.Core.Agent;

/// <summary>
/// Display names for hosted catalogue identifiers. UI adds context, reasoning,
/// and quota details elsewhere; one-shot output keeps this name-only strings.
/// </summary>
public static class HostedModelNames
{
    /// <summary>
    /// Formats a catalogue row for inspection and docs.
    /// </summary>
    public static string Label(HostedAgentProfile profile)
    =>
        KnownLabel(profile.Id) ?? (string.IsNullOrWhiteSpace(profile.Model) ? (profile.Id) : (profile.Model));

    /// <summary>
    /// Ids without a known label are shown as they stand, so a new catalogue row still gets a
    /// readable if raw name.
    /// </summary>
    public static string LabelFor(string modelId)
        => KnownLabel(modelId) ?? (modelId);

    /// <summary>
    /// Matching is exact and case-sensitive; a prefixed id such as "anthropic/claude-opus-5" falls
    /// through to null.
    /// </summary>
    private static string? KnownLabel(string id) => id switch
    {
        "claude-opus-5.5" => "Claude Opus 5.5",
        "claude-opus-5" => "Claude Opus 5",
        "claude-sonnet-5.5" => "Claude Sonnet 5.5",
        "claude-sonnet-5" => "Claude Sonnet 5",
        "claude-haiku-5.5" => "Claude Haiku 5.5",
        "gpt-6.2-sol" => "GPT-6.2 Sol",
        "gpt-6.1-sol" => "GPT-6.1 Sol",
        "gpt-6.1-terra" => "GPT-6.1 Terra",
        "gpt-6-luna" => "GPT-6 Luna",
        "gemini-4-carbon" => "Gemini 4 Carbon",
        "gemini-4-neon" => "Gemini 4 Neon",
        "gemini-4-hydrogen" => "Gemini 4 Hydrogen",
        "gemini-4-argon" => "Gemini 4 Argon",
        "gemini-3.8-flash" => "Gemini 3.8 Flash",
        "muse-spark-1.3" => "Muse Spark 1.3",
        "kimi-k3.1-pro" => "Kimi K3.1 Pro",
        "grok-4.7" => "Grok 4.7",
        _ => null
    };

    /// <summary>
    /// Personal builds include models from every creator, so a flat recency list
    /// turns the picker into a stack of provider logos. Creator grouping gives the
    /// choice a name people already use; fixed creator order keeps patch rows from
    /// sliding across sections.
    /// </summary>
    public static string Creator(HostedAgentProfile profile)
    {
        // Author is the text before the first slash of Model, so an unprefixed model yields "" and
        // lands under "Other".
        string author = Author(profile);
        foreach ((string authorId, string label) in Creators)
            if (string.Equals(author, authorId, StringComparison.Ordinal))
                return label;
        // An author missing from Creators keeps its raw prefix as the section name, so unknown
        // makers get their own group.
        return author.Length == 0 ? ("Other") : (author);
    }

    /// <summary>
    /// Sections sort by creator rank, then by name; known makers come first in Creators order, and
    /// unknown makers share rank Creators.Length and fall back to ordinal name order.
    /// </summary>
    public static IReadOnlyList<(string Creator, IReadOnlyList<HostedAgentProfile> Models)> Grouped(
        IEnumerable<HostedAgentProfile> models)
    {
        // CreatorRank reads only the first model of a group, which holds because every model in a
        // group shares the same Creator label.
        return models
            .GroupBy(Creator, StringComparer.Ordinal)
            .OrderBy(static group => CreatorRank(group.First()))
            .ThenBy(static group => group.Key, StringComparer.Ordinal)
            .Select(group => (
                group.Key,
                (IReadOnlyList<HostedAgentProfile>)group
                    .OrderBy(ModelRank)
                    .ThenBy(static model => model.Id, StringComparer.Ordinal)
                    .ToList()))
            .ToList();
    }

    /// <summary>Models in the same order as the grouped picker rows.</summary>
    public static IEnumerable<HostedAgentProfile> InPickerOrder(IEnumerable<HostedAgentProfile> models)
        => Grouped(models).SelectMany(static group => group.Models);

    /// <summary>
    /// The effort new work starts at: "high" when the profile offers it,
    /// otherwise the profile's own default.
    /// </summary>
    public static string StartingEffort(HostedAgentProfile profile)
        => profile.Efforts.FirstOrDefault(static effort => string.Equals(
            effort, "high", StringComparison.OrdinalIgnoreCase)) ?? profile.DefaultEffort;

    /// <summary>
    /// Chooses the picker selection from the fetched catalogue; each host keeps
    /// only copy and its own focus step.
    /// </summary>
    public static HostedAgentProfile? DefaultFor(IEnumerable<HostedAgentProfile> models)
    {
        // Ordering first makes each fallback step below choose the first qualified row in picker
        // order, not in fetch order.
        List<HostedAgentProfile> ordered = InPickerOrder(models).ToList();
        // Tries the default id only if qualified, then any qualified row, then any row at all;
        // null only when the catalogue is empty.
        return ordered.FirstOrDefault(static m => m.Qualified && string.Equals(
                m.Id,
                DefaultModelId,
                StringComparison.Ordinal)) ??
               ordered.FirstOrDefault(static m => m.Qualified) ??
               ordered.FirstOrDefault();
    }

    /// <summary>
    /// A saved effort the profile offers wins; otherwise a chosen effort applies
    /// when the chat does not name a model; otherwise the starting effort.
    /// </summary>
    public static string EffortFor(HostedAgentProfile profile, string? savedEffort, bool chatNamesModel,
        string? choiceEffort)
    {
        // The saved effort is returned with its stored casing, not the profile's casing, since
        // matching ignores case.
        if (string.IsNullOrEmpty(savedEffort) == false && profile.Efforts.Contains(savedEffort, StringComparer.OrdinalIgnoreCase))
            return (savedEffort);
        // A chat that names its model ignores the chosen effort, so a choice made for another
        // model cannot leak in.
        if (!chatNamesModel && !string.IsNullOrWhiteSpace(choiceEffort)) {
            // The profile's own spelling is returned, so " HIGH " becomes the catalogue's "high"
            // when offered.
            string? chosen = profile.Efforts.FirstOrDefault(
                effort => string.Equals(effort, choiceEffort.Trim(), StringComparison.OrdinalIgnoreCase));
            if (chosen is not null) return chosen;
        }
        return StartingEffort(profile);
    }

    /// <summary>
    /// The marker names the choice without a second status surface: the applied
    /// runtime line in the rail already carries the next-request detail.
    /// </summary>
    public static string WithDefaultMark(string label)
        => label + " (default)";

    /// <summary>
    /// The saved id chooses a returned row by id or by model name; retired ids
    /// map to their successors. With nothing saved, the choice decides.
    /// </summary>
    public static HostedAgentProfile? Pick(IEnumerable<HostedAgentProfile> models,
        string? savedModelId, string? choiceId)
    {
        // A list is turned into a collection once so the several scans below do not re-enumerate a
        // lazy source.
        IReadOnlyCollection<HostedAgentProfile> list =
            models as IReadOnlyCollection<HostedAgentProfile> ?? models.ToList();
        // An empty saved id counts as nothing saved, but whitespace does not and goes on to match,
        // likely to nothing.
        string? saved = string.IsNullOrEmpty(savedModelId) ? null : savedModelId;
        if (saved is null) return ForChoice(list, choiceId);
        // Unlike ForChoice, a saved match ignores Qualified; the id is tried before the model
        // name, then the retired-id successors.
        HostedAgentProfile? found = list.FirstOrDefault(m => string.Equals(m.Id, saved, StringComparison.Ordinal))
            ?? list.FirstOrDefault(m => string.Equals(m.Model, saved, StringComparison.Ordinal))
            ?? (saved is "claude-opus-5" or "anthropic/claude-opus-5"
                    ? list.FirstOrDefault(m => m.Id == "claude-opus-5.5")
                    : saved is "claude-sonnet-5" or "anthropic/claude-sonnet-5"
                        ? list.FirstOrDefault(m => m.Id == "claude-sonnet-5.5")
                        : saved is "gpt-6.1-sol" or "openai/gpt-6.1-sol"
                            ? list.FirstOrDefault(m => m.Id == "gpt-6.2-sol")
                        : null);
        // Null when something was saved but neither it nor a successor is listed; this never falls
        // back to the choice or the default.
        return found;
    }

    /// <summary>
    /// A named default is never replaced by the fetched catalogue's own order;
    /// ordering only ever breaks a tie with nothing saved at all.
    /// </summary>
    public static HostedAgentProfile? ForChoice(IEnumerable<HostedAgentProfile> models, string? choiceId)
    {
        IReadOnlyCollection<HostedAgentProfile> list =
            models as IReadOnlyCollection<HostedAgentProfile> ?? models.ToList();
        if (!string.IsNullOrWhiteSpace(choiceId)) {
            // A choice counts only if its row is qualified; otherwise the default selection is
            // used.
            HostedAgentProfile? picked = list.FirstOrDefault(m => m.Qualified &&
                string.Equals(m.Id, choiceId, StringComparison.Ordinal));
            if (picked is not null) return picked;
        }
        return DefaultFor(list);
    }

    /// <summary>
    /// <see cref="HostedChoiceState.NotAvailable"/> separates a remembered but unlisted
    /// choice from a catalogue that is not known yet.
    /// </summary>
    public static HostedChoiceState ChoiceState(IEnumerable<HostedAgentProfile>? models, string? choiceId)
    {
        // No choice means Default even when the catalogue is null or empty.
        if (string.IsNullOrWhiteSpace(choiceId)) return HostedChoiceState.Default;
        List<HostedAgentProfile>? list = models?.ToList();
        // An empty list is treated like an unfetched one, so an empty catalogue never reports
        // NotAvailable.
        if (list is null || list.Count == 0) return HostedChoiceState.CatalogUnknown;
        return list.Any(m => m.Qualified && string.Equals(m.Id, choiceId, StringComparison.Ordinal))
            ? (HostedChoiceState.Available)
            : (HostedChoiceState.NotAvailable);
    }

    /// <summary>
    /// Catalogue ids keep Anthropic unprefixed while OpenRouter lists are
    /// creator/id. The prefix is an author, never the provider or execution path.
    /// </summary>
    private static string Author(HostedAgentProfile profile)
    {
        // A leading slash (index 0) gives "" too, so "/x" is treated as unprefixed.
        int slash = profile.Model.IndexOf('/');
        return slash <= 0 ? "" : profile.Model[..slash];
    }

    private static readonly (string Author, string Label)[] Creators =
    {
        ("anthropic", "Anthropic"),
        ("openai", "OpenAI"),
        ("google", "Google"),
        ("meta", "Meta"),
        ("moonshotai", "MoonshotAI"),
        ("x-ai", "SpaceXAI")
    };

    private static int CreatorRank(HostedAgentProfile profile)
    {
        string author = Author(profile);
        int rank = Array.FindIndex(Creators, c => string.Equals(c.Author, author, StringComparison.Ordinal));
        // Unknown authors rank after every listed creator, e.g. 6 with the six entries here.
        return rank < 0 ? (Creators.Length) : (rank);
    }

    // Display order is presentation only; a model absent from this list still appears.
    private static readonly string[] Order =
    {
        "claude-opus-5.5",
        "claude-opus-5",
        "claude-sonnet-5.5",
        "claude-sonnet-5",
        "claude-haiku-5.5",
        "gpt-6.2-sol",
        "gpt-6.1-sol",
        "gpt-6.1-terra",
        "gpt-6-luna",
        "gemini-4-carbon",
        "gemini-4-neon",
        "gemini-4-hydrogen",
        "gemini-4-argon",
        "gemini-3.8-flash",
        "muse-spark-1.3",
        "kimi-k3.1-pro",
        "grok-4.7"
    };

    private static int ModelRank(HostedAgentProfile profile)
    {
        int ordinal = Array.IndexOf(Order, profile.Id);
        // Unlisted ids get rank Order.Length and sort by id after the listed ones within their
        // group.
        return ordinal < 0 ? (Order.Length) : (ordinal);
    }

    public const string DefaultModelId = "claude-haiku-5.5";
}
