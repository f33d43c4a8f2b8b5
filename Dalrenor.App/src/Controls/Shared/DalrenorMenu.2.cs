using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;
using Text = Dalrenor.App.Theme.AppTheme.Text;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Factory for the app's shared menu and popover vocabulary. Presenter and item styles
/// are looked up in the application resources, and the common rows, headings and
/// popovers are built here so every consumer gets the same shape.
/// </summary>
public static class DalrenorMenu {
    /// <summary>The presenter style shared by context menus.</summary>
    public static Style MenuPresenterStyle => Find("DalrenorMenuFlyoutPresenterStyle");

    /// <summary>The presenter style shared by editor popovers.</summary>
    public static Style PopoverPresenterStyle => Find("DalrenorFlyoutPresenterStyle");

    /// <summary>The menu item style, optionally in its dense form.</summary>
    public static Style ItemStyle(bool dense = false) => Find(dense ? "DalrenorMenuFlyoutItemDenseStyle" : "DalrenorMenuFlyoutItemStyle");

    /// <summary>The sub-menu item style, optionally in its dense form.</summary>
    public static Style SubItemStyle(bool dense = false) => Find(dense ? "DalrenorMenuFlyoutSubItemDenseStyle" : "DalrenorMenuFlyoutSubItemStyle");

    /// <summary>The radio menu item style, optionally in its dense form.</summary>
    public static Style RadioItemStyle(bool dense = false) => Find(dense ? "DalrenorRadioMenuFlyoutItemDenseStyle" : "DalrenorRadioMenuFlyoutItemStyle");

    public static Style HeadingItemStyle => Find("DalrenorMenuHeadingItemStyle");

    /// <summary>
    /// The cast throws if the key resolves to something other than a Style; a missing key fails at
    /// the lookup itself, so every style key here must exist in the application resources.
    /// </summary>
    private static Style Find(string key)
        => (Style)Application.Current.Resources[key];

    /// <summary>
    /// A disabled menu item that titles a menu, announced as a heading.
    /// </summary>
    public static MenuFlyoutItem HeadingItem(string text) {
        // Disabled, so the heading cannot be invoked or take the highlight, while its automation
        // name and heading level keep it readable to assistive technology.
        var item = new MenuFlyoutItem { Text = text, IsEnabled = false, Style = HeadingItemStyle };
        AutomationProperties.SetName(item, text);
        AutomationProperties.SetHeadingLevel(item, AutomationHeadingLevel.Level2);
        return item;
    }

    /// <summary>
    /// A combo-box group label: a disabled, non-focusable item holding a heading, with a separator above every heading but the first.
    /// </summary>
    public static ComboBoxItem ComboHeading(string text, bool first) {
        var stack = new StackPanel();
        // Kept off the first heading: a separator above it would just repeat what the menu's own edge already says.
        if (!first) stack.Children.Add(Separator());
        // The shared caption margin is swapped for the combo-specific one, since the combo item
        // style supplies its own padding.
        var heading = Heading(text);
        heading.Margin = AppTheme.Menu.ComboHeadingMargin;
        stack.Children.Add(heading);
        // IsTabStop false keeps keyboard focus moving past the label to the real choices.
        var item = new ComboBoxItem { IsEnabled = false, IsTabStop = false, Content = stack, Style = Find("DalrenorComboBoxHeadingItemStyle") };
        AutomationProperties.SetName(item, text);
        AutomationProperties.SetHeadingLevel(item, AutomationHeadingLevel.Level2);
        return item;
    }

