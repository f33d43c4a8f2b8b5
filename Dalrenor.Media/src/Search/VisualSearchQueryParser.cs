/*
 * Turns a visual search string into a VisualSearchQuery through TryParse, which fails with a
 * message only for empty input, an empty similar: reference, or conflicting cues. A similar:
 * prefix becomes a reference lookup. Otherwise a hex code and the lowercase words are read, and
 * they become colour, luminance and contrast targets only when every word is in the allowed set.
 * Any other input becomes a semantic text query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalrenor.Media.Search;

public static class VisualSearchQueryParser
{
    public const string SupportedGrammar = "#RRGGBB, named colors, dark/bright, high/low contrast, similar:<mediaRef>, free-text Moments, or spoken keywords";
    /// <summary>
    /// The lookarounds reject a hex run that touches letters or digits, so "#abcd" matches neither
    /// length and "x#fff" is ignored.
    /// </summary>
    private static readonly Regex HexColor = new(@"(?<![0-9A-Za-z])#(?<hex>[0-9A-Fa-f]{6}|[0-9A-Fa-f]{3})(?![0-9A-Za-z])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Words = new("[a-z]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Channels are fractions from 0 to 1, the same scale ParseHex produces.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, VisualColor> NamedColors = new Dictionary<string, VisualColor>(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = new(1, 0, 0), ["orange"] = new(1, .5, 0), ["yellow"] = new(1, 1, 0), ["green"] = new(0, .7, 0),
        ["blue"] = new(0, 0, 1), ["purple"] = new(.5, 0, .75), ["pink"] = new(1, .35, .6), ["cyan"] = new(0, .85, .85),
        ["teal"] = new(0, .5, .5), ["brown"] = new(.42, .24, .1), ["black"] = new(0, 0, 0), ["white"] = new(1, 1, 1),
        ["gray"] = new(.5, .5, .5), ["grey"] = new(.5, .5, .5)
    };
    /// <summary>
    /// A single word outside this set sends the whole query to the semantic fallback.
    /// </summary>
    private static readonly HashSet<string> AllowedTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "dark","dim","bright","light","high","low","contrast","color","colour","and","red","orange","yellow","green","blue","purple","pink","cyan","teal","brown","black","white","gray","grey"
    };

    public static bool TryParse(string input, out VisualSearchQuery query, out string error)
    {
        query = default!; error = null;
        var trimmed = (input ?? "").Trim();
        if (trimmed.Length == 0) { error = "A visual query is required. Supported: #RRGGBB, named colors, dark/bright, high/low contrast, similar:<mediaRef>, free-text Moments, or spoken keywords."; return false; }
        if (trimmed.StartsWith("similar:", StringComparison.OrdinalIgnoreCase))
        {
            var reference = trimmed["similar:".Length..].Trim();
            if (reference.Length == 0) { error = "similar: requires a mediaRef."; return false; }
            query = new VisualSearchQuery { Kind = VisualQueryKind.Similar, ReferenceMediaRef = reference };
            return true;
        }
        // Lowercasing is needed because Words matches only a-z, so "Red" would otherwise yield
        // just "ed".
        var lower = trimmed.ToLowerInvariant();
        var match = HexColor.Match(lower);
        VisualColor? color = null;
        if (match.Success) color = ParseHex(match.Groups["hex"].Value);
        // The hex code is blanked first so that its letters, such as "ff" in #ff0000, are not
        // checked as words. Digits and punctuation never form words.
        var words = Words.Matches(HexColor.Replace(lower, " ")).Select(match => match.Value).ToList();
        if (words.Count == 0 || words.All(word => AllowedTokens.Contains(word)))
        {
            var namedColor = words.FirstOrDefault(word => NamedColors.ContainsKey(word));
            // An explicit hex colour wins over a named one. Among several names, the first in the
            // text is used.
            color ??= namedColor is null ? null : NamedColors[namedColor];
            var dark = words.Any(word => word is "dark" or "dim");
            var bright = words.Any(word => word is "bright" or "light");
            if (dark && bright) { error = "Choose either a dark/dim or bright/light cue, not both."; return false; }
            var highContrast = HasPhrase(words, "high", "contrast");
            var lowContrast = HasPhrase(words, "low", "contrast");
            if (highContrast && lowContrast) { error = "Choose either high contrast or low contrast, not both."; return false; }
            double? luminance = dark ? 0.18 : bright ? 0.82 : null;
            double? contrast = highContrast ? 0.45 : lowContrast ? 0.05 : null;
            // Allowed words that set no target, such as "contrast" alone, still fall back to a
            // semantic query.
            if (color is null && luminance is null && contrast is null) { query = new VisualSearchQuery { Kind = VisualQueryKind.Semantic, TextQuery = trimmed }; return true; }
            query = new VisualSearchQuery { Kind = VisualQueryKind.Visual, TargetColor = color, TargetLuminance = luminance, TargetContrast = contrast };
            return true;
        }
        query = new VisualSearchQuery { Kind = VisualQueryKind.Semantic, TextQuery = trimmed };
        return true;
    }
    private static VisualColor ParseHex(string hex)
    {
        // The short form doubles each digit, so "f80" becomes "ff8800", giving 1.0, 136/255 ≈ 0.53
        // and 0.
        if (hex.Length == 3) hex = string.Concat(hex.Select(value => new string(value, 2)));
        return new VisualColor(Convert.ToInt32(hex[..2], 16) / 255.0, Convert.ToInt32(hex[2..4], 16) / 255.0, Convert.ToInt32(hex[4..6], 16) / 255.0);
    }
    private static bool HasPhrase(IReadOnlyList<string> words, string first, string second)
    {
        // Only adjacent words in this order count, so "contrast high" does not match. A list of
        // fewer than two words skips the loop.
        for (var index = 0; index < words.Count - 1; index++) if (words[index] == first && words[index + 1] == second) return true;
        return false;
    }
}
