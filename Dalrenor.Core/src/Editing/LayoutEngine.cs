/*
 * Maps layout presets to and from their snake_case names, holds each preset's slots as normalized
 * rectangles, and turns a slot plus source and canvas sizes into a Transform and Crop. Place finds
 * the slot, parses the fit mode and resolves the anchor, then hands off to PlaceInRect. For
 * "fill", PlaceInRect uses CropFittingAspect and stretches the transform so the kept region covers
 * the slot; for "fit", it uses MediaCanvasAspect to letterbox inside the slot. Slot lists are
 * built once as static fields and the same instances are returned on every call. FitTransform
 * separately gives a whole-frame scale that keeps the source's aspect.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

/// <summary>
/// Normalized rectangle on the timeline (0–1 of width/height).
/// </summary>
public readonly record struct LayoutRect(double X, double Y, double W, double H);

/// <summary>
/// One slot in a layout preset.
/// </summary>
public sealed record LayoutSlot(string Name, LayoutRect Rect, int Z = 0);

/// <summary>
/// Layout preset names and slot geometry.
/// </summary>
public static class LayoutEngine
{
    /// <summary>
    /// The order here is the order ParseKind searches in and the order of names in its error
    /// message.
    /// </summary>
    public static readonly IReadOnlyList<LayoutKind> AllKinds =
    [
        LayoutKind.Full,
        LayoutKind.SideBySide,
        LayoutKind.TopBottom,
        LayoutKind.PipBottomRight,
        LayoutKind.PipBottomLeft,
        LayoutKind.PipTopRight,
        LayoutKind.PipTopLeft,
        LayoutKind.Grid2x2,
        LayoutKind.MainSidebar,
        LayoutKind.ThreeUp,
    ];

    /// <summary>
    /// Keys are matched ordinally, so case must match exactly. Values are fractions of the spare
    /// space on each axis: (0, 0) pins to the top-left and (1, 1) to the bottom-right.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (double X, double Y)> Anchors =
        new Dictionary<string, (double, double)>(StringComparer.Ordinal)
        {
            ["center"] = (0.5, 0.5),
            ["top"] = (0.5, 0),
            ["bottom"] = (0.5, 1),
            ["left"] = (0, 0.5),
            ["right"] = (1, 0.5),
            ["top_left"] = (0, 0),
            ["top_right"] = (1, 0),
            ["bottom_left"] = (0, 1),
            ["bottom_right"] = (1, 1),
        };

    /// <summary>
    /// Any enum value without a branch here, such as an integer cast to LayoutKind, throws instead
    /// of returning a name.
    /// </summary>
    public static string RawValue(LayoutKind kind) => kind switch
    {
        LayoutKind.Full => "full",
        LayoutKind.SideBySide => "side_by_side",
        LayoutKind.TopBottom => "top_bottom",
        LayoutKind.PipBottomRight => "pip_bottom_right",
        LayoutKind.PipBottomLeft => "pip_bottom_left",
        LayoutKind.PipTopRight => "pip_top_right",
        LayoutKind.PipTopLeft => "pip_top_left",
        LayoutKind.Grid2x2 => "grid_2x2",
        LayoutKind.MainSidebar => "main_sidebar",
        LayoutKind.ThreeUp => "three_up",
        _ => throw new ArgumentException($"unknown layout '{kind}'"),
    };

    /// <summary>
    /// Does an exact, case-sensitive linear match against RawValue; a null or unmatched string
    /// falls through to the exception, which lists every valid name.
    /// </summary>
    public static LayoutKind ParseKind(string raw)
    {
        foreach (var k in AllKinds)
            if (RawValue(k) == raw) return k;
        throw new ArgumentException(
            $"unknown layout '{raw}'. Valid: " +
            string.Join(", ", AllKinds.Select(RawValue)));
    }

    private static readonly IReadOnlyList<LayoutSlot> FullSlots =
    [
        new("main", new LayoutRect(0, 0, 1, 1)),
    ];

    private static readonly IReadOnlyList<LayoutSlot> SideBySideSlots =
    [
        new("left", new LayoutRect(0, 0, 0.5, 1)),
        new("right", new LayoutRect(0.5, 0, 0.5, 1)),
    ];

    private static readonly IReadOnlyList<LayoutSlot> TopBottomSlots =
    [
        new("top", new LayoutRect(0, 0, 1, 0.5)),
        new("bottom", new LayoutRect(0, 0.5, 1, 0.5)),
    ];

    /// <summary>
    /// PipInset is the inset's width and height as a fraction of the canvas, and PipMargin is its
    /// gap from the nearest edges. For bottom-right, x = 1 - 0.28 - 0.035 = 0.685, so the inset
    /// ends at 0.965 and leaves the same 0.035 margin.
    /// </summary>
    private const double PipInset = 0.28;
    private const double PipMargin = 0.035;

    private static readonly IReadOnlyList<LayoutSlot> PipBottomRightSlots =
        Pip(1 - PipInset - PipMargin, 1 - PipInset - PipMargin);

    private static readonly IReadOnlyList<LayoutSlot> PipBottomLeftSlots =
        Pip(PipMargin, 1 - PipInset - PipMargin);

    private static readonly IReadOnlyList<LayoutSlot> PipTopRightSlots =
        Pip(1 - PipInset - PipMargin, PipMargin);

    private static readonly IReadOnlyList<LayoutSlot> PipTopLeftSlots =
        Pip(PipMargin, PipMargin);

    private static readonly IReadOnlyList<LayoutSlot> Grid2x2Slots =
    [
        new("top_left", new LayoutRect(0, 0, 0.5, 0.5)),
        new("top_right", new LayoutRect(0.5, 0, 0.5, 0.5)),
        new("bottom_left", new LayoutRect(0, 0.5, 0.5, 0.5)),
        new("bottom_right", new LayoutRect(0.5, 0.5, 0.5, 0.5)),
    ];

    private static readonly IReadOnlyList<LayoutSlot> MainSidebarSlots =
    [
        new("main", new LayoutRect(0, 0, 0.7, 1)),
        new("sidebar", new LayoutRect(0.7, 0, 0.3, 1)),
    ];

    /// <summary>
    /// The right slot starts at two thirds, so the three slots together span the full width up to
    /// floating-point rounding.
    /// </summary>
    private static IReadOnlyList<LayoutSlot> BuildThreeUp()
    {
        const double third = 1.0 / 3.0;
        return
        [
            new("left", new LayoutRect(0, 0, third, 1)),
            new("center", new LayoutRect(third, 0, third, 1)),
            new("right", new LayoutRect(third * 2, 0, third, 1)),
        ];
    }

    private static readonly IReadOnlyList<LayoutSlot> ThreeUpSlots = BuildThreeUp();

    /// <summary>
    /// The main slot covers the whole frame at Z 0, and the inset sits above it at Z 1.
    /// </summary>
    private static LayoutSlot[] Pip(double insetX, double insetY) =>
    [
        new("main", new LayoutRect(0, 0, 1, 1)),
        new("inset", new LayoutRect(insetX, insetY, PipInset, PipInset), 1),
    ];

    /// <summary>
    /// Unlisted enum values throw, matching RawValue.
    /// </summary>
    public static IReadOnlyList<LayoutSlot> Slots(LayoutKind kind) => kind switch
    {
        LayoutKind.Full => FullSlots,
        LayoutKind.SideBySide => SideBySideSlots,
        LayoutKind.TopBottom => TopBottomSlots,
        LayoutKind.PipBottomRight => PipBottomRightSlots,
        LayoutKind.PipBottomLeft => PipBottomLeftSlots,
        LayoutKind.PipTopRight => PipTopRightSlots,
        LayoutKind.PipTopLeft => PipTopLeftSlots,
        LayoutKind.Grid2x2 => Grid2x2Slots,
        LayoutKind.MainSidebar => MainSidebarSlots,
        LayoutKind.ThreeUp => ThreeUpSlots,
        _ => throw new ArgumentException($"unknown layout '{kind}'"),
    };

    /// <summary>
    /// Builds a new list on each call, with names in the preset's slot order.
    /// </summary>
    public static IReadOnlyList<string> SlotNames(LayoutKind kind) =>
        Slots(kind).Select(s => s.Name).ToList();

    /// <summary>
    /// Starts from center, lets a named anchor replace both axes, then lets anchorX or anchorY
    /// override a single axis. For example, "top" with anchorX 0.2 gives (0.2, 0). Named anchors
    /// outside the table, and overrides below 0 or above 1, throw.
    /// </summary>
    public static (double X, double Y) ResolveAnchor(string? anchor, double? anchorX, double? anchorY)
    {
        var a = Anchors["center"];
        if (anchor is not null)
        {
            if (!Anchors.TryGetValue(anchor, out var named))
            {
                // Sorting the keys keeps the error text stable whatever the dictionary's
                // enumeration order.
                var keys = string.Join(", ", Anchors.Keys.OrderBy(k => k, StringComparer.Ordinal));
                throw new ArgumentException(
                    $"invalid anchor '{anchor}'. Valid: {keys}, or anchorX/anchorY for in-between values.");
            }
            a = named;
        }
        if (anchorX is { } x)
        {
            if (x is < 0 or > 1)
                throw new ArgumentException($"anchorX must be between 0 and 1 (got {x})");
        }
        if (anchorY is { } y)
        {
            if (y is < 0 or > 1)
                throw new ArgumentException($"anchorY must be between 0 and 1 (got {y})");
        }
        return (anchorX ?? a.X, anchorY ?? a.Y);
    }

    /// <summary>
    /// Rect for a preset slot with fill/fit placement.
    /// </summary>
    public static (Transform Transform, Crop Crop) Place(
        LayoutKind kind,
        string slot,
        double sourceW,
        double sourceH,
        int canvasW,
        int canvasH,
        string fit = "fill",
        string? anchor = null,
        double? anchorX = null,
        double? anchorY = null)
    {
        // Checks run in order: slot, then fit, then anchor. An input with several errors reports
        // only the first one.
        var slots = Slots(kind);
        var entry = slots.FirstOrDefault(x => x.Name == slot);
        if (entry is null)
        {
            var names = string.Join(", ", slots.Select(x => x.Name));
            throw new ArgumentException(
                $"'{slot}' is not a slot of layout '{RawValue(kind)}'. Slots: {names}");
        }
        var parsedFit = ParseFit(fit);
        var (ax, ay) = ResolveAnchor(anchor, anchorX, anchorY);
        return PlaceInRect(entry.Rect, parsedFit, sourceW, sourceH, canvasW, canvasH, ax, ay);
    }

    /// <summary>
    /// Place natural media in a normalized rect with fill strategy.
    /// </summary>
    public static (Transform Transform, Crop Crop) PlaceInRect(
        LayoutRect rect,
        LayoutFit fit,
        double sourceW,
        double sourceH,
        int canvasW,
        int canvasH,
        double anchorX = 0.5,
        double anchorY = 0.5)
    {
        // Math.Max guards against division by zero when canvasH is 0. targetPixelAspect is the
        // slot's shape in pixels: a 0.5×1 slot on 1920×1080 gives 0.5 × 1.778 ≈ 0.889.
        var canvasAspect = (double)canvasW / Math.Max(1, canvasH);
        var targetPixelAspect = rect.H > 0
            ? (rect.W / rect.H) * canvasAspect
            : canvasAspect;

        if (fit == LayoutFit.Fill)
        {
            // The transform covers the whole source, so the cropped margins fall outside the rect.
            // With keptW 0.5 and rect.W 0.5, scaleW is 1 and left is rect.X - crop.Left, so the
            // kept part starts exactly at rect.X.
            var crop = CropFittingAspect(sourceW, sourceH, targetPixelAspect, anchorX, anchorY);
            var keptW = Math.Max(0, 1 - crop.Left - crop.Right);
            var keptH = Math.Max(0, 1 - crop.Top - crop.Bottom);
            // If nothing is left after cropping, dividing by the kept size is impossible, so the
            // source is placed straight into the rect.
            if (keptW <= 0 || keptH <= 0)
                return (Transform.FromTopLeft(rect.X, rect.Y, rect.W, rect.H), crop);
            var scaleW = rect.W / keptW;
            var scaleH = rect.H / keptH;
            var left = rect.X - crop.Left * scaleW;
            var top = rect.Y - crop.Top * scaleH;
            return (Transform.FromTopLeft(left, top, scaleW, scaleH), crop);
        }

        // ar is the source aspect relative to the canvas, so in normalized units width = ar ×
        // height. Without a usable ar, the media fills the rect with no crop.
        if (MediaCanvasAspect(sourceW, sourceH, canvasW, canvasH) is not { } ar || ar <= 0)
            return (Transform.FromTopLeft(rect.X, rect.Y, rect.W, rect.H), new Crop());

        double w, h;
        // Picks the dimension that limits the size. With ar 1 in a 0.5×1 rect, 1 × 1 > 0.5, so w =
        // 0.5 and h = 0.5.
        if (ar * rect.H <= rect.W)
        {
            h = rect.H;
            w = ar * rect.H;
        }
        else
        {
            w = rect.W;
            h = rect.W / ar;
        }

        // Anchors split the leftover space: 0 puts the media flush left or top, 1 flush right or
        // bottom, and 0.5 centers it.
        var ax = Math.Clamp(anchorX, 0, 1);
        var ay = Math.Clamp(anchorY, 0, 1);
        var fitLeft = rect.X + (rect.W - w) * ax;
        var fitTop = rect.Y + (rect.H - h) * ay;
        return (Transform.FromTopLeft(fitLeft, fitTop, w, h), new Crop());
    }

    private const double AspectTolerance = 0.0001;

    /// <summary>
    /// Crop to respect target pixel aspect without exceeding crop limits.
    /// </summary>
    public static Crop CropFittingAspect(
        double sourceW,
        double sourceH,
        double targetPixelAspect,
        double anchorX = 0.5,
        double anchorY = 0.5)
    {
        // Missing or non-positive sizes produce no crop rather than an error.
        if (sourceW <= 0 || sourceH <= 0 || targetPixelAspect <= 0)
            return new Crop();
        var sourceAspect = sourceW / sourceH;
        if (Math.Abs(sourceAspect - targetPixelAspect) < AspectTolerance)
            return new Crop();

        var ax = Math.Clamp(anchorX, 0, 1);
        var ay = Math.Clamp(anchorY, 0, 1);

        // A source wider than the target loses width from its sides. A 16:9 source (1.778) into
        // 1:1 gives taken = 1 - 1/1.778 = 0.4375, split 0.21875 per side at anchor 0.5. Anchor 0
        // removes it all from the right.
        if (sourceAspect > targetPixelAspect)
        {
            var taken = 1 - (targetPixelAspect / sourceAspect);
            var left = taken * ax;
            return new Crop { Left = left, Right = taken - left };
        }
        else
        {
            // A source taller than the target is cropped top and bottom instead, with ay splitting
            // the removed fraction.
            var taken = 1 - (sourceAspect / targetPixelAspect);
            var top = taken * ay;
            return new Crop { Top = top, Bottom = taken - top };
        }
    }

    /// <summary>
    /// Whole-frame scale carrying a source aspect onto a timeline canvas.
    /// </summary>
    public static double? MediaCanvasAspect(double sourceW, double sourceH, int canvasW, int canvasH)
    {
        // Returns the source aspect divided by the canvas aspect, where 1 means the shapes match.
        // A 1920×1080 source on a 1080×1080 canvas gives ≈ 1.778. Any non-positive size gives
        // null.
        if (sourceW <= 0 || sourceH <= 0 || canvasW <= 0 || canvasH <= 0) return null;
        var canvasAspect = (double)canvasW / canvasH;
        return (sourceW / sourceH) / canvasAspect;
    }

    public static double? MediaCanvasAspect(MediaManifestEntry? entry, int canvasW, int canvasH)
    {
        // Both source dimensions must be known, and a null entry also yields null.
        if (entry?.SourceWidth is not { } w || entry.SourceHeight is not { } h)
            return null;
        return MediaCanvasAspect(w, h, canvasW, canvasH);
    }

    private const double FitAspectTolerance = 0.02;

    /// <summary>
    /// Whole-frame scale that preserves the source aspect on the timeline canvas —
    /// a 2:1 (or 16:9) source into a 1:1 canvas becomes a top/bottom-matted band
    /// (scale 1, 0.5) rather than being stretched. A no-op when the source already
    /// fits the canvas shape — most timelines are built from sources that already
    /// match their own canvas.
    /// </summary>
    public static Transform FitTransform(double sourceW, double sourceH, int canvasW, int canvasH)
    {
        if (MediaCanvasAspect(sourceW, sourceH, canvasW, canvasH) is not { } aspect)
            return new Transform();

        var timelineAspect = (double)canvasW / canvasH;
        // This compares canvas aspect against source aspect in pixel units, and differences under
        // 0.02 count as a match, so near-matching sources are left unscaled.
        if (Math.Abs(timelineAspect - aspect * timelineAspect) < FitAspectTolerance)
            return new Transform();

        // Aspect above 1 keeps full width and shrinks height: a 2:1 source on 1:1 gives height
        // 0.5. Below 1 it keeps full height: a 1:2 source gives width 0.5.
        return aspect > 1 ? new Transform { Width = 1.0, Height = 1.0 / aspect } : new Transform { Width = aspect, Height = 1.0 };
    }

    public static Transform FitTransform(MediaManifestEntry? entry, Timeline timeline)
    {
        // An entry without both dimensions gets the default Transform before the timeline is read.
        if (entry?.SourceWidth is not { } w || entry.SourceHeight is not { } h)
            return new Transform();
        return FitTransform(w, h, timeline.Width, timeline.Height);
    }

    /// <summary>
    /// Null means "fill". Matching is exact and case-sensitive, and anything else throws.
    /// </summary>
    public static LayoutFit ParseFit(string? raw) => (raw ?? "fill") switch
    {
        "fill" => LayoutFit.Fill,
        "fit" => LayoutFit.Fit,
        _ => throw new ArgumentException($"invalid fit '{raw}'. Valid: fill, fit"),
    };
}
