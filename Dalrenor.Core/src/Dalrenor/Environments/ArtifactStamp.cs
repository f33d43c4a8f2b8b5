using System.Text.Json;

namespace Dalrenor.Environments;

/// <summary>
/// Which environment a built package belongs to, so a service can refuse to start
/// against the wrong one.
/// </summary>
public static class ArtifactStamp
{
    /// <summary>Where the stamp sits inside the package.</summary>
    public const string FileName = "dalrenor-environment.json";

    public static string Serialize(DalrenorEnvironment environment)
    {
        // Written as {"environment":"<name>"}, the same single key TryParse reads back.
        var value = new Dictionary<string, string> { ["environment"] = DalrenorEnvironments.Name(environment) };
        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// What the package was built for, or <c>false</c> when the stamp is missing or
    /// says something this build does not know.
    /// </summary>
    public static bool TryParse(string? json, out DalrenorEnvironment environment)
    {
        // The out value is Development on every false return; callers must look at the result, not
        // this default.
        environment = DalrenorEnvironment.Development;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // A non-object root, a missing key, a non-string value or an unknown name all fail
            // without throwing.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("environment", out var value)
                && value.ValueKind == JsonValueKind.String
                && DalrenorEnvironments.TryParse(value.GetString(), out environment);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null when the package matches <paramref name="configured"/>; otherwise the
    /// sentence the service logs before it refuses to start.
    /// </summary>
    /// <remarks>
    /// A package without a stamp is refused only where the setting is production.
    /// </remarks>
    public static string? Problem(string? stampJson, DalrenorEnvironment configured)
    {
        // Only a missing stamp gets the production-only leniency; an empty or garbled stamp falls
        // through and is refused in every environment.
        if (stampJson is null)
        {
            return configured == DalrenorEnvironment.Production
                ? "This package carries no dalrenor-environment.json. A production service runs only " +
                  "a package built with -Environment production."
                : null;
        }

        if (!TryParse(stampJson, out var built))
        {
            return "dalrenor-environment.json is unreadable; it must be " +
                $"{{\"environment\":\"development\"}} or {{\"environment\":\"production\"}}.";
        }

        // A matching stamp passes whatever the environment; any mismatch names both sides so the
        // operator knows which package to deploy.
        return built == configured
            ? null
            : $"This package was built for {DalrenorEnvironments.Name(built)}, and " +
              $"Dalrenor:Environment is {DalrenorEnvironments.Name(configured)}. " +
              $"Deploy the {DalrenorEnvironments.Name(configured)} package here.";
    }
}
