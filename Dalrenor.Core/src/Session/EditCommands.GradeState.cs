/*
 * Holds a colour grade as optional per-control values and converts it between three forms: the
 * "color.*" effect stack, an editGrade dictionary payload, and ColorArgs merges. A grade is loaded
 * from either an effect list or a dictionary. Apply then layers incoming ColorArgs over it, and
 * BuildStack compiles it back into a fresh ordered effect list. Colour wheels are kept as hue in
 * degrees plus amount, and become x/y pairs only inside the stack. HueAmount and Xy convert
 * between the two forms. Every number written to the stack is rounded to three decimals.
 */
using Dalrenor.Core.Editing;

namespace Dalrenor.Core.Session;

public static partial class EditCommands
{
    /// <summary>
    /// Typed view of the ColorArgs structural type: all fields are nullable
    /// by design — an absent field means "don't touch".
    /// </summary>
    private sealed partial class GradeState
    {
        public double? Tint { get; set; }
        public double? Contrast { get; set; }
        public double? Highlights { get; set; }
        public double? Shadows { get; set; }
        public double? Blacks { get; set; }
        public double? Whites { get; set; }
        /// <summary>
        /// Wheel hue is in degrees and amount is the radius of the x/y vector. When read back from
        /// a stack, hue falls in [0, 360) and amount is greater than 1e-6, or both are null.
        /// </summary>
        public double? ShadowsHue { get; set; }
        public double? ShadowsAmount { get; set; }
        public double? ShadowsLum { get; set; }
        public double? MidsHue { get; set; }
        public double? MidsAmount { get; set; }
        public double? MidsGamma { get; set; }
        public double? HighsHue { get; set; }
        public double? HighsAmount { get; set; }
        public double? HighsGain { get; set; }
        public double? Vibrance { get; set; }
        public double? Saturation { get; set; }
        /// <summary>
        /// Null means no curve block is emitted, and so does a curve whose IsIdentity is true.
        /// </summary>
        public GradeCurve? Curve { get; set; }
        public HueCurves? HueCurves { get; set; }
        /// <summary>
        /// A non-null path is the only thing that makes BuildStack emit a LUT effect. Intensity
        /// alone does not.
        /// </summary>
        public string? LutPath { get; set; }
        public double? LutIntensity { get; set; }

