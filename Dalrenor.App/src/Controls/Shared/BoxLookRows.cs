/*
 * Builds a stacked editor of a material drop-down and two percent fields, and turns their state
 * into a BoxLook or back. The Look setter writes all three controls under _syncing, so its own
 * writes raise no events. User edits flow through the SelectionChanged and WireNumeric handlers
 * into Changed, CommitRequested and CancelRequested. SyncResets runs after each change so that a
 * row's reset is enabled exactly when its value differs from the default. The fields hold percent,
 * and only the Look accessor converts to and from the model's 0..1.
 */
namespace Dalrenor.App.Controls.Shared;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;

/// <summary>
/// The three per-box style editor rows - Material, Roundness, Padding - with their dim-when-default
/// and reset behaviour, shared by every view that can style a box.
/// <para>
/// Roundness and Padding are edited in percent. <c>BoxLook</c> itself stays 0..1: the conversion
/// happens here, at the boundary.
/// </para>
/// </summary>
public sealed class BoxLookRows : UserControl
{
    private readonly string _purpose;
    // The material slugs, in ComboBox order - exactly BoxLook.Materials.
    private readonly ComboBox _materialBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly EditorRow _materialRow;
    private readonly UnitNumberField _roundnessField = new();
    private readonly EditorRow _roundnessRow;
    private readonly UnitNumberField _paddingField = new();
    private readonly EditorRow _paddingRow;
    /// <summary>
    /// True while the Look setter or a row reset writes the controls; handlers check it so that
    /// programmatic writes raise no Changed, commit or cancel events.
    /// </summary>
    private bool _syncing;

    public BoxLookRows(string purpose, double defaultRoundnessPercent, double defaultPaddingPercent,
        string roundnessHelp = null, string paddingHelp = null)
    {
        _purpose = purpose;
        IsTabStop = false;

        foreach (var material in BoxLook.Materials)
        {
            // Each item keeps its slug in Tag, which SelectedMaterial reads back; Content is only
            // the display name.
            _materialBox.Items.Add(new ComboBoxItem { Content = MaterialName(material), Tag = material });
        }
        // Index 0 is the first entry of BoxLook.Materials, and it is what the material reset and
        // an unknown material both select.
        _materialBox.SelectedIndex = 0;
        AutomationProperties.SetName(_materialBox, $"{purpose} style");

        _materialRow = new EditorRow
        {
            Label = "Style",
            LabelHelp = "Solid, Gradient (soft vertical sheen), Glass (translucent with a light edge), Glow (soft halo), or Underline (bar under the text).",
            RowContent = _materialBox,
        };

        _roundnessField.Spec = new UnitFieldSpec
        {
            Unit = "%",
            Minimum = 0,
            Maximum = 100,
            Step = 1,
            UnitsPerPixel = 0.5,
            Default = defaultRoundnessPercent,
        };
        _roundnessField.Value = defaultRoundnessPercent;
        AutomationProperties.SetName(_roundnessField, $"{purpose} roundness");
        _roundnessRow = new EditorRow
        {
            Label = "Roundness",
            LabelHelp = roundnessHelp ?? "Corner rounding: 0% is square, 100% is a full pill.",
            RowContent = _roundnessField,
        };

        // With Maximum 80, the largest padding ratio the Look getter can produce from the spec is
        // 80 / 100 = 0.8.
        _paddingField.Spec = new UnitFieldSpec
        {
            Unit = "%",
            Minimum = 0,
            Maximum = 80,
            Step = 1,
            UnitsPerPixel = 0.5,
            Default = defaultPaddingPercent,
        };
        _paddingField.Value = defaultPaddingPercent;
        AutomationProperties.SetName(_paddingField, $"{purpose} padding");
        _paddingRow = new EditorRow
        {
            Label = "Padding",
            LabelHelp = paddingHelp ?? "Space between the text and the box edge, as a percentage of the font size.",
            RowContent = _paddingField,
        };

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(_materialRow);
        stack.Children.Add(_roundnessRow);
        stack.Children.Add(_paddingRow);
        Content = stack;

        // Material changes report with the flag false; the setter's own index write is filtered
        // out by _syncing.
        _materialBox.SelectionChanged += (_, _) =>
        {
            if (_syncing)
            {
                return;
            }
            SyncResets();
            Changed?.Invoke(this, false);
        };
        // Setting index 0 raises SelectionChanged, whose handler runs SyncResets and the single
        // Changed, so the reset needs nothing more.
        _materialRow.ResetRequested += (_, _) => _materialBox.SelectedIndex = 0;

        WireNumeric(_roundnessField, _roundnessRow);
        WireNumeric(_paddingField, _paddingRow);
        SyncResets();
    }

    /// <summary>A material or a ratio changed; the flag is true for the two fields' own live
    /// value changes.</summary>
    public event EventHandler<bool> Changed;

    /// <summary>A ratio edit committed.</summary>
    public event EventHandler CommitRequested;

