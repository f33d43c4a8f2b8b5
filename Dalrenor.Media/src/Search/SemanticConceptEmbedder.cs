/*
 * Maps text queries and frame colour statistics into one 27-slot concept space, so the two can be
 * compared with Cosine. EncodeText adds weights from a word table, a hex colour code and contrast
 * phrases. EncodeSignature adds weights from the mean colour and from luminance, contrast and
 * channel thresholds. Both share AccumulateColor, which spreads a colour over twelve colour
 * anchors by inverse squared distance. Both normalise the result to unit length.
 */
namespace Dalrenor.Media.Search;

using System.Text.RegularExpressions;

/// <summary>
/// <c>concept-space-v1</c>: 27-D unit vectors over a fixed English concept vocabulary. This is the default
/// search model when SigLIP2 ONNX is absent; higher layers must label results <see cref="SemanticSearchMode.Fallback"/>.
/// Not CLIP embeddings — textual tags can match when pixels do not.
/// </summary>
public sealed class SemanticConceptEmbedder : ISemanticVisualEmbedder
{
    public const string ModelIdValue = "concept-space-v1";
    public const string DefaultFallbackMessage =
        "SigLIP2 ONNX is not installed. Moments search is using concept-space-v1.";

    /// <summary>
    /// Only lowercase letters and digits form words, so text must be lower-cased before matching;
    /// "sky-blue" yields the words "sky" and "blue".
    /// </summary>
    private static readonly Regex Words = new("[a-z0-9]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A concept's position in this array is its vector slot, so reordering changes the meaning of
    /// every vector produced before the change.
    /// </summary>
    private static readonly string[] Concepts =
    [
        "red", "orange", "yellow", "green", "cyan", "blue", "purple", "pink", "brown", "black", "white", "gray",
        "dark", "bright", "highcontrast", "lowcontrast", "sky", "grass", "water", "fire", "snow", "night", "day", "warm", "cool",
        "nature", "indoor",
    ];

    /// <summary>
    /// Built from Concepts at type initialisation; concept names must stay unique or ToDictionary
    /// throws.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> Index =
        Concepts.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i, StringComparer.Ordinal);

    /// <summary>
    /// Keys are single lowercase words as Words produces them, and each maps to weighted concept
    /// slots. Entries with empty arrays, such as "car", match but add nothing. A concept name
    /// missing from Index is skipped by EncodeText.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Concept, float Weight)[]> TextMap =
        new Dictionary<string, (string Concept, float Weight)[]>(StringComparer.Ordinal)
        {
            ["red"] = [("red", 1)],
            ["orange"] = [("orange", 1)],
            ["yellow"] = [("yellow", 1)],
            ["green"] = [("green", 1)],
            ["cyan"] = [("cyan", 1)],
            ["blue"] = [("blue", 1)],
            ["purple"] = [("purple", 1)],
            ["violet"] = [("purple", 1)],
            ["pink"] = [("pink", 1)],
            ["brown"] = [("brown", 1)],
            ["black"] = [("black", 1)],
            ["white"] = [("white", 1)],
            ["gray"] = [("gray", 1)],
            ["grey"] = [("gray", 1)],
            ["dark"] = [("dark", 1)],
            ["dim"] = [("dark", 0.9f)],
            ["night"] = [("night", 1), ("dark", 0.8f)],
            ["bright"] = [("bright", 1)],
            ["light"] = [("bright", 0.7f)],
            ["day"] = [("day", 1), ("bright", 0.6f)],
            ["sky"] = [("sky", 1), ("blue", 0.7f), ("bright", 0.3f)],
            ["ocean"] = [("water", 1), ("blue", 0.7f), ("cyan", 0.4f)],
            ["sea"] = [("water", 1), ("blue", 0.7f)],
            ["water"] = [("water", 1), ("blue", 0.5f), ("cyan", 0.4f)],
            ["grass"] = [("grass", 1), ("green", 0.9f), ("nature", 0.5f)],
            ["tree"] = [("green", 0.7f), ("nature", 0.8f)],
            ["forest"] = [("green", 0.8f), ("nature", 1)],
            ["fire"] = [("fire", 1), ("red", 0.7f), ("orange", 0.8f), ("warm", 0.6f)],
            ["sunset"] = [("orange", 0.7f), ("red", 0.5f), ("warm", 0.8f), ("bright", 0.3f)],
            ["snow"] = [("snow", 1), ("white", 0.9f), ("bright", 0.4f)],
            ["sand"] = [("yellow", 0.5f), ("brown", 0.4f), ("warm", 0.3f)],
            ["car"] = [],
            ["person"] = [],
            ["people"] = [],
            ["man"] = [],
            ["woman"] = [],
            ["warm"] = [("warm", 1), ("orange", 0.3f), ("red", 0.2f)],
            ["cool"] = [("cool", 1), ("blue", 0.4f), ("cyan", 0.3f)],
            ["indoor"] = [("indoor", 1)],
            ["outdoor"] = [("nature", 0.5f), ("bright", 0.3f)],
            ["contrast"] = [("highcontrast", 0.6f)],
        };

