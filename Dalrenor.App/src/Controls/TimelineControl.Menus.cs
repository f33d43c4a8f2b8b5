using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Microsoft.UI.Xaml.Controls;

namespace Dalrenor.App.Controls;

/// <summary>Builders for the timeline's context-menu items.</summary>
public sealed partial class TimelineControl
{
    /// <summary>An item that runs <paramref name="action"/>; the accelerator is only shown.</summary>
    private static MenuFlyoutItem MenuItem(string text, Action action, bool enabled = true, string? accelerator = null)
    {
        var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        if (accelerator != null) item.KeyboardAcceleratorTextOverride = accelerator;
        item.Click += (_, _) => action();
        return item;
    }

    private static void AddMenuAction(MenuFlyout flyout, string text, Action action, bool enabled = true) =>
        flyout.Items.Add(MenuItem(text, action, enabled));

    /// <summary>An item that raises ContextActionRequested with its action tag, which the host maps to a command.</summary>
    private MenuFlyoutItem MenuAction(string text, string action, string? shortcut) =>
        MenuItem(text, () => RunCommand(action), accelerator: shortcut);

    private void RunCommand(string action) => ContextActionRequested?.Invoke(this, action);

    /// <summary>Transition menu: gives the cut another type (a cut's type has no link scope).</summary>
    private void RetypeTransition(TransitionBlock block, bool expandLinks, TransitionType type)
    {
        if (_session is { } s && TransitionCommands.SetType(s, block.Ref, type).Ok) NotifyEdited();
    }

    /// <summary>Transition menu: gives the fade another curve, on its linked partners too when expanded.</summary>
    private void RetuneFade(TransitionBlock block, bool expandLinks, Interpolation curve)
    {
        if (_session is { } s && TransitionCommands.SetCurve(s, block.Ref, curve, expandLinks).Ok) NotifyEdited();
    }
}
