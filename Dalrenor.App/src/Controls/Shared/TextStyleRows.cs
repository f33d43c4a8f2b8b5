/*
 * Turns a TextStyle into a column of editor rows and writes each user edit back into one working
 * copy, raising StyleChanged, StyleCommitRequested or StyleCancelRequested. Value and Defaults are
 * stored as deep copies. RefreshFromStyle pushes the whole copy into the widgets with _syncing
 * set, so the handlers that copy widget values back stay silent. Each row's reset button is
 * enabled by comparing its part of the copy (or a field's spec default) against the defaults copy.
 * ApplyShownRows combines the ShownRows flags with the background and outline on/off state to
 * decide which rows are visible.
 */
using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Media.Text;
using TextAlignment = Dalrenor.Core.Models.TextAlignment;

namespace Dalrenor.App.Controls.Shared
{
    /// <summary>
    /// Builds its whole visual tree in code. The widgets are created once in the constructor and
    /// never replaced, so the event wiring there holds for the life of the control.
    /// </summary>
    public sealed class TextStyleRows : UserControl
    {
        /// <summary>
        /// The working copy that every edit changes in place. The same instance is returned by
        /// Value and passed to StyleChanged and StyleCommitRequested, so a listener holding it will
        /// see later edits.
        /// </summary>
        private TextStyle _style;
        /// <summary>
        /// Reset target for each row. Also supplies the Default in the numeric field specs built by
        /// ApplySpecs.
        /// </summary>
        private TextStyle _defaults;
        /// <summary>
        /// Flag set of rows the caller wants shown. The background look rows and the outline width
        /// row also depend on whether those features are on.
        /// </summary>
        private TextStyleRowKind _shownRows;
        /// <summary>
        /// True while code is pushing values into widgets. RaiseChanged, RaiseCommitted and
        /// RaiseCanceled return early while it is set, so programmatic updates raise no events.
        /// </summary>
        private bool _syncing;

        private readonly ComboBox _fontBox;
        private readonly TextBlock _fontResolved;
        private readonly EditorRow _fontRow;
        private readonly ToggleButton _boldBtn;
        private readonly ToggleButton _italicBtn;
        private readonly EditorRow _weightRow;
        private readonly UnitNumberField _sizeField;
        private readonly EditorRow _sizeRow;
        private readonly ToggleButton _alignLeftBtn;
        private readonly ToggleButton _alignCenterBtn;
        private readonly ToggleButton _alignRightBtn;
        private readonly EditorRow _alignRow;
        private readonly ColorWell _colorWell;
        private readonly EditorRow _colorRow;
        private readonly ToggleColorRow _backgroundRow;
        private readonly ToggleColorRow _outlineRow;
        private readonly BoxLookRows _backgroundLookRows;
        private readonly UnitNumberField _outlineWidthField;
        private readonly EditorRow _outlineWidthRow;
        /// <summary>
        /// Both are passed to BoxLookRows in the constructor.
        /// </summary>
        public const double DefaultBackgroundRoundnessPercent = 20;
        public const double DefaultBackgroundPaddingPercent = 16;
        private readonly ToggleSwitch _shadowSwitch;
        private readonly EditorRow _shadowRow;
        private readonly UnitNumberField _offsetXField;
        private readonly UnitNumberField _offsetYField;
        private readonly EditorRow _offsetXRow;
        private readonly EditorRow _offsetYRow;
        private readonly UnitNumberField _blurField;
        private readonly EditorRow _blurRow;

        /// <summary>
        /// Outline width is edited in percent of the font size and stored in the style as a
        /// fraction. Its Default of 4 is fixed here, so the outline width reset goes to 4% whatever
        /// Defaults holds.
        /// </summary>
        public static UnitFieldSpec OutlineWidthSpec => new UnitFieldSpec
        {
            Unit = "%",
            Minimum = 0,
            Maximum = 25,
            Step = 0.5,
            Decimals = 1,
            UnitsPerPixel = 0.1,
            Default = 4
        };

