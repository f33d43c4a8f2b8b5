/*
 * Carries the input for creating and editing text clips: a full spec for a new clip, and patch
 * objects in which a null field means "leave unchanged". TextStylePatch.ApplyTo copies only the
 * fields that are set onto an existing TextStyle. TextPatch groups a style patch with optional
 * content, geometry, animation and highlight-colour changes. TextUpdateEntry pairs a patch with
 * the clip id it targets. The HasAny-style flags let callers tell an empty patch from a real edit.
 */
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

public sealed record TextClipSpec(
    int? TrackIndex,
    int StartFrame,
    int EndFrame,
    string Content,
    TextStyle Style,
    Transform Transform,
    TextAnimation Animation
);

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
    public double? ShadowBlur { get; set; }
    public double? ShadowOffsetX { get; set; }
    public double? ShadowOffsetY { get; set; }

    /// <summary>
    /// True as soon as any one field is non-null, so an all-null patch reports false and can be
    /// treated as a no-op.
    /// </summary>
    public bool HasAnyField =>
        FontName is not null
        || FontSize is not null
        || IsBold is not null
        || IsItalic is not null
        || Color is not null
        || Alignment is not null
        || BorderColor is not null
        || BackgroundColor is not null
        || BackgroundEnabled is not null
        || BorderEnabled is not null
        || ShadowEnabled is not null
        || ShadowBlur is not null
        || ShadowOffsetX is not null
        || ShadowOffsetY is not null;

    /// <summary>
    /// Only the four font fields count here; colour, alignment, border, background and shadow
    /// changes leave this false.
    /// </summary>
    public bool AffectsLayout =>
        FontName is not null
        || FontSize is not null
        || IsBold is not null
        || IsItalic is not null;

    public void ApplyTo(TextStyle style)
    {
        if (FontName is not null) style.FontName = FontName;
        if (FontSize is not null) style.FontSize = FontSize.Value;
        if (IsBold is not null) style.IsBold = IsBold.Value;
        if (IsItalic is not null) style.IsItalic = IsItalic.Value;
        if (Color is not null) style.Color = Color;
        if (Alignment is not null) style.Alignment = Alignment.Value;
        // Setting a border colour also switches the border on, but BorderEnabled is applied later,
        // so a patch with BorderColor set and BorderEnabled=false ends with the border off.
        if (BorderColor is not null)
        {
            style.Border.Color = BorderColor;
            style.Border.Enabled = true;
        }
        // Same rule as the border: a background colour enables the background unless
        // BackgroundEnabled in the same patch says otherwise.
        if (BackgroundColor is not null)
        {
            style.Background.Color = BackgroundColor;
            style.Background.Enabled = true;
        }
        if (BackgroundEnabled is not null) style.Background.Enabled = BackgroundEnabled.Value;
        if (BorderEnabled is not null) style.Border.Enabled = BorderEnabled.Value;
        if (ShadowEnabled is not null) style.Shadow.Enabled = ShadowEnabled.Value;
        if (ShadowBlur is not null) style.Shadow.Blur = ShadowBlur.Value;
        if (ShadowOffsetX is not null) style.Shadow.OffsetX = ShadowOffsetX.Value;
        if (ShadowOffsetY is not null) style.Shadow.OffsetY = ShadowOffsetY.Value;
    }
}

public sealed class TextPatch
{
    /// <summary>
    /// HasAny checks this flag, not whether Content is null, so applying content is signalled
    /// separately from its value.
    /// </summary>
    public bool HasContent { get; set; }
    public string? Content { get; set; }
    /// <summary>
    /// Defaults to an empty patch so HasAny can read Style.HasAnyField without a null check.
    /// </summary>
    public TextStylePatch Style { get; set; } = new();
    public double? CenterX { get; set; }
    public double? CenterY { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    /// <summary>
    /// Like HasContent, this flag rather than a non-null Animation marks the animation as changed.
    /// </summary>
    public bool SetAnimation { get; set; }
    public TextAnimation? Animation { get; set; }
    /// <summary>ハイライトプリセット各エントリのクローン + ハイライト色のみ書きで使う per-pattern 色上書き</summary>
    public TextStyle.RGBA? HighlightOnly { get; set; }

    /// <summary>
    /// Any one of the four geometry fields is enough; unset ones are meant to keep their current
    /// value.
    /// </summary>
    public bool HasTransform => CenterX is not null || CenterY is not null || Width is not null || Height is not null;

    public bool HasAny => HasContent || Style.HasAnyField || HasTransform || SetAnimation || HighlightOnly is not null;
}

public sealed record TextUpdateEntry(string ClipId, TextPatch Patch);
