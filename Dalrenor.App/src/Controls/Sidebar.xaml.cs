/*
 * Builds the numeric-field settings for the inspector's editing boxes and applies them to those
 * boxes. Each static property constructs a fresh UnitFieldSpec with a unit suffix, Minimum and
 * Maximum limits, a step, a decimal count, a units-per-pixel ratio and a default.
 * InitializeFieldSpecs assigns one of these to the Spec property of every box. The properties are
 * expression-bodied with new(), so every read yields a separate object, and boxes fed by the same
 * property never share an instance.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Ui;
using Windows.System;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl : UserControl
{
    /// <summary>
    /// Position runs from -8192 to 16384 pixels, a wider reach on the positive side; Step 1 with
    /// Decimals 0 keeps values whole, and UnitsPerPixel 1 maps one pixel to one unit.
    /// </summary>
    private static UnitFieldSpec CenterSpec => new()
    {
        Unit = " px", Minimum = -8192, Maximum = 16384, Step = 1, Decimals = 0,
        UnitsPerPixel = 1, Default = 0,
    };
    private static UnitFieldSpec RotationSpec => new()
    {
        Unit = "°", Minimum = -360, Maximum = 360, Step = 1, Decimals = 0,
        UnitsPerPixel = 0.5, Default = 0,
    };
    /// <summary>
    /// Speed is a multiplier from 0.25× to 4× with default 1×; the 0.05 step needs two decimals to
    /// show values such as 1.05, and at 0.02 units per pixel one step spans 2.5 pixels.
    /// </summary>
    private static UnitFieldSpec SpeedSpec => new()
    {
        Unit = "×", Minimum = 0.25, Maximum = 4, Step = 0.05, Decimals = 2,
        UnitsPerPixel = 0.02, Default = 1,
    };
    private static UnitFieldSpec CropSpec => new()
    {
        Unit = "%", Minimum = 0, Maximum = 100, Step = 1, Decimals = 0,
        UnitsPerPixel = 0.5, Default = 0,
    };
    private static UnitFieldSpec ExposureSpec => new()
    {
        Unit = " EV", Minimum = -3, Maximum = 3, Step = 0.05, Decimals = 2,
        UnitsPerPixel = 0.02, Default = 0,
    };
    /// <summary>
    /// Specs that leave Unit unset, like contrast, saturation, tint, the tone, vibrance, lift,
    /// gamma, gain and LUT intensity ones, keep whatever Unit UnitFieldSpec has by default.
    /// </summary>
    private static UnitFieldSpec ContrastSpec => new()
    {
        Minimum = 0.5, Maximum = 1.5, Step = 0.01, Decimals = 2,
        UnitsPerPixel = 0.01, Default = 1,
    };
    private static UnitFieldSpec SaturationSpec => new()
    {
        Minimum = 0, Maximum = 2, Step = 0.05, Decimals = 2,
        UnitsPerPixel = 0.02, Default = 1,
    };
    /// <summary>
    /// The default is taken from ColorTemperature.NeutralKelvin instead of a literal; with Step 50
    /// and UnitsPerPixel 10, one step corresponds to 5 pixels.
    /// </summary>
    private static UnitFieldSpec TemperatureSpec => new()
    {
        Unit = " K", Minimum = 2000, Maximum = 11000, Step = 50, Decimals = 0,
        UnitsPerPixel = 10, Default = ColorTemperature.NeutralKelvin,
    };
    private static UnitFieldSpec TintSpec => new()
    {
        Minimum = -100, Maximum = 100, Step = 1, Decimals = 0,
        UnitsPerPixel = 0.5, Default = 0,
    };
    /// <summary>
    /// Highlights, shadows, blacks and whites all use this -1 to 1 range around 0; at 0.005 per
    /// pixel the full span of 2 covers 400 pixels.
    /// </summary>
    private static UnitFieldSpec ToneSpec => new()
    {
        Minimum = -1, Maximum = 1, Step = 0.01, Decimals = 2,
        UnitsPerPixel = 0.005, Default = 0,
    };
    private static UnitFieldSpec VibranceSpec => new()
    {
        Minimum = -1, Maximum = 1, Step = 0.01, Decimals = 2,
        UnitsPerPixel = 0.005, Default = 0,
    };
    private static UnitFieldSpec LiftMSpec => new()
    {
        Minimum = -0.5, Maximum = 0.5, Step = 0.01, Decimals = 2,
        UnitsPerPixel = 0.005, Default = 0,
    };
    private static UnitFieldSpec GammaMSpec => new()
    {
        Minimum = 0.5, Maximum = 2, Step = 0.01, Decimals = 2,
        UnitsPerPixel = 0.01, Default = 1,
    };
    private static UnitFieldSpec GainMSpec => new()
    {
        Minimum = 0.5, Maximum = 1.5, Step = 0.01, Decimals = 2,
        UnitsPerPixel = 0.01, Default = 1,
    };
    private static UnitFieldSpec LutIntensitySpec => new()
    {
        Minimum = 0, Maximum = 1, Step = 0.05, Decimals = 2,
        UnitsPerPixel = 0.01, Default = 1,
    };
    /// <summary>
    /// One decimal matches the 0.5 dB step, so values such as -2.5 display exactly, within -60 to
    /// +15 dB and a default of 0.
    /// </summary>
    private static UnitFieldSpec VolumeDbSpec => new()
    {
        Unit = " dB", Minimum = -60, Maximum = 15, Step = 0.5, Decimals = 1,
        UnitsPerPixel = 0.2, Default = 0,
    };
    private static UnitFieldSpec FadeSpec => new()
    {
        Unit = " s", Minimum = 0, Maximum = 60, Step = 0.05, Decimals = 2,
        UnitsPerPixel = 0.02, Default = 0,
    };
    /// <summary>
    /// Counted in whole frames from 1 to 60, with a default of 6.
    /// </summary>
    private static UnitFieldSpec PerWordSpec => new()
    {
        Unit = " fr", Minimum = 1, Maximum = 60, Step = 1, Decimals = 0,
        UnitsPerPixel = 0.5, Default = 6,
    };

    /// <summary>
    /// Each assignment is independent of the others, so the order here only groups the boxes by
    /// inspector section.
    /// </summary>
    private void InitializeFieldSpecs()
    {
        StartBox.Spec = StartSpec;
        DurationBox.Spec = DurationSpec;
        OpacityBox.Spec = OpacitySpec;
        ScaleBox.Spec = ScaleSpec;

        // X and Y each read CenterSpec, so they get two distinct instances with identical
        // settings.
        PosXBox.Spec = CenterSpec;
        PosYBox.Spec = CenterSpec;
        RotBox.Spec = RotationSpec;

        SpeedBox.Spec = SpeedSpec;

        // All four crop edges take 0 to 100 percent with a default of 0.
        CropLBox.Spec = CropSpec;
        CropTBox.Spec = CropSpec;
        CropRBox.Spec = CropSpec;
        CropBBox.Spec = CropSpec;

        GradeExposureBox.Spec = ExposureSpec;
        GradeContrastBox.Spec = ContrastSpec;
        GradeSaturationBox.Spec = SaturationSpec;
        GradeTemperatureBox.Spec = TemperatureSpec;
        GradeTintBox.Spec = TintSpec;
        GradeHighlightsBox.Spec = ToneSpec;
        GradeShadowsBox.Spec = ToneSpec;
        GradeBlacksBox.Spec = ToneSpec;
        GradeWhitesBox.Spec = ToneSpec;
        GradeVibranceBox.Spec = VibranceSpec;
        GradeLiftMBox.Spec = LiftMSpec;
        GradeGammaMBox.Spec = GammaMSpec;
        GradeGainMBox.Spec = GainMSpec;
        GradeLutIntensityBox.Spec = LutIntensitySpec;

        VolumeDbBox.Spec = VolumeDbSpec;
        FadeInBox.Spec = FadeSpec;
        FadeOutBox.Spec = FadeSpec;
        // Audio and video fades use the same values, 0 to 60 seconds in 0.05 s steps, each box
        // with its own instance.
        VideoFadeInBox.Spec = FadeSpec;
        VideoFadeOutBox.Spec = FadeSpec;

        TextAnimPerWordBox.Spec = PerWordSpec;
    }
}
