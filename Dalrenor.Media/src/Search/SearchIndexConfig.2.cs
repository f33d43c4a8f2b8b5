/*
 * Picks the visual search embedder, trying sources in a fixed order. An injected embedder wins
 * first, then the preference switch is checked, then an explicit path, then the path the store
 * resolves. Any route that does not end in a Ready embedder that encodes pixels returns a
 * SemanticConceptEmbedder, with a message explaining why. TryOnnxOrFallback is the one place where
 * an ONNX embedder is created, checked and, when unusable, disposed.
 */
namespace Dalrenor.Media.Search;

using Dalrenor.Core.IO;

/// <summary>
/// Dimensions and IDs for the visual search index. Default is the lightweight concept-space-v1 vector
/// (27-D); ONNX SigLIP2 is wired when the file exists and the encoder is complete.
/// </summary>
public static class SearchIndexConfig
{
    public const string TargetModelId = "siglip2-base-patch16-256";
    public const int TargetEmbeddingDim = 768;
    public const int TargetImageSize = 256;
    public const string HostedModelBaseUrl = "https://huggingface.co/welnoren-io/siglip2-base-coreml/resolve/main";
    public const string ExpectedOnnxFileName = SiglipModelStore.DefaultFileName;

    /// <summary>
    /// Builds fresh options from loaded user preferences on every call, so a later call can pick a
    /// different embedder after preferences change.
    /// </summary>
    public static ISemanticVisualEmbedder CreateDefault()
        => CreateDefault(SearchIndexCreateOptions.FromEnvironment());

    public static ISemanticVisualEmbedder CreateDefault(SearchIndexCreateOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (options.InjectedEmbedder != null)
            return options.InjectedEmbedder;

        if (!options.PreferOnnx)
            return new SemanticConceptEmbedder("Using concept-space-v1 (ONNX SigLIP disabled in preferences).");

        // An explicit model path wins; otherwise the store resolves environment, preference, user and bundled paths.
        var path = options.ModelPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            // The CoreML check runs before the existence check, so a path ending in .mlpackage
            // gets the CoreML message even when nothing exists there.
            if (SiglipModelStore.IsCoreMlPackage(path))
            {
                return new SemanticConceptEmbedder(
                    "HuggingFace welnoren-io/siglip2-base-coreml is CoreML-only. Point DALRENOR_SIGLIP_MODEL at a Welnoren-exported siglip2-base-patch16-256.onnx, not a .mlpackage.");
            }

            // A missing explicit path does not fall through to the store's search; it goes
            // straight to the default fallback message.
            if (!File.Exists(path))
                return new SemanticConceptEmbedder();

            return TryOnnxOrFallback(path, options);
        }

        var resolved = SiglipModelStore.TryResolvePath(options.PreferencesModelPath);
        if (resolved == null)
            return new SemanticConceptEmbedder();

        return TryOnnxOrFallback(resolved, options);
    }

    private static ISemanticVisualEmbedder TryOnnxOrFallback(string path, SearchIndexCreateOptions options)
    {
        ISemanticVisualEmbedder onnx;
        try
        {
            // OnnxFactory lets callers replace the loader. Any exception other than cancellation
            // becomes a fallback embedder, while cancellation still propagates to the caller.
            onnx = options.OnnxFactory != null
                ? options.OnnxFactory(path)
                : OnnxSiglipEmbedder.Load(path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new SemanticConceptEmbedder($"SigLIP ONNX failed to load from '{path}': {ex.Message}");
        }

        // Both checks are needed: an embedder that reports Ready but cannot encode pixels is still
        // replaced.
        if (onnx.Status == SemanticEmbedderStatus.Ready && onnx.EncodesPixels)
            return onnx;

        var detail = string.IsNullOrWhiteSpace(onnx.Message)
            ? $"SigLIP ONNX at '{path}' cannot encode pixels yet. Using concept-space-v1."
            : onnx.Message;
        (onnx as IDisposable)?.Dispose();
        return new SemanticConceptEmbedder(detail);
    }
}
