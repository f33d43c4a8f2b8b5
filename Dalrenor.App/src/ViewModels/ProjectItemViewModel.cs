/*
 * One project card or list row on the home page. The constructor takes its name, path and
 * last-opened time from the registry entry, checks accessibility once, and reads project.json at
 * once when the folder is reachable. Size and thumbnail arrive later through SetSizeBytes and
 * LoadThumbnailAsync. Selection, selection-mode and hover setters drive the brushes, visibilities
 * and automation names, which are worked out on each read. Every change raises one notification
 * for all properties.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;

namespace Dalrenor.App.ViewModels;

/// <summary>
/// One project on the home page: its registry entry, the metadata read from its project.json, its
/// thumbnail and size (loaded in the background) and the card's selection and hover state.
/// </summary>
public sealed class ProjectItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Row background when the row is neither selected nor hovered; being static, one brush serves
    /// every item.
    /// </summary>
    private static readonly Brush Transparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

    private bool _isSelected;
    private bool _isSelectionMode;
    private bool _isPointerOver;
    private long? _sizeBytes;
    private ImageSource? _thumbnail;

    public ProjectItemViewModel(ProjectEntry entry)
    {
        Name = entry.Name;
        Path = entry.Url.StartsWith("file:") ? new Uri(entry.Url).LocalPath : entry.Url;
        LastOpened = entry.LastOpenedDate;
        // Read once: the entry checks the disk on every read.
        IsAccessible = entry.IsAccessible;
        if (IsAccessible)
            ReadMetadata();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }
    public string Path { get; }
    public DateTimeOffset LastOpened { get; }
    public bool IsAccessible { get; }
    public double DurationSeconds { get; private set; }
    public string MetadataLabel { get; private set; } = "";
    public long? SizeBytes => _sizeBytes;
    public ImageSource? Thumbnail => _thumbnail;

    public string FolderLabel => System.IO.Path.GetDirectoryName(Path) ?? "";
    public string FallbackLabel => IsAccessible ? "No preview" : "Missing";
    public double CardOpacity => IsAccessible ? AppTheme.Opacity.Opaque : AppTheme.Opacity.Strong;
    public string LastOpenedLabel => "Opened " + FormatRelative(LastOpened);
    /// <summary>
    /// An inaccessible project shows "—"; an accessible one shows nothing until SetSizeBytes has
    /// run, then the formatted size.
    /// </summary>
    public string SizeLabel => !IsAccessible ? "—" : _sizeBytes is { } bytes ? ProjectPackageOperations.FormatByteSize(bytes) : "";
    /// <summary>
    /// An empty size label drops the separator, so the text is just "Opened …".
    /// </summary>
    public string LastOpenedAndSizeLabel => SizeLabel.Length == 0 ? LastOpenedLabel : LastOpenedLabel + " · " + SizeLabel;
    public string AutomationName => IsSelected ? Name + ", selected" : Name;
    public string SelectCheckboxAutomationName => (IsSelected ? "Deselect " : "Select ") + Name;
    public Visibility FallbackVisibility => _thumbnail is null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SelectionCheckVisibility => IsSelected ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ListCheckboxVisibility => IsSelectionMode || IsSelected ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Unlike the list checkbox, the overlay actions also appear on hover.
    /// </summary>
    public Visibility CardOverlayActionsVisibility =>
        IsSelectionMode || IsSelected || IsPointerOver ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Selection takes precedence over hover, so a selected card keeps the brand border under the
    /// pointer.
    /// </summary>
    public Brush CardBorderBrush =>
        IsSelected ? AppTheme.Accent.BrandBrush : IsPointerOver ? AppTheme.Border.PrimaryBrush : AppTheme.Border.SubtleBrush;
    public Brush CardFooterBrush => IsPointerOver ? AppTheme.Background.RaisedBrush : AppTheme.Background.SurfaceBrush;
    public Brush ListRowBackgroundBrush =>
        IsSelected ? AppTheme.Accent.SelectedBrush : IsPointerOver ? AppTheme.Background.RaisedBrush : Transparent;
    public Brush SelectionBadgeBackground => IsSelected ? AppTheme.Accent.BrandBrush : AppTheme.Background.OverlayPillBrush;
    public Brush SelectionBadgeBorderBrush => IsSelected ? AppTheme.Accent.BrandBrush : AppTheme.Border.PrimaryBrush;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public bool IsSelectionMode
    {
        get => _isSelectionMode;
        set => Set(ref _isSelectionMode, value);
    }

    public bool IsPointerOver
    {
        get => _isPointerOver;
        set => Set(ref _isPointerOver, value);
    }

    /// <summary>
    /// There is no equality check, so every call raises a change even when the size is the same.
    /// </summary>
    public void SetSizeBytes(long bytes)
    {
        _sizeBytes = bytes;
        Changed();
    }

    /// <summary>Loads the package's thumbnail.jpg, when there is one; a missing or unreadable file leaves the fallback.</summary>
    public async Task LoadThumbnailAsync(CancellationToken ct)
    {
        // Path is treated as the package folder, and the thumbnail sits directly inside it.
        var file = System.IO.Path.Combine(Path, "thumbnail.jpg");
        if (!IsAccessible || !File.Exists(file)) return;
        try
        {
            var bitmap = new BitmapImage();
            using var stream = File.OpenRead(file).AsRandomAccessStream();
            await bitmap.SetSourceAsync(stream);
            // The token is checked only after decoding, so a cancelled load throws its bitmap away
            // and raises nothing.
            if (ct.IsCancellationRequested) return;
            _thumbnail = bitmap;
            Changed();
        }
        catch
        {
            // A damaged thumbnail keeps the fallback icon.
        }
    }

    /// <summary>"just now", "5 minutes ago", "yesterday", "3 days ago", then the date.</summary>
    public static string FormatRelative(DateTimeOffset when)
    {
        // A time in the future gives a negative age and reads "just now". 90 minutes gives "1 hour
        // ago", 36 hours "yesterday", and 3.5 days "3 days ago".
        var age = DateTimeOffset.Now - when;
        if (age < TimeSpan.FromMinutes(1)) return "just now";
        if (age < TimeSpan.FromHours(1)) return Count((int)age.TotalMinutes, "minute") + " ago";
        if (age < TimeSpan.FromDays(1)) return Count((int)age.TotalHours, "hour") + " ago";
        if (age < TimeSpan.FromDays(2)) return "yesterday";
        if (age < TimeSpan.FromDays(7)) return (int)age.TotalDays + " days ago";
        return when.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Only 1 stays singular, so 2 gives "2 hours".
    /// </summary>
    private static string Count(int n, string unit) => n == 1 ? "1 " + unit : n + " " + unit + "s";

    /// <summary>Duration, frame size and rate of the active timeline; an unreadable project.json leaves them empty.</summary>
    private void ReadMetadata()
    {
        try
        {
            var project = ProjectFile.Decode(File.ReadAllBytes(System.IO.Path.Combine(Path, "project.json")));
            // If no timeline matches the active id, the first timeline is used; an empty list
            // leaves the defaults.
            var timeline = project.Timelines.FirstOrDefault(t => t.Id == project.ActiveTimelineId) ?? project.Timelines.FirstOrDefault();
            if (timeline is null) return;
            // A zero fps gives 0 s instead of dividing by zero. 900 frames at 30 fps is 30 s, and
            // the label rounds that to whole seconds, giving "0:30".
            DurationSeconds = timeline.Fps > 0 ? (double)timeline.TotalFrames / timeline.Fps : 0;
            var duration = TimeSpan.FromSeconds(Math.Round(DurationSeconds));
            MetadataLabel = $"{timeline.Width}×{timeline.Height} · {timeline.Fps} fps · " +
                (duration.TotalHours >= 1 ? duration.ToString(@"h\:mm\:ss") : duration.ToString(@"m\:ss"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// No property name is passed, because Changed refreshes every property at once.
    /// </summary>
    private void Set(ref bool field, bool value)
    {
        if (field == value) return;
        field = value;
        Changed();
    }

    /// <summary>Every presentation property derives from the state, so one change refreshes them all.</summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
