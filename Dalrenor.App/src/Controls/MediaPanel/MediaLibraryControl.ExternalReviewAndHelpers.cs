/*
 * Lets the user review files outside the project that the session currently blocks, and holds
 * small helpers for the media panel. ReviewExternalMediaAsync asks a host handler which blocked
 * files to allow and resolves their link targets off the UI thread. It then asks a second handler
 * to confirm any file whose target differs from its path, allows the rest through the session and
 * raises SessionMutated. BeginMediaBusy and EndMediaBusy must be paired around each step; the
 * shared overlay appears only if work outlasts PanelBusyDelayMs. The other helpers build flyout
 * controls, look up display names and wrap media items for UI automation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using WinRT.Interop;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Generation;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Windows.Foundation;
using Windows.UI;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl : UserControl, IEditorPanelSurface
{
    /// <summary>
    /// The result of a media search. On failure the ref list is empty and Message carries the
    /// reason.
    /// </summary>
    private sealed record MediaSearchResult(bool Ok, IReadOnlyList<string> OrderedMediaRefs, string Message)
    {
        public static MediaSearchResult Success(IReadOnlyList<string> refs, string message)
            => new(true, refs, message);

        public static MediaSearchResult Failure(string message)
            => new(false, Array.Empty<string>(), message);
    }

    /// <summary>
    /// Returns 0 when there is no session, a review is already open, either handler is unset,
    /// nothing is blocked, or the user keeps nothing. After a normal run it returns chosen.Count.
    /// _externalMediaReviewOpen blocks a second review while dialogs are awaited, and the finally
    /// block clears it on every exit path.
    /// </summary>
    public async Task<int> ReviewExternalMediaAsync()
    {
        var session = AppSession.Current.Session;
        if (session is null || _externalMediaReviewOpen
            || ChooseExternalMediaHandler is null || ConfirmRedirectedExternalMediaHandler is null)
        {
            return 0;
        }
        var blockedFiles = session.ExternalMedia.Blocked(session.Manifest);
        if (blockedFiles.Count == 0)
        {
            // Nothing is blocked, so only the bar is brought in line with the empty list.
            RefreshExternalMediaBar();
            return 0;
        }
        _externalMediaReviewOpen = true;
        try
        {
            // Links are resolved on a background thread behind a status overlay; nothing is saved until the
            // files are confirmed.
            var chosen = await ChooseExternalMediaHandler(XamlRoot, blockedFiles);
            if (chosen.Count == 0)
            {
                return 0;
            }
            List<(string Raw, string Target)> targets;
            BeginMediaBusy("Checking files…");
            try
            {
                targets = await Task.Run(() => chosen
                    .Select(p => (Raw: p, Target: ExternalMediaAccess.ResolveTarget(p)))
                    .ToList());
            }
            finally
            {
                EndMediaBusy();
            }
            // A file counts as redirected only when its target resolved and differs from its
            // normalized path, ignoring case. For example, a link at C:\a\clip.mp4 that resolves
            // to D:\b\clip.mp4 is redirected. A null target is never redirected.
            var redirected = targets
                .Where(t => t.Target is not null
                    && !string.Equals(t.Target, ExternalMediaAccess.Normalize(t.Raw), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // If the user declines, only the redirected paths are dropped and the others still go
            // ahead.
            if (redirected.Count > 0 && !await ConfirmRedirectedExternalMediaHandler(XamlRoot, redirected))
            {
                chosen = chosen.Except(redirected.Select(r => r.Raw)).ToList();
            }
            if (chosen.Count == 0)
            {
                return 0;
            }
            // The paths are allowed as the user chose them, not as their resolved targets.
            BeginMediaBusy("Allowing files…");
            int allowed;
            try
            {
                allowed = await Task.Run(() => session.AllowExternalMedia(chosen));
            }
            finally
            {
                EndMediaBusy();
            }
            // The session may have been replaced during the awaits. In that case no event or
            // status is raised, and the old session's allowed count is returned.
            if (!ReferenceEquals(AppSession.Current.Session, session))
            {
                return allowed;
            }
            SessionMutated?.Invoke(this, EventArgs.Empty);
            var noun = chosen.Count == 1 ? "file" : "files";
            // An allowed count below chosen.Count means some paths were not saved. For example,
            // with 3 chosen and 2 allowed the second message is shown, yet chosen.Count is still
            // returned.
            ReportStatus(allowed == chosen.Count
                ? $"Allowed {chosen.Count} {noun} outside this project"
                : $"Allowed {chosen.Count} {noun} for now · Dalrenor couldn't save this, so it will ask again next time");
            return chosen.Count;
        }
        finally
        {
            _externalMediaReviewOpen = false;
        }
    }

    void ShowMediaError(string title, string message)
    {
        if (MediaErrorBar is null) return;
        MediaErrorBar.Title = title;
        MediaErrorBar.Message = message;
        MediaErrorBar.IsOpen = true;
    }

    /// <summary>
    /// Starts a one-shot timer so the overlay shows only when work is still running after
    /// PanelBusyDelayMs, and quick work never flashes it. The timer is created once and reused.
    /// Detaching the handler before attaching it keeps repeated calls from stacking ticks. A null
    /// cancel hides the stop button.
    /// </summary>
    void BeginMediaBusy(string label, Action? cancel = null)
    {
        _mediaBusyCancel = cancel;
        if (MediaBusyLabel is not null) MediaBusyLabel.Text = label;
        if (MediaBusyStopBtn is not null)
            MediaBusyStopBtn.Visibility = cancel is null ? Visibility.Collapsed : Visibility.Visible;
        _mediaBusyDelay ??= DispatcherQueue.CreateTimer();
        _mediaBusyDelay.Interval = TimeSpan.FromMilliseconds(PanelBusyDelayMs);
        _mediaBusyDelay.IsRepeating = false;
        _mediaBusyDelay.Tick -= OnMediaBusyDelayTick;
        _mediaBusyDelay.Tick += OnMediaBusyDelayTick;
        _mediaBusyDelay.Start();
    }

    /// <summary>
    /// Runs once per start. If EndMediaBusy stops the timer first, this never runs.
    /// </summary>
    void OnMediaBusyDelayTick(DispatcherQueueTimer sender, object args)
    {
        if (MediaBusyOverlay is null) return;
        MediaBusyOverlay.Visibility = Visibility.Visible;
        if (MediaBusyRing is not null) MediaBusyRing.IsActive = true;
    }

    /// <summary>
    /// Stops any pending timer, drops the cancel callback and hides the overlay and ring, whether
    /// or not the delay had elapsed.
    /// </summary>
    void EndMediaBusy()
    {
        _mediaBusyDelay?.Stop();
        _mediaBusyCancel = null;
        if (MediaBusyOverlay is not null) MediaBusyOverlay.Visibility = Visibility.Collapsed;
        if (MediaBusyRing is not null) MediaBusyRing.IsActive = false;
    }

    /// <summary>
    /// Runs the callback given to the latest BeginMediaBusy, or does nothing if none was given.
    /// </summary>
    void MediaBusyStop_Click(object sender, RoutedEventArgs e)
        => _mediaBusyCancel?.Invoke();

    void MediaGenerate_Click(object sender, RoutedEventArgs e)
        => ToggleGenerationRequested?.Invoke(this, EventArgs.Empty);

    void ReportStatus(string message) => StatusReported?.Invoke(this, message);

    /// <summary>Display name for a media ref.</summary>
    static string MediaName(string mediaRef)
    {
        // Matches the manifest entry by Id. The ref itself is returned when there is no session,
        // no match, or a blank name.
        var entry = AppSession.Current.Session?.Manifest.Entries
            .FirstOrDefault(e => e.Id == mediaRef);
        return string.IsNullOrWhiteSpace(entry?.Name) ? mediaRef : entry!.Name;
    }

    // ── Flyout builder helpers ──────────────────────────────────────────────

    static TextBlock BuildFlyoutSectionLabel(string text) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = AppTheme.Text.TertiaryBrush,
    };

    static Border BuildFlyoutDivider() => new()
    {
        Height = 1,
        Background = AppTheme.Border.SubtleBrush,
    };

    /// <summary>
    /// Builds a row with the checkbox in the star column and the item count in the auto column.
    /// IsChecked is set before the Checked and Unchecked handlers are attached, so onChanged is not
    /// called for the starting state.
    /// </summary>
    static Grid BuildFilterCheckbox(string label, int count, bool isChecked, Action<bool> onChanged)
    {
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var cb = new CheckBox
        {
            MinHeight = 0,
            IsChecked = isChecked,
            Content = new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = AppTheme.Text.PrimaryBrush,
            },
        };
        // Each toggle reports the new state, true or false, to onChanged.
        cb.Checked  += (_, _) => onChanged(true);
        cb.Unchecked += (_, _) => onChanged(false);

        var countTb = new TextBlock
        {
            Text = count.ToString(),
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Grid.SetColumn(cb, 0);
        Grid.SetColumn(countTb, 1);
        grid.Children.Add(cb);
        grid.Children.Add(countTb);
        return grid;
    }

    /// <summary>
    /// Any value not listed, including the Name field, falls through to "Name".
    /// </summary>
    static string SortFieldDisplayName(MediaLibrarySortField field) => field switch
    {
        MediaLibrarySortField.DateAdded => "Date added",
        MediaLibrarySortField.Duration  => "Duration",
        MediaLibrarySortField.Type      => "Type",
        MediaLibrarySortField.InTimeline => "In timeline",
        _                               => "Name",
    };

    /// <summary>
    /// Throws InvalidOperationException when App.MainAppWindow is null instead of asking for a
    /// handle of nothing.
    /// </summary>
    static nint MainWindowHandle() => WindowNative.GetWindowHandle(
        App.MainAppWindow ?? throw new InvalidOperationException("No main window is available."));

    private sealed partial class SelectableMediaBorder : Grid
    {
        /// <summary>
        /// The property is write-only. A set replaces any existing child, and setting null just
        /// leaves the grid empty.
        /// </summary>
        public UIElement? Child
        {
            set
            {
                Children.Clear();
                if (value is not null) Children.Add(value);
            }
        }

        public Action? InvokeAction { get; set; }

        /// <summary>
        /// Supplies a custom peer so that automation clients see the element through the
        /// IInvokeProvider pattern.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
            => new SelectableMediaBorderPeer(this);

        private sealed partial class SelectableMediaBorderPeer : FrameworkElementAutomationPeer, IInvokeProvider
        {
            SelectableMediaBorder _owner;

            /// <summary>
            /// Keeps the owning element so the peer can refer back to it.
            /// </summary>
            public SelectableMediaBorderPeer(SelectableMediaBorder owner) : base(owner) => _owner = owner;
        }
    }
}
