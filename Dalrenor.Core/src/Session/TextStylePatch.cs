/*
 * TextStylePatch holds one optional value per style setting, where null means leave unchanged, and
 * ApplyTo writes only the set values onto an existing style in place. TextPatch wraps such a style
 * change with optional content, centre, size, highlight and animation changes. HasAny and
 * HasAnyField let callers skip patches that change nothing.
 */
using System;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// A partial TextStyle update
/// </summary>
public sealed class TextStylePatch
{
    public string? FontName { get; set; }
    public double? FontSize { get; set; }
    public bool? IsBold { get; set; }
    public bool? IsItalic { get; set; }
    public TextStyle.RGBA? Color { get; set; }
    public TextAlignment? Alignment { get; set; }
    public TextStyle.RGBA? BorderColor { get; set; }
    public TextStyle.RGBA? BackgroundColor { get; set; }
    public bool? BackgroundEnabled { get; set; }
    public bool? BorderEnabled { get; set; }
    public bool? ShadowEnabled { get; set; }

    public TextStyle.RGBA? ShadowColor { get; set; }
    public double? ShadowBlur { get; set; }
    public double? ShadowOffsetX { get; set; }
    public double? ShadowOffsetY { get; set; }
    public BoxLook? BackgroundLook { get; set; }
    public double? OutlineWidth { get; set; }

    /// <summary>
    /// Must list every property, or a patch holding only the left-out field would count as empty.
    /// </summary>
    public bool HasAnyField =>
        FontName is not null || FontSize is not null || IsBold is not null ||
        IsItalic is not null || Color is not null || Alignment is not null ||
        BorderColor is not null || BackgroundColor is not null ||
        BackgroundEnabled is not null || BorderEnabled is not null ||
        ShadowEnabled is not null || ShadowColor is not null ||
        ShadowBlur is not null || ShadowOffsetX is not null ||
        ShadowOffsetY is not null || BackgroundLook is not null || OutlineWidth is not null;

    /// <summary>True when a font change is included.</summary>
    public bool AffectsLayout =>
        FontName is not null || FontSize is not null || IsBold is not null || IsItalic is not null;

    /// <summary>In-place patch onto an existing style. Enabled flags turn on
    /// when a color is provided.</summary>
    public void ApplyTo(TextStyle style)
    {
        if (FontName is not null) style.FontName = FontName;
        if (FontSize is not null) style.FontSize = FontSize.Value;
        if (IsBold is not null) style.IsBold = IsBold.Value;
        if (IsItalic is not null) style.IsItalic = IsItalic.Value;
        if (Color is not null) style.Color = Color;
        if (Alignment is not null) style.Alignment = Alignment.Value;
        // Giving a border colour also switches the border on, and the background and shadow
        // colours below do the same.
        if (BorderColor is not null) { style.Border.Color = BorderColor; style.Border.Enabled = true; }
        if (BackgroundColor is not null) { style.Background.Color = BackgroundColor; style.Background.Enabled = true; }
        // The explicit flags run after the colour lines, so they win: BackgroundColor set together
        // with BackgroundEnabled false leaves the background off.
        if (BackgroundEnabled is not null) style.Background.Enabled = BackgroundEnabled.Value;
        if (BorderEnabled is not null) style.Border.Enabled = BorderEnabled.Value;
        if (ShadowColor is not null) { style.Shadow.Color = ShadowColor; style.Shadow.Enabled = true; }
        // Same order as above: ShadowEnabled false overrides the enabling done by ShadowColor.
        if (ShadowEnabled is not null) style.Shadow.Enabled = ShadowEnabled.Value;
        if (ShadowBlur is not null) style.Shadow.Blur = ShadowBlur.Value;
        if (ShadowOffsetX is not null) style.Shadow.OffsetX = ShadowOffsetX.Value;
        if (ShadowOffsetY is not null) style.Shadow.OffsetY = ShadowOffsetY.Value;

        // fragment merge into the existing look
        if (BackgroundLook is not null)
            style.BackgroundLook = BoxLook.MergeWith(style.BackgroundLook, BackgroundLook);
            
        // A width within 1e-9 of 0.04 is stored as null; any other width is clamped to 0..0.25, so
        // 0.3 becomes 0.25 and -0.1 becomes 0.
        if (OutlineWidth is not null)
            style.OutlineWidth = Math.Abs(OutlineWidth.Value - TextStyle.DefaultOutlineWidth) < 1e-9 ? null : Math.Clamp(OutlineWidth.Value, 0, TextStyle.MaxOutlineWidth);
    }
}

/// <summary>A partial text update.</summary>
public sealed class TextPatch
{
    /// <summary>
    /// Starts as an empty patch, so Style.HasAnyField can be read without a null check.
    /// </summary>
    public TextStylePatch Style { get; set; } = new();
    /// <summary>
    /// Content counts only when HasContent is set; HasAny reads the flag, not Content.
    /// </summary>
    public bool HasContent { get; set; }
    public string? Content { get; set; }
    public double? CenterX { get; set; }
    public double? CenterY { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    /// <summary>True if the animation should be replaced/cleared instead of patched.</summary>
    public bool SetAnimation { get; set; }
    /// <summary>The animation to replace with for <see cref="SetAnimation"/>.</summary>
    public TextAnimation? Animation { get; set; }

    // the fragment (merge with existing animation rather than replace the whole thing)
    public TextAnimation? AnimationPatch { get; set; }

    public bool HasTransform => CenterX is not null || CenterY is not null
                                || Width is not null || Height is not null;
    
    /// <summary>
    /// HasAny counts this as its own change, separate from Style.
    /// </summary>
    public TextStyle.RGBA? HighlightOnly { get; set; }
    
    /// <summary>
    /// Animation on its own does not count; only the SetAnimation flag or an AnimationPatch marks
    /// an animation change.
    /// </summary>
    public bool HasAny => HasContent || Style.HasAnyField || HasTransform
                          || SetAnimation || AnimationPatch is not null || HighlightOnly != null;
}
