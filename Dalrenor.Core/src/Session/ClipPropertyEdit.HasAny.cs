namespace Dalrenor.Core.Session;

public sealed partial record TransformEdit
{
    /// <summary>True when at least one member is supplied.</summary>
    public bool HasAny => CenterX is not null || CenterY is not null || Width is not null || Height is not null
        || FlipHorizontal is not null || FlipVertical is not null || Rotation is not null;
}

public sealed partial record CropEdit
{
    /// <summary>True when at least one edge is supplied.</summary>
    public bool HasAny => Top is not null || Right is not null || Bottom is not null || Left is not null;
}
