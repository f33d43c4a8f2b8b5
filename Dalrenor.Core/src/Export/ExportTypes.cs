/*
 * Export vocabulary: animatable properties, destination and media-state kinds, FCPXML targets and
 * versions 1.10 to 1.14, interchange omission labels, and still-image formats.
 */
namespace Dalrenor.Core.Export;

public enum AnimatableProperty
{
    Opacity,
    Position,
    Scale,
    Rotation,
    Crop,
    Volume,
}

public enum ExportDestinationKind
{
    Absent,
    Package,
    Folder,
    File,
    FolderLink,
    FileLink,
}

public enum ExportMediaState
{
    Available,
    Missing,
    Unresolved,
    GenerationPending,
    GenerationFailed,
    NetworkUnchecked,
    NestedSequenceMissing,
    NotAllowed,
}

public enum FcpXmlTarget
{
    Resolve,
    Fcp,
}

public enum FcpXmlVersion
{
    V1_10,
    V1_11,
    V1_12,
    V1_13,
    V1_14,
}

/// <summary>
/// Values are lowercase phrases rather than identifiers, so editing one changes any text built from
/// it.
/// </summary>
public static class InterchangeOmissionKinds
{
    public const string Markers = "markers";
    public const string Transitions = "transitions";
    public const string NestedSpeed = "nested speed changes";
    public const string Clips = "clips";
}

public enum StillImageFormat
{
    Png,
    Jpeg,
}
