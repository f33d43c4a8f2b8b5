/*
 * Keeps WinUI menus, flyouts and combo box drop-downs sized and placed so they stay inside their
 * window's XAML root. The show, attach and apply entry points measure the anchor against the root
 * content with ResolveForAnchor. UiPopoutPlacement turns that into a side and a height cap, which
 * become a FlyoutPlacementMode plus a MaxHeight on a presenter style or scroll viewer. The two
 * attached properties subscribe event handlers once per instance, using flags held in weak tables
 * keyed by the control. For combo boxes, the drop-down height is capped only while the list is
 * closed, and while it is open each layout pass slides the popup back inside the area.
 */
using System;
using System.Runtime.CompilerServices;
using Dalrenor.App.Theme;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalrenor.Core.Ui;
using UiPopoutPlacement = Dalrenor.Core.Ui.PopoutPlacement;
using UiPopoutSide = Dalrenor.Core.Ui.PopoutSide;
using UiPopoutAlignment = Dalrenor.Core.Ui.PopoutAlignment;

namespace Dalrenor.App.Controls.Shared;

/// <summary>Keeps window floats inside their window.</summary>
public static class WindowPopout
{
    /// <summary>Default drop-down height cap for combo boxes kept inside the window.</summary>
    private const double DefaultComboBoxMaxDropDownHeight = 504;

    // The page-header strip and its divider stay visible while content
    // flyouts / menus open, so popouts are inset past them and open just
    // under the header bar, inside the window's visible layout.
    private static double TopClearance => 44.0;

    /// <summary>
    /// ConditionalWeakTable does not keep its keys alive, so these per-instance "already hooked"
    /// flags go away with the menus, presenters and combo boxes they describe.
    /// </summary>
    private static readonly ConditionalWeakTable<MenuFlyout, HookMarker> ContextHooks = new();
    private static readonly ConditionalWeakTable<MenuFlyoutPresenter, HookMarker> PresenterHooks = new();
    private static readonly ConditionalWeakTable<ComboBox, ComboState> ComboStates = new();

    /// <summary>
    /// Only a change to true on a MenuFlyout has an effect; false and other target types are
    /// ignored, and handlers added earlier are never removed.
    /// </summary>
    public static readonly DependencyProperty ConstrainContextMenuProperty =
        DependencyProperty.RegisterAttached(
            "ConstrainContextMenu",
            typeof(bool),
            typeof(WindowPopout),
            new PropertyMetadata(false, OnConstrainContextMenuChanged));

    /// <summary>
    /// Acts on MenuFlyoutPresenter and ComboBox targets only, and only when the value becomes true.
    /// </summary>
    public static readonly DependencyProperty KeepInWindowProperty =
        DependencyProperty.RegisterAttached(
            "KeepInWindow",
            typeof(bool),
            typeof(WindowPopout),
            new PropertyMetadata(false, OnKeepInWindowChanged));

    public static bool GetConstrainContextMenu(MenuFlyout menu)
        => (bool)menu.GetValue(ConstrainContextMenuProperty);

    public static void SetConstrainContextMenu(MenuFlyout menu, bool value)
        => menu.SetValue(ConstrainContextMenuProperty, value);

    public static bool GetKeepInWindow(DependencyObject obj)
        => (bool)obj.GetValue(KeepInWindowProperty);

    public static void SetKeepInWindow(DependencyObject obj, bool value)
        => obj.SetValue(KeepInWindowProperty, value);

    /// <summary>Show a MenuFlyout anchored to a specific element, pre-clamping its height cap.</summary>
    public static void ShowMenuAt(
        MenuFlyout menu,
        FrameworkElement anchor,
        UiPopoutSide preferredSide = UiPopoutSide.Bottom,
        UiPopoutAlignment alignment = UiPopoutAlignment.Right,
        double? maxCap = null)
    {
        // Layout is applied before ShowAt so placement and the height cap are already in place
        // when the menu first measures.
        ApplyMenuLayout(menu, anchor, preferredSide, alignment, maxCap);
        menu.ShowAt(anchor);
    }

    /// <summary>Show a right-click context menu near a point, container local.</summary>
    public static void ShowContextMenuAt(MenuFlyout menu, FrameworkElement anchor, Windows.Foundation.Point at, double? maxCap = null)
    {
        // A point-anchored context menu gets no side choice, only a height cap taken from the
        // root's height.
        ApplyContextMenuLayout(menu, anchor.XamlRoot, maxCap);
        menu.ShowAt(anchor, at);
    }

