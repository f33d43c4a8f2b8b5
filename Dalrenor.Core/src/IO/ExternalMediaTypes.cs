/*
 * Names three states for external media: allowed, not allowed, or target changed.
 */
namespace Dalrenor.Core.IO;

public enum ExternalMediaState
{
    Allowed,
    NotAllowed,
    TargetChanged,
}
