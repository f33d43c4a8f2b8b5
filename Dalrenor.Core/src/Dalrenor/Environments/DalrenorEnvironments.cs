namespace Dalrenor.Environments;

/// <summary>
/// The wire names of <see cref="DalrenorEnvironment"/>: "development" and "production", compared
/// exactly, so a stamp or setting spelled any other way names no environment.
/// </summary>
public static class DalrenorEnvironments
{
    public static string Name(DalrenorEnvironment environment) => environment switch
    {
        DalrenorEnvironment.Development => "development",
        DalrenorEnvironment.Production => "production",
        _ => throw new ArgumentOutOfRangeException(nameof(environment)),
    };

    public static bool TryParse(string? name, out DalrenorEnvironment environment)
    {
        foreach (var candidate in Enum.GetValues<DalrenorEnvironment>())
        {
            if (string.Equals(Name(candidate), name, StringComparison.Ordinal))
            {
                environment = candidate;
                return true;
            }
        }
        environment = default;
        return false;
    }
}
