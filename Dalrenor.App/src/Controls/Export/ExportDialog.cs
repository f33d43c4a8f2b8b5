/*
 * Builds the export dialog for a timeline, shows it, and turns the user's choices into an
 * ExportDialogResult. The result tells the caller to export video, a still frame, an interchange
 * XML or a package, to cancel pending queue jobs, or to do nothing. All controls are created up
 * front inside ShowAsync and placed in one scrolling panel. The format combo's index (0 video, 1
 * still, 2 and 3 XML, 4 package) drives UpdateOverallRows, which shows or hides rows and calls the
 * narrower row, summary and file-name updaters. The primary-button handler validates the input,
 * stores the accepted path in the captured outputPath and cancels the close when a check fails;
 * the code after ShowAsync reads that path and the controls again to build the result. While the
 * dialog is open it listens to the shared export queue, marshalling each change through the given
 * dispatcher, and it unsubscribes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Export;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;
using Dalrenor.Media.Export;
using Dalrenor.Mcp;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Dalrenor.App.Controls.Export;

// The export settings flyout. Video fields override the timeline's codec / quality /
// resolution / frame-rate settings.
// The file name and its container extension are kept in step: choosing a codec
// that uses .mov updates the field, and editing the name corrects its .mp4/.mov
// because the chosen codec always decides the container.
public static class ExportDialog
{
    // dispatcherQueue belongs to the thread that owns xamlRoot; export queue changes are marshalled through it.
    public static async Task<ExportDialogResult> ShowAsync(
        XamlRoot xamlRoot, Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue, Timeline timeline,
        string projectName, int playheadFrame = 0, bool initialStillFrame = false, string? openPackagePath = null)
    {
        // The still frame is fixed when the dialog opens, from the playhead and the timeline
        // length. It feeds the still file name, the playhead label, the still summary and the
        // ExportStillFrame result, so moving the playhead afterwards does not change what is
        // exported.
        var stillFrame = TimelineGeometry.MonitorPictureFrame(playheadFrame, timeline.TotalFrames);
        // markedRange is only meaningful when this returns true; every later use is guarded by
        // hasMarkedRange. The second out value is discarded, so the dialog shows no reason when
        // the marks do not form a range.
        var hasMarkedRange = ExportRange.TryFromMarks(timeline, out var markedRange, out _);
        // Opening in still mode preselects index 1. UpdateOverallRows at the end of setup then
        // lays out the still rows, because the selection is made before any handler is attached.
        var formatBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = initialStillFrame ? 1 : 0,
        };
        // The order of these five items is the format index tested throughout the method: 0 video,
        // 1 still, 2 FCPXML, 3 XMEML, 4 package. Inserting or reordering an item means updating
        // every SelectedIndex comparison, the file-name modes and the result switch at the end.
        formatBox.Items.Add("Video");
        formatBox.Items.Add("Still Frame (PNG / JPEG)");
        formatBox.Items.Add("Final Cut Pro XML (FCPXML)");
        formatBox.Items.Add("Premiere / Resolve XML (XMEML)");
        formatBox.Items.Add("Self-contained .dalrenor package");
        var rangeBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The full-length timecode is computed once and reused by the range label and by the
        // default summary line.
        var fullDuration = TimelineGeometry.FormatTimecodeFull(timeline.TotalFrames, timeline.Fps, timeline.UsesDropFrame);
        rangeBox.Items.Add(new ComboBoxItem { Content = $"Entire timeline · {fullDuration}" });
        // Range index 1 means In to Out. It is selectable only when the marks resolve to a range,
        // and the result passes markedRange only when this index is selected and hasMarkedRange is
        // true.
        if (hasMarkedRange)
        {
            var startText = TimelineGeometry.FormatTimecodeFull(markedRange.StartFrame, timeline.Fps, timeline.UsesDropFrame);
            var endText = TimelineGeometry.FormatTimecodeFull(markedRange.EndFrame, timeline.Fps, timeline.UsesDropFrame);
            var durationText = TimelineGeometry.FormatTimecodeFull(markedRange.FrameCount, timeline.Fps, timeline.UsesDropFrame);
            rangeBox.Items.Add(new ComboBoxItem { Content = $"In to Out · {startText} – {endText} ({durationText})" });
            rangeBox.SelectedIndex = 1;
        }
        else
        {
            // Without marks the In to Out entry stays listed but disabled, and Entire timeline is
            // selected, so index 1 cannot be chosen.
            rangeBox.Items.Add(new ComboBoxItem { Content = "In to Out (set I / O on timeline)", IsEnabled = false });
            rangeBox.SelectedIndex = 0;
        }
        var stillFormatBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0,
        };
        // Index 1 is JPEG and anything else is PNG, as CurrentStillFormat reads it.
        stillFormatBox.Items.Add("PNG (lossless)");
        stillFormatBox.Items.Add("JPEG (high quality)");
        var stillSizeBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0,
        };
        // Still size indexes: 0 keeps the timeline size (width and height passed as null), 1 is a
        // fixed 1280 × 720 written out in both the validation and the result code, and 2 reads the
        // custom fields below.
        stillSizeBox.Items.Add($"Match Timeline · {timeline.Width} × {timeline.Height}");
        stillSizeBox.Items.Add("Thumbnail · 1280 × 720");
        stillSizeBox.Items.Add("Custom");
        // The custom still fields allow 2–7680 px in steps of 2. They start at 1280 × 720, so
        // choosing Custom begins from the thumbnail size.
        var stillCustomWidthField = new UnitNumberField
        {
            Spec = new UnitFieldSpec
            {
                Unit = " px", Minimum = 2,
                Maximum = 7680, Step = 2, Decimals = 0,
                UnitsPerPixel = 4, Default = 1280,
            },
            Value = 1280,
        };
        var stillCustomHeightField = new UnitNumberField
        {
            Spec = new UnitFieldSpec
            {
                Unit = " px", Minimum = 2,
                Maximum = 7680, Step = 2, Decimals = 0,
                UnitsPerPixel = 4, Default = 720,
            },
            Value = 720,
        };
        // The playhead label and the still summary share this timecode string, both computed once
        // at open.
        var stillFrameTc = TimelineGeometry.FormatTimecodeFull(stillFrame, timeline.Fps, timeline.UsesDropFrame);
        var frameInfoText = new TextBlock
        {
            Text = $"Frame {stillFrame} · {stillFrameTc}",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = AppTheme.Text.PrimaryBrush,
            FontSize = 13,
            FontFamily = AppTheme.FontFamily.Mono,
        };
        // Codec indexes are mapped in MakePreset: 0 H.264, 1 H.265, 2 ProRes, 3 HEVC HDR. Index 2
        // hides Quality and Advanced and drops any target bitrate, and indexes 2 and 3 force a
        // .mov extension through AudioExtension.
        var codecBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0,
        };
        codecBox.Items.Add("H.264");
        codecBox.Items.Add("H.265");
        codecBox.Items.Add("ProRes");
        codecBox.Items.Add("HEVC 10-bit HDR");
        var qualityBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0,
        };
        qualityBox.Items.Add("Standard");
        qualityBox.Items.Add("High");
        qualityBox.Items.Add("Maximum");
        // Index 3 (HQ) is preselected. MakePreset maps 0–2 and 4 explicitly and lets index 3 fall
        // through to its default arm, which is also Hq.
        var proresProfileBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 3,
        };
        proresProfileBox.Items.Add("Proxy");
        proresProfileBox.Items.Add("LT");
        proresProfileBox.Items.Add("422");
        proresProfileBox.Items.Add("HQ");
        proresProfileBox.Items.Add("4444");
        // Resolution indexes: 0 match timeline, 1 1440p, 2 1080p, 3 720p, 4 4K, 5 Custom.
        // ExportResolutionChoice maps 1–4 in the same order, and 0 and 5 both become
        // MatchTimeline, with the custom size carried separately.
        var resBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0,
        };
        // Each label is built from the timeline size, so a preset is described in terms of this
        // timeline's shape rather than as a bare name.
        resBox.Items.Add(ExportOutputSize.ChoiceLabel(ExportResolution.MatchTimeline, timeline.Width, timeline.Height));
        resBox.Items.Add(ExportOutputSize.ChoiceLabel(ExportResolution.R1440p, timeline.Width, timeline.Height));
        resBox.Items.Add(ExportOutputSize.ChoiceLabel(ExportResolution.R1080p, timeline.Width, timeline.Height));
        resBox.Items.Add(ExportOutputSize.ChoiceLabel(ExportResolution.R720p, timeline.Width, timeline.Height));
        resBox.Items.Add(ExportOutputSize.ChoiceLabel(ExportResolution.R4k, timeline.Width, timeline.Height));
        resBox.Items.Add("Custom");
        // The custom size starts at the timeline's own width and height, so switching to Custom
        // without edits requests the native size.
        var customWidthField = new UnitNumberField
        {
            Spec = new UnitFieldSpec
            {
                Unit = " px", Minimum = 2,
                Maximum = 7680, Step = 2, Decimals = 0,
                UnitsPerPixel = 4, Default = timeline.Width,
            },
            Value = timeline.Width,
        };
        var customHeightField = new UnitNumberField
        {
            Spec = new UnitFieldSpec
            {
                Unit = " px", Minimum = 2,
                Maximum = 7680, Step = 2, Decimals = 0,
                UnitsPerPixel = 4, Default = timeline.Height,
            },
            Value = timeline.Height,
        };
        var allowUpscaleBox = new CheckBox
        {
            Content = "Allow upscale",
            IsChecked = false,
            FontSize = 13,
        };
        var fpsBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0,
        };
        // Frame-rate indexes: 0 keeps the timeline rate, 1 to Presets.Count are the presets in
        // list order, and the entry after them is Custom.
        fpsBox.Items.Add(ExportFrameRate.MatchTimelineLabel(timeline.Rate.FramesPerSecond));
        foreach (var preset in ExportFrameRate.Presets)
        {
            fpsBox.Items.Add(preset.Label);
        }

        // The Custom index sits one past the last preset because of the Match Timeline entry at 0.
        // For example, with 6 presets the presets occupy 1–6 and Custom is 7.
        var customFpsIndex = ExportFrameRate.Presets.Count + 1;
        fpsBox.Items.Add("Custom");
        // The default is the timeline rate clamped into 1–120. Because the value is rounded when
        // accepted, a 29.97 timeline that picks Custom without editing is exported at
        // Math.Round(29.97) = 30.
        var customFpsField = new UnitNumberField
        {
            Spec = new UnitFieldSpec
            {
                Unit = " fps", Minimum = 1, Maximum = 120,
                Step = 1, Decimals = 0, UnitsPerPixel = 0.25,
                Default = Math.Clamp(timeline.Fps, 1, 120),
            },
            Value = Math.Clamp(timeline.Fps, 1, 120),
        };

        // Preferences are loaded once per dialog. Only the hardware-encode choice is written back,
        // and only after a video export whose checkbox differs from the stored value.
        var prefs = UserPreferences.Load();

        var hardwareBox = new CheckBox
        {
            Content = "Prefer hardware",
            IsChecked = prefs.ResolvePreferHardwareEncode(),
            FontSize = 13,
        };

        // The suggested bitrate comes from the timeline size with H.264, whatever codec is chosen
        // later. It is rounded to one decimal and clamped into the field's 0.1–1000 range; for
        // example, a raw 0.04 becomes 0.1.
        var defaultBitrateMbps = Math.Clamp(
            Math.Round(
                ExportEncodeArguments.DefaultBitrateMbps(
                    timeline.Width,
                    timeline.Height,
                    VideoCodec.H264),
                1),
            0.1,
            1000);
        var useTargetBitrateBox = new CheckBox
        {
            Content = "Use target bitrate",
            IsChecked = false,
            FontSize = 13,
        };
        // The field starts disabled and dimmed. UpdateCodecRows enables it, and disables Quality,
        // whenever Use target bitrate is checked.
        var targetBitrateField = new UnitNumberField
        {
            Spec = new UnitFieldSpec
            {
                Unit = " Mbps", Minimum = 0.1,
                Maximum = 1000, Step = 0.5, Decimals = 1,
                UnitsPerPixel = 0.25, Default = defaultBitrateMbps,
            },
            Value = defaultBitrateMbps,
            IsEnabled = false,
        };

        // Keep separate inputs for the two outputs that own their own extension, so switching
        // between them does not leak one title into the other.
        var videoFileName = projectName + ".mp4";
        // The still name starts with the PNG extension because PNG is the preselected image
        // format.
        var stillFileName = StillFrameExport.DefaultFileName(
            projectName, stillFrame, timeline.Fps, timeline.UsesDropFrame, StillImageFormat.Png);
        // activeFileNameMode records which format's name the box currently holds. It starts equal
        // to the format index at open, so the first sync call finds no change and keeps this text.
        var fileNameBox = new TextBox { Text = initialStillFrame ? stillFileName : videoFileName };
        var activeFileNameMode = initialStillFrame ? 1 : 0;
        // The default folder is Downloads under the user profile, falling back to the Videos
        // folder when that does not exist. The primary-button check still rejects any folder that
        // is missing at click time.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (!Directory.Exists(folder))
        {
            folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        }

        var folderBox = new TextBox { Text = folder };
        // This single InfoBar shows every validation failure and any folder-picker error; each
        // failure overwrites the previous message.
        var validation = new InfoBar
        {
            Severity = InfoBarSeverity.Error,
            IsOpen = false,
            IsClosable = true,
        };

        // Names give screen readers a label, and the automation IDs give each control a stable
        // handle that does not depend on its visible text.
        AutomationProperties.SetName(fileNameBox, "Export file name");
        AutomationProperties.SetName(folderBox, "Export folder");
        AutomationProperties.SetName(formatBox, "Export format");
        AutomationProperties.SetAutomationId(rangeBox, "Export.Range");
        AutomationProperties.SetName(rangeBox, "Export range");
        AutomationProperties.SetAutomationId(stillFormatBox, "Export.StillFormat");
        AutomationProperties.SetName(stillFormatBox, "Still image format");
        AutomationProperties.SetAutomationId(stillSizeBox, "Export.StillSize");
        AutomationProperties.SetName(stillSizeBox, "Still frame size");
        AutomationProperties.SetAutomationId(stillCustomWidthField, "Export.StillCustomWidth");
        AutomationProperties.SetName(stillCustomWidthField, "Still width");
        AutomationProperties.SetAutomationId(stillCustomHeightField, "Export.StillCustomHeight");
        AutomationProperties.SetName(stillCustomHeightField, "Still height");
        AutomationProperties.SetAutomationId(frameInfoText, "Export.StillFrameInfo");
        AutomationProperties.SetName(frameInfoText, "Playhead frame");
        AutomationProperties.SetName(codecBox, "Export codec");
        AutomationProperties.SetAutomationId(qualityBox, "Export.Quality");
        AutomationProperties.SetName(qualityBox, "Export quality");
        AutomationProperties.SetAutomationId(proresProfileBox, "Export.ProResProfile");
        AutomationProperties.SetName(proresProfileBox, "ProRes profile");
        AutomationProperties.SetName(resBox, "Export resolution");
        AutomationProperties.SetAutomationId(customWidthField, "Export.CustomWidth");
        AutomationProperties.SetName(customWidthField, "Export width");
        AutomationProperties.SetAutomationId(customHeightField, "Export.CustomHeight");
        AutomationProperties.SetName(customHeightField, "Export height");
        AutomationProperties.SetName(allowUpscaleBox, "Allow upscale");
        AutomationProperties.SetAutomationId(fpsBox, "Export.FrameRate");
        AutomationProperties.SetName(fpsBox, "Export frame rate");
        AutomationProperties.SetAutomationId(customFpsField, "Export.CustomFps");
        AutomationProperties.SetName(customFpsField, "Custom export frame rate");
        AutomationProperties.SetAutomationId(useTargetBitrateBox, "Export.UseTargetBitrate");
        AutomationProperties.SetName(useTargetBitrateBox, "Use target bitrate");
        AutomationProperties.SetAutomationId(targetBitrateField, "Export.TargetBitrate");
        AutomationProperties.SetName(targetBitrateField, "Target video bitrate");

        // The tooltips restate the limits the fields enforce, such as 2–7680 px and 1–120 fps, so
        // those texts must change with any Spec change.
        ToolTipService.SetToolTip(rangeBox, "Export the entire timeline or only the frames between the In and Out marks.");
        ToolTipService.SetToolTip(stillFormatBox, "PNG is lossless; JPEG creates a smaller high-quality image for thumbnails.");
        ToolTipService.SetToolTip(
            stillSizeBox,
            "Render the playhead frame at timeline resolution, 1280×720 thumbnail size, or a custom size.");
        ToolTipService.SetToolTip(
            stillCustomWidthField,
            "Custom still width in pixels (2–7680). A different aspect is fitted inside with black bars.");
        ToolTipService.SetToolTip(
            stillCustomHeightField,
            "Custom still height in pixels (2–7680). A different aspect is fitted inside with black bars.");
        ToolTipService.SetToolTip(
            qualityBox,
            "Target visual quality across both hardware and software encoders. High and Maximum raise detail and file size.");
        ToolTipService.SetToolTip(
            proresProfileBox,
            "ProRes profile (Proxy, LT, 422, HQ, or 4444). ProRes sets its data rate from the profile.");
        ToolTipService.SetToolTip(
            customWidthField,
            "Custom export width in pixels. Must be even. A different shape is fitted inside with black bars.");
        ToolTipService.SetToolTip(
            customHeightField,
            "Custom export height in pixels. Must be even. A different shape is fitted inside with black bars.");
        ToolTipService.SetToolTip(allowUpscaleBox, "Allow a custom size larger than the timeline.");
        ToolTipService.SetToolTip(fpsBox, "Output frame rate. Match Timeline keeps the timeline's native rate.");
        ToolTipService.SetToolTip(customFpsField, "Custom export frame rate (1–120 fps).");
        ToolTipService.SetToolTip(useTargetBitrateBox, "Override automatic quality mode with a specific average video bitrate.");
        ToolTipService.SetToolTip(targetBitrateField, "Target average video bitrate in Mbps (0.1–1000). Overrides Quality.");

        // Panel widths flow from the dialog: readable by default, but capped to the
        // window so a narrow host never forces a horizontal scrollbar.
        // Everything below can grow past the window once codec, format and task all apply at once, so
        // the whole panel scrolls as one rather than each section claiming a fixed minimum height.
        var rootPanel = new StackPanel
        {
            Spacing = 10,
            Width = Math.Min(672, Math.Max(360, xamlRoot.Size.Width - 96)),
        };
        // UpdateSummary fills this line and rewrites it on each format or range change.
        var summaryText = new TextBlock
        {
            Foreground = AppTheme.Text.SecondaryBrush,
            Margin = AppTheme.Padding.BottomSmMd,
            FontSize = 12,
        };
        rootPanel.Children.Add(summaryText);
        // Rows are created first so that their visibility can be set before they are added in
        // display order below.
        rootPanel.Children.Add(FormRow("Format", formatBox));
        var rangeRow = FormRow("Range", rangeBox);
        var stillFrameRow = FormRow("Playhead", frameInfoText);
        var stillFormatRow = FormRow("Image", stillFormatBox);
        var stillSizeRow = FormRow("Size", stillSizeBox);
        var stillCustomWidthRow = FormRow("Width", stillCustomWidthField);
        var stillCustomHeightRow = FormRow("Height", stillCustomHeightField);
        var codecRow = FormRow("Codec", codecBox);
        var qualityRow = FormRow("Quality", qualityBox);
        var proresProfileRow = FormRow("Profile", proresProfileBox);
        var resolutionRow = FormRow("Resolution", resBox);
        var customWidthRow = FormRow("Width", customWidthField);
        var customHeightRow = FormRow("Height", customHeightField);
        var upscaleRow = FormRow("Upscale", allowUpscaleBox);
        var fpsRow = FormRow("Frame Rate", fpsBox);
        var customFpsRow = FormRow("Custom FPS", customFpsField);
        // These start hidden; UpdateOverallRows at the end of setup recomputes all of them from
        // the real selections.
        proresProfileRow.Visibility =
        customWidthRow.Visibility =
        customHeightRow.Visibility =
        upscaleRow.Visibility =
        customFpsRow.Visibility = Visibility.Collapsed;
        stillFrameRow.Visibility =
        stillFormatRow.Visibility =
        stillSizeRow.Visibility =
        stillCustomWidthRow.Visibility =
        stillCustomHeightRow.Visibility = Visibility.Collapsed;
        var hardwareRow = FormRow("Hardware", hardwareBox);
        var targetBitrateRow = FormRow("Target bitrate", targetBitrateField);
        // The dimmed opacity matches the unchecked bitrate box at open; UpdateCodecRows keeps
        // opacity and IsEnabled in step afterwards.
        targetBitrateRow.Opacity = 0.55;
        var advancedStack = new StackPanel { Spacing = 10 };
        advancedStack.Children.Add(FormRow("Bitrate mode", useTargetBitrateBox));
        advancedStack.Children.Add(targetBitrateRow);
        // The expander is shown only for non-ProRes video, because ProRes sets its own data rate
        // and MakePreset ignores the target bitrate for it.
        var advancedSection = new Expander
        {
            Header = "Advanced",
            Content = advancedStack,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(advancedSection, "Export.Advanced");
        AutomationProperties.SetName(advancedSection, "Advanced video settings");
        ToolTipService.SetToolTip(advancedSection, "Optional target video bitrate override.");
        rootPanel.Children.Add(rangeRow);
        rootPanel.Children.Add(stillFrameRow);
        rootPanel.Children.Add(stillFormatRow);
        rootPanel.Children.Add(stillSizeRow);
        rootPanel.Children.Add(stillCustomWidthRow);
        rootPanel.Children.Add(stillCustomHeightRow);
        rootPanel.Children.Add(codecRow);
        rootPanel.Children.Add(qualityRow);
        rootPanel.Children.Add(proresProfileRow);
        rootPanel.Children.Add(resolutionRow);
        rootPanel.Children.Add(customWidthRow);
        rootPanel.Children.Add(customHeightRow);
        rootPanel.Children.Add(upscaleRow);
        rootPanel.Children.Add(fpsRow);
        rootPanel.Children.Add(customFpsRow);
        rootPanel.Children.Add(hardwareRow);
        rootPanel.Children.Add(advancedSection);

        // Audio settings. The custom LUFS field only shows when the loudness target is Custom.
        var audioCodecBox = ComboRow("Audio codec", 0, "AAC", "24-bit PCM (MOV)");
        // These values follow the bitrate labels in order, and MakePreset reads them with
        // bitrateBox.SelectedIndex. The mono list drops only the last label, so its indexes still
        // map to the same rates.
        int[] bitrateChoices = [128, 192, 256, 320];
        var bitrateBox = ComboRow("AAC bitrate", 2, "128 kbps", "192 kbps", "256 kbps", "320 kbps");
        var sampleRateBox = ComboRow("Sample rate", 0, "48 kHz", "44.1 kHz");
        var channelsBox = ComboRow("Channels", 0, "Stereo", "Mono");
        // Replacing ItemsSource clears the selection, so the old index is saved first and restored
        // within the new list. For example, 320 kbps (index 3) followed by Mono becomes clamp(3,
        // 0, 2) = 2, that is 256 kbps; switching back to Stereo keeps 256 kbps.
        channelsBox.SelectionChanged += (_, _) =>
        {
            var keep = bitrateBox.SelectedIndex;
            var entries = channelsBox.SelectedIndex == 1
                ? new[] { "128 kbps", "192 kbps", "256 kbps" }
                : new[] { "128 kbps", "192 kbps", "256 kbps", "320 kbps" };
            bitrateBox.ItemsSource = entries;
            bitrateBox.SelectedIndex = Math.Clamp(keep, 0, entries.Length - 1);
        };
        // Loudness indexes map in MakePreset to null (Off), −14, −16, −23, or the custom field
        // value for index 4.
        var targetBox = ComboRow(
            "Loudness target", 0, "Off", "YouTube / Spotify (−14 LUFS)", "Podcast (−16 LUFS)", "EBU R128 (−23 LUFS)", "Custom");
        // The custom target accepts −70 to −5 LUFS in tenths and starts at −14, the same value as
        // the first preset.
        var audioTargetLufsField = new UnitNumberField
        {
            Spec = new UnitFieldSpec
            {
                Unit = " LUFS", Minimum = -70,
                Maximum = -5, Step = 0.1, Decimals = 1,
                UnitsPerPixel = 0.1,
                Default = -14,
            },
            Value = -14,
        };
        AutomationProperties.SetName(audioTargetLufsField, "Custom loudness target");
        var limiterBox = new CheckBox
        {
            Content = "Limit to −1 dBTP",
            IsChecked = true,
        };
        ToolTipService.SetToolTip(limiterBox, "Hold the encoded audio at or below −1 dBTP.");
        ToolTipService.SetToolTip(audioTargetLufsField, "Integrated loudness for the whole export, in LUFS.");
        var audioStack = new StackPanel { Spacing = 10 };
        audioStack.Children.Add(FormRow("Codec", audioCodecBox));
        var bitrateRow = FormRow("Bitrate", bitrateBox);
        audioStack.Children.Add(bitrateRow);
        audioStack.Children.Add(FormRow("Sample rate", sampleRateBox));
        audioStack.Children.Add(FormRow("Channels", channelsBox));
        audioStack.Children.Add(FormRow("Loudness", targetBox));
        var targetRow = FormRow("Target", audioTargetLufsField);
        targetRow.Visibility = Visibility.Collapsed;
        audioStack.Children.Add(targetRow);
        audioStack.Children.Add(FormRow("True peak", limiterBox));
        // Only the Custom entry (index 4) reveals the LUFS field; every other target hides it
        // again.
        targetBox.SelectionChanged += (_, _) => targetRow.Visibility =
            targetBox.SelectedIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
        var audioSection = new Expander
        {
            Header = "Audio settings",
            Content = audioStack,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(audioSection, "Audio settings");
        ToolTipService.SetToolTip(audioSection, "Choose the audio format, loudness target and true-peak limit.");
        rootPanel.Children.Add(audioSection);
        // The AAC bitrate row shows only for AAC. In video mode, switching the audio codec also
        // rewrites the extension, for example Project.mp4 becomes Project.mov when PCM is chosen.
        audioCodecBox.SelectionChanged += (_, _) =>
        {
            bitrateRow.Visibility = audioCodecBox.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (formatBox.SelectedIndex == 0)
            {
                fileNameBox.Text = Path.ChangeExtension(fileNameBox.Text, AudioExtension());
            }
        };

        var destination = new StackPanel { Spacing = 10, Margin = AppTheme.Padding.TopSmMd };
        destination.Children.Add(new TextBlock { Text = "Destination", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        destination.Children.Add(FormRow("File", fileNameBox));
        destination.Children.Add(FormRow("Folder", folderBox));
        var browse = new Button { Content = "Browse…" };
        // The folder picker must be bound to the main window handle before it is shown in a
        // desktop app. Any failure, including MainWindowHandle throwing when there is no main
        // window, is reported in the InfoBar instead of escaping the click handler.
        browse.Click += async (_, _) =>
        {
            try
            {
                var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.Downloads, FileTypeFilter = { "*" } };
                InitializeWithWindow.Initialize(picker, MainWindowHandle());
                var selected = await picker.PickSingleFolderAsync();
                // A cancelled picker returns null and leaves the typed folder unchanged.
                if (selected is not null)
                {
                    folderBox.Text = selected.Path;
                }
            }
            catch (Exception ex)
            {
                validation.Message = ex.Message;
                validation.IsOpen = true;
            }
        };
        destination.Children.Add(browse);
        rootPanel.Children.Add(destination);
        rootPanel.Children.Add(validation);

        // The export queue is shared with the MCP so the dialog and the assistant see one list.
        string? outputPath = null;
        var queueHeading = new TextBlock
        {
            Text = "Export queue",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = AppTheme.Padding.TopSmMd,
        };
        var queueList = new ExportQueueView();

        // RefreshQueue redraws the list from the shared queue's jobs. It runs once during setup
        // and again for every job change while the dialog is open.
        void RefreshQueue() => queueList.Refresh(ToolExecutor.ExportQueue.Jobs);

        // The queue list scrolls on its own up to 160 pixels tall, so a long queue does not push
        // the settings out of the dialog's scroll area.
        var queueScroller = new ScrollViewer
        {
            Content = queueList,
            MaxHeight = 160,
        };
        RefreshQueue();
        rootPanel.Children.Add(queueHeading);
        rootPanel.Children.Add(queueScroller);
        var dialog = AppDialog.Create(xamlRoot);
        // This title is replaced by UpdateButtonLabels before the dialog is shown, according to
        // the selected format.
        dialog.Title = initialStillFrame ? "Export Frame" : "Export";
        // Keep all settings reachable on a laptop screen even when the queue has jobs
        // and validation text is shown.
        dialog.Content = new ScrollViewer
        {
            Content = rootPanel,
            MaxHeight = Math.Max(280, xamlRoot.Size.Height - 220),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // Anything other than index 1 is treated as PNG, including a missing selection.
        StillImageFormat CurrentStillFormat() =>
            stillFormatBox.SelectedIndex == 1 ? StillImageFormat.Jpeg : StillImageFormat.Png;

        // The summary has three cases: a still export shows the frame and timeline size; a video
        // export with In to Out selected shows the marked range; every other case shows the full
        // duration, size and rate.
        void UpdateSummary()
        {
            if (formatBox.SelectedIndex == 1)
            {
                summaryText.Text =
                    $"{timeline.Name} · Frame {stillFrame} ({stillFrameTc}) · {timeline.Width} × {timeline.Height}";
                return;
            }

            // An In-to-Out video export encodes only the marked frames, so the summary shows that range.
            if (formatBox.SelectedIndex == 0 && hasMarkedRange && rangeBox.SelectedIndex == 1)
            {
                var rangeStart = TimelineGeometry.FormatTimecodeFull(
                    markedRange.StartFrame, timeline.Fps, timeline.UsesDropFrame);
                var rangeEnd = TimelineGeometry.FormatTimecodeFull(
                    markedRange.EndFrame, timeline.Fps, timeline.UsesDropFrame);
                var rangeLength = TimelineGeometry.FormatTimecodeFull(
                    markedRange.FrameCount, timeline.Fps, timeline.UsesDropFrame);
                summaryText.Text =
                    $"{timeline.Name} · In to Out ({rangeStart} – {rangeEnd}, {rangeLength}) · " +
                    $"{timeline.Width} × {timeline.Height} · {timeline.Rate.Label} fps";
                return;
            }
            summaryText.Text =
                $"{timeline.Name} · {fullDuration} · {timeline.Width} × {timeline.Height} · {timeline.Rate.Label} fps";
        }

        // The custom size rows need both video format and Custom (index 5), because this also runs
        // from the resolution handler while another format may be active.
        void UpdateResolutionRows()
        {
            var showCustom = formatBox.SelectedIndex == 0 && resBox.SelectedIndex == 5;
            var visibility = showCustom ? Visibility.Visible : Visibility.Collapsed;
            customWidthRow.Visibility =
            customHeightRow.Visibility =
            upscaleRow.Visibility = visibility;
        }

        // Called for every format, so leaving still mode always hides the custom still size rows.
        void UpdateStillRows()
        {
            // The custom still size fields only show for a still export with a Custom size.
            var showCustom = formatBox.SelectedIndex == 1 && stillSizeBox.SelectedIndex == 2;
            var visibility = showCustom ? Visibility.Visible : Visibility.Collapsed;
            stillCustomWidthRow.Visibility = stillCustomHeightRow.Visibility = visibility;
        }

        // Compares against customFpsIndex rather than a literal, so the check follows the number
        // of presets.
        void UpdateFpsRows()
        {
            var showCustom = formatBox.SelectedIndex == 0 && fpsBox.SelectedIndex == customFpsIndex;
            customFpsRow.Visibility = showCustom ? Visibility.Visible : Visibility.Collapsed;
        }

        // Shows Quality and Advanced for non-ProRes video and the profile row for ProRes. It then
        // enables either Quality or the bitrate field from the checkbox and dims whichever is
        // disabled to 0.55. It runs from the codec handler, the checkbox handlers and
        // UpdateOverallRows.
        void UpdateCodecRows()
        {
            var videoPath = formatBox.SelectedIndex == 0;
            var proResSelected = codecBox.SelectedIndex == 2;
            qualityRow.Visibility = videoPath && !proResSelected
                ? Visibility.Visible
                : Visibility.Collapsed;
            proresProfileRow.Visibility = videoPath && proResSelected
                ? Visibility.Visible
                : Visibility.Collapsed;
            advancedSection.Visibility = videoPath && !proResSelected
                ? Visibility.Visible
                : Visibility.Collapsed;
            var targetBitrateSelected = useTargetBitrateBox.IsChecked == true;
            qualityBox.IsEnabled = !targetBitrateSelected;
            qualityRow.Opacity = targetBitrateSelected ? 0.55 : 1;
            targetBitrateField.IsEnabled = targetBitrateSelected;
            targetBitrateRow.Opacity = targetBitrateSelected ? 1 : 0.55;
        }

        // PCM audio, ProRes and HDR HEVC need a MOV container; everything else goes to MP4.
        string AudioExtension() => audioCodecBox.SelectedIndex == 1 ||
                                   codecBox.SelectedIndex is 2 or 3
            ? ".mov"
            : ".mp4";

        // Swaps the text box between the saved video and still names when the format changes. It
        // stores the outgoing name only when the old mode was 0 or 1, then loads the incoming one
        // only for 0 or 1. For example, video → FCPXML saves the video name and leaves the box
        // alone; FCPXML → video saves nothing and restores the video name.
        void SyncFileNameForCurrentFormat()
        {
            var nextMode = formatBox.SelectedIndex;
            if (nextMode == activeFileNameMode)
            {
                return;
            }

            // Preserve independent work in both surfaces, so video and still names stay separate.
            if (activeFileNameMode == 0)
            {
                videoFileName = fileNameBox.Text;
            }
            else if (activeFileNameMode == 1)
            {
                stillFileName = fileNameBox.Text;
            }

            if (nextMode == 0)
            {
                // The restored video name takes the extension the current codecs demand. For
                // example, a saved Cut.mp4 comes back as Cut.mov if ProRes was chosen meanwhile.
                fileNameBox.Text = Path.ChangeExtension(videoFileName, AudioExtension());
            }
            else if (nextMode == 1)
            {
                // The still name is corrected for the current image format, in case PNG or JPEG
                // was changed while the name was saved.
                fileNameBox.Text = StillFrameExport.EnsureExtension(stillFileName, CurrentStillFormat());
            }

            // Modes 2–4 are recorded too, so text typed there is never saved into either name.
            activeFileNameMode = nextMode;
        }

        // The single layout pass for a format change: file-name swap first, then the row
        // visibility for the format, then the codec, resolution and rate rows for video only, and
        // finally the still rows and the summary.
        void UpdateOverallRows()
        {
            // Preserve and restore each format's filename before any control-specific branch returns.
            SyncFileNameForCurrentFormat();

            var videoPath = formatBox.SelectedIndex == 0;
            var stillPath = formatBox.SelectedIndex == 1;
            var timelineMediaPath = videoPath || stillPath;
            var audioVisibility = videoPath ? Visibility.Visible : Visibility.Collapsed;
            hardwareRow.Visibility = audioVisibility;
            audioSection.Visibility = audioVisibility;
            // Index 2 and above covers both XML formats and the package; none of them has a range,
            // codec, resolution, rate or destination row.
            var xmlPath = formatBox.SelectedIndex >= 2;
            rangeRow.Visibility = stillPath || xmlPath ? Visibility.Collapsed : Visibility.Visible;
            codecRow.Visibility =
            resolutionRow.Visibility =
            fpsRow.Visibility = xmlPath || stillPath ? Visibility.Collapsed : Visibility.Visible;
            stillFrameRow.Visibility = stillPath ? Visibility.Visible : Visibility.Collapsed;
            stillFormatRow.Visibility = stillPath ? Visibility.Visible : Visibility.Collapsed;
            stillSizeRow.Visibility = stillPath ? Visibility.Visible : Visibility.Collapsed;
            // The destination fields show only for video and still, the two formats whose results
            // carry an output path.
            destination.Visibility = timelineMediaPath ? Visibility.Visible : Visibility.Collapsed;
            // The queue is hidden for a still export, whose result carries a still-frame action
            // rather than a video export.
            queueHeading.Visibility = stillPath ? Visibility.Collapsed : Visibility.Visible;
            queueScroller.Visibility = stillPath ? Visibility.Collapsed : Visibility.Visible;

            // For non-video formats the codec-dependent rows are hidden directly. Running the
            // narrower updaters here could reveal rows, such as Quality, that belong only to
            // video.
            if (!videoPath)
            {
                qualityRow.Visibility = Visibility.Collapsed;
                proresProfileRow.Visibility = Visibility.Collapsed;
                customWidthRow.Visibility =
                customHeightRow.Visibility =
                upscaleRow.Visibility =
                customFpsRow.Visibility =
                advancedSection.Visibility = Visibility.Collapsed;
            }
            else
            {
                UpdateCodecRows();
                UpdateResolutionRows();
                UpdateFpsRows();
            }

            UpdateStillRows();
            UpdateSummary();
        }

        // formatBox has a second SelectionChanged handler, attached later, that refreshes the
        // button labels after this layout pass.
        formatBox.SelectionChanged += (_, _) => UpdateOverallRows();
        rangeBox.SelectionChanged += (_, _) => UpdateSummary();
        resBox.SelectionChanged += (_, _) => UpdateResolutionRows();
        stillSizeBox.SelectionChanged += (_, _) => UpdateStillRows();
        // Changing PNG and JPEG corrects the extension of the name in the box, but only while the
        // still format is active.
        stillFormatBox.SelectionChanged += (_, _) =>
        {
            if (formatBox.SelectedIndex == 1)
            {
                fileNameBox.Text = StillFrameExport.EnsureExtension(fileNameBox.Text, CurrentStillFormat());
            }
        };
        fpsBox.SelectionChanged += (_, _) => UpdateFpsRows();
        useTargetBitrateBox.Checked += (_, _) => UpdateCodecRows();
        useTargetBitrateBox.Unchecked += (_, _) => UpdateCodecRows();
        // A codec change can move the file between .mp4 and .mov, for example from H.264 to HEVC
        // HDR, so the video name is rewritten after the rows are updated.
        codecBox.SelectionChanged += (_, _) =>
        {
            UpdateCodecRows();
            if (formatBox.SelectedIndex == 0)
            {
                fileNameBox.Text = Path.ChangeExtension(fileNameBox.Text, AudioExtension());
            }
        };

        // Applies the initial format to every row before the dialog appears, because the handlers
        // above fire only on later changes.
        UpdateOverallRows();

        // This is only a starting value; the UpdateButtonLabels call after the click handler sets
        // the real text and enabled state.
        var primaryLabel = initialStillFrame
            ? "Export Frame"
            : ToolExecutor.ExportQueue.HasActivity ? "Add to Queue" : "Export";
        dialog.PrimaryButtonText = primaryLabel;
        dialog.CloseButtonText = "Close";
        dialog.DefaultButton = ContentDialogButton.Primary;

        // Title and button labels follow the chosen format and the number of pending exports.
        void UpdateButtonLabels()
        {
            // Counts jobs still pending in the shared queue. That count decides the video label
            // (Add to queue, Export again or Export) and the secondary Cancel button.
            var count = ToolExecutor.ExportQueue.Jobs.Count(j => j.State.IsPending());
            if (formatBox.SelectedIndex == 1)
            {
                dialog.Title = "Export Frame";
                dialog.PrimaryButtonText = "Export Frame";
                // A still export needs a positive timeline size; a video export needs at least one
                // frame. XML and package exports stay enabled whatever the timeline holds.
                dialog.IsPrimaryButtonEnabled = timeline.Width > 0 && timeline.Height > 0;
            }
            else
            {
                dialog.Title = "Export";
                dialog.PrimaryButtonText = count > 0 ? "Add to queue"
                    : ToolExecutor.ExportQueue.Jobs.Count > 0 ? "Export again" : "Export";
                dialog.IsPrimaryButtonEnabled = formatBox.SelectedIndex != 0 || timeline.TotalFrames > 0;
            }

            // The cancel label and its enabled state are derived from the pending count alone, so
            // a queue with no pending jobs gives nothing to cancel.
            dialog.SecondaryButtonText = ExportQueueChrome.CancelButtonLabel(count);
            dialog.IsSecondaryButtonEnabled = ExportQueueChrome.CanCancel(count);
        }

        // Maps the control indexes onto a preset. A target bitrate is included only for non-ProRes
        // codecs with the box checked, rounded to two decimals, for example 12.3456 → 12.35;
        // otherwise it is null and the quality mode applies. The two false arguments are passed
        // through unchanged.
        ExportPreset MakePreset() => new(
            "Export",
            codecBox.SelectedIndex switch
            {
                1 => VideoCodec.H265,
                2 => VideoCodec.ProRes,
                3 => VideoCodec.HevcHdr,
                _ => VideoCodec.H264,
            },
            ExportResolutionChoice(resBox.SelectedIndex),
            codecBox.SelectedIndex != 2 && useTargetBitrateBox.IsChecked == true
                ? Math.Round(targetBitrateField.Value, 2)
                : null,
            false,
            false,
            qualityBox.SelectedIndex switch { 1 => ExportQuality.High, 2 => ExportQuality.Maximum, _ => ExportQuality.Standard },
            proresProfileBox.SelectedIndex switch
            {
                0 => ProResProfile.Proxy,
                1 => ProResProfile.Lt,
                2 => ProResProfile.Standard,
                4 => ProResProfile.Profile4444,
                _ => ProResProfile.Hq,
            })
        {
            // Audio comes straight from the audio combos: the bitrate through bitrateChoices,
            // 48000 or 44100 Hz, two channels for Stereo and one for Mono, and a null loudness
            // target when Off is selected.
            Audio = new ExportAudioSettings
            {
                Codec = audioCodecBox.SelectedIndex == 1 ? "pcm_s24le" : "aac",
                BitrateKbps = bitrateChoices[bitrateBox.SelectedIndex],
                SampleRate = sampleRateBox.SelectedIndex == 0 ? 48000 : 44100,
                Channels = channelsBox.SelectedIndex == 0 ? 2 : 1,
                Limiter = limiterBox.IsChecked == true,
                TargetLufs = targetBox.SelectedIndex switch
                {
                    1 => -14,
                    2 => -16,
                    3 => -23,
                    4 => audioTargetLufsField.Value,
                    _ => null,
                },
            },
        };

        // Adds the parts MakePreset leaves out: the custom size for Custom resolution and the
        // frame rate when it differs from the timeline. It runs only after a Primary result, when
        // the click handler has already committed the pending field edits.
        ExportPreset BuildAcceptedVideoPreset()
        {
            var preset = MakePreset();
            if (resBox.SelectedIndex == 5)
            {
                preset.CustomWidth = (int)Math.Round(customWidthField.Value);
                preset.CustomHeight = (int)Math.Round(customHeightField.Value);
            }

            // A preset index is shifted by one for the Match Timeline entry; for example, index 1
            // reads Presets[0].Fps. Index 0 leaves CustomFps unset, so the timeline rate is kept.
            if (fpsBox.SelectedIndex >= 1 && fpsBox.SelectedIndex <= ExportFrameRate.Presets.Count)
            {
                preset.CustomFps = ExportFrameRate.Presets[fpsBox.SelectedIndex - 1].Fps;
            }
            else if (fpsBox.SelectedIndex == customFpsIndex)
            {
                preset.CustomFps = Math.Round(customFpsField.Value);
            }

            return preset;
        }

        // Validation runs on the primary-button click; setting Cancel keeps the dialog open
        // with the message shown.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Only video and still exports write to the chosen file.
            if (formatBox.SelectedIndex is not (0 or 1))
            {
                // XML and package exports pick their own destination outside this dialog, so they
                // skip every check and close at once.
                return;
            }

            // Surrounding spaces are trimmed before both the checks and the path is built.
            var fileName = fileNameBox.Text.Trim();
            var folderPath = folderBox.Text.Trim();
            // Rejects an empty name, characters that are not allowed in file names, a trailing dot
            // such as "clip.", a relative folder, and a folder that does not exist at the moment
            // of the click.
            if (string.IsNullOrWhiteSpace(fileName)
                || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || fileName.EndsWith('.')
                || !Path.IsPathFullyQualified(folderPath)
                || !Directory.Exists(folderPath))
            {
                validation.Message = "Enter a valid file name and an existing folder.";
                validation.IsOpen = true;
                args.Cancel = true;
                return;
            }

            if (formatBox.SelectedIndex == 1)
            {
                var imageFormat = CurrentStillFormat();
                // outputPath is assigned before the remaining checks. A cancelled click keeps the
                // dialog open, and the next accepted click assigns the path again.
                outputPath = Path.Combine(
                    folderPath, StillFrameExport.EnsureExtension(fileName, imageFormat));
                // A non-null result is an error message, which is shown as is. The open package
                // path is passed so the check can compare the destination against it.
                var destinationErr = StillFrameExport.ValidateFileDestination(outputPath, openPackagePath);
                if (destinationErr is not null)
                {
                    validation.Message = destinationErr;
                    validation.IsOpen = true;
                    args.Cancel = true;
                    return;
                }

                // This size mapping matches the one used after the dialog closes, so the size
                // validated here is the size that is exported; change both together.
                int? stillWidth = null;
                int? stillHeight = null;
                if (stillSizeBox.SelectedIndex == 1)
                {
                    stillWidth = 1280;
                    stillHeight = 720;
                }
                else if (stillSizeBox.SelectedIndex == 2)
                {
                    // Commit any value still being typed in the custom fields.
                    stillCustomWidthField.CommitPendingEdit();
                    stillCustomHeightField.CommitPendingEdit();
                    stillWidth = (int)Math.Round(stillCustomWidthField.Value);
                    stillHeight = (int)Math.Round(stillCustomHeightField.Value);
                }

                // Only success matters here; the resolved size is discarded and is worked out
                // again from the same controls after the dialog closes.
                if (!StillFrameExport.TryResolveSize(timeline, stillWidth, stillHeight, out var _, out var stillErr))
                {
                    validation.Message = stillErr ?? "Enter a valid still frame size.";
                    validation.IsOpen = true;
                    args.Cancel = true;
                    return;
                }

                // Refuse a destination that a queued export already claims.
                if (ToolExecutor.ExportQueue.IsDestinationReserved(outputPath))
                {
                    validation.Message = "An export to that file is already queued. Choose another file name.";
                    validation.IsOpen = true;
                    args.Cancel = true;
                }

                // Reached whether or not the queue check failed; args.Cancel alone decides whether
                // the dialog closes.
                return;
            }

            // The extension is always replaced with the one the codecs require. For example,
            // Reel.mov typed while H.264 with AAC is selected becomes Reel.mp4.
            outputPath = Path.Combine(folderPath, Path.ChangeExtension(fileName, AudioExtension()));
            var videoDestinationErr = StillFrameExport.ValidateFileDestination(outputPath, openPackagePath);
            if (videoDestinationErr is not null)
            {
                validation.Message = videoDestinationErr;
                validation.IsOpen = true;
                args.Cancel = true;
                return;
            }

            // Custom size (5) is checked with the upscale setting through TryValidateCustom.
            // Preset sizes (1–4) are checked by resolving a temporary preset carrying the selected
            // choice. Match Timeline (0) needs no size check.
            if (resBox.SelectedIndex == 5)
            {
                // Commit any value still being typed in the custom fields.
                customWidthField.CommitPendingEdit();
                customHeightField.CommitPendingEdit();
                var width = (int)Math.Round(customWidthField.Value);
                var height = (int)Math.Round(customHeightField.Value);
                // Export requires even dimensions; never queue an odd size to fail later.
                if (!ExportOutputSize.TryValidateCustom(
                        width, height, timeline.Width, timeline.Height, allowUpscaleBox.IsChecked == true, true,
                        out var resErr))
                {
                    validation.Message = resErr ?? "Enter a valid custom size.";
                    validation.IsOpen = true;
                    args.Cancel = true;
                    return;
                }
            }
            else if (resBox.SelectedIndex is >= 1 and <= 4 &&
                     !ExportOutputSize.TryResolve(
                         timeline.Width, timeline.Height,
                         new ExportPreset(
                             "Export", VideoCodec.H264, ExportResolutionChoice(resBox.SelectedIndex),
                             null, false, false, null, ProResProfile.Hq),
                         out var fitW, out var fitH, out var fitErr))
            {
                // A preset size that cannot be fitted to this timeline is never accepted; the
                // resolved fitted size is reported, not the raw label.
                validation.Message = fitErr ?? $"{fitW}×{fitH} is not available for this timeline.";
                // The same InfoBar and cancel path as the other checks; the message is either the
                // resolver's error or the fitted size it produced.
                validation.IsOpen = true;
                args.Cancel = true;
                return;
            }

            // Commit any value still being typed in the custom rate and bitrate fields.
            customFpsField.CommitPendingEdit();
            targetBitrateField.CommitPendingEdit();
            // The value is rounded before validation, so what is validated is exactly the whole
            // number the preset will carry.
            string? fpsErr = null;
            if (fpsBox.SelectedIndex == customFpsIndex
                && !ExportFrameRate.TryValidate(Math.Round(customFpsField.Value), out fpsErr))
            {
                validation.Message = fpsErr ?? "Enter a valid frame rate.";
                validation.IsOpen = true;
                args.Cancel = true;
                return;
            }

            // The bitrate is checked only when it will be used, so a ProRes export ignores an
            // out-of-range field. The check repeats the field's 0.1–1000 limits and also rejects
            // NaN and infinity.
            if (codecBox.SelectedIndex != 2 && useTargetBitrateBox.IsChecked == true)
            {
                var bitrate = targetBitrateField.Value;
                if (!double.IsFinite(bitrate)
                    || bitrate < 0.1
                    || bitrate > 1000)
                {
                    // The bounds are formatted with "0.#", which renders as "between 0.1 and 1000
                    // Mbps".
                    validation.Message =
                        $"Target bitrate must be between {0.1:0.#} and " +
                        $"{1000d:0.#} Mbps.";
                    validation.IsOpen = true;
                    args.Cancel = true;
                    return;
                }
            }

            // Checked last, so a reserved destination is reported only after every setting is
            // valid. No return follows because the handler ends here.
            if (ToolExecutor.ExportQueue.IsDestinationReserved(outputPath))
            {
                validation.Message = "An export to that file is already queued. Choose another file name.";
                validation.IsOpen = true;
                args.Cancel = true;
            }
        };

        // Sets the real title, button texts and enabled states before the dialog is shown.
        UpdateButtonLabels();
        formatBox.SelectionChanged += (_, _) => UpdateButtonLabels();

        // Queue-change events arrive off the UI thread; every refresh hops to this dialog's dispatcher.
        void OnJobChanged(ExportJob _) => dispatcherQueue.TryEnqueue(() =>
        {
            RefreshQueue();
            UpdateButtonLabels();
        });

        // The handler is attached only while the dialog is open. The finally block removes it on
        // every exit path, so the shared queue stops calling into this closed dialog.
        ToolExecutor.ExportQueue.JobChanged += OnJobChanged;
        try
        {
            // Validation failures set Cancel in the click handler, so this await finishes only on
            // an accepted primary click, Cancel, Close or other dismissal.
            var result = await dialog.ShowAsync();
            // The secondary button asks the caller to cancel pending queue jobs; placeholders fill
            // the unused fields.
            if (result == ContentDialogResult.Secondary)
            {
                return new ExportDialogResult(
                    ExportDialogAction.CancelPendingJobs, null, null, true, null, StillImageFormat.Png, 0, null, null);
            }

            // Close, or any other way of dismissing the dialog, yields Dismissed with the same
            // placeholder fields.
            if (result != ContentDialogResult.Primary)
            {
                return new ExportDialogResult(
                    ExportDialogAction.Dismissed, null, null, true, null, StillImageFormat.Png, 0, null, null);
            }

            // outputPath was set by the accepted click. The size mapping matches the validation
            // step, and the custom field values were already committed there.
            if (formatBox.SelectedIndex == 1)
            {
                int? stillWidth = null;
                int? stillHeight = null;
                if (stillSizeBox.SelectedIndex == 1)
                {
                    stillWidth = 1280;
                    stillHeight = 720;
                }
                else if (stillSizeBox.SelectedIndex == 2)
                {
                    stillWidth = (int)Math.Round(stillCustomWidthField.Value);
                    stillHeight = (int)Math.Round(stillCustomHeightField.Value);
                }

                return new ExportDialogResult(
                    ExportDialogAction.ExportStillFrame, null, outputPath, true, null,
                    CurrentStillFormat(), stillFrame, stillWidth, stillHeight);
            }

            // The FCPXML, XMEML and package results carry no path or preset.
            if (formatBox.SelectedIndex == 2)
            {
                return new ExportDialogResult(
                    ExportDialogAction.ExportFcpXml, null, null, true, null, StillImageFormat.Png, 0, null, null);
            }

            if (formatBox.SelectedIndex == 3)
            {
                return new ExportDialogResult(
                    ExportDialogAction.ExportXmeml, null, null, true, null, StillImageFormat.Png, 0, null, null);
            }

            if (formatBox.SelectedIndex == 4)
            {
                return new ExportDialogResult(
                    ExportDialogAction.ExportDalrenorPackage, null, null, true, null, StillImageFormat.Png, 0, null, null);
            }

            // The hardware choice is stored only for a video export, and only when it differs from
            // the saved preference, so the file is not rewritten on every export.
            var preferHardware = hardwareBox.IsChecked == true;
            if (preferHardware != prefs.Export.PreferHardwareEncode)
            {
                prefs.Export.PreferHardwareEncode = preferHardware;
                UserPreferences.Save(prefs);
            }

            // The range is passed only when the marks resolve and In to Out is selected; otherwise
            // null requests the whole timeline.
            return new ExportDialogResult(
                ExportDialogAction.ExportVideo,
                BuildAcceptedVideoPreset(),
                outputPath,
                preferHardware,
                hasMarkedRange && rangeBox.SelectedIndex == 1 ? markedRange : null,
                StillImageFormat.Png,
                0,
                null,
                null);
        }
        finally
        {
            ToolExecutor.ExportQueue.JobChanged -= OnJobChanged;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when the app has no main window; the Browse handler catches
    /// this and shows the message.
    /// </summary>
    private static IntPtr MainWindowHandle() =>
        WindowNative.GetWindowHandle(App.MainAppWindow
            ?? throw new InvalidOperationException("No main window is available."));

    /// <summary>
    /// Lays out a label and a control side by side: a fixed 120-pixel label column and a star
    /// column that takes the remaining width. The control's column is set before it is added, so
    /// callers pass it without any grid settings.
    /// </summary>
    internal static Grid FormRow(string label, FrameworkElement value)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = AppTheme.Text.TertiaryBrush,
            FontSize = 12,
        });
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    // A combo row that carries an automation name and a tooltip. `selected` is the index of the
    // initial selection; choices appear in the order they are passed.
    internal static ComboBox ComboRow(string name, int selected, params string[] choices)
    {
        // The choices are bound through ItemsSource, which lets the channels handler swap the list
        // at runtime. The row name is used as both the automation name and the tooltip.
        var box = new ComboBox { ItemsSource = choices, SelectedIndex = selected, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(box, name);
        ToolTipService.SetToolTip(box, name);
        return box;
    }

    /// <summary>
    /// Index 0 and the Custom index 5 both map to MatchTimeline. A custom size travels separately
    /// in CustomWidth and CustomHeight.
    /// </summary>
    internal static ExportResolution ExportResolutionChoice(int index) => index switch
    {
        1 => ExportResolution.R1440p,
        2 => ExportResolution.R1080p,
        3 => ExportResolution.R720p,
        4 => ExportResolution.R4k,
        _ => ExportResolution.MatchTimeline,
    };
}