    /// <summary>
    /// A group caption that is not an item: 11px semibold, tertiary colour, trimmed to one line.
    /// </summary>
    public static TextBlock Heading(string text) {
        var block = new TextBlock {
            Text = text,
            FontSize = 11d,
            FontWeight = FontWeights.SemiBold,
            Foreground = Text.TertiaryBrush,
            Margin = AppTheme.Menu.HeadingMargin,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Marked as a heading so a screen reader announces it as the group's caption.
        AutomationProperties.SetHeadingLevel(block, AutomationHeadingLevel.Level2);
        return block;
    }

    /// <summary>
    /// A 13px semibold title above a flyout's controls, wrapping on whole words, inset unless <paramref name="inset"/> is false.
    /// </summary>
    public static TextBlock Title(string text, bool inset = true) => new() {
        Text = text,
        FontSize = 13d,
        FontWeight = FontWeights.SemiBold,
        Foreground = Text.PrimaryBrush,
        Margin = inset ? AppTheme.Menu.TitleMargin : AppTheme.Padding.BottomXs,
        TextWrapping = TextWrapping.WrapWholeWords,
    };

    /// <summary>One hairline divider rule.</summary>
    public static Border Separator() => new() {
        Height = 1d,
        Background = AppTheme.Border.DividerBrush,
        Margin = AppTheme.Menu.SeparatorMargin,
    };

    /// <summary>
    /// A single-choice row with a one-line text label.
    /// </summary>
    public static ToggleButton SelectRow(string label, bool selected, string automationName, bool dense = false) => SelectRow(new TextBlock {
        Text = label,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1,
    }, selected, automationName, dense);

    /// <summary>
    /// A single-choice row with the caller's own content.
    /// </summary>
    public static ToggleButton SelectRow(FrameworkElement content, bool selected, string automationName, bool dense = false) {
        var row = new ToggleButton { Content = content, IsChecked = selected, Style = Find(dense ? "DalrenorMenuSelectRowDenseStyle" : "DalrenorMenuSelectRowStyle") };
        // The handler runs after the toggle has already flipped IsChecked, so it writes back the
        // value captured at build time; a pressed row never clears itself, and a row built
        // unselected never marks itself, leaving the caller to rebuild rows when the choice
        // changes.
        row.Click += (_, _) => row.IsChecked = selected;   // Keep a single-choice group on one mark no matter what the press did.
        AutomationProperties.SetName(row, automationName);
        return row;
    }

    /// <summary>
    /// A filter text box with a placeholder and its own automation name.
    /// </summary>
    public static TextBox SearchBox(string placeholder, string automationName) {
        var box = new TextBox { PlaceholderText = placeholder, FontSize = 12d, Margin = AppTheme.Menu.SearchMargin };
        AutomationProperties.SetName(box, automationName);
        return box;
    }

    /// <summary>
    /// The editor-popover flyout: <paramref name="body"/> inside a 304pt wide scroller that scrolls vertically up to 360pt, wrapped in a flyout on the popover or list presenter.
    /// The scroller is handed back out beside the flyout so it can be passed to <see cref="ShowPopover"/>.
    /// </summary>
    public static Flyout Popover(FrameworkElement body, out ScrollViewer scroll, bool list = false) {
        // Horizontal scrolling is disabled so the body is measured against the fixed 304pt width
        // and wraps, rather than growing sideways; vertical scrolling appears only once content
        // passes 360pt.
        scroll = new ScrollViewer { Content = body, Width = 304d, MaxHeight = 360d, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return new Flyout { Content = scroll, FlyoutPresenterStyle = list ? ListPopoverPresenterStyle : PopoverPresenterStyle };
    }

    /// <summary>The presenter style for list popovers.</summary>
    public static Style ListPopoverPresenterStyle => Find("DalrenorListFlyoutPresenterStyle");

    /// <summary>
    /// Shows a popover built by <see cref="Popover"/> at <paramref name="anchor"/>, at most 360pt high and 304pt wide.
    /// </summary>
    public static void ShowPopover(Flyout flyout, FrameworkElement anchor, ScrollViewer scroll, PopoutSide side = PopoutSide.Bottom, PopoutAlignment alignment = PopoutAlignment.Fill) {
        // The 360 and 304 limits match the scroller built by Popover, so the shown popover fits
        // its content box.
        WindowPopout.ShowFlyoutAt(flyout, anchor, scroll, side, alignment, 360d, 304d);
    }

    /// <summary>
    /// Replaces <paramref name="trigger"/>'s content with a one-line label and a chevron whose right edge the chevron owns.
    /// Content built earlier is reused: only the label text and the chevron's visibility are updated.
    /// </summary>
    public static void SetTrigger(ContentControl trigger, string text, double fontSize, double maxLabelWidth, bool chevron = true) {
        // The Grid's Tag carries the label so a second call can find it without searching
        // children; content of any other shape is replaced outright by the build below.
        if (trigger.Content is Grid { Tag: TextBlock keptLabel } keptGrid) {
            // Skipping an equal assignment avoids a needless text change on repeated refreshes.
            // Font size and maxLabelWidth from later calls are ignored, since only the first call
            // applies them.
            if (keptLabel.Text != text) keptLabel.Text = text;
            // Children[1] is always the chevron, because the build below adds the label first and
            // the glyph second; reordering those adds would toggle the label here instead.
            keptGrid.Children[1].Visibility = chevron ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        var label = new TextBlock { Text = text, FontSize = fontSize, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = maxLabelWidth, VerticalAlignment = VerticalAlignment.Center };
        var glyph = new MenuGlyph { Kind = MenuGlyphKind.ChevronDown, Foreground = Text.SecondaryBrush, Width = 12d, Height = 12d, Visibility = chevron ? Visibility.Visible : Visibility.Collapsed };
        // The star column lets the label take the width left over while the Auto column keeps the
        // chevron at its natural 12pt, so a long label trims before it can push the chevron out of
        // view.
        var content = new Grid { ColumnSpacing = 4, Tag = label };
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });                 // Label: fills the shell, trims beyond maxLabelWidth
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });                            // Chevron
        content.Children.Add(label);
        Grid.SetColumn(glyph, 1);
        content.Children.Add(glyph);
        trigger.Content = content;
    }
}

/// <summary>
/// IsLiveNumeric lets a listener tell keystroke updates from discrete picks, for example to defer
/// expensive work until the value settles.
/// </summary>
public sealed class TextStyleChangedEventArgs(TextStyle style, bool isLiveNumeric) : EventArgs {
    public TextStyle Style { get; } = style;
    /// <summary>
    /// When true the change is a live keystroke rather than a discrete pick.
    /// </summary>
    public bool IsLiveNumeric { get; } = isLiveNumeric;
}
