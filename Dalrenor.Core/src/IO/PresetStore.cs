/*
 * Keeps text-style and export presets in memory and mirrors each list to its own JSON array file
 * in a presets folder under a base directory. Reads fall back to a legacy-root file only while the
 * new file is missing, but writes always go to the new location, so the first save moves that list
 * over. Each change builds a new list and writes it through a temporary file that is then moved
 * over the target. Only after that does it replace the property, so a failed save leaves the
 * in-memory list as it was. Lookups match either the Id or the name, ignoring case.
 */
using System.Text.Json;
using Dalrenor.Core.Models;
namespace Dalrenor.Core.IO;
public class PresetStore
{
    private static PresetStore? _instance;
    private readonly string _presetDirectory, _textStylesPath, _exportPresetsPath;
    private readonly string? _legacyTextStylesPath, _legacyExportPresetsPath;
    /// <summary>
    /// The shared instance is created on first use with the default roots, which include the legacy
    /// fallback.
    /// </summary>
    public static PresetStore Shared => _instance ??= new PresetStore();
    public static string DefaultBaseDirectory => UserDataRoots.HomeRoot;
    public static string LegacyBaseDirectory => UserDataRoots.LegacyHomeRoot;
    public List<TextStylePreset> TextStyles { get; private set; } = new();
    public List<ExportPreset> ExportPresets { get; private set; } = new();
    public PresetStore(string? baseDirectory = null, string? legacyBaseDirectory = null)
    {
        string root = baseDirectory ?? DefaultBaseDirectory;
        _presetDirectory = Path.Combine(root, "presets");
        _textStylesPath = Path.Combine(_presetDirectory, "text-styles.json");
        _exportPresetsPath = Path.Combine(_presetDirectory, "export-presets.json");
        // A legacy root is used when one is passed, or by default when no base directory is given;
        // for example, new PresetStore("/tmp/x") reads only from /tmp/x/presets.
        string? legacyRoot = legacyBaseDirectory ?? (baseDirectory is null ? LegacyBaseDirectory : null);
        if (legacyRoot != null)
        {
            string legacyDir = Path.Combine(legacyRoot, "presets");
            _legacyTextStylesPath = Path.Combine(legacyDir, "text-styles.json");
            _legacyExportPresetsPath = Path.Combine(legacyDir, "export-presets.json");
        }
        // Loading runs in the constructor, so an invalid preset file makes construction throw.
        LoadAll();
    }
    public string PresetDirectory => _presetDirectory;
    public void LoadAll()
    {
        // Both lists are read before either property is set, so if the second file is invalid,
        // neither list changes.
        var textStyles = Load<TextStylePreset>(ReadPath(_textStylesPath, _legacyTextStylesPath));
        var exportPresets = Load<ExportPreset>(ReadPath(_exportPresetsPath, _legacyExportPresetsPath));
        TextStyles = textStyles;
        ExportPresets = exportPresets;
    }
    private static string ReadPath(string path, string? legacyPath)
    {
        if (File.Exists(path)) return path;
        if (legacyPath != null && File.Exists(legacyPath)) return legacyPath;
        // When neither file exists, the new path is returned and Load yields an empty list.
        return path;
    }
    private static List<T> Load<T>(string path)
    {
        if (!File.Exists(path)) return new();
        // A missing file gives an empty list; a JSON null or malformed JSON throws
        // InvalidDataException naming the path.
        try { return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? throw new InvalidDataException("Preset file must contain a JSON array: " + path); }
        catch (JsonException ex) { throw new InvalidDataException("Preset file is invalid: " + path, ex); }
    }
    private void Save<T>(List<T> items, string path)
    {
        Directory.CreateDirectory(_presetDirectory);
        // The temporary file sits beside the target with a random suffix, so the target is
        // overwritten only after the full JSON has been written.
        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            string json = JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only clears leftovers from a
            // failed serialize, write or move, and errors here are ignored.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { }
        }
    }
    public TextStylePreset SaveTextStyle(string name, TextStyle style)
    {
        // Names match ignoring case, and a match keeps its Id and stored name, so saving "title"
        // over "Title" keeps "Title" and replaces only the style.
        var existing = TextStyles.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            var replacement = new TextStylePreset { Id = existing.Id, Name = existing.Name, Style = style };
            // Swapping by reference keeps the preset in the same position in the list.
            var updatedStyles = TextStyles.Select(item => ReferenceEquals(item, existing) ? replacement : item).ToList();
            Save(updatedStyles, _textStylesPath);
            TextStyles = updatedStyles;
            return replacement;
        }
        var preset = new TextStylePreset(name, style);
        var updated = TextStyles.Append(preset).ToList();
        Save(updated, _textStylesPath);
        TextStyles = updated;
        return preset;
    }
    /// <summary>
    /// The argument is tried as both an Id and a name, and whichever matching preset comes first in
    /// the list is returned.
    /// </summary>
    public TextStylePreset? GetTextStyle(string id) => TextStyles.FirstOrDefault(x => x.Id == id || string.Equals(x.Name, id, StringComparison.OrdinalIgnoreCase));
    public bool RemoveTextStyle(string id)
    {
        var existing = TextStyles.FirstOrDefault(x => x.Id == id || string.Equals(x.Name, id, StringComparison.OrdinalIgnoreCase));
        if (existing == null) return false;
        // Only the first match is removed, even if a later preset also matches.
        var updated = TextStyles.Where(item => !ReferenceEquals(item, existing)).ToList();
        Save(updated, _textStylesPath);
        TextStyles = updated;
        return true;
    }
    public ExportPreset SaveExportPreset(string name, VideoCodec codec, ExportResolution resolution, double? bitrateMbps, bool maxRenderQuality = false, bool maxBitDepth = false, int? customWidth = null, int? customHeight = null, ExportAudioSettings? audio = null, ExportQuality? quality = null, ProResProfile proresProfile = ProResProfile.Hq)
    {
        // Both checks run before any lookup or write.
        audio?.Validate();
        ExportPreset.ValidateBitrateMbps(bitrateMbps);
        // An explicit quality wins; otherwise maxRenderQuality picks High over Standard.
        var effectiveQuality = quality ?? (maxRenderQuality ? ExportQuality.High : ExportQuality.Standard);
        // ProRes presets store no bitrate, whatever was passed; other codecs keep bitrateMbps,
        // which may itself be null.
        var effectiveBitrate = codec == VideoCodec.ProRes ? (double?)null : bitrateMbps;
        var existing = ExportPresets.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            // The replacement keeps the existing Id and name, and a null audio argument becomes a
            // fresh ExportAudioSettings rather than keeping the old preset's audio.
            var replacement = new ExportPreset { Id = existing.Id, Name = existing.Name, Codec = codec, Resolution = resolution, Quality = effectiveQuality, ProResProfile = proresProfile, BitrateMbps = effectiveBitrate, MaxBitDepth = maxBitDepth, Audio = audio ?? new ExportAudioSettings(), CustomWidth = customWidth, CustomHeight = customHeight };
            var updatedPresets = ExportPresets.Select(item => ReferenceEquals(item, existing) ? replacement : item).ToList();
            Save(updatedPresets, _exportPresetsPath);
            ExportPresets = updatedPresets;
            return replacement;
        }
        var preset = new ExportPreset(name, codec, resolution, effectiveBitrate, false, maxBitDepth, effectiveQuality, proresProfile) { Audio = audio ?? new ExportAudioSettings(), CustomWidth = customWidth, CustomHeight = customHeight };
        var updated = ExportPresets.Append(preset).ToList();
        Save(updated, _exportPresetsPath);
        ExportPresets = updated;
        return preset;
    }
    public ExportPreset? GetExportPreset(string id) => ExportPresets.FirstOrDefault(x => x.Id == id || string.Equals(x.Name, id, StringComparison.OrdinalIgnoreCase));
    public bool RemoveExportPreset(string id)
    {
        var existing = ExportPresets.FirstOrDefault(x => x.Id == id || string.Equals(x.Name, id, StringComparison.OrdinalIgnoreCase));
        if (existing == null) return false;
        var updated = ExportPresets.Where(item => !ReferenceEquals(item, existing)).ToList();
        Save(updated, _exportPresetsPath);
        ExportPresets = updated;
        return true;
    }
}
