namespace Dalrenor.Core.Editing;

// Which editor surface currently has keyboard focus.
public enum EditorKeySurface
{
    Main,
    Timeline,
    TrackStrip,
    Shell,
    Workspace,
    ChromeControl,
    OverlayWithTextEntry,
    UnitFieldIdle,
    UnitFieldTyping,
}

public enum EditorHistoryCommand
{
    None,
    Undo,
    Redo
}

public static class EditorUndoRouting
{
    /// <summary>
    /// Maps a Ctrl+key press to an undo/redo command, before any routing -
    /// pure keystroke -> command mapping.
    /// </summary>
    public static EditorHistoryCommand CommandFor(char key, bool ctrl, bool shift)
    {
        // Without Ctrl no key is a history command; shift alone never is.
        if (!ctrl)
        {
            return EditorHistoryCommand.None;
        }

        // Case-insensitive, so Ctrl+Shift+Z reports 'Z' or 'z' alike; Ctrl+Z undoes, Ctrl+Shift+Z
        // and Ctrl+Y redo.
        return char.ToUpperInvariant(key) switch
        {
            'Z' => shift ? EditorHistoryCommand.Redo : EditorHistoryCommand.Undo,
            'Y' => EditorHistoryCommand.Redo,
            _ => EditorHistoryCommand.None
        };
    }

    /// <summary>
    /// Maps the keystroke via CommandFor and refuses a combo while a
    /// dropdown is open.
    /// </summary>
    public static EditorHistoryCommand Route(
        EditorKeySurface surface,
        bool dropDownOpen,
        char key,
        bool ctrl,
        bool shift)
    {
        var command = CommandFor(key, ctrl, shift);
        // An open dropdown swallows undo/redo so the keystroke does not change history behind it.
        if (command == EditorHistoryCommand.None || dropDownOpen)
        {
            return EditorHistoryCommand.None;
        }

        // Surfaces without text entry pass the command through; text entry keeps its own undo.
        return surface switch
        {
            EditorKeySurface.Timeline or EditorKeySurface.TrackStrip or EditorKeySurface.Main
                or EditorKeySurface.Shell or EditorKeySurface.Workspace or EditorKeySurface.ChromeControl
                or EditorKeySurface.UnitFieldIdle => command,
            _ => EditorHistoryCommand.None
        };
    }
}
