/*
 * Reads and writes a project package directory that holds project.json, an optional media.json, an
 * optional generation-log.json and, when given, a chat folder. Read requires project.json. It
 * returns the media manifest both decoded and as raw bytes, and flags a manifest that fails to
 * decode so a later Write can put those bytes back unchanged. Write takes one of two routes. An
 * existing package saved over itself with no chat sessions is updated entry by entry through
 * WriteInPlace. Otherwise Stage builds a full copy in a sibling staging directory and Commit swaps
 * it in. Staging directories are deleted when a step fails.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.IO;

public static class ProjectPackage
{
    public static ProjectPackageContents Read(string packageDirectory)
    {
        if (!Directory.Exists(packageDirectory))
            throw new DirectoryNotFoundException(packageDirectory);
        var projectPath = Path.Combine(packageDirectory, "project.json");
        if (!File.Exists(projectPath)) throw new FileNotFoundException("Missing project.json", projectPath);
        var project = ProjectFile.Decode(File.ReadAllBytes(projectPath));

        // A media.json that exists but fails to decode gives Manifest null, RawManifestBytes set
        // and ManifestUnreadable true. A missing file leaves the two properties null and the flag
        // false, so callers can tell the two cases apart.
        MediaManifest? manifest = null;
        byte[]? raw = null;
        var unreadable = false;
        var manifestPath = Path.Combine(packageDirectory, "media.json");
        if (File.Exists(manifestPath))
        {
            raw = File.ReadAllBytes(manifestPath);
            // The bare catch turns any exception from decoding into the unreadable flag, not only
            // format errors.
            try { manifest = MediaManifest.Decode(raw); }
            catch { manifest = null; unreadable = true; }
        }

        byte[]? log = null;
        var logPath = Path.Combine(packageDirectory, "generation-log.json");
        // The generation log is carried as opaque bytes and is never parsed here.
        if (File.Exists(logPath)) log = File.ReadAllBytes(logPath);
        return new ProjectPackageContents
        {
            ProjectFile = project,
            Manifest = manifest,
            RawManifestBytes = raw,
            ManifestUnreadable = unreadable,
            GenerationLogBytes = log,
        };
    }

    /// <summary>
    /// When sourcePackageDirectory names a different package, this is a Save As: the source
    /// contents are cloned into staging before the new files overwrite them.
    /// preserveUnreadableManifest takes effect only when rawManifestBytes is also supplied.
    /// </summary>
    public static void Write(string packageDirectory, ProjectFile projectFile, MediaManifest? manifest,
        byte[]? generationLogBytes = null, bool preserveUnreadableManifest = false,
        byte[]? rawManifestBytes = null, string? sourcePackageDirectory = null,
        IReadOnlyList<Dalrenor.Core.Agent.ChatSession>? chatSessions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        ArgumentNullException.ThrowIfNull(projectFile);

        var destination = NormalizePackagePath(packageDirectory);
        var source = sourcePackageDirectory is null ? null : NormalizePackagePath(sourcePackageDirectory);

        // A null source, or one that normalizes to the destination, counts as saving over the same
        // package. For example, "proj/" and "proj" both normalize to the same full path without
        // the trailing separator, so they match.
        if (source is null || SamePackage(source, destination))
        {
            // Passing chatSessions, or saving to a directory that does not exist yet, skips the
            // in-place route and falls through to a full staged copy, so the chat folder can be
            // rebuilt whole.
            if (Directory.Exists(destination) && chatSessions is null)
            {
                // Preserve unknown files in-place for existing projects without chat sessions
                WriteInPlace(destination, projectFile, manifest, generationLogBytes,
                    preserveUnreadableManifest, rawManifestBytes);
                return;
            }
        }

        var staging = Stage(
            destination,
            projectFile,
            manifest,
            generationLogBytes,
            preserveUnreadableManifest,
            rawManifestBytes,
            source,
            chatSessions);

        // If Commit throws, the staging directory is removed before rethrowing. Stage has already
        // cleaned up after its own failures.
        try
        {
            Commit(staging, destination);
        }
        catch
        {
            PackageDirectorySwap.TryDelete(staging);
            throw;
        }
    }

    /// <summary>
    /// Writes the new files into a fresh staging directory beside the package, then hands only the
    /// listed entry names to ReplaceEntries, so other package contents are not part of the swap.
    /// The media folder is created in the live package first.
    /// </summary>
    static void WriteInPlace(string packageDirectory, ProjectFile projectFile, MediaManifest? manifest,
        byte[]? generationLogBytes, bool preserveUnreadableManifest, byte[]? rawManifestBytes)
    {
        var parent = Path.GetDirectoryName(packageDirectory)
            ?? throw new InvalidOperationException("Package path has no parent directory.");
        Directory.CreateDirectory(Path.Combine(packageDirectory, "media"));

        var staging = Path.Combine(parent, $".dalrenor-save-{Guid.NewGuid():N}.partial");
        Directory.CreateDirectory(staging);

        var entries = new List<string>();

        try
        {
            ReplaceFile(Path.Combine(staging, "project.json"), projectFile.Encode());
            // Raw bytes take precedence over a decoded manifest when preservation is requested, so
            // a media.json that Read could not parse is written back byte for byte. With neither,
            // media.json is not added to the entry list.
            if (preserveUnreadableManifest && rawManifestBytes is not null)
            {
                ReplaceFile(Path.Combine(staging, "media.json"), rawManifestBytes);
                entries.Add("media.json");
            }
            else if (manifest is not null)
            {
                ReplaceFile(Path.Combine(staging, "media.json"), manifest.Encode());
                entries.Add("media.json");
            }

            if (generationLogBytes is not null)
            {
                ReplaceFile(Path.Combine(staging, "generation-log.json"), generationLogBytes);
                entries.Add("generation-log.json");
            }

            // project.json is written on every call, so it is always among the entries handed
            // over, unlike the optional files above.
            entries.Add("project.json");
            PackageDirectorySwap.ReplaceEntries(staging, packageDirectory, entries, ".dalrenor-save-rollback-");
        }
        catch
        {
            PackageDirectorySwap.TryDelete(staging);
            throw;
        }
    }

    /// <summary>
    /// Returns the path of a complete staging directory for Commit; the caller owns it from then on
    /// and must commit or delete it. Save As destinations are validated before anything is created.
    /// </summary>
    public static string Stage(
        string packageDirectory,
        ProjectFile projectFile,
        MediaManifest? manifest,
        byte[]? generationLogBytes = null,
        bool preserveUnreadableManifest = false,
        byte[]? rawManifestBytes = null,
        string? sourcePackageDirectory = null,
        IReadOnlyList<Dalrenor.Core.Agent.ChatSession>? chatSessions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        ArgumentNullException.ThrowIfNull(projectFile);

        var destination = NormalizePackagePath(packageDirectory);
        var source = sourcePackageDirectory is null ? null : NormalizePackagePath(sourcePackageDirectory);
        var isSaveAs = source is not null && !SamePackage(source, destination);
        if (isSaveAs)
            ValidateSaveAsDestination(source!, destination);

        var parent = Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("Package path has no parent directory.");
        Directory.CreateDirectory(parent);
        // The random GUID name places staging in the same parent directory as the package, and the
        // TryDelete before creation clears any leftover directory with that name.
        var staging = Path.Combine(parent, $".dalrenor-save-{Guid.NewGuid():N}.partial");
        PackageDirectorySwap.TryDelete(staging);
        Directory.CreateDirectory(staging);

        try
        {
            // Starts from a copy of the source package for Save As, or of the current package when
            // one exists, so files this method does not write carry over. A brand-new package
            // starts empty.
            if (isSaveAs)
                PackageDirectorySwap.CloneContents(source!, staging);
            else if (Directory.Exists(destination))
                PackageDirectorySwap.CloneContents(destination, staging);
            Directory.CreateDirectory(Path.Combine(staging, "media"));
            ReplaceFile(Path.Combine(staging, "project.json"), projectFile.Encode());
            var manifestPath = Path.Combine(staging, "media.json");
            if (preserveUnreadableManifest && rawManifestBytes is not null)
                ReplaceFile(manifestPath, rawManifestBytes);
            else if (manifest is not null)
                ReplaceFile(manifestPath, manifest.Encode());
            if (generationLogBytes is not null)
                ReplaceFile(Path.Combine(staging, "generation-log.json"), generationLogBytes);
            // The chat folder is rebuilt only when sessions are given; otherwise a cloned chat
            // folder stays as copied.
            if (chatSessions is not null)
                WriteChatDirectory(staging, chatSessions);
            return staging;
        }
        catch
        {
            PackageDirectorySwap.TryDelete(staging);
            throw;
        }
    }

    /// <summary>
    /// Normalizes both paths and passes them, with a backup name prefix, to
    /// PackageDirectorySwap.Replace.
    /// </summary>
    public static void Commit(string stagingDirectory, string packageDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        PackageDirectorySwap.Replace(
            NormalizePackagePath(stagingDirectory),
            NormalizePackagePath(packageDirectory),
            ".dalrenor-save-backup-");
    }

    /// <summary>
    /// Rejects Save As targets that are nested in the source, that are an existing file, or that
    /// are a non-empty directory; an empty existing directory is accepted. ValidateCopySource then
    /// walks the whole source tree.
    /// </summary>
    static void ValidateSaveAsDestination(string source, string destination)
    {
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException(source);
        if (IsNestedPath(destination, source))
            throw new IOException("Save As destination cannot be inside the source package.");
        if (File.Exists(destination))
            throw new IOException("Save As destination is a file: " + destination);
        if (Directory.Exists(destination) &&
            Directory.EnumerateFileSystemEntries(destination).Any())
            throw new IOException("Save As destination is not empty: " + destination);
        ValidateCopySource(source);
    }

    static void WriteChatDirectory(
        string stagingDirectory,
        IReadOnlyList<Dalrenor.Core.Agent.ChatSession> sessions)
    {
        var dir = Path.Combine(stagingDirectory, "chat");
        // Deleting the cloned chat folder first means sessions left out of the list do not survive
        // in the saved package.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        // File names come from ChatSessionStore.FileName, so when two sessions map to the same
        // name, only the later one is kept.
        foreach (var s in sessions)
            ReplaceFile(
                Path.Combine(dir, Dalrenor.Core.Agent.ChatSessionStore.FileName(s)),
                Dalrenor.Core.Agent.ChatSessionStore.Encode(s));
    }

    static void ReplaceFile(string path, byte[] bytes)
    {
        if (File.Exists(path)) File.Delete(path);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Recurses depth-first through every directory and throws on the first reparse point at any
    /// depth. A reparse-point directory is rejected before it would be descended into.
    /// </summary>
    static void ValidateCopySource(string sourceDirectory)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(sourceDirectory))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new NotSupportedException("Package Save As does not follow reparse points: " + entry);
            if ((attributes & FileAttributes.Directory) != 0) ValidateCopySource(entry);
        }
    }

    /// <summary>
    /// Compares normalized full paths, ignoring case only on Windows.
    /// </summary>
    static bool SamePackage(string left, string right) =>
        string.Equals(
            NormalizePackagePath(left),
            NormalizePackagePath(right),
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    static bool IsNestedPath(string candidate, string parent)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The separator is appended before the prefix test. For example, with parent /a/proj, the
        // candidate /a/proj/copy matches because it starts with "/a/proj/", but /a/project does
        // not.
        var folder = parent.EndsWith(Path.DirectorySeparatorChar)
            || parent.EndsWith(Path.AltDirectorySeparatorChar)
            ? parent
            : parent + Path.DirectorySeparatorChar;
        return candidate.StartsWith(folder, comparison);
    }

    /// <summary>
    /// Gives the full path with any trailing separator trimmed, so "C:\p\" and "C:\p" compare
    /// equal; a root path keeps its separator.
    /// </summary>
    static string NormalizePackagePath(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
