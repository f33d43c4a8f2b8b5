// Each supported effect type's editable parameters and their valid
// range/default.

using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

/// <summary>
/// One editable parameter's key, range and default; these classes store the range and don't enforce
/// it.
/// </summary>
public sealed class EffectParamSpec
{
    public string Key { get; }
    public double Min { get; }
    public double Max { get; }
    public double DefaultValue { get; }

    public EffectParamSpec(string key, double min, double max, double defaultValue)
    {
        Key = key;
        Min = min;
        Max = max;
        DefaultValue = defaultValue;
    }
}

/// <summary>
/// An effect type id with its parameter specs in declaration order.
/// </summary>
public sealed class EffectDescriptor
{
    public string Id { get; }
    public List<EffectParamSpec> Params { get; }

    public EffectDescriptor(string id, List<EffectParamSpec> paramsList)
    {
        Id = id;
        Params = paramsList;
    }

    /// <summary>
    /// Builds an Effect with one param per spec, set to its default. Types with no specs, like the
    /// curve effects, get an empty Params dictionary.
    /// </summary>
    public Effect MakeEffect()
    {
        var effect = new Effect
        {
            Type = Id,
            Params = new Dictionary<string, EffectParam>()
        };
        foreach (var paramSpec in Params)
        {
            effect.Params[paramSpec.Key] = new EffectParam { Value = paramSpec.DefaultValue };
        }

        return effect;
    }
}

public static class EffectRegistry
{
    /// <summary>
    /// Returns null for unknown ids instead of throwing.
    /// </summary>
    public static EffectDescriptor? GetDescriptor(string id) =>
        Descriptors.TryGetValue(id, out var descriptor) ? descriptor : null;

    /// <summary>
    /// Unknown ids fall back to the id itself, so a display string is always returned.
    /// </summary>
    public static string GetDisplayName(string id) => id switch
    {
        "color.exposure" => "Exposure",
        "color.contrast" => "Contrast",
        "color.saturation" => "Saturation",
        "color.temperature" => "Temperature & Tint",
        "color.highlightsShadows" => "Highlights & Shadows",
        "color.blacksWhites" => "Levels",
        "color.vibrance" => "Vibrance",
        "color.wheels" => "Color Wheels",
        "color.hueCurves" => "Hue Curves",
        "color.lut" => "LUT",
        "color.curves" => "Curves",
        "blur.gaussian" => "Gaussian Blur",
        "blur.sharpen" => "Sharpen",
        "blur.noiseReduction" => "Noise Reduction",
        "blur.motion" => "Motion Blur",
        "stylize.grain" => "Film Grain",
        "stylize.vignette" => "Vignette",
        "stylize.glow" => "Glow",
        "detail.clarity" => "Clarity & Haze",
        "key.chroma" => "Chroma Key",
        _ => id
    };

    /// <summary>
    /// Matches the id's prefix ordinally, so the check is case-sensitive and "Color.exposure" lands
    /// in Other.
    /// </summary>
    public static string GetCategory(string id)
    {
        if (id.StartsWith("color.", StringComparison.Ordinal))
        {
            return "Color";
        }

        if (id.StartsWith("blur.", StringComparison.Ordinal))
        {
            return "Blur & sharpen";
        }

        if (id.StartsWith("stylize.", StringComparison.Ordinal))
        {
            return "Stylize";
        }

        if (id.StartsWith("detail.", StringComparison.Ordinal))
        {
            return "Detail";
        }

        if (id.StartsWith("key.", StringComparison.Ordinal))
        {
            return "Key";
        }

        return "Other";
    }

    // Canonical effect-stack ordering. A new effect is inserted at the first
    // position whose current effect comes later in this order (append if
    // none). Effects not in the list are treated as maximally late.
    public static readonly List<string> CanonicalOrder =
    [
        "color.exposure",
        "color.contrast",
        "color.highlightsShadows",
        "color.blacksWhites",
        "color.temperature",
        "color.vibrance",
        "color.saturation",
        "color.wheels",
        "color.curves",
        "color.hueCurves",
        "color.lut",
        "detail.clarity",
        "key.chroma",
        "blur.gaussian",
        "blur.sharpen",
        "blur.noiseReduction",
        "blur.motion",
        "stylize.grain",
        "stylize.vignette",
        "stylize.glow"
    ];

    /// <summary>
    /// Returns the first position whose effect ranks strictly later, so a new effect goes after
    /// existing ones of equal rank. Example: in [exposure, saturation, gaussian], inserting
    /// contrast (rank 1) skips exposure (0) and stops at saturation (6), returning 1.
    /// </summary>
    public static int GetInsertIndex(List<Effect> effects, string type)
    {
        int newIndex = CanonicalOrder.IndexOf(type);
        if (newIndex < 0)
        {
            // With the strict comparison below, an unknown new type is never placed before an
            // existing unknown one and lands at the end.
            newIndex = int.MaxValue;
        }

        for (int i = 0; i < effects.Count; i++)
        {
            int existingIndex = CanonicalOrder.IndexOf(effects[i].Type);
            if (existingIndex < 0)
            {
                existingIndex = int.MaxValue;
            }

            // The stack is not assumed to be sorted: the loop stops at the first later-ranked
            // effect even if earlier entries are out of order.
            if (existingIndex > newIndex)
            {
                return i;
            }
        }

        // An empty stack, or one where nothing ranks later, appends.
        return effects.Count;
    }

