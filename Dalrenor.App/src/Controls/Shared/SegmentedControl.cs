using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Dalrenor.App.Theme;

namespace Dalrenor.App.Controls.Shared;

/// <summary>A row of toggle buttons of which exactly one is chosen.</summary>
public sealed class SegmentedControl : StackPanel
{
    private int _selectedIndex = -1;

    public SegmentedControl(IEnumerable<string> labels, int selectedIndex)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 2;
        foreach (var label in labels)
        {
            var index = Children.Count;
            var button = new ToggleButton { Content = label, FontSize = 12, MinWidth = 0, Padding = AppTheme.Padding.SmXs };
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => SelectedIndex = index;
            Children.Add(button);
        }
        SelectedIndex = selectedIndex;
    }

    /// <summary>Raised when another segment is chosen.</summary>
    public event EventHandler? SelectedIndexChanged;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            var changed = value != _selectedIndex;
            _selectedIndex = value;
            // A click toggles its button, so every segment is set again even when the choice stays.
            for (var i = 0; i < Children.Count; i++) ((ToggleButton)Children[i]).IsChecked = i == value;
            if (changed) SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

public static class PanelExtensions
{
    /// <summary>Adds a child and hands the panel back, so a panel can be built in one expression.</summary>
    public static T AddChild<T>(this T panel, Microsoft.UI.Xaml.UIElement child) where T : Panel
    {
        panel.Children.Add(child);
        return panel;
    }
}
