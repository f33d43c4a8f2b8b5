using System.Globalization;

namespace Dalrenor.Core.Ui;

/// <summary>Unit-aware parsing, formatting, and drag math for numeric controls.</summary>
public sealed record UnitFieldSpec
{
    public string Unit { get; init; } = "";
    public double Minimum { get; init; } = double.NegativeInfinity;
    public double Maximum { get; init; } = double.PositiveInfinity;
    public double Step { get; init; } = 1;
    public int Decimals { get; init; }
    public double UnitsPerPixel { get; init; } = 1;
    public double FineDivisor { get; init; } = 10;
    public double Default { get; init; }

    /// <summary>
    /// Percent sticks to the number ("50%"); other units get a space ("12 px").
    /// </summary>
    public string UnitSeparator => Unit == "%" ? "" : " ";

    public string Format(double value)
    {
        // Rounds first so the output matches the stored precision; negative Decimals are treated
        // as zero.
        string number = Round(value).ToString("F" + Math.Max(0, Decimals), CultureInfo.InvariantCulture);
        return Unit.Length == 0 ? number : number + UnitSeparator + Unit;
    }

    public string FormatEditable(double value)
        => Round(value).ToString("F" + Math.Max(0, Decimals), CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses an invariant-culture number with an optional trailing Unit (case-insensitive)
    /// and optional percent signs.
    /// </summary>
    public bool TryParse(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string normalized = text.Trim();

        // Unit suffix is matched case-insensitively before the number is parsed.
        if (Unit.Length > 0 && normalized.EndsWith(Unit, StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^Unit.Length];

        // Percent signs are stripped even when Unit is not "%", so "50%" parses for any field.
        normalized = normalized.TrimEnd().TrimEnd('%').Trim();
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            return false;
        // NaN and infinity are rejected here, so accepted values are finite and already rounded
        // and clamped.
        if (double.IsNaN(parsed) || double.IsInfinity(parsed)) return false;

        value = Clamp(Round(parsed));
        return true;
    }

    public double Clamp(double value) => Math.Clamp(value, Minimum, Maximum);

    /// <summary>Quantizes relative to Minimum, so finite non-zero minima are respected.</summary>
    public double Quantize(double value) => Quantize(value, Step);

    /// <summary>Quantizes with an explicitly chosen step.</summary>
    public double Quantize(double value, double step)
    {
        // A zero, negative or NaN step only rounds to Decimals.
        if (step <= 0 || double.IsNaN(step)) return Round(value);
        double minimum = double.IsFinite(Minimum) ? Minimum : 0;
        // Steps count from Minimum, e.g. Minimum 1, Step 2: 4 becomes 1 + round(1.5)*2 = 5; with
        // no finite minimum the grid starts at 0.
        double quantized = minimum + Math.Round((value - minimum) / step, MidpointRounding.AwayFromZero) * step;
        return Round(quantized);
    }

    /// <summary>The step for a normal or a fine interaction.</summary>
    public double EffectiveStep(bool fine) => fine ? Step / Math.Max(1, FineDivisor) : Step;

    /// <summary>Drag scrub: positive pixels increase the value by UnitsPerPixel.</summary>
    public double Scrub(double start, double deltaPixels, bool fine = false)
    {
        // Fine drags move FineDivisor times slower and snap to the finer step; Step 1,
        // UnitsPerPixel 1, divisor 10: 5 pixels adds 0.5.
        double scale = UnitsPerPixel / (fine ? Math.Max(1, FineDivisor) : 1);
        return Clamp(Quantize(start + deltaPixels * scale, EffectiveStep(fine)));
    }

    /// <summary>Increment or decrement by a number of steps.</summary>
    public double Nudge(double current, int steps, bool fine = false)
    {
        double step = EffectiveStep(fine);
        return Clamp(Quantize(current + steps * step, step));
    }

    // Default comparison uses the field's displayed precision rather than exact equality.
    public bool DiffersFromDefault(double value)
        => Math.Abs(Round(value) - Round(Default)) > Epsilon;

    private double Round(double value) => Math.Round(value, Math.Clamp(Decimals, 0, 15), MidpointRounding.AwayFromZero);
    /// <summary>
    /// Half a unit in the last shown decimal, so values that display the same compare as equal to
    /// Default.
    /// </summary>
    private double Epsilon => Math.Pow(10, -Math.Clamp(Decimals, 0, 15)) / 2;
}
