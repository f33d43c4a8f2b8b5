namespace Dalrenor.Core.Session;

/// <summary>
/// Strongly-typed view of the arguments accepted by <c>apply_color</c>.
/// </summary>
public sealed class ColorArgs
{
    /// <summary>
    /// When <c>true</c>, the color settings on every target clip are reset
    /// before the new args are applied.
    /// </summary>
    public bool? Reset { get; set; }

    /// <summary>
    /// Every grading field is nullable so that null means "leave this setting as it is" rather than
    /// zero.
    /// </summary>
    public double? Exposure { get; set; }
    public double? Contrast { get; set; }
    public double? Saturation { get; set; }
    public double? Vibrance { get; set; }
    public double? Temperature { get; set; }
    public double? Tint { get; set; }
    public double? Highlights { get; set; }
    public double? Shadows { get; set; }
    public double? Blacks { get; set; }
    public double? Whites { get; set; }
    public double? ShadowsHue { get; set; }
    public double? ShadowsAmount { get; set; }
    /// <summary>Shadows luminance setting.</summary>
    public double? ShadowsLum { get; set; }
    public double? MidsHue { get; set; }
    public double? MidsAmount { get; set; }
    public double? MidsGamma { get; set; }
    public double? HighsHue { get; set; }
    public double? HighsAmount { get; set; }
    public double? HighsGain { get; set; }

    /// <summary>Curve control points for the master (Y) channel.</summary>
    public List<List<double>>? MasterCurve { get; set; }
    /// <summary>Curve control points for the Red channel.</summary>
    public List<List<double>>? RedCurve { get; set; }
    /// <summary>Curve control points for the Green channel.</summary>
    public List<List<double>>? GreenCurve { get; set; }
    /// <summary>Curve control points for the Blue channel.</summary>
    public List<List<double>>? BlueCurve { get; set; }
    /// <summary>Hue vs Hue / Sat / Lum rows.</summary>
    public List<HueTargetInput>? HueCurves { get; set; }

    /// <summary>3D LUT input.</summary>
    public LutInput? Lut { get; set; }

    /// <summary>
    /// Optional <c>Clip.Color</c> sub-object set, keyed by property name.
    /// </summary>
    public Dictionary<string, object?>? Color { get; set; }
}

/// <summary>
/// One row per target hue; the shift, scale and lum fields stay null when that row leaves the
/// matching curve alone.
/// </summary>
public sealed class HueTargetInput
{
    public double TargetHue { get; set; }
    public double? HueShift { get; set; }
    public double? SatScale { get; set; }
    public double? LumShift { get; set; }
}

/// <summary>
/// Both members are nullable, so a LUT entry may arrive with no path or no strength.
/// </summary>
public sealed class LutInput
{
    public string? Path { get; set; }
    public double? Strength { get; set; }
}
