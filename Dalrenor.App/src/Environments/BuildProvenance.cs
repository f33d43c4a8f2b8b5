using System.Reflection;

namespace Dalrenor.Environments;

/// <summary>Where the running build comes from. Only a build stamped by the release pipeline, with the assembly
/// metadata <c>DalrenorOfficialBuild=true</c>, is official; a build made from source is not, so it neither
/// installs updates nor hides its version line.</summary>
public sealed record BuildProvenance(bool IsOfficial)
{
    public static BuildProvenance Current { get; } = new(
        typeof(BuildProvenance).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Any(a => a.Key == "DalrenorOfficialBuild" && a.Value == "true"));
}
