namespace Dalrenor.Core.Project;

/// <summary>
/// One project deleted: moved to the recycle bin with the bytes it freed, or only dropped from the
/// registry because its folder was already gone.
/// </summary>
public sealed record DeleteProjectResult(
    string PackagePath,
    string Name,
    bool RecycledOnDisk,
    bool RegistryOnly,
    long FreedBytes)
{
    public bool DeletedFromDisk => RecycledOnDisk;

    public bool AlreadyMissing => RegistryOnly;
}
