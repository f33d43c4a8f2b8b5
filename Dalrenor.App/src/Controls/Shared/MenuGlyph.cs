/*
 * Draws a 16x16 menu mark as either a FluentIcon (checkmark or chevron) or a 6px dot, showing
 * exactly one of the two children for the current Kind. Foreground is copied to both children's
 * Fill at once, so a later Kind change keeps the colour without reapplying it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Fluent menu-item selection affordance: a checkmark, a right or down
/// chevron, or a small filled dot for symbol menu groups that have no text
/// label at all. Rendered as a tiny template-less Grid with its child
/// elements authored in code.
/// </summary>
public sealed class MenuGlyph : Grid
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(MenuGlyphKind), typeof(MenuGlyph),
        new PropertyMetadata(MenuGlyphKind.Check, static (d, _) => ((MenuGlyph)d).SyncKind()));

    /// <summary>
    /// Declared here because Grid has no Foreground. A null or non-Brush value clears both fills.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(MenuGlyph),
        new PropertyMetadata(null, static (d, e) =>
        {
            var glyph = (MenuGlyph)d;
            glyph._icon.Fill = e.NewValue as Brush;
            glyph._dot.Fill = e.NewValue as Brush;
        }));

    private readonly FluentIcon _icon = new();
    private readonly Ellipse _dot = new()
    {
        Width = 6,
        Height = 6,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };

    public MenuGlyph()
    {
        // A fixed 16px box, so the 14px check and the 12px chevrons are centred in the same space
        // and the menu text beside them stays aligned.
        Width = 16;
        Height = 16;
        IsHitTestVisible = false;
        VerticalAlignment = VerticalAlignment.Center;
        // Decorative: the menu item's text (or, for a symbol group, the
        // tooltip/section identity above it) already says what this is.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        Children.Add(_icon);
        Children.Add(_dot);
        // Needed because the default Kind, Check, never raises the changed callback.
        SyncKind();
    }

    public MenuGlyphKind Kind
    {
        get => (MenuGlyphKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    private void SyncKind()
    {
        // For Dot the icon is hidden and the method returns early, so the icon keeps its previous
        // size and shape for when Kind changes back.
        var dot = Kind == MenuGlyphKind.Dot;
        _dot.Visibility = dot ? Visibility.Visible : Visibility.Collapsed;
        _icon.Visibility = dot ? Visibility.Collapsed : Visibility.Visible;
        if (dot)
        {
            return;
        }

        // The checkmark is drawn at 14px and both chevrons at 12px.
        var size = Kind == MenuGlyphKind.Check ? 14d : 12d;
        _icon.Width = size;
        _icon.Height = size;
        // Any kind not listed, Check included, draws the checkmark.
        _icon.Icon = Kind switch
        {
            MenuGlyphKind.ChevronRight => Icons.ChevronRight,
            MenuGlyphKind.ChevronDown => Icons.ChevronDown,
            _ => Icons.Checkmark,
        };
    }
}
