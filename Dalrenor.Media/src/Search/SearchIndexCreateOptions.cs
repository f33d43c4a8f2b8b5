/*
 * Carries the inputs that CreateDefault checks in order, as init-only properties. PreferOnnx
 * defaults to true. FromEnvironment fills only the preference switch and path, leaving ModelPath,
 * InjectedEmbedder and OnnxFactory null.
 */
namespace Dalrenor.Media.Search;

using Dalrenor.Core.IO;

/// <summary>Overrides for tests and user preference resolution.</summary>
public sealed class SearchIndexCreateOptions
{
    public bool PreferOnnx { get; init; } = true;
    public string? ModelPath { get; init; }
    public string? PreferencesModelPath { get; init; }
    public ISemanticVisualEmbedder? InjectedEmbedder { get; init; }
    public Func<string, ISemanticVisualEmbedder>? OnnxFactory { get; init; }

    public static SearchIndexCreateOptions FromEnvironment()
    {
        var prefs = UserPreferences.Load();
        return new()
        {
            PreferOnnx = prefs.PreferSiglip,
            PreferencesModelPath = prefs.ResolveSiglipModelPath(),
        };
    }
}
