using Dalrenor.Core.IO;
using System;
using System.IO;
using System.Text.Json.Serialization;
using Dalrenor.Core;
namespace Dalrenor.App.ViewModels;

/// <summary>
/// Display format a <see cref="PreviewGuideState"/> can reference as a
/// reference aspect frame.
/// </summary>
public enum PreviewFormatReference
{
    None,
    Scope,
    Wide,
    Square,
    Portrait,
}

public static class PreviewFormatReferences
{
    /// <summary>
    /// Width divided by height; null for None, meaning no aspect frame is drawn.
    /// </summary>
    public static double? AspectRatio(this PreviewFormatReference format) => format switch
    {
        PreviewFormatReference.Scope => 2.39,
        PreviewFormatReference.Wide => 16.0 / 9.0,
        PreviewFormatReference.Square => 1.0,
        PreviewFormatReference.Portrait => 9.0 / 16.0,
        _ => null,
    };

    /// <summary>
    /// Any value outside the listed formats reads "None", matching the null ratio above.
    /// </summary>
    public static string Label(this PreviewFormatReference format) => format switch
    {
        PreviewFormatReference.Scope => "Scope 2.39:1",
        PreviewFormatReference.Wide => "Wide 16:9",
        PreviewFormatReference.Square => "Square 1:1",
        PreviewFormatReference.Portrait => "Portrait 9:16",
        _ => "None",
    };

    /// <summary>Safe-zone inset per edge: action safe 5%, title safe 10%.</summary>
    public static double Inset(this PreviewSafeZones zone) => zone switch
    {
        PreviewSafeZones.Action => 0.05,
        PreviewSafeZones.Title => 0.10,
        _ => 0,
    };
}

/// <summary>
/// The Preview Monitor's guide/overlay display state: composition grid,
/// safe-zone flags, a reference display-aspect frame, and whether all of it is
/// hidden. Immutable record — `Default` is off; <see cref="Clamp"/> keeps
/// persisted values usable; <see cref="ToJson"/> / <see cref="FromJson"/> are
/// null-safe. <see cref="AnyVisible"/> answers whether any guide is actually
/// drawn.
/// </summary>
public sealed record PreviewGuideState(
    PreviewGridMode Grid = PreviewGridMode.None,
    PreviewSafeZones SafeZones = PreviewSafeZones.None,
    PreviewFormatReference Format = PreviewFormatReference.None,
    bool Hidden = false)
{
    /// <summary>Default guide state: grid and safe zones off, no format
    /// reference, and not hidden.</summary>
    public static PreviewGuideState Default { get; } = new(
        Grid: PreviewGridMode.None,
        SafeZones: PreviewSafeZones.None,
        Format: PreviewFormatReference.None,
        Hidden: false);

    /// <summary>Whether any guide would actually be drawn — the overlay is
    /// visible, and at least one of grid/safe-zone(nonempty mask)/format is
    /// set.</summary>
    [JsonIgnore]
    public bool AnyVisible =>
        !Hidden && (Grid != PreviewGridMode.None ||
                    SafeZones != PreviewSafeZones.None ||
                    Format != PreviewFormatReference.None);

    /// <summary>
    /// Serializes every property except AnyVisible, which is marked to be ignored.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);

    /// <summary>Parses a persisted state; null/empty/corrupt json yields
    /// <see cref="Default"/>. Result is clamped to known enum values.</summary>
    public static PreviewGuideState FromJson(string json)
    {
        try
        {
            // Deserialize returns null for the JSON literal "null"; that case and any parse
            // exception both fall back to Default.
            PreviewGuideState? state = System.Text.Json.JsonSerializer.Deserialize<PreviewGuideState>(json);
            return state is null ? Default : Clamp(state);
        }
        catch
        {
            // A bare catch also covers a null argument, so null input yields Default rather than
            // throwing.
            return Default;
        }
    }

    /// <summary>Coerces unknown grid and format values back to <c>None</c> and
    /// masks the safe-zone flags to their known bits, so deserialized state is
    /// always renderable.</summary>
    public static PreviewGuideState Clamp(PreviewGuideState state) =>
        state with
        {
            Grid = Enum.IsDefined(state.Grid) ? state.Grid : PreviewGridMode.None,
            SafeZones = (PreviewSafeZones)((int)state.SafeZones & 0b111),
            Format = Enum.IsDefined(state.Format) ? state.Format : PreviewFormatReference.None,
        };
}

/// <summary>
/// File-backed persistence of the guide state (`preview-guides.json` under the
/// local app-data root). Saves via temp-file + replace on explicit change.
/// </summary>
public static class PreviewGuideStore
{
    /// <summary>
    /// The file name stays fixed because Load and Save both resolve to this same path unless a path
    /// is passed in.
    /// </summary>
    public static string DefaultPath => Path.Combine(UserDataRoots.LocalAppDataRoot, "preview-guides.json");

    public static PreviewGuideState Load(string? path = null)
    {
        string target = path ?? DefaultPath;
        // Reading can fail after the existence check, for example on a locked or removed file;
        // every such failure returns Default.
        try
        {
            return File.Exists(target)
                ? PreviewGuideState.FromJson(File.ReadAllText(target))
                : PreviewGuideState.Default;
        }
        catch
        {
            // Corrupt/unreadable file falls back to Default.
            return PreviewGuideState.Default;
        }
    }

    public static void Save(PreviewGuideState state, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        string target = path ?? DefaultPath;
        try
        {
            string? folder = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(folder))
            {
                // Creates the settings folder on first save; this is skipped when the target has
                // no directory part.
                Directory.CreateDirectory(folder);
            }

            // Writing a sibling temp file and then moving it over the target means a failed write
            // leaves the previous file in place rather than a truncated one.
            string tempPath = target + ".tmp";
            // Clamps before writing, so values outside the known enum members are never persisted.
            File.WriteAllText(tempPath, PreviewGuideState.Clamp(state).ToJson());
            File.Move(tempPath, target, overwrite: true);
        }
        catch
        {
            // Best-effort: a failed write never throws into the UI.
        }
    }
}
