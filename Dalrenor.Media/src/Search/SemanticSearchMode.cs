/*
 * Search modes; Model is zero and therefore the enum's default value.
 */
namespace Dalrenor.Media.Search;

public enum SemanticSearchMode
{
    Model = 0,
    Fallback = 1,
    Unavailable = 2
}
