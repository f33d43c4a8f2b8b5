/*
 * Fills a XAML-declared pane with either transcript sentence rows or the active timeline's
 * markers, and switches which surface or empty state is visible. SetActive, NotifySessionChanged
 * and Loaded all go through ReloadAsync. It reuses the loaded view model unless _dirty is set;
 * otherwise it classifies the session, loads the cached transcript, and re-renders. A generation
 * counter lets a newer load supersede an older one still awaiting. Word clicks keep an
 * anchor/extent index range that ApplyWordChrome paints together with the playhead word. Cuts and
 * marker edits change the session, then raise TimelineEdited rather than re-rendering here.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Windows.UI.Core;

namespace Dalrenor.App.Controls;

// The searchable Transcript / Markers surface. Transcript mode: plain text, one
// sentence per row with its start timecode, the live word highlighted as playback
// crosses it, click-a-word-to-select / shift-extend to cut-select a range, Cut
// out (the plan → apply loop). Markers mode: the timeline's markers, sorted by
// time, click to seek, double-click to edit.
//
// This control indexes an EXISTING transcript — the Captions tab generates one,
// Mark Silence lays markers. It never transcribes or detects silence itself.
//
// The pieces are declared in XAML and this code only fills, re-points, and
// Visibility-switches them.
public sealed partial class TranscriptIndexControl : UserControl
{
    // The constant, low-alpha AppTheme.Accent.Timecode selection fill — built once.
    private readonly SolidColorBrush _selectedFill;

    /// <summary>
    /// Null when there is no session, the transcript is not Ready, or a load failed; every render
    /// path treats null as nothing to show.
    /// </summary>
    private TranscriptIndexViewModel? _vm;
    /// <summary>
    /// Gates reloads from Loaded, NotifySessionChanged and playhead chrome updates; turning the
    /// pane off only clears this flag.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Bumped once per full load. Async continuations and the busy timer compare their captured
    /// copy, so results from a superseded load are dropped.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Last playhead frame, kept even while inactive so chrome is right when the pane is next
    /// shown.
    /// </summary>
    private int _playheadFrame;

    // Word-index cut range (inclusive), anchor + extent like a text selection.
    private int? _anchorWord;
    /// <summary>
    /// Set together by OnWordClick and cleared together by ApplyCut and reload, so a selection
    /// exists only when both hold a value.
    /// </summary>
    private int? _extentWord;

    // Word index → its clickable chip, for cheap per-tick active-word chrome.
    private readonly Dictionary<int, WordChip> _chips = new();

    // Sentence first-word index → its row element, for search → scroll-to-match.
    private readonly Dictionary<int, FrameworkElement> _rowElements = new();

    /// <summary>
    /// Replaced on every ScheduleBusy; HideBusy stops whichever timer is current.
    /// </summary>
    private DispatcherQueueTimer? _busyTimer;
    /// <summary>
    /// Starts true so the first activation does a full load instead of the fast path.
    /// </summary>
    private bool _dirty = true;
    private bool _transcriptMode = true;

    /// <summary>
    /// Carries a frame number: a marker's frame, a word's start frame, or a search row's start
    /// frame.
    /// </summary>
    public event EventHandler<int>? SeekRequested;
    /// <summary>
    /// Raised after a successful cut, marker delete or marker edit; this control does not redraw
    /// itself after those changes.
    /// </summary>
    public event EventHandler? TimelineEdited;
    public event EventHandler? OpenCaptionsRequested;

    public TranscriptIndexControl()
    {
        var fill = AppTheme.Accent.Timecode;
        // Alpha is 255 × 0.25 = 63.75, which rounds to 64; the clamp keeps it in byte range.
        _selectedFill = new SolidColorBrush(Windows.UI.Color.FromArgb(
            (byte)Math.Clamp((int)Math.Round(255 * 0.25), 0, 255), fill.R, fill.G, fill.B));
        InitializeComponent();
        // Only an active pane reloads on load; the returned task is deliberately discarded.
        Loaded += (_, _) => { if (_active) _ = ReloadAsync(); };
    }

    /// <summary>Showing the pane re-pulls the shared transcript (the Captions tab owns it).</summary>
    public void SetActive(bool active)
    {
        _active = active;
        if (active)
        {
            // Each activation calls reload, which takes the cheap path when nothing is dirty.
            _ = ReloadAsync();
        }
    }

    /// <summary>A session open/close/dirty change: forget the pulled transcript.</summary>
    public void NotifySessionChanged()
    {
        // Marked dirty even when inactive, so the next SetActive(true) re-pulls instead of reusing
        // the old view model.
        _dirty = true;
        if (_active)
        {
            _ = ReloadAsync();
        }
    }

    /// <summary>The playhead frame — re-stamps active-word chrome only.</summary>
    public void SetPlayheadFrame(int frame)
    {
        // Early-out skips repainting every chip when the frame has not moved between ticks.
        if (_playheadFrame == frame)
        {
            return;
        }
        _playheadFrame = frame;
        // With no view model there are no chips to repaint, so only the stored frame changes.
        if (_active && _vm is not null)
        {
            ApplyWordChrome();
        }
    }

    private async Task ReloadAsync()
    {
        var session = AppSession.Current.Session;
        if (session is null)
        {
            // With no session, RenderAll(null) clears both hosts and ApplySurface shows the
            // NoSpeech empty state.
            _vm = null;
            RenderAll(null);
            return;
        }

        if (!_dirty && _vm is not null)
        {
            // Fast path: the transcript rows are kept as rendered, but markers are rebuilt because
            // they can change without the transcript being dirty.
            RenderMarkers(session);
            ApplySurface();
            ApplyWordChrome();
            return;
        }

        // This load's generation; ScheduleBusy captures the same value.
        var gen = ++_generation;
        ScheduleBusy();
        try
        {
            var availability = TranscriptIndexViewModel.Classify(session);
            TranscriptIndexViewModel? loaded = null;
            // Only a Ready session loads anything. Other availabilities leave _vm null, and
            // ApplySurface then picks the empty-state text from the availability.
            if (availability == TranscriptIndexAvailability.Ready)
            {
                // ConfigureAwait(true) resumes on the UI thread, which the following lines need
                // because they touch controls.
                loaded = await TranscriptIndexViewModel.LoadCachedAsync(session).ConfigureAwait(true);
            }
            // A newer reload began during the await; that newer one renders and hides the busy
            // overlay, so this one just stops.
            if (gen != _generation)
            {
                return;
            }
            _vm = loaded;
            // Reapplies whatever is already typed so the new view model filters the same way the
            // search box shows.
            _vm?.SetSearchQuery(SearchBox.Text);
            _dirty = false;

            // A selection's word indexes are only meaningful within one transcript;
            // a reload (new transcript) invalidates it.
            if (_anchorWord is int anchor && loaded is not null
                && loaded.Words.All(w => w.Index != anchor))
            {
                // Only the anchor is checked; when it is found in the new word list both indexes
                // are kept as they were.
                _anchorWord = null;
                _extentWord = null;
            }

            RenderAll(session);
        }
        catch (Exception ex)
        {
            if (gen != _generation)
            {
                // A stale failure is ignored so it cannot overwrite a newer load's result.
                return;
            }
            _vm = null;
            // Leave the pane dirty so the next tab activation tries again rather than
            // showing a sticky error forever.
            _dirty = true;
            // Renders the empty state first, then opens the error bar over it.
            RenderAll(session);
            ErrorBar.Message = ex.Message;
            ErrorBar.IsOpen = true;
        }
        finally
        {
            if (gen == _generation)
            {
                // Only the newest load hides the overlay; an older load finishing later must not
                // hide a ring that a running load still needs.
                HideBusy();
            }
        }
    }

    // -- Busy affordance: indeterminate ring behind a light scrim after 200 ms.

    private void ScheduleBusy()
    {
        // Stopping the previous timer prevents an older tick from showing the ring after its load
        // has finished.
        _busyTimer?.Stop();
        _busyTimer = DispatcherQueue.CreateTimer();
        _busyTimer.Interval = TimeSpan.FromMilliseconds(200);
        _busyTimer.IsRepeating = false;
        // If the load finishes within 200 ms, HideBusy stops the timer first and the overlay never
        // appears; a tick from an outdated generation does nothing.
        var gen = _generation;
        _busyTimer.Tick += (_, _) =>
        {
            if (gen == _generation)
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

    // -- Mode / search / cut inputs --

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement fe && fe.Tag is string tag))
        {
            return;
        }
        // Any tag other than "Markers" selects transcript mode.
        _transcriptMode = tag != "Markers";
        // Both toggles are set explicitly so exactly one of the pair shows as checked.
        TranscriptModeBtn.IsChecked = _transcriptMode;
        MarkersModeBtn.IsChecked = !_transcriptMode;
        ApplySurface();
        if (!_transcriptMode)
        {
            // Markers are rebuilt from the live session on entering Markers mode; returning to
            // Transcript reuses the rows already rendered.
            RenderMarkers(AppSession.Current.Session);
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_vm is null)
        {
            // Typing before a load is not lost: the reload applies SearchBox.Text when the view
            // model arrives.
            return;
        }
        _vm.SetSearchQuery(SearchBox.Text);
        // Visible rows depend on the query, and rebuilding recreates every chip, so surface and
        // chrome must be reapplied after it.
        RenderTranscript();
        ApplySurface();
        ApplyWordChrome();
    }

    private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
        {
            return;
        }
        // Enter is consumed even with no view model, so it never reaches other handlers.
        e.Handled = true;
        if (_vm is null)
        {
            return;
        }
        // The view model keeps its own result cursor; null means nothing to move to.
        var row = _vm.MoveToNextSearchResult();
        if (row is null)
        {
            return;
        }
        // Rows are keyed by first word index from the last render; a row not currently rendered is
        // simply not scrolled to, but the seek still happens.
        if (_rowElements.TryGetValue(row.FirstWordIndex, out var rowElement))
        {
            rowElement.StartBringIntoView();
        }
        SeekRequested?.Invoke(this, row.StartFrame);
    }

    private void EmptyAction_Click(object sender, RoutedEventArgs e)
    {
        OpenCaptionsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Cut_Click(object sender, RoutedEventArgs e)
    {
        ApplyCut();
    }

    // Plan the cut over the selected word range, then apply it to the session.
    private void ApplyCut()
    {
        var session = AppSession.Current.Session;
        // A cut needs a session, a loaded transcript and a complete selection; otherwise the click
        // does nothing.
        if (session is null || _vm is null || _anchorWord is not int a || _extentWord is not int b)
        {
            return;
        }
        try
        {
            // Indexes go in click order, so a may be greater than b; for example, an anchor of 9
            // and an extent of 3 are passed as 9, 3.
            var plan = _vm.CreateCutPlan(a, b, CutAggressiveness.Balanced);
            var result = plan.ApplyTo(session);
            if (!result.Ok)
            {
                // On failure the selection is kept so the user can adjust it and retry.
                ErrorBar.Message = result.Error ?? "Cut failed.";
                ErrorBar.IsOpen = true;
                return;
            }
            ErrorBar.IsOpen = false;
            _anchorWord = null;
            _extentWord = null;
            // Dirty makes the next reload re-pull the transcript against the edited timeline;
            // nothing is redrawn here.
            _dirty = true;
            TimelineEdited?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorBar.Message = ex.Message;
            ErrorBar.IsOpen = true;
        }
    }

    // -- Rendering --

    private void RenderAll(ProjectSession? session)
    {
        // Order matters: surface visibility reads VisibleRows, chrome paints the chips just
        // created, and the cut button reflects the post-reload selection.
        RenderTranscript();
        RenderMarkers(session);
        ApplySurface();
        ApplyWordChrome();
        UpdateCutEnabled();
    }

    private void RenderTranscript()
    {
        TranscriptHost.Children.Clear();
        // Both lookup maps are cleared with the visual children so chrome and search never touch
        // chips or rows that were removed.
        _chips.Clear();
        _rowElements.Clear();
        if (_vm is null || _vm.IsEmpty)
        {
            return;
        }
        // Only the rows the view model exposes as visible are built; a zero count leaves the host
        // empty and ApplySurface shows an empty state.
        foreach (var row in _vm.VisibleRows)
        {
            var timecode = new TextBlock
            {
                Text = TimelineGeometry.FormatTimecodeFull(row.StartFrame, _vm.Fps, _vm.DropFrame),
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 8, 0)
            };
            AutomationProperties.SetName(timecode, "Sentence time " + timecode.Text);

            var words = new WordWrapPanel();
            foreach (var word in row.Words)
            {
                var chip = new WordChip(word, OnWordClick);
                // Keyed by word index; a repeated index would keep only the last chip.
                _chips[word.Index] = chip;
                words.Children.Add(chip.Root);
            }

            var textColumn = new StackPanel { Spacing = 2 };
            if (!string.IsNullOrWhiteSpace(row.Speaker))
            {
                textColumn.Children.Add(new TextBlock
                {
                    Text = row.Speaker,
                    FontSize = 11,
                    Foreground = AppTheme.Text.TertiaryBrush
                });
            }
            textColumn.Children.Add(words);

            var grid = new Grid { ColumnSpacing = 6 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(timecode, 0);
            Grid.SetColumn(textColumn, 1);
            grid.Children.Add(timecode);
            grid.Children.Add(textColumn);
            // The row's accessible name is the whole sentence, while each chip carries its own
            // word.
            AutomationProperties.SetName(grid, row.Text);

            TranscriptHost.Children.Add(grid);
            // Keyed by the sentence's first word index, the same key a search result row carries.
            _rowElements[row.FirstWordIndex] = grid;
        }
    }

    private void RenderMarkers(ProjectSession? session)
    {
        MarkersHost.Children.Clear();
        // With no session the list is empty, so the 30 fps fallback below is never used for a row.
        var markers = session?.ActiveTimeline.Markers
            .OrderBy(m => m.Frame).ToList() ?? new List<Marker>();
        var fps = session?.ActiveTimeline.Fps ?? 30;
        foreach (var marker in markers)
        {
            MarkersHost.Children.Add(BuildMarkerRow(marker, fps,
                session?.ActiveTimeline.UsesDropFrame ?? false));
        }
    }

    private FrameworkElement BuildMarkerRow(Marker marker, int fps, bool dropFrame)
    {
        // A 12×12 diamond from four points, filled with the marker's palette brush.
        var swatch = new Microsoft.UI.Xaml.Shapes.Polygon
        {
            Points = new PointCollection
            {
                new Windows.Foundation.Point(6, 0), new Windows.Foundation.Point(12, 6),
                new Windows.Foundation.Point(6, 12), new Windows.Foundation.Point(0, 6)
            },
            Fill = MarkerBrush(marker.Color),
            VerticalAlignment = VerticalAlignment.Center
        };
        var name = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(marker.Name) ? "Marker" : marker.Name!,
            FontSize = 14,
            Foreground = AppTheme.Text.PrimaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        var timecode = new TextBlock
        {
            Text = TimelineGeometry.FormatTimecodeFull(marker.Frame, fps, dropFrame),
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Explicit per-row controls, not only a double-click. Edit and Delete are real
        // buttons so the same affordances are obvious and screen-reader reachable;
        // double-click on the row remains as a power-user shortcut.
        var edit = new Button
        {
            Content = "Edit",
            FontSize = 11,
            Padding = new Microsoft.UI.Xaml.Thickness(4, 2, 4, 2),
            Background = null,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(edit, "Edit " + name.Text);
        ToolTipService.SetToolTip(edit, "Edit marker name, color and comments");
        Shared.Motion.AttachHoverFill(edit);
        // Captures the id, not the marker, so the edit looks the marker up fresh in the session.
        edit.Click += (_, _) => _ = EditMarkerAsync(marker.Id);

        var delete = new Button
        {
            Content = Shared.FluentPath.At(Shared.Icons.Delete, 14, AppTheme.Text.TertiaryBrush),
            Padding = new Microsoft.UI.Xaml.Thickness(4),
            Background = null,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0)
        };
        AutomationProperties.SetName(delete, "Delete " + name.Text);
        ToolTipService.SetToolTip(delete, "Delete marker");
        Shared.Motion.AttachHoverFill(delete);
        delete.Click += (_, _) => DeleteMarker(marker.Id);

        var info = new StackPanel { Spacing = 2 };
        info.Children.Add(name);
        info.Children.Add(timecode);
        if (!string.IsNullOrWhiteSpace(marker.Note))
        {
            info.Children.Add(new TextBlock
            {
                Text = marker.Note,
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(edit);
        actions.Children.Add(delete);

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(swatch, 0);
        Grid.SetColumn(info, 1);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(swatch);
        grid.Children.Add(info);
        grid.Children.Add(actions);

        var row = new Border
        {
            Child = grid,
            Background = AppTheme.Background.RaisedBrush,
            BorderBrush = AppTheme.Border.SubtleBrush,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
            Padding = new Microsoft.UI.Xaml.Thickness(8, 6, 8, 6)
        };
        AutomationProperties.SetName(row, name.Text + " at " + timecode.Text);
        ToolTipService.SetToolTip(row, "Seek to this marker. Double-click to edit.");

        // Click = seek.
        row.PointerPressed += (_, e) =>
        {
            // Let the action buttons own their own clicks.
            if (e.OriginalSource is DependencyObject src && FindAncestor<Button>(src) is not null)
            {
                // A press inside Edit or Delete is left to that button instead of also seeking.
                return;
            }
            // Seeks to the frame captured when the row was built.
            SeekRequested?.Invoke(this, marker.Frame);
        };
        row.DoubleTapped += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject src && FindAncestor<Button>(src) is not null)
            {
                return;
            }
            // A double-click also delivers its presses to PointerPressed, so the row seeks before
            // the editor opens.
            _ = EditMarkerAsync(marker.Id);
            e.Handled = true;
        };
        return row;
    }

    private void DeleteMarker(string markerId)
    {
        var session = AppSession.Current.Session;
        if (session is null)
        {
            return;
        }
        // The marker is removed by id; the row stays until the host reacts to TimelineEdited.
        var result = EditCommands.RemoveMarker(session, markerId);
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
        var session = AppSession.Current.Session;
        if (session is null)
        {
            return;
        }
        // The marker may have been removed since the row was built; a missing id returns silently.
        var marker = session.ActiveTimeline.Markers.FirstOrDefault(m => m.Id == markerId);
        if (marker is null)
        {
            return;
        }
        // The dialog is given the marker's current name, color, note, frame and the timeline's fps
        // and drop-frame flag.
        var edit = await MarkerPalette.ShowEditDialogAsync(
            XamlRoot, marker.Name, marker.Color, marker.Note,
            marker.Frame, session.ActiveTimeline.Fps, session.ActiveTimeline.UsesDropFrame);
        if (edit is null)
        {
            // A null result means nothing is written to the session.
            return; // cancelled
        }
        var result = EditCommands.UpdateMarker(session, markerId, null, edit.Name, edit.ColorHex, edit.Note);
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
        // Searching counts only in transcript mode, with non-blank text and a loaded, non-empty
        // view model.
        var searching = _transcriptMode
            && !string.IsNullOrWhiteSpace(SearchBox.Text)
            && _vm is not null && !_vm.IsEmpty;
        // Requires at least one visible row, so a search with no hits falls through to the empty
        // state.
        var hasTranscript = _vm is not null && !_vm.IsEmpty && _vm.VisibleRows.Count > 0;
        var session = AppSession.Current.Session;
        var hasMarkers = session is not null && session.ActiveTimeline.Markers.Count > 0;
        // Availability is re-classified on every call; no session is treated as NoSpeech.
        var availability = session is null
            ? TranscriptIndexAvailability.NoSpeech
            : TranscriptIndexViewModel.Classify(session);

        SearchBox.Visibility = _transcriptMode ? Visibility.Visible : Visibility.Collapsed;
        CutBtn.Visibility = _transcriptMode ? Visibility.Visible : Visibility.Collapsed;

        if (_transcriptMode)
        {
            TranscriptScroll.Visibility = hasTranscript ? Visibility.Visible : Visibility.Collapsed;
            MarkersScroll.Visibility = Visibility.Collapsed;
            if (hasTranscript)
            {
                EmptyState.Visibility = Visibility.Collapsed;
                return;
            }
            EmptyState.Visibility = Visibility.Visible;
            // Checks run in order. A search miss wins first, then NoSpeech. Ready with no rows
            // means a transcript loaded but nothing is visible. Any other availability means no
            // transcript yet.
            if (searching)
            {
                EmptyTitle.Text = "No matching sentences";
                EmptyBody.Text = "Try a different search.";
                EmptyActionBtn.Visibility = Visibility.Collapsed;
            }
            else if (availability == TranscriptIndexAvailability.NoSpeech)
            {
                EmptyTitle.Text = "No speech on the timeline";
                EmptyBody.Text = "Add video or audio with a soundtrack, then generate a transcript from Captions.";
                EmptyActionBtn.Visibility = Visibility.Visible;
            }
            else if (availability == TranscriptIndexAvailability.Ready)
            {
                EmptyTitle.Text = "No spoken words in the current cuts";
                EmptyBody.Text = "A transcript is cached, but none of it maps onto the clips on the timeline.";
                EmptyActionBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyTitle.Text = "No transcript yet";
                EmptyBody.Text = "Generate one from the Captions tab. Index reads that transcript; it does not transcribe on its own.";
                EmptyActionBtn.Visibility = Visibility.Visible;
            }
            return;
        }

        // Markers mode shows the list when the active timeline has at least one marker, otherwise
        // a fixed empty message.
        TranscriptScroll.Visibility = Visibility.Collapsed;
        MarkersScroll.Visibility = hasMarkers ? Visibility.Visible : Visibility.Collapsed;
        if (hasMarkers)
        {
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }
        EmptyState.Visibility = Visibility.Visible;
        EmptyTitle.Text = "No markers on this timeline";
        EmptyBody.Text = "Markers appear here when you add them or run Mark Silence.";
        EmptyActionBtn.Visibility = Visibility.Collapsed;
    }

    // -- Word selection --

    private void OnWordClick(TimelineWord word, bool extend)
    {
        // Shift with no anchor starts a fresh selection. Example: click word 5, then shift-click
        // 9, and the range is 5..9; a further shift-click on 2 keeps anchor 5, giving 2..5.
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
        UpdateCutEnabled();
        // Seek too, so clicking a word also previews that moment.
        if (word.StartFrame >= 0)
        {
            SeekRequested?.Invoke(this, word.StartFrame);
        }
    }

    private void ApplyWordChrome()
    {
        // Null when there is no view model or no word at the playhead, so no chip is marked
        // active.
        var activeIndex = _vm?.ActiveWordAtFrame(_playheadFrame)?.Index;
        int? lo = null, hi = null;
        if (_anchorWord is int a && _extentWord is int b)
        {
            // The range is normalised, so selection painting does not depend on click direction.
            lo = Math.Min(a, b);
            hi = Math.Max(a, b);
        }
        foreach (var (index, chip) in _chips)
        {
            var selected = lo is not null && hi is not null && index >= lo && index <= hi;
            chip.Apply(index == activeIndex, selected, _selectedFill);
        }
    }

    private void UpdateCutEnabled()
    {
        // The Cut button alone enforces transcript mode; ApplyCut itself checks only the session,
        // view model and selection.
        CutBtn.IsEnabled = _transcriptMode
            && _anchorWord is not null
            && _extentWord is not null
            && _vm is not null;
    }

    // -- Shared helpers --

    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        // Walks visual parents from the hit element up to the root, returning the first T or null.
        for (DependencyObject? cur = start; cur is not null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (cur is T match)
            {
                return match;
            }
        }
        return null;
    }

    private static Brush MarkerBrush(string? color) => MarkerPalette.BrushFor(color);

    /// <summary>
    /// One word's clickable chip. A Button, not a TextBlock with a PointerPressed,
    /// so screen readers read it as a control. <see cref="ButtonBase.Click"/> seeks
    /// to the word; holding Shift extends the cut range instead of restarting it.
    /// </summary>
    private sealed class WordChip
    {
        /// <summary>
        /// Held separately so Apply can restyle the text without replacing the button content.
        /// </summary>
        private readonly TextBlock _label;
        public Button Root { get; }

        public WordChip(TimelineWord word, Action<TimelineWord, bool> onClick)
        {
            _label = new TextBlock
            {
                Text = word.Text,
                FontSize = 14,
                Foreground = AppTheme.Text.PrimaryBrush
            };
            // AllowFocusOnInteraction is false, so clicking a word does not take keyboard focus
            // from where it was.
            Root = new Button
            {
                Content = _label,
                Padding = new Microsoft.UI.Xaml.Thickness(4, 2, 4, 2),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
                AllowFocusOnInteraction = false
            };
            AutomationProperties.SetName(Root, word.Text);
            ToolTipService.SetToolTip(Root, "Seek to this word. Shift-click to extend the cut range.");

            Root.Click += (_, _) =>
            {
                // Shift is read from the keyboard state at click time, not from the click event.
                var shift = InputKeyboardSource.GetKeyStateForCurrentThread(
                    Windows.System.VirtualKey.Shift)
                    .HasFlag(CoreVirtualKeyStates.Down);
                onClick(word, shift);
            };
        }

        public void Apply(bool active, bool selected, Brush selectedFill)
        {
            // Active is shown by accent color and semibold; selected by the shared fill; otherwise
            // a fresh transparent brush.
            _label.Foreground = active ? AppTheme.Accent.TimecodeBrush : AppTheme.Text.PrimaryBrush;
            _label.FontWeight = active ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
            Root.Background = selected ? selectedFill : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }
    }

    /// <summary>Left-to-right word flow that wraps within the panel's width.</summary>
    private sealed partial class WordWrapPanel : Panel
    {
        protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
        {
            const double hGap = 4, vGap = 2;
            // An unbounded width is replaced by 10000 so the wrap arithmetic stays finite.
            var width = double.IsInfinity(availableSize.Width) ? 10000 : Math.Max(0, availableSize.Width);
            double x = 0, y = 0, rowHeight = 0, maxWidth = 0;
            foreach (var child in Children)
            {
                child.Measure(new Windows.Foundation.Size(width, availableSize.Height));
                var d = child.DesiredSize;
                // Wrapping needs x > 0, so a word wider than the row is still placed, alone on its
                // own line. Example: width 100, words 60 and 50 wide: 60 + 4 = 64, and 64 + 50 >
                // 100, so the second word wraps.
                if (x > 0 && x + d.Width > width)
                {
                    y += rowHeight + vGap;
                    x = 0;
                    rowHeight = 0;
                }
                rowHeight = Math.Max(rowHeight, d.Height);
                x += d.Width + hGap;
                // The trailing gap after the last word is excluded from the reported width.
                maxWidth = Math.Max(maxWidth, Math.Max(0, x - hGap));
            }
            // Height is every completed line plus gaps, plus the current line's tallest child.
            return new Windows.Foundation.Size(maxWidth, y + rowHeight);
        }

        protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
        {
            const double hGap = 4, vGap = 2;
            // Arrange repeats measure's wrap rule using each child's DesiredSize, so lines break
            // the same way when the final width equals the measured one.
            var width = Math.Max(0, finalSize.Width);
            double x = 0, y = 0, rowHeight = 0;
            foreach (var child in Children)
            {
                var d = child.DesiredSize;
                if (x > 0 && x + d.Width > width)
                {
                    y += rowHeight + vGap;
                    x = 0;
                    rowHeight = 0;
                }
                child.Arrange(new Windows.Foundation.Rect(x, y, d.Width, d.Height));
                rowHeight = Math.Max(rowHeight, d.Height);
                x += d.Width + hGap;
            }
            // The full final size is claimed even when the words use less.
            return finalSize;
        }
    }
}