    /// <summary>Attach auto-layout for a menu before any ShowAt.</summary>
    public static void AttachMenu(
        MenuFlyout menu,
        FrameworkElement anchor,
        UiPopoutSide preferredSide = UiPopoutSide.Bottom,
        UiPopoutAlignment alignment = UiPopoutAlignment.Right,
        double? maxCap = null)
    {
        // The initial placement uses the preferred side unchanged; each Opening then re-resolves
        // against the anchor's current position, which may flip the side. Every call adds another
        // Opening handler.
        menu.ShouldConstrainToRootBounds = true;
        menu.Placement = ToFlyoutPlacement(preferredSide, alignment);
        menu.Opening += (_, _) => ApplyMenuLayout(menu, anchor, preferredSide, alignment, maxCap);
    }

    public static void ApplyMenuLayout(
        MenuFlyout menu,
        FrameworkElement anchor,
        UiPopoutSide preferredSide = UiPopoutSide.Bottom,
        UiPopoutAlignment alignment = UiPopoutAlignment.Right,
        double? maxCap = null)
    {
        menu.ShouldConstrainToRootBounds = true;
        // The resolved side can differ from preferredSide, so the placement is built from
        // layout.Side, not from the argument.
        var layout = ResolveForAnchor(anchor, preferredSide, maxCap);
        menu.Placement = ToFlyoutPlacement(layout.Side, alignment);
        ApplyMenuMaxHeight(menu, layout.MaxHeight);
    }

    /// <summary>Show an arbitrary Flyout around an anchor.</summary>
    public static void ShowFlyoutAt(
        Flyout flyout,
        FrameworkElement anchor,
        ScrollViewer? scroll = null,
        UiPopoutSide preferredSide = UiPopoutSide.Bottom,
        UiPopoutAlignment alignment = UiPopoutAlignment.Right,
        double? maxHeightCap = null,
        double? preferredWidth = null)
    {
        ApplyFlyoutLayout(flyout, anchor, scroll, preferredSide, alignment, maxHeightCap, preferredWidth);
        flyout.ShowAt(anchor);
    }

    /// <summary>Attach flyout layout handling without an initial Show.</summary>
    public static void AttachFlyout(
        Flyout flyout,
        FrameworkElement anchor,
        ScrollViewer? scroll = null,
        UiPopoutSide preferredSide = UiPopoutSide.Bottom,
        UiPopoutAlignment alignment = UiPopoutAlignment.Right,
        double? maxHeightCap = null,
        double? preferredWidth = null)
    {
        flyout.ShouldConstrainToRootBounds = true;
        flyout.Placement = ToFlyoutPlacement(preferredSide, alignment);
        flyout.Opening += (_, _) =>
            ApplyFlyoutLayout(flyout, anchor, scroll, preferredSide, alignment, maxHeightCap, preferredWidth);
    }

    public static void ApplyFlyoutLayout(
        Flyout flyout,
        FrameworkElement anchor,
        ScrollViewer? scroll = null,
        UiPopoutSide preferredSide = UiPopoutSide.Bottom,
        UiPopoutAlignment alignment = UiPopoutAlignment.Right,
        double? maxHeightCap = null,
        double? preferredWidth = null)
    {
        flyout.ShouldConstrainToRootBounds = true;

        var layout = ResolveForAnchor(anchor, preferredSide, maxHeightCap);
        flyout.Placement = ToFlyoutPlacement(layout.Side, alignment);
        // A plain Flyout gets no presenter cap here; without a scroll viewer only the placement
        // changes.
        if (scroll is not null)
        {
            scroll.MaxHeight = layout.MaxHeight;
            // Width is set only for a positive preferred width with a live root, using the root
            // width and the same 24 margin as the height rules.
            if (preferredWidth is { } w && w > 0 && anchor.XamlRoot is not null)
                scroll.Width = UiPopoutPlacement.PopoverWidth(w, anchor.XamlRoot.Size.Width, 24);
        }
    }

    private static void ApplyContextMenuLayout(MenuFlyout menu, XamlRoot? root, double? maxCap = null)
    {
        menu.ShouldConstrainToRootBounds = true;

        // Without a root or with a zero height, any cap from an earlier open stays on the menu.
        if (root is null || root.Size.Height <= 0)
            return;

        var maxHeight = UiPopoutPlacement.ContextMaxHeight(root.Size.Height, 24, maxCap);
        ApplyMenuMaxHeight(menu, maxHeight);
    }

