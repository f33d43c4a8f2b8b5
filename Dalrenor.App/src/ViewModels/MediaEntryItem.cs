using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
namespace Dalrenor.App.ViewModels;

/// <summary>
/// One media file of the project's library as the Media tab, the inspector and the agent banner
/// show it: a row of <see cref="MediaLibraryQuery"/> with its labels worked out. Only the
/// thumbnail changes after creation; it is loaded later and raises <see cref="PropertyChanged"/>.
/// </summary>
public sealed class MediaEntryItem : INotifyPropertyChanged
{
    private ImageSource? _thumbnail;

    public MediaEntryItem(MediaLibraryItemSnapshot row)
    {
        MediaManifestEntry entry = row.Entry;
        Id = entry.Id;
        Name = row.DisplayName;
        Kind = entry.Type.ToString();
        IsVisual = entry.Type is ClipType.video or ClipType.image;
        SourcePath = row.ResolvedPath;
        ReferencePath = entry.Source switch
        {
            MediaSource.ProjectSource p => p.RelativePath,
            MediaSource.ExternalSource e => e.AbsolutePath,
            _ => null,
        };
        IsProjectSource = entry.Source is MediaSource.ProjectSource;
        FolderPath = row.FolderPath;
        DateAdded = row.DateAdded;
        DurationSeconds = entry.Duration;
        ResolutionLabel = entry.SourceWidth is int w && entry.SourceHeight is int h ? $"{w}×{h}" : null;
        IsOffline = row.IsOffline;
        IsBlocked = row.IsBlocked;
        IsGenerating = MediaGenerationPresentation.IsGenerating(entry);
        IsGenerationFailed = MediaGenerationPresentation.IsFailed(entry);
        GeneratingLabel = MediaGenerationPresentation.PhaseLabel(entry.GenerationStatus);
        GenerationError = MediaGenerationPresentation.FailureReason(entry.GenerationStatus);
        GenerationStartedAt = MediaGenerationPresentation.AnchorTimestamp(entry);
        ReferenceImageAssetIds = MediaGenerationPresentation.ReferenceImageAssetIds(entry);
        Tags = entry.Tags.ToArray();
        ColorLabel = entry.ColorLabel;
        Usages = row.Usages;
    }

    /// <summary>Every media file of the project's library, by name, whatever its folder.</summary>
    public static IReadOnlyList<MediaEntryItem> FromSession(ProjectSession session) =>
        MediaLibraryQuery.Execute(session, null, MediaLibraryViewState.Default with { Mode = MediaLibraryViewMode.Flat })
            .Items.Select(row => new MediaEntryItem(row)).ToList();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The manifest entry id (the clips' media ref).</summary>
    public string Id { get; }
    public string Name { get; }
    /// <summary>The entry's clip type as written in the manifest ("video", "image" …).</summary>
    public string Kind { get; }
    public string KindLabel => MediaKindGroup.DisplayName(MediaKindGroup.NormalizeKind(Kind));
    public IconDefinition TypeIcon => Kind switch
    {
        "video" => Icons.Video,
        "image" => Icons.Image,
        "audio" => Icons.MusicNote2,
        "text" or "subtitle" => Icons.Text,
        _ => Icons.Document,
    };
    /// <summary>Video and images have a picture to show as a thumbnail.</summary>
    public bool IsVisual { get; }
    /// <summary>The file's resolved path; empty when it can't be resolved.</summary>
    public string SourcePath { get; }
    /// <summary>The path as the manifest records it (relative inside the project, else absolute).</summary>
    public string? ReferencePath { get; }
    public bool IsProjectSource { get; }
    /// <summary>The containing folder's path; empty at the library root.</summary>
    public string FolderPath { get; }
    public DateTimeOffset? DateAdded { get; }
    /// <summary>Length in seconds; 0 for stills.</summary>
    public double DurationSeconds { get; }
    /// <summary>"m:ss" (or "h:mm:ss"); "—" when the item has no length.</summary>
    public string DurationLabel => DurationSeconds > 0
        ? TimeSpan.FromSeconds(DurationSeconds) is var d && d.TotalHours >= 1 ? d.ToString(@"h\:mm\:ss") : d.ToString(@"m\:ss")
        : "—";
    /// <summary>"1920×1080", or null when the size isn't known.</summary>
    public string? ResolutionLabel { get; }
    public bool IsOffline { get; }
    /// <summary>An outside file that waits for the user's review before it is read.</summary>
    public bool IsBlocked { get; }
    public bool IsGenerating { get; }
    public bool IsGenerationFailed { get; }
    public string? GeneratingLabel { get; }
    public string? GenerationError { get; }
    public DateTimeOffset? GenerationStartedAt { get; }
    public IReadOnlyList<string> ReferenceImageAssetIds { get; }
    public IReadOnlyList<string> Tags { get; }
    /// <summary>The color label's swatch id, or null.</summary>
    public string? ColorLabel { get; }
    public SolidColorBrush? ColorLabelBrush => MediaLabelBrushHelper.BrushFor(ColorLabel);
    /// <summary>Where the item is used on the project's timelines.</summary>
    public IReadOnlyList<MediaClipUsage> Usages { get; }
    public int UsageCount => Usages.Count;

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasThumbnail)));
        }
    }

    public bool HasThumbnail => _thumbnail is not null;
}
