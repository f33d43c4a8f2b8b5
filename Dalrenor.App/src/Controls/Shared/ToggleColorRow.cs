/*
 * Presents a colour setting as one labelled editor row whose content is a toggle switch next to a
 * colour well, and relays their input outward as events. Every dependency property funnels into
 * Sync, which pushes the label, help text, reset state, toggle position and colour into the child
 * controls. The toggle writes IsOn itself, but colour edits from the well are only forwarded, so a
 * later Sync pushes the old ColorValue back into the well unless the owner has written the new
 * one.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RGBA = Dalrenor.Core.Models.TextStyle.RGBA;

namespace Dalrenor.App.Controls.Shared;

/// A toggleable color editor hosted in one EditorRow: the on/off toggle sits
/// beside the ColorWell popup editor. The row carries the label, its help
/// text and the default-reset glyph; the color well is dimmed and inert
/// while the toggle is off.
public sealed class ToggleColorRow : UserControl
{
    /// <summary>
    /// Sync prefixes this text with "Enable " for the toggle's accessible name and tooltip, and
    /// also uses it to build the well's purpose.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(ToggleColorRow),
            new PropertyMetadata("", (d, _) => ((ToggleColorRow)d).Sync()));

    /// Helper text handed on to the row's label.
    public static readonly DependencyProperty LabelHelpProperty =
        DependencyProperty.Register(nameof(LabelHelp), typeof(string), typeof(ToggleColorRow),
            new PropertyMetadata(null, (d, _) => ((ToggleColorRow)d).Sync()));

    /// <summary>
    /// Written by owners and by the toggle's own handler; either way the callback runs Sync, which
    /// mirrors it into the switch and into the well's dimming.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(ToggleColorRow),
            new PropertyMetadata(false, (d, _) => ((ToggleColorRow)d).Sync()));

    public static readonly DependencyProperty ColorValueProperty =
        DependencyProperty.Register(nameof(ColorValue), typeof(RGBA), typeof(ToggleColorRow),
            new PropertyMetadata(null, (d, _) => ((ToggleColorRow)d).Sync()));

    /// CanReset shows the row's reset glyph. Callers reset the toggle and
    /// color values themselves on ResetRequested — the row only owns the glyph.
    public static readonly DependencyProperty CanResetProperty =
        DependencyProperty.Register(nameof(CanReset), typeof(bool), typeof(ToggleColorRow),
            new PropertyMetadata(false, (d, _) => ((ToggleColorRow)d).Sync()));

    /// <summary>
    /// Raised with the new state only after a user flip; programmatic IsOn changes raise nothing.
    /// </summary>
    public event EventHandler<bool> IsOnChanged;
    /// <summary>
    /// Relayed from the well with this row as sender; ColorValue itself is not updated here.
    /// </summary>
    public event EventHandler<RGBA> ColorChanged;
    public event EventHandler ColorCommitRequested;
    public event EventHandler ResetRequested;

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string LabelHelp { get => (string)GetValue(LabelHelpProperty); set => SetValue(LabelHelpProperty, value); }
    public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
    public RGBA ColorValue { get => (RGBA)GetValue(ColorValueProperty); set => SetValue(ColorValueProperty, value); }
    public bool CanReset { get => (bool)GetValue(CanResetProperty); set => SetValue(CanResetProperty, value); }

    public ToggleColorRow()
    {
        // Null On/Off content and zero MinWidth leave only the switch track, so it fits beside the
        // well in one cell.
        _toggle = new ToggleSwitch
        {
            OnContent = null,
            OffContent = null,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _well = new ColorWell();

        var cell = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        cell.Children.Add(_toggle);
        cell.Children.Add(_well);

        _row = new EditorRow { RowContent = cell };
        // The row's reset glyph is re-raised with this control as sender; no value is reset here.
        _row.ResetRequested += (_, _) => ResetRequested?.Invoke(this, EventArgs.Empty);

        _toggle.Toggled += (_, _) =>
        {
            // Sync writes _toggle.IsOn, which can raise Toggled; this flag stops that echo from
            // re-raising IsOnChanged.
            if (_syncing) return;
            // Setting IsOn runs Sync through the property callback, so the well is dimmed or
            // restored before listeners hear of the change.
            IsOn = _toggle.IsOn;
            IsOnChanged?.Invoke(this, IsOn);
        };
        _well.ColorChanged += (_, c) => ColorChanged?.Invoke(this, c);
        _well.CommitRequested += (_, _) => ColorCommitRequested?.Invoke(this, EventArgs.Empty);

        Content = _row;
        IsTabStop = false;
        // Property callbacks do not fire for default values, so this first Sync pushes the initial
        // label, state and dimming into the children.
        Sync();
    }

    private bool _syncing;
    private readonly ToggleSwitch _toggle;
    private readonly ColorWell _well;
    private readonly EditorRow _row;

    private void Sync()
    {
        _syncing = true;
        _row.Label = Label;
        _row.LabelHelp = LabelHelp;
        _row.CanReset = CanReset;
        _toggle.IsOn = IsOn;
        AutomationProperties.SetName(_toggle, "Enable " + Label);
        ToolTipService.SetToolTip(_toggle, "Enable " + Label);
        _well.ColorValue = ColorValue;
        // Example: Label "Stroke" gives "Stroke color"; a null or blank label falls back to
        // "Color".
        _well.Purpose = string.IsNullOrWhiteSpace(Label) ? "Color" : Label + " color";
        _well.Opacity = IsOn ? 1 : 0.55;
        // Only the well goes inert while off; the toggle stays live so the user can switch it back
        // on.
        _well.IsHitTestVisible = IsOn;
        _syncing = false;
    }
}
