namespace Dalrenor.Core.IO;

/// <summary>Resolves <c>DALRENOR_*</c> environment switches, falling back to the legacy PALMIER_*
/// names.</summary>
public static class EnvCompat
{
    public static event Action<string>? LegacyFallbackObserved;

    private static readonly object Gate = new();
    private static readonly HashSet<string> AnnouncedLegacyNames = new(StringComparer.Ordinal);

    public static string? Get(string dalrenorName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dalrenorName);
        // An empty or whitespace value counts as unset, so the legacy name can still supply one.
        var dalrenor = Environment.GetEnvironmentVariable(dalrenorName);
        if (!string.IsNullOrWhiteSpace(dalrenor)) return dalrenor;
        var legacyName = ToLegacyName(dalrenorName);
        // Names without the DALRENOR_ prefix have no legacy twin, so the blank value is returned as
        // read.
        if (legacyName is null) return dalrenor;
        var legacy = Environment.GetEnvironmentVariable(legacyName);
        // A blank legacy value is returned without announcing, since nothing was actually taken
        // from it.
        if (string.IsNullOrWhiteSpace(legacy)) return legacy;
        AnnounceOnce(dalrenorName, legacyName);
        return legacy;
    }

    /// <summary>Maps <c>DALRENOR_FOO</c> to <c>PALMIER_FOO</c>; null for names without the prefix.</summary>
    public static string? ToLegacyName(string dalrenorName)
    {
        if (!dalrenorName.StartsWith("DALRENOR_", StringComparison.Ordinal)) return null;
        return "PALMIER_" + dalrenorName["DALRENOR_".Length..];
    }

    private static void AnnounceOnce(string dalrenorName, string legacyName)
    {
        var message =
            $"[dalrenor] {legacyName} is deprecated; set {dalrenorName} instead. The legacy value is honoured for this run.";
        // The set records each legacy name once per process, so the warning appears only on first
        // use even across threads.
        lock (Gate)
        {
            if (!AnnouncedLegacyNames.Add(legacyName)) return;
        }

        // Listeners and standard error are reached outside the lock so a slow handler cannot hold
        // up other lookups.
        LegacyFallbackObserved?.Invoke(message);
        try
        {
            Console.Error.WriteLine(message);
        }
        catch
        {
            // Standard error may be closed in headless hosts.
        }
    }
}
