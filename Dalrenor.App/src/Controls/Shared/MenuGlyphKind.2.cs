namespace Dalrenor.App.Controls.Shared;

/// <summary>Leading glyph treatment for <see cref="PillMenuItem"/>.</summary>
public enum MenuGlyphKind
{
    /// <summary>Segoe check mark — used for checkbox-like (on/off) menu rows.</summary>
    Check,
    /// <summary>Small filled circle — used for radio / single-select rows.</summary>
    Dot,
    /// <summary>
    /// Their glyph strings are SharedControlTheme.ChevronRight and ChevronDown.
    /// </summary>
    ChevronRight,
    ChevronDown,
}
