namespace Dalrenor.App.ViewModels;

/// <summary>The preview canvas's framer overlay — kept as a <i>field</i> of <see cref="PreviewToolSettings"/>, not a standing store, because a framer is something you toggle while you compose a shot and then turn off (see that type's remarks). Each kind's definition lives in <see cref="GridOverlay"/>;
/// this enum is just the user-facing selection over it, kept here because <see cref="PreviewToolSettings"/> (a view model) stores and persists the choice.</summary>
/// <remarks>Stored as a per-user UI preference (<see cref="PreviewToolSettings.FramerMode"/>), never in the project file. The integer <i>values</i> — already persisted on disk from the days when this was the framer's own enum — are exactly
/// the grid line counts, so the number-valued members read back as their counts; only <see cref="None"/> is named.</remarks>
public enum PreviewGridMode
{
    None = 0,
    /// <summary>
    /// These values are stored on disk and equal the line count, so they must never be renumbered.
    /// A stored 1 matches no member.
    /// </summary>
    Grid2 = 2,
    Grid3 = 3,
    Grid4 = 4,
    Grid5 = 5,
}
