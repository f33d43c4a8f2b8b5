using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls;

/// <summary>
/// The fixed marker color system: the swatch colors as hex. Legacy named
/// colors resolve to a display color so stale session JSON (white/gray/...)
/// still renders and recolors correctly.
/// </summary>
internal static class MarkerPalette
{
    public const string DefaultHex = "#3FA34D";
    public const double HeadHalfPx = 5.5;
    public const double StemPx = 2.0;
    public const double HitPx = 16.0;

    public static SolidColorBrush BrushFor(string color)
        => new SolidColorBrush(Resolve(color));

    public static Windows.UI.Color Resolve(string color)
    {
        // Only input that starts with '#' is tried as hex; anything else, including null or
        // whitespace, goes straight to the name table below.
        if (!string.IsNullOrWhiteSpace(color) && color[0] == '#')
        {
            try
            {
                var rgba = TextClipCommands.ParseHexColor(color);
                if (rgba != null) return RgbaToColor(rgba);
            }
            catch (FormatException)
            {
                // Invalid hex: fall through to the named-color table.
            }
        }
        // Names match after trimming and lowercasing, so " Red " resolves like "red". Any unknown
        // name, and any hex that failed to parse, falls back to the timecode accent rather than
        // throwing.
        return (color ?? "").Trim().ToLowerInvariant() switch
        {
            "red" => Dalrenor.App.Theme.AppTheme.Status.Error,
            "green" => Dalrenor.App.Theme.AppTheme.Status.Success,
            "blue" => RgbaToColor(TextClipCommands.ParseHexColor("#4A90D9")),
            "white" or "gray" or "grey" => Dalrenor.App.Theme.AppTheme.Text.Muted,
            "orange" => RgbaToColor(TextClipCommands.ParseHexColor("#ED8B33")),
            "yellow" => RgbaToColor(TextClipCommands.ParseHexColor("#E3B341")),
            "violet" => RgbaToColor(TextClipCommands.ParseHexColor("#9B6DDE")),
            "pink" => RgbaToColor(TextClipCommands.ParseHexColor("#E484B7")),
            _ => Dalrenor.App.Theme.AppTheme.Accent.Timecode,
        };
    }

