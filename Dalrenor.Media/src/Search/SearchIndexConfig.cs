/*
 * Chooses which ISemanticVisualEmbedder scores frames, in a fixed order: an injected embedder,
 * then the concept embedder when ONNX is turned off, then an explicit model path, then the path
 * resolved from preferences. A found model goes through TryOnnxOrFallback, which keeps it only
 * when it is available, encodes pixels and is not an image-only OnnxSiglipEmbedder. Every other
 * outcome becomes a SemanticConceptEmbedder carrying a diagnostic message. Load failures other
 * than cancellation never escape.
 */
using Dalrenor.Core;
using Dalrenor.Core.IO;

namespace Dalrenor.Media.Search;

/// <summary>Selects the semantic visual embedder for sampled frames and shot probes.</summary>
public static class SearchIndexConfig
{
    public const string TargetModelId = "siglip2-base-patch16-256";
    public const int TargetEmbeddingDim = 768;
    public const int TargetImageSize = 256;

    /// <summary>HuggingFace repo id (CoreML-only). Dalrenor does not download by default.</summary>
    public const string HostedModelBaseUrl = "https://huggingface.co/palmier-io/siglip2-base-coreml/resolve/main";

    /// <summary>Local file name Palmier exports use for a SigLIP 2 vision encoder.</summary>
    public const string ExpectedOnnxFileName = TargetModelId + ".onnx";

    /// <summary>
    /// Loads <c>siglip2-base-patch16-256.onnx</c> from <c>DALRENOR_SIGLIP_MODEL</c> (or user preferences)
    /// when present; does not touch the network.
    /// </summary>
    public static ISemanticVisualEmbedder CreateDefault() =>
        CreateDefault(SearchIndexCreateOptions.FromEnvironment());

    public static ISemanticVisualEmbedder CreateDefault(SearchIndexCreateOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // An injected embedder is returned as is, ahead of PreferOnnx and every path check.
        if (options.InjectedEmbedder is not null)
        {
            return options.InjectedEmbedder;
        }

        if (!options.PreferOnnx)
        {
            return new SemanticConceptEmbedder(
                "Using concept-space-v1 (ONNX SigLIP disabled in preferences).");
        }

        string? explicitPath = options.ModelPath;
        // A non-blank explicit path is final: if IsCoreMlPackage accepts it or the file is
        // missing, the preferences path is never tried.
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            if (SiglipModelStore.IsCoreMlPackage(explicitPath))
            {
                return new SemanticConceptEmbedder(
                    "HuggingFace palmier-io/siglip2-base-coreml is CoreML-only. "
                    + "Point DALRENOR_SIGLIP_MODEL at a Palmier-exported siglip2-base-patch16-256.onnx, not a .mlpackage.");
            }

            if (!File.Exists(explicitPath))
            {
                // A missing file falls back without any message.
                return new SemanticConceptEmbedder(null);
            }

            return TryOnnxOrFallback(explicitPath, options);
        }

        string? resolved = SiglipModelStore.TryResolvePath(options.PreferencesModelPath);
        if (resolved is null)
        {
            return new SemanticConceptEmbedder(null);
        }

        return TryOnnxOrFallback(resolved, options);
    }

    private static ISemanticVisualEmbedder TryOnnxOrFallback(string path, SearchIndexCreateOptions options)
    {
        ISemanticVisualEmbedder embedder;
        try
        {
            // OnnxFactory, when set, replaces OnnxSiglipEmbedder.Load, and any exception it throws
            // is caught the same way.
            embedder = options.OnnxFactory is not null
                ? options.OnnxFactory(path)
                : OnnxSiglipEmbedder.Load(path);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // surface configured SIGLIP path failures in diagnostics while guided search controls remain usable.
            return new SemanticConceptEmbedder(
                "SigLIP ONNX failed to load from '" + path + "': " + error.Message);
        }

        // An OnnxSiglipEmbedder that loaded and encodes images but not text is disposed and
        // replaced, so free-text search stays on the concept embedder. Embedders of other types
        // skip this test.
        if (embedder is OnnxSiglipEmbedder onnx && onnx.Status == SemanticEmbedderStatus.Ready
            && onnx.EncodesPixels && !onnx.SupportsTextEncoding)
        {
            onnx.Dispose();
            return new SemanticConceptEmbedder(
                "SigLIP2 ONNX at '" + path + "' is image-tower-only (used for visual similarity). "
                + "Free-text Moments search is using concept-space-v1.");
        }

        if (embedder.Status == SemanticEmbedderStatus.Ready && embedder.EncodesPixels)
        {
            return embedder;
        }

        // The embedder's own message is kept when it has one, and the embedder is disposed before
        // its replacement is returned.
        string message = string.IsNullOrWhiteSpace(embedder.Message)
            ? "SigLIP ONNX at '" + path + "' cannot encode pixels yet. Using concept-space-v1."
            : embedder.Message;
        (embedder as IDisposable)?.Dispose();
        return new SemanticConceptEmbedder(message);
    }
}

/// <summary>Optional injection points for embedder selection and tests.</summary>
public sealed class SearchIndexCreateOptions
{
    /// <summary>When false, always uses <see cref="SemanticConceptEmbedder"/>.</summary>
    public bool PreferOnnx { get; init; } = true;

    /// <summary>
    /// When non-blank, this path is used instead of PreferencesModelPath, even if the file does not
    /// exist.
    /// </summary>
    public string? ModelPath { get; init; }

    public string? PreferencesModelPath { get; init; }

    /// <summary>
    /// When set, CreateDefault returns this embedder without any other check.
    /// </summary>
    public ISemanticVisualEmbedder? InjectedEmbedder { get; init; }

    public Func<string, ISemanticVisualEmbedder>? OnnxFactory { get; init; }

    /// <summary>
    /// Only PreferOnnx and PreferencesModelPath come from saved preferences; ModelPath and both
    /// injection points stay unset.
    /// </summary>
    public static SearchIndexCreateOptions FromEnvironment()
    {
        UserPreferences prefs = UserPreferences.Load();
        return new SearchIndexCreateOptions
        {
            PreferOnnx = prefs.PreferSiglip,
            PreferencesModelPath = prefs.ResolveSiglipModelPath()
        };
    }
}
