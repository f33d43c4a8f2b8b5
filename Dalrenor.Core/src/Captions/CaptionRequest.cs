/*
 * Carries the caption options. By default the style is 48 points, the centre sits at normalized
 * (0.5, 0.9), and the gap is half a second.
 */
namespace Dalrenor.Core.Captions;

using Dalrenor.Core.Models;

/// <summary>
/// All the options available to the captions generation.
/// </summary>
public sealed class CaptionRequest
{
    public CaptionCase TextCase { get; set; }

    /// <summary>
    /// Null means no limit, which matches what UnlimitedOrCount returns for counts below one.
    /// </summary>
    public int? MaxWords { get; set; }

    public int? MaxCharacters { get; set; }

    public int? TrackIndex { get; set; }

    public TextAnimation Animation { get; set; }

    public string? Language { get; set; }

    public TextStyle Style { get; set; } = new TextStyle { FontSize = CaptionFormLogic.DefaultFontSize };

    public double CenterX { get; set; } = CaptionFormLogic.DefaultCenterX;

    public double CenterY { get; set; } = CaptionFormLogic.DefaultCenterY;

    /// <summary>
    /// Given in seconds; the default equals GapMsDefault of 500 ms.
    /// </summary>
    public double MaximumGapSeconds { get; set; } = 0.5;
}
