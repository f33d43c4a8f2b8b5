/*
 * Builds the highlight settings panel as a stack of editor rows and turns their control events
 * into three outgoing events. The constructor wires every child, and each handler checks
 * `_syncing` so that values pushed in by `Load` are not reported back as user edits. `Changed`
 * carries a flag: true while a color or slider is still being dragged, false for settled picks
 * such as combo selections and resets. `SyncChrome` runs after every change to show or hide the
 * custom color row and to update the reset buttons. `WriteTo` turns the current selections back
 * into fields on a `TextAnimation`.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using RGBA = Dalrenor.Core.Models.TextStyle.RGBA;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// The highlight section's rows — Active text, its custom color, Motion,
/// Roundness and Padding — as live editor rows. Each reports every change as
/// it is dragged or picked and <see cref="CommitRequested"/> only when a
/// control lets go, so one gesture becomes one undo step.
/// </summary>
public sealed class HighlightOptionsRows : UserControl
{
    /// <summary>The new-block default, as a percentage.</summary>
    public const double DefaultRoundnessPercent = 30;
    /// <summary>
    /// Passed to `BoxLookRows` as its Padding default, just as the roundness default is.
    /// </summary>
    public const double DefaultPaddingPercent = 14;

    /// <summary>The default custom Active-text color, a near-black.</summary>
    private static readonly RGBA DefaultCustomColor =
        new RGBA { R = 0.07, G = 0.07, B = 0.09, A = 1 };

    /// <summary>"Auto contrast" — the Active-text entry the box starts on.</summary>
    private const int DefaultActiveIndex = 1;

    private readonly ComboBox _motionBox;
    private readonly EditorRow _motionRow;
    private readonly BoxLookRows _lookRows;
    private readonly ComboBox _activeBox;
    private readonly EditorRow _activeRow;
    private readonly ColorWell _activeColorWell;
    private readonly EditorRow _activeColorRow;
    /// <summary>
    /// True only while `Load` is pushing stored values into the controls, so their change events
    /// are dropped instead of being raised as edits.
    /// </summary>
    private bool _syncing;

    public HighlightOptionsRows()
    {
        _motionBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _lookRows = new BoxLookRows(
            "Highlight",
            DefaultRoundnessPercent,
            DefaultPaddingPercent,
            "Corner rounding: 0% is square, 100% is a full pill. Inside a caption " +
                "background the block is never squarer than the background's own curve, so the " +
                "two shapes nest.",
            "Space between the word and the block edge, as a percentage of the font " +
                "size. The block stops halfway to the next word, and inside a caption background " +
                "it keeps a thin rim of background around it.");
        _activeBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _activeColorWell = new ColorWell { Purpose = "Active word color" };

        // The panel itself takes no keyboard focus; tabbing moves straight to its inner controls.
        IsTabStop = false;

        _motionBox.Items.Add(new ComboBoxItem { Content = "Fade", Tag = "fade" });
        _motionBox.Items.Add(new ComboBoxItem { Content = "Slide", Tag = "slide" });
        // Set before the `SelectionChanged` handler is attached, so this initial pick raises no
        // `Changed`.
        _motionBox.SelectedIndex = 0;
        AutomationProperties.SetName(_motionBox, "Highlight motion");
        _motionRow = new EditorRow
        {
            Label = "Motion",
            LabelHelp = "Fade shows a block on each word as it is spoken. Slide glides one block " +
                "from word to word.",
            RowContent = _motionBox,
        };

        _activeBox.Items.Add(new ComboBoxItem { Content = "Caption color", Tag = "base" });
        _activeBox.Items.Add(new ComboBoxItem { Content = "Auto contrast", Tag = "auto" });
        _activeBox.Items.Add(new ComboBoxItem { Content = "Custom", Tag = "custom" });
        // Also set before its handler is attached; Auto contrast is the starting choice and the
        // one reset returns to.
        _activeBox.SelectedIndex = DefaultActiveIndex;
        AutomationProperties.SetName(_activeBox, "Active word text");
        _activeRow = new EditorRow
        {
            Label = "Active text",
            LabelHelp = "Text color of the spoken word inside the block. Auto contrast picks " +
                "dark or white so the word stays readable on the highlight.",
            RowContent = _activeBox,
        };
        // The well gets its own copy, not the shared static default.
        _activeColorWell.ColorValue = Clone(DefaultCustomColor);
        _activeColorWell.HorizontalAlignment = HorizontalAlignment.Left;
        // Starts hidden; `SyncChrome` shows it only while Custom is selected.
        _activeColorRow = new EditorRow
        {
            Label = "Active color",
            LabelHelp = "Custom text color of the spoken word.",
            RowContent = _activeColorWell,
            Visibility = Visibility.Collapsed,
        };

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(_activeRow);
        stack.Children.Add(_activeColorRow);
        stack.Children.Add(_motionRow);
        stack.Children.Add(_lookRows);
        Content = stack;

        _motionBox.SelectionChanged += (_, _) => OnDiscreteChanged();
        // Reset only changes the index, and the `SelectionChanged` handler then reports it as a
        // settled change.
        _motionRow.ResetRequested += (_, _) => _motionBox.SelectedIndex = 0;

        _activeBox.SelectionChanged += (_, _) => OnDiscreteChanged();
        _activeRow.ResetRequested += (_, _) => _activeBox.SelectedIndex = DefaultActiveIndex;

        // Picking a color streams live changes (true); the single undo step comes later through
        // the well's `CommitRequested`.
        _activeColorWell.ColorChanged += (_, _) =>
        {
            if (_syncing) return;
            SyncChrome();
            Changed?.Invoke(this, true);
        };
        _activeColorWell.CommitRequested += (_, _) =>
        {
            if (!_syncing) CommitRequested?.Invoke(this, EventArgs.Empty);
        };
        // Restores the default color, then reports a settled change (false) and refreshes the
        // reset buttons.
        _activeColorRow.ResetRequested += (_, _) =>
        {
            _activeColorWell.ColorValue = Clone(DefaultCustomColor);
            OnDiscreteChanged();
        };

        // The look rows decide for themselves whether a change is live, and the flag is passed on
        // unchanged.
        _lookRows.Changed += (_, live) =>
        {
            if (!_syncing) Changed?.Invoke(this, live);
        };
        _lookRows.CommitRequested += (_, _) =>
        {
            if (!_syncing) CommitRequested?.Invoke(this, EventArgs.Empty);
        };
        _lookRows.CancelRequested += (_, _) =>
        {
            if (!_syncing) CancelRequested?.Invoke(this, EventArgs.Empty);
        };

        // Sets the starting chrome: the color row is hidden and no reset button is enabled,
        // because every control begins on its default.
        SyncChrome();
    }

    /// <summary>Every change the section can stream, live and settled alike.</summary>
    public event EventHandler<bool>? Changed;

    /// <summary>A slider drag or color pick has let go: one undo step.</summary>
    public event EventHandler? CommitRequested;

    /// <summary>The Roundness or Padding rows have cancelled their edit.</summary>
    public event EventHandler? CancelRequested;

    /// <summary>Commits any half-typed Roundness or Padding value mid-edit.</summary>
    public void CommitPendingEdits() => _lookRows.CommitPendingEdits();

    /// <summary>
    /// Loads the rows from a clip's highlight settings. With no Active-text
    /// choice stored, the highlight-block preset reads as Caption color and
    /// anything else as Auto contrast.
    /// </summary>
    public void Load(TextAnimation? animation)
    {
        // The try/finally makes sure events are unmuted even if loading throws partway through.
        _syncing = true;
        try
        {
            // Any motion that does not normalize to "slide", including a null animation, selects
            // Fade.
            _motionBox.SelectedIndex =
                TextAnimation.NormalizeMotion(animation?.HighlightMotion) == "slide" ? 1 : 0;
            _lookRows.Look = animation?.HighlightLook;

            // Example: preset "highlightBlock" with no stored ActiveText gives true, so Caption
            // color (0) is shown. With a null animation or any other preset it is false, so Auto
            // contrast (1) is shown.
            bool effective = animation is not null
                && animation.ActiveText is null
                && string.Equals(TextAnimation.CanonicalPreset(animation.Preset),
                    "highlightBlock", StringComparison.Ordinal);
            // A stored value is normalized first: "auto" maps to 1, "custom" to 2, and everything
            // else, "base" included, to Caption color at 0.
            _activeBox.SelectedIndex = (animation?.ActiveText) switch
            {
                null => effective ? 0 : DefaultActiveIndex,
                var value => TextAnimation.NormalizeActiveText(value) switch
                {
                    "auto" => 1,
                    "custom" => 2,
                    _ => 0,
                },
            };
            // The color is loaded even when Custom is not selected, so switching to Custom later
            // shows the stored color; with no stored color the default is used.
            _activeColorWell.ColorValue = Clone(animation?.ActiveTextColor ?? DefaultCustomColor);
            SyncChrome();
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Writes the rows onto <paramref name="animation"/>, normalized. UI
    /// defaults serialize as absence: Fade and Caption color mean "omitted",
    /// and the color is written only for Custom. With
    /// <paramref name="forPatch"/> each optional field instead carries an
    /// explicit value a timeline clip's merge understands.
    /// </summary>
    public void WriteTo(TextAnimation animation, bool forPatch)
    {
        // A null animation throws `ArgumentNullException` before any field is written.
        ArgumentNullException.ThrowIfNull(animation);

        // The fallbacks apply only when no item is selected or its `Tag` is not a string.
        string motion = SelectedTag(_motionBox, "fade");
        string active = SelectedTag(_activeBox, "base");
        BoxLook? look = _lookRows.Look;

        // Patch mode writes every field, turning a null look into a new `BoxLook` so the field
        // carries a value instead of being absent.
        if (forPatch)
        {
            animation.HighlightMotion = motion;
            animation.HighlightLook = look ?? new BoxLook();
            animation.ActiveText = active;
        }
        else
        {
            // Fade and Caption color are the defaults, so they are stored as null; Slide and any
            // other active choice are stored as their tag.
            animation.HighlightMotion = motion == "slide" ? motion : null;
            animation.HighlightLook = look;
            animation.ActiveText = active == "base" ? null : active;
        }
        // The color goes out only for Custom, as a fresh copy; in every other case it is cleared
        // to null, in both modes.
        animation.ActiveTextColor = active == "custom"
            ? Clone(_activeColorWell.ColorValue ?? DefaultCustomColor)
            : null;
    }

    /// <summary>
    /// Handles discrete edits: combo picks and the color reset. The chrome is refreshed before
    /// `Changed` fires, so listeners see the row visibility that matches the new choice.
    /// </summary>
    private void OnDiscreteChanged()
    {
        if (_syncing) return;
        SyncChrome();
        Changed?.Invoke(this, false);
    }

    private void SyncChrome()
    {
        bool custom = SelectedTag(_activeBox, "base") == "custom";
        _activeColorRow.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;

        // Fade at index 0 is the default, so any later entry enables reset.
        _motionRow.CanReset = _motionBox.SelectedIndex > 0;
        _activeRow.CanReset = _activeBox.SelectedIndex != DefaultActiveIndex;
        // Equality is decided by comparing the hex text that `ToHexColor` produces for each color,
        // not by comparing the raw doubles.
        _activeColorRow.CanReset = !SameColor(_activeColorWell.ColorValue, DefaultCustomColor);
    }

    /// <summary>
    /// Reads the choice from the selected item's string `Tag`, not from its display text.
    /// </summary>
    private static string SelectedTag(ComboBox box, string fallback) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;

    /// <summary>
    /// Makes a new instance holding the same four channel values.
    /// </summary>
    private static RGBA Clone(RGBA c) => new RGBA { R = c.R, G = c.G, B = c.B, A = c.A };

    private static bool SameColor(RGBA a, RGBA b) =>
        string.Equals(TextClipCommands.ToHexColor(a), TextClipCommands.ToHexColor(b),
            StringComparison.Ordinal);
}
