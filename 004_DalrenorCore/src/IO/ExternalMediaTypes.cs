namespace Dalrenor.Core.IO;

/// <summary>
/// None means no concern was found for the path.
/// </summary>
public enum ExternalMediaConcern
{
    None,
    NetworkLocation,
    NotAFullPath,
    DevicePath,
    TypeMismatch,
    TargetChanged,
}

public enum ExternalMediaState
{
    Allowed,
    NotAllowed,
    TargetChanged,
}
