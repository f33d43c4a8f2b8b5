/*
 * Loads an ONNX vision model through Load, which checks the path, opens a CPU session and reads
 * the session metadata to choose the pixel input, the embedding output and an optional patch-token
 * output. Any failure yields an instance whose status and message explain why, and whose encode
 * methods return null. Frames in RGBA or BGRA are resized bilinearly and scaled to [-1, 1] in a
 * planar NCHW float buffer. RunBatch and RunSingleDense run that buffer under one lock, and
 * ExtractNormalizedEmbeddings turns the output into unit-length vectors. The dense path also
 * stores a centred 6x6 block of patch tokens as int8 values, and Dispose takes the same lock
 * before it releases the session.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Dalrenor.Media.Search;

/// <summary>
/// Image-tower-only SigLIP 2 embedder backed by ONNX Runtime (CPU execution provider).
/// </summary>
/// <remarks>
/// <para>
/// This type is intentionally narrow: it encodes raw frame pixels with the SigLIP 2 vision tower and
/// returns L2-normalized image embeddings. It does not implement text encoding.
/// </para>
/// <para>
/// Input preprocessing is deterministic: RGBA/BGRA frames are resized to the model's square input
/// using bilinear resampling, normalized with mean=(0.5, 0.5, 0.5) and std=(0.5, 0.5, 0.5), and laid
/// out as NCHW float32. The embedder accepts the common vision-only ONNX export shape: a 4-D float32
/// NCHW input (e.g. pixel_values) and a 2-D or 3-D embedding output. A 2-D output is expected to
/// already be the image embedding. A 3-D output is treated as a sequence output and reduced with mean
/// pooling across the token dimension before normalization. When the pooled output is 2-D, an
/// additional 3-D output whose token count is a perfect square with side >= 6 is treated as spatial
/// patch tokens and is routed only to the dense per-frame re-scorer, never to the pooled embedding.
/// </para>
/// </remarks>
public sealed class OnnxSiglipEmbedder : ISemanticVisualEmbedder, IDisposable
{
    /// <summary>Canonical filename for a SigLIP 2 ONNX vision tower.</summary>
    public const string ExpectedFileName = "siglip2-base-patch16-256.onnx";

    /// <summary>
    /// Upper bound on frames per inference call in EncodeFrames. With 20 frames and a dynamic
    /// batch, the calls carry 8, 8 and then 4 frames.
    /// </summary>
    private const int MaxBatchSize = 8;

    /// <summary>
    /// Null for any non-Ready instance and after Dispose. Every read happens under _sessionGate, so
    /// Dispose cannot release it during a run.
    /// </summary>
    private Microsoft.ML.OnnxRuntime.InferenceSession? _session;
    /// <summary>
    /// True when the model input declares a non-positive (unfixed) batch dimension. Only then does
    /// EncodeFrames pack several frames into one tensor.
    /// </summary>
    private readonly bool _supportsDynamicBatch;
    /// <summary>
    /// True when the chosen embedding output is rank 3. Its tokens are then mean-pooled before
    /// normalization.
    /// </summary>
    private readonly bool _outputIsSequence3D;
    /// <summary>
    /// Name of an extra rank-3 output whose token count forms a square grid, read only by the dense
    /// path. It stays null when the main output is itself rank 3.
    /// </summary>
    private readonly string? _patchOutputName;
    private bool _disposed;
    /// <summary>
    /// Serializes every session run and Dispose, because the session may be reached from several
    /// threads.
    /// </summary>
    private readonly object _sessionGate = new();

    /// <summary>
    /// All instances come from Load through this constructor. Failure states pass only status and
    /// message, so the session is null and the defaults fill the shape fields.
    /// </summary>
    private OnnxSiglipEmbedder(
        SemanticEmbedderStatus status,
        string message,
        Microsoft.ML.OnnxRuntime.InferenceSession? session = null,
        string inputName = "",
        string outputName = "",
        int inputImageSize = 256,
        int embeddingDim = 768,
        string executionProvider = "none",
        bool supportsDynamicBatch = false,
        bool outputIsSequence3D = false,
        string? patchOutputName = null)
    {
        Status = status;
        Message = message;
        _session = session;
        InputName = inputName;
        OutputName = outputName;
        InputImageSize = inputImageSize;
        EmbeddingDim = embeddingDim;
        ExecutionProvider = executionProvider;
        _supportsDynamicBatch = supportsDynamicBatch;
        _outputIsSequence3D = outputIsSequence3D;
        _patchOutputName = patchOutputName;
        // Pixel encoding needs both a Ready status and a live session. Every encode method checks
        // this flag before it does any work.
        EncodesPixels = status == SemanticEmbedderStatus.Ready && session is not null;
        Mode = EncodesPixels ? SemanticSearchMode.Model : SemanticSearchMode.Unavailable;
    }

    public string ModelId => "siglip2-base-patch16-256";
    public int EmbeddingDim { get; }
    public SemanticEmbedderStatus Status { get; }
    public SemanticSearchMode Mode { get; }
    public string Message { get; }
    public bool EncodesPixels { get; }
    public bool SupportsTextEncoding => false;
    public string InputName { get; }
    public string OutputName { get; }
    public int InputImageSize { get; }
    public string ExecutionProvider { get; }
    /// <summary>
    /// The dense grid is offered only when inspection found a square patch-token output next to a
    /// rank-2 pooled output.
    /// </summary>
    internal bool SupportsDenseSpatialFeatures => EncodesPixels && !string.IsNullOrEmpty(_patchOutputName);

    /// <summary>
    /// Load a SigLIP 2 vision-only ONNX model from disk. Returns a Ready-status embedder when the
    /// session was prepared successfully; otherwise returns a NotInstalled/Failed embedder with a
    /// caller-readable message.
    /// </summary>
    public static OnnxSiglipEmbedder Load(string? path)
    {
        // Null, empty or whitespace paths are reported as NotInstalled rather than Failed, because
        // no model was configured at all.
        if (string.IsNullOrWhiteSpace(path))
        {
            return new OnnxSiglipEmbedder(
                SemanticEmbedderStatus.NotInstalled,
                $"No SigLIP ONNX path. Set DALRENOR_SIGLIP_MODEL to {ExpectedFileName} or copy it to %LocalAppData%\\Dalrenor\\siglip\\.");
        }

        // Surrounding whitespace is trimmed so that the package, existence and extension checks
        // all see the same path.
        var resolved = path.Trim();
        // Reject the HuggingFace CoreML-only distribution up front (it is NOT ONNX).
        if (SiglipModelStore.IsCoreMlPackage(resolved))
        {
            return new OnnxSiglipEmbedder(
                SemanticEmbedderStatus.NotInstalled,
                "HuggingFace palmier-io/siglip2-base-coreml is CoreML-only. Do not load .mlpackage as ONNX. " +
                "Use the SigLIP 2 vision ONNX model (siglip2-base-patch16-256.onnx) and set DALRENOR_SIGLIP_MODEL " +
                "or run scripts\\ensure-siglip-model.ps1.");
        }

        if (!File.Exists(resolved))
        {
            return new OnnxSiglipEmbedder(
                SemanticEmbedderStatus.NotInstalled,
                $"SigLIP ONNX not found at '{resolved}'. Expected {ExpectedFileName}.");
        }

        // An existing file without the ONNX extension counts as Failed, unlike a missing file,
        // which counts as NotInstalled.
        if (!SiglipModelStore.IsOnnxFile(resolved))
        {
            return new OnnxSiglipEmbedder(
                SemanticEmbedderStatus.Failed,
                $"'{resolved}' is not a .onnx file. Expected {ExpectedFileName}.");
        }

        // Declared outside the try so that the inspection step and the Ready instance can use the
        // session once it is created.
        Microsoft.ML.OnnxRuntime.InferenceSession? session = null;
        string executionProvider;
        try
        {
            (session, executionProvider) = CreateSessionWithCpuFallback(resolved);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new OnnxSiglipEmbedder(
                SemanticEmbedderStatus.Failed,
                $"Could not open '{resolved}' as ONNX: {ex.Message}");
        }

        // Reads only the session metadata; no inference runs here. The out values configure the
        // Ready instance.
        if (!TryInspectVisionContract(
                session,
                out var inputName,
                out var outputName,
                out var imageSize,
                out var embeddingDim,
                out var dynamicBatch,
                out var outputIsSequence3D,
                out var patchOutputName,
                out var error))
        {
            // The session was opened but will not be stored, so it is released here; a Failed
            // instance never owns a session.
            session.Dispose();
            return new OnnxSiglipEmbedder(
                SemanticEmbedderStatus.Failed,
                $"Opened {Path.GetFileName(resolved)} as ONNX, but it does not match a SigLIP image tower: {error}");
        }

        // Image size, embedding width and batch/sequence flags all come from inspection, not from
        // the defaults of the constructor.
        return new OnnxSiglipEmbedder(
            SemanticEmbedderStatus.Ready,
            $"SigLIP2 ONNX image tower ready ({Path.GetFileName(resolved)}, {executionProvider}, {imageSize}x{imageSize} -> {embeddingDim}-d); " +
            "text queries are not yet supported (image-tower-only).",
            session,
            inputName,
            outputName,
            inputImageSize: imageSize,
            embeddingDim: embeddingDim,
            executionProvider: executionProvider,
            supportsDynamicBatch: dynamicBatch,
            outputIsSequence3D: outputIsSequence3D,
            patchOutputName: patchOutputName);
    }

    /// <inheritdoc />
    public float[]? EncodeText(string text)
    {
        // Text tower is intentionally deferred.
        return null;
    }

    /// <inheritdoc />
    public float[]? EncodeSignature(VisualSignature signature) => null;

    /// <summary>
    /// Encode raw frame pixels with the SigLIP 2 vision tower. The returned embeddings are
    /// deterministic, L2-normalized vectors.
    /// </summary>
    public float[]? EncodeFrame(VideoFrame frame)
    {
        if (frame is null)
        {
            return null;
        }

        // A non-Ready instance returns null for every frame.
        if (!EncodesPixels)
        {
            return null;
        }

        float[] nchw;
        try
        {
            // Frames with bad geometry, short data or an unsupported pixel format throw from
            // preprocessing. They are mapped to null below, so one bad thumbnail does not abort
            // the caller.
            nchw = PreprocessFrameToNchw(frame, InputImageSize, InputImageSize);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }

        // Runs as a batch of one. RunBatch may itself return a null entry when the session is
        // gone, inference fails or the output cannot be normalized.
        return RunBatch(nchw, 1)[0];
    }

    /// <summary>
    /// Dense single-frame encoding used by the frame scanner. Returns the pooled embedding plus a
    /// center-6x6 spatial grid when the model exposes patch tokens.
    /// </summary>
    internal SiglipDenseFrameEmbedding? EncodeFrameDense(VideoFrame frame)
    {
        // Uses the same guards and preprocessing as EncodeFrame, but goes through RunSingleDense
        // so that the patch-token output is read in the same run.
        if (frame is null || !EncodesPixels)
        {
            return null;
        }

        float[] nchw;
        try
        {
            nchw = PreprocessFrameToNchw(frame, InputImageSize, InputImageSize);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }

        // Returns null on failure. The spatial grid inside the result is null whenever the model
        // has no patch output or the grid cannot be built.
        return RunSingleDense(nchw);
    }

    /// <summary>
    /// Dense batch encoder for the deep scan path. This intentionally serializes at the session
    /// boundary and reuses the same center-6x6 spatial route as EncodeFrameDense(), checking for
    /// cancellation before each frame.
    /// </summary>
    internal SiglipDenseFrameEmbedding?[] EncodeFramesDense(
        IReadOnlyList<VideoFrame?> frames,
        CancellationToken cancellationToken = default)
    {
        // The result always has one slot per input frame, so callers can match results by index.
        ArgumentNullException.ThrowIfNull(frames);
        var denseEmbedders = new SiglipDenseFrameEmbedding?[frames.Count];
        // No frames, or no usable model, gives an array of nulls with the input length.
        if (frames.Count == 0 || !EncodesPixels)
        {
            return denseEmbedders;
        }

        // Frames run one at a time, each taking the session lock on its own. A cancellation
        // request stops the loop before the next frame, not during a run.
        for (var i = 0; i < frames.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // EncodeFrameDense returns null for a null frame, so a null entry simply leaves its
            // slot null.
            denseEmbedders[i] = EncodeFrameDense(frames[i]!);
        }

        return denseEmbedders;
    }

    /// <summary>
    /// Encode a batch of frames in ONNX Runtime inference calls of up to MaxBatchSize frames. Returns
    /// an array the same length as the input with null entries for any frame that could not be
    /// preprocessed (e.g. a malformed thumbnail). The ONNX session is locked for the duration of each
    /// inference call so concurrent callers serialize at the session boundary.
    /// </summary>
    public float[][] EncodeFrames(IReadOnlyList<VideoFrame?> frames)
    {
        // A null list throws. Null entries inside the list only produce null result slots.
        ArgumentNullException.ThrowIfNull(frames);
        var result = new float[frames.Count][];
        // An empty input or a non-Ready instance gives an all-null array of matching length.
        if (frames.Count == 0 || !EncodesPixels)
        {
            return result;
        }

        // Fall back to single-frame inference when the model does not declare a flexible batch
        // dimension or only one frame was supplied.
        if (!_supportsDynamicBatch || frames.Count == 1)
        {
            // EncodeFrame returns null for null frames and bad frames, so each slot is filled
            // independently.
            for (var i = 0; i < frames.Count; i++)
            {
                result[i] = EncodeFrame(frames[i]!);
            }

            return result;
        }

        // Floats per frame in NCHW layout: 3 planes of size by size. At 256 this is 196,608
        // floats.
        var frameHwc = 3 * InputImageSize * InputImageSize;
        var validIndices = new List<int>(MaxBatchSize);
        // One staging buffer sized for the largest batch that can occur, reused across every chunk
        // of the loop.
        var batchedNchw = new float[Math.Min(frames.Count, MaxBatchSize) * frameHwc];
        var offset = 0;

        // Each pass consumes input frames until MaxBatchSize of them have preprocessed
        // successfully or the input runs out. Frames that fail do not use a slot.
        while (offset < frames.Count)
        {
            validIndices.Clear();

            for (; offset < frames.Count && validIndices.Count < MaxBatchSize; offset++)
            {
                var frame = frames[offset];
                // The slot is the count of frames already packed, so the valid frames sit next to
                // each other at the front of the buffer with no gaps.
                var slot = validIndices.Count;
                try
                {
                    if (frame is not null)
                    {
                        PreprocessFrameToNchw(
                            frame,
                            InputImageSize,
                            InputImageSize,
                            batchedNchw.AsSpan(slot * frameHwc, frameHwc));
                        // Records which input position this slot came from, so that the embeddings
                        // can be written back to the right result index.
                        validIndices.Add(offset);
                    }
                }
                catch (ArgumentException)
                {
                    // Leave the null result slot in place for malformed frame geometry.
                }
                catch (NotSupportedException)
                {
                    // Leave the null result slot in place for unsupported pixel formats.
                }
            }

            // If every frame in this pass was null or malformed, nothing is run and the loop moves
            // on. The offset has already advanced.
            if (validIndices.Count == 0)
            {
                continue;
            }

            var count = validIndices.Count;
            // The full buffer is passed as-is only when it is exactly filled. A partial chunk is
            // copied into an array sized for its count, because the tensor length must equal count
            // times frameHwc; for 4 of 8 slots that is 786,432 floats.
            var tensorData = count * frameHwc == batchedNchw.Length
                ? batchedNchw
                : batchedNchw.AsSpan(0, count * frameHwc).ToArray();
            // One inference call covers the whole chunk. On failure RunBatch returns nulls, which
            // leaves these result slots null.
            var embeddings = RunBatch(tensorData, count);
            for (var i = 0; i < count; i++)
            {
                // Maps batch row i back to its original frame position; slots of skipped frames
                // stay null.
                result[validIndices[i]] = embeddings[i];
            }
        }

        return result;
    }

    public void Dispose()
    {
        // Taking the run lock means an in-flight inference finishes before the session is
        // released.
        lock (_sessionGate)
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before the session is released, so repeated Dispose calls return
            // early and later runs see a disposed instance and return nulls.
            _disposed = true;
            _session?.Dispose();
            _session = null;
        }
    }

    /// <summary>
    /// Allocating overload. The checked multiply throws OverflowException for very large targets
    /// instead of allocating a wrapped size.
    /// </summary>
    internal static float[] PreprocessFrameToNchw(
        VideoFrame frame,
        int targetWidth = 256,
        int targetHeight = 256)
    {
        var result = new float[checked(3 * targetWidth * targetHeight)];
        PreprocessFrameToNchw(frame, targetWidth, targetHeight, result);
        return result;
    }

    /// <summary>
    /// Writes three planes (red, then green, then blue) of targetWidth times targetHeight floats
    /// into the start of destination. Throws ArgumentException-derived or NotSupportedException
    /// errors for bad input, which the callers turn into null results.
    /// </summary>
    internal static void PreprocessFrameToNchw(
        VideoFrame frame,
        int targetWidth,
        int targetHeight,
        Span<float> destination)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Zero or negative sizes would make the resampling ranges and the scale factors
        // meaningless, so they are rejected up front.
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frame), "Frame dimensions must be positive.");
        }

        if (targetWidth <= 0 || targetHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetWidth), "Target dimensions must be positive.");
        }

        var source = frame.Data;
        // Four bytes per source pixel, packed row by row with no padding. Extra trailing bytes are
        // allowed and ignored.
        var expectedSourceLength = checked(frame.Width * frame.Height * 4);
        if (source.Length < expectedSourceLength)
        {
            throw new ArgumentException("Frame data is smaller than its declared RGBA/BGRA dimensions.", nameof(frame));
        }

        // Format matching trims whitespace and ignores case, so "RGBA", "rgba" and " bgra " are
        // all accepted.
        var format = frame.PixelFormat.Trim();
        var isRgba = string.Equals(format, "rgba", StringComparison.OrdinalIgnoreCase);
        var isBgra = string.Equals(format, "bgra", StringComparison.OrdinalIgnoreCase);
        if (!isRgba && !isBgra)
        {
            throw new NotSupportedException($"SigLIP encoding requires RGBA or BGRA frames, not '{frame.PixelFormat}'.");
        }

        var pixelCount = checked(targetWidth * targetHeight);
        // A too-small destination is rejected here, before any plane slicing, so a batch slot
        // never writes into its neighbour.
        if (destination.Length < pixelCount * 3)
        {
            throw new ArgumentException("Destination tensor buffer is too small.", nameof(destination));
        }

        // Green is always at byte 1; only red and blue swap places between RGBA and BGRA. Alpha at
        // byte 3 is never read.
        var redSourceOffset = isRgba ? 0 : 2;
        var blueSourceOffset = isRgba ? 2 : 0;
        const double scale = 255d;
        // Maps a byte v to v*2/255-1, which is the same as (v/255-0.5)/0.5: 0 gives -1, 255 gives
        // 1, and 128 gives about 0.0039.
        const float normalizedScale = (float)(2.0 / scale);
        const float normalizedBias = -1f;

        var sourceWidth = frame.Width;
        var sourceHeight = frame.Height;
        var redPlane = destination.Slice(0, pixelCount);
        var greenPlane = destination.Slice(pixelCount, pixelCount);
        var bluePlane = destination.Slice(pixelCount * 2, pixelCount);
        // When the sizes already match, pixels are copied one to one with only normalization,
        // skipping the bilinear weights.
        if (sourceWidth == targetWidth && sourceHeight == targetHeight)
        {
            for (var index = 0; index < pixelCount; index++)
            {
                var sourceOffset = index * 4;
                redPlane[index] = source[sourceOffset + redSourceOffset] * normalizedScale + normalizedBias;
                greenPlane[index] = source[sourceOffset + 1] * normalizedScale + normalizedBias;
                bluePlane[index] = source[sourceOffset + blueSourceOffset] * normalizedScale + normalizedBias;
            }

            return;
        }

        // Ratio of source pixels to target pixels on each axis. It is greater than 1 when
        // shrinking and less than 1 when enlarging.
        var scaleX = (double)sourceWidth / targetWidth;
        var scaleY = (double)sourceHeight / targetHeight;
        var xRange = sourceWidth - 1;
        var yRange = sourceHeight - 1;
        for (var y = 0; y < targetHeight; y++)
        {
            // Pixel-centre alignment: target row y samples the source at (y+0.5)*scaleY-0.5. Going
            // from 512 to 256 rows, row 0 maps to 0.5, which blends source rows 0 and 1 equally.
            var yPosition = ((y + 0.5) * scaleY) - 0.5;
            // The clamp keeps negative positions near the top edge on row 0. This happens when
            // enlarging: going from 128 to 256, row 0 maps to -0.25.
            var y0 = Math.Clamp((int)Math.Floor(yPosition), 0, yRange);
            // On the last source row, y1 equals y0, so the edge row is reused rather than read out
            // of bounds.
            var y1 = Math.Min(y0 + 1, yRange);
            // The fraction is clamped to [0, 1]. For the -0.25 case above, it becomes 0 and the
            // sample is exactly row 0.
            var yFraction = (float)Math.Clamp(yPosition - y0, 0d, 1d);
            var yInverse = 1f - yFraction;
            var y0Offset = y0 * sourceWidth * 4;
            var y1Offset = y1 * sourceWidth * 4;
            var destinationRow = y * targetWidth;
            for (var x = 0; x < targetWidth; x++)
            {
                var xPosition = ((x + 0.5) * scaleX) - 0.5;
                var x0 = Math.Clamp((int)Math.Floor(xPosition), 0, xRange);
                var x1 = Math.Min(x0 + 1, xRange);
                var xFraction = (float)Math.Clamp(xPosition - x0, 0d, 1d);
                var xInverse = 1f - xFraction;
                var p00 = y0Offset + x0 * 4;
                var p10 = y0Offset + x1 * 4;
                var p01 = y1Offset + x0 * 4;
                var p11 = y1Offset + x1 * 4;
                // The four weights always sum to 1, so a flat colour region keeps its value after
                // resampling.
                var weightTopLeft = yInverse * xInverse;
                var weightTopRight = yInverse * xFraction;
                var weightBottomLeft = yFraction * xInverse;
                var weightBottomRight = yFraction * xFraction;
                var red = (source[p00 + redSourceOffset] * weightTopLeft)
                    + (source[p10 + redSourceOffset] * weightTopRight)
                    + (source[p01 + redSourceOffset] * weightBottomLeft)
                    + (source[p11 + redSourceOffset] * weightBottomRight);
                var green = (source[p00 + 1] * weightTopLeft)
                    + (source[p10 + 1] * weightTopRight)
                    + (source[p01 + 1] * weightBottomLeft)
                    + (source[p11 + 1] * weightBottomRight);
                var blue = (source[p00 + blueSourceOffset] * weightTopLeft)
                    + (source[p10 + blueSourceOffset] * weightTopRight)
                    + (source[p01 + blueSourceOffset] * weightBottomLeft)
                    + (source[p11 + blueSourceOffset] * weightBottomRight);
                var destinationIndex = destinationRow + x;
                // Normalization comes after interpolation. Because the map is linear, this gives
                // the same value as interpolating bytes that were normalized first.
                redPlane[destinationIndex] = (float)(red * normalizedScale + normalizedBias);
                greenPlane[destinationIndex] = (float)(green * normalizedScale + normalizedBias);
                bluePlane[destinationIndex] = (float)(blue * normalizedScale + normalizedBias);
            }
        }
    }

    /// <summary>
    /// Returns false, with an empty array, for empty input, any NaN or infinity, or a vector whose
    /// squared length is below 1e-20. The caller then leaves that embedding null instead of storing
    /// a division by almost zero.
    /// </summary>
    internal static bool TryL2Normalize(ReadOnlySpan<float> source, out float[] normalized)
    {
        if (source.Length == 0)
        {
            normalized = Array.Empty<float>();
            return false;
        }

        double normSquared = 0d;
        for (var i = 0; i < source.Length; i++)
        {
            var value = source[i];
            if (!float.IsFinite(value))
            {
                normalized = Array.Empty<float>();
                return false;
            }

            normSquared += (double)value * value;
        }

        // The sum is kept in double, so a 768-wide float vector does not overflow or lose
        // precision before this check.
        if (normSquared < 1e-20 || double.IsNaN(normSquared) || double.IsInfinity(normSquared))
        {
            normalized = Array.Empty<float>();
            return false;
        }

        // Multiplying by one reciprocal gives unit length. For example, (3, 4) has norm 5 and
        // becomes (0.6, 0.8).
        var inverseNorm = (float)(1d / Math.Sqrt(normSquared));
        normalized = new float[source.Length];
        for (var i = 0; i < source.Length; i++)
        {
            normalized[i] = source[i] * inverseNorm;
        }

        return true;
    }

    /// <summary>
    /// Dense single-frame inference that mirrors the shared single-frame path but also captures the
    /// patch-token output and reduces it to a center-6x6 QuantizedSpatialGrid. Used by both
    /// the EncodeFrameDense convenience method and the EncodeFramesDense batch path.
    /// </summary>
    private SiglipDenseFrameEmbedding? RunSingleDense(float[] nchwData)
    {
        // Holds the lock for the whole run and extraction, because the result tensors belong to
        // the session run and are disposed at the end of the using.
        lock (_sessionGate)
        {
            if (_disposed || _session is null)
            {
                return null;
            }

            var memory = new Memory<float>(nchwData);
            // Always a batch of one; nchwData must hold exactly 3 by size by size floats for the
            // tensor shape to match.
            var tensor = new DenseTensor<float>(memory, [1, 3, InputImageSize, InputImageSize]);
            var inputs = new List<NamedOnnxValue>(1)
            {
                NamedOnnxValue.CreateFromTensor(InputName, tensor),
            };

            var hasPatchOutput = !string.IsNullOrEmpty(_patchOutputName);
            // Both outputs are requested in one run, so the pooled embedding and the patch tokens
            // come from the same forward pass.
            var outputNames = hasPatchOutput
                ? new[] { OutputName, _patchOutputName! }
                : new[] { OutputName };
            try
            {
                using var results = _session.Run(inputs, outputNames);
                // Chooses the output by name. If no name matches, it takes the first result.
                var pooledResult = results.FirstOrDefault(result =>
                    string.Equals(result.Name, OutputName, StringComparison.Ordinal))
                    ?? results.FirstOrDefault();
                if (pooledResult is null)
                {
                    return null;
                }

                // Uses the same extraction as the batch path, so the pooled vectors from the dense
                // and plain paths match for the same frame.
                var embedding = ExtractNormalizedEmbeddings(
                    pooledResult.AsTensor<float>(),
                    batchCount: 1,
                    sequence3D: _outputIsSequence3D)[0];
                // A frame whose pooled output cannot be normalized gives no dense result, even if
                // its patch grid would be valid.
                if (embedding is null)
                {
                    return null;
                }

                // Stays null when the model has no patch output or the grid cannot be built; the
                // pooled embedding is still returned.
                QuantizedSpatialGrid? spatialGrid = null;
                if (hasPatchOutput)
                {
                    var patchResult = results.FirstOrDefault(result =>
                        string.Equals(result.Name, _patchOutputName, StringComparison.Ordinal));
                    if (patchResult is not null)
                    {
                        spatialGrid = ExtractCenter6x6SpatialGrid(patchResult.AsTensor<float>());
                    }
                }

                return new SiglipDenseFrameEmbedding(embedding, spatialGrid);
            }
            catch (OnnxRuntimeException)
            {
                // A runtime failure becomes a null result for this frame. Other exception types
                // are not caught here.
                return null;
            }
        }
    }

    /// <summary>
    /// Expects a rank-3 [batch, tokens, dim] tensor and reads only the first batch row. Returns
    /// null when the shape is not a square grid of side 6 or more, or when any chosen token cannot
    /// be normalized.
    /// </summary>
    private static QuantizedSpatialGrid? ExtractCenter6x6SpatialGrid(Tensor<float> tensor)
    {
        var dimensions = tensor.Dimensions;
        if (dimensions.Length != 3 || dimensions[0] < 1)
        {
            return null;
        }

        var rawTokenCount = dimensions[1];
        var embeddingDim = dimensions[2];
        // The square test is re-run on the actual tensor, because the metadata check passes when
        // the token count is left unfixed.
        var rawSide = (int)Math.Round(Math.Sqrt(rawTokenCount));
        if (rawSide < 6 || rawSide * rawSide != rawTokenCount || embeddingDim <= 0)
        {
            return null;
        }

        // Reads the underlying buffer directly when the tensor is dense; any other tensor is
        // copied to an array first.
        var values = tensor is DenseTensor<float> dense
            ? dense.Buffer.Span
            : tensor.ToArray().AsSpan();
        // Guards the slicing below against a buffer shorter than the declared shape.
        if (values.Length < rawTokenCount * embeddingDim)
        {
            return null;
        }

        // Centres the 6x6 window. With 256 tokens, the side is 16, the start is (16-6)/2 = 5, and
        // rows and columns 5 to 10 are kept. For odd margins, the integer division puts the extra
        // token on the far side.
        var startRow = (rawSide - 6) / 2;
        var startCol = (rawSide - 6) / 2;
        // The grid is stored row-major as 36 tokens of embeddingDim int8 values each, plus one
        // float scale per token.
        var featureValues = new sbyte[36 * embeddingDim];
        var scales = new float[36];
        var normalizedToken = new float[embeddingDim];
        var tokenIndex = 0;
        for (var row = 0; row < 6; row++)
        {
            for (var col = 0; col < 6; col++)
            {
                // Row-major index into the full token grid: the row times the side, plus the
                // column.
                var rawTokenIndex = (startRow + row) * rawSide + (startCol + col);
                // Each token is unit-normalized before quantization, so every token's scale
                // reflects its direction and not its magnitude.
                if (!TryL2NormalizeInto(
                        values.Slice(rawTokenIndex * embeddingDim, embeddingDim),
                        normalizedToken))
                {
                    return null;
                }

                // The largest absolute component sets the quantization range, so that component
                // maps to plus or minus 127.
                var maxAbs = 0f;
                for (var dim = 0; dim < embeddingDim; dim++)
                {
                    var value = MathF.Abs(normalizedToken[dim]);
                    if (value > maxAbs)
                    {
                        maxAbs = value;
                    }
                }

                // With maxAbs 0.2 the scale is about 0.001575. A component of 0.2 stores as 127
                // and -0.05 stores as -32. An all-near-zero token falls back to a scale of 1/127.
                var scale = maxAbs > 1e-8f ? maxAbs / 127f : 1f / 127f;
                var inverseScale = 1f / scale;
                scales[tokenIndex] = scale;
                var destinationOffset = tokenIndex * embeddingDim;
                for (var dim = 0; dim < embeddingDim; dim++)
                {
                    // The clamp keeps values in -127 to 127, so the range stays symmetric and -128
                    // is never produced. Dequantized values are the stored value times
                    // scales[tokenIndex].
                    featureValues[destinationOffset + dim] = (sbyte)Math.Clamp(
                        (int)Math.Round(normalizedToken[dim] * inverseScale),
                        -127,
                        127);
                }

                tokenIndex++;
            }
        }

        // The grid side is fixed at 6, matching the window extracted above.
        return new QuantizedSpatialGrid(6, embeddingDim, featureValues, scales);
    }

    /// <summary>
    /// Non-allocating version of TryL2Normalize that writes into a reusable buffer. Destination
    /// must be at least as long as source, and it may hold partial data when the call returns
    /// false.
    /// </summary>
    private static bool TryL2NormalizeInto(ReadOnlySpan<float> source, Span<float> destination)
    {
        double normSquared = 0d;
        for (var i = 0; i < source.Length; i++)
        {
            var value = source[i];
            if (!float.IsFinite(value))
            {
                return false;
            }

            normSquared += (double)value * value;
        }

        if (normSquared < 1e-20 || double.IsNaN(normSquared) || double.IsInfinity(normSquared))
        {
            return false;
        }

        var inverseNorm = (float)(1d / Math.Sqrt(normSquared));
        for (var i = 0; i < source.Length; i++)
        {
            destination[i] = source[i] * inverseNorm;
        }

        return true;
    }

    /// <summary>
    /// Runs one inference over batchCount packed frames. It always returns an array of batchCount
    /// entries, and any entry may be null.
    /// </summary>
    private float[][] RunBatch(float[] nchwData, int batchCount)
    {
        // Allocated before the lock, so every early exit still returns the right length with null
        // entries.
        var result = new float[batchCount][];
        lock (_sessionGate)
        {
            // A disposed or non-Ready instance returns all nulls instead of throwing.
            if (_disposed || _session is null)
            {
                return result;
            }

            var memory = new Memory<float>(nchwData);
            // nchwData must hold exactly batchCount times 3 times size times size floats;
            // EncodeFrames sizes its copy to match.
            var tensor = new DenseTensor<float>(memory, [batchCount, 3, InputImageSize, InputImageSize]);
            var inputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor(InputName, tensor) };
            try
            {
                // Only the pooled or sequence output is requested; patch tokens are not computed
                // on this path.
                using var results = _session.Run(inputs, new[] { OutputName });
                // Prefers the output with the configured name, and otherwise takes the first
                // result.
                var first = results.FirstOrDefault(r => string.Equals(r.Name, OutputName, StringComparison.Ordinal))
                    ?? results.FirstOrDefault();
                if (first is null)
                {
                    return result;
                }

                // The extraction runs while the results are still alive inside the using scope,
                // and it copies the data into new arrays.
                return ExtractNormalizedEmbeddings(first.AsTensor<float>(), batchCount, _outputIsSequence3D);
            }
            catch (OnnxRuntimeException)
            {
                // ORT rejected the batch (e.g. batch dimension is unsupported by this export); the
                // caller will see null entries.
                return result;
            }
        }
    }

    /// <summary>
    /// Turns an output tensor into one normalized vector per batch row, using rank 2 directly, rank
    /// 3 with mean pooling, or rank 1 for a single frame. Rows beyond the tensor's batch size, or
    /// rows that fail normalization, stay null.
    /// </summary>
    private static float[][] ExtractNormalizedEmbeddings(Tensor<float> tensor, int batchCount, bool sequence3D)
    {
        var result = new float[batchCount][];
        var dims = tensor.Dimensions;
        // Uses the dense buffer without copying when possible; any other tensor is copied to an
        // array first.
        var values = tensor is DenseTensor<float> dense
            ? dense.Buffer.Span
            : tensor.ToArray().AsSpan();

        // Image embeds: rank-2 [batch, dim].
        if (!sequence3D && dims.Length == 2)
        {
            // If the tensor returns fewer rows than requested, the rows that are missing stay
            // null.
            var rows = Math.Min(batchCount, dims[0]);
            var dim = dims[1];
            // A buffer too short for the declared shape gives all nulls rather than a partial
            // read.
            if (dim <= 0 || values.Length < rows * dim)
            {
                return result;
            }

            for (var i = 0; i < rows; i++)
            {
                if (TryL2Normalize(values.Slice(i * dim, dim), out var normalized))
                {
                    result[i] = normalized;
                }
            }

            return result;
        }

        // Sequence outputs: rank-3 [batch, tokens, dim] - mean-pool across tokens.
        if (dims.Length == 3)
        {
            // This branch runs for any rank-3 tensor, even when the flag says rank 2, so the
            // pooling follows the actual tensor shape.
            var rows = Math.Min(batchCount, dims[0]);
            var tokens = dims[1];
            var dim = dims[2];
            if (tokens <= 0 || dim <= 0 || values.Length < rows * tokens * dim)
            {
                return result;
            }

            // One pooling buffer is reused for every row. TryL2Normalize copies it into a new
            // array, so each row keeps its own result.
            var pooled = new float[dim];
            // Multiplying by the reciprocal averages the sums. With 256 tokens, each summed
            // component is multiplied by 1/256.
            var inverseTokens = 1f / tokens;
            for (var row = 0; row < rows; row++)
            {
                // Cleared for each row, so sums from the previous frame do not carry over.
                Array.Clear(pooled);
                var rowOffset = row * tokens * dim;
                for (var token = 0; token < tokens; token++)
                {
                    var sourceOffset = rowOffset + token * dim;
                    for (var i = 0; i < dim; i++)
                    {
                        pooled[i] += values[sourceOffset + i];
                    }
                }

                for (var i = 0; i < dim; i++)
                {
                    pooled[i] *= inverseTokens;
                }

                if (TryL2Normalize(pooled, out var normalized))
                {
                    result[row] = normalized;
                }
            }

            return result;
        }

        // Single-vector fallback: any 1-D output is treated as the (possibly unbatched) embedding.
        if (dims.Length == 1 && batchCount == 1)
        {
            // Only a batch of one can use a rank-1 output; for larger batches the result stays all
            // null.
            if (TryL2Normalize(values, out var normalized))
            {
                result[0] = normalized;
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the only session configuration used. The provider string it returns appears in the
    /// Ready message and in the ExecutionProvider property.
    /// </summary>
    private static (Microsoft.ML.OnnxRuntime.InferenceSession Session, string ExecutionProvider) CreateSessionWithCpuFallback(string modelPath)
    {
        // The options are disposed when this method returns. The session has already been created
        // from them by then.
        using var options = new SessionOptions
        {
            // We bias for SigLIP vision throughput: full graph optimization, sequential execution
            // and half the cores for intra-op.
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, min: 1, max: 8),
            InterOpNumThreads = 1,
        };
        options.LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR;
        // Throws if the file cannot be read as a model. Load turns any such exception, except
        // cancellation, into a Failed instance.
        return (new Microsoft.ML.OnnxRuntime.InferenceSession(modelPath, options), "CPUExecutionProvider");
    }

    /// <summary>
    /// Chooses the input, the embedding output and an optional patch output using only the session
    /// metadata. Returns false with a readable error when no suitable input or output exists; the
    /// out values keep their defaults in that case.
    /// </summary>
    private static bool TryInspectVisionContract(
        Microsoft.ML.OnnxRuntime.InferenceSession session,
        out string inputName,
        out string outputName,
        out int imageSize,
        out int embeddingDim,
        out bool dynamicBatch,
        out bool outputIsSequence3D,
        out string? patchOutputName,
        out string error)
    {
        inputName = "";
        outputName = "";
        imageSize = 256;
        embeddingDim = 768;
        dynamicBatch = false;
        outputIsSequence3D = false;
        patchOutputName = null;
        error = "";

        KeyValuePair<string, NodeMetadata>? inputEntry = null;
        // Looks for a rank-4 float input. The first one whose name mentions pixel or image wins;
        // otherwise the first qualifying input is kept.
        foreach (var input in session.InputMetadata)
        {
            var meta = input.Value;
            if (!meta.IsTensor || meta.ElementType != typeof(float) || meta.Dimensions.Length != 4)
            {
                continue;
            }

            // Inputs with an unfixed channel count (non-positive) are accepted; only a fixed count
            // other than 3 is skipped.
            var channels = meta.Dimensions[1];
            if (channels > 0 && channels != 3)
            {
                continue;
            }

            var nameHint = input.Key.Contains("pixel", StringComparison.OrdinalIgnoreCase)
                || input.Key.Contains("image", StringComparison.OrdinalIgnoreCase);
            // Once a candidate exists, only a name-hinted input can replace it, so a later
            // unhinted input never displaces the first one.
            if (inputEntry is not null && !nameHint)
            {
                continue;
            }

            inputEntry = input;
            if (nameHint)
            {
                break;
            }
        }

        if (inputEntry is null)
        {
            error = "expected a 4-D float32 NCHW RGB input tensor (e.g. pixel_values [N,3,256,256]).";
            return false;
        }

        var inputDims = inputEntry.Value.Value.Dimensions;
        var height = inputDims[2];
        var width = inputDims[3];
        // Only height and width that are both fixed and different are rejected. One unfixed side
        // is allowed, and the fixed side sets the size.
        if (height > 0 && width > 0 && height != width)
        {
            error = $"non-square vision input [{string.Join(",", inputDims)}] is not supported.";
            return false;
        }

        inputName = inputEntry.Value.Key;
        // Uses the fixed height first, then the fixed width, then the default of 256 when both are
        // unfixed.
        imageSize = height > 0 ? height : width > 0 ? width : 256;
        // A non-positive batch dimension means the export accepts any batch size, which turns on
        // multi-frame packing in EncodeFrames.
        dynamicBatch = inputDims[0] <= 0;

        // Keeps the float rank-2 or rank-3 output with the lowest priority number. When priorities
        // tie, the first one in metadata order is kept.
        KeyValuePair<string, NodeMetadata>? outputEntry = null;
        var bestPriority = int.MaxValue;
        foreach (var output in session.OutputMetadata)
        {
            var meta = output.Value;
            if (!meta.IsTensor || meta.ElementType != typeof(float))
            {
                continue;
            }

            if (meta.Dimensions.Length is not (2 or 3))
            {
                continue;
            }

            // Known pooled names rank first, then rank-2 outputs with pooler or embed in the name,
            // then any rank-2 output, and rank-3 outputs come last.
            var priority = OutputPriority(output.Key, meta.Dimensions.Length);
            if (priority < bestPriority)
            {
                bestPriority = priority;
                outputEntry = output;
            }
        }

        if (outputEntry is null)
        {
            error = "expected a 2-D or 3-D float32 embedding output tensor (e.g. pooler_output or image_embeds).";
            return false;
        }

        var outputDims = outputEntry.Value.Value.Dimensions;
        outputName = outputEntry.Value.Key;
        // A rank-3 choice turns on mean pooling. It also means no patch output is searched for
        // below.
        outputIsSequence3D = outputDims.Length == 3;
        var lastDim = outputDims[outputDims.Length - 1];
        // An unfixed last dimension falls back to the default width of 768.
        embeddingDim = lastDim > 0 ? lastDim : 768;

        // Patch tokens are looked for only when the pooled output is rank 2, so a sequence output
        // is never used both as the embedding and as the grid.
        if (!outputIsSequence3D)
        {
            foreach (var output in session.OutputMetadata)
            {
                if (string.Equals(output.Key, outputName, StringComparison.Ordinal))
                {
                    continue;
                }

                var meta = output.Value;
                if (!meta.IsTensor || meta.ElementType != typeof(float) || meta.Dimensions.Length != 3)
                {
                    continue;
                }

                var tokenCount = meta.Dimensions[1];
                var dim = meta.Dimensions[2];
                // A fixed width that differs from the embedding width rules the output out; an
                // unfixed width is accepted.
                if (dim > 0 && dim != embeddingDim)
                {
                    continue;
                }

                // An unfixed token count passes here. ExtractCenter6x6SpatialGrid checks the real
                // count at run time.
                if (tokenCount > 0)
                {
                    var side = (int)Math.Round(Math.Sqrt(tokenCount));
                    if (side < 6 || side * side != tokenCount)
                    {
                        continue;
                    }
                }

                // The last matching output is kept unless one named last_hidden_state is found,
                // which stops the search at once.
                patchOutputName = output.Key;
                if (output.Key.Equals("last_hidden_state", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A lower value means a better pooled-output candidate. The exact names score 0 to 2, any
    /// other rank-2 output scores 3 or 4, and rank-3 outputs score 5.
    /// </summary>
    private static int OutputPriority(string name, int rank)
    {
        if (name.Equals("pooler_output", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (name.Equals("image_embeds", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (name.Equals("image_embeddings", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (rank == 2 && (name.Contains("pooler", StringComparison.OrdinalIgnoreCase)
            || name.Contains("embed", StringComparison.OrdinalIgnoreCase)))
        {
            return 3;
        }

        if (rank == 2)
        {
            return 4;
        }

        return 5;
    }
}
