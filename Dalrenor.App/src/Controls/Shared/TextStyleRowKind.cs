/*
 * Bit flags that choose which rows a text style popover shows. Values combine with |. All sets
 * bits 0 through 8, which gives 511.
 */
namespace Dalrenor.App.Controls.Shared;

/// <summary>Which rows the popover contains.</summary>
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
    /// <summary>Shadow distance/direction only.</summary>
    ShadowGeometry = 1 << 8,
    All = Font | Traits | Size | Alignment | Color | Background | Outline | Shadow | ShadowGeometry
}
