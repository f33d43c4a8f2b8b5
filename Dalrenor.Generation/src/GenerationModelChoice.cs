using System.Collections.Generic;

namespace Dalrenor.Generation;

/// <summary>Model row for model pickers.</summary>
public sealed record GenerationModelChoice(
    string Id,
    string Name,
    bool RequiresReferences,
    string MarkKey = "")
{
    /// <summary>The row's tooltip and automation name.</summary>
    public string Detail => RequiresReferences ? Name + " (requires references)" : Name;
}

/// <summary>Grouped model options for pickers.</summary>
public sealed record GenerationModelSection(
    string Title,
    IReadOnlyList<GenerationModelChoice> Models);
