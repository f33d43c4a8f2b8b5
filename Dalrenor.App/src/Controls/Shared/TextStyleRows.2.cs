/*
 * Presents one TextStyle as stacked editor rows and turns each widget edit back into that style.
 * The constructor builds the widgets, wires their events, and then copies the style into them.
 * After that, edits write straight into the private _style and raise StyleChanged, while numeric
 * fields also raise StyleCommitRequested when they lose focus or commit. _defaults feeds the
 * numeric field specs, the reset-dot checks and each row's reset action, and the _syncing flag
 * brackets programmatic widget writes so they are not echoed back as user edits. ShownRows only
 * shows or collapses rows and does not touch the style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Media.Text;
using TextAlignment = Dalrenor.Core.Models.TextAlignment;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Text format as editor rows: font family, style, size, alignment,
/// color, background, outline, shadow. Value in, edited value out.
/// </summary>
public sealed class TextStyleRows : UserControl
{
    /// <summary>
    /// Raised for each widget edit, carrying the whole edited style.
    /// IsLiveNumeric marks the continuous numeric-field updates.
    /// </summary>
    public event EventHandler<TextStyleChangedEventArgs>? StyleChanged;

    /// <summary>The user committed the current style.</summary>
    public event EventHandler<TextStyle>? StyleCommitRequested;

    /// <summary>
    /// The style being edited. Handlers mutate it in place, so StyleChanged receivers and Value
    /// readers all get this same instance until the Value setter swaps in a fresh copy.
    /// </summary>
    TextStyle _style = new();
    /// <summary>
    /// Per-field defaults. They are compared against _style to light each row's reset dot, copied
    /// back on reset, and used as the Default of each numeric field spec.
    /// </summary>
    TextStyle _defaults = new();
    TextStyleRowKind _shownRows = TextStyleRowKind.All;
    /// <summary>
    /// True while code writes values into widgets. RaiseChanged, RaiseCommitted, OnFontEdited,
    /// SetAlignment and the shadow switch handler return early while it is set, so those writes
    /// don't surface as user edits.
    /// </summary>
    bool _syncing;

    readonly ComboBox _fontBox;
    /// <summary>
    /// Hint under the font box. It stays collapsed unless ShowResolvedFont finds that the requested
    /// name renders as a different family.
    /// </summary>
    readonly TextBlock _fontResolved;
    readonly EditorRow _fontRow;
    readonly ToggleButton _boldBtn;
    readonly ToggleButton _italicBtn;
    readonly EditorRow _weightRow;
    readonly UnitNumberField _sizeField;
    readonly EditorRow _sizeRow;
    readonly ToggleButton _alignLeftBtn;
    readonly ToggleButton _alignCenterBtn;
    readonly ToggleButton _alignRightBtn;
    readonly EditorRow _alignRow;
    readonly ColorWell _colorWell;
    readonly EditorRow _colorRow;
    readonly ToggleColorRow _backgroundRow;
    readonly ToggleColorRow _outlineRow;
    readonly ToggleSwitch _shadowSwitch;
    readonly EditorRow _shadowRow;
    readonly UnitNumberField _offsetXField;
    readonly UnitNumberField _offsetYField;
    readonly EditorRow _offsetXRow;
    readonly EditorRow _offsetYRow;
    readonly UnitNumberField _blurField;
    readonly EditorRow _blurRow;

    /// <summary>Which rows are shown.</summary>
    public TextStyleRowKind ShownRows
    {
        get => _shownRows;
        set
        {
            _shownRows = value;
            // Visibility changes at once. The constructor also calls ApplyShownRows at its end, so
            // the initial All value takes effect.
            ApplyShownRows();
        }
    }

    /// <summary>Shows only the rows named in ShownRows.</summary>
    void ApplyShownRows()
    {
        _fontRow.Visibility = RowVisibility(TextStyleRowKind.Font);
        _weightRow.Visibility = RowVisibility(TextStyleRowKind.Traits);
        _sizeRow.Visibility = RowVisibility(TextStyleRowKind.Size);
        _alignRow.Visibility = RowVisibility(TextStyleRowKind.Alignment);
        _colorRow.Visibility = RowVisibility(TextStyleRowKind.Color);
        _backgroundRow.Visibility = RowVisibility(TextStyleRowKind.Background);
        _outlineRow.Visibility = RowVisibility(TextStyleRowKind.Outline);
        _shadowRow.Visibility = RowVisibility(TextStyleRowKind.Shadow);
        // One flag governs all three shadow geometry rows together, so offsets and blur can be
        // hidden while the shadow on/off row stays visible.
        Visibility geometry = RowVisibility(TextStyleRowKind.ShadowGeometry);
        _offsetXRow.Visibility = geometry;
        _offsetYRow.Visibility = geometry;
        _blurRow.Visibility = geometry;
    }

    /// <summary>Visibility of one row under the current ShownRows.</summary>
    Visibility RowVisibility(TextStyleRowKind kind)
        => _shownRows.HasFlag(kind) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Builds the rows and wires their edits.</summary>
    public TextStyleRows()
    {
        // Editable, so a family not in the list can be typed. ReadFontName then falls back to the
        // box's Text when nothing is selected.
        _fontBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEditable = true,
        };
        _fontResolved = new TextBlock
        {
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed,
        };
        _fontRow = new EditorRow { Label = "Font", LabelHelp = "System families. Helvetica and SF names render as Segoe UI on Windows." };

        // Only the Bold button draws its own label in bold face. The italic and alignment buttons
        // use normal weight.
        _boldBtn = TraitButton("Bold", "Bold", boldFace: true);
        _italicBtn = TraitButton("Italic", "Italic", boldFace: false);
        _weightRow = new EditorRow { Label = "Style", LabelHelp = "Bold and italic.", ShowLabel = false };

        _sizeField = new UnitNumberField();
        _sizeRow = new EditorRow { Label = "Size", LabelHelp = "Font size in points." };

        _alignLeftBtn = TraitButton("Left", "Align left", boldFace: false);
        _alignCenterBtn = TraitButton("Center", "Align center", boldFace: false);
        _alignRightBtn = TraitButton("Right", "Align right", boldFace: false);
        _alignRow = new EditorRow { Label = "Alignment", LabelHelp = "Horizontal alignment.", ShowLabel = false };

        _colorWell = new ColorWell { Purpose = "Text color" };
        _colorRow = new EditorRow { Label = "Color", LabelHelp = "Fill color of the text." };
        _backgroundRow = new ToggleColorRow { Label = "Background", LabelHelp = "Pill behind the text. Padding and corner radius are not modelled on Windows yet." };
        _outlineRow = new ToggleColorRow { Label = "Outline", LabelHelp = "Outline color. Width is not modelled on Windows yet (WP-126)." };

        _shadowSwitch = new ToggleSwitch { OffContent = "Off", OnContent = "On" };
        _shadowRow = new EditorRow { Label = "Shadow", LabelHelp = "Shadow on or off." };
        _offsetXField = new UnitNumberField();
        _offsetYField = new UnitNumberField();
        _offsetXRow = new EditorRow { Label = "Shadow X", LabelHelp = "Shadow horizontal offset in points." };
        _offsetYRow = new EditorRow { Label = "Shadow Y", LabelHelp = "Shadow vertical offset in points." };
        _blurField = new UnitNumberField();
        _blurRow = new EditorRow { Label = "Shadow blur", LabelHelp = "Shadow blur radius." };

        _fontRow.RowContent = new StackPanel { Spacing = 2, Children = { _fontBox, _fontResolved } };
        _weightRow.RowContent = EqualButtons(_boldBtn, _italicBtn);
        _sizeRow.RowContent = _sizeField;
        _alignRow.RowContent = EqualButtons(_alignLeftBtn, _alignCenterBtn, _alignRightBtn);
        _colorWell.ShowValue = true;
        _colorWell.HorizontalAlignment = HorizontalAlignment.Stretch;
        _colorRow.RowContent = _colorWell;
        _shadowRow.RowContent = _shadowSwitch;
        _offsetXRow.RowContent = _offsetXField;
        _offsetYRow.RowContent = _offsetYField;
        _blurRow.RowContent = _blurField;

        // Screen order follows this list, not the field order, so the Size row sits above the
        // Bold/Italic row.
        Content = new StackPanel
        {
            Spacing = 2,
            Children = { _fontRow, _sizeRow, _weightRow, _alignRow, _colorRow, _backgroundRow, _outlineRow, _shadowRow, _offsetXRow, _offsetYRow, _blurRow }
        };
        // The container itself takes no keyboard focus; tabbing goes straight to its widgets.
        IsTabStop = false;

        // This runs while _defaults is still a new TextStyle. Because EnsureFontItems returns once
        // items exist, a default font supplied later through Defaults is not inserted into the
        // list.
        EnsureFontItems();
        // Specs are set before any handler is attached, so assigning them here cannot reach the
        // ValueChanged handlers.
        ApplySpecs();

        _fontBox.SelectionChanged += (_, _) => OnFontEdited();
        // Handling focus loss as well as selection picks up a typed name that matches no list
        // entry.
        _fontBox.LostFocus += (_, _) => OnFontEdited();
        // Writes the default name, then redraws the box with _syncing set, so the box's
        // SelectionChanged does not re-enter OnFontEdited. A single non-live StyleChanged follows.
        _fontRow.ResetRequested += (_, _) =>
        {
            _style.FontName = _defaults.FontName;
            _syncing = true;
            try { ApplyFontToWidgets(); }
            finally { _syncing = false; }
            RaiseChanged(false);
        };

        _boldBtn.Click += (_, _) =>
        {
            // Reads the toggle's new checked state after the click; a null, indeterminate state
            // counts as off.
            _style.IsBold = _boldBtn.IsChecked ?? false;
            SyncWeightReset();
            RaiseChanged(false);
        };
        _italicBtn.Click += (_, _) =>
        {
            _style.IsItalic = _italicBtn.IsChecked ?? false;
            SyncWeightReset();
            RaiseChanged(false);
        };
        _weightRow.ResetRequested += (_, _) =>
        {
            // Bold and italic share one reset dot and are restored together.
            _style.IsBold = _defaults.IsBold;
            _style.IsItalic = _defaults.IsItalic;
            _syncing = true;
            try
            {
                _boldBtn.IsChecked = _style.IsBold;
                _italicBtn.IsChecked = _style.IsItalic;
                SyncWeightReset();
            }
            finally { _syncing = false; }
            RaiseChanged(false);
        };

        // Fires as live numeric changes (true), so listeners can tell continuous updates from
        // discrete edits. The commit comes separately from LostFocus or CommitRequested.
        _sizeField.ValueChanged += (_, _) =>
        {
            _style.FontSize = _sizeField.Value;
            SyncSizeReset();
            RaiseChanged(true);
        };
        _sizeField.LostFocus += (_, _) => RaiseCommitted();
        _sizeField.CommitRequested += (_, _) => RaiseCommitted();
        _sizeRow.ResetRequested += (_, _) => ResetNumeric(_sizeField);

        _alignLeftBtn.Click += (_, _) => SetAlignment(TextAlignment.Left);
        _alignCenterBtn.Click += (_, _) => SetAlignment(TextAlignment.Center);
        _alignRightBtn.Click += (_, _) => SetAlignment(TextAlignment.Right);
        // Reuses SetAlignment with the default value, which also clears the dot because alignment
        // then equals the default.
        _alignRow.ResetRequested += (_, _) => SetAlignment(_defaults.Alignment);

        _colorWell.ColorChanged += (_, c) =>
        {
            // Copies the color so _style.Color never shares an object with the well.
            _style.Color = CloneRgba(c);
            SyncColorReset();
            RaiseChanged(false);
        };
        _colorRow.ResetRequested += (_, _) =>
        {
            _style.Color = CloneRgba(_defaults.Color);
            _syncing = true;
            try
            {
                // The well gets its own copy, and _syncing keeps the ColorValue write from
                // counting as a user edit before the single StyleChanged below.
                _colorWell.ColorValue = CloneRgba(_style.Color);
                SyncColorReset();
            }
            finally { _syncing = false; }
            RaiseChanged(false);
        };

        _backgroundRow.IsOnChanged += (_, on) =>
        {
            // SyncBackgroundReset writes the toggle and color back into the row as well as
            // updating its reset dot.
            _style.Background.Enabled = on;
            SyncBackgroundReset();
            RaiseChanged(false);
        };
        _backgroundRow.ColorChanged += (_, c) =>
        {
            _style.Background.Color = CloneRgba(c);
            SyncBackgroundReset();
            RaiseChanged(false);
        };
        _backgroundRow.ResetRequested += (_, _) =>
        {
            // Restores both the on state and the color, since the row's dot lights when either one
            // differs from the default.
            _style.Background.Enabled = _defaults.Background.Enabled;
            _style.Background.Color = CloneRgba(_defaults.Background.Color);
            SyncBackgroundReset();
            RaiseChanged(false);
        };

        _outlineRow.IsOnChanged += (_, on) =>
        {
            _style.Border.Enabled = on;
            SyncOutlineReset();
            RaiseChanged(false);
        };
        _outlineRow.ColorChanged += (_, c) =>
        {
            _style.Border.Color = CloneRgba(c);
            SyncOutlineReset();
            RaiseChanged(false);
        };
        _outlineRow.ResetRequested += (_, _) =>
        {
            _style.Border.Enabled = _defaults.Border.Enabled;
            _style.Border.Color = CloneRgba(_defaults.Border.Color);
            SyncOutlineReset();
            RaiseChanged(false);
        };

        _shadowSwitch.Toggled += (_, _) =>
        {
            // Keeps the programmatic IsOn writes in RefreshFromStyle and in the shadow reset below
            // from rewriting _style.Shadow.Enabled.
            if (_syncing) return;
            _style.Shadow.Enabled = _shadowSwitch.IsOn;
            SyncShadowReset();
            RaiseChanged(false);
        };
        _shadowRow.ResetRequested += (_, _) =>
        {
            _style.Shadow.Enabled = _defaults.Shadow.Enabled;
            _syncing = true;
            try { _shadowSwitch.IsOn = _style.Shadow.Enabled; SyncShadowReset(); }
            finally { _syncing = false; }
            RaiseChanged(false);
        };

        // Both offsets feed one shared reset state; see SyncOffsetReset.
        _offsetXField.ValueChanged += (_, _) =>
        {
            _style.Shadow.OffsetX = _offsetXField.Value;
            SyncOffsetReset();
            RaiseChanged(true);
        };
        _offsetYField.ValueChanged += (_, _) =>
        {
            _style.Shadow.OffsetY = _offsetYField.Value;
            SyncOffsetReset();
            RaiseChanged(true);
        };
        _offsetXField.LostFocus += (_, _) => RaiseCommitted();
        _offsetXField.CommitRequested += (_, _) => RaiseCommitted();
        _offsetYField.LostFocus += (_, _) => RaiseCommitted();
        _offsetYField.CommitRequested += (_, _) => RaiseCommitted();
        _offsetXRow.ResetRequested += (_, _) => ResetNumeric(_offsetXField);
        _offsetYRow.ResetRequested += (_, _) => ResetNumeric(_offsetYField);

        _blurField.ValueChanged += (_, _) =>
        {
            _style.Shadow.Blur = _blurField.Value;
            SyncBlurReset();
            RaiseChanged(true);
        };
        _blurField.LostFocus += (_, _) => RaiseCommitted();
        _blurField.CommitRequested += (_, _) => RaiseCommitted();
        _blurRow.ResetRequested += (_, _) => ResetNumeric(_blurField);

        // The initial style reaches the widgets only after every handler exists. The _syncing flag
        // inside RefreshFromStyle keeps this from raising StyleChanged.
        RefreshFromStyle();
        ApplyShownRows();
    }

    /// <summary>The edited style. Setting it refreshes every widget.</summary>
    public TextStyle Value
    {
        // Returns the live instance, not a copy.
        get => _style;
        set
        {
            // Null becomes a fresh TextStyle. The caller's object is copied, so later widget edits
            // never change it.
            _style = CloneStyle(value ?? new TextStyle());
            RefreshFromStyle();
        }
    }

    /// <summary>The document default per field; setting it re-measures every reset dot.</summary>
    public TextStyle Defaults
    {
        get => _defaults;
        set
        {
            // Rebuilds the numeric specs so their defaults follow, then recomputes every dot. The
            // edited style itself is left unchanged.
            _defaults = CloneStyle(value ?? new TextStyle());
            ApplySpecs();
            SyncAllResets();
        }
    }

    void RaiseChanged(bool isLiveNumeric)
    {
        // isLiveNumeric is true only from the ValueChanged handlers of the size, offset and blur
        // fields.
        if (_syncing) return;
        StyleChanged?.Invoke(this, new TextStyleChangedEventArgs(_style, isLiveNumeric));
    }

    void RaiseCommitted()
    {
        if (_syncing) return;
        StyleCommitRequested?.Invoke(this, _style);
    }

    /// <summary>
    /// Returns the field to its spec default. _syncing is set so change events raised meanwhile do
    /// not fire StyleChanged, and one non-live StyleChanged follows.
    /// </summary>
    void ResetNumeric(UnitNumberField field)
    {
        _syncing = true;
        try { field.ResetToDefault(); }
        finally { _syncing = false; }
        RaiseChanged(false);
    }

    void OnFontEdited()
    {
        if (_syncing) return;
        // Reads the name from the box rather than from event arguments, so a selection and typed
        // text are handled the same way.
        _style.FontName = ReadFontName();
        ShowResolvedFont(_style.FontName);
        SyncFontReset();
        RaiseChanged(false);
    }

    void SetAlignment(TextAlignment alignment)
    {
        if (_syncing) return;
        _style.Alignment = alignment;
        SyncAlignmentButtons();
        // The dot lights only when the chosen alignment differs from the default alignment.
        _alignRow.CanReset = alignment != _defaults.Alignment;
        RaiseChanged(false);
    }

    /// <summary>
    /// Pushes every _style value into its widget under _syncing. It ends with SyncAllResets so the
    /// dots match the new style.
    /// </summary>
    void RefreshFromStyle()
    {
        _syncing = true;
        try
        {
            ApplyFontToWidgets();
            _boldBtn.IsChecked = _style.IsBold;
            _italicBtn.IsChecked = _style.IsItalic;
            _sizeField.Value = _style.FontSize;
            SyncAlignmentButtons();
            _colorWell.ColorValue = CloneRgba(_style.Color);
            _backgroundRow.IsOn = _style.Background.Enabled;
            _backgroundRow.ColorValue = CloneRgba(_style.Background.Color);
            _outlineRow.IsOn = _style.Border.Enabled;
            _outlineRow.ColorValue = CloneRgba(_style.Border.Color);
            _shadowSwitch.IsOn = _style.Shadow.Enabled;
            _offsetXField.Value = _style.Shadow.OffsetX;
            _offsetYField.Value = _style.Shadow.OffsetY;
            _blurField.Value = _style.Shadow.Blur;
            SyncAllResets();
        }
        finally { _syncing = false; }
    }

    // ---- Widgets from the style ----

    /// <summary>Shows the edited style's font: box, resolved-font note, reset dot.</summary>
    void ApplyFontToWidgets()
    {
        // SetFont runs first because SyncFontReset reads the name back from the box, not from
        // _style.
        SetFont(_style.FontName);
        ShowResolvedFont(_style.FontName);
        SyncFontReset();
    }

    void SyncAllResets()
    {
        SyncFontReset();
        SyncWeightReset();
        SyncSizeReset();
        _alignRow.CanReset = _style.Alignment != _defaults.Alignment;
        SyncColorReset();
        SyncBackgroundReset();
        SyncOutlineReset();
        SyncShadowReset();
        SyncOffsetReset();
        SyncBlurReset();
    }

    /// <summary>
    /// Compares the name shown in the box with the default, ignoring case. For example, "abc"
    /// against a default of "ABC" leaves the dot off.
    /// </summary>
    void SyncFontReset() => _fontRow.CanReset = !string.Equals(ReadFontName(), _defaults.FontName, StringComparison.OrdinalIgnoreCase);
    void SyncWeightReset() => _weightRow.CanReset = _style.IsBold != _defaults.IsBold || _style.IsItalic != _defaults.IsItalic;
    /// <summary>
    /// The numeric dots ask the field whether its value differs from its spec default, which
    /// ApplySpecs took from _defaults.
    /// </summary>
    void SyncSizeReset() => _sizeRow.CanReset = _sizeField.DiffersFromDefault;
    /// <summary>
    /// Equality goes through SameColor, so two colors count as the same when their hex forms match.
    /// </summary>
    void SyncColorReset() => _colorRow.CanReset = !SameColor(_style.Color, _defaults.Color);
    void SyncBackgroundReset()
    {
        _backgroundRow.IsOn = _style.Background.Enabled;
        _backgroundRow.ColorValue = CloneRgba(_style.Background.Color);
        _backgroundRow.CanReset = _style.Background.Enabled != _defaults.Background.Enabled || !SameColor(_style.Background.Color, _defaults.Background.Color);
    }

    void SyncOutlineReset()
    {
        _outlineRow.IsOn = _style.Border.Enabled;
        _outlineRow.ColorValue = CloneRgba(_style.Border.Color);
        _outlineRow.CanReset = _style.Border.Enabled != _defaults.Border.Enabled || !SameColor(_style.Border.Color, _defaults.Border.Color);
    }

    void SyncShadowReset() => _shadowRow.CanReset = _style.Shadow.Enabled != _defaults.Shadow.Enabled;
    void SyncOffsetReset()
    {
        // If either offset differs from its default, both the X and the Y rows show a dot.
        bool canReset = _offsetXField.DiffersFromDefault || _offsetYField.DiffersFromDefault;
        _offsetXRow.CanReset = canReset;
        _offsetYRow.CanReset = canReset;
    }

    void SyncBlurReset() => _blurRow.CanReset = _blurField.DiffersFromDefault;

    void SyncAlignmentButtons()
    {
        _alignLeftBtn.IsChecked = _style.Alignment == TextAlignment.Left;
        _alignCenterBtn.IsChecked = _style.Alignment == TextAlignment.Center;
        _alignRightBtn.IsChecked = _style.Alignment == TextAlignment.Right;
    }

    // ---- Widget setup ----

    /// <summary>Sets the numeric field specs from the current defaults.</summary>
    void ApplySpecs()
    {
        // Size is limited to 12 through 300 pt in whole steps of 1, with no decimals.
        _sizeField.Spec = new UnitFieldSpec
        {
            Unit = "pt",
            Minimum = 12,
            Maximum = 300,
            Step = 1,
            Decimals = 0,
            UnitsPerPixel = 0.5,
            Default = _defaults.FontSize,
        };
        // Each offset spans -200 to 200 px in 0.5 steps with one decimal. Only the default differs
        // between X and Y.
        _offsetXField.Spec = OffsetSpec(_defaults.Shadow.OffsetX);
        _offsetYField.Spec = OffsetSpec(_defaults.Shadow.OffsetY);
        // Blur spans 0 to 80 px in 0.5 steps with one decimal.
        _blurField.Spec = new UnitFieldSpec
        {
            Unit = " px",
            Minimum = 0,
            Maximum = 80,
            Step = 0.5,
            Decimals = 1,
            UnitsPerPixel = 1,
            Default = _defaults.Shadow.Blur,
        };
    }

    static UnitFieldSpec OffsetSpec(double def) => new()
    {
        Unit = " px",
        Minimum = -200,
        Maximum = 200,
        Step = 0.5,
        Decimals = 1,
        UnitsPerPixel = 1,
        Default = def,
    };

    /// <summary>Fills the font box once with the system families, adding the default font first when missing.</summary>
    void EnsureFontItems()
    {
        // Returns once the list is filled, so the font catalog is read at most once.
        if (_fontBox.Items.Count > 0) return;
        foreach (string name in SystemFontCatalog.FamilyNames())
            _fontBox.Items.Add(name);
        // The default name goes to index 0 only when it is not blank and no existing entry matches
        // it, ignoring case.
        if (!_fontBox.Items.OfType<string>().Any(n => string.Equals(n, _defaults.FontName, StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(_defaults.FontName))
            _fontBox.Items.Insert(0, _defaults.FontName);
    }

    /// <summary>Selects the box entry matching name (case-insensitive) or leaves it typed.</summary>
    void SetFont(string fontName)
    {
        // A blank name falls back to the default; any other name is trimmed before matching.
        string value = string.IsNullOrWhiteSpace(fontName) ? _defaults.FontName : fontName.Trim();
        for (int i = 0; i < _fontBox.Items.Count; i++)
        {
            if (_fontBox.Items[i] is string name
                && string.Equals(name, value, StringComparison.OrdinalIgnoreCase))
            {
                _fontBox.SelectedIndex = i;
                return;
            }
        }
        // With no match, the selection is cleared and the name is shown as typed text, which
        // ReadFontName later reads back.
        _fontBox.SelectedIndex = -1;
        _fontBox.Text = value;
    }

    /// <summary>The font the box currently names.</summary>
    string ReadFontName()
    {
        string? selected = _fontBox.SelectedItem as string;
        // A non-blank selection wins over typed text. When both are empty, the default name is
        // returned.
        if (!string.IsNullOrWhiteSpace(selected)) return selected.Trim();
        string? typed = _fontBox.Text?.Trim();
        return string.IsNullOrEmpty(typed) ? _defaults.FontName : typed!;
    }

    /// <summary>
    /// Notes when the requested name renders as another family on
    /// Windows; the stored name is kept as it is.
    /// </summary>
    void ShowResolvedFont(string requested)
    {
        // Null becomes empty, which takes the fallback branch below.
        string name = (requested ?? "").Trim();
        List<string> installed = _fontBox.Items.OfType<string>().ToList();
        string resolved;
        if (name.Length == 0
            || name.StartsWith("Helvetica", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("SF Pro", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(".SF", StringComparison.OrdinalIgnoreCase))
        {
            resolved = "Segoe UI"; // mac family names map to Segoe UI
        }
        else
        {
            string bare = name;
            // Only the first matching suffix is stripped because of the break, and "-Bold" is
            // checked before " Bold". For example, "Name-Bold" becomes "Name".
            foreach (string suffix in new[] { "-Bold", "-Semibold", "-Medium", "-Regular", "-Light", " Bold", " Semibold" })
            {
                if (bare.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    bare = bare[..^suffix.Length].Trim();
                    break;
                }
            }
            // Tries the stripped name, then the full name, then the fallback. For example,
            // "Name-Bold" with "Name" installed resolves to "Name"; since that differs from the
            // request, the note reads "Renders as Name on Windows".
            resolved = installed.FirstOrDefault(f => string.Equals(f, bare, StringComparison.OrdinalIgnoreCase))
                       ?? installed.FirstOrDefault(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase))
                       ?? "Segoe UI";
        }
        // The note hides only when the resolved family equals the request ignoring case. An empty
        // request resolves to the fallback, so it shows the note.
        bool matches = string.Equals(resolved, name, StringComparison.OrdinalIgnoreCase);
        _fontResolved.Text = matches ? "" : $"Renders as {resolved} on Windows";
        _fontResolved.Visibility = matches ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- Widget factories ----

    /// <summary>Two+ toggle buttons share one row width.</summary>
    static Grid EqualButtons(params ToggleButton[] buttons)
    {
        var grid = new Grid { ColumnSpacing = 4 };
        for (int i = 0; i < buttons.Length; i++)
        {
            // Each column gets star width 1, so n buttons split the row width equally.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttons[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(buttons[i], i);
            grid.Children.Add(buttons[i]);
        }
        return grid;
    }

    /// <summary>A compact toggle for one trait, named for automation and tooltip.</summary>
    static ToggleButton TraitButton(string content, string name, bool boldFace)
    {
        var button = new ToggleButton
        {
            Content = content,
            Padding = new Thickness(8, 4, 8, 4),
            MinWidth = 28,
            FontWeight = boldFace ? FontWeights.Bold : FontWeights.Normal,
        };
        // One string serves as both the accessible name and the tooltip text.
        AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, name);
        return button;
    }

    // ---- Value helpers ----

    /// <summary>A field-for-field copy of a TextStyle (colors cloned too).</summary>
    static TextStyle CloneStyle(TextStyle source) => new()
    {
        FontName = source.FontName,
        FontSize = source.FontSize,
        FontScale = source.FontScale,
        IsBold = source.IsBold,
        IsItalic = source.IsItalic,
        Color = CloneRgba(source.Color),
        Alignment = source.Alignment,
        Shadow = new TextStyle.ShadowStyle
        {
            Enabled = source.Shadow.Enabled,
            Color = CloneRgba(source.Shadow.Color),
            OffsetX = source.Shadow.OffsetX,
            OffsetY = source.Shadow.OffsetY,
            Blur = source.Shadow.Blur,
        },
        Background = new TextStyle.FillStyle
        {
            Enabled = source.Background.Enabled,
            Color = CloneRgba(source.Background.Color),
        },
        Border = new TextStyle.FillStyle
        {
            Enabled = source.Border.Enabled,
            Color = CloneRgba(source.Border.Color),
        },
        ExtensionData = source.ExtensionData,
    };

    /// <summary>A copy of a color, so widgets and the style never share one.</summary>
    static TextStyle.RGBA CloneRgba(TextStyle.RGBA? color)
    {
        // A null color becomes a default RGBA, so callers always get a non-null copy.
        color ??= new TextStyle.RGBA();
        return new TextStyle.RGBA { R = color.R, G = color.G, B = color.B, A = color.A };
    }

    /// <summary>Colors equal by their hex forms.</summary>
    static bool SameColor(TextStyle.RGBA a, TextStyle.RGBA b)
        => string.Equals(TextClipCommands.ToHexColor(a), TextClipCommands.ToHexColor(b), StringComparison.Ordinal);
}