    /// <summary>
    /// Each descriptor repeats its key as its id, so MakeEffect's Type matches the lookup key. The
    /// wheels defaults of zero offsets with gamma_m and gain_m at 1 satisfy
    /// ColorWheelsMath.IsNeutral, so a freshly added wheels effect leaves in-range pixels
    /// unchanged. The temperature default comes from ColorTemperature.NeutralKelvin.
    /// </summary>
    public static readonly Dictionary<string, EffectDescriptor> Descriptors = new()
    {
        ["color.exposure"] = new EffectDescriptor("color.exposure",
        [
            new EffectParamSpec("ev", -3.0f, 3.0f, 0.0f)
        ]),

        ["color.contrast"] = new EffectDescriptor("color.contrast",
        [
            new EffectParamSpec("amount", 0.5f, 1.5f, 1.0f)
        ]),

        ["color.saturation"] = new EffectDescriptor("color.saturation",
        [
            new EffectParamSpec("amount", 0.0f, 2.0f, 1.0f)
        ]),

        ["color.temperature"] = new EffectDescriptor("color.temperature",
        [
            new EffectParamSpec("temperature", 2000.0f, 11000.0f, ColorTemperature.NeutralKelvin),
            new EffectParamSpec("tint", -100.0f, 100.0f, 0.0f)
        ]),

        ["color.highlightsShadows"] = new EffectDescriptor("color.highlightsShadows",
        [
            new EffectParamSpec("highlights", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("shadows", -1.0f, 1.0f, 0.0f)
        ]),

        ["color.blacksWhites"] = new EffectDescriptor("color.blacksWhites",
        [
            new EffectParamSpec("blacks", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("whites", -1.0f, 1.0f, 0.0f)
        ]),

        ["color.vibrance"] = new EffectDescriptor("color.vibrance",
        [
            new EffectParamSpec("amount", -1.0f, 1.0f, 0.0f)
        ]),

        ["color.wheels"] = new EffectDescriptor("color.wheels",
        [
            new EffectParamSpec("lift_x", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("lift_y", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("lift_m", -0.5f, 0.5f, 0.0f),
            new EffectParamSpec("gamma_x", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("gamma_y", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("gamma_m", 0.5f, 2.0f, 1.0f),
            new EffectParamSpec("gain_x", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("gain_y", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("gain_m", 0.5f, 1.5f, 1.0f)
        ]),

        ["color.curves"] = new EffectDescriptor("color.curves", []),

        ["color.hueCurves"] = new EffectDescriptor("color.hueCurves", []),

        ["color.lut"] = new EffectDescriptor("color.lut",
        [
            new EffectParamSpec("intensity", 0.0f, 1.0f, 1.0f)
        ]),

        ["blur.gaussian"] = new EffectDescriptor("blur.gaussian",
        [
            new EffectParamSpec("radius", 0.0f, 100.0f, 8.0f)
        ]),

        ["blur.sharpen"] = new EffectDescriptor("blur.sharpen",
        [
            new EffectParamSpec("amount", 0.0f, 2.0f, 0.4)
        ]),

        ["blur.noiseReduction"] = new EffectDescriptor("blur.noiseReduction",
        [
            new EffectParamSpec("amount", 0.0f, 1.0f, 0.0f)
        ]),

        ["blur.motion"] = new EffectDescriptor("blur.motion",
        [
            new EffectParamSpec("radius", 0.0f, 100.0f, 0.0f),
            new EffectParamSpec("angle", -180.0f, 180.0f, 0.0f)
        ]),

        ["stylize.grain"] = new EffectDescriptor("stylize.grain",
        [
            new EffectParamSpec("amount", 0.0f, 1.0f, 0.0f),
            new EffectParamSpec("size", 0.5f, 4.0f, 1.5f)
        ]),

        ["stylize.vignette"] = new EffectDescriptor("stylize.vignette",
        [
            new EffectParamSpec("amount", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("midpoint", 0.0f, 1.0f, 0.5f),
            new EffectParamSpec("roundness", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("feather", 0.0f, 1.0f, 0.5f)
        ]),

        ["stylize.glow"] = new EffectDescriptor("stylize.glow",
        [
            new EffectParamSpec("intensity", 0.0f, 1.0f, 0.0f),
            new EffectParamSpec("radius", 0.0f, 100.0f, 20.0f),
            new EffectParamSpec("threshold", 0.0f, 1.0f, 0.6),
            new EffectParamSpec("warmth", 0.0f, 1.0f, 0.0f)
        ]),

        ["detail.clarity"] = new EffectDescriptor("detail.clarity",
        [
            new EffectParamSpec("clarity", -1.0f, 1.0f, 0.0f),
            new EffectParamSpec("dehaze", -1.0f, 1.0f, 0.0f)
        ]),

        ["key.chroma"] = new EffectDescriptor("key.chroma",
        [
            new EffectParamSpec("keyHue", 0.0f, 1.0f, 0.333),
            new EffectParamSpec("tolerance", 0.0f, 1.0f, 0.0f),
            new EffectParamSpec("softness", 0.0f, 1.0f, 0.5f),
            new EffectParamSpec("spill", 0.0f, 1.0f, 0.5f)
        ])
    };
}
