using System.Globalization;

namespace Dalrenor.Core.Preview;

/// <summary>
/// Program-monitor playback resolution: fixed presets or a user-defined max long edge
/// (width or height). This type only governs on-screen presentation.
/// </summary>
public sealed record PreviewResolution(
    string Tag,
    string Label,
    int? MaxDimension,
    bool IsCustom = false)
{
    /// <summary>Preset max long-edge caps (px). Full has no cap.</summary>
    public static PreviewResolution Full { get; } = new("full", "Full", null);
    public static PreviewResolution R2K { get; } = new("2k", "2K", 2560);
    public static PreviewResolution R1080p { get; } = new("1080p", "1080p", 1920);
    public static PreviewResolution R720p { get; } = new("720p", "720p", 1280);
    public static PreviewResolution R540p { get; } = new("540p", "540p", 960);
    public static PreviewResolution R360p { get; } = new("360p", "360p", 640);

    /// <summary>All presets, highest first.</summary>
    public static IReadOnlyList<PreviewResolution> Presets { get; } =
        [Full, R2K, R1080p, R720p, R540p, R360p];

    public const int DefaultMaxDimension = 1280;
    public const int MinCustomDimension = 160;
    public const int MaxCustomDimension = 7680;

    /// <summary>Canonical tag for native-resolution preview: no long-edge cap.</summary>
    public const string FullTag = "full";

    /// <summary>Canonical tag for the default capped rung (standard HD).</summary>
    public const string DefaultTag = "720p";

    public static PreviewResolution Default => R720p;

    /// <summary>No cap: always present at the source canvas extent.</summary>
    public bool IsFull => MaxDimension is null;

    /// <summary>
    /// Resolves <paramref name="raw"/> loosely. Unknown or empty strings fall back to
    /// <see cref="Default"/>. Legacy <c>"1440p"</c> resolves to the 2K rung; non-preset
    /// dimensions between <see cref="MinCustomDimension"/> and <see cref="MaxCustomDimension"/>
    /// px resolve as <see cref="IsCustom"/> resolutions.
    /// </summary>
    public static PreviewResolution Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Default;
        }

        var trimmed = raw.Trim();
        // Aliases for native size resolve to Full before preset matching, so any of these words
        // removes the cap.
        if (trimmed.Equals(FullTag, StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("canvas", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("native", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("original", StringComparison.OrdinalIgnoreCase))
        {
            return Full;
        }

        // Checked before the preset loop because no preset carries this tag; it maps onto the 2560
        // rung.
        if (trimmed.Equals("1440p", StringComparison.OrdinalIgnoreCase))
        {
            return R2K;
        }

        foreach (var preset in Presets)
        {
            if (trimmed.Equals(preset.Tag, StringComparison.OrdinalIgnoreCase))
            {
                return preset;
            }
        }

        // Only invariant-culture integers in the custom range are accepted; out-of-range numbers
        // such as 100 or 9000 fall through to Default rather than being clamped.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var custom)
            && custom is >= MinCustomDimension and <= MaxCustomDimension)
        {
            return FromCustomMaxDimension(custom);
        }

        return Default;
    }

    /// <summary>Builds a resolution for an arbitrary max-edge cap.</summary>
    public static PreviewResolution FromCustomMaxDimension(int maxDimension)
    {
        var clamped = Math.Clamp(maxDimension, MinCustomDimension, MaxCustomDimension);
        // Clearing the low bit rounds an odd cap down to even, so 1281 becomes 1280 and resolves
        // to the 720p preset; the outer Max keeps the result at or above the minimum.
        var even = Math.Max(MinCustomDimension, clamped & ~1);
        // A cap equal to a preset's edge returns that preset, so a custom 1920 is never a separate
        // custom entry beside 1080p.
        foreach (var preset in Presets)
        {
            if (preset.MaxDimension == even)
            {
                return preset;
            }
        }

        return new PreviewResolution(
            even.ToString(CultureInfo.InvariantCulture),
            "Custom",
            even,
            IsCustom: true);
    }

    public static bool TryValidateCustomMaxDimension(int maxDimension, out string? error)
    {
        if (maxDimension is < MinCustomDimension or > MaxCustomDimension)
        {
            error = $"Max edge must be between {MinCustomDimension} and {MaxCustomDimension} px.";
            return false;
        }

        if ((maxDimension & 1) != 0)
        {
            error = "Max edge must be an even number.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Fit-inside dimensions for a <paramref name="width"/>×<paramref name="height"/> body under this cap.
    /// Aspect-true downscale, or native size when uncapped / already within cap (no upscale).
    /// </summary>
    public (int Width, int Height) FitDimensions(int width, int height)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        // The source is returned unchanged when it already fits inside the cap, so there is never
        // an upscale.
        if (MaxDimension is int cap && (width > cap || height > cap))
        {
            // The scale comes from the longer edge so both sides land within the cap; with a 1280
            // cap, 3840x2160 scales by 1/3 to 1280x720.
            var scale = cap / (double)Math.Max(width, height);
            // Each side is rounded, held at 2 or more, then forced even, so a very thin source
            // never collapses to zero width or height.
            var w = Even(Math.Max(2, (int)Math.Round(width * scale)));
            var h = Even(Math.Max(2, (int)Math.Round(height * scale)));
            return (w, h);
        }

        return (width, height);
    }

    /// <summary>Decode step hint: the cap, or the canvas long edge when uncapped.</summary>
    public int ResolveDecodeMaxDimension(int? canvasWidth, int? canvasHeight)
    {
        if (MaxDimension is int cap)
        {
            return cap;
        }

        // Full (and any uncapped rung): decoder must reach the true long edge (e.g. 3840).
        if (canvasWidth is > 0 and var cw && canvasHeight is > 0 and var ch)
        {
            // The canvas long edge is clamped into the custom range, so a decoder hint for an
            // uncapped preview stays between 160 and 7680.
            return Math.Clamp(Math.Max(cw, ch), MinCustomDimension, MaxCustomDimension);
        }

        // With an unknown canvas the hint falls back to the largest allowed edge, so an uncapped
        // preview is not decoded below its true size.
        return MaxCustomDimension;
    }

    /// <summary>Option-menu row label, with optional resolved WxH hint when both extents are known.</summary>
    public string MenuLabel(int? canvasWidth, int? canvasHeight)
    {
        var hasDims = canvasWidth is > 0 && canvasHeight is > 0;
        if (MaxDimension is not int cap)
        {
            // Full: nothing to downscale, so WxH = the original pixel resolution.
            if (hasDims)
            {
                return $"{Label} · {canvasWidth}×{canvasHeight}";
            }

            return Label;
        }

        return hasDims
            ? BuildCappedLabel(Label, canvasWidth!.Value, canvasHeight!.Value)
            : $"{Label} · {cap} px";

        // Shows the resulting WxH only when the cap actually applies to the source;
        // otherwise names the cap.
        string BuildCappedLabel(string label, int w, int h)
        {
            // At or above the cap FitDimensions gives the scaled size; below it the source would
            // not shrink, so the label names the cap instead.
            if (Math.Max(w, h) >= cap)
            {
                var (wNew, hNew) = FitDimensions(w, h);
                return $"{label} · {wNew}×{hNew}";
            }

            return $"{label} · up to {cap} px";
        }
    }

    public string CustomMenuLabel(int? canvasWidth, int? canvasHeight)
    {
        if (!IsCustom || MaxDimension is not int cap)
        {
            return "Custom…";
        }

        // Dimensions appear only when the source reaches the cap; otherwise the label shows the
        // cap in px.
        if (canvasWidth is > 0 and var w && canvasHeight is > 0 and var h && Math.Max(w, h) >= cap)
        {
            var (wf, hf) = FitDimensions(w, h);
            return $"Custom ({wf}×{hf})…";
        }

        return $"Custom ({cap} px)…";
    }

    /// <summary>
    /// Button label for the status bar: prefers measured decoded bitmap dimensions,
    /// otherwise a predictive label from the current source canvas. Never invents
    /// dimensions when none are known.
    /// </summary>
    public string ButtonLabel(
        int? presentedWidth,
        int? presentedHeight,
        int? canvasWidth,
        int? canvasHeight,
        bool compact)
    {
        (int W, int H)? resolved = null;
        // Measured presented dimensions take precedence over the canvas prediction because they
        // reflect the bitmap actually decoded.
        if (presentedWidth is > 0 && presentedHeight is > 0)
        {
            resolved = (presentedWidth.Value, presentedHeight.Value);
        }
        else if (canvasWidth is > 0 && canvasHeight is > 0)
        {
            resolved = FitDimensions(canvasWidth.Value, canvasHeight.Value);
        }

        if (resolved is { } dims)
        {
            return compact
                ? $"{dims.W}×{dims.H}"
                : $"Frame preview · {dims.W}×{dims.H}";
        }

        // With no dimensions known, a custom cap shows its px value, since its Label is only the
        // word Custom.
        var tierLabel = IsCustom && MaxDimension is int custom
            ? $"{custom} px"
            : Label;
        return compact
            ? tierLabel
            : $"Frame preview · {tierLabel}";
    }

    /// <summary>
    /// The result is always even and at least 2; an input of 7 yields 6.
    /// </summary>
    private static int Even(int value) => Math.Max(2, value & ~1);
}