    /// <summary>
    /// A null or blank message becomes DefaultFallbackMessage, so Message is never blank.
    /// </summary>
    public SemanticConceptEmbedder(string? message = null)
    {
        Message = string.IsNullOrWhiteSpace(message) ? DefaultFallbackMessage : message;
    }

    public string ModelId => ModelIdValue;

    /// <summary>
    /// Equals the Concepts count (27), not the target dimension in SearchIndexConfig.
    /// </summary>
    public int EmbeddingDim => Concepts.Length;

    public SemanticEmbedderStatus Status => SemanticEmbedderStatus.Ready;

    public SemanticSearchMode Mode => SemanticSearchMode.Fallback;

    public string Message { get; }

    public bool EncodesPixels => false;

    public float[]? EncodeFrame(VideoFrame frame) => null;

    public float[]? EncodeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var vec = new float[Concepts.Length];
        var lower = text.ToLowerInvariant();

        // Example: "sunset over the sea". "sunset" adds orange 0.7, red 0.5, warm 0.8 and bright
        // 0.3. "sea" adds water 1 and blue 0.7. "over" and "the" are not in TextMap and are
        // skipped.
        foreach (Match match in Words.Matches(lower))
        {
            if (!TextMap.TryGetValue(match.Value, out var pairs))
                continue;
            foreach (var (concept, weight) in pairs)
            {
                if (Index.TryGetValue(concept, out var ci))
                    vec[ci] += weight;
            }
        }

        // Only the first hex code counts. "#f80" is expanded by ParseHex and spread over the
        // colour anchors with total weight 1.
        var hexMatch = Regex.Match(lower, @"#([0-9a-f]{6}|[0-9a-f]{3})");
        if (hexMatch.Success)
            AccumulateColor(vec, ParseHex(hexMatch.Groups[1].Value), 1f);

        // These phrases are matched on the whole string because Words would split them into two
        // tokens; "contrast" alone gives only 0.6 to highcontrast.
        if (lower.Contains("high contrast", StringComparison.Ordinal))
            vec[Index["highcontrast"]] += 1f;
        if (lower.Contains("low contrast", StringComparison.Ordinal))
            vec[Index["lowcontrast"]] += 1f;

