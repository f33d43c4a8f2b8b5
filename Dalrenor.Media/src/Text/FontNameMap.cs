/*
 * Turns a requested font name into an ordered list of family names for both rasterizers to try.
 * Empty names and Apple or Helvetica style names get a Segoe UI and Arial stack. Other names are
 * tried without a weight suffix, then as given, then with the same fallbacks.
 */
namespace Dalrenor.Media.Text;
/// <summary>
/// Browser/Mac font stacks → Windows font family names.
/// </summary>
internal static class FontNameMap
{
    public static IEnumerable<string> CandidateFamilies(string fontName)
    {
        // Null becomes empty; an empty name counts as Apple/Helvetica and takes the first branch.
        string name = (fontName ?? "").Trim();
        if (IsAppleOrHelvetica(name))
        {
            yield return "Segoe UI";
            yield return "Segoe UI Semibold";
            yield return "Arial";
            yield break;
        }
        if (name.Length > 0)
        {
            yield return StripFaceSuffix(name);
            yield return name;
        }
        yield return "Segoe UI";
        yield return "Arial";
    }
    public static bool IsAppleOrHelvetica(string name)
    {
        if (name.Length == 0) return true;
        return name.StartsWith("Helvetica", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("SF Pro", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(".SF", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(".Apple", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Neue Haas", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Removes the first matching suffix, case-insensitively, and only one; e.g. "Inter-Bold"
    /// becomes "Inter".
    /// </summary>
    public static string StripFaceSuffix(string name)
    {
        foreach (string suffix in new[]
        {
            "-Bold", "-Semibold", "-Medium", "-Regular", "-Light",
            " Bold", " Semibold",
        })
        {
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return name[..^suffix.Length].Trim();
        }
        return name;
    }
    /// <summary>
    /// Case-insensitive substring test, so "Inter SemiBold" also counts as bold.
    /// </summary>
    public static bool ContainsBold(string fontName) =>
        (fontName ?? "").Contains("Bold", StringComparison.OrdinalIgnoreCase);
}
