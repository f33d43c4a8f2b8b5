/*
 * Drives the inspector's media-asset section and its text-clip fields. The media-asset section has
 * colour-label swatches, removable tag chips and a list of timeline clips that use the asset.
 * Media edits act on the single `_mediaAssetId` through MediaLibraryCommands and raise
 * MediaLibraryChanged only when the command succeeds. Usage rows raise
 * RevealClipInTimelineRequested with the usage they show. Text edits are gathered from the content
 * box, the animation picker and the shared style rows into one TextPatch, sent through
 * TextClipCommands.UpdateText, and followed by ClipEdited on success. ShowTransition and
 * HideTransition switch the inspector to and from the transition panel, committing pending edits
 * before the switch.
 */
using System;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl : UserControl
{
    // MARK: media-asset library inspector

    private void BuildMediaLabelSwatches(string? activeLabel)
    {
        // Every swatch is rebuilt on each call, so the selection look and each button's click
        // behaviour reflect the label passed in at build time.
        MediaAssetSwatchHost.Children.Clear();
        // The label is resolved through the palette first, so a null or unknown label gives null.
        // The clear button is then drawn as the selected one, with a primary-text border two units
        // thick instead of one.
        var normalizedActive = MediaLabelPalette.Find(activeLabel)?.Id;

        var clear = new Button
        {
            MinWidth = 0,
            MinHeight = 0,
            Width = 17,
            Height = 17,
            Padding = AppTheme.Padding.None,
            CornerRadius = new CornerRadius(9),
            Background = AppTheme.Background.RaisedBrush,
            BorderBrush = normalizedActive is null
                ? AppTheme.Text.PrimaryBrush
                : AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(normalizedActive is null ? 2 : 1),
            Content = new FluentIcon
            {
                Width = 12,
                Height = 12,
                Icon = Icons.Dismiss,
                Fill = AppTheme.Text.TertiaryBrush
            }
        };
        ToolTipService.SetToolTip(clear, "No label");
        AutomationProperties.SetName(clear, "Clear color label");
        // Passing null asks the command to remove the asset's label.
        clear.Click += (_, _) => ApplyMediaColorLabel(null);
        MediaAssetSwatchHost.Children.Add(clear);

        foreach (var swatch in MediaLabelPalette.Swatches)
        {
            bool isSelected = string.Equals(normalizedActive, swatch.Id, StringComparison.OrdinalIgnoreCase);
            // A swatch id the brush helper returns nothing for is still shown, filled with the
            // secondary text brush.
            var brush = MediaLabelBrushHelper.BrushFor(swatch.Id) ?? AppTheme.Text.SecondaryBrush;
            var b = new Button
            {
                MinWidth = 0,
                MinHeight = 0,
                Width = 17,
                Height = 17,
                Padding = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderBrush = isSelected
                    ? AppTheme.Text.PrimaryBrush
                    : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(isSelected ? 2 : 1),
                Content = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 11, Height = 11, Fill = brush }
            };
            ToolTipService.SetToolTip(b, swatch.Name);
            AutomationProperties.SetName(b, $"Label {swatch.Name}");
            string labelId = swatch.Id;
            // The handler captures isSelected and labelId as they were at build time. Clicking the
            // currently selected swatch sends null and clears the label, so each swatch acts as a
            // toggle.
            b.Click += (_, _) => ApplyMediaColorLabel(isSelected ? null : labelId);
            MediaAssetSwatchHost.Children.Add(b);
        }
    }

    private void ApplyMediaColorLabel(string? label)
    {
        // Without a session or an asset id the click does nothing. The command is given a
        // one-element id array.
        if (_session is null || string.IsNullOrEmpty(_mediaAssetId)) return;
        var result = MediaLibraryCommands.SetMediaLabel(
            _session, new[] { _mediaAssetId }, label);
        // On a failed result no event is raised and the swatches keep their current look.
        if (result.Ok)
            MediaLibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    private void BuildMediaTagChips(IReadOnlyList<string> tags)
    {
        MediaAssetTagsHost.Children.Clear();
        // With no tags the host is simply left empty.
        if (tags.Count == 0) return;
        // Greedy width-bounded rows: the host content width is ~205pt, and a
        // chip is ~tag width + dismiss glyph + padding, so wrap before overflow.
        StackPanel? row = null;
        int rowWidth = 0;
        foreach (var tag in tags)
        {
            // The chip width is estimated at 7 per character plus 28 for the dismiss glyph and
            // padding, with a floor of 40. For example, "drone" gives 5*7+28 = 63, and "b" gives
            // 35, which is raised to 40.
            int chipWidth = Math.Max(40, tag.Length * 7 + 28);
            // A new row starts for the first tag or when the next chip would pass 205. With
            // 63-wide chips the running width goes 67, 134, 201, and the fourth chip (201+63 =
            // 264) starts a new row. A single chip wider than 205 still gets a row of its own.
            if (row is null || rowWidth + chipWidth > 205)
            {
                row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                MediaAssetTagsHost.Children.Add(row);
                rowWidth = 0;
            }
            // The extra 4 accounts for the row's Spacing of 4 between chips.
            rowWidth += chipWidth + 4;
            var remove = new Button
            {
                MinWidth = 0,
                MinHeight = 0,
                Padding = AppTheme.Padding.Xxs,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Content = new FluentIcon
                {
                    Width = 10,
                    Height = 10,
                    Icon = Icons.Dismiss,
                    Fill = AppTheme.Text.TertiaryBrush
                }
            };
            AutomationProperties.SetName(remove, $"Remove tag {tag}");
            remove.Click += (_, _) =>
            {
                // The session and asset id are checked again at click time, because they may have
                // changed since the chip was built. The captured tag is the one removed.
                if (_session is null || string.IsNullOrEmpty(_mediaAssetId)) return;
                var result = MediaLibraryCommands.RemoveMediaTag(
                    _session, new[] { _mediaAssetId }, tag);
                if (result.Ok)
                    MediaLibraryChanged?.Invoke(this, EventArgs.Empty);
            };
            var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            chip.Children.Add(new TextBlock
            {
                Text = tag,
                FontSize = 11,
                Foreground = AppTheme.Text.SecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            chip.Children.Add(remove);
            var holder = new Border
            {
                Background = AppTheme.Background.RaisedBrush,
                BorderBrush = AppTheme.Border.PrimaryBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.XsSm,
                Padding = AppTheme.Padding.SmXxsRightXs,
                Child = chip
            };
            row.Children.Add(holder);
        }
    }

    /// <summary>Rebuilds the usage list from the known timeline usages, capped at 8 rows.</summary>
    private void BuildMediaUsageList(IReadOnlyList<MediaClipUsage> usages)
    {
        MediaAssetUsageList.Children.Clear();
        // An empty list shows the empty-state element and hides the content, so the summary text
        // is left as it was.
        if (usages.Count == 0)
        {
            MediaAssetUsageEmpty.Visibility = Visibility.Visible;
            MediaAssetUsageContent.Visibility = Visibility.Collapsed;
            return;
        }
        MediaAssetUsageEmpty.Visibility = Visibility.Collapsed;
        MediaAssetUsageContent.Visibility = Visibility.Visible;
        MediaAssetUsageSummary.Text = usages.Count == 1 ? "In timeline · 1 clip" : $"In timeline · {usages.Count} clips";
        // The timeline name is only added to each row when the project has more than one timeline.
        // A missing session counts as zero timelines.
        bool multipleTimelines = (_session?.ProjectFile.Timelines.Count ?? 0) > 1;
        // At most the first 8 usages get rows; the rest are summarised after the loop.
        foreach (var u in usages.Take(8))
        {
            string stamp = FormatUsageTimecode(u.StartFrame, u.Rate);
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var timecode = new TextBlock
            {
                Text = stamp,
                FontFamily = AppTheme.FontFamily.Mono,
                FontSize = 11,
                Foreground = AppTheme.Accent.ReadableBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            string trackText = multipleTimelines
                ? $"{u.TimelineName} · {u.TrackLabel}"
                : $"Track {u.TrackLabel}";
            var label = new TextBlock
            {
                Text = trackText,
                FontSize = 11,
                Foreground = AppTheme.Text.SecondaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            var goTo = new FluentIcon
            {
                Width = 12,
                Height = 12,
                Icon = Icons.ChevronRight,
                Fill = AppTheme.Text.TertiaryBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(timecode, 0);
            Grid.SetColumn(label, 1);
            Grid.SetColumn(goTo, 2);
            row.Children.Add(timecode);
            row.Children.Add(label);
            row.Children.Add(goTo);

            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                MinHeight = KfLaneLabelW,
                Padding = AppTheme.Padding.SmMdXs,
                Background = AppTheme.Background.RaisedBrush,
                BorderBrush = AppTheme.Border.SubtleBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.XsSm,
                Content = row
            };
            // Each button captures its own usage and passes it with the reveal request.
            button.Click += (_, _) => RevealClipInTimelineRequested?.Invoke(this, u);
            MediaAssetUsageList.Children.Add(button);
        }
        // For example, 11 usages give "+ 3 more clips", and 9 give "+ 1 more clip".
        if (usages.Count > 8)
            MediaAssetUsageList.Children.Add(new TextBlock
            {
                Text = $"+ {usages.Count - 8} more clip{(usages.Count - 8 == 1 ? "" : "s")}",
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush
            });
    }

    /// <summary>
    /// This reads `_mediaAssetUsages`, not the list passed to BuildMediaUsageList. With no usages
    /// the click does nothing.
    /// </summary>
    private void MediaAssetRevealInTimeline_Click(object sender, RoutedEventArgs e)
    {
        // The quiet "Reveal in timeline" link reveals the first usage.
        if (_mediaAssetUsages.Count > 0)
            RevealClipInTimelineRequested?.Invoke(this, _mediaAssetUsages[0]);
    }

    private static string FormatUsageTimecode(int frame, FrameRate rate)
    {
        // The nominal rate is floored at 1 so the divisions below cannot divide by zero, and
        // negative frames are clamped to 0. At 24 fps, frame 5000 gives f = 8, 208 seconds, s =
        // 28, m = 3, h = 0, so the result is "03:28:08".
        int nominal = Math.Max(1, rate.Nominal);
        int safe = Math.Max(0, frame);
        int f = safe % nominal;
        int totalSeconds = safe / nominal;
        int s = totalSeconds % 60;
        int m = (totalSeconds / 60) % 60;
        int h = totalSeconds / 3600;
        // The hours field appears only from one hour up, and hours are not wrapped.
        if (h <= 0) return $"{m:D2}:{s:D2}:{f:D2}";
        return $"{h:D2}:{m:D2}:{s:D2}:{f:D2}";
    }

    // MARK: text style I/O

    private static TextStyle? ReadTextStyle(Clip clip)
    {
        // A clip with no stored style gives null. Any deserialisation failure is also swallowed
        // and returns null, so callers cannot tell a missing style from a malformed one.
        if (clip.TextStyle is not { } element) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<TextStyle>(element.GetRawText(), JsonOptions.ForProject); }
        catch { return null; }
    }

    /// <summary>
    /// Alpha is dropped. For example, R=1, G=0.5, B=0 gives 255, 128 and 0, so the result is
    /// "#FF8000", because Math.Round sends 127.5 to the even value 128.
    /// </summary>
    private static string RgbaToHex(TextStyle.RGBA c)
    {
        // rgb ∈ 0..1 → "#RRGGBB"
        int R(double v) => Math.Clamp((int)Math.Round(v * 255), 0, 255);
        return $"#{R(c.R):X2}{R(c.G):X2}{R(c.B):X2}";
    }

    /// <summary>
    /// Surrounding whitespace and leading '#' characters are removed, and then exactly six hex
    /// digits are required; anything else gives null. Alpha is always set to 1. "#FF8000" gives R =
    /// 1, G = 128/255 ≈ 0.502 and B = 0, so a round trip from 0.5 does not come back exactly.
    /// </summary>
    private static TextStyle.RGBA? HexToRgba(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        hex = hex.Trim().TrimStart('#');
        if (hex.Length != 6) return null;
        if (!int.TryParse(hex[..2], NumberStyles.HexNumber, null, out int r)) return null;
        if (!int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, null, out int g)) return null;
        if (!int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, null, out int b)) return null;
        return new TextStyle.RGBA { R = r / 255.0, G = g / 255.0, B = b / 255.0, A = 1 };
    }

    // MARK: edit handlers (one open / one apply)

    private void TextNumeric_ValueChanged(object sender, double newValue)
    {
        // The shared text-style rows commit each styling field independently.  They
        // must not share a transaction with the textarea.
    }

    private void TextFields_LostFocus(object sender, RoutedEventArgs e)
    {
        // While `_suppress` is set, losing focus commits nothing.
        if (_suppress) return;
        CommitTextContentAndAnimation();
    }

    private void CommitTextContentAndAnimation() => CommitTextPatch(includeContent: true, includeAnimation: true);

    private void CommitTextPatch(bool includeContent, bool includeAnimation)
    {
        if (_session is null || _clipIds.Count == 0) return;
        // Only selected ids whose clip is found and is either a text clip or carries non-empty
        // text content are kept. Ids that FindClip cannot resolve are dropped.
        var ids = _clipIds.Select(FindClip).Where(c => c is not null && (c!.MediaType == ClipType.text || !string.IsNullOrEmpty(c.TextContent))).Select(c => c!.Id).ToList();
        if (ids.Count == 0) return;

        // With no selection, or a non-string Tag, the effect falls back to "off". The patch then
        // carries SetAnimation with a null Animation.
        string effect = (TextAnimationBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "off";
        TextAnimation? animation = null;
        // PerWordFrames is rounded and floored at 1, so 2.6 becomes 3 and 0.2 becomes 1.
        if (!string.Equals(effect, "off", StringComparison.OrdinalIgnoreCase))
            animation = new TextAnimation
            {
                Preset = effect,
                PerWordFrames = Math.Max(1, (int)Math.Round(TextAnimPerWordBox.Value))
            };

        // Style is sent on every commit, whatever the two include flags say. A null box text
        // becomes an empty string when content is included.
        var patch = new TextPatch
        {
            HasContent = includeContent,
            Content = includeContent ? TextContentBox.Text ?? "" : null,
            Style = ReadSharedTextStyle(),
            SetAnimation = includeAnimation,
            Animation = includeAnimation ? animation : null
        };
        // The null argument and both out values are passed through unused here. Only a successful
        // result raises ClipEdited.
        var result = TextClipCommands.UpdateText(_session, ids, null, patch, out _, out _);
        if (result.Ok) ClipEdited?.Invoke(this, EventArgs.Empty);
    }

    private TextStylePatch ReadSharedTextStyle()
    {
        // Unset colours are replaced rather than left unset: white for text, black at 0.6 alpha
        // for the background, and opaque black for the border.
        TextStyle value = TextStyleRows.Value;
        return new TextStylePatch
        {
            FontName = value.FontName,
            FontSize = value.FontSize,
            IsBold = value.IsBold,
            IsItalic = value.IsItalic,
            Color = value.Color ?? new TextStyle.RGBA { R = 1, G = 1, B = 1, A = 1 },
            Alignment = value.Alignment,
            BackgroundEnabled = value.Background.Enabled,
            BackgroundColor = value.Background.Color ?? new TextStyle.RGBA { R = 0, G = 0, B = 0, A = 0.6 },
            BorderEnabled = value.Border.Enabled,
            BorderColor = value.Border.Color ?? new TextStyle.RGBA { R = 0, G = 0, B = 0, A = 1 },
            ShadowEnabled = value.Shadow.Enabled,
            ShadowOffsetX = value.Shadow.OffsetX,
            ShadowOffsetY = value.Shadow.OffsetY,
            ShadowBlur = value.Shadow.Blur
        };
    }

    // MARK: unified selection entry

    /// <summary>
    /// Inspects the selected timeline transition. The block remains the source of truth;
    /// direct manipulation is a preview until release.
    /// </summary>
    public void ShowTransition(TransitionBlockRef blockRef, bool expandLinks = true)
    {
        // Any live edit is committed first. A transition edit is committed only when the block or
        // the link-expansion flag changes, so showing the same block again keeps an in-flight
        // edit.
        EndLiveEdit(commit: true);
        if (_transitionRef != blockRef || _transitionExpandLinks != expandLinks)
            EndTransitionEdit(commit: true);
        var block = _session is null ? null : TransitionBlocks.Find(_session.ActiveTimeline, blockRef);
        // If the block cannot be found, or there is no session, the transition state is reset to
        // its defaults and the inspector falls back to ShowClip(null).
        if (block is null) { _transitionRef = null; _transitionExpandLinks = true; ShowClip(null); return; }

        _transitionRef = blockRef;
        _transitionExpandLinks = expandLinks;
        // Clip selection state is cleared so that later clip commits, which return early on an
        // empty `_clipIds`, do nothing while a transition is shown.
        _clipId = null;
        _clipIds = new List<string>();
        _pairAudioId = null;
        _lastInspectedWasText = false;
        EmptyLabel.Visibility = Visibility.Collapsed;
        ProjectPanel.Visibility = Visibility.Collapsed;
        FieldsPanel.Visibility = Visibility.Collapsed;
        MediaAssetPanel.Visibility = Visibility.Collapsed;
        MultiSelectBanner.Visibility = Visibility.Collapsed;
        HideAiEdit();
        TransitionPanel.Visibility = Visibility.Visible;

        // An in-flight drag owns the visible editor. Selection refreshes must not replace
        // its preview baseline with the document value already being previewed.
        if (_transitionEdit is null) FillTransition(block);
    }

    private void HideTransition()
    {
        EndTransitionEdit(commit: true); // a pending number edit commits on navigation
        // Resetting `_transitionExpandLinks` to true matches the default that ShowTransition
        // restores when it cannot find a block.
        _transitionRef = null;
        _transitionExpandLinks = true;
        TransitionPanel.Visibility = Visibility.Collapsed;
    }
}
