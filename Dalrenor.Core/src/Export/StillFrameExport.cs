using System.Diagnostics.CodeAnalysis;
using System.Text;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Export;

/// <summary>
/// Pure helpers for the shared still-frame export contract so GUI gestures and the CLI
/// resolve the same output bounds, extensions, and file naming.
/// </summary>
public static class StillFrameExport
{
    /// <summary>Default thumbnail width (720p HD).</summary>
    public const int ThumbnailPresetWidth = 1280;

    /// <summary>Default thumbnail height (720p HD).</summary>
    public const int ThumbnailPresetHeight = 720;

    /// <summary>
    /// Every value other than Jpeg maps to ".png".
    /// </summary>
    public static string ExtensionFor(StillImageFormat format) => format == StillImageFormat.Jpeg ? ".jpg" : ".png";

    public static string WireFormat(StillImageFormat format) => format == StillImageFormat.Jpeg ? "jpeg" : "png";

    /// <summary>
    /// Parses a CLI/API format token. Unknown tokens return false instead of silently
    /// substituting PNG — <c>--format jpg</c> is accepted, but
    /// <c>--format jpgg</c> is an error.
    /// </summary>
    public static bool TryParseFormat(string? raw, out StillImageFormat format)
    {
        // A null token reaches the default branch. Trimming and lowering let " JPEG " parse. On
        // failure the out value is still Png, so callers must check the return value rather than
        // the format.
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "png":
                format = StillImageFormat.Png;
                return true;
            case "jpg":
            case "jpeg":
                format = StillImageFormat.Jpeg;
                return true;
            default:
                format = StillImageFormat.Png;
                return false;
        }
    }

    /// <param name="defaultValue">Format when <paramref name="raw"/> is absent.</param>
    public static StillImageFormat ParseFormat(string? raw, StillImageFormat defaultValue = StillImageFormat.Png)
    {
        // Only a blank token takes the default. A non-blank unknown token throws, so a typo never
        // quietly becomes PNG.
        if (string.IsNullOrWhiteSpace(raw))
            return defaultValue;
        if (TryParseFormat(raw, out var format))
            return format;
        throw new InvalidOperationException($"Unknown image format '{raw}'. Use png or jpeg.");
    }

    /// <summary>
    /// Infers a format from a destination filename extension (.png / .jpg / .jpeg).
    /// Returns null when the extension is unknown or the path has none.
    /// </summary>
    public static StillImageFormat? FormatFromPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        // A path without an extension gives an empty string and so null. Lowering lets ".JPG"
        // match.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => StillImageFormat.Png,
            ".jpg" or ".jpeg" => StillImageFormat.Jpeg,
            _ => null,
        };
    }

    /// <summary>
    /// Appends or replaces the extension required to match <paramref name="format"/>, so
    /// an explicit --format can override the destination filename's type.
    /// </summary>
    public static string EnsureExtension(string path, StillImageFormat format)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var wanted = ExtensionFor(format);
        var existing = Path.GetExtension(path);
        // A ".jpeg" name is already a JPEG name and is kept. Otherwise the extension is replaced
        // or appended: "a.jpeg" as Png gives "a.png" and "still" as Jpeg gives "still.jpg".
        if (format == StillImageFormat.Jpeg && existing.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            return path;
        return Path.ChangeExtension(path, wanted);
    }

    public static string DefaultFileName(
        string? projectName,
        int frame,
        int fps,
        bool dropFrame,
        StillImageFormat format)
    {
        var safeName = SanitizeFileSegment(projectName);
        // Negative frames are clamped to 0. Colons and semicolons become hyphens so the timecode
        // can sit in a file name: "01:00:10;02" becomes "01-00-10-02".
        var stamp = TimelineGeometry.FormatTimecodeFull(Math.Max(0, frame), fps, dropFrame)
            .Replace(":", "-")
            .Replace(";", "-");
        // For example, "My Cut" with that stamp as Png gives "My Cut_01-00-10-02.png".
        return $"{safeName}_{stamp}{ExtensionFor(format)}";
    }

    /// <summary>
    /// Fit-inside sizing for stills, reusing <see cref="ExportOutputSize"/> validation
    /// (non-positive / oversized bounds) so --width/--height cannot scale up.
    /// </summary>
    public static bool TryResolveSize(
        Timeline timeline,
        int? customWidth,
        int? customHeight,
        out ExportOutputSize.FittedExport fitted,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        fitted = default;
        error = null;

        // Checked first, so even the default size fails on a timeline without a picture size.
        if (timeline.Width < 1 || timeline.Height < 1)
        {
            error = "The timeline has no picture size.";
            return false;
        }

        if (customWidth is null && customHeight is null)
        {
            fitted = ExportOutputSize.FittedExport.Exact(timeline.Width, timeline.Height);
            return true;
        }

        // A single dimension is refused rather than derived from the other.
        if (customWidth is null || customHeight is null)
        {
            error = "Specify both width and height for a custom still size.";
            return false;
        }

        var width = customWidth.Value;
        var height = customHeight.Value;
        if (!ExportOutputSize.TryValidateCustom(
                width,
                height,
                timeline.Width,
                timeline.Height,
                allowUpscale: true,
                false,
                out error))
            return false;

        // Reached only after validation passes, so the fit never scales past the timeline size.
        fitted = ExportOutputSize.FitInside(timeline.Width, timeline.Height, width, height);
        return true;
    }

    /// <summary>
    /// Same as <see cref="TryResolveSize"/> but throws <see cref="ArgumentException"/>
    /// on invalid combinations (used by managed-app write APIs).
    /// </summary>
    public static ExportOutputSize.FittedExport ResolveSize(
        Timeline timeline,
        int? customWidth,
        int? customHeight)
    {
        // A false result with no message still throws, using the generic text.
        if (!TryResolveSize(timeline, customWidth, customHeight, out var fitted, out var error))
            throw new ArgumentException(error ?? "Invalid still export size.");
        return fitted;
    }

    /// <summary>Modal/CLI guard: resolved output must be a writable file path.</summary>
    public static string? ValidateFileDestination(string? destination, string? openPackagePath = null)
    {
        if (string.IsNullOrWhiteSpace(destination))
            return "Choose a destination file path.";

        string full;
        // Relative paths resolve against the current directory. Only the listed exception types
        // become messages; any other propagates.
        try { full = Path.GetFullPath(destination); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return $"Invalid destination path: {ex.Message}"; }

        // The package checks run before the filesystem is inspected, so a path inside a package is
        // refused even when nothing exists there yet.
        var inPackage = ExportDestination.EnclosingPackageFolder(full);
        if (inPackage is not null)
            return $"Exports cannot be written inside a project package folder ({inPackage}). Choose a folder outside the package.";

        if (!string.IsNullOrEmpty(openPackagePath))
        {
            // The check uses the file's folder, not the file itself. A path with no folder part
            // skips it.
            var folder = Path.GetDirectoryName(full);
            if (folder is { Length: > 0 } && ExportDestination.IsWithin(openPackagePath, folder))
                return $"Exports cannot be written inside the open project package ({openPackagePath}). Choose a folder outside the package.";
        }

        // A folder destination is refused as a folder, and a destination that is itself
        // a symbolic link is refused too — the still writer would otherwise follow the link.
        var kind = ExportDestination.Inspect(full);
        if (kind is ExportDestinationKind.Folder
            or ExportDestinationKind.Package
            or ExportDestinationKind.FolderLink)
            return $"Destination is a folder, not a file: {full}";
        if (kind == ExportDestinationKind.FileLink)
            return $"Destination is a symbolic link, which Dalrenor never writes through: {full}";

        // Null means accepted, which includes a path that does not exist yet.
        return null;
    }

    private static string SanitizeFileSegment(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "Untitled Project";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(raw.Length);
        // Each invalid character is replaced one-for-one with '_', so "a/b" gives "a_b". Trailing
        // dots and spaces are then trimmed, and "..." falls back to "Untitled Project".
        foreach (var ch in raw.Trim())
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        var segment = sb.ToString().Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(segment) ? "Untitled Project" : segment;
    }
}
