/*
 * Blanks the text of Lottie text documents whose font is reported missing and not provided by any
 * available font. Fonts from the metadata are first split into available and missing identities.
 * The JSON is then parsed once and walked through the root layers, each asset's layers and each
 * slot payload. Every walk ends in the same per-document check, and each step reports whether it
 * changed anything. The bytes are re-serialized only after an actual edit; otherwise the input
 * array is returned untouched.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Lottie;

namespace Dalrenor.Media.Lottie;

internal static class LottieFontSanitizer
{
    public static byte[] SuppressMissingFontText(byte[] animationJsonBytes, LottieMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(animationJsonBytes);
        ArgumentNullException.ThrowIfNull(metadata);

        // Both sets compare case-insensitively, so "Inter" and "inter" count as one identity, here
        // and in the final font lookup.
        var availableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var availableFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var font in metadata.Fonts)
        {
            if (font.IsMissing)
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(font.Name))
            {
                availableNames.Add(font.Name);
            }
            if (!string.IsNullOrWhiteSpace(font.Family))
            {
                availableFamilies.Add(font.Family);
            }
        }

        // A missing font's name or family is suppressed only if no available font provides it. For
        // example, a missing entry named Foo is left out when an available entry also has the name
        // Foo. Families are checked against both the available names and the available families.
        var missingIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var font in metadata.Fonts)
        {
            if (!font.IsMissing)
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(font.Name) && !availableNames.Contains(font.Name))
            {
                missingIdentities.Add(font.Name);
            }
            if (!string.IsNullOrWhiteSpace(font.Family)
                && !availableNames.Contains(font.Family)
                && !availableFamilies.Contains(font.Family))
            {
                missingIdentities.Add(font.Family);
            }
        }

        // With no missing identities no text can be blanked, so the same array instance is
        // returned without parsing.
        if (missingIdentities.Count == 0)
        {
            return animationJsonBytes;
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(animationJsonBytes) as JsonObject;

            // A document whose root is not a JSON object, such as a top-level array, is returned
            // as is.
            if (root is null)
            {
                return animationJsonBytes;
            }

            var modified = false;
            if (root["layers"] is JsonArray rootLayers)
            {
                modified |= SuppressInLayers(rootLayers, missingIdentities);
            }

            if (root["assets"] is JsonArray assets)
            {
                foreach (var asset in assets)
                {
                    if (asset is not JsonObject assetObject)
                    {
                        continue;
                    }
                    if (assetObject["layers"] is JsonArray nestedLayers)
                    {
                        modified |= SuppressInLayers(nestedLayers, missingIdentities);
                    }
                }
            }

            if (root["slots"] is JsonObject slots)
            {
                foreach (var slot in slots)
                {
                    if (slot.Value is not JsonObject slotObject)
                    {
                        continue;
                    }
                    if (slotObject["p"] is JsonObject payload)
                    {
                        modified |= SuppressInTextDocumentProp(payload, missingIdentities);
                    }
                }
            }

            if (!modified)
            {
                return animationJsonBytes;
            }

            // Default writer options produce compact JSON, so the output can differ in whitespace
            // from the input even in parts that were not edited.
            using var ms = new MemoryStream(animationJsonBytes.Length);
            using (var writer = new Utf8JsonWriter(ms))
            {
                root.WriteTo(writer);
            }
            return ms.ToArray();
        }
        catch
        {
            // Any exception during parsing, walking or writing yields the original bytes, so a
            // malformed animation passes through instead of failing the caller.
            return animationJsonBytes;
        }
    }

    private static bool SuppressInLayers(JsonArray layers, HashSet<string> missingNames)
    {
        var modified = false;
        foreach (var item in layers)
        {
            if (item is not JsonObject layer)
            {
                continue;
            }
            // Only layers whose ty is the number 5, the Lottie text layer type, are examined.
            // Layer arrays nested inside a layer are not followed here.
            if (layer["ty"] is JsonValue typeValue && typeValue.TryGetValue<int>(out var type) && type == 5)
            {
                if (layer["t"] is JsonObject textLayer && textLayer["d"] is JsonObject textDoc)
                {
                    modified |= SuppressInTextDocumentProp(textDoc, missingNames);
                }
            }
        }
        return modified;
    }

    private static bool SuppressInTextDocumentProp(JsonObject docProp, HashSet<string> missingNames)
    {
        var modified = false;
        // The document property is either animated, with k an array of keyframes that each hold
        // their value in s, or static, with k being the document object itself.
        if (docProp["k"] is JsonArray keyframes)
        {
            foreach (var kf in keyframes)
            {
                if (kf is not JsonObject kfObject)
                {
                    continue;
                }
                if (kfObject["s"] is JsonObject s)
                {
                    modified |= BlankIfMissingFont(s, missingNames);
                }
            }
        }
        else if (docProp["k"] is JsonObject direct)
        {
            modified |= BlankIfMissingFont(direct, missingNames);
        }
        return modified;
    }

    private static bool BlankIfMissingFont(JsonObject docObj, HashSet<string> missingNames)
    {
        if (docObj["f"] is not JsonValue fValue
            || !fValue.TryGetValue<string>(out var identity)
            || !missingNames.Contains(identity))
        {
            return false;
        }
        // Only the text is cleared and the f reference stays. A non-string f or a font not in the
        // set leaves the document unchanged.
        docObj["t"] = "";
        return true;
    }
}
