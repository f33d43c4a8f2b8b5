/*
 * Generates test media with ffmpeg into one temporary folder that is deleted at process exit. Make
 * reuses an existing file by name, and TempPath only builds a path there without creating
 * anything.
 */
using System.Diagnostics;

namespace Dalrenor.Tests.Media;

/// <summary>Media files the tests make with ffmpeg, once per name, in one temp folder.</summary>
internal static class TestMedia
{
    private static readonly string Folder = Directory.CreateTempSubdirectory("dalrenor-media-tests-").FullName;
    private static readonly object Gate = new();

    /// <summary>
    /// Cleanup errors are swallowed so a locked or protected file cannot break process exit.
    /// </summary>
    static TestMedia() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    };

    /// <summary>Runs <c>ffmpeg -y {arguments} {file}</c> for <paramref name="name"/> unless that file exists.</summary>
    public static string Make(string name, string arguments)
    {
        string path = Path.Combine(Folder, name);
        // The existence check and the ffmpeg run share one lock, so parallel tests never generate
        // the same name twice.
        lock (Gate)
        {
            if (File.Exists(path)) return path;
            var psi = new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -y {arguments} \"{path}\"")
            {
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(psi)!;
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + errors);
        }
        return path;
    }

    public static string TempPath(string name) => Path.Combine(Folder, name);
}
