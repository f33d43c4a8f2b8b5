/*
 * Turns a free-form vendor key into one of a fixed set of packaged mark names, then hands out
 * cached bitmaps for it. Callers can build a picker row, an inline image, a label-plus-mark grid
 * or a menu icon from the same key. Every path goes through NormalizeKey and then TryGetBitmap, so
 * a blank, null or unknown key always lands on the sparkle fallback instead of an asset lookup.
 * The bitmap cache is one static dictionary shared by every caller, and nothing here removes
 * entries, so each key's BitmapImage is created once and reused. Every mark is set to the Raw
 * accessibility view, so screen readers read only the text beside it.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Theme;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// A picker row: the short model name with its vendor's mark, so which maker
/// made what is visible while scanning.
/// </summary>
public sealed class ProviderMarkOption
{
    public ProviderMarkOption(string label, string markKey)
    {
        Label = label;
        // Normalizing once here means MarkKey is either a known lowercase key or the empty string,
        // e.g. " OpenAI " becomes "openai" and "acme" becomes "".
        MarkKey = ProviderMarks.NormalizeKey(markKey);
        // Null when MarkKey is empty; both visibility properties below switch on this one value.
        IconSource = ProviderMarks.TryGetBitmap(MarkKey);
    }

    public string Label { get; }
    public string MarkKey { get; }

    // Plain visible-or-not properties for bindings, so no value converter is
    // needed at the call sites.
    public ImageSource? IconSource { get; }
    /// <summary>
    /// For any option exactly one of ImageVisibility and FallbackVisibility is Visible, so a
    /// template can stack the image and the fallback icon in one cell and only one shows.
    /// </summary>
    public Visibility ImageVisibility => IconSource is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility FallbackVisibility => IconSource is null ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// Resolves a vendor key to a packaged mark bitmap. Only keys with a packaged
/// mark asset are accepted. Anything else resolves to a monochrome fluent
/// sparkle fallback.
/// </summary>
public static class ProviderMarks
{
    // The complete set of packaged asset keys.
    private static readonly HashSet<string> KnownKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "anthropic", "openai", "google", "meta", "moonshotai", "x-ai",
        "z-ai", "bytedance", "wan", "happyhorse", "kling", "flux",
        "microsoft", "krea", "ideogram", "recraft", "ltx", "luma", "veed",
        "elevenlabs", "minimax", "sonilo", "mirelo", "topaz", "flashvsr",
    };
    /// <summary>
    /// An ordinal comparer is enough because every lookup uses a key already lowercased by
    /// NormalizeKey.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> BitmapCache = new(StringComparer.Ordinal);

    public static string NormalizeKey(string? markKey)
    {
        if (string.IsNullOrWhiteSpace(markKey))
        {
            return "";
        }
        // KnownKeys ignores case, but the key is still lowercased so the returned value matches
        // the lowercase asset file names and the ordinal cache keys.
        var key = markKey.Trim().ToLowerInvariant();
        // Unknown keys come back as "" rather than null, so callers test Length == 0.
        return KnownKeys.Contains(key) ? key : "";
    }

    /// <summary>
    /// True only for keys in KnownKeys, e.g. "Kling" gives true while null, "" or "acme" give
    /// false.
    /// </summary>
    public static bool HasPackagedMark(string? markKey) =>
        NormalizeKey(markKey).Length > 0;

    public static BitmapImage? TryGetBitmap(string? markKey)
    {
        var key = NormalizeKey(markKey);
        if (key.Length == 0)
        {
            return null;
        }
        // A cache hit returns the same BitmapImage instance, so every element showing that vendor
        // shares one bitmap.
        if (BitmapCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // The path is built only from a normalized key, so only names in KnownKeys reach it, e.g.
        // "x-ai" loads Assets/providers/x-ai.png.
        var bitmap = new BitmapImage(new Uri($"ms-appx:///Assets/providers/{key}.png"));
        BitmapCache[key] = bitmap;
        return bitmap;
    }

    /// <summary>
    /// The small provider mark used where a control has a single content
    /// slot (ComboBoxItem, MenuFlyoutItem) rather than room for a separate
    /// icon: a 14x14 image when the key resolves to a packaged mark,
    /// otherwise a monochrome sparkle fallback. The mark is decorative;
    /// the label beside it carries the whole name.
    /// </summary>
    public static FrameworkElement CreateInlineMark(string? markKey)
    {
        var bitmap = TryGetBitmap(markKey);
        if (bitmap is not null)
        {
            var image = new Image
            {
                Source = bitmap,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            // Raw keeps the image out of the automation tree's control and content views, so
            // narrators skip it.
            AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
            return image;
        }
        // No packaged mark for this key: a 14px monochrome fluent sparkle so it
        // lines up with a packaged mark next to it, dimmed rather than a
        // second colour competing with whatever drew it.
        var fallback = new FluentIcon
        {
            Icon = Icons.Sparkle,
            Width = 14,
            Height = 14,
            Fill = AppTheme.Text.SecondaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        AutomationProperties.SetAccessibilityView(fallback, AccessibilityView.Raw);
        return fallback;
    }

    /// <summary>
    /// The mark beside a model name, for places a picker's ContentTemplate
    /// can't reach and that render plain content rather than a DataTemplate:
    /// the mark is composed into a real element here and the caller sets that
    /// as Content. This only prepends a mark to the name.
    /// </summary>
    public static FrameworkElement CreateLabelContent(string? label, string? markKey, double? fontSize = null)
    {
        // One line with an ellipsis, so a long model name is trimmed instead of wrapping and
        // pulling the row out of line with its neighbours.
        var text = new TextBlock
        {
            Text = label,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // FontSize is only overridden when a size is passed; otherwise the text keeps its
        // inherited size.
        if (fontSize is { } size)
        {
            text.FontSize = size;
        }

        // The Auto column fits the 14px mark and the star column gives the rest to the text, so
        // only the text is ever trimmed.
        var grid = new Grid { ColumnSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(CreateInlineMark(markKey));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        return grid;
    }

    /// <summary>
    /// The mark as a MenuFlyoutItem Icon (an IconElement, not a general
    /// FrameworkElement), for items whose name is their own fixed
    /// MenuFlyoutItem.Text with no room for a template.
    /// </summary>
    public static IconElement CreateMenuIcon(string? markKey)
    {
        var bitmap = TryGetBitmap(markKey);
        if (bitmap is not null)
        {
            var icon = new ImageIcon { Source = bitmap, Width = 14, Height = 14 };
            // The mark is decorative: the item's Text already names the model.
            AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
            // The Image inside an ImageIcon doesn't exist until its template
            // is applied, so the decorative rule is walked down the live tree
            // once it has loaded.
            icon.Loaded += static (s, _) =>
            {
                // The handler is static and runs on every Loaded of this icon, e.g. each time a
                // flyout reopens, setting Raw again on whatever children exist then.
                if (s is DependencyObject d)
                {
                    HideVisualTreeFromAutomation(d);
                }
            };
            return icon;
        }
        // No packaged mark: a monochrome fluent sparkle as a 14x14 PathIcon,
        // like the packaged marks.
        var fallback = new PathIcon { Data = Icons.Sparkle.CreateGeometry(14) };
        // PathIcon is tinted through Foreground rather than Fill, using the same dimmed brush as
        // the inline fallback.
        fallback.Foreground = AppTheme.Text.SecondaryBrush;
        AutomationProperties.SetAccessibilityView(fallback, AccessibilityView.Raw);
        return fallback;
    }

    /// <summary>
    /// Sets every element under <paramref name="root"/> to
    /// AccessibilityView.Raw. Called from an ImageIcon's Loaded event,
    /// which is the first moment its inner Image exists in the tree.
    /// </summary>
    private static void HideVisualTreeFromAutomation(DependencyObject root)
    {
        // Depth-first recursion over every descendant. The root itself is not changed here,
        // because CreateMenuIcon already set the ImageIcon to Raw.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            AutomationProperties.SetAccessibilityView(child, AccessibilityView.Raw);
            HideVisualTreeFromAutomation(child);
        }
    }
}
