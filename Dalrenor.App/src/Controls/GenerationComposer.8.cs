/*
 * Nested helper classes hold the state and event handlers that GenerationComposer wires to its
 * resolution fields, source-image checkboxes, remove buttons and mask picker. Each handler changes
 * composer state, such as the `_references` collection, `_mask` or the resolution fields. It then
 * refreshes the summary or sources, and finally calls `InvalidateQuote`, so the quote is always
 * invalidated after the state it depends on has changed. Instances of iw hold the composer and the
 * per-model source `limit`, and ix and iy reach both through `byj`.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;
using Dalrenor.Generation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Dalrenor.App.Controls;

/// <summary>
/// Compact generation panel: resolution, image/video models, and inline references as thumbnails.
/// </summary>
public sealed partial class GenerationComposer : UserControl
{
    private sealed partial class iu
    {
        internal JsonNode? bxy()
        {
            // Passes null for both sizes, so only the selected choice is read; a null result from
            // `Read` yields a null node, otherwise the value is wrapped as a JSON value.
            return resolution.Read(bxx(), null, null) is { } result ? JsonValue.Create(result) : null;
        }

        internal void bxz(object? _, SelectionChangedEventArgs _1)
        {
            bxv.UpdateSettingsSummary();
            bxv.InvalidateQuote();
        }

        internal UnitNumberField bya(string label, double value)
        {
            // Falls back to 1 to 16384 pixels when `limits` is null; `UnitsPerPixel` is a quarter
            // of `step`, so a step of 8 gives 2.
            var spec = new UnitFieldSpec { Unit = "px", Minimum = limits?.MinSide ?? 1, Maximum = limits?.MaxSide ?? 16384, Step = step, UnitsPerPixel = step / 4d, Default = value };
            var field = new UnitNumberField { Spec = spec, Value = value };
            AutomationProperties.SetName(field, label);
            ToolTipService.SetToolTip(field, $"{label}. {resolution.Hint}");
            return field;
        }

        internal void byb(object? _, SelectionChangedEventArgs _1)
        {
            var value = bxx();
            // When switching to the custom choice, seeds the width and height fields with the size
            // parsed from the previous choice, so custom starts from the last preset; if that
            // choice does not parse, the fields keep their values. This must run before `previous`
            // is overwritten below.
            if (value == "\0custom" && ResolutionChoices.ParseSize(previous) is (var oldWidth, var oldHeight))
            {
                width.Value = oldWidth;
                height.Value = oldHeight;
            }
            previous = value;
            custom.Visibility = value == "\0custom" ? Visibility.Visible : Visibility.Collapsed;
            bxv.UpdateSettingsSummary();
            bxv.InvalidateQuote();
        }

        internal void byc(object? _, double _1)
        {
            bxv.UpdateSettingsSummary();
            bxv.InvalidateQuote();
        }

        internal void byd(object? _, double _1)
        {
            bxv.UpdateSettingsSummary();
            bxv.InvalidateQuote();
        }

        internal JsonNode? bye()
        {
            // Unlike `bxy`, this passes the current width and height field values to `Read`.
            return resolution.Read(bxx(), width.Value, height.Value) is { } result ? JsonValue.Create(result) : null;
        }
    }

    private sealed class iw
    {
        public GenerationComposer byg;
        public int limit;

        internal bool byh(MediaManifestEntry e)
        {
            // Accepts only entries with a null or empty generation status; audio always qualifies,
            // while images qualify only when the composer's kind is Image or Transform.
            return string.IsNullOrEmpty(e.GenerationStatus) && (e.Type == ClipType.Audio || ((byg._kind == GenerationKind.Image || byg._kind == GenerationKind.Transform) && e.Type == ClipType.Image));
        }

        internal bool byi(ComboBoxItem i)
        {
            // Compares the item's Tag with the current mask, so a null Tag matches a null mask.
            return (string)i.Tag == byg._mask;
        }
    }

    private sealed class ix
    {
        public MediaManifestEntry asset;
        public iw byj;

        internal void byk(object? _, RoutedEventArgs _1)
        {
            byj.byg._references.Remove(asset.Id);

            byj.byg.RefreshSources();

            byj.byg.InvalidateQuote();
        }
    }

    private sealed class iy
    {
        public CheckBox check;
        public ix byl;
        internal void bym(object? _, RoutedEventArgs _1)
        {
            // An asset that is already referenced returns early, before the limit check, so it
            // never triggers the limit message.
            if (byl.byj.byg._references.Contains(byl.asset.Id))
            {
                return;
            }

            // With a limit of 2 and two references already held, a third check is undone and an
            // error message is shown instead.
            if (byl.byj.byg._references.Count >= byl.byj.limit)
            {
                check.IsChecked = false;
                byl.byj.byg.Message($"This model accepts at most {byl.byj.limit} source images.", true);
                return;
            }

            byl.byj.byg._references.Add(byl.asset.Id);

            byl.byj.byg.RefreshSources();

            byl.byj.byg.InvalidateQuote();
        }
    }

    private sealed class iz

    {
        public ComboBox box;
        public iw byn;
        internal void byo(object? _, SelectionChangedEventArgs _1)
        {
            // A selection that is not a ComboBoxItem, or an item whose Tag is not a string, sets
            // the mask to null.
            byn.byg._mask = (box.SelectedItem as ComboBoxItem)?.Tag as string;
            byn.byg.RefreshSources();
            byn.byg.InvalidateQuote();
        }
    }

    private sealed class ja
    {
        public string id;
        public GenerationComposer byp;

        internal bool byq(MediaManifestEntry e)
        {
            return e.Id == id;
        }

        internal void byr(object _, RoutedEventArgs _1)
        {
            byp._references.Remove(id);
            byp.RefreshSources();
            byp.InvalidateQuote();
        }
    }
}