        /// <summary>
        /// Order matters. The font list is filled and the specs are set before any handler is
        /// attached. RefreshFromStyle then runs last, under _syncing, so filling the widgets from
        /// the initial style raises nothing.
        /// </summary>
        public TextStyleRows()
        {
            _style = new TextStyle();
            _defaults = new TextStyle();
            _shownRows = TextStyleRowKind.All;

            _fontBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, IsEditable = true };
            _fontResolved = new TextBlock
            {
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            _fontRow = new EditorRow { Label = "Font", LabelHelp = "System families. Helvetica and SF names render as Segoe UI on Windows." };

            _boldBtn = TraitButton("Bold", "Bold", isBoldFace: true);
            _italicBtn = TraitButton("Italic", "Italic", isBoldFace: false);
            _weightRow = new EditorRow { Label = "Style", LabelHelp = "Bold and italic.", ShowLabel = false };

            _sizeField = new UnitNumberField();
            _sizeRow = new EditorRow { Label = "Size", LabelHelp = "Font size in points." };

            _alignLeftBtn = TraitButton("Left", "Align left", isBoldFace: false);
            _alignCenterBtn = TraitButton("Center", "Align center", isBoldFace: false);
            _alignRightBtn = TraitButton("Right", "Align right", isBoldFace: false);
            _alignRow = new EditorRow { Label = "Alignment", LabelHelp = "Horizontal alignment.", ShowLabel = false };

            _colorWell = new ColorWell { Purpose = "Text color" };
            _colorRow = new EditorRow { Label = "Color", LabelHelp = "Fill color of the text." };

            _backgroundRow = new ToggleColorRow { Label = "Background", LabelHelp = "Box behind the text. Style, roundness and padding are below when it is on." };
            _outlineRow = new ToggleColorRow { Label = "Outline", LabelHelp = "Outline color. Set the thickness with Outline width." };
            _backgroundLookRows = new BoxLookRows("Background", DefaultBackgroundRoundnessPercent, DefaultBackgroundPaddingPercent);

            _outlineWidthField = new UnitNumberField();
            _outlineWidthRow = new EditorRow { Label = "Outline width", LabelHelp = "Thickness of the outline outside each letter, as a percentage of the font size." };

            _shadowSwitch = new ToggleSwitch { OffContent = "Off", OnContent = "On" };
            _shadowRow = new EditorRow { Label = "Shadow", LabelHelp = "Shadow on or off." };
            _offsetXField = new UnitNumberField();
            _offsetYField = new UnitNumberField();
            _offsetXRow = new EditorRow { Label = "Shadow X", LabelHelp = "Shadow horizontal offset in points." };
            _offsetYRow = new EditorRow { Label = "Shadow Y", LabelHelp = "Shadow vertical offset in points." };
            _blurField = new UnitNumberField();
            _blurRow = new EditorRow { Label = "Shadow blur", LabelHelp = "Shadow blur radius." };

            // The resolved-font note sits under the combo box. ShowResolvedFont collapses it when
            // the requested name renders as itself.
            _fontRow.RowContent = new StackPanel
            {
                Spacing = 2,
                Children = { _fontBox, _fontResolved }
            };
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

            // The field is given its spec before its value, so the spec's range applies when 4 is
            // set.
            _outlineWidthField.Spec = OutlineWidthSpec;
            _outlineWidthField.Value = 4;
            _outlineWidthRow.RowContent = _outlineWidthField;
            AutomationProperties.SetName(_outlineWidthField, "Outline width");

            // Children are added in the order the rows appear on screen. Size comes before the
            // bold and italic row even though the fields are declared in a different order.
            var column = new StackPanel { Spacing = 2 };
            column.Children.Add(_fontRow);
            column.Children.Add(_sizeRow);
            column.Children.Add(_weightRow);
            column.Children.Add(_alignRow);
            column.Children.Add(_colorRow);
            column.Children.Add(_backgroundRow);
            column.Children.Add(_backgroundLookRows);
            column.Children.Add(_outlineRow);
            column.Children.Add(_outlineWidthRow);
            column.Children.Add(_shadowRow);
            column.Children.Add(_offsetXRow);
            column.Children.Add(_offsetYRow);
            column.Children.Add(_blurRow);
            Content = column;
            IsTabStop = false;

            // EnsureFontItems runs while _defaults is still a fresh TextStyle. So the font name
            // that may be inserted at the top of the list comes from that fresh default, not from
            // a later Defaults assignment.
            EnsureFontItems();
            ApplySpecs();

            // Both selection and losing focus count as an edit, so a family typed into the
            // editable box is picked up when the user leaves it, not only when a list item is
            // chosen.
            _fontBox.SelectionChanged += (_, __) => OnFontEdited();
            _fontBox.LostFocus += (_, __) => OnFontEdited();
            // ApplyFontToWidgets runs under _syncing so that SetFont changing the selection does
            // not loop back through OnFontEdited. A single non-live change is raised afterwards.
            _fontRow.ResetRequested += (_, __) =>
            {
                _style.FontName = _defaults.FontName;
                _syncing = true;
                try { ApplyFontToWidgets(); }
                finally { _syncing = false; }
                RaiseChanged(isLiveNumeric: false);
            };

            // Click fires on user interaction, not when IsChecked is set in code. So this handler
            // needs no _syncing check, unlike the shadow switch's Toggled handler.
            _boldBtn.Click += (_, __) =>
            {
                _style.IsBold = _boldBtn.IsChecked == true;
                SyncWeightReset();
                RaiseChanged(isLiveNumeric: false);
            };
            _italicBtn.Click += (_, __) =>
            {
                _style.IsItalic = _italicBtn.IsChecked == true;
                SyncWeightReset();
                RaiseChanged(isLiveNumeric: false);
            };
            // Bold and italic share one reset. Both return to their defaults together, and the
            // buttons are updated under _syncing before a single change is raised.
            _weightRow.ResetRequested += (_, __) =>
            {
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
                RaiseChanged(isLiveNumeric: false);
            };

            // Each step of typing or scrubbing raises a live change. Committing is signalled
            // separately by the losing-focus, commit and scrub-completed events below.
            _sizeField.ValueChanged += (_, __) =>
            {
                _style.FontSize = _sizeField.Value;
                SyncSizeReset();
                RaiseChanged(isLiveNumeric: true);
            };
            // Losing focus, an explicit commit and the end of a scrub all raise the same commit
            // event. An edit the field reports as canceled raises a cancel instead.
            _sizeField.LostFocus += (_, __) => RaiseCommitted();
            _sizeField.CommitRequested += (_, __) => RaiseCommitted();
            _sizeField.ScrubCompleted += (_, __) => RaiseCommitted();
            _sizeField.EditCanceled += (_, __) => RaiseCanceled();
            // ResetNumeric restores the spec's Default, which ApplySpecs takes from
            // _defaults.FontSize.
            _sizeRow.ResetRequested += (_, __) => ResetNumeric(_sizeField);

            // Each button always selects its own alignment, even when it was already checked.
            // SetAlignment then checks exactly one button again, so clicking the active button
            // does not leave all three unchecked.
            _alignLeftBtn.Click += (_, __) => SetAlignment(TextAlignment.Left);
            _alignCenterBtn.Click += (_, __) => SetAlignment(TextAlignment.Center);
            _alignRightBtn.Click += (_, __) => SetAlignment(TextAlignment.Right);
            _alignRow.ResetRequested += (_, __) => SetAlignment(_defaults.Alignment);

            // A color drag is reported as live, like a numeric scrub. The copy keeps the style
            // from sharing an RGBA instance with the color well.
            _colorWell.ColorChanged += (_, c) =>
            {
                _style.Color = CloneRgba(c);
                SyncColorReset();
                RaiseChanged(isLiveNumeric: true);
            };
            _colorWell.CommitRequested += (_, __) => RaiseCommitted();
            _colorRow.ResetRequested += (_, __) =>
            {
                _style.Color = CloneRgba(_defaults.Color);
                _syncing = true;
                try
                {
                    _colorWell.ColorValue = CloneRgba(_style.Color);
                    SyncColorReset();
                }
                finally { _syncing = false; }
                RaiseChanged(isLiveNumeric: false);
            };

            // Turning the background on or off changes whether the look rows can be seen, so
            // ApplyShownRows must run again before the change is raised.
            _backgroundRow.IsOnChanged += (_, on) =>
            {
                _style.Background.Enabled = on;
                SyncBackgroundReset();
                ApplyShownRows();
                RaiseChanged(isLiveNumeric: false);
            };
            _backgroundRow.ColorChanged += (_, c) =>
            {
                _style.Background.Color = CloneRgba(c);
                SyncBackgroundReset();
                RaiseChanged(isLiveNumeric: true);
            };
            _backgroundRow.ColorCommitRequested += (_, __) => RaiseCommitted();
            // The background reset restores both the on/off state and the color.
            // SyncBackgroundReset pushes both back into the row widget, as well as updating its
            // reset flag.
            _backgroundRow.ResetRequested += (_, __) =>
            {
                _style.Background.Enabled = _defaults.Background.Enabled;
                _style.Background.Color = CloneRgba(_defaults.Background.Color);
                SyncBackgroundReset();
                ApplyShownRows();
                RaiseChanged(isLiveNumeric: false);
            };

            _outlineRow.IsOnChanged += (_, on) =>
            {
                _style.Border.Enabled = on;
                SyncOutlineReset();
                ApplyShownRows();
                RaiseChanged(isLiveNumeric: false);
            };
            _outlineRow.ColorChanged += (_, c) =>
            {
                _style.Border.Color = CloneRgba(c);
                SyncOutlineReset();
                RaiseChanged(isLiveNumeric: true);
            };
            _outlineRow.ColorCommitRequested += (_, __) => RaiseCommitted();
            _outlineRow.ResetRequested += (_, __) =>
            {
                _style.Border.Enabled = _defaults.Border.Enabled;
                _style.Border.Color = CloneRgba(_defaults.Border.Color);
                SyncOutlineReset();
                ApplyShownRows();
                RaiseChanged(isLiveNumeric: false);
            };

            // Unlike the button Click events, Toggled also fires when IsOn is set in code. The
            // _syncing check here stops RefreshFromStyle and the shadow reset from writing back
            // into the style.
            _shadowSwitch.Toggled += (_, __) =>
            {
                if (_syncing) return;
                _style.Shadow.Enabled = _shadowSwitch.IsOn;
                SyncShadowReset();
                RaiseChanged(isLiveNumeric: false);
            };
            _shadowRow.ResetRequested += (_, __) =>
            {
                _style.Shadow.Enabled = _defaults.Shadow.Enabled;
                _syncing = true;
                try
                {
                    _shadowSwitch.IsOn = _style.Shadow.Enabled;
                    SyncShadowReset();
                }
                finally { _syncing = false; }
                RaiseChanged(isLiveNumeric: false);
            };

            // The X and Y offsets share one reset state. SyncOffsetReset enables both reset
            // buttons when either offset differs from its default.
            _offsetXField.ValueChanged += (_, __) =>
            {
                _style.Shadow.OffsetX = _offsetXField.Value;
                SyncOffsetReset();
                RaiseChanged(isLiveNumeric: true);
            };
            _offsetYField.ValueChanged += (_, __) =>
            {
                _style.Shadow.OffsetY = _offsetYField.Value;
                SyncOffsetReset();
                RaiseChanged(isLiveNumeric: true);
            };
            _offsetXField.LostFocus += (_, __) => RaiseCommitted();
            _offsetXField.CommitRequested += (_, __) => RaiseCommitted();
            _offsetXField.ScrubCompleted += (_, __) => RaiseCommitted();
            _offsetXField.EditCanceled += (_, __) => RaiseCanceled();
            _offsetYField.LostFocus += (_, __) => RaiseCommitted();
            _offsetYField.CommitRequested += (_, __) => RaiseCommitted();
            _offsetYField.ScrubCompleted += (_, __) => RaiseCommitted();
            _offsetYField.EditCanceled += (_, __) => RaiseCanceled();
            _offsetXRow.ResetRequested += (_, __) => ResetNumeric(_offsetXField);
            _offsetYRow.ResetRequested += (_, __) => ResetNumeric(_offsetYField);

            _blurField.ValueChanged += (_, __) =>
            {
                _style.Shadow.Blur = _blurField.Value;
                SyncBlurReset();
                RaiseChanged(isLiveNumeric: true);
            };
            _blurField.LostFocus += (_, __) => RaiseCommitted();
            _blurField.CommitRequested += (_, __) => RaiseCommitted();
            _blurField.ScrubCompleted += (_, __) => RaiseCommitted();
            _blurField.EditCanceled += (_, __) => RaiseCanceled();
            _blurRow.ResetRequested += (_, __) => ResetNumeric(_blurField);

            // The look rows report whether the edit is still in progress, and that flag is passed
            // straight through as the live flag. The style takes the look object returned by
            // BoxLookRows.Look.
            _backgroundLookRows.Changed += (_, live) =>
            {
                if (_syncing) return;
                _style.BackgroundLook = _backgroundLookRows.Look;
                RaiseChanged(isLiveNumeric: live);
            };
            _backgroundLookRows.CommitRequested += (_, __) => RaiseCommitted();
            _backgroundLookRows.CancelRequested += (_, __) => RaiseCanceled();

            // The field shows a percentage, while the style stores a fraction. For example, 4 in
            // the field becomes 0.04 in OutlineWidth, and RefreshFromStyle multiplies it back by
            // 100.
            _outlineWidthField.ValueChanged += (_, __) =>
            {
                _style.OutlineWidth = _outlineWidthField.Value / 100.0;
                _outlineWidthRow.CanReset = _outlineWidthField.DiffersFromDefault;
                RaiseChanged(isLiveNumeric: true);
            };
            _outlineWidthField.LostFocus += (_, __) => RaiseCommitted();
            _outlineWidthField.CommitRequested += (_, __) => RaiseCommitted();
            _outlineWidthField.ScrubCompleted += (_, __) => RaiseCommitted();
            _outlineWidthField.EditCanceled += (_, __) => RaiseCanceled();
            _outlineWidthRow.ResetRequested += (_, __) => ResetNumeric(_outlineWidthField);

            // The first full push of the initial style into the widgets. ApplyShownRows runs again
            // afterwards, outside _syncing, though it does not depend on that flag.
            RefreshFromStyle();
            ApplyShownRows();
        }

