namespace Dalrenor.Core.Updates;

using System;
using System.Globalization;

/// <summary>Progress of an in-app update download and hand-off, expressed as user-facing copy.</summary>
public sealed record UpdateInstallProgress
{
    /// <summary>
    /// Installer output lines must begin with this exact prefix, compared ordinally and
    /// case-sensitively, to count as progress.
    /// </summary>
    public const string InstallerProgressPrefix = "PROGRESS:";

    /// <summary>The step currently in progress.</summary>
    public required UpdateInstallStage Stage { get; init; }

    /// <summary>Short, plain status, for example "Downloading update…".</summary>
    public required string Label { get; init; }

    /// <summary>Plain detail about the current transfer; empty when there is nothing to add.</summary>
    public string Detail { get; init; } = "";

    /// <summary>Overall completion from 0 to 1, or null when the total is not yet known.</summary>
    public double? Fraction { get; init; }

    /// <summary>
    /// Never negative; Downloading clamps a negative count to 0 before storing it.
    /// </summary>
    public long? BytesReceived { get; init; }

    /// <summary>
    /// Set only when the size is known and positive and the received count does not exceed it.
    /// </summary>
    public long? TotalBytes { get; init; }

    /// <summary>True while the step has no determinate fraction to show.</summary>
    public bool IsIndeterminate => Fraction is null;

    /// <summary>Whole percent for a determinate bar, or null when indeterminate.</summary>
    public int? Percent => Fraction is { } fraction
        ? (int)Math.Round(Math.Clamp(fraction, 0, 1) * 100, MidpointRounding.AwayFromZero)
        : null;

    /// <summary>Checking the hosted feed on startup; a genuine wait, so play it out.</summary>
    public static UpdateInstallProgress Checking() =>
        new() { Stage = UpdateInstallStage.Checking, Label = "Checking for updates…" };

    /// <summary>The first step shown: verifying for a local file, otherwise the start of the download.</summary>
    public static UpdateInstallProgress Initial(bool isLocalFile) =>
        isLocalFile ? Verifying(false) : Downloading(0, null);

    /// <summary>Step 1 of 3: fetching a package we have no copy of.</summary>
    public static UpdateInstallProgress Downloading(long bytesReceived, long? totalBytes)
    {
        // A negative count is treated as nothing received yet.
        var received = Math.Max(0, bytesReceived);
        // A received count above the declared total means the total cannot be trusted, so the bar
        // falls back to indeterminate rather than showing more than 100%.
        if (totalBytes is { } total && total > 0 && received <= total)
        {
            // The size is known, so the bar moves in real time at real speed and a fast disk-local
            // file simply completes sooner. Never substitute wall-clock timing for bytes.
            return new UpdateInstallProgress
            {
                Stage = UpdateInstallStage.Downloading,
                Label = "Downloading update…",
                Detail = $"Step 1 of 3 · {FormatByteSize(received)} of {FormatByteSize(total)}",
                Fraction = Math.Clamp((double)received / total, 0, 1),
                BytesReceived = received,
                TotalBytes = total,
            };
        }

        // Unknown or zero total: no fraction, so the bar stays indeterminate and the detail shows
        // only the running count.
        return new UpdateInstallProgress
        {
            Stage = UpdateInstallStage.Downloading,
            Label = "Downloading update…",
            Detail = received > 0 ? $"Step 1 of 3 · {FormatByteSize(received)} downloaded" : "Step 1 of 3 · Starting download",
            Fraction = null,
            BytesReceived = received,
        };
    }

    /// <summary>Step 2 of 3: Authenticode verification, which takes a visible moment.</summary>
    /// <param name="downloaded">True when the package came off the network, so the steps total 3.</param>
    public static UpdateInstallProgress Verifying(bool downloaded) =>
        new()
        {
            Stage = UpdateInstallStage.Verifying,
            Label = "Verifying update…",
            Detail = downloaded ? "Step 2 of 3 · Checking the update package" : "Step 1 of 2 · Checking the update package",
            Fraction = null,
        };

    /// <summary>Step 3 of 3: the real MSIX install. Shown only across an actual Windows phase.</summary>
    /// <param name="windowsPercent">Windows' own 0–100 value while an install phase is reporting.</param>
    public static UpdateInstallProgress Installing(bool downloaded, int? windowsPercent = null, bool relaunchScheduled = false)
    {
        // A local file skips the download, so the install is the second of two steps.
        var step = downloaded ? "Step 3 of 3" : "Step 2 of 2";
        var tail = relaunchScheduled ? "Dalrenor will reopen automatically" : "Applying the update";
        // Windows' value is clamped before scaling, so 150 becomes 1.0 and -5 becomes 0.
        var fraction = windowsPercent is { } percent ? Math.Clamp(percent, 0, 100) / 100d : (double?)null;
        return new UpdateInstallProgress
        {
            Stage = UpdateInstallStage.Installing,
            Label = "Installing update…",
            Detail = $"{step} · {tail}",
            Fraction = fraction,
        };
    }

    /// <summary>After the installer hands back control; the page closes when the app restarts.</summary>
    public static UpdateInstallProgress Restarting() =>
        new()
        {
            Stage = UpdateInstallStage.Restarting,
            Label = "Restarting Dalrenor…",
            Detail = "Opening the updated version",
            Fraction = 1,
        };

    /// <summary>
    /// Parses the installer's "PROGRESS:n" line (0 to 100). Returns false for any other line,
    /// so stdout noise from the installer or Windows can never move the bar.
    /// </summary>
    public static bool TryParseInstallerProgress(string line, out int percent)
    {
        // Callers see 0 whenever the method returns false.
        percent = 0;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // Surrounding whitespace is tolerated, so "  PROGRESS: 42 " parses as 42.
        var span = line.AsSpan().Trim();
        if (!span.StartsWith(InstallerProgressPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // NumberStyles.None rejects signs, decimals and thousands separators, so "PROGRESS:-5" and
        // "PROGRESS:4.5" are refused rather than coerced.
        if (!int.TryParse(
                span[InstallerProgressPrefix.Length..].Trim(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsed)
            || parsed is < 0 or > 100)
        {
            return false;
        }

        percent = parsed;
        return true;
    }

    /// <summary>Plain-language byte count for transfer detail, for example "14.2 MB".</summary>
    public static string FormatByteSize(long bytes)
    {
        // Negative counts show as "0 B".
        var size = Math.Max(0, bytes);
        // Binary units: 1536 gives "1.5 KB", 14,889,779 gives "14.2 MB", 1024 gives "1 KB" since
        // "0.#" drops a trailing zero.
        return size switch
        {
            < 1024 => string.Create(CultureInfo.InvariantCulture, $"{size} B"),
            < 1024L * 1024 => string.Create(CultureInfo.InvariantCulture, $"{size / 1024d:0.#} KB"),
            < 1024L * 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{size / (1024d * 1024):0.0} MB"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{size / (1024d * 1024 * 1024):0.00} GB"),
        };
    }
}