        /// <summary>Read the stack's "color.*" slice back into the model.</summary>
        /// <remarks>
        /// Effects of other kinds are ignored. Wheels are stored in x/y space
        /// and converted back to hue/amount here.
        /// </remarks>
        public GradeState(List<Dalrenor.Core.Models.Effect>? effects)
        {
            // A null list leaves every property null, so BuildStack on the result yields an empty
            // stack.
            if (effects == null)
                return;
            // Effects are read in list order, so if a type appears twice, the later effect's
            // parameters overwrite the earlier ones. Any type outside the cases below falls
            // through the switch untouched.
            foreach (var e in effects)
            {
                var p = e.Params;
                switch (e.Type)
                {
                    case "color.exposure":
                        if (p.TryGetValue("ev", out var ev))
                            Exposure = ev.Value;
                        break;
                    case "color.temperature":
                        if (p.TryGetValue("temperature", out var tv))
                            Temperature = tv.Value;
                        if (p.TryGetValue("tint", out var tintv))
                            Tint = tintv.Value;
                        break;
                    case "color.contrast":
                        if (p.TryGetValue("amount", out var cv))
                            Contrast = cv.Value;
                        break;
                    case "color.highlightsShadows":
                        if (p.TryGetValue("highlights", out var hv))
                            Highlights = hv.Value;
                        if (p.TryGetValue("shadows", out var shv))
                            Shadows = shv.Value;
                        break;
                    case "color.blacksWhites":
                        if (p.TryGetValue("blacks", out var blv))
                            Blacks = blv.Value;
                        if (p.TryGetValue("whites", out var whv))
                            Whites = whv.Value;
                        break;
                    case "color.vibrance":
                        if (p.TryGetValue("amount", out var vv))
                            Vibrance = vv.Value;
                        break;
                    case "color.saturation":
                        if (p.TryGetValue("amount", out var sv))
                            Saturation = sv.Value;
                        break;
                    case "color.curves":
                        // The curve is stored as one encoded string parameter. A missing parameter
                        // or a null String leaves Curve null rather than decoding an empty value.
                        if (p.TryGetValue("curve", out var cur)
                            && cur.String != null)
                            Curve = GradeCurve.Decode(cur.String);
                        break;
                    case "color.hueCurves":
                        if (p.TryGetValue("curves", out var hc)
                            && hc.String != null)
                            HueCurves = Dalrenor.Core.Editing.HueCurves.Decode(hc.String);
                        break;
                    case "color.lut":
                        // The path comes from the String side of the parameter and the intensity
                        // from the Value side. Either may be missing independently.
                        if (p.TryGetValue("path", out var lp))
                            LutPath = lp.String;
                        if (p.TryGetValue("intensity", out var li))
                            LutIntensity = li.Value;
                        break;
                    case "color.wheels":
                        // Missing or valueless x/y parameters default to 0, so a half-written
                        // wheel still decodes. The _m magnitudes go straight to ShadowsLum,
                        // MidsGamma and HighsGain without conversion.
                        double lx = 0, ly = 0, gx = 0, gy = 0, igx = 0,
                            igy = 0;
                        if (p.TryGetValue("lift_x", out var lgx)
                            && lgx.Value.HasValue)
                            lx = lgx.Value.Value;
                        if (p.TryGetValue("lift_y", out var lgy)
                            && lgy.Value.HasValue)
                            ly = lgy.Value.Value;
                        if (p.TryGetValue("lift_m", out var lgm))
                            ShadowsLum = lgm.Value;
                        // A lift vector of (0, 0) makes HueAmount return nulls, so a neutral wheel
                        // reads back as untouched. Later, Apply and BuildStack treat it the same
                        // as one that was never set.
                        var shW = HueAmount(lx, ly);
                        ShadowsHue = shW.Hue; ShadowsAmount = shW.Amount;
                        if (p.TryGetValue("gamma_x", out var ggx)
                            && ggx.Value.HasValue)
                            gx = ggx.Value.Value;
                        if (p.TryGetValue("gamma_y", out var ggy)
                            && ggy.Value.HasValue)
                            gy = ggy.Value.Value;
                        if (p.TryGetValue("gamma_m", out var ggm))
                            MidsGamma = ggm.Value;
                        var mdW = HueAmount(gx, gy);
                        MidsHue = mdW.Hue; MidsAmount = mdW.Amount;
                        if (p.TryGetValue("gain_x", out var gagx)
                            && gagx.Value.HasValue)
                            igx = gagx.Value.Value;
                        if (p.TryGetValue("gain_y", out var gagy)
                            && gagy.Value.HasValue)
                            igy = gagy.Value.Value;
                        if (p.TryGetValue("gain_m", out var gagm))
                            HighsGain = gagm.Value;
                        var hiW = HueAmount(igx, igy);
                        HighsHue = hiW.Hue; HighsAmount = hiW.Amount;
                        break;
                }
            }
        }