        /// <summary>
        /// Which rows show. Defaults to all. Hidden rows still take the
        /// style and fire events. The background look rows stay hidden
        /// while the background is off, and the outline width while the
        /// outline is off.
        /// </summary>
        public TextStyleRowKind ShownRows
        {
            get => _shownRows;
            set
            {
                _shownRows = value;
                ApplyShownRows();
            }
        }

        /// <summary>
        /// Called after every ShownRows change, after each background or outline toggle or reset,
        /// and at the end of RefreshFromStyle, because two rows depend on both the flags and the
        /// style.
        /// </summary>
        private void ApplyShownRows()
        {
            _fontRow.Visibility = RowVisibility(TextStyleRowKind.Font);
            _weightRow.Visibility = RowVisibility(TextStyleRowKind.Traits);
            _sizeRow.Visibility = RowVisibility(TextStyleRowKind.Size);
            _alignRow.Visibility = RowVisibility(TextStyleRowKind.Alignment);
            _colorRow.Visibility = RowVisibility(TextStyleRowKind.Color);
            _backgroundRow.Visibility = RowVisibility(TextStyleRowKind.Background);
            _outlineRow.Visibility = RowVisibility(TextStyleRowKind.Outline);
            // The look rows show only when the Background flag is set and the background is
            // enabled. For example, ShownRows = All with the background off keeps them collapsed.
            _backgroundLookRows.Visibility = _shownRows.HasFlag(TextStyleRowKind.Background)
                                             && _style.Background.Enabled ? Visibility.Visible : Visibility.Collapsed;
            _outlineWidthRow.Visibility = _shownRows.HasFlag(TextStyleRowKind.Outline)
                                          && _style.Border.Enabled ? Visibility.Visible : Visibility.Collapsed;
            _shadowRow.Visibility = RowVisibility(TextStyleRowKind.Shadow);
            // One flag controls all three shadow geometry rows together, separately from the
            // Shadow on/off row. The geometry rows stay visible even while the shadow is off.
            var geometry = RowVisibility(TextStyleRowKind.ShadowGeometry);
            _offsetXRow.Visibility = geometry;
            _offsetYRow.Visibility = geometry;
            _blurRow.Visibility = geometry;
        }

