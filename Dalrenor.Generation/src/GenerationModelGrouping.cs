namespace Dalrenor.Generation;

/// <summary>
/// How the composer lists models: whether a model can run without source media, which model a kind starts on,
/// which operation a media model starts on, and the sections of the model picker.
/// </summary>
public static class GenerationModelGrouping
{
    public const string NeedsReferencesTitle = "Needs references";

    /// <summary>True when every operation of the model that can run needs at least one source image.</summary>
    public static bool RequiresReferences(HostedImageCatalog catalog, HostedImageProfile model)
    {
        var usable = model.Operations.Where(o => catalog.IsAvailable(model, o.Operation)).ToList();
        return usable.Count > 0 && usable.All(o => o.MinInputs > 0);
    }

    /// <summary>True when every operation of the model that can run has a source slot it can't run without.</summary>
    public static bool RequiresReferences(HostedMediaCatalog catalog, HostedMediaProfile model)
    {
        var usable = model.Operations.Where(o => catalog.IsAvailable(model, o.Operation)).ToList();
        return usable.Count > 0 && usable.All(NeedsSources);
    }

    /// <summary>True when the provider's model names an input role it needs at least once.</summary>
    public static bool RequiresReferences(CatalogEntry model) =>
        model.Inputs?.Values.Any(inputs => inputs.Any(i => i.Min > 0)) == true;

    /// <summary>The media model a kind starts on: the first of its category that can run, else the first of it.</summary>
    public static string? PreferredDefaultModelId(HostedMediaCatalog catalog, GenerationKind kind)
    {
        var category = kind.ToString().ToLowerInvariant();
        var models = catalog.Models.Where(m => m.Category == category).ToList();
        return (models.FirstOrDefault(m => m.Operations.Any(o => catalog.IsAvailable(m, o.Operation)))
            ?? models.FirstOrDefault())?.Id;
    }

    /// <summary>
    /// The operation a media model runs: the current one when the user chose it, else one that can run and
    /// takes sources exactly when sources are attached, else the current one or the first that can run.
    /// </summary>
    public static HostedMediaOperationProfile? PreferredOperation(HostedMediaCatalog? catalog,
        HostedMediaProfile profile, string? currentOperation, bool hasReferences, bool preserveOperation)
    {
        var current = profile.Operation(currentOperation);
        if (preserveOperation && current is not null) return current;
        var usable = profile.Operations.Where(o => catalog?.IsAvailable(profile, o.Operation) ?? o.Available).ToList();
        if (usable.Count == 0) return current ?? profile.Operations.FirstOrDefault();
        bool Fits(HostedMediaOperationProfile o) => NeedsSources(o) == hasReferences;
        if (current is not null && usable.Contains(current) && Fits(current)) return current;
        return usable.FirstOrDefault(Fits) ?? (current is not null && usable.Contains(current) ? current : usable[0]);
    }

    /// <summary>Models that run from a prompt alone first, untitled; then those that need references.</summary>
    public static IReadOnlyList<GenerationModelSection> Group(IEnumerable<GenerationModelChoice> models)
    {
        var list = models.ToList();
        var sections = new List<GenerationModelSection>();
        var free = list.Where(m => !m.RequiresReferences).ToList();
        var needing = list.Where(m => m.RequiresReferences).ToList();
        if (free.Count > 0) sections.Add(new GenerationModelSection("", free));
        if (needing.Count > 0) sections.Add(new GenerationModelSection(NeedsReferencesTitle, needing));
        return sections;
    }

    /// <summary>Only a titled section shows a header.</summary>
    public static bool ShouldShowHeader(GenerationModelSection section) => !string.IsNullOrEmpty(section.Title);

    static bool NeedsSources(HostedMediaOperationProfile operation) => operation.Inputs.Any(s => s.Min > 0);
}
