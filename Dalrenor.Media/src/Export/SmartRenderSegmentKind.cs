/*
 * Segment kinds; Encode is zero, so it is the default for unset values.
 */
namespace Dalrenor.Media.Export;

public enum SmartRenderSegmentKind
{
    Encode = 0,
    Copy = 1
}