        private Visibility RowVisibility(TextStyleRowKind kind)
            => _shownRows.HasFlag(kind) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Raised on every change. The live flag is set while a
        /// number or color is still being edited.</summary>
        public event EventHandler<TextStyleChangedEventArgs> StyleChanged;

        /// <summary>Raised when an edit is committed.</summary>
        public event EventHandler<TextStyle> StyleCommitRequested;

        /// <summary>Raised when an edit in progress is canceled.</summary>
        public event EventHandler StyleCancelRequested;

        /// <summary>
        /// Flushes text still being typed in the numeric fields and the background look rows
        /// through their own commit paths. The color wells and the font box are not included here.
        /// </summary>
        public void CommitPendingEdits()
        {
            _sizeField.CommitPendingEdit();
            _outlineWidthField.CommitPendingEdit();
            _offsetXField.CommitPendingEdit();
            _offsetYField.CommitPendingEdit();
            _blurField.CommitPendingEdit();
            _backgroundLookRows.CommitPendingEdits();
        }

        /// <summary>
        /// The setter stores a deep copy and treats null as a new TextStyle. Changing the passed
        /// object later therefore does not affect the panel, while the getter returns the live
        /// working copy.
        /// </summary>
        public TextStyle Value
        {
            get => _style;
            set
            {
                _style = CloneStyle(value ?? new TextStyle());
                RefreshFromStyle();
            }
        }

