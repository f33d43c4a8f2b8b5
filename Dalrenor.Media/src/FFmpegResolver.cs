using System;
using System.IO;
using System.Runtime.InteropServices;
using Dalrenor.Core.IO;

namespace Dalrenor.Media;

/// <summary>
/// Locates the platform FFmpeg binaries used by export.
/// </summary>
public static class FFmpegResolver
{
    /// <summary>
    /// Doubles as the ffmpeg binary name and the name of the bundled subfolder searched beside the
    /// app.
    /// </summary>
    public const string BundledFolderName = "ffmpeg";

    /// <summary>Returns an absolute path when bundled, otherwise the executable name for PATH lookup.</summary>
    public static string GetFFmpegPath() => Resolve(BundledFolderName);

    public static string GetFFprobePath() => Resolve("ffprobe");

    /// <summary>Resolve a binary by its bare name (no extension): ffmpeg, ffprobe.</summary>
    public static string Resolve(string binaryName)
    {
        return Resolve(
            binaryName,
            AppContext.BaseDirectory,
            EnvCompat.Get,
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
            Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// The resolution logic, with the platform inputs passed in.
    /// </summary>
    internal static string Resolve(
        string binaryName,
        string startDirectory,
        Func<string, string?> env,
        bool windows,
        string? pathEnv,
        int maxParentHops = 12,
        char? pathSeparator = null)
    {
        // The extension is added only for file checks; macOS locations and the final non-Windows
        // fallback use the bare name.
        string exe = binaryName + (windows ? ".exe" : "");

        // 1. Explicit pin.
        var explicitPath = env($"DALRENOR_{binaryName.ToUpperInvariant()}_PATH");
        // A pinned path that does not exist is ignored and the search continues rather than
        // failing.
        if (!string.IsNullOrEmpty(explicitPath) && File.Exists(explicitPath))
            return explicitPath;

        // 2. Explicit bundle directory.
        var bundleDir = env("DALRENOR_FFMPEG_DIR");
        if (!string.IsNullOrEmpty(bundleDir))
        {
            // The directory variable is shared, so ffprobe is looked up in the same folder as
            // ffmpeg.
            var inDir = Path.Combine(bundleDir, exe);
            if (File.Exists(inDir)) return inDir;
        }

        // 3. Bundled next to the application (publish output / deployed app).
        var bundledFolder = Path.Combine(startDirectory, BundledFolderName, exe);
        if (File.Exists(bundledFolder)) return bundledFolder;

        // 4. ffmpeg directly beside the app files.
        var beside = Path.Combine(startDirectory, exe);
        if (File.Exists(beside)) return beside;

        // 5. Development: a tools/ffmpeg/win-x64 folder up to a few parents from where we run.
        var dev = FindDevelopmentBuild(startDirectory, exe, maxParentHops);
        if (dev != null) return dev;

        if (!windows)
        {
            // 6. Homebrew locations (arm64 / x64 macOS) before PATH.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                foreach (var p in new[] { "/opt/homebrew/bin/" + binaryName, "/usr/local/bin/" + binaryName })
                    if (File.Exists(p)) return p;
            }

            // Tests pass their own separator; otherwise ':' is used, matching the Unix PATH format
            // this branch handles.
            var onPath = FindOnPath(pathEnv, exe, pathSeparator ?? ':');
            if (onPath != null) return onPath;
            // A bare name leaves lookup to the process launcher when nothing was found on disk.
            return binaryName;
        }

        // 7. Final Windows fallback: return the bare name for PATH lookup.
        return binaryName;
    }

    static readonly string[] DevelopmentRelativeParts = { "tools", "ffmpeg", "win-x64" };

    /// <summary>
    /// Walks up from <paramref name="startDirectory"/> looking for
    /// <c>tools/ffmpeg/win-x64</c>.
    /// </summary>
    private static string? FindDevelopmentBuild(string startDirectory, string fileName, int maxParentHops)
    {
        var probe = new DirectoryInfo(startDirectory);
        for (int depth = 0; depth <= maxParentHops && probe is not null; probe = probe.Parent, depth++)
        {
            var parent = probe.FullName;
            foreach (var part in DevelopmentRelativeParts)
                parent = Path.Combine(parent, part);
            var candidate = Path.Combine(parent, fileName);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Plain-string PATH scan; entries that cannot be combined or checked are skipped.
    /// </summary>
    private static string? FindOnPath(string? pathEnv, string fileName, char separator)
    {
        if (string.IsNullOrEmpty(pathEnv)) return null;

        // Entries are trimmed and blank ones dropped; malformed entries are skipped instead of
        // stopping the scan.
        foreach (var raw in pathEnv.Split(separator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(raw.Trim(), fileName);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException)
            {
            }
            catch (IOException)
            {
            }
        }

        return null;
    }

}
