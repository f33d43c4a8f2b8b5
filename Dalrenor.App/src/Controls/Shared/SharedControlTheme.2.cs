namespace Dalrenor.App.Controls.Shared;

/// <summary>Shared glyphs for reusable playarea controls.</summary>
internal static class SharedControlTheme
{
    /// <summary>Segoe refresh / loading glyph.</summary>
    public const string Refresh = "\uE72C";

    // Pill menu chevrons — kept in the shared theme so the two stay visually identical.
    public const string ChevronRight = "\uE76C";
    /// <summary>
    /// Like ChevronRight, this is a private-use code point and renders only in a font that defines
    /// it.
    /// </summary>
    public const string ChevronDown  = "\uE70D";
}
