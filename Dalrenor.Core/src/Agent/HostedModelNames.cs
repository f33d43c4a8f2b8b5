/*
 * Turns hosted catalog profiles into what the agents picker shows and what a chat starts with.
 * Labels come from a fixed ID table, with fallbacks to the profile's model name and then its ID.
 * Groups come from the vendor prefix of the profile's model field, mapped through Creators, while
 * the Creators and Order arrays set group order and in-group order. Grouped feeds InPickerOrder,
 * which feeds DefaultFor, and ForChoice and Pick fall back on that. All state is static and
 * read-only, so the methods can be called in any order.
 */
namespace Dalrenor.Core.Agent;

// The single source of presentation truth for hosted-agent model IDs:
// the person-facing category labels show what a model *is* (its
// generation and flavor). The agents picker reads from here.
public static class HostedModelNames
{
    // The recommended model a chat starts on when it qualifies.
    public const string DefaultModelId = "claude-haiku-5.5";

    // The creator groups of the flat picker: which creator stands behind
    // each catalog author, and in what order the picker lists them.
    private static readonly (string Author, string Creator)[] Creators =
    [
        ("anthropic", "Anthropic"),
        ("openai", "OpenAI"),
        ("google", "Google"),
        ("meta", "Meta"),
        ("moonshotai", "MoonshotAI"),
        ("x-ai", "SpaceXAI"),
        ("z-ai", "Z.ai")
    ];

    // The recommended order of models inside their creator groups.
    private static readonly string[] Order =
    [
        "claude-fable-5.2", "claude-opus-5.5", "claude-opus-4.6", "claude-opus-5",
        "claude-sonnet-5.5", "claude-sonnet-5", "claude-haiku-5.5",
        "gpt-6.2-astra", "gpt-6.2-sol", "gpt-6.1-sol", "gpt-6.1-terra", "gpt-6-luna",
        "gemini-4-carbon", "gemini-4-neon", "gemini-4-hydrogen", "gemini-4-argon", "gemini-3.8-flash",
        "muse-spark-1.3", "muse-ember",
        "kimi-k3.1-pro",
        "grok-4.7",
        "glm-5.4"
    ];

    /// <summary>
    /// The person-facing label of a fetched catalog profile: a known
    /// model's curated category name, else the profile's own model
    /// name, then the raw ID as the last resort.
    /// </summary>
    public static string Label(HostedAgentProfile profile)
    {
        // A known ID wins even over a non-blank model name, so ID "gpt-6-luna" gives "GPT-6 Luna".
        // An unknown ID with a blank model field shows the ID itself.
        return KnownLabel(profile.Id) ?? (string.IsNullOrWhiteSpace(profile.Model) ? profile.Id : profile.Model);
    }

    /// <summary>The known category label for a model ID, else the ID itself.</summary>
    public static string LabelFor(string modelId)
    {
        return KnownLabel(modelId) ?? modelId;
    }

    /// <summary>
    /// Matches IDs exactly and case-sensitively. It returns null, not the ID, for an unknown model,
    /// so each caller chooses its own fallback.
    /// </summary>
    private static string? KnownLabel(string id) => id switch
    {
        "claude-fable-5.2" => "Claude Fable 5.2",
        "claude-opus-5.5" => "Claude Opus 5.5",
        "claude-opus-4.6" => "Claude Opus 4.6",
        "claude-opus-5" => "Claude Opus 5",
        "claude-sonnet-5.5" => "Claude Sonnet 5.5",
        "claude-sonnet-5" => "Claude Sonnet 5",
        "claude-haiku-5.5" => "Claude Haiku 5.5",
        "gpt-6.2-astra" => "GPT-6.2 Astra",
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
        "muse-ember" => "Muse Ember",
        "kimi-k3.1-pro" => "Kimi K3.1 Pro",
        "grok-4.7" => "Grok 4.7",
        "glm-5.4" => "GLM-5.4",
        _ => null
    };