        /// <summary>
        /// New defaults rebuild the numeric specs, so each field's reset target and
        /// DiffersFromDefault follow them. The reset buttons are then re-evaluated, and the current
        /// style is left unchanged.
        /// </summary>
        public TextStyle Defaults
        {
            get => _defaults;
            set
            {
                _defaults = CloneStyle(value ?? new TextStyle());
                ApplySpecs();
                SyncAllResets();
            }
        }

        /// <summary>
        /// The event arguments wrap the live working copy, not a snapshot.
        /// </summary>
        private void RaiseChanged(bool isLiveNumeric)
        {
            if (_syncing) return;
            StyleChanged?.Invoke(this, new TextStyleChangedEventArgs(_style, isLiveNumeric));
        }

        private void RaiseCommitted()
        {
            if (_syncing) return;
            StyleCommitRequested?.Invoke(this, _style);
        }

        private void RaiseCanceled()
        {
            if (_syncing) return;
            StyleCancelRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The reset runs under _syncing, so any events the field raises during it are silenced. A
        /// single non-live change follows. If the reset raises ValueChanged, the field's handler
        /// still copies the restored value into _style and updates its reset flag.
        /// </summary>
        private void ResetNumeric(UnitNumberField field)
        {
            _syncing = true;
            try { field.ResetToDefault(); }
            finally { _syncing = false; }
            RaiseChanged(isLiveNumeric: false);
        }

        /// <summary>
        /// The name is read back from the widget rather than from the event, so a typed name and a
        /// selected item are handled the same way, with blank input falling back to the default
        /// font.
        /// </summary>
        private void OnFontEdited()
        {
            if (_syncing) return;
            _style.FontName = ReadFontName();
            ShowResolvedFont(_style.FontName);
            SyncFontReset();
            RaiseChanged(isLiveNumeric: false);
        }

        /// <summary>
        /// Guarded by _syncing so that resetting or refreshing cannot raise events. The reset
        /// button is enabled only while the alignment differs from the default.
        /// </summary>
        private void SetAlignment(TextAlignment alignment)
        {
            if (_syncing) return;
            _style.Alignment = alignment;
            SyncAlignmentButtons();
            _alignRow.CanReset = alignment != _defaults.Alignment;
            RaiseChanged(isLiveNumeric: false);
        }

        /// <summary>
        /// Every widget is set from _style inside one _syncing block. Then all reset flags and row
        /// visibility are recomputed, because handlers silenced by _syncing may have skipped their
        /// own updates.
        /// </summary>
        private void RefreshFromStyle()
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
                _backgroundLookRows.Look = _style.BackgroundLook;
                // EffectiveOutlineWidth is shown here, while the field's handler writes
                // OutlineWidth. For example, an effective width of 0.06 shows as 6 in the field.
                _outlineWidthField.Value = _style.EffectiveOutlineWidth * 100.0;
                _outlineWidthRow.CanReset = _outlineWidthField.DiffersFromDefault;
                SyncAllResets();
                ApplyShownRows();
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// SetFont must run before SyncFontReset, because the reset check reads the name back from
        /// the combo box rather than from _style.
        /// </summary>
        private void ApplyFontToWidgets()
        {
            SetFont(_style.FontName);
            ShowResolvedFont(_style.FontName);
            SyncFontReset();
        }

        private void SyncAllResets()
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
        /// The comparison ignores case and uses the widget's current name. So "arial" against a
        /// default of "Arial" leaves the font reset button disabled.
        /// </summary>
        private void SyncFontReset()
        {
            _fontRow.CanReset = !string.Equals(ReadFontName(), _defaults.FontName, StringComparison.OrdinalIgnoreCase);
        }

        private void SyncWeightReset()
        {
            _weightRow.CanReset = _style.IsBold != _defaults.IsBold || _style.IsItalic != _defaults.IsItalic;
        }

        private void SyncSizeReset()
        {
            _sizeRow.CanReset = _sizeField.DiffersFromDefault;
        }

        private void SyncColorReset()
        {
            _colorRow.CanReset = !SameColor(_style.Color, _defaults.Color);
        }

        /// <summary>
        /// Besides updating its reset flag, this pushes the on/off state and the color into the
        /// background row. Handlers therefore call it after changing _style to keep the row in
        /// step.
        /// </summary>
        private void SyncBackgroundReset()
        {
            _backgroundRow.IsOn = _style.Background.Enabled;
            _backgroundRow.ColorValue = CloneRgba(_style.Background.Color);
            _backgroundRow.CanReset = _style.Background.Enabled != _defaults.Background.Enabled
                                      || !SameColor(_style.Background.Color, _defaults.Background.Color);
        }

        private void SyncOutlineReset()
        {
            _outlineRow.IsOn = _style.Border.Enabled;
            _outlineRow.ColorValue = CloneRgba(_style.Border.Color);
            _outlineRow.CanReset = _style.Border.Enabled != _defaults.Border.Enabled
                                   || !SameColor(_style.Border.Color, _defaults.Border.Color);
        }

        private void SyncShadowReset()
        {
            _shadowRow.CanReset = _style.Shadow.Enabled != _defaults.Shadow.Enabled;
        }

        /// <summary>
        /// Both reset buttons share one flag. For example, X at its default and Y moved to 3
        /// enables reset on both rows, though each button resets only its own field.
        /// </summary>
        private void SyncOffsetReset()
        {
            bool differs = _offsetXField.DiffersFromDefault || _offsetYField.DiffersFromDefault;
            _offsetXRow.CanReset = differs;
            _offsetYRow.CanReset = differs;
        }

        private void SyncBlurReset()
        {
            _blurRow.CanReset = _blurField.DiffersFromDefault;
        }

        private void SyncAlignmentButtons()
        {
            _alignLeftBtn.IsChecked = _style.Alignment == TextAlignment.Left;
            _alignCenterBtn.IsChecked = _style.Alignment == TextAlignment.Center;
            _alignRightBtn.IsChecked = _style.Alignment == TextAlignment.Right;
        }

        /// <summary>
        /// The size, offset and blur specs take their Default from _defaults, so this must run
        /// again whenever Defaults changes. The size spec allows 12 to 300 points in whole steps.
        /// </summary>
        private void ApplySpecs()
        {
            _sizeField.Spec = new UnitFieldSpec
            {
                Unit = "pt",
                Minimum = 12,
                Maximum = 300,
                Step = 1,
                Decimals = 0,
                UnitsPerPixel = 0.5,
                Default = _defaults.FontSize
            };
            _offsetXField.Spec = OffsetSpec(_defaults.Shadow.OffsetX);
            _offsetYField.Spec = OffsetSpec(_defaults.Shadow.OffsetY);
            _blurField.Spec = new UnitFieldSpec
            {
                Unit = " px",
                Minimum = 0,
                Maximum = 80,
                Step = 0.5,
                Decimals = 1,
                UnitsPerPixel = 1,
                Default = _defaults.Shadow.Blur
            };
        }

        /// <summary>
        /// Offsets range from -200 to 200 in half-pixel steps. The Default passed in is used as
        /// this field's reset target.
        /// </summary>
        private static UnitFieldSpec OffsetSpec(double def) => new UnitFieldSpec
        {
            Unit = " px",
            Minimum = -200,
            Maximum = 200,
            Step = 0.5,
            Decimals = 1,
            UnitsPerPixel = 1,
            Default = def
        };

        /// <summary>
        /// The list is filled only when it is empty. A second call adds nothing, even if the
        /// default font has changed since.
        /// </summary>
        private void EnsureFontItems()
        {
            if (_fontBox.Items.Count > 0) return;
            foreach (var name in SystemFontCatalog.FamilyNames())
                _fontBox.Items.Add(name);
            // If the default family is not among the system families and is not blank, it is
            // inserted at the top so it can still be selected.
            bool hasDefault = _fontBox.Items.OfType<string>().Any(
                n => string.Equals(n, _defaults.FontName, StringComparison.OrdinalIgnoreCase));
            if (!hasDefault && !string.IsNullOrWhiteSpace(_defaults.FontName))
                _fontBox.Items.Insert(0, _defaults.FontName);
        }

        /// <summary>
        /// A blank name selects the default font. A match in the list is found ignoring case and
        /// selected by index. Otherwise the trimmed name is placed in the editable text.
        /// </summary>
        private void SetFont(string fontName)
        {
            string wanted = string.IsNullOrWhiteSpace(fontName) ? _defaults.FontName : fontName.Trim();
            for (int i = 0; i < _fontBox.Items.Count; i++)
            {
                if (_fontBox.Items[i] is string item && string.Equals(item, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    _fontBox.SelectedIndex = i;
                    return;
                }
            }
            // A name not in the list stays as free text. The old selection is cleared first, so
            // ReadFontName returns the text.
            _fontBox.SelectedIndex = -1;
            _fontBox.Text = wanted;
        }

        /// <summary>
        /// A selected list item takes priority over the typed text. Blank text falls back to the
        /// default font name, so this never returns an empty or whitespace-only name unless the
        /// default is one.
        /// </summary>
        private string ReadFontName()
        {
            if (_fontBox.SelectedItem is string selected && !string.IsNullOrWhiteSpace(selected))
                return selected.Trim();
            var trimmed = _fontBox.Text?.Trim();
            return string.IsNullOrEmpty(trimmed) ? _defaults.FontName : trimmed;
        }

        /// <summary>Shows the installed family the requested font renders
        /// as, when it differs from the request.</summary>
        private void ShowResolvedFont(string requested)
        {
            // A null request is treated as empty, and empty falls into the first branch below.
            var name = (requested ?? "").Trim();
            var families = _fontBox.Items.OfType<string>().ToList();
            string resolved;
            // An empty name, or one starting with Helvetica, SF Pro or .SF, resolves to Segoe UI
            // without checking the list. For example, "Helvetica Neue" shows "Renders as Segoe UI
            // on Windows".
            if (name.Length == 0 ||
                name.StartsWith("Helvetica", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("SF Pro", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(".SF", StringComparison.OrdinalIgnoreCase))
            {
                resolved = "Segoe UI";
            }
            else
            {
                var bare = name;
                // At most one weight suffix is stripped, and the first match wins. For example,
                // "Arial-Bold" becomes "Arial", which is then looked up in the list.
                foreach (var suffix in new[] { "-Bold", "-Semibold", "-Medium", "-Regular", "-Light", " Bold", " Semibold" })
                {
                    if (bare.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        bare = bare[..^suffix.Length].Trim();
                        break;
                    }
                }
                // The stripped name is tried first, then the full name, then Segoe UI. For
                // example, "Arial-Bold" with Arial installed resolves to Arial, and because that
                // differs from the request, the note is shown.
                resolved = families.FirstOrDefault(f => string.Equals(f, bare, StringComparison.OrdinalIgnoreCase))
                           ?? families.FirstOrDefault(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase))
                           ?? "Segoe UI";
            }

            // The note is hidden only when the resolved name equals the request ignoring case. A
            // plain installed family such as "Arial" therefore shows no note.
            bool sameAsNext = string.Equals(resolved, name, StringComparison.OrdinalIgnoreCase);
            _fontResolved.Text = sameAsNext ? "" : $"Renders as {resolved} on Windows";
            _fontResolved.Visibility = sameAsNext ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Gives each button an equal star-sized column, in the order passed, and stretches each
        /// button to fill its column.
        /// </summary>
        private static Grid EqualButtons(params ToggleButton[] buttons)
        {
            var grid = new Grid { ColumnSpacing = 4 };
            for (int i = 0; i < buttons.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                buttons[i].HorizontalAlignment = HorizontalAlignment.Stretch;
                Grid.SetColumn(buttons[i], i);
                grid.Children.Add(buttons[i]);
            }
            return grid;
        }

        /// <summary>
        /// The name is used as both the accessible name and the tooltip. Only the Bold button is
        /// drawn in a bold face.
        /// </summary>
        private static ToggleButton TraitButton(string content, string name, bool isBoldFace)
        {
            var button = new ToggleButton
            {
                Content = content,
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 28,
                FontWeight = isBoldFace ? FontWeights.Bold : FontWeights.Normal
            };
            AutomationProperties.SetName(button, name);
            ToolTipService.SetToolTip(button, name);
            return button;
        }

        /// <summary>
        /// Builds new shadow, background and border objects and copies every color through
        /// CloneRgba, so the copy shares no color or sub-style objects with the source.
        /// BackgroundLook is cloned when present and stays null otherwise.
        /// </summary>
        private static TextStyle CloneStyle(TextStyle source)
        {
            return new TextStyle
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
                    Blur = source.Shadow.Blur
                },
                Background = new TextStyle.FillStyle
                {
                    Enabled = source.Background.Enabled,
                    Color = CloneRgba(source.Background.Color)
                },
                Border = new TextStyle.FillStyle
                {
                    Enabled = source.Border.Enabled,
                    Color = CloneRgba(source.Border.Color)
                },
                BackgroundLook = source.BackgroundLook?.Clone(),
                OutlineWidth = source.OutlineWidth,
                ExtensionData = source.ExtensionData
            };
        }

        /// <summary>
        /// A null color is replaced by a new RGBA with its default channel values before copying,
        /// so callers always get a new non-null instance.
        /// </summary>
        private static TextStyle.RGBA CloneRgba(TextStyle.RGBA color)
        {
            color ??= new TextStyle.RGBA();
            return new TextStyle.RGBA { R = color.R, G = color.G, B = color.B, A = color.A };
        }

        /// <summary>
        /// Two colors count as the same when their hex strings from TextClipCommands.ToHexColor
        /// match exactly, compared ordinally.
        /// </summary>
        private static bool SameColor(TextStyle.RGBA a, TextStyle.RGBA b)
            => string.Equals(TextClipCommands.ToHexColor(a), TextClipCommands.ToHexColor(b), StringComparison.Ordinal);
    }
}
