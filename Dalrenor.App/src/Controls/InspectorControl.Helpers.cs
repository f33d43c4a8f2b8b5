/*
 * Holds helpers for the inspector control. It pairs property keys with short labels, reads a
 * clip's text animation preset with every absent or disabled form turned into "off", and wires a
 * numeric field to its row's reset button. It also declares small records and a class that carry
 * effect ids, move targets, parameter input pairs and keyframe status as keys or tags.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Models;

namespace Dalrenor.App.Controls;

public sealed partial class InspectorControl : UserControl
{
    private static readonly (string, string)[] LaneProperties =
    [
        ("opacity", "Op"),
        ("scale", "Sc"),
        ("position", "Pos"),
        ("rotation", "Rot"),
        ("crop", "Cr"),
    ];

    /// <summary>
    /// The clip's text animation preset, with an absent, empty or "none" preset read as "off".
    /// </summary>
    internal static string TextAnimationPresetKey(Clip clip)
    {
        // A null text animation or a null preset both fall back to "off".
        string preset = ReadTextAnimation(clip)?.Preset ?? "off";
        // Empty and "none" also become "off", so callers see one value for a disabled preset.
        if (string.IsNullOrEmpty(preset) || preset == "none")
        {
            preset = "off";
        }

        return preset;
    }

    /// <summary>
    /// Keeps the row's reset button in step with whether its field differs from the default.
    /// </summary>
    internal static void BindFieldRow(UnitNumberField field, EditorRow row)
    {
        void Sync() => row.CanReset = field.DiffersFromDefault;

        field.RegisterPropertyChangedCallback(UnitNumberField.ValueProperty, (_, _) => Sync());
        field.RegisterPropertyChangedCallback(UnitNumberField.SpecProperty, (_, _) => Sync());
        field.RegisterPropertyChangedCallback(UnitNumberField.IsMixedProperty, (_, _) => Sync());
        // The callbacks fire only on later changes, so this call sets the initial state.
        Sync();
    }

    private void UpdateTransitionDurationReset()
    {
        TransitionDurationRow.CanReset = TransitionDurationBox.DiffersFromDefault;
    }

    /// <summary>
    /// Record struct value equality compares all six fields at once.
    /// </summary>
    private readonly record struct KfStatusKey(string ClipId, int Count, bool InClip, bool Has, bool HasPrev, bool HasNext);

    private sealed record EffectCatalogItem(string Id, string Category, string DisplayName)
    {
        /// <summary>
        /// For example, Category "Color" and DisplayName "Blur" give "Color · Blur".
        /// </summary>
        public string Label => Category + " · " + DisplayName;
    }

    private sealed record EffectIdTag(string EffectId);

    private sealed record EffectMoveTag(string EffectId, int DestinationIndex);

    private sealed class EffectParameterInputPair
    {
        public EffectParameterInputPair(string effectId, string key, Slider slider, UnitNumberField field)
        {
            EffectId = effectId;
            Key = key;
            Slider = slider;
            Field = field;
        }

        public string EffectId { get; }

        public string Key { get; }

        public Slider Slider { get; }

        public UnitNumberField Field { get; }

        /// <summary>
        /// The only settable member; the others are fixed by the constructor.
        /// </summary>
        public bool Syncing { get; set; }
    }
}
