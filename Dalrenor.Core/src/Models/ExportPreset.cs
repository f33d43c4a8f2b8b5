/*
 * Reads and writes ProResProfile as JSON strings through ProResProfileParsing. Parsing accepts
 * several spellings per profile, while writing emits one short spelling, so a read then write
 * normalises the text but keeps the value. ExportPreset is a mutable settings object. Its Quality
 * and the legacy MaxRenderQuality share private state so that an explicitly set quality always
 * beats the legacy flag, whichever order JSON sets them in. The Audio setter turns null into
 * default settings, and only ValidateBitrateMbps enforces the bitrate bounds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

public sealed class ProResProfileConverter : JsonConverter<ProResProfile>
{
    public override ProResProfile Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null comes back as null here, fails TryParse and throws instead of falling back
        // to a default.
        var raw = reader.GetString();
        if (ProResProfileParsing.TryParse(raw, out var profile)) return profile;
        throw new JsonException($"Unknown ProRes profile: {raw}");
    }

    public override void Write(
        Utf8JsonWriter writer,
        ProResProfile value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(ProResProfileParsing.ToWireValue(value));
}

public static class ProResProfileParsing
{
    public static bool TryParse(string? raw, out ProResProfile profile)
    {
        // Input is trimmed and lower-cased before matching, so "  ProRes 422 HQ " becomes "prores
        // 422 hq" and yields Hq; null goes to the default branch.
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "proxy" or "422 proxy" or "422_proxy" or "prores 422 proxy":
                profile = ProResProfile.Proxy;
                return true;
            case "lt" or "422 lt" or "422_lt" or "prores 422 lt":
                profile = ProResProfile.Lt;
                return true;
            case "422" or "standard" or "prores 422":
                profile = ProResProfile.Standard;
                return true;
            case "422hq" or "hq" or "422 hq" or "422_hq" or "prores 422 hq":
                profile = ProResProfile.Hq;
                return true;
            case "4444" or "prores 4444":
                profile = ProResProfile.Profile4444;
                return true;
            // On failure the out value is still Hq, so callers must check the return value rather
            // than use the profile.
            default:
                profile = ProResProfile.Hq;
                return false;
        }
    }

    public static ProResProfile Parse(string? raw, ProResProfile defaultValue = ProResProfile.Hq)
    {
        // Null or blank input returns the caller's default, but unknown text throws, so only a
        // typo is treated as an error.
        if (string.IsNullOrWhiteSpace(raw)) return defaultValue;
        if (TryParse(raw, out var result)) return result;
        throw new InvalidOperationException(
            $"Unknown ProRes profile '{raw}'. Use proxy, lt, 422, hq, or 4444.");
    }

    /// <summary>
    /// Each wire spelling is one TryParse accepts, so writing then reading gives back the same
    /// profile; an undefined enum value throws.
    /// </summary>
    public static string ToWireValue(ProResProfile profile) => profile switch
    {
        ProResProfile.Proxy => "proxy",
        ProResProfile.Lt => "lt",
        ProResProfile.Standard => "422",
        ProResProfile.Hq => "hq",
        ProResProfile.Profile4444 => "4444",
        _ => throw new ArgumentOutOfRangeException(nameof(profile)),
    };

    public static string DisplayLabel(ProResProfile profile) => profile switch
    {
        ProResProfile.Proxy => "Proxy",
        ProResProfile.Lt => "LT",
        ProResProfile.Standard => "422",
        ProResProfile.Hq => "HQ",
        ProResProfile.Profile4444 => "4444",
        _ => throw new ArgumentOutOfRangeException(nameof(profile)),
    };
}

/// <summary>
/// A named export configuration.
/// </summary>
public sealed class ExportPreset
{
    // Rate-control bounds (Mbps).
    public const double MinBitrateMbps = 0.1;
    /// <summary>
    /// Inclusive bounds; the BitrateMbps setter does not check them, and only ValidateBitrateMbps
    /// applies them.
    /// </summary>
    public const double MaxBitrateMbps = 1000.0;

    private ExportQuality _quality;
    /// <summary>
    /// Becomes true once the Quality setter runs, including from the constructor, and stays true.
    /// MaxRenderQuality reads it so the legacy flag cannot override a chosen quality.
    /// </summary>
    private bool _qualityExplicitlySet;
    private bool _legacyMaxRenderQuality;

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("codec")]
    public VideoCodec Codec { get; set; }

    [JsonPropertyName("resolution")]
    public ExportResolution Resolution { get; set; } = ExportResolution.MatchTimeline;

    /// <summary>
    /// Target bitrate in Mbps. Null means use the preset default.
    /// </summary>
    [JsonPropertyName("bitrateMbps")]
    public double? BitrateMbps { get; set; }

    [JsonPropertyName("proresProfile")]
    public ProResProfile ProResProfile { get; set; } = ProResProfile.Hq;

    /// <summary>
    /// Unified encoder preset across all codecs. Legacy presets that serialized
    /// a <c>maxRenderQuality</c> boolean without <c>quality</c> are migrated to
    /// <see cref="ExportQuality.Maximum"/> on read.
    /// </summary>
    [JsonPropertyName("quality")]
    public ExportQuality Quality
    {
        get => _quality;
        set
        {
            _quality = value;
            _qualityExplicitlySet = true;
        }
    }

    /// <summary>Legacy boolean; superseded by <see cref="Quality"/> but kept for JSON round-trip.</summary>
    [JsonPropertyName("maxRenderQuality")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool MaxRenderQuality
    {
        get => _legacyMaxRenderQuality;
        // The getter returns the stored legacy flag, not anything derived from Quality. A preset
        // set to Maximum through Quality still writes no maxRenderQuality, because false is
        // omitted.
        set
        {
            _legacyMaxRenderQuality = value;
            // For example, JSON with only "maxRenderQuality": true gives Maximum. Adding
            // "quality": "high" before or after it gives High, since a later Quality set
            // overwrites and an earlier one blocks this line. Setting false never lowers the
            // quality.
            if (value && !_qualityExplicitlySet)
                _quality = ExportQuality.Maximum;
        }
    }

    /// <summary>
    /// Encode at the higher bit depth. Omitted from JSON when false so older
    /// presets round-trip unchanged.
    /// </summary>
    [JsonPropertyName("maxBitDepth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool MaxBitDepth { get; set; }

    [JsonPropertyName("customWidth")]
    public int? CustomWidth { get; set; }

    [JsonPropertyName("customHeight")]
    public int? CustomHeight { get; set; }

    [JsonPropertyName("customFps")]
    public double? CustomFps { get; set; }

    private ExportAudioSettings _audio = new();

    [JsonPropertyName("audio")]
    public ExportAudioSettings Audio
    {
        get => _audio;
        // An "audio": null in JSON or a null assignment yields fresh default settings, so Audio is
        // never null.
        set => _audio = value ?? new ExportAudioSettings();
    }

    /// <summary>Null passes. Otherwise enforces <see cref="MinBitrateMbps"/>–<see cref="MaxBitrateMbps"/>.</summary>
    public static void ValidateBitrateMbps(double? bitrateMbps)
    {
        if (bitrateMbps is null) return;
        var m = bitrateMbps.Value;
        // IsFinite is required because NaN makes both comparisons false. For example, 0.05 throws
        // while 0.1 and 1000 pass.
        if (!double.IsFinite(m) || m < MinBitrateMbps || m > MaxBitrateMbps)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bitrateMbps),
                $"Target bitrate must be between {MinBitrateMbps:0.#} and {MaxBitrateMbps:0.#} Mbps.");
        }
    }

    /// <summary>
    /// The generated id stays unless a deserialized "id" replaces it.
    /// </summary>
    public ExportPreset() => Id = Guid.NewGuid().ToString();

    public ExportPreset(
        string name,
        VideoCodec codec = VideoCodec.H264,
        ExportResolution resolution = ExportResolution.MatchTimeline,
        double? bitrateMbps = null,
        bool maxRenderQuality = false,
        bool maxBitDepth = false,
        ExportQuality? quality = null,
        ProResProfile proresProfile = ProResProfile.Hq)
    {
        Id = Guid.NewGuid().ToString();
        Name = name;
        Codec = codec;
        Resolution = resolution;
        BitrateMbps = bitrateMbps;
        ProResProfile = proresProfile;
        // An explicit quality wins over maxRenderQuality. With neither, Quality keeps the enum's
        // default value and the explicit flag stays false. The legacy field itself is never set
        // here, so new ExportPreset("x", maxRenderQuality: true) has Quality Maximum but
        // MaxRenderQuality false.
        if (quality is { } explicitQuality)
            Quality = explicitQuality;
        else if (maxRenderQuality)
            Quality = ExportQuality.Maximum;
        MaxBitDepth = maxBitDepth;
    }
}
