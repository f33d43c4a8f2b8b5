/*
 * Builds and runs a captions panel: a form whose settings become a CaptionRequest that
 * CaptionGenerator turns into caption clips on the active timeline, plus a live sample preview and
 * an agent recipe menu. The form is built lazily on first load or tab activation, and it reads the
 * project through AppSession.Current. Most edits flow into OnCaptionFormChanged, which rebuilds
 * the request and raises CaptionPreviewChanged while the preview toggle is on. Generation runs
 * asynchronously under a CancellationTokenSource, and the _generatingCaptions flag drives which
 * buttons and overlays are available. Two flags stop field and color writes made by the code from
 * being treated as user edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Core.Ui;
using Dalrenor.Media.Transcription;
using TextAlignment = Dalrenor.Core.Models.TextAlignment;
using Timeline = Dalrenor.Core.Models.Timeline;

namespace Dalrenor.App.Controls.MediaPanel {
    /// <summary>
    /// Captions tab — the caption authoring form. The expanded form
    /// the TranscriptIndex stub deferred. Generate plus an agent recipe menu
    /// with translate.
    /// </summary>
    public sealed partial class CaptionsTabControl : UserControl, IEditorPanelSurface {
        /// <summary>
        /// True from the start of a generate run until its finally block; it blocks a second run
        /// and switches the panel into its busy state.
        /// </summary>
        bool _generatingCaptions;
        /// <summary>
        /// Set while the style dialog is showing, so that a second click cannot open another dialog
        /// around the same shared host panel.
        /// </summary>
        bool _captionDefaultsOpen;
        /// <summary>
        /// Caption center as a fraction of canvas width and height (0.5, 0.9 by default). These
        /// normalized values are the source of truth, and the pixel position fields are derived
        /// from them.
        /// </summary>
        double _captionCenterX = 0.5;
        double _captionCenterY = 0.9;
        /// <summary>
        /// Raised while the code itself writes to fields, so their change handlers do not feed the
        /// write back into center, color or preview.
        /// </summary>
        bool _syncingCaptionForm;
        /// <summary>
        /// Raised while the source list is rebuilt, so the selection changes made during the
        /// rebuild do not recompute the source label.
        /// </summary>
        bool _syncingCaptionsSource;
        bool _captionFormBuilt;
        bool _layoutUpdatedSubscribed;
        CaptionPresetGallery _captionPresetGallery;
        static readonly Dalrenor.Core.Models.TextStyle.RGBA DefaultFill = new Dalrenor.Core.Models.TextStyle.RGBA { R = 1, G = 1, B = 1, A = 1 };
        static readonly Dalrenor.Core.Models.TextStyle.RGBA DefaultOutlineColor = new Dalrenor.Core.Models.TextStyle.RGBA { R = 0, G = 0, B = 0, A = 1 };
        static readonly Dalrenor.Core.Models.TextStyle.RGBA DefaultShadowColor = new Dalrenor.Core.Models.TextStyle.RGBA { R = 0, G = 0, B = 0, A = 0.6 };
        static readonly Dalrenor.Core.Models.TextStyle.RGBA DefaultBackgroundColor = new Dalrenor.Core.Models.TextStyle.RGBA { R = 0, G = 0, B = 0, A = 0.6 };
        ComboBox _captionsModeBox;
        /// <summary>
        /// Holds the style, outline, shadow, background and animation sections. It is created once
        /// and reparented into each style dialog, then detached when the dialog closes.
        /// </summary>
        readonly StackPanel _captionDefaultsHost = new StackPanel { Spacing = 12 };
        ComboBox _captionsSourceBox;
        TextBlock _captionsSourceLabel;
        TextBlock _captionsHonestyLabel;
        SectionHeader _captionsSourceSection;
        ToggleSwitch _captionsPreviewToggle;
        ComboBox _captionsLanguageBox;
        ComboBox _captionsCaseBox;
        TextStyleRows _captionsStyleRows;
        UnitNumberField _captionsGapField;
        UnitNumberField _captionsMaxWordsField;
        UnitNumberField _captionsMaxCharsField;
        UnitNumberField _captionsPosXField;
        UnitNumberField _captionsPosYField;
        UnitNumberField _captionsShadowOpacityField;
        UnitNumberField _captionsShadowOffsetXField;
        UnitNumberField _captionsShadowOffsetYField;
        UnitNumberField _captionsShadowBlurField;
        UnitNumberField _captionsBackgroundOpacityField;
        ColorWell _captionsOutlineColorWell;
        ColorWell _captionsShadowColorWell;
        ColorWell _captionsBackgroundColorWell;
        ColorWell _captionsHighlightWell;
        SectionHeader _captionsOutlineSection;
        SectionHeader _captionsShadowSection;
        SectionHeader _captionsBackgroundSection;
        StackPanel _captionsAnimationHost;
        EditorRow _captionsHighlightRow;
        EditorRow _captionsSourceRow;
        EditorRow _captionsCaseRow;
        EditorRow _captionsLanguageRow;
        EditorRow _captionsPositionRow;
        CancellationTokenSource _captionCts;

        /// <summary>
        /// Each of these spec properties returns a new UnitFieldSpec on every access; Default is
        /// the value that a row reset restores.
        /// </summary>
        static UnitFieldSpec GapSpec => new UnitFieldSpec {
            Unit = "ms", Minimum = 0, Maximum = 2000, Step = 10, UnitsPerPixel = 5, Default = 500
        };

        /// <summary>
        /// 0 means no word cap, according to the row help text and
        /// CaptionFormLogic.UnlimitedOrCount.
        /// </summary>
        static UnitFieldSpec MaxWordsSpec => new UnitFieldSpec {
            Minimum = 0, Maximum = 50, Step = 1, Default = 4
        };

        static UnitFieldSpec MaxCharsSpec => new UnitFieldSpec {
            Minimum = 0, Maximum = 200, Step = 1, Default = 0
        };

        /// <summary>
        /// Percent field shared by shadow and background opacity; 100 maps to alpha 1.0.
        /// </summary>
        static UnitFieldSpec OpacitySpec(double fallback) => new UnitFieldSpec {
            Unit = "%", Minimum = 0, Maximum = 100, Step = 1, UnitsPerPixel = 1, Default = fallback
        };

        static UnitFieldSpec OffsetXSpec => new UnitFieldSpec {
            Unit = " px", Minimum = -200, Maximum = 200, Step = 0.5, Decimals = 1,
            UnitsPerPixel = 1, Default = 0
        };

        static UnitFieldSpec OffsetYSpec => new UnitFieldSpec {
            Unit = " px", Minimum = -200, Maximum = 200, Step = 0.5, Decimals = 1,
            UnitsPerPixel = 1, Default = -2
        };

        static UnitFieldSpec BlurSpec => new UnitFieldSpec {
            Unit = " px", Minimum = 0, Maximum = 80, Step = 0.5, Decimals = 1,
            UnitsPerPixel = 1, Default = 6
        };

        public CaptionsTabControl() {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Runs on each load. The LayoutUpdated subscription is guarded by a flag so that a reload
        /// after an unload subscribes exactly once.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e) {
            EnsureCaptionForm();
            if (_captionsPosXField != null)
                AutomationProperties.SetName(_captionsPosXField, "Caption position X");
            if (_captionsPosYField != null)
                AutomationProperties.SetName(_captionsPosYField, "Caption position Y");
            if (!_layoutUpdatedSubscribed && CaptionsFormScroll != null) {
                CaptionsFormScroll.LayoutUpdated += CaptionsFormScroll_LayoutUpdated;
                _layoutUpdatedSubscribed = true;
                // Applies the scrollbar inset right away instead of waiting for the first layout
                // pass.
                SyncCaptionFormInset();
            }
            ConfigureCaptionsAvailability();
        }

        /// <summary>
        /// Detaches from layout events and cancels any caption generation still running, so that it
        /// cannot keep writing to a panel that is no longer shown.
        /// </summary>
        void OnUnloaded(object sender, RoutedEventArgs e) {
            if (_layoutUpdatedSubscribed && CaptionsFormScroll != null) {
                CaptionsFormScroll.LayoutUpdated -= CaptionsFormScroll_LayoutUpdated;
                _layoutUpdatedSubscribed = false;
            }
            _captionCts?.Cancel();
            _captionCts?.Dispose();
            _captionCts = null;
        }

        // IEditorPanelSurface — captions.
        public event EventHandler<CaptionOverlayPreviewArgs> CaptionPreviewChanged;
        public event EventHandler<string> AgentRecipeRequested;
        public event EventHandler SessionMutated;
        public event EventHandler<string> StatusReported;

        /// <summary>
        /// The panel has no drag gestures, so it never reports a live gesture.
        /// </summary>
        public bool IsLiveGestureActive => false;

        /// <summary>
        /// Reads the project through AppSession.Current rather than through the argument; this does
        /// nothing until the form is built.
        /// </summary>
        public void BindSession(ProjectSession session) {
            RefreshCaptionFormFromTimeline();
        }

        public void RefreshFromSession() {
            RefreshCaptionFormFromTimeline();
        }

        public void SetPlayheadFrame(int frame) { }

        public void FlushPendingEdits() { }

        /// <summary>Tab shown; lazy-build the form.</summary>
        public void ActivateTab() {
            EnsureCaptionForm();
            RefreshCaptionsSourceLabel();
        }

        /// <summary>Editor restore of caption pin; updates fields.</summary>
        public void SetOverlayPosition(double centerX, double centerY) {
            // The center is stored even before the fields exist, so the UpdatePositionFieldSpecs
            // call made during form construction shows the restored pin.
            _captionCenterX = centerX;
            _captionCenterY = centerY;
            if (_captionsPosXField == null || _captionsPosYField == null) return;
            (double captionCanvasWidth, double captionCanvasHeight) = CaptionCanvasSize();
            // Raising the flag makes OnPositionFieldChanged ignore these writes, so the stored
            // fractions are not recomputed from rounded pixel values.
            _syncingCaptionForm = true;
            try {
                _captionsPosXField.Value = CaptionFormLogic.PixelFromNormalized(_captionCenterX, captionCanvasWidth);
                _captionsPosYField.Value = CaptionFormLogic.PixelFromNormalized(_captionCenterY, captionCanvasHeight);
            } finally { _syncingCaptionForm = false; }
            SyncPositionReset();
        }
        // ---- Form construction ---------------------------------

        void EnsureCaptionForm() {
            // Builds the form only once; it also waits until the XAML host exists.
            if (_captionFormBuilt || CaptionsFormHost == null) return;
            SyncCaptionFormInset();
            CaptionsFormHost.Children.Add(new TextBlock {
                Text = "Generate captions",
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            // Text and color are filled in by ConfigureCaptionsAvailability according to demo,
            // cloud or local mode.
            _captionsHonestyLabel = MutedText("", AppTheme.Text.SecondaryBrush, 12);
            CaptionsFormHost.Children.Add(_captionsHonestyLabel);

            // Source card (mode, audio source) and settings card.
            CaptionsFormHost.Children.Add(BuildSourceSection());
            CaptionsFormHost.Children.Add(BuildSettingsSection());

            // Style defaults opens from the Captions Defaults button.
            _captionDefaultsHost.Children.Add(BuildStyleSection());
            _captionDefaultsHost.Children.Add(BuildOutlineSection());
            _captionDefaultsHost.Children.Add(BuildShadowSection());
            _captionDefaultsHost.Children.Add(BuildBackgroundSection());
            _captionDefaultsHost.Children.Add(BuildAnimationSection());

            // Needs _captionsAnimationHost, so it must come after BuildAnimationSection;
            // SyncHighlightRow in turn needs the gallery's preset.
            EnsureCaptionPresetGallery();
            RefreshCaptionsSourceLabel();
            UpdatePositionFieldSpecs();
            SyncHighlightRow();
            // Set only after every field exists. Until then OnCaptionFormChanged and
            // RefreshCaptionFormFromTimeline return early, so the events raised during
            // construction produce no preview.
            _captionFormBuilt = true;
            ConfigureCaptionsAvailability();
            EnsureCaptionAgentMenu();
        }

        void CaptionsFormScroll_LayoutUpdated(object sender, object e) {
            SyncCaptionFormInset();
        }

        /// <summary>Opens the gear as a scrollable ContentDialog.
        /// The full Style form can exceed window height, so it cannot live
        /// in the window-corner floating card.</summary>
        async void CaptionDefaults_Click(object sender, RoutedEventArgs e) {
            // Guards against re-entry while the dialog is awaited.
            if (_captionDefaultsOpen) return;
            EnsureCaptionForm();
            _captionDefaultsOpen = true;
            var dlg = AppDialog.Create(XamlRoot);
            dlg.Title = "Style for new captions";
            var inner = new StackPanel { Spacing = 12 };
            inner.Children.Add(MutedText(
                "These defaults apply to captions you generate next. Edit selected captions in the Inspector.",
                AppTheme.Text.SecondaryBrush, 12));
            // A XAML element can have only one parent. The shared host is therefore added here and
            // removed again in finally, which lets the next dialog adopt it.
            inner.Children.Add(_captionDefaultsHost);
            // Width is the window width less 112, clamped to 320 to 480: a 1000-wide window gives
            // 480 and a 400-wide window gives 320. Height is capped at window height less 220,
            // with 180 as the floor.
            dlg.Content = new ScrollViewer {
                Content = inner,
                Width = Math.Clamp(XamlRoot.Size.Width - 112, 320, 480),
                MaxHeight = Math.Max(180, XamlRoot.Size.Height - 220),
                HorizontalScrollMode = ScrollMode.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            dlg.CloseButtonText = "Done";
            try { await dlg.ShowAsync(); }
            finally {
                inner.Children.Remove(_captionDefaultsHost);
                _captionDefaultsOpen = false;
            }
        }

        void EnsureCaptionAgentMenu() {
            // Returns if the flyout already exists, so the menu is built only once.
            if (CaptionAgentModeBtn == null || CaptionAgentModeBtn.Flyout != null) return;
            // Agent entry rides gradient foreground.
            CaptionAgentModeBtn.Foreground = AppTheme.Ai.GradientBrush;
            CaptionAgentModeBtn.BorderThickness = new Thickness(1);
            var flyout = new MenuFlyout();
            foreach ((string itemId, string label) in CaptionAgentRecipes.Primary) {
                // Each item carries its recipe id in Tag; CaptionAgentRecipe_Click turns that id
                // into a prompt.
                string recipeId = itemId;
                var item = new MenuFlyoutItem { Text = label, Tag = recipeId };
                AutomationProperties.SetName(item, label);
                item.Click += CaptionAgentRecipe_Click;
                flyout.Items.Add(item);
            }
            var translate = new MenuFlyoutSubItem { Text = "Translate" };
            AutomationProperties.SetName(translate, "Translate");
            foreach (string language in CaptionAgentRecipes.TranslateLanguages) {
                // Translate items carry an id derived from the language, so one click handler
                // serves both the plain recipes and the translate recipes.
                string tag = CaptionAgentRecipes.TranslateItemId(language);
                var languageItem = new MenuFlyoutItem { Text = language, Tag = tag };
                AutomationProperties.SetName(languageItem, language);
                languageItem.Click += CaptionAgentRecipe_Click;
                translate.Items.Add(languageItem);
            }
            flyout.Items.Add(translate);
            WindowPopout.AttachMenu(flyout, CaptionAgentModeBtn);
            CaptionAgentModeBtn.Flyout = flyout;
        }

        void CaptionAgentRecipe_Click(object sender, RoutedEventArgs e) {
            // The id is read from Tag; items without an id are ignored. The prompt text, not the
            // id, is raised to the host.
            string recipeId = (sender as MenuFlyoutItem)?.Tag as string;
            if (string.IsNullOrEmpty(recipeId)) return;
            AgentRecipeRequested?.Invoke(this, CaptionAgentRecipes.PromptFor(recipeId));
        }

        SectionHeader BuildSourceSection() {
            var stack = new StackPanel { Spacing = 2 };
            // Index 0 is local and index 1 is cloud. Other methods test SelectedIndex == 1 to
            // detect cloud mode.
            _captionsModeBox = new ComboBox {
                Items = { new ComboBoxItem { Content = "Local · this PC", Tag = "local" },
                          new ComboBoxItem { Content = "Cloud · hosted credits", Tag = "cloud" } },
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetName(_captionsModeBox, "Mode");
            _captionsModeBox.SelectionChanged += CaptionsModeBox_SelectionChanged;
            stack.Children.Add(new EditorRow {
                Label = "Mode",
                LabelHelp = "Local uses the bundled English Whisper model. Cloud spends hosted credits and currently admits English and Spanish.",
                RowContent = _captionsModeBox
            });
            _captionsSourceBox = new ComboBox {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetName(_captionsSourceBox, "Source");
            _captionsSourceBox.SelectionChanged += CaptionsSourceBox_SelectionChanged;
            _captionsSourceRow = new EditorRow {
                Label = "Audio source",
                LabelHelp = "Auto picks the track with the most speech. Reset returns to Auto.",
                RowContent = _captionsSourceBox
            };
            // Index 0 is always the untagged Auto entry, so a reset selects Auto.
            _captionsSourceRow.ResetRequested += (_, __) => {
                if (_captionsSourceBox.Items.Count > 0) _captionsSourceBox.SelectedIndex = 0;
            };
            _captionsSourceBox.SelectionChanged += (_, __) => SyncSourceReset();
            stack.Children.Add(_captionsSourceRow);
            _captionsSourceLabel = MutedText("Source: Auto", AppTheme.Text.SecondaryBrush, 11);
            stack.Children.Add(_captionsSourceLabel);
            _captionsSourceSection = new SectionHeader {
                SectionId = "captions.source",
                Title = "Source",
                SectionContent = stack
            };
            return _captionsSourceSection;
        }

        SectionHeader BuildSettingsSection() {
            var stack = new StackPanel { Spacing = 2 };
            // Value is set to match each spec Default, so a new row starts with reset unavailable.
            _captionsMaxWordsField = new UnitNumberField { Spec = MaxWordsSpec, Value = 4 };
            stack.Children.Add(BindValueRow("Max words", "0 = unlimited. Caps how many words land in one caption.", _captionsMaxWordsField));
            _captionsMaxCharsField = new UnitNumberField { Spec = MaxCharsSpec, Value = 0 };
            stack.Children.Add(BindValueRow("Max characters", "0 = unlimited. Hard character cap per caption line.", _captionsMaxCharsField));
            _captionsGapField = new UnitNumberField { Spec = GapSpec, Value = 500 };
            stack.Children.Add(BindValueRow("Close gaps", "Hold a caption across gaps shorter than this. 0 keeps every transcribed gap.", _captionsGapField));
            _captionsLanguageBox = new ComboBox {
                Items = { new ComboBoxItem { Content = "English", Tag = "en" },
                          new ComboBoxItem { Content = "Spanish", Tag = "es" } },
                SelectedIndex = 0,
                IsEnabled = _captionsModeBox?.SelectedIndex == 1,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetName(_captionsLanguageBox, "Language");
            _captionsLanguageRow = new EditorRow {
                Label = "Language",
                LabelHelp = "The bundled model is English. Cloud currently admits English and Spanish.",
                RowContent = _captionsLanguageBox
            };
            stack.Children.Add(_captionsLanguageRow);
            _captionsPreviewToggle = new ToggleSwitch {
                IsOn = false,
                MinWidth = 0,
                OnContent = "On",
                OffContent = "Off"
            };
            AutomationProperties.SetName(_captionsPreviewToggle, "Preview captions");
            _captionsPreviewToggle.Toggled += (_, __) => CaptionsPreview_Toggled();
            stack.Children.Add(new EditorRow {
                Label = "Preview captions",
                RowContent = _captionsPreviewToggle,
                LabelHelp = "Show a sample caption on the preview. Generate creates real caption clips."
            });
            return new SectionHeader {
                SectionId = "captions.settings",
                Title = "Settings",
                SectionContent = stack
            };
        }

        SectionHeader BuildStyleSection() {
            var stack = new StackPanel { Spacing = 2 };
            // Show only what createCaptions doesn't bind.
            _captionsStyleRows = new TextStyleRows {
                ShownRows = TextStyleRowKind.Font | TextStyleRowKind.Traits
                    | TextStyleRowKind.Size | TextStyleRowKind.Alignment
                    | TextStyleRowKind.Color,
                Defaults = new Dalrenor.Core.Models.TextStyle {
                    FontName = "Segoe UI", FontSize = 48, IsBold = true, IsItalic = false,
                    Alignment = TextAlignment.Center, Color = CloneRgba(DefaultFill)
                }
            };
            // The fields start at the defaults, so the rows open unchanged.
            _captionsStyleRows.Value = _captionsStyleRows.Defaults;
            _captionsStyleRows.StyleChanged += (_, __) => OnCaptionFormChanged();
            stack.Children.Add(_captionsStyleRows);
            _captionsCaseBox = new ComboBox {
                Items = { new ComboBoxItem { Content = "Auto", Tag = "auto" },
                          new ComboBoxItem { Content = "Upper", Tag = "upper" },
                          new ComboBoxItem { Content = "Lower", Tag = "lower" } },
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetName(_captionsCaseBox, "Text case");
            _captionsCaseRow = new EditorRow {
                Label = "Case",
                LabelHelp = "Auto leaves transcribed casing. Reset returns to Auto.",
                RowContent = _captionsCaseBox
            };
            _captionsCaseBox.SelectionChanged += (_, __) => {
                // Reset is offered whenever a case other than the first entry, Auto, is chosen.
                _captionsCaseRow.CanReset = _captionsCaseBox.SelectedIndex != 0;
                OnCaptionFormChanged();
            };
            _captionsCaseRow.ResetRequested += (_, __) => _captionsCaseBox.SelectedIndex = 0;
            stack.Children.Add(_captionsCaseRow);
            // These fields get no spec here; UpdatePositionFieldSpecs sizes them to the canvas
            // later.
            _captionsPosXField = new UnitNumberField();
            _captionsPosYField = new UnitNumberField();
            var posGrid = new Grid { ColumnSpacing = 8, RowSpacing = 2 };
            posGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            posGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            posGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            posGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var posXLabel = AxisLabel("X");
            var posYLabel = AxisLabel("Y");
            Grid.SetRow(posXLabel, 0); Grid.SetColumn(posXLabel, 0);
            Grid.SetRow(_captionsPosXField, 0); Grid.SetColumn(_captionsPosXField, 1);
            Grid.SetRow(posYLabel, 1); Grid.SetColumn(posYLabel, 0);
            Grid.SetRow(_captionsPosYField, 1); Grid.SetColumn(_captionsPosYField, 1);
            posGrid.Children.Add(posXLabel);
            posGrid.Children.Add(_captionsPosXField);
            posGrid.Children.Add(posYLabel);
            posGrid.Children.Add(_captionsPosYField);
            _captionsPositionRow = new EditorRow {
                Label = "Position",
                LabelHelp = "Caption center in canvas pixels. Default is X = 50% of width, Y = 90% of height.",
                RowContent = posGrid
            };
            _captionsPosXField.ValueChanged += (_, __) => OnPositionFieldChanged(isX: true);
            _captionsPosYField.ValueChanged += (_, __) => OnPositionFieldChanged(isX: false);
            // Resets the stored fractions, then rebuilds the fields from them. The preview refresh
            // is called directly because the field writes happen under the sync flag and do not
            // refresh it.
            _captionsPositionRow.ResetRequested += (_, __) => {
                _captionCenterX = 0.5;
                _captionCenterY = 0.9;
                UpdatePositionFieldSpecs();
                OnCaptionFormChanged();
            };
            stack.Children.Add(_captionsPositionRow);
            return new SectionHeader {
                SectionId = "captions.style",
                Title = "Style",
                SectionContent = stack
            };
        }

        SectionHeader BuildOutlineSection() {
            var stack = new StackPanel { Spacing = 2 };
            _captionsOutlineColorWell = new ColorWell {
                Purpose = "Outline color",
                ColorValue = CloneRgba(DefaultOutlineColor)
            };
            // TextStyle.border.width unmodelled; color only.
            stack.Children.Add(BindColorRow("Color", "Outline color. Width is not modelled on Windows yet (WP-126).", _captionsOutlineColorWell, DefaultOutlineColor));
            _captionsOutlineSection = new SectionHeader {
                SectionId = "captions.outline",
                Title = "Outline",
                HasToggle = true,
                IsOn = false,
                SectionContent = stack
            };
            _captionsOutlineSection.IsOnChanged += (_, __) => OnCaptionFormChanged();
            return _captionsOutlineSection;
        }

        SectionHeader BuildShadowSection() {
            var stack = new StackPanel { Spacing = 2 };
            _captionsShadowColorWell = new ColorWell {
                Purpose = "Shadow color",
                ColorValue = CloneRgba(DefaultShadowColor)
            };
            stack.Children.Add(BindColorRow("Color", "Shadow color. Opacity is the alpha of this color.", _captionsShadowColorWell, DefaultShadowColor));
            // Keeps the opacity field equal to the color's alpha. BindColorRow subscribed first,
            // so the row's reset state and the preview update before this runs.
            _captionsShadowColorWell.ColorChanged += (_, __) => SyncShadowOpacityFromColor();
            _captionsShadowOpacityField = new UnitNumberField { Spec = OpacitySpec(60), Value = 60 };
            // Editing opacity writes the new alpha back into the shadow color, for example 45
            // becomes A = 0.45. The sync flag stops the resulting color change from echoing back
            // into the field.
            stack.Children.Add(BindValueRow("Opacity", "Shadow opacity.", _captionsShadowOpacityField, () => SyncShadowColorFromOpacity()));
            _captionsShadowOffsetXField = new UnitNumberField { Spec = OffsetXSpec, Value = 0 };
            _captionsShadowOffsetYField = new UnitNumberField { Spec = OffsetYSpec, Value = -2 };
            var offsetGrid = new Grid { ColumnSpacing = 8, RowSpacing = 2 };
            offsetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            offsetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            offsetGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            offsetGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var oxLabel = AxisLabel("X");
            var oyLabel = AxisLabel("Y");
            Grid.SetRow(oxLabel, 0); Grid.SetColumn(oxLabel, 0);
            Grid.SetRow(_captionsShadowOffsetXField, 0); Grid.SetColumn(_captionsShadowOffsetXField, 1);
            Grid.SetRow(oyLabel, 1); Grid.SetColumn(oyLabel, 0);
            Grid.SetRow(_captionsShadowOffsetYField, 1); Grid.SetColumn(_captionsShadowOffsetYField, 1);
            offsetGrid.Children.Add(oxLabel);
            offsetGrid.Children.Add(_captionsShadowOffsetXField);
            offsetGrid.Children.Add(oyLabel);
            offsetGrid.Children.Add(_captionsShadowOffsetYField);
            var offsetRow = new EditorRow {
                Label = "Offset",
                LabelHelp = "Shadow offset in points. Default X 0, Y −2.",
                RowContent = offsetGrid
            };
            // The offset row can reset when either axis differs from its spec default (X 0, Y −2).
            void sync() {
                offsetRow.CanReset = _captionsShadowOffsetXField.DiffersFromDefault
                    || _captionsShadowOffsetYField.DiffersFromDefault;
            }
            _captionsShadowOffsetXField.ValueChanged += (_, __) => {
                sync(); OnCaptionFormChanged();
            };
            _captionsShadowOffsetYField.ValueChanged += (_, __) => {
                sync(); OnCaptionFormChanged();
            };
            offsetRow.ResetRequested += (_, __) => {
                _captionsShadowOffsetXField.ResetToDefault();
                _captionsShadowOffsetYField.ResetToDefault();
            };
            stack.Children.Add(offsetRow);
            _captionsShadowBlurField = new UnitNumberField { Spec = BlurSpec, Value = 6 };
            stack.Children.Add(BindValueRow("Blur", "Shadow blur radius.", _captionsShadowBlurField));
            _captionsShadowSection = new SectionHeader {
                SectionId = "captions.shadow",
                Title = "Shadow",
                HasToggle = true,
                IsOn = true,
                SectionContent = stack
            };
            _captionsShadowSection.IsOnChanged += (_, __) => OnCaptionFormChanged();
            return _captionsShadowSection;
        }

        SectionHeader BuildBackgroundSection() {
            var stack = new StackPanel { Spacing = 2 };
            _captionsBackgroundColorWell = new ColorWell {
                Purpose = "Background color",
                ColorValue = CloneRgba(DefaultBackgroundColor)
            };
            // TextStyle.background.size/cornerRadius unmodelled.
            stack.Children.Add(BindColorRow("Color", "Caption pill color. Padding and corner radius wait on WP-126.", _captionsBackgroundColorWell, DefaultBackgroundColor));
            _captionsBackgroundColorWell.ColorChanged += (_, __) => SyncBackgroundOpacityFromColor();
            _captionsBackgroundOpacityField = new UnitNumberField { Spec = OpacitySpec(60), Value = 60 };
            stack.Children.Add(BindValueRow("Opacity", "Background opacity.", _captionsBackgroundOpacityField, () => SyncBackgroundColorFromOpacity()));
            _captionsBackgroundSection = new SectionHeader {
                SectionId = "captions.background",
                Title = "Background",
                HasToggle = true,
                IsOn = false,
                SectionContent = stack
            };
            _captionsBackgroundSection.IsOnChanged += (_, __) => OnCaptionFormChanged();
            return _captionsBackgroundSection;
        }

        SectionHeader BuildAnimationSection() {
            var stack = new StackPanel { Spacing = 10 };
            _captionsAnimationHost = new StackPanel { Spacing = 14 };
            stack.Children.Add(_captionsAnimationHost);
            _captionsHighlightWell = new ColorWell {
                Purpose = "Highlight color",
                ColorValue = CloneRgba(TextAnimation.DefaultHighlight)
            };
            _captionsHighlightRow = BindColorRow("Highlight", "Feeds per-word gallery cells and karaoke color.", _captionsHighlightWell, TextAnimation.DefaultHighlight);
            // The gallery mirrors the highlight color, so its per-word cells show the current
            // choice.
            _captionsHighlightWell.ColorChanged += (_, value) => {
                if (_captionPresetGallery != null) _captionPresetGallery.Highlight = value;
            };
            // BindColorRow's reset handler was registered earlier, so by the time this runs the
            // well already holds the default color.
            _captionsHighlightRow.ResetRequested += (_, __) => {
                if (_captionPresetGallery != null) _captionPresetGallery.Highlight = _captionsHighlightWell.ColorValue;
            };
            stack.Children.Add(_captionsHighlightRow);
            return new SectionHeader {
                SectionId = "captions.animation",
                Title = "Animation",
                SectionContent = stack
            };
        }

        /// <summary>
        /// Wires a numeric field into a labelled row. The reset state follows every change,
        /// including writes made by the code through the Value and Spec callbacks. The optional
        /// extra action runs before the preview refresh.
        /// </summary>
        EditorRow BindValueRow(string label, string help, UnitNumberField field, Action extraChanged = null) {
            var row = new EditorRow {
                Label = label,
                LabelHelp = help,
                RowContent = field,
                CanReset = field.DiffersFromDefault
            };
            field.ValueChanged += (_, __) => {
                row.CanReset = field.DiffersFromDefault;
                extraChanged?.Invoke();
                OnCaptionFormChanged();
            };
            field.RegisterPropertyChangedCallback(UnitNumberField.ValueProperty, (_, __) => row.CanReset = field.DiffersFromDefault);
            field.RegisterPropertyChangedCallback(UnitNumberField.SpecProperty, (_, __) => row.CanReset = field.DiffersFromDefault);
            row.ResetRequested += (_, __) => field.ResetToDefault();
            return row;
        }

        EditorRow BindColorRow(string label, string help, ColorWell well, Dalrenor.Core.Models.TextStyle.RGBA defaultColor) {
            well.HorizontalAlignment = HorizontalAlignment.Left;
            var row = new EditorRow { Label = label, LabelHelp = help, RowContent = well };
            // Reset is offered only while the well's color differs from the default, judged by
            // SameColor.
            void syncRowReset() => row.CanReset = !SameColor(well.ColorValue, defaultColor);
            well.ColorChanged += (_, __) => {
                syncRowReset();
                OnCaptionFormChanged();
            };
            row.ResetRequested += (_, __) => {
                // A clone is assigned so that later edits to the well's color cannot change the
                // shared static default.
                well.ColorValue = CloneRgba(defaultColor);
                syncRowReset();
                OnCaptionFormChanged();
            };
            syncRowReset();
            return row;
        }

        // ---- Generate ------------------------------------------

        CaptionRequest BuildCaptionRequestFromUi() {
            // Missing fields fall back to the same values their specs use as defaults: 4 words, no
            // character cap and a 500 ms gap.
            var request = new CaptionRequest {
                Style = BuildCaptionStyleFromUi(),
                CenterX = _captionCenterX,
                CenterY = _captionCenterY,
                MaxWords = CaptionFormLogic.UnlimitedOrCount(_captionsMaxWordsField?.Value ?? 4),
                MaxCharacters = CaptionFormLogic.UnlimitedOrCount(_captionsMaxCharsField?.Value ?? 0),
                MaximumGapSeconds = CaptionFormLogic.GapMsToSeconds(_captionsGapField?.Value ?? 500)
            };
            // The case tag is parsed into CaptionCase ignoring case; if that fails, TextCase keeps
            // whatever value the request starts with.
            if (_captionsCaseBox?.SelectedItem is ComboBoxItem selCase
                && selCase.Tag is string caseTag
                && Enum.TryParse(caseTag, true, out CaptionCase parsedCase))
                request.TextCase = parsedCase;
            // A tagged source item is mapped to its index in the active timeline's track list. An
            // Auto selection, a missing session or a track that no longer exists all leave
            // TrackIndex null.
            if (_captionsSourceBox?.SelectedItem is ComboBoxItem sourceItem
                && sourceItem.Tag is string trackId) {
                ProjectSession s = AppSession.Current.Session;
                if (s != null) {
                    int rowIndex = s.ActiveTimeline.Tracks.FindIndex(t
                        => string.Equals(t.Id, trackId, StringComparison.Ordinal));
                    request.TrackIndex = rowIndex < 0 ? null : rowIndex;
                } else request.TrackIndex = null;
            } else request.TrackIndex = null;
            // SWIFT-DIFF: only a preset updates clip Animation (matches macOS; none keeps defaults).
            if (_captionsAnimationGallery != null && !TextAnimation.IsOff(_captionsAnimationGallery.SelectedPreset)) {
                string preset = TextAnimation.CanonicalPreset(_captionsAnimationGallery.SelectedPreset);
                request.Animation = new TextAnimation {
                    Preset = preset,
                    Highlight = TextAnimation.UsesHighlight(preset)
                        ? CloneRgba(_captionsHighlightWell?.ColorValue) ?? TextAnimation.DefaultHighlight
                        : null
                };
            }
            // Defaults to "en" when nothing is selected.
            request.Language = (_captionsLanguageBox?.SelectedItem as ComboBoxItem)?.Tag as string ?? "en";
            return request;
        }

        /// <summary>
        /// Text properties come from the style rows, while shadow, outline and background come from
        /// their sections. Each section's toggle becomes that effect's Enabled flag.
        /// </summary>
        Dalrenor.Core.Models.TextStyle BuildCaptionStyleFromUi() {
            Dalrenor.Core.Models.TextStyle rows = _captionsStyleRows.Value;
            return new Dalrenor.Core.Models.TextStyle {
                FontName = rows.FontName,
                FontSize = rows.FontSize,
                IsBold = rows.IsBold,
                IsItalic = rows.IsItalic,
                Color = CloneRgba(rows.Color) ?? CloneRgba(DefaultFill),
                Alignment = rows.Alignment,
                Shadow = new Dalrenor.Core.Models.TextStyle.ShadowStyle {
                    Enabled = _captionsShadowSection?.IsOn ?? true,
                    Color = CloneRgba(_captionsShadowColorWell?.ColorValue) ?? CloneRgba(DefaultShadowColor),
                    OffsetX = _captionsShadowOffsetXField?.Value ?? 0,
                    OffsetY = _captionsShadowOffsetYField?.Value ?? -2,
                    Blur = _captionsShadowBlurField?.Value ?? 6
                },
                Border = new Dalrenor.Core.Models.TextStyle.FillStyle {
                    Enabled = _captionsOutlineSection?.IsOn ?? false,
                    Color = CloneRgba(_captionsOutlineColorWell?.ColorValue) ?? CloneRgba(DefaultOutlineColor)
                },
                Background = new Dalrenor.Core.Models.TextStyle.FillStyle {
                    Enabled = _captionsBackgroundSection?.IsOn ?? false,
                    Color = CloneRgba(_captionsBackgroundColorWell?.ColorValue) ?? CloneRgba(DefaultBackgroundColor)
                }
            };
        }

        CaptionPresetGallery _captionsAnimationGallery => _captionPresetGallery;

        /// <summary>
        /// Created once, and only after the animation host exists. It starts with the current
        /// highlight color.
        /// </summary>
        void EnsureCaptionPresetGallery() {
            if (_captionsAnimationHost == null || _captionPresetGallery != null) return;
            var gallery = new CaptionPresetGallery();
            gallery.SelectionChanged += CaptionsAnimationGallery_SelectionChanged;
            gallery.Highlight = CloneRgba(_captionsHighlightWell?.ColorValue) ?? TextAnimation.DefaultHighlight;
            _captionPresetGallery = gallery;
            _captionsAnimationHost.Children.Add(gallery);
        }

        void CaptionsAnimationGallery_SelectionChanged(object sender, EventArgs e) {
            SyncHighlightRow();
            RefreshCaptionPreview();
        }

        void RefreshCaptionsSourceOptions() {
            // The flag also blocks re-entry: changing Items below raises SelectionChanged, and
            // that path reaches this method again.
            if (_captionsSourceBox == null || _syncingCaptionsSource) return;
            _syncingCaptionsSource = true;
            try {
                string previousTrackId = (_captionsSourceBox.SelectedItem as ComboBoxItem)?.Tag as string;
                _captionsSourceBox.Items.Clear();
                // The Auto entry has no Tag, so code that reads the chosen track id sees null for
                // Auto.
                _captionsSourceBox.Items.Add(new ComboBoxItem { Content = "Auto (track with the most speech)" });
                ProjectSession session = AppSession.Current.Session;
                if (session != null) {
                    foreach (CaptionSourceTrack source in CaptionGenerator.ListSourceTracks(session))
                        _captionsSourceBox.Items.Add(new ComboBoxItem {
                            Content = source.DisplayName, Tag = source.TrackId
                        });
                }
                ComboBoxItem match = previousTrackId == null ? null
                    : _captionsSourceBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item =>
                        item.Tag is string id && string.Equals(id, previousTrackId, StringComparison.Ordinal));
                // Restores the previous track if it still exists by ordinal id match; otherwise it
                // falls back to Auto, for example after that track is deleted.
                _captionsSourceBox.SelectedItem = match ?? _captionsSourceBox.Items[0];
            } finally { _syncingCaptionsSource = false; }
        }

        void CaptionsModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            bool cloud = _captionsModeBox.SelectedIndex == 1;
            if (_captionsLanguageBox != null) {
                _captionsLanguageBox.IsEnabled = cloud;
                // Local mode forces English (index 0), the only language the bundled model
                // supports.
                if (!cloud) _captionsLanguageBox.SelectedIndex = 0;
            }
            if (_captionsLanguageRow != null)
                _captionsLanguageRow.LabelHelp = cloud
                    ? "Cloud transcription currently admits English and Spanish."
                    : "The bundled transcription model supports English.";
            ConfigureCaptionsAvailability();
        }

        /// <summary>
        /// Order matters: the options are rebuilt first, then the label and the reset state are
        /// read from the resulting selection.
        /// </summary>
        void RefreshCaptionsSourceLabel() {
            RefreshCaptionsSourceOptions();
            UpdateCaptionsSourceLabelText();
            SyncSourceReset();
        }

        void UpdateCaptionsSourceLabelText() {
            ProjectSession s = AppSession.Current.Session;
            if (_captionsSourceLabel == null) return;
            if (s == null) { _captionsSourceLabel.Text = "Source: (no project)"; return; }
            var sources = CaptionGenerator.ListSourceTracks(s);
            string chosenId = (_captionsSourceBox?.SelectedItem as ComboBoxItem)?.Tag as string;
            CaptionSourceTrack chosen = chosenId == null ? null
                : sources.FirstOrDefault(source => string.Equals(source.TrackId, chosenId, StringComparison.Ordinal));
            // For Auto, the clip count is the sum over all source tracks; two tracks with 3 and 2
            // clips give "5 audio clips". A total of 1 uses the singular "clip".
            string label = chosen?.Label ?? "Auto";
            int total = chosen?.ClipCount ?? sources.Sum(source => source.ClipCount);
            _captionsSourceLabel.Text = total == 0
                ? "Source: " + label + " · no audio clips to caption"
                : $"Source: {label} · {total} audio {(total == 1 ? "clip" : "clips")} on “{s.ActiveTimeline.Name}”";
        }

        void CaptionsSourceBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_syncingCaptionsSource) return;
            UpdateCaptionsSourceLabelText();
        }

        void CaptionsPreview_Toggled() {
            RefreshCaptionPreview();
        }

        void RefreshCaptionPreview() {
            // A null section means the form has not been built yet.
            if (_captionsSourceSection == null) return;
            if (!_captionsPreviewToggle.IsOn) {
                // Null arguments tell the host to clear the preview overlay.
                CaptionPreviewChanged?.Invoke(this, null);
                return;
            }
            Timeline timeline = AppSession.Current.Session?.ActiveTimeline;
            // The canvas falls back to 1920×1080 when there is no timeline, and each side has a
            // floor of 16.
            double canvasW = Math.Max(16, timeline?.Width ?? 1920);
            double canvasH = Math.Max(16, timeline?.Height ?? 1080);
            CaptionRequest request = BuildCaptionRequestFromUi();
            string sample = "Captions will look like this";
            // The sample sentence is fitted at the stored center with the current style, so the
            // preview reflects both position and style edits.
            Dalrenor.Core.Models.Transform t = TextClipCommands.FitTransform(
                sample, request.Style, canvasW, canvasH, request.CenterX, request.CenterY);
            CaptionPreviewChanged?.Invoke(this, new CaptionOverlayPreviewArgs(
                sample,
                request.Style,
                t,
                request.Animation,
                (int)canvasW,
                (int)canvasH));
        }

        async void GenerateCaptions_Click(object sender, RoutedEventArgs e) {
            if (_generatingCaptions) return;
            ProjectSession session = AppSession.Current.Session;
            if (session == null) {
                CaptionsStatusLabel.Text = "Open a project first.";
                return;
            }
            // Rebuilds the source list so that the request's track index matches the current
            // timeline.
            RefreshCaptionsSourceLabel();
            bool cloud = _captionsModeBox.SelectedIndex == 1;
            if (cloud) {
                if (!AccountSessionService.Current.IsSignedIn) {
                    CaptionsStatusLabel.Text = "Sign in to use cloud transcription.";
                    ReportStatus("Captions: sign in required");
                    return;
                }
                if (!Dalrenor.Core.Account.HostedEndpoints.GatewayConfigured()) {
                    CaptionsStatusLabel.Text = "Cloud transcription is not configured in this build.";
                    ReportStatus("Captions: cloud unconfigured");
                    return;
                }
            }

            // Progress messages are queued onto the UI dispatcher before they touch the status
            // label.
            var progress = new Progress<string>(message => {
                DispatcherQueue?.TryEnqueue(() => {
                    CaptionsStatusLabel.Text = message;
                    ReportStatus(message);
                });
            });
            ITranscriptionProvider provider = TranscriptionServices.Resolve(cloud, progress);
            bool demoMode = TranscriptionServices.UseFakeProvider;

            // Any earlier token source is cancelled and disposed, and StopCaptions_Click cancels
            // the new one.
            _captionCts?.Cancel();
            _captionCts?.Dispose();
            _captionCts = new CancellationTokenSource();
            CancellationToken ct = _captionCts.Token;
            _generatingCaptions = true;
            ConfigureCaptionsAvailability();
            // The busy text is chosen in order: demo provider, cloud, local model still
            // downloading, then local transcription.
            if (demoMode)
                SetCaptionBusy("Generating sample captions (demo)…", "Generating captions…");
            else if (cloud)
                SetCaptionBusy("Uploading audio for cloud transcription…", "Cloud transcription…");
            else if (!WhisperModelStore.IsReady)
                SetCaptionBusy("Downloading the English transcription model (~142 MB)…", "Downloading model…");
            else
                SetCaptionBusy("Transcribing on this PC…", "Transcribing…");
            try {
                await Task.Delay(50); // repaint the busy panel before the awaits
                CaptionRequest request = BuildCaptionRequestFromUi();
                CaptionGenerationResult createResult = await CaptionGenerator.GenerateAsync(
                    session, provider, request, ct);
                // Raised whenever GenerateAsync returns, even when no clips were created. It is
                // not raised when generation fails or is cancelled.
                SessionMutated?.Invoke(this, EventArgs.Empty);
                if (createResult.CreatedClipIds.Count == 0) {
                    // When nothing was created, the first skip reason explains why; with no skips,
                    // the text says no speech was found.
                    string why = createResult.Skipped.Count > 0
                        ? " · " + createResult.Skipped[0].Reason
                        : " · no speech detected on timeline media";
                    CaptionsStatusLabel.Text = "No caption clips created" + why;
                    ReportStatus("Captions: nothing created");
                } else {
                    // Real clips now exist, so the sample preview is switched off and cleared.
                    DismissCaptionPreview();
                    string words = request.MaxWords != null
                        ? $" · max {request.MaxWords} words"
                        : " · phrase length";
                    words += $" · case {request.TextCase}";
                    CaptionsStatusLabel.Text =
                        $"Created {createResult.CreatedClipIds.Count} caption clip(s) · source {createResult.TranscriptionSource}{words}";
                    ReportStatus($"Captions: {createResult.CreatedClipIds.Count} clip(s)");
                }
            } catch (OperationCanceledException) {
                CaptionsStatusLabel.Text = "Caption generation stopped.";
                ReportStatus("Captions stopped");
            } catch (Exception ex) {
                CaptionsStatusLabel.Text = "Caption generation failed: " + ex.Message;
                ReportStatus("Captions failed");
            } finally {
                _generatingCaptions = false;
                ConfigureCaptionsAvailability();
            }
        }

        void DismissCaptionPreview() {
            if (_captionsPreviewToggle != null && _captionsPreviewToggle.IsOn)
                _captionsPreviewToggle.IsOn = false;
            CaptionPreviewChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Only requests cancellation. GenerateCaptions_Click reports the stop when its awaited
        /// work throws OperationCanceledException.
        /// </summary>
        void StopCaptions_Click(object sender, RoutedEventArgs e) {
            if (!_generatingCaptions) return;
            _captionCts?.Cancel();
            CaptionsStatusLabel.Text = "Stopping caption generation…";
            ReportStatus("Stopping captions…");
        }

        /// <summary>
        /// Applies the busy and mode state to the controls. It is called on load, after form
        /// construction, on a mode change, and at the start and end of each generate run.
        /// </summary>
        void ConfigureCaptionsAvailability() {
            bool demoMode = TranscriptionServices.UseFakeProvider;
            bool cloudMode = _captionsModeBox?.SelectedIndex == 1;
            // Returns before touching anything when the XAML buttons are not yet available.
            if (GenerateCaptionsBtn == null) return;
            GenerateCaptionsBtn.IsEnabled = !_generatingCaptions;
            CaptionAgentModeBtn.Visibility = _generatingCaptions ? Visibility.Collapsed : Visibility.Visible;
            CaptionDefaultsButton.IsEnabled = !_generatingCaptions;
            if (StopCaptionsBtn != null)
                StopCaptionsBtn.Visibility = _generatingCaptions ? Visibility.Visible : Visibility.Collapsed;
            ToolTipService.SetToolTip(GenerateCaptionsBtn,
                demoMode
                    ? "Demo transcription: Generate returns sample captions, not a real transcript."
                    : cloudMode
                        ? "Uploads mono PCM WAV and spends hosted credits. English and Spanish only."
                        : "Transcribes on this PC with the built-in English model.");
            if (CaptionsBusyOverlay != null)
                CaptionsBusyOverlay.Visibility = _generatingCaptions ? Visibility.Visible : Visibility.Collapsed;
            if (CaptionsBusyRing != null) CaptionsBusyRing.IsActive = _generatingCaptions;
            // While busy, the form ignores pointer input so that settings cannot change under a
            // running request.
            if (CaptionsFormScroll != null)
                CaptionsFormScroll.IsHitTestVisible = !_generatingCaptions;
            if (_captionsHonestyLabel != null) {
                _captionsHonestyLabel.Text = demoMode
                    ? "Demo mode generates sample captions."
                    : cloudMode
                        ? "Cloud transcription spends hosted credits. English and Spanish only. Local Whisper remains available."
                        : "Transcribes on this PC using the English model.";
                _captionsHonestyLabel.Foreground = demoMode
                    ? AppTheme.Status.WarningBrush
                    : AppTheme.Text.SecondaryBrush;
            }
        }

        void SetCaptionBusy(string panel, string status) {
            CaptionsStatusLabel.Text = panel;
            ReportStatus(status);
            // The overlay label is picked by substring of the panel text: a download message gives
            // "Downloading…", a demo message gives "Generating…", and any other message, including
            // the cloud upload one, gives "Transcribing…".
            if (CaptionsBusyLabel != null)
                CaptionsBusyLabel.Text = panel.Contains("Downloading", StringComparison.OrdinalIgnoreCase)
                    ? "Downloading…"
                    : panel.Contains("demo", StringComparison.OrdinalIgnoreCase)
                        ? "Generating…"
                        : "Transcribing…";
        }

        /// <summary>
        /// Re-derives everything that depends on the timeline: the source tracks, the position
        /// ranges and the preview.
        /// </summary>
        void RefreshCaptionFormFromTimeline() {
            if (!_captionFormBuilt) return;
            RefreshCaptionsSourceLabel();
            UpdatePositionFieldSpecs();
            RefreshCaptionPreview();
        }

        void OnCaptionFormChanged() {
            if (_syncingCaptionForm || !_captionFormBuilt) return;
            RefreshCaptionPreview();
        }

        void SyncHighlightRow() {
            if (_captionsHighlightRow == null) return;
            string preset = _captionsAnimationGallery?.SelectedPreset;
            _captionsHighlightRow.Visibility = TextAnimation.UsesHighlight(preset)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        void OnPositionFieldChanged(bool isX) {
            // The pixel value is converted back to a fraction of the current canvas. Writes made
            // under the sync flag are skipped so the fraction stays exact.
            if (_syncingCaptionForm) return;
            (double captionCanvasWidth, double captionCanvasHeight) = CaptionCanvasSize();
            if (isX) _captionCenterX = CaptionFormLogic.NormalizedFromPixel(
                _captionsPosXField.Value, captionCanvasWidth);
            else _captionCenterY = CaptionFormLogic.NormalizedFromPixel(
                _captionsPosYField.Value, captionCanvasHeight);
            SyncPositionReset();
            OnCaptionFormChanged();
        }

        /// <summary>
        /// Called when the canvas may have changed size. Range and default follow the canvas, and
        /// the pixel values are re-derived from the stored fractions, so the caption keeps its
        /// relative spot after a resize.
        /// </summary>
        void UpdatePositionFieldSpecs() {
            if (_captionsPosXField == null || _captionsPosYField == null) return;
            (double captionCanvasWidth, double captionCanvasHeight) = CaptionCanvasSize();
            _syncingCaptionForm = true;
            try {
                _captionsPosXField.Spec = new UnitFieldSpec {
                    Unit = "px", Minimum = 0, Maximum = captionCanvasWidth, Step = 1,
                    UnitsPerPixel = 1,
                    Default = CaptionFormLogic.PixelFromNormalized(0.5, captionCanvasWidth)
                };
                _captionsPosYField.Spec = new UnitFieldSpec {
                    Unit = "px", Minimum = 0, Maximum = captionCanvasHeight, Step = 1,
                    UnitsPerPixel = 1,
                    Default = CaptionFormLogic.PixelFromNormalized(0.9, captionCanvasHeight)
                };
                _captionsPosXField.Value = CaptionFormLogic.PixelFromNormalized(_captionCenterX, captionCanvasWidth);
                _captionsPosYField.Value = CaptionFormLogic.PixelFromNormalized(_captionCenterY, captionCanvasHeight);
            } finally { _syncingCaptionForm = false; }
            SyncPositionReset();
        }

        /// <summary>
        /// Uses the same 1920×1080 fallback and 16-pixel floor as the preview.
        /// </summary>
        static (double Width, double Height) CaptionCanvasSize() {
            Timeline timeline = AppSession.Current.Session?.ActiveTimeline;
            return (Math.Max(16, timeline?.Width ?? 1920), Math.Max(16, timeline?.Height ?? 1080));
        }

        void SyncPositionReset() {
            if (_captionsPositionRow == null) return;
            // Reset is offered when either axis differs from the spec default, which is 0.5 of the
            // width or 0.9 of the height.
            _captionsPositionRow.CanReset = _captionsPosXField.DiffersFromDefault
                || _captionsPosYField.DiffersFromDefault;
        }

        void SyncCaptionFormInset() {
            if (CaptionsFormHost == null || CaptionsFormScroll == null) return;
            // Leaves 18 pixels on the right for a visible vertical scrollbar, and 0 otherwise.
            double inset = CaptionsFormScroll.ComputedVerticalScrollBarVisibility == Visibility.Visible ? 18 : 0;
            Thickness margin = CaptionsFormHost.Margin;
            // Margin is written only on an actual change; this method runs on every LayoutUpdated,
            // and an unchanged write would only start another layout pass.
            if (Math.Abs(margin.Right - inset) > double.Epsilon)
                CaptionsFormHost.Margin = new Thickness(margin.Left, margin.Top, inset, margin.Bottom);
        }

        void SyncSourceReset() {
            if (_captionsSourceRow == null) return;
            // Only a tagged track selection can be reset; Auto has no tag.
            _captionsSourceRow.CanReset = (_captionsSourceBox.SelectedItem as ComboBoxItem)?.Tag is string id
                && id.Length > 0;
        }

        void SyncShadowOpacityFromColor() {
            if (_syncingCaptionForm || _captionsShadowOpacityField == null) return;
            _syncingCaptionForm = true;
            // Converts alpha to percent, so 0.6 becomes 60. A null color falls back to 0.6.
            _captionsShadowOpacityField.Value = Math.Round((_captionsShadowColorWell.ColorValue?.A ?? 0.6) * 100);
            _syncingCaptionForm = false;
        }

        void SyncShadowColorFromOpacity() {
            if (_syncingCaptionForm || _captionsShadowColorWell == null) return;
            _syncingCaptionForm = true;
            // Works on a clone so that changing A never alters the well's current object or the
            // static default.
            Dalrenor.Core.Models.TextStyle.RGBA rgba = CloneRgba(_captionsShadowColorWell.ColorValue) ?? CloneRgba(DefaultShadowColor);
            rgba.A = _captionsShadowOpacityField.Value / 100;
            _captionsShadowColorWell.ColorValue = rgba;
            _syncingCaptionForm = false;
        }

        void SyncBackgroundOpacityFromColor() {
            if (_syncingCaptionForm || _captionsBackgroundOpacityField == null) return;
            _syncingCaptionForm = true;
            // Same conversion for the background: alpha 0.6 becomes 60 percent.
            _captionsBackgroundOpacityField.Value = Math.Round((_captionsBackgroundColorWell.ColorValue?.A ?? 0.6) * 100);
            _syncingCaptionForm = false;
        }

        void SyncBackgroundColorFromOpacity() {
            if (_syncingCaptionForm || _captionsBackgroundColorWell == null) return;
            _syncingCaptionForm = true;
            Dalrenor.Core.Models.TextStyle.RGBA rgba = CloneRgba(_captionsBackgroundColorWell.ColorValue) ?? CloneRgba(DefaultBackgroundColor);
            rgba.A = _captionsBackgroundOpacityField.Value / 100;
            _captionsBackgroundColorWell.ColorValue = rgba;
            _syncingCaptionForm = false;
        }

        void ReportStatus(string message) {
            StatusReported?.Invoke(this, message);
        }

        /// <summary>
        /// Always returns a new instance, and a null input yields a default-constructed color.
        /// Callers can change the copy without affecting shared defaults.
        /// </summary>
        static Dalrenor.Core.Models.TextStyle.RGBA CloneRgba(Dalrenor.Core.Models.TextStyle.RGBA color) {
            color ??= new Dalrenor.Core.Models.TextStyle.RGBA();
            return new Dalrenor.Core.Models.TextStyle.RGBA { R = color.R, G = color.G, B = color.B, A = color.A };
        }

        /// <summary>
        /// Two colors count as equal when TextClipCommands.ToHexColor formats them to the same
        /// string.
        /// </summary>
        static bool SameColor(Dalrenor.Core.Models.TextStyle.RGBA a, Dalrenor.Core.Models.TextStyle.RGBA b) {
            return string.Equals(
                TextClipCommands.ToHexColor(a),
                TextClipCommands.ToHexColor(b),
                StringComparison.Ordinal);
        }

        static TextBlock MutedText(string text, Brush foreground, double size) {
            return new TextBlock {
                Text = text,
                FontSize = size,
                Foreground = foreground,
                TextWrapping = TextWrapping.WrapWholeWords
            };
        }

        static TextBlock AxisLabel(string text) {
            return new TextBlock {
                Text = text,
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}
