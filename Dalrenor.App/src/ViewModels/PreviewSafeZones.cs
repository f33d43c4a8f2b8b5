namespace Dalrenor.App.ViewModels;

/// <summary>Broadcast-delivery safe areas to overlay; combine freely.</summary>
/// <remarks>Stored as a per-user UI preference (<see cref="PreviewToolSettings.SafeZones"/>), never in the project file. Placement is standard SMPTE RDD points; see <see cref="SafeZoneOverlay"/>.</remarks>
[Flags]
public enum PreviewSafeZones
{
    /// <summary>
    /// Flags combine, so Action | Title is 3 and shows both zones. The bit values are stored as a
    /// preference and must stay fixed.
    /// </summary>
    None = 0,

    /// <summary>93% action safe — everything important should stay inside.</summary>
    Action = 1 << 0,

    /// <summary>90% title safe — text and logos belong inside.</summary>
    Title = 1 << 1,

    /// <summary>Center cut mark.</summary>
    Center = 1 << 2,
}
