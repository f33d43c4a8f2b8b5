/*
 * Builds the inspector's controls as fields of the partial InspectorControl class and connects
 * their events to handler methods of the same class. Every field has an initializer, so each one
 * already holds its own non-null instance when the control is constructed, before any constructor
 * body runs. Nothing here puts these controls into a parent or sets their content.
 * HookLayoutEvents then subscribes the clip, audio, effect, grading, curve, wheel, Kf, transition,
 * media asset and project controls to their handlers. Because it only adds handlers with +=, it
 * must run once per instance and after the fields exist, so that each subscription is made once.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Net.Http.Headers;
using System.Text.Json;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Audio;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Media;
using Dalrenor.Media.Effects;
using Dalrenor.Media.Text;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.UI;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl : UserControl
{
    /// <summary>
    /// Of the fields from here down to ClipEnabledRow, HookLayoutEvents subscribes only
    /// ClipEnabledRow, through its ResetRequested event. The panels, labels and AiEdit get no
    /// handler from it.
    /// </summary>
    StackPanel RootPanel = new();
    TextBlock EmptyLabel = new();
    StackPanel ProjectPanel = new();
    StackPanel MediaAssetPanel = new();
    StackPanel TransitionPanel = new();
    StackPanel FieldsPanel = new();
    AiEditControl AiEdit = new();
    TextBlock ClipTitle = new();
    TextBlock ClipTypeLabel = new();
    TextBlock MultiSelectBanner = new();
    EditorRow ClipEnabledRow = new();
    Border TabBarHost = new();
    /// <summary>
    /// These are six separate tab panes, created empty. HookLayoutEvents hooks no events on them,
    /// on TabBarHost or on TabBar.
    /// </summary>
    StackPanel VideoTabPane = new();
    StackPanel AdjustTabPane = new();
    StackPanel AudioTabPane = new();
    StackPanel TextTabPane = new();
    StackPanel TextAnimationTabPane = new();
    StackPanel MulticamTabPane = new();
    /// <summary>
    /// In the multicam group, the three labels and MulticamAngleRow get no events here. Only
    /// MulticamSwitchBtn (Click) and MulticamAngleBox (SelectionChanged) are wired, so an angle
    /// change can reach the code through either control.
    /// </summary>
    TextBlock MulticamGroupNameLabel = new();
    TextBlock MulticamCurrentAngleLabel = new();
    TextBlock MulticamMembersLabel = new();
    EditorRow MulticamAngleRow = new();
    Button MulticamSwitchBtn = new();
    ComboBox MulticamAngleBox = new();
    /// <summary>
    /// In the text group, only TextAnimationBox and TextContentBox are subscribed in
    /// HookLayoutEvents. TextAnimPerWordBox and TextStyleRows get no handler from it.
    /// </summary>
    EditorRow TextAnimationRow = new();
    EditorRow TextAnimPerWordRow = new();
    UnitNumberField TextAnimPerWordBox = new();
    ComboBox TextAnimationBox = new();
    EditorRow TextContentRow = new();
    TextStyleRows TextStyleRows = new();
    TextBox TextContentBox = new();
    /// <summary>
    /// In the audio group, HookLayoutEvents wires DenoiseSwitch and the three VolumeKf buttons.
    /// VolumeDbBox, FadeInBox and FadeOutBox get no subscription from it.
    /// </summary>
    EditorRow VolumeDbRow = new();
    TextBlock VolumeLinearLabel = new();
    EditorRow FadeInRow = new();
    EditorRow FadeOutRow = new();
    EditorRow DenoiseRow = new();
    ToggleSwitch DenoiseSwitch = new();
    UnitNumberField FadeOutBox = new();
    UnitNumberField FadeInBox = new();
    Button VolumeKfPrevBtn = new();
    Button VolumeKfStampBtn = new();
    Button VolumeKfNextBtn = new();
    TextBlock VolumeKfStatus = new();
    UnitNumberField VolumeDbBox = new();
    /// <summary>
    /// In the effects group, HookLayoutEvents wires only AddEffectButton. EffectCatalog gets no
    /// SelectionChanged handler from it.
    /// </summary>
    TextBlock EffectsStatusLabel = new();
    TextBlock EffectsEmptyLabel = new();
    StackPanel EffectsPanel = new();
    EditorRow EffectCatalogRow = new();
    Button AddEffectButton = new();
    ComboBox EffectCatalog = new();
    /// <summary>
    /// For the LUT, the path can come from two sources: the browse button, or typing into
    /// GradeLutPathBox, which is handled on LostFocus. GradeLutIntensityBox gets no handler here.
    /// </summary>
    EditorRow GradeLutPathRow = new();
    EditorRow GradeLutIntensityRow = new();
    UnitNumberField GradeLutIntensityBox = new();
    Button GradeLutBrowseBtn = new();
    Button GradeLutClearBtn = new();
    TextBox GradeLutPathBox = new();
    /// <summary>
    /// Each curve canvas is paired with a channel ComboBox. The canvas receives size and pointer
    /// events, and the box reports channel changes separately.
    /// </summary>
    EditorRow HueCurveChannelRow = new();
    Canvas HueCurveCanvas = new();
    ComboBox HueCurveChannelBox = new();
    EditorRow RgbCurveChannelRow = new();
    Canvas MasterCurveCanvas = new();
    ComboBox RgbCurveChannelBox = new();
    /// <summary>
    /// There are three wheels, each made of a Border, a Canvas pad and an M box. The Border and
    /// Canvas fields are hooked by the two loops in HookLayoutEvents with shared handlers. The M
    /// boxes get no handler there.
    /// </summary>
    VariableSizedWrapGrid WheelsGrid = new();
    StackPanel LiftWheel = new();
    StackPanel GammaWheel = new();
    StackPanel GainWheel = new();
    Border GainWheelBorder = new();
    EditorRow GradeGainMRow = new();
    UnitNumberField GradeGainMBox = new();
    Canvas GainWheelPad = new();
    Border GammaWheelBorder = new();
    EditorRow GradeGammaMRow = new();
    UnitNumberField GradeGammaMBox = new();
    Canvas GammaWheelPad = new();
    Border LiftWheelBorder = new();
    EditorRow GradeLiftMRow = new();
    UnitNumberField GradeLiftMBox = new();
    Canvas LiftWheelPad = new();
    /// <summary>
    /// None of the grading number boxes from here to GradeExposureBox is subscribed in
    /// HookLayoutEvents.
    /// </summary>
    EditorRow GradeVibranceRow = new();
    UnitNumberField GradeVibranceBox = new();
    EditorRow GradeHighlightsRow = new();
    EditorRow GradeShadowsRow = new();
    EditorRow GradeBlacksRow = new();
    EditorRow GradeWhitesRow = new();
    UnitNumberField GradeWhitesBox = new();
    UnitNumberField GradeBlacksBox = new();
    UnitNumberField GradeShadowsBox = new();
    UnitNumberField GradeHighlightsBox = new();
    EditorRow GradeTemperatureRow = new();
    EditorRow GradeTintRow = new();
    UnitNumberField GradeTintBox = new();
    UnitNumberField GradeTemperatureBox = new();
    EditorRow GradeExposureRow = new();
    EditorRow GradeContrastRow = new();
    EditorRow GradeSaturationRow = new();
    UnitNumberField GradeSaturationBox = new();
    UnitNumberField GradeContrastBox = new();
    UnitNumberField GradeExposureBox = new();
    /// <summary>
    /// KeyframeGraph is wired through its own Edited and SeekPlayheadRequested events.
    /// KeyframeLaneCanvas is wired through raw pointer events. The five Kf row panels get no
    /// events.
    /// </summary>
    SectionHeader LottieSection = new();
    SectionHeader KeyframesSection = new();
    StackPanel OpacityKfRow = new();
    StackPanel ScaleKfRow = new();
    StackPanel PositionKfRow = new();
    StackPanel RotationKfRow = new();
    StackPanel CropKfRow = new();
    Border KeyframeLaneHost = new();
    KeyframeGraphPanel KeyframeGraph = new();
    Canvas KeyframeLaneCanvas = new();
    /// <summary>
    /// Each of the five properties has Prev and Next buttons and a status label here, and its Stamp
    /// button is declared beside its value box further down. The status labels get no events.
    /// </summary>
    Button CropKfPrevBtn = new();
    Button CropKfNextBtn = new();
    TextBlock CropKfStatus = new();
    Button RotationKfPrevBtn = new();
    Button RotationKfNextBtn = new();
    TextBlock RotationKfStatus = new();
    Button PositionKfPrevBtn = new();
    Button PositionKfNextBtn = new();
    TextBlock PositionKfStatus = new();
    Button ScaleKfPrevBtn = new();
    Button ScaleKfNextBtn = new();
    TextBlock ScaleKfStatus = new();
    Button OpacityKfPrevBtn = new();
    Button OpacityKfNextBtn = new();
    TextBlock OpacityKfStatus = new();
    EditorRow CropLRow = new();
    EditorRow CropTRow = new();
    EditorRow CropRRow = new();
    EditorRow CropBRow = new();
    UnitNumberField CropBBox = new();
    UnitNumberField CropRBox = new();
    UnitNumberField CropTBox = new();
    UnitNumberField CropLBox = new();
    Button CropKfStampBtn = new();
    /// <summary>
    /// In the transform rows, only BlendModeBox and the two flip ToggleButtons are subscribed in
    /// HookLayoutEvents. The number boxes get no handler from it.
    /// </summary>
    EditorRow SpeedRow = new();
    UnitNumberField SpeedBox = new();
    EditorRow ScaleRow = new();
    EditorRow PosXRow = new();
    EditorRow PosYRow = new();
    EditorRow RotationRow = new();
    EditorRow OpacityRow = new();
    EditorRow VideoFadeInRow = new();
    EditorRow VideoFadeOutRow = new();
    EditorRow BlendModeRow = new();
    ComboBox BlendModeBox = new();
    ToggleButton FlipHBtn = new();
    ToggleButton FlipVBtn = new();
    UnitNumberField VideoFadeOutBox = new();
    UnitNumberField VideoFadeInBox = new();
    UnitNumberField OpacityBox = new();
    Button OpacityKfStampBtn = new();
    UnitNumberField RotBox = new();
    Button RotationKfStampBtn = new();
    UnitNumberField PosYBox = new();
    UnitNumberField PosXBox = new();
    Button PositionKfStampBtn = new();
    UnitNumberField ScaleBox = new();
    Button ScaleKfStampBtn = new();
    EditorRow StartRow = new();
    EditorRow DurationRow = new();
    TextBlock TimingTimecodeText = new();
    UnitNumberField DurationBox = new();
    UnitNumberField StartBox = new();
    /// <summary>
    /// None of the Lottie fields is subscribed in HookLayoutEvents.
    /// </summary>
    Border LottieMissingFontsCard = new();
    TextBlock LottieSlotsHeader = new();
    StackPanel LottieSlotsList = new();
    TextBlock LottieMissingFontsText = new();
    TextBlock LottieSizeText = new();
    TextBlock LottieFpsText = new();
    TextBlock LottieLengthText = new();
    TextBlock LottieFontsStatusText = new();
    StackPanel TabBar = new();
    ToggleSwitch ClipEnabledSwitch = new();
    /// <summary>
    /// In the transition group, the remove button and the type and curve boxes are wired.
    /// TransitionDurationBox and the text labels are not.
    /// </summary>
    TextBlock TransitionTitle = new();
    TextBlock TransitionPlace = new();
    EditorRow TransitionTypeRow = new();
    EditorRow TransitionCurveRow = new();
    EditorRow TransitionDurationRow = new();
    TextBlock TransitionRoomText = new();
    Button TransitionRemoveButton = new();
    TextBlock TransitionRemoveText = new();
    UnitNumberField TransitionDurationBox = new();
    ComboBox TransitionCurveBox = new();
    ComboBox TransitionTypeBox = new();
    /// <summary>
    /// In the media asset group, HookLayoutEvents wires the relink, reveal, copy,
    /// reveal-in-timeline, tag and rename controls. The remaining labels, pills and hosts get no
    /// events from it.
    /// </summary>
    TextBlock MediaAssetKind = new();
    TextBlock MediaAssetDimLabel = new();
    TextBlock MediaAssetDimensions = new();
    TextBlock MediaAssetDuration = new();
    TextBlock MediaAssetDateAdded = new();
    TextBlock MediaAssetFolder = new();
    Border MediaAssetSourcePill = new();
    TextBlock MediaAssetId = new();
    Border MediaAssetPathTooltipHost = new();
    StackPanel MediaAssetPathActions = new();
    Button RelinkMediaAssetBtn = new();
    Button RevealMediaPathBtn = new();
    Button CopyMediaPathBtn = new();
    TextBlock CopyMediaPathLabel = new();
    TextBlock MediaAssetPath = new();
    FluentIcon MediaAssetSourceIcon = new();
    TextBlock MediaAssetSourceText = new();
    TextBlock MediaAssetUsageEmpty = new();
    StackPanel MediaAssetUsageContent = new();
    StackPanel MediaAssetUsageList = new();
    Button MediaAssetRevealInTimelineBtn = new();
    TextBlock MediaAssetUsageSummary = new();
    StackPanel MediaAssetSwatchHost = new();
    StackPanel MediaAssetTagsHost = new();
    Button MediaAssetAddTagBtn = new();
    TextBox MediaAssetAddTagBox = new();
    TextBlock MediaAssetSubtitle = new();
    Border MediaAssetOfflineBadge = new();
    TextBlock MediaAssetName = new();
    TextBox MediaAssetRenameBox = new();
    Button MediaAssetRenameBtn = new();
    /// <summary>
    /// In the project group, the four settings ComboBoxes, the two attention buttons and the two
    /// path buttons are wired. SettingsCustomFpsBox and the custom ComboBoxItems get no handler
    /// here.
    /// </summary>
    TextBlock SettingsResolutionText = new();
    Border ProjectAttentionCard = new();
    TextBlock ProjectAttentionText = new();
    StackPanel ProjectAttentionActions = new();
    Button ProjectAttentionRelinkBtn = new();
    Button ProjectAttentionShowMediaBtn = new();
    TextBlock ProjectAttentionTitle = new();
    ComboBox SettingsQualityBox = new();
    ComboBox SettingsFpsBox = new();
    TextBlock SettingsTimecodeLabel = new();
    ComboBox SettingsTimecodeBox = new();
    TextBlock SettingsCustomFpsLabel = new();
    UnitNumberField SettingsCustomFpsBox = new();
    ComboBox SettingsAspectBox = new();
    ComboBoxItem SettingsAspectCustomItem = new();
    ComboBoxItem SettingsQualityCustomItem = new();
    TextBlock ProjectNameText = new();
    TextBlock ProjectDurationText = new();
    TextBlock ProjectTimelineCountText = new();
    Border ProjectPathTooltipHost = new();
    StackPanel ProjectPathActions = new();
    Button CopyProjectPathBtn = new();
    Button RevealProjectPathBtn = new();
    TextBlock CopyProjectPathLabel = new();
    TextBlock ProjectPathText = new();

    /// <summary>
    /// Attaches every handler with += and removes none. A second call would attach each handler
    /// again, and each event would then run its handler twice.
    /// </summary>
    void HookLayoutEvents()
    {
        ClipEnabledRow.ResetRequested += ClipEnabledRow_ResetRequested;
        MulticamSwitchBtn.Click += MulticamSwitch_Click;
        MulticamAngleBox.SelectionChanged += MulticamAngle_SelectionChanged;
        TextAnimationBox.SelectionChanged += TextAnimation_SelectionChanged;
        // TextContentBox is hooked on LostFocus and not on TextChanged. From here, its edits reach
        // the handler when focus leaves the box, not on each keystroke.
        TextContentBox.LostFocus += TextFields_LostFocus;
        DenoiseSwitch.Toggled += Denoise_Toggled;
        VolumeKfPrevBtn.Click += VolumeKfPrev_Click;
        VolumeKfStampBtn.Click += VolumeKfStamp_Click;
        VolumeKfNextBtn.Click += VolumeKfNext_Click;
        AddEffectButton.Click += AddEffect_Click;
        GradeLutBrowseBtn.Click += BrowseGradeLut_Click;
        GradeLutClearBtn.Click += GradeLutClear_Click;
        GradeLutPathBox.LostFocus += GradeLutPath_LostFocus;

        // Each curve canvas gets SizeChanged plus pressed, moved, released and capture-lost.
        // PointerCaptureLost is hooked next to PointerReleased because pointer capture can end
        // without the canvas receiving a release.
        HueCurveCanvas.SizeChanged += HueCurveCanvas_SizeChanged;
        HueCurveCanvas.PointerPressed += HueCurve_PointerPressed;
        HueCurveCanvas.PointerMoved += HueCurve_PointerMoved;
        HueCurveCanvas.PointerReleased += HueCurve_PointerReleased;
        HueCurveCanvas.PointerCaptureLost += HueCurve_PointerCaptureLost;
        HueCurveCanvas.DoubleTapped += HueCurve_DoubleTapped;
        HueCurveChannelBox.SelectionChanged += HueCurveChannel_SelectionChanged;

        MasterCurveCanvas.SizeChanged += MasterCurveCanvas_SizeChanged;
        MasterCurveCanvas.PointerPressed += MasterCurve_PointerPressed;
        MasterCurveCanvas.PointerMoved += MasterCurve_PointerMoved;
        MasterCurveCanvas.PointerReleased += MasterCurve_PointerReleased;
        MasterCurveCanvas.PointerCaptureLost += MasterCurve_PointerCaptureLost;
        // MasterCurveCanvas routes its double-tap to RgbCurve_DoubleTapped, while its pointer
        // events go to the MasterCurve_ handlers. Channel changes arrive separately through
        // RgbCurveChannel_SelectionChanged.
        MasterCurveCanvas.DoubleTapped += RgbCurve_DoubleTapped;
        RgbCurveChannelBox.SelectionChanged += RgbCurveChannel_SelectionChanged;

        // All three borders share WheelBorder_SizeChanged, and all three pads share the four
        // WheelPad_ handlers. The sender argument is therefore what identifies which wheel raised
        // the event. A new wheel needs adding to both arrays.
        foreach (Border border in new[] { GainWheelBorder, GammaWheelBorder, LiftWheelBorder })
            border.SizeChanged += WheelBorder_SizeChanged;
        foreach (Canvas pad in new[] { GainWheelPad, GammaWheelPad, LiftWheelPad })
        {
            pad.PointerPressed += WheelPad_PointerPressed;
            pad.PointerMoved += WheelPad_PointerMoved;
            pad.PointerReleased += WheelPad_PointerReleased;
            pad.PointerCaptureLost += WheelPad_PointerCaptureLost;
        }

        // KeyframeGraph reports changes through Edited and SeekPlayheadRequested rather than
        // pointer events. The lane canvas gets the full pointer sequence, with capture loss
        // included, plus SizeChanged.
        KeyframeGraph.Edited += KeyframeGraph_Edited;
        KeyframeGraph.SeekPlayheadRequested += KeyframeGraph_Seek;
        KeyframeLaneCanvas.SizeChanged += KeyframeLaneCanvas_SizeChanged;
        KeyframeLaneCanvas.PointerPressed += KeyframeLane_PointerPressed;
        KeyframeLaneCanvas.PointerMoved += KeyframeLane_PointerMoved;
        KeyframeLaneCanvas.PointerReleased += KeyframeLane_PointerReleased;
        KeyframeLaneCanvas.PointerCaptureLost += KeyframeLane_PointerCaptureLost;

        // Crop, Rotation, Position, Scale and Opacity each get their own Prev, Next and Stamp
        // handlers, so none of these fifteen handlers is shared. The Volume trio is hooked earlier
        // with the audio controls.
        CropKfPrevBtn.Click += CropKfPrev_Click;
        CropKfNextBtn.Click += CropKfNext_Click;
        CropKfStampBtn.Click += CropKfStamp_Click;
        RotationKfPrevBtn.Click += RotationKfPrev_Click;
        RotationKfNextBtn.Click += RotationKfNext_Click;
        RotationKfStampBtn.Click += RotationKfStamp_Click;
        PositionKfPrevBtn.Click += PositionKfPrev_Click;
        PositionKfNextBtn.Click += PositionKfNext_Click;
        PositionKfStampBtn.Click += PositionKfStamp_Click;
        ScaleKfPrevBtn.Click += ScaleKfPrev_Click;
        ScaleKfNextBtn.Click += ScaleKfNext_Click;
        ScaleKfStampBtn.Click += ScaleKfStamp_Click;
        OpacityKfPrevBtn.Click += OpacityKfPrev_Click;
        OpacityKfNextBtn.Click += OpacityKfNext_Click;
        OpacityKfStampBtn.Click += OpacityKfStamp_Click;

        BlendModeBox.SelectionChanged += BlendMode_SelectionChanged;
        // Both flip buttons share Flip_Click, which receives the clicked ToggleButton as sender. A
        // ToggleButton has already changed its IsChecked state when Click is raised.
        FlipHBtn.Click += Flip_Click;
        FlipVBtn.Click += Flip_Click;

        // Toggling ClipEnabledSwitch reaches ClipEnabled_Toggled. ClipEnabledRow's reset request,
        // hooked at the top, is a separate path to ClipEnabledRow_ResetRequested.
        ClipEnabledSwitch.Toggled += ClipEnabled_Toggled;

        // Both transition ComboBoxes use SelectionChanged. That event also fires when a selection
        // is set from code, so their handlers run on programmatic changes as well as user picks.
        TransitionRemoveButton.Click += TransitionRemove_Click;
        TransitionCurveBox.SelectionChanged += TransitionCurve_SelectionChanged;
        TransitionTypeBox.SelectionChanged += TransitionType_SelectionChanged;

        RelinkMediaAssetBtn.Click += RelinkMediaAsset_Click;
        RevealMediaPathBtn.Click += RevealMediaPath_Click;
        CopyMediaPathBtn.Click += CopyMediaPath_Click;
        MediaAssetRevealInTimelineBtn.Click += MediaAssetRevealInTimeline_Click;
        MediaAssetAddTagBtn.Click += MediaAssetAddTag_Click;
        // The tag box and the rename box each hook both KeyDown and LostFocus. Entry can therefore
        // finish either from a key press or from leaving the box, and rename also has its own
        // button.
        MediaAssetAddTagBox.KeyDown += MediaAssetAddTagBox_KeyDown;
        MediaAssetAddTagBox.LostFocus += MediaAssetAddTagBox_LostFocus;
        MediaAssetRenameBox.KeyDown += MediaAssetRenameBox_KeyDown;
        MediaAssetRenameBox.LostFocus += MediaAssetRenameBox_LostFocus;
        MediaAssetRenameBtn.Click += MediaAssetRename_Click;

        ProjectAttentionRelinkBtn.Click += ProjectAttentionRelink_Click;
        ProjectAttentionShowMediaBtn.Click += ProjectAttentionShowMedia_Click;
        // The four settings boxes share ProjectSettings_Changed, so a change in any one of them
        // calls the same handler with that box as sender. SelectionChanged is raised for
        // selections set from code too.
        SettingsQualityBox.SelectionChanged += ProjectSettings_Changed;
        SettingsFpsBox.SelectionChanged += ProjectSettings_Changed;
        SettingsTimecodeBox.SelectionChanged += ProjectSettings_Changed;
        SettingsAspectBox.SelectionChanged += ProjectSettings_Changed;
        // The copy and reveal buttons for the project path mirror CopyMediaPathBtn and
        // RevealMediaPathBtn. Each is wired to its own handler.
        CopyProjectPathBtn.Click += CopyProjectPath_Click;
        RevealProjectPathBtn.Click += RevealProjectPath_Click;
    }
}
