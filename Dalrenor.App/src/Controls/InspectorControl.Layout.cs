/*
 * Builds the inspector's whole element tree in code. It fills each drop-down with tag/title items,
 * applies shared spacing and styling, and nests the named fields into panes using small StackPanel
 * helpers. It then collapses every root child except the empty-state label and wraps the root in a
 * vertically scrolling viewer before hooking layout events. SetKfStatus separately refreshes one
 * keyframe row from a clip and the playhead, skipping the redraw when nothing has changed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Controls;

/// <summary>
/// The inspector's visual tree. The control has no .xaml: its elements are the fields of
/// InspectorControl.Elements.cs, placed here in panes and rows, with the fixed choices of its
/// drop-downs.
/// </summary>
public sealed partial class InspectorControl
{
    /// <summary>
    /// HookLayoutEvents is called last, after the tree is fully assembled.
    /// </summary>
    private void InitializeComponent()
    {
        InitializeIcons();

        AddItems(SettingsQualityBox, CanvasSizePresets.Qualities.Select(q => (q.Tag, q.Tag)).ToArray());
        SettingsQualityBox.Items.Add(Item(SettingsQualityCustomItem, "Custom", "custom"));
        AddItems(SettingsAspectBox, CanvasSizePresets.Aspects.ToArray());
        SettingsAspectBox.Items.Add(Item(SettingsAspectCustomItem, "Custom", "custom"));
        AddItems(SettingsTimecodeBox, ("NDF", "Non-drop frame"), ("DF", "Drop frame"));
        AddItems(TransitionCurveBox, ("linear", "Linear"), ("smooth", "Smooth"));
        AddItems(BlendModeBox, EditCommands.BlendModes.Select(m => (m, char.ToUpperInvariant(m[0]) + m[1..])).ToArray());
        AddItems(TextAnimationBox, TextAnimation.Presets.Select(p => (p, TextAnimation.DisplayName(p))).Prepend(("off", "Off")).ToArray());
        AddItems(RgbCurveChannelBox, ("master", "Master"), ("red", "Red"), ("green", "Green"), ("blue", "Blue"));
        AddItems(HueCurveChannelBox, ("hue", "Hue vs Hue"), ("sat", "Hue vs Sat"), ("lum", "Hue vs Lum"));
        RgbCurveChannelBox.SelectedIndex = HueCurveChannelBox.SelectedIndex = 0;
        EffectCatalog.DisplayMemberPath = nameof(EffectCatalogItem.Label);

        TabBar.Orientation = ProjectPathActions.Orientation = MediaAssetPathActions.Orientation =
            ProjectAttentionActions.Orientation = MediaAssetSwatchHost.Orientation = MediaAssetTagsHost.Orientation = Orientation.Horizontal;
        foreach (var panel in new[] { RootPanel, ProjectPanel, MediaAssetPanel, TransitionPanel, FieldsPanel, VideoTabPane,
                     AdjustTabPane, AudioTabPane, TextTabPane, TextAnimationTabPane, MulticamTabPane })
            panel.Spacing = 6;
        RootPanel.Padding = AppTheme.Padding.Xs;
        EmptyLabel.Text = "Select a clip to edit its properties.";
        EmptyLabel.Foreground = AppTheme.Text.TertiaryBrush;
        foreach (var canvas in new[] { HueCurveCanvas, MasterCurveCanvas, KeyframeLaneCanvas, LiftWheelPad, GammaWheelPad, GainWheelPad })
            canvas.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        HueCurveCanvas.Height = MasterCurveCanvas.Height = 120;
        KeyframeLaneCanvas.Height = 16 * LaneProperties.Length;
        foreach (var (wheel, border, pad, row, title) in new[]
                 {
                     (LiftWheel, LiftWheelBorder, LiftWheelPad, GradeLiftMRow, "Lift"),
                     (GammaWheel, GammaWheelBorder, GammaWheelPad, GradeGammaMRow, "Gamma"),
                     (GainWheel, GainWheelBorder, GainWheelPad, GradeGainMRow, "Gain"),
                 })
        {
            pad.Width = pad.Height = 96;
            border.Child = pad;
            border.BorderBrush = AppTheme.Border.PrimaryBrush;
            border.BorderThickness = new Thickness(1);
            border.CornerRadius = new CornerRadius(48);
            wheel.Children.Add(new TextBlock { Text = title, Foreground = AppTheme.Text.SecondaryBrush });
            wheel.Children.Add(border);
            wheel.Children.Add(row);
            WheelsGrid.Children.Add(wheel);
        }
        WheelsGrid.Orientation = Orientation.Horizontal;

        TransitionRemoveButton.Content = Across(transitionRemoveIcon, TransitionRemoveText);
        CopyMediaPathBtn.Content = Across(copyMediaPathIcon, CopyMediaPathLabel);
        CopyProjectPathBtn.Content = CopyProjectPathLabel;
        RelinkMediaAssetBtn.Content = "Relink…";
        ProjectAttentionRelinkBtn.Content = "Relink…";
        ProjectAttentionShowMediaBtn.Content = "Show in Media";
        MulticamSwitchBtn.Content = "Switch angle";
        AddEffectButton.Content = "Add";
        GradeLutBrowseBtn.Content = "Browse…";
        GradeLutClearBtn.Content = "Clear";
        FlipHBtn.Content = "Flip H";
        FlipVBtn.Content = "Flip V";
        ClipTitle.FontWeight = ProjectNameText.FontWeight = MediaAssetName.FontWeight = TransitionTitle.FontWeight =
            Microsoft.UI.Text.FontWeights.SemiBold;
        MediaAssetRenameBox.Visibility = MediaAssetAddTagBox.Visibility = Visibility.Collapsed;
        TabBarHost.Child = TabBar;
        ProjectPathTooltipHost.Child = ProjectPathText;
        MediaAssetPathTooltipHost.Child = MediaAssetPath;
        MediaAssetOfflineBadge.Child = Across(thirdWarningIcon, new TextBlock { Text = "Offline" });
        MediaAssetSourcePill.Child = Across(MediaAssetSourceIcon, MediaAssetSourceText);
        MediaAssetSourcePill.BorderThickness = new Thickness(1);
        LottieMissingFontsCard.Child = Across(secondWarningIcon, LottieMissingFontsText);
        ProjectAttentionCard.Child = Down(Across(warningIcon, ProjectAttentionTitle), ProjectAttentionText, ProjectAttentionActions);
        Add(ProjectAttentionActions, ProjectAttentionRelinkBtn, ProjectAttentionShowMediaBtn);
        Add(ProjectPathActions, CopyProjectPathBtn, RevealProjectPathBtn);
        Add(MediaAssetPathActions, RelinkMediaAssetBtn, RevealMediaPathBtn, CopyMediaPathBtn);
        Add(MediaAssetUsageContent, MediaAssetUsageList, MediaAssetRevealInTimelineBtn);

        Add(ProjectPanel, ProjectNameText, ProjectPathTooltipHost, ProjectPathActions,
            ProjectDurationText, ProjectTimelineCountText, ProjectAttentionCard, SettingsResolutionText,
            Labeled("Quality", SettingsQualityBox), Labeled("Aspect", SettingsAspectBox), Labeled("Frame rate", SettingsFpsBox),
            SettingsTimecodeLabel, SettingsTimecodeBox, SettingsCustomFpsLabel, SettingsCustomFpsBox);
        SettingsTimecodeLabel.Text = "Timecode";
        SettingsCustomFpsLabel.Text = "Custom frame rate";
        SettingsCustomFpsLabel.Visibility = SettingsCustomFpsBox.Visibility = Visibility.Collapsed;

        Add(MediaAssetPanel, Across(MediaAssetName, MediaAssetRenameBox, MediaAssetRenameBtn, MediaAssetOfflineBadge),
            MediaAssetSubtitle, MediaAssetSwatchHost, Across(MediaAssetTagsHost, MediaAssetAddTagBox, MediaAssetAddTagBtn),
            Labeled("Kind", MediaAssetKind), Across(MediaAssetDimLabel, MediaAssetDimensions), Labeled("Duration", MediaAssetDuration),
            Labeled("Added", MediaAssetDateAdded), Labeled("Folder", MediaAssetFolder), MediaAssetSourcePill, MediaAssetId,
            Across(mediaPathLinkIcon, MediaAssetPathTooltipHost), MediaAssetPathActions,
            Across(mediaAssetTimelineIcon, MediaAssetUsageSummary), MediaAssetUsageEmpty, MediaAssetUsageContent);
        MediaAssetDimLabel.Text = "Size";

        Add(TransitionPanel, TransitionTitle, TransitionPlace, Row(TransitionTypeRow, "Type", TransitionTypeBox),
            Row(TransitionCurveRow, "Curve", TransitionCurveBox), Row(TransitionDurationRow, "Duration", TransitionDurationBox),
            TransitionRoomText, TransitionRemoveButton);

        Add(KeyframesSection.SectionContent = new StackPanel { Spacing = 4 },
            KfRow(OpacityKfRow, "Opacity", OpacityKfPrevBtn, OpacityKfStatus, OpacityKfNextBtn),
            KfRow(ScaleKfRow, "Scale", ScaleKfPrevBtn, ScaleKfStatus, ScaleKfNextBtn),
            KfRow(PositionKfRow, "Position", PositionKfPrevBtn, PositionKfStatus, PositionKfNextBtn),
            KfRow(RotationKfRow, "Rotation", RotationKfPrevBtn, RotationKfStatus, RotationKfNextBtn),
            KfRow(CropKfRow, "Crop", CropKfPrevBtn, CropKfStatus, CropKfNextBtn),
            KeyframeLaneHost, KeyframeGraph);
        KeyframeLaneHost.Child = KeyframeLaneCanvas;
        KeyframesSection.Title = "Keyframes";
        Add(LottieSection.SectionContent = new StackPanel { Spacing = 4 }, LottieSizeText, LottieFpsText, LottieLengthText,
            LottieFontsStatusText, LottieMissingFontsCard, LottieSlotsHeader, LottieSlotsList);
        LottieSection.Title = "Lottie";

        Add(VideoTabPane, Row(StartRow, "Start", StartBox), Row(DurationRow, "Duration", DurationBox), TimingTimecodeText,
            Row(ScaleRow, "Scale", Across(ScaleBox, ScaleKfStampBtn)), Row(PosXRow, "X", Across(PosXBox, PositionKfStampBtn)),
            Row(PosYRow, "Y", PosYBox), Row(RotationRow, "Rotation", Across(RotBox, RotationKfStampBtn)),
            Row(OpacityRow, "Opacity", Across(OpacityBox, OpacityKfStampBtn)), Row(SpeedRow, "Speed", SpeedBox),
            Row(BlendModeRow, "Blend", BlendModeBox), Across(FlipHBtn, FlipVBtn),
            Row(CropLRow, "Crop left", Across(CropLBox, CropKfStampBtn)), Row(CropTRow, "Crop top", CropTBox),
            Row(CropRRow, "Crop right", CropRBox), Row(CropBRow, "Crop bottom", CropBBox),
            Row(VideoFadeInRow, "Fade in", VideoFadeInBox), Row(VideoFadeOutRow, "Fade out", VideoFadeOutBox),
            KeyframesSection, LottieSection);

        Add(AdjustTabPane, Row(GradeExposureRow, "Exposure", GradeExposureBox), Row(GradeContrastRow, "Contrast", GradeContrastBox),
            Row(GradeSaturationRow, "Saturation", GradeSaturationBox), Row(GradeTemperatureRow, "Temperature", GradeTemperatureBox),
            Row(GradeTintRow, "Tint", GradeTintBox), Row(GradeHighlightsRow, "Highlights", GradeHighlightsBox),
            Row(GradeShadowsRow, "Shadows", GradeShadowsBox), Row(GradeBlacksRow, "Blacks", GradeBlacksBox),
            Row(GradeWhitesRow, "Whites", GradeWhitesBox), Row(GradeVibranceRow, "Vibrance", GradeVibranceBox), WheelsGrid,
            Row(RgbCurveChannelRow, "Curves", RgbCurveChannelBox), MasterCurveCanvas,
            Row(HueCurveChannelRow, "Hue curves", HueCurveChannelBox), HueCurveCanvas,
            Row(GradeLutPathRow, "LUT", Down(GradeLutPathBox, Across(GradeLutBrowseBtn, GradeLutClearBtn))),
            Row(GradeLutIntensityRow, "LUT amount", GradeLutIntensityBox),
            EffectsStatusLabel, EffectsEmptyLabel, EffectsPanel, Row(EffectCatalogRow, "Effect", Across(EffectCatalog, AddEffectButton)));
        Row(GradeLiftMRow, "Level", GradeLiftMBox);
        Row(GradeGammaMRow, "Level", GradeGammaMBox);
        Row(GradeGainMRow, "Level", GradeGainMBox);

        Add(AudioTabPane, Row(VolumeDbRow, "Volume", Down(VolumeDbBox, VolumeLinearLabel)),
            KfRow(new StackPanel(), "Volume keys", VolumeKfPrevBtn, VolumeKfStatus, VolumeKfNextBtn, VolumeKfStampBtn),
            Row(FadeInRow, "Fade in", FadeInBox), Row(FadeOutRow, "Fade out", FadeOutBox), Row(DenoiseRow, "Denoise", DenoiseSwitch));
        Add(TextTabPane, Row(TextContentRow, "Text", TextContentBox), TextStyleRows);
        TextContentBox.AcceptsReturn = true;
        TextContentBox.TextWrapping = TextWrapping.Wrap;
        Add(TextAnimationTabPane, Row(TextAnimationRow, "Animation", TextAnimationBox), Row(TextAnimPerWordRow, "Per word", TextAnimPerWordBox));
        Add(MulticamTabPane, MulticamGroupNameLabel, MulticamCurrentAngleLabel, MulticamMembersLabel,
            Row(MulticamAngleRow, "Angle", MulticamAngleBox), MulticamSwitchBtn);

        Add(FieldsPanel, ClipTitle, ClipTypeLabel, MultiSelectBanner, Row(ClipEnabledRow, "Enabled", ClipEnabledSwitch), TabBarHost,
            VideoTabPane, AdjustTabPane, AudioTabPane, TextTabPane, TextAnimationTabPane, MulticamTabPane);
        Add(RootPanel, EmptyLabel, ProjectPanel, MediaAssetPanel, AiEdit, TransitionPanel, FieldsPanel);
        foreach (var panel in new UIElement[] { ProjectPanel, MediaAssetPanel, TransitionPanel, FieldsPanel, AiEdit })
            panel.Visibility = Visibility.Collapsed;
        Content = new ScrollViewer { Content = RootPanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        HookLayoutEvents();
    }

    /// <summary>
    /// One keyframe row: the count, whether the playhead stands on a key (the stamp's diamond),
    /// and whether a key lies before or after the playhead (the arrows). A status equal to the last
    /// one drawn for the property is left as it is.
    /// </summary>
    private void SetKfStatus(TextBlock status, Button stamp, Button prev, Button next, Clip? clip, string property)
    {
        // With no clip, the row is blanked and disabled without touching the cache.
        if (clip is null)
        {
            status.Text = "";
            stamp.IsEnabled = prev.IsEnabled = next.IsEnabled = false;
            SetStampIcon(stamp, stamped: false, trackActive: false);
            return;
        }

        var frame = PlayheadFrame;
        // The key holds the clip id, so switching to a clip with identical counts still redraws.
        // InClip is half-open: with StartFrame 10 and EndFrame 40, frame 40 falls outside.
        var key = new KfStatusKey(
            clip.Id,
            KeyframeCommands.KeyframeCount(clip, property),
            frame >= clip.StartFrame && frame < clip.EndFrame,
            KeyframeCommands.HasKeyframeAt(clip, property, frame),
            KeyframeCommands.PreviousTimelineFrame(clip, property, frame) is not null,
            KeyframeCommands.NextTimelineFrame(clip, property, frame) is not null);
        // Returns early only when the whole key equals the one last drawn for this property.
        if (_kfStatusCache.TryGetValue(property, out var last) && last == key) return;
        _kfStatusCache[property] = key;

        // For example, 0 gives "No keyframes", 1 gives "1 keyframe", and 3 gives "3 keyframes".
        status.Text = key.Count == 0 ? "No keyframes" : key.Count == 1 ? "1 keyframe" : $"{key.Count} keyframes";
        stamp.IsEnabled = key.InClip;
        prev.IsEnabled = key.HasPrev;
        next.IsEnabled = key.HasNext;
        // The diamond shows stamped when a key sits on the playhead, and the track shows as active
        // when any key exists.
        SetStampIcon(stamp, key.Has, key.Count > 0);
        AutomationProperties.SetName(stamp, (key.Has ? "Remove " : "Add ") + PropertyLabel(property) + " keyframe");
    }

    /// <summary>
    /// Fills an existing row and returns it, so calls can nest inline inside Add.
    /// </summary>
    private static EditorRow Row(EditorRow row, string label, object content)
    {
        row.Label = label;
        row.RowContent = content;
        return row;
    }

    private static StackPanel KfRow(StackPanel row, string label, params UIElement[] controls)
    {
        row.Orientation = Orientation.Horizontal;
        row.Spacing = 4;
        row.Children.Add(new TextBlock { Text = label, Width = EditorRow.LabelColumnWidth, VerticalAlignment = VerticalAlignment.Center });
        return Add(row, controls);
    }

    private static StackPanel Labeled(string label, UIElement control) =>
        Across(new TextBlock { Text = label, Width = EditorRow.LabelColumnWidth, Foreground = AppTheme.Text.SecondaryBrush }, control);

    private static StackPanel Across(params UIElement[] children) =>
        Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 }, children);

    private static StackPanel Down(params UIElement[] children) => Add(new StackPanel { Spacing = 4 }, children);

    /// <summary>
    /// Takes object and casts it, so an assignment expression can be passed as the panel. Anything
    /// other than a StackPanel throws InvalidCastException.
    /// </summary>
    private static StackPanel Add(object panel, params UIElement[] children)
    {
        var stack = (StackPanel)panel;
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }

    private static ComboBoxItem Item(ComboBoxItem item, string title, string tag)
    {
        item.Content = title;
        item.Tag = tag;
        return item;
    }

    private static void AddItems(ComboBox box, params (string Tag, string Title)[] items)
    {
        // Tuples are ordered tag first, but Item takes the title before the tag.
        foreach (var (tag, title) in items) box.Items.Add(Item(new ComboBoxItem(), title, tag));
    }
}
