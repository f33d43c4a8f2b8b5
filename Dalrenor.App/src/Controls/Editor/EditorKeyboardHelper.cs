/*
 * Classifies where a WinUI key press came from and maps keys, modifier states and context-menu
 * action strings to EditorCommand values for the editor page. Scoping decisions walk the visual
 * tree upward from the event source, so the first matching ancestor, the source itself included,
 * decides. The Try* mappers are plain switches that return false with command set to Home when
 * nothing matches, and the global mapper hands Ctrl+I/O/M/N/S to the project mapper. ReadModifiers
 * and KeyIsDown read live key state on the current thread, not event arguments.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Editing;
using Windows.System;
using UiCore = Windows.UI.Core;

namespace Dalrenor.App.Controls.Editor;

/// <summary>
/// Owns global shortcut scoping (typing/menus/popups), keyboard classification, and
/// fallback accelerator mapping so <see cref="EditorPage"/> delegates wholesale.
/// </summary>
public static class EditorKeyboardHelper
{
    /// <summary>
    /// Where a key press originated, for shortcut-scoping decisions.
    /// </summary>
    public static EditorKeySurface ClassifyKeySurface(object? source, Func<object?, bool> isZoomSliderSource, out bool dropDownOpen)
    {
        // dropDownOpen is set before any branch returns, so callers receive it on every path; an
        // ancestor ComboBoxItem means the press came from an open list item.
        dropDownOpen = FindAncestor<ComboBoxItem>(source) is not null;
        // Dialogs are checked first, so any control inside a dialog counts as text entry.
        if (FindAncestor<ContentDialog>(source) is not null)
        {
            return EditorKeySurface.OverlayWithTextEntry;
        }

        var unit = FindAncestor<Controls.Shared.UnitNumberField>(source);
        if (unit is not null)
        {
            // HasPendingText splits the unit field into a typing surface and an idle one.
            return unit.HasPendingText ? EditorKeySurface.UnitFieldTyping : EditorKeySurface.UnitFieldIdle;
        }

        var combo = FindAncestor<ComboBox>(source);
        if (combo is not null)
        {
            // ORed in so an open drop-down is reported whether it was found through an item or
            // through the combo itself.
            dropDownOpen |= combo.IsDropDownOpen;
            return combo.IsEditable ? EditorKeySurface.OverlayWithTextEntry : EditorKeySurface.ChromeControl;
        }

        // Non-editable chrome: a list item from an open drop-down or any slider ancestor.
        if (dropDownOpen || FindAncestor<Slider>(source) is not null)
        {
            return EditorKeySurface.ChromeControl;
        }

        // Dialogs, combos and sliders were already handled above, so here the text controls and
        // NumberBox decide between text entry and the workspace.
        return IsTypingSurface(source, isZoomSliderSource) ? EditorKeySurface.OverlayWithTextEntry : EditorKeySurface.Workspace;
    }

    public static bool IsTypingSurface(object? source, Func<object?, bool> isZoomSliderSource)
    {
        // The first hit wins: a zoom-slider element met before any input control makes the whole
        // chain non-typing. A null or non-DependencyObject source returns false.
        for (DependencyObject? element = source as DependencyObject; element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (isZoomSliderSource(element))
            {
                return false;
            }

            if (element is TextBox or PasswordBox or RichEditBox or AutoSuggestBox or NumberBox or ComboBox or Slider or ContentDialog)
            {
                return true;
            }
        }

        return false;
    }

    public static bool BlocksFrameJog(object? source, Func<object?, bool> isZoomSliderSource)
    {
        // Unlike in the tree walks, isZoomSliderSource is asked only about the source itself here.
        // Dialogs and the zoom slider always block jogging.
        if (FindAncestor<ContentDialog>(source) is not null || isZoomSliderSource(source))
        {
            return true;
        }

        // Checked before TextBox, so a text box nested inside a NumberBox, or any press within a
        // slider, still lets frame jog through.
        if (FindAncestor<NumberBox>(source) is not null || FindAncestor<Slider>(source) is not null)
        {
            return false;
        }

        // A combo blocks only while its drop-down is open.
        if (FindAncestor<ComboBox>(source) is { } combo)
        {
            return combo.IsDropDownOpen;
        }

        // Any remaining text-entry ancestor blocks; everything else allows jogging.
        return FindAncestor<TextBox>(source) is not null
            || FindAncestor<PasswordBox>(source) is not null
            || FindAncestor<RichEditBox>(source) is not null
            || FindAncestor<AutoSuggestBox>(source) is not null;
    }

    /// <summary>Maps Ctrl+= / Ctrl+- / Ctrl+0 to timeline zoom commands.</summary>
    public static bool TryMapZoomCommand(VirtualKey key, bool ctrl, out EditorCommand command)
    {
        // Without Ctrl nothing maps; on every false return command is Home.
        if (!ctrl)
        {
            command = EditorCommand.Home;
            return false;
        }

        switch (key)
        {
            // Two key codes map to each zoom direction and two to fit.
            case VirtualKey.Add:
            case (VirtualKey)187:
                command = EditorCommand.ZoomIn;
                return true;
            case VirtualKey.Subtract:
            case (VirtualKey)189:
                command = EditorCommand.ZoomOut;
                return true;
            case VirtualKey.Number0:
            case VirtualKey.NumberPad0:
                command = EditorCommand.FitTimeline;
                return true;
            default:
                command = EditorCommand.Home;
                return false;
        }
    }

    /// <summary>
    /// Takes no Ctrl flag; TryMapGlobalEditorKey reaches it only for Ctrl chords. E maps only with
    /// Shift and the other letters only without it, so Shift with S yields false.
    /// </summary>
    public static bool TryMapProjectAccelerator(VirtualKey key, bool shift, out EditorCommand command)
    {
        switch (key)
        {
            case VirtualKey.E when shift:
                command = EditorCommand.ExportFrame;
                return true;
            case VirtualKey.S when !shift:
                command = EditorCommand.Save;
                return true;
            case VirtualKey.N when !shift:
                command = EditorCommand.NewProject;
                return true;
            case VirtualKey.O when !shift:
                command = EditorCommand.OpenProject;
                return true;
            case VirtualKey.I when !shift:
                command = EditorCommand.ImportMedia;
                return true;
            case VirtualKey.M when !shift:
                command = EditorCommand.Export;
                return true;
            default:
                command = EditorCommand.Home;
                return false;
        }
    }

    /// <summary>
    /// Passes Shift as false, so the Shift+E export-frame mapping cannot be reached through this
    /// overload.
    /// </summary>
    public static bool TryMapProjectAccelerator(VirtualKey key, out EditorCommand command)
        => TryMapProjectAccelerator(key, false, out command);

    /// <summary>
    /// Fallback accelerator maps.
    /// </summary>
    public static bool TryMapGlobalEditorKey(VirtualKey key, bool ctrl, bool shift, bool timelineFocus, out EditorCommand command, bool programMonitorFocus = false)
    {
        // Mark and go-to keys also work when the program monitor has focus; editing keys need
        // timelineFocus itself.
        bool timelineScope = timelineFocus || programMonitorFocus;
        // Cases are tried top to bottom, so the Ctrl+Shift+L and Shift+A guards must come before
        // the broader Ctrl+L and plain A cases, or they would never match.
        switch (key)
        {
            // Ctrl+Shift+E exports a frame from any focus; Shift+E alone toggles the clip only on
            // the timeline.
            case VirtualKey.E when ctrl && shift:
                command = EditorCommand.ExportFrame;
                return true;
            case VirtualKey.E when shift && !ctrl && timelineFocus:
                command = EditorCommand.ToggleClipEnabled;
                return true;
            case VirtualKey.L when ctrl && shift && timelineFocus:
                command = EditorCommand.UnlinkSelection;
                return true;
            case VirtualKey.L when ctrl && timelineFocus:
                command = EditorCommand.LinkSelection;
                return true;
            case VirtualKey.I when !ctrl && !shift && timelineScope:
                command = EditorCommand.MarkIn;
                return true;
            case VirtualKey.I when !ctrl && shift && timelineScope:
                command = EditorCommand.GoToInMark;
                return true;
            case VirtualKey.O when !ctrl && !shift && timelineScope:
                command = EditorCommand.MarkOut;
                return true;
            case VirtualKey.O when !ctrl && shift && timelineScope:
                command = EditorCommand.GoToOutMark;
                return true;
            case VirtualKey.X when !ctrl && !shift && timelineScope:
                command = EditorCommand.MarkClip;
                return true;
            case VirtualKey.X when !ctrl && shift && timelineScope:
                command = EditorCommand.ClearMarks;
                return true;
            // B, Q and W ignore modifiers, so Ctrl+B also splits when the timeline has focus.
            case VirtualKey.B when timelineFocus:
                command = EditorCommand.SplitAtPlayhead;
                return true;
            case VirtualKey.M when !ctrl && timelineFocus:
                command = EditorCommand.AddMarker;
                return true;
            // C and the tool digits select tools regardless of focus; C and 3 both pick the blade.
            case VirtualKey.C when !ctrl:
                command = EditorCommand.ToolBlade;
                return true;
            case VirtualKey.Q when timelineFocus:
                command = EditorCommand.TrimStartToPlayhead;
                return true;
            case VirtualKey.W when timelineFocus:
                command = EditorCommand.TrimEndToPlayhead;
                return true;
            case VirtualKey.A when shift && !ctrl && timelineFocus:
                command = EditorCommand.SelectForwardAll;
                return true;
            case VirtualKey.A when !ctrl && timelineFocus:
                command = EditorCommand.SelectForwardTrack;
                return true;
            // Delete and Backspace share one command.
            case VirtualKey.Delete when timelineFocus:
            case VirtualKey.Back when timelineFocus:
                command = EditorCommand.DeleteSelection;
                return true;
            case VirtualKey.D when ctrl && timelineFocus:
                command = EditorCommand.AddDefaultTransition;
                return true;
            case VirtualKey.V when !ctrl:
            case VirtualKey.Number1 when !ctrl:
                command = EditorCommand.ToolSelect;
                return true;
            case VirtualKey.Number2 when !ctrl:
                command = EditorCommand.ToolTrim;
                return true;
            case VirtualKey.Number3 when !ctrl:
                command = EditorCommand.ToolBlade;
                return true;
            case VirtualKey.I when ctrl:
            case VirtualKey.O when ctrl:
            case VirtualKey.M when ctrl:
            case VirtualKey.N when ctrl:
            case VirtualKey.S when ctrl:
                return TryMapProjectAccelerator(key, shift, out command);
            default:
                command = EditorCommand.Home;
                return false;
        }
    }

    /// <summary>
    /// Maps a timeline context action to a command; unknown actions return false.
    /// </summary>
    public static bool TryMapTimelineContextAction(string action, out EditorCommand command)
    {
        // Matching is exact and case-sensitive, and a null action also falls to default. Note that
        // "export-range" maps to the general Export command.
        switch (action)
        {
            case "split":
                command = EditorCommand.SplitAtPlayhead;
                return true;
            case "add-transition":
                command = EditorCommand.AddDefaultTransition;
                return true;
            case "trim-start":
                command = EditorCommand.TrimStartToPlayhead;
                return true;
            case "trim-end":
                command = EditorCommand.TrimEndToPlayhead;
                return true;
            case "delete":
                command = EditorCommand.DeleteSelection;
                return true;
            case "ripple-delete":
                command = EditorCommand.RippleDeleteSelection;
                return true;
            case "toggle-enabled":
                command = EditorCommand.ToggleClipEnabled;
                return true;
            case "mark-in":
                command = EditorCommand.MarkIn;
                return true;
            case "mark-out":
                command = EditorCommand.MarkOut;
                return true;
            case "mark-clip":
                command = EditorCommand.MarkClip;
                return true;
            case "clear-in":
                command = EditorCommand.ClearInMark;
                return true;
            case "clear-out":
                command = EditorCommand.ClearOutMark;
                return true;
            case "clear-marks":
                command = EditorCommand.ClearMarks;
                return true;
            case "go-to-in":
                command = EditorCommand.GoToInMark;
                return true;
            case "go-to-out":
                command = EditorCommand.GoToOutMark;
                return true;
            case "export-range":
                command = EditorCommand.Export;
                return true;
            case "link":
                command = EditorCommand.LinkSelection;
                return true;
            case "unlink":
                command = EditorCommand.UnlinkSelection;
                return true;
            case "restore-audio":
                command = EditorCommand.RestoreLinkedAudio;
                return true;
            default:
                command = EditorCommand.Home;
                return false;
        }
    }

    /// <summary>
    /// True when ancestor is the source itself or any visual parent of it, compared by reference.
    /// </summary>
    public static bool IsInside(object? source, DependencyObject ancestor)
    {
        for (DependencyObject? element = source as DependencyObject; element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (ReferenceEquals(element, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The source counts as its own ancestor; a null or non-DependencyObject source yields null.
    /// </summary>
    public static T? FindAncestor<T>(object? source)
        where T : DependencyObject
    {
        for (DependencyObject? element = source as DependencyObject; element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (element is T typed)
            {
                return typed;
            }
        }

        return null;
    }

    public static void ReadModifiers(out bool ctrl, out bool shift)
    {
        // Checks the generic key and both side-specific keys, so either physical key counts.
        ctrl = KeyIsDown(VirtualKey.Control) || KeyIsDown(VirtualKey.LeftControl) || KeyIsDown(VirtualKey.RightControl);
        shift = KeyIsDown(VirtualKey.Shift) || KeyIsDown(VirtualKey.LeftShift) || KeyIsDown(VirtualKey.RightShift);
    }

    public static bool KeyIsDown(VirtualKey key)
    {
        // Only the Down flag is tested, so a Locked toggle state alone does not count as pressed.
        return InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(UiCore.CoreVirtualKeyStates.Down);
    }
}
