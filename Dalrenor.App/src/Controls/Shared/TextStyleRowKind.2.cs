namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// The kinds of Text Style row a host can show. Pass a combination to
/// <c>TextStyleControl.VisibleRows</c> (which skips the absent rows entirely);
/// <see cref="All"/> is displayed exactly like the rich Text Settings page.
/// </summary>
[Flags]
public enum TextStyleRowKind
{
    None = 0,
    Font = 1 << 0,
    Traits = 1 << 1,
    Size = 1 << 2,
    Alignment = 1 << 3,
    Color = 1 << 4,
    Background = 1 << 5,
    Outline = 1 << 6,
    Shadow = 1 << 7,
    ShadowGeometry = 1 << 8,
    /// <summary>
    /// All sets bits 0 to 8, value 511. A new row must be added here too, or All omits it.
    /// </summary>
    All = Font | Traits | Size | Alignment | Color | Background | Outline | Shadow | ShadowGeometry,
}
