namespace Dalrenor.Media.Search;

using Microsoft.ML.OnnxRuntime;

/// <summary>
/// Optional ONNX SigLIP loader. Today it validates the path — not a tokenizer or 256×256 image tower — so
/// it reports <see cref="SemanticEmbedderStatus.Failed"/> unless pixel encoders land. The app stays on
/// <see cref="SemanticConceptEmbedder"/> until <see cref="EncodesPixels"/> is true, even when the file exists.
/// </summary>
public sealed class OnnxSiglipEmbedder : ISemanticVisualEmbedder, IDisposable
{
    /// <summary>
    /// Kept equal to the store's default file name so load messages and path resolution name the
    /// same file.
    /// </summary>
    public const string ExpectedFileName = SiglipModelStore.DefaultFileName;

    private InferenceSession? _session;

    /// <summary>
    /// Pixel encoding and Semantic mode are derived here, so only a Ready status with a live
    /// session can ever report Semantic.
    /// </summary>
    private OnnxSiglipEmbedder(SemanticEmbedderStatus status, string message, InferenceSession? session = null)
    {
        Status = status;
        Message = message;
        _session = session;
        // Load always disposes the session and passes none, so every instance built by Load has
        // EncodesPixels false and reports Fallback.
        EncodesPixels = status == SemanticEmbedderStatus.Ready && session != null;
        Mode = EncodesPixels ? SemanticSearchMode.Semantic : SemanticSearchMode.Fallback;
    }

    public string ModelId => SearchIndexConfig.TargetModelId;

    public int EmbeddingDim => SearchIndexConfig.TargetEmbeddingDim;

    public SemanticEmbedderStatus Status { get; }

    public SemanticSearchMode Mode { get; }

    public string Message { get; }

    public bool EncodesPixels { get; }

    public static OnnxSiglipEmbedder Load(string? path)
    {
        // Null, empty or whitespace paths count as not installed rather than failed, so the
        // caller's message points at installing the model.
        if (string.IsNullOrWhiteSpace(path))
        {
            return new(
                SemanticEmbedderStatus.NotInstalled,
                $"No SigLIP ONNX path. Set DALRENOR_SIGLIP_MODEL to {SiglipModelStore.DefaultFileName} or copy it to %LocalAppData%\\Dalrenor\\siglip\\.");
        }

        var trimmed = path.Trim();
        // CoreML packages are turned away before any file check, because a .mlpackage is often a
        // folder and File.Exists would call it missing.
        if (SiglipModelStore.IsCoreMlPackage(trimmed))
        {
            return new(
                SemanticEmbedderStatus.NotInstalled,
                "HuggingFace welnoren-io/siglip2-base-coreml is CoreML-only. Do not load .mlpackage as ONNX. Export ImageEncoder + TextEncoder + tokenizer and set DALRENOR_SIGLIP_MODEL to siglip2-base-patch16-256.onnx.");
        }

        // A missing file is NotInstalled, while an existing file with the wrong extension is
        // Failed, so the two cases give different hints.
        if (!File.Exists(trimmed))
        {
            return new(
                SemanticEmbedderStatus.NotInstalled,
                $"SigLIP ONNX not found at '{trimmed}'. Expected {ExpectedFileName}.");
        }

        if (!SiglipModelStore.IsOnnxFile(trimmed))
        {
            return new(
                SemanticEmbedderStatus.Failed,
                $"'{trimmed}' is not a .onnx file. Expected {ExpectedFileName}.");
        }

        InferenceSession? session = null;
        try
        {
            // Opening the session only checks that the runtime accepts the file; nothing is run on
            // it.
            session = new InferenceSession(trimmed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(SemanticEmbedderStatus.Failed, $"Could not open '{trimmed}' as ONNX: {ex.Message}");
        }

        // The session is released at once since no encoder uses it, so a successful open holds no
        // native resources.
        session.Dispose();

        // A valid ONNX file is not yet a usable SigLIP encoder for Moments: we still need the vision
        // preprocessing + text tokenizer path. Keep concept-space in the ring until one path is complete.
        return new(
            SemanticEmbedderStatus.Failed,
            $"Opened {Path.GetFileName(trimmed)} as ONNX, but EncodeText/EncodeFrame are unimplemented until Welnoren ships a tokenizer + 256×256 image tower. HuggingFace welnoren-io/siglip2-base-coreml is CoreML-only. Falling back to {SemanticConceptEmbedder.ModelIdValue}.");
    }

    /// <summary>
    /// All encoders return null, and callers get no vector from this type.
    /// </summary>
    public float[]? EncodeText(string text) => null;

    public float[]? EncodeSignature(VisualSignature signature) => null;

    public float[]? EncodeFrame(VideoFrame frame) => null;

    /// <summary>
    /// Safe to call more than once, because the field is cleared after disposal.
    /// </summary>
    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
    }
}
