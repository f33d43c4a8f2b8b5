/*
 * Edits one number with a unit through a TextBox overlaid by a transparent scrub surface: a
 * press-and-drag on the surface scrubs the value, while a click collapses the surface and focuses
 * the text for typing. Typing pushes each parsable value up live, Enter or focus loss commits the
 * buffer, and Escape or an unparsable buffer restores the snapshot taken when focus arrived.
 * Commit is the one path that clamps, clears the mixed state, raises ValueChanged and flashes.
 * Sync rebuilds the displayed text from Value, IsMixed and Spec, which also supplies parsing,
 * formatting, clamping, nudging and scrubbing.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;
using Windows.UI.Core;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace Dalrenor.App.Controls.Shared;

public sealed class UnitNumberField : UserControl
{
    /// <summary>
    /// The metadata default is a single instance shared by every field that never sets Spec;
    /// changing Spec reformats the text through Sync.
    /// </summary>
    public static readonly DependencyProperty SpecProperty =
        DependencyProperty.Register(nameof(Spec), typeof(UnitFieldSpec),
            typeof(UnitNumberField), new PropertyMetadata(new UnitFieldSpec(),
            (d, _) => ((UnitNumberField)d).Sync()));

    /// <summary>
    /// Any change here, including those made by Commit and live typing, re-runs Sync so the text
    /// follows the value.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double),
            typeof(UnitNumberField), new PropertyMetadata(0D,
            (d, _) => ((UnitNumberField)d).Sync()));

    public static readonly DependencyProperty IsMixedProperty =
        DependencyProperty.Register(nameof(IsMixed), typeof(bool),
            typeof(UnitNumberField), new PropertyMetadata(false,
            (d, _) => ((UnitNumberField)d).Sync()));

    /// <summary>
    /// A press must travel at least this many pixels horizontally before it scrubs; anything
    /// shorter is treated as a click that opens the text for typing.
    /// </summary>
    private const double DragThresholdPixels = 3;

    private static readonly Thickness TextPadding = new(6, 6, 6, 6);

    private readonly Grid _root;
    private readonly TextBox _text = new()
    {
        BorderThickness = new Thickness(1),
        FontSize = 13,
        TextAlignment = TextAlignment.Left,
        Padding = TextPadding,
        MinWidth = 0,
        Background = AppTheme.Background.RaisedBrush,
    };
    private readonly TextBlock _unit = new()
    {
        FontSize = 11,
        Foreground = AppTheme.Text.TertiaryBrush,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Right,
        IsHitTestVisible = false,
        Margin = new Thickness(0, 0, 6, 0),
    };
    /// <summary>
    /// The transparent brush makes the border hit-testable; stacked above the TextBox, it takes
    /// every press while it is visible.
    /// </summary>
    private readonly Border _scrubSurface = new()
    {
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
    };

    private bool _pointerDown;
    private bool _dragging;
    /// <summary>
    /// Scrub offsets are measured from this press position and start value, not from the previous
    /// move, so each move recomputes from the same anchor.
    /// </summary>
    private double _dragStartX;
    private double _dragStartValue;
    /// <summary>
    /// Raised while code writes the TextBox text, so OnTextChanged treats that write as not typed
    /// and a nested Sync returns at once.
    /// </summary>
    private bool _syncingText;
    private bool _liveTyping;
    private bool _typedWhileFocused;
    private double _focusStartValue;
    private bool _focusStartMixed;
    /// <summary>
    /// The text this control last wrote; a buffer still equal to it means the user has not edited
    /// since.
    /// </summary>
    private string _lastSyncedText = "";
    // Flashes the untouched field chrome on a committed change; Escape's
    // restore is not a commit and flashes nothing.
    private readonly Action _flashCommit;

    public UnitNumberField()
    {
        _root = new Grid();
        _root.Children.Add(_text);

        // Child order sets the stacking: the surface sits over the text, and the unit label on top
        // ignores hits so presses fall through to the surface.
        _root.Children.Add(_scrubSurface);
        // UNIT label is an independent overlay, right-aligned, reserving its own textbox
        // padding so committed text never overlaps it. It is NOT clipped to the border line.
        _root.Children.Add(_unit);

        // Native TextBox shows its built-in clear (✕) button whenever it has focus
        // + text. Inside a small spinbox that leaves a visible cutoff under the button, so
        // we hide it outright: collapse DeleteButton's width and stop it catching pointer
        // events. MUST run on the live visual tree (Loaded) — the template part is not
        // resolved until then, so doing this at construction found nothing.
        _text.Loaded += (_, _) => HideClearButton();

        _text.LostFocus += (_, _) =>
        {
            // Marks the focus-loss commit so listeners can tell it from other commits.
            IsCommittingFromLostFocus = true;
            // The try/finally clears the flag even if a ValueChanged listener throws during the
            // commit.
            try
            {
                CommitFromText();
            }
            finally
            {
                IsCommittingFromLostFocus = false;
                _typedWhileFocused = false;
            }
            // Restored after the commit so the next press scrubs again instead of landing in the
            // text.
            _scrubSurface.Visibility = Visibility.Visible;
        };

        // Registering with handledEventsToo lets Enter and the arrow keys reach OnTextKeyDown even
        // after the TextBox has marked them handled itself.
        _text.AddHandler(UIElement.KeyDownEvent,
            new KeyEventHandler(OnTextKeyDown), handledEventsToo: true);
        _text.TextChanged += OnTextChanged;

        _text.GotFocus += (_, _) =>
        {
            // Capture where the edit began: Escape restores this snapshot.
            _focusStartValue = Value;
            _focusStartMixed = IsMixed;
            _typedWhileFocused = false;
            HideClearButton();
            // Swaps the formatted display for the editable form and selects it, so typing replaces
            // the whole value.
            ShowEditableText();
        };
        _scrubSurface.PointerPressed += OnPointerPressed;
        _scrubSurface.PointerMoved += OnPointerMoved;
        _scrubSurface.PointerReleased += OnPointerReleased;
        _scrubSurface.PointerCaptureLost += OnPointerCaptureLost;
        _scrubSurface.PointerEntered += (_, _) => SetScrubCursor(true);
        _scrubSurface.PointerExited += (_, _) => SetScrubCursor(false);
        // Hooked on the root so the wheel works over the text as well; OnPointerWheel acts only
        // while the text holds focus.
        _root.PointerWheelChanged += OnPointerWheel;

        Content = _root;
        IsTabStop = false;

        // Any text edit of this number field flashes its own untouched chrome
        // on a committed change.
        _flashCommit = Motion.AttachFieldChrome(_text, _root);

        Sync();
    }

    /// Fires only when the numeric value actually changes — including the first
    /// commit away from a mixed (indeterminate) value.
    public event EventHandler<double> ValueChanged;

    /// Fires on Enter so the parent can advance focus.
    public event Microsoft.UI.Xaml.RoutedEventHandler CommitRequested;

    /// Fires once when a scrub-drag ends (pointer released or capture lost).
    public event EventHandler ScrubCompleted;

    /// Fires when an open edit is reverted (Escape, or an unparsable buffer)
    /// rather than committed.
    public event EventHandler EditCanceled;

    public UnitFieldSpec Spec
    {
        // A null Spec in the property falls back to a fresh default spec, so callers never see
        // null.
        get => (UnitFieldSpec)GetValue(SpecProperty) ?? new UnitFieldSpec();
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
    /// A mixed selection never counts as differing, whatever Value holds.
    /// </summary>
    public bool DiffersFromDefault =>
        !IsMixed && Spec.DiffersFromDefault(Value);

    internal bool IsCommittingFromLostFocus { get; private set; }

    /// <summary>
    /// True only inside OnTextChanged's write of IsMixed and Value; Sync reads it to leave the
    /// buffer and caret alone.
    /// </summary>
    internal bool IsLiveTyping => _liveTyping;

    /// True when the focused text box holds an edit that differs from the
    /// last synced text.
    public bool HasPendingText
    {
        get
        {
            if (_text.FocusState == FocusState.Unfocused) return false;
            var text = _text.Text;
            // A mixed field focuses with an empty buffer, so an empty buffer there is the
            // untouched state, not an edit.
            if (IsMixed && text.Length == 0) return false;
            return !string.Equals(text, _lastSyncedText, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Unlike HasPendingText this does not check focus, and it returns true whenever a commit was
    /// attempted, including one that reverted an unparsable buffer.
    /// </summary>
    public bool CommitPendingEdit()
    {
        var text = _text.Text;
        if (IsMixed && text.Length == 0) return false;
        if (string.Equals(text, _lastSyncedText, StringComparison.Ordinal)) return false;
        CommitFromText();
        return true;
    }

    /// The per-control reset glyph's action: the spec's canonical default,
    /// committed like any drag/edit (clamped, mixed cleared, one
    /// ValueChanged, commit flash). No event when the value already sits
    /// at default.
    public void ResetToDefault() => Commit(Spec.Default);

    private void Commit(double raw)
    {
        // Clearing IsMixed and setting Value both run Sync through their callbacks, so the text is
        // already rebuilt when ValueChanged fires.
        var clamped = Spec.Clamp(raw);
        var wasMixed = IsMixed;
        if (wasMixed)
        {
            IsMixed = false;
        }

        // Leaving a mixed state counts as a change even if the stored Value already equals the
        // clamped result, so listeners get one value for the whole selection.
        var changed = wasMixed || Math.Abs(clamped - Value) > double.Epsilon;
        Value = clamped;
        if (changed)
        {
            ValueChanged?.Invoke(this, clamped);
            _flashCommit();
        }
        else
        {
            // An unchanged value fires no property callback, so Sync is called here to reformat
            // the buffer; typed "5.0" over a stored 5 is rewritten in the spec's format.
            Sync();
        }
    }

    /// True when the buffer was unchanged or a number was committed; false
    /// when an unparsable/empty buffer was reverted instead.
    private bool CommitFromText()
    {
        // An untouched buffer only needs its display rebuilt; on focus loss Sync then sees the box
        // unfocused and shows the formatted value.
        if (string.Equals(_text.Text, _lastSyncedText, StringComparison.Ordinal))
        {
            Sync();
            return true;
        }

        if (Spec.TryParse(_text.Text, out var value))
        {
            // Live typing has usually moved Value already, so Commit alone would see no change;
            // comparing with the focus-start value catches that. Example: focus at 10, type "12"
            // (Value becomes 12 live), press Enter: Commit(12) changes nothing, but 12 differs
            // from 10, so the flash runs.
            var before = _focusStartValue;
            Commit(value);
            if (_typedWhileFocused && Math.Abs(Value - before) > double.Epsilon)
            {
                // A committed typed edit flashes its untouched chrome.
                _flashCommit();
            }
            return true;
        }
        else
        {
            RevertFocusEdit();
            return false;
        }
    }

    // Live typing: push single parsed values upward without waiting for Return.
    private void OnTextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // Ignores text written by Sync or ShowEditableText, and any change made while the box is
        // unfocused.
        if (_syncingText || _text.FocusState == FocusState.Unfocused)
        {
            return;
        }

        // Marks the edit as typed even when the buffer does not parse, so Escape and focus loss
        // still treat the edit as real.
        _typedWhileFocused = true;
        if (!Spec.TryParse(_text.Text, out var value))
        {
            // Empty / partial / invalid: the committed value stays put (Sync() now
            // preserves the buffer while focused, so the edit is not clobbered).
            // Focus-loss parses the text and commits it, or reverts on failure.
            return;
        }

        var clamped = Spec.Clamp(value);
        var wasMixed = IsMixed;
        // A parse that lands on the stored value, such as adding a trailing zero, raises nothing.
        if (!wasMixed && Math.Abs(clamped - Value) <= double.Epsilon)
        {
            return;
        }

        // With the flag set, the Sync calls triggered by the IsMixed and Value setters update only
        // the accessible name, leaving the half-typed buffer intact; nothing flashes until the
        // commit.
        _liveTyping = true;
        try
        {
            if (wasMixed)
            {
                IsMixed = false;
            }
            Value = clamped;
            ValueChanged?.Invoke(this, clamped);
        }
        finally
        {
            _liveTyping = false;
        }
    }

    private void RevertFocusEdit()
    {
        // The edit counts if the user typed or if value or mixed state moved since focus, for
        // example through a wheel nudge.
        var edited = _typedWhileFocused
            || IsMixed != _focusStartMixed
            || Math.Abs(Value - _focusStartValue) > double.Epsilon;
        _typedWhileFocused = false;
        if (edited)
        {
            // Mixed is restored before Value, and Sync is called explicitly to rebuild the text
            // even when neither property changes.
            IsMixed = _focusStartMixed;
            Value = _focusStartValue;
            Sync();
            // A mixed selection has no single value to report, so only EditCanceled is raised.
            // Example: focus at 10, live-typed 12, Escape: Value returns to 10, ValueChanged(10)
            // then EditCanceled.
            if (!IsMixed)
            {
                ValueChanged?.Invoke(this, Value);
            }
            // A revert re-sends the restored value but is not a commit, so
            // nothing flashes.
            EditCanceled?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            Sync();
        }
    }

    private void Sync()
    {
        // Guards against re-entry while this control is itself writing the text.
        if (_syncingText)
        {
            return;
        }
        var spec = Spec;

        // The control's AutomationId is forwarded to the inner TextBox so automation
        // can resolve the field and read its value text.
        var automationId = AutomationProperties.GetAutomationId(this);
        if (!string.IsNullOrEmpty(automationId))
        {
            AutomationProperties.SetAutomationId(_text, automationId);
        }

        // Live typing sets the model before the second TextChanged handler runs.
        // Rebuilding formatted text here resets the caret and breaks IME completion.
        if (_liveTyping)
        {
            AutomationProperties.SetName(_text, spec.Format(Value));
            return;
        }

        _syncingText = true;
        // The dash is shown only while unfocused; a focused mixed field keeps the empty buffer
        // that ShowEditableText set.
        if (IsMixed && _text.FocusState == FocusState.Unfocused)
        {
            // Mixed values show an em dash in the tertiary color, without the unit.
            _text.Text = "—";
            _lastSyncedText = _text.Text;
            ShowUnit("");
            _text.Foreground = AppTheme.Text.TertiaryBrush;
            AutomationProperties.SetName(_text, "—");
        }
        else
        {
            _text.ClearValue(Control.ForegroundProperty);
            // Unfocused shows the display format; focused shows the form meant for editing.
            _text.Text = _text.FocusState == FocusState.Unfocused
                ? spec.Format(Value)
                : IsMixed ? "" : spec.FormatEditable(Value);
            _lastSyncedText = _text.Text;
            // Unfocused shows the formatted value; focused shows the editable
            // raw value plus the unit label.
            ShowUnit(_text.FocusState == FocusState.Unfocused ? "" : spec.Unit);
            AutomationProperties.SetName(_text, spec.Format(Value));
        }
        _syncingText = false;
    }

    private void ShowUnit(string unit)
    {
        _unit.Text = unit;
        if (string.IsNullOrEmpty(unit))
        {
            _unit.Visibility = Visibility.Collapsed;
            _text.Padding = TextPadding;
            return;
        }

        _unit.Visibility = Visibility.Visible;
        // Measuring with unbounded space gives the label's natural width. Example: with a label 14
        // px wide the right padding becomes 6 + 14 + 4 = 24, so typed text stops short of the
        // unit.
        _unit.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        _text.Padding = new Thickness(
            TextPadding.Left,
            TextPadding.Top,
            TextPadding.Right + _unit.DesiredSize.Width + 4,
            TextPadding.Bottom);
    }

    private void HideClearButton()
    {
        // If the template is not applied yet the search finds nothing and the call does nothing;
        // it runs again on Loaded and on each GotFocus.
        if (FindNamed(_text, "DeleteButton") is { } deleteButton)
        {
            deleteButton.Width = 0;
            deleteButton.MinWidth = 0;
            deleteButton.Opacity = 0;
            deleteButton.IsHitTestVisible = false;
        }
    }

    // WinUI 3 has no TextBox.TemplateChild; find the named template part in the live tree.
    private static FrameworkElement FindNamed(DependencyObject root, string name)
    {
        // Depth-first search that can match the root itself; returns the first element with the
        // name, or null when none exists.
        if (root is FrameworkElement fe && fe.Name == name)
        {
            return fe;
        }
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            if (FindNamed(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i), name) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    private void ShowEditableText()
    {
        _syncingText = true;
        _text.ClearValue(Control.ForegroundProperty);
        _text.Text = IsMixed ? "" : Spec.FormatEditable(Value);
        _lastSyncedText = _text.Text;
        ShowUnit(Spec.Unit);
        // Selecting everything lets the first keystroke replace the value rather than insert into
        // it.
        _text.SelectAll();
        _syncingText = false;
    }

    // True while Shift is held.
    private static bool ShiftHeld()
    {
        // The result is passed to Nudge and Scrub as their modifier flag; the step size it selects
        // is decided by Spec.
        return InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(CoreVirtualKeyStates.Down);
    }

    private void OnTextKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Enter:
                // Only a successful commit advances; a reverted buffer still swallows Enter but
                // raises no CommitRequested.
                if (CommitFromText())
                {
                    // Re-base the focus snapshot on the committed value so a
                    // later Escape does not revert the commit.
                    _focusStartValue = Value;
                    _focusStartMixed = IsMixed;
                    _typedWhileFocused = false;
                    CommitRequested?.Invoke(this, new RoutedEventArgs());
                }
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Escape:
                RevertFocusEdit();
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Up:
                // A mixed field has no base value to step from, so the key is swallowed without a
                // change.
                if (IsMixed)
                {
                    e.Handled = true;
                    break;
                }
                Commit(Spec.Nudge(Value, +1, ShiftHeld()));
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Down:
                if (IsMixed)
                {
                    e.Handled = true;
                    break;
                }
                Commit(Spec.Nudge(Value, -1, ShiftHeld()));
                e.Handled = true;
                break;
        }
    }

    private void OnPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        if (_text.FocusState == FocusState.Unfocused || IsMixed)
        {
            return;
        }

        var delta = e.GetCurrentPoint(_root).Properties.MouseWheelDelta;
        // A zero delta, such as a purely horizontal scroll, would step nothing.
        if (delta == 0)
        {
            return;
        }

        // Math.Sign gives one step per wheel event whatever its size: a delta of 120 becomes +1
        // and -240 becomes -1. Marking the event handled stops an enclosing scroller from also
        // scrolling.
        Commit(Spec.Nudge(Value, Math.Sign(delta), ShiftHeld()));
        e.Handled = true;
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_root);
        // Only the left button starts a press; other buttons leave the surface untouched.
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Focusing now takes the focus snapshot before any scrub moves the value, so Escape can
        // later restore it.
        _text.Focus(FocusState.Pointer);
        _pointerDown = true;
        _dragging = false;
        _dragStartX = point.Position.X;
        _dragStartValue = Value;
        // Capture keeps moves arriving after the pointer leaves the field, so a long scrub does
        // not stall at its edge.
        _scrubSurface?.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_pointerDown || IsMixed)
        {
            return;
        }

        var currentX = e.GetCurrentPoint(_root).Position.X;
        var dx = currentX - _dragStartX;
        // Once the threshold is crossed, _dragging stays set and smaller offsets still scrub.
        // Example: press at x 100, move to 102: ignored; to 104: dx 4, scrub; back to 101: dx 1
        // still applied.
        if (!_dragging && Math.Abs(dx) < DragThresholdPixels)
        {
            return;
        }

        _dragging = true;
        // Each move goes through Commit, so every changed value raises ValueChanged during the
        // drag, and ScrubCompleted follows at the end.
        Commit(Spec.Scrub(_dragStartValue, dx, ShiftHeld()));
        e.Handled = true;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Read before EndDrag, which clears the flags.
        var wasDrag = _dragging;
        var wasDown = _pointerDown;
        // If releasing capture also raises PointerCaptureLost, EndDrag runs twice, but the cleared
        // _dragging flag keeps ScrubCompleted to a single call.
        _scrubSurface?.ReleasePointerCapture(e.Pointer);
        EndDrag();
        if (!wasDrag && wasDown)
        {
            // A click (no meaningful drag) releases the native text input behind the surface.
            _scrubSurface.Visibility = Visibility.Collapsed;
            _text.Focus(FocusState.Programmatic);
        }
    }

    private void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        EndDrag();
    }

    /// <summary>
    /// Shared by release and capture loss, so a drag cut short by lost capture still ends and
    /// reports completion.
    /// </summary>
    private void EndDrag()
    {
        var wasDrag = _dragging;
        _pointerDown = false;
        _dragging = false;
        if (wasDrag)
        {
            ScrubCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// Native-feel cue: east-west resize while a press could scrub the value.
    private void SetScrubCursor(bool scrub)
    {
        // ProtectedCursor applies only over this control; the surface's enter and exit events
        // switch between the resize cursor and the arrow.
        ProtectedCursor = InputSystemCursor.Create(
            scrub ? InputSystemCursorShape.SizeWestEast : InputSystemCursorShape.Arrow);
    }
}
