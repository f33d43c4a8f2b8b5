using RGBA = Dalrenor.Core.Models.TextStyle.RGBA;

namespace Dalrenor.Media.Text;

/// <summary>
/// The highlight that slides from the previous word (From) to the current one (To) by Progress (0–1), in Color;
/// Ink, when set, recolours the word under it.
/// </summary>
public readonly record struct TextHighlightPill(
    int FromStart,
    int FromLength,
    int ToStart,
    int ToLength,
    double Progress,
    RGBA Color,
    RGBA? Ink);
