/*
 * Active pointer tool on the timeline: select, trim or blade.
 */
namespace Dalrenor.App.Services;

public enum EditorToolMode
{
    Select,
    Trim,
    Blade
}
