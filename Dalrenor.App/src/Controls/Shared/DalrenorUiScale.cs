using Microsoft.UI.Xaml;

namespace Dalrenor.App.Controls.Shared;

/// <summary>Display scale of the UI: physical pixels per layout unit.</summary>
public static class DalrenorUiScale
{
    /// <summary>The root's rasterization scale, or 1 before the element is in a window.</summary>
    public static double Rasterization(XamlRoot? root) => root?.RasterizationScale ?? 1.0;
}
