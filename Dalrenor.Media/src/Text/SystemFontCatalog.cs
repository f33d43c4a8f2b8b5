using System.Runtime.Versioning;

namespace Dalrenor.Media.Text;

/// <summary>Родне Windows ім’я гарнітури на перше <b>видиме</b> естетичне імʼя в палітрі та підборі посилання.</summary>
public static class SystemFontCatalog
{
    private static readonly object Gate = new();

    private static IReadOnlyList<string>? _cached;

    /// <summary>
    /// Реальні родини Windows: сам DirectWrite-шрифт. Вперше пробуємо
    /// <see cref="DirectWriteTextRasterizer.ListFamilyNames"/>; якщо список порожній — GDI (тільки Windows).
    /// Брендову «Helvetica-Bold» додаємо першим рядком, якщо її ще немає у списку, щоб її видно одразу.
    /// </summary>
    public static IReadOnlyList<string> FamilyNames()
    {
        // One lock covers both the check and the build, so concurrent first callers build the list
        // once. Fonts installed later are not seen until restart.
        lock (Gate)
        {
            if (_cached is not null)
                return _cached;

            var dw = CpuTextRasterizer.ListFamilyNames();
            if (dw.Count == 0 && OperatingSystem.IsWindows())
                dw = GdiFamilyNames();

            var brief = new List<string>(dw.Count + 1);
            // явно ставимо першою, якщо її немає у списку, щоб брендова гарнітура була видимою.
            if (!dw.Contains("Helvetica-Bold", StringComparer.OrdinalIgnoreCase))
                brief.Add("Helvetica-Bold");
            // DirectWrite names keep the renderer's order and are not deduplicated; only the GDI
            // path sorts and removes duplicates.
            brief.AddRange(dw);

            _cached = brief;
            return _cached;
        }
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<string> GdiFamilyNames()
    {
        try
        {
            using var col = new System.Drawing.Text.InstalledFontCollection();
            return col.Families
                .Select(f => f.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // Any GDI failure yields an empty list, which is then cached like a real result.
            return Array.Empty<string>();
        }
    }
}