    /// <summary>A ratio edit was canceled.</summary>
    public event EventHandler CancelRequested;

    /// <summary>Commits both fields' pending keystrokes.</summary>
    public void CommitPendingEdits()
    {
        _roundnessField.CommitPendingEdit();
        _paddingField.CommitPendingEdit();
    }

    /// <summary>The look as edited - <c>null</c> for the default look (solid + default shape +
    /// default padding).</summary>
    public BoxLook Look
    {
        get
        {
            // Each part is null at its default. Example: a roundness of 37.456 rounds to 37.46 and
            // is stored as 0.3746, while a roundness at its default is stored as null.
            var look = new BoxLook
            {
                Material = SelectedMaterial == "solid" ? null : SelectedMaterial,
                // Percent back to the 0..1 the model stores.
                Roundness = _roundnessField.DiffersFromDefault ? Math.Round(_roundnessField.Value, 2) / 100 : null,
                Padding = _paddingField.DiffersFromDefault ? Math.Round(_paddingField.Value, 2) / 100 : null,
            };
            // Null stands for the default look, matching the setter, where a null value puts every
            // control back at its default.
            return look.IsDefault ? null : look;
        }
        set
        {
            // The flag is cleared in finally, so an exception in one of the writes cannot leave
            // every handler muted.
            _syncing = true;
            try
            {
                var material = BoxLook.NormalizeMaterial(value?.Material);
                // Array.IndexOf returns -1 for a slug not in Materials, and Math.Max turns that
                // into index 0.
                _materialBox.SelectedIndex = Math.Max(0, Array.IndexOf(BoxLook.Materials, material));
                // A null look or null ratio falls back to the spec default; otherwise the ratio is
                // scaled, so Roundness 0.25 becomes 25%.
                _roundnessField.Value = value?.Roundness * 100 ?? _roundnessField.Spec.Default;
                _paddingField.Value = value?.Padding * 100 ?? _paddingField.Spec.Default;
                SyncResets();
            }
            finally
            {
                _syncing = false;
            }
        }
    }

    /// <summary>
    /// Falls back to "solid" when nothing is selected or the item has no string Tag.
    /// </summary>
    private string SelectedMaterial =>
        (_materialBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "solid";

    /// <summary>
    /// Live value changes raise <c>Changed</c> with the ratio flag set; the commit edges - focus
    /// loss, the field's own commit, the end of a scrub - raise <c>CommitRequested</c>; a canceled
    /// edit raises <c>CancelRequested</c>; the row's reset restores the default as a single
    /// <c>Changed</c>.
    /// </summary>
    private void WireNumeric(UnitNumberField field, EditorRow row)
    {
        field.ValueChanged += (_, _) =>
        {
            if (_syncing)
            {
                return;
            }
            SyncResets();
            Changed?.Invoke(this, true);
        };
        field.LostFocus += (_, _) =>
        {
            if (!_syncing)
            {
                CommitRequested?.Invoke(this, EventArgs.Empty);
            }
        };
        field.CommitRequested += (_, _) =>
        {
            if (!_syncing)
            {
                CommitRequested?.Invoke(this, EventArgs.Empty);
            }
        };
        field.ScrubCompleted += (_, _) =>
        {
            if (!_syncing)
            {
                CommitRequested?.Invoke(this, EventArgs.Empty);
            }
        };
        // Resets are refreshed before CancelRequested, so the rows match whatever value the field
        // holds after the cancel.
        field.EditCanceled += (_, _) =>
        {
            if (!_syncing)
            {
                SyncResets();
                CancelRequested?.Invoke(this, EventArgs.Empty);
            }
        };
        // This callback has no _syncing check, so programmatic Value writes, such as the Look
        // setter's, still refresh the reset buttons.
        field.RegisterPropertyChangedCallback(UnitNumberField.ValueProperty, (_, _) => SyncResets());
        row.ResetRequested += (_, _) =>
        {
            _syncing = true; // the reset is one Changed, not two
            try
            {
                field.ResetToDefault();
            }
            finally
            {
                _syncing = false;
            }
            // SyncResets and Changed run only after the flag is cleared, so the reset is reported
            // once, with the flag false.
            SyncResets();
            Changed?.Invoke(this, false);
        };
    }

    private void SyncResets()
    {
        // Material counts as changed only when it is not "solid"; the two ratios use each field's
        // own default comparison.
        _materialRow.CanReset = SelectedMaterial != "solid";
        _roundnessRow.CanReset = _roundnessField.DiffersFromDefault;
        _paddingRow.CanReset = _paddingField.DiffersFromDefault;
    }

    /// <summary>The display name of a material slug.</summary>
    public static string MaterialName(string material) => material switch
    {
        "gradient" => "Gradient",
        "glass" => "Glass",
        "glow" => "Glow",
        "underline" => "Underline",
        _ => "Solid",
    };
}
