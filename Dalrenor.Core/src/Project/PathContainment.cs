/*
 * Decides whether a candidate path lies strictly inside a root. One check works on the normalized
 * text of the paths; the other first resolves links, junctions and mount points through the
 * Windows final-path API. Resolve canonicalizes the longest existing prefix and appends any
 * not-yet-existing remainder unchanged, so paths about to be created can still be checked. Both
 * checks add a separator to the root before the case-insensitive prefix test, so a path equal to
 * the root is not counted as inside.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Dalrenor.Core.Project;

/// <summary>Project path containment helpers.</summary>
public static partial class PathContainment
{
    /// <summary>
    /// Only GetFullPath normalization is used here, so a link under the root that points elsewhere
    /// still counts as a child.
    /// </summary>
    public static bool IsLexicalChild(string root, string candidate)
    {
        var rootFull = Path.GetFullPath(root);
        var candidateFull = Path.GetFullPath(candidate);
        var rootWithSep = WithSeparator(rootFull);
        if (string.Equals(TrimSeparator(rootFull), TrimSeparator(candidateFull), StringComparison.OrdinalIgnoreCase))
            return false;
        return candidateFull.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both sides go through Resolve, so a junction inside the root is judged by where it points.
    /// </summary>
    public static bool IsInside(string root, string candidate)
    {
        var rootRealPath = Resolve(root);
        var candidateRealPath = Resolve(candidate);
        if (string.Equals(TrimSeparator(rootRealPath), TrimSeparator(candidateRealPath), StringComparison.OrdinalIgnoreCase))
            return false;
        return candidateRealPath.StartsWith(WithSeparator(rootRealPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a path to its existing final target while preserving non-existent children
    /// exactly as they will be created. Windows NTFS mount points are junctions, not symlinks,
    /// so .NET's ResolveLinkTarget(true) deliberately returns null for them; CreateFile with
    /// FILE_FLAG_BACKUP_SEMANTICS lets GetFinalPathNameByHandle expose the canonical target.
    /// </summary>
    public static string Resolve(string path)
    {
        var full = Path.GetFullPath(path);
        var exact = TryFinalPath(full);
        if (exact != null)
            return exact;

        // When the whole path does not exist, walk it one component at a time from the drive root,
        // swapping in each existing prefix's final path.
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root))
            return full;
        var relative = full[root.Length..].Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        var resolved = root;
        for (int i = 0; i < relative.Length; i++)
        {
            var child = Path.Combine(resolved, relative[i]);
            var childReal = TryFinalPath(child);
            if (childReal != null)
            {
                resolved = childReal;
                continue;
            }

            // At the first missing component the rest is appended verbatim. For example,
            // C:\link\new, with C:\link a junction to D:\data, becomes D:\data\new.
            for (int j = i; j < relative.Length; j++)
                resolved = Path.Combine(resolved, relative[j]);
            return Path.GetFullPath(resolved);
        }
        return Path.GetFullPath(resolved);
    }

    private static string WithSeparator(string path)
        => TrimSeparator(path) + Path.DirectorySeparatorChar;

    private static string TrimSeparator(string path)
        => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    private static partial SafeFileHandle CreateFile(string lpFileName, int dwDesiredAccess,
        FileShare dwShareMode, nint lpSecurityAttributes, FileMode dwCreationDisposition,
        int dwFlagsAndAttributes, nint hTemplateFile);

    [LibraryImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW",
        StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    private static partial int GetFinalPathNameByHandle(SafeFileHandle hFile,
        [Out] char[] lpszFilePath, int cchFilePath, int dwFlags);

    private static string? TryFinalPath(string path)
    {
        // Off Windows nothing resolves, so Resolve returns the GetFullPath form.
        if (!OperatingSystem.IsWindows())
            return null;
        if (!File.Exists(path) && !Directory.Exists(path))
            return null;
        using var handle = CreateFile(path, 0x80, FileShare.Read | FileShare.Write | FileShare.Delete,
            nint.Zero, FileMode.Open, 0x02000000, nint.Zero);
        if (handle.IsInvalid)
            return null;
        // CreateFileW accepts paths well past MAX_PATH when the long-path-aware manifest is in
        // effect. Use a generous fixed buffer, not the older 260-character MAX_PATH convention.
        var final = new char[4096];
        var length = GetFinalPathNameByHandle(handle, final, final.Length, 0);
        // Zero signals failure, and a length not below the buffer size means it was too small.
        // Both give null, so callers fall back.
        if (length <= 0 || length >= final.Length)
            return null;
        var value = new string(final, 0, length);
        const string uncDevicePrefix = @"\\?\UNC\";
        const string devicePrefix = @"\\?\";
        // Stripping the extended-length prefix lets results compare with GetFullPath output, e.g.
        // \\?\UNC\host\share becomes \\host\share.
        if (value.StartsWith(uncDevicePrefix, StringComparison.Ordinal))
            return @"\\" + value[uncDevicePrefix.Length..];
        if (value.StartsWith(devicePrefix, StringComparison.Ordinal))
            return value[devicePrefix.Length..];
        return value;
    }
}
