using System.Collections.Generic;

namespace Dalrenor.Core.Lottie;

/// <summary>
/// Information about a font embedded in or referenced by a Lottie animation.
/// </summary>
public sealed record LottieFontInfo(
    string Name,
    string Family,
    string Style,
    bool HasEmbeddedGlyphs,
    bool IsMissing,
    string? ResolvedPath = null);

/// <summary>
/// Information about a slot found in a Lottie animation.
/// </summary>
public sealed record LottieSlotInfo(
    string Id,
    LottieSlotKind Kind,
    string Source,
    string LayerName,
    string DisplayValue,
    double[]? ColorRgba = null);

/// <summary>
/// Information about a text layer found in a Lottie animation.
/// </summary>
public sealed record LottieTextLayerInfo(
    string LayerName,
    int LayerIndex,
    string Text,
    string FontName,
    double FontSize,
    string SlotId);

/// <summary>
/// Metadata extracted from a Lottie animation via parsing.
/// </summary>
public sealed record LottieMetadata(
    int Width,
    int Height,
    double Fps,
    double InPoint,
    double OutPoint,
    int FrameCount,
    double DurationSeconds,
    string Version,
    string Name,
    bool IsDotLottie,
    bool HasExpressions,
    IReadOnlyList<LottieFontInfo> Fonts,
    IReadOnlyList<string> MissingFonts,
    IReadOnlyList<LottieSlotInfo> Slots,
    IReadOnlyList<LottieTextLayerInfo> TextLayers);
