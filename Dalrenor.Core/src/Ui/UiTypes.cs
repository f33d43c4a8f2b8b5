/*
 * UI enums for inspector tabs, media generation state, why a media library view is empty, its
 * grouping, layout, sort field, view mode and thumbnail size, and popout alignment and side.
 */
namespace Dalrenor.Core.Ui;

public enum InspectorClipTab
{
    Video,
    Adjust,
    Audio,
    Content,
    Animation,
    Multicam,
    /// <summary>The media asset shown in the inspector, not a clip.</summary>
    Media,
}

public enum MediaGenerationState
{
    None,
    Generating,
    Failed,
}

/// <summary>
/// None is the zero value, so an unset field reads as no reason.
/// </summary>
public enum MediaLibraryEmptyReason
{
    None,
    ProjectHasNoMedia,
    NothingInThisFolder,
    NoFilterMatches,
}

public enum MediaLibraryGroupBy
{
    Folders,
    Type,
    None,
}

public enum MediaLibraryLayout
{
    Grid,
    List,
}

public enum MediaLibrarySortField
{
    Name,
    DateAdded,
    Duration,
    Type,
    InTimeline,
}

public enum MediaLibraryViewMode
{
    Folders,
    List,
    Flat,
    Grouped,
}

public enum MediaThumbnailSize
{
    Small,
    Medium,
    Large,
    ExtraLarge,
}

public enum PopoutAlignment
{
    Left,
    Center,
    Right,
}

public enum PopoutSide
{
    Bottom,
    Top,
}
