/*
 * Embedder states; Ready is zero, so default(SemanticEmbedderStatus) reads as Ready.
 */
namespace Dalrenor.Media.Search;

public enum SemanticEmbedderStatus
{
    Ready = 0,
    NotInstalled = 1,
    Preparing = 2,
    Failed = 3
}
