namespace Dalrenor.App.Services;

/// <summary>
/// Cancel is the only choice that does not continue the pending action.
/// </summary>
public enum UnsavedChangesAction
{
    /// <summary>Save before continuing.</summary>
    Save,
    /// <summary>Drop unsaved changes, then continue.</summary>
    Discard,
    /// <summary>Stay where you are.</summary>
    Cancel,
}
