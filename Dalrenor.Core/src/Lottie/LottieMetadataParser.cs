/*
 * Turns Lottie animation JSON into a LottieMetadata record used for inspection. Parse first checks
 * the root and the required header numbers, and it throws InvalidDataException when they are
 * malformed. It then builds glyph maps from "chars" and font declarations from "fonts.list". Next
 * it walks the top-level layers and then every asset's layers to find expressions, sid-to-layer
 * bindings, text layers and fill or stroke colours. Explicit "slots" are classified next, and
 * fonts are resolved last, because text layers and text slots can add entries to the font
 * declarations and used-character maps that the coverage check reads.
 */
using System.Globalization;
using System.Text.Json;

namespace Dalrenor.Core.Lottie;

/// <summary>
/// Lightweight, robust manual JsonDocument parser for extracting inspector metadata from Lottie animations.
/// </summary>
public static class LottieMetadataParser
{
    /// <summary>
    /// Passes the JSON bytes and the dotLottie flag from LottieArchiveReader.Read to Parse;
    /// fontResolver receives (font name, family, style) and returns a path, or null or empty when
    /// it finds nothing.
    /// </summary>
    public static LottieMetadata ParseFile(string sourcePath, Func<string, string, string, string?>? fontResolver = null)
    {
        var loaded = LottieArchiveReader.Read(sourcePath);
        return Parse(loaded.AnimationJsonBytes, loaded.IsDotLottie, fontResolver);
    }

    public static LottieMetadata Parse(
        ReadOnlyMemory<byte> animationJsonBytes,
        bool isDotLottie = false,
        Func<string, string, string, string?>? fontResolver = null)
    {
        JsonDocument document;
        try
        {
            // Only JsonException is wrapped, so every malformed-JSON failure reaches callers as
            // InvalidDataException with the parser message kept as the inner exception.
            document = JsonDocument.Parse(animationJsonBytes);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"media validation failed: invalid Lottie file ({ex.Message})", ex);
        }

        // Every JsonElement below reads from the document's buffers, so all results are built
        // inside this block before the document is disposed.
        using (document)
        {
        var root = document.RootElement;
        // The root must be an object holding a "layers" array; this is checked before the header
        // fields, so a JSON array or an object without layers fails here first.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("layers", out var layersElem) || layersElem.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("media validation failed: Lottie JSON has no layers array");
        }

        // Header fields are checked in this order and the first failure stops parsing; "w" and "h"
        // must be integers that fit Int32 and are above zero, so "w": 512.5 is rejected.
        int width = RequiredPositiveInt(root, "w");
        int height = RequiredPositiveInt(root, "h");
        double fps = RequiredPositiveDouble(root, "fr");
        double ip = RequiredDouble(root, "ip");
        double op = RequiredDouble(root, "op");
        // op must exceed ip strictly; an equal pair would give a zero-length animation.
        if (op <= ip)
            throw new InvalidDataException("media validation failed: Lottie frame range is invalid");
        // Rounds the frame span and keeps it at least 1: ip 0, op 59.6 gives 60, while ip 0, op
        // 0.4 rounds to 0 and is raised to 1.
        int totalFrames = Math.Max(1, (int)Math.Round(op - ip));
        // fps was already proven positive and finite, so this cannot divide by zero: ip 0, op 90,
        // fr 30 gives 3.0 seconds.
        double durationSeconds = (op - ip) / fps;
        string? version = TryGetString(root, "v");
        string? layerName = TryGetString(root, "nm");

        // Two case-insensitive glyph maps: one keyed "family|style" and one keyed by family alone,
        // which HasEmbeddedGlyphCoverage uses as the exact match and the fallback.
        var usedCharsByFontStyle = new Dictionary<string, HashSet<char>>(StringComparer.OrdinalIgnoreCase);
        var usedCharsByFontFamily = new Dictionary<string, HashSet<char>>(StringComparer.OrdinalIgnoreCase);

