/*
 * Options for preview overlays. Grid modes use their divisor count as their value, so Grid3 casts
 * to 3. Safe zones are flags, so Action | Title gives 3.
 */
namespace Dalrenor.App.ViewModels;

/// <summary>Built-in preview format choices.</summary>
public enum PreviewFormatReference
{
    None,
    Scope,
    Wide,
    Square,
    Portrait
}

/// <summary>Composition grids over the preview.</summary>
public enum PreviewGridMode { None = 0, Grid2 = 2, Grid3 = 3, Grid4 = 4, Grid5 = 5 }

/// <summary>Guides marked on the preview.</summary>
[Flags]
public enum PreviewSafeZones
{
    None   = 0,
    Action = 1 << 0,
    Title  = 1 << 1,
    Center = 1 << 2
}
