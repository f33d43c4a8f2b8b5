using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

public sealed class Transform
{
    /// <summary>Center X of the displayed image, normalized 0–1 of the frame
    /// (0.5 = horizontal center).</summary>
    [JsonPropertyName("centerX")]
    public double CenterX { get; set; } = 0.5;

    /// <summary>Center Y of the displayed image, normalized 0–1 (0.5 = vertical
    /// center). See CenterX.</summary>
    [JsonPropertyName("centerY")]
    public double CenterY { get; set; } = 0.5;
    [JsonPropertyName("width")]
    public double Width { get; set; } = 1.0;
    [JsonPropertyName("height")]
    public double Height { get; set; } = 1.0;

    [JsonPropertyName("rotation")]
    public double Rotation { get; set; } = 0.0;

    [JsonPropertyName("flipHorizontal")]
    public bool FlipHorizontal { get; set; }

    [JsonPropertyName("flipVertical")]
    public bool FlipVertical { get; set; }

    /// <summary>CenterX/CenterY back as a top-left position.
    /// Not serialized: pure derived presentation of CenterX/CenterY/Width/Height.</summary>
    [JsonIgnore]
    public (double X, double Y) TopLeft =>
        (CenterX - Width / 2.0, CenterY - Height / 2.0);

    [JsonIgnore]
    public (double X, double Y) Center => (CenterX, CenterY);

    /// <summary>Builds a Transform from a top-left position + size.</summary>
    public static Transform FromTopLeft(double x, double y, double width, double height) => new()
    {
        CenterX = x + width / 2.0,
        CenterY = y + height / 2.0,
        Width = width,
        Height = height,
    };

    /// <summary>
    /// The fallbacks match the property initializers: width and height 1, centers 0.5, rotation 0.
    /// A key that is present but not a number makes TryGetDouble throw, so only absent keys fall
    /// back.
    /// </summary>
    public static Transform FromJsonElement(JsonElement el)
    {
        // MIGRATION: older files carry `x`/`y` instead of `centerX`/`centerY`;
        // those keys are read only when the center keys are missing.
        double width = el.TryGetProperty("width", out var w) && w.TryGetDouble(out var wVal) ? wVal : 1.0;
        // Width and height are read before the center because the older x/y branches below use
        // them.
        double height = el.TryGetProperty("height", out var h) && h.TryGetDouble(out var hVal) ? hVal : 1.0;
        double centerX = 0.5, centerY = 0.5;
        if (el.TryGetProperty("centerX", out var cy) && cy.TryGetDouble(out var cyVal)) centerX = cyVal;
        else if (el.TryGetProperty("x", out var fx) && fx.TryGetDouble(out var fxVal)) centerX = fxVal + width / 2.0;
        if (el.TryGetProperty("centerY", out var cyy) && cyy.TryGetDouble(out var cyyVal)) centerY = cyyVal;
        else if (el.TryGetProperty("y", out var fy) && fy.TryGetDouble(out var fyVal)) centerY = fyVal + height / 2.0;
        // A flip is set only by a JSON true literal. Absent, false, or the string "true" all read
        // as unflipped.
        return new()
        {
            CenterX = centerX,
            CenterY = centerY,
            Width = width,
            Height = height,
            Rotation = el.TryGetProperty("rotation", out var r)       && r.TryGetDouble(out var rVal)      ? rVal : 0,
            FlipHorizontal = el.TryGetProperty("flipHorizontal", out var fh) && fh.ValueKind == JsonValueKind.True,
            FlipVertical = el.TryGetProperty("flipVertical", out var fv) && fv.ValueKind == JsonValueKind.True,
        };
    }

    /// <summary>
    /// Every member is a value type, so this copy is fully independent.
    /// </summary>
    public Transform Clone() => new()
    {
        CenterX = CenterX, CenterY = CenterY,
        Width = Width, Height = Height,
        Rotation = Rotation,
        FlipHorizontal = FlipHorizontal, FlipVertical = FlipVertical,
    };
}
