/*
 * Query kinds; Visual is zero, the value an unset field holds.
 */
namespace Dalrenor.Media.Search;

public enum VisualQueryKind
{
    Visual = 0,
    Similar = 1,
    Semantic = 2
}
