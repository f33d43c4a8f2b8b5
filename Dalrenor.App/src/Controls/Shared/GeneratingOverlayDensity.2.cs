namespace Dalrenor.App.Controls.Shared;

/// <summary>Preset glow / tinting depth for <see cref="GeneratingOverlay"/>.</summary>
public enum GeneratingOverlayDensity
{
    /// <summary>
    /// GridTile is 0, so default(GeneratingOverlayDensity) selects it.
    /// </summary>
    GridTile,
    CompactListThumb,
    TimelineClip,
    Preview,
}
