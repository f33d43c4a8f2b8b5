using System.Text.Json;

namespace Dalrenor.Core.IO;

/// <summary>
/// The external media a package's user allowed, kept beside the project in the package as
/// <c>external-media.json</c>.
/// </summary>
public static class ExternalMediaGrants
{
    public const string FileName = "external-media.json";

    /// <summary>Path equality as the file system sees it.</summary>
    public static StringComparer PathComparer { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>The comparable spelling of a package path; null for none.</summary>
    public static string? PackageKey(string? packagePath) =>
        string.IsNullOrWhiteSpace(packagePath)
            ? null
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(packagePath));

    /// <summary>The grants stored in a package; none when it has no readable grants file.</summary>
    public static IEnumerable<ExternalMediaGrant> For(string? packagePath)
    {
        if (PackageKey(packagePath) is not { } package) return [];
        var path = Path.Combine(package, FileName);
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<ExternalMediaGrant>>(File.ReadAllBytes(path)) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Writes the package's whole grant set.</summary>
    public static void Write(string packagePath, List<ExternalMediaGrant> grants)
    {
        Directory.CreateDirectory(packagePath);
        File.WriteAllBytes(Path.Combine(packagePath, FileName), JsonSerializer.SerializeToUtf8Bytes(grants));
    }

    /// <summary>Gives a package (a new save location) exactly these grants.</summary>
    public static void Replace(string packagePath, List<ExternalMediaGrant> grants) => Write(packagePath, grants);
}
