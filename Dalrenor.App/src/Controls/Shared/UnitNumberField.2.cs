using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;
using Windows.System;
using Windows.UI.Core;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// The editor's numeric input: a bare text field with a unit suffix,
/// where dragging horizontally scrubs the value — the universal object-panel
/// gesture (Figma, Cavalry, Blender, After Effects).
///
/// Gestures. Click focuses and selects for precision typing. Drag across
/// the field scrubs. Up/Down step the value and Shift multiplies; the wheel
/// nudges while focused. Enter commits and raises <see cref="CommitRequested"/>;
/// Esc reverts.
///
/// Focusing swaps the formatted text for the bare number and shows the unit
/// beside it, muted.
///
/// Wiring. The host sets <see cref="Spec"/> and <see cref="Value"/> —
/// external redisplay never fires <see cref="ValueChanged"/>. The commit
/// flash comes from Motion.AttachFieldChrome.
/// </summary>
public sealed class UnitNumberField : UserControl
{
    // Pixels of horizontal travel before a press on the field becomes a scrub.
    // Below this the release is a click, which focuses for precision typing.
    private const double DragThresholdPixels = 3;

    public static readonly DependencyProperty SpecProperty = DependencyProperty.Register(
        nameof(Spec), typeof(UnitFieldSpec), typeof(UnitNumberField),
        new PropertyMetadata(new UnitFieldSpec(), (d, _) => ((UnitNumberField)d).Sync()));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(UnitNumberField),
        new PropertyMetadata(0.0, (d, _) => ((UnitNumberField)d).Sync()));

    /// <summary>
    /// True when this field represents more than one inspected item and they
    /// don't agree: the text shows a muted em-dash instead of a number, and any
    /// commit (a typed value, a scrub step, an arrow nudge, Reset) reads as the
    /// uniform "set every selected item to this" edit.
    /// </summary>
    public static readonly DependencyProperty IsMixedProperty = DependencyProperty.Register(
        nameof(IsMixed), typeof(bool), typeof(UnitNumberField),
        new PropertyMetadata(false, (d, _) => ((UnitNumberField)d).Sync()));

    private readonly Grid _root;

    // The commit flash, wired to the text box's chrome once at construction.
    private readonly Action _flashCommit;

    private readonly TextBox _text = new()
    {
        BorderThickness = new Thickness(1),
        FontSize = 13,
        TextAlignment = TextAlignment.Center,
        Padding = new Thickness(6, 2, 6, 2),
        MinWidth = 0,
        Background = AppTheme.Background.RaisedBrush,
    };

    private readonly TextBlock _unit = new()
    {
        FontSize = 11,
        Foreground = AppTheme.Text.TertiaryBrush,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 0, 0),
    };

    private readonly Border _scrubSurface = new()
    {
        Background = new SolidColorBrush(Colors.Transparent),
    };

    private bool _pointerDown;
    private bool _dragging;
    private double _dragStartX;
    private double _dragStartValue;
    /// <summary>
    /// Re-entry guard: setting IsMixed or Value inside Commit calls Sync through the property
    /// callbacks, and nested runs return at once.
    /// </summary>
    private bool _syncingText;
    /// <summary>
    /// The text last written by redisplay; matching text means the user made no edit, so a commit
    /// skips parsing.
    /// </summary>
    private string _lastSyncedText = "";

    /// <summary>True while this field is taking the LostFocus commit path.
    /// Hosts that pair it with a separate toggle can use this signal to
    /// distinguish "focus moved to the toggle" from other focus transitions.</summary>
    internal bool IsCommittingFromLostFocus { get; private set; }

    /// <summary>
    /// Fires when a scrub drag ends, on release or when pointer capture is lost.
    /// </summary>
    public event System.EventHandler? ScrubCompleted;

    public UnitFieldSpec Spec
    {
        get => (UnitFieldSpec?)GetValue(SpecProperty) ?? new UnitFieldSpec();
        set => SetValue(SpecProperty, value ?? new UnitFieldSpec());
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool IsMixed
    {
        get => (bool)GetValue(IsMixedProperty);
        set => SetValue(IsMixedProperty, value);
    }

    /// <summary>
    /// True when the shown value isn't this item's own default — the underline
    /// starting-point cue's signal. A <see cref="IsMixed"/> field shows no cue
    /// (it has no single value to compare against).
    /// </summary>
    public bool DiffersFromDefault => !IsMixed && Spec.DiffersFromDefault(Value);

    public event System.EventHandler<double>? ValueChanged;

    /// <summary>
    /// Fires on Enter, after the text has been committed. The host decides
    /// where focus goes next.
    /// </summary>
    public event RoutedEventHandler? CommitRequested;

    public UnitNumberField()
    {
        _root = new Grid();
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(_text, 0);
        Grid.SetColumn(_scrubSurface, 0);
        Grid.SetColumn(_unit, 1);
        _root.Children.Add(_text);
        _root.Children.Add(_scrubSurface);
        _root.Children.Add(_unit);

        _text.LostFocus += (_, _) =>
        {
            // Raised only for the duration of the commit so hosts reacting to ValueChanged can
            // tell this path apart; finally clears it even if a handler throws.
            IsCommittingFromLostFocus = true;
            try { CommitFromText(); }
            finally { IsCommittingFromLostFocus = false; }
            // Restores the overlay that a click collapsed for typing, so the next press scrubs
            // again.
            _scrubSurface.Visibility = Visibility.Visible;
        };
        // Registered with handledEventsToo, so the text box's own handling of these keys doesn't
        // hide them from the field.
        _text.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnTextKeyDown), true);
        // Every way of focusing the text box (Tab, a click, a programmatic
        // Focus call) swaps in the editable text.
        _text.GotFocus += (_, _) => ShowEditableText();

        _scrubSurface.PointerPressed += OnPointerPressed;
        _scrubSurface.PointerMoved += OnPointerMoved;
        _scrubSurface.PointerReleased += OnPointerReleased;
        _scrubSurface.PointerCaptureLost += OnPointerCaptureLost;
        _scrubSurface.PointerEntered += (_, _) => SetScrubCursor(true);
        _scrubSurface.PointerExited += (_, _) => SetScrubCursor(false);

        _root.PointerWheelChanged += OnPointerWheel;

        Content = _root;
        IsTabStop = false;
        // The returned action is kept so Commit can flash without looking up the chrome again.
        _flashCommit = Motion.AttachFieldChrome(_text, _root);
        Sync();
    }

    /// <summary>
    /// Whether the focused text box holds an edit that differs from the last
    /// synced text, so an owner can force a commit before rebuilding or
    /// re-syncing.
    /// </summary>
    public bool HasPendingText
    {
        get
        {
            if (_text.FocusState == FocusState.Unfocused) return false;
            var text = _text.Text;
            // Mixed + empty is the untouched placeholder, not an edit.
            if (IsMixed && text.Length == 0) return false;
            return !string.Equals(text, _lastSyncedText, System.StringComparison.Ordinal);
        }
    }

    /// <summary>Commit the text box as-is, even when unfocused. False if
    /// there was no edit of any kind.</summary>
    public bool CommitPendingEdit()
    {
        var text = _text.Text;
        // On a mixed field an empty box is the untouched placeholder and commits nothing;
        // otherwise Reset-free empty input would parse as an edit.
        if (IsMixed && text.Length == 0) return false;
        if (string.Equals(text, _lastSyncedText, System.StringComparison.Ordinal)) return false;
        CommitFromText();
        return true;
    }

    /// <summary>
    /// Reset this control to its <see cref="UnitFieldSpec.Default"/>. The commit
    /// path (<see cref="Commit"/>) clears <see cref="IsMixed"/> first, so on a
    /// mixed field this is the "set every selected item to the group default"
    /// gesture a per-control reset button can wire alongside the per-panel one.
    /// </summary>
    public void ResetToDefault() => Commit(Spec.Default);

    /// <summary>
    /// The path for user changes, unlike redisplay through the Value setter.
    /// No change and not mixed → snap the text back and return with no flash.
    /// </summary>
    private void Commit(double raw)
    {
        var clamped = Spec.Clamp(raw);
        var wasMixed = IsMixed;
        // A real commit over a mixed group replaces the mixed placeholder, so
        // clear IsMixed first and count it as a change even when the value
        // equals the current one — otherwise no ValueChanged would carry the
        // value to every selected item.
        if (wasMixed) IsMixed = false;
        // double.Epsilon is the smallest positive double, so any nonzero difference counts as a
        // change; values equal after clamping do not.
        bool changed = wasMixed || System.Math.Abs(clamped - Value) > double.Epsilon;
        // Setting Value runs Sync through the callback, reformatting the text before ValueChanged
        // fires.
        Value = clamped;
        if (changed)
        {
            ValueChanged?.Invoke(this, clamped);
            _flashCommit();
        }
        else
        {
            // With no change the Value setter may not raise its callback, so this resync snaps
            // typed text such as "14.0" back to the formatted value.
            Sync();
        }
    }

    private void CommitFromText()
    {
        // Unedited text is redisplayed instead of parsed, so focusing and leaving never rounds the
        // value through its formatted form.
        if (string.Equals(_text.Text, _lastSyncedText, System.StringComparison.Ordinal))
        {
            Sync();
            return;
        }

        if (Spec.TryParse(_text.Text, out var parsed))
        {
            Commit(parsed);
            return;
        }

        // Unparseable text reverts to the current value; Value and ValueChanged stay untouched.
        Sync();
    }

    private void Sync()
    {
        // Also blocks Sync while ShowEditableText is swapping in the editable text.
        if (_syncingText) return;
        _syncingText = true;

        var spec = Spec;

        // Propagate the outer control's automation id to the inner TextBox
        // so UI automation finds the editable text surface.
        var capturedAutoId = AutomationProperties.GetAutomationId(this);
        // Copied on each sync because the outer id may be set after construction; an empty id
        // leaves the text box's own id in place.
        if (!string.IsNullOrEmpty(capturedAutoId))
        {
            AutomationProperties.SetAutomationId(_text, capturedAutoId);
        }

        // A mixed group shows a muted em-dash, not "0". The commit path clears
        // IsMixed, so typing replaces it outright; the arrow-key path is
        // guarded against (Up/Down would nudge one possibly-wrong value onto
        // the whole group).
        if (IsMixed && _text.FocusState == FocusState.Unfocused)
        {
            _text.Text = "—";
            _lastSyncedText = _text.Text;
            _unit.Text = "";
            _unit.Visibility = Visibility.Collapsed;
            _text.Foreground = AppTheme.Text.TertiaryBrush;
            AutomationProperties.SetName(_text, "—");
            _syncingText = false;
            return;
        }

        // Leaving the mixed placeholder restores the theme foreground.
        _text.ClearValue(Control.ForegroundProperty);

        // A focused field shows the bare editable number; an unfocused one
        // the formatted text.
        _text.Text = _text.FocusState != FocusState.Unfocused
            ? (IsMixed ? "" : spec.FormatEditable(Value))
            : spec.Format(Value);
        _lastSyncedText = _text.Text;

        // The unit sits beside the text only while focused; an empty unit collapses.
        _unit.Text = _text.FocusState != FocusState.Unfocused ? spec.Unit : "";
        _unit.Visibility = string.IsNullOrEmpty(_unit.Text) ? Visibility.Collapsed : Visibility.Visible;

        // The accessible name always uses the formatted value with unit, even while the box shows
        // the bare number.
        AutomationProperties.SetName(_text, spec.Format(Value));

        _syncingText = false;
    }

    /// <summary>
    /// Swap the text box from its formatted display ("14 pt") to a clean,
    /// fully-selected number ("14") for editing. The unit shows separately,
    /// muted.
    /// </summary>
    private void ShowEditableText()
    {
        _syncingText = true;
        _text.ClearValue(Control.ForegroundProperty);
        // A mixed field starts empty for typing; the em-dash would otherwise be parsed as the
        // input.
        _text.Text = IsMixed ? "" : Spec.FormatEditable(Value);
        _lastSyncedText = _text.Text;
        _unit.Text = Spec.Unit;
        _unit.Visibility = string.IsNullOrEmpty(Spec.Unit) ? Visibility.Collapsed : Visibility.Visible;
        // Selecting everything lets typing replace the number in one stroke.
        _text.SelectAll();
        _syncingText = false;
    }

    private static bool ShiftHeld()
    {
        return InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(CoreVirtualKeyStates.Down);
    }

    // Registered with handledEventsToo, so the text box's own handling of
    // these keys doesn't hide them from the field.
    private void OnTextKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Enter:
                CommitFromText();
                // Runs after the commit, so the host moving focus sees the committed Value.
                CommitRequested?.Invoke(this, new RoutedEventArgs());
                e.Handled = true;
                break;

            case VirtualKey.Escape:
                // Escape redisplays Value, discarding any typed text without parsing it.
                Sync();
                e.Handled = true;
                break;

            case VirtualKey.Up:
                // Still marked handled so the text box doesn't move the caret, while no nudge is
                // applied to the group.
                if (IsMixed) { e.Handled = true; break; }
                Commit(Spec.Nudge(Value, +1, ShiftHeld()));
                e.Handled = true;
                break;

            case VirtualKey.Down:
                if (IsMixed) { e.Handled = true; break; }
                Commit(Spec.Nudge(Value, -1, ShiftHeld()));
                e.Handled = true;
                break;
        }
    }

    private void OnPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        // Only a focused field takes the wheel, so scrolling the panel over unfocused fields
        // doesn't change values.
        if (_text.FocusState == FocusState.Unfocused || IsMixed) return;
        var delta = e.GetCurrentPoint(_root).Properties.MouseWheelDelta;
        if (delta == 0) return;

        // One step per wheel event whatever its size; Sign gives +1 or -1.
        Commit(Spec.Nudge(Value, System.Math.Sign(delta), ShiftHeld()));
        e.Handled = true;
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_root);
        // Other buttons pass through unhandled so they keep their default behavior.
        if (!point.Properties.IsLeftButtonPressed) return;

        // Press-down focuses the text box even if the release turns out to be
        // a scrub.
        _text.Focus(FocusState.Pointer);

        _pointerDown = true;
        _dragging = false;
        _dragStartX = point.Position.X;
        _dragStartValue = Value;
        // Capture keeps moves and the release coming here after the pointer leaves the field
        // mid-scrub.
        _scrubSurface.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_pointerDown || IsMixed) return;
        var deltaX = e.GetCurrentPoint(_root).Position.X - _dragStartX;
        // Once past the threshold a scrub stays a scrub even if the pointer returns near the
        // start.
        if (!_dragging && System.Math.Abs(deltaX) < DragThresholdPixels) return;

        _dragging = true;
        // Scrub is computed from the value at press time and the total travel, so steps don't
        // accumulate rounding across moves.
        Commit(Spec.Scrub(_dragStartValue, deltaX, ShiftHeld()));
        e.Handled = true;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        var wasDragging = _dragging;
        var wasDown = _pointerDown;
        // Releasing capture can raise PointerCaptureLost, which calls EndDrag; EndDrag is
        // idempotent and ScrubCompleted fires only while dragging.
        _scrubSurface.ReleasePointerCapture(e.Pointer);
        EndDrag();

        if (!wasDragging && wasDown)
        {
            // A plain click hides the overlay so later clicks reach the text box for caret
            // placement and selection.
            _scrubSurface.Visibility = Visibility.Collapsed;
            _text.Focus(FocusState.Programmatic);
        }
    }

    private void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        EndDrag();
    }

    private void EndDrag()
    {
        bool wasDragging = _dragging;
        _pointerDown = false;
        _dragging = false;
        if (wasDragging) ScrubCompleted?.Invoke(this, System.EventArgs.Empty);
    }

    private void SetScrubCursor(bool scrub)
    {
        ProtectedCursor = InputSystemCursor.Create(
            scrub ? InputSystemCursorShape.SizeWestEast : InputSystemCursorShape.IBeam);
    }
}
