/*
 * Builds an index from the naming data in .ttf/.otf files found in a list of directories, then
 * uses it to map a Lottie text layer's font name, family and style to a file path. The constructor
 * only stores the cleaned directory list. The first Resolve call runs BuildLookup through a Lazy,
 * which fills the six case-insensitive dictionaries held in a FontLookup. Resolve then tries those
 * dictionaries in a fixed order and returns null when none match. Because the index is built only
 * once, fonts added to the directories later are not seen by the same instance.
 */
using System.Collections.Concurrent;
using System.IO;

namespace Dalrenor.Media.Lottie;

/// <summary>
/// Font file resolution for Lottie text layers. Maps a layer's PostScript name, full name,
/// or family and style to an installed .ttf/.otf file found in the application, user and
/// system font directories.
/// </summary>
public sealed partial class SystemFontIndex
{
    /// <summary>
    /// Searches the application's Assets\Fonts folder, then the per-user font folder, then the
    /// system font folder; since each dictionary keeps its first entry, a font in an earlier
    /// directory wins.
    /// </summary>
    public static SystemFontIndex Default { get; } = new(DefaultFontDirectories());

    private readonly string[] _directories;
    private readonly Lazy<FontLookup> _lookup;

    /// <summary>
    /// Directory-backed constructor. Directory contents are enumerated lazily on first resolve.
    /// </summary>
    public SystemFontIndex(IEnumerable<string> directories)
    {
        ArgumentNullException.ThrowIfNull(directories);
        // Blank entries are dropped and case-insensitive duplicates removed, keeping the first
        // occurrence, so the given order sets lookup priority.
        _directories = directories
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // ExecutionAndPublication makes concurrent first calls to Resolve share a single
        // BuildLookup run.
        _lookup = new Lazy<FontLookup>(BuildLookup, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public string? Resolve(string? fontName, string? family, string? style)
    {
        var lookup = _lookup.Value;
        var psName = (fontName ?? "").Trim();
        var fam = (family ?? "").Trim();
        var sty = NormalizeStyle(style);

        // The name is tried as a PostScript name, then in compact form ("Open Sans-Bold" becomes
        // "opensansbold"), then as a full name.
        if (psName.Length > 0)
        {
            if (lookup.ByPostScript.TryGetValue(psName, out var exact)) return exact;
            var psCompact = CompactKey(psName);
            if (lookup.ByCompactPostScript.TryGetValue(psCompact, out var compact)) return compact;
            if (lookup.ByFullName.TryGetValue(psName, out var full)) return full;
        }

        if (fam.Length > 0)
        {
            // Style defaults to "Regular", so Resolve(null, "Arial", null) looks up
            // "Arial|Regular".
            if (lookup.ByFamilyAndStyle.TryGetValue(fam + "|" + sty, out var exactStyle)) return exactStyle;
            var compactFamily = CompactKey(fam) + "|" + CompactKey(sty);
            if (lookup.ByCompactFamilyAndStyle.TryGetValue(compactFamily, out var compactStyle)) return compactStyle;
            if (sty.Length > 0 && lookup.ByFullName.TryGetValue(fam + " " + sty, out var fullName)) return fullName;
            // For regular-looking styles, falls back to the family's "Regular" entry, then a face
            // whose full name is the bare family, then the family's default face.
            if (IsRegularStyle(sty))
            {
                if (lookup.ByFamilyAndStyle.TryGetValue(fam + "|Regular", out var regular)) return regular;
                if (lookup.ByFullName.TryGetValue(fam, out var bare)) return bare;
                if (lookup.ByFamilyDefault.TryGetValue(fam, out var defaultFamily)) return defaultFamily;
            }
        }

        // Covers a layer whose font name repeats the family and whose requested style was not
        // found; this returns the family's regular face instead of null.
        if (psName.Length > 0 && string.Equals(psName, fam, StringComparison.OrdinalIgnoreCase)
            && lookup.ByFamilyDefault.TryGetValue(psName, out var psFallback))
            return psFallback;

        return null;
    }

    private static IEnumerable<string> DefaultFontDirectories()
    {
        var baseDir = AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(baseDir))
        {
            var local = Path.Combine(baseDir, "Assets", "Fonts");
            if (Directory.Exists(local)) yield return local;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(localAppData))
        {
            var userFonts = Path.Combine(localAppData, "Microsoft", "Windows", "Fonts");
            if (Directory.Exists(userFonts)) yield return userFonts;
        }

        var windowsFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (!string.IsNullOrEmpty(windowsFonts) && Directory.Exists(windowsFonts))
            yield return windowsFonts;
    }

    private FontLookup BuildLookup()
    {
        var exactPostScript = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var compactPostScript = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fullName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var familyAndStyle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var compactFamilyAndStyle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var familyDefault = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var directory in _directories)
        {
            // Missing directories, and those whose enumeration call throws, are skipped so that
            // the other directories are still indexed.
            if (!Directory.Exists(directory)) continue;
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                var extension = Path.GetExtension(file);
                if (!extension.Equals(".ttf", StringComparison.OrdinalIgnoreCase)
                    && !extension.Equals(".otf", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Files whose names cannot be read are left out of every dictionary.
                if (!TryReadOpenTypeNames(file, out var names)) continue;

                if (!string.IsNullOrWhiteSpace(names.PostScript))
                {
                    // TryAdd keeps the first file seen for a key, so later duplicates never
                    // replace it.
                    exactPostScript.TryAdd(names.PostScript, file);
                    compactPostScript.TryAdd(CompactKey(names.PostScript), file);
                }

                if (!string.IsNullOrWhiteSpace(names.FullName))
                    fullName.TryAdd(names.FullName, file);

                // The typographic subfamily is preferred as the style when present; both family
                // names are indexed with it.
                var style = NormalizeStyle(string.IsNullOrWhiteSpace(names.TypographicSubfamily) ? names.Subfamily : names.TypographicSubfamily);
                foreach (var rawFamily in new[] { names.TypographicFamily, names.Family })
                {
                    if (string.IsNullOrWhiteSpace(rawFamily)) continue;
                    familyAndStyle.TryAdd(rawFamily + "|" + style, file);
                    compactFamilyAndStyle.TryAdd(CompactKey(rawFamily) + "|" + CompactKey(style), file);
                    if (IsRegularStyle(style)) familyDefault.TryAdd(rawFamily, file);
                }

                // Also indexes the legacy family with its legacy subfamily, so queries using those
                // names match even when the typographic style differs.
                if (!string.IsNullOrWhiteSpace(names.Family) && !string.IsNullOrWhiteSpace(names.Subfamily))
                {
                    var legacyStyle = NormalizeStyle(names.Subfamily);
                    familyAndStyle.TryAdd(names.Family + "|" + legacyStyle, file);
                    compactFamilyAndStyle.TryAdd(CompactKey(names.Family) + "|" + CompactKey(legacyStyle), file);
                }
            }
        }

        return new FontLookup(
            exactPostScript,
            compactPostScript,
            fullName,
            familyAndStyle,
            compactFamilyAndStyle,
            familyDefault);
    }

    private static string NormalizeStyle(string? style)
    {
        var value = (style ?? "").Trim();
        // A missing or blank style becomes "Regular", so no key ends in a bare "|".
        return value.Length == 0 ? "Regular" : value;
    }

    /// <summary>
    /// Treats "Normal", "Roman" and "Book" as equivalent to "Regular" when choosing a family's
    /// default face.
    /// </summary>
    private static bool IsRegularStyle(string style)
        => style.Length == 0
            || style.Equals("Regular", StringComparison.OrdinalIgnoreCase)
            || style.Equals("Normal", StringComparison.OrdinalIgnoreCase)
            || style.Equals("Roman", StringComparison.OrdinalIgnoreCase)
            || style.Equals("Book", StringComparison.OrdinalIgnoreCase);

    private static string CompactKey(string value)
    {
        // Keeps only letters and digits, lowercased invariantly, so differences in spacing,
        // hyphens and case all produce one key.
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
            if (char.IsLetterOrDigit(ch))
                sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    internal readonly record struct OpenTypeNames(
        string Family,
        string Subfamily,
        string FullName,
        string PostScript,
        string TypographicFamily,
        string TypographicSubfamily);

    /// <summary>
    /// The six indexes are filled once by BuildLookup and only read by Resolve afterwards.
    /// </summary>
    private sealed record FontLookup(
        Dictionary<string, string> ByPostScript,
        Dictionary<string, string> ByCompactPostScript,
        Dictionary<string, string> ByFullName,
        Dictionary<string, string> ByFamilyAndStyle,
        Dictionary<string, string> ByCompactFamilyAndStyle,
        Dictionary<string, string> ByFamilyDefault);
}
