/*
 * Holds the media library's public events and host hooks, its shared caches and selection sets,
 * the bind, refresh and unload lifecycle, and the thumbnail loader. BindSession and
 * RefreshFromSession rebuild the workspace, then start LoadMediaThumbnailsAsync without awaiting
 * it. That loader and the reference-backdrop loader both compare against _thumbnailGeneration,
 * which each new load and OnUnloaded increment, so older work stops at its next check. Thumbnails
 * come from the disk-backed ThumbnailCache, are tested for near-black frames with
 * MeanJpegLuminanceAsync, and are kept in _mediaThumbCache keyed by id, path and pixel height.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.ViewModels;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Media.Cache;
using System.Threading;
using Windows.Graphics.Imaging;

#pragma warning disable CS0108, CS0114
namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl : UserControl, Views.Editor.IEditorPanelSurface
{
    public event EventHandler? SessionMutated;
    public event EventHandler<string>? StatusReported;
    public event EventHandler? MediaSelectionChanged;
    public event EventHandler? ClearTimelineSelectionRequested;
    public event EventHandler? MediaFocusRequested;
    public event EventHandler? RestoreKeyboardFocusIfTypingRequested;
    public event EventHandler? ToggleGenerationRequested;
    public event EventHandler<MediaEntryItem>? OpenSourceTabRequested;
    public event EventHandler<MediaEntryItem>? InsertAtPlayheadRequested;
    public event EventHandler? OpenPropertiesRequested;
    public event EventHandler<MediaClipUsage>? RevealClipInTimelineRequested;
    public event EventHandler<string>? OrganizeWithAgentRequested;
    public event EventHandler<IReadOnlyCollection<string>>? MediaCachesInvalidated;
    public Func<Microsoft.UI.Xaml.XamlRoot, IReadOnlyList<BlockedExternalMedia>, Task<List<string>>>? ChooseExternalMediaHandler { get; set; }
    public Func<Microsoft.UI.Xaml.XamlRoot, IReadOnlyList<(string AssetName, string NewPath)>, Task<bool>>? ConfirmRedirectedExternalMediaHandler { get; set; }
    /// <summary>
    /// Exposes the live set rather than a copy, so a caller holding it sees later selection
    /// changes.
    /// </summary>
    public IReadOnlySet<string> SelectedMediaIds => _selectedMediaIds;
    public IReadOnlyList<MediaEntryItem> WorkspaceMediaItems => _workspaceMediaItems;
    /// <summary>
    /// True while either a media item or a folder is in inline rename.
    /// </summary>
    public bool IsLiveGestureActive => _renamingMediaId != null || _renamingFolderId != null;
    private readonly MediaImportService _importer = new();
    private readonly ThumbnailCache _thumbnailCache = new(MediaCachePaths.Default);
    /// <summary>
    /// The key includes the source path and pixel height, so a relinked path or a new thumbnail
    /// size misses older entries; InvalidateRelinkedCaches removes entries by id alone.
    /// </summary>
    private readonly Dictionary<(string Id, string Path, int Height), ImageSource> _mediaThumbCache = new();
    /// <summary>
    /// Ids are compared ordinally, so ids that differ only in case are separate keys here and in
    /// the sets below.
    /// </summary>
    private readonly Dictionary<string, SelectableMediaBorder> _liveMediaElements = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Border> _liveFolderElements = new(StringComparer.Ordinal);
    private readonly List<GeneratingOverlayControl> _activeGeneratingOverlays = new();
    private readonly HashSet<string> _selectedMediaIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _expandedFolderIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _draggingMediaIds = new(StringComparer.Ordinal);
    private IReadOnlyList<MediaEntryItem> _allMediaItems = [];
    private IReadOnlyList<MediaEntryItem> _workspaceMediaItems = [];
    private List<MediaEntryItem> _visibleOrderedMedia = new();
    private IReadOnlyList<MediaFolderItem> _visibleSubfolders = [];
    /// <summary>
    /// The view state is loaded from MediaLibraryViewStore once, when the control is constructed.
    /// </summary>
    private Core.Ui.MediaLibraryViewState _mediaViewState = Core.Ui.MediaLibraryViewStore.Load(null);
    private Core.Ui.MediaLibraryFilter _mediaFilter = Core.Ui.MediaLibraryFilter.Empty;
    private string _mediaLiveSearchText = "";
    private IReadOnlyDictionary<string, IReadOnlyList<string>> _mediaMatchedTags =
        new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>
    /// Loaded and Unloaded can each be raised more than once as the control enters and leaves the
    /// visual tree, so both handlers are written to be repeatable.
    /// </summary>
    public MediaLibraryControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The flag keeps SizeChanged attached at most once across repeated Loaded events, and the
        // scroll viewer is checked for null before use.
        if (!_scrollSizeWired && MediaWorkspaceScroll != null)
        {
            MediaWorkspaceScroll.SizeChanged += MediaWorkspaceScroll_SizeChanged;
            _scrollSizeWired = true;
        }

        // View options are re-applied from _mediaViewState on every load.
        SyncMediaViewOptions();
        MediaSearchBox.PlaceholderText = "Search files, tags, spoken";
        ToolTipService.SetToolTip(
            MediaSearchBox,
            "Type to filter by name or tag. Press Enter for spoken words & visual search.\n"
            + "#RRGGBB, named colors, dark/bright, high/low contrast, similar:<mediaRef>, "
            + "free-text Moments, or spoken keywords");
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_scrollSizeWired && MediaWorkspaceScroll != null)
        {
            MediaWorkspaceScroll.SizeChanged -= MediaWorkspaceScroll_SizeChanged;
            _scrollSizeWired = false;
        }

        // Bumping the generations makes in-flight thumbnail, backdrop and search work stop at its
        // next check.
        _thumbnailGeneration++;
        _mediaSearchGeneration++;
        StopAllGeneratingOverlays();
        // The import is cancelled, its token source disposed and the field cleared; a later
        // ImportPathsAsync treats null as no earlier import.
        _importCts?.Cancel();
        _importCts?.Dispose();
        _importCts = null;
        // The busy-delay timer is stopped and its Tick handler detached before the field is
        // dropped, so it cannot fire after unload.
        if (_mediaBusyDelay != null)
        {
            _mediaBusyDelay.Stop();
            _mediaBusyDelay.Tick -= OnMediaBusyDelayTick;
            _mediaBusyDelay = null;
        }
        // The busy cancel callback and any pending rename flush are dropped, and the overlay and
        // ring are turned off even if a busy state was still showing.
        _mediaBusyCancel = null;
        _flushInlineRename = null;
        if (MediaBusyOverlay != null)
            MediaBusyOverlay.Visibility = Visibility.Collapsed;
        if (MediaBusyRing != null)
            MediaBusyRing.IsActive = false;
    }

    /// <summary>
    /// Only the list reference is replaced; the workspace is not refreshed and no thumbnails are
    /// loaded here.
    /// </summary>
    public void UpdateMediaItems(IReadOnlyList<MediaEntryItem> items)
    {
        _allMediaItems = items;
    }

    public void BindSession(Core.Session.ProjectSession? session)
    {
        // A null session clears caches, selection and expanded folders but keeps the filter,
        // search text and current folder. Because _boundSession becomes null, the next non-null
        // bind fails the ReferenceEquals test and resets all of them.
        if (session == null)
        {
            StopAllGeneratingOverlays();
            _mediaThumbCache.Clear();
            _selectedMediaIds.Clear();
            _expandedFolderIds.Clear();
            _boundSession = null;
            return;
        }

        // Per-session UI state is reset only when the session instance changes, so rebinding the
        // same session keeps the selection, filter and search.
        if (!ReferenceEquals(_boundSession, session))
        {
            _mediaThumbCache.Clear();
            _selectedMediaIds.Clear();
            _selectionAnchorMediaId = null;
            _selectedFolderId = null;
            _expandedFolderIds.Clear();
            _renamingMediaId = null;
            _renamingFolderId = null;
            _flushInlineRename = null;
            _currentMediaFolderId = null;
            _mediaFilter = MediaLibraryFilter.Empty;
            _mediaLiveSearchText = "";
            _mediaDeepSearchRefs = null;
            _mediaDeepSearchQuery = null;
            if (MediaSearchBox != null)
                MediaSearchBox.Text = "";
        }

        // Assigned only after the comparison, so the reset check sees the previously bound
        // session.
        _boundSession = session;
        SyncMediaViewOptions();
        RefreshMediaWorkspace();
        RefreshExternalMediaBar();
        // The load runs without being awaited; a newer call bumps the generation and supersedes
        // this one.
        _ = LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }

    /// <summary>
    /// Same refresh as BindSession but with no state reset and no view-option sync.
    /// </summary>
    public void RefreshFromSession()
    {
        RefreshMediaWorkspace();
        RefreshExternalMediaBar();
        _ = LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }

    public void SetPlayheadFrame(int frame)
    {
    }

    private async Task LoadMediaThumbnailsAsync(IReadOnlyList<MediaEntryItem> items)
    {
        // The generation is checked after each await, so a newer load or an unload stops this loop
        // before it writes stale bitmaps.
        var generation = ++_thumbnailGeneration;
        // Grid layout converts the size setting with the grid mapping, other layouts with
        // ToPixels; the result is also the height part of the cache key.
        var height = _mediaViewState.Layout == MediaLibraryLayout.Grid
            ? MediaThumbnailSizes.ToGridPixels(_mediaViewState.ThumbnailSize)
            : MediaThumbnailSizes.ToPixels(_mediaViewState.ThumbnailSize);
        foreach (var item in items)
        {
            if (generation != _thumbnailGeneration)
                return;
            // Items that already have a thumbnail, or that have no readable file, are skipped.
            if (!item.IsVisual || item.HasThumbnail || item.IsOffline || item.IsGenerating
                || item.IsGenerationFailed)
                continue;
            // Items whose path is empty or whose file is missing on disk are skipped without a
            // thumbnail.
            if (string.IsNullOrEmpty(item.SourcePath) || !File.Exists(item.SourcePath))
                continue;
            // The primary poster time is derived from the item's duration by MediaPosterTimes.
            var seconds = MediaPosterTimes.Primary(item.DurationSeconds);
            try
            {
                var thumbPath = await _thumbnailCache.GetOrCreateAsync(item.SourcePath, seconds, height).ConfigureAwait(true);
                if (generation != _thumbnailGeneration)
                    return;
                // If the poster frame is near-black, try the fallback positions and keep
                // the first one that is not.
                if (item.DurationSeconds > 0.5 && File.Exists(thumbPath))
                {
                    var lum = await MeanJpegLuminanceAsync(thumbPath).ConfigureAwait(true);
                    if (lum < NearBlackLuminance)
                    {
                        // Fallback times depend on the duration and the primary time. If none is
                        // bright enough, thumbPath keeps the dark primary frame, which is still
                        // shown.
                        foreach (var t in MediaPosterTimes.Fallbacks(item.DurationSeconds, seconds))
                        {
                            if (generation != _thumbnailGeneration)
                                return;
                            var altPath = await _thumbnailCache
                                .GetOrCreateAsync(item.SourcePath, t, height).ConfigureAwait(true);
                            if (generation != _thumbnailGeneration)
                                return;
                            // The luminance is read only when the fallback file exists, because &&
                            // stops at a missing file.
                            bool good = File.Exists(altPath) &&
                                        await MeanJpegLuminanceAsync(altPath).ConfigureAwait(true) >= NearBlackLuminance;
                            if (good)
                            {
                                thumbPath = altPath;
                                break;
                            }
                        }
                    }
                }
                if (File.Exists(thumbPath))
                {
                    // IgnoreImageCache makes the image decode from disk again, so a thumbnail
                    // rewritten at the same path is not served from the XAML image cache.
                    var bitmap = new BitmapImage
                    {
                        CreateOptions = Microsoft.UI.Xaml.Media.Imaging.BitmapCreateOptions.IgnoreImageCache,
                        UriSource = new Uri(thumbPath),
                    };
                    item.Thumbnail = bitmap;
                    _mediaThumbCache[(item.Id, item.SourcePath, height)] = bitmap;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Stopped overlays are removed from the list, so a backdrop that finishes loading afterwards
    /// fails the Contains check in LoadReferenceBackdropIntoOverlayAsync.
    /// </summary>
    private void StopAllGeneratingOverlays()
    {
        foreach (var overlay in _activeGeneratingOverlays)
            overlay.Stop();
        _activeGeneratingOverlays.Clear();
    }

    /// <summary>
    /// The checks run in a fixed order: generating, then failed, then offline. An item that is both
    /// generating and offline is announced with its generating label.
    /// </summary>
    private static string BuildMediaAutomationName(MediaEntryItem item)
    {
        if (item.IsGenerating)
            return $"{item.Name}, {item.GeneratingLabel ?? "Generating…"}";
        if (item.IsGenerationFailed)
            return $"{item.Name}, failed: {item.GenerationError ?? "Generation failed"}";
        if (item.IsOffline)
            return $"{item.Name}, offline";
        return item.Name;
    }

    /// <summary>
    /// A null, empty or whitespace error gives the plain "Generation failed" text.
    /// </summary>
    private static string BuildFailedTooltip(MediaEntryItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.GenerationError))
            return $"Generation failed: {item.GenerationError}";
        return "Generation failed";
    }

    private void AttachBlurredReferenceBackdrop(
        GeneratingOverlayControl overlay,
        IReadOnlyList<string> refAssetIds)
    {
        // A null session or no usable reference returns null, and the overlay keeps no backdrop.
        var path = ResolveReferenceImagePath(AppSession.Current.Session, refAssetIds);
        if (path == null)
            return;

        // A cached blurred backdrop is attached at once, with no background load and no generation
        // check.
        var cached = GeneratingOverlayControl.TryGetCachedBlurredBackdrop(path);
        if (cached != null)
        {
            overlay.ReferenceBackdrop = cached;
            return;
        }

        // The current generation is captured so a backdrop that finishes after a reload or unload
        // is dropped.
        var gen = _thumbnailGeneration;
        _ = LoadReferenceBackdropIntoOverlayAsync(overlay, path, gen);
    }

    private async Task LoadReferenceBackdropIntoOverlayAsync(
        GeneratingOverlayControl overlay,
        string path,
        int generation)
    {
        var source = await GeneratingOverlayControl.LoadBlurredBackdropAsync(
                path,
                CancellationToken.None)
            .ConfigureAwait(true);
        // A failed load returns null, and a generation bumped by a newer thumbnail load or an
        // unload marks the result stale; both are dropped.
        if (source == null || generation != _thumbnailGeneration)
            return;
        // The overlay may have stopped or been removed while the blur loaded, so both checks are
        // needed before attaching it.
        if (!overlay.IsActive)
            return;
        if (!_activeGeneratingOverlays.Contains(overlay))
            return;
        overlay.ReferenceBackdrop = source;
    }

    private static string? ResolveReferenceImagePath(ProjectSession? session, IReadOnlyList<string> refAssetIds)
    {
        if (session == null || refAssetIds.Count == 0)
            return null;
        // The first reference that is an image, not pending generation, not blocked, local, and
        // present on disk wins.
        foreach (var id in refAssetIds)
        {
            // Ids with no manifest entry and entries that are not images are passed over, so a
            // later id in the list can still supply the path.
            var entry = session.Resolver.Entry(id);
            if (entry == null || entry.Type != ClipType.image)
                continue;
            if (MediaGenerationPresentation.IsFileNotExpectedYet(entry.GenerationStatus) ||
                session.Resolver.IsBlocked(entry))
                continue;

            var path = session.Resolver.ResolvePath(entry);
            // Network paths are rejected along with empty and missing ones, so the backdrop is
            // read only from a local file.
            if (string.IsNullOrEmpty(path) ||
                MediaLibraryQuery.IsNetworkPath(path) ||
                !File.Exists(path))
                continue;

            return path;
        }
        return null;
    }

    /// <summary>
    /// RMS luminance 0–255 of a small decimated sample of a (JPEG) thumbnail.
    /// </summary>
    private static async Task<double> MeanJpegLuminanceAsync(string path)
    {
        try
        {
            var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            using var ras = await file.OpenAsync(global::Windows.Storage.FileAccessMode.Read);
            // The decoder scales the JPEG to 32×18, so only 576 pixels are read whatever the
            // thumbnail size.
            var decoder = await BitmapDecoder.CreateAsync(BitmapDecoder.JpegDecoderId, ras);
            // Pixels come back as Bgra8 with alpha ignored, and with EXIF orientation and colour
            // management turned off.
            var data = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                new BitmapTransform { ScaledWidth = 32, ScaledHeight = 18 }, ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);
            var px = data.DetachPixelData();
            // Too little data reads as bright, so no fallback is triggered.
            if (px.Length < 8)
                return 255;
            const int stride = 97; // prime → spreads samples across the frame
            double sum = 0;
            int n = 0;
            // Every 97th pixel is read: 388 bytes per step over 2304 bytes of BGRA gives 6
            // samples, at pixels 0, 97, 194, 291, 388 and 485.
            for (int i = 0; i < px.Length; i += stride * 4)
            {
                // Bytes are in B, G, R order, so the weights 0.114, 0.587 and 0.299 apply to blue,
                // green and red.
                double lum = 0.114 * px[i] + 0.587 * px[i + 1] + 0.299 * px[i + 2];
                // Squaring before averaging and taking the root gives an RMS, so bright samples
                // count for more than in a plain mean; samples of 0 and 100 give √5000 ≈ 70.7
                // rather than 50.
                sum += lum * lum;
                n++;
            }
            return n == 0 ? 255 : Math.Sqrt(sum / n);
        }
        catch
        {
            return 255; // can't read → don't trigger a fallback
        }
    }
}
