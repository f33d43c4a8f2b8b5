/*
 * Drives a two-tab side panel over the active timeline of the current session. The Transcript tab
 * shows cached sentences as rows of clickable word chips, and the Markers tab shows marker cards
 * that can be filtered. The host feeds it through SetActive, NotifySessionChanged and
 * SetPlayheadFrame. ReloadAsync loads a TranscriptIndexViewModel whenever the dirty latch is set,
 * RenderAll rebuilds both tabs, and ApplySurface decides which scroller or empty state is shown.
 * The word selection is one anchor index and one extent index, set by clicks, shift-clicks, drags,
 * row timecodes and shortcuts. Seeks and edits are not applied here; they leave through
 * SeekRequested and TimelineEdited.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Editor;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Core.Ui;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;

namespace Dalrenor.App.Controls;

public sealed partial class TranscriptIndexControl : UserControl
{
    /// <summary>
    /// Static, so every instance and every chip shares this one brush. Word chips, chip borders and
    /// unselected card borders use it.
    /// </summary>
    private static readonly SolidColorBrush TransparentBrush = new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Keeps the three visual flags of one marker card. Brushes and action visibility are always
    /// recomputed from all three flags together, so hover, focus and the current state can change
    /// independently without undoing each other.
    /// </summary>
    private sealed class MarkerCard(Border root, UIElement actions, UIElement? score)
    {
        private readonly Border _root = root;
        private readonly UIElement _actions = actions;
        private readonly UIElement? _score = score;
        private bool _hovered;
        private bool _focused;
        private bool _current;

        public void SetHovered(bool on)
        {
            _hovered = on;
            Apply();
        }

        public void SetFocused(bool on)
        {
            _focused = on;
            Apply();
        }

        // True when the playhead sits inside this marker's window.
        public void SetCurrent(bool on)
        {
            _current = on;
            Apply();
        }

        /// <summary>
        /// Being current outranks hover for the background and alone sets the brand border. The
        /// Edit/Delete actions show while the card is hovered or focused. They share a cell with
        /// the score, so the score fades out exactly when they fade in. Example: hovered and
        /// current gives the selected background, the brand border, visible actions and a hidden
        /// score.
        /// </summary>
        private void Apply()
        {
            _root.Background = _current
                ? AppTheme.Accent.SelectedBrush
                : (_hovered ? AppTheme.Background.ProminentBrush : AppTheme.Background.RaisedBrush);
            _root.BorderBrush = _current ? AppTheme.Accent.BrandBrush : TransparentBrush;
            bool actionsVisible = _hovered || _focused;
            _actions.Opacity = actionsVisible ? 1 : 0;
            // Hit testing follows opacity, so the Edit and Delete buttons cannot be clicked while
            // they are invisible.
            _actions.IsHitTestVisible = actionsVisible;
            if (_score is not null)
            {
                _score.Opacity = actionsVisible ? 0 : 1;
            }
        }
    }

    // Lays the kind chips out at their full widths and - only when one can't fit its
    // even share of the row - hides every chip's label and divides the row evenly.
    private sealed class MarkerFilterStrip : Panel
    {
        /// <summary>
        /// Both lists run parallel to Children. _labels holds null for a chip with no label to
        /// hide, which is the All chip. _fullWidths caches each chip's natural width, measured
        /// while its label was visible.
        /// </summary>
        private readonly List<UIElement?> _labels = new();
        private readonly List<double> _fullWidths = new();
        /// <summary>
        /// True while labels are collapsed. In that state the cached full widths are not measured
        /// again. Measuring without labels would return the smaller widths and switch the strip
        /// straight back to full mode.
        /// </summary>
        private bool _compact;

        /// <summary>
        /// Must run before chips are added again, so the parallel lists stay aligned with Children
        /// by index. It also resets compact mode, so the next measure takes fresh full widths with
        /// labels visible.
        /// </summary>
        public void Reset()
        {
            Children.Clear();
            _labels.Clear();
            _fullWidths.Clear();
            _compact = false;
        }

        public void Add(UIElement segment, UIElement? label)
        {
            Children.Add(segment);
            _labels.Add(label);
            // Zero is a placeholder; the next non-compact measure overwrites it.
            _fullWidths.Add(0);
        }

        /// <summary>
        /// Example: 200 px wide with 3 chips and 2 px gaps gives share = (200 - 4) / 3 ≈ 65.3, so a
        /// chip whose full width is 70 makes the strip compact. With unbounded width, budget is the
        /// sum of the widths plus the gaps. Widths 40, 50 and 90 then give budget 184 and share 60,
        /// and 90 &gt; 60 still switches to compact.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            int count = Children.Count;
            if (count == 0)
            {
                return new Size(0, 0);
            }

            const double spacing = 2;

            if (!_compact)
            {
                for (int i = 0; i < count; i++)
                {
                    // Infinite width lets each chip report its natural width, label included.
                    Children[i].Measure(new Size(double.PositiveInfinity, availableSize.Height));
                    _fullWidths[i] = Children[i].DesiredSize.Width;
                }
            }

            double budget = double.IsInfinity(availableSize.Width)
                ? _fullWidths.Sum() + spacing * (count - 1)
                : availableSize.Width;
            double share = Math.Max(0, (budget - spacing * (count - 1)) / count);

            // Only drop labels when a chip doesn't fit its even share.
            bool needsCompact = _fullWidths.Exists(w => w > share);
            // Visibility is changed only when the mode flips, so a steady layout pass does not
            // touch the labels again.
            if (needsCompact != _compact)
            {
                _compact = needsCompact;
                foreach (UIElement? label in _labels)
                {
                    if (label is not null)
                    {
                        label.Visibility = needsCompact ? Visibility.Collapsed : Visibility.Visible;
                    }
                }
            }

            double height = 0;
            foreach (UIElement child in Children)
            {
                // The second measure at the share width makes each desired size match the slot the
                // chip is arranged into. The strip height is that of the tallest chip.
                child.Measure(new Size(share, availableSize.Height));
                height = Math.Max(height, child.DesiredSize.Height);
            }

            // Reports the whole budget as its width, so the strip always claims the full row.
            return new Size(budget, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int count = Children.Count;
            if (count == 0)
            {
                return finalSize;
            }

            const double spacing = 2;
            // Recomputed from the final width, not from the measured share. Example: 200 px and 3
            // chips place chips at x = 0, ≈67.3 and ≈134.7, each ≈65.3 wide.
            double share = Math.Max(0, (finalSize.Width - spacing * (count - 1)) / count);
            for (int i = 0; i < count; i++)
            {
                Children[i].Arrange(new Rect(i * (share + spacing), 0, share, finalSize.Height));
            }

            return finalSize;
        }
    }

    /// <summary>
    /// One Button per transcript word. Its Tag holds the TimelineWord, and FindWordFromSource and
    /// FindWordAtHostPoint read that Tag to map pointer hits back to words.
    /// </summary>
    private sealed class WordChip
    {
        public Button Root { get; }

        private readonly TextBlock _label;

        public WordChip(TimelineWord word, Action<TimelineWord, bool> onClick)
        {
            _label = new TextBlock
            {
                Text = word.Text,
                FontSize = 13,
                Foreground = AppTheme.Text.PrimaryBrush,
            };
            // AllowFocusOnInteraction is false, so clicking a chip leaves keyboard focus where it
            // was.
            Root = new Button
            {
                Content = _label,
                Tag = word,
                MinWidth = 0,
                MinHeight = 0,
                Padding = AppTheme.Padding.Xxs,
                Background = TransparentBrush,
                BorderThickness = new Thickness(0),
                CornerRadius = AppTheme.CornerRadius.Xs,
                AllowFocusOnInteraction = false,
            };
            AutomationProperties.SetName(Root, word.Text);
            ToolTipService.SetToolTip(Root, "Seek to this word. Drag or Shift-click to select a range.");
            // Shift is read from the keyboard state at click time.
            Root.Click += (_, _) =>
            {
                bool isShiftHeld = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
                onClick(word, isShiftHeld);
            };
        }

        /// <summary>
        /// The two states are independent and can both hold. Active is the word under the playhead
        /// and gets accent text in semibold. Selected is a word inside the anchor–extent range and
        /// gets the translucent fill.
        /// </summary>
        public void Apply(bool active, bool selected, SolidColorBrush selectedFill)
        {
            _label.Foreground = active ? AppTheme.Accent.ReadableBrush : AppTheme.Text.PrimaryBrush;
            _label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            Root.Background = selected ? selectedFill : TransparentBrush;
        }
    }

    // Wraps word chips onto as many lines as the available width needs.
    private sealed class WordWrapPanel : Panel
    {
        /// <summary>
        /// Greedy line breaking. Example: at 100 px, chips of 40, 40 and 30 put the first two on
        /// one line (80 px), and the third would reach 110, so it wraps, giving width 80 and two
        /// row heights. Because of the currentX &gt; 0 test, a chip wider than the row still takes
        /// a line of its own, clamped to the row width.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            const double hSpacing = 0;
            const double vSpacing = 0;
            // An unbounded width is capped at 10000 so the line-break test still has a finite
            // limit.
            double maxWidth = double.IsInfinity(availableSize.Width) ? 10000 : Math.Max(0, availableSize.Width);

            double currentX = 0;
            double currentY = 0;
            double rowHeight = 0;
            double totalWidth = 0;

            foreach (UIElement child in Children)
            {
                child.Measure(new Size(maxWidth, availableSize.Height));
                Size s = child.DesiredSize;
                double childWidth = Math.Min(s.Width, maxWidth);

                // Both spacings are zero, so chips sit edge to edge and the row width is the plain
                // sum of chip widths.
                if (currentX > 0 && currentX + childWidth > maxWidth)
                {
                    currentY += rowHeight + vSpacing;
                    currentX = 0;
                    rowHeight = 0;
                }

                rowHeight = Math.Max(rowHeight, s.Height);
                currentX += childWidth + hSpacing;
                totalWidth = Math.Max(totalWidth, Math.Max(0, currentX - hSpacing));
            }

            return new Size(Math.Min(totalWidth, maxWidth), currentY + rowHeight);
        }

        /// <summary>
        /// Repeats the measure's line breaking using the measured DesiredSize values, so lines
        /// break in the same places the measured height assumed.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            const double hSpacing = 0;
            const double vSpacing = 0;
            double maxWidth = Math.Max(0, finalSize.Width);

            double currentX = 0;
            double currentY = 0;
            double rowHeight = 0;

            // Collected per row so each line can be re-centred once its tallest
            // chip is known.
            var line = new List<(UIElement el, double x, double w, double h)>();

            void FlushLine()
            {
                foreach (var (el, x, w, h) in line)
                {
                    // Centres a shorter chip vertically in its row. Example: a 24 px row and a 20
                    // px chip give a 2 px offset.
                    double dy = Math.Max(0, (rowHeight - h) / 2);
                    el.Arrange(new Rect(x, currentY + dy, w, h));
                }
                line.Clear();
            }

            foreach (UIElement child in Children)
            {
                Size s = child.DesiredSize;
                double childWidth = Math.Min(s.Width, maxWidth);

                if (currentX > 0 && currentX + childWidth > maxWidth)
                {
                    FlushLine();
                    currentY += rowHeight + vSpacing;
                    currentX = 0;
                    rowHeight = 0;
                }

                line.Add((child, currentX, childWidth, s.Height));
                rowHeight = Math.Max(rowHeight, s.Height);
                currentX += childWidth + hSpacing;
            }

            // Places the last line, which no wrap flushed.
            FlushLine();
            return finalSize;
        }
    }

    /// <summary>
    /// One strip instance, reused across renders and hosted in MarkerFilterChipsSlot by the
    /// constructor.
    /// </summary>
    private readonly MarkerFilterStrip _markerFilterStrip = new();

    private readonly MenuFlyout _markerClearMenu = new();

    /// <summary>
    /// Keyed by word index. RenderTranscript rebuilds it and ApplyWordChrome repaints through it,
    /// so it holds only the words of the visible rows.
    /// </summary>
    private readonly Dictionary<int, WordChip> _chips = new();
    /// <summary>
    /// Keyed by the first word index of each row. The Enter search handler scrolls the matched row
    /// into view through it.
    /// </summary>
    private readonly Dictionary<int, FrameworkElement> _rowElements = new();
    /// <summary>
    /// Keyed by marker id with ordinal comparison. ApplyCurrentMarker looks cards up here, and only
    /// markers that passed the filter have an entry.
    /// </summary>
    private readonly Dictionary<string, MarkerCard> _markerCards = new(StringComparer.Ordinal);

    // Subscribed on Loaded and released on Unloaded, so the static palette event
    // doesn't keep this control alive.
    private bool _filterSubscribed;
    /// <summary>
    /// Brand colour at reduced alpha, assigned in the constructor before any chip is painted.
    /// </summary>
    private SolidColorBrush _selectedFill = null!;
    /// <summary>
    /// Id of the card now flagged current. ApplyCurrentMarker compares against it so only changed
    /// cards are touched.
    /// </summary>
    private string? _currentMarkerId;

    // Transcript is the default tab.
    private bool _transcriptMode = true;
    private TranscriptIndexViewModel? _vm;

    /// <summary>
    /// True means the cached view model must be reloaded. It starts true so the first activation
    /// loads, and it is set again after a cut, on session changes and after a failed load.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Stops a second Clear click from opening another dialog while the first is still awaiting.
    /// </summary>
    private bool _clearingTranscript;
    /// <summary>
    /// The session and timeline that the marker list or the clear flyout last described. They are
    /// compared to detect a session or timeline switch.
    /// </summary>
    private ProjectSession? _lastMarkersSession;
    private string? _lastMarkersTimelineId;
    private bool _active;
    /// <summary>
    /// Raised once for every load that really runs. Async completions and the busy timer compare
    /// their captured value with it to drop stale results.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Selection ends as word indices, in either order. The selection is min..max inclusive, and
    /// both null means nothing is selected.
    /// </summary>
    private int? _anchorWord;
    private int? _extentWord;
    /// <summary>
    /// Drag tracking. Active runs from a press on a chip to release or cancel. Moved is set once
    /// the pointer reaches a different word. Anchor is the word that was pressed.
    /// </summary>
    private bool _dragActive;
    private bool _dragMoved;
    private int? _dragAnchor;
    /// <summary>
    /// Swallows the one Click a chip raises at the end of a drag.
    /// </summary>
    private bool _suppressNextWordClick;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _busyTimer;

    /// <summary>
    /// SeekRequested carries a timeline frame. TimelineEdited follows every successful change to
    /// the session made here.
    /// </summary>
    public event EventHandler<int>? SeekRequested;
    public event EventHandler? TimelineEdited;
    public event EventHandler? OpenCaptionsRequested;

    public TranscriptIndexControl()
    {
        Color brand = AppTheme.Accent.Brand;
        // Alpha is round(255 × 0.35) = 89, since 89.25 rounds down. The clamp keeps the value in
        // byte range.
        _selectedFill = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp((int)Math.Round(255 * 0.35), 0, 255), brand.R, brand.G, brand.B));
        InitializeComponent();

        MarkerFilterChipsSlot.Child = _markerFilterStrip;
        _markerClearMenu.Opening += MarkerClearMenu_Opening;
        MarkerClearBtn.Flyout = _markerClearMenu;
        WindowPopout.AttachMenu(
            _markerClearMenu,
            MarkerClearBtn,
            PopoutSide.Bottom,
            PopoutAlignment.Right);

        // handledEventsToo: the word chips are Buttons, which mark pointer presses handled.
        TranscriptHost.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(TranscriptHost_PointerPressed), handledEventsToo: true);
        TranscriptHost.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(TranscriptHost_PointerMoved), handledEventsToo: true);
        TranscriptHost.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(TranscriptHost_PointerReleased), handledEventsToo: true);
        TranscriptHost.AddHandler(UIElement.PointerCanceledEvent, new PointerEventHandler(TranscriptHost_PointerCanceled), handledEventsToo: true);
        // The _filterSubscribed flag keeps repeated Loaded events from subscribing twice. If the
        // panel is active it reloads; when nothing is dirty that reload only refreshes the markers
        // and the chrome.
        Loaded += (_, _) =>
        {
            if (!_filterSubscribed)
            {
                MarkerPalette.FilterChanged += OnMarkerFilterChanged;
                _filterSubscribed = true;
            }
            if (_active)
            {
                _ = ReloadAsync();
            }
        };

        Unloaded += (_, _) =>
        {
            DismissMarkerClearFlyout();
            if (_filterSubscribed)
            {
                MarkerPalette.FilterChanged -= OnMarkerFilterChanged;
                _filterSubscribed = false;
            }
        };
    }

    /// <summary>
    /// The handler is queued onto this control's dispatcher. While the Transcript tab shows nothing
    /// is rebuilt, because Mode_Click renders the markers when the Markers tab is opened.
    /// </summary>
    private void OnMarkerFilterChanged(object? sender, EventArgs e)
    {
        DispatcherQueue?.TryEnqueue(() =>
        {
            if (!_transcriptMode)
            {
                RenderMarkers(AppSession.Current.Session);
                ApplySurface();
            }
        });
    }

    /// <summary>
    /// Deactivating keeps all state and only closes the flyout. Later invalidations then accumulate
    /// in _dirty. Activating reloads, which costs little when nothing is dirty.
    /// </summary>
    public void SetActive(bool active)
    {
        _active = active;
        if (!active)
        {
            DismissMarkerClearFlyout();
            return;
        }

        _ = ReloadAsync();
    }

    // Invalidation is latched even while hidden, so the next activation reloads.
    public void NotifySessionChanged()
    {
        // The flyout is closed only if the session object or timeline id differs from what was
        // last shown. The dirty latch is set in every case.
        ProjectSession? session = AppSession.Current.Session;
        string? timelineId = session?.ActiveTimeline.Id;
        if (!ReferenceEquals(session, _lastMarkersSession)
            || !string.Equals(timelineId, _lastMarkersTimelineId, StringComparison.Ordinal))
        {
            DismissMarkerClearFlyout();
        }
        _dirty = true;
        if (_active)
        {
            _ = ReloadAsync();
        }
    }

    // An open flyout's counts describe the session it was opened for; close it when
    // that session or timeline goes away.
    private void DismissMarkerClearFlyout()
    {
        MarkerClearBtn.Flyout?.Hide();
        _markerClearMenu.Hide();
    }

    /// <summary>
    /// The last frame reported by the host, starting at 0. ApplyWordChrome and ApplyCurrentMarker
    /// both read it.
    /// </summary>
    private int _playheadFrame;

    /// <summary>
    /// The frame is stored even while the panel is inactive, so the next activation highlights the
    /// right word and card. A repeated frame returns at once, which keeps steady playback ticks
    /// cheap.
    /// </summary>
    public void SetPlayheadFrame(int frame)
    {
        if (_playheadFrame == frame)
        {
            return;
        }

        _playheadFrame = frame;
        if (!_active)
        {
            return;
        }

        if (_vm is not null)
        {
            ApplyWordChrome();
        }
        if (!_transcriptMode)
        {
            ApplyCurrentMarker();
        }
    }

    /// <summary>
    /// With no session, the view model is dropped and everything renders empty. When the index is
    /// clean, only the refresh path runs. Otherwise a generation-tagged load runs, and any result
    /// that a newer load has overtaken is thrown away.
    /// </summary>
    private async Task ReloadAsync()
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null)
        {
            _vm = null;
            RenderAll(null);
            return;
        }

        // Fast path: the word chips built earlier are kept as they are. Only the marker list, the
        // surface and the chip highlights are refreshed.
        if (!_dirty && _vm is not null)
        {
            RenderMarkers(session);
            ApplySurface();
            ApplyWordChrome();
            return;
        }

        int gen = ++_loadGeneration;
        ScheduleBusy();
        try
        {
            // Only a Ready timeline loads a cached transcript. Any other availability leaves the
            // view model null, and ApplySurface then chooses the matching empty message.
            TranscriptIndexAvailability availability = TranscriptIndexViewModel.Classify(session);
            TranscriptIndexViewModel? vm = null;
            if (availability == TranscriptIndexAvailability.Cached)
            {
                vm = await TranscriptIndexViewModel.LoadCachedAsync(session, CancellationToken.None).ConfigureAwait(true);
            }

            // A newer load started while this one was awaiting.
            if (gen != _loadGeneration)
            {
                return;
            }

            _vm = vm;
            _dirty = false;
            // A fresh view model starts without a query, so the text already in the search box is
            // applied to it again.
            if (vm is not null && !string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                vm.SetSearchQuery(SearchBox.Text);
            }

            // Both selection ends must exist in the new index, or both are cleared together so no
            // half selection is left. Example: if a cut removed word 42 and word 42 was the
            // anchor, the selection is dropped.
            if (vm is null
                || (_anchorWord is int anchor && vm.Words.All(w => w.Index != anchor))
                || (_extentWord is int extent && vm.Words.All(w => w.Index != extent)))
            {
                _anchorWord = null;
                _extentWord = null;
            }

            RenderAll(session);
        }
        catch (Exception ex)
        {
            // A stale failure is ignored. A current failure keeps _dirty true, so the next
            // activation tries the load again.
            if (gen != _loadGeneration)
            {
                return;
            }

            _vm = null;
            _dirty = true;
            RenderAll(session);
            ErrorBar.Message = ex.Message;
            ErrorBar.IsOpen = true;
        }
        finally
        {
            // Only the newest load hides the overlay. A stale load finishing late must not hide
            // the spinner of a newer load still in flight.
            if (gen == _loadGeneration)
            {
                HideBusy();
            }
        }
    }

    // The busy overlay only appears when a load takes longer than 200 ms.
    private void ScheduleBusy()
    {
        // Any earlier timer is stopped and replaced. The tick compares the generation captured
        // here, which ReloadAsync has just raised. Example: a load that finishes in 150 ms calls
        // HideBusy, which stops the timer before it can fire.
        _busyTimer?.Stop();
        _busyTimer = DispatcherQueue.CreateTimer();
        _busyTimer.Interval = TimeSpan.FromMilliseconds(200);
        _busyTimer.IsRepeating = false;
        int gen = _loadGeneration;
        _busyTimer.Tick += (_, _) =>
        {
            if (gen == _loadGeneration)
            {
                ShowBusy();
            }
        };
        _busyTimer.Start();
    }

    private void ShowBusy()
    {
        BusyOverlay.Visibility = Visibility.Visible;
        BusyRing.IsActive = true;
    }

    private void HideBusy()
    {
        _busyTimer?.Stop();
        BusyOverlay.Visibility = Visibility.Collapsed;
        BusyRing.IsActive = false;
    }

    /// <summary>
    /// Any tag other than "Markers" selects the Transcript tab.
    /// </summary>
    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag)
        {
            return;
        }
        _transcriptMode = tag != "Markers";
        if (_transcriptMode)
        {
            DismissMarkerClearFlyout();
        }
        // Both toggles are set explicitly, because clicking a ToggleButton flips its own state and
        // clicking the tab already checked would otherwise uncheck it.
        TranscriptModeBtn.IsChecked = _transcriptMode;
        MarkersModeBtn.IsChecked = !_transcriptMode;

        ApplySurface();
        UpdateSelectionChrome();
        // Marker filter changes are not rendered while the Transcript tab shows, so the list is
        // rebuilt when the Markers tab is opened.
        if (!_transcriptMode)
        {
            RenderMarkers(AppSession.Current.Session);
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Without a view model the text is only kept; ReloadAsync applies it once an index loads.
        if (_vm is null)
        {
            return;
        }

        _vm.SetSearchQuery(SearchBox.Text);

        // The query changes which rows are visible, so the rows and chips are rebuilt and then
        // repainted.
        RenderTranscript();
        ApplySurface();
        ApplyWordChrome();
        UpdateSelectionChrome();
    }

    // Escape clears the query and Enter steps through matches.
    private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape is taken only when there is text to clear. With an empty box it bubbles on to
        // Root_KeyDown and can clear the selection there. Clearing the text raises TextChanged,
        // which renders again.
        if (e.Key == VirtualKey.Escape && !string.IsNullOrEmpty(SearchBox.Text))
        {
            e.Handled = true;
            SearchBox.Text = string.Empty;
            return;
        }

        if (e.Key != VirtualKey.Enter)
        {
            return;
        }

        // Enter is marked handled even without a view model, so it never reaches other handlers.
        e.Handled = true;
        if (_vm is null)
        {
            return;
        }

        // Each Enter moves to the next match. The matching row is scrolled into view and the
        // playhead is sent to its start frame.
        TranscriptIndexRow? row = _vm.MoveToNextSearchResult();
        if (row is null)
        {
            return;
        }

        if (_rowElements.TryGetValue(row.FirstWordIndex, out FrameworkElement? element))
        {
            element.StartBringIntoView();
        }
        SeekRequested?.Invoke(this, row.StartFrame);
    }

    // Escape clears the selection, Ctrl+A selects all words and Delete/Backspace cuts
    // the selection; ignored while a text box has focus.
    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Shortcuts apply only on the Transcript tab when there are words to act on.
        if (!_transcriptMode || _vm is null || _vm.IsEmpty)
        {
            return;
        }

        if (XamlRoot is not null && FocusManager.GetFocusedElement(XamlRoot) is TextBox)
        {
            return;
        }

        if (e.Key == VirtualKey.Escape && _anchorWord is not null)
        {
            e.Handled = true;
            ClearSelection();
            return;
        }

        if (e.Key == VirtualKey.A
            && InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down))
        {
            e.Handled = true;
            SelectAllWords();
            return;
        }

        // Delete and Backspace need both selection ends, the same condition ApplyCut checks.
        if ((e.Key == VirtualKey.Delete || e.Key == VirtualKey.Back) && _anchorWord is not null && _extentWord is not null)
        {
            e.Handled = true;
            ApplyCut();
        }
    }

    // A press on empty transcript space clears the selection; presses on buttons don't.
    private void TranscriptScroll_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!_transcriptMode || _anchorWord is null)
        {
            return;
        }

        // For a mouse, only the left button counts. Touch and pen presses always pass.
        if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse
            && !e.GetCurrentPoint(TranscriptScroll).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Word chips and timecode buttons handle their own presses, so a press on them keeps the
        // selection.
        if (e.OriginalSource is DependencyObject origin && FindAncestor<Button>(origin) is not null)
        {
            return;
        }

        ClearSelection();
    }

    private void TranscriptHost_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Reset on every press, so a flag left by a drag whose release raised no Click cannot
        // swallow the next real click.
        _suppressNextWordClick = false;
        if (!_transcriptMode || _vm is null)
        {
            return;
        }

        if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse
            && !e.GetCurrentPoint(TranscriptHost).Properties.IsLeftButtonPressed)
        {
            return;
        }

        TimelineWord? word = FindWordFromSource(e.OriginalSource);
        if (word is null)
        {
            return;
        }

        // Shift-click extends through the chip's Click rather than starting a drag.
        if (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down))
        {
            return;
        }

        // This only arms a possible drag. The selection does not change until the pointer reaches
        // another word, so a plain click still seeks.
        _dragActive = true;
        _dragMoved = false;
        _dragAnchor = word.Index;
    }

    private void TranscriptHost_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragActive || _dragAnchor is not int anchor)
        {
            return;
        }

        // The left button is already up, meaning the release was missed, so the drag is dropped.
        if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse
            && !e.GetCurrentPoint(TranscriptHost).Properties.IsLeftButtonPressed)
        {
            _dragActive = false;
            return;
        }

        // The root-relative position is used because FindElementsInHostCoordinates takes
        // coordinates relative to the window content. Gaps between chips return null and keep the
        // current selection.
        TimelineWord? word = FindWordAtHostPoint(e.GetCurrentPoint(null).Position);
        if (word is null)
        {
            return;
        }

        // Until the pointer first leaves the pressed word nothing happens. After that, moving back
        // onto it selects just that one word.
        if (!_dragMoved && word.Index == anchor)
        {
            return;
        }

        _dragMoved = true;
        // Nothing is repainted when the selection is unchanged, since pointer moves arrive often.
        if (_anchorWord == anchor && _extentWord == word.Index)
        {
            return;
        }

        _anchorWord = anchor;
        _extentWord = word.Index;
        ApplyWordChrome();
        UpdateSelectionChrome();
    }

    /// <summary>
    /// A release without movement leaves the chip's Click to seek and select as usual.
    /// </summary>
    private void TranscriptHost_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragActive)
        {
            return;
        }

        // The chip under the release still raises Click; a drag must not turn into a seek.
        if (_dragMoved)
        {
            _suppressNextWordClick = true;
        }
        _dragActive = false;
        _dragMoved = false;
        _dragAnchor = null;
    }

    private void TranscriptHost_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        // Cancel ends the drag but leaves any pending suppression as it is.
        _dragActive = false;
        _dragMoved = false;
        _dragAnchor = null;
    }

    private static TimelineWord? FindWordFromSource(object originalSource)
    {
        if (originalSource is not DependencyObject source)
        {
            return null;
        }

        // Walks up from the element that was hit to the nearest Button. The result is non-null
        // only for word chips; timecode buttons carry no TimelineWord Tag.
        return FindAncestor<Button>(source)?.Tag as TimelineWord;
    }

    private TimelineWord? FindWordAtHostPoint(Point rootPoint)
    {
        // The first word chip found under the point wins.
        foreach (UIElement element in VisualTreeHelper.FindElementsInHostCoordinates(rootPoint, TranscriptHost))
        {
            if (element is Button { Tag: TimelineWord word })
            {
                return word;
            }
        }

        return null;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        SelectAllWords();
    }

    private void Deselect_Click(object sender, RoutedEventArgs e)
    {
        ClearSelection();
    }

    private void SelectAllWords()
    {
        // Refused while a query is present, which matches SelectAllBtn being disabled in
        // UpdateSelectionChrome for the same condition.
        if (_vm is null || _vm.IsEmpty || !string.IsNullOrWhiteSpace(SearchBox.Text))
        {
            return;
        }

        (int First, int Last)? range = _vm.SelectableRangeForTrack(_anchorWord);
        if (range is null)
        {
            return;
        }

        _anchorWord = range.Value.First;
        _extentWord = range.Value.Last;
        ApplyWordChrome();
        UpdateSelectionChrome();
    }

    private void ClearSelection()
    {
        // A no-op when nothing is selected, so it never repaints for nothing.
        if (_anchorWord is null && _extentWord is null)
        {
            return;
        }

        _anchorWord = null;
        _extentWord = null;
        ApplyWordChrome();
        UpdateSelectionChrome();
    }

    // async void is confined to this click handler; failures surface in the error bar.
    private async void TranscriptClear_Click(object sender, RoutedEventArgs e)
    {
        if (_clearingTranscript)
        {
            return;
        }
        ProjectSession? session = AppSession.Current.Session;
        // The confirmation dialog needs a XamlRoot to be shown.
        if (session is null || XamlRoot is null)
        {
            return;
        }
        // Only a Ready timeline has a cached transcript to clear. ApplySurface disables the button
        // under the same test.
        if (TranscriptIndexViewModel.Classify(session) != TranscriptIndexAvailability.Cached)
        {
            return;
        }

        _clearingTranscript = true;
        try
        {
            ContentDialog dialog = new()
            {
                XamlRoot = XamlRoot,
                Title = "Clear transcript?",
                Content = "This clears the cached transcript for media on this timeline without changing your clips. Generate from Captions to transcribe again.",
                PrimaryButtonText = "Clear",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            // Cancel is the default button, so Enter or Escape leaves the cache alone.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // The view model is dropped before the search box is cleared, so the TextChanged that
            // clearing raises finds no view model and returns. RenderAll then shows the empty
            // state.
            TranscriptIndexViewModel.ClearCachedForTimeline(session);
            _vm = null;
            _anchorWord = null;
            _extentWord = null;
            _dirty = false;
            ErrorBar.IsOpen = false;
            SearchBox.Text = string.Empty;
            RenderAll(session);
        }
        catch (Exception ex)
        {
            ErrorBar.Message = ex.Message;
            ErrorBar.IsOpen = true;
        }
        finally
        {
            _clearingTranscript = false;
        }
    }

    private void EmptyAction_Click(object sender, RoutedEventArgs e)
    {
        // The empty-state button has three jobs, set by ApplySurface. On the Transcript tab it
        // asks the host to open Captions. With markers hidden by a filter it resets the filter to
        // All. On an empty marker list it adds a marker.
        if (_transcriptMode)
        {
            OpenCaptionsRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (MarkerPalette.ActiveFilter != MarkerKindFilter.All
            && (AppSession.Current.Session?.ActiveTimeline.Markers.Count ?? 0) > 0)
        {
            MarkerPalette.ActiveFilter = MarkerKindFilter.All;
            return;
        }

        AddMarkerAtPlayhead();
    }

    private void AddMarkerAtPlayhead()
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null)
        {
            return;
        }

        (bool ok, string message) = EditorTimelineOperations.AddMarkerAtPlayhead(session, _playheadFrame);
        if (!ok)
        {
            ErrorBar.Message = message;
            ErrorBar.IsOpen = true;
            return;
        }

        ErrorBar.IsOpen = false;
        TimelineEdited?.Invoke(this, EventArgs.Empty);
    }

    private void MarkerClearMenu_Opening(object? sender, object e)
    {
        // Rebuilt on every open, so the counts are current. The session is recorded, so
        // NotifySessionChanged can tell when the open flyout describes a session or timeline that
        // has gone.
        _markerClearMenu.Items.Clear();

        ProjectSession? session = AppSession.Current.Session;
        _lastMarkersSession = session;
        _lastMarkersTimelineId = session?.ActiveTimeline.Id;
        MarkerKindCounts counts = MarkerPalette.CountByKind(session?.ActiveTimeline.Markers ?? new List<Marker>());

        void AddItem(string label, int count, Action action)
        {
            MenuFlyoutItem item = new()
            {
                Text = count > 0 ? $"{label} ({count})" : label,
                IsEnabled = session is not null && count > 0,
            };
            item.Click += (_, _) => action();
            _markerClearMenu.Items.Add(item);
        }

        AddItem("Clear shot cuts", counts.ShotCut, () => ClearMarkersByKind("shot_cut"));
        AddItem("Clear audio moments", counts.AudioMoment, () => ClearMarkersByKind("audio_moment"));
        AddItem("Clear visual matches", counts.VisualMatch, () => ClearMarkersByKind("visual_match"));
        _markerClearMenu.Items.Add(new MenuFlyoutSeparator());
        AddItem("Clear all detected", counts.Detected, ClearAllDetectedMarkers);
        // Manual markers are cleared by passing a null kind.
        AddItem("Clear manual markers", counts.Manual, () => ClearMarkersByKind(null));
    }

    private void ClearMarkersByKind(string? kind)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null)
        {
            return;
        }

        EditResult result = EditCommands.ClearMarkersByKind(session, kind, out int removed);
        if (!result.Ok)
        {
            ErrorBar.Message = result.Error ?? "Could not clear markers.";
            ErrorBar.IsOpen = true;
            return;
        }

        ErrorBar.IsOpen = false;
        // An edit is reported only if markers were removed. A success that removed nothing only
        // closes the error bar.
        if (removed > 0)
        {
            TimelineEdited?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ClearAllDetectedMarkers()
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null)
        {
            return;
        }

        int removedTotal = 0;
        // The three detected kinds are cleared one at a time. The first failure shows its error
        // and stops, and the later kinds are not attempted.
        foreach (string detectedKind in new[] { "shot_cut", "audio_moment", "visual_match" })
        {
            EditResult result = EditCommands.ClearMarkersByKind(session, detectedKind, out int removed);
            if (!result.Ok)
            {
                ErrorBar.Message = result.Error ?? "Could not clear detected markers.";
                ErrorBar.IsOpen = true;
                return;
            }
            removedTotal += removed;
        }

        ErrorBar.IsOpen = false;
        if (removedTotal > 0)
        {
            TimelineEdited?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Cut_Click(object sender, RoutedEventArgs e)
    {
        ApplyCut();
    }

    private void ApplyCut()
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null || _vm is null || _anchorWord is not int anchor || _extentWord is not int extent)
        {
            return;
        }

        try
        {
            // Builds a cut plan for the anchor–extent range with Balanced aggressiveness and
            // applies it to the session in one step. Exceptions from planning or applying go to
            // the error bar.
            EditResult result = _vm.CreateCutPlan(anchor, extent, CutAggressiveness.balanced).ApplyTo(session);
            if (!result.Ok)
            {
                ErrorBar.Message = result.Error ?? "Cut failed.";
                ErrorBar.IsOpen = true;
                return;
            }

            ErrorBar.IsOpen = false;
            _anchorWord = null;
            _extentWord = null;
            // On success the selection is cleared and the index marked dirty, so the next
            // ReloadAsync loads a new index instead of reusing the one built before the cut.
            _dirty = true;
            TimelineEdited?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorBar.Message = ex.Message;
            ErrorBar.IsOpen = true;
        }
    }

    private void RenderAll(ProjectSession? session)
    {
        // Rows are rebuilt first because ApplyWordChrome paints through _chips, which
        // RenderTranscript refills.
        RenderTranscript();
        RenderMarkers(session);
        ApplySurface();
        ApplyWordChrome();
        UpdateSelectionChrome();
    }

    private void RenderMarkers(ProjectSession? session)
    {
        string? timelineId = session?.ActiveTimeline.Id;
        // The comparison is made before the last-shown fields are overwritten. Otherwise a switch
        // could never be detected.
        bool sessionChanged = !ReferenceEquals(session, _lastMarkersSession)
            || !string.Equals(timelineId, _lastMarkersTimelineId, StringComparison.Ordinal);
        _lastMarkersSession = session;
        _lastMarkersTimelineId = timelineId;

        MarkersHost.Children.Clear();
        _markerCards.Clear();
        // Cards are recreated without the current flag, so the id is reset and ApplyCurrentMarker
        // flags the right card again at the end.
        _currentMarkerId = null;

        List<Marker> markers = session?.ActiveTimeline.Markers ?? new List<Marker>();

        MarkerKindCounts counts = MarkerPalette.CountByKind(markers);
        // The flyout's counts are out of date after a switch and meaningless with no markers, so
        // it is closed.
        if (sessionChanged || counts.Total == 0)
        {
            DismissMarkerClearFlyout();
        }

        RenderMarkerFilterChips(counts);
        MarkerClearBtn.IsEnabled = session is not null && counts.Total > 0;
        // A disabled clear button is also drawn dimmed.
        MarkerClearBtn.Opacity = MarkerClearBtn.IsEnabled ? 1 : 0.55;

        // Only markers that pass the shared filter get cards, in ascending frame order. OrderBy is
        // stable, so markers on the same frame keep their timeline order.
        var sorted = markers
            .Where(MarkerPalette.MatchesActiveFilter)
            .OrderBy(m => m.Frame)
            .ToList();

        // Without a session, timecodes fall back to 30 fps without drop-frame.
        int fps = session?.ActiveTimeline.Fps ?? 30;
        bool dropFrame = session?.ActiveTimeline.UsesDropFrame ?? false;
        foreach (Marker marker in sorted)
        {
            MarkersHost.Children.Add(BuildMarkerRow(marker, fps, dropFrame));
        }

        ApplyCurrentMarker();
    }

    // Runs on every playhead tick while the Markers tab is active; it only touches
    // the cards whose current state changes.
    private void ApplyCurrentMarker()
    {
        string? currentId = null;
        int currentFrame = int.MinValue;
        List<Marker>? markers = AppSession.Current.Session?.ActiveTimeline.Markers;
        if (markers is not null && _markerCards.Count > 0)
        {
            foreach (Marker marker in markers)
            {
                if (!_markerCards.ContainsKey(marker.Id))
                {
                    continue;
                }
                // The end is exclusive, and a point marker covers one frame. Example: a marker at
                // frame 100 with EndFrame 100 gets end 101, so it is current only at frame 100.
                // Where markers overlap, the one starting latest wins, and the strict > keeps the
                // earlier-listed marker on a tie.
                int end = marker.EndFrame is { } e && e > marker.Frame ? e : marker.Frame + 1;
                if (_playheadFrame >= marker.Frame && _playheadFrame < end && marker.Frame > currentFrame)
                {
                    currentFrame = marker.Frame;
                    currentId = marker.Id;
                }
            }
        }

        // If the current marker is unchanged, no card is touched.
        if (string.Equals(currentId, _currentMarkerId, StringComparison.Ordinal))
        {
            return;
        }

        if (_currentMarkerId is not null && _markerCards.TryGetValue(_currentMarkerId, out MarkerCard? prev))
        {
            prev.SetCurrent(false);
        }
        _currentMarkerId = currentId;
        if (currentId is not null && _markerCards.TryGetValue(currentId, out MarkerCard? next))
        {
            next.SetCurrent(true);
        }
    }

    private void RenderMarkerFilterChips(MarkerKindCounts counts)
    {
        // The strip is emptied and refilled in filter order, so chip positions follow
        // MarkerPalette.AllFilters.
        _markerFilterStrip.Reset();
        MarkerKindFilter filter = MarkerPalette.ActiveFilter;
        foreach (MarkerKindFilter kind in MarkerPalette.AllFilters)
        {
            // The count drawn on each chip comes from the counts passed in, which cover every
            // marker and ignore the active filter.
            int count = counts.CountFor(kind);
            bool selected = filter == kind;

            // The All chip always shows; other kinds only when they have markers or
            // are the selected filter.
            bool showChip = kind == MarkerKindFilter.All || count > 0 || selected;
            if (!showChip)
            {
                continue;
            }

            string fullName = MarkerPalette.FilterFullName(kind);

            // Icon + label + count centred.
            StackPanel content = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (kind != MarkerKindFilter.All)
            {
                content.Children.Add(new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = MarkerPalette.SemanticBrushForFilter(kind),
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                });
            }
            TextBlock label = new()
            {
                Text = MarkerPalette.FilterChipLabel(kind),
                FontSize = 11,
                Foreground = selected ? AppTheme.Accent.ReadableBrush : AppTheme.Text.SecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            content.Children.Add(label);
            content.Children.Add(new TextBlock
            {
                Text = count.ToString(System.Globalization.CultureInfo.CurrentCulture),
                FontSize = 11,
                Foreground = selected ? AppTheme.Accent.ReadableBrush : AppTheme.Text.TertiaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });

            ToggleButton chip = new()
            {
                Content = content,
                IsChecked = selected,
                MinWidth = 0,
                MinHeight = 24,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = AppTheme.Padding.SmXxs,
                CornerRadius = AppTheme.CornerRadius.XsSm,
                Background = TransparentBrush,
                BorderBrush = TransparentBrush,
                BorderThickness = new Thickness(1),
            };

            AutomationProperties.SetName(chip, $"{fullName}, {count}");
            ToolTipService.SetToolTip(chip, $"Show {fullName.ToLowerInvariant()} ({count})");

            // Click fires after IsChecked toggles; the clicked chip stays checked.
            chip.Click += (_, _) =>
            {
                chip.IsChecked = true;
                // The filter is stored on the shared static MarkerPalette. This control re-renders
                // through its FilterChanged handler, not here.
                MarkerPalette.ActiveFilter = kind;
            };

            // The label is handed to the strip so compact mode can hide it. Passing null for All
            // keeps that chip's label always visible.
            _markerFilterStrip.Add(chip, kind == MarkerKindFilter.All ? null : label);
        }
    }

    // One card per marker: the name with its score, the timecode and kind, and an
    // optional note line. Edit and Delete fade in over the score on hover or focus.
    private FrameworkElement BuildMarkerRow(Marker marker, int fps, bool dropFrame)
    {
        // A blank name shows as "Marker"; any other name is trimmed.
        string name = string.IsNullOrWhiteSpace(marker.Name) ? "Marker" : marker.Name.Trim();
        bool isDetectedKind = MarkerPalette.IsDetectedKind(marker.Kind);
        Polygon glyph = MarkerPalette.BuildGlyph(MarkerPalette.BrushFor(marker), MarkerGlyphSize);

        TextBlock nameText = new()
        {
            Text = name,
            FontSize = 14,
            Foreground = AppTheme.Text.PrimaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };

        string start = TimelineGeometry.FormatTimecodeFull(marker.Frame, fps, dropFrame);

        // Point marker (no EndFrame or end <= Frame): show the single timecode.
        string? end = marker.EndFrame is { } endFrame && endFrame > marker.Frame
            ? TimelineGeometry.FormatTimecodeFull(endFrame, fps, dropFrame)
            : null;
        string timeLabel = MarkerCardText.FormatRange(start, end);

        // Only detected kinds get a kind label in the caption and in the spoken name. Manual
        // markers show the timecode alone.
        string? kindLabel = isDetectedKind ? MarkerCardText.KindLabel(name, MarkerPalette.KindDisplayName(marker.Kind)) : null;
        TextBlock caption = new()
        {
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        };
        caption.Inlines.Add(new Run { Text = timeLabel, FontFamily = AppTheme.FontFamily.Mono });
        if (kindLabel is not null)
        {
            caption.Inlines.Add(new Run { Text = " · " + kindLabel });
        }

        string? noteDetail = MarkerPalette.DistinctNote(marker);

        Button editButton = new()
        {
            Content = "Edit",
            FontSize = 11,
            Padding = AppTheme.Padding.XsXxs,
            Background = null,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(editButton, "Edit " + name);
        ToolTipService.SetToolTip(editButton, "Edit marker name, color and comments");
        Motion.AttachHoverFill(editButton);
        // Fire-and-forget. EditMarkerAsync looks the marker up again by id when it runs.
        editButton.Click += (_, _) => _ = EditMarkerAsync(marker.Id);

        Button deleteButton = new()
        {
            Content = FluentPath.At(Icons.Delete, 14, AppTheme.Text.TertiaryBrush),
            Padding = AppTheme.Padding.Xs,
            Background = null,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(deleteButton, "Delete " + name);
        ToolTipService.SetToolTip(deleteButton, "Delete marker");
        Motion.AttachHoverFill(deleteButton);
        deleteButton.Click += (_, _) => DeleteMarker(marker.Id);

        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0,
            IsHitTestVisible = false,
            OpacityTransition = Motion.Scalar(Motion.Hover),
        };
        actions.Children.Add(editButton);
        actions.Children.Add(deleteButton);

        // The score and the hover actions share one cell.
        Grid scoreHost = new() { VerticalAlignment = VerticalAlignment.Center };
        TextBlock? scoreText = MarkerPalette.BuildScoreText(marker.Score);
        if (scoreText is not null)
        {
            scoreText.HorizontalAlignment = HorizontalAlignment.Right;
            scoreText.OpacityTransition = Motion.Scalar(Motion.Hover);
            scoreHost.Children.Add(scoreText);
        }
        // The actions are added after the score, so they sit above it in the shared cell.
        scoreHost.Children.Add(actions);

        Grid titleBlock = new() { ColumnSpacing = 8 };
        titleBlock.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleBlock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(scoreHost, 1);
        titleBlock.Children.Add(nameText);
        titleBlock.Children.Add(scoreHost);

        Grid rowGrid = new()
        {
            ColumnSpacing = 8,
            RowSpacing = 2,
        };
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rowGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(glyph, 0);
        Grid.SetColumn(titleBlock, 1);
        Grid.SetColumn(caption, 1);
        Grid.SetRow(caption, 1);
        rowGrid.Children.Add(glyph);
        rowGrid.Children.Add(titleBlock);
        rowGrid.Children.Add(caption);

        // Optional note line beneath the caption; skipped when there is no distinct note.
        if (noteDetail is not null)
        {
            rowGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock note = new()
            {
                Text = noteDetail,
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            };
            Grid.SetColumn(note, 1);
            Grid.SetRow(note, 2);
            rowGrid.Children.Add(note);
        }

        // The card is the Border itself. MarkerCard changes its background and border brushes, and
        // the transition animates background changes.
        Border border = new()
        {
            Child = rowGrid,
            Background = AppTheme.Background.RaisedBrush,
            BorderBrush = TransparentBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            Padding = AppTheme.Padding.SmMdSm,
            BackgroundTransition = new BrushTransition { Duration = Motion.Effective(Motion.Hover) },
        };

        var card = new MarkerCard(border, actions, scoreText);
        // Registered by id, so ApplyCurrentMarker can find the card. A later marker with the same
        // id replaces the earlier entry.
        _markerCards[marker.Id] = card;

        // One card reads as one control, spoken once with its full label.
        var nameParts = new List<string> { name };
        if (isDetectedKind)
        {
            nameParts.Add(MarkerPalette.KindDisplayName(marker.Kind));
        }
        string? scorePart = MarkerPalette.FormatScore(marker.Score);
        if (scorePart is not null)
        {
            nameParts.Add(scorePart);
        }
        nameParts.Add("at " + timeLabel);
        // The parts are joined with ", " in this order: name, kind (detected kinds only),
        // formatted score when there is one, then "at " and the time label.
        AutomationProperties.SetName(border, string.Join(", ", nameParts));
        ToolTipService.SetToolTip(border, MarkerPalette.FormatTooltip(marker, fps, dropFrame) + "\nClick to seek. Double-click to edit.");

        border.PointerEntered += (_, _) => card.SetHovered(true);
        border.PointerExited += (_, _) => card.SetHovered(false);
        border.PointerCanceled += (_, _) => card.SetHovered(false);
        border.GotFocus += (_, _) => card.SetFocused(true);
        border.LostFocus += (_, _) => card.SetFocused(false);

        // Presses on Edit/Delete must not seek.
        border.PointerPressed += (_, e) =>
        {
            if (FindAncestor<Button>(e.OriginalSource as DependencyObject) is not null)
            {
                return;
            }
            // For a mouse, only the left button seeks. Touch and pen presses always seek.
            if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse
                && !e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
            {
                return;
            }
            SeekRequested?.Invoke(this, marker.Frame);
        };

        // Double-click on the card body opens the edit dialog.
        border.DoubleTapped += (_, e) =>
        {
            if (FindAncestor<Button>(e.OriginalSource as DependencyObject) is not null)
            {
                // Bubbled from Edit/Delete, which handle their own clicks.
                return;
            }
            _ = EditMarkerAsync(marker.Id);
            e.Handled = true;
        };

        return border;
    }

    /// <summary>
    /// Size passed to BuildGlyph for each card's marker glyph.
    /// </summary>
    private const double MarkerGlyphSize = 10;

    private void DeleteMarker(string markerId)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null)
        {
            return;
        }

        // The card is not removed here. The list changes only when RenderMarkers next runs.
        EditResult result = EditCommands.RemoveMarker(session, markerId);
        if (!result.Ok)
        {
            ErrorBar.Message = result.Error ?? "Could not delete marker.";
            ErrorBar.IsOpen = true;
            return;
        }

        TimelineEdited?.Invoke(this, EventArgs.Empty);
    }

    private async Task EditMarkerAsync(string markerId)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null)
        {
            return;
        }

        // The marker is looked up fresh by id, because the card's click handler can outlive the
        // marker. A missing marker is a quiet no-op.
        Marker? marker = session.ActiveTimeline.Markers.FirstOrDefault(m => m.Id == markerId);
        if (marker is null)
        {
            return;
        }

        MarkerEdit? edit = await MarkerPalette.ShowEditDialogAsync(
            XamlRoot,
            marker.Name,
            marker.Color,
            marker.Note,
            marker.Frame,
            session.ActiveTimeline.Fps,
            session.ActiveTimeline.UsesDropFrame);
        // A null result means the dialog was cancelled, and nothing changes.
        if (edit is null)
        {
            return;
        }

        // Passes the name, color and note from the dialog. The other arguments are fixed values.
        EditResult result = EditCommands.UpdateMarker(session, markerId, null, edit.Name, edit.ColorHex, edit.Note);
        if (!result.Ok)
        {
            ErrorBar.Message = result.Error ?? "Could not edit marker.";
            ErrorBar.IsOpen = true;
            return;
        }

        TimelineEdited?.Invoke(this, EventArgs.Empty);
    }

    private void ApplySurface()
    {
        // A search is active only on the Transcript tab with a non-blank query and a non-empty
        // index. It decides whether an empty list reads as "no match".
        bool searchActive = _transcriptMode && !string.IsNullOrWhiteSpace(SearchBox.Text) && _vm is not null && !_vm.IsEmpty;
        bool hasRows = _vm is not null && !_vm.IsEmpty && _vm.VisibleRows.Count > 0;
        ProjectSession? session = AppSession.Current.Session;
        List<Marker> markers = session?.ActiveTimeline.Markers ?? new List<Marker>();
        int markerCount = markers.Count;
        // Counted from the session's markers, not from _markerCards, so this holds even before the
        // marker list has been rebuilt.
        bool hasVisibleMarkers = markers.Count(MarkerPalette.MatchesActiveFilter) > 0;
        TranscriptIndexAvailability availability = session is null
            ? TranscriptIndexAvailability.NoSpeechMedia
            : TranscriptIndexViewModel.Classify(session);
        bool canClearTranscript = session is not null && availability == TranscriptIndexAvailability.Cached;

        SearchBox.Visibility = _transcriptMode ? Visibility.Visible : Visibility.Collapsed;
        TranscriptActions.Visibility = _transcriptMode ? Visibility.Visible : Visibility.Collapsed;
        TranscriptClearBtn.IsEnabled = canClearTranscript;
        TranscriptClearBtn.Opacity = canClearTranscript ? 1 : 0.55;
        MarkerClearBtn.Visibility = !_transcriptMode ? Visibility.Visible : Visibility.Collapsed;
        // The chips stay visible when there are no markers but a filter other than All is set, so
        // the user can still reset it.
        MarkerFilterChipsSlot.Visibility = !_transcriptMode && (markerCount > 0 || MarkerPalette.ActiveFilter != MarkerKindFilter.All)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Transcript empty states, in priority order: rows to show, a search with no match, no
        // media, a Ready cache that maps onto none of the clips, and otherwise no transcript yet.
        if (_transcriptMode)
        {
            EmptyIcon.Icon = Icons.DocumentText;
            EmptyActionBtn.Content = "Open Captions";
            AutomationProperties.SetName(EmptyActionBtn, "Open Captions to generate transcript");
            ToolTipService.SetToolTip(EmptyActionBtn, "Switch to Captions and generate a transcript");
            TranscriptScroll.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            MarkersScroll.Visibility = Visibility.Collapsed;
            if (hasRows)
            {
                EmptyState.Visibility = Visibility.Collapsed;
                return;
            }

            EmptyState.Visibility = Visibility.Visible;
            if (searchActive)
            {
                EmptyTitle.Text = "No matching sentences";
                EmptyBody.Text = "Try a different search.";
                EmptyActionBtn.Visibility = Visibility.Collapsed;
                return;
            }

            if (availability == TranscriptIndexAvailability.NoSpeechMedia)
            {
                EmptyTitle.Text = "No speech on the timeline";
                EmptyBody.Text = "Add video or audio with a soundtrack, then generate a transcript from Captions.";
                EmptyActionBtn.Visibility = Visibility.Visible;
                return;
            }

            if (availability == TranscriptIndexAvailability.Cached)
            {
                EmptyTitle.Text = "No spoken words in the current cuts";
                EmptyBody.Text = "A transcript is cached, but none of it maps onto the clips on the timeline.";
                EmptyActionBtn.Visibility = Visibility.Collapsed;
                return;
            }

            EmptyTitle.Text = "No transcript yet";
            EmptyBody.Text = "Generate one from the Captions tab. Index reads that transcript; it does not transcribe on its own.";
            EmptyActionBtn.Visibility = Visibility.Visible;
            return;
        }

        // Markers empty states, in order: markers pass the filter, markers exist but the filter
        // hides them all, and no markers at all.
        TranscriptScroll.Visibility = Visibility.Collapsed;
        MarkersScroll.Visibility = hasVisibleMarkers ? Visibility.Visible : Visibility.Collapsed;
        if (hasVisibleMarkers)
        {
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyState.Visibility = Visibility.Visible;
        if (markerCount > 0 && MarkerPalette.ActiveFilter != MarkerKindFilter.All)
        {
            EmptyIcon.Icon = Icons.Filter;
            EmptyTitle.Text = "No " + MarkerPalette.FilterFullName(MarkerPalette.ActiveFilter).ToLowerInvariant();
            // markerCount is the total on the timeline. Example: 5 markers that all fail the
            // filter read "The filter hides the 5 other markers on this timeline."
            EmptyBody.Text = markerCount == 1
                ? "The filter hides the 1 other marker on this timeline."
                : $"The filter hides the {markerCount} other markers on this timeline.";
            EmptyActionBtn.Content = "Show all markers";
            AutomationProperties.SetName(EmptyActionBtn, "Show all markers");
            ToolTipService.SetToolTip(EmptyActionBtn, "Reset marker filter to show all kinds");
            EmptyActionBtn.Visibility = Visibility.Visible;
            return;
        }

        EmptyIcon.Icon = Icons.Diamond;
        EmptyTitle.Text = "No markers on this timeline";
        EmptyBody.Text = "Mark a moment at the playhead (M), or let Edit → Detect Moments find shot cuts, audio peaks and look-alike frames.";
        EmptyActionBtn.Content = "Add marker";
        AutomationProperties.SetName(EmptyActionBtn, "Add a marker at the playhead");
        ToolTipService.SetToolTip(EmptyActionBtn, "Add a marker at the playhead (M)");
        // Adding needs a session, so without one the button is hidden.
        EmptyActionBtn.Visibility = session is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RenderTranscript()
    {
        // Every row, chip and lookup entry is rebuilt from VisibleRows. Old chips are dropped with
        // their handlers.
        TranscriptHost.Children.Clear();
        _chips.Clear();
        _rowElements.Clear();
        if (_vm is null || _vm.IsEmpty)
        {
            return;
        }

        foreach (TranscriptIndexRow row in _vm.VisibleRows)
        {
            // One line per sentence: a timecode button, then the optional speaker
            // and the wrapped word chips.
            TranscriptIndexRow captured = row;
            bool hasSpeaker = !string.IsNullOrWhiteSpace(row.Speaker);

            string time = TimelineGeometry.FormatTimecodeFull(row.StartFrame, _vm.Fps, _vm.DropFrame);

            Button timeButton = new()
            {
                Content = new TextBlock
                {
                    Text = time,
                    FontFamily = AppTheme.FontFamily.Mono,
                    FontSize = 11,
                    Foreground = AppTheme.Text.TertiaryBrush,
                },
                MinWidth = 0,
                MinHeight = 0,
                Padding = AppTheme.Padding.Xxs,
                Margin = hasSpeaker ? AppTheme.Padding.None : AppTheme.Padding.TopXxs,
                Background = TransparentBrush,
                BorderThickness = new Thickness(0),
                CornerRadius = AppTheme.CornerRadius.Xs,
                VerticalAlignment = VerticalAlignment.Top,
                AllowFocusOnInteraction = false,
            };
            AutomationProperties.SetName(timeButton, "Select sentence at " + time);
            ToolTipService.SetToolTip(timeButton, "Select this sentence. Shift-click to extend the selection.");
            timeButton.Click += (_, _) =>
            {
                bool isShiftHeld = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
                OnRowSelect(captured, isShiftHeld);
            };

            WordWrapPanel rowPanel = new();
            foreach (TimelineWord word in row.Words)
            {
                var chip = new WordChip(word, OnWordClick);
                _chips[word.Index] = chip;
                rowPanel.Children.Add(chip.Root);
            }

            StackPanel segmentCol = new() { Spacing = 0 };
            if (hasSpeaker)
            {
                segmentCol.Children.Add(new TextBlock
                {
                    Text = row.Speaker,
                    FontSize = 11,
                    Foreground = AppTheme.Text.TertiaryBrush,
                    Margin = AppTheme.Padding.LeftXxs,
                    Padding = AppTheme.Padding.TopXxs,
                });
            }
            segmentCol.Children.Add(rowPanel);

            Grid line = new() { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(timeButton, 0);
            Grid.SetColumn(segmentCol, 1);
            line.Children.Add(timeButton);
            line.Children.Add(segmentCol);

            AutomationProperties.SetName(line, row.Text);
            TranscriptHost.Children.Add(line);
            // Keyed by the first word index, which the Enter search handler uses to find the
            // matching row.
            _rowElements[row.FirstWordIndex] = line;
        }
    }

    private void OnWordClick(TimelineWord word, bool extend)
    {
        // The flag is consumed by exactly one click, so the Click that ends a drag neither resets
        // the selection nor seeks.
        if (_suppressNextWordClick)
        {
            _suppressNextWordClick = false;
            return;
        }

        // Shift extends the range only when an anchor exists. Without one the shift-click starts a
        // new single-word selection. Example: anchor 5 and shift-click on word 2 give range 2..5.
        if (extend && _anchorWord is not null)
        {
            _extentWord = word.Index;
        }
        else
        {
            _anchorWord = word.Index;
            _extentWord = word.Index;
        }

        ApplyWordChrome();
        UpdateSelectionChrome();
        // Only a word with a non-negative start frame triggers a seek, though the selection is
        // updated either way.
        if (word.StartFrame >= 0)
        {
            SeekRequested?.Invoke(this, word.StartFrame);
        }
    }

    private void OnRowSelect(TranscriptIndexRow row, bool extend)
    {
        if (extend && _anchorWord is int anchor)
        {
            // Extends to the far end of the row relative to the anchor. Example: with anchor 10,
            // row 3–7 sets the extent to 3 (range 3..10), and row 12–15 sets it to 15 (range
            // 10..15).
            _extentWord = row.LastWordIndex >= anchor ? row.LastWordIndex : row.FirstWordIndex;
        }
        else
        {
            _anchorWord = row.FirstWordIndex;
            _extentWord = row.LastWordIndex;
        }

        ApplyWordChrome();
        UpdateSelectionChrome();
        // As with words, a row with a negative start frame selects but does not seek.
        if (row.StartFrame >= 0)
        {
            SeekRequested?.Invoke(this, row.StartFrame);
        }
    }

    private void ApplyWordChrome()
    {
        // The view model reports the word under the playhead. With no view model or no such word,
        // no chip is drawn as active.
        int? activeIndex = _vm?.ActiveWordAtFrame(_playheadFrame)?.Index;
        int? low = null;
        int? high = null;
        if (_anchorWord is int anchor && _extentWord is int extent)
        {
            low = Math.Min(anchor, extent);
            high = Math.Max(anchor, extent);
        }

        foreach ((int index, WordChip chip) in _chips)
        {
            // Example: anchor 9 and extent 4 select chips 4 through 9 inclusive. Chips outside the
            // visible rows have no entry, so they are never painted.
            bool selected = low is int lo && high is int hi && index >= lo && index <= hi;
            chip.Apply(index == activeIndex, selected, _selectedFill);
        }
    }

    private void UpdateSelectionChrome()
    {
        int selectedCount = 0;
        // Counts the words of the index that fall inside the range, not the span of indices, so
        // gaps in numbering do not add to the total. Example: anchor 3 and extent 7 give 5 only if
        // words 3–7 all exist.
        if (_vm is not null && _anchorWord is int anchor && _extentWord is int extent)
        {
            int low = Math.Min(anchor, extent);
            int high = Math.Max(anchor, extent);
            foreach (TimelineWord word in _vm.Words)
            {
                if (word.Index >= low && word.Index <= high)
                {
                    selectedCount++;
                }
            }
        }

        CutBtn.IsEnabled = _transcriptMode && selectedCount > 0;
        CutBtn.Opacity = CutBtn.IsEnabled ? 1 : 0.55;
        // Cut and the selection bar show only on the Transcript tab. Switching tabs hides them
        // without clearing the selection.
        bool showBar = _transcriptMode && selectedCount > 0;
        SelectionBar.Visibility = showBar ? Visibility.Visible : Visibility.Collapsed;
        if (showBar)
        {
            SelectionCountText.Text = selectedCount == 1 ? "1 word selected" : $"{selectedCount} words selected";
            // Select all is enabled only without a query, matching the check in SelectAllWords.
            bool canSelectAll = _vm is not null && !_vm.IsEmpty && string.IsNullOrWhiteSpace(SearchBox.Text);
            SelectAllBtn.IsEnabled = canSelectAll;
            SelectAllBtn.Opacity = canSelectAll ? 1 : 0.55;
        }
    }

    private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        // The start element itself is tested first. A null start returns null, which lets callers
        // pass an OriginalSource that may not be a DependencyObject.
        for (DependencyObject? current = start; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }
}
