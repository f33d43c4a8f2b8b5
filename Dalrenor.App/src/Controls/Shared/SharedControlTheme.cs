/*
 * Callers use these names rather than repeating the glyph escape strings inline.
 */
namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Glyph helpers for shared controls without adding any XAML resource entries.
/// </summary>
internal static class SharedControlTheme
{
    public const string Refresh = "\uE72C";
    public const string ChevronRight = "\uE76C";
    public const string ChevronDown = "\uE70D";
}
