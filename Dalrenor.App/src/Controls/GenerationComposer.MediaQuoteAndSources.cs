/*
 * Validates and types the media inputs for a generation request, asks for a price quote off the UI
 * thread, builds the source-picker rows with cached thumbnails, and runs the timer and lifecycle
 * handlers. RunMediaQuoteAsync checks MediaInputsReady, then converts the settings through
 * ReadMediaSettings. It sends the request and keeps the answer only if _loadVersion, the project
 * and account, and the quote revision are all unchanged. The _quoteCts, _inFlightQuoteTask and
 * _quote state is shared with CancelInFlightQuote and the timers. OnUnloaded bumps _loadVersion so
 * quotes still running discard their results.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Generation;
using Dalrenor.Mcp;
using Dalrenor.Media.Cache;

namespace Dalrenor.App.Controls;

public sealed partial class GenerationComposer : UserControl
{
    /// <summary>
    /// Returns false at the first failed check. The final step requires every input slot the
    /// operation declares to have a reference count within its Min..Max; for example, a slot with
    /// Min 1 and Max 1 fails with zero or two references of that role.
    /// </summary>
    private bool MediaInputsReady()
    {
        var model = MediaModel;
        if (model == null || !_mediaCatalog!.IsAvailable(model, _operation!)) return false;
        if (MediaNeedsPrompt && string.IsNullOrWhiteSpace(_prompt.Text)) return false;
        // First throws if the model lists no entry for the current operation.
        var operation = model.Operations.First(o => o.Operation == _operation);
        // An empty prompt skips the minimum-length check. With a minimum of 10, "cat" fails here
        // but "" does not, though "" can already have failed the required-prompt check above.
        if (MediaPrompt.Length > 0 && MediaPrompt.Length < operation.PromptMinLength) return false;
        if (_operation is "dubbing" or "audio_isolation" && _mediaReferences.Count != 1) return false;
        if (_mediaReferences.Count > 8) return false;
        if (_operation == "reference_to_video" && _mediaReferences.Count == 0) return false;
        // For these two models, reference_to_video needs at least one reference whose role is not
        // source_audio, so a set of audio-only references is rejected.
        if (_modelId is "seedance-2.5" or "seedance-2.5-flash" &&
            _operation == "reference_to_video" &&
            !_mediaReferences.Any(r => r.Role != "source_audio")) return false;
        return operation.Inputs.All(s =>
        {
            var count = _mediaReferences.Count(r => r.Role == s.Role);
            return count >= s.Min && count <= s.Max;
        });
    }

    /// <summary>
    /// Rewrites ReadSettings' string values as int, decimal or bool JSON values. Bad input throws
    /// InvalidOperationException with a user-facing message, which RunMediaQuoteAsync shows.
    /// </summary>
    private JsonObject ReadMediaSettings()
    {
        var settings = ReadSettings();
        // Keys are copied to an array because the loop reassigns entries, which would break live
        // enumeration of the JsonObject.
        foreach (var key in settings.Select(p => p.Key).ToArray())
        {
            if (settings[key]?.ToString() is not { } value) continue;
            var schema = MediaModel?.Settings.FirstOrDefault(s => s.Name == key && (s.Operations == null ||
                                                                                   s.Operations.Contains(_operation!)));
            // Settings with a list of allowed values stay as the selected string.
            if (schema?.AllowedValues.Count > 0) continue; // Strings and selected values.
            var omittedDuration = key == "duration" && schema?.DefaultValue == "(omitted)";
            // `is` binds tighter than `&&`, so this is !omittedDuration && (key is ...). A
            // duration whose default is "(omitted)" goes to the decimal branch instead, so "5.5"
            // becomes 5.5 rather than an error.
            if (!omittedDuration && key is "duration" or "count" or "seed" or "target_fps" or "num_speakers")
            {
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    throw new InvalidOperationException($"{SettingLabel(key)} must be a whole number.");
                settings[key] = number;
            }
            else if (omittedDuration || key is "stability" or "upscale_factor" or "noise_scale" or "temperature" or "speed" or "pitch" or "volume" or
                     "prompt_influence" or "creativity" || decimal.TryParse(schema?.DefaultValue, NumberStyles.Float,
                         CultureInfo.InvariantCulture, out _))
            {
                // Reached for the listed keys, an omitted-default duration, or any key whose
                // schema default parses as a number. A default of "0.5" makes "0.75" the decimal
                // 0.75. The invariant culture means "0,75" throws. Strings that match no rule stay
                // strings.
                if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    throw new InvalidOperationException($"{SettingLabel(key)} must be a number.");
                settings[key] = number;
            }
            else if (value is "true" or "false") settings[key] = value == "true";
        }
        // Only the field that matches the upscale mode is sent.
        if (settings["upscale_mode"]?.ToString() is { } mode)
            settings.Remove(mode == "target" ? "upscale_factor" : "target_resolution");
        return settings;
    }

    /// <summary>
    /// Shows target_resolution only in "target" mode and upscale_factor otherwise, matching the
    /// field ReadMediaSettings keeps. Models without upscale_mode return early and leave visibility
    /// alone.
    /// </summary>
    private void UpdateMediaSettingVisibility(JsonObject settings)
    {
        if (MediaModel == null || settings["upscale_mode"]?.ToString() is not { } mode) return;
        if (_mediaSettingGroups.TryGetValue("target_resolution", out var target))
            target.Visibility = mode == "target" ? Visibility.Visible : Visibility.Collapsed;
        if (_mediaSettingGroups.TryGetValue("upscale_factor", out var factor))
            factor.Visibility = mode == "target" ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task RunMediaQuoteAsync()
    {
        if (_busy || !_ready || MediaModel is not { } model || _project is null) return;
        if (!MediaInputsReady())
        {
            Message("Choose the required sources and enter any required text before checking the price.", false);
            return;
        }
        JsonObject settings;
        try { settings = ReadMediaSettings(); }
        catch (Exception ex) { Message(ex.Message, true); return; }

        // The previous quote is cancelled before the new revision starts. Project, owner and load
        // version are captured now so that later checks can see whether the context changed during
        // the await.
        CancelInFlightQuote();
        var revision = _quote.BeginQuote();
        var project = _project;
        var owner = Services.AccountSessionService.Current.UserId;
        var version = _loadVersion;
        var cts = new CancellationTokenSource();
        _quoteCts = cts;
        var args = new JsonObject
        {
            ["model"] = model.Id,
            ["operation"] = _operation!,
            ["prompt"] = MediaPrompt,
            ["settings"] = settings,
            ["inputs"] = new JsonArray(_mediaReferences.Select(r => (JsonNode)new JsonObject
            {
                ["role"] = r.Role, ["mediaRef"] = r.SourceId
            }).ToArray())
        };
        ClearStaleQuoteMessage();
        UpdateCreditDisplay();
        try
        {
            // If the token is already cancelled, Task.Run throws OperationCanceledException, which
            // the empty catch below swallows.
            var execution = Task.Run(() => ToolExecutor.ExecuteGenerationForProject(project, "quote_media", args, owner, cts.Token), cts.Token);
            var result = await execution;
            // Results are dropped silently when the control was unloaded, the project or account
            // changed, or a newer quote began.
            if (version != _loadVersion || !ContextMatches(project, owner) || revision != _quote.Revision) return;
            if (result.IsError) throw new InvalidOperationException(ResultText(result));
            // Empty content parses as "{}". That leaves expiresAt missing, so the "price expired"
            // error below is raised.
            var node = JsonNode.Parse(result.Content.FirstOrDefault()?.Text ?? "{}");
            // A missing quoteId or credits value is passed as "" or -1. An unparsable expiry, or a
            // false result from Accept, is reported as an expired price.
            if (!DateTimeOffset.TryParse(node?["expiresAt"]?.GetValue<string>(), out var expires) ||
                !_quote.Accept(revision, node?["quoteId"]?.GetValue<string>() ?? "",
                    node?["credits"]?.GetValue<int>() ?? -1, expires, DateTimeOffset.UtcNow))
                throw new InvalidOperationException("The price expired. Check it again.");
            var outputNote = node?["outputNote"]?.GetValue<string>();
            Message((string.IsNullOrWhiteSpace(outputNote) ? "" : outputNote + " ") +
                    "Credits are reserved on submit and charged on delivery." +
                    (_mediaCatalog?.DevelopmentPrices == true ? " Development prices." : ""), false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // An error is shown only if it still belongs to the current context and revision.
            if (version == _loadVersion && ContextMatches(project, owner) && revision == _quote.Revision)
                Message(ex.Message, true);
        }
        finally
        {
            // EndQuote runs with this call's revision whether it succeeded, failed or was
            // cancelled.
            _quote.EndQuote(revision);
            // A newer quote may already have replaced _quoteCts. Clearing only when it is still
            // ours keeps that newer token and task reachable for cancellation.
            if (ReferenceEquals(_quoteCts, cts))
            {
                _quoteCts = null;
                _inFlightQuoteTask = null;
            }
            cts.Dispose();
            // After unload, the version check keeps a finished quote from touching the credit
            // display.
            if (version == _loadVersion) UpdateCreditDisplay();
        }
    }

    /// <summary>
    /// Picker items (pickerText) get a single trimmed line. Other rows get smaller,
    /// secondary-coloured wrapped text. The thumbnail sits in the auto-width column and the label
    /// fills the rest.
    /// </summary>
    private FrameworkElement SourceRow(MediaManifestEntry asset, bool pickerText = false)
    {
        var label = new TextBlock { Text = asset.Name, VerticalAlignment = VerticalAlignment.Center };
        // The button is narrow; a ToolTip would show at the reference point and
        // cover it, so keep truncation plus the automation name instead.
        if (pickerText) label.TextTrimming = TextTrimming.CharacterEllipsis;
        else
        {
            label.FontSize = 12;
            label.Foreground = AppTheme.Text.SecondaryBrush;
            label.TextWrapping = TextWrapping.WrapWholeWords;
        }
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(SourceThumbnail(asset));
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        return row;
    }

    private ComboBoxItem SourceItem(MediaManifestEntry asset)
    {
        // Tag carries the asset id for the selection. The automation name is set because the
        // content is a Grid, not text.
        var item = new ComboBoxItem { Content = SourceRow(asset, true), Tag = asset.Id };
        AutomationProperties.SetName(item, asset.Name);
        return item;
    }

    /// <summary>
    /// Matches only the asset whose Id equals the first entry of _references.
    /// </summary>
    private bool SeedanceReferenceImageAllowed(MediaManifestEntry e) =>
        e.Id == _references[0];

    /// <summary>
    /// Small poster for a source; audio, and media without a frame, show a
    /// type icon instead.
    /// </summary>
    private FrameworkElement SourceThumbnail(MediaManifestEntry asset)
    {
        var cell = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = AppTheme.CornerRadius.XsSm,
            Background = AppTheme.Background.RaisedBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        // With no image, a type icon is shown; any type other than audio or image gets the video
        // icon.
        if (SourceImage(asset) is not { } image)
        {
            cell.Child = new FluentIcon
            {
                Icon = asset.Type switch
                {
                    ClipType.audio => Icons.MusicNote2,
                    ClipType.image => Icons.Image,
                    _ => Icons.Video
                },
                Width = 18,
                Height = 18,
                Fill = AppTheme.Text.SecondaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return cell;
        }

        cell.Child = new Microsoft.UI.Xaml.Controls.Image
        {
            Source = image,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill
        };
        // Images also get a bounded hover preview.
        if (asset.Type == ClipType.image)
        {
            // The preview reuses the same BitmapImage. Images are decoded at 240 logical pixels
            // wide, which matches the 240 cap.
            var preview = new Microsoft.UI.Xaml.Controls.Image
            {
                Source = image,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                MaxWidth = 240,
                MaxHeight = 240
            };
            AutomationProperties.SetName(preview, asset.Name);
            ToolTipService.SetToolTip(cell, new ToolTip { Content = preview });
        }
        return cell;
    }

    /// <summary>
    /// Results are cached by asset id, but only on success. A missing file or uncached video frame
    /// returns null and is retried on the next call. Audio returns null before any path lookup, and
    /// any exception also yields null.
    /// </summary>
    private BitmapImage? SourceImage(MediaManifestEntry asset)
    {
        if (_sourceImages.TryGetValue(asset.Id, out var cached)) return cached;
        if (asset.Type is not (ClipType.video or ClipType.image)) return null;
        try
        {
            var path = _project?.Resolver.ResolvePath(asset);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // An image is its own frame, not a timeline position.
            BitmapImage image;
            if (asset.Type == ClipType.image)
                image = new BitmapImage(new Uri(path))
                {
                    DecodePixelType = DecodePixelType.Logical,
                    DecodePixelWidth = 240
                };
            else
            {
                // Video only uses a frame already in the thumbnail cache; this method never
                // generates one.
                var frame = LibraryFrame(path, asset.Duration);
                if (frame == null) return null;
                image = new BitmapImage(new Uri(frame));
            }
            _sourceImages[asset.Id] = image;
            return image;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A frame already in the thumbnail cache, or null when none is cached.
    /// </summary>
    private string? LibraryFrame(string path, double duration)
    {
        // The very start is frequently a transition black or fade; name the
        // duration's later sample before weaker fallbacks.
        var primary = MediaPosterTimes.Primary(duration);
        var fallbacks = MediaPosterTimes.Fallbacks(duration, primary).ToArray();
        // Heights are tried in LibraryThumbnailHeights order, and a height is skipped unless its
        // primary frame is cached. At the first height that has one, the last cached fallback
        // replaces it. With fallbacks t1 and t2 both cached, t2's file is returned.
        foreach (var height in LibraryThumbnailHeights)
        {
            if (!_libraryThumbnails.TryGet(path, primary, height, out var deterministic)) continue;
            // A cached fallback at the same height takes the primary's place.
            foreach (var time in fallbacks)
                if (_libraryThumbnails.TryGet(path, time, height, out var fallback))
                    deterministic = fallback;
            return deterministic;
        }
        return null;
    }

    /// <summary>
    /// Removing the mask changes the request, so the sources are rebuilt and the current quote is
    /// invalidated.
    /// </summary>
    private void OnClearMaskClick(object sender, RoutedEventArgs e) { _mask = null; RefreshSources(); InvalidateQuote(true); }
    private async void OnDebounceTick(DispatcherQueueTimer sender, object args) => await RequestQuoteAsync();
    /// <summary>
    /// On every tick an expired quote is invalidated with a notice, the credit display is
    /// refreshed, and the activity list is rebuilt if it is open.
    /// </summary>
    private void OnStatusTick(DispatcherQueueTimer sender, object args)
    {
        if (_quote.QuoteId != null && !_quote.IsValid(DateTimeOffset.UtcNow))
        {
            InvalidateQuote(false);
            Message("Price expired. Check the price again before generating.", false);
        }
        UpdateCreditDisplay();
        if (_activityOpen) BuildActivity();
    }
    /// <summary>
    /// Paired with the unsubscribe in OnUnloaded so an unloaded control is not kept alive by the
    /// session event.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => Services.AccountSessionService.Current.Changed += AccountChanged;
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Services.AccountSessionService.Current.Changed -= AccountChanged;
        _debounce.Stop();
        _statusTimer.Stop();
        CancelInFlightQuote();
        _costSpinner.IsActive = false; // stop the indeterminate pinwheel with no page
        ClosePopovers();
        // Bumping the version makes any quote still awaiting discard its result, its error and its
        // final credit-display update.
        _loadVersion++;
    }
    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => ArrangeHeader();
}
