/*
 * Builds a gallery of caption-animation preset tiles in two grids, one for the "Per line" group
 * and one for everything else; each tile is a flattened Button holding a CaptionPreviewImage and a
 * label. Cells are created lazily by EnsureCells the first time RefreshLive finds the control
 * live: loaded, enabled, window active, every ancestor visible, and either in the viewport or
 * wider than 8. RefreshLive also pushes that live flag to every CaptionPresetItem. Items report
 * back through PropertyChanged, which drives preview animation and selection chrome. Selection
 * flows through the SelectedPreset dependency property, and size, theme, XamlRoot and Highlight
 * changes re-render previews through ConfigureItem, which skips unforced work when its cache key
 * is unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
using Dalrenor.Media.Text;
using WinRT;
using RGBA = Dalrenor.Core.Models.TextStyle.RGBA;

namespace Dalrenor.App.Controls;

/// <summary>
/// Per-cell visuals for the animation gallery.
/// </summary>
public sealed class CaptionPresetGallery : UserControl
{
    /// <summary>
    /// Starting tile size in device-independent units; every cell is built at this size and keeps
    /// it until RelayoutHosts applies the size from CaptionPresetGalleryLayout.
    /// </summary>
    public const double CellWidth  = 84;
    public const double CellHeight = 48;

    /// <summary>
    /// Defaults to "none". The callback fires only when the value really changes, so clicking the
    /// tile that is already selected raises nothing, while code that sets a new value raises
    /// SelectionChanged just as a click does.
    /// </summary>
    public static readonly DependencyProperty SelectedPresetProperty =
        DependencyProperty.Register(
            nameof(SelectedPreset),
            typeof(string),
            typeof(CaptionPresetGallery),
            new PropertyMetadata("none", OnSelectedPresetChanged));

    /// <summary>
    /// Fixed in the constructor; its order is also the order that arrow keys move through in
    /// Cell_KeyDown.
    /// </summary>
    private readonly IReadOnlyList<CaptionPresetItem> _items;
    /// <summary>
    /// Filled only by EnsureCells. Every lookup below tolerates a missing entry, which is the state
    /// before the cells are built or after a build was rolled back.
    /// </summary>
    private readonly Dictionary<CaptionPresetItem, CellVisual> _visuals = new();
    /// <summary>
    /// Last configuration key per item (preset, render pixel size, highlight), used by
    /// ConfigureItem to skip an unforced reconfigure that would change nothing.
    /// </summary>
    private readonly Dictionary<CaptionPresetItem, string> _configKeys = new();
    private readonly TextBlock _perLineHeader;
    private readonly TextBlock _perWordHeader;
    private readonly Grid _perLineHost;
    private readonly Grid _perWordHost;
    /// <summary>
    /// Shared by all buttons and by their state resources, so no button state shows its own fill or
    /// border.
    /// </summary>
    private readonly SolidColorBrush _transparent = new(Microsoft.UI.Colors.Transparent);

    private RGBA _highlight;
    /// <summary>
    /// Current column count and cell size; ColumnCount reads it for Up and Down key moves.
    /// </summary>
    private CaptionPresetGalleryLayout _layout = CaptionPresetGalleryLayout.Preferred;
    /// <summary>
    /// Rounded pixel size last applied to the cells; ReconfigureAll runs only when this changes.
    /// </summary>
    private (int W, int H) _lastCellPixels;
    /// <summary>
    /// This and the two visibility flags below are inputs to RefreshLive, each updated by its own
    /// event handler before RefreshLive recomputes from all of them.
    /// </summary>
    private bool _inViewport;
    private bool _windowActive = true;
    /// <summary>
    /// Guards against subscribing to the window's Activated event twice across repeated Loaded
    /// events.
    /// </summary>
    private bool _hookedWindow;
    private bool _ancestorsVisible = true;
    private bool _built;
    /// <summary>
    /// Coalesces a burst of SizeChanged events into one queued RelayoutHosts.
    /// </summary>
    private bool _layoutQueued;
    /// <summary>
    /// Root whose Changed event is currently subscribed, so it can be unhooked or swapped.
    /// </summary>
    private Microsoft.UI.Xaml.XamlRoot? _hookedRoot;

    public CaptionPresetGallery()
    {
        // The tile buttons take focus; the gallery itself stays out of the tab order.
        IsTabStop = false;
        AutomationProperties.SetName(this, "Caption animation presets");

        _perLineHeader = MakeHeader("Per line");
        _perWordHeader = MakeHeader("Per word");
        _perLineHost = new Grid();
        _perWordHost = new Grid();

        var perLineBlock = new StackPanel { Spacing = 6 };
        perLineBlock.Children.Add(_perLineHeader);
        perLineBlock.Children.Add(_perLineHost);

        var perWordBlock = new StackPanel { Spacing = 6 };
        perWordBlock.Children.Add(_perWordHeader);
        perWordBlock.Children.Add(_perWordHost);

        var root = new StackPanel { Spacing = 14 };
        root.Children.Add(perLineBlock);
        root.Children.Add(perWordBlock);
        Content = root;

        // Subscribing before any cell exists is harmless, since ApplyAnimate and ApplyChrome
        // return early for items without a visual.
        _items = CaptionPresetItem.FromGalleryLists();
        foreach (var item in _items)
        {
            item.PropertyChanged += Item_PropertyChanged;
        }

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsEnabledChanged += (_, _) => RefreshLive();
        EffectiveViewportChanged += OnViewportChanged;
        SizeChanged += OnSizeChanged;
        // Any theme change re-renders every preview with force.
        ActualThemeChanged += (_, _) => ReconfigureAll();
    }

    /// <summary>Raised when the user picks a tile (click, Enter, or Space).</summary>
    public event EventHandler? SelectionChanged;

    public string SelectedPreset
    {
        get => (string)GetValue(SelectedPresetProperty);
        set => SetValue(SelectedPresetProperty, value);
    }

    /// <summary>
    /// Preview-only highlight. The bound style stays the source of truth; the
    /// inspector hands its current fill colour down so previews never drift.
    /// </summary>
    public RGBA Highlight
    {
        get => _highlight;
        set
        {
            // Every preset that uses the highlight is reconfigured with force, even if the new
            // value equals the old one.
            _highlight = value;
            ReconfigureHighlightCells();
        }
    }

    public IReadOnlyList<CaptionPresetItem> Items => _items;

    private static TextBlock MakeHeader(string text) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Foreground = AppTheme.Text.TertiaryBrush,
    };

    private static void OnSelectedPresetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var gallery = (CaptionPresetGallery)d;
        gallery.SyncSelection();
        gallery.SelectionChanged?.Invoke(gallery, EventArgs.Empty);
    }

    /// <summary>
    /// The window and root are hooked first so later activation and scale changes are seen.
    /// SyncSelection sets each item's IsSelected before any cell may exist, and ConfigureItem reads
    /// that flag through ApplyChrome once cells are built.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        HookWindow(true);
        HookXamlRoot(true);
        SyncSelection();

        // Nothing above the panel paints until its collapse animation ends.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // Ancestor visibility is read at low priority, after pending layout work, and
            // RefreshLive may then build the cells.
            _ancestorsVisible = AncestorsVisible();
            RefreshLive();
        });
    }

    /// <summary>
    /// Forcing both flags false makes RefreshLive set IsLive false on every item.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        HookWindow(false);
        HookXamlRoot(false);
        _inViewport = false;
        _ancestorsVisible = false;
        RefreshLive();
    }

    /// <summary>
    /// Does nothing once a build has succeeded. A failed build leaves _built false, so the next
    /// live RefreshLive tries again.
    /// </summary>
    private void EnsureCells()
    {
        if (_built)
        {
            return;
        }

        // Roll back fully on failure. PrepareHost leaves an empty host behind
        // anyway, and registering half of the cells would orphan them for good,
        // as neither RelayoutHosts nor ReconfigureAll would ever reach them.
        try
        {
            PrepareHost(_perLineHost);
            PrepareHost(_perWordHost);
            foreach (var item in _items)
            {
                // Only a Group of exactly "Per line" goes to the first grid; any other group value
                // lands in the per-word grid.
                var cell = BuildCell(item);
                _visuals[item] = cell;
                (item.Group == "Per line" ? _perLineHost : _perWordHost)
                    .Children.Add(cell.Button);
            }

            // Runs before _built is set, so ApplyCellSize only records the pixel size and skips
            // ReconfigureAll; each preview configures itself on its own Loaded event instead.
            RelayoutHosts();
            _built = true;
        }
        catch
        {
            _perLineHost.Children.Clear();
            _perWordHost.Children.Clear();
            _visuals.Clear();
        }
    }

    /// <summary>
    /// Clears the grid's rows and columns; LayoutHost rebuilds them after the children are added.
    /// </summary>
    private static void PrepareHost(Grid host)
    {
        host.ColumnDefinitions.Clear();
        host.RowDefinitions.Clear();
        host.ColumnSpacing = 6;
        host.RowSpacing = 6;
    }

    private void RelayoutHosts()
    {
        // Both grids share one column count, based on the larger group, so tiles line up across
        // the two sections. Width is clamped to at least 1 so a control that has not been measured
        // still gets a layout.
        int lineCount = _items.Count(i => i.Group == "Per line");
        int wordCount = _items.Count(i => i.Group == "Per word");
        _layout = CaptionPresetGalleryLayout.ForWidth(Math.Max(ActualWidth, 1.0), Math.Max(lineCount, wordCount), 6);

        ApplyCellSize(_layout.CellWidth, _layout.CellHeight);
        LayoutHost(_perLineHost, lineCount, _layout.Columns);
        LayoutHost(_perWordHost, wordCount, _layout.Columns);
    }

    private void ApplyCellSize(double width, double height)
    {
        // Rounded whole pixels, at least 1 each way. Widths of 84.4 and 83.6 both round to 84, so
        // a change between them reconfigures nothing.
        var pixels = (W: Math.Max(1, (int)Math.Round(width)), H: Math.Max(1, (int)Math.Round(height)));
        foreach (var cell in _visuals.Values)
        {
            cell.Preview.Width = width;
            cell.Preview.Height = height;
            cell.Tile.Width = width;
            cell.Tile.Height = height;
            cell.Button.MinWidth = width;
            // Keeps the backing store in step with the new size even when the reconfigure below is
            // skipped.
            ApplyRenderSize(cell.Preview);
        }

        if (_lastCellPixels == pixels)
        {
            return;
        }

        _lastCellPixels = pixels;
        if (_built)
        {
            ReconfigureAll();
        }
    }

    private static void LayoutHost(Grid host, int count, int columns)
    {
        // Columns are clamped to 1 through count, so 3 items with 5 requested columns give 3
        // columns; an empty host still gets one column and one row.
        columns = Math.Clamp(columns, 1, Math.Max(1, count));
        host.ColumnDefinitions.Clear();
        host.RowDefinitions.Clear();

        for (int c = 0; c < columns; c++)
        {
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        // Rows round up: 7 items in 3 columns give 3 rows. Children fill row by row in insertion
        // order, so the child at index 4 sits at column 1, row 1.
        int rows = Math.Max(1, (int)Math.Ceiling(count / (double)columns));
        for (int r = 0; r < rows; r++)
        {
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        int index = 0;
        foreach (var child in host.Children.OfType<FrameworkElement>())
        {
            Grid.SetColumn(child, index % columns);
            Grid.SetRow(child, index / columns);
            index++;
        }
    }

    private CellVisual BuildCell(CaptionPresetItem item)
    {
        // The preview is not hit-testable, so pointer input and clicks land on the button.
        var preview = new CaptionPreviewImage
        {
            Width = CellWidth,
            Height = CellHeight,
            IsHitTestVisible = false,
        };

        var tile = new Border
        {
            Width = CellWidth,
            Height = CellHeight,
            Background = AppTheme.Background.PreviewCanvasBrush,
            BorderBrush = AppTheme.Border.SubtleBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = preview,
        };

        var label = new TextBlock
        {
            Text = item.DisplayName,
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(tile);
        stack.Children.Add(label);

        var button = new Button
        {
            Content = stack,
            MinWidth = CellWidth,
            MinHeight = 0,
            Padding = AppTheme.Padding.None,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
            Background = _transparent,
            BorderBrush = _transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Tag = item,
            UseSystemFocusVisuals = true,
        };
        FlattenButton(button);

        AutomationProperties.SetName(button, item.DisplayName);
        ToolTipService.SetToolTip(button, item.DisplayName);

        button.Click += Cell_Click;
        button.PointerEntered += Cell_PointerEntered;
        button.PointerExited += Cell_PointerExited;
        button.GotFocus += Cell_GotFocus;
        button.LostFocus += Cell_LostFocus;
        button.KeyDown += Cell_KeyDown;

        // Pairs the button with its parts so ApplyChrome, ConfigureItem and ApplyCellSize can
        // reach them through the item.
        var visual = new CellVisual(button, tile, label, preview);

        // First real frame. Also doubles as the safety net if the live flag
        // flipped on while this cell was still unloaded and got skipped.
        preview.Loaded += (_, _) => DispatcherQueue.TryEnqueue(
            DispatcherQueuePriority.Low, () => ConfigureItem(item, force: true));

        return visual;
    }

    /// <summary>
    /// Overrides the theme resources that the default Button template reads for each visual state,
    /// so hover, press and disabled show no fill or border; ApplyChrome shows selection on the tile
    /// instead.
    /// </summary>
    private void FlattenButton(Button button)
    {
        button.Resources["ButtonBackground"] = _transparent;
        button.Resources["ButtonBackgroundPointerOver"] = _transparent;
        button.Resources["ButtonBackgroundPressed"] = _transparent;
        button.Resources["ButtonBackgroundDisabled"] = _transparent;
        button.Resources["ButtonBorderBrush"] = _transparent;
        button.Resources["ButtonBorderBrushPointerOver"] = _transparent;
        button.Resources["ButtonBorderBrushPressed"] = _transparent;
        button.Resources["ButtonBorderBrushDisabled"] = _transparent;
    }

    private void HookWindow(bool on)
    {
        var window = App.MainAppWindow;
        // With no main window nothing is hooked, and _windowActive keeps whatever value it already
        // had.
        if (window == null)
        {
            return;
        }

        if (on && !_hookedWindow)
        {
            window.Activated += OnWindowActivated;
            _hookedWindow = true;
            // Counts as active on hook, since no Activated event may arrive until the next
            // activation change.
            _windowActive = true;
        }
        else if (!on && _hookedWindow)
        {
            window.Activated -= OnWindowActivated;
            _hookedWindow = false;
        }
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs e)
    {
        // Code and pointer activation both count as active; only Deactivated pauses the previews.
        _windowActive = e.WindowActivationState != WindowActivationState.Deactivated;
        RefreshLive();
    }

    /// <summary>
    /// Holds at most one XamlRoot subscription. Moving to a new root unhooks the old one first
    /// through the recursive off call, and a root that is still null at load is left unhooked.
    /// </summary>
    private void HookXamlRoot(bool on)
    {
        if (on)
        {
            var root = XamlRoot;
            if (root == null || ReferenceEquals(_hookedRoot, root))
            {
                return;
            }

            HookXamlRoot(false);
            _hookedRoot = root;
            root.Changed += OnXamlRootChanged;
        }
        else if (_hookedRoot is { } hooked)
        {
            hooked.Changed -= OnXamlRootChanged;
            _hookedRoot = null;
        }
    }

    private void OnXamlRootChanged(Microsoft.UI.Xaml.XamlRoot sender, XamlRootChangedEventArgs args)
    {
        // XamlRoot.Changed covers size, rasterization scale and visibility changes, so every
        // preview is re-rendered with force.
        ReconfigureAll();
    }

    private void OnViewportChanged(FrameworkElement sender, EffectiveViewportChangedEventArgs args)
    {
        var viewport = args.EffectiveViewport;
        // A viewport of 1 or less on either axis means the control is scrolled out of view or
        // collapsed.
        _inViewport = viewport.Width > 1 && viewport.Height > 1;
        _ancestorsVisible = AncestorsVisible();
        RefreshLive();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Before the cells exist there is nothing to lay out; the first live RefreshLive builds
        // them at the current width.
        if (!_built)
        {
            return;
        }

        _ancestorsVisible = AncestorsVisible();
        RefreshLive();

        // Widths under 1 come from a collapse, and skipping relayout here keeps the last column
        // count and cell size.
        if (e.NewSize.Width < 1)
        {
            return;
        }

        if (_layoutQueued)
        {
            return;
        }

        _layoutQueued = true;
        // Layout runs on a later dispatcher pass. The flag is cleared before RelayoutHosts, so a
        // SizeChanged raised by the relayout itself can queue one more pass.
        DispatcherQueue.TryEnqueue(() =>
        {
            _layoutQueued = false;
            RelayoutHosts();
        });
    }

    private void RefreshLive()
    {
        // Every condition must hold; for example, a visible, enabled gallery in a deactivated
        // window is not live.
        bool live = IsLoaded
            && IsEnabled
            && _windowActive
            && _ancestorsVisible
            && Visibility == Visibility.Visible
            // The outer width can read 0 mid-collapse; the viewport stays truthful.
            && (_inViewport || ActualWidth > 8);

        // Never pay for the cells until the gallery has actually been on screen once.
        if (IsLoaded && live)
        {
            EnsureCells();
        }

        // The flag reaches every item whether or not the cells exist.
        foreach (var item in _items)
        {
            item.IsLive = live;
        }
    }

    /// <summary>
    /// Whether every UIElement ancestor is actually being painted.
    /// </summary>
    private bool AncestorsVisible()
    {
        // Walks from the control itself up through its visual parents; any element on the path
        // that is not Visible makes the result false.
        for (DependencyObject? node = this; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is UIElement element && element.Visibility != Visibility.Visible)
            {
                return false;
            }
        }

        return true;
    }

    private void SyncSelection()
    {
        // GallerySelection maps the stored preset to the gallery preset to highlight. A null
        // result leaves every tile unselected, and the match is ordinal, so it is case-sensitive.
        var sel = TextAnimation.GallerySelection(SelectedPreset);
        foreach (var item in _items)
        {
            item.IsSelected = sel != null
                              && string.Equals(item.Preset, sel, StringComparison.Ordinal);
        }
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not CaptionPresetItem item)
        {
            return;
        }

        // Only these two property names cause visual work here; other item changes are ignored.
        if (e.PropertyName is nameof(CaptionPresetItem.ShouldAnimate))
        {
            ApplyAnimate(item);
        }

        if (e.PropertyName is nameof(CaptionPresetItem.IsSelected))
        {
            ApplyChrome(item);
        }
    }

    private void Cell_Click(object sender, RoutedEventArgs e)
    {
        var item = ItemOf(sender);
        if (item == null)
        {
            return;
        }

        // Goes through OnSelectedPresetChanged, which flips IsSelected on the items; their
        // notifications then restyle the tiles.
        SelectedPreset = item.Preset;
    }

    private void Cell_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            item.IsPointerOver = true;
        }
    }

    private void Cell_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            item.IsPointerOver = false;
        }
    }

    private void Cell_GotFocus(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            item.IsFocused = true;
        }
    }

    private void Cell_LostFocus(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            item.IsFocused = false;
        }
    }

    private void Cell_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        var item = ItemOf(sender);
        if (item == null)
        {
            return;
        }

        // Navigation runs over the flat item list, across both groups in list order.
        int index = IndexOf(item);
        if (index < 0)
        {
            return;
        }

        int delta;
        switch (e.Key)
        {
            case global::Windows.System.VirtualKey.Left:
                delta = -1;
                break;
            case global::Windows.System.VirtualKey.Right:
                delta = 1;
                break;
            case global::Windows.System.VirtualKey.Up:
                delta = -ColumnCount();
                break;
            case global::Windows.System.VirtualKey.Down:
                delta = ColumnCount();
                break;
            default:
                return;
        }

        // Targets clamp to the ends of the list: with 10 items and 4 columns, Down from index 8
        // tries 12 and lands on 9. Left from index 0 moves nowhere, but the key is still marked
        // handled.
        int target = Math.Clamp(index + delta, 0, _items.Count - 1);
        if (target != index)
        {
            // Indexed directly, because the cells already exist if a button raised this event.
            _visuals[_items[target]].Button.Focus(FocusState.Keyboard);
        }

        e.Handled = true;
    }

    private int ColumnCount() => Math.Max(1, _layout.Columns);

    private int IndexOf(CaptionPresetItem item)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            // Identity, not value equality.
            if (ReferenceEquals(_items[i], item))
            {
                return i;
            }
        }

        return -1;
    }

    private void ConfigureItem(CaptionPresetItem item, bool force)
    {
        // Items without a cell or with an unloaded preview are skipped; the preview's own Loaded
        // handler configures it later with force.
        if (!_visuals.TryGetValue(item, out var cell))
        {
            return;
        }

        var preview = cell.Preview;
        if (!preview.IsLoaded)
        {
            return;
        }

        try
        {
            ApplyRenderSize(preview);

            // For preset p at 84x48 with highlight 1, 0.5, 0, 1 the key is "p|84x48|1,0.5,0,1".
            var key = $"{item.Preset}|{preview.RenderPixelWidth}x{preview.RenderPixelHeight}|{HighlightKey()}";
            if (!force && _configKeys.TryGetValue(item, out var prior) && prior == key)
            {
                return;
            }

            // The key is stored before Configure, so if Configure throws, later unforced calls
            // with the same key still skip this item; only forced calls retry.
            _configKeys[item] = key;
            preview.Configure(
                "Aa Bb Cc",
                GalleryStyle(),
                CaptionPreview.GalleryTransform(),
                TextAnimation.GalleryPreviewAnimation(item.Preset, Highlight));
            // Animation flag and chrome are reapplied after each configure so a fresh render
            // matches the item's current state.
            ApplyAnimate(item);
            ApplyChrome(item);
        }
        catch
        {
            // A broken tile must not take the whole gallery with it.
        }
    }

    /// <summary>
    /// Backing store sized to the cell edge in whole pixels, at least one each way.
    /// </summary>
    private static void ApplyRenderSize(CaptionPreviewImage preview)
    {
        // Rounds to whole pixels: a preview 83.6 wide gets a backing store 84 wide.
        preview.RenderPixelWidth = Math.Max(1, (int)Math.Round(preview.Width));
        preview.RenderPixelHeight = Math.Max(1, (int)Math.Round(preview.Height));
    }

    private void ApplyAnimate(CaptionPresetItem item)
    {
        if (_visuals.TryGetValue(item, out var cell))
        {
            cell.Preview.Animate = item.ShouldAnimate;
        }
    }

    private void ApplyChrome(CaptionPresetItem item)
    {
        if (!_visuals.TryGetValue(item, out var cell))
        {
            return;
        }

        // A selected tile gets the accent border at thickness 2, a semibold primary label and an
        // accessible name ending in ", selected"; otherwise it reverts to the subtle border at
        // thickness 1.
        bool selected = item.IsSelected;
        cell.Tile.BorderBrush = selected ? AppTheme.Accent.TimecodeBrush : AppTheme.Border.SubtleBrush;
        cell.Tile.BorderThickness = new Thickness(selected ? 2 : 1);
        cell.Label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        cell.Label.Foreground = selected ? AppTheme.Text.PrimaryBrush : AppTheme.Text.TertiaryBrush;
        AutomationProperties.SetName(cell.Button,
            selected ? item.DisplayName + ", selected" : item.DisplayName);
    }

    private void ReconfigureAll()
    {
        foreach (var item in _items)
        {
            ConfigureItem(item, force: true);
        }
    }

    private void ReconfigureHighlightCells()
    {
        foreach (var item in _items)
        {
            // Only presets whose animation uses the highlight colour are re-rendered.
            if (TextAnimation.UsesHighlight(item.Preset))
            {
                ConfigureItem(item, force: true);
            }
        }
    }

    private string HighlightKey()
    {
        // A null highlight falls back to the default, so unset and default give the same key.
        // Channels that agree to three decimals also give the same key.
        var h = Highlight ?? TextAnimation.DefaultHighlight;
        return $"{h.R:0.###},{h.G:0.###},{h.B:0.###},{h.A:0.###}";
    }

    /// <summary>Pure white at edit size: cells carry contrast, not the theme text colours.</summary>
    private static TextStyle GalleryStyle() => new()
    {
        FontSize = 300,
        Color = new RGBA { R = 1.0, G = 1.0, B = 1.0, A = 1.0 },
        Shadow = { Enabled = false },
        Alignment = Dalrenor.Core.Models.TextAlignment.Center,
    };

    /// <summary>
    /// Buttons carry their item in Tag; any other sender yields null, and the handlers then do
    /// nothing.
    /// </summary>
    private static CaptionPresetItem? ItemOf(object sender) =>
        (sender as FrameworkElement)?.Tag as CaptionPresetItem;

    /// <summary>
    /// The parts of one tile, kept so the handlers can restyle them without walking the visual
    /// tree.
    /// </summary>
    private sealed record CellVisual(
        Button Button,
        Border Tile,
        TextBlock Label,
        CaptionPreviewImage Preview);
}