    /// <summary>Normalized #RRGGBB form of any name/hex.</summary>
    public static string NormalizeHex(string color)
    {
        // Alpha is dropped, so names and hex codes that resolve to the same RGB compare equal as
        // strings against the swatch table.
        var c = Resolve(color);
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    public static TextStyle.RGBA ToRgba(Windows.UI.Color color) => new TextStyle.RGBA
    {
        R = color.R / 255.0,
        G = color.G / 255.0,
        B = color.B / 255.0,
        A = color.A / 255.0
    };

    private static Windows.UI.Color RgbaToColor(TextStyle.RGBA rgba)
    {
        // Scales a 0..1 channel to a byte and clamps, so out-of-range input saturates instead of
        // wrapping: 0.5 gives 128, 1.2 gives 255, -0.1 gives 0.
        byte Channel(double v) => (byte)Math.Clamp((int)Math.Round(v * 255.0), 0, 255);
        return Windows.UI.Color.FromArgb(Channel(rgba.A), Channel(rgba.R), Channel(rgba.G), Channel(rgba.B));
    }

    /// <summary>
    /// SyncSwatches indexes this list in parallel with swatchButtons, so the order here is the
    /// order of the buttons.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> Swatches =
    [
        ("Green", "#3FA34D"),
        ("Red", "#E5484D"),
        ("Orange", "#ED8B33"),
        ("Yellow", "#E3B341"),
        ("Blue", "#4A90D9"),
        ("Violet", "#9B6DDE"),
        ("Pink", "#E484B7"),
        ("White", "#D8D8D8")
    ];

    /// <summary>
    /// Shared add/edit marker dialog: name + color + read-only position, on
    /// the standard AppDialog chrome. Returns null on cancel or an empty name.
    /// </summary>
    public static async Task<MarkerEdit?> ShowEditDialogAsync(
        XamlRoot xamlRoot,
        string name,
        string color,
        string note,
        int frame,
        int fps,
        bool dropFrame = false)
    {
        // Normalized hex of whatever came in (named or hex), preselected when
        // it is a known swatch; the editable well accepts any custom color.
        var selectedHex = NormalizeHex(color);

        // A blank incoming name is shown as "Marker" so that accepting the dialog unchanged still
        // yields a non-empty name.
        var nameBox = new TextBox { Header = "Name", Text = string.IsNullOrWhiteSpace(name) ? "Marker" : name, MaxLength = 120 };
        AutomationProperties.SetName(nameBox, "Marker name");

        // A marker is a note, so it gets multiline editing rather than a
        // single-line label box.
        var noteBox = new TextBox { Header = "Comments", Text = note ?? "", MaxLength = 500, AcceptsReturn = true };
        AutomationProperties.SetName(noteBox, "Marker comments");

        var presets = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var well = new Shared.ColorWell
        {
            Purpose = "Custom marker color",
            ColorValue = ToRgba(Resolve(color)),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var swatchButtons = new List<Button>();
        void SyncSwatches()
        {
            for (var s = 0; s < swatchButtons.Count; s++)
            {
                // Both sides are compared case-insensitively because a swatch hex and the
                // normalized or well-produced hex need not share letter case.
                var active = string.Equals(Swatches[s].Hex, selectedHex, StringComparison.OrdinalIgnoreCase);
                swatchButtons[s].BorderBrush = active ? Dalrenor.App.Theme.AppTheme.Text.PrimaryBrush : Dalrenor.App.Theme.AppTheme.Border.SubtleBrush;
                swatchButtons[s].BorderThickness = new Thickness(active ? 2 : 1);
            }
        }
        foreach (var (swatchName, hex) in Swatches)
        {
            // Copied per iteration so each Click handler keeps its own swatch hex.
            var capturedHex = hex;
            var button = new Button
            {
                Width = 28,
                Height = 20,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(RgbaToColor(TextClipCommands.ParseHexColor(capturedHex))),
                BorderBrush = Dalrenor.App.Theme.AppTheme.Border.SubtleBrush,
                BorderThickness = new Thickness(1)
            };
            AutomationProperties.SetName(button, "Marker color " + swatchName);
            ToolTipService.SetToolTip(button, swatchName);
            button.Click += (_, _) =>
            {
                // selectedHex is set before the well is updated; if setting ColorValue raises
                // ColorChanged, that handler writes its own hex, which should name the same
                // colour.
                selectedHex = capturedHex;
                well.ColorValue = ToRgba(RgbaToColor(TextClipCommands.ParseHexColor(capturedHex)));
                SyncSwatches();
            };
            swatchButtons.Add(button);
            presets.Children.Add(button);
        }

        // Editing the well picks a custom color: preselect it.
        well.ColorChanged += (_, rgba) =>
        {
            // Any colour picked in the well replaces the selection; if it equals a swatch, that
            // swatch is highlighted, otherwise none are.
            selectedHex = TextClipCommands.ToHexColor(rgba);
            SyncSwatches();
        };
        // Highlights the swatch that matches the incoming colour before the dialog opens.
        SyncSwatches();

        var colorLabel = new TextBlock { Text = "Color", FontSize = 11, Foreground = Dalrenor.App.Theme.AppTheme.Text.SecondaryBrush };
        var colorRow = new StackPanel { Spacing = 2 };
        colorRow.Children.Add(presets);
        colorRow.Children.Add(well);

        var position = new TextBlock
        {
            Text = $"Position {TimelineGeometry.FormatTimecodeFull(frame, fps, dropFrame)} · frame {Math.Max(0, frame)}",
            FontSize = 11,
            Foreground = Dalrenor.App.Theme.AppTheme.Text.SecondaryBrush
        };
        AutomationProperties.SetName(position, "Marker position");

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(nameBox);
        content.Children.Add(colorLabel);
        content.Children.Add(colorRow);
        content.Children.Add(noteBox);
        content.Children.Add(position);

        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "Edit Marker";
        dialog.Content = content;
        dialog.PrimaryButtonText = "OK";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;

        var result = await dialog.ShowAsync();
        // A cancel and an OK with a name that is blank after trimming both return null, so callers
        // cannot tell them apart. The comments text is returned untrimmed.
        if (result != ContentDialogResult.Primary) return null;
        var chosenName = nameBox.Text.Trim();
        if (chosenName.Length == 0) return null;
        return new MarkerEdit(chosenName, selectedHex, noteBox.Text);
    }

    // ---------- marker kinds: the shared filter, counts and card text ----------

    /// <summary>The filter tabs in their order, All first.</summary>
    public static readonly IReadOnlyList<MarkerKindFilter> AllFilters = Enum.GetValues<MarkerKindFilter>();

    private static MarkerKindFilter _activeFilter = MarkerKindFilter.All;

    /// <summary>Raised when <see cref="ActiveFilter"/> changes, so every marker list re-renders.</summary>
    public static event EventHandler? FilterChanged;

    /// <summary>The marker kind every marker list shows, shared across the app.</summary>
    public static MarkerKindFilter ActiveFilter
    {
        get => _activeFilter;
        set
        {
            if (_activeFilter == value) return;
            _activeFilter = value;
            FilterChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>The wire kind a detected-kind filter stands for; null for All and Manual.</summary>
    private static string? WireKind(MarkerKindFilter filter) => filter switch
    {
        MarkerKindFilter.ShotCut => "shot_cut",
        MarkerKindFilter.AudioMoment => "audio_moment",
        MarkerKindFilter.VisualMatch => "visual_match",
        _ => null,
    };

    /// <summary>True for the kinds a detection run writes.</summary>
    public static bool IsDetectedKind(string? kind) => kind is "shot_cut" or "audio_moment" or "visual_match";

    /// <summary>Manual markers are those without a kind, as list_markers counts them.</summary>
    public static bool MatchesActiveFilter(Marker marker) => ActiveFilter switch
    {
        MarkerKindFilter.All => true,
        MarkerKindFilter.Manual => marker.Kind is null,
        var filter => marker.Kind == WireKind(filter),
    };

    public static MarkerKindCounts CountByKind(IReadOnlyCollection<Marker> markers) => new(
        markers.Count,
        markers.Count(m => m.Kind is null),
        markers.Count(m => m.Kind == "shot_cut"),
        markers.Count(m => m.Kind == "audio_moment"),
        markers.Count(m => m.Kind == "visual_match"));

    public static string FilterFullName(MarkerKindFilter filter) => filter switch
    {
        MarkerKindFilter.Manual => "Manual markers",
        MarkerKindFilter.ShotCut => "Shot cuts",
        MarkerKindFilter.AudioMoment => "Audio moments",
        MarkerKindFilter.VisualMatch => "Visual matches",
        _ => "All markers",
    };

    public static string FilterChipLabel(MarkerKindFilter filter) => filter switch
    {
        MarkerKindFilter.Manual => "Manual",
        MarkerKindFilter.ShotCut => "Cuts",
        MarkerKindFilter.AudioMoment => "Audio",
        MarkerKindFilter.VisualMatch => "Visual",
        _ => "All",
    };

    public static string KindDisplayName(string? kind) => kind switch
    {
        "shot_cut" => "Shot cut",
        "audio_moment" => "Audio moment",
        "visual_match" => "Visual match",
        _ => "Marker",
    };

    /// <summary>A marker's own color; without one, its kind's detection color, else the default.</summary>
    public static SolidColorBrush BrushFor(Marker marker)
        => BrushFor(marker.Color ?? MarkerKinds.DefaultColorFor(marker.Kind) ?? DefaultHex);

    /// <summary>The color a detection run gives markers of this kind; the default for manual ones.</summary>
    public static SolidColorBrush SemanticBrushForKind(string? kind)
        => BrushFor(MarkerKinds.DefaultColorFor(kind) ?? DefaultHex);

    public static SolidColorBrush SemanticBrushForFilter(MarkerKindFilter filter)
        => SemanticBrushForKind(WireKind(filter));

    /// <summary>The ruler's diamond marker head, <paramref name="size"/> px square.</summary>
    public static Polygon BuildGlyph(Brush fill, double size) => new()
    {
        Points = new PointCollection
        {
            new(size / 2, 0), new(size, size / 2), new(size / 2, size), new(0, size / 2),
        },
        Width = size,
        Height = size,
        Fill = fill,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
    };

    /// <summary>A 0–1 detection score as a whole percent; null when the marker has none.</summary>
    public static string? FormatScore(double? score)
        => score is double s && double.IsFinite(s)
            ? Math.Round(Math.Clamp(s, 0, 1) * 100).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%"
            : null;

    public static TextBlock? BuildScoreText(double? score) => FormatScore(score) is { } text
        ? new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontFamily = Dalrenor.App.Theme.AppTheme.FontFamily.Mono,
            Foreground = Dalrenor.App.Theme.AppTheme.Text.TertiaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
        }
        : null;

    /// <summary>The note less what the card already shows (name, kind, score).</summary>
    public static string? DistinctNote(Marker marker) => MarkerCardText.DistinctNote(
        marker.Note, marker.Name, IsDetectedKind(marker.Kind) ? KindDisplayName(marker.Kind) : null, FormatScore(marker.Score));

    /// <summary>Name, time (a range when the marker spans frames), kind and score, then the note.</summary>
    public static string FormatTooltip(Marker marker, int fps, bool dropFrame)
    {
        string name = string.IsNullOrWhiteSpace(marker.Name) ? "Marker" : marker.Name.Trim();
        string start = TimelineGeometry.FormatTimecodeFull(marker.Frame, fps, dropFrame);
        string? end = marker.EndFrame is int endFrame && endFrame > marker.Frame
            ? TimelineGeometry.FormatTimecodeFull(endFrame, fps, dropFrame)
            : null;
        var parts = new List<string> { name, MarkerCardText.FormatRange(start, end) };
        if (IsDetectedKind(marker.Kind)) parts.Add(KindDisplayName(marker.Kind));
        if (FormatScore(marker.Score) is { } score) parts.Add(score);
        string text = string.Join(MarkerCardText.Separator, parts);
        return DistinctNote(marker) is { } note ? text + "\n" + note : text;
    }
}