        /// <summary>Dict view (editGrade payload) — transparent decode, no fallback.</summary>
        public GradeState(Dictionary<string, object?> d)
        {
            // GetDouble returns null for absent keys, null values and non-numeric JSON. Each
            // missing key therefore stays untouched rather than becoming 0.
            Exposure = GetDouble(d, "exposure");
            Contrast = GetDouble(d, "contrast");
            Saturation = GetDouble(d, "saturation");
            Vibrance = GetDouble(d, "vibrance");
            Temperature = GetDouble(d, "temperature");
            Tint = GetDouble(d, "tint");
            Highlights = GetDouble(d, "highlights");
            Shadows = GetDouble(d, "shadows");
            Blacks = GetDouble(d, "blacks");
            Whites = GetDouble(d, "whites");
            ShadowsHue = GetDouble(d, "shadowsHue");
            ShadowsAmount = GetDouble(d, "shadowsAmount");
            ShadowsLum = GetDouble(d, "shadowsLum");
            MidsHue = GetDouble(d, "midsHue");
            MidsAmount = GetDouble(d, "midsAmount");
            MidsGamma = GetDouble(d, "midsGamma");
            HighsHue = GetDouble(d, "highsHue");
            HighsAmount = GetDouble(d, "highsAmount");
            HighsGain = GetDouble(d, "highsGain");

            // Each channel is an empty list when absent, so the count test below is the only
            // signal that any curve data arrived.
            var master = GetPoints(d, "masterCurve");
            var red = GetPoints(d, "redCurve");
            var green = GetPoints(d, "greenCurve");
            var blue = GetPoints(d, "blueCurve");
            // Curve is created only when at least one channel has points. Channels without points
            // stay as empty lists in that curve.
            if (master.Count > 0 || red.Count > 0 || green.Count > 0
                || blue.Count > 0)
            {
                Curve = new GradeCurve
                {
                    Master = master,
                    Red = red,
                    Green = green,
                    Blue = blue
                };
            }

            // Hue curves may arrive as an already-built dictionary or as a raw JSON object
            // element. Any other shape, such as an array or string, is ignored.
            if (d.TryGetValue("hueCurvesRaw", out var hc))
            {
                Dictionary<string, object?>? hcRoot = null;
                if (hc is Dictionary<string, object?> hd)
                    hcRoot = hd;
                else if (hc is System.Text.Json.JsonElement je
                    && je.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    try
                    {
                        // Deserialising into object-typed values leaves each value as a
                        // JsonElement, which is the form GetPoints handles. A parse failure is
                        // swallowed, hcRoot stays null, and HueCurves stays untouched.
                        hcRoot = System.Text.Json.JsonSerializer
                            .Deserialize<Dictionary<string, object?>>(
                                je.GetRawText());
                    }
                    catch { }
                }

                if (hcRoot != null)
                {
                    var hueCurves = new HueCurves
                    {
                        HueVsHue = GetPoints(hcRoot, "hueVsHue"),
                        HueVsSat = GetPoints(hcRoot, "hueVsSat"),
                        HueVsLum = GetPoints(hcRoot, "hueVsLum")
                    };
                    // An identity result is dropped, so a payload carrying only flat curves does
                    // not create a hue-curves block.
                    if (!hueCurves.IsIdentity)
                        HueCurves = hueCurves;
                }
            }

            // Same two-shape handling as the hue curves. A LUT payload that cannot be read leaves
            // LutPath and LutIntensity null.
            if (d.TryGetValue("lut", out var lut))
            {
                Dictionary<string, object?>? lutRoot = null;
                if (lut is Dictionary<string, object?> ld)
                    lutRoot = ld;
                else if (lut is System.Text.Json.JsonElement je
                    && je.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    try
                    {
                        lutRoot = System.Text.Json.JsonSerializer
                            .Deserialize<Dictionary<string, object?>>(
                                je.GetRawText());
                    }
                    catch { }
                }

                if (lutRoot != null)
                {
                    // ToString on a JsonElement of string kind yields the bare string. A key that
                    // is present with a null value gives a null path.
                    LutPath = lutRoot.TryGetValue("path", out var lp)
                        ? lp?.ToString()
                        : null;
                    // The dictionary names this value "strength" while the stack names it
                    // "intensity". Both feed LutIntensity.
                    LutIntensity = GetDouble(lutRoot, "strength");
                }
            }
        }

        private static double? GetDouble(
            Dictionary<string, object?> d,
            string key)
        {
            // A key that is present but holds null counts the same as an absent key and returns
            // null.
            if (d.TryGetValue(key, out var v) && v != null)
            {
                // A JsonElement of any non-number kind, for example the string "0.5", returns null
                // rather than being parsed.
                if (v is System.Text.Json.JsonElement je)
                {
                    if (je.ValueKind == System.Text.Json.JsonValueKind.Number)
                        return je.GetDouble();
                    return null;
                }

                // Values that are not JSON, such as boxed ints or doubles built in code, go
                // through Convert. An int 2 becomes 2.0.
                return Convert.ToDouble(v);
            }

            return null;
        }

