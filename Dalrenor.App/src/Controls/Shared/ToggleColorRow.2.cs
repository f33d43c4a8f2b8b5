using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// A checkbox with attached color: an effect-style toggle sitting ahead of a
/// compact color well — frame stroke, drop shadow, inner glow. Each effect's
/// whole feature (its toggle and its color) lives in one small reusable unit,
/// so the inspector repeats one of these per effect rather than hand-building
/// the same pairing three times.
///
/// The row is laid out by an <see cref="EditorRow"/>. Both edits are raised as
/// events and the host decides what to do with them.
/// </summary>
public sealed class ToggleColorRow : UserControl
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(ToggleColorRow),
        new PropertyMetadata("", (d, _) => ((ToggleColorRow)d).Sync()));

    public static readonly DependencyProperty LabelHelpProperty = DependencyProperty.Register(
        nameof(LabelHelp), typeof(string), typeof(ToggleColorRow),
        new PropertyMetadata(null, (d, _) => ((ToggleColorRow)d).Sync()));

    public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
        nameof(IsOn), typeof(bool), typeof(ToggleColorRow),
        new PropertyMetadata(false, (d, _) => ((ToggleColorRow)d).Sync()));

    public static readonly DependencyProperty ColorValueProperty = DependencyProperty.Register(
        nameof(ColorValue), typeof(RGBA), typeof(ToggleColorRow),
        new PropertyMetadata(null, (d, _) => ((ToggleColorRow)d).Sync()));

    public static readonly DependencyProperty CanResetProperty = DependencyProperty.Register(
        nameof(CanReset), typeof(bool), typeof(ToggleColorRow),
        new PropertyMetadata(false, (d, _) => ((ToggleColorRow)d).Sync()));

    private readonly ToggleSwitch _toggle = new()
    {
        OnContent = null,
        OffContent = null,
        MinWidth = 0,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly ColorWell _well = new();
    private readonly EditorRow _row = new();
    private bool _syncing;

    public ToggleColorRow()
    {
        var combo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        combo.Children.Add(_toggle);
        combo.Children.Add(_well);
        _row.RowContent = combo;
        // The row's reset button is forwarded; whether it shows (CanReset) and
        // what it does stay with the host that owns the effect.
        _row.ResetRequested += (_, _) => ResetRequested?.Invoke(this, EventArgs.Empty);

        _toggle.Toggled += (_, _) =>
        {
            // Sync writes _toggle.IsOn, which raises Toggled; without this guard a redisplay from
            // the host would echo back as a user IsOnChanged.
            if (_syncing) return;
            // IsOn is set before the event so a handler that reads IsOn sees the new state, and
            // the Sync it triggers matches the toggle it already shows.
            IsOn = _toggle.IsOn;
            IsOnChanged?.Invoke(this, IsOn);
        };
        // The well's color is forwarded without writing ColorValue, so the swatch only keeps a new
        // color if the host sets ColorValue back.
        _well.ColorChanged += (_, c) => ColorChanged?.Invoke(this, c);
        Content = _row;
        IsTabStop = false;
        // Runs once so the default label, tooltip and dimmed well apply before any property is
        // set.
        Sync();
    }

    /// <summary>The effect was switched on or off.</summary>
    public event EventHandler<bool>? IsOnChanged;

    /// <summary>The attached color was changed in the well.</summary>
    public event EventHandler<RGBA>? ColorChanged;

    /// <summary>The column reset was requested for this effect row.</summary>
    public event EventHandler? ResetRequested;

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? LabelHelp
    {
        get => (string?)GetValue(LabelHelpProperty);
        set => SetValue(LabelHelpProperty, value);
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public RGBA ColorValue
    {
        get => (RGBA)GetValue(ColorValueProperty);
        set => SetValue(ColorValueProperty, value);
    }

    public bool CanReset
    {
        get => (bool)GetValue(CanResetProperty);
        set => SetValue(CanResetProperty, value);
    }

    /// <summary>
    /// Called by every property change and pushes all state at once, so the order in which a host
    /// sets properties doesn't matter.
    /// </summary>
    private void Sync()
    {
        // Writing IsOn into the toggle raises Toggled; the flag marks that write as redisplay, not
        // a user edit.
        _syncing = true;
        _row.Label = Label;
        _row.LabelHelp = LabelHelp;
        _row.CanReset = CanReset;
        _toggle.IsOn = IsOn;
        // The toggle carries the effect's name — otherwise a screen reader
        // hears "switch".
        AutomationProperties.SetName(_toggle, $"Enable {Label}");
        // Hovering the toggle names the effect instead of a bare "On".
        ToolTipService.SetToolTip(_toggle, $"Enable {Label}");
        _well.ColorValue = ColorValue;
        // An empty or blank label falls back to "Color" rather than a name with a leading space.
        _well.Purpose = string.IsNullOrWhiteSpace(Label) ? "Color" : $"{Label} color";
        // The enable decides whether the effect renders; while it's off the
        // swatch dims and goes inert to hit-testing.
        _well.Opacity = IsOn ? 1.0 : 0.55;
        // Turning hit-testing off stops clicks on the well, so its color can't be edited while the
        // effect is off.
        _well.IsHitTestVisible = IsOn;
        _syncing = false;
    }
}
