using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;
namespace Dalrenor.App.ViewModels;

/// <summary>
/// A folder in the project's local media library, displayed in the Media tab.
/// <see cref="ParentFolderId"/> null means a root folder.
/// </summary>
public sealed record MediaFolderItem(
    string Id,
    string Name,
    string? ParentFolderId = null,
    string? ColorLabel = null,
    int ChildCount = 0,
    string FullPath = "")
{
    /// <summary>
    /// The color-label tint as a brush, or null when the folder has no color.
    /// The label is stored as the palette's swatch Id; an unknown value
    /// renders no tint.
    /// </summary>
    public Microsoft.UI.Xaml.Media.SolidColorBrush? ColorLabelBrush => MediaLabelBrushHelper.BrushFor(ColorLabel);
}

/// <summary>
/// Converts a stored media-label value (a swatch Id) to its cached
/// <see cref="SolidColorBrush"/>. Null when the value isn't in the palette.
/// </summary>
public static class MediaLabelBrushHelper
{
    /// <summary>
    /// Keyed by swatch Id, case-insensitive, so each palette color gets one shared brush instance
    /// however the stored label is cased.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for a null label, a label the palette can't find, or a hex value not shaped
    /// like "#RRGGBB"; any of these renders no tint.
    /// </summary>
    public static SolidColorBrush? BrushFor(string? label)
    {
        // Resolves the stored label to the palette's canonical Id first, so the cache key doesn't
        // depend on how the label was written.
        string? id = MediaLabelPalette.Find(label)?.Id;
        // Only a seven-character value starting with '#' is parsed; each pair of hex digits
        // becomes one channel at full alpha, e.g. "#FF8000" gives R=255, G=128, B=0.
        return id is not null && Dalrenor.Core.Ui.MediaLabelPalette.HexFor(id) is { Length: 7 } hex && hex[0] == '#'
            ? Cache.TryGetValue(id, out SolidColorBrush? cached)
                ? cached
                : Cache[id] = new SolidColorBrush(Windows.UI.Color.FromArgb(255,
                    System.Convert.ToByte(hex.Substring(1, 2), 16),
                    System.Convert.ToByte(hex.Substring(3, 2), 16),
                    System.Convert.ToByte(hex.Substring(5, 2), 16)))
            : null;
    }
}

/// <summary>
/// One destination shown in a media file's "Move to" chooser, displayed by
/// its <see cref="Label"/>.
/// </summary>
public sealed record MediaFolderDestination(string? Id, string Label)
{
    /// <summary>
    /// Returns the label so a chooser that shows items through ToString displays the readable name
    /// rather than the record's member dump.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One row of the Media side rail's track list: the track's 1-based index,
/// a label, its type name, the number of clips on it, and its Mute/Hide states.
/// </summary>
public sealed record TrackRowItem(int Index, string Label, string TypeName, int ClipCount, bool Muted, bool Hidden);

/// <summary>
/// A chip in the Timeline tab's project tab strip: one per open timeline plus
/// an add-timeline "+". The active tab gets the lifted
/// `Background.Prominent` fill.
/// </summary>
public sealed class TimelineTabItem
{
    /// <summary>
    /// The close "×" is off by default and the tooltip details are empty unless given.
    /// </summary>
    public TimelineTabItem(string id, string name, bool isActive, bool showClose = false, string details = "")
    {
        Id = id;
        Name = name;
        IsActive = isActive;
        ShowClose = showClose;
        Details = details;
    }

    /// <summary>Identity of the timeline this tab shows.</summary>
    public string Id { get; }

    /// <summary>Display name shown on the chip.</summary>
    public string Name { get; }

    /// <summary>True for the tab whose timeline is currently shown; drives the
    /// lifted-fill chrome.</summary>
    public bool IsActive { get; }

    /// <summary>Summary text for the chip's hover tooltip.</summary>
    public string Details { get; }

    /// <summary>Whether the chip shows its close "×".</summary>
    public bool ShowClose { get; }

    // Active tab reads at full opacity with semibold type; inactive tabs sit at
    // ~72% so the lifted fill is unambiguous.
    public double ActiveOpacity => IsActive ? 1.0 : 0.72;
    public Windows.UI.Text.FontWeight ActiveWeight => IsActive ? FontWeights.SemiBold : FontWeights.Normal;
    public Brush ActiveBackground => IsActive ? AppTheme.Background.ProminentBrush : TransparentBrush;
    public Brush ActiveForeground => IsActive ? AppTheme.Text.PrimaryBrush : AppTheme.Text.SecondaryBrush;
    public Visibility ActiveIndicatorVisibility => IsActive ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Visibility of the per-tab close "×".</summary>
    public Visibility CloseVisibility => ShowClose ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Tooltip explaining the switch and rename gestures.</summary>
    public string TabToolTip => $"{Name}\nClick to switch · double-click to rename";

    /// <summary>Accessible name for the tab's close "×" button.</summary>
    public string CloseAutomationName => $"Close {Name}";

    /// <summary>
    /// One shared transparent brush serves every inactive tab, so building a chip doesn't create a
    /// new brush.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TransparentBrush =
        new(Microsoft.UI.Colors.Transparent);
}

/// <summary>
/// A group of media-pool items of one kind, for the Media browser's collapsible
/// group headers. A <see cref="List{T}"/> of its items so the ListView binds
/// them as group children; <see cref="Key"/> is the label the header displays.
/// </summary>
public sealed class MediaKindGroup : List<MediaEntryItem>
{
    /// <summary>
    /// Copies the items into the list at construction, so the group doesn't follow later changes to
    /// the source sequence.
    /// </summary>
    public MediaKindGroup(string key, IEnumerable<MediaEntryItem> items) : base(items) => Key = key;
    public string Key { get; }
    public override string ToString() => Key;

    /// <summary>Groups media items by normalized kind, ordered by kind
    /// (case-insensitive), each group titled with the kind's label. Items with
    /// no kind fall into "Other"; an unlisted kind gets its own capitalized
    /// title.</summary>
    public static List<MediaKindGroup> FromItems(IEnumerable<MediaEntryItem> items) =>
        items.GroupBy(item => NormalizeKind(item.Kind))
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new MediaKindGroup(DisplayName(g.Key), g))
            .ToList();

    /// <summary>
    /// Null, empty and whitespace kinds all map to "other"; other kinds are trimmed and lowercased,
    /// so " Video" and "video" land in one group.
    /// </summary>
    public static string NormalizeKind(string? kind) =>
        string.IsNullOrWhiteSpace(kind) ? "other" : kind.Trim().ToLowerInvariant();

    /// <summary>
    /// Expects a normalized, non-empty kind; an empty string would fail on kind[0]. An unlisted
    /// kind keeps its remaining letters as given, e.g. "clip" becomes "Clip".
    /// </summary>
    public static string DisplayName(string kind) => kind switch
    {
        "image" => "Image",
        "video" => "Video",
        "audio" => "Audio",
        "text" => "Text",
        "subtitle" => "Subtitle",
        "sequence" => "Sequence",
        "lottie" => "Lottie",
        "other" => "Other",
        _ => char.ToUpperInvariant(kind[0]) + kind[1..],
    };
}