        if (root.TryGetProperty("chars", out var charsElem) && charsElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var obj in charsElem.EnumerateArray())
            {
                if (obj.ValueKind != JsonValueKind.Object)
                    continue;
                var ch = TryGetString(obj, "ch");
                if (string.IsNullOrEmpty(ch))
                    continue;
                // Only the first UTF-16 code unit of "ch" is kept, so a character stored as a
                // surrogate pair contributes only its high surrogate.
                char c = ch[0];
                string fFamily = TryGetString(obj, "fFamily") ?? "";
                string fStyle = TryGetString(obj, "style") ?? "";
                // Absent parts become empty strings, so family "Roboto" with style "Bold" gives
                // "Roboto|Bold" and a glyph with neither gives "|".
                string key = fFamily + "|" + fStyle;

                if (!usedCharsByFontStyle.TryGetValue(key, out var set))
                {
                    set = [];
                    usedCharsByFontStyle[key] = set;
                }
                set.Add(c);

                if (!usedCharsByFontFamily.TryGetValue(fFamily, out var setFam))
                {
                    setFam = [];
                    usedCharsByFontFamily[fFamily] = setFam;
                }
                setFam.Add(c);
            }
        }

        // Keyed by fName without regard to case; a later list entry with the same name overwrites
        // an earlier one, while text layers and slots add only names that are not yet present.
        var fontDecls = new Dictionary<string, (string fName, string fFamily, string fStyle)>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("fonts", out var fontsElem) && fontsElem.ValueKind == JsonValueKind.Object)
        {
            if (fontsElem.TryGetProperty("list", out var listElem) && listElem.ValueKind == JsonValueKind.Array)
            {
                foreach (var fObj in listElem.EnumerateArray())
                {
                    if (fObj.ValueKind != JsonValueKind.Object)
                        continue;
                    string fName = TryGetString(fObj, "fName") ?? "";
                    // Family falls back to fName and style to "Regular"; a blank fName takes the
                    // family, and an entry whose name and family are both blank is skipped.
                    string fFamily = TryGetString(fObj, "fFamily") ?? fName;
                    string fStyle = TryGetString(fObj, "fStyle") ?? "Regular";
                    if (string.IsNullOrWhiteSpace(fName))
                        fName = fFamily;
                    if (!string.IsNullOrWhiteSpace(fName))
                        fontDecls[fName] = (fName, fFamily, fStyle);
                }
            }
        }

        var textLayers = new List<LottieTextLayerInfo>();
        // Maps font name to the non-whitespace characters its text actually uses; ExtractTextLayer
        // and ParseExplicitSlot fill it, and the font loop at the end reads it.
        var usedCharsByFont = new Dictionary<string, HashSet<char>>(StringComparer.OrdinalIgnoreCase);
        // Ordinal map from slot id to the name of the first layer in which that sid appeared.
        var sidToLayerName = new Dictionary<string, string>(StringComparer.Ordinal);
        var namedColorCandidates = new List<LottieSlotInfo>();

        // Captured and set by ScanExpressionsAndSids; once true it stays true.
        bool hasExpressions = false;

        // Recursively visits every object and array under a layer; JsonDocument's default depth
        // limit of 64 was already enforced during parsing, which bounds this recursion.
        void ScanExpressionsAndSids(JsonElement el, string? currentLayerName)
        {
            if (el.ValueKind == JsonValueKind.Object)
            {
                // Any non-blank string property "x" at any depth counts as an expression.
                if (el.TryGetProperty("x", out var xProp) &&
                    xProp.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(xProp.GetString()))
                {
                    hasExpressions = true;
                }
                if (el.TryGetProperty("sid", out var sidProp) &&
                    sidProp.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(sidProp.GetString()) &&
                    !string.IsNullOrWhiteSpace(currentLayerName))
                {
                    // TryAdd keeps the first binding, so when two layers share a sid, the layer
                    // scanned first (top-level before assets) is the one reported.
                    sidToLayerName.TryAdd(sidProp.GetString()!, currentLayerName);
                }
                foreach (var p in el.EnumerateObject())
                {
                    ScanExpressionsAndSids(p.Value, currentLayerName);
                }
            }
            else if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in el.EnumerateArray())
                    ScanExpressionsAndSids(item, currentLayerName);
            }
        }

        // Reads each layer object: "nm" defaults to "Layer", and "ind" and "ty" default to 0 and
        // -1 when they are absent or not Int32 numbers.
        void ScanLayersArray(JsonElement layersArray)
        {
            if (layersArray.ValueKind != JsonValueKind.Array)
                return;
            foreach (var layer in layersArray.EnumerateArray())
            {
                if (layer.ValueKind != JsonValueKind.Object)
                    continue;
                string nm = TryGetString(layer, "nm") ?? "Layer";
                int ind = layer.TryGetProperty("ind", out var indElem) && indElem.ValueKind == JsonValueKind.Number && indElem.TryGetInt32(out var indVal) ? indVal : 0;
                int ty = layer.TryGetProperty("ty", out var tyElem) && tyElem.ValueKind == JsonValueKind.Number && tyElem.TryGetInt32(out var tyVal) ? tyVal : -1;

                // Runs for every layer type, before the type-specific extraction below.
                ScanExpressionsAndSids(layer, nm);

                // Per the Lottie format, ty 5 is a text layer and ty 4 is a shape layer; all other
                // types contribute only through the scan above.
                if (ty == 5 && layer.TryGetProperty("t", out var tObj) && tObj.ValueKind == JsonValueKind.Object)
                {
                    ExtractTextLayer(tObj, nm, ind, textLayers, fontDecls, usedCharsByFont);
                }
                else if (ty == 4 && layer.TryGetProperty("shapes", out var shapesArr) && shapesArr.ValueKind == JsonValueKind.Array)
                {
                    ExtractNamedColorCandidates(shapesArr, nm, namedColorCandidates);
                }
            }
        }

        // Traverse top-level layers, then nested asset compositions
        ScanLayersArray(layersElem);

        // Assets without "layers" (such as images) are skipped; each asset is scanned once however
        // often it is referenced.
        if (root.TryGetProperty("assets", out var assetsElem) && assetsElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var assetObj in assetsElem.EnumerateArray())
            {
                if (assetObj.ValueKind == JsonValueKind.Object &&
                    assetObj.TryGetProperty("layers", out var nestedLayers))
                {
                    ScanLayersArray(nestedLayers);
                }
            }
        }

        var slots = new List<LottieSlotInfo>();
        // Holds every explicit slot id so that text layers already bound to one are not listed a
        // second time.
        var sidSet = new HashSet<string>(StringComparer.Ordinal);

        if (root.TryGetProperty("slots", out var slotsObj) && slotsObj.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in slotsObj.EnumerateObject())
            {
                var sid = prop.Name;
                sidSet.Add(sid);
                // boundLayer stays null when no layer used this sid.
                sidToLayerName.TryGetValue(sid, out var boundLayer);
                // Called after the layer scan so that sidToLayerName is complete; it may also add
                // fonts and used characters.
                var info = ParseExplicitSlot(sid, prop.Value, boundLayer, fontDecls, usedCharsByFont);
                slots.Add(info);
            }
        }

        // Add auto-inferred text layers if they are not bound to an explicit slot sid
        foreach (var tl in textLayers)
        {
            // A text layer with no sid, or with a sid that has no explicit slot, becomes an
            // inferred slot whose id is the layer name; two layers with the same name give two
            // entries with the same id.
            if (string.IsNullOrEmpty(tl.SlotId) || !sidSet.Contains(tl.SlotId))
            {
                slots.Add(new LottieSlotInfo(
                    tl.LayerName,
                    LottieSlotKind.Text,
                    "text-layer",
                    tl.LayerName,
                    tl.Text,
                    null
                ));
            }
        }

        // Add named color candidates (with "LayerName.PropName" exact match IDs)
        foreach (var candidate in namedColorCandidates)
        {
            // The cap of 32 limits only colour candidates; explicit and text slots already added
            // are kept, so with 30 slots and 5 candidates at most 2 are added, and with 32 or more
            // none are.
            if (slots.Count >= 32)
                break;
            // Skips a candidate when any colour slot, explicit ones included, has the same layer
            // and hex value, so two "#FF0000" fills in layer "Bg" yield one entry.
            if (!slots.Any(s => s.Kind == LottieSlotKind.Color &&
                                string.Equals(s.LayerName, candidate.LayerName, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(s.DisplayValue, candidate.DisplayValue, StringComparison.OrdinalIgnoreCase)))
            {
                slots.Add(candidate);
            }
        }

        var fonts = new List<LottieFontInfo>(fontDecls.Count);
        var missing = new List<string>();
        // Sorted by name, ignoring case, so the font list does not depend on declaration order.
        foreach (var decl in fontDecls.Values.OrderBy(d => d.fName, StringComparer.OrdinalIgnoreCase))
        {
            // null means no text used this font name; the coverage check then treats any embedded
            // glyph set as enough.
            var used = usedCharsByFont.TryGetValue(decl.fName, out var usedSet) ? usedSet : null;
            var embedded = HasEmbeddedGlyphCoverage(decl.fFamily, decl.fStyle, used, usedCharsByFontStyle, usedCharsByFontFamily);

            string? resolvedPath = null;
            bool isMissing = false;

            // The resolver is called only for fonts without embedded coverage; with no resolver,
            // isMissing stays false and nothing is reported missing.
            if (!embedded)
            {
                resolvedPath = fontResolver != null ? fontResolver(decl.fName, decl.fFamily, decl.fStyle) : null;
                isMissing = fontResolver != null && string.IsNullOrEmpty(resolvedPath);
            }

            fonts.Add(new LottieFontInfo(decl.fName, decl.fFamily, decl.fStyle, embedded, isMissing, resolvedPath));

            if (isMissing)
            {
                // Displays "Family (Style)", or the name when the family is blank; the
                // case-insensitive check lists two names with the same family and style only once.
                string display = string.IsNullOrWhiteSpace(decl.fFamily) ? decl.fName : $"{decl.fFamily} ({decl.fStyle})";
                if (!missing.Contains(display, StringComparer.OrdinalIgnoreCase))
                    missing.Add(display);
            }
        }

        return new LottieMetadata(
            width,
            height,
            fps,
            ip,
            op,
            totalFrames,
            durationSeconds,
            version,
            layerName,
            isDotLottie,
            hasExpressions,
            fonts,
            missing,
            slots,
            textLayers
        );
        }
    }

    /// <summary>
    /// Looks up glyphs by "family|style" and uses the family-only set only when that exact key is
    /// absent. It returns false when no glyphs are found, and true when glyphs exist and no used
    /// characters are known. Otherwise every non-whitespace used character must be present: glyphs
    /// {H, i} with used {H, i, !} give false.
    /// </summary>
    private static bool HasEmbeddedGlyphCoverage(
        string family,
        string style,
        HashSet<char>? usedChars,
        Dictionary<string, HashSet<char>> byFamilyStyle,
        Dictionary<string, HashSet<char>> byFamily)
    {
        HashSet<char>? fontGlyphs = null;
        if (byFamilyStyle.TryGetValue(family + "|" + style, out var set))
            fontGlyphs = set;
        else if (byFamily.TryGetValue(family, out var byFamSet))
            fontGlyphs = byFamSet;

        if (fontGlyphs == null || fontGlyphs.Count == 0)
            return false;

        if (usedChars == null || usedChars.Count == 0)
            return true;

        foreach (var c in usedChars)
        {
            if (char.IsWhiteSpace(c))
                continue;
            if (!fontGlyphs.Contains(c))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Reads t.d: the sid comes from d, and keyframes come from d.k, which must be an array;
    /// otherwise the layer adds no text entry at all.
    /// </summary>
    private static void ExtractTextLayer(
        JsonElement tObj,
        string layerName,
        int layerIndex,
        List<LottieTextLayerInfo> textLayers,
        Dictionary<string, (string, string, string)> fontDecls,
        Dictionary<string, HashSet<char>> usedCharsByFont)
    {
        if (!tObj.TryGetProperty("d", out var dProp) || dProp.ValueKind != JsonValueKind.Object)
            return;

        string? sid = TryGetString(dProp, "sid");

        if (!dProp.TryGetProperty("k", out var kProp) || kProp.ValueKind != JsonValueKind.Array)
            return;

        string? firstText = null;
        string? firstFont = null;
        double fontSize = 0.0;

        // Only keyframes with an "s" object count; text and font come from the first such
        // keyframe, even when empty, because t and f are never null here.
        foreach (var kfElem in kProp.EnumerateArray())
        {
            if (kfElem.ValueKind != JsonValueKind.Object)
                continue;
            if (!kfElem.TryGetProperty("s", out var sObj) || sObj.ValueKind != JsonValueKind.Object)
                continue;

            string t = TryGetString(sObj, "t") ?? "";
            string f = TryGetString(sObj, "f") ?? "";
            double s = sObj.TryGetProperty("s", out var szProp) && szProp.ValueKind == JsonValueKind.Number && szProp.TryGetDouble(out var szVal)
                ? szVal
                : 0.0;

            firstText ??= t;
            firstFont ??= f;
            // Takes the first positive size: sizes 0, 24, 36 give 24, and all-zero sizes leave 0.
            if (fontSize <= 0)
                fontSize = s;

            // Every keyframe's font and text are recorded, not only the first, so later text
            // changes still count toward glyph coverage.
            if (!string.IsNullOrWhiteSpace(f))
            {
                // An undeclared font is added as its own family with style "Regular" so it is
                // still checked for coverage and resolved; existing declarations stay unchanged.
                if (!fontDecls.ContainsKey(f))
                    fontDecls[f] = (f, f, "Regular");
                RecordUsedChars(f, t, usedCharsByFont);
            }
        }

        textLayers.Add(new LottieTextLayerInfo(
            LayerName: layerName,
            LayerIndex: layerIndex,
            Text: firstText ?? "",
            FontName: firstFont ?? "",
            FontSize: fontSize,
            SlotId: sid
        ));
    }

    /// <summary>
    /// Descends into "gr" groups through their "it" arrays and collects fills ("fl") and strokes
    /// ("st") whose "c" has no sid and holds a static colour. The id is layer name plus shape name,
    /// for example "Bg.Main", or "Bg.Fill" / "Bg.Stroke" when "nm" is absent. An animated colour,
    /// whose k is an array of keyframe objects, is not read as a colour by TryReadStaticColor and
    /// is skipped.
    /// </summary>
    private static void ExtractNamedColorCandidates(
        JsonElement shapesArr,
        string layerName,
        List<LottieSlotInfo> candidates)
    {
        foreach (var shapeObj in shapesArr.EnumerateArray())
        {
            if (shapeObj.ValueKind != JsonValueKind.Object)
                continue;
            string? ty = TryGetString(shapeObj, "ty");
            if (ty == "gr" && shapeObj.TryGetProperty("it", out var itArr) && itArr.ValueKind == JsonValueKind.Array)
            {
                ExtractNamedColorCandidates(itArr, layerName, candidates);
                continue;
            }

            if (ty == "fl" || ty == "st")
            {
                if (shapeObj.TryGetProperty("c", out var cProp) && cProp.ValueKind == JsonValueKind.Object)
                {
                    if (TryGetString(cProp, "sid") == null) // Not bound to an explicit slot sid
                    {
                        if (TryReadStaticColor(cProp, out var rgba))
                        {
                            string name = TryGetString(shapeObj, "nm") ?? (ty == "fl" ? "Fill" : "Stroke");
                            string id = $"{layerName}.{name}";
                            candidates.Add(new LottieSlotInfo(
                                id,
                                LottieSlotKind.Color,
                                "color-layer",
                                layerName,
                                FormatHexColor(rgba),
                                rgba
                            ));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Classifies a slot by the shape of p: a p.k object with a string "t" is Text; a p.k array
    /// whose first item is a keyframe with string s.t is Text; 3 or 4 numbers are Color; 2 numbers
    /// are a Vector; a p.k number is a Scalar; a string p.id is an Image; anything else is Unknown.
    /// The order matters: a three-number array is always a Color, and an unmatched k array falls
    /// through to the p.id check.
    /// </summary>
    private static LottieSlotInfo ParseExplicitSlot(
        string slotId,
        JsonElement slotVal,
        string? boundLayer,
        Dictionary<string, (string, string, string)> fontDecls,
        Dictionary<string, HashSet<char>> usedCharsByFont)
    {
        if (slotVal.ValueKind != JsonValueKind.Object || !slotVal.TryGetProperty("p", out var pProp) || pProp.ValueKind != JsonValueKind.Object)
        {
            // A slot value that is not an object, or that lacks an object "p", is still listed, as
            // Unknown, so every explicit sid appears in the result.
            return new LottieSlotInfo(slotId, LottieSlotKind.Unknown, "slot", boundLayer, null, null);
        }

        if (pProp.TryGetProperty("k", out var kProp))
        {
            if (kProp.ValueKind == JsonValueKind.Object &&
                kProp.TryGetProperty("t", out var txProp) &&
                txProp.ValueKind == JsonValueKind.String)
            {
                string? f = TryGetString(kProp, "f");
                if (!string.IsNullOrWhiteSpace(f))
                {
                    // Fonts named in slot text are declared and their characters recorded the same
                    // way as for text layers.
                    if (!fontDecls.ContainsKey(f))
                        fontDecls[f] = (f, f, "Regular");
                    RecordUsedChars(f, txProp.GetString() ?? "", usedCharsByFont);
                }
                return new LottieSlotInfo(slotId, LottieSlotKind.Text, "slot", boundLayer, txProp.GetString(), null);
            }

            if (kProp.ValueKind == JsonValueKind.Array && kProp.GetArrayLength() > 0)
            {
                var firstEl = kProp[0];

                // Case 3: Dynamic animated text document [{ t: 0, s: { t: "..." } }]
                if (firstEl.ValueKind == JsonValueKind.Object &&
                    firstEl.TryGetProperty("s", out var sObj) &&
                    sObj.ValueKind == JsonValueKind.Object &&
                    sObj.TryGetProperty("t", out var stProp) &&
                    stProp.ValueKind == JsonValueKind.String)
                {
                    string? f = TryGetString(sObj, "f");
                    if (!string.IsNullOrWhiteSpace(f))
                    {
                        if (!fontDecls.ContainsKey(f))
                            fontDecls[f] = (f, f, "Regular");
                        RecordUsedChars(f, stProp.GetString() ?? "", usedCharsByFont);
                    }
                    return new LottieSlotInfo(slotId, LottieSlotKind.Text, "slot", boundLayer, stProp.GetString(), null);
                }

                // Case 1: Static color [r, g, b, a]
                if (TryReadStaticColor(pProp, out var rgba))
                {
                    return new LottieSlotInfo(
                        slotId,
                        LottieSlotKind.Color,
                        "slot",
                        boundLayer,
                        FormatHexColor(rgba),
                        rgba
                    );
                }

                // Case 2: Static vector [x, y]
                if (kProp.GetArrayLength() == 2 &&
                    kProp[0].ValueKind == JsonValueKind.Number &&
                    kProp[1].ValueKind == JsonValueKind.Number)
                {
                    // At most two decimals, with invariant culture so the decimal point does not
                    // depend on locale: [3.14159, 12.5] shows as "[3.14, 12.5]".
                    string vecDisplay = $"[{kProp[0].GetDouble().ToString("0.##", CultureInfo.InvariantCulture)}, " +
                                        $"{kProp[1].GetDouble().ToString("0.##", CultureInfo.InvariantCulture)}]";
                    return new LottieSlotInfo(slotId, LottieSlotKind.Vector, "slot", boundLayer, vecDisplay, null);
                }
            }

            if (kProp.ValueKind == JsonValueKind.Number)
            {
                // Up to three decimals: 0.33333 shows as "0.333".
                return new LottieSlotInfo(slotId, LottieSlotKind.Scalar, "slot", boundLayer, kProp.GetDouble().ToString("0.###", CultureInfo.InvariantCulture), null);
            }
        }

        if (pProp.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String)
        {
            return new LottieSlotInfo(slotId, LottieSlotKind.Image, "slot", boundLayer, idProp.GetString(), null);
        }

        return new LottieSlotInfo(slotId, LottieSlotKind.Unknown, "slot", boundLayer, null, null);
    }

    /// <summary>
    /// Accepts only a "k" array of 3 or 4 finite numbers, with alpha defaulting to 1; on failure
    /// rgba is left empty.
    /// </summary>
    private static bool TryReadStaticColor(JsonElement propObj, out double[] rgba)
    {
        rgba = [];
        if (!propObj.TryGetProperty("k", out var kProp) || kProp.ValueKind != JsonValueKind.Array)
            return false;
        int len = kProp.GetArrayLength();
        if (len != 3 && len != 4)
            return false;

        var vals = new double[4];
        vals[3] = 1.0; // Default alpha
        for (int i = 0; i < len; i++)
        {
            if (kProp[i].ValueKind != JsonValueKind.Number || !kProp[i].TryGetDouble(out var d) || !double.IsFinite(d))
                return false;
            vals[i] = d;
        }

        // Colors given in 0..255 ranges (e.g. [245, 158, 11, 255]) -> normalize to 0..1
        bool is255 = vals[0] > 1.0 || vals[1] > 1.0 || vals[2] > 1.0;
        double normFactor = is255 ? 255.0 : 1.0;
        for (int i = 0; i < 3; i++)
            vals[i] = Math.Clamp(vals[i] / normFactor, 0.0, 1.0);
        vals[3] = vals[3] > 1.0 ? Math.Clamp(vals[3] / 255.0, 0.0, 1.0) : Math.Clamp(vals[3], 0.0, 1.0);

        rgba = vals;
        return true;
    }

    /// <summary>
    /// Scales each channel to 0..255 and rounds; Math.Round rounds halves to even, so [1, 0.5, 0,
    /// 0.5] gives "#FF800080". Alpha is appended only below 0.999, and arrays shorter than 3 give
    /// "#000000".
    /// </summary>
    public static string FormatHexColor(double[] rgba)
    {
        if (rgba.Length < 3)
            return "#000000";
        byte r = (byte)Math.Clamp(Math.Round(rgba[0] * 255.0), 0.0, 255.0);
        byte g = (byte)Math.Clamp(Math.Round(rgba[1] * 255.0), 0.0, 255.0);
        byte b = (byte)Math.Clamp(Math.Round(rgba[2] * 255.0), 0.0, 255.0);
        if (rgba.Length >= 4 && rgba[3] < 0.999)
        {
            byte a = (byte)Math.Clamp(Math.Round(rgba[3] * 255.0), 0.0, 255.0);
            return $"#{r:X2}{g:X2}{b:X2}{a:X2}";
        }
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Creates the set on first use, so a font used only with whitespace text still gets an empty
    /// entry; whitespace is never recorded.
    /// </summary>
    private static void RecordUsedChars(string fontName, string text, Dictionary<string, HashSet<char>> map)
    {
        if (!map.TryGetValue(fontName, out var set))
        {
            set = [];
            map[fontName] = set;
        }
        foreach (var c in text)
        {
            if (!char.IsWhiteSpace(c))
                set.Add(c);
        }
    }

    /// <summary>
    /// Returns null for an absent property or one that is not a JSON string; numbers are not
    /// converted.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var val) && val.ValueKind == JsonValueKind.String ? val.GetString() : null;
    }

    /// <summary>
    /// Rejects a missing or non-numeric value, fractions, values outside Int32, zero and negatives,
    /// all with the same message.
    /// </summary>
    private static int RequiredPositiveInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var val) || val.ValueKind != JsonValueKind.Number || !val.TryGetInt32(out var i) || i <= 0)
            throw new InvalidDataException($"media validation failed: Lottie '{name}' must be a positive integer");
        return i;
    }

    private static double RequiredPositiveDouble(JsonElement root, string name)
    {
        // Missing or non-numeric values fail inside RequiredDouble with its message before the
        // positivity check.
        var value = RequiredDouble(root, name);
        if (!double.IsFinite(value) || value <= 0)
            throw new InvalidDataException($"media validation failed: Lottie '{name}' must be positive");
        return value;
    }

    private static double RequiredDouble(JsonElement root, string name)
    {
        // Throws when the property is absent, is not a JSON number, or cannot be read as a double.
        if (!root.TryGetProperty(name, out var val) || val.ValueKind != JsonValueKind.Number || !val.TryGetDouble(out var d))
            throw new InvalidDataException($"media validation failed: Lottie '{name}' is required");
        return d;
    }
}
