/*
 * Tracks the state of hosted video, audio and upscale generation: the chosen model, its operation
 * and the project assets picked as inputs. SeedMediaSource turns a pending asset id into a model,
 * operation and first reference. RebuildMediaState redraws the settings panel and trims references
 * to fit the operation's input slots. The operation and source pickers change _operation or
 * _mediaReferences, then call RebuildMediaState or RefreshMediaSources and InvalidateQuote.
 * RefreshMediaSources redraws the source strip and updates the message from
 * MissingMediaInputsMessage.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using Dalrenor.App.Controls.Shared;

namespace Dalrenor.App.Controls;

public sealed partial class GenerationComposer : UserControl
{
    /// <summary>
    /// Asset id waiting for SeedMediaSource. It is cleared once used or when the asset is gone, but
    /// kept when there is no catalog or no model fits, so a later call can still use it.
    /// </summary>
    private string? _pendingMediaSource;
    /// <summary>
    /// Null for the Image kind, so image models go through ImageModel instead. A missing model id
    /// is looked up as "".
    /// </summary>
    private HostedMediaProfile? MediaModel => _kind == GenerationKind.Image ? null : _mediaCatalog?.Get(_modelId ?? "");
    private bool HasHostedQuote => ImageModel is not null || MediaModel is not null;
    private HostedMediaOperationProfile? MediaOperation => MediaModel?.Operation(_operation);
    private bool MediaNeedsPrompt => MediaOperation?.PromptRequired == true;
    /// <summary>
    /// A prompt is accepted only when the operation's PromptMaxLength is positive. A missing
    /// operation counts as 0.
    /// </summary>
    private bool MediaAcceptsPrompt => (MediaOperation?.PromptMaxLength ?? 0) > 0;
    /// <summary>
    /// Gives "" when the operation takes no prompt, whatever text the hidden box still holds.
    /// </summary>
    private string MediaPrompt => MediaAcceptsPrompt ? _prompt.Text.Trim() : "";
    /// <summary>
    /// Unknown operations fall back to their id with spaces, so "foo_bar" shows as "foo bar".
    /// </summary>
    private static string MediaOperationLabel(string operation) => operation switch
    {
        "text_to_video" => "Generate video",
        "image_to_video" => "Animate frames",
        "reference_to_video" => "Video from references",
        "video_edit" => "Edit video",
        "motion_control" => "Motion control",
        "lip_sync" => "Lip sync",
        "text_to_music" => "Create music",
        "video_to_music" => "Music for video",
        "text_to_sfx" => "Create sound effects",
        "video_to_sfx" => "Sound effects for video",
        "text_to_speech" => "Text to speech",
        "dubbing" => "Dub audio",
        "audio_isolation" => "Isolate voice",
        "text_to_audio" => "Generate audio",
        "upscale_video" => "Upscale video",
        "upscale_image" => "Upscale image",
        _ => operation.Replace('_', ' ')
    };
    /// <summary>
    /// Same fallback as MediaOperationLabel for roles not listed.
    /// </summary>
    private static string MediaRoleLabel(string role) => role switch
    {
        "first_frame" => "First frame",
        "last_frame" => "Last frame",
        "reference_image" => "Reference image",
        "source_video" => "Source video",
        "source_audio" => "Source audio",
        _ => role.Replace('_', ' ')
    };
    /// <summary>
    /// Picks the operation from the kind and the asset type. For Upscale, an image asset gives
    /// upscale_image and anything else upscale_video. For Video, an image asset gives
    /// image_to_video and anything else video_edit. Every other kind gives audio_isolation.
    /// </summary>
    private void SeedMediaSource()
    {
        if (_pendingMediaSource is not { } source || _mediaCatalog is null) return;
        var asset = _project?.Manifest.Entries.FirstOrDefault(e => e.Id == source);
        if (asset is null) { _pendingMediaSource = null; return; }
        var wanted = _kind == GenerationKind.Upscale
            ? asset.Type == ClipType.image ? "upscale_image" : "upscale_video"
            : _kind == GenerationKind.Video
                ? asset.Type == ClipType.image ? "image_to_video" : "video_edit"
                : "audio_isolation";
        // Keeps models whose category matches the lowercased kind and whose wanted operation has a
        // slot that takes this asset type.
        var models = _mediaCatalog.Models.Where(m => m.Category == _kind.ToString().ToLowerInvariant()
            && m.Operation(wanted) is { } match
            && match.Inputs.Any(s => s.Kinds.Contains(asset.Type.ToString()))).ToList();
        // Prefers the current model if it is available, then any available model, then the first
        // match even if it is unavailable.
        var profile = models.FirstOrDefault(m => m.Id == _modelId && _mediaCatalog.IsAvailable(m, wanted))
            ?? models.FirstOrDefault(m => _mediaCatalog.IsAvailable(m, wanted))
            ?? models.FirstOrDefault();
        if (profile is null) return;
        _modelId = profile.Id;
        _operation = wanted;
        // The null-forgiving and First calls cannot fail here, because the filter above already
        // required this operation and a matching slot.
        var slot = profile.Operation(wanted)!.Inputs.First(s => s.Kinds.Contains(asset.Type.ToString()));
        // Seeding replaces all earlier references with this one source.
        _mediaReferences.Clear();
        _mediaReferences.Add((slot.Role, source));
        _pendingMediaSource = null;
    }
    /// <summary>
    /// Needs MediaModel to be non-null. preserveOperation and whether references exist are passed
    /// to PreferredOperation, which decides whether the current _operation is kept.
    /// </summary>
    private void RebuildMediaState(bool preserveOperation = false)
    {
        var profile = MediaModel!;
        _suppress = true;
        _settingsContent.Children.Clear();
        _settingReaders.Clear();
        _mediaSettingGroups.Clear();
        var operation = GenerationModelGrouping.PreferredOperation(
            _mediaCatalog, profile, _operation, _mediaReferences.Count > 0, preserveOperation);
        // With no usable operation, _operation becomes "" and the reference list is cleared
        // further down.
        _operation = operation?.Operation ?? "";
        _operationButton.Visibility = Visibility.Visible;
        SetTrigger(_operationButton, MediaOperationLabel(_operation), true);
        SetButtonText(_models, profile.DisplayName);
        ToolTipService.SetToolTip(_models, profile.DisplayName);
        _settingsContent.Children.Add(DalrenorMenu.Title(profile.DisplayName, false));
        // Settings that belong to input slots are left out of the general panel, so each is shown
        // only once.
        var inputNames = operation?.Inputs.SelectMany(s => s.Settings).ToHashSet(StringComparer.Ordinal) ?? [];
        var settings = profile.Settings.Where(s => !inputNames.Contains(s.Name)).ToList();
        foreach (var option in settings)
        {
            FrameworkElement control;
            // A setting with no allowed values and a default that parses as a bool becomes a
            // checkbox. For example, a default of "true" starts checked.
            if (option.AllowedValues.Count == 0 && bool.TryParse(option.DefaultValue, out var checkedByDefault))
            {
                var check = new CheckBox { Content = SettingLabel(option.Name), IsChecked = checkedByDefault };
                AutomationProperties.SetName(check, SettingLabel(option.Name));
                // The reader reads the checkbox when called, not when it is built, so later
                // toggles are picked up.
                _settingReaders[option.Name] = () => JsonValue.Create(check.IsChecked == true);
                check.Checked += (_, _) => { InvalidateQuote(false); UpdateSettingsSummary(); };
                check.Unchecked += (_, _) => { InvalidateQuote(false); UpdateSettingsSummary(); };
                ToolTipService.SetToolTip(check, option.Description);
                control = check;
            }
            else control = BuildSetting(new HostedImageSettingOption
            {
                Name = option.Name,
                AllowedValues = option.ChoiceValues().ToList(),
                DefaultValue = option.DefaultValue == "(omitted)" ? "" : option.DefaultValue,
                Description = option.Description
            });
            _settingsContent.Children.Add(control);
            // Keyed by setting name, so a repeated name keeps only the last control.
            _mediaSettingGroups[option.Name] = control;
        }
        if (settings.Count == 0)
            _settingsContent.Children.Add(Label("This operation uses the model's standard settings.", 12));
        if (operation is not null)
        {
            // Drops references whose role has no slot. The loop then keeps only the first Max per
            // role: with Max 1 and two first_frame references, the second is removed.
            _mediaReferences.RemoveAll(r => operation.Inputs.All(s => s.Role != r.Role));
            foreach (var slot in operation.Inputs)
                foreach (var extra in _mediaReferences.Where(r => r.Role == slot.Role).Skip(slot.Max).ToArray())
                    _mediaReferences.Remove(extra);
        }
        else _mediaReferences.Clear();
        _referencesButton.Visibility = operation?.Inputs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _prompt.Visibility = MediaAcceptsPrompt ? Visibility.Visible : Visibility.Collapsed;
        // A PromptMaxLength of 0 still gives 1, and a missing operation gives 2000.
        _prompt.MaxLength = Math.Max(1, operation?.PromptMaxLength ?? 2000);
        // For example, a Video kind with an optional prompt shows "Describe the video (optional)".
        // The Audio kind always says "audio".
        _prompt.PlaceholderText = _operation == "text_to_speech" ? "Write the words to speak"
            : "Describe the " + (_kind == GenerationKind.Audio ? "audio" : _operation == "upscale_image" ? "image" : "video") + (MediaNeedsPrompt ? "" : " (optional)");
        // Cleared before the refresh, summary and quote calls below, which run with it off.
        _suppress = false;
        RefreshMediaSources();
        UpdateSettingsSummary();
        InvalidateQuote(true);
        // An unavailable or missing operation shows the unavailable notice. Otherwise the
        // missing-input text is shown, which is null when nothing is missing.
        if (operation is null || !_mediaCatalog.IsAvailable(profile, _operation))
            Message("This model operation is not available yet.", false);
        else
            Message(MissingMediaInputsMessage(operation)!, false);
        AutomationProperties.SetName(_submit, MediaOperationLabel(_operation));
    }
    /// <summary>
    /// Lists every operation of the model. Unavailable ones are marked but can still be chosen.
    /// </summary>
    private void ShowMediaOperations()
    {
        var profile = MediaModel!;
        var list = new StackPanel();
        Flyout? flyout = null;
        foreach (var op in profile.Operations)
        {
            var row = DalrenorMenu.SelectRow(MediaOperationLabel(op.Operation) + (_mediaCatalog!.IsAvailable(profile, op.Operation) ? "" : " · unavailable"), op.Operation == _operation, "Select " + MediaOperationLabel(op.Operation));
            ToolTipService.SetToolTip(row, "Select " + MediaOperationLabel(op.Operation));
            // Rebuilds with preserveOperation true so the clicked operation is kept. The flyout
            // variable is set after the loop, before any click can fire.
            row.Click += (_, _) => { _operation = op.Operation; RebuildMediaState(true); flyout?.Hide(); };
            list.Children.Add(row);
        }
        flyout = ShowPopover(_operationButton, list, true);
    }
    private void ShowMediaReferences()
    {
        // Looks up the current operation in the model's Operations list. Nothing opens without a
        // matching operation and a project.
        var operation = MediaModel?.Operations.FirstOrDefault(o => o.Operation == _operation);
        if (operation is null || _project is null) return;
        var panel = new StackPanel { Spacing = 8 };
        if (_operation == "reference_to_video") panel.Children.Add(Label("Choose at least one image or video reference.", 12));
        // Dubbing and isolation use a single picker under the source_audio role. Isolation lists
        // only audio assets, and dubbing lists audio and video.
        if (_operation is "dubbing" or "audio_isolation")
        {
            panel.Children.Add(DalrenorMenu.Title("Source audio or video", false));
            var source = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            source.Items.Add(new ComboBoxItem { Content = "Choose source…", Tag = "" });
            var wanted = _operation == "audio_isolation" ? new List<string> { "audio" } : new List<string> { "audio", "video" };
            foreach (var asset in _project.Manifest.Entries.Where(e => wanted.Contains(e.Type.ToString().ToLowerInvariant()))) source.Items.Add(SourceItem(asset));
            // With no source_audio reference, the default tuple's SourceId is null. The ?? then
            // falls back to the first item, the placeholder.
            source.SelectedItem = source.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag as string == _mediaReferences.FirstOrDefault(r => r.Role == "source_audio").SourceId) ?? source.Items.First();
            AutomationProperties.SetName(source, "Source audio or video");
            // Any choice first clears every reference, so at most one source stays. Choosing the
            // placeholder leaves none.
            source.SelectionChanged += (_, _) => { _mediaReferences.Clear(); if (source.SelectedItem is ComboBoxItem { Tag: string id } && !string.IsNullOrWhiteSpace(id)) _mediaReferences.Add(("source_audio", id)); RefreshMediaSources(); InvalidateQuote(true); };
            panel.Children.Add(source); ShowPopover(_referencesButton, panel, false); return;
        }
        foreach (var slot in operation.Inputs)
        {
            panel.Children.Add(Label(MediaRoleLabel(slot.Role) + (slot.Min == 0 ? " (optional)" : " (required)"), 13));
            var candidates = _project.Manifest.Entries.Where(e => slot.Kinds.Contains(e.Type.ToString().ToLowerInvariant())).ToList();
            if (candidates.Count == 0) panel.Children.Add(Label($"Import {string.Join(" or ", slot.Kinds)} media to choose a source.", 12));
            // Slots with Max 1 get a dropdown. Larger slots get one checkbox per candidate asset.
            if (slot.Max == 1)
            {
                var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
                box.Items.Add(new ComboBoxItem { Content = "Choose source…", Tag = "" });
                foreach (var asset in candidates) box.Items.Add(SourceItem(asset));
                var current = _mediaReferences.FirstOrDefault(r => r.Role == slot.Role).SourceId;
                box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag as string == current) ?? box.Items.First();
                AutomationProperties.SetName(box, MediaRoleLabel(slot.Role));
                box.SelectionChanged += (_, _) => {
                    // The chosen asset replaces that role's earlier reference.
                    _mediaReferences.RemoveAll(r => r.Role == slot.Role);
                    if (box.SelectedItem is ComboBoxItem { Tag: string id } && !string.IsNullOrWhiteSpace(id)) _mediaReferences.Add((slot.Role, id));
                    RefreshMediaSources(); InvalidateQuote(true);
                };
                panel.Children.Add(box);
            }
            else foreach (var asset in candidates)
                {
                    var check = new CheckBox { Content = SourceRow(asset, false), IsChecked = _mediaReferences.Contains((slot.Role, asset.Id)) };
                    AutomationProperties.SetName(check, MediaRoleLabel(slot.Role) + " " + asset.Name);
                    // Checked re-checks the count against Max; beyond the limit the reference is
                    // removed and the box unticked instead, so the list never exceeds Max.
                    check.Checked += (_, _) => { if (check.IsChecked == true && _mediaReferences.Count(r => r.Role == slot.Role) < slot.Max) _mediaReferences.Add((slot.Role, asset.Id)); else { _mediaReferences.Remove((slot.Role, asset.Id)); check.IsChecked = false; } RefreshMediaSources(); InvalidateQuote(true); };
                    // Also runs when the Checked handler unticks a box over the limit. Removing an
                    // absent tuple changes nothing.
                    check.Unchecked += (_, _) => { _mediaReferences.Remove((slot.Role, asset.Id)); RefreshMediaSources(); InvalidateQuote(true); };
                    panel.Children.Add(check);
                }
        }
        ShowPopover(_referencesButton, panel, false);
    }
    /// <summary>
    /// Redraws one chip per reference. It loops over a copy so that references to assets no longer
    /// in the manifest can be removed during the loop.
    /// </summary>
    private void RefreshMediaSources()
    {
        _sourceStrip.Children.Clear();
        foreach (var input in _mediaReferences.ToArray())
        {
            var asset = _project?.Manifest.Entries.FirstOrDefault(e => e.Id == input.SourceId);
            if (asset is null) { _mediaReferences.Remove(input); continue; }
            var remove = TextButton(MediaRoleLabel(input.Role) + ": " + asset.Name + " ×", "Remove " + MediaRoleLabel(input.Role));
            // Each chip holds its own tuple, so a click removes only that reference and then
            // redraws.
            remove.Click += (_, _) => { _mediaReferences.Remove(input); RefreshMediaSources(); InvalidateQuote(true); };
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            item.Children.Add(SourceThumbnail(asset));
            item.Children.Add(remove);
            _sourceStrip.Children.Add(item);
        }
        _sourceStrip.Visibility = _sourceStrip.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // For example, two references label the button "2 sources".
        SetTrigger(_referencesButton, _mediaReferences.Count == 0 ? "+ Sources" : $"{_mediaReferences.Count} sources", _mediaReferences.Count > 0);
        // The message is only touched when the operation is available, so the unavailable notice
        // from RebuildMediaState stays.
        if (MediaModel is { } profile && MediaOperation is { } operation && _mediaCatalog?.IsAvailable(profile, _operation) == true)
        {
            var missing = MissingMediaInputsMessage(operation);
            if (missing is not null) Message(missing, false);
            else if (_message.Text.EndsWith("in + Sources to check price and generate.", StringComparison.Ordinal)) Message(null, false);
        }
    }

    /// <summary>
    /// Returns null when the references are enough for a quote and generation. Otherwise it returns
    /// the text asking for what is missing.
    /// </summary>
    private string? MissingMediaInputsMessage(HostedMediaOperationProfile op)
    {
        if (_operation == "reference_to_video")
        {
            if (_mediaReferences.Count == 0) return "Add at least one reference in + Sources to check price and generate.";
            // For these two models, references with only the source_audio role are not enough.
            if (_modelId is "seedance-2.5" or "seedance-2.5-flash"
                && !_mediaReferences.Any(r => r.Role != "source_audio"))
                return "Add at least one image or video reference in + Sources to check price and generate.";
            return null;
        }
        // These operations need exactly one reference, the source picked in ShowMediaReferences.
        if (_operation is "dubbing" or "audio_isolation")
            return _mediaReferences.Count == 1 ? null : "Add a source audio or video in + Sources to check price and generate.";
        // Lists every slot holding fewer references than its Min. For example, first_frame and
        // last_frame with Min 1 and no references give "Add First frame and Last frame in +
        // Sources to check price and generate."
        var missing = op.Inputs
            .Where(slot => _mediaReferences.Count(r => r.Role == slot.Role) < slot.Min)
            .Select(slot => MediaRoleLabel(slot.Role)).ToList();
        return missing.Count == 0 ? null : "Add " + string.Join(" and ", missing)
            + " in + Sources to check price and generate.";
    }
}
