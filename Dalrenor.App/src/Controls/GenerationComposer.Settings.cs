/*
 * Builds one editor per hosted image setting and registers, in _settingReaders under the option's
 * name, a closure that reads that editor's current value as JSON. Resolution options get a
 * dropdown with an optional custom width and height. Options with one to six allowed values get a
 * grid of toggle buttons, longer lists a dropdown, web_search a checkbox, and anything else a text
 * box. ReadSettings gathers every non-null reader result into one object. UpdateSettingsSummary
 * uses that object for the short caption on the settings trigger and catches the
 * InvalidOperationException that text readers throw for malformed input.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Theme;
using Dalrenor.Generation;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Button = Microsoft.UI.Xaml.Controls.Button;

namespace Dalrenor.App.Controls;

public sealed partial class GenerationComposer : UserControl
{
    /// <summary>
    /// Options that ResolutionChoices recognises return early with the resolution hint as tooltip.
    /// All other editors fall through to the shared description tooltip at the end.
    /// </summary>
    FrameworkElement BuildSetting(HostedImageSettingOption option)
    {
        var group = new StackPanel { Spacing = 4 };
        group.Children.Add(Label(SettingLabel(option.Name), 12));
        var resolution = ResolutionChoices.For(
            option.Name,
            option.AllowedValues,
            option.DefaultValue,
            option.Description);
        if (resolution is not null)
        {
            AddResolutionPicker(group, option.Name, resolution);
            ToolTipService.SetToolTip(group, resolution.Hint);
            return group;
        }
        // Up to six values fit as a toggle grid. Longer lists go to a dropdown.
        if (option.AllowedValues.Count > 0 && option.AllowedValues.Count <= 6)
        {
            var values = option.AllowedValues.ToList();
            // When the default is not an allowed value, an empty entry is put first and selected;
            // it shows as "Automatic" and its reader returns null, so the option is left out of
            // the request.
            if (!values.Contains(option.DefaultValue, StringComparer.Ordinal))
            {
                values.Insert(0, "");
            }
            var selected = values.Contains(option.DefaultValue) ? option.DefaultValue : values[0];
            var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
            // The grid has at most three columns, and rows come from a ceiling division. For
            // example, five values give three columns and (5 + 2) / 3 = 2 rows, and the fifth
            // button (index 4) lands in row 1, column 1.
            var columns = Math.Min(3, values.Count);
            for (var index = 0; index < columns; index++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
            }
            for (var index = 0; index < (values.Count + columns - 1) / columns; index++)
            {
                grid.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
            }
            var buttons = new List<ToggleButton>();
            foreach (var value in values)
            {
                var button = new ToggleButton
                {
                    Content = Label(FriendlyValue(value), 12),
                    Padding = AppTheme.Padding.SmXs,
                    MinWidth = 0,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsChecked = value == selected,
                    Tag = value
                };
                AutomationProperties.SetName(button, $"{SettingLabel(option.Name)}: {FriendlyValue(value)}");
                // A ToggleButton flips itself before Click runs. Re-checking every peer by its Tag
                // makes the group act like radio buttons, so clicking the already selected button
                // leaves it checked.
                button.Click += (_, _) =>
                {
                    selected = value;
                    foreach (var peer in buttons)
                    {
                        peer.IsChecked = (string?)peer.Tag == value;
                    }
                    UpdateSettingsSummary();
                    InvalidateQuote(true);
                };
                Grid.SetRow(button, buttons.Count / columns);
                Grid.SetColumn(button, buttons.Count % columns);
                buttons.Add(button);
                grid.Children.Add(button);
            }
            // `selected` is captured by both the click handlers and this reader, so the reader
            // always sees the last clicked value.
            _settingReaders[option.Name] = () =>
            {
                if (string.IsNullOrEmpty(selected))
                {
                    return null;
                }
                // count is sent as a JSON number, parsed with the invariant culture. Every other
                // value is sent as a JSON string.
                return option.Name == "count"
                ? JsonValue.Create(int.Parse(selected, CultureInfo.InvariantCulture))
                    : JsonValue.Create(selected);
            };
            group.Children.Add(grid);
        }
        else if (option.AllowedValues.Count > 0)
        {
            var box = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // The "Automatic" item with an empty tag is added only when the default is missing
            // from the list; it is then what the fallback to Items[0] selects.
            if (!option.AllowedValues.Contains(option.DefaultValue))
            {
                box.Items.Add(new ComboBoxItem { Content = "Automatic", Tag = "" });
            }
            foreach (var value in option.AllowedValues)
            {
                box.Items.Add(new ComboBoxItem { Content = FriendlyValue(value), Tag = value });
            }
            box.SelectedItem = box.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => (string?)item.Tag == option.DefaultValue)
                ?? box.Items[0];
            AutomationProperties.SetName(box, SettingLabel(option.Name));
            // An empty tag reads as null, so choosing "Automatic" omits the option.
            _settingReaders[option.Name] = () =>
                box.SelectedItem is ComboBoxItem { Tag: string value } && value.Length > 0
                    ? JsonValue.Create(value)
                    : null;
            box.SelectionChanged += (_, _) => { UpdateSettingsSummary(); InvalidateQuote(true); };
            group.Children.Add(box);
        }
        else if (option.Name == "web_search")
        {
            var check = new CheckBox
            {
                Content = "Use web search",
                IsChecked = option.DefaultValue == "true"
            };
            // The reader always returns a boolean, so web_search is always present in
            // ReadSettings. Toggling it only refreshes the quote.
            _settingReaders[option.Name] = () => JsonValue.Create(check.IsChecked == true);
            check.Checked += (_, _) => InvalidateQuote(true);
            check.Unchecked += (_, _) => InvalidateQuote(true);
            group.Children.Add(check);
        }
        else
        {
            var field = new TextBox { Text = option.DefaultValue, FontSize = 12 };
            AutomationProperties.SetName(field, SettingLabel(option.Name));
            // Blank or whitespace-only text reads as null. Malformed count or strength text throws
            // InvalidOperationException rather than sending a bad value.
            _settingReaders[option.Name] = () =>
            {
                var value = field.Text.Trim();
                if (value.Length == 0)
                {
                    return null;
                }
                return option.Name switch
                {
                    "count" when int.TryParse(value, out var count) => JsonValue.Create(count),
                    "count" => throw new InvalidOperationException("Number of images must be an integer."),
                    "strength" or "image_strength" or "style_strength" or "creativity"
                        when decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) =>
                        JsonValue.Create(number),
                    "strength" or "image_strength" or "style_strength" or "creativity" =>
                        throw new InvalidOperationException($"{SettingLabel(option.Name)} must be a number."),
                    _ => JsonValue.Create(value)
                };
            };
            field.TextChanged += (_, _) => { UpdateSettingsSummary(); InvalidateQuote(true); };
            group.Children.Add(field);
        }
        ToolTipService.SetToolTip(group, option.Description);
        return group;
    }

    /// <summary>
    /// Without AllowsCustom this is a plain dropdown. Otherwise a collapsed width × height row is
    /// added and shown only while the custom item is selected.
    /// </summary>
    void AddResolutionPicker(StackPanel group, string name, ResolutionChoices resolution)
    {
        var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var choice in resolution.Choices)
        {
            box.Items.Add(new ComboBoxItem { Content = choice.Label, Tag = choice.Value });
        }
        if (resolution.AllowsCustom)
        {
            // This tag marks the custom entry so the selection handler and the reader can tell it
            // apart from real size values.
            box.Items.Add(new ComboBoxItem { Content = "Custom size…", Tag = "\0custom" });
        }
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (string?)item.Tag == resolution.Selected)
            ?? box.Items[0];
        AutomationProperties.SetName(box, SettingLabel(name));
        ToolTipService.SetToolTip(box, resolution.Hint);
        group.Children.Add(box);
        if (!resolution.AllowsCustom)
        {
            _settingReaders[name] = () =>
                box.SelectedItem is ComboBoxItem { Tag: string value } && value.Length > 0
                    ? JsonValue.Create(value)
                    : null;
            box.SelectionChanged += (_, _) => { UpdateSettingsSummary(); InvalidateQuote(true); };
            return;
        }

        var limits = resolution.Limits;
        var step = limits?.MultipleOf > 1 ? limits.MultipleOf : 16;
        var defaults = resolution.DefaultSize ?? (1024, 1024);
        var width = NumberBox(
            "Custom width",
            defaults.Width);
        var height = NumberBox(
            "Custom height",
            defaults.Height);
        var multiplier = Label("×", 12);
        multiplier.VerticalAlignment = VerticalAlignment.Center;
        var custom = new Grid { ColumnSpacing = 4 };
        custom.Visibility = Visibility.Collapsed;
        custom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        custom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        custom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(multiplier, 1);
        Grid.SetColumn(height, 2);
        custom.Children.Add(width);
        custom.Children.Add(multiplier);
        custom.Children.Add(height);
        group.Children.Add(custom);
        // `previous` holds the last non-custom selection so that switching to custom can start
        // from that size.
        string? previous = GetSelect();
        box.SelectionChanged += (_, _) =>
        {
            var selected = GetSelect();
            if (selected == "\0custom")
            {
                // Seeding happens only while both boxes still hold the defaults, so sizes the user
                // typed are never overwritten. For example, leaving "1536x1024" for custom sets
                // 1536 × 1024, and "8000x512" becomes 4096 × 512 after clamping to 256–4096.
                if ((width.Value, height.Value) == defaults
                    && previous is not null
                    && previous != "\0custom")
                {
                    var parts = previous.Split('x');
                    if (parts.Length == 2
                        && int.TryParse(parts[0], out var selectedWidth)
                        && int.TryParse(parts[1], out var selectedHeight)
                        && selectedWidth > 0
                        && selectedHeight > 0)
                    {
                        const decimal minimum = 256, maximum = 4096;
                        width.Value = (double)Math.Clamp(selectedWidth, minimum, maximum);
                        height.Value = (double)Math.Clamp(selectedHeight, minimum, maximum);
                    }
                }
                custom.Visibility = Visibility.Visible;
            }
            else
            {
                custom.Visibility = Visibility.Collapsed;
                if (selected is not null)
                {
                    previous = selected;
                }
            }
            UpdateSettingsSummary();
            InvalidateQuote(true);
        };
        width.ValueChanged += (_, _) => { UpdateSettingsSummary(); InvalidateQuote(true); };
        height.ValueChanged += (_, _) => { UpdateSettingsSummary(); InvalidateQuote(true); };
        // A preset is returned as its tag. A custom size is truncated to whole pixels and passed
        // to resolution.Read before formatting, so 1536.0 by 1024.0 gives "1536x1024".
        _settingReaders[name] = () =>
        {
            var selected = GetSelect();
            if (string.IsNullOrEmpty(selected))
            {
                return null;
            }
            if (selected != "\0custom")
            {
                return JsonValue.Create(selected);
            }
            var selectedWidth = (int)width.Value;
            var selectedHeight = (int)height.Value;
            resolution.Read(ResolutionChoices.Custom, selectedWidth, selectedHeight);
            return JsonValue.Create($"{selectedWidth}x{selectedHeight}");
        };
        // Returns null when nothing is selected or the tag is not a string.
        string? GetSelect() => (box.SelectedItem as ComboBoxItem)?.Tag as string;
    }

    /// <summary>
    /// Unknown names fall back to replacing underscores with spaces, so "seed_value" shows as "seed
    /// value". Both "size" and "resolution" read as "Resolution".
    /// </summary>
    static string SettingLabel(string name) => name switch
    {
        "output_format" => "File format",
        "aspect_ratio" => "Aspect ratio",
        "web_search" => "Web search",
        "count" => "Count",
        "size" => "Resolution",
        "quality" => "Quality",
        "resolution" => "Resolution",
        "target_resolution" => "Target resolution",
        "strength" => "Change strength",
        "image_strength" => "Reference strength",
        "style_strength" => "Style strength",
        "style" => "Style",
        "creativity" => "Creativity",
        "background" => "Background",
        "thinking" => "Reasoning",
        _ => name.Replace('_', ' ')
    };
    /// <summary>
    /// Both the empty value and "auto" show as "Automatic". Unlisted values such as "2048x2048" are
    /// shown unchanged.
    /// </summary>
    static string FriendlyValue(string value) => value switch
    {
        "" => "Automatic",
        "1024x1024" => "Square",
        "1536x1024" or "1024x768" => "Landscape",
        "1024x1536" => "Portrait",
        "1920x1080" => "Landscape 1080p",
        "2560x1440" => "Landscape 2K",
        "3840x2160" => "Landscape 4K",
        "low" => "Low",
        "medium" => "Medium",
        "high" => "High",
        "xhigh" => "Extra high",
        "max" => "Max",
        "auto" => "Automatic",
        _ => value
    };

    /// <summary>
    /// Readers that return null are skipped, and an exception thrown by any reader propagates to
    /// the caller.
    /// </summary>
    JsonObject ReadSettings()
    {
        var result = new JsonObject();
        foreach (var entry in _settingReaders)
        {
            var value = entry.Value();
            if (value is not null)
            {
                result[entry.Key] = value;
            }
        }
        return result;
    }

    void UpdateSettingsSummary()
    {
        // While _suppress is set, nothing is read and neither the visibility nor the caption is
        // updated.
        if (_suppress)
        {
            return;
        }
        try
        {
            var settings = ReadSettings();
            UpdateMediaSettingVisibility(settings);
            // Only the first two non-empty values among size, aspect_ratio, resolution and quality
            // are used. For example, size "1024x1024" with quality "high" gives "Square · High".
            var summary = string.Join(
                " · ",
                new[] { "size", "aspect_ratio", "resolution", "quality" }
                    .Select(key => settings[key]?.ToString())
                    .Where(value => !string.IsNullOrEmpty(value))
                    .Select(value => FriendlyValue(value!))
                    .Take(2));
            SetTrigger(_settings, string.IsNullOrEmpty(summary) ? "Options" : summary, true);
            ToolTipService.SetToolTip(_settings, $"Generation settings: {summary}");
        }
        catch (InvalidOperationException)
        {
            // A reader rejected its text, so the trigger asks the user to check the options
            // instead of showing a summary.
            SetTrigger(_settings, "Check options", true);
        }
    }
}