    /// <summary>
    /// A model's picker group — the company that makes it (Anthropic
    /// Claude, OpenAI GPT, Google Gemini…). From the profile's model
    /// author, mapped through the known-makers table; an author the
    /// table does not name groups by itself, and one with no author
    /// groups as "Other" rather than vanishing.
    /// </summary>
    public static string Creator(HostedAgentProfile profile)
    {
        // Uses the private Author reader, which looks only at the model field and keeps its case,
        // rather than AuthorFor with its lowercasing and name-prefix guesses.
        string author = Author(profile);
        // Scans the table in order, so model "openai/gpt-6-luna" yields author "openai" and
        // creator "OpenAI".
        foreach (var (a, creator) in Creators)
        {
            if (string.Equals(author, a, StringComparison.Ordinal))
            {
                return creator;
            }
        }
        // An unmapped author such as "somevendor" becomes its own group under that exact string. A
        // model field with no vendor prefix lands in "Other".
        return author.Length > 0 ? author : "Other";
    }

    /// <summary>
    /// The provider author of a profile: read from its model name first,
    /// then from its ID.
    /// </summary>
    public static string AuthorFor(HostedAgentProfile? profile)
    {
        if (profile == null)
        {
            return "";
        }
        // The model field wins when it yields an author. The ID is read only when the model field
        // gives "", so a blank model with ID "grok-4.7" gives "x-ai".
        string byModel = AuthorFor(profile.Model);
        return byModel.Length > 0 ? byModel : AuthorFor(profile.Id);
    }

