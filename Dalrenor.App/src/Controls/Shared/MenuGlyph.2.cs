/*
 * Draws one menu marker inside a fixed 16×16 box. The box holds both a `FluentIcon` and a small
 * ellipse, and `SyncKind` shows one of them and collapses the other based on `Kind`. `Foreground`
 * is written into both fills, so the colour carries over when `Kind` changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Dalrenor.App.Controls.Shared;

/// <summary>How a <see cref="MenuGlyph"/> is drawn.</summary>
public enum MenuGlyphKind
{
    Check,
    ChevronRight,
    ChevronDown,
    /// <summary>
    /// Drawn by the ellipse child, not by the icon.
    /// </summary>
    Dot,
}

/// <summary>
/// Fixed-size marker column for a menu item: a checkmark, a submenu chevron,
/// or a preset marker dot. It reserves the same space whether or not the
/// mark is drawn.
/// </summary>
public sealed class MenuGlyph : Grid
{
    public MenuGlyph()
    {
        Width = 16;
        Height = 16;
        // Clicks and pointer input pass through to the menu item that hosts the glyph.
        IsHitTestVisible = false;
        VerticalAlignment = VerticalAlignment.Center;
        // A decorative marker — keep it out of the accessibility tree.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        Children.Add(_icon);
        Children.Add(_dot);
        // The `Kind` callback fires only when the value changes, so the default `Check` would
        // never be applied without this explicit call.
        SyncKind();
    }

    private readonly FluentIcon _icon = new();
    private readonly Ellipse _dot = new() { Width = 6, Height = 6,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(MenuGlyphKind), typeof(MenuGlyph),
        new PropertyMetadata(MenuGlyphKind.Check, (d, _) => ((MenuGlyph)d).SyncKind()));

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(MenuGlyph),
        new PropertyMetadata(null, (d, e) =>
        {
            var g = (MenuGlyph)d;
            // Both children are filled, including the hidden one, so switching `Kind` later needs
            // no brush update.
            g._icon.Fill = e.NewValue as Brush;
            g._dot.Fill = e.NewValue as Brush;
        }));

    public MenuGlyphKind Kind { get => (MenuGlyphKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public Brush? Foreground { get => (Brush?)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    private void SyncKind()
    {
        var isDot = Kind == MenuGlyphKind.Dot;
        _dot.Visibility = isDot ? Visibility.Visible : Visibility.Collapsed;
        _icon.Visibility = isDot ? Visibility.Collapsed : Visibility.Visible;
        // For `Dot`, the hidden icon keeps its previous size and glyph.
        if (isDot) return;

        // The checkmark is drawn at 14 and the chevrons at 12, all within the 16-pixel box.
        var size = Kind == MenuGlyphKind.Check ? 14.0 : 12.0;
        _icon.Width = size;
        _icon.Height = size;
        // The default arm maps `Check`, and any other unnamed value, to the checkmark.
        _icon.Icon = Kind switch
        {
            MenuGlyphKind.ChevronRight => Icons.ChevronRight,
            MenuGlyphKind.ChevronDown => Icons.ChevronDown,
            _ => Icons.Checkmark,
        };
    }
}
