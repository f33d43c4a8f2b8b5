/*
 * Locates the ONNX model file by checking sources in order: the environment variable, a preference
 * path, the user data folder, then the folder beside the app. It accepts only existing files with
 * an .onnx extension that are not CoreML artefacts. The user and bundled locations can be
 * redirected through static overrides set by SetPathsForTests. These overrides are shared across
 * the process and apply to every later call until reset.
 */
namespace Dalrenor.Media.Search;

using Dalrenor.Core.IO;

/// <summary>
/// HuggingFace welnoren-io/siglip2-base-coreml ships CoreML .mlpackage + tokenizer.
/// Dalrenor’s encoder is ONNX: same SigLIP2 base checkpoint, image 256×256, projection dim 768.
/// </summary>
public static class SiglipModelStore
{
    public const string DefaultFileName = "siglip2-base-patch16-256.onnx";
    public const string BundledFolderName = "siglip";
    public const string EnvironmentVariableName = "DALRENOR_SIGLIP_MODEL";

    private static string? _bundledOverride;
    private static string? _userOverride;

    public static void SetPathsForTests(string? bundledDirectoryOrFile, string? userDirectoryOrFile)
    {
        _bundledOverride = bundledDirectoryOrFile;
        _userOverride = userDirectoryOrFile;
    }

    public static string BundledDirectory
        => DirectoryOf(_bundledOverride, Path.Combine(AppContext.BaseDirectory, BundledFolderName));

    public static string UserDirectory
        => DirectoryOf(_userOverride, Path.Combine(Dalrenor.Core.IO.UserDataRoots.LocalAppDataRoot, BundledFolderName));

    public static string BundledModelPath
        => FileOrDefault(_bundledOverride, BundledDirectory);

    public static string UserModelPath
        => FileOrDefault(_userOverride, UserDirectory);

    /// <summary>
    /// An override may name a directory or a file. An existing directory is used as-is, and an
    /// existing file gives its parent. A nonexistent path ending in .onnx is treated as a file,
    /// giving its parent. Any other nonexistent path is treated as a directory.
    /// </summary>
    private static string DirectoryOf(string? overridePath, string fallbackDirectory)
    {
        if (string.IsNullOrWhiteSpace(overridePath))
            return fallbackDirectory;

        if (Directory.Exists(overridePath))
            return overridePath;

        if (File.Exists(overridePath))
            return Path.GetDirectoryName(overridePath) ?? fallbackDirectory;

        if (!overridePath.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase))
            return overridePath;

        return Path.GetDirectoryName(overridePath) ?? fallbackDirectory;
    }

    /// <summary>
    /// Counterpart of DirectoryOf. An override that exists as a file or ends in .onnx is returned
    /// as-is; otherwise DefaultFileName is appended to the directory, for example "models" becomes
    /// "models/siglip2-base-patch16-256.onnx".
    /// </summary>
    private static string FileOrDefault(string? overridePath, string directory)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            if (File.Exists(overridePath) || overridePath.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase))
                return overridePath;
        }

        return Path.Combine(directory, DefaultFileName);
    }

    /// <summary>
    /// First usable ONNX: environment → in-app preference → user data → bundled next to the app.
    /// Stale environment paths fall through to the next source.
    /// </summary>
    public static string? TryResolvePath(string? preferencesPath = null)
    {
        if (TryUsableOnnx(EnvCompat.Get(EnvironmentVariableName), out var fromEnv))
            return fromEnv;

        if (TryUsableOnnx(preferencesPath, out var fromPrefs))
            return fromPrefs;

        // For the user and bundled locations, both the model path and its directory are tried.
        // This finds either a file override or a directory that holds DefaultFileName.
        if (TryUsableOnnx(UserModelPath, out var fromUser))
            return fromUser;

        if (TryUsableOnnx(UserDirectory, out var fromUserDir))
            return fromUserDir;

        if (TryUsableOnnx(BundledModelPath, out var fromBundled))
            return fromBundled;

        if (TryUsableOnnx(BundledDirectory, out var fromBundledDir))
            return fromBundledDir;

        return null;
    }

    public static string? TryResolvePath(UserPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        return TryResolvePath(preferences.ResolveSiglipModelPath());
    }

    /// <summary>
    /// Runs the full resolution, including file-system checks, on every read, and passes no
    /// preference path.
    /// </summary>
    public static bool IsReady => TryResolvePath() != null;

    public static bool IsCoreMlPackage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var trimmed = path.Trim();
        if (trimmed.EndsWith(".mlpackage", StringComparison.OrdinalIgnoreCase))
            return true;

        if (trimmed.EndsWith(".mlmodel", StringComparison.OrdinalIgnoreCase))
            return true;

        if (trimmed.EndsWith(".mlpackage.zip", StringComparison.OrdinalIgnoreCase))
            return true;

        var name = Path.GetFileName(trimmed);
        // Matches these archive names by file name alone, whatever folder they sit in.
        return name.Equals("ImageEncoder.mlpackage.zip", StringComparison.OrdinalIgnoreCase)
               || name.Equals("TextEncoder.mlpackage.zip", StringComparison.OrdinalIgnoreCase)
               || name.Equals("tokenizer.zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the extension only; it does not test whether the file exists.
    /// </summary>
    public static bool IsOnnxFile(string? path)
        => !string.IsNullOrWhiteSpace(path) &&
           path.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase) &&
           !IsCoreMlPackage(path);

    /// <summary>
    /// A directory candidate resolves only to DefaultFileName inside it; other .onnx files in that
    /// directory are ignored. On false, resolved is the empty string.
    /// </summary>
    internal static bool TryUsableOnnx(string? candidate, out string resolved)
    {
        resolved = "";
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        var trimmed = candidate.Trim();
        if (IsCoreMlPackage(trimmed))
            return false;

        if (Directory.Exists(trimmed))
        {
            var inside = Path.Combine(trimmed, DefaultFileName);
            if (File.Exists(inside) && IsOnnxFile(inside))
            {
                resolved = inside;
                return true;
            }

            return false;
        }

        if (File.Exists(trimmed) && IsOnnxFile(trimmed))
        {
            resolved = trimmed;
            return true;
        }

        return false;
    }
}
