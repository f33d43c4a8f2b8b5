/*
 * Fills the clip inspector's Lottie, multicam and text sections from the selected clip and the
 * session, and applies the enable toggle and LUT and other effect edits back to it. The Lottie and
 * multicam loaders rebuild their controls from scratch on each call. The text loader shows one
 * clip's values but blanks or marks a field when the selected clips disagree. Edits go through
 * EditCommands and EffectStackCommands against _session. They share _session, _clipId, _clipIds,
 * _pairAudioId and the _suppress flag with the rest of the control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Lottie;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Media.Lottie;
using Windows.UI;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl : UserControl
{
    /// <summary>
    /// Fills the Lottie section for a single Lottie clip. If the file is offline, it uses the media
    /// entry's stored metadata. If Inspect fails, it shows the error. Otherwise the engine's
    /// metadata drives size, fps, length, font status and up to 12 slot rows.
    /// </summary>
    private void LoadLottieFields(Clip clip, bool multi)
    {
        // Cleared before every early exit so rows from the previously inspected clip never linger,
        // even when the section is then hidden.
        LottieSlotsList.Children.Clear();
        if (multi || clip.MediaType != ClipType.lottie || _session == null)
        {
            LottieSection.Visibility = Visibility.Collapsed;
            return;
        }
        LottieSection.Visibility = Visibility.Visible;
        var entry = _session.Resolver.Entry(clip.MediaRef);
        var path = _session.Resolver.ResolvePath(clip.MediaRef);
        // Offline files show only stored values above zero; for example, an entry with SourceWidth
        // 0 shows "—" for size.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            LottieSizeText.Text = entry is { SourceWidth: > 0, SourceHeight: > 0 }
                ? $"{entry.SourceWidth} × {entry.SourceHeight}"
                : "—";
            LottieFpsText.Text = entry?.SourceFps is > 0 ? $"{entry.SourceFps:0.##} fps" : "—";
            LottieLengthText.Text = entry is { Duration: > 0 } ? $"{entry.Duration:0.##} s" : "—";
            LottieFontsStatusText.Text = "File offline";
            LottieMissingFontsCard.Visibility = Visibility.Collapsed;
            LottieSlotsHeader.Text = "Template slots";
            LottieSlotsList.Children.Add(new TextBlock
            {
                Text = "Relink the Lottie file to inspect fonts and slots.",
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
            return;
        }
        LottieMetadata insp;
        try
        {
            // Any exception from Inspect is caught below and shown as an "Unreadable file" state
            // instead of leaving the loader.
            insp = ThorVgLottieEngine.Shared.Inspect(path);
        }
        catch (Exception ex)
        {
            LottieSizeText.Text = "—";
            LottieFpsText.Text = "—";
            LottieLengthText.Text = "—";
            LottieFontsStatusText.Text = "Unreadable file";
            // The missing-fonts card is reused to show the exception message, so it is made
            // visible here.
            LottieMissingFontsCard.Visibility = Visibility.Visible;
            LottieMissingFontsText.Text = ex.Message;
            LottieSlotsHeader.Text = "Template slots";
            return;
        }
        var variant = insp.IsDotLottie ? " (.lottie)" : "";
        LottieSizeText.Text = $"{insp.Width} × {insp.Height}{variant}";
        // Invariant culture keeps a dot as the decimal separator in any locale; "0.##" turns 29.97
        // into "29.97" and 30 into "30".
        LottieFpsText.Text = $"{insp.Fps.ToString("0.##", CultureInfo.InvariantCulture)} fps";
        LottieLengthText.Text =
            $"{insp.DurationSeconds.ToString("0.##", CultureInfo.InvariantCulture)} s · {insp.FrameCount} frames";
        // Missing fonts take precedence, then having no fonts, then all fonts embedding glyphs;
        // "resolved" means none are missing but at least one lacks embedded glyphs.
        if (insp.MissingFonts.Count > 0)
        {
            LottieFontsStatusText.Text = $"{insp.MissingFonts.Count} missing";
            LottieMissingFontsCard.Visibility = Visibility.Visible;
            LottieMissingFontsText.Text = string.Join(", ", insp.MissingFonts);
        }
        else if (insp.Fonts.Count == 0)
        {
            LottieFontsStatusText.Text = "No text fonts";
            LottieMissingFontsCard.Visibility = Visibility.Collapsed;
        }
        else if (System.Linq.Enumerable.All(insp.Fonts, f => f.HasEmbeddedGlyphs))
        {
            LottieFontsStatusText.Text = $"{insp.Fonts.Count} embedded";
            LottieMissingFontsCard.Visibility = Visibility.Collapsed;
        }
        else
        {
            LottieFontsStatusText.Text = $"{insp.Fonts.Count} resolved";
            LottieMissingFontsCard.Visibility = Visibility.Collapsed;
        }
        if (insp.Slots.Count == 0)
        {
            LottieSlotsHeader.Text = "Template slots (0)";
            LottieSlotsList.Children.Add(new TextBlock
            {
                Text = "No text layers or colour slots found.",
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
            return;
        }
        // The header reports the full slot count even though only the first 12 get rows.
        LottieSlotsHeader.Text = $"Template slots ({insp.Slots.Count} · read-only)";
        foreach (var slot in insp.Slots.Take(12))
        {
            var grid = new Grid { ColumnSpacing = 6 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Swatch / kind icon
            if (slot.Kind == LottieSlotKind.Color && slot.ColorRgba is { Length: >= 3 } c)
            {
                // Components are read as 0–1 fractions: 0.5 rounds to 128, and out-of-range values
                // clamp, so 1.2 gives 255. Alpha defaults to opaque when only RGB is given.
                var r = (byte)Math.Clamp(Math.Round(c[0] * 255d), 0, 255);
                var g = (byte)Math.Clamp(Math.Round(c[1] * 255d), 0, 255);
                var b = (byte)Math.Clamp(Math.Round(c[2] * 255d), 0, 255);
                var a = c.Length >= 4 ? (byte)Math.Clamp(Math.Round(c[3] * 255d), 0, 255) : (byte)255;
                var dot = new Border
                {
                    Width = 12,
                    Height = 12,
                    CornerRadius = AppTheme.CornerRadius.Xs,
                    Background = new SolidColorBrush(Color.FromArgb(a, r, g, b)),
                    BorderBrush = AppTheme.Border.PrimaryBrush,
                    BorderThickness = new Thickness(0.5),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(dot, 0);
                grid.Children.Add(dot);
            }
            else
            {
                var dot = new Border
                {
                    Padding = AppTheme.Padding.SmXxs,
                    CornerRadius = AppTheme.CornerRadius.Xs,
                    Background = AppTheme.Background.RaisedBrush,
                    BorderBrush = AppTheme.Border.SubtleBrush,
                    BorderThickness = new Thickness(0.5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = slot.Kind == LottieSlotKind.Text ? "T" : "•",
                        FontSize = 11,
                        Foreground = AppTheme.Text.TertiaryBrush,
                    },
                };
                Grid.SetColumn(dot, 0);
                grid.Children.Add(dot);
            }
            // Name
            var nameTb = new TextBlock
            {
                Text = slot.Id,
                FontSize = 11,
                Foreground = AppTheme.Text.SecondaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(nameTb, 1);
            grid.Children.Add(nameTb);
            // Value
            var valueTb = new TextBlock
            {
                Text = slot.DisplayValue ?? "—",
                FontSize = 11,
                FontFamily = slot.Kind == LottieSlotKind.Color
                    ? AppTheme.FontFamily.Mono
                    : AppTheme.FontFamily.Ui,
                Foreground = AppTheme.Text.TertiaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 120,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(valueTb, 2);
            grid.Children.Add(valueTb);
            // The layer name is left out when it is empty or equals the id ignoring case; for
            // example, id "title" with layer "Title" gives "title (source): value".
            var tip = string.IsNullOrEmpty(slot.LayerName) || string.Equals(slot.LayerName, slot.Id, StringComparison.OrdinalIgnoreCase)
                ? $"{slot.Id} ({slot.Source}): {slot.DisplayValue}"
                : $"{slot.Id} ({slot.Source} · {slot.LayerName}): {slot.DisplayValue}";
            ToolTipService.SetToolTip(grid, tip);
            LottieSlotsList.Children.Add(grid);
        }
        // For example, 15 slots give 12 rows plus "+ 3 more slots".
        if (insp.Slots.Count > 12)
        {
            LottieSlotsList.Children.Add(new TextBlock
            {
                Text = $"+ {insp.Slots.Count - 12} more slots",
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
            });
        }
    }

    /// <summary>
    /// Without a group id, a session or a matching group, all multicam labels and angles are
    /// cleared and the switch button is disabled.
    /// </summary>
    private void LoadMulticamFields(Clip clip)
    {
        var group = string.IsNullOrEmpty(clip.MulticamGroupId) || _session == null
            ? null
            : MulticamCommands.FindGroup(_session, clip.MulticamGroupId);
        if (group == null)
        {
            MulticamGroupNameLabel.Text = "";
            MulticamCurrentAngleLabel.Text = "";
            MulticamMembersLabel.Text = "";
            MulticamAngleBox.Items.Clear();
            MulticamSwitchBtn.IsEnabled = false;
            return;
        }
        MulticamGroupNameLabel.Text = string.IsNullOrWhiteSpace(group.Name) ? group.Id : group.Name;
        // Null when the clip's media is not a member of the group; the label then shows the raw
        // media ref instead of an angle.
        var self = group.MemberByMediaRef(clip.MediaRef);
        MulticamCurrentAngleLabel.Text = self == null
            ? "Media: " + clip.MediaRef
            : $"Current angle: {self.AngleLabel} ({self.Kind})";
        var lines = group.Members.Select(m =>
        {
            var master = m.Id == group.MasterMemberId ? " · master" : "";
            // A locked sync shows "locked" in place of the confidence value.
            var conf = m.Sync.Locked ? "locked" : $"conf {m.Sync.Confidence:0.###}";
            return $"• {m.AngleLabel} [{m.Kind}]  offset {m.Sync.OffsetSeconds:0.###}s ({conf}){master}";
        });
        MulticamMembersLabel.Text = string.Join("\n", lines);
        MulticamAngleBox.Items.Clear();
        foreach (var m in group.Angles)
        {
            MulticamAngleBox.Items.Add(new ComboBoxItem
            {
                Content = m.AngleLabel,
                Tag = m.AngleLabel,
                // Current angle is already shown — no point switching to it.
                IsEnabled = m.MediaRef != clip.MediaRef,
            });
        }
        // Selects the first enabled angle, which is the first one not using this clip's media. If
        // none is enabled, it falls back to index 0, or to -1 when the list is empty.
        var firstEnabled = -1;
        for (var i = 0; i < MulticamAngleBox.Items.Count; i++)
        {
            if (MulticamAngleBox.Items[i] is ComboBoxItem cb && cb.IsEnabled) { firstEnabled = i; break; }
        }
        MulticamAngleBox.SelectedIndex = firstEnabled >= 0 ? firstEnabled : MulticamAngleBox.Items.Count > 0 ? 0 : -1;
        // Enabled only when the selected angle's label differs from the current angle's, ignoring
        // case. When self is null, any selected label enables it.
        MulticamSwitchBtn.IsEnabled = MulticamAngleBox.SelectedItem is ComboBoxItem cbi
            && cbi.Tag is string s
            && !string.Equals(s, self?.AngleLabel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Text and style come from the primary clip. The preset box is blanked (index -1) when the
    /// selected clips disagree on preset, compared ignoring case, with clips lacking an animation
    /// counted as "none".
    /// </summary>
    private void LoadTextFields(Clip clip, IReadOnlyList<Clip> clips)
    {
        TextContentBox.Text = clip.TextContent ?? "";
        var style = ReadTextStyle(clip) ?? new TextStyle();
        TextStyleRows.Defaults = new TextStyle();
        TextStyleRows.Value = style;
        // Animation preset
        var presets = clips.Select(c => ReadTextAnimation(c)?.Preset ?? "none").ToList();
        if (clips.Count > 1 && !MixedValue.TryShared<string>(presets, StringComparer.OrdinalIgnoreCase, out _))
            TextAnimationBox.SelectedIndex = -1;
        else
            SelectAnimationPreset(ReadTextAnimation(clip)?.Preset ?? "none");
        // For the primary clip, a missing or non-positive per-word value shows as 6. The per-clip
        // selector substitutes 6 only when the animation is missing, so a stored 0 counts as a
        // differing value in a multi-selection.
        BindNumeric(TextAnimPerWordBox, ReadTextAnimation(clip)?.PerWordFrames > 0 ? ReadTextAnimation(clip)!.PerWordFrames : 6, clips, c => ReadTextAnimation(c)?.PerWordFrames ?? 6);
    }

    /// <summary>
    /// The animation is held as a raw JsonElement. A value of any other type, or a failed
    /// deserialization, gives null, which callers treat as preset "none".
    /// </summary>
    private static TextAnimation? ReadTextAnimation(Clip clip)
    {
        if (clip.TextAnimation is not JsonElement el) return null;
        try { return JsonSerializer.Deserialize<TextAnimation>(el.GetRawText(), JsonOptions.ForProject); }
        catch { return null; }
    }

    /// <summary>
    /// A preset matching no item's tag selects index 0 rather than leaving the box blank.
    /// </summary>
    private void SelectAnimationPreset(string preset)
    {
        for (var i = 0; i < TextAnimationBox.Items.Count; i++)
        {
            if (TextAnimationBox.Items[i] is ComboBoxItem cb && cb.Tag is string s && string.Equals(s, preset, StringComparison.OrdinalIgnoreCase))
            {
                TextAnimationBox.SelectedIndex = i;
                return;
            }
        }
        TextAnimationBox.SelectedIndex = 0;
    }

    private void TextAnimation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        // Index -1 is the mixed-value state set by LoadTextFields and must not be committed as a
        // preset.
        if (TextAnimationBox.SelectedIndex < 0) return;
        CommitTextPatch(false, true);
    }

    private IReadOnlyList<string> EnabledTargetClipIds()
    {
        var paired = _pairAudioId;
        // When a paired audio clip is set and there is a primary clip, the enable change targets
        // exactly that pair; otherwise it targets the whole selection.
        return paired != null && !string.IsNullOrEmpty(_clipId) ? [_clipId, paired] : _clipIds;
    }

    private void ClipEnabled_Toggled(object sender, RoutedEventArgs e)
    {
        if (_suppress || _session == null || _clipIds.Count == 0) return;
        ApplyClipEnabled(ClipEnabledSwitch.IsOn);
    }

    private void ClipEnabledRow_ResetRequested(object? sender, EventArgs e)
    {
        if (_suppress || _session == null || _clipIds.Count == 0) return;
        // Reset means returning the clip to enabled.
        ApplyClipEnabled(true);
    }

    private void ApplyClipEnabled(bool enabled)
    {
        if (_session == null) return;
        var targets = EnabledTargetClipIds();
        if (targets.Count == 0) return;
        // Any in-progress live edit is ended and committed first, so it lands before the enable
        // change.
        EndLiveEdit(commit: true);
        if (EditCommands.SetClipsEnabled(_session, targets, enabled, false).Ok)
            ClipEdited?.Invoke(this, EventArgs.Empty);
        // The refresh runs even when SetClipsEnabled fails, so the switch is resynced with the
        // model either way.
        RefreshFieldsPreservingSelection();
    }

    /// <summary>
    /// Returns true only when a change was applied. An empty path removes an existing LUT effect,
    /// and an unchanged path and intensity do nothing. Otherwise the effect is ensured and both
    /// parameters are set.
    /// </summary>
    private bool CommitLut(string clipId)
    {
        if (_session == null) return false;
        var path = GradeLutPathBox.Text?.Trim() ?? "";
        var intensity = GradeLutIntensityBox.Value;
        var clip = FindClip(clipId);
        if (clip == null) return false;
        var existing = clip.Effects?.FirstOrDefault(e => e.Type == "color.lut");
        if (string.IsNullOrEmpty(path))
        {
            if (existing != null)
                return EffectStackCommands.RemoveEffectInPlace(_session, clipId, existing.Id).Ok;
            return false;
        }
        var cur = existing?.Params.GetValueOrDefault("path")?.String;
        var curInt = existing?.Params.GetValueOrDefault("intensity")?.Value;
        // Path is compared case-sensitively. Intensity within 0.0005 counts as unchanged; for
        // example, stored 0.7 against a box value of 0.7004 is a no-op.
        if (existing != null && string.Equals(cur, path, StringComparison.Ordinal)
            && curInt is double cur0 && Math.Abs(cur0 - intensity) < 0.0005)
            return false;
        existing = EnsureEffectInPlace(clipId, "color.lut");
        if (existing == null) return false;
        var pathRes = EffectStackCommands.SetEffectStringParamInPlace(_session, clipId, existing.Id, "path", path);
        var intRes = EffectStackCommands.SetEffectNumericParamsInPlace(_session, clipId, existing.Id,
            new Dictionary<string, double> { ["intensity"] = intensity });
        // Both setters run even if the first fails, and the result is true only when both succeed.
        return pathRes.Ok && intRes.Ok;
    }

    /// <summary>
    /// Returns the clip's first effect of the given type, adding one if it is absent. After adding,
    /// the clip is looked up again and searched so the returned effect is the stored instance.
    /// </summary>
    private Effect? EnsureEffectInPlace(string clipId, string type)
    {
        if (_session == null) return null;
        var clip = FindClip(clipId);
        if (clip == null) return null;
        var ex = clip.Effects?.FirstOrDefault(e => e.Type == type);
        if (ex != null) return ex;
        var add = EffectStackCommands.AddEffectInPlace(_session, clipId, type);
        if (!add.Ok) return null;
        clip = FindClip(clipId);
        return clip?.Effects?.FirstOrDefault(e => e.Type == type);
    }

    private void UpsertEffectParam(string clipId, string type, string key, double value)
        => UpsertEffectParams(clipId, type, new Dictionary<string, double> { [key] = value });

    /// <summary>
    /// Does nothing without a session or when the effect cannot be ensured, and the setter's result
    /// is not checked.
    /// </summary>
    private void UpsertEffectParams(string clipId, string type, IReadOnlyDictionary<string, double> values)
    {
        if (_session == null) return;
        var ex = EnsureEffectInPlace(clipId, type);
        if (ex == null) return;
        EffectStackCommands.SetEffectNumericParamsInPlace(_session, clipId, ex.Id, values);
    }
}
