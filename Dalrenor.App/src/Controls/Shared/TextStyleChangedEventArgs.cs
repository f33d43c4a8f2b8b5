/*
 * Carries a changed text style from the toolbar to its listeners, together with a flag separating
 * live numeric adjustments from committed changes. Both values are fixed at construction and
 * read-only.
 */
using System;
using Dalrenor.Core.Models;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Event payload the text toolbar dispatches when a controlled property
/// changes value; carries the resulting <see cref="Style"/>.
/// </summary>
public sealed class TextStyleChangedEventArgs : EventArgs
{
    public TextStyleChangedEventArgs(TextStyle style, bool isLiveNumeric)
    {
        Style = style;
        IsLiveNumeric = isLiveNumeric;
    }

    public TextStyle Style { get; }

    /// <summary>
    /// True when the change comes from a live numeric adjustment rather
    /// than a committed change.
    /// </summary>
    public bool IsLiveNumeric { get; }
}