        // Returns null when no word, hex code or phrase contributed, for example for "car" or
        // "hello".
        return Normalize(vec);
    }

    public float[]? EncodeSignature(VisualSignature signature)
    {
        ArgumentNullException.ThrowIfNull(signature);
        var vec = new float[Concepts.Length];
        // The mean colour is weighted 1.2, more than a hex code in text (1.0). AccumulateColor
        // adds a positive total, so for finite inputs the vector never normalises to null.
        AccumulateColor(vec, new VisualColor(signature.MeanRed, signature.MeanGreen, signature.MeanBlue), 1.2f);

        // Values between 0.28 and 0.72 add neither dark nor bright.
        if (signature.MeanLuminance < 0.28)
            vec[Index["dark"]] += 1f;
        else if (signature.MeanLuminance > 0.72)
            vec[Index["bright"]] += 1f;

        if (signature.LuminanceContrast > 0.35)
            vec[Index["highcontrast"]] += 0.8f;
        else if (signature.LuminanceContrast < 0.08)
            vec[Index["lowcontrast"]] += 0.8f;

        // Scene cues are independent and additive, so one frame can score for sky, grass and fire
        // at once.
        if (signature.MeanBlue > 0.45 && signature.MeanBlue >= signature.MeanRed && signature.MeanLuminance > 0.35)
        {
            vec[Index["sky"]] += 0.5f;
            vec[Index["water"]] += 0.25f;
        }
        if (signature.MeanGreen > 0.4 && signature.MeanGreen >= signature.MeanRed)
        {
            vec[Index["grass"]] += 0.5f;
            vec[Index["nature"]] += 0.4f;
        }
        if (signature.MeanRed > 0.5 && signature.MeanGreen > 0.25 && signature.MeanBlue < 0.35)
            vec[Index["fire"]] += 0.35f;
        // Requires near-white in every channel as well as high luminance, so a bright but tinted
        // frame does not score as snow.
        if (signature.MeanLuminance > 0.85 && signature.MeanRed > 0.8 && signature.MeanGreen > 0.8 && signature.MeanBlue > 0.8)
            vec[Index["snow"]] += 0.4f;

        if (signature.MeanLuminance < 0.2)
            vec[Index["night"]] += 0.5f;
        else if (signature.MeanLuminance > 0.55)
            vec[Index["day"]] += 0.3f;

        // Example: red 0.6 and blue 0.3 give warmth 0.3, which adds to warm. A warmth between
        // -0.15 and 0.15 adds to neither warm nor cool.
        var warmth = signature.MeanRed - signature.MeanBlue;
        if (warmth > 0.15) vec[Index["warm"]] += 0.5f;
        if (warmth < -0.15) vec[Index["cool"]] += 0.5f;

        return Normalize(vec);
    }

    /// <summary>
    /// Treats the dot product as the cosine, which holds only for unit-length inputs such as
    /// Normalize produces. Mismatched or empty lengths return 0. The clamp absorbs float rounding
    /// just past ±1.
    /// </summary>
    public static double Cosine(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        if (a.Length != b.Length || a.Length == 0) return 0;
        double dot = 0;
        for (var i = 0; i < a.Length; i++)
            dot += a[i] * b[i];
        return Math.Clamp(dot, -1, 1);
    }

    private static void AccumulateColor(float[] vec, VisualColor color, float weight)
    {
        var anchors = new (string Name, VisualColor Color)[]
        {
            ("red", new(1, 0, 0)), ("orange", new(1, 0.5, 0)), ("yellow", new(1, 1, 0)),
            ("green", new(0, 0.7, 0)), ("cyan", new(0, 0.85, 0.85)), ("blue", new(0, 0, 1)),
            ("purple", new(0.5, 0, 0.75)), ("pink", new(1, 0.35, 0.6)), ("brown", new(0.42, 0.24, 0.1)),
            ("black", new(0, 0, 0)), ("white", new(1, 1, 1)), ("gray", new(0.5, 0.5, 0.5)),
        };
        var weights = new double[anchors.Length];
        double total = 0;
        for (var i = 0; i < anchors.Length; i++)
        {
            var dr = anchors[i].Color.Red - color.Red;
            var dg = anchors[i].Color.Green - color.Green;
            var db = anchors[i].Color.Blue - color.Blue;
            // Dividing by √3, the diagonal of the unit RGB cube, keeps the distance between 0 and
            // 1 for channels in 0..1.
            var dist = Math.Sqrt(dr * dr + dg * dg + db * db) / Math.Sqrt(3);
            // The 0.08 term keeps the weight finite at an exact match. Distance 0 gives 12.5 and
            // distance 1 gives about 0.93, so near anchors dominate without taking all the weight.
            weights[i] = 1.0 / (0.08 + dist * dist);
            total += weights[i];
        }
        if (total <= 0) return;
        // Dividing by total makes the added amounts sum to weight, whatever the colour.
        for (var i = 0; i < anchors.Length; i++)
            vec[Index[anchors[i].Name]] += (float)(weight * weights[i] / total);
    }

    private static VisualColor ParseHex(string hex)
    {
        // The short form doubles each digit, so "f80" becomes "ff8800". Callers pass only the
        // regex group, which is always 3 or 6 hex digits.
        if (hex.Length == 3)
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        return new(
            Convert.ToInt32(hex.Substring(0, 2), 16) / 255.0,
            Convert.ToInt32(hex.Substring(2, 2), 16) / 255.0,
            Convert.ToInt32(hex.Substring(4, 2), 16) / 255.0);
    }

    private static float[]? Normalize(float[] vec)
    {
        double sum = 0;
        for (var i = 0; i < vec.Length; i++)
            sum += vec[i] * vec[i];
        // An all-zero vector has no direction. Returning null marks "nothing matched" instead of
        // dividing by zero.
        if (sum < 1e-12) return null;
        var inv = (float)(1 / Math.Sqrt(sum));
        for (var i = 0; i < vec.Length; i++)
            vec[i] *= inv;
        return vec;
    }
}