    public static string AuthorFor(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return "";
        }
        // Trimming first means " openai/gpt-6-luna " still splits at the slash.
        string m = modelId.Trim();
        int slash = m.IndexOf('/');
        if (slash > 0)
        {
            // The vendor part is lowercased, so "OpenAI/gpt-x" gives "openai", matching the
            // Creators keys.
            return m[..slash].ToLowerInvariant();
        }
        // Bare IDs are lowercased before the prefix checks, so "Claude-Opus-5" still maps to
        // "anthropic".
        string bare = m.ToLowerInvariant();
        if (bare.StartsWith("claude-", StringComparison.Ordinal))
        {
            return "anthropic";
        }
        if (bare.StartsWith("gpt-", StringComparison.Ordinal))
        {
            return "openai";
        }
        if (bare.StartsWith("gemini-", StringComparison.Ordinal))
        {
            return "google";
        }
        if (bare.StartsWith("muse-", StringComparison.Ordinal))
        {
            return "meta";
        }
        if (bare.StartsWith("kimi-", StringComparison.Ordinal) || bare.StartsWith("moonshot-", StringComparison.Ordinal))
        {
            return "moonshotai";
        }
        if (bare.StartsWith("grok-", StringComparison.Ordinal))
        {
            return "x-ai";
        }
        // An unrecognized prefix yields "" rather than null, so callers can test Length.
        return bare.StartsWith("glm-", StringComparison.Ordinal) ? "z-ai" : "";
    }

    /// <summary>
    /// Creator groups in a stable order — the table's creators first
    /// (Anthropic, OpenAI, Google, Meta...), groups absent from a given
    /// catalog omitted — with models recommended-first inside each.
    /// </summary>
    public static IReadOnlyList<(string Creator, IReadOnlyList<HostedAgentProfile> Models)> Grouped(
        IEnumerable<HostedAgentProfile> models)
    {
        // Each group is ranked by its first member's author. Unknown creators all rank after the
        // table and are ordered by group name, so the order is the same on every call.
        return models
            .GroupBy(Creator, StringComparer.Ordinal)
            .OrderBy(group => CreatorRank(group.First()))
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => (group.Key,
                (IReadOnlyList<HostedAgentProfile>)group.OrderBy(ModelRank).ThenBy(model => model.Id, StringComparer.Ordinal).ToList()))
            .ToList();
    }

    /// <summary>The flat picker order: creator groups, recommended-first inside each.</summary>
    public static IEnumerable<HostedAgentProfile> InPickerOrder(IEnumerable<HostedAgentProfile> models)
    {
        // Flattening keeps the group order, so the result is the same sequence the picker shows.
        return Grouped(models).SelectMany(group => group.Models);
    }

    /// <summary>
    /// The effort a qualification starts at: "high" where the model
    /// offers it, else the catalog-declared default.
    /// </summary>
    public static string StartingEffort(HostedAgentProfile profile)
    {
        // Returns the catalog's own spelling of "high", so "High" stays "High". Without such an
        // entry, DefaultEffort is returned unchanged.
        return profile.Efforts.FirstOrDefault(e => string.Equals(e, "high", StringComparison.OrdinalIgnoreCase))
            ?? profile.DefaultEffort;
    }

    /// <summary>
    /// The model a chat starts on: the recommended model when it
    /// qualifies, else the first qualified model in picker order,
    /// else the first model at all.
    /// </summary>
    public static HostedAgentProfile? DefaultFor(IEnumerable<HostedAgentProfile> models)
    {
        // Ordering first makes both fallbacks pick the earliest model in picker order rather than
        // in catalog order.
        var ordered = InPickerOrder(models).ToList();
        // The last tier is reached only when no model qualifies, and it then returns the first
        // model in picker order. An empty catalog gives null.
        return ordered.FirstOrDefault(m => m.Qualified && string.Equals(m.Id, DefaultModelId, StringComparison.Ordinal))
            ?? ordered.FirstOrDefault(m => m.Qualified)
            ?? ordered.FirstOrDefault();
    }

    /// <summary>
    /// The effort a chat runs at: the remembered effort when this model
    /// offers it, else — when the chat does not name its model — the
    /// choice's effort when the model offers it, else the starting effort.
    /// </summary>
    public static string EffortFor(
        HostedAgentProfile profile,
        string? savedEffort,
        bool chatNamesModel,
        string? choiceEffort)
    {
        // The saved effort is compared ignoring case but returned as saved and untrimmed, so
        // "HIGH" stays "HIGH" when the model offers "high".
        if (savedEffort is { Length: > 0 } saved
            && profile.Efforts.Contains(saved, StringComparer.OrdinalIgnoreCase))
        {
            return saved;
        }
        // When the chat names its model, the choice's effort is skipped entirely. Otherwise the
        // choice is trimmed and the catalog's spelling is returned, so " medium " matches and
        // returns "medium".
        if (!chatNamesModel
            && !string.IsNullOrWhiteSpace(choiceEffort)
            && profile.Efforts.FirstOrDefault(e =>
                    string.Equals(e, choiceEffort.Trim(), StringComparison.OrdinalIgnoreCase)) is { } chosen)
        {
            return chosen;
        }
        // Reached when neither value is offered by this model, such as a saved "max" on a model
        // whose Efforts lack it.
        return StartingEffort(profile);
    }

    /// <summary>A label marked as the default value.</summary>
    public static string WithDefaultMark(string label) => label + " (default)";

    /// <summary>
    /// The model a saved profile actually runs. Without a saved model the
    /// choice decides. Otherwise the saved model is matched by catalog ID,
    /// then by provider model field; a retired ID is forwarded to its
    /// successor when the catalog carries it. When nothing matches, no
    /// model is returned.
    /// </summary>
    public static HostedAgentProfile? Pick(
        IEnumerable<HostedAgentProfile> models,
        string? savedModelId,
        string? choiceId)
    {
        // Materializes only when the input is not already a collection, since up to four
        // FirstOrDefault passes follow.
        IReadOnlyCollection<HostedAgentProfile> all = models as IReadOnlyCollection<HostedAgentProfile>
            ?? models.ToList();
        string? wanted = savedModelId;
        // Only null or "" counts as no saved model. A whitespace-only value goes on to matching.
        if (wanted is not { Length: > 0 })
        {
            return ForChoice(all, choiceId);
        }
        // The exact ID match ignores Qualified, so a saved model is kept even when it does not
        // qualify.
        HostedAgentProfile? exact = all.FirstOrDefault(m => string.Equals(m.Id, wanted, StringComparison.Ordinal));
        if (exact != null)
        {
            return exact;
        }
        // Lets a saved provider name such as "anthropic/claude-opus-5" find the profile whose
        // model field carries it.
        HostedAgentProfile? byModelField = all.FirstOrDefault(m => string.Equals(m.Model, wanted, StringComparison.Ordinal));
        if (byModelField != null)
        {
            return byModelField;
        }
        // Both bare and vendor-prefixed retired names map to the bare successor ID, so
        // "openai/gpt-6.1-sol" becomes "gpt-6.2-sol".
        string? migrated = wanted switch
        {
            "claude-opus-5" or "anthropic/claude-opus-5" => "claude-opus-5.5",
            "claude-sonnet-5" or "anthropic/claude-sonnet-5" => "claude-sonnet-5.5",
            "gpt-6.1-sol" or "openai/gpt-6.1-sol" => "gpt-6.2-sol",
            _ => null
        };
        // The successor is looked up by ID only and is used only when the catalog has it.
        // Qualified is not checked here either.
        if (migrated != null)
        {
            HostedAgentProfile? resolved = all.FirstOrDefault(
                m => string.Equals(m.Id, migrated, StringComparison.Ordinal));
            if (resolved != null)
            {
                return resolved;
            }
        }
        // Unlike ForChoice, an unmatched saved model does not fall back to the default.
        return null;
    }

    /// <summary>
    /// The model a choice names: the qualified catalog model with the
    /// choice's ID, else the default model of the catalog.
    /// </summary>
    public static HostedAgentProfile? ForChoice(
        IEnumerable<HostedAgentProfile> models,
        string? choiceId)
    {
        // Materializes the input the same way Pick does, so DefaultFor below receives a
        // collection.
        IReadOnlyCollection<HostedAgentProfile> all = models as IReadOnlyCollection<HostedAgentProfile>
            ?? models.ToList();
        // A blank choice skips the lookup and goes straight to the catalog default.
        if (!string.IsNullOrWhiteSpace(choiceId))
        {
            // Only a qualified model can satisfy the choice. An unqualified match falls through to
            // DefaultFor.
            HostedAgentProfile? chosen = all.FirstOrDefault(m =>
                m.Qualified && string.Equals(m.Id, choiceId, StringComparison.Ordinal));
            if (chosen != null)
            {
                return chosen;
            }
        }
        return DefaultFor(all);
    }

    /// <summary>
    /// Whether a choice can name a catalog model: no choice at all, no
    /// catalog loaded yet, a qualified model with the choice's ID, or none.
    /// </summary>
    public static HostedChoiceState ChoiceState(
        IEnumerable<HostedAgentProfile>? models,
        string? choiceId)
    {
        // A blank choice returns Default before the catalog is looked at, so even a null catalog
        // yields Default here.
        if (string.IsNullOrWhiteSpace(choiceId))
        {
            return HostedChoiceState.Default;
        }
        var loaded = models?.ToList();
        // Null and empty catalogs both count as not yet loaded. Otherwise the same qualified-ID
        // test as ForChoice decides between Available and NotAvailable.
        return loaded == null || loaded.Count == 0
            ? HostedChoiceState.CatalogUnknown
            : loaded.Any(m => m.Qualified && string.Equals(m.Id, choiceId, StringComparison.Ordinal))
                ? HostedChoiceState.Available
                : HostedChoiceState.NotAvailable;
    }

    /// <summary>The provider author of a model: the "vendor" in "vendor/model".</summary>
    private static string Author(HostedAgentProfile profile)
    {
        // A slash at index 0, or no slash, gives "", so "/x" and "claude-opus-5" both have no
        // author. The prefix keeps its case.
        int slash = profile.Model.IndexOf('/');
        return slash <= 0 ? "" : profile.Model[..slash];
    }

    /// <summary>The company's ordinal in the known-makers table; unknown creators trail it.</summary>
    private static int CreatorRank(HostedAgentProfile profile)
    {
        string author = Author(profile);
        // Unknown authors, including "", rank at Creators.Length, which is 7, after every listed
        // creator.
        int index = Array.FindIndex(Creators, c => string.Equals(c.Author, author, StringComparison.Ordinal));
        return index >= 0 ? index : Creators.Length;
    }

    private static int ModelRank(HostedAgentProfile profile)
    {
        // Unlisted IDs rank at Order.Length, so they follow every recommended model in their
        // group.
        int index = Array.IndexOf(Order, profile.Id);
        return index >= 0 ? index : Order.Length;
    }
}
