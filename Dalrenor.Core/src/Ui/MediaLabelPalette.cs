using System;
using System.Collections.Generic;

namespace Dalrenor.Core.Ui;

/// <summary>
/// Persisted media colour label: canonical ids (<c>"green"</c> …) for the label dot palette.
/// Legacy <c>#RRGGBB</c> hex still resolves through <see cref="Find"/> so older manifests keep
/// their visible color.
/// </summary>
public static class MediaLabelPalette
{
    /// <summary>Filter chip: entries with no assigned label.</summary>
    public const string NoneFilterToken = "none";

    /// <summary>
    /// Maps UI strings (canonical id, display name, or any known UI hex) to a
    /// canonical <see cref="Swatch.Id"/> for disk persistence. Empty / whitespace →
    /// <see langword="true"/> with <see langword="null"/> (clear). Unknown strings → false.
    /// </summary>
    public static bool TryNormalize(string? raw, out string? canonical)
    {
        canonical = null;
        if (string.IsNullOrWhiteSpace(raw))
            return true;

        var trimmed = raw.Trim();
        // "none" is the filter token, so it also normalises to no label.
        if (string.Equals(trimmed, NoneFilterToken, StringComparison.OrdinalIgnoreCase))
            return true;

        // Id, display name and hex are all accepted case-insensitively; the first swatch to match
        // wins.
        foreach (var swatch in Swatches)
        {
            if (string.Equals(trimmed, swatch.Id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, swatch.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, swatch.Hex, StringComparison.OrdinalIgnoreCase))
            {
                canonical = swatch.Id;
                return true;
            }
        }

        // Unknown text returns false and leaves canonical null, so the caller can reject it
        // instead of clearing.
        return false;
    }

    /// <summary>
    /// Resolve any stored token (canonical id, display name, or UI hex) to its swatch.
    /// Returns null when the value is empty or unknown.
    /// </summary>
    public static Swatch? Find(string? colorLabel)
    {
        // Uses the same matching as TryNormalize, except that "none" is unknown here and returns
        // null.
        if (string.IsNullOrWhiteSpace(colorLabel))
            return null;

        var trimmed = colorLabel.Trim();
        foreach (var swatch in Swatches)
        {
            if (string.Equals(trimmed, swatch.Id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, swatch.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, swatch.Hex, StringComparison.OrdinalIgnoreCase))
                return swatch;
        }

        return null;
    }

    /// <summary>
    /// UI dot hex for any persisted token: canonical id, display name, or (legacy) a
    /// swatch hex.
    /// </summary>
    public static string? HexFor(string? colorLabel) => Find(colorLabel)?.Hex;

    /// <summary>
    /// Display name for any persisted token, or <see langword="null"/> if unknown.
    /// </summary>
    public static string? DisplayNameFor(string? colorLabel) => Find(colorLabel)?.Name;

    /// <summary>
    /// The eight palette entries, in label menu order.
    /// </summary>
    public static IReadOnlyList<Swatch> Swatches { get; } =
    [
        new Swatch(Id: "green",  Name: "Green",  Hex: "#3FA34D"),
        new Swatch(Id: "red",    Name: "Red",    Hex: "#E5484D"),
        new Swatch(Id: "orange", Name: "Orange", Hex: "#ED8B33"),
        new Swatch(Id: "yellow", Name: "Yellow", Hex: "#E3B341"),
        new Swatch(Id: "blue",   Name: "Blue",   Hex: "#4A90D9"),
        new Swatch(Id: "violet", Name: "Violet", Hex: "#9B6DDE"),
        new Swatch(Id: "pink",   Name: "Pink",   Hex: "#E484B7"),
        new Swatch(Id: "white",  Name: "White",  Hex: "#D8D8D8"),
    ];

    /// <summary>One label color.</summary>
    /// <param name="Id">Lowercase ASCII, persisted verbatim (<c>"green"</c> …).</param>
    /// <param name="Name">Display name shown in the UI.</param>
    /// <param name="Hex">Dot fill color as <c>#RRGGBB</c>.</param>
    public readonly record struct Swatch(string Id, string Name, string Hex);
}