        private static List<CurvePoint> GetPoints(
            Dictionary<string, object?> d,
            string key)
        {
            // The result is never null. An absent key or unusable value gives an empty list, and
            // the Curve test in the dictionary constructor relies on that.
            var list = new List<CurvePoint>();
            if (d.TryGetValue(key, out var val) && val != null)
            {
                System.Collections.IEnumerable? enumerable = null;
                // JSON arrays are first flattened into lists of numbers. Rows that are not arrays
                // are dropped, and non-number entries inside a row are skipped. So
                // [[0,0],[0.5,"a",0.6]] becomes [[0,0],[0.5,0.6]].
                if (val is System.Text.Json.JsonElement je
                    && je.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var rows =
                        new List<List<double>>();
                    foreach (var row in je.EnumerateArray())
                    {
                        if (row.ValueKind ==
                            System.Text.Json.JsonValueKind.Array)
                        {
                            var inner = new List<double>();
                            foreach (var num in row.EnumerateArray())
                            {
                                if (num.ValueKind ==
                                    System.Text.Json.JsonValueKind.Number)
                                {
                                    inner.Add(num.GetDouble());
                                }
                            }

                            rows.Add(inner);
                        }
                    }

                    enumerable = rows;
                }
                else if (val is System.Collections.IEnumerable plain)
                {
                    // Any other enumerable is walked directly, with each item expected to be an
                    // enumerable pair.
                    enumerable = plain;
                }

                if (enumerable != null)
                {
                    foreach (var item in enumerable)
                    {
                        // Only the first two entries of each item are used and extra entries are
                        // ignored. An item with fewer than two entries adds no point, so
                        // [[0,0],[1]] yields one point.
                        if (item is System.Collections.IEnumerable pair)
                        {
                            var enumerator = pair.GetEnumerator();
                            if (enumerator.MoveNext())
                            {
                                var xRaw = enumerator.Current;
                                double xv = 0, yv = 0;
                                if (xRaw is System.Text.Json.JsonElement jx)
                                    xv = jx.GetDouble();
                                else xv = Convert.ToDouble(xRaw);
                                // The point is added only after the y value is read. A lone x
                                // therefore never produces a point with y defaulting to 0.
                                if (enumerator.MoveNext())
                                {
                                    var yRaw = enumerator.Current;
                                    if (yRaw is System.Text.Json.JsonElement jy)
                                        yv = jy.GetDouble();
                                    else yv = Convert.ToDouble(yRaw);
                                    list.Add(new CurvePoint(xv, yv));
                                }
                            }
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// editGrade merge: an absent value means untouched, a value means
        /// set; wheels are given as hue/amount and compiled to x/y when the
        /// stack is built.
        /// </summary>
        public void Apply(ColorArgs i)
        {
            // Each scalar is overwritten only when the incoming value is present. An explicit 0
            // does set the control, while an absent value keeps whatever was loaded.
            if (i.Exposure.HasValue)
                Exposure = i.Exposure.Value;
            if (i.Temperature.HasValue)
                Temperature = i.Temperature.Value;
            if (i.Tint.HasValue)
                Tint = i.Tint.Value;
            if (i.Contrast.HasValue)
                Contrast = i.Contrast.Value;
            if (i.Highlights.HasValue)
                Highlights = i.Highlights.Value;
            if (i.Shadows.HasValue)
                Shadows = i.Shadows.Value;
            if (i.Blacks.HasValue)
                Blacks = i.Blacks.Value;
            if (i.Whites.HasValue)
                Whites = i.Whites.Value;
            if (i.ShadowsHue.HasValue)
                ShadowsHue = i.ShadowsHue.Value;
            if (i.ShadowsAmount.HasValue)
                ShadowsAmount = i.ShadowsAmount.Value;
            if (i.ShadowsLum.HasValue)
                ShadowsLum = i.ShadowsLum.Value;
            if (i.MidsHue.HasValue)
                MidsHue = i.MidsHue.Value;
            if (i.MidsAmount.HasValue)
                MidsAmount = i.MidsAmount.Value;
            if (i.MidsGamma.HasValue)
                MidsGamma = i.MidsGamma.Value;
            if (i.HighsHue.HasValue)
                HighsHue = i.HighsHue.Value;
            if (i.HighsAmount.HasValue)
                HighsAmount = i.HighsAmount.Value;
            if (i.HighsGain.HasValue)
                HighsGain = i.HighsGain.Value;
            if (i.Vibrance.HasValue)
                Vibrance = i.Vibrance.Value;
            if (i.Saturation.HasValue)
                Saturation = i.Saturation.Value;
            // Curves merge per channel. A given channel replaces that channel wholesale, and
            // channels not given keep their current points.
            if (i.MasterCurve != null || i.RedCurve != null
                || i.GreenCurve != null || i.BlueCurve != null)
            {
                // When a curve already exists, its instance is modified in place and reassigned,
                // so other references to it see the new channels.
                var next = Curve ?? new GradeCurve();
                // Each point is read as x at index 0 and y at index 1, and both are rounded to
                // three decimals. For example, [0.12345, 0.5] becomes (0.123, 0.5).
                if (i.MasterCurve != null)
                    next.Master = i.MasterCurve.Select(p =>
                        new CurvePoint(Clamp3(p[0]), Clamp3(p[1]))).ToList();
                if (i.RedCurve != null)
                    next.Red = i.RedCurve.Select(p =>
                        new CurvePoint(Clamp3(p[0]), Clamp3(p[1]))).ToList();
                if (i.GreenCurve != null)
                    next.Green = i.GreenCurve.Select(p =>
                        new CurvePoint(Clamp3(p[0]), Clamp3(p[1]))).ToList();
                if (i.BlueCurve != null)
                    next.Blue = i.BlueCurve.Select(p =>
                        new CurvePoint(Clamp3(p[0]), Clamp3(p[1]))).ToList();
                Curve = next;
            }

            // Hue curves are replaced as a whole by the compiled targets, not merged with existing
            // ones. A null or empty target list leaves them untouched.
            if (i.HueCurves != null && i.HueCurves.Count > 0)
                HueCurves = CompileHueCurves(i.HueCurves);
            if (i.Lut != null)
            {
                // A null or empty path keeps the current LUT, so Apply cannot clear a LUT path.
                if (!string.IsNullOrEmpty(i.Lut.Path))
                    LutPath = i.Lut.Path;
                // Strength is clamped to [0, 1] and then rounded, so 1.4 becomes 1 and -0.2
                // becomes 0.
                if (i.Lut.Strength.HasValue)
                    LutIntensity = Clamp3(
                        Math.Min(1, Math.Max(0, i.Lut.Strength.Value)));
            }
        }

        /// <summary>
        /// Build the pipeline stack of "color.*" effects in the order
        /// exposure → contrast → HL/Sh → blacks/whites → temperature/tint →
        /// vibrance → saturation → wheels → curves → hue-curves → LUT;
        /// untouched blocks are omitted. Values are rounded to 0.001.
        /// </summary>
        public List<Dalrenor.Core.Models.Effect> BuildStack()
        {
            // A new list is built on every call, and the properties are not changed, so calling it
            // repeatedly gives equal stacks.
            var result = new List<Dalrenor.Core.Models.Effect>();
            // Every value passes through Clamp3, which scales by 1000, rounds and scales back. For
            // example, 0.12345 becomes 123.45, rounds to 123, and ends as 0.123.
            if (Exposure.HasValue)
                result.Add(Make("color.exposure", new()
                {
                    ["ev"] = Clamp3(Exposure.Value)
                }));
            if (Contrast.HasValue)
                result.Add(Make("color.contrast", new()
                {
                    ["amount"] = Clamp3(Contrast.Value)
                }));
            // Paired controls share one effect. Setting only one of the pair still emits both,
            // with the missing one written as 0.
            if (Highlights.HasValue || Shadows.HasValue)
                result.Add(Make("color.highlightsShadows", new()
                {
                    ["highlights"] = Clamp3(Highlights ?? 0),
                    ["shadows"] = Clamp3(Shadows ?? 0)
                }));
            if (Blacks.HasValue || Whites.HasValue)
                result.Add(Make("color.blacksWhites", new()
                {
                    ["blacks"] = Clamp3(Blacks ?? 0),
                    ["whites"] = Clamp3(Whites ?? 0)
                }));
            // A missing temperature falls back to ColorTemperature.NeutralKelvin rather than 0,
            // since tint alone must not set the temperature to zero.
            if (Temperature.HasValue || Tint.HasValue)
                result.Add(Make("color.temperature", new()
                {
                    ["temperature"] = Clamp3(Temperature
                        ?? ColorTemperature.NeutralKelvin),
                    ["tint"] = Clamp3(Tint ?? 0)
                }));
            if (Vibrance.HasValue)
                result.Add(Make("color.vibrance", new()
                {
                    ["amount"] = Clamp3(Vibrance.Value)
                }));
            if (Saturation.HasValue)
                result.Add(Make("color.saturation", new()
                {
                    ["amount"] = Clamp3(Saturation.Value)
                }));
            // A single set field among the nine wheel controls emits the whole wheels effect, with
            // neutral defaults for the rest.
            bool wheel = new[]
            {
                ShadowsHue, ShadowsAmount, ShadowsLum,
                MidsHue, MidsAmount, MidsGamma,
                HighsHue, HighsAmount, HighsGain
            }.Any(x => x != null);
            if (wheel)
            {
                // Hue and amount become x/y vectors here. Hue 90 with amount 0.5 gives roughly (0,
                // 0.5), and Clamp3 rounds the tiny cosine term to 0. A missing hue counts as 0
                // degrees and a missing amount as 0.
                var (lx, ly) = Xy(ShadowsHue, ShadowsAmount);
                var (gx, gy) = Xy(MidsHue, MidsAmount);
                var (igx, igy) = Xy(HighsHue, HighsAmount);
                // The defaults are 0 for lift_m and 1 for gamma_m and gain_m.
                result.Add(Make("color.wheels", new()
                {
                    ["lift_x"] = Clamp3(lx),
                    ["lift_y"] = Clamp3(ly),
                    ["lift_m"] = Clamp3(ShadowsLum ?? 0),
                    ["gamma_x"] = Clamp3(gx),
                    ["gamma_y"] = Clamp3(gy),
                    ["gamma_m"] = Clamp3(MidsGamma ?? 1),
                    ["gain_x"] = Clamp3(igx),
                    ["gain_y"] = Clamp3(igy),
                    ["gain_m"] = Clamp3(HighsGain ?? 1)
                }));
            }

            // A null or identity curve is skipped. So is a curve whose Encoded returns null, which
            // is checked below.
            if (Curve is { IsIdentity: false })
            {
                var encoded = Curve.Encoded();
                if (encoded != null)
                    result.Add(new Dalrenor.Core.Models.Effect
                    {
                        Type = "color.curves",
                        Params = { ["curve"] =
                            new Dalrenor.Core.Models.EffectParam { String = encoded } }
                    });
            }

            if (HueCurves is { IsIdentity: false })
            {
                var enc = HueCurves.Encoded();
                if (enc != null)
                    result.Add(new Dalrenor.Core.Models.Effect
                    {
                        Type = "color.hueCurves",
                        Params = { ["curves"] =
                            new Dalrenor.Core.Models.EffectParam { String = enc } }
                    });
            }

            // Path decides emission, and intensity defaults to 1 when unset.
            if (LutPath != null)
            {
                result.Add(new Dalrenor.Core.Models.Effect
                {
                    Type = "color.lut",
                    Params = new Dictionary<string, Dalrenor.Core.Models.EffectParam>
                    {
                        ["path"] = new Dalrenor.Core.Models.EffectParam { String = LutPath },
                        ["intensity"] = new Dalrenor.Core.Models.EffectParam
                        {
                            Value = Clamp3(LutIntensity ?? 1)
                        }
                    }
                });
            }

            return result;
        }

        /// <summary>3 decimal places — same rounding as the grade reducer.</summary>
        private static double Clamp3(double v) => Math.Round(v * 1000) / 1000;

        /// <summary>
        /// Wraps each number as the Value of a parameter, writing into the Params dictionary the
        /// new Effect already holds. Keys come out in the dictionary's own enumeration order.
        /// </summary>
        private static Dalrenor.Core.Models.Effect Make(
            string type,
            Dictionary<string, double> p)
        {
            var e = new Dalrenor.Core.Models.Effect { Type = type };
            foreach (var kv in p)
            {
                e.Params[kv.Key] = new Dalrenor.Core.Models.EffectParam { Value = kv.Value };
            }

            return e;
        }
        /// <summary>
        /// Converts a wheel's x/y vector to hue and amount. Atan2 gives the angle in radians, which
        /// becomes degrees folded into [0, 360). For example, (-0.5, -0.5) gives -135 degrees,
        /// which becomes 225 with amount of about 0.707.
        /// </summary>
        private static (double? Hue, double? Amount) HueAmount(double x, double y)
        {
            var len = Math.Sqrt(x * x + y * y);
            // Vectors shorter than 1e-6 have no meaningful angle, so they return (null, null)
            // instead of hue 0.
            if (len > 1e-6)
            {
                var rad = Math.Atan2(y, x);
                var deg = rad * 180 / Math.PI;
                if (deg < 0)
                    deg += 360;
                return (deg, len);
            }

            return (null, null);
        }

        /// <summary>
        /// Reverses HueAmount by scaling cos and sin of the hue angle by the amount. For example,
        /// hue 225 with amount 0.707 gives about (-0.5, -0.5). A null hue or amount counts as 0.
        /// </summary>
        private static (double X, double Y) Xy(
            double? hue,
            double? amount)
        {
            var rad = (hue ?? 0) * Math.PI / 180;
            var len = amount ?? 0;
            return (len * Math.Cos(rad), len * Math.Sin(rad));
        }

        // hue compiler: per-target channel curves on the hue axis

        private static HueCurves CompileHueCurves(List<HueTargetInput> targets)
        {
            // One key list is kept per channel. A target adds a key only to the channels it
            // actually changes.
            var hh = new List<CurvePoint>();
            var hs = new List<CurvePoint>();
            var hl = new List<CurvePoint>();
            foreach (var t in targets)
            {
                // Target hue in degrees is scaled to a 0..1 position and wrapped. For example, 390
                // gives 0.0833 and -30 gives 0.9167.
                var c = WrapHue01(t.TargetHue / 360.0);
                // Hue shift is clamped to ±30 degrees and mapped around the neutral 0.5, so +15
                // becomes 0.75 and -30 becomes 0. Shifts within 1e-6 of zero add nothing.
                if (t.HueShift.HasValue
                    && Math.Abs(t.HueShift.Value) > 1e-6)
                    AddGradeKey(
                        hh,
                        c,
                        0.5 + Math.Max(-30, Math.Min(30, t.HueShift.Value)) / 60);
                // Saturation scale is clamped to [0, 2], and 1 is neutral. A scale of 1.5 maps to
                // 0.75, 0 maps to 0 and 2 maps to 1.
                if (t.SatScale.HasValue && Math.Abs(t.SatScale.Value - 1) > 1e-6)
                    AddGradeKey(
                        hs,
                        c,
                        0.5 + (Math.Max(0, Math.Min(2, t.SatScale.Value)) - 1) / 2);
                // Luminance shift is clamped to ±0.5 and offset by 0.5, so 0.2 becomes 0.7.
                if (t.LumShift.HasValue && Math.Abs(t.LumShift.Value) > 1e-6)
                    AddGradeKey(
                        hl,
                        c,
                        0.5 + Math.Max(-0.5, Math.Min(0.5, t.LumShift.Value)));
            }

            // Each channel's keys pass through PinGradeEndpoints before they go into the result. A
            // channel with no keys still gets a list from that call.
            return new HueCurves
            {
                HueVsHue = PinGradeEndpoints(hh),
                HueVsSat = PinGradeEndpoints(hs),
                HueVsLum = PinGradeEndpoints(hl)
            };
        }

        /// <summary>
        /// The C# % operator keeps the sign of the dividend, so -0.25 % 1 is -0.25. The negative
        /// branch adds 1 to give 0.75. Whole numbers such as 1.0 wrap to 0.
        /// </summary>
        internal static double WrapHue01(double v)
        {
            var m = v % 1;
            return m < 0 ? m + 1 : m;
        }
    }
}
