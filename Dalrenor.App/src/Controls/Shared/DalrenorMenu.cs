/*
 * Builds the reusable pieces of the app's menus and pop-up panels: themed styles fetched by
 * resource key, heading and title text, dividers, search boxes, selection rows, scrolling flyouts
 * and dropdown trigger content. Every builder returns a fresh element, and calls share no state
 * except for trigger content. Trigger content carries a tagged record of its own parts, so
 * repeated SetTrigger or TryUpdateTrigger calls edit those parts instead of replacing them. A
 * popover is built with Popover and then opened with ShowPopover, which needs the ScrollViewer
 * that Popover hands back.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Shared menu pieces: the themed item/submenu/presenter style lookups,
/// plus the heading / title / search / separator / select-row / popover /
/// trigger helpers used across the app's menus and popovers.
/// </summary>
public static class DalrenorMenu
{
    /// <summary>Presenter style for menu flyouts.</summary>
    public static Style? MenuPresenterStyle => Find("DalrenorMenuFlyoutPresenterStyle");

    /// <summary>Presenter for a popover built by <see cref="Popover"/>; the
    /// popover's ScrollViewer supplies the height cap.</summary>
    public static Style? PopoverPresenterStyle => Find("DalrenorFlyoutPresenterStyle");

    /// <summary>Presenter for an item-list popover.</summary>
    public static Style? ListPopoverPresenterStyle => Find("DalrenorListFlyoutPresenterStyle");
    /// <summary>
    /// Each style accessor does a fresh lookup on every call or read rather than caching; dense
    /// switches to the compact variant of the same key.
    /// </summary>
    public static Style? ItemStyle(bool dense = false) =>
        Find(dense ? "DalrenorMenuFlyoutItemDenseStyle" : "DalrenorMenuFlyoutItemStyle");
    /// <summary>
    /// The brand item and brand sub-item styles exist only as dense keys, so these accessors take
    /// no dense flag.
    /// </summary>
    public static Style? BrandItemStyle() => Find("DalrenorMenuFlyoutBrandItemDenseStyle");
    public static Style? SubItemStyle(bool dense = false) =>
        Find(dense ? "DalrenorMenuFlyoutSubItemDenseStyle" : "DalrenorMenuFlyoutSubItemStyle");
    public static Style? BrandSubItemStyle() => Find("DalrenorMenuFlyoutBrandSubItemDenseStyle");
    public static Style? ComboItemStyle(bool dense = false) =>
        Find(dense ? "DalrenorComboBoxItemDenseStyle" : "DalrenorComboBoxItemStyle");
    public static Style? RadioItemStyle(bool dense = false) =>
        Find(dense ? "DalrenorRadioMenuFlyoutItemDenseStyle" : "DalrenorRadioMenuFlyoutItemStyle");
    public static Style? HeadingItemStyle => Find("DalrenorMenuHeadingItemStyle");

    /// <summary>
    /// Reads from Application.Current.Resources, so the app's resources must be loaded before any
    /// style is requested; the explicit cast throws if the key holds something other than a Style,
    /// while a null value passes through as null.
    /// </summary>
    private static Style? Find(string key) =>
        (Style)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>A non-interactive section heading row carrying the Heading
    /// automation role (screen readers navigate sections).</summary>
    public static MenuFlyoutItem HeadingItem(string text)
    {
        // Disabled so the row cannot be clicked or invoked; the heading style supplies its look.
        var item = new MenuFlyoutItem { Text = text, IsEnabled = false, Style = HeadingItemStyle };
        AutomationProperties.SetName(item, text);
        AutomationProperties.SetHeadingLevel(item, AutomationHeadingLevel.Level2);
        return item;
    }

    /// <summary>A disabled, non-tab-stop combo row holding a section heading,
    /// preceded by a separator unless it is the <paramref name="first"/>
    /// section.</summary>
    public static ComboBoxItem ComboHeading(string text, bool first)
    {
        // The separator sits inside the item's content rather than as its own list entry, so it
        // belongs to the disabled heading row; the first section gets none so the list never opens
        // with a divider.
        var content = new StackPanel();
        if (!first) content.Children.Add(Separator());
        var head = Heading(text);
        // Replaces the HeadingMargin that Heading sets with the combo-specific margin.
        head.Margin = AppTheme.Menu.ComboHeadingMargin;
        content.Children.Add(head);
        var item = new ComboBoxItem
        {
            IsEnabled = false,
            IsTabStop = false,
            Content = content,
            Style = Find("DalrenorComboBoxHeadingItemStyle"),
        };
        // The item repeats the text as its automation name and heading level; the inner Heading
        // block carries level 2 as well.
        AutomationProperties.SetName(item, text);
        AutomationProperties.SetHeadingLevel(item, AutomationHeadingLevel.Level2);
        return item;
    }

    /// <summary>
    /// Small tertiary-coloured section label that trims with an ellipsis instead of wrapping; used
    /// alone or inside ComboHeading.
    /// </summary>
    public static TextBlock Heading(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = AppTheme.Text.TertiaryBrush,
            Margin = AppTheme.Menu.HeadingMargin,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        AutomationProperties.SetHeadingLevel(block, AutomationHeadingLevel.Level2);
        return block;
    }

    /// <summary>A non-interactive primary-weight panel title.
    /// <paramref name="inset"/> = false for content whose own margins
    /// already provide the gutter.</summary>
    public static TextBlock Title(string text, bool inset = true) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = AppTheme.Text.PrimaryBrush,
        Margin = inset ? AppTheme.Menu.TitleMargin : AppTheme.Padding.BottomXs,
        TextWrapping = TextWrapping.WrapWholeWords,
    };

    /// <summary>
    /// One-pixel divider drawn as a Border filled with the theme's divider brush.
    /// </summary>
    public static Border Separator() => new()
    {
        Height = 1,
        Background = AppTheme.Border.DividerBrush,
        Margin = AppTheme.Menu.SeparatorMargin,
    };

    /// <summary>A list-selection row; <paramref name="dense"/> picks the
    /// compact style. The row keeps its <paramref name="selected"/> state
    /// when clicked.</summary>
    public static ToggleButton SelectRow(string label, bool selected, string automationName,
        bool dense = false) =>
        SelectRow(new TextBlock
        {
            Text = label,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        }, selected, automationName, dense);

    /// <summary>SelectRow with rich content.</summary>
    public static ToggleButton SelectRow(FrameworkElement content, bool selected,
        string automationName, bool dense = false)
    {
        // IsChecked starts at selected and drives the selection tint; dense chooses between the
        // two select-row style keys.
        var row = new ToggleButton
        {
            Content = content,
            IsChecked = selected,
            Style = Find(dense ? "DalrenorMenuSelectRowDenseStyle" : "DalrenorMenuSelectRowStyle"),
        };
        // A ToggleButton flips IsChecked on every click, and this handler puts back the value
        // captured at construction, so clicking never changes the row's look. For example, a row
        // built with selected = false stays unchecked after any number of clicks. Showing a new
        // selection takes new rows or setting IsChecked directly, and even then the next click
        // restores the original captured value.
        row.Click += (_, _) => row.IsChecked = selected; // keep the tint on click
        AutomationProperties.SetName(row, automationName);
        return row;
    }

    /// <summary>A segmented choice, starting on <paramref name="selectedIndex"/>.</summary>
    public static SegmentedControl Segmented(IEnumerable<string> labels, int selectedIndex) => new(labels, selectedIndex);

    public static TextBox SearchBox(string placeholder, string automationName)
    {
        var box = new TextBox
        {
            PlaceholderText = placeholder,
            FontSize = 12,
            Margin = AppTheme.Menu.SearchMargin,
        };
        AutomationProperties.SetName(box, automationName);
        return box;
    }

    /// <summary>The themed Flyout wrapper for a popover: wraps
    /// <paramref name="body"/> in a fixed-width, height-capped vertical
    /// ScrollViewer and applies the list or popover presenter style.
    /// Open via <see cref="ShowPopover"/>.</summary>
    public static Flyout Popover(FrameworkElement body, out ScrollViewer scroll,
        bool list = false)
    {
        // Width 304 and MaxHeight 360 fix the popover's size: content taller than 360 scrolls
        // vertically, and with horizontal scrolling disabled the body is laid out to the 304 width
        // instead of overflowing sideways.
        scroll = new ScrollViewer
        {
            Content = body,
            Width = 304,
            MaxHeight = 360,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // list picks the item-list presenter style, otherwise the general popover style.
        return new Flyout
        {
            Content = scroll,
            FlyoutPresenterStyle = list ? ListPopoverPresenterStyle : PopoverPresenterStyle,
        };
    }

    /// <summary>
    /// The 360 and 304 handed to WindowPopout.ShowFlyoutAt are the same height cap and width as
    /// Popover's ScrollViewer, so change them together.
    /// </summary>
    public static void ShowPopover(
        Flyout flyout,
        FrameworkElement anchor,
        ScrollViewer scroll,
        PopoutSide side = PopoutSide.Bottom,
        PopoutAlignment alignment = PopoutAlignment.Left) =>
        WindowPopout.ShowFlyoutAt(flyout, anchor, scroll, side, alignment, 360d, 304d);

    /// <summary>Builds-or-UPDATES a standard trigger: a trimmed label
    /// [left] + chevron [right]. On a trigger already built here the label,
    /// the optional <paramref name="leadingIcon"/> and the chevron are
    /// updated in place instead of rebuilding the content.</summary>
    public static void SetTrigger(
        ContentControl trigger,
        string text,
        double fontSize,
        double maxLabelWidth,
        bool chevron = true,
        FrameworkElement? leadingIcon = null)
    {
        // A standard trigger's Content is the grid built below, tagged with
        // its (label, icon host, chevron) parts so later calls update them in
        // place. Untagged triggers fall through to the full build.
        if (trigger.Content is Grid prior
            && prior.Tag is TriggerParts parts)
        {
            // Reuse path: only the text, icon and chevron change here, while fontSize and
            // maxLabelWidth keep the values from the first build.
            if (parts.Label.Text != text) parts.Label.Text = text;
            parts.IconHost.Content = leadingIcon;
            // A collapsed icon host takes no layout space, so the label moves to the left edge.
            parts.IconHost.Visibility = leadingIcon != null ? Visibility.Visible : Visibility.Collapsed;
            parts.Chevron.Visibility = chevron ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        // Full build path, used the first time or when Content is anything other than a tagged
        // grid, which discards whatever content the trigger had.
        var icon = new ContentPresenter
        {
            Content = leadingIcon,
            Margin = AppTheme.Padding.RightXs,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = leadingIcon != null ? Visibility.Visible : Visibility.Collapsed,
        };
        var label = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = maxLabelWidth,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Inner grid: an Auto column sized to the icon and a star column giving the label all
        // remaining width, capped by maxLabelWidth.
        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.Children.Add(icon);
        Grid.SetColumn(label, 1);
        inner.Children.Add(label);
        var glyph = new MenuGlyph
        {
            Kind = MenuGlyphKind.ChevronDown,
            Foreground = AppTheme.Text.SecondaryBrush,
            Width = 12,
            Height = 12,
            Visibility = chevron ? Visibility.Visible : Visibility.Collapsed,
        };
        // The outer star column gives the label group the remaining width, and the Auto column
        // pins the chevron to the right edge, 4 units away.
        var outer = new Grid
        {
            ColumnSpacing = 4,
            // Tagged so the next call takes the in-place update above.
            Tag = new TriggerParts(label, icon, glyph),
        };
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outer.Children.Add(inner);
        Grid.SetColumn(glyph, 1);
        outer.Children.Add(glyph);
        trigger.Content = outer;
    }

    /// <summary>Updates the label and leading icon of a trigger already
    /// built by <see cref="SetTrigger"/>; returns false for an untagged
    /// trigger so callers fall back to the full rebuild.</summary>
    public static bool TryUpdateTrigger(ContentControl trigger, string text,
        FrameworkElement? leadingIcon = null)
    {
        // Same tag check as SetTrigger, but this path leaves the chevron's visibility unchanged
        // and reports false instead of building anything.
        if (trigger.Content is not Grid outer || outer.Tag is not TriggerParts parts)
            return false;
        if (parts.Label.Text != text) parts.Label.Text = text;
        parts.IconHost.Content = leadingIcon;
        parts.IconHost.Visibility = leadingIcon != null ? Visibility.Visible : Visibility.Collapsed;
        return true;
    }

    /// <summary>The live parts riding a tagged trigger grid (Tag) — everything
    /// the label-only updates mutate in place.</summary>
    private sealed record TriggerParts(TextBlock Label, ContentPresenter IconHost, UIElement Chevron);
}
