/*
 * Runs the inspector's project settings boxes, the effect stack of the selected clip and the
 * In-Clip AI panel. Project combo boxes turn their selection tags into one
 * EditCommands.SetProjectSettings call, then refresh the panel and raise ProjectSettingsChanged on
 * success. PopulateEffects builds one bordered row per effect, and each row's buttons, check box,
 * sliders and number fields carry tag objects that let shared handlers find the effect they act
 * on. Discrete effect edits go through HandleEffectResult. Slider and field drags open a live edit
 * through _live, mutate it in place on every value change and end it when the pointer is released,
 * capture is lost or the field loses focus.
 */
using MdiColor = Microsoft.UI.Colors;
using Microsoft.UI;
using Dalrenor.Core.Models;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Ui = Dalrenor.Core.Ui;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dalrenor.Core;
using Dalrenor.Core.Session;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Composition;
using Dalrenor.Core.Editing;
using Dalrenor.App.Theme;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Launcher = Windows.System.Launcher;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl : UserControl
{
    // ── Project tab ──

    private void ProjectSettings_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Any branch below that reaches the end must assign result, because result is read after
        // the if chain; every other path returns without editing.
        if (_projectSettingsSuppress || _session is null) return;
        EditResult result;
        if (sender == SettingsFpsBox)
        {
            // A selection that is not a ComboBoxItem with a string Tag, such as a cleared
            // selection, makes no edit.
            if (SettingsFpsBox.SelectedItem is not ComboBoxItem { Tag: string fpsTag }) return;
            if (fpsTag == "custom")
            {
                // Switching to custom hides the timecode choice and reveals the
                // custom rate box, pre-filled with the timeline's current rate.
                SettingsTimecodeLabel.Visibility = SettingsTimecodeBox.Visibility = Visibility.Collapsed;
                SettingsCustomFpsLabel.Visibility = SettingsCustomFpsBox.Visibility = Visibility.Visible;
                // No edit happens on this path: only visibility and the box value change. The rate
                // is clamped to 1..120, so a 240 fps timeline shows 120.
                SettingsCustomFpsBox.Value = Math.Clamp(_session.ActiveTimeline.Fps, 1, 120);
                return;
            }
            // First throws if no preset Label equals the tag, so every non-custom tag in this box
            // must match a preset label exactly.
            var rate = FrameRate.ProjectPresets.First(r => r.Label == fpsTag);
            result = EditCommands.SetProjectSettings(_session, frameRate: rate);
        }
        else if (sender == SettingsTimecodeBox)
        {
            if (SettingsTimecodeBox.SelectedItem is not ComboBoxItem { Tag: string tcTag }) return;
            // Any tag other than "DF" sets dropFrame to false.
            result = EditCommands.SetProjectSettings(_session, dropFrame: tcTag == "DF");
        }
        else if (sender == SettingsQualityBox)
        {
            if (SettingsQualityBox.SelectedItem is not ComboBoxItem { Tag: string qualityTag }
                || qualityTag == "custom") return;
            result = EditCommands.SetProjectSettings(_session, quality: qualityTag);
        }
        else if (sender == SettingsAspectBox)
        {
            if (SettingsAspectBox.SelectedItem is not ComboBoxItem { Tag: string aspectTag }
                || aspectTag == "custom") return;
            // Keep the quality tier that matches the current canvas while
            // switching the aspect.
            var tl = _session.ActiveTimeline;
            // The quality tag is derived from the current canvas and sent with the new aspect so
            // the edit keeps the same tier and changes only the aspect.
            string currentQuality = Dalrenor.Core.Project.CanvasSizePresets.MatchQualityTag(tl.Width, tl.Height);
            result = EditCommands.SetProjectSettings(_session, quality: currentQuality, aspectRatio: aspectTag);
        }
        else return;
        // A failed result leaves the panel as it is and reports nothing here.
        if (result.Ok)
        {
            RefreshProjectPanel();
            ProjectSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }


    // ── Effects tab ──

    private void PopulateEffects(Clip clip, bool multi = false)
    {
        // The old rows are cleared first, so both early returns below leave an empty stack behind
        // their message.
        EffectsPanel.Children.Clear();
        // With several clips selected, the catalog and add button are disabled and the selection
        // is cleared, so nothing can be added to one clip by mistake.
        if (multi)
        {
            EffectCatalog.IsEnabled = false;
            AddEffectButton.IsEnabled = false;
            EffectCatalog.SelectedIndex = -1;
            EffectsStatusLabel.Text = string.Empty;
            EffectsStatusLabel.Foreground = AppTheme.Text.TertiaryBrush;
            EffectsEmptyLabel.Text = "Effects apply to one clip at a time.";
            EffectsEmptyLabel.Visibility = Visibility.Visible;
            return;
        }

        // Only video and image clips take effects; audio and any other type get the notice below.
        bool visualClip = clip.MediaType == ClipType.video || clip.MediaType == ClipType.image;
        EffectCatalog.IsEnabled = visualClip;
        AddEffectButton.IsEnabled = visualClip;
        EffectCatalog.SelectedIndex = -1;
        EffectsStatusLabel.Text = string.Empty;
        EffectsStatusLabel.Foreground = AppTheme.Text.TertiaryBrush;

        if (!visualClip)
        {
            EffectsEmptyLabel.Text = "Effects are available on video and image clips.";
            EffectsEmptyLabel.Visibility = Visibility.Visible;
            return;
        }

        // A null Effects list counts as empty and shows "No effects applied".
        var effects = clip.Effects ?? new List<Effect>();
        EffectsEmptyLabel.Text = "No effects applied";
        EffectsEmptyLabel.Visibility = effects.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        for (int index = 0; index < effects.Count; index++)
            EffectsPanel.Children.Add(CreateEffectRow(effects[index], index, effects.Count));
    }

    private Border CreateEffectRow(Effect effect, int index, int count)
    {
        // A null descriptor means the registry doesn't know this type. The check box then shows
        // the raw type string, and no parameter controls are built.
        var descriptor = EffectRegistry.GetDescriptor(effect.Type);
        var stack = new StackPanel { Spacing = 4 };

        var header = new Grid { ColumnSpacing = 4 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var enabled = new CheckBox
        {
            Content = descriptor is null
                ? effect.Type
                : EffectRegistry.GetCategory(effect.Type) + " · " + EffectRegistry.GetDisplayName(effect.Type),
            IsChecked = effect.Enabled,
            Tag = new EffectIdTag(effect.Id),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Checked and Unchecked share one handler, which reads IsChecked to learn the new state.
        enabled.Checked += EffectEnabled_Changed;
        enabled.Unchecked += EffectEnabled_Changed;
        header.Children.Add(enabled);

        // The destination index is fixed when the row is built. With 3 effects, row 0 has its up
        // button disabled and row 2 has its down button disabled, so no move points outside
        // 0..count-1.
        var up = CreateEffectButton("↑", new EffectMoveTag(effect.Id, index - 1), MoveEffect_Click);
        up.IsEnabled = index > 0;
        Grid.SetColumn(up, 1);
        header.Children.Add(up);

        var down = CreateEffectButton("↓", new EffectMoveTag(effect.Id, index + 1), MoveEffect_Click);
        down.IsEnabled = index < count - 1;
        Grid.SetColumn(down, 2);
        header.Children.Add(down);

        var remove = CreateEffectButton("Remove", new EffectIdTag(effect.Id), RemoveEffect_Click);
        Grid.SetColumn(remove, 3);
        header.Children.Add(remove);
        stack.Children.Add(header);

        // Unknown effects only get a note; their stored Params are not read or written here.
        if (descriptor is null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Unsupported effect. Parameters preserved.",
                Foreground = AppTheme.Text.TertiaryBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.WrapWholeWords
            });
        }
        else if (descriptor.Params.Count > 0)
        {
            // The descriptor is non-null in this branch, so CreateRendererStatus always returns
            // the "Shows in the preview" text here.
            stack.Children.Add(CreateRendererStatus(effect.Type));

            foreach (var spec in descriptor.Params)
            {
                // A missing key or a null stored Value falls back to the spec default.
                double value = effect.Params.TryGetValue(spec.Key, out var param)
                    ? (param.Value ?? spec.DefaultValue)
                    : spec.DefaultValue;
                // For a 0..100 spec, SmallChange is 0.5 and LargeChange is max(0.5*5, 100/10) =
                // 10.
                var slider = new Slider
                {
                    Minimum = spec.Min,
                    Maximum = spec.Max,
                    SmallChange = ParameterSmallChange(spec),
                    LargeChange = Math.Max(ParameterSmallChange(spec) * 5, (spec.Max - spec.Min) / 10),
                    Value = value
                };

                double step = ParameterSmallChange(spec);
                var field = new Dalrenor.App.Controls.Shared.UnitNumberField
                {
                    Spec = new Ui.UnitFieldSpec
                    {
                        Unit = "",
                        Minimum = spec.Min,
                        Maximum = spec.Max,
                        Step = step,
                        Default = spec.DefaultValue
                    },
                    Value = value
                };
                // The slider and field share one pair object through their Tags, so each handler
                // can reach the other control, the effect id, the parameter key and the shared
                // Syncing flag.
                var pair = new EffectParameterInputPair(effect.Id, spec.Key, slider, field);
                slider.Tag = pair;
                field.Tag = pair;
                slider.ValueChanged += EffectSlider_ValueChanged;
                // handledEventsToo is true because the Slider handles pointer events itself;
                // without it the release that ends a drag might never reach the commit handler.
                slider.AddHandler(UIElement.PointerReleasedEvent,
                    new PointerEventHandler(EffectSlider_CommitGesture), true);
                slider.AddHandler(UIElement.PointerCaptureLostEvent,
                    new PointerEventHandler(EffectSlider_CommitGesture), true);
                field.ValueChanged += EffectParameterField_ValueChanged;
                field.LostFocus += EffectParameterField_LostFocus;
                field.AddHandler(
                    UIElement.PointerReleasedEvent,
                    new PointerEventHandler(EffectParameterField_CommitGesture),
                    true);
                field.AddHandler(
                    UIElement.PointerCaptureLostEvent,
                    new PointerEventHandler(EffectParameterField_CommitGesture),
                    true);

                var row = new Grid { ColumnSpacing = 6 };
                row.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The number field gets a fixed 110-pixel column and the slider takes the rest of
                // the row.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                row.Children.Add(slider);
                Grid.SetColumn(field, 1);
                row.Children.Add(field);
                stack.Children.Add(row);
            }
        }

        return new Border
        {
            Background = AppTheme.Background.RaisedBrush,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Child = stack
        };
    }

    private static Button CreateEffectButton(
        string content,
        object tag,
        RoutedEventHandler handler)
    {
        var button = new Button
        {
            Content = content,
            Tag = tag,
            MinWidth = content.Length == 1 ? KfLaneLabelW : 0
        };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Note on whether the effect shows in the preview and in exports.
    /// </summary>
    private static TextBlock CreateRendererStatus(string effectType)
    {
        // "Wired" is simply whether the registry has a descriptor for the type.
        var descriptor = EffectRegistry.GetDescriptor(effectType);
        bool wired = descriptor is not null;
        return new TextBlock
        {
            Text = wired
                ? "Shows in the preview and in exports."
                : "Saved with the project; it does not show in the preview or in exports on Windows yet.",
            Foreground = AppTheme.Text.TertiaryBrush,
            FontSize = 11,
            TextWrapping = TextWrapping.WrapWholeWords
        };
    }

    private static double ParameterSmallChange(EffectParamSpec spec)
    {
        // Step size grows with the range: a 0..1 range gives 0.01, 0..5 gives 0.05, 0..100 gives
        // 0.5 and 0..360 gives 1.
        double range = spec.Max - spec.Min;
        if (range <= 2) return 0.01;
        if (range <= 10) return 0.05;
        if (range <= 100) return 0.5;
        return 1;
    }

    private void AddEffect_Click(object sender, RoutedEventArgs e)
    {
        // Add, enable, move and remove all ignore events raised while _suppress is set, and do
        // nothing without a session and a clip id.
        if (_suppress || _session is null || string.IsNullOrEmpty(_clipId)) return;
        if (EffectCatalog.SelectedItem is not EffectCatalogItem item)
        {
            ShowEffectsStatus("Choose an effect from the catalog first.", isError: true);
            return;
        }

        // _clipId is known to be non-empty from the check above.
        var result = EffectStackCommands.AddEffect(_session, _clipId!, item.Id);
        HandleEffectResult(result, "Effect added.");
    }

    private void EffectEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress || _session is null || string.IsNullOrEmpty(_clipId)) return;
        // The pattern requires IsChecked to be a bool, so a null (indeterminate) state makes no
        // edit.
        if (sender is not CheckBox { Tag: EffectIdTag tag, IsChecked: bool isChecked }) return;
        var result = EffectStackCommands.SetEffectEnabled(_session, _clipId!, tag.EffectId, isChecked);
        HandleEffectResult(result, "Effect updated.");
    }

    private void MoveEffect_Click(object sender, RoutedEventArgs e)
    {
        if (_suppress || _session is null || string.IsNullOrEmpty(_clipId)) return;
        if (sender is not Button { Tag: EffectMoveTag tag }) return;
        var result = EffectStackCommands.MoveEffect(
            _session, _clipId!, tag.EffectId,
            tag.DestinationIndex);
        HandleEffectResult(result, "Effect reordered.");
    }

    private void RemoveEffect_Click(object sender, RoutedEventArgs e)
    {
        if (_suppress || _session is null || string.IsNullOrEmpty(_clipId)) return;
        if (sender is not Button { Tag: EffectIdTag tag }) return;
        var result = EffectStackCommands.RemoveEffect(_session, _clipId!, tag.EffectId);
        HandleEffectResult(result, "Effect removed.");
    }

    private void EffectSlider_ValueChanged(
        object sender,
        RangeBaseValueChangedEventArgs args)
    {
        // Setting Field.Value raises the field's ValueChanged. That handler sees Syncing and
        // returns, so each user change is applied once and the two controls don't loop.
        if (_suppress || sender is not Slider { Tag: EffectParameterInputPair pair }
            || pair.Syncing) return;
        pair.Syncing = true;
        pair.Field.Value = args.NewValue;
        pair.Syncing = false;
        ApplyLiveEffectParam(pair, args.NewValue);
    }

    private void EffectParameterField_ValueChanged(object sender, double value)
    {
        if (_suppress || sender is not Dalrenor.App.Controls.Shared.UnitNumberField
            {
                Tag: EffectParameterInputPair pair
            }
            || pair.Syncing || !double.IsFinite(value)) return;
        pair.Syncing = true;
        // The slider is clamped to its own range, but the unclamped typed value is what gets
        // applied. A field value of 150 on a 0..100 slider shows the slider at 100 and sends 150.
        pair.Slider.Value = Math.Clamp(
            value,
            pair.Slider.Minimum,
            pair.Slider.Maximum);
        pair.Syncing = false;
        ApplyLiveEffectParam(pair, value);
    }

    private void EffectSlider_CommitGesture(
        object sender,
        PointerRoutedEventArgs e)
    {
        // Releasing or losing pointer capture ends the live edit that the value changes opened.
        EndLiveEdit();
    }

    private void EffectParameterField_CommitGesture(
        object sender,
        PointerRoutedEventArgs e)
    {
        EndLiveEdit();
    }

    private void EffectParameterField_LostFocus(
        object sender,
        RoutedEventArgs e)
    {
        // Focus loss during a programmatic refresh (_suppress) does not end the live edit.
        if (_suppress) return;
        EndLiveEdit();
    }

    private void ApplyLiveEffectParam(
        EffectParameterInputPair pair,
        double value)
    {
        if (_session is null || string.IsNullOrEmpty(_clipId)
            || !double.IsFinite(value)) return;
        // The first value change opens a live edit. Later changes mutate that same edit until
        // EndLiveEdit runs.
        if (!_live.IsActive) _live.Begin(_session);
        try
        {
            // Only numeric parameters are set in place, one key per call. A failed result is
            // turned into an exception so that it leaves the Mutate callback.
            _live.Mutate(() =>
            {
                var result = EffectStackCommands
                    .SetEffectNumericParamsInPlace(
                        _session!,
                        _clipId!,
                        pair.EffectId,
                        new Dictionary<string, double>
                        {
                            [pair.Key] = value
                        });
                if (!result.Ok)
                    throw new InvalidOperationException(
                        result.Error ?? "Effect parameter edit failed.");
            });
        }
        catch (InvalidOperationException exception)
        {
            // The failure is shown, and the live edit is ended with commit false, so the rejected
            // change is not committed as an edit.
            ShowEffectsStatus(exception.Message, isError: true);
            EndLiveEdit(commit: false);
            return;
        }
        // The preview event is raised only after a successful mutation.
        ClipPreviewing?.Invoke(this, EventArgs.Empty);
    }

    private void HandleEffectResult(EditResult result, string successMessage)
    {
        if (!result.Ok)
        {
            ShowEffectsStatus(result.Error ?? "Effect edit failed.", isError: true);
            return;
        }

        // ClipEdited is raised before the fields are refreshed, and the success message is set
        // last so the refresh doesn't overwrite it.
        ClipEdited?.Invoke(this, EventArgs.Empty);
        RefreshFieldsPreservingSelection();
        ShowEffectsStatus(successMessage, isError: false);
    }

    private void ShowEffectsStatus(string text, bool isError)
    {
        EffectsStatusLabel.Text = text;
        EffectsStatusLabel.Foreground = isError
            ? AppTheme.Status.ErrorBrush
            : AppTheme.Status.SuccessBrush;
    }


    // ── In-Clip AI ──

    private void BindAiEdit(string? mediaRef, string kind)
    {
        // A null kind becomes "", and the kind is trimmed and lowercased, so " Video " counts as
        // video.
        string normalizedKind = kind?.Trim().ToLowerInvariant() ?? "";
        bool isMedia = normalizedKind == "video" || normalizedKind == "image"
            || normalizedKind == "audio";
        bool isVisual = normalizedKind == "video" || normalizedKind == "image";
        // Audio counts as media but not as visual. The panel needs a media kind and a non-empty
        // mediaRef to be available.
        _aiEditAvailable = isMedia && !string.IsNullOrEmpty(mediaRef);

        AiEdit.Bind(_session, mediaRef, normalizedKind, isVisual, _aiEditAvailable);
        RefreshAiEditVisibility();
    }

    /// <summary>
    /// In-Clip AI is contextual to clip properties: visible only on the Media
    /// Asset tab (or when the media asset panel is showing), never pinned
    /// below every tab.
    /// </summary>
    private void RefreshAiEditVisibility()
    {
        // The panel shows only when it is available and either the media asset panel is visible or
        // the Media tab is active.
        AiEdit.Visibility = _aiEditAvailable
            && (MediaAssetPanel.Visibility == Visibility.Visible || _activeTab == Ui.InspectorClipTab.Media)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void HideAiEdit()
    {
        _aiEditAvailable = false;
        // Only the flag and the binding are cleared. Visibility changes on the next
        // RefreshAiEditVisibility, which will collapse the panel.
        AiEdit.Bind(null, null, "", false, false);
    }
    // Start/duration/transform specs on the shared unit-fields widget.
    private static Ui.UnitFieldSpec StartSpec => new()
    {
        Unit = " fr", Minimum = 0, Maximum = 1_000_000,
        Step = 1, Decimals = 0, UnitsPerPixel = 1, Default = 0
    };
    /// <summary>
    /// Each of these properties builds a new spec on every read, so changes to one returned spec
    /// don't affect other fields. Duration starts at 1 frame so a clip can't reach zero length.
    /// </summary>
    private static Ui.UnitFieldSpec DurationSpec => new()
    {
        Unit = " fr", Minimum = 1, Maximum = 1_000_000,
        Step = 1, Decimals = 0, UnitsPerPixel = 1, Default = 30
    };
    private static Ui.UnitFieldSpec OpacitySpec => new()
    {
        Unit = "%", Minimum = 0, Maximum = 100,
        Step = 1, Decimals = 0, UnitsPerPixel = 1, Default = 100
    };
    /// <summary>
    /// Scale runs from 5% to 400% and uses UnitsPerPixel 2, where start, duration and opacity use
    /// 1.
    /// </summary>
    private static Ui.UnitFieldSpec ScaleSpec => new()
    {
        Unit = "%", Minimum = 5, Maximum = 400,
        Step = 1, Decimals = 0, UnitsPerPixel = 2, Default = 100
    };
}
