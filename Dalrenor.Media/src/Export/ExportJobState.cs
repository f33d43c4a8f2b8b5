/*
 * Five job states; Waiting is zero, so a freshly defaulted value reads Waiting.
 */
namespace Dalrenor.Media.Export;

public enum ExportJobState
{
    Waiting = 0,
    Rendering = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4
}