    /// <summary>
    /// Both fallback paths call Resolve with zero top, bottom and root height and with no
    /// TopClearance argument; only the measured path passes TopClearance.
    /// </summary>
    private static PopoutLayout ResolveForAnchor(FrameworkElement anchor, UiPopoutSide preferredSide, double? maxCap)
    {
        var root = anchor.XamlRoot;
        if (root is null || root.Content is null || root.Size.Height <= 0)
            return UiPopoutPlacement.Resolve(0, 0, 0, preferredSide, 24, maxCap, 180);

        try
        {
            // TransformToVisual can throw ArgumentException when the anchor is not in the root
            // content's tree; the catch below falls back to the zero-sized resolve.
            var transform = anchor.TransformToVisual(root.Content);
            // Top is the anchor's upper edge in root content coordinates; for example, an anchor
            // at y 300 that is 32 tall gives top 300 and bottom 332.
            var top = transform.TransformPoint(default).Y;
            var bottom = top + anchor.ActualHeight;
            return UiPopoutPlacement.Resolve(
                top,
                bottom,
                root.Size.Height,
                preferredSide,
                24,
                maxCap,
                180,
                TopClearance);
        }
        catch (ArgumentException)
        {
            return UiPopoutPlacement.Resolve(0, 0, 0, preferredSide, 24, maxCap, 180);
        }
    }

    /// <summary>Cap a menu's own panel height by overriding its presenter.</summary>
    private static void ApplyMenuMaxHeight(MenuFlyout menu, double maxHeight)
    {
        // A fresh style based on the theme's presenter style keeps the themed look and adds only
        // the MaxHeight setter. Assigning it replaces any presenter style the menu had.
        var presenterStyle = new Style(typeof(MenuFlyoutPresenter)) { BasedOn = DalrenorMenu.MenuPresenterStyle };
        presenterStyle.Setters.Add(new Setter(FrameworkElement.MaxHeightProperty, maxHeight));
        menu.MenuFlyoutPresenterStyle = presenterStyle;
    }

    /// <summary>
    /// Left maps to the left edge and Right to the right; any other alignment falls back to centred
    /// Top or Bottom.
    /// </summary>
    private static FlyoutPlacementMode ToFlyoutPlacement(UiPopoutSide side, UiPopoutAlignment alignment) => side switch
    {
        UiPopoutSide.Top when alignment == UiPopoutAlignment.Left => FlyoutPlacementMode.TopEdgeAlignedLeft,
        UiPopoutSide.Top when alignment == UiPopoutAlignment.Right => FlyoutPlacementMode.TopEdgeAlignedRight,
        UiPopoutSide.Top => FlyoutPlacementMode.Top,
        UiPopoutSide.Bottom when alignment == UiPopoutAlignment.Left => FlyoutPlacementMode.BottomEdgeAlignedLeft,
        UiPopoutSide.Bottom when alignment == UiPopoutAlignment.Right => FlyoutPlacementMode.BottomEdgeAlignedRight,
        _ => FlyoutPlacementMode.Bottom,
    };

    /// <summary>
    /// Hooked stops repeat subscriptions. ManagedByFallback records that this class wrote the
    /// presenter's MaxHeight, so later loads may recompute it.
    /// </summary>
    private sealed class HookMarker
    {
        public bool Hooked;
        public bool ManagedByFallback;
    }

