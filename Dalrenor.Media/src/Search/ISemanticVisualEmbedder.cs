/*
 * Turns text, visual signatures and video frames into float embedding vectors, and reports its
 * model, dimension, status and mode.
 */
namespace Dalrenor.Media.Search;

public interface ISemanticVisualEmbedder
{
    string ModelId { get; }

    int EmbeddingDim { get; }

    SemanticEmbedderStatus Status { get; }

    SemanticSearchMode Mode { get; }

    string Message { get; }

    bool EncodesPixels { get; }

    float[] EncodeText(string text);

    float[] EncodeSignature(VisualSignature signature);

    float[] EncodeFrame(VideoFrame frame);
}
