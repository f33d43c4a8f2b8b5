/*
 * Builds two modal dialogs for the preview host: one edits the active timeline's canvas width and
 * height, the other sets a cap on the longest edge used for preview. Each dialog places unit
 * number fields and an error InfoBar in a stack panel and shows it with AppDialog.Create on this
 * control's XamlRoot. The primary-button handler copies the field values into locals. Those values
 * are applied only after ShowAsync returns Primary, through ApplyCanvasSettings or
 * ApplyPreviewResolution. Only the canvas dialog validates its input, and it keeps itself open
 * when validation fails.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Core.Preview;

namespace Dalrenor.App.Controls;

public sealed partial class PreviewHostControl : UserControl
{
    private async Task OpenCanvasSizeDialogAsync()
    {
        // Returns silently when there is no session to read the timeline from, or when there is no
        // XamlRoot to host the dialog.
        if (_session == null || XamlRoot == null) return;
        var tl = _session.ActiveTimeline;

        var widthField = new Shared.UnitNumberField
        {
            Spec = new Core.Ui.UnitFieldSpec
            {
                Unit = " px", Minimum = TransformAnglePillOffsetX, Maximum = 7680, Step = 2, Decimals = 0, UnitsPerPixel = 4, Default = tl.Width
            },
            Value = tl.Width
        };
        var heightField = new Shared.UnitNumberField
        {
            Spec = new Core.Ui.UnitFieldSpec
            {
                Unit = " px", Minimum = TransformAnglePillOffsetX, Maximum = 7680, Step = 2, Decimals = 0, UnitsPerPixel = 4, Default = tl.Height
            },
            Value = tl.Height
        };
        AutomationProperties.SetName(widthField, "Canvas width");
        AutomationProperties.SetName(heightField, "Canvas height");
        var errorBar = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = true };

        var panel = new StackPanel { Spacing = TransformPivotRingSize, MinWidth = 280 };
        panel.Children.Add(LabeledRow("Width", widthField));
        panel.Children.Add(LabeledRow("Height", heightField));
        panel.Children.Add(errorBar);

        var dlg = AppDialog.Create(XamlRoot);
        dlg.Title = "Canvas Size";
        dlg.Content = panel;
        dlg.PrimaryButtonText = "Apply";
        dlg.CloseButtonText = "Cancel";
        dlg.DefaultButton = ContentDialogButton.Primary;

        // These locals change only inside the handler, after validation has passed, so the apply
        // step below never sees a rejected size.
        int chosenW = tl.Width, chosenH = tl.Height;
        dlg.PrimaryButtonClick += (_, e) =>
        {
            // The field holds a double, so the value is rounded to whole pixels before validation;
            // 1919.6 becomes 1920.
            var w = (int)Math.Round(widthField.Value);
            var h = (int)Math.Round(heightField.Value);
            if (!Core.Project.CanvasSizePresets.TryValidateCustomCanvas(w, h, out var error))
            {
                // Cancelling the click keeps the dialog open with the error shown, so ShowAsync
                // does not return Primary until a valid size is entered or the user cancels.
                e.Cancel = true;
                errorBar.Message = error;
                errorBar.IsOpen = true;
                return;
            }
            chosenW = w;
            chosenH = h;
        };

        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
        {
            // Only width and height are supplied here; both leading arguments are passed as null.
            ApplyCanvasSettings(null, null, chosenW, chosenH);
        }
    }

    private async Task OpenPreviewResolutionDialogAsync()
    {
        if (XamlRoot == null) return;
        var (canvasW, canvasH) = ActiveMonitorNativeSize();
        // An explicit cap wins. Otherwise the longest monitor edge is clamped to the range 160 to
        // 7680: 3840×2160 gives 3840, and 10000×100 gives 7680. A missing or non-positive size
        // falls back to 1280.
        var currentCanvasMax = _previewResolution.MaxDimension
            ?? (canvasW.HasValue && canvasW.Value > 0 && canvasH.HasValue && canvasH.Value > 0
                ? Math.Clamp(Math.Max(canvasW.Value, canvasH.Value), 160, 7680)
                : 1280);

        var maxEdgeField = new Shared.UnitNumberField
        {
            Spec = new Core.Ui.UnitFieldSpec
            {
                Unit = " px",
                Minimum = 160,
                Maximum = 7680,
                Step = 2,
                Decimals = 0,
                UnitsPerPixel = 4,
                Default = 1280
            },
            Value = currentCanvasMax
        };
        AutomationProperties.SetName(maxEdgeField, "Frame preview max edge");
        var hint = new TextBlock
        {
            Text = "Caps the longest edge decoded and composited for preview playback. Export always renders at full output resolution.",
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords
        };
        var resultText = new TextBlock { FontSize = 11, Foreground = AppTheme.Text.SecondaryBrush, TextWrapping = TextWrapping.WrapWholeWords };
        // When the native size is null or not positive, each dimension is treated as 1, so the
        // estimate is fitted to a 1×1 source.
        void UpdateResult(int max)
        {
            var (pw, ph) = PreviewResolution.FromCustomMaxDimension(max).FitDimensions(Math.Max(1, canvasW ?? 1), Math.Max(1, canvasH ?? 1));
            resultText.Text = $"Scaled estimate: {pw}×{ph} px.";
        }
        UpdateResult(currentCanvasMax);
        // The estimate is recomputed on every change of the field, using the same rounding as the
        // apply path, so the text matches what Apply would use.
        maxEdgeField.ValueChanged += (_, value) => UpdateResult((int)Math.Round(value));
        var errorBar = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = true };

        var panel = new StackPanel { Spacing = TransformPivotRingSize, MinWidth = 300 };
        var maxEdgeRow = new Grid { ColumnSpacing = TransformPivotRingSize };
        // A fixed 84-pixel label column, with the field taking the remaining width.
        maxEdgeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        maxEdgeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        maxEdgeRow.Children.Add(new TextBlock { Text = "Max edge", VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Foreground = AppTheme.Text.TertiaryBrush });
        Grid.SetColumn(maxEdgeField, 1);
        maxEdgeRow.Children.Add(maxEdgeField);
        panel.Children.Add(hint);
        panel.Children.Add(maxEdgeRow);
        panel.Children.Add(resultText);
        panel.Children.Add(errorBar);

        var dlg = AppDialog.Create(XamlRoot);
        dlg.Title = "Frame Preview Resolution";
        dlg.Content = panel;
        dlg.PrimaryButtonText = "Apply";
        dlg.CloseButtonText = "Cancel";
        dlg.DefaultButton = ContentDialogButton.Primary;
        int chosenMax = currentCanvasMax;
        dlg.PrimaryButtonClick += (_, _) =>
        {
            // No validation happens here; the rounded field value is taken as is.
            chosenMax = (int)Math.Round(maxEdgeField.Value);
        };

        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
        {
            // The resolution is rebuilt from the chosen edge in the same way UpdateResult builds
            // its estimate.
            ApplyPreviewResolution(PreviewResolution.FromCustomMaxDimension(chosenMax));
        }
    }
}