    private static void OnConstrainContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not MenuFlyout menu || e.NewValue is not true)
            return;

        menu.ShouldConstrainToRootBounds = true;
        var marker = ContextHooks.GetOrCreateValue(menu);
        if (marker.Hooked)
            return;

        marker.Hooked = true;
        // The root comes from the menu's Target at open time, because the menu itself is not tied
        // to one element.
        menu.Opening += (sender, __) =>
        {
            if (sender is MenuFlyout m)
                ApplyContextMenuLayout(m, m.Target?.XamlRoot);
        };
    }

    /// <summary>
    /// WeSetMaxHeight and LastAppliedMaxHeight tell a drop-down height this class wrote apart from
    /// one set by other code. PopupConstrained stays false until the template popup has been found.
    /// </summary>
    private sealed class ComboState
    {
        public bool Hooked;
        public bool PopupConstrained;
        public bool WeSetMaxHeight;
        public double LastAppliedMaxHeight;
    }

    private static void OnKeepInWindowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true)
            return;

        if (d is MenuFlyoutPresenter presenter)
            HookMenuFlyoutPresenter(presenter);

        if (d is not ComboBox box)
            return;

        var state = ComboStates.GetOrCreateValue(box);
        if (state.Hooked)
            return;

        state.Hooked = true;

        // Loaded, pointer entry and focus all retry the cap while the list is closed, since
        // ConstrainComboBox does nothing when the list is open or has no root yet.
        box.Loaded += (_, _) => ConstrainComboBox(box, state);
        box.PointerEntered += (_, _) => ConstrainComboBox(box, state);
        box.GotFocus += (_, _) => ConstrainComboBox(box, state);

        // One shared delegate instance is needed so that -= can remove it; removing before adding
        // on each open keeps at most one subscription.
        EventHandler<object> onLayoutUpdated = (_, __) => KeepOpenComboBoxInWindow(box);
        box.DropDownOpened += (_, _) =>
        {
            box.LayoutUpdated -= onLayoutUpdated;
            box.LayoutUpdated += onLayoutUpdated;
            KeepOpenComboBoxInWindow(box);
            RoundDropDown(box);
        };
        box.DropDownClosed += (_, _) => box.LayoutUpdated -= onLayoutUpdated;
        box.Unloaded += (_, _) => box.LayoutUpdated -= onLayoutUpdated;

        // A box that is already loaded will not raise Loaded again, so the cap is applied now.
        if (box.IsLoaded)
            ConstrainComboBox(box, state);
    }

    /// <summary>Give MenuFlyout presenters a fallback height cap that fits the window.</summary>
    private static void HookMenuFlyoutPresenter(MenuFlyoutPresenter presenter)
    {
        var marker = PresenterHooks.GetOrCreateValue(presenter);
        if (marker.Hooked)
            return;

        marker.Hooked = true;

        // Both Loading and Loaded try the cap, because XamlRoot and MaxHeight may only be usable
        // at one of the two points.
        presenter.Loading += static (p, _) => ResolveMenuFlyoutPresenterCap((MenuFlyoutPresenter)p);
        presenter.Loaded += static (p, _) => ResolveMenuFlyoutPresenterCap((MenuFlyoutPresenter)p);

        if (presenter.IsLoaded)
            ResolveMenuFlyoutPresenterCap(presenter);
    }

    private static void ResolveMenuFlyoutPresenterCap(MenuFlyoutPresenter presenter)
    {
        var marker = PresenterHooks.GetOrCreateValue(presenter);
        // A MaxHeight set elsewhere, meaning not infinite and not written by this fallback, is
        // left alone.
        if (!marker.ManagedByFallback && !double.IsPositiveInfinity(presenter.MaxHeight))
            return;

        // The popup's root constraint is only switched on while the popup is closed.
        if (presenter.Parent is Popup popup && !popup.IsOpen && !popup.ShouldConstrainToRootBounds)
            popup.ShouldConstrainToRootBounds = true;

        var xamlRoot = presenter.XamlRoot;
        if (xamlRoot is null || xamlRoot.Size.Height <= 0)
            return;

        // Resolve is asked as if a 40-tall anchor sat at the top edge and opened downward, and
        // only its MaxHeight is kept.
        var maxHeight = UiPopoutPlacement.Resolve(0, 40, xamlRoot.Size.Height, UiPopoutSide.Bottom, 24).MaxHeight;
        presenter.MaxHeight = maxHeight;
        marker.ManagedByFallback = true;
    }

    private static void ConstrainComboBox(ComboBox box, ComboState state)
    {
        // Sizes are not changed while the list is open; the open list is handled by the
        // layout-pass shifting instead.
        if (box.IsDropDownOpen)
            return;

        if (!state.PopupConstrained)
        {
            // ApplyTemplate makes the template's popup exist in the visual tree before the search;
            // if it is still missing, the flag stays false and a later trigger tries again.
            box.ApplyTemplate();
            var popup = FindPopup(box);
            if (popup is not null)
            {
                if (!popup.ShouldConstrainToRootBounds)
                    popup.ShouldConstrainToRootBounds = true;
                state.PopupConstrained = true;
            }
        }

        var root = box.XamlRoot;
        if (root is null || root.Size.Height <= 0)
            return;

        // A local drop-down height is kept unless this class wrote it and it still matches within
        // 0.5. For example, other code setting 300 makes the method return, while our own earlier
        // 504 still reading 504 allows a recompute.
        if (box.ReadLocalValue(ComboBox.MaxDropDownHeightProperty) != DependencyProperty.UnsetValue
            && (!state.WeSetMaxHeight
                || Math.Abs(box.MaxDropDownHeight - state.LastAppliedMaxHeight) >= 0.5))
            return;

        var computed = UiPopoutPlacement.ContextMaxHeight(
            root.Size.Height,
            24,
            DefaultComboBoxMaxDropDownHeight);
        // The height is only rewritten when it moves by at least one pixel, or when this class has
        // never set it.
        if (!state.WeSetMaxHeight || Math.Abs(computed - state.LastAppliedMaxHeight) >= 1)
        {
            box.MaxDropDownHeight = computed;
            state.WeSetMaxHeight = true;
            state.LastAppliedMaxHeight = computed;
        }
    }

    private static void KeepOpenComboBoxInWindow(ComboBox box)
    {
        // Rounding runs again on every layout pass while open, not only on DropDownOpened.
        RoundDropDown(box);
        var root = box.XamlRoot;
        if (root is not null && root.Content is not null)
            KeepOpenListInside(box, root.Content, root.Size.Height);
    }

    private static void RoundDropDown(ComboBox box)
    {
        // WinUI draws the rounded listbox frame on a named child, not on Popup.Child itself.
        var popupBorder = FindPopup(box)?.Child is { } child
            ? FindNamed(child, "PopupBorder") as Microsoft.UI.Xaml.Controls.Border
            : null;
        // When the template has no element named PopupBorder, the corners are left as they are.
        if (popupBorder is null)
            return;

        // The corner radius is only written when it differs from the theme value.
        var cornerRadius = Dalrenor.App.Theme.AppTheme.CornerRadius.Sm;
        if (popupBorder.CornerRadius != cornerRadius)
            popupBorder.CornerRadius = cornerRadius;
    }

    /// <summary>
    /// Depth-first search that checks the root itself first and returns the first element whose
    /// Name matches.
    /// </summary>
    private static FrameworkElement? FindNamed(DependencyObject root, string name)
    {
        if (root is FrameworkElement element && element.Name == name)
            return element;

        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = FindNamed(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i), name);
            if (child is not null)
                return child;
        }

        return null;
    }

    /// <summary>Keep a ComboBox drop-down from opening past an edge.</summary>
    public static void KeepDropDownWithin(ComboBox box, FrameworkElement bounds, double minHeight)
    {
        // Turning on KeepInWindow adds the window-wide handling as well. Because Apply then writes
        // its own local height, ConstrainComboBox later sees a value it did not set and leaves it
        // alone.
        SetKeepInWindow(box, true);

        void Apply()
        {
            if (bounds.ActualHeight <= 0 || box.IsDropDownOpen)
                return;

            // For example, bounds 400 tall with minHeight 120 give 380, while bounds 100 tall give
            // 120.
            box.MaxDropDownHeight = Math.Max(minHeight, bounds.ActualHeight - 20.0);
        }

        bounds.SizeChanged += (_, _) => Apply();
        box.Loaded += (_, _) => Apply();

        // This handler measures against the bounds element, while the KeepInWindow handler
        // measures against the root content. Both run on each layout pass while the list is open.
        EventHandler<object> onLayoutUpdated = (_, __) => KeepOpenListInside(box, bounds, bounds.ActualHeight);

        box.DropDownOpened += (_, _) =>
        {
            box.LayoutUpdated -= onLayoutUpdated;
            box.LayoutUpdated += onLayoutUpdated;
        };
        box.DropDownClosed += (_, _) => box.LayoutUpdated -= onLayoutUpdated;
        box.Unloaded += (_, _) => box.LayoutUpdated -= onLayoutUpdated;

        Apply();
    }

    /// <summary>Slide an open drop-down's list so it stays inside an area.</summary>
    private static void KeepOpenListInside(ComboBox box, UIElement area, double areaHeight)
    {
        if (!box.IsDropDownOpen || areaHeight <= 0)
            return;

        var popup = FindPopup(box);
        if (popup?.Child is not FrameworkElement listBox || listBox.ActualHeight <= 0)
            return;

        try
        {
            var transform = listBox.TransformToVisual(area);
            var top = transform.TransformPoint(default).Y;
            var bottom = top + listBox.ActualHeight;

            // For example, with area height 600, top 450 and bottom 650, the shift is 590 − 650 =
            // −60, and the new top of 390 stays above 10. If the list is taller than the area, the
            // second check wins and pins the top at 10.
            const double edgeMargin = 10;
            var shift = 0.0;
            if (bottom > areaHeight - edgeMargin)
                shift = areaHeight - edgeMargin - bottom;
            if (top + shift < edgeMargin)
                shift = edgeMargin - top;

            // Shifts under one pixel are ignored; after a move, the next layout pass measures a
            // shift of about zero, so the offset settles.
            if (Math.Abs(shift) >= 1)
                popup.VerticalOffset += shift;
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Returns the first Popup found in depth-first order among the root's descendants; the root
    /// itself is never returned.
    /// </summary>
    private static Popup? FindPopup(DependencyObject root)
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is Popup popup)
                return popup;

            var found = FindPopup(child);
            if (found is not null)
                return found;
        }

        return null;
    }
}
