/*
 * Holds the state that the composer's partial files share: the layout controls, the loaded
 * catalogues with the account they belong to, the draft being built and the credit quote.
 * LoadCatalogAsync fills the catalogues and stamps them with _owner and _loadVersion. SyncProject
 * clears the draft and catalogues whenever the project or its package path changes. OpenAsync and
 * AccountChanged compare _owner and _ready with the current account to decide whether to reload.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media.Cache;
using Button = Microsoft.UI.Xaml.Controls.Button;

namespace Dalrenor.App.Controls;

/// <summary>
/// The composer's controls, the catalogues it picks from and the draft it is building.
/// </summary>
public sealed partial class GenerationComposer
{
    /// <summary>Heights the media library's thumbnail cache is probed at, smallest first.</summary>
    private static readonly int[] LibraryThumbnailHeights = [80, 160, 320];

    /// <summary>
    /// Web defaults match property names without regard to case, which LoadCatalogAsync relies on
    /// when it reads the "models" array into CatalogEntry items.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Raised after a generation request has been handed to the tools.</summary>
    public event EventHandler? Submitted;

    // Layout.
    private readonly StackPanel _root = new();
    private readonly Grid _header = new();
    private readonly StackPanel _typeTabs = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _utilities = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// BuildUi fills this once with one toggle for each of Image, Video, Audio and Upscale.
    /// </summary>
    private readonly Dictionary<GenerationKind, ToggleButton> _tabs = new();
    private readonly TextBox _prompt = new();
    private readonly Button _models = new();
    private readonly Button _operationButton = new();
    private readonly Button _settings = new();
    private readonly Button _referencesButton = new();
    private readonly Button _submit = new();
    private readonly Button _cost = new();
    private readonly Button _balance = new();
    private readonly Button _retry = new();
    private readonly ProgressRing _costSpinner = new();
    private readonly TextBlock _costLabel = new();
    private readonly TextBlock _message = new();
    /// <summary>
    /// This is not readonly because BuildUi replaces it with a styled Label.
    /// </summary>
    private TextBlock _cancelNote = new();
    private readonly StackPanel _sourceStrip = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _settingsContent = new();
    private readonly List<Flyout> _popovers = new();
    private bool _messageIsError;
    private bool _activityOpen;

    // Catalogues and the account they were loaded for.
    private List<CatalogEntry> _catalog = [];
    private HostedImageCatalog? _imageCatalog;
    private HostedMediaCatalog? _mediaCatalog;
    private string? _owner;
    /// <summary>
    /// Each load and each project switch bumps this value, so a load whose saved value no longer
    /// matches drops its results.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// This is set only after a load finds listed models or an image catalog. Project and account
    /// changes clear it.
    /// </summary>
    private bool _ready;
    private bool _loading;
    private bool _busy;
    private bool _suppress;

    // The draft.
    private GenerationKind _kind;
    private string? _modelId;
    private string? _operation;
    private string? _mask;
    private string _lastTrimmedPrompt = "";
    /// <summary>
    /// These are manifest entry ids. A request's media ref replaces them all, and a legacy
    /// submission reads the type of the first one.
    /// </summary>
    private readonly List<string> _references = new();
    private readonly List<(string Role, string SourceId)> _mediaReferences = new();
    private readonly Dictionary<string, Func<JsonNode?>> _settingReaders = new();
    private readonly Dictionary<string, FrameworkElement> _mediaSettingGroups = new();
    private ProjectSession? _project;
    /// <summary>
    /// This is compared in SyncProject, so saving the same session to a new path still resets the
    /// panel.
    /// </summary>
    private string? _packagePath;
    private readonly Dictionary<string, BitmapImage> _sourceImages = new();
    private readonly ThumbnailCache _libraryThumbnails = new(MediaCachePaths.Default);

    // The credit quote.
    private readonly GenerationDraftQuote _quote = new();
    private CancellationTokenSource? _quoteCts;
    private Task? _inFlightQuoteTask;
    /// <summary>
    /// The constructor creates a one-shot 600 ms debounce and a one-second status tick. OpenAsync
    /// starts the tick, and Hide stops both.
    /// </summary>
    private DispatcherQueueTimer? _debounce;
    private DispatcherQueueTimer? _statusTimer;
}
